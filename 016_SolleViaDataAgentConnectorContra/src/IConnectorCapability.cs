namespace SolleVia.DataAgent.ConnectorContracts;

/// <summary>
/// Marker for a capability contract that connectors publish and acquire through the capability
/// registry; each contract interface derives from it and carries ConnectorCapabilityContract.
/// </summary>
public interface IConnectorCapability
{
}
