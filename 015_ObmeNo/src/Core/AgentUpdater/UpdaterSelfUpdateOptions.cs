using System;

namespace ObmeNo.Core.AgentUpdater;

/// <summary>
/// Configures the agent's handing of ITS OWN new version to the installed
/// self-updater.
/// </summary>
internal sealed class UpdaterSelfUpdateOptions
{
    public const string SectionName = "UpdaterSelfUpdate";

    /// <summary>
    /// Send the agent's OWN version to the installed updater.
    /// </summary>
    public bool Enabled { get; set; } = true;

    public TimeSpan CheckInterval { get; set; } = TimeSpan.FromMinutes(1);

    public TimeSpan HoldSettleTime { get; set; } = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Stop and start timeouts bound each wait during the hand-off; they are independent of the
    /// poll interval below.
    /// </summary>
    public TimeSpan StopTimeout { get; set; } = TimeSpan.FromSeconds(60);

    public TimeSpan StartTimeout { get; set; } = TimeSpan.FromMinutes(5);

    /// <summary>
    /// How long the new agent must stay running before the hand-off counts as stable.
    /// </summary>
    public TimeSpan StablePeriod { get; set; } = TimeSpan.FromSeconds(60);

    public TimeSpan PollInterval { get; set; } = TimeSpan.FromSeconds(2);

    /// <summary>
    /// A failed hand-off is not retried until this much time has passed, much longer than the
    /// normal check interval.
    /// </summary>
    public TimeSpan RetryAfterError { get; set; } = TimeSpan.FromHours(1);
}

/// <summary>
/// The updater refused or could not finish the agent's swap.
/// </summary>
internal sealed class UpdaterInstallRefusedException : Exception
{
    public UpdaterInstallRefusedException(string message)
        : base(message)
    {
    }
}
