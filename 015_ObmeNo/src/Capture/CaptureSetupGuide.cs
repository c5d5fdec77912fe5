using System.Collections.Concurrent;
using SolleVia.Capture.Delivery.Grpc;
using SolleVia.Capture.Pairing;
using SolleVia.Capture.Setup;

namespace ObmeNo.Capture;

/// <summary>
/// Guides the first test of a managed binding: lists the inputs Capture reports, tells whether a
/// chosen input can be tested, and runs one guided test per connection that waits (up to ten
/// minutes) for the next radio recording from that input and records how its delivery ended.
/// Runs live in memory only.
/// </summary>
public sealed class CaptureSetupGuide(ManagedCaptureSetupStore bindings, CaptureSetupPolicyClient policy, TimeProvider clock)
{
    private static readonly TimeSpan RunLifetime = TimeSpan.FromMinutes(10);
    private readonly ConcurrentDictionary<Guid, GuidedRun> runs = new();

    public Task<object> Sources(Guid connectionId, CancellationToken ct)
    {
        var binding = Binding(connectionId);
        return Task.FromResult<object>(new
        {
            connectionId,
            observedInputs = policy.LocalInputs(binding),
            runtime = bindings.RuntimeForGuide(connectionId),
        });
    }

    public Task<object> GetReadiness(Guid connectionId, GuidedSource? source, CancellationToken ct)
    {
        var state = Readiness(Binding(connectionId), source);
        return Task.FromResult<object>(new { connectionId, source, state, ready = state == "ready" });
    }

    private string Readiness(CaptureSetupBinding binding, GuidedSource? source)
    {
        var runtime = bindings.RuntimeForGuide(binding.Binding.ConnectionId);
        return !binding.Enabled ? "binding_disabled"
            : runtime?.Stage != "cloud_authorized" ? runtime?.Failure ?? runtime?.Stage ?? "not_started"
            : source is not null && !CaptureSetupPolicyClient.ValidSource(source) ? "invalid_source"
            : policy.LocalUnavailable(binding, source) ? "input_unavailable"
            : source is not null && !policy.AllowsObserved(binding, source) ? "input_not_configured"
            : "ready";
    }

    public Task<object> Start(Guid connectionId, GuidedSource? source, CancellationToken ct, string mode = "exact")
    {
        if (mode is not ("exact" or "any") || mode == "exact" && source is null)
            throw new PairingException("invalid_source", "Choose an input, or let the test use any input.");
        var binding = Binding(connectionId);
        if (Readiness(binding, source) is var state && state != "ready")
            throw new PairingException(state, "The binding is not ready for a guided test.");
        var now = clock.GetUtcNow();
        var run = new GuidedRun(Guid.NewGuid(), connectionId, binding.Binding.AgentId, binding.Binding.TenantId,
            binding.Binding.CaptureInstanceId, binding.ConnectionsBaseUrl, binding.EnrollmentRevision,
            source ?? new GuidedSource("", "", ""), now, now + RunLifetime, SelectionMode: mode);
        runs[connectionId] = run;
        return Task.FromResult(View(run));
    }

    public Task<object> Status(Guid connectionId, CancellationToken ct)
    {
        SweepExpired();
        return Task.FromResult<object>(runs.TryGetValue(connectionId, out var run) ? View(run) : new { connectionId, state = "not_started" });
    }

    public void Remove(Guid connectionId) => runs.TryRemove(connectionId, out _);

    /// <summary>Marks runs that saw no traffic before their expiry, and drops runs a day past it.</summary>
    public void SweepExpired()
    {
        var now = clock.GetUtcNow();
        foreach (var (id, run) in runs)
        {
            if (run.ExpiresAt.AddDays(1) <= now) runs.TryRemove(id, out _);
            else if (run.ExpiresAt <= now && run.LocalOutcome == "waiting_for_traffic")
                runs.TryUpdate(id, run with { LocalOutcome = "no_traffic", LocalOutcomeAt = now }, run);
        }
    }

    /// <summary>Records the first matching recording a waiting run sees, with its delivery outcome.</summary>
    internal void Observe(Guid? connectionId, RecordingMetadataProto metadata, CaptureDeliveryResult result)
    {
        if (connectionId is not { } id || !runs.TryGetValue(id, out var run)) return;
        var now = clock.GetUtcNow();
        var observed = new GuidedSource(metadata.Source?.Vendor ?? "", metadata.Source?.SourceId ?? "", metadata.Source?.ChannelId ?? "");
        if (run.ExpiresAt <= now || run.RecordingId is not null || run.SelectionMode == "exact" && observed != run.Source
            || !Guid.TryParse(metadata.RecordingId, out var recordingId))
            return;
        var outcome = result.Outcome switch
        {
            CaptureDeliveryOutcome.Accepted => "delivered",
            CaptureDeliveryOutcome.Failed => "rejected",
            CaptureDeliveryOutcome.Retryable => "retrying",
            _ => "not_delivered",
        };
        runs.TryUpdate(id, run with { RecordingId = recordingId, ObservedAt = now, ObservedSource = observed, LocalOutcome = outcome, LocalOutcomeAt = now }, run);
    }

    private CaptureSetupBinding Binding(Guid connectionId)
        => bindings.FindForGuide(connectionId) ?? throw new PairingException("binding_not_found", "Refresh setup; this binding no longer exists.");

    private static object View(GuidedRun run) => new
    {
        runId = run.RunId, connectionId = run.ConnectionId, source = run.Source, selectionMode = run.SelectionMode,
        startedAt = run.StartedAt, expiresAt = run.ExpiresAt, state = run.LocalOutcome, stateAt = run.LocalOutcomeAt,
        recordingId = run.RecordingId, observedAt = run.ObservedAt, observedSource = run.ObservedSource,
    };
}
