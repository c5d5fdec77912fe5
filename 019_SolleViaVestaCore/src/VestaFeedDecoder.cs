/*
 * Turns ordered chunks of captured TCP data into VESTA messages, call snapshots and diagnostics,
 * keeping separate state for each direction of each connection. Decode finds or creates the flow
 * for a chunk and checks it against the flow's generation and expected offset. It then feeds the
 * bytes to that flow's framer and, for each complete frame, deduplicates, parses, attaches a call
 * id and applies the message to the call tracker. Outbound flows record which calls they saw, so a
 * coverage loss on one flow can be resolved by another unbroken outbound flow that saw the same
 * call before the loss. All state is guarded by one lock, and time-based expiry runs at most once
 * per second, at the start of Decode.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using SolleVia.Location.Core.Transport;
using SolleVia.Transport;

namespace SolleVia.Vesta.Core;

/// <summary>
/// Stateful VESTA decoder for ordered TCP capture streaming.
/// </summary>
public sealed class VestaFeedDecoder : ICallFeedDecoder, IDisposable
{
    private readonly VestaDecoderOptions _options;
    /// <summary>
    /// Decides direction: a flow is accepted only when exactly one of its endpoints is in this set.
    /// </summary>
    private readonly HashSet<IPAddress> _servers;
    /// <summary>
    /// Source of coverage-loss ids; it is pre-incremented, so the first id is "1", and ResetCore
    /// never rewinds it.
    /// </summary>
    private long _lossSequence;
    private readonly VestaCallTracker _calls;
    private readonly MessageParser _parse;
    /// <summary>
    /// Keyed by capture id plus source and destination, so the two directions of one connection are
    /// separate flows.
    /// </summary>
    private readonly Dictionary<string, Flow> _flows = new(StringComparer.Ordinal);
    private bool _disposed;
    /// <summary>
    /// Event or semantic ids already processed, with the time they were recorded; a repeated frame
    /// is skipped, and entries are bounded by count and by DeduplicationRetention.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> _seen = new(StringComparer.Ordinal);
    /// <summary>
    /// Message semantic ids already applied to the call tracker, so a message reached through a
    /// different event id is still applied only once.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> _applied = new(StringComparer.Ordinal);
    /// <summary>
    /// Call id recorded for each _seen key, so a duplicate frame still counts as coverage for its
    /// call.
    /// </summary>
    private readonly Dictionary<string, string> _seenLegs = new(StringComparer.Ordinal);
    /// <summary>
    /// Open coverage losses keyed by sequence id; an entry stays until the tracker reports no gap
    /// for that id.
    /// </summary>
    private readonly Dictionary<string, CoverageLoss> _losses = new(StringComparer.Ordinal);
    /// <summary>
    /// Expire does nothing before this time, which throttles cleanup to once per second.
    /// </summary>
    private DateTimeOffset _nextCleanup;
    private readonly object _gate = new();

    /// <summary>
    /// Initializes the internal decoder with a configurable message parser.
    /// </summary>
    internal VestaFeedDecoder(VestaDecoderOptions options, MessageParser parse)
    {
        ArgumentNullException.ThrowIfNull(options);
        // Validation runs before anything is stored, so invalid options throw without leaving a
        // half-built decoder.
        options.Validate();
        _options = options;
        // The collection expression builds a new set, so the configured addresses are captured
        // once at construction.
        _servers = [.. options.ServerAddresses];
        _calls = new(options);
        _parse = parse;
    }
    /// <summary>
    /// Initializes the feed decoder with the specified decoding options.
    /// </summary>
    public VestaFeedDecoder(VestaDecoderOptions options)
        : this(options, VestaMessageDecoder.Decode) { }

    /// <summary>
    /// Decodes one ordered capture chunk without adding outer framing.
    /// </summary>
    public VestaDecodeResult Decode(LocationDataReceivedEventArgs input)
    {
        ArgumentNullException.ThrowIfNull(input);
        // Chunks without capture-stream metadata are rejected, because continuity cannot be
        // checked without it.
        CaptureStreamContext context = input.CaptureStream ?? throw new ArgumentException("VESTA requires unframed capture data with connection continuity metadata.", nameof(input));
        // An empty generation id or a negative offset cannot be matched to a flow, so both are
        // rejected before the lock is taken.
        if (context.GenerationId == Guid.Empty || context.Offset < 0)
        {
            throw new ArgumentException("Invalid capture stream continuity.", nameof(input));
        }

        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // One timestamp serves all bookkeeping in this call, so expiry, dedup stamps and
            // recovery windows agree.
            DateTimeOffset now = _options.TimeProvider.GetUtcNow();
            List<VestaMessage> messages = [];
            // Results are keyed by source call id, so a later snapshot for the same call replaces
            // an earlier one within this call.
            Dictionary<string, VestaCallSnapshot> calls = new(StringComparer.Ordinal);
            List<VestaDiagnostic> diagnostics = [];
            string flowId = $"{context.CaptureId}:{context.Source}->{context.Destination}";
            // When a snapshot arrives, entries stored under its other legs are removed, so each
            // call is returned once, under its SourceCallId.
            Action<VestaCallSnapshot> store = call =>
            {
                foreach (string leg in call.LegIds.Where(id => id != call.SourceCallId))
                {
                    calls.Remove(leg);
                }
                calls[call.SourceCallId] = call;
            };
            // Expiry runs before this chunk is processed, so stale flows, dedup entries and
            // expired losses are settled first.
            Expire(now, diagnostics, store);

            bool sourceServer = _servers.Contains(context.Source.Address);
            bool destinationServer = _servers.Contains(context.Destination.Address);
            // When both endpoints or neither are servers, direction is unknown; only snapshots
            // produced by expiry are returned.
            if (sourceServer == destinationServer)
            {
                diagnostics.Add(new VestaDiagnostic("unconfigured-direction", flowId));
                return new([], calls.Values.ToArray(), diagnostics);
            }

            // Data sent by a configured server is Outbound; only outbound flows take part in
            // coverage tracking.
            VestaDirection direction = sourceServer ? VestaDirection.Outbound : VestaDirection.Inbound;
            // Stream-end notifications carry no bytes and only close out the flow.
            if (context.EndReason is { } reason)
            {
                if (!input.RawData.IsEmpty)
                {
                    throw new ArgumentException("A stream-end notification cannot contain payload.", nameof(input));
                }

                _flows.TryGetValue(flowId, out Flow? ended);
                // Only an end for the flow's current generation removes it, so an end for an older
                // connection leaves a newer flow in place.
                bool currentGeneration = ended?.Generation == context.GenerationId;
                // For example, a partial frame held by the framer, an expected offset of 1000
                // against an end at 1200, or any reason other than Completed or Shutdown counts as
                // a gap.
                bool gap = context.HasPendingGap || currentGeneration && (ended!.Framer.HasIncomplete || ended.NextOffset != context.Offset) || reason is not (CaptureStreamEndReason.Completed or CaptureStreamEndReason.Shutdown);

                if (gap && direction == VestaDirection.Outbound)
                {
                    LoseCoverage(flowId, input.ReceivedAt, now, store);
                }

                if (currentGeneration)
                {
                    _flows.Remove(flowId);
                }

                diagnostics.Add(new VestaDiagnostic(gap ? "capture-stream-loss" : "capture-stream-ended", flowId));
                // Coverage is re-resolved now that the ended flow has been removed from the
                // candidates for recovery.
                ResolveCoverage(now, store);
                return new([], calls.Values.ToArray(), diagnostics);
            }

            if (!_flows.TryGetValue(flowId, out Flow? flow))
            {
                // At the flow limit, the least recently seen flow is evicted; an outbound one is
                // first recorded as a coverage loss.
                if (_flows.Count >= _options.MaximumFlows)
                {
                    KeyValuePair<string, Flow> stale = _flows.MinBy(f => f.Value.LastSeen);
                    if (stale.Value.Direction == VestaDirection.Outbound)
                    {
                        LoseCoverage(stale.Key, input.ReceivedAt, now, store);
                    }
                    _flows.Remove(stale.Key);
                    diagnostics.Add(new VestaDiagnostic("flow-limit", flowId));
                }
                flow = new(context.GenerationId, new VestaFramer(_options), now, direction, input.ReceivedAt);
                // Reset gets true when capture began midstream or at a nonzero offset, the same
                // value used after a discontinuity.
                flow.Framer.Reset(context.StartedMidstream || context.Offset != 0);
                flow.NextOffset = context.Offset;
                _flows[flowId] = flow;
            }

            // A new generation means a new connection; a mismatched offset, for example 500
            // expected against 700 received, means bytes are missing.
            if (flow.Generation != context.GenerationId || flow.NextOffset != context.Offset)
            {
                flow.Framer.Reset(true);
                if (direction == VestaDirection.Outbound)
                {
                    LoseCoverage(flowId, input.ReceivedAt, now, store);
                }
                diagnostics.Add(new VestaDiagnostic(flow.Generation != context.GenerationId ? "connection-reset" : "stream-discontinuity", flowId));
                // The generation is adopted here, and NextOffset moves to this chunk's end only
                // after framing succeeds.
                flow.Generation = context.GenerationId;
            }

            flow.LastSeen = now;
            // This is computed outside the try block, so an overflowing offset throws to the
            // caller rather than being reported as decode-failed.
            long end = checked(context.Offset + input.RawData.Length);
            VestaStream stream = new(context.GenerationId, flowId, direction);
            (byte[] Body, IReadOnlyList<ReadOnlyMemory<byte>> Frames, DateTimeOffset Captured, string SemanticId)? failed = null;
            VestaMessage? pendingMessage = null;
            bool completeFrameObserved = false;
            try
            {
                flow.Framer.Accept(input.RawData.Span, input.ReceivedAt,
                    (body, frames, captured, partial) =>
                    {
                        completeFrameObserved = true;
                        string eventId = VestaMessageDecoder.EventId(_options, stream, body);
                        // A duplicate frame is not parsed again, but it still refreshes coverage
                        // for the call recorded when it was first seen.
                        if (_seen.ContainsKey(eventId))
                        {
                            ObserveCoverage(flow, _seenLegs.GetValueOrDefault(eventId), captured);
                            return;
                        }
                        // This is set before parsing so the catch block sees the frame if _parse
                        // throws.
                        failed = (body, frames, captured, eventId);
                        pendingMessage = null;
                        VestaMessage message = _parse(_options, stream, body, eventId, frames, captured, partial);
                        string semanticId = eventId;
                        // An outbound message with ALI but no call id gets one from the tracker.
                        // The dedup key always gains a suffix, for example "E:C7", or "E:" when no
                        // call resolves.
                        if (direction == VestaDirection.Outbound && message.CallId is null && message.Ali is { } ali)
                        {
                            string? callId = _calls.ResolveAliCall(ali);
                            if (callId is not null)
                            {
                                message = message with { CallId = callId, SemanticId = $"{message.SemanticId}:{callId}" };
                            }
                            semanticId = $"{eventId}:{callId}";
                            // The same ALI bytes already accepted for this call are dropped, with
                            // failed cleared so no placeholder appears.
                            if (_seen.ContainsKey(semanticId))
                            {
                                failed = null;
                                ObserveCoverage(flow, callId, captured);
                                return;
                            }
                        }
                        // Marked as emitted so the catch block does not add a placeholder if a
                        // later step throws.
                        pendingMessage = message;
                        ObserveCoverage(flow, message.CallId, captured);
                        messages.Add(message);
                        if (VestaMessageDecoder.HasUnverifiedAbsoluteTime(message)) diagnostics.Add(new VestaDiagnostic("source-time-offset", flowId));
                        if (message.Timestamp.Quality is VestaTimeQuality.Relative or VestaTimeQuality.Inferred) diagnostics.Add(new VestaDiagnostic("source-time-" + message.Timestamp.Quality.ToString().ToLowerInvariant(), flowId));
                        if (message.Kind == VestaEventKind.Unknown) diagnostics.Add(new VestaDiagnostic("unknown-message", flowId));
                        // The tracker sees each semantic id once, even if the same id returns
                        // under a new dedup key.
                        if (!_applied.ContainsKey(message.SemanticId))
                        {
                            foreach (VestaCallSnapshot snapshot in _calls.Apply(message, now, code => diagnostics.Add(new VestaDiagnostic(code, flowId))))
                            {
                                store(snapshot);
                            }
                            // At capacity, the entry with the earliest timestamp is evicted to
                            // make room.
                            if (_applied.Count >= _options.MaximumDeduplicationEntries) _applied.Remove(_applied.MinBy(e => e.Value).Key);
                            _applied[message.SemanticId] = now;
                        }
                        // Eviction here also drops the recorded call leg and reports the limit,
                        // because an evicted frame could later be accepted again.
                        if (_seen.Count >= _options.MaximumDeduplicationEntries) { string oldest = _seen.MinBy(e => e.Value).Key; _seen.Remove(oldest); _seenLegs.Remove(oldest); diagnostics.Add(new VestaDiagnostic("deduplication-limit", flowId)); }
                        _seen[semanticId] = now;
                        _seenLegs[semanticId] = message.CallId;
                        // Both are cleared only after all bookkeeping succeeds, so a throw at any
                        // earlier step is still reported for this frame.
                        failed = null;
                        pendingMessage = null;
                    },
                    code =>
                    {
                        // A framer-reported error on an outbound flow is treated as a coverage
                        // loss as well as a diagnostic.
                        if (direction == VestaDirection.Outbound)
                        {
                            LoseCoverage(flowId, input.ReceivedAt, now, store);
                        }
                        diagnostics.Add(new VestaDiagnostic(code, flowId));
                    });
                // This is skipped when framing throws, so the next chunk at this end offset is
                // reported as a stream discontinuity and resets the framer.
                flow.NextOffset = end;
                // CapturedThrough advances only when this chunk completed a frame or left no
                // partial data behind.
                if (completeFrameObserved || !flow.Framer.HasIncomplete)
                {
                    flow.CapturedThrough = input.ReceivedAt;
                }
                ResolveCoverage(now, store);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                // The stateful path validates before parsing; any framer/parser exception is fatal to this flow.
                flow.Framer.Reset(true);
                if (direction == VestaDirection.Outbound)
                {
                    LoseCoverage(flowId, input.ReceivedAt, now, store);
                }
                diagnostics.Add(new VestaDiagnostic("decode-failed", flowId));
                if (failed is { } item)
                {
                    // A non-null pendingMessage was already added to messages, so no placeholder
                    // is needed.
                    if (pendingMessage is null)
                    {
                        // The placeholder's numeric field is the first two body bytes read
                        // big-endian, for example 0x01 0x2A gives 298, or 0 for a shorter body;
                        // its time quality is Invalid.
                        messages.Add(new(_options.SourceId, stream, item.SemanticId, item.Body.Length >= 2 ? (ushort)((item.Body[0] << 8) | item.Body[1]) : (ushort)0, null, VestaEventKind.Unknown, null, [], [], [], null, null, null, null, new(null, null, VestaTimeQuality.Invalid, _options.SourceTimeZone.Id), item.Captured.ToUniversalTime(), null, item.Body, item.Frames, true));
                    }
                }
            }
            return new(messages, calls.Values.ToArray(), diagnostics)
            {
                ServerDataObserved = sourceServer && (completeFrameObserved || !input.RawData.IsEmpty && !flow.Framer.HasIncomplete && !diagnostics.Any(d => d.Code is "framing-lost" or "decode-failed"))
            };
        }
    }

    /// <summary>
    /// Mutable state for one direction of one connection, shared between Decode, Expire and the
    /// coverage methods.
    /// </summary>
    private sealed class Flow(Guid generation, VestaFramer framer, DateTimeOffset lastSeen, VestaDirection direction, DateTimeOffset capturedAt)
    {
        public Guid Generation = generation;
        public VestaFramer Framer = framer;
        public DateTimeOffset LastSeen = lastSeen;
        public long NextOffset;
        public VestaDirection Direction = direction;
        /// <summary>
        /// Start of the current unbroken coverage period, used by ResolveCoverage to test whether
        /// this flow was watching before a loss.
        /// </summary>
        public DateTimeOffset ReliableSince = capturedAt;
        /// <summary>
        /// Receive time of the last chunk that completed a frame or left no partial data;
        /// LoseCoverage takes it as the last reliable point.
        /// </summary>
        public DateTimeOffset CapturedThrough = capturedAt;
        /// <summary>
        /// Set by LoseCoverage; the next complete message clears it and starts a new coverage
        /// period.
        /// </summary>
        public bool CoverageBroken;
        /// <summary>
        /// Call ids seen in the current coverage period, each with the capture time at which it was
        /// first seen.
        /// </summary>
        public Dictionary<string, DateTimeOffset> Calls { get; } = new(StringComparer.Ordinal);
    }

    /// <summary>
    /// ReliableBefore is the lost flow's CapturedThrough, or the loss time when the flow is gone;
    /// ExpiresAt is the loss time plus the recovery window.
    /// </summary>
    private sealed record CoverageLoss(
        string FlowId,
        DateTimeOffset CapturedAt,
        DateTimeOffset ReliableBefore,
        DateTimeOffset ExpiresAt);

    private void Expire(DateTimeOffset now, List<VestaDiagnostic> diagnostics, Action<VestaCallSnapshot> store)
    {
        if (now < _nextCleanup) return;
        _nextCleanup = now.AddSeconds(1);
        // Expired flows are copied to an array first, because the dictionary is modified inside
        // the loop.
        foreach ((string id, Flow flow) in _flows.Where(f => now - f.Value.LastSeen >= _options.FlowRetention).ToArray())
        {
            _flows.Remove(id);
            // Only an outbound flow left holding a partial frame counts as lost; its loss is dated
            // at its last reliable capture.
            if (flow.Framer.HasIncomplete && flow.Direction == VestaDirection.Outbound)
            {
                LoseCoverage(id, flow.CapturedThrough, now, store);
                diagnostics.Add(new VestaDiagnostic("incomplete-flow-expired", id));
            }
        }
        foreach ((string id, _) in _seen.Where(e => now - e.Value >= _options.DeduplicationRetention).ToArray())
        {
            _seen.Remove(id);
            _seenLegs.Remove(id);
        }
        foreach ((string id, _) in _applied.Where(e => now - e.Value >= _options.DeduplicationRetention).ToArray()) _applied.Remove(id);
        ResolveCoverage(now, store);
        // Tracker expiry diagnostics carry no flow id, since they are not tied to one connection.
        _calls.Expire(now, code => diagnostics.Add(new VestaDiagnostic(code, null)));
    }

    private void ObserveCoverage(Flow flow, string? callId, DateTimeOffset capturedAt)
    {
        if (flow.Direction != VestaDirection.Outbound) return;
        // After a loss, older observations no longer prove coverage, so the period restarts and
        // the call list is cleared.
        if (flow.CoverageBroken)
        {
            // A complete message on this retained connection begins new assertable coverage after a proven gap.
            flow.ReliableSince = capturedAt;
            flow.CoverageBroken = false;
            flow.Calls.Clear();
        }
        // The first observation time is kept; later sightings do not move it forward.
        if (callId is null || flow.Calls.ContainsKey(callId)) return;
        // At the call limit, the call seen earliest is evicted.
        if (flow.Calls.Count >= _options.MaximumCalls) flow.Calls.Remove(flow.Calls.MinBy(pair => pair.Value).Key);
        flow.Calls[callId] = capturedAt;
    }

    private void LoseCoverage(string flowId, DateTimeOffset capturedAt, DateTimeOffset now, Action<VestaCallSnapshot> store)
    {
        DateTimeOffset reliableBefore = capturedAt;
        // When the flow is already gone, the loss's own capture time is used as the reliable
        // bound.
        if (_flows.TryGetValue(flowId, out Flow? flow))
        {
            reliableBefore = flow.CapturedThrough;
            flow.CoverageBroken = true;
        }

        // At capacity, the first enumerated loss is forced closed through the tracker, with no
        // recovery and expiry set, before a new loss is added.
        if (_losses.Count >= _options.MaximumFlows)
        {
            KeyValuePair<string, CoverageLoss> oldest = _losses.First();
            foreach (VestaCallSnapshot snapshot in _calls.ResolveCoverage(oldest.Key, _ => false, expire: true))
            {
                store(snapshot);
            }
            _losses.Remove(oldest.Key);
        }
        string id = (++_lossSequence).ToString(CultureInfo.InvariantCulture);
        _losses[id] = new(flowId, capturedAt, reliableBefore, now + _options.CoverageRecoveryWindow);
        // Calls the tracker marks partial under this loss id are stored so callers see the changed
        // state.
        foreach (VestaCallSnapshot snapshot in _calls.MarkPartial(id)) store(snapshot);
    }

    private void ResolveCoverage(DateTimeOffset now, Action<VestaCallSnapshot> store)
    {
        foreach ((string id, CoverageLoss loss) in _losses.ToArray())
        {
            // A loss is recovered when another unbroken outbound flow was reliable before
            // ReliableBefore, was captured through the loss time, and saw a call leg before it.
            // For example, a loss at t=5 with ReliableBefore t=3 is covered by a flow reliable
            // since t=0, captured through t=6, that saw the leg at t=2.
            IReadOnlyCollection<VestaCallSnapshot> snapshots = _calls.ResolveCoverage(id, legs => _flows.Any(pair =>
                pair.Key != loss.FlowId
                && pair.Value.Direction == VestaDirection.Outbound
                && !pair.Value.CoverageBroken
                && pair.Value.ReliableSince < loss.ReliableBefore
                && pair.Value.CapturedThrough >= loss.CapturedAt
                && legs.Any(leg => pair.Value.Calls.TryGetValue(leg, out DateTimeOffset observed) && observed < loss.CapturedAt)), now >= loss.ExpiresAt);
            foreach (VestaCallSnapshot snapshot in snapshots) store(snapshot);
            // A loss stays open until the tracker reports no remaining gap, either through
            // recovery or through expiry.
            if (!_calls.HasCoverageGap(id)) _losses.Remove(id);
        }
    }

    /// <summary>
    /// Clears bounded state and reports any incomplete flow.
    /// </summary>
    public VestaDecodeResult Reset()
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            return ResetCore();
        }
    }

    private VestaDecodeResult ResetCore()
    {
        // Incomplete flows are collected before the maps are cleared, so their reset can still be
        // reported.
        var diagnostics = _flows.Where(f => f.Value.Framer.HasIncomplete).Select(f => new VestaDiagnostic("incomplete-flow-reset", f.Key)).ToArray();
        // Clearing _nextCleanup makes the next Decode run expiry at once.
        _flows.Clear(); _seen.Clear(); _seenLegs.Clear(); _losses.Clear(); _applied.Clear(); _calls.Clear(); _nextCleanup = default;
        return new([], [], diagnostics);
    }

    /// <summary>
    /// Clears all decoder state and prevents future decode operations.
    /// </summary>
    public void Dispose()
    {
        lock (_gate)
        {
            // A second Dispose returns without effect; after the first, Decode and Reset throw
            // ObjectDisposedException.
            if (_disposed) return;
            ResetCore();
            _disposed = true;
        }
    }

    /// <summary>
    /// Parses one extracted capture message using the configured message parser.
    /// </summary>
    internal delegate VestaMessage MessageParser(VestaDecoderOptions options, VestaStream stream, byte[] body, string eventId, IReadOnlyList<ReadOnlyMemory<byte>> frames, DateTimeOffset capturedAt, bool partial);
}
