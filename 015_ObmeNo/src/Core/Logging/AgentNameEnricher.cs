using Serilog.Core;
using Serilog.Events;

namespace ObmeNo.Core.Logging;

/// <summary>
/// Adds the agent's name, as the cloud last reported it, and its version to every event.
/// </summary>
public class AgentNameEnricher : ILogEventEnricher
{
    private volatile string _agentName = "unknown";

    public string AgentName => _agentName;

    public void SetAgentName(string agentName)
    {
        _agentName = string.IsNullOrWhiteSpace(agentName) ? "unknown" : agentName;
    }

    public void Enrich(LogEvent logEvent, ILogEventPropertyFactory propertyFactory)
    {
        logEvent.AddPropertyIfAbsent(propertyFactory.CreateProperty(LogContextProperties.AgentName, _agentName));
        logEvent.AddPropertyIfAbsent(propertyFactory.CreateProperty(LogContextProperties.AgentVersion, BuildInfo.Version));
    }
}
