/*
 * Groups call-leg events from outbound-direction Vesta streams into logical calls, each a set of
 * legs keyed by call id, and produces a snapshot of every call an event changed. Two structures
 * share the state: `_byLeg` maps each tracked leg id to its owning call, and `_calls` holds the
 * live calls. `Apply` first resolves a message to a call by exact id, ACD-suffix ancestry or
 * announced relations, and only creates a new call if none matches. It then merges, moves or
 * splits legs as the evidence requires and folds the event's times and metadata into the leg.
 * Coverage-gap methods let callers flag calls that were in progress across a disruption and later
 * settle those flags. Every collection is capped by the options, and exceeding a cap marks the
 * call partial instead of failing.
 */
namespace SolleVia.Vesta.Core;

/// <summary>Evidence-driven logical call builder for cumulative Vesta streams.</summary>
internal sealed class VestaCallTracker
{
    private VestaDecoderOptions _options;
    /// <summary>
    /// Leg id to owning call; every leg of every tracked call is mapped here, and `Remove` unmaps
    /// them.
    /// </summary>
    private readonly Dictionary<string, Call> _byLeg;
    private readonly HashSet<Call> _calls;

    public VestaCallTracker(VestaDecoderOptions options)
    {
        _options = options;
        _byLeg = new Dictionary<string, Call>(StringComparer.Ordinal);
        _calls = [];
    }

    /// <summary>Discards replaceable state after a decoding disruption so recovered traffic cannot merge across it.</summary>
    public void Clear()
    {
        _byLeg.Clear();
        _calls.Clear();
    }

    /// <summary>
    /// Records `gapId` on every tracked call, with true for calls still incomplete (active during
    /// the gap) and false for completed ones, and returns snapshots of the active calls only.
    /// </summary>
    public IReadOnlyList<VestaCallSnapshot> MarkPartial(string gapId)
    {
        var result = new List<VestaCallSnapshot>();
        foreach (var call in _calls)
        {
            bool active = !Completion(call).Complete;
            call.CoverageGaps[gapId] = active;
            if (active) result.Add(Snapshot(call));
        }
        return result;
    }

    /// <summary>
    /// Settles `gapId` on each call carrying it: if `covered` accepts the call's leg ids, or
    /// `expire` is set, the gap entry is removed. An expired but uncovered gap sets `CoverageLost`,
    /// and also `CoverageUncertain` if the call was active when the gap was recorded. Only calls
    /// whose `Partial` or `EvidencePartial` flag changed are returned.
    /// </summary>
    public IReadOnlyList<VestaCallSnapshot> ResolveCoverage(string gapId, Func<IReadOnlyCollection<string>, bool> covered, bool expire = false)
    {
        var result = new List<VestaCallSnapshot>();
        foreach (var call in _calls.Where(c => c.CoverageGaps.ContainsKey(gapId)))
        {
            bool resolved = covered(call.Legs.Keys);
            if (resolved || expire)
            {
                var before = Snapshot(call);
                bool uncertain = call.CoverageGaps[gapId];
                call.CoverageGaps.Remove(gapId);
                if (!resolved)
                {
                    call.CoverageLost = true;
                    call.CoverageUncertain |= uncertain;
                }
                var after = Snapshot(call);
                if (after.Partial != before.Partial || after.EvidencePartial != before.EvidencePartial) result.Add(after);
            }
        }
        return result;
    }

    /// <summary>
    /// True while any tracked call still carries an unresolved entry for this gap.
    /// </summary>
    public bool HasCoverageGap(string gapId) => _calls.Any(call => call.CoverageGaps.ContainsKey(gapId));

    /// <summary>
    /// Finds the single incomplete, evidence-complete call that has an observed created leg and a
    /// retained location with the same PANI; `Take(2)` is enough to tell one match from an
    /// ambiguous one, and ambiguity or no match yields null.
    /// </summary>
    public string? ResolveAliCall(VestaAliRecord ali)
    {
        if (ali.Pani is null) return null;
        var matches = _calls
            .Where(call => !Completion(call).Complete
                && !Snapshot(call).EvidencePartial
                && call.Legs.Values.Any(leg => leg.Observed && leg.Created is not null)
                && call.Locations.Any(location => location.Pani == ali.Pani))
            .Take(2)
            .ToArray();
        return matches.Length == 1 ? Snapshot(matches[0]).SourceCallId : null;
    }

