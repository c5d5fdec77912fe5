using SolleVia.DataAgent.ConnectorContracts;

namespace ObmeNo.Core.ConnectorPlugins;

/// <summary>
/// Binds an immutable platform binding to a connector generation's transport.
/// </summary>
internal interface IConnectorPlatformTransportBinder
{
    /// <summary>
    /// Captures the exact connection target selected by the host.
    /// </summary>
    ConnectorPlatformBinding CaptureBinding(string connectorInstanceId, string providerGenerationId);
    /// <summary>
    /// Builds the transport from a binding captured earlier, so the host's chosen target cannot
    /// shift between capture and bind.
    /// </summary>
    IConnectorPlatformTransport Bind(ConnectorPlatformBinding binding);
}
