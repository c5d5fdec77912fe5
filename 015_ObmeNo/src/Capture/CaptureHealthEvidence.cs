/*
 * Collects health evidence about one capture instance under a single lock and turns it into a
 * bounded CaptureHealthReport. Callers push observations into it: capture info, link connect and
 * loss, source diagnostics, pending counts, fetches, HTTP attempts and delivery results. Each of
 * these takes the gate and stamps times from the injected TimeProvider. Snapshot reads the same
 * state under the gate, drops sources that the current policy or mappings no longer allow, nulls
 * timestamps outside the window from seven days ago to one minute ahead, and downgrades stale live
 * states to unknown. HttpAttemptStarted hands out sequence numbers that Delivery matches, so that
 * only the newest attempt's outcome is kept.
 */
using System.Security.Cryptography;
using System.Text;
using SolleVia.Capture.Delivery.Grpc;

namespace ObmeNo.Capture;

public sealed class CaptureHealthEvidence
{
    private const int SchemaVersion = 1;
    private const string WorkerReleaseVersion = "1.1.9";
    private const int StableKeyMax = 128;
    private const string AdapterSource = "adapter";
    private const string AudioInputSource = "audio_input";
    private const string diagnosticReceiving = "receiving";
    private const string diagnosticQuiet = "quiet";
    private const string diagnosticFaulted = "faulted";
    private const string diagnosticUnknown = "unknown";
    private const string sourceFault = "source_fault";
    private const string noRecentTraffic = "no_recent_traffic";
    private const string sourceUnknown = "source_unknown";
    private const string outcomeUnknown = "unknown";
    private const string outcomeAccepted = "accepted";
    private const string outcomeRejected = "rejected";
    private const string outcomeRetryable = "retryable";
    private const string localFailureKeyUnavailable = "key_unavailable";
    private const string localFailureUndecryptable = "undecryptable";
    private const string localFailureUnsupportedFormat = "unsupported_format";

    private ManagedCaptureDefinition definition; private TimeProvider clock;
    private readonly object gate; private CaptureSetupPolicy? inputPolicy;
    private string? captureReleaseVersion; private DateTimeOffset? captureVersionObservedAt;
    private string linkState; private CaptureHealthSource[] sources;
    private DateTimeOffset? lastFetchedAt; private DateTimeOffset? lastHttpAttemptAt;
    private string? lastHttpOutcome; private long lastHttpAttemptSequence;
    private int? pendingCount; private DateTimeOffset? pendingCountAt;
    private long errorCount;
    private CaptureLocalFailureReason? lastLocalFailureReason; private DateTimeOffset? lastLocalFailureAt;

    public CaptureHealthEvidence(ManagedCaptureDefinition definition, TimeProvider clock)
    { this.definition = definition; this.clock = clock; gate = new(); linkState = "unknown"; sources = []; }
    internal void SetPolicy(CaptureSetupPolicy policy) { lock (gate) inputPolicy = policy; }
    /// <summary>
    /// Called with the gate held, from ApplyDiagnostics and Snapshot. With no policy set, a vendor
    /// is allowed when any mapping names it.
    /// </summary>
    private bool AllowsVendor(string vendor, DateTimeOffset now) =>
        inputPolicy?.AllowsVendor(vendor, definition, now) ?? definition.Mappings.Any(mapping => mapping.Vendor == vendor);

    /// <summary>
    /// Without a policy, vendor, source and channel must all equal those of a single mapping.
    /// </summary>
    private bool Allows(string vendor, string sourceId, string channelId) =>
        inputPolicy?.Allows(new(vendor, sourceId, channelId), definition, clock.GetUtcNow())
        ?? definition.Mappings.Any(m => m.Vendor == vendor && m.SourceId == sourceId && m.ChannelId == channelId);

    internal bool ObserveCaptureInfo(CaptureInfo info)
    {
        // Info that has an unparseable id or belongs to another capture instance changes nothing
        // and returns false.
        if (!Guid.TryParse(info.CaptureInstanceId, out var id) || id != definition.CaptureInstanceId) return false;
        lock (gate)
        {
            captureReleaseVersion = info.HasReleaseVersion ? ReleaseVersion(info.ReleaseVersion) : null;
            // The observation time is kept only when the version is valid, so an invalid version
            // hides its time as well.
            captureVersionObservedAt = captureReleaseVersion is null ? null : clock.GetUtcNow();
        }
        return true;
    }


