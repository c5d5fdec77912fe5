using SolleVia.DataAgent.Updater.Agent;
using SolleVia.DataAgent.UpdaterPipe;
using SolleVia.DataAgent.UpdaterPipe.Service;

namespace SolleVia.DataAgent.Updater.Swap;

/// <summary>What a candidate version must reach to be kept.</summary>
/// <param name="Version">The version the agent must report.</param>
/// <param name="InstallFolder">The folder the agent must be running from.</param>
/// <param name="StateFolder">The database folder the agent must be using.</param>
/// <param name="Baseline">What the pre-update agent looked like, if it could be asked.</param>
/// <param name="StablePeriod">How long the service must stay running and healthy.</param>
/// <param name="CompareConnectors">
/// Whether the running-connector sets are compared.
/// </param>
internal sealed record GateTarget(
    string Version,
    string InstallFolder,
    string StateFolder,
    GateBaseline? Baseline,
    TimeSpan StablePeriod,
    bool CompareConnectors = true);

/// <summary>
/// Watches a candidate version until it has proven itself over a period of time.
/// </summary>
/// <remarks>
/// <para>
/// Passing the gate is a condition on a candidate's state. Staying there is a second,
/// independent condition, because a version that passes as soon as it is running would be
/// kept even if the agent then began restarting — and a thrashing agent is exactly what an
/// update is being rolled back for.
/// </para>
///
/// <para>
/// Whether a state passes is decided in <see cref="Passes"/>. A running service alone is not
/// a pass; a state that could not be read is not a pass; and a state from a process other
/// than the running one, or from another folder, is not a pass either.
/// </para>
///
/// <para>
/// Nothing here is read directly: the agent's state is asked over the pipe.
/// </para>
/// </remarks>
internal sealed class HealthGate(
    IServiceManager services,
    AgentChannel agent,
    UpdaterOptions options,
    TimeProvider time,
    Pacer pacer,
    ILogger<HealthGate> logger)
{
    private const string Service = "GWDataAgent";

    /// <summary>Whether a connector reported by a health update counts as running.</summary>
    /// <remarks>
    /// <c>started</c>, and <c>scheduled</c> for a connector waiting for its next run.
    /// Anything else is down.
    /// </remarks>
    public static bool IsRunning(string connectorState)
    {
        return connectorState is "started" or "scheduled";
    }

    /// <summary>
    /// Watches the candidate until it passes for <see cref="GateTarget.StablePeriod"/>, or the
    /// attempt is given up on.
    /// </summary>
    /// <returns><see langword="null"/> when it passed; otherwise the reason, for the record.</returns>
    public async Task<string?> RunAsync(GateTarget target, CancellationToken cancellationToken)
    {
        var deadline = time.GetUtcNow() + options.HealthGateTimeout;
        var starts = 0;

        DateTimeOffset? passingSince = null;
        var processId = 0;

        void Start()
        {
            starts++;

            try
            {
                services.Start(Service);
            }
            catch (ServiceControlException ex)
            {
                // Not worth stopping for: a start that fails shows up as another stop, and a
                // service that stays stopped is a crash loop.
                logger.LogWarning(ex, "Starting version {Version} failed", target.Version);
            }
        }

        Start();

        while (true)
        {
            var status = services.GetStatus(Service);

            // A process id is only compared once one has been seen, and a reported id of 0 is
            // never taken as a different run.
            if (status.State is ServiceState.Stopped
                || (processId != 0 && status.ProcessId != 0 && status.ProcessId != processId))
            {
                // Either way the agent stopped: a stopped service, or a different process id,
                // which is a different run of the agent. Neither is a pass.
                passingSince = null;

                if (starts >= options.HealthGateMaximumStarts)
                {
                    // A candidate that keeps stopping is a crash loop.
                    logger.LogWarning(
                        "Version {Version} stopped {Starts} times during the health gate",
                        target.Version,
                        starts);

                    return "crash_loop";
                }

                logger.LogWarning("Version {Version} stopped during the health gate; starting it again", target.Version);
                // Cleared so the next running poll adopts the new process as the one being watched
                // instead of counting it as another restart.
                processId = 0;

                // A stopped service is started again; a new process means it was already
                // restarted, which still counts as a start.
                if (status.State is ServiceState.Stopped)
                {
                    Start();
                }
                else
                {
                    // The service restarted on its own, so it is counted without another start; a
                    // 3-start limit is reached after the first start plus two unprompted restarts.
                    starts++;
                }
            }
            else if (status.State == ServiceState.Running && status.ProcessId != 0)
            {
                processId = status.ProcessId;

                var state = await TryGetStateAsync(cancellationToken);

                if (state is not null && Passes(target, state, processId))
                {
                    // The stable period runs from the first passing poll and resets on any failing
                    // one; with a 5-minute period and a 30-second poll, about eleven passing polls
                    // in a row are needed.
                    passingSince ??= time.GetUtcNow();

                    if (time.GetUtcNow() - passingSince >= target.StablePeriod)
                    {
                        return null;
                    }
                }
                else
                {
                    passingSince = null;
                }
            }

            // Checked after a pass has had its chance, so a candidate whose stable period ends
            // exactly at the deadline is still kept.
            if (time.GetUtcNow() >= deadline)
            {
                logger.LogWarning(
                    "Version {Version} did not pass the health gate within {Timeout}",
                    target.Version,
                    options.HealthGateTimeout);

                return "health_gate_timeout";
            }

            await pacer.DelayAsync(options.ActivePollInterval, cancellationToken);
        }
    }

    /// <summary>
    /// Whether a state is one this candidate has earned, rather than the absence of failure.
    /// </summary>
    /// <remarks>
    /// Checked first: the state is about this version, this process, this install folder and
    /// the database folder the agent was told to use; and the agent has polled the cloud at
    /// least once.
    /// </remarks>
    internal static bool Passes(GateTarget target, AgentState state, int processId)
    {
        if (state.Agent.Version != target.Version
            // WindowsPaths, not string equality: one folder can be written more than one way.
            || state.Agent.ProcessId != processId
            || !WindowsPaths.Same(state.Agent.InstallFolder, target.InstallFolder)
            || !WindowsPaths.Same(state.Agent.StateFolder, target.StateFolder)
            || state.Health.FirstCloudPollAt is null)
        {
            return false;
        }

        var baseline = target.Baseline;

        if (baseline is null)
        {
            // Nothing was answered before the update, so there is nothing to fall short of.
            return true;
        }

        // An agent that had applied its configuration before the update must apply it again.
        if (baseline.ConfigurationApplied
            && state.Health.ConfigurationAppliedAt is null)
        {
            return false;
        }

        if (!target.CompareConnectors)
        {
            // The connector sets are not comparable for this candidate.
            return true;
        }

        // When either report is incomplete, a connector missing from the new set could simply be
        // unreported.
        if (baseline.ConnectorsOmitted > 0 || state.Health.ConnectorsOmitted > 0)
        {
            // Either side left connectors out of its report, so the sets cannot be compared;
            // the agent's own health verdict stands instead.
            return state.Health.Healthy;
        }

        // Every connector that was running before the update must be running again.
        var running = new HashSet<int>(
            from connector in state.Health.Connectors
            where IsRunning(connector.State)
            select connector.Id);

        // Extra connectors running now are allowed; only ones that were running before and are not
        // now fail the gate.
        return baseline.RunningConnectorIds.All(running.Contains);
    }

    private async Task<AgentState?> TryGetStateAsync(CancellationToken cancellationToken)
    {
        try
        {
            var response = await agent.GetStateAsync(cancellationToken);
            return response.State;
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested && AgentChannel.IsUnreachable(ex))
        {
            // An unreachable agent is not passing yet; the next poll tries again.
            return null;
        }
    }
}
