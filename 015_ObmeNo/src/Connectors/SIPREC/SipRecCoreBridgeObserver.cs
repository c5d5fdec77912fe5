/*
 * Translates observations from the SIPREC Core server into connector-contract call events and
 * media frames, and hands them to a direct bridge dispatcher built over the ingress router. Opened
 * and updated calls store a codec lookup table taken from their snapshot, media packets use that
 * table to attach codec details, and an ended call's entry is removed after its event is
 * published. Lifecycle events wait for delivery unless the call ended because the server is
 * stopping; media frames go through the dispatcher's try-publish path. Any failure while adapting
 * one observation is logged and swallowed, so the server always gets a completed task.
 */
using System.Collections.Concurrent;
using System.Threading.Channels;
using SolleVia.SipRec.Core.Server;
using Serilog;
using CoreCallDirection = SolleVia.SipRec.Core.Server.SipRecCallDirection;
using CoreCallEndReason = SolleVia.SipRec.Core.Server.SipRecCallEndReason;
using CoreCallUpdateKind = SolleVia.SipRec.Core.Server.SipRecCallUpdateKind;
using CoreMediaDirection = SolleVia.SipRec.Core.Server.SipRecMediaDirection;
using CoreMetadataCompleteness = SolleVia.SipRec.Core.Server.SipRecMetadataCompleteness;
using CoreParticipantRole = SolleVia.SipRec.Core.Server.SipRecParticipantRole;

namespace ObmeNo.Connectors.SIPREC;

internal sealed class SipRecCoreBridgeObserver : ISipRecServerObserver, IDisposable
{
    /// <summary>
    /// Keyed by call id with ordinal comparison. Each value is rebuilt from the latest opened or
    /// updated snapshot, and the codec lookups in ResolveCodec read it.
    /// </summary>
    private readonly ConcurrentDictionary<string, CoreCallState> _calls = new(StringComparer.Ordinal);
    private readonly ILogger _logger;
    private readonly SiprecDirectBridgeDispatcher _directDispatcher;
    /// <summary>
    /// Stamped on every media observation and read back through LastMediaAt.
    /// </summary>
    private LastMediaClock _lastMedia;
    /// <summary>
    /// Set from 0 to 1 with Interlocked in Dispose, so the cleanup runs at most once.
    /// </summary>
    private int _disposed;

    internal SipRecCoreBridgeObserver(
        SolleVia.DataAgent.ConnectorContracts.SipRec.ISipRecIngressRouter ingressRouter,
        ILogger logger,
        SiprecDirectBridgeMetricsContext metricsContext)
    {
        // The logger is checked before the ingress router, and this type-scoped logger is also the
        // one handed to the dispatcher.
        _logger = (logger ?? throw new ArgumentNullException(nameof(logger))).ForContext<SipRecCoreBridgeObserver>();
        ArgumentNullException.ThrowIfNull(ingressRouter);
        _directDispatcher = new SiprecDirectBridgeDispatcher(ingressRouter, _logger, metricsContext);
    }

    internal int ActiveCallCount => _calls.Count;
    internal DateTimeOffset? LastMediaAt => _lastMedia.Read();

    public ValueTask OnObservationAsync(SipRecServerObservation observation, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(observation);

        // Mapping can throw for several reasons: a missing signaling block, a port outside the
        // ushort range, or a repeated codec key. The catch turns these into a warning, so a bad
        // observation never escapes back into the server.
        try
        {
            switch (observation)
            {
                case SipRecCallOpened opened:
                    // The state is built and stored before the snapshot is mapped. If MapSnapshot
                    // then throws, the codec table stays in place even though no opened event is
                    // sent.
                    _calls[opened.Call.CallId] = CoreCallState.Create(opened.Call);
                    PublishDirect(
                        new SolleVia.DataAgent.ConnectorContracts.SipRec.SipRecCallOpened(MapSnapshot(opened.Call), opened.OccurredAt, 1),
                        waitForDelivery: true);
                    break;
                case SipRecCallUpdated updated:
                    // The whole state is replaced, so payload types dropped by renegotiation stop
                    // resolving to a named codec.
                    _calls[updated.Call.CallId] = CoreCallState.Create(updated.Call);
                    PublishDirect(
                        new SolleVia.DataAgent.ConnectorContracts.SipRec.SipRecCallUpdated(
                            MapSnapshot(updated.Call),
                            updated.Sequence,
                            updated.OccurredAt,
                            MapUpdateKind(updated.UpdateKind),
                            1),
                        waitForDelivery: true);
                    break;
                case SipRecCallEnded ended:
                    // During server shutdown the ended event is sent without waiting for delivery;
                    // every other end reason waits.
                    PublishDirect(
                        new SolleVia.DataAgent.ConnectorContracts.SipRec.SipRecCallEnded(
                            MapSnapshot(ended.Call),
                            ended.Sequence,
                            ended.OccurredAt,
                            MapEndReason(ended.Reason),
                            ended.Detail,
                            1),
                        waitForDelivery: ended.Reason != CoreCallEndReason.ServerStopping);
                    // This removal comes after publishing. An exception while mapping or
                    // publishing skips it and leaves the entry in the dictionary.
                    _calls.TryRemove(ended.Call.CallId, out _);
                    break;
                case SipRecMediaReceived media:
                    // The clock is stamped before the frame is built, so LastMediaAt moves forward
                    // even when building or publishing the frame fails.
                    _lastMedia.Stamp();
                    PublishMedia(media);
                    break;
            }
        }
        catch (Exception ex)
        {
            _logger.Warning(
                ex,
                "Unable to adapt SIPREC Core observation {ObservationKind}",
                observation.Kind);
        }

        return ValueTask.CompletedTask;
    }

