namespace SolleVia.DataAgent.Updater;

/// <summary>
/// Stable upgrade-status reason codes owned by the updater.
/// </summary>
public static class UpdaterReasons
{
    /// <summary>The command was missing fields or named an unsupported API version.</summary>
    public const string InvalidCommand = "invalid_command";

    /// <summary>The payload needs the full installer rather than an update.</summary>
    public const string RequiresInstaller = "requires_installer";

    /// <summary>A rollback was commanded but there is no previous version to return to.</summary>
    public const string NoPreviousVersion = "no_previous_version";

    /// <summary>A downgrade to the requested version is refused.</summary>
    public const string DowngradeRefused = "downgrade_refused";

    /// <summary>The agent's running version could not be learned.</summary>
    public const string AgentVersionUnknown = "agent_version_unknown";

    /// <summary>No trusted publisher verifies the release.</summary>
    public const string NoTrustedPublisher = "no_trusted_publisher";

    /// <summary>A folder the updater relies on is not secured as expected.</summary>
    public const string InsecureFolder = "insecure_folder";

    /// <summary>Not enough free space to download and extract the archive.</summary>
    public const string DiskSpace = "disk_space";

    /// <summary>The archive could not be downloaded — as opposed to downloaded but wrong.</summary>
    public const string DownloadFailed = "download_failed";

    /// <summary>The download link has expired — distinct from <see cref="DownloadFailed"/>.</summary>
    public const string DownloadUrlExpired = "download_url_expired";

    /// <summary>The downloaded bytes are not the size the command declared.</summary>
    public const string SizeMismatch = "size_mismatch";

    /// <summary>The downloaded bytes hash differently than the command declared.</summary>
    public const string HashMismatch = "hash_mismatch";

    /// <summary>The payload archive is not valid.</summary>
    public const string ArchiveInvalid = "archive_invalid";

    /// <summary>A signature in the payload is missing or invalid.</summary>
    public const string SignatureInvalid = "signature_invalid";

    /// <summary>The version's folder already holds different bytes from a previous staging with the same version.</summary>
    public const string VersionFolderConflict = "version_folder_conflict";

    /// <summary>Staging failed for any other reason.</summary>
    public const string StagingFailed = "staging_failed";

    /// <summary>The updater was interrupted before the work finished.</summary>
    public const string Interrupted = "interrupted";

    /// <summary>The rollback target is not allowed.</summary>
    public const string RollbackTargetNotAllowed = "rollback_target_not_allowed";

    /// <summary>An installer intervened.</summary>
    public const string InstallerIntervened = "installer_intervened";

    /// <summary>Waiting for the agent to go idle took too long.</summary>
    public const string IdleWaitExceeded = "idle_wait_exceeded";

    /// <summary>The agent's state folders are not where the updater expects them.</summary>
    public const string StateFolderMismatch = "state_folder_mismatch";

    /// <summary>The agent's site settings are not migrated.</summary>
    public const string SiteSettingsNotMigrated = "site_settings_not_migrated";

    /// <summary>The agent's site settings are in an unknown state.</summary>
    public const string SiteSettingsUnknown = "site_settings_unknown";

    /// <summary>The agent did not stop within the stop timeout.</summary>
    public const string StopTimeout = "stop_timeout";

    /// <summary>Snapshotting the outgoing version failed.</summary>
    public const string SnapshotFailed = "snapshot_failed";

    /// <summary>Switching to the target version failed.</summary>
    public const string SwitchFailed = "switch_failed";

    /// <summary>The health gate did not pass within its timeout.</summary>
    public const string HealthGateTimeout = "health_gate_timeout";

    /// <summary>The agent kept crashing.</summary>
    public const string CrashLoop = "crash_loop";

    /// <summary>The rollback failed.</summary>
    public const string RollbackFailed = "rollback_failed";
}
