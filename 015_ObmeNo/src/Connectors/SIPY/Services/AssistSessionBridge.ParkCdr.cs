/*
 * Ties VIPER park records to SolleVia call legs so that a parked leg's CDR can carry its park
 * outcome. Supervisor callbacks feed records through AdvanceParkedLeg. A leg whose terminal path
 * has not run yet gets a snapshot in _parkSnapshots; once PrepareParkedLegFinal and
 * CompleteParkedLegFinal have run, its state lives in _parkCdrLegs. AdvanceLocked then queues at
 * most one marker and one outcome update per state, chained per leg and sent off-thread. Maps and
 * state flags are touched under _parkCdrGate, while the parked-leg lookup and the API send run
 * outside it.
 */
using SolleVia.DataAgent.ConnectorContracts;
using SolleVia.PlatformClient;
using SolleVia.Sipy.Core;
using SolleVia.Sipy.Core.SIP;
using SolleVia.Sipy.Core.SIP.Transfer;
using SolleVia.Sipy.Runtime;
using ObmeNo.Connectors.SIPY.ViperFeed;
using ObmeNo.Core;
using ObmeNo.Models.Realtime;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json.Linq;
using Polly;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace ObmeNo.Connectors.SIPY.Services;

public partial class AssistSessionBridge : IAssistSessionBridge, IDisposable, IAssistTerminalCallLifecycle, IAssistExternalPositionSource, IPlatformCallStartFailureSource, IAssistLineTypeRefinementSource
{
    internal static readonly TimeSpan ParkContinuationWait = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Only these keys are copied into host metadata by ParkCdrFields, and only when their
    /// serialized value is not null.
    /// </summary>
    private static readonly string[] ParkCdrKeys =
    [
        "parkedBy", "parkedAt", "parkOutcome", "parkEndedAt", "transferredToCallId",
        "transferredFromCallId", "transferredFromReason", "unparkedBy", "unparkedAt", "parkDurationMs"
    ];

    internal void SetViperParkCdr(ViperParkCdrSettings settings, IViperParkedLegLookup parkedLegs)
    {
        // Legs whose park is known but whose outcome was never sent; they are gathered before the
        // maps are cleared so the warning can name them.
        string[] abandoned;
        lock (_parkCdrGate)
        {
            // Settings take effect only together with a lookup: a null lookup disables reporting
            // entirely, and disabling drops all tracked legs and snapshots.
            _parkCdrSettings = parkedLegs == null ? null : settings;
            _parkedLegLookup = _parkCdrSettings == null ? null : parkedLegs;
            abandoned = _parkCdrSettings == null ? _parkCdrLegs.Where(static entry => entry.Value is { Park: not null, OutcomeSent: false }).Select(static entry => entry.Key).ToArray() : [];
            if (_parkCdrSettings == null)
            {
                _parkCdrLegs.Clear();
                _parkSnapshots.Clear();
            }
        }

        if (abandoned.Length != 0)
        {
            // Logged outside the gate so the lock is not held during logging.
            _logger.Warning("VIPER park CDR reporting stopped with {ParkedLegCount} parked legs still awaiting their outcome: {SolleViaCallIds}", abandoned.Length, abandoned);
        }
    }

    /// <summary>
    /// Counts both terminal-side states and pending snapshots, whether finalized or not.
    /// </summary>
    internal int ParkCdrLegCount { get { lock (_parkCdrGate) { return _parkCdrLegs.Count + _parkSnapshots.Count; } } }

    internal void ObserveViperParkForCdr(ViperParkRecord park) => AdvanceParkedLeg(park);

    internal void ObserveViperPickupForCdr(ViperParkPickup pickup)
    {
        if (pickup.Park is { } park)
        {
            AdvanceParkedLeg(park);
        }
    }