    private void PublishMedia(SipRecMediaReceived media)
    {
        SolleVia.DataAgent.ConnectorContracts.SipRec.SipRecCodec codec = ResolveCodec(media);
        var frame = new SolleVia.DataAgent.ConnectorContracts.SipRec.SipRecMediaFrame(
            media.CallId,
            media.StreamId,
            media.ParticipantId,
            MapRole(media.ParticipantRole),
            MapEndpoint(media.SourceEndpoint),
            MapEndpoint(media.DestinationEndpoint),
            codec,
            new SolleVia.DataAgent.ConnectorContracts.SipRec.SipRecRtpPacketInfo(
                media.Packet.PayloadType,
                media.Packet.SequenceNumber,
                media.Packet.Timestamp,
                media.Packet.SynchronizationSource,
                media.Packet.Marker,
                media.Packet.Payload),
            media.OccurredAt,
            1);
        // Media frames use TryPublishMedia instead of the lifecycle path used by PublishDirect.
        _directDispatcher.TryPublishMedia(frame);
    }

    private void PublishDirect(
        SolleVia.DataAgent.ConnectorContracts.SipRec.SipRecCallEvent callEvent,
        bool waitForDelivery = true)
    {
        _directDispatcher.PublishLifecycle(callEvent, waitForDelivery);
    }

    private SolleVia.DataAgent.ConnectorContracts.SipRec.SipRecCodec ResolveCodec(SipRecMediaReceived media)
    {
        // The lookup needs both a known call and a matching (stream id, payload type) pair.
        // Example: payload type 96 arriving on a stream whose snapshot never listed 96 yields a
        // codec of (96, null, null, null).
        return _calls.TryGetValue(media.CallId, out CoreCallState? state)
            && state.Codecs.TryGetValue(new MediaCodecKey(media.StreamId, media.Packet.PayloadType), out SolleVia.DataAgent.ConnectorContracts.SipRec.SipRecCodec? codec)
            ? codec
            : new SolleVia.DataAgent.ConnectorContracts.SipRec.SipRecCodec(media.Packet.PayloadType, name: null, clockRate: null, channels: null);
    }

    private SolleVia.DataAgent.ConnectorContracts.SipRec.SipRecCallSnapshot MapSnapshot(SipRecCallSnapshot snapshot)
    {
        // The exception thrown here is caught in OnObservationAsync, so a snapshot without
        // signaling data publishes nothing for that observation.
        SipRecSignalingInfo signaling = snapshot.Signaling
            ?? throw new InvalidOperationException($"SIPREC Core snapshot for CallId '{snapshot.CallId}' did not include signaling routing data.");
        SolleVia.DataAgent.ConnectorContracts.SipRec.SipRecCallParticipant[] participants = snapshot.Participants
            .Select(MapParticipant)
            .ToArray();
        SolleVia.DataAgent.ConnectorContracts.SipRec.SipRecCallMediaStream[] streams = snapshot.MediaStreams
            .Select(MapStream)
            .ToArray();

        return new SolleVia.DataAgent.ConnectorContracts.SipRec.SipRecCallSnapshot(
            snapshot.CallId,
            snapshot.StartedAt,
            new SolleVia.DataAgent.ConnectorContracts.SipRec.SipRecTenantRouting(
                signaling.SourceAddress.ToString(),
                checked((ushort)signaling.SourcePort),
                signaling.RequestUriHost,
                snapshot.TenantId),
            snapshot.MetadataCompleteness switch
            {
                CoreMetadataCompleteness.Complete => SolleVia.DataAgent.ConnectorContracts.SipRec.SipRecMetadataMode.Complete,
                _ => SolleVia.DataAgent.ConnectorContracts.SipRec.SipRecMetadataMode.Partial,
            },
            participants,
            streams,
            nenaIdentifiers: FindNenaIdentifiers(participants),
            recordedMediaId: snapshot.RecordedMediaId,
            xCallId: snapshot.XCallId)
        {
            // Direction is set in an object initializer, not the constructor; any direction other
            // than Inbound or Outbound becomes Unknown.
            Direction = snapshot.Direction switch
            {
                CoreCallDirection.Inbound => SolleVia.DataAgent.ConnectorContracts.SipRec.SipRecCallDirection.Inbound,
                CoreCallDirection.Outbound => SolleVia.DataAgent.ConnectorContracts.SipRec.SipRecCallDirection.Outbound,
                _ => SolleVia.DataAgent.ConnectorContracts.SipRec.SipRecCallDirection.Unknown,
            },
        };
    }

