/*
 * Immutable request and result records for the connector's CAD write calls: narrative posts,
 * attachment uploads, and incident creation and update. Fields marked required must appear in any
 * object initializer, or the code does not compile. Each result carries a required outcome, with
 * optional ids and error details beside it.
 */
using System;
using System.Collections.Generic;

namespace ObmeNo.Core.Connections;

public sealed record ConnectorCadNarrativeRequest
{
    public required string OperationId { get; init; }

    /// <summary>
    /// Both incident references are optional here, and nothing in this record checks that either
    /// one is set.
    /// </summary>
    public string? CadIncidentId { get; init; }

    public string? IncidentNumber { get; init; }

    public required string Text { get; init; }
}

public sealed record ConnectorCadAttachmentRequest
{
    public required string OperationId { get; init; }

    public required string CadIncidentId { get; init; }

    public required string AttachmentId { get; init; }

    public required string FileName { get; init; }

    public required string ContentType { get; init; }

    /// <summary>
    /// The size is a long, so file sizes above the int range still fit.
    /// </summary>
    public required long Bytes { get; init; }

    public required string Sha256 { get; init; }

    public required Uri DownloadUrl { get; init; }
}

public sealed record ConnectorCadAttachmentResult
{
    public required ConnectorCadWriteOutcome Outcome { get; init; }

    public string? CadIncidentId { get; init; }

    public string? DocumentId { get; init; }

    public string? ErrorCode { get; init; }

    public string? Message { get; init; }
}

public sealed record ConnectorCadCreateIncidentResult
{
    public required ConnectorCadWriteOutcome Outcome { get; init; }

    public string? CadIncidentId { get; init; }

    public string? IncidentNumber { get; init; }

    public string? ErrorCode { get; init; }

    public string? Message { get; init; }
}

public sealed record ConnectorCadUpdateIncidentResult
{
    public required ConnectorCadWriteOutcome Outcome { get; init; }

    public string? CadIncidentId { get; init; }

    /// <summary>
    /// Defaults to an empty array, so this is only null if an initializer sets it to null.
    /// </summary>
    public IReadOnlyList<string> UpdatedFields { get; init; } = Array.Empty<string>();

    public string? ErrorCode { get; init; }

    public string? Message { get; init; }
}

public sealed record ConnectorCadNarrativeResult
{
    public required ConnectorCadWriteOutcome Outcome { get; init; }

    public string? CadIncidentId { get; init; }

    public string? ErrorCode { get; init; }

    public string? Message { get; init; }
}
