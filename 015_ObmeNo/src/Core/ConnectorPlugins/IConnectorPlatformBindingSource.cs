namespace ObmeNo.Core.ConnectorPlugins;

/// <summary>
/// Creates one immutable host platform binding for a connector generation.
/// </summary>
internal interface IConnectorPlatformBindingSource
{
    /// <summary>
    /// Each call yields one binding per instance and generation, and that binding does not change
    /// afterwards.
    /// </summary>
    ConnectorPlatformBinding Bind(string connectorInstanceId, string providerGenerationId);
}