    public void Expire(DateTimeOffset now, Action<string> diagnostic)
    {
        // The candidates are copied with `ToArray` because `Remove` modifies `_calls` during the
        // loop; a call idle for exactly `CallRetention` already expires.
        foreach (var call in _calls.Where(c => now - c.LastSeen >= _options.CallRetention).ToArray())
        {
            Remove(call);
            diagnostic("call-expired");
        }
    }

    /// <summary>
    /// Processes one decoded message and returns snapshots of every call it touched, with the call
    /// that finally owns the message's leg last. Inbound-direction messages, messages without a
    /// call id and unknown kinds change nothing.
    /// </summary>
    public IReadOnlyList<VestaCallSnapshot> Apply(VestaMessage message, DateTimeOffset now, Action<string> diagnostic)
    {
        if (message.Stream.Direction != VestaDirection.Outbound || message.CallId is null || message.Kind == VestaEventKind.Unknown)
            return [];
        var outboundParent = OutboundParent(message);
        var call = ResolveCall(message, outboundParent, now, diagnostic);
        if (call is null) return [];
        call.LastSeen = now;
        string id = message.CallId;
        // The leg is missing only when `AttachLeg` refused it at the leg limit, so the event is
        // dropped. For an Information code 2 message, inbound calls owning the related ids are
        // marked partial too, because the relation could not be recorded.
        if (!call.Legs.TryGetValue(id, out var leg))
        {
            var linked = new HashSet<Call> { call };
            if (outboundParent is null && !call.Outbound && message.Kind == VestaEventKind.Information && message.Code == 2)
                foreach (var related in message.RelatedCallIds.SelectMany(ParentLineage))
                    if (_byLeg.TryGetValue(related, out var parent) && !parent.Outbound)
                    {
                        parent.Partial = true;
                        linked.Add(parent);
                    }
            return linked.Select(Snapshot).ToArray();
        }
        // A leg appearing for the first time shows the call was live, so any lost coverage becomes
        // uncertain and every pending gap is treated as active.
        if (!leg.Observed)
        {
            call.CoverageUncertain |= call.CoverageLost;
            foreach (string gap in call.CoverageGaps.Keys.ToArray()) call.CoverageGaps[gap] = true;
        }
        leg.Observed = true;
        var affected = new HashSet<Call>();
        Call? separatedFrom = null;
        if (message.Kind == VestaEventKind.OutboundDial)
        {
            leg.Outbound = true;
            var moving = DescendantLegs(call, id);
            // `DescendantLegs` never pulls in the root unless the dialed leg is the root, so a
            // dial on a non-root leg always splits its branch into a new outbound call; a dial on
            // the root splits only when some legs are not its descendants.
            if (moving.Count < call.Legs.Count) { separatedFrom = call; call = SeparateOutbound(call, id, moving, now, diagnostic); }
        }
        if (outboundParent is not null && !call.Outbound)
        {
            var original = call;
            // The root of an inbound call joins the outbound parent whole; a non-root leg takes
            // only its descendant branch along. If the merge was rejected at the leg limit, `call`
            // stays the same object and nothing is reported as separated.
            call = id == call.Id ? Merge(outboundParent, call, affected, diagnostic) : MoveBranch(call, outboundParent, id, affected, diagnostic);
            if (!ReferenceEquals(original, call) && _calls.Contains(original)) separatedFrom = original;
        }
        string? acdParent = AcdParentId(id);
        // An ACD-suffixed id is tied to its parent leg only for inbound calls not already claimed
        // by an outbound parent.
        if (acdParent is not null && !call.Outbound && outboundParent is null)
        {
            AddBounded(leg.Parents, [acdParent], call, diagnostic);
            // The parent is always retained as metadata, but the leg is never
            // associated with a parent that belongs to an outbound call.
            if (!_byLeg.TryGetValue(acdParent, out var linkedParent) || !linkedParent.Outbound)
                call = AssociateParent(call, acdParent, affected, diagnostic);
        }
        if (message.Kind == VestaEventKind.Information && message.Code == 2)
            foreach (var relatedId in message.RelatedCallIds)
            {
                AddBounded(leg.Parents, [relatedId], call, diagnostic);
                if (!call.Outbound && outboundParent is null) call = AssociateParent(call, relatedId, affected, diagnostic);
            }
        AddBounded(leg.Incidents, message.IncidentIds, call, diagnostic);
        AddBounded(call.Incidents, leg.Incidents, call, diagnostic);
        // For outbound calls, related leg ids are replaced by the id of the call that owns them,
        // when it is tracked.
        AddBounded(leg.Related, message.RelatedCallIds.Select(relatedId => call.Outbound && _byLeg.TryGetValue(relatedId, out var relatedCall) ? relatedCall.Id : relatedId), call, diagnostic);
        AddBounded(call.Related, leg.Related, call, diagnostic);
        var occurredAt = message.Timestamp.Utc;
        leg.AbsoluteTimeReliable &= !VestaMessageDecoder.HasUnverifiedAbsoluteTime(message);
        // Each leg keeps the smallest and largest clock offset seen; `Snapshot` compares the
        // spread across legs.
        if (VestaMessageDecoder.TimingOffset(message) is { } timingOffset)
        {
            leg.MinimumClockOffset = leg.MinimumClockOffset is { } minimumOffset && minimumOffset < timingOffset ? minimumOffset : timingOffset;
            leg.MaximumClockOffset = leg.MaximumClockOffset is { } maximumOffset && maximumOffset > timingOffset ? maximumOffset : timingOffset;
        }
        // A timestamp of doubtful quality makes the call partial, except on ALI events.
        if (message.Timestamp.Quality != VestaTimeQuality.Valid && message.Kind != VestaEventKind.Ali) call.Partial = true;
        switch (message.Kind)
        {
            // Start-type times keep the earliest report and end-type times the latest, so repeated
            // or reordered events never shrink a leg's span.
            case VestaEventKind.Created: leg.Created = Earlier(leg.Created, occurredAt); break;
            case VestaEventKind.Connected: leg.Connected = Earlier(leg.Connected, occurredAt); break;
            case VestaEventKind.Released: leg.Released = Later(leg.Released, occurredAt); break;
            case VestaEventKind.Answered: leg.Answered = Earlier(leg.Answered, occurredAt); leg.Position ??= message.Position; break;
            case VestaEventKind.Queued: leg.QueueObserved = true; leg.Queued = Earlier(leg.Queued, occurredAt); leg.Queue ??= message.Queue; break;
            case VestaEventKind.Dequeued: leg.QueueObserved = true; leg.Dequeued = Later(leg.Dequeued, occurredAt); leg.Queue ??= message.Queue; break;
        }
        leg.Ani ??= message.Ani;
        // Locations are deduplicated by raw text. A new one is kept only if the leg is under the
        // per-call location limit and the call either already holds the same text or also has
        // room; otherwise the call is marked partial.
        if (message.Ali is not null && !leg.Locations.Any(a => a.RawText == message.Ali.RawText))
        {
            bool alreadyRetained = call.Locations.Any(a => a.RawText == message.Ali.RawText);
            if (leg.Locations.Count < _options.MaximumLocationsPerCall
                && (alreadyRetained || call.Locations.Count < _options.MaximumLocationsPerCall))
            {
                leg.Locations.Add(message.Ali);
                if (!alreadyRetained) call.Locations.Add(message.Ali);
            }
            else
            {
                call.Partial = true;
                diagnostic("location-limit");
            }
        }
        // Still in progress after this event, so every pending gap is active for this call.
        if (!Completion(call).Complete)
        {
            call.CoverageUncertain |= call.CoverageLost;
            foreach (string gap in call.CoverageGaps.Keys.ToArray()) call.CoverageGaps[gap] = true;
        }
        if (separatedFrom is not null) affected.Add(separatedFrom);
        // Calls absorbed by a merge are no longer in `_calls` and are left out, but a call that
        // legs were split from is always reported.
        return affected.Where(c => _calls.Contains(c) || ReferenceEquals(c, separatedFrom)).Where(c => !ReferenceEquals(c, call)).Append(call).Select(Snapshot).ToArray();
    }

