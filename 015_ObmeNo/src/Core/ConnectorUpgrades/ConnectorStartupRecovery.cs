using System.Text.Json;
using Microsoft.Extensions.Options;
using SolleVia.DataAgent.ConnectorContracts.Manifest;
using SolleVia.DataAgent.UpgradeGraph;
namespace ObmeNo.Core.ConnectorUpgrades;
/// <summary>
/// Represents an atomic recovery result returned by the worker composition root.
/// </summary>
internal sealed record ConnectorStartupRecoveryResult(
    IReadOnlyList<string> LoadedPackageIds,
    IReadOnlyList<ConnectorStartupRecoveryDiagnostic> Diagnostics,
    Task<bool>? DeferredRetirementFinalization = null)
{
    /// <summary>Indicates whether service startup must stop.</summary>
    public bool RequiresRecovery => Diagnostics.Any(item => item.Condition is
        ConnectorStartupRecoveryCondition.RollbackBlocked or
        ConnectorStartupRecoveryCondition.CurrentKnownGoodLoadFailed or
        ConnectorStartupRecoveryCondition.StartupRecoveryFailed);
}
/// <summary>
/// Represents the diagnostic fields owned by a blocked retirement outcome.
/// </summary>
internal sealed record ConnectorRetirementRecoverySnapshot(
    string PackageId,
    string InstanceId,
    string ProviderGenerationId,
    int FailedAttempts,
    string FailureType,
    DateTimeOffset? NextRetryAt);
/// <summary>
/// Coordinates blocked retirement diagnostics with the service-owned shutdown generation.
/// </summary>
internal sealed class ConnectorRetirementRecovery
{
    private string _packageId;
    private string _instanceId;
    private string _generationId;
    private readonly object _gate = new();
    private ConnectorRetirementRecoverySnapshot? _snapshot;
    private SolleVia.DataAgent.ConnectorContracts.ConnectorStopRequest? _shutdownRequest;
    /// <summary>
    /// Continuations run asynchronously so waiters do not resume inline while the gate is held.
    /// </summary>
    private readonly TaskCompletionSource _shutdown = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Initializes a recovery coordinator for one package, runtime instance, and provider generation.
    /// </summary>
    public ConnectorRetirementRecovery(string packageId, string instanceId, string generationId)
    {
        _packageId = packageId;
        _instanceId = instanceId;
        _generationId = generationId;
        FirstFailure = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }
    /// <summary>Completes when retirement blocks for the first time in this startup.</summary>
    public TaskCompletionSource FirstFailure { get; }
    /// <summary>Returns the current diagnostic snapshot.</summary>
    public ConnectorRetirementRecoverySnapshot? Snapshot()
    {
        lock (_gate)
            return _snapshot;
    }
    /// <summary>Returns the applicable Service-owned stop request when one has been published.</summary>
    public SolleVia.DataAgent.ConnectorContracts.ConnectorStopRequest? ShutdownRequest
    {
        get { lock (_gate) return _shutdownRequest; }
    }
    /// <summary>Requests shutdown and unblocks this retirement task.</summary>
    public void RequestShutdown(SolleVia.DataAgent.ConnectorContracts.ConnectorStopRequest request)
    {
        lock (_gate)
        {
            // The request is stored before the shutdown task completes, so code resumed by that
            // completion can read ShutdownRequest; a later call replaces the request but cannot
            // complete the task again.
            _shutdownRequest = request;
            _shutdown.TrySetResult();
        }
    }
    /// <summary>Records a blocked outcome and waits for the retry delay or shutdown.</summary>
    public Task Block(string failureType, TimeProvider clock)
    {
        lock (_gate)
        {
            // Attempts count up across blocks until Clear resets the snapshot, so the backoff
            // keeps growing while retirement keeps failing.
            var attempts = (_snapshot?.FailedAttempts ?? 0) + 1;
            // Backoff doubles from 5 seconds per failed attempt and stops growing at attempt 5: 5,
            // 10, 20, 40, then 60 for attempt 5 and beyond (80 is capped to 60).
            var delay = TimeSpan.FromSeconds(Math.Min(5 * (1 << Math.Min(attempts - 1, 4)), 60));
            _snapshot = new(_packageId, _instanceId, _generationId, attempts, failureType,
                clock.GetUtcNow() + delay);
            // Completes on whichever comes first, the retry delay or a shutdown request, so a
            // blocked retirement never outlives shutdown; the delay uses the supplied clock so
            // tests can advance time.
            var result = Task.WhenAny(Task.Delay(delay, clock, CancellationToken.None),
                _shutdown.Task);
            // Only the first call completes it; later blocks leave it unchanged.
            FirstFailure.TrySetResult();
            return result;
        }
    }
    /// <summary>Clears the published retry target while the collector retries.</summary>
    public void Retrying()
    {
        lock (_gate)
            if (_snapshot is not null)
                _snapshot = _snapshot with { NextRetryAt = null };
    }
    /// <summary>Clears diagnostics after retirement succeeds.</summary>
    public ConnectorRetirementRecoverySnapshot? Clear()
    {
        lock (_gate)
        {
            // Returns the last snapshot so the caller can report what was cleared; null when
            // nothing was blocked.
            var value = _snapshot;
            _snapshot = null;
            return value;
        }
    }
}
