namespace ObmeNo.Core.Logging;

/// <summary>
/// Provides cross-cutting logging knowledge for the App. Note: do not reference
/// Serilog from this Project. This is intentional so that the Core Projects
/// have no local file logging dependencies.
/// </summary>
public static class LogContextProperties
{
    /// <summary>
    /// Defines the environment property name.
    /// </summary>
    public const string Environment = "env";
    /// <summary>
    /// Log property names; the string values are the keys sent out, so changing them renames
    /// fields.
    /// </summary>
    public const string AgentName = "agent_name";
    public const string AgentVersion = "agent_version";
    public const string ConnectorName = "connector_name";
    public const string ConnectorType = "connector_type";
    public const string ConnectorVersion = "connector_version";
    public const string Tenant = "tenant_name";
    public const string Status = "status";
    /// <summary>
    /// Keys for the agent's mode and its SLA in minutes.
    /// </summary>
    public const string DataAgentMode = "dataagent_mode";
    public const string DataAgentSlaMinutes = "dataagent_sla_minutes";
}