    /// <summary>
    /// Merges the call owning `parentId`'s whole ACD ancestry into one call. The target is the call
    /// owning the top-most tracked ancestor, or the current call if none is tracked. Ancestors not
    /// tracked yet become unobserved placeholder legs, which counts them against the leg limit
    /// checked beforehand. For example, parent `A-ACDA123-45` has lineage `[A-ACDA123-45, A]`, so
    /// the merged call gains leg `A` and, if `A` was untracked, is renamed to `A`.
    /// </summary>
    private Call AssociateParent(Call call, string parentId, HashSet<Call> affected, Action<string> diagnostic)
    {
        string[] featureLineage = ParentLineage(parentId).ToArray();
        var participants = featureLineage.Reverse().Where(_byLeg.ContainsKey).Select(id => _byLeg[id]).Distinct().ToArray();
        var target = participants.FirstOrDefault() ?? call;
        var allParticipants = participants.Prepend(call).Distinct().ToArray();
        if (allParticipants.Sum(c => c.Legs.Count) + featureLineage.Count(id => !_byLeg.ContainsKey(id)) > _options.MaximumLegsPerCall)
        {
            RejectAssociation(allParticipants, affected, diagnostic);
            return call;
        }
        string exactParent = featureLineage[^1];
        // The rename keeps the call's id on a top-most ancestor: it applies when that ancestor is
        // new, or when the target's current id is an ACD descendant of it.
        bool renameTarget = !_byLeg.ContainsKey(exactParent) || ParentLineage(target.Id).Skip(1).Contains(exactParent);
        foreach (var participant in allParticipants) Merge(target, participant, affected, diagnostic);
        foreach (string featureId in featureLineage)
            if (!target.Legs.ContainsKey(featureId)) AttachLeg(target, featureId, diagnostic);
        if (renameTarget) target.Id = exactParent;
        return target;
    }

