/*
 * Turns a captured SIPREC recording INVITE into synthetic SIP call packets and, when the recorded
 * call ends, into synthetic BYE packets. TryConvert builds a session from the multipart XML
 * metadata, which is either already attached to the packet or pulled out of the body. When the
 * option is on and a recorded-media id exists, it builds the session from the From/To headers and
 * SDP instead. It then merges per-participant metadata, drops partial-datamode sessions and
 * dedupes across recording legs before the packet builder runs. Dedup state is a key-to-Call-ID
 * index plus a reverse Call-ID-to-key map, guarded by striped locks and reaped after a TTL; the
 * second built packet seeds a per-call context that a later BYE consumes.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using SolleVia.Sipy.Core.Options;
using SolleVia.Sipy.Core.SIP;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using SIPSorcery.SIP;

namespace SolleVia.Sipy.Core.SipRec;

/// <summary>
/// One instance's maps are shared by concurrent TryConvert calls. The ConcurrentDictionary fields
/// protect only their own slots. The inner per-key Dictionary instances are read and changed only
/// while holding the stripe lock for that key.
/// </summary>
public sealed class SipRecPacketConverter
{
    private readonly ILogger<SipRecPacketConverter> _logger;
    private readonly ISipRecPacketBuilder _packetBuilder;
    /// <summary>
    /// Gates the fallback that builds a session from SIP headers when no XML metadata is found; it
    /// is false when no options are supplied.
    /// </summary>
    private readonly bool _enableSolacomSipRec;

    // Sessions declaring this datamode are not converted.
    private const string PartialDataMode = "partial";

    /// <summary>
    /// An index entry whose CreatedAt is older than this is reaped even if no BYE ever released it,
    /// so a lost BYE blocks its key for at most about a day plus one cleanup interval.
    /// </summary>
    private static readonly TimeSpan SessionIndexTtl = TimeSpan.FromHours(24);
    /// <summary>
    /// Minimum gap between reaps; cleanup runs lazily from TryConvert rather than on a timer.
    /// </summary>
    private static readonly TimeSpan CleanupInterval = TimeSpan.FromHours(1);

    // Sessions with the same participants whose start-times lie within this many seconds are treated as duplicates.
    public const double MaxDuplicateStreamCorrelationTime = 5.0;

    /// <summary>
    /// Per-call context keyed by the Call-ID of the second synthesized packet; packets whose
    /// Call-ID is found here are tagged as SIPREC and their BYE is converted.
    /// </summary>
    private readonly ConcurrentDictionary<string, SipRecSyntheticCallContext> _contexts = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Dedup index: session key, with the "K:" prefix, maps to Call-ID and then to entry. Several
    /// Call-IDs under one key are separate recording legs of what may be the same call.
    /// </summary>
    private readonly ConcurrentDictionary<string, Dictionary<string, SipRecSessionEntry>> _activeSessionsByKey = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Reverse map from Call-ID to its index key, so BYE handling and reaping can find the inner
    /// map without rebuilding the key from metadata.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _sessionKeyByCallId = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Starts at construction time, so the first reap happens no sooner than one CleanupInterval
    /// after the converter is created.
    /// </summary>
    private long _lastCleanupTicks = DateTimeOffset.UtcNow.Ticks;

    /// <summary>
    /// Keys that hash to the same stripe share a lock; that only adds contention and never lets two
    /// threads work on one key at once.
    /// </summary>
    private const int SessionLockStripeCount = 256;

    private readonly object[] _sessionLocks = CreateSessionLocks(SessionLockStripeCount);

    public SipRecPacketConverter(ILogger<SipRecPacketConverter> logger, ISipRecPacketBuilder packetBuilder, IOptions<SipOptions>? sipOptions = null)
    {
        _logger = logger;
        _packetBuilder = packetBuilder;
        // A missing options object, or a missing Value, both leave the header-synthesis fallback
        // disabled.
        _enableSolacomSipRec = sipOptions?.Value?.EnableSolacomSipRec ?? false;
    }

    private static object[] CreateSessionLocks(int count)
    {
        var locks = new object[count];
        for (var i = 0; i < count; i++)
        {
            locks[i] = new object();
        }
        return locks;
    }

    private object GetSessionLock(string sessionKeyIndexKey)
    {
        // The hash is cast to uint before the modulo so a negative hash still yields a valid
        // index: a hash of -1 becomes 4294967295, and 4294967295 % 256 = 255. The case-insensitive
        // hash matches the OrdinalIgnoreCase comparers on the dictionaries.
        var stripe = (int)((uint)sessionKeyIndexKey.GetHashCode(StringComparison.OrdinalIgnoreCase) % SessionLockStripeCount);
        return _sessionLocks[stripe];
    }

    /// <summary>
    /// With a recorded-media id the key is that id alone. Otherwise it is the sorted, normalized
    /// participant ids, so both legs of a call agree regardless of participant order: ids "bob" and
    /// "alice" give "alice,bob". A participant with no usable id contributes an empty entry, as in
    /// ",alice".
    /// </summary>
    private static string BuildSessionKey(SipRecSession session, string? recordedMediaId)
    {
        if (!string.IsNullOrEmpty(recordedMediaId))
        {
            return "RM:" + recordedMediaId;
        }

        var participantAors = session.Participants
            .Select(p => NormalizeParticipantIdForDedup(p.ParticipantId) ?? string.Empty)
            .OrderBy(a => a, StringComparer.Ordinal)
            .ToArray();
        return string.Join(",", participantAors);
    }

    /// <summary>
    /// Canonicalize a participant id for dedup: keep letters, digits and '+', '-', '.', '_',
    /// drop a leading '+', and keep only the last 10 digits of an all-digit value longer than 10.
    /// Raw value preserved on
    /// SipRecParticipant.ParticipantId for metadata parity.
    /// </summary>
    private static string? NormalizeParticipantIdForDedup(string? value)
    {
        // Blank input, or input with no kept characters, returns null; BuildSessionKey turns that
        // into an empty segment.
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        var sb = new StringBuilder(); // letters/digits retained

        foreach (Char c in value.Trim()) // Trim whitespace
        {
            // Everything else, such as ':' , '@', spaces and brackets, is dropped rather than
            // splitting the value. So "sip:bob@host" becomes "sipbobhost", not "bob".
            bool ok = char.IsLetterOrDigit(c) || c == '+' || c == '-' || c == '.' || c == '_'; // + , - ., _  are the only other URI user-part chars we care about
            if (ok)
            {
                sb.Append(c);
            }
        }

        if (sb.Length == 0)
        {
            return null;
        }

        string key = sb.ToString();
        // Only one leading '+' is stripped, and only when it is the first kept character.
        key = key.StartsWith("+") ? key[1..] : key; // E.164 Removal

        // Example: "+0015551234567" becomes "0015551234567", which is 13 digits, so the last ten
        // digits "5551234567" are kept. That matches a plain "5551234567" on the other leg. Values
        // containing '-' or letters are not all-digit and keep their full length.
        if (key.All(char.IsDigit) && key.Length > 10)
        {
            return key[^10..]; // PBX Prefix Removal 
        }

        return key;
    }

    /// <summary>
    /// The checks run in a fixed order: a missing Call-ID accepts, an empty index accepts, a known
    /// Call-ID rejects, a header-synthesized session with another Call-ID present rejects, a
    /// missing start-time accepts, and otherwise start-times are compared. The out values are only
    /// used by CommitSessionIndex when the caller goes on to commit. The caller must hold the
    /// stripe lock for sessionKeyIndexKey.
    /// </summary>
    private DuplicateEvaluation EvaluateDuplicateSession(
        string sessionKeyIndexKey,
        SipRecSession session,
        bool isSolacomSynthesis,
        out string callId,
        out SipRecSessionEntry pendingEntry)
    {
        callId = session.CallId ?? string.Empty;
        var startTime = ParseSipRecStartTime(session.StartTime);
        // Built before any check, so every return path hands back an entry stamped with the
        // current time for the caller to commit.
        pendingEntry = new SipRecSessionEntry(
            StartTime: startTime,
            CreatedAt: DateTimeOffset.UtcNow);

        // No call-id — cannot track, accept the session
        if (string.IsNullOrWhiteSpace(callId))
        {
            // Without a Call-ID nothing can later be committed or released, so such sessions pass
            // every time.
            return DuplicateEvaluation.Accept;
        }

        // No index entry or no other entries — accept the session
        if (!_activeSessionsByKey.TryGetValue(sessionKeyIndexKey, out var callIdMap)
            || callIdMap.Count == 0)
        {
            return DuplicateEvaluation.Accept;
        }

        // callId already registered — this is a re-INVITE refresh (content may change, e.g. call set on hold)
        // Reject
        if (callIdMap.ContainsKey(callId))
        {
            // A rejected re-INVITE still returns false from TryConvert, so the original packet
            // goes on to sinks while no new synthetic call is emitted.
            return DuplicateEvaluation.Reject;
        }

        // Solacom synthesized preview: if this participant already has an active lifecycle under a different Call-ID,
        // treat it as duplicate so we do not emit another SYN.

        if (isSolacomSynthesis)
        {
            // Header-synthesized sessions have no start-time, so any other Call-ID under the same
            // recorded-media key counts as a duplicate.
            return DuplicateEvaluation.Reject;
        }

        // Without a start-time, account start-time deduping cannot run
        // accept the session
        if (startTime == null)
        {
            // An unparsable or absent start-time also lands here, because ParseSipRecStartTime
            // returns null for both.
            return DuplicateEvaluation.Accept;
        }

        // Check for duplicate sessions by comparing start-times if not synthesized
        // Dedupe if an ongoing call started within MaxDuplicateStreamCorrelationTime

        var hasDuplicate = callIdMap.Values.Any(existing =>
            existing.StartTime.HasValue &&
            Math.Abs((existing.StartTime.Value - startTime.Value).TotalSeconds) <= MaxDuplicateStreamCorrelationTime);

        return hasDuplicate ? DuplicateEvaluation.Reject : DuplicateEvaluation.Accept;
    }

    /// <summary>
    /// Called only after a successful build, under the same stripe lock as the evaluation. Two
    /// racing legs therefore cannot both pass evaluation before either is committed.
    /// </summary>
    private void CommitSessionIndex(string sessionKeyIndexKey, string callId, SipRecSessionEntry pendingEntry)
    {
        if (string.IsNullOrWhiteSpace(callId))
        {
            return;
        }

        var callIdMap = _activeSessionsByKey.GetOrAdd(
            sessionKeyIndexKey,
            static _ => new Dictionary<string, SipRecSessionEntry>(StringComparer.OrdinalIgnoreCase));

        // Overwrites any earlier entry for the same Call-ID, which refreshes its CreatedAt and
        // TTL.
        callIdMap[callId] = pendingEntry;

        // Call-IDs are assumed to map to one key; a later commit of the same Call-ID under a
        // different key repoints the reverse map there.
        _sessionKeyByCallId[callId] = sessionKeyIndexKey;
    }

    /// <summary>
    /// Reaps index entries older than SessionIndexTtl, at most once per CleanupInterval, using a
    /// lock-free gate so concurrent callers do not all scan.
    /// </summary>
    private void MaybeCleanupExpiredEntries()
    {
        var now = DateTimeOffset.UtcNow;
        var nowTicks = now.Ticks;
        var lastCleanup = Interlocked.Read(ref _lastCleanupTicks);

        // The common path: a cheap read with no locking when the last reap was under an hour ago.
        if (nowTicks - lastCleanup < CleanupInterval.Ticks)
        {
            return;
        }

        // Only one thread wins the interlocked swap.
        if (Interlocked.CompareExchange(ref _lastCleanupTicks, nowTicks, lastCleanup) != lastCleanup)
        {
            return;
        }

        var cutoff = DateTimeOffset.UtcNow - SessionIndexTtl;
        var removed = 0;

        // Keys is a snapshot, so keys added during the scan may be missed until the next reap, and
        // removed keys are handled by the TryGetValue check below.
        foreach (var key in _activeSessionsByKey.Keys)
        {
            lock (GetSessionLock(key))
            {
                if (!_activeSessionsByKey.TryGetValue(key, out var callIdMap))
                {
                    continue;
                }

                // The copy lets entries be removed from callIdMap while the loop iterates.
                foreach (var (callId, entry) in callIdMap.ToList())
                {
                    if (entry.CreatedAt < cutoff)
                    {
                        callIdMap.Remove(callId);
                        _sessionKeyByCallId.TryRemove(callId, out _);
                        removed++;
                    }
                }

                if (callIdMap.Count == 0)
                {
                    // This removes the key only if it still maps to this same inner map instance,
                    // leaving any replacement map installed by another path untouched.
                    _activeSessionsByKey.TryRemove(new KeyValuePair<string, Dictionary<string, SipRecSessionEntry>>(key, callIdMap));
                }
            }
        }

        if (removed > 0)
        {
            _logger.LogInformation(
                "[SipRecPacketConverter] Reaped {Removed} stale session dedup entries (>{TtlHours}h old)",
                removed, SessionIndexTtl.TotalHours);
        }
    }

    /// <summary>
    /// A value without an offset is taken as UTC and one with an offset is converted to UTC, so
    /// both legs compare on one clock. Text that does not parse yields null and disables start-time
    /// dedup for the session.
    /// </summary>
    private static DateTimeOffset? ParseSipRecStartTime(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        return DateTimeOffset.TryParse(
            raw,
            CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
            out var parsed) ? parsed : null;
    }

    // Returns false on 'skip convert' decisions, so the packet still emits to sinks.
    // True -> Emits synthesized packets
    public bool TryConvert(SIPPacket packet, out IReadOnlyList<SIPPacket> convertedPackets)
    {
        // Callers get an empty list rather than null on every false return.
        convertedPackets = Array.Empty<SIPPacket>();
        var packetTimestamp = packet.CaptureTimestamp;
        var metadataPayload = packet.SipRecMetadata;

        // Packets of a tracked SIPREC call are marked; a BYE builds the synthetic BYE packets.
        if (!string.IsNullOrWhiteSpace(packet.CallId) && _contexts.ContainsKey(packet.CallId))
        {
            packet.IsSipRec = true;
            if (packet.Request?.Method == SIPMethodsEnum.BYE)
            {
                return TryBuildBye(packet, out convertedPackets);
            }
        }

        // Initial detection of a SIPREC invite
        SipRecSession? session;
        var isSolacomSynthesis = false;
        try
        {
            // Metadata already extracted upstream is used as is; a parse failure means no
            // conversion.
            if (metadataPayload is not null)
            {
                // Case multipart/mixed packet
                session = ParseMetadata(packet, metadataPayload);
                if (session == null)
                {
                    return false;
                }
            }
            else if (TryExtractMetadata(packet, out metadataPayload))
            {
                // Case metadata search success : 'parse it', else 'early exit'
                session = ParseMetadata(packet, metadataPayload!);
                if (session == null)
                {
                    return false;
                }
            }
            else if (_enableSolacomSipRec && !string.IsNullOrEmpty(packet.RecordedMediaId))
            {
                // No metadata available but a recorded-media id is present:
                // build a minimal synthetic session from the SIP headers.

                session = BuildSessionFromSipHeaders(packet);
                if (session == null)
                {
                    return false;
                }

                isSolacomSynthesis = true;
            }
            else
            {
                return false;
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to parse SIPREC metadata for CallId {CallId}", packet.CallId ?? "<unknown>");
            return false;
        }

        // Carry over the active audio stream count when it is present and not negative.
        if (packet.SipRecActiveAudioStreamCount.HasValue && packet.SipRecActiveAudioStreamCount.GetValueOrDefault() >= 0)
        {
            session = session with { ActiveAudioStreamCount = packet.SipRecActiveAudioStreamCount };
        }

        // Merge participant specific metadata.
        session = MergeParticipantMetadata(session, packet.ParticipantMetadata);

        // Skip SipRec with datamode="partial" before processing the SipRec build.
        if (string.Equals(session.DataMode, PartialDataMode, StringComparison.OrdinalIgnoreCase))
        {
            // Partial sessions are still tagged as SIPREC so metrics count them, but no synthetic
            // packets are built.
            packet.IsSipRec = true;
            _logger.LogDebug("{CallId} - Skipping SIPREC with partial datamode", session.CallId ?? "<unknown>");
            return false;
        }

        // Cross-leg dedupe.
        var recordedMediaId = isSolacomSynthesis ? packet.RecordedMediaId : null;
        var sessionKeyIndexKey = BuildSessionKey(session, recordedMediaId);
        var dedupKey = "K:" + sessionKeyIndexKey;

        // Runs outside the stripe lock because the reap takes each key's own lock in turn.
        MaybeCleanupExpiredEntries();

        // Acquire lock
        lock (GetSessionLock(dedupKey))
        {
            // Evaluation, build and commit all happen under one lock, so a second leg waits and
            // then sees the first leg's committed entry.
            if (EvaluateDuplicateSession(dedupKey, session, isSolacomSynthesis, out var pendingCallId, out var pendingEntry) == DuplicateEvaluation.Reject)
            {
                packet.IsSipRec = true;
                _logger.LogDebug("Skipping duplicate SIPREC session. CallId={CallId}, StartTime={StartTime}", session.CallId ?? "<unknown>", session.StartTime ?? "<unknown>");
                return false;
            }

            _logger.LogDebug("Parsed SIPREC metadata for CallId {CallId}: mode={Mode}, participants={Participants}, streams={Streams}",
                session.CallId ?? "<unknown>",
                session.DataMode ?? "<unknown>",
                session.Participants.Count,
                session.Streams.Count);

            // Log participant extension data when any participant carries it.
            if (session.Participants.Any(p => p.ExtensionData is { Count: > 0 }))
            {
                _logger.LogInformation(
                    "[{CallId}] Participant extension data: {Data}",
                    session.CallId ?? "<unknown>",
                    string.Join(" | ", session.Participants.Select((p, i) => $"[{i}] aor={p.ParticipantId ?? "<unknown>"} " +
                        (p.ExtensionData is { Count: > 0 }
                            ? string.Join(", ", p.ExtensionData.Select(kv => $"{kv.Key}={kv.Value}"))
                            : "(none)"))));
            }

            // We know this is a SIPREC invite, mark as such immediately so metrics/logging work properly
            packet.IsSipRec = true;

            // Extract NENA X-Call-Info and merge with recorded-media as correlation metadata.
            var nenaMetadata = ExtractNenaSessionMetadata(session, packet, isSolacomSynthesis);

            // Synthesize CDR packets
            try
            {
                // The original request body is preferred, then the response body; the builder
                // receives the raw SDP or multipart text here.
                convertedPackets = _packetBuilder.BuildPackets(session, packet.Request?.Body ?? packet.Response?.Body ?? string.Empty, null, packetTimestamp, nenaMetadata, packet.ConnectionInfo);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to build synthetic SIP packets for CallId {CallId}", packet.CallId ?? "<unknown>");
                return false;
            }
            // Latency tracking
            var converterCompleteTimestamp = DateTimeOffset.UtcNow;
            var emitMonotonicTimestamp = Stopwatch.GetTimestamp();
            foreach (var convertedPacket in convertedPackets)
            {
                // The synthetic packets inherit the source packet's processing start, so
                // downstream latency is measured from the original capture.
                convertedPacket.ProcessingStartTime = packet.ProcessingStartTime;
                convertedPacket.ProcessingStartTimestamp = packet.ProcessingStartTimestamp;
            }

            var captureToProcessSeconds = (packet.ProcessingStartTime - packet.CaptureTimestamp).TotalSeconds;
            // The monotonic figure uses Stopwatch ticks divided by Frequency. With a frequency of
            // 10,000,000, a 25,000,000-tick gap is 2.5 s. When either timestamp is 0 it falls back
            // to the wall-clock difference.
            var captureToProcessSecondsMonotonic = (packet.CaptureReceiveTimestamp > 0 && packet.ProcessingStartTimestamp > 0
                ? (double)(packet.ProcessingStartTimestamp - packet.CaptureReceiveTimestamp) / Stopwatch.Frequency
                : captureToProcessSeconds);
            var processToEmitSeconds = (converterCompleteTimestamp - packet.ProcessingStartTime).TotalSeconds;
            var processToEmitSecondsMonotonic = (packet.ProcessingStartTimestamp > 0
                ? (double)(emitMonotonicTimestamp - packet.ProcessingStartTimestamp) / Stopwatch.Frequency
                : processToEmitSeconds);
            var totalLatencySeconds = (converterCompleteTimestamp - packet.CaptureTimestamp).TotalSeconds;
            _logger.LogInformation(
                "[{CallId}] : SIPREC latency | INVITE | Capture->Process={CaptureToProcess:F3}s | Capture->ProcessMono={CaptureToProcessMono:F3}s | Process->Emit={ProcessToEmit:F3}s | Process->EmitMono={ProcessToEmitMono:F3}s | Total={TotalLatency:F3}s",
                packet.CallId ?? "<unknown>",
                captureToProcessSeconds,
                captureToProcessSecondsMonotonic,
                processToEmitSeconds,
                processToEmitSecondsMonotonic,
                totalLatencySeconds);

            // We need at least 2 packets (INVITE/183 and 200 OK) to create a context
            if (convertedPackets.Count < 2)
            {
                return false;
            }

            CommitSessionIndex(dedupKey, pendingCallId, pendingEntry);

            // Index 1 is the packet the context reads its Response header from. If it is not a
            // response, or has no Call-ID, no context is stored and no BYE will be converted for
            // this call, though the dedup entry stays until TTL.
            var context = CreateContextFromSiprec(convertedPackets[1]);
            if (context != null)
            {
                _contexts[context.CallId] = context;
            }
        }

        return true;
    }

    /// <summary>
    /// Augments parsed SIPREC participants with per-participant metadata.
    /// Matching is by index (i-th metadata entry to i-th participant).
    /// Metadata entries override existing extension data on key collisions.
    /// </summary>
    private static SipRecSession MergeParticipantMetadata(SipRecSession session, IReadOnlyList<IReadOnlyDictionary<string, string>> participantMetadata)
    {
        // Null or empty metadata, or a session without participants, returns the session
        // unchanged.
        if (participantMetadata == null || participantMetadata.Count <= 0 || session.Participants.Count == 0)
        {
            return session;
        }

        var participants = session.Participants.ToArray();

        // Extra entries on either side are ignored. With three participants and two metadata
        // dictionaries, only the first two participants are merged.
        var count = Math.Min(participants.Length, participantMetadata.Count);

        for (var index = 0; index < count; index++)
        {
            var metadata = participantMetadata[index];
            if (metadata.Count == 0)
            {
                continue;
            }

            // A copy is made so the original participant's dictionary is not modified. The copy
            // uses a case-insensitive comparer, so keys differing only in case collapse into one.
            var merged = participants[index].ExtensionData is { Count: > 0 } existing
                ? new Dictionary<string, string>(existing, StringComparer.OrdinalIgnoreCase)
                : new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            foreach (var (key, value) in metadata)
            {
                merged[key] = value;
            }

            // Records are immutable, so each participant and the session are rebuilt with the
            // merged data.
            participants[index] = participants[index] with { ExtensionData = merged };
        }

        return session with { Participants = participants };
    }

    /// <summary>
    /// This is the fallback for multipart bodies split across frames. It returns null only when
    /// neither From nor To has a URI, so one missing side still yields two participants, one with a
    /// null id.
    /// </summary>
    private static SipRecSession? BuildSessionFromSipHeaders(SIPPacket packet)
    {
        // Build a minimal SipRecSession from SIP headers for synthetic converter.
        // Used as a recovery path when massive SIPREC SDP bodies get split across multiple
        // packets/ frames. This results in no valid metadata to process, so below is the fallback setup!

        var fromUri = packet.Request?.Header?.From?.FromURI?.ToString()
                      ?? packet.Response?.Header?.From?.FromURI?.ToString();

        var toUri = packet.Request?.Header?.To?.ToURI?.ToString()
                    ?? packet.Response?.Header?.To?.ToURI?.ToString();

        if (string.IsNullOrEmpty(fromUri) && string.IsNullOrEmpty(toUri))
        {
            return null;
        }

        // The URI string serves as both participant id and label, so dedup normalization runs on
        // the full SIP URI text.
        List<SipRecParticipant> participants =
        [
            new(fromUri, fromUri, null),
            new(toUri, toUri, null)
        ];

        var sdp = packet.Request?.Body ?? packet.Response?.Body ?? string.Empty;
        var audioMLineCount = CountAudioMLines(sdp);
        // At least one stream is produced, so an SDP with no audio m-lines still gives one stream.
        var streamCount = Math.Max(1, audioMLineCount);
        var streams = new List<SipRecStream>(streamCount);
        for (var index = 0; index < streamCount; index++)
        {
            // With id "rm1" and two audio lines, the streams are "rm1#0" and "rm1#1", both with
            // session id "rm1"; only the first carries "rm1" as its label.
            streams.Add(new SipRecStream(
                $"{packet.RecordedMediaId}#{index}",
                packet.RecordedMediaId,
                index == 0 ? packet.RecordedMediaId : null));
        }

        // Synthetic sessions use the 'complete' data-mode
        return new SipRecSession(
            packet.CallId,
            null,
            SyntheticSessionDataMode,
            participants,
            streams,
            string.Empty);
    }

    private const string SipRecNamespacePrefix = "urn:ietf:params:xml:ns:recording";
    private const string SyntheticSessionDataMode = "complete";

    /// <summary>
    /// Counts the number of audio m-lines in an SDP body.
    /// </summary>
    private static int CountAudioMLines(string sdp)
    {
        if (string.IsNullOrEmpty(sdp))
        {
            return 0;
        }

        var count = 0;
        var searchIndex = 0;
        // The match is case-insensitive and must start a line. In "v=0\r\nm=audio 1 RTP\r\nm=audio
        // 2 RTP" both lines are counted, while "a=x m=audio" is not. Advancing by seven skips the
        // match just found.
        while ((searchIndex = sdp.IndexOf("m=audio", searchIndex, StringComparison.OrdinalIgnoreCase)) >= 0)
        {
            // Ensure it's at the start of a line
            if (searchIndex == 0 || sdp[searchIndex - 1] == '\n')
            {
                count++;
            }
            searchIndex += 7; // Length of "m=audio"
        }
        return count;
    }

    /// <summary>
    /// Succeeds only for a multipart/mixed body that has a boundary parameter and a part the helper
    /// returns as metadata; otherwise metadataPayload stays null.
    /// </summary>
    private bool TryExtractMetadata(SIPPacket packet, out string? metadataPayload)
    {
        metadataPayload = null;
        var (contentType, body) = GetContentInfo(packet);

        if (string.IsNullOrWhiteSpace(contentType) || string.IsNullOrWhiteSpace(body))
        {
            return false;
        }

        if (!contentType.Contains("multipart/mixed", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var boundary = SipRecMultipartHelper.ParseBoundary(contentType);
        if (string.IsNullOrEmpty(boundary))
        {
            _logger.LogTrace("SIPREC detection failed for CallId {CallId}: missing boundary parameter.", packet.CallId);
            return false;
        }

        if (!SipRecMultipartHelper.TryExtractParts(boundary, body, out _, out _, out metadataPayload, out _) || metadataPayload == null)
        {
            return false;
        }

        return true;
    }

    private static (string? ContentType, string? Body) GetContentInfo(SIPPacket packet)
    {
        // When a packet has both a request and a response, the request wins.
        if (packet.Request != null)
        {
            return (packet.Request.Header?.ContentType, packet.Request.Body);
        }

        if (packet.Response != null)
        {
            return (packet.Response.Header?.ContentType, packet.Response.Body);
        }

        return (null, null);
    }

    /// <summary>
    /// This is a single forward pass over the XML. datamode, start-time, participant and stream
    /// elements are matched by local name in any namespace, while session must be in the recording
    /// namespace. An XmlException yields null; other exceptions reach TryConvert's catch.
    /// </summary>
    private SipRecSession? ParseMetadata(SIPPacket packet, string metadataXml)
    {
        string? dataMode = null;
        string? startTime = null;
        var participants = new List<SipRecParticipant>();
        var streams = new List<SipRecStream>();

        try
        {
            using var textReader = new StringReader(metadataXml);
            var settings = new XmlReaderSettings
            {
                IgnoreWhitespace = true,
                IgnoreComments = true,
                IgnoreProcessingInstructions = true
            };

            using var reader = XmlReader.Create(textReader, settings);
            // Each case must leave the reader past the element it handled, or the loop would
            // reprocess it; that is why some branches Read explicitly and others rely on methods
            // that consume the element.
            while (!reader.EOF)
            {
                if (reader.NodeType != XmlNodeType.Element)
                {
                    reader.Read();
                    continue;
                }

                var localName = reader.LocalName;
                switch (localName)
                {
                    case "datamode":
                        // ReadElementContentAsString consumes the element and moves to the next
                        // node, so no extra Read follows.
                        dataMode = reader.ReadElementContentAsString()?.Trim();
                        break;
                    case "start-time":
                        startTime = NullIfBlank(reader.ReadElementContentAsString());
                        break;
                    // The session's start-time or associate-time is used only if no start-time
                    // element has been seen yet. A start-time element appearing later in the
                    // document still overwrites it.
                    case "session" when IsSipRecNamespace(reader.NamespaceURI):
                        using (var sessionReader = reader.ReadSubtree())
                        {
                            var startIndicator = ReadSessionStartIndicator(sessionReader);
                            if (startTime == null && startIndicator != null)
                            {
                                startTime = startIndicator;
                            }
                        }
                        reader.Read();
                        break;
                    case "participant":
                        using (var participantReader = reader.ReadSubtree())
                        {
                            ParseParticipant(participantReader, participants);
                        }
                        // Disposing the subtree reader leaves the outer reader on the participant
                        // end tag, or on the element itself when it is empty; this Read moves past it.
                        reader.Read();
                        break;
                    // ParseStream skips the whole element itself, so no Read is needed here.
                    case "stream":
                        ParseStream(reader, streams);
                        break;
                    default:
                        reader.Read();
                        break;
                }
            }
        }
        catch (XmlException ex)
        {
            _logger.LogWarning(ex, "Failed to parse SIPREC XML metadata for CallId {CallId}", packet.CallId ?? "<unknown>");
            return null;
        }

        return new SipRecSession(packet.CallId, startTime, dataMode, participants, streams, metadataXml);
    }

    /// <summary>
    /// Reads one participant subtree to its end. The last nameID wins for id and label, and
    /// extension elements from every non-recording namespace are flattened into one dictionary.
    /// </summary>
    private static void ParseParticipant(XmlReader reader, List<SipRecParticipant> participants)
    {
        string? participantId = null;
        string? label = null;
        Dictionary<string, string>? extensionData = null;

        while (reader.Read())
        {
            if (reader.NodeType != XmlNodeType.Element)
            {
                continue;
            }

            // The aor attribute becomes the id used for dedup; the element's text becomes the
            // label.
            if (reader.LocalName == "nameID" && IsSipRecNamespace(reader.NamespaceURI))
            {
                participantId = reader.GetAttribute("aor");
                label = ReadElementTextContent(reader);
                continue;
            }

            // Extension elements from non-SIPREC namespaces (nena, etc.)
            if (!string.IsNullOrEmpty(reader.NamespaceURI) && !IsSipRecNamespace(reader.NamespaceURI))
            {
                extensionData ??= new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                ParseExtensionElement(reader, extensionData);
            }
        }

        participants.Add(new SipRecParticipant(participantId, label, extensionData));
    }

    /// <summary>
    /// Sources are added with TryAdd, so the first value for a key wins. Participant extension data
    /// beats X-Call-Info headers, and both beat the recorded-media id; among participants, the
    /// earliest one with a value wins. The result is null rather than empty when nothing was found.
    /// </summary>
    private static IReadOnlyDictionary<string, string>? ExtractNenaSessionMetadata(
        SipRecSession session, SIPPacket packet, bool includeSolacomArtifacts)
    {
        Dictionary<string, string>? merged = null;

        // 1. SIPREC XML participant extension data (nena-CallId, nena-IncidentId)
        foreach (var p in session.Participants)
        {
            if (p.ExtensionData == null) continue;

            // Only these two keys are lifted from participant data; other extension keys stay on
            // the participants.
            if (p.ExtensionData.TryGetValue("nena-CallId", out var nenaCallId)
                && !string.IsNullOrEmpty(nenaCallId))
            {
                merged ??= new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                merged.TryAdd("nena-CallId", nenaCallId);
            }

            if (p.ExtensionData.TryGetValue("nena-IncidentId", out var incidentId)
                && !string.IsNullOrEmpty(incidentId))
            {
                merged ??= new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                merged.TryAdd("nena-IncidentId", incidentId);
            }
        }

        // 2. SIP X-Call-Info headers
        var nenaHeaders = ExtractNenaHeaders(packet);
        if (nenaHeaders != null)
        {
            merged ??= new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var (purpose, uri) in nenaHeaders)
            {
                merged.TryAdd(purpose, uri);
            }
        }

        // 3. Solacom artifact: correlation bridge for the synthetic SIPREC path
        if (includeSolacomArtifacts && !string.IsNullOrEmpty(packet.RecordedMediaId))
        {
            merged ??= new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            merged.TryAdd("recorded-media", packet.RecordedMediaId);
        }

        return merged is { Count: > 0 } ? merged : null;
    }

    /// <summary>
    /// Only requests are read. Every X-Call-Info line among the unknown headers is parsed first,
    /// and CallInfo is consulted only when none of those produced an entry.
    /// </summary>
    private static IReadOnlyDictionary<string, string>? ExtractNenaHeaders(SIPPacket packet)
    {
        var header = packet.Request?.Header;
        if (header == null) return null;

        Dictionary<string, string>? result = null;

        // Multiple X-Call-Info headers are stored as unknown headers
        var unknownHeaders = header.UnknownHeaders;
        if (unknownHeaders is { Count: > 0 })
        {
            foreach (var raw in unknownHeaders)
            {
                if (string.IsNullOrWhiteSpace(raw)) continue;
                // Lines without a colon cannot carry a header name and are skipped.
                var colon = raw.IndexOf(':');
                if (colon < 0) continue;

                var name = raw[..colon].Trim();
                if (!name.Equals("X-Call-Info", StringComparison.OrdinalIgnoreCase)) continue;

                var value = raw[(colon + 1)..].Trim();
                ParseNenaHeaderValue(value, ref result);
            }
        }

        // Fall back to the single header mapped to CallInfo
        if (result == null && !string.IsNullOrWhiteSpace(header.CallInfo))
        {
            ParseNenaHeaderValue(header.CallInfo, ref result);
        }

        return result;
    }

    /// <summary>
    /// Example: "&lt;urn:nena:callid:abc&gt;;purpose=nena-CallId" stores result["nena-CallId"] =
    /// "urn:nena:callid:abc". URIs not starting with urn:nena:, and values with no purpose
    /// parameter, add nothing. A later header with the same purpose overwrites an earlier one.
    /// </summary>
    private static void ParseNenaHeaderValue(string headerValue, ref Dictionary<string, string>? result)
    {
        // X-Call-Info: <uri>;purpose=<purpose-name>
        var ltIndex = headerValue.IndexOf('<');
        var gtIndex = headerValue.IndexOf('>');
        if (ltIndex < 0 || gtIndex <= ltIndex) return;

        var uri = headerValue[(ltIndex + 1)..gtIndex];
        if (!uri.StartsWith("urn:nena:", StringComparison.OrdinalIgnoreCase)) return;

        var afterAngle = headerValue[(gtIndex + 1)..];

        string? purpose = null;
        foreach (var segment in afterAngle.Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            var param = segment.Trim();
            if (param.StartsWith("purpose=", StringComparison.OrdinalIgnoreCase))
            {
                // Eight is the length of "purpose=", so only the value after it remains. Only the
                // first purpose parameter counts.
                purpose = param[8..].Trim();
                break;
            }
        }

        if (string.IsNullOrEmpty(purpose)) return;

        result ??= new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        result[purpose] = uri;
    }

    /// <summary>
    /// "urn:ietf:params:xml:ns:recording" and "urn:ietf:params:xml:ns:recording:1" match, but
    /// "urn:ietf:params:xml:ns:recordingX" does not, because the prefix must end the string or be
    /// followed by ':'. The comparison is case-sensitive.
    /// </summary>
    private static bool IsSipRecNamespace(string? namespaceUri)
    {
        return namespaceUri != null
            && namespaceUri.StartsWith(SipRecNamespacePrefix, StringComparison.Ordinal)
            && (namespaceUri.Length == SipRecNamespacePrefix.Length || namespaceUri[SipRecNamespacePrefix.Length] == ':');
    }

    /// <summary>
    /// Handles one extension element, which is either a header-values wrapper or a container of
    /// simple child elements. Child local names become keys and their text becomes values, so
    /// &lt;x:ext&gt;&lt;CallId&gt;abc&lt;/CallId&gt;&lt;/x:ext&gt; yields CallId=abc.
    /// </summary>
    private static void ParseExtensionElement(XmlReader reader, Dictionary<string, string> extensionData)
    {
        if (reader.IsEmptyElement)
        {
            return;
        }

        // OpenSIPS Structured Payload found
        if (string.Equals(reader.GetAttribute("label"), "Call-Info", StringComparison.OrdinalIgnoreCase))
        {
            ParseHeaderValuesElement(reader, extensionData);
            return;
        }

        //  X-Call-Info as <nena><CallId>...</CallId></nena>
        var parentDepth = reader.Depth;
        while (reader.Read())
        {
            if (reader.Depth <= parentDepth && reader.NodeType == XmlNodeType.EndElement)
            {
                break;
            }

            // Reading a child's text leaves the reader on that child's end tag, so the next Read
            // moves on to the following sibling.
            if (reader.NodeType == XmlNodeType.Element && reader.Depth == parentDepth + 1)
            {
                if (string.Equals(reader.GetAttribute("label"), "Call-Info", StringComparison.OrdinalIgnoreCase)
                    && !reader.IsEmptyElement)
                {
                    ParseHeaderValuesElement(reader, extensionData);
                    continue;
                }

                var key = reader.LocalName;
                var value = ReadElementTextContent(reader);
                // An empty child element yields null and is skipped, but a child with only
                // whitespace is stored as an empty string.
                if (!string.IsNullOrEmpty(key) && value != null)
                {
                    extensionData[key] = value;
                }
            }
        }
    }

    /// <summary>
    /// Parses OpenSIPS X-Call-Info structured payload:
    /// {@code <value encoding="String">&lt;urn:nena:callid:UUID3456&gt;;purpose=nena-CallId</value>}
    /// Extracts the URI and purpose from the RFC 3261 format and stores as extensionData[purpose] = uri.
    /// </summary>
    private static void ParseHeaderValuesElement(XmlReader reader, Dictionary<string, string> extensionData)
    {
        var depth = reader.Depth;
        while (!reader.EOF)
        {
            if (reader.NodeType == XmlNodeType.EndElement && reader.Depth <= depth) break;
            if (reader != null && reader.NodeType == XmlNodeType.Element && reader.LocalName == "value")
            {
                // This call consumes the value element and advances, which is why the branch
                // continues without a further Read.
                var value = reader.ReadElementContentAsString();
                if (!string.IsNullOrWhiteSpace(value))
                {
                    var trimmed = value.Trim();
                    var startAngle = trimmed.IndexOf('<');
                    var endAngle = trimmed.IndexOf('>');
                    if (startAngle >= 0 && endAngle > startAngle)
                    {
                        var uri = trimmed[(startAngle + 1)..endAngle];
                        var afterAngle = trimmed[(endAngle + 1)..];
                        string? purpose = null;
                        foreach (var segment in afterAngle.Split(';', StringSplitOptions.RemoveEmptyEntries))
                        {
                            var param = segment.Trim();
                            if (param.StartsWith("purpose=", StringComparison.OrdinalIgnoreCase))
                            {
                                purpose = param[8..].Trim();
                                break;
                            }
                        }
                        if (!string.IsNullOrEmpty(purpose))
                        {
                            extensionData[purpose] = uri;
                        }
                    }
                }
                continue;
            }
            reader.Read();
        }
    }

    /// <summary>
    /// Concatenates the text and CDATA of all descendants up to the element's end tag and trims the
    /// result. An empty element, or one with no text nodes, returns null; the reader is left on the
    /// end tag.
    /// </summary>
    private static string? ReadElementTextContent(XmlReader reader)
    {
        if (reader.IsEmptyElement)
        {
            return null;
        }

        var depth = reader.Depth;
        StringBuilder? sb = null;
        while (reader.Read())
        {
            if (reader.Depth <= depth && reader.NodeType == XmlNodeType.EndElement)
            {
                break;
            }

            if (reader.NodeType is XmlNodeType.Text or XmlNodeType.CDATA)
            {
                sb ??= new StringBuilder();
                sb.Append(reader.Value);
            }
        }

        return sb?.ToString().Trim();
    }

    /// <summary>
    /// The subtree is loaded into an XElement, and only the session's direct children in the
    /// recording namespace are searched. A non-blank start-time is preferred, then associate-time;
    /// malformed XML yields null.
    /// </summary>
    private static string? ReadSessionStartIndicator(XmlReader subtree)
    {
        XElement sessionElement;
        try
        {
            sessionElement = XElement.Load(subtree);
        }
        catch (XmlException)
        {
            return null;
        }

        return ElementValue("start-time") ?? ElementValue("associate-time");

        string? ElementValue(string localName) =>
            sessionElement.Elements()
                .Where(e => e.Name.LocalName == localName && IsSipRecNamespace(e.Name.NamespaceName))
                .Select(e => NullIfBlank(e.Value))
                .FirstOrDefault(v => v != null);
    }

    private static string? NullIfBlank(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    /// <summary>
    /// Attributes are read before Skip because Skip moves past the element and all its children.
    /// </summary>
    private static void ParseStream(XmlReader reader, List<SipRecStream> streams)
    {
        var streamId = reader.GetAttribute("stream_id");
        var sessionId = reader.GetAttribute("session_id");
        var label = reader.GetAttribute("label");
        streams.Add(new SipRecStream(streamId, sessionId, label));
        reader.Skip();
    }

    /// <summary>
    /// The context is removed first, so a repeated BYE for the same Call-ID finds nothing and
    /// returns false.
    /// </summary>
    private bool TryBuildBye(SIPPacket packet, out IReadOnlyList<SIPPacket> packets)
    {
        packets = Array.Empty<SIPPacket>();
        if (packet.CallId == null)
        {
            return false;
        }

        if (!_contexts.TryRemove(packet.CallId, out var context))
        {
            return false;
        }

        // Release the dedup slot for this callId so a re-dial is not rejected
        if (_sessionKeyByCallId.TryRemove(packet.CallId, out var sessionKeyIndexKey))
        {
            lock (GetSessionLock(sessionKeyIndexKey))
            {
                if (_activeSessionsByKey.TryGetValue(sessionKeyIndexKey, out var callIdMap))
                {
                    callIdMap.Remove(packet.CallId);
                    if (callIdMap.Count == 0)
                    {
                        // The key is dropped once its last Call-ID leaves, so the next call on
                        // those participants starts with an empty index.
                        _activeSessionsByKey.TryRemove(sessionKeyIndexKey, out _);
                    }
                }
            }
        }

        try
        {
            // The dedup slot is already released even if building fails here, and the context is
            // gone, so a failed build is not retried for this call.
            packets = _packetBuilder.BuildByePackets(context, packet.CaptureTimestamp, packet.ConnectionInfo);
        }
        catch (Exception ex)
        {

            _logger.LogWarning(ex, "Failed to build synthetic SIPREC BYE packets for CallId {CallId}", packet.CallId);
            return false;
        }
        // Latency tracking
        var completionWall = DateTimeOffset.UtcNow;
        var emitMonotonicTimestamp = Stopwatch.GetTimestamp();
        foreach (var convertedPacket in packets)
        {
            convertedPacket.ProcessingStartTime = packet.ProcessingStartTime;
            convertedPacket.ProcessingStartTimestamp = packet.ProcessingStartTimestamp;
        }
        var captureToProcessSeconds = (packet.ProcessingStartTime - packet.CaptureTimestamp).TotalSeconds;
        var captureToProcessSecondsMonotonic = (packet.CaptureReceiveTimestamp > 0 && packet.ProcessingStartTimestamp > 0
        ? (double)(packet.ProcessingStartTimestamp - packet.CaptureReceiveTimestamp) / Stopwatch.Frequency
        : captureToProcessSeconds);
        var processToEmitSeconds = (completionWall - packet.ProcessingStartTime).TotalSeconds;
        var processToEmitSecondsMonotonic = (packet.ProcessingStartTimestamp > 0
            ? (double)(emitMonotonicTimestamp - packet.ProcessingStartTimestamp) / Stopwatch.Frequency
            : processToEmitSeconds);
        var totalLatencySeconds = (completionWall - packet.CaptureTimestamp).TotalSeconds;
        _logger.LogInformation(
            "[{CallId}] : SIPREC latency | BYE | Capture->Process={CaptureToProcess:F3}s | Capture->ProcessMono={CaptureToProcessMono:F3}s " +
            "| Process->Emit={ProcessToEmit:F3}s | Process->EmitMono={ProcessToEmitMono:F3}s | Total={TotalLatency:F3}s",
            packet.CallId,
            captureToProcessSeconds,
            captureToProcessSecondsMonotonic,
            processToEmitSeconds,
            processToEmitSecondsMonotonic,
            totalLatencySeconds);

        // An empty build returns false, and the original BYE then flows to sinks unconverted.
        return packets.Count > 0;
    }

    /// <summary>
    /// Reads only the Response header, so a request at this position gives no context. The Call-ID
    /// used as the context key comes from this synthetic packet, not from the original capture.
    /// </summary>
    private static SipRecSyntheticCallContext? CreateContextFromSiprec(SIPPacket packet)
    {
        if (packet.Response?.Header?.CallId == null)
        {
            return null;
        }

        var fromHeader = packet.Response.Header.From;
        var toHeader = packet.Response.Header.To;

        var callId = packet.Response.Header.CallId;
        var callerName = fromHeader?.FromName ?? "Caller";
        // If the From header has no URI, its whole text is used instead, and an empty string when
        // the header is missing.
        var callerUri = fromHeader?.FromURI?.ToString() ?? fromHeader?.ToString() ?? string.Empty;
        var callerTag = fromHeader?.FromTag ?? string.Empty;
        // Missing display names default to "Caller" and "CallTaker"; missing tags default to empty
        // strings.
        var calleeName = toHeader?.ToName ?? "CallTaker";
        var calleeUri = toHeader?.ToURI?.ToString() ?? toHeader?.ToString() ?? string.Empty;
        var calleeTag = toHeader?.ToTag ?? string.Empty;

        return new SipRecSyntheticCallContext(callId, callerName, callerUri, callerTag, calleeName, calleeUri, calleeTag);
    }

    /// <summary>
    /// The result of EvaluateDuplicateSession; Reject makes TryConvert return false after tagging
    /// the packet as SIPREC.
    /// </summary>
    private enum DuplicateEvaluation
    {
        Reject,
        Accept
    }

    /// <summary>
    /// StartTime feeds the five-second duplicate comparison and may be null; CreatedAt is the
    /// commit time that the reaper checks against the TTL.
    /// </summary>
    private sealed record SipRecSessionEntry(DateTimeOffset? StartTime, DateTimeOffset CreatedAt);
}