    private void AdvanceParkedLeg(ViperParkRecord park)
    {
        // Snapshot only: the terminal path re-reads the supervisor's current record when it finalizes, so a
        // concurrent pickup can never be frozen around a stale marker.
        if (park.ParkedLeg?.SolleViaCallId is not { Length: > 0 } callId)
        {
            // Records without a parked leg call id cannot be matched to any session and are
            // ignored.
            return;
        }

        lock (_parkCdrGate)
        {
            // An absent state is simply "the terminal has not finalized yet": remember the record for it.
            if (_parkCdrSettings is not { } settings)
            {
                // Reporting is off, so the record is dropped rather than kept.
                return;
            }
            if (!_parkCdrLegs.TryGetValue(callId, out var state))
            {
                // No state yet means the leg has not reached its terminal path; the snapshot is
                // picked up later by PrepareParkedLegFinal.
                RememberParkLocked(callId, park, settings);
                return;
            }

            // Merge keeps the newer record and may start the late-link timer; AdvanceLocked then
            // decides whether anything is sent.
            Merge(state, park, settings);
            AdvanceLocked(state, settings);
        }
    }

    private ParkedLegFinal PrepareParkedLegFinal(SipyCallSession session)
    {
        // Returns null when reporting is off, the session has no SolleVia id, or the leg is not a
        // VIPER trunk leg; the caller then finalizes without park data.
        if (_parkCdrSettings is null || string.IsNullOrEmpty(session.SolleViaCallId) || !IsViperTrunkLeg(session))
        {
            return null;
        }

        ParkedLegCdrState state;
        PendingParkSnapshot? snapshot;
        lock (_parkCdrGate)
        {
            if (_parkCdrSettings is not { } settings)
            {
                return null;
            }
            // Expired and excess states are purged before a new one may be added, keeping the map
            // under MaximumLegs.
            PurgeExpiredLocked(settings);
            if (!_parkCdrLegs.TryGetValue(session.SolleViaCallId, out state))
            {
                // A fresh state starts with the short RecentLegRetention; Merge extends it while a
                // park outcome is still open.
                state = new(session) { ExpiresAt = Now + settings.RecentLegRetention };
                _parkCdrLegs[session.SolleViaCallId] = state;
            }
            // The snapshot is moved out, not copied, so the same call id cannot be merged from it
            // twice.
            snapshot = _parkSnapshots.Remove(session.SolleViaCallId, out var pending) ? pending : null;
        }

        // The lookup runs outside the gate; the second lock re-checks the settings because
        // reporting may have been stopped meanwhile.
        var lookedUp = _parkedLegLookup?.FindParkOfLeg(session.SolleViaCallId);
        lock (_parkCdrGate)
        {
            if (_parkCdrSettings is not { } settings)
            {
                return null;   // reporting stopped during the lookup; the terminal proceeds without a marker
            }
            if (snapshot is { } pending)
            {
                // The snapshot's own late-link deadline is passed along so the wait stays anchored
                // at its first sighting instead of restarting.
                Merge(state, pending.Park, settings, pending.LateLinkDeadline);
            }
            if (lookedUp is not null)
            {
                // Merged after the snapshot; Newer keeps whichever record wins by park id and
                // resolution.
                Merge(state, lookedUp, settings);
            }
            var view = ViewLocked(state);
            if (view is not null)
            {
                state.MarkerSent = true;   // whatever is in them, the supervision drain is now responsible
                if (view.OutcomeReady)
                {
                    state.OutcomeSent = true;   // a terminal that recovered a definite outcome is the only delivery
                    state.ExpiresAt = Now + settings.RecentLegRetention;
                }
            }
            // Returned even when view is null; CompleteParkedLegFinal copies SentAs,
            // LatePlatformCreated and CreatedAt from it only when SentAs is set.
            return new ParkedLegFinal(state, view);
        }
    }

    private void CompleteParkedLegFinal(ParkedLegFinal final)
    {
        if (final is null)
        {
            // A null final means PrepareParkedLegFinal declined this leg, so there is nothing to
            // complete.
            return;
        }
        lock (_parkCdrGate)
        {
            if (_parkCdrSettings is not { } settings)
            {
                return;
            }
            // "Delivered" says the stream accepted the marker; "Finalized" then lets the drain stream the
            // final itself once it learns real values.
            var state = final.State;
            if (final.SentAs is not null)
            {
                state.SentAs = final.SentAs;
                state.Delivered = true;
                state.LatePlatformCreated |= final.LatePlatformCreated;
                state.CreatedAt = final.CreatedAt ?? state.CreatedAt;
            }
            // Finalized is set even without a delivery, but AdvanceLocked sends nothing until
            // Delivered is true.
            state.Finalized = true;
            AdvanceLocked(state, settings);
        }
    }

