namespace SolleVia.DataAgent.Updater;

/// <summary>
/// Where the updater keeps what it works on, all derived from the agent's install root:
/// <code>
///   &lt;InstallRoot&gt;\versions\&lt;v&gt;\          one folder per staged agent version
///     .staging\  .downloads\                 work folders, on the same volume as the versions
///   &lt;InstallRoot&gt;\Updater\state\            restricted to SYSTEM and Administrators
///     journal.json  state.json  status.json
///     manifests\&lt;v&gt;.json  backups\  logs\  lab\
/// </code>
/// </summary>
internal sealed class UpdaterLayout
{
    private UpdaterLayout(string installRoot)
    {
        InstallRoot = installRoot;
        VersionsRoot = Path.Combine(installRoot, "versions");
        StagingRoot = Path.Combine(VersionsRoot, ".staging");
        DownloadsRoot = Path.Combine(VersionsRoot, ".downloads");
        StateRoot = Path.Combine(installRoot, "Updater", "state");
        LogsRoot = Path.Combine(StateRoot, "logs");
        LabRoot = Path.Combine(StateRoot, "lab");
        BackupsRoot = Path.Combine(StateRoot, "backups");
        StatusFile = Path.Combine(StateRoot, "status.json");
        StateFile = Path.Combine(StateRoot, "state.json");
        JournalFile = Path.Combine(StateRoot, "journal.json");
    }

    public string InstallRoot { get; }

    public string VersionsRoot { get; }

    public string StagingRoot { get; }

    public string DownloadsRoot { get; }

    public string StateRoot { get; }

    public string LogsRoot { get; }

    public string LabRoot { get; }

    public string BackupsRoot { get; }

    public string StatusFile { get; }

    public string StateFile { get; }

    public string JournalFile { get; }

    public string VersionFolder(string version) => Path.Combine(VersionsRoot, version);

    public string VersionManifestFile(string version) => Path.Combine(StateRoot, "manifests", version + ".json");

    /// <summary>
    /// The configured root, or else the one the updater's own folder sits in: the updater runs
    /// from <c>&lt;InstallRoot&gt;\Updater</c> as installed, or from
    /// <c>&lt;InstallRoot&gt;\Updater\versions\&lt;v&gt;</c> once the agent has replaced it.
    /// </summary>
    public static UpdaterLayout Resolve(string? installRoot, string baseDirectory)
    {
        if (!string.IsNullOrWhiteSpace(installRoot))
        {
            return new UpdaterLayout(Path.GetFullPath(installRoot));
        }

        var folder = Path.TrimEndingDirectorySeparator(Path.GetFullPath(baseDirectory));
        var parent = Path.GetDirectoryName(folder);
        if (string.Equals(Path.GetFileName(parent), "versions", StringComparison.OrdinalIgnoreCase))
        {
            folder = Path.GetDirectoryName(parent)!;
        }

        return new UpdaterLayout(Path.GetDirectoryName(folder)
            ?? throw new InvalidOperationException($"'{baseDirectory}' has no install root above it."));
    }
}
