namespace ObmeNo.Core.AgentUpdater;

/// <summary>
/// Where the agent's installed updaters live, and the files kept for them. Derived from the one
/// folder the agent runs from.
///
/// It follows from that path alone:
/// <code>
///   &lt;InstallRoot&gt;\Updater\versions\          installed updater folders, one per version
///     .staging\                                  where a new updater is prepared
///     swap.json                                  the swap record
///     lab-rollback.json                          a locally queued rollback request
///   &lt;InstallRoot&gt;\Updater\state\
///     journal.json
///     state.json
///     status.json
///     lab\command.json
///     lab\reports.log
/// </code>
/// </summary>
internal sealed class UpdaterSwapLayout
{
    private const string VersionsFolderName = "versions";

    public UpdaterSwapLayout(string installRoot, string agentInstallFolder, bool agentRunsFromVersionFolder)
    {
        InstallRoot = installRoot;
        AgentInstallFolder = agentInstallFolder;
        var updaterRoot = Path.Combine(installRoot, "Updater");
        InstalledUpdatersRoot = Path.Combine(updaterRoot, VersionsFolderName);
        StagingRoot = Path.Combine(InstalledUpdatersRoot, ".staging");
        RecordFile = Path.Combine(InstalledUpdatersRoot, "swap.json");
        LabRequestFile = Path.Combine(InstalledUpdatersRoot, "lab-rollback.json");
        var agentState = Path.Combine(updaterRoot, "state");
        UpdaterJournalFile = Path.Combine(agentState, "journal.json");
        UpdaterStateFile = Path.Combine(agentState, "state.json");
        UpdaterStatusFile = Path.Combine(agentState, "status.json");
        UpdaterLabCommandFile = Path.Combine(agentState, "lab", "command.json");
        UpdaterLabReportFile = Path.Combine(agentState, "lab", "reports.log");
        // The bundled updater exists only in the versioned layout; a flat install carries none to
        // install.
        BundledExecutable = agentRunsFromVersionFolder
            ? Path.Combine(agentInstallFolder, "Updater", "GWAgentUpdater.exe")
            : null;
    }

    /// <summary>The install folder everything else hangs off.</summary>
    public string InstallRoot { get; }

    /// <summary>The folder the agent runs from.</summary>
    public string AgentInstallFolder { get; }

    public string InstalledUpdatersRoot { get; }

    public string StagingRoot { get; }

    /// <summary>The swap record.</summary>
    public string RecordFile { get; }

    /// <summary>The queued local rollback request.</summary>
    public string LabRequestFile { get; }

    public string UpdaterJournalFile { get; }

    public string UpdaterStateFile { get; }

    public string UpdaterStatusFile { get; }

    public string UpdaterLabCommandFile { get; }

    public string UpdaterLabReportFile { get; }

    /// <summary>
    /// The updater the agent's version folder carries. <c>null</c> when the agent does not run
    /// from a version folder.
    /// </summary>
    public string? BundledExecutable { get; }

    /// <summary>The agent assembly in the folder the agent runs from.</summary>
    public string AgentEntryAssembly
        => Path.Combine(AgentInstallFolder, "ObmeNo.dll");

    /// <summary>The folder an updater version is installed in, under the versions folder.</summary>
    public string InstalledFolder(string version)
        => Path.Combine(InstalledUpdatersRoot, version);

    /// <summary>
    /// Resolves the layout from the folder the agent runs from. When that folder sits in a
    /// <c>versions</c> folder, the install root is the parent of <c>versions</c>; otherwise the
    /// install root is the agent folder's parent.
    /// </summary>
    public static UpdaterSwapLayout Resolve(string agentInstallFolder)
    {
        // The trailing separator is trimmed so GetDirectoryName gives the real parent; for
        // C:\A\versions\2.0\ that is C:\A\versions, so the install root is C:\A.
        string full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(agentInstallFolder));
        var parent = Path.GetDirectoryName(full)
                     ?? throw new InvalidOperationException("The agent's install folder has no parent.");
        if (string.Equals(Path.GetFileName(parent), VersionsFolderName, StringComparison.OrdinalIgnoreCase))
        {
            var installRoot = Path.GetDirectoryName(parent);
            // A versions folder at a drive root has no parent, and then the flat layout is used
            // instead.
            if (installRoot is not null)
            {
                return new UpdaterSwapLayout(installRoot, full, agentRunsFromVersionFolder: true);
            }
        }

        return new UpdaterSwapLayout(parent, full, agentRunsFromVersionFolder: false);
    }
}
