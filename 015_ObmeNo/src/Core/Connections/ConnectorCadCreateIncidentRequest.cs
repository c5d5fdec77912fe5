using System;

namespace ObmeNo.Core.Connections;

/// <summary>
/// Parameters for creating a new incident on the connector's CAD.
/// </summary>
public sealed record ConnectorCadCreateIncidentRequest
{
    /// <summary>Caller-supplied correlation token for this write.</summary>
    public required string OperationId { get; init; }

    /// <summary>The agency the incident is registered under (e.g. POLICE, FIRE).</summary>
    public string? AgencyName { get; init; }

    /// <summary>Fallback agency applied when <see cref="AgencyName"/> has no match.</summary>
    public string? DefaultAgencyName { get; init; }

    /// <summary>The "nature of problem" code/name from the CAD's own reference data.</summary>
    public required string ProblemNatureName { get; init; }

    /// <summary>
    /// Free-text incident location — a full address line (street, city, state) as the
    /// CAD expects it, not just a zip code.
    /// </summary>
    public string? Location { get; init; }

    /// <summary>
    /// The coordinates are optional and separate from Location, which stays the free-text address
    /// line.
    /// </summary>
    public double? Latitude { get; init; }

    public double? Longitude { get; init; }

    public string? CallerLocation { get; init; }

    public string? CallerName { get; init; }

    public string? CallbackPhone { get; init; }

    public string? MethodOfCallReceived { get; init; }

    public DateTimeOffset? TimeOccurred { get; init; }

    public string? Narrative { get; init; }

    /// <summary>
    /// This is the caller's own reference. Updates are addressed by the CAD-issued CadIncidentId,
    /// never by this value.
    /// </summary>
    public string? ReferenceId { get; init; }
}