    private static SolleVia.DataAgent.ConnectorContracts.SipRec.SipRecCallParticipant MapParticipant(SipRecCallParticipant participant)
        => new(
            participant.ParticipantId,
            MapRole(participant.Role),
            participant.Aor,
            participant.DisplayName,
            participant.Metadata);

    private static SolleVia.DataAgent.ConnectorContracts.SipRec.SipRecCallMediaStream MapStream(SipRecCallMediaStream stream)
        => new(
            stream.StreamId,
            stream.SessionId,
            stream.Label,
            stream.ParticipantId,
            MapRole(stream.ParticipantRole),
            stream.AdvertisedEndpoints.Select(MapEndpoint),
            stream.Codecs.Select(MapCodec),
            stream.MediaType,
            stream.IsActive);

    private static SolleVia.DataAgent.ConnectorContracts.SipRec.SipRecMediaEndpoint MapEndpoint(SipRecMediaEndpoint endpoint)
        => new(endpoint.Address.ToString(), checked((ushort)endpoint.Port), MapDirection(endpoint.Direction));

    private static SolleVia.DataAgent.ConnectorContracts.SipRec.SipRecCodec MapCodec(SipRecCodec codec)
        => new(codec.PayloadType, codec.Name, codec.ClockRate, codec.Channels);

    /// <summary>
    /// Scans participants in order and, within each, their metadata pairs, matching key names
    /// without regard to case. The first value seen for each key wins. Example: participant A has
    /// nena_call_id=X and participant B has NENA_CALL_ID=Y plus nena_incident_id=Z, which gives (X,
    /// Z). The result is null only when neither key is found; otherwise either field may still be
    /// null.
    /// </summary>
    private static SolleVia.DataAgent.ConnectorContracts.SipRec.SipRecNenaIdentifiers? FindNenaIdentifiers(
        IEnumerable<SolleVia.DataAgent.ConnectorContracts.SipRec.SipRecCallParticipant> participants)
    {
        string? callId = null;
        string? incidentId = null;

        foreach (SolleVia.DataAgent.ConnectorContracts.SipRec.SipRecCallParticipant participant in participants)
        {
            foreach (var (key, value) in participant.ExtensionMetadata)
            {
                // The null check on callId makes later duplicates of the key fall through to the
                // incident-id test, which they fail, so they are ignored.
                if (string.Equals(key, "nena_call_id", StringComparison.OrdinalIgnoreCase) && callId is null)
                {
                    callId = value;
                }
                else if (string.Equals(key, "nena_incident_id", StringComparison.OrdinalIgnoreCase) && incidentId is null)
                {
                    incidentId = value;
                }
            }
        }

        return callId is null && incidentId is null
            ? null
            : new SolleVia.DataAgent.ConnectorContracts.SipRec.SipRecNenaIdentifiers(callId, incidentId);
    }

    /// <summary>
    /// MetadataChanged is renamed to MetadataEnriched, and any unlisted update kind becomes Other.
    /// </summary>
    private static SolleVia.DataAgent.ConnectorContracts.SipRec.SipRecCallUpdateKind MapUpdateKind(CoreCallUpdateKind kind)
        => kind switch
        {
            CoreCallUpdateKind.Reinvite => SolleVia.DataAgent.ConnectorContracts.SipRec.SipRecCallUpdateKind.Reinvite,
            CoreCallUpdateKind.MediaChanged => SolleVia.DataAgent.ConnectorContracts.SipRec.SipRecCallUpdateKind.MediaChanged,
            CoreCallUpdateKind.MetadataChanged => SolleVia.DataAgent.ConnectorContracts.SipRec.SipRecCallUpdateKind.MetadataEnriched,
            _ => SolleVia.DataAgent.ConnectorContracts.SipRec.SipRecCallUpdateKind.Other,
        };

