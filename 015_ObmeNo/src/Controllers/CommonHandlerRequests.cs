using System.Text.Json.Serialization;

namespace ObmeNo.Controllers;

#region Write group

/// <summary>
/// CAD creates a new incident that originated elsewhere.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record CadCreateIncidentBody(
    string OperationId,
    string? AgencyName,
    string? DefaultAgencyName,
    string ProblemNatureName,
    string? Location,
    double? Latitude,
    double? Longitude,
    string? CallerLocation,
    string? CallerName,
    string? CallbackPhone,
    string? MethodOfCallReceived,
    string? TimeOccurred,
    string? Narrative,
    string? ReferenceId
);

/// <summary>
/// CAD closes / reclassifies an incident that was originated in SolleVia.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record CadUpdateIncidentBody(
    string OperationId,
    string CadIncidentId,
    string? ProblemNatureName
);

/// <summary>
/// Narrative text to write into the SolleVia Narrative record for an
/// incident that originated elsewhere.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record CadNarrativeBody(
    string OperationId,
    string? CadIncidentId,
    string? IncidentNumber,
    string Text
);

/// <summary>
/// Reference a CAD attachment binary from a SolleVia Attachment object.
/// The CAD sender hosts the bytes at the supplied
/// <paramref name="DownloadUrl"/>.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record CadAttachmentBody(
    string OperationId,
    string CadIncidentId,
    string AttachmentId,
    string FileName,
    string? ContentType,
    long? Bytes,
    string? Sha256,
    string DownloadUrl
);

/// <summary>
/// CAD tells the connector which SolleVia call a CAD incident belongs to,
/// so that a missing Call↔Incident link can be repaired without
/// re-driving the original create.
/// </summary>
public sealed record CadLinkBody(
    string CadIncidentId,
    string SolleViaCallId
);

#endregion Write group