    /// <summary>
    /// Accepts only ASCII digits and dots, at most 32 characters, with exactly `parts` components
    /// within the Version limits, and the string must round-trip through ToString(parts). The round
    /// trip rejects leading zeros: "01.1.9" parses, but it prints as "1.1.9" and so fails. "1.1.9"
    /// passes with parts 3 and fails with the default of 4 because of the component count.
    /// </summary>
    internal static string? ReleaseVersion(string? value, int parts = 4) => value is { Length: <=32 }
        && value.Split('.').Length == parts && value.All(c => char.IsAsciiDigit(c) || c == '.')
        && Version.TryParse(value, out var parsed) && parsed is { Major: <=255, Minor: <=255, Build: <=65535 }
        && (parts != 4 || parsed.Revision is >= 0 and <=65535) && parsed.ToString(parts) == value
            ? value : null;
    internal void LinkUnavailable()
    {
        lock (gate)
        {
            linkState = "unavailable";
            // Keeps the prior sources but marks them unknown, or builds one unknown adapter entry
            // per vendor when none exist yet.
            sources = UnknownOrPriorSources("capture_unavailable");
            // Without a link the pending queue cannot be counted, so the count and its time are
            // cleared together.
            pendingCount = null; pendingCountAt = null;
        }
    }
    internal void LinkConnected() { lock (gate) linkState = "connected"; }
    internal void SourcesUnavailable(string reason) { lock (gate) sources = UnknownOrPriorSources(reason); }
    internal void ApplyDiagnostics(SourceDiagnosticsResponse response)
    {
        lock (gate)
        {
            var now = clock.GetUtcNow();
            // The whole response is discarded when it is truncated, has more than 100 sources,
            // exceeds 16 KiB serialized, has a read time outside the SafeTime window, or was read
            // more than two minutes ago. In that case the existing sources turn unknown with
            // source_unknown.
            if (response.Truncated || response.Sources.Count > 100 || response.CalculateSize() > 16 * 1024
                || !SafeTime(response.ReadAtUnixMs, now, out var read) || now - read > TimeSpan.FromMinutes(2))
            { SourcesUnavailable("source_unknown"); return; }
            var seen = new HashSet<(string, string)>();
            var accepted = new List<CaptureHealthSource>(response.Sources.Count);
            foreach (var candidate in response.Sources)
            {
                // A key must have 1 to 128 characters drawn from ASCII letters, digits and - _ : .
                // and must be unique within its scope. Later duplicates are skipped.
                if (string.IsNullOrEmpty(candidate.DiagnosticKey) || candidate.DiagnosticKey.Length > StableKeyMax
                    || !candidate.DiagnosticKey.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_' or ':' or '.')
                    || !seen.Add((candidate.EvidenceScope, candidate.DiagnosticKey))) continue;
                // An adapter entry must carry neither a source id nor a channel id. An audio input
                // entry needs both, and the triple must be allowed.
                var liveAdapter = candidate.EvidenceScope == AdapterSource && !candidate.HasSourceId && !candidate.HasChannelId
                    && AllowsVendor(candidate.Vendor, now);
                var liveInput = candidate.EvidenceScope == AudioInputSource && candidate.HasSourceId && candidate.HasChannelId
                    && Allows(candidate.Vendor, candidate.SourceId, candidate.ChannelId);
                if (!liveAdapter && !liveInput) continue;
                // A timestamp outside the window becomes null; it does not reject the source.
                DateTimeOffset? observed = candidate.HasObservedAtUnixMs && SafeTime(candidate.ObservedAtUnixMs, now, out var o) ? o : null;
                DateTimeOffset? sample = candidate.HasLastSampleAtUnixMs && SafeTime(candidate.LastSampleAtUnixMs, now, out var s) ? s : null;
                DateTimeOffset? finalized = candidate.HasLastRecordingFinalizedAtUnixMs && SafeTime(candidate.LastRecordingFinalizedAtUnixMs, now, out var f) ? f : null;
                var fresh = observed is { } ob && now - ob <= TimeSpan.FromMinutes(5);
                // Any unrecognised state becomes unknown. When the observed time is missing or
                // older than five minutes, receiving, quiet and faulted also become unknown.
                var publicState = candidate.State is diagnosticReceiving or diagnosticQuiet or diagnosticFaulted or diagnosticUnknown ? candidate.State : diagnosticUnknown;
                if (!fresh) publicState = publicState is diagnosticReceiving or diagnosticQuiet or diagnosticFaulted ? diagnosticUnknown : publicState;
                // faulted gives source_fault and quiet gives no_recent_traffic. unknown keeps
                // no_recent_traffic only if the candidate reported it, and otherwise gives
                // source_unknown. receiving has no reason.
                var convergedReason = publicState switch { diagnosticFaulted => sourceFault, diagnosticQuiet => noRecentTraffic, diagnosticUnknown => candidate.Reason == noRecentTraffic ? noRecentTraffic : sourceUnknown, _ => null };
                accepted.Add(new CaptureHealthSource(candidate.DiagnosticKey, candidate.EvidenceScope, candidate.Vendor,
                    liveInput ? candidate.SourceId : null, liveInput ? candidate.ChannelId : null,
                    publicState, convergedReason, observed, sample, finalized));
            }
            // Replaces the whole set, so a source missing from this response disappears.
            sources = [.. accepted];
        }
    }
    internal void PendingSnapshot(int? count)
    {
        lock (gate)
        {
            // A count outside 0 to Cap, or a null count, is stored as null, and its time is
            // cleared with it.
            pendingCount = count is >= 0 and <=CapturePendingSnapshot.Cap ? count : null;
            pendingCountAt = pendingCount is null ? null : clock.GetUtcNow();
        }
    }