    /// <summary>
    /// Moves the legs in `moving` into a new call rooted at the dialed leg `id`, which inherits the
    /// original's flags and a copy of its gaps.
    /// </summary>
    private Call SeparateOutbound(Call original, string id, HashSet<string> moving, DateTimeOffset now, Action<string> diagnostic)
    {
        // If the original's root is moving, a new root is picked from the remaining legs. Legs
        // with no parent left in the original are preferred, then the earliest created, then the
        // ordinal id. The call is marked partial unless exactly one parentless leg existed.
        if (moving.Contains(original.Id))
        {
            var remaining = original.Legs.Values.Where(l => !moving.Contains(l.Id)).ToArray();
            var unparented = remaining.Where(l => !l.Parents.Any(p => original.Legs.ContainsKey(p) && !moving.Contains(p))
                && !ParentLineage(l.Id).Skip(1).Any(p => original.Legs.ContainsKey(p) && !moving.Contains(p))).ToArray();
            original.Id = (unparented.Length == 0 ? remaining : unparented).OrderBy(l => l.Created ?? DateTimeOffset.MaxValue).ThenBy(l => l.Id, StringComparer.Ordinal).First().Id;
            if (unparented.Length != 1) original.Partial = true;
        }
        var call = new Call(id, now)
        {
            Partial = original.Partial,
            CoverageLost = original.CoverageLost,
            CoverageUncertain = original.CoverageUncertain,
            CoverageGaps = new(original.CoverageGaps, StringComparer.Ordinal)
        };
        foreach (string leg in moving)
        {
            call.Legs[leg] = original.Legs[leg];
            original.Legs.Remove(leg);
            _byLeg[leg] = call;
        }
        // The two roots record each other as related so the split stays visible in both snapshots.
        AddBounded(original.Legs[original.Id].Related, [id], original, diagnostic);
        AddBounded(call.Legs[id].Related, [original.Id], call, diagnostic);
        RebuildMetadata(original, diagnostic);
        RebuildMetadata(call, diagnostic);
        if (_calls.Count >= _options.MaximumCalls)
        {
            // Eviction at the call limit spares the call just split from, unless it is the only
            // tracked call.
            var oldest = _calls.Where(c => !ReferenceEquals(c, original)).MinBy(c => c.LastSeen) ?? original;
            oldest.Partial = true;
            Remove(oldest);
            diagnostic("call-limit");
        }
        _calls.Add(call);
        diagnostic("outbound-leg-separated");
        return call;
    }