    private void AdvanceLocked(ParkedLegCdrState state, ViperParkCdrSettings settings)
    {
        // Sends wait until the terminal path finished, a park is known and no outcome has gone
        // out; an outcome is terminal for the state.
        if (!state.Finalized || state.Park is null || state.OutcomeSent)
        {
            return;
        }

        var view = ViewLocked(state);
        if (!state.Delivered)
        {
            return;
        }

        // Example: a Pending park first queues one PENDING marker; a later Unparked record with a
        // pickup queues the outcome. If PrepareParkedLegFinal already set MarkerSent, the pending
        // stage sends nothing extra.
        if (view.OutcomeReady)
        {
            state.OutcomeSent = true;
            state.MarkerSent = true;
            // Once the outcome is out, the state only needs the short retention before it can be
            // purged.
            state.ExpiresAt = Now + settings.RecentLegRetention;
            QueueParkCdrUpdate(state, view);
        }
        else if (!state.MarkerSent)
        {
            state.MarkerSent = true;
            QueueParkCdrUpdate(state, view);
        }
    }

    private void Merge(ParkedLegCdrState state, ViperParkRecord park, ViperParkCdrSettings settings, DateTimeOffset? lateLinkDeadline = null)
    {
        state.Park = Newer(state.Park, park);
        // After the outcome is sent, its shorter RecentLegRetention expiry is left alone.
        if (!state.OutcomeSent)
        {
            state.ExpiresAt = Now + settings.ParkedLegRetention;
        }

        // The late-link wait is anchored at the first sighting and released by a timer once it lapses.
        if (IsAwaitingLateLink(state.Park))
        {
            // The deadline is set once; later merges never push it back or start a second timer.
            if (state.LateLinkDeadline is null)
            {
                var deadline = lateLinkDeadline ?? Now + settings.LateLinkWait;
                state.LateLinkDeadline = deadline;
                var transpires = deadline - Now;
                // Not awaited: the timer runs independently. A deadline already in the past is
                // clamped to zero, so release is immediate.
                ReleaseLateLinkAsync(state, transpires > TimeSpan.Zero ? transpires : TimeSpan.Zero);
            }
        }
    }

    private static ViperParkRecord Newer(ViperParkRecord current, ViperParkRecord incoming)
    {
        // Different parks: the higher park id wins. Example: current 7 and incoming 5 keep 7;
        // incoming 9 replaces it.
        if (current?.ParkId != incoming.ParkId)
        {
            return current is not null && incoming.ParkId <= current.ParkId ? current : incoming;
        }
        if (current.Outcome != ViperParkOutcome.Pending && incoming.Outcome == ViperParkOutcome.Pending)
        {
            return current;   // at-least-once redelivery never un-resolves a park
        }
        if (current.PickupLeg is not null && incoming.PickupLeg is null)
        {
            return current;   // a linked pickup is EVIDENCE, not a retroactive new outcome
        }
        return incoming;
    }

    private static bool IsAwaitingLateLink(ViperParkRecord park) =>
        park is { Outcome: ViperParkOutcome.Unparked, Resumption: ViperParkResumption.FeedOnly, PickupLeg: null };