    internal void Fetched() { lock (gate) lastFetchedAt = clock.GetUtcNow(); }

    internal void Failed(CaptureLocalFailureReason? reason = null)
    {
        lock (gate) { CountError(); if (reason is { } failure) RecordLocalFailure(failure); }
    }

    internal long HttpAttemptStarted()
    {
        // Every attempt resets the outcome to unknown and returns the next sequence, starting at
        // 1.
        lock (gate) { lastHttpAttemptAt = clock.GetUtcNow(); lastHttpOutcome = outcomeUnknown; return ++lastHttpAttemptSequence; }
    }

    internal void Delivery(CaptureDeliveryResult result) { lock (gate) {
        if (result.HttpAttempted)
        {
            // Sequence 0 while no attempt was ever started counts as an untracked attempt, so its
            // time is stamped here.
            if (result.HealthAttemptSequence == 0 && lastHttpAttemptSequence == 0) lastHttpAttemptAt = clock.GetUtcNow();
            // && binds tighter than ||. Otherwise an outcome is recorded only for the latest
            // sequence, so a result for attempt 3 that arrives after attempt 4 has started is
            // ignored.
            if (result.HealthAttemptSequence == 0 && lastHttpAttemptSequence == 0 || result.HealthAttemptSequence == lastHttpAttemptSequence)
                lastHttpOutcome = result.Outcome switch { CaptureDeliveryOutcome.Accepted => outcomeAccepted,
                    CaptureDeliveryOutcome.Failed => outcomeRejected, CaptureDeliveryOutcome.Retryable => outcomeRetryable, _ => outcomeUnknown };
        }
        // Retryable and Failed outcomes count as errors whether or not HTTP was attempted.
        if (result.Outcome is CaptureDeliveryOutcome.Retryable or CaptureDeliveryOutcome.Failed) CountError();
        if (result.LocalFailureReason is { } reason) RecordLocalFailure(reason);
    } }

    /// <summary>
    /// Saturates at long.MaxValue instead of wrapping.
    /// </summary>
    private void CountError() => errorCount = errorCount == long.MaxValue ? long.MaxValue : errorCount + 1;
    private void RecordLocalFailure(CaptureLocalFailureReason reason)
    {
        lastLocalFailureReason = reason;
        lastLocalFailureAt = clock.GetUtcNow();
    }