    /// <summary>
    /// Moves the branch under `id` out of `original` into the outbound `parent`, unless this would
    /// exceed the leg limit; the two calls' flags and gaps are merged and their roots
    /// cross-referenced.
    /// </summary>
    private Call MoveBranch(Call original, Call parent, string id, HashSet<Call> affected, Action<string> diagnostic)
    {
        var moving = DescendantLegs(original, id);
        if (parent.Legs.Count + moving.Count > _options.MaximumLegsPerCall)
        {
            RejectAssociation([original, parent], affected, diagnostic);
            return original;
        }
        foreach (string leg in moving)
        {
            parent.Legs[leg] = original.Legs[leg];
            original.Legs.Remove(leg);
            _byLeg[leg] = parent;
        }
        parent.LastSeen = parent.LastSeen > original.LastSeen ? parent.LastSeen : original.LastSeen;
        parent.CoverageLost |= original.CoverageLost;
        parent.Partial |= original.Partial;
        parent.CoverageUncertain |= original.CoverageUncertain;
        foreach (var gap in original.CoverageGaps) parent.CoverageGaps[gap.Key] = parent.CoverageGaps.GetValueOrDefault(gap.Key) || gap.Value;
        AddBounded(original.Legs[original.Id].Related, [parent.Id], original, diagnostic);
        AddBounded(parent.Legs[id].Related, [original.Id], parent, diagnostic);
        RebuildMetadata(original, diagnostic);
        RebuildMetadata(parent, diagnostic);
        return parent;
    }

    /// <summary>
    /// Grows a set from `id` until it stops changing, adding each non-root leg whose ACD parent or
    /// recorded parent is already in the set. For example, from `B`, a leg with parent `B` is
    /// added, and in the next pass that leg's ACD child is added too.
    /// </summary>
    private static HashSet<string> DescendantLegs(Call original, string id)
    {
        var moving = new HashSet<string>(StringComparer.Ordinal) { id };
        bool changed;
        do
        {
            changed = false;
            foreach (var leg in original.Legs.Values.Where(l => l.Id != original.Id && !moving.Contains(l.Id)))
            {
                string? acdParent = AcdParentId(leg.Id);
                if ((acdParent is null || !moving.Contains(acdParent)) && !leg.Parents.Any(moving.Contains)) continue;
                changed |= moving.Add(leg.Id);
            }
        } while (changed);
        return moving;
    }

    /// <summary>
    /// Recomputes the call's incidents, relations and locations from its current legs after legs
    /// moved, reapplying the same limits.
    /// </summary>
    private void RebuildMetadata(Call call, Action<string> diagnostic)
    {
        call.Incidents.Clear();
        call.Related.Clear();
        call.Locations.Clear();
        foreach (var leg in call.Legs.Values)
        {
            AddBounded(call.Incidents, leg.Incidents, call, diagnostic);
            AddBounded(call.Related, leg.Related.Select(id => call.Outbound && _byLeg.TryGetValue(id, out var relatedCall) ? relatedCall.Id : id), call, diagnostic);
            foreach (var location in leg.Locations.Where(l => !call.Locations.Any(a => a.RawText == l.RawText)))
            {
                if (call.Locations.Count < _options.MaximumLocationsPerCall) call.Locations.Add(location); else { call.Partial = true; diagnostic("location-limit"); }
            }
        }
    }

    /// <summary>Finds the outbound call from whose field a parent-lineage relation was announced.</summary>
    private Call? OutboundParent(VestaMessage message)
    {
        // Lineage ids are searched in order, so an id is checked before its ACD ancestors and the
        // first outbound owner wins.
        if (message.Kind == VestaEventKind.Information && message.Code == 2)
            foreach (string relatedId in message.RelatedCallIds.SelectMany(ParentLineage))
                if (_byLeg.TryGetValue(relatedId, out var call) && call.Outbound) return call;
        return null;
    }

    /// <summary>
    /// Resolution order: exact leg id, then (except for outbound dials) the announced outbound
    /// parent, the ACD parent's call, and any related lineage; a call is created only when all of
    /// these fail. An outbound dial for an unknown id always starts a new call.
    /// </summary>
    private Call? ResolveCall(VestaMessage message, Call? outboundParent, DateTimeOffset now, Action<string> diagnostic)
    {
        string id = message.CallId!;
        if (_byLeg.TryGetValue(id, out var exact)) return exact;
        if (message.Kind != VestaEventKind.OutboundDial)
        {
            if (outboundParent is not null) return AttachLeg(outboundParent, id, diagnostic);
            if (AcdParentId(id) is { } childParent && _byLeg.TryGetValue(childParent, out var parent))
                return AttachLeg(parent, id, diagnostic);
            if (message.Kind == VestaEventKind.Information && message.Code == 2)
                foreach (string relatedId in message.RelatedCallIds.SelectMany(ParentLineage))
                    if (_byLeg.TryGetValue(relatedId, out var relatedCall)) return AttachLeg(relatedCall, id, diagnostic);
        }
        return Ensure(id, now, diagnostic);
    }

