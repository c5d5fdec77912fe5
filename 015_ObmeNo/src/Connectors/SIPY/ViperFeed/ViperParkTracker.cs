using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using SolleVia.DataAgent.ConnectorContracts;
using SolleVia.DataAgent.SipyLineTypes;
using SolleVia.Viper;
using ObmeNo.Connectors.SIPY.OpenScapeCsta;
using ObmeNo.Connectors.SIPY.Services;
using Serilog;

namespace ObmeNo.Connectors.SIPY.ViperFeed;

/// <summary>Turns VIPER park feed events into park and pickup records.</summary>
/// <remarks>Every leg the connector sees is tracked, and finished legs are remembered briefly. A park is then
/// linked to the leg that was parked and to the leg that picked it up.</remarks>
internal sealed class ViperParkTracker : IViperParkEventSink, IViperParkLookup, IViperParkedLegLookup, IDisposable
{
    /// <summary>How often ended calls and unclosed parks are examined for expiry.</summary>
    internal static readonly TimeSpan SweepInterval = TimeSpan.FromSeconds(1);

    private readonly ViperParkTrackerOptions _options;
    private readonly ILogger _logger;
    private readonly OpenScapeCstaMetricsContext _metricsContext;
    private readonly TimeProvider _timeProvider;
    private readonly ITimer? _sweepTimer;
    private readonly object _gate = new();

    // Active legs are keyed by capture id, and parks by trunk channel. Each table is bounded by the
    // options' maximums.
    private readonly Dictionary<string, ActiveLeg> _activeLegs = new(StringComparer.Ordinal);
    private readonly LinkedList<EndedLeg> _endedLegs = [];
    private readonly Dictionary<string, OpenPark> _openParks = new(StringComparer.Ordinal);
    private readonly Dictionary<string, EndedPark> _endedParks = new(StringComparer.Ordinal);
    private long _nextLegOrder;
    private long _nextParkId;
    private bool _disposed;

    public event Action<ViperParkRecord>? ParkStarted;
    public event Action<ViperParkRecord>? ParkEnded;
    public event Action<ViperParkPickup>? PickupLinked;

    /// <summary>Raised with the trunk channel when a park that was already surfaced changes its detail, such as
    /// the retrieving position, the parked leg or a leg's line type.</summary>
    public event Action<string>? ParkChanged;

    internal int OpenParkCount { get { lock (_gate) return _openParks.Count; } }
    internal int RetainedLegCount { get { lock (_gate) return _activeLegs.Count + _endedLegs.Count; } }
    internal int EndedParkCount { get { lock (_gate) return _endedParks.Count; } }