    internal CaptureHealthReport Snapshot(Guid sessionId, long sequence)
    {
        lock (gate)
        {
            var now = clock.GetUtcNow();
            // Policy is applied again at read time, so sources whose permission was revoked after
            // diagnostics are hidden.
            var visible = sources.Where(SourceCurrentlyAllowed).Select(BoundSourceTimes).Select(FreshenSource).ToArray();
            var attempted = Current(lastHttpAttemptAt);
            // Stricter than Current: a version observation dated in the future is dropped, even
            // when it falls within the one-minute allowance.
            var captureVersion = Current(captureVersionObservedAt) is { } observed && observed <= now ? observed : (DateTimeOffset?)null;
            // The pending count is reported only if it was set within the last two minutes. The
            // local failure reason appears only while its time is current.
            return new CaptureHealthReport(SchemaVersion, sessionId, sequence, definition.CaptureInstanceId, now, linkState,
                visible, Current(lastFetchedAt), attempted, attempted is null ? null : lastHttpOutcome,
                pendingCountAt is { } pendingAt && now - pendingAt <= TimeSpan.FromMinutes(2) ? pendingCount : null,
                errorCount, Current(lastLocalFailureAt) is not null && lastLocalFailureReason is { } reason ? reason switch {
                    CaptureLocalFailureReason.KeyUnavailable => localFailureKeyUnavailable,
                    CaptureLocalFailureReason.Undecryptable => localFailureUndecryptable,
                    CaptureLocalFailureReason.UnsupportedFormat => localFailureUnsupportedFormat,
                    _ => null
                } : null, Current(lastLocalFailureAt), captureVersion is null ? null : captureReleaseVersion, captureVersion,
                ReleaseVersion(WorkerReleaseVersion, 3));

            // Accepts times from seven days before now up to one minute after now, inclusive.
            DateTimeOffset? Current(DateTimeOffset? value) => value is { } at && at >= now.AddDays(-7)
                && at <= now.AddMinutes(1) ? at : null;
            bool SourceCurrentlyAllowed(CaptureHealthSource source) =>
                source.EvidenceScope != AudioInputSource ? AllowsVendor(source.Vendor, now)
                    : Allows(source.Vendor, source.SourceId, source.ChannelId);
            CaptureHealthSource BoundSourceTimes(CaptureHealthSource source) => source with
            {
                ObservedAt = Current(source.ObservedAt), LastSampleAt = Current(source.LastSampleAt),
                LastRecordingFinalizedAt = Current(source.LastRecordingFinalizedAt)
            };
            // Uses the same five-minute freshness as ApplyDiagnostics, so sources age into unknown
            // between diagnostic responses.
            CaptureHealthSource FreshenSource(CaptureHealthSource source) =>
                source.State is diagnosticReceiving or diagnosticQuiet or diagnosticFaulted
                && (source.ObservedAt is null || now - source.ObservedAt.Value > TimeSpan.FromMinutes(5))
                ? source with { State = diagnosticUnknown, Reason = sourceUnknown } : source;
        }
    }

    private CaptureHealthSource[] UnknownOrPriorSources(string reason) =>
        sources.Length == 0 ? UnknownSources(reason)
        : [.. sources.Select(source => source with { State = diagnosticUnknown, Reason = reason })];

    /// <summary>
    /// One adapter entry per distinct vendor, compared ordinally, capped at the first 100 to match
    /// the diagnostics limit.
    /// </summary>
    private CaptureHealthSource[] UnknownSources(string reason) =>
        [.. definition.Mappings.Select(m => m.Vendor).Distinct(StringComparer.Ordinal)
            .Take(100)
            .Select(vendor => new CaptureHealthSource("agent-" + StableKey(vendor), AdapterSource, vendor, null, null,
                diagnosticUnknown, reason, null, null, null))];

    /// <summary>
    /// The first 24 hex characters, which are 12 bytes of the UTF-8 SHA-256. With "agent-" the key
    /// is 30 characters, under StableKeyMax.
    /// </summary>
    private static string StableKey(string value) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).Substring(0, 24);

    private static bool SafeTime(long unixMs, DateTimeOffset now, out DateTimeOffset value)
    {
        // Values beyond the DateTimeOffset range throw, and that case is treated as unsafe instead
        // of being propagated.
        try { value = DateTimeOffset.FromUnixTimeMilliseconds(unixMs); }
        catch (ArgumentOutOfRangeException) { value = default; return false; }
        return value >= now.AddDays(-7) && value <= now.AddMinutes(1);
    }
}
