namespace SolleVia.DataAgent.Updater;

/// <summary>The updater's settings, bound from the <c>Updater</c> section of its appsettings.json.</summary>
internal sealed class UpdaterOptions
{
    /// <summary>The agent's install root; null derives it from the folder the updater runs from.</summary>
    public string? InstallRoot { get; set; }

    /// <summary>Publishers written as <c>common name|organization</c>; empty trusts the updater's own signer.</summary>
    public string[] TrustedPublishers { get; set; } = [];

    /// <summary>How long a report the cloud never acknowledged is kept.</summary>
    public TimeSpan StatusRetention { get; set; } = TimeSpan.FromDays(7);

    public TimeSpan DownloadTimeout { get; set; } = TimeSpan.FromMinutes(30);

    public int DownloadAttempts { get; set; } = 3;

    public long MinimumFreeBytesAfterStaging { get; set; } = 1L << 30;

    public long MaximumExpandedBytes { get; set; } = 4L << 30;

    public int MaximumEntryCount { get; set; } = 10_000;

    public TimeSpan MaximumIdleWait { get; set; } = TimeSpan.FromHours(4);

    public TimeSpan IdleWaitPollInterval { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>A daily <c>HH:mm-HH:mm</c> window, local time, in which the agent is not waited on; empty for none.</summary>
    public string MaintenanceWindow { get; set; } = string.Empty;

    /// <summary>How long the agent may take to stop before the swap gives up.</summary>
    public TimeSpan StopTimeout { get; set; } = TimeSpan.FromMinutes(2);

    public TimeSpan HealthGateTimeout { get; set; } = TimeSpan.FromMinutes(10);

    /// <summary>How long a candidate must keep passing before it is kept.</summary>
    public TimeSpan HealthGateStablePeriod { get; set; } = TimeSpan.FromMinutes(5);

    public int HealthGateMaximumStarts { get; set; } = 3;

    /// <summary>The poll interval while a swap is being watched.</summary>
    public TimeSpan ActivePollInterval { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>The poll interval of the service loop while nothing is under way.</summary>
    public TimeSpan PollInterval { get; set; } = TimeSpan.FromMinutes(1);

    public int RetainedVersions { get; set; } = 3;

    public int RetainedBackups { get; set; } = 3;
}