    public ViperParkTracker(ViperParkTrackerOptions options, ILogger logger, OpenScapeCstaMetricsContext metricsContext,
        TimeProvider? timeProvider = null, bool startSweepTimer = true)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _logger = (logger ?? throw new ArgumentNullException(nameof(logger))).ForContext<ViperParkTracker>();
        _metricsContext = metricsContext;
        _timeProvider = timeProvider ?? TimeProvider.System;
        if (startSweepTimer)
            _sweepTimer = _timeProvider.CreateTimer(_ => Sweep(), state: null, SweepInterval, SweepInterval);
    }

    /// <summary>Records one VIPER event from the park feed.</summary>
    public void Observe(ViperParkEvent parkEvent)
    {
        ArgumentNullException.ThrowIfNull(parkEvent);

        // Each operation collects its own Outputs, so whatever the operation raises is delivered
        // in the order it was recorded under the lock.
        var outputs = new Outputs();
        lock (_gate)
        {
            // An event with no trunk channel is dropped, because every table is keyed by channel
            // or capture id. Events that arrive after disposal are dropped too.
            if (_disposed || parkEvent.TrunkChannel is not { } channel)
                return;

            switch (parkEvent.Kind)
            {
                case ViperParkEventKind.Parked: OnParked(parkEvent, channel, outputs); break;
                case ViperParkEventKind.Unparked: OnUnparked(parkEvent, channel, outputs); break;
                case ViperParkEventKind.Abandoned: OnAbandoned(parkEvent, channel, outputs); break;
                case ViperParkEventKind.TimedOut: OnTimedOut(parkEvent, channel); break;
                case ViperParkEventKind.LineConnected: OnLineConnected(parkEvent, channel, outputs); break;
                case ViperParkEventKind.LineHeld:
                    // When line holds are linked, a hold opens a park with LineHold set. Otherwise
                    // the held legs are only fenced off, so that a later park does not take them
                    // as its parked leg.
                    if (_options.LinkLineHolds)
                        OnParked(parkEvent, channel, outputs, lineHold: true);
                    else
                        OnLineHeld(parkEvent, channel);
                    break;
                case ViperParkEventKind.ChannelHungUp: OnChannelHungUp(parkEvent, channel, outputs); break;
            }
        }
        // Events, metrics and log lines run only after the lock is released. A handler that calls
        // back into the tracker therefore cannot deadlock on _gate, and it sees the state as the
        // operation left it.
        outputs.Raise(this);
    }

    /// <summary>Resolves the park, if any, that a recorded leg picks up.</summary>
    public ViperParkLookupResult FindParkedCall(ViperLegKind kind, string trunkChannel, string? uniqueCallId,
        string? station)
    {
        lock (_gate)
        {
            if (_disposed) return ViperParkLookupResult.NotAPickup;
            // The call ids are compared only when both are known. A null id on either side matches
            // anything.
            OpenPark? openPark = _openParks.TryGetValue(trunkChannel, out var slot) && slot.IsSameCall(uniqueCallId)
                ? slot
                : null;
            EndedPark? endedSlot = _endedParks.TryGetValue(trunkChannel, out var remembered)
                && IsSameCall(remembered.Record.UniqueCallId, uniqueCallId)
                    ? remembered
                    : null;
            var ended = endedSlot?.Record;
            // Only an ended park that closed on feed evidence alone and still has no pickup leg
            // can be completed by a leg recorded later.
            var endedAwaitingLeg = ended is { Resumption: ViperParkResumption.FeedOnly, PickupLeg: null }
                ? ended
                : null;

            // This decides the pickup of an open park for a leg on its channel. It can return the
            // ended park still awaiting a leg, Unknown, NotYetKnown, or the open park itself.
            ViperParkLookupResult FindPickupOfOpenPark(OpenPark park)
            {
                // The open park has no parked leg yet, and the leg is at the parking station. That
                // leg is the parked leg arriving late, not a pickup, so at most the ended park
                // still awaiting a leg is offered.
                if (park.ParkedLegIsPendingPickup && StationMatches(station, park.ParkedBy))
                    return endedAwaitingLeg is not null
                        ? ViperParkLookupResult.For(endedAwaitingLeg)
                        : ViperParkLookupResult.Unknown();

                // The leg is neither at the parking station nor at the unparking station of a park
                // whose parked leg is still pending. It is therefore treated as belonging to an
                // earlier park on the same channel.
                if (IsFromAnEarlierParkCycle(station, park))
                {
                    if (endedAwaitingLeg is not null && StationMatches(station, endedAwaitingLeg.UnparkedBy))
                        return ViperParkLookupResult.For(endedAwaitingLeg);

                    // When the retrieving position does not match, the result is Unknown only if the feed named
                    // an unparking position or the ended park was parked at this station. Otherwise the lookup
                    // waits.
                    bool endedParkMatchesPosition = ended is not null && StationMatches(station, ended.ParkedBy);
                    return park.FeedUnparkedBy is not null || endedParkMatchesPosition
                        ? ViperParkLookupResult.Unknown()
                        : ViperParkLookupResult.NotYetKnown;
                }

                return ForOpenPark(park);
            }

            // Original and unpark legs may belong to the open park. Failing that, they may belong
            // to an ended park still awaiting its pickup leg. With neither, the caller is told to
            // wait.
            if (kind is ViperLegKind.Original or ViperLegKind.Unpark)
                return openPark is not null
                    ? FindPickupOfOpenPark(openPark)
                    : endedAwaitingLeg is not null
                        ? ViperParkLookupResult.For(endedAwaitingLeg)
                        : ViperParkLookupResult.NotYetKnown;

            if (kind != ViperLegKind.LineRetrieve)
                return ViperParkLookupResult.NotAPickup;

            // A line-retrieve leg can pick up an open line hold or a timed-out park at its station. It can also
            // pick up an ended timed-out or held park that still has no pickup leg.
            if (openPark is { LineHold: true })
            {
                return FindPickupOfOpenPark(openPark);
            }

            if (openPark is { TimedOut: true } timedOutHold
                && StationMatches(station, timedOutHold.FeedUnparkedBy))
            {
                return ForOpenPark(timedOutHold);
            }

            if (endedAwaitingLeg is { TimedOut: true } or { LineHold: true }
                && StationMatches(station, endedAwaitingLeg.UnparkedBy))
            {
                return ViperParkLookupResult.For(endedAwaitingLeg);
            }

            // Two cases return NotYetKnown: an open park that has not yet named an unparking
            // position, and line-hold linking with no park open. A line hold may still be opened
            // or unparked there. Every other case is not a pickup.
            return openPark?.FeedUnparkedBy is null && openPark is not null
                || openPark is null && _options.LinkLineHolds
                    ? ViperParkLookupResult.NotYetKnown
                    : ViperParkLookupResult.NotAPickup;
        }
    }

    /// <summary>The open park, or else the most recent retained park, whose parked leg is the given call.</summary>
    public ViperParkRecord? FindParkOfLeg(string solleViaCallId)
    {
        ArgumentException.ThrowIfNullOrEmpty(solleViaCallId);

        lock (_gate)
        {
            if (_disposed) return null;

            // Open parks are checked first because a call can be parked only once at a time. Among
            // ended parks the highest ParkId is the most recent, since ids only grow.
            var openPark = _openParks.Values.FirstOrDefault(park =>
                string.Equals(park.ParkedLeg?.SolleViaCallId, solleViaCallId, StringComparison.Ordinal));
            if (openPark is not null)
                return openPark.ToRecord();

            return _endedParks.Values
                .Select(ended => ended.Record)
                .Where(record => string.Equals(record.ParkedLeg?.SolleViaCallId, solleViaCallId, StringComparison.Ordinal))
                .MaxBy(record => record.ParkId);
        }
    }

    /// <summary>Tracks the leg of a call session, when the session describes one.</summary>
    public void ObserveLegStarted(SipyCallSession session)
    {
        ArgumentNullException.ThrowIfNull(session);

        // The session's lifecycle lock is held while the leg is read, so the snapshot is taken
        // from a consistent session state.
        lock (session.LifecycleLock)
        {
            if (ViperParkLeg.FromSession(session) is { } leg)
                ObserveLegStarted(leg);
        }
    }

    /// <summary>Tracks a started leg. Depending on its kind, the leg is also linked to an open or recently ended
    /// park.</summary>
    internal void ObserveLegStarted(ViperParkLeg leg)
    {
        ArgumentNullException.ThrowIfNull(leg);

        var outputs = new Outputs();
        lock (_gate)
        {
            if (_disposed)
                return;

            // Eviction happens only when a new capture id would exceed MaximumLegs. Replacing an
            // existing capture id keeps the count unchanged.
            if (!_activeLegs.ContainsKey(leg.Call.CaptureId)
                && _activeLegs.Count >= _options.MaximumLegs)
            {
                // The table is full, so the oldest active leg is evicted.
                string eviction = _activeLegs.MinBy(static entry => entry.Value.Order).Key;
                _activeLegs.Remove(eviction);
                outputs.Metric("leg_capacity_evicted");
            }

            // The same capture id now carries a different SolleVia call. The earlier leg is kept
            // as ended, so it can still be matched to a park, rather than overwritten.
            if (_activeLegs.TryGetValue(leg.Call.CaptureId, out var previous)
                && !string.Equals(previous.Leg.Call.SolleViaCallId, leg.Call.SolleViaCallId, StringComparison.Ordinal))
            {
                RetainEndedLeg(previous);
            }

            // _nextLegOrder is read before the increment. Legs started after a park opens
            // therefore have Order >= that park's FirstLegOrderAfterOpen.
            _activeLegs[leg.Call.CaptureId] = new ActiveLeg(leg, _nextLegOrder++);

            switch (leg.Kind)
            {
                case ViperLegKind.Original:
                    AttachLateParkedLeg(leg, outputs);
                    break;
                case ViperLegKind.Unpark:
                    ResolvePickupOrPendingParkedLeg(leg, ViperParkResumption.Unpark, outputs);
                    break;
                case ViperLegKind.Ringback:
                    ResolvePickupOrPendingParkedLeg(leg, ViperParkResumption.Ringback, outputs);
                    break;
                case ViperLegKind.Other:
                    // On a line-hold channel, another leg of the held call means that the hold dialled out.
                    if (_openParks.TryGetValue(leg.TrunkChannel, out var heldOwnCall)
                        && heldOwnCall.LineHold
                        && leg.IsSameCall(heldOwnCall.UniqueCallId))
                    {
                        // A dialled-out hold is no longer abandoned by a channel hang-up.
                        heldOwnCall.DialedOut = true;
                    }
                    break;
                case ViperLegKind.LineRetrieve:
                    // A retrieve of the held call on its own channel picks up the hold.
                    if (_openParks.TryGetValue(leg.TrunkChannel, out var openPark) && openPark.LineHold
                        && leg.IsSameCall(openPark.UniqueCallId))
                    {
                        ResolvePickupOrPendingParkedLeg(leg, ViperParkResumption.LineRetrieve, outputs);
                    }
                    else if (_openParks.TryGetValue(leg.TrunkChannel, out var timedOutHold)
                        && timedOutHold.TimedOut && leg.IsAtStation(timedOutHold.FeedUnparkedBy))
                    {
                        ResolvePickup(leg, ViperParkResumption.LineRetrieve, outputs);
                    }
                    else if (IsLateLineKeyPickup(leg)
                        && !TryAttachPendingParkedLeg(leg, ViperParkResumption.LineRetrieve, outputs))
                    {
                        TryLinkLatePickup(leg, ViperParkResumption.LineRetrieve, outputs);
                    }
                    break;
            }
        }
        outputs.Raise(this);
    }

    /// <summary>Merges a snapshot's line type into every retained snapshot of the same call. This covers
    /// active legs, ended legs, and the parked and pickup legs of open and ended parks.</summary>
    internal void RefreshLegLineType(ViperParkCallSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);

        var outputs = new Outputs();
        lock (_gate)
        {
            if (_disposed) return;

            // The leg's snapshot is replaced only when the merge produced a new instance. A
            // reference compare keeps unchanged entries, and raises no ParkChanged for them.
            if (_activeLegs.TryGetValue(snapshot.CaptureId, out var active)
                && RefreshSnapshot(active.Leg.Call) is { } activeSnapshot
                && !ReferenceEquals(activeSnapshot, active.Leg.Call))
            {
                _activeLegs[snapshot.CaptureId] = active with { Leg = active.Leg with { Call = activeSnapshot } };
            }

            for (var node = _endedLegs.First; node is not null; node = node.Next)
            {
                var retained = node.Value;
                if (RefreshSnapshot(retained.Leg.Call) is { } retainedSnapshot
                    && !ReferenceEquals(retainedSnapshot, retained.Leg.Call))
                {
                    node.Value = retained with { Leg = retained.Leg with { Call = retainedSnapshot } };
                }
            }

            foreach (var open in _openParks.Values)
            {
                if (RefreshSnapshot(open.ParkedLeg) is { } parkedSnapshot
                    && !ReferenceEquals(parkedSnapshot, open.ParkedLeg))
                {
                    open.ParkedLeg = parkedSnapshot;
                    outputs.ParkChanged(open.TrunkChannel);
                }
            }

            // The keys are copied because the loop assigns back into _endedParks while iterating.
            foreach (var channel in _endedParks.Keys.ToArray())
            {
                var ended = _endedParks[channel].Record;
                var parkedLeg = RefreshSnapshot(ended.ParkedLeg);
                var pickupLeg = RefreshSnapshot(ended.PickupLeg);
                if (!ReferenceEquals(parkedLeg, ended.ParkedLeg) || !ReferenceEquals(pickupLeg, ended.PickupLeg))
                {
                    _endedParks[channel] = _endedParks[channel] with
                    {
                        Record = ended with { ParkedLeg = parkedLeg, PickupLeg = pickupLeg }
                    };
                    outputs.ParkChanged(ended.TrunkChannel);
                }
            }
        }
        outputs.Raise(this);

        ViperParkCallSnapshot? RefreshSnapshot(ViperParkCallSnapshot? current)
        {
            // Only snapshots that agree on capture id, SolleVia call id and call id are the same
            // call. Anything else is returned unchanged.
            if (current is null || current.CaptureId != snapshot.CaptureId
                || current.SolleViaCallId != snapshot.SolleViaCallId || current.CallId != snapshot.CallId)
            {
                return current;
            }

            ConnectorCallLineType lineType = SipyLineTypePolicy.Merge(current.LineType, snapshot.LineType);
            return lineType == current.LineType ? current : current with { LineType = lineType };
        }
    }

    /// <summary>Moves an active leg to the ended legs when the connector releases it. When a SolleVia call ID is
    /// given, it must match the active leg.</summary>
    public void ObserveLegEnded(string captureId, string? solleViaCallId = null)
    {
        lock (_gate)
        {
            // The call id guard stops a stale release from removing a newer leg that reused the
            // capture id.
            if (_disposed || !_activeLegs.TryGetValue(captureId, out var active)
                || solleViaCallId is not null && !string.Equals(active.Leg.Call.SolleViaCallId, solleViaCallId, StringComparison.Ordinal))
            {
                return;
            }

            _activeLegs.Remove(captureId);
            RetainEndedLeg(active);
        }
    }

    private void RetainEndedLeg(ActiveLeg active)
    {
        // Held legs are not retained as ended legs.
        if (active.Held)
            return;

        _endedLegs.AddLast(new EndedLeg(active.Leg, active.Order, _timeProvider.GetUtcNow()));
        // The ended legs are kept in insertion order, so the front is always the oldest. This also
        // lets Sweep stop at the first entry that has not yet expired.
        while (_endedLegs.Count > _options.MaximumLegs)
            _endedLegs.RemoveFirst();
    }

    internal void Sweep()
    {
        var outputs = new Outputs();
        lock (_gate)
        {
            if (_disposed)
                return;

            var now = _timeProvider.GetUtcNow();
            // EndedAt is appended in time order, so the loop can stop at the first leg that is
            // still fresh.
            while (_endedLegs.First is { } oldest && now - oldest.Value.EndedAt >= _options.EndedLegRetention)
                _endedLegs.RemoveFirst();

            // Once a pickup deadline is armed, it decides when the park ends. Otherwise the maximum park
            // duration decides.
            foreach (var open in _openParks.Values.ToArray())
            {
                if (open.PickupDeadline is { } pickupDeadline)
                {
                    // When the grace period expires with no pickup leg, the park ends as unparked
                    // on feed evidence alone, timed when the feed reported the unpark. A leg
                    // arriving later can still complete it through TryLinkLatePickup.
                    if (now >= pickupDeadline)
                        End(open, ViperParkOutcome.Unparked, ViperParkResumption.FeedOnly, open.FeedUnparkedBy,
                            null, open.FeedUnparkedAt ?? now, outputs);
                }
                else if (now - open.OpenedAt >= _options.MaxParkDuration)
                {
                    End(open, ViperParkOutcome.Expired, ViperParkResumption.None, null, null, now, outputs);
                }
            }

            foreach (var (channel, ended) in _endedParks.ToArray())
            {
                // For example, with EndedParkRetention of 30 s, a park ended at 10:00:00 is
                // dropped by the first sweep at or after 10:00:30. Until then, a late pickup leg
                // can still be linked to it.
                if (now - ended.EndedAt >= _options.EndedParkRetention)
                    _endedParks.Remove(channel);
            }
        }
        outputs.Raise(this);
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed)
                return;
            _disposed = true;
            _activeLegs.Clear();
            _endedLegs.Clear();
            _openParks.Clear();
            _endedParks.Clear();
        }

        // The timer is disposed outside the lock. A sweep callback that is already running then
        // returns early on _disposed instead of blocking disposal.
        _sweepTimer?.Dispose();
    }

    private void OnParked(ViperParkEvent parkEvent, string channel, Outputs outputs,
        bool lineHold = false)
    {
        bool topologyConfirmed = false;
        // Only one park is open per channel. A new park always closes the existing one first.
        if (_openParks.TryGetValue(channel, out var previous))
        {
            if (previous.IsSameCall(parkEvent.UniqueCallId))
            {
                // The same call was parked again on this channel, so the previous park counts as unparked.
                End(previous, ViperParkOutcome.Unparked, ViperParkResumption.FeedOnly, previous.FeedUnparkedBy,
                    pickupLeg: null, parkEvent.CaptureTimestamp, outputs);
                outputs.Metric("superseded");
                // If the previous park named no unparking position, or named this one, the parked leg is
                // left pending rather than searched for.
                topologyConfirmed = previous.FeedUnparkedBy is null
                    || string.Equals(previous.FeedUnparkedBy.Trim(), parkEvent.Position?.Trim(), StringComparison.OrdinalIgnoreCase);
            }
            else
            {
                // A different call on the same channel means the earlier park's end was missed. It
                // is expired as of now, because no feed timestamp applies to it.
                End(previous, ViperParkOutcome.Expired, ViperParkResumption.None, null, null,
                    _timeProvider.GetUtcNow(), outputs);
                outputs.Metric("channel_reused");
            }
        }

        // This runs after any ending on the same channel, so a re-park on a full table never
        // evicts a park unnecessarily.
        if (_openParks.Count >= _options.MaximumParks)
        {
            var oldest = _openParks.Values.MinBy(static park => park.ParkId)!;
            End(oldest, ViperParkOutcome.Expired, ViperParkResumption.None, null, null, _timeProvider.GetUtcNow(), outputs);
            outputs.Metric("capacity_evicted");
        }

        ViperParkLeg? parkedLeg;
        bool endedMatch;
        if (!topologyConfirmed)
            (parkedLeg, endedMatch) = FindParkedLeg(channel, parkEvent.Position, parkEvent.UniqueCallId);
        else
            (parkedLeg, endedMatch) = (null, false);

        // The id is pre-incremented, so the first park gets 1, and ParkId ordering matches the
        // order in which parks were opened.
        var open = new OpenPark(++_nextParkId, channel, parkEvent.UniqueCallId, parkEvent.NodeAddress,
            parkEvent.ParkSlot, parkEvent.Position, parkEvent.CaptureTimestamp, _timeProvider.GetUtcNow())
        {
            ParkedLeg = parkedLeg?.Call,
            ParkedLegIsPendingPickup = parkedLeg is null && topologyConfirmed,
            FirstLegOrderAfterOpen = _nextLegOrder,
            LineHold = lineHold
        };
        _openParks[channel] = open;

        var metric = lineHold ? "line_held" : "parked";
        outputs.Metric(parkedLeg is null ? $"{metric}_unmatched" : endedMatch ? $"{metric}_matched_after_end" : $"{metric}_matched");
        outputs.Started(open.ToRecord());
    }

    private void OnUnparked(ViperParkEvent parkEvent, string channel, Outputs outputs)
    {
        // An unpark does not end the park by itself. It arms the pickup deadline and waits for the
        // pickup leg to arrive or for the grace period to expire.
        if (_openParks.TryGetValue(channel, out var open) && open.IsSameCall(parkEvent.UniqueCallId))
        {
            AwaitPickupLeg(open, parkEvent);
            outputs.ParkChanged(channel);
            // With the parked leg still pending, a leg already recorded at the retrieving position
            // may be the pickup.
            if (open.ParkedLegIsPendingPickup)
            {
                var pickupLeg = FindRecordedLeg(channel, parkEvent.Position, parkEvent.UniqueCallId, open,
                    ViperLegKind.Unpark, ViperLegKind.Ringback);
                if (pickupLeg is not null)
                    ResolvePickup(pickupLeg, pickupLeg.Kind == ViperLegKind.Ringback
                        ? ViperParkResumption.Ringback : ViperParkResumption.Unpark, outputs);
            }
            return;
        }

        // A repeated or late unpark for a park that is already linked only checks the position.
        if (_endedParks.TryGetValue(channel, out var remembered)
            && string.Equals(remembered.Record.UniqueCallId, parkEvent.UniqueCallId, StringComparison.Ordinal)
            && remembered.Record.PickupLeg is not null)
        {
            // The park is already linked to its pickup leg. Only a differing retrieving position is reported.
            CompareRetrievingPosition(remembered.Record, remembered.Record.UnparkedBy, parkEvent.Position, outputs);
            return;
        }

        outputs.Metric("unparked_without_park");
    }

    private void OnAbandoned(ViperParkEvent parkEvent, string channel, Outputs outputs)
    {
        if (_openParks.TryGetValue(channel, out var open) && open.IsSameCall(parkEvent.UniqueCallId))
        {
            End(open, ViperParkOutcome.Abandoned, ViperParkResumption.None, null, null, parkEvent.CaptureTimestamp, outputs);
            return;
        }

        outputs.Metric("abandoned_without_park");
    }

    // A channel hang-up abandons an open line hold of the same call, as long as the hold was neither
    // unparked nor dialled out.
    private void OnChannelHungUp(ViperParkEvent parkEvent, string channel, Outputs outputs)
    {
        if (_openParks.TryGetValue(channel, out var open) && open is { LineHold: true, FeedUnparkedBy: null }
            && !open.DialedOut
            && open.IsSameCall(parkEvent.UniqueCallId))
        {
            End(open, ViperParkOutcome.Abandoned, ViperParkResumption.None, null, null, parkEvent.CaptureTimestamp, outputs);
        }
    }

    private void OnTimedOut(ViperParkEvent parkEvent, string channel)
    {
        // Only the open park of the same call is marked as timed out.
        if (_openParks.TryGetValue(channel, out var open) && open.IsSameCall(parkEvent.UniqueCallId))
        {
            // The park stays open after a timeout. A ringback or line retrieve then ends it.
            open.TimedOut = true;
            open.RingbackPosition = parkEvent.Position;
        }
    }

    /// <summary>A line connected on a timed-out or held park. The tracker then waits for the pickup leg, and a
    /// line-retrieve leg that is already recorded becomes the pickup.</summary>
    private void OnLineConnected(ViperParkEvent parkEvent, string channel, Outputs outputs)
    {
        // Only timed-out or held parks of the same call respond to a line connect.
        if (!_openParks.TryGetValue(channel, out var open) || (!open.TimedOut && !open.LineHold)
            || !open.IsSameCall(parkEvent.UniqueCallId))
        {
            return;
        }

        AwaitPickupLeg(open, parkEvent);
        outputs.ParkChanged(channel);

        var pickupLeg = FindRecordedLeg(channel, parkEvent.Position, parkEvent.UniqueCallId, open,
            ViperLegKind.LineRetrieve);
        if (pickupLeg is not null) ResolvePickup(pickupLeg, ViperParkResumption.LineRetrieve, outputs);
    }

    private void OnLineHeld(ViperParkEvent parkEvent, string channel)
    {
        // A leg belongs to the hold only if channel, station and call all match the event.
        bool IsHeldLeg(ViperParkLeg leg) => leg.TrunkChannel == channel
            && leg.IsAtStation(parkEvent.Position) && leg.IsSameCall(parkEvent.UniqueCallId);

        // Legs of the held call are dropped from the ended legs, and active ones are marked as held, so that
        // neither is taken as a parked leg.
        for (var node = _endedLegs.First; node is not null;)
        {
            var next = node.Next;
            if (IsHeldLeg(node.Value.Leg))
                _endedLegs.Remove(node);
            node = next;
        }

        foreach (var (key, active) in _activeLegs.ToArray())
        {
            if (!active.Held && IsHeldLeg(active.Leg))
                _activeLegs[key] = active with { Held = true };
        }
    }

    private static ViperParkLookupResult ForOpenPark(OpenPark park)
    {
        return park.ParkedLeg is not null
            ? ViperParkLookupResult.For(park.ToRecord())
            : ViperParkLookupResult.AwaitingParkedLeg(park.ToRecord());
    }

    private void AwaitPickupLeg(OpenPark park, ViperParkEvent parkEvent)
    {
        park.FeedUnparkedBy = parkEvent.Position;
        park.FeedUnparkedAt = parkEvent.CaptureTimestamp;
        // The pickup deadline is armed once, when the first such event is received.
        park.PickupDeadline ??= _timeProvider.GetUtcNow() + _options.PickupGrace;
    }

    private void AttachLateParkedLeg(ViperParkLeg leg, Outputs outputs)
    {
        // An original leg that arrives after its park was opened becomes the parked leg.
        if (_openParks.TryGetValue(leg.TrunkChannel, out var open) && open.ParkedLeg is null
            && leg.IsAtStation(open.ParkedBy) && leg.IsSameCall(open.UniqueCallId))
        {
            open.ParkedLeg = leg.Call;
            outputs.Metric("parked_matched_late");
            outputs.ParkChanged(leg.TrunkChannel);
        }
    }

    private void ResolvePickupOrPendingParkedLeg(ViperParkLeg leg, ViperParkResumption resumption, Outputs outputs)
    {
        if (!TryAttachPendingParkedLeg(leg, resumption, outputs))
            ResolvePickup(leg, resumption, outputs);
    }

    private bool TryAttachPendingParkedLeg(ViperParkLeg leg, ViperParkResumption resumption, Outputs outputs)
    {
        // A pending parked leg is attached only when it matches the park's station and call.
        if (!_openParks.TryGetValue(leg.TrunkChannel, out var open)
            || !open.ParkedLegIsPendingPickup || !leg.IsAtStation(open.ParkedBy)
            || !leg.IsSameCall(open.UniqueCallId))
        {
            return false;
        }

        open.ParkedLeg = leg.Call;
        open.ParkedLegIsPendingPickup = false;
        outputs.Metric("parked_matched_late");
        outputs.ParkChanged(leg.TrunkChannel);
        // The re-parked leg also picks up the previous park cycle, which ended as superseded.
        if (!TryLinkLatePickup(leg, resumption, outputs))
        {
            outputs.Pickup(new ViperParkPickup(leg.Call, resumption, null));
            outputs.Metric("pickup_unknown_park");
        }
        return true;
    }

    private void ResolvePickup(ViperParkLeg leg, ViperParkResumption resumption, Outputs outputs)
    {
        if (_openParks.TryGetValue(leg.TrunkChannel, out var open) && leg.IsSameCall(open.UniqueCallId))
        {
            // A leg from an earlier cycle can only complete the ended park, and only when it is at
            // that park's unparking station.
            if (IsFromAnEarlierParkCycle(leg, open))
            {
                if (!TryLinkLatePickup(leg, resumption, outputs, requireRetrievingPosition: true))
                {
                    outputs.Pickup(new ViperParkPickup(leg.Call, resumption, null));
                    outputs.Metric("pickup_out_of_order");
                }
                return;
            }

            // A ringback pickup marks the park as timed out. If no ringback position is known yet, the leg's
            // station becomes it.
            if (resumption == ViperParkResumption.Ringback)
            {
                open.TimedOut = true;
                open.RingbackPosition ??= leg.Station;
            }

            // The leg's station overrides the feed position. The feed's unpark time is preferred
            // over the time of arrival.
            ViperParkRecord record = End(open, ViperParkOutcome.Unparked, resumption,
                leg.Station ?? open.FeedUnparkedBy, leg.Call, open.FeedUnparkedAt ?? _timeProvider.GetUtcNow(), outputs);
            if (open.FeedUnparkedBy is not null)
            {
                CompareRetrievingPosition(record, leg.Station, open.FeedUnparkedBy, outputs);
            }
            outputs.Pickup(new ViperParkPickup(leg.Call, resumption, record));
            outputs.Metric("pickup_linked");
            return;
        }

        if (TryLinkLatePickup(leg, resumption, outputs))
            return;

        outputs.Pickup(new ViperParkPickup(leg.Call, resumption, null));
        outputs.Metric("pickup_unknown_park");
    }

    /// <summary>Whether the leg is at the unparking station of an ended park that was timed out or held and
    /// still has no pickup leg.</summary>
    private bool IsLateLineKeyPickup(ViperParkLeg leg)
    {
        return _endedParks.TryGetValue(leg.TrunkChannel, out var ended)
            && ended.Record is { Resumption: ViperParkResumption.FeedOnly, PickupLeg: null } record
            && (record.TimedOut || record.LineHold)
            && leg.IsAtStation(record.UnparkedBy);
    }

    private static bool IsFromAnEarlierParkCycle(ViperParkLeg leg, OpenPark park) =>
        IsFromAnEarlierParkCycle(leg.Station, park);

    /// <summary>
    /// The result is false whenever the parked leg is not pending. A park with a known parked leg
    /// has no earlier cycle to confuse.
    /// </summary>
    private static bool IsFromAnEarlierParkCycle(string? station, OpenPark park)
    {
        // A pickup for a park whose parked leg is still pending must come from the parking station or the
        // unparking station.
        return park.ParkedLegIsPendingPickup
            && !StationMatches(station, park.ParkedBy)
            && !StationMatches(station, park.FeedUnparkedBy);
    }

    /// <summary>
    /// A null on either side never matches, unlike IsSameCall.
    /// </summary>
    private static bool StationMatches(string? station, string? position) =>
        station is not null && position is not null && string.Equals(station.Trim(), position.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Unlike StationMatches, an unknown id on either side counts as a match.
    /// </summary>
    private static bool IsSameCall(string? known, string? candidate) =>
        known is null || candidate is null || string.Equals(known, candidate, StringComparison.Ordinal);

    private bool TryLinkLatePickup(ViperParkLeg leg, ViperParkResumption resumption,
        Outputs outputs, bool requireRetrievingPosition = false)
    {
        if (_endedParks.TryGetValue(leg.TrunkChannel, out var ended)
            && ended.Record is { Resumption: ViperParkResumption.FeedOnly, PickupLeg: null } record
            && leg.IsSameCall(record.UniqueCallId)
            && (!requireRetrievingPosition || leg.IsAtStation(record.UnparkedBy)))
        {
            // The park ended without a pickup leg, and this leg completes it.
            ViperParkRecord updated = record with
            {
                Resumption = resumption,
                PickupLeg = leg.Call,
                UnparkedBy = leg.Station ?? record.UnparkedBy
            };
            _endedParks[leg.TrunkChannel] = ended with { Record = updated };
            CompareRetrievingPosition(updated, leg.Station, record.UnparkedBy, outputs);
            outputs.Pickup(new ViperParkPickup(leg.Call, resumption, updated));
            outputs.Metric("pickup_linked_late");
            return true;
        }

        return false;
    }

    private void CompareRetrievingPosition(ViperParkRecord park, string? recordedPosition, string? feedPosition,
        Outputs outputs)
    {
        if (recordedPosition is not null && feedPosition is not null
            && !string.Equals(recordedPosition, feedPosition.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            outputs.Metric("position_mismatch");
            outputs.Log(logger => logger.Information(
                "VIPER park {ParkId}: the feed says position {FeedPosition} retrieved the call, but the recorded pickup leg {PickupCallId} is on position {RecordedPosition}; using the recorded leg",
                park.ParkId, feedPosition, park.PickupLeg?.SolleViaCallId, recordedPosition));
        }
    }

    private ViperParkLeg? FindRecordedLeg(string channel, string? position, string? uniqueCallId, OpenPark park,
        params ViperLegKind[] kinds)
    {
        // Active and ended legs are both searched, newest first. The park's own parked leg is excluded.
        return _activeLegs.Values.Select(active => (active.Leg, active.Order))
            .Concat(_endedLegs.Select(ended => (ended.Leg, ended.Order)))
            .Where(candidate => kinds.Contains(candidate.Leg.Kind)
                && candidate.Leg.TrunkChannel == channel
                && candidate.Leg.IsAtStation(position)
                && candidate.Leg.IsSameCall(uniqueCallId)
                && candidate.Order >= park.FirstLegOrderAfterOpen
                && candidate.Leg.Call.CaptureId != park.ParkedLeg?.CaptureId)
            .OrderByDescending(static candidate => candidate.Order)
            .Select(static candidate => candidate.Leg)
            .FirstOrDefault();
    }

    private (ViperParkLeg? Leg, bool WasEnded) FindParkedLeg(string channel, string? position, string? uniqueCallId)
    {
        ViperParkLeg? best = null;
        long bestOrder = long.MinValue;
        bool bestEnded = false;

        void Consider(ViperParkLeg leg, long order, bool ended)
        {
            // Ties keep the first candidate found. Active legs are visited before ended ones, so
            // on equal Order an active leg wins.
            if (order <= bestOrder || leg.Kind is ViperLegKind.None or ViperLegKind.Other)
                return;

            if (leg.TrunkChannel == channel
                && leg.IsAtStation(position)
                && leg.IsSameCall(uniqueCallId))
            {
                best = leg;
                bestOrder = order;
                bestEnded = ended;
            }
        }

        // Held legs are excluded. Of the remaining active and ended legs, the latest match wins.
        foreach (var active in _activeLegs.Values.Where(active => !active.Held))
            Consider(active.Leg, active.Order, ended: false);
        foreach (var ended in _endedLegs)
            Consider(ended.Leg, ended.Order, ended: true);

        return (best, bestEnded);
    }

    private ViperParkRecord End(OpenPark park, ViperParkOutcome outcome, ViperParkResumption resumption,
        string? unparkedBy, ViperParkCallSnapshot? pickupLeg, DateTimeOffset endedAt, Outputs outputs)
    {
        // The park is removed before anything else, so each open park is ended at most once.
        _openParks.Remove(park.TrunkChannel);
        ViperParkRecord record = park.ToRecord() with
        {
            Outcome = outcome,
            Resumption = resumption,
            UnparkedBy = unparkedBy,
            PickupLeg = pickupLeg,
            EndedAt = endedAt
        };
        _endedParks[park.TrunkChannel] = new EndedPark(record, _timeProvider.GetUtcNow());
        // Eviction is by lowest ParkId, which is the park opened earliest, not the one ended
        // earliest.
        while (_endedParks.Count > _options.MaximumParks)
        {
            var oldest = _endedParks.MinBy(static entry => entry.Value.Record.ParkId);
            _endedParks.Remove(oldest.Key);
        }

        outputs.Metric(outcome switch
        {
            ViperParkOutcome.Unparked => "unparked",
            ViperParkOutcome.Abandoned => "abandoned",
            _ => "expired"
        });
        outputs.Log(logger => logger.Information(
            "VIPER park {ParkId} ended {Outcome} ({Resumption}): parked call {ParkedCallId} by position {ParkedBy}, pickup call {PickupCallId} on position {UnparkedBy}",
            record.ParkId, record.Outcome, record.Resumption, record.ParkedLeg?.SolleViaCallId, record.ParkedBy,
            record.PickupLeg?.SolleViaCallId, record.UnparkedBy));
        outputs.Ended(record);
        return record;
    }

    private void RaiseSafely<T>(Action<T>? handlers, T value, string name)
    {
        if (handlers is null)
            return;

        // Each handler runs on its own, so one that throws does not stop the rest and does not
        // break the tracker.
        foreach (Action<T> handler in handlers.GetInvocationList())
        {
            try { handler(value); }
            catch (Exception ex) { _logger.Warning(ex, "VIPER park tracker {EventName} handler failed", name); }
        }
    }

    private sealed record ActiveLeg(ViperParkLeg Leg, long Order, bool Held = false);

    private sealed record EndedLeg(ViperParkLeg Leg, long Order, DateTimeOffset EndedAt);

    private sealed record EndedPark(ViperParkRecord Record, DateTimeOffset EndedAt);

    private sealed class OpenPark
    {
        private readonly System.Net.IPAddress _nodeAddress;
        private readonly string? _parkSlot;
        private readonly DateTimeOffset _parkedAt;

        public OpenPark(long parkId, string trunkChannel, string? uniqueCallId, System.Net.IPAddress nodeAddress, string? parkSlot,
            string? parkedBy, DateTimeOffset parkedAt, DateTimeOffset openedAt)
        {
            ParkId = parkId;
            TrunkChannel = trunkChannel;
            UniqueCallId = uniqueCallId;
            ParkedBy = parkedBy;
            OpenedAt = openedAt;
            _nodeAddress = nodeAddress;
            _parkSlot = parkSlot;
            _parkedAt = parkedAt;
        }

        public long ParkId { get; }
        public string TrunkChannel { get; }
        public string? UniqueCallId { get; }
        public string? ParkedBy { get; }
        public DateTimeOffset OpenedAt { get; }
        public ViperParkCallSnapshot? ParkedLeg { get; set; }
        public bool ParkedLegIsPendingPickup { get; set; }
        public long FirstLegOrderAfterOpen { get; init; }
        public bool TimedOut { get; set; }
        public bool LineHold { get; init; }
        public bool DialedOut { get; set; }
        public string? RingbackPosition { get; set; }
        public string? FeedUnparkedBy { get; set; }
        public DateTimeOffset? FeedUnparkedAt { get; set; }
        public DateTimeOffset? PickupDeadline { get; set; }
        /// <summary>
        /// Only the candidate's id is tested for null. A park with a null id matches only a null
        /// candidate.
        /// </summary>
        public bool IsSameCall(string? uniqueCallId) => uniqueCallId is null || string.Equals(UniqueCallId, uniqueCallId, StringComparison.Ordinal);

        public ViperParkRecord ToRecord() =>
            new(ParkId, TrunkChannel, UniqueCallId, _nodeAddress, _parkSlot, ParkedBy, _parkedAt, ParkedLeg,
                ViperParkOutcome.Pending, EndedAt: null, FeedUnparkedBy, ViperParkResumption.None, PickupLeg: null,
                RingbackPosition, TimedOut, LineHold);
    }

    /// <summary>Collects an operation's events and notifies outside the lock.</summary>
    private sealed class Outputs
    {
        private List<Action<ViperParkTracker>>? _actions;

        public void Started(ViperParkRecord record) => Add(tracker => tracker.RaiseSafely(tracker.ParkStarted, record, nameof(ParkStarted)));
        public void Ended(ViperParkRecord record) => Add(tracker => tracker.RaiseSafely(tracker.ParkEnded, record, nameof(ParkEnded)));
        public void Pickup(ViperParkPickup pickup) => Add(tracker => tracker.RaiseSafely(tracker.PickupLinked, pickup, nameof(PickupLinked)));
        public void ParkChanged(string channel) => Add(tracker => tracker.RaiseSafely(tracker.ParkChanged, channel, nameof(ParkChanged)));
        public void Metric(string reason) => Add(tracker => ViperFeedMetrics.Record(tracker._metricsContext, "tracker", reason));
        public void Log(Action<ILogger> write) => Add(tracker => write(tracker._logger));

        public void Raise(ViperParkTracker tracker)
        {
            if (_actions is not null)
            {
                foreach (var action in _actions)
                    action(tracker);
            }
        }

        private void Add(Action<ViperParkTracker> action) => (_actions ??= []).Add(action);
    }
}