    private Call AttachLeg(Call call, string id, Action<string> diagnostic)
    {
        // At the leg limit the leg is not added and the unchanged call is returned, which `Apply`
        // detects.
        if (call.Legs.Count >= _options.MaximumLegsPerCall) { call.Partial = true; diagnostic("leg-limit"); return call; }
        call.Legs[id] = new Leg(id);
        _byLeg[id] = call;
        // A leg added after coverage was lost means the call continued through the gap.
        call.CoverageUncertain |= call.CoverageLost;
        return call;
    }

    private Call Ensure(string id, DateTimeOffset now, Action<string> diagnostic)
    {
        if (_byLeg.TryGetValue(id, out var existing)) return existing;
        // At the call limit the least recently seen call is evicted before the new one is added.
        if (_calls.Count >= _options.MaximumCalls)
        {
            var oldest = _calls.MinBy(c => c.LastSeen)!;
            Remove(oldest);
            diagnostic("call-limit");
        }
        var call = new Call(id, now);
        call.Legs[id] = new Leg(id);
        _byLeg[id] = call;
        _calls.Add(call);
        return call;
    }

    private static void RejectAssociation(IEnumerable<Call> participants, HashSet<Call> affected, Action<string> diagnostic)
    {
        foreach (var participant in participants) { participant.Partial = true; affected.Add(participant); }
        diagnostic("leg-limit");
    }

    private Call Merge(Call parent, Call child, HashSet<Call> affected, Action<string> diagnostic)
    {
        if (ReferenceEquals(parent, child)) return parent;
        // A rejected merge returns the child, so callers keep working on the child's call.
        if (parent.Legs.Count + child.Legs.Count > _options.MaximumLegsPerCall) { RejectAssociation([parent, child], affected, diagnostic); return child; }
        foreach (var (legId, leg) in child.Legs)
        {
            parent.Legs[legId] = leg;
            _byLeg[legId] = parent;
        }
        parent.LastSeen = parent.LastSeen > child.LastSeen ? parent.LastSeen : child.LastSeen;
        AddBounded(parent.Incidents, child.Incidents, parent, diagnostic);
        AddBounded(parent.Related, child.Related, parent, diagnostic);
        parent.CoverageLost |= child.CoverageLost;
        parent.Partial |= child.Partial;
        parent.CoverageUncertain |= child.CoverageUncertain;
        foreach (var gap in child.CoverageGaps) parent.CoverageGaps[gap.Key] = parent.CoverageGaps.GetValueOrDefault(gap.Key) || gap.Value;
        foreach (var location in child.Locations.Where(l => !parent.Locations.Any(p => p.RawText == l.RawText)))
        {
            if (parent.Locations.Count < _options.MaximumLocationsPerCall) parent.Locations.Add(location); else { parent.Partial = true; diagnostic("location-limit"); }
        }
        // Child's legs now point at `parent` through `_byLeg`; dropping the child from `_calls`
        // completes the merge.
        _calls.Remove(child);
        return parent;
    }

