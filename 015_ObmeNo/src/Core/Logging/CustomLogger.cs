namespace ObmeNo.Core.Logging;

/// <summary>
/// The logger of the connector a scope belongs to: ConnectorManager sets it before resolving the
/// connector from the same scope. Until then it is the agent's logger.
/// </summary>
public class CustomLogger
{
    public ILogger Logger { get; set; } = Log.Logger;
}
