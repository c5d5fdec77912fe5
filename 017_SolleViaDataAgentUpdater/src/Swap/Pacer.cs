namespace SolleVia.DataAgent.Updater.Swap;

/// <summary>
/// Waiting between polls, behind the time abstraction only.
/// </summary>
/// <remarks>
/// <para>
/// A <c>Task.Delay(..., TimeProvider)</c> registers with the same clock, so a fake time
/// provider fires it under control and the tests stop sleeping. One choke point, rather than
/// a test clock handed to each thing that waits:
/// </para>
/// <list type="bullet">
/// <item><description><see cref="IdleWaiter"/> between polls for the agent to become idle;</description></item>
/// <item><description><see cref="HealthGate"/>'s polls of a candidate version.</description></item>
/// </list>
/// </remarks>
/// <param name="time">The time source.</param>
internal class Pacer(TimeProvider time)
{
    /// <summary>Waits for <paramref name="delay"/>, measured by the time source, or until the run is cancelled.</summary>
    public virtual Task DelayAsync(TimeSpan delay, CancellationToken cancellationToken) =>
        Task.Delay(delay, time, cancellationToken);
}