    /// <summary>
    /// ServerStopping becomes ConnectorShutdown; any reason other than Bye, Timeout or
    /// ServerStopping is reported as Error.
    /// </summary>
    private static SolleVia.DataAgent.ConnectorContracts.SipRec.SipRecCallEndReason MapEndReason(CoreCallEndReason reason)
        => reason switch
        {
            CoreCallEndReason.Bye => SolleVia.DataAgent.ConnectorContracts.SipRec.SipRecCallEndReason.Bye,
            CoreCallEndReason.Timeout => SolleVia.DataAgent.ConnectorContracts.SipRec.SipRecCallEndReason.Timeout,
            CoreCallEndReason.ServerStopping => SolleVia.DataAgent.ConnectorContracts.SipRec.SipRecCallEndReason.ConnectorShutdown,
            _ => SolleVia.DataAgent.ConnectorContracts.SipRec.SipRecCallEndReason.Error,
        };

    private static SolleVia.DataAgent.ConnectorContracts.SipRec.SipRecParticipantRole MapRole(CoreParticipantRole role)
        => role switch
        {
            CoreParticipantRole.Caller => SolleVia.DataAgent.ConnectorContracts.SipRec.SipRecParticipantRole.Caller,
            CoreParticipantRole.CallTaker => SolleVia.DataAgent.ConnectorContracts.SipRec.SipRecParticipantRole.CallTaker,
            _ => SolleVia.DataAgent.ConnectorContracts.SipRec.SipRecParticipantRole.Unknown,
        };

    private static SolleVia.DataAgent.ConnectorContracts.SipRec.SipRecMediaDirection MapDirection(CoreMediaDirection direction)
        => direction switch
        {
            CoreMediaDirection.SendReceive => SolleVia.DataAgent.ConnectorContracts.SipRec.SipRecMediaDirection.SendReceive,
            CoreMediaDirection.SendOnly => SolleVia.DataAgent.ConnectorContracts.SipRec.SipRecMediaDirection.SendOnly,
            CoreMediaDirection.ReceiveOnly => SolleVia.DataAgent.ConnectorContracts.SipRec.SipRecMediaDirection.ReceiveOnly,
            _ => SolleVia.DataAgent.ConnectorContracts.SipRec.SipRecMediaDirection.Unknown,
        };

    public void Dispose()
    {
        // Only the first caller sees 0 back from the exchange. It disposes the dispatcher and then
        // clears the tracked calls.
        if (Interlocked.Exchange(ref _disposed, 1) == 0)
        {
            _directDispatcher.Dispose();
            _calls.Clear();
        }
    }

    /// <summary>
    /// Record-struct value equality lets a freshly built key match one stored by
    /// CoreCallState.Create.
    /// </summary>
    private readonly record struct MediaCodecKey(string StreamId, byte PayloadType);

    /// <summary>
    /// An immutable, per-snapshot codec table for a call; updates replace the whole instance rather
    /// than changing it.
    /// </summary>
    private sealed class CoreCallState
    {
        private CoreCallState(IReadOnlyDictionary<MediaCodecKey, SolleVia.DataAgent.ConnectorContracts.SipRec.SipRecCodec> codecs)
        {
            Codecs = codecs;
        }

        internal IReadOnlyDictionary<MediaCodecKey, SolleVia.DataAgent.ConnectorContracts.SipRec.SipRecCodec> Codecs { get; }

        internal static CoreCallState Create(SipRecCallSnapshot snapshot)
        {
            var codecs = new Dictionary<MediaCodecKey, SolleVia.DataAgent.ConnectorContracts.SipRec.SipRecCodec>();
            foreach (SipRecCallMediaStream stream in snapshot.MediaStreams)
            {
                foreach (SipRecCodec codec in stream.Codecs)
                {
                    // Add throws if one stream lists the same payload type twice. The exception
                    // reaches OnObservationAsync's catch, so that opened or updated observation is
                    // neither stored nor published.
                    codecs.Add(new MediaCodecKey(stream.StreamId, codec.PayloadType), MapCodec(codec));
                }
            }

            return new CoreCallState(codecs);
        }
    }
}
