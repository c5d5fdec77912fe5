namespace ObmeNo.Core.Connections;

/// <summary>
/// How <see cref="CadWriteDispatcher"/> answers "is this connector ours" and "is it serving right now".
/// </summary>
internal interface ICadWriteConnectorDirectory
{
    /// <summary>
    /// Whether the connector is configured on this host.
    /// </summary>
    bool IsConfigured(int connectorId);

    /// <summary>Null when the connector has no active CAD write capability.</summary>
    ICadIncidentWriteCapability? FindActive(int connectorId);
}
