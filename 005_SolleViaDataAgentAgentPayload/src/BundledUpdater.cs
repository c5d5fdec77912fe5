namespace SolleVia.DataAgent.AgentPayload;

// Names and locates the updater a full install ships into its Updater folder. The work
// computer ships no update manifest, so this is the one source of truth the installer
// lifecycle, the service, and the shipped-layout test all share.
public static class BundledUpdater
{
    public const string FolderName = "Updater";
    public const string Executable = "GWAgentUpdater.exe";
    public const string Settings = "appsettings.json";

    /// <summary>
    /// The two shipped file names, in no order the checks depend on.
    /// </summary>
    public static IReadOnlyList<string> Files { get; } = [Executable, Settings];
}