    private VestaCallSnapshot Snapshot(Call call)
    {
        // Only observed legs appear in snapshots and timings; placeholder legs serve for grouping
        // only.
        var legs = call.Legs.Values.Where(leg => leg.Observed).ToArray();
        var root = call.Legs[call.Id];
        // The reported call id and arrival come from the root if observed, else from the
        // earliest-created observed leg.
        var first = root.Observed
            ? root
            : legs.OrderBy(leg => leg.Created ?? DateTimeOffset.MaxValue).FirstOrDefault() ?? root;
        var completion = Completion(call);
        var end = completion.Complete ? Max(legs.Select(l => l.Released)) : null;
        var arrival = first.Created;
        var ringingStart = Min(legs.Select(l => l.Queued));
        var ringingEnd = Max(legs.Select(l => l.Dequeued));
        // Lifted comparisons on nullable times are false when either side is null, so missing
        // times never count as out of order.
        bool outOfOrder = end < completion.Start || completion.Start < arrival || end < arrival
            || ringingEnd < ringingStart
            || legs.Any(l => l.Queued < arrival || l.Queued > end || l.Dequeued < arrival || l.Dequeued > end
                || (l.Dequeued < l.Queued || l.Connected < l.Created || l.Answered < l.Created || l.Released < l.Created || l.Released < l.Connected || l.Released < l.Answered));
        bool partial = call.Partial || call.CoverageUncertain || call.CoverageGaps.Values.Any(active => active);
        var offsets = legs.Where(leg => leg.MinimumClockOffset is not null).ToArray();
        // Clock offsets across legs must span at most five minutes; for example, offsets of one
        // and seven minutes span six, so the timing is invalid.
        bool validTiming = offsets.Length == 0
            || offsets.Max(leg => leg.MaximumClockOffset) - offsets.Min(leg => leg.MinimumClockOffset) <= TimeSpan.FromMinutes(5);
        bool evidencePartial = partial || outOfOrder || !validTiming;
        return new VestaCallSnapshot(
            _options.SourceId,
            first.Id,
            legs.Select(leg => leg.Id).Order().ToArray(),
            call.Incidents.Order().ToArray(),
            call.Related.Where(related => !call.Legs.ContainsKey(related)).Order().ToArray(),
            call.Outbound,
            arrival,
            completion.Start,
            end,
            legs.OrderBy(l => l.Answered).FirstOrDefault(l => l.Position is not null)?.Position,
            first.Ani ?? legs.FirstOrDefault(l => l.Ani is not null)?.Ani,
            legs.FirstOrDefault(l => l.Queue is not null)?.Queue,
            Duration(arrival, completion.Start),
            Duration(ringingStart, ringingEnd),
            Duration(completion.Start, end),
            completion.Complete && completion.Start is null && legs.Any(l => l.Queued is not null) && arrival is not null && !evidencePartial,
            evidencePartial || arrival is null || !completion.Complete,
            call.Locations.ToArray())
        {
            EvidencePartial = evidencePartial,
            AbsoluteTimeReliable = legs.All(leg => leg.AbsoluteTimeReliable),
            Legs = legs.Select(leg =>
            {
                // ACD-suffixed legs are queue/ring peers, and in a queued
                // inbound call the root record is not a conversation leg
                // either, so neither presents queue wait as answer time.
                bool isAcd = AcdParentId(leg.Id) is not null;
                // Queued inbound calls are those where any observed leg saw a queue event or a
                // queue name.
                bool queuedInbound = !call.Outbound && legs.Any(l => l.QueueObserved || l.Queue is not null);
                bool conversation = !isAcd && (!queuedInbound || leg.Id != call.Id);
                return new VestaCallLegSnapshot(leg.Id, isAcd, leg.Created, leg.Answered ?? (conversation ? leg.Connected : null), leg.Released, leg.Position)
                {
                    IsConversation = conversation
                };
            }).ToArray()
        };
    }

    private static (DateTimeOffset? Start, bool Complete) Completion(Call call)
    {
        // A call with no observed legs counts as complete, since `All` on an empty set is true.
        var legs = call.Legs.Values.Where(leg => leg.Observed).ToArray();
        // In a queued inbound call the root and ACD-suffixed legs are
        // queue/ring peripherals rather than conversation legs.
        IEnumerable<Leg> conversation = call.Outbound || !legs.Any(l => l.QueueObserved || l.Queue is not null)
            ? legs
            : legs.Where(l => l.Id != call.Id && AcdParentId(l.Id) is null);
        // Answer start is the earliest answer on any leg, falling back to the earliest connect on
        // a conversation leg. Completion needs every observed leg released and, once a start
        // exists, at least one connected conversation leg.
        var start = Min(legs.Select(l => l.Answered)) ?? Min(conversation.Select(l => l.Connected));
        bool complete = legs.All(l => l.Released is not null)
            && (start is null || conversation.Any(l => l.Connected is not null));
        return (start, complete);
    }

