using System.Text.Json.Serialization;

namespace SolleVia.DataAgent.UpdaterPipe;

/// <summary>Which agent process answered, and the folders it runs from and keeps its data in.</summary>
public sealed record AgentIdentity(
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("processId")] int ProcessId,
    [property: JsonPropertyName("installFolder")] string InstallFolder,
    [property: JsonPropertyName("stateFolder")] string StateFolder);

/// <summary>The agent's answer to the updater's "state" request.</summary>
public sealed record AgentState(
    [property: JsonPropertyName("agent")] AgentIdentity Agent,
    [property: JsonPropertyName("health")] AgentHealth Health,
    [property: JsonPropertyName("activity")] AgentActivity Activity);