    private async Task ReleaseLateLinkAsync(ParkedLegCdrState state, TimeSpan wait)
    {
        try
        {
            // Uses ParkCdrClock, the same clock Now reads, so the deadline and the delay agree.
            await Task.Delay(wait, ParkCdrClock, _platformOperations.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation of the platform operations token drops the release silently.
            return;
        }

        lock (_parkCdrGate)
        {
            // Only the state still registered for this call id is advanced; a purged or replaced
            // state is left untouched.
            if (_parkCdrSettings is { } settings && _parkCdrLegs.TryGetValue(state.Session.SolleViaCallId, out var current)
                && ReferenceEquals(current, state))
            {
                AdvanceLocked(state, settings);
            }
        }
    }

    private ParkedLegCdrView ViewLocked(ParkedLegCdrState state)
    {
        if (state.Park is not { } park)
        {
            return null;
        }

        // Example: with a deadline ten seconds after first sighting, a feed-only Unparked park is
        // not ready at nine seconds and ready at ten. Pending is never ready, and any other
        // outcome is ready at once.
        var outcomeReady = park.Outcome switch
        {
            ViperParkOutcome.Pending => false,
            ViperParkOutcome.Unparked when IsAwaitingLateLink(park) => state.LateLinkDeadline is { } deadline && Now >= deadline,
            _ => true
        };

        return new ParkedLegCdrView(park, outcomeReady);
    }

    private void QueueParkCdrUpdate(ParkedLegCdrState state, ParkedLegCdrView view)
    {
        // Each original's reports stay in callback order without ever blocking the supervisor thread that observed
        // the transition. The transfer thread may concurrently be assembling ITS Phase-1 report; SolleViaCallId is
        // therefore snapshotted rather than read from the live session when the POST is finally built.
        var previous = state.Sending;
        // SentAs is captured now, at queue time, rather than read when the update is built.
        var sentAs = state.SentAs;
        // Each send awaits the previous one for this leg, keeping updates in the order they were
        // queued.
        state.Sending = Task.Run(() => SendParkCdrUpdateAsync(previous, state, sentAs, view));
    }

    private async Task SendParkCdrUpdateAsync(Task previous, ParkedLegCdrState state, string sentAs, ParkedLegCdrView view)
    {
        var session = state.Session;
        try
        {
            // The previous send never faults, since every exception is caught below, so one failed
            // update does not block later ones.
            await previous.ConfigureAwait(false);
            // No park update is built until the session's own CDR has been finalized.
            await session.CdrFinalized.Task.ConfigureAwait(false);
            bool latePlatformCreated;
            DateTime? createdAt;
            lock (_parkCdrGate)
            {
                // Read under the gate because CompleteParkedLegFinal writes these fields there.
                latePlatformCreated = state.LatePlatformCreated;
                createdAt = state.CreatedAt;
            }

            var (endedAt, terminalMs, answeredMs) = ComputeCdrEndTiming(session, session.PlatformCleanupTime);
            // Passes true or null, never false, so an unset flag is left out of the update.
            var cdr = CreateFinalCdr(session, endedAt, terminalMs, answeredMs, latePlatformCreated ? true : null, view);
            // Preserve the Phase-1 creation time; otherwise every outcome update gets a later timestamp.
            cdr.CreatedAt = createdAt ?? cdr.CreatedAt;
            cdr.UpdatedAt = DateTime.UtcNow;
            cdr.SolleViaCallId = sentAs;
            _logger.CallDebug(session.CallId, "[CDR] Sending VIPER park {Outcome} update for park {ParkId}", cdr.ParkOutcome, view.Park.ParkId);
            await SendCdrUpdateToApi(session, cdr, true).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            // Failures are logged and swallowed; the update is not retried.
            _logger.CallWarning(session.CallId, exception, "[CDR] Failed to send VIPER park CDR update (non-fatal)");
        }
    }

    private void PurgeExpiredLocked(ViperParkCdrSettings settings)
    {
        var now = Now;
        foreach (var entry in _parkCdrLegs.ToArray())
        {
            // Only finalized states expire by time; a state still waiting for its terminal path
            // can leave only through the size cap below.
            if (entry.Value is { Finalized: true } state && now >= state.ExpiresAt)
            {
                _parkCdrLegs.Remove(entry.Key);
            }
        }

        // Evicts the earliest-expiring entries until one slot is free, so the caller can add a
        // state without exceeding MaximumLegs.
        while (_parkCdrLegs.Count >= settings.MaximumLegs)
        {
            _parkCdrLegs.Remove(_parkCdrLegs.MinBy(static entry => entry.Value.ExpiresAt).Key);
        }
    }

    private void RememberParkLocked(string parkedCallId, ViperParkRecord park, ViperParkCdrSettings settings)
    {
        var now = Now;
        foreach (var entry in _parkSnapshots.ToArray())
        {
            // Expired snapshots are dropped first, so the cap below evicts live entries only when
            // it must.
            if (now >= entry.Value.ExpiresAt)
            {
                _parkSnapshots.Remove(entry.Key);
            }
        }

        var existing = _parkSnapshots.TryGetValue(parkedCallId, out var current) ? current.Park : null;
        if (existing is null)
        {
            // The bound applies only to NEW snapshot identities: a monotonic merge onto an existing
            // one must never evict itself just because the map is at capacity.
            while (_parkSnapshots.Count >= settings.MaximumLegs)
            {
                _parkSnapshots.Remove(_parkSnapshots.MinBy(static entry => entry.Value.ExpiresAt).Key);
            }
        }

        var merged = Newer(existing, park);
        // When no snapshot exists, current is the default struct, so this is null and a new
        // deadline may be set.
        var lateLinkDeadline = current.LateLinkDeadline;
        if (lateLinkDeadline is null && IsAwaitingLateLink(merged))
        {
            lateLinkDeadline = now + settings.LateLinkWait;
        }
        // Each merge refreshes the snapshot's expiry to PendingFinalRetention from now.
        _parkSnapshots[parkedCallId] = new(merged, now + settings.PendingFinalRetention, lateLinkDeadline);
    }

    private readonly record struct PendingParkSnapshot(ViperParkRecord Park, DateTimeOffset ExpiresAt, DateTimeOffset? LateLinkDeadline);

    private sealed class TerminalCompletion(object sourceLifetime)
    {
        internal bool SourceObserved;
        internal SipyCallLifecycleEventArgs Teardown;
        internal object SourceLifetime { get; } = sourceLifetime;
    }

    private sealed class ParkedLegCdrState(SipyCallSession session)
    {
        public SipyCallSession Session { get; } = session;
        /// <summary>
        /// The SolleVia id that the marker was delivered as; park updates are posted under this id.
        /// </summary>
        public string SentAs { get; set; }
        public bool Finalized { get; set; }
        public bool Delivered { get; set; }
        public bool LatePlatformCreated { get; set; }
        public DateTime? CreatedAt { get; set; }
        public ViperParkRecord Park { get; set; }
        /// <summary>
        /// MarkerSent means the drain owns any further send; OutcomeSent means a final outcome went
        /// out and nothing more will be queued.
        /// </summary>
        public bool MarkerSent { get; set; }
        public bool OutcomeSent { get; set; }
        public DateTimeOffset? LateLinkDeadline { get; set; }
        public DateTimeOffset ExpiresAt { get; set; }
        /// <summary>
        /// Tail of this leg's send chain; QueueParkCdrUpdate links each new send after it.
        /// </summary>
        public Task Sending { get; set; } = Task.CompletedTask;
    }

    private sealed class ParkedLegFinal(ParkedLegCdrState state, ParkedLegCdrView view)
    {
        public ParkedLegCdrState State { get; } = state;
        public ParkedLegCdrView View { get; } = view;
        public string SentAs { get; set; }
        public bool LatePlatformCreated { get; set; }
        public DateTime? CreatedAt { get; set; }
    }

    /// <summary>
    /// Every deadline and expiry reads this clock.
    /// </summary>
    private DateTimeOffset Now => ParkCdrClock.GetUtcNow();

    private static bool IsViperTrunkLeg(SipyCallSession session) =>
        ViperSipHeaders.Parse(session.CallContext?.InviteHeaders, null) is { Kind: not ViperLegKind.NotViper, TrunkChannel: not null };

    // Imperative Viper relationships, plus the passive park outcome of this same leg.
    private void ApplyParkCdrFields(CallDetailRecordDto cdr, SipyCallSession session, ParkedLegCdrView parked)
    {
        // With reporting off, no park fields are written into the CDR.
        if (_parkCdrSettings is null)
        {
            return;
        }

        // These are the fields of a leg created by unparking, taken from the session's
        // continuation.
        if (session.ParkContinuation is { } continuation)
        {
            if (continuation.ParkedFromCallId is { } from)
            {
                cdr.TransferredFromCallId = from;
                cdr.TransferredFromReason = CdrTransferredFromReason.PARK;
            }
            cdr.UnparkedBy = continuation.UnparkedBy;
            cdr.UnparkedAt = session.ConfirmedStateTime;
            if (continuation.ParkedAt is { } parkedAt && session.ConfirmedStateTime is { } confirmed)
            {
                // Example: parked at 12:00:00 and confirmed at 12:00:05.5 gives 5500 ms; a
                // confirmation before parkedAt is clamped to 0.
                var elapsed = (ToDateTimeOffset(confirmed) - parkedAt).TotalMilliseconds;
                cdr.ParkDurationMs = elapsed >= 0 ? (long)elapsed : 0;
            }
        }

        if (parked is not null)
        {
            var park = parked.Park;
            cdr.ParkedBy = park.ParkedBy;
            cdr.ParkedAt = park.ParkedAt.UtcDateTime;
            // Until the outcome is ready, including during the late-link wait, the CDR says
            // PENDING.
            cdr.ParkOutcome = parked.OutcomeReady ? ToCdrOutcome(park.Outcome) : CdrParkOutcome.PENDING;
            // EndedAt is the instant the window closed and is stable forever after; never points at a future
            // Phase-3 completion time, which would retroactively move a window end.
            cdr.ParkEndedAt = parked.OutcomeReady ? park.EndedAt?.UtcDateTime : null;
            // The linked pickup's Platform id, but ONLY once the outcome is final: while the late-link
            // window is still waiting the preliminary Unparked already streamed, and pushing the link now
            // would retroactively name a transfer target that may never exist.
            if (parked.OutcomeReady && park.PickupLeg?.SolleViaCallId is { } targetId && cdr.TransferredToCallId is null)
            {
                cdr.TransferredToCallId = targetId;
            }
        }
    }

    private static CdrParkOutcome ToCdrOutcome(ViperParkOutcome outcome) => outcome switch
    {
        ViperParkOutcome.Unparked => CdrParkOutcome.UNPARKED,
        ViperParkOutcome.Abandoned => CdrParkOutcome.ABANDONED,
        ViperParkOutcome.Expired => CdrParkOutcome.EXPIRED,
        _ => CdrParkOutcome.PENDING
    };

    // Capture only the keys Viper actually populated.
    private void CaptureParkCdrMetadata(IConnectorCallCdrOperation operation, SipyCallSession session, ParkedLegCdrView parked)
    {
        // Only operations that accept host metadata get park fields.
        if (_parkCdrSettings is null || operation is not IHostCdrMetadataOperation host)
        {
            return;
        }

        // The scratch record holds nothing but the call id and park fields, so only those can
        // reach the metadata.
        var fields = new CallDetailRecordDto { CallId = session.CallId };
        ApplyParkCdrFields(fields, session, parked);
        CaptureParkCdrMetadata(host, fields);
    }

    private static void CaptureParkCdrMetadata(IHostCdrMetadataOperation host, CallDetailRecordDto fields)
    {
        if (ParkCdrFields(fields) is { } metadata)
        {
            host.CaptureHostMetadata(metadata);
        }
    }

    private static JObject ParkCdrFields(CallDetailRecordDto cdr)
    {
        // Keys are read from the record's JSON form, so their names and formats follow that
        // serialization.
        var source = SourceCdrAuthority.Json(cdr);
        var metadata = new JObject();
        foreach (var key in ParkCdrKeys)
        {
            if (source[key] is { Type: not JTokenType.Null } value)
            {
                metadata[key] = value;
            }
        }

        // Null when no park key was populated, so the host records no empty object.
        return metadata.Count > 0 ? metadata : null;
    }
}
