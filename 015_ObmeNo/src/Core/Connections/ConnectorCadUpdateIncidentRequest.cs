namespace ObmeNo.Core.Connections;

/// <summary>
/// Parameters for updating an existing incident on the connector's CAD.
/// </summary>
public sealed record ConnectorCadUpdateIncidentRequest
{
    /// <summary>See <see cref="ConnectorCadCreateIncidentRequest.OperationId"/>.</summary>
    public required string OperationId { get; init; }

    /// <summary>
    /// The incident identifier the CAD itself issued — this is what the CAD's update
    /// endpoint keys on, distinct from the caller's own
    /// <see cref="ConnectorCadCreateIncidentRequest.ReferenceId"/>.
    /// </summary>
    public required string CadIncidentId { get; init; }

    /// <summary>
    /// The only incident field an update request carries besides its identifiers. It may be null.
    /// </summary>
    public string? ProblemNatureName { get; init; }
}
