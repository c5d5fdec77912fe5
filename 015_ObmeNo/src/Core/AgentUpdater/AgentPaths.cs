namespace ObmeNo.Core.AgentUpdater;

/// <summary>Where this agent runs from; the updater layout is resolved from this folder.</summary>
internal sealed class AgentPaths
{
    public string InstallRoot { get; init; } = AppContext.BaseDirectory;
}