    private static IEnumerable<string> ParentLineage(string id)
    {
        // Yields the id itself, then each ACD parent in turn, ending at the top-most ancestor.
        for (string? parent = id; parent is not null; parent = AcdParentId(parent)) yield return parent;
    }

    private static string? AcdParentId(string id)
    {
        // The last marker is used, so `X-ACDA123-45-ACDA678-90` yields `X-ACDA123-45`, whose own
        // parent is `X`. A marker at index 0 leaves no parent text and is rejected.
        int marker = id.LastIndexOf("-ACDA", StringComparison.Ordinal);
        if (marker <= 0) return null;
        var suffix = id.AsSpan(marker + "-ACDA".Length);
        // Decoder suffixes are 5 to 14 digits with a dash after the third;
        // arbitrary call numbers must not invent a parent merely by containing that marker.
        if (suffix.Length is < 5 or > 14 || suffix[3] != '-') return null;
        for (int index = 0; index < suffix.Length; index++)
            if (index != 3 && !char.IsAsciiDigit(suffix[index])) return null;
        return id[..marker];
    }

    private void AddBounded(HashSet<string> target, IEnumerable<string> values, Call call, Action<string> diagnostic)
    {
        foreach (string value in values)
        {
            if (target.Contains(value)) continue;
            // Every relation set is capped at `MaximumLegsPerCall`. The first value that does not
            // fit marks the call partial, and the remaining values are skipped.
            if (target.Count >= _options.MaximumLegsPerCall)
            {
                call.Partial = true;
                diagnostic("relation-limit");
                return;
            }
            target.Add(value);
        }
    }

    private void Remove(Call call)
    {
        // Unmaps every leg before dropping the call so no lookup reaches a removed call.
        foreach (string id in call.Legs.Keys) _byLeg.Remove(id);
        _calls.Remove(call);
    }

    /// <summary>
    /// LINQ `Min` and `Max` on nullable values skip nulls and return null when no value is present.
    /// </summary>
    private static DateTimeOffset? Min(IEnumerable<DateTimeOffset?> values) => values.Min();
    private static DateTimeOffset? Max(IEnumerable<DateTimeOffset?> values) => values.Max();
    private static DateTimeOffset? Earlier(DateTimeOffset? a, DateTimeOffset? b) => a is null ? b : b is null || a < b ? a : b;
    private static DateTimeOffset? Later(DateTimeOffset? a, DateTimeOffset? b) => a is null ? b : b is null || a > b ? a : b;

    /// <summary>
    /// Null when either end is missing or the end precedes the start.
    /// </summary>
    private static TimeSpan? Duration(DateTimeOffset? start, DateTimeOffset? end) =>
        start is not null && end is not null && end >= start ? end - start : null;

    /// <summary>
    /// One call id's accumulated evidence. `Observed` stays false for placeholder legs created only
    /// to group an ancestry.
    /// </summary>
    private sealed class Leg(string id)
    {
        public string Id { get; } = id;
        public DateTimeOffset? Created, Connected, Released, Answered, Queued, Dequeued;
        public string? Position, Ani, Queue;
        public bool QueueObserved, Outbound, Observed;
        public bool AbsoluteTimeReliable = true;
        public TimeSpan? MinimumClockOffset, MaximumClockOffset;
        public readonly HashSet<string> Parents = new(StringComparer.Ordinal), Incidents = new(StringComparer.Ordinal), Related = new(StringComparer.Ordinal);
        public readonly List<VestaAliRecord> Locations = [];
    }

    /// <summary>
    /// A logical call. `Id` must always be a key of `Legs`, because `Outbound` and `Snapshot` read
    /// the root leg through it.
    /// </summary>
    private sealed class Call
    {
        public string Id;
        public DateTimeOffset LastSeen;
        public bool Partial, CoverageLost, CoverageUncertain;
        public Dictionary<string, bool> CoverageGaps = new(StringComparer.Ordinal);
        public Dictionary<string, Leg> Legs = new(StringComparer.Ordinal);
        public readonly HashSet<string> Incidents = new(StringComparer.Ordinal), Related = new(StringComparer.Ordinal);
        public readonly List<VestaAliRecord> Locations = [];
        public Call(string id, DateTimeOffset now) { Id = id; LastSeen = now; }
        public bool Outbound => Legs[Id].Outbound;
    }
}
