using System.ComponentModel;
using SolleVia.DataAgent.UpdaterPipe;

namespace SolleVia.DataAgent.Updater.Agent;

/// <summary>
/// One logical conversation with the Data Agent over <see cref="IAgentPipeClient"/>, one
/// exchange at a time.
/// </summary>
internal sealed class AgentChannel(IAgentPipeClient client, string updaterVersion)
{
    /// <summary>
    /// Allows one exchange at a time, since callers share this one channel.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public string? UpdaterVersion { get; } = updaterVersion;

    /// <summary>
    /// Sent with every request; null means readiness is not reported.
    /// </summary>
    public bool? Ready { get; set; }

    /// <summary>
    /// Ask for the agent's current state.
    /// </summary>
    public Task<UpdaterResponse> GetStateAsync(CancellationToken cancellationToken) =>
      SendAsync(new UpdaterRequest(ApiVersion: 1, Operation: "state", Report: null, UpdaterVersion: UpdaterVersion, Ready: Ready), cancellationToken);

    public Task<UpdaterResponse> SendStatusAsync(UpgradeStatusReport report, CancellationToken cancellationToken) =>
        SendAsync(new UpdaterRequest(ApiVersion: 1, Operation: "status", Report: report, UpdaterVersion: UpdaterVersion, Ready: Ready), cancellationToken);

    /// <summary>
    /// Whether a failure to reach the agent is transport-level — absence, a busy single instance,
    /// a timed-out wait — rather than a malformed or refused exchange.
    /// </summary>
    public static bool IsUnreachable(Exception exception) =>
        exception is UpdaterPipeException
            or IOException
            or TimeoutException
            or UnauthorizedAccessException
            or OperationCanceledException
            or Win32Exception;

    private async Task<UpdaterResponse> SendAsync(UpdaterRequest request, CancellationToken cancellationToken)
    {
        // Cancellation while waiting throws before the gate is taken, so no release is owed.
        await _gate.WaitAsync(cancellationToken);
        try
        {
            return await client.SendAsync(request, cancellationToken);
        }
        finally
        {
            _gate.Release();
        }
    }
}
