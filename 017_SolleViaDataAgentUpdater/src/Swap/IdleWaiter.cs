using SolleVia.DataAgent.Updater.Agent;
using SolleVia.DataAgent.UpdaterPipe;

namespace SolleVia.DataAgent.Updater.Swap;

/// <summary>The agent's state at the moment the wait for it ended, and whether it ended.</summary>
/// <param name="State">The state last read, <see langword="null"/> when the agent was never reached.</param>
/// <param name="FailureReason">Why the wait ended without the condition being seen; otherwise <see langword="null"/>.</param>
internal sealed record IdleOutcome(AgentState? State, string? FailureReason);

/// <summary>
/// Waits for the agent to be idle before it is stopped.
/// </summary>
/// <remarks>
/// A forced run does not wait for idle at all.
/// </remarks>
internal sealed class IdleWaiter(AgentChannel agent, UpdaterOptions options, TimeProvider time, Pacer pacer, ILogger<IdleWaiter> logger)
{
    /// <summary>Two polls holding idle state before the wait counts: enough to ride past one poll catching the agent mid-pass.</summary>
    private const int IdlePollsRequired = 2;

    // Read once. A value that cannot be read is ignored rather than read a particular way.
    private readonly MaintenanceWindow? _window =
        ReadWindow(options.MaintenanceWindow, logger);

    /// <summary>
    /// Waits until <paramref name="force"/>, two polls show the agent idle, the agent's
    /// maintenance window is open, or the wait times out.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Idle is not enough on a single poll: one poll can catch the agent between two passes
    /// of its work, so two polls in a row must see it idle.
    /// </para>
    ///
    /// <para>
    /// Inside the agent's maintenance window the agent is not waited on at all.
    /// </para>
    /// </remarks>
    /// <returns>The last state read, and whether it was reached.</returns>
    public async Task<IdleOutcome> WaitAsync(bool force, CancellationToken cancellationToken)
    {
        var deadline = time.GetUtcNow() + options.MaximumIdleWait;

        var idlePolls = 0;

        // An unreachable agent is polled again rather than failing the run.
        while (true)
        {
            var state = await TryGetStateAsync(cancellationToken);

            if (state is not null)
            {
                // Any readable poll that is not idle, including one with Idle unset, resets the
                // count.
                idlePolls = state.Activity.Idle == true ? idlePolls + 1 : 0;

                // A forced run returns on the first readable state, so it still needs the agent
                // reachable once; an unreachable agent reaches the timeout even when forced.
                if (force || idlePolls >= IdlePollsRequired || IsInsideWindow())
                {
                    return new IdleOutcome(state, null);
                }
            }
            else
            {
                // "Idle on two polls" means two polls that each saw the agent idle, not one
                // streak of unreadable polls bracketing a single readable one.
                idlePolls = 0;
            }

            if (time.GetUtcNow() >= deadline)
            {
                logger.LogWarning("The agent was not idle within {MaximumWait}", options.MaximumIdleWait);

                // The last state is not returned on timeout, even if one was read.
                return new IdleOutcome(null, "idle_wait_exceeded");
            }

            await pacer.DelayAsync(options.IdleWaitPollInterval, cancellationToken);
        }
    }

    private static MaintenanceWindow? ReadWindow(string setting, ILogger logger)
    {
        try
        {
            return MaintenanceWindow.Parse(setting);
        }
        catch (FormatException ex)
        {
            // A window that cannot be parsed leaves the waiter relying on idle polls and the
            // timeout alone.
            logger.LogError(ex, "Ignoring Updater:MaintenanceWindow");
            return null;
        }
    }

    private bool IsInsideWindow()
    {
        // The window is a time of day on the local clock.
        return _window?.Contains(TimeOnly.FromDateTime(time.GetLocalNow().DateTime)) == true;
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
            // An unreachable agent is not idle yet; the next poll usually reaches it.
            return null;
        }
    }
}
