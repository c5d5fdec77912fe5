/*
 * Translates the connector's SIPREC ingress contracts into the matching Sipy core contract types,
 * so that events, media frames and call snapshots can pass from the connector layer into the core.
 * The public ToCore overloads build each core record field by field. They hand nested values to
 * the private Map helpers, which handle participants, streams, endpoints, codecs and enum values.
 * Enum helpers match members by name, and any unlisted value falls back to a core Unknown, Other
 * or Error member instead of throwing. The call-event overload is the one place that throws, and
 * it does so for an event subtype it does not recognise.
 */
using System;
using System.Linq;
using SolleVia.Sipy.Core.SipRec.Contracts;
using Contracts = SolleVia.Sipy.Core.SipRec.Contracts;
using ConnectorContracts = SolleVia.DataAgent.ConnectorContracts;

namespace ObmeNo.Connectors.SIPY.Services;

internal static class SipRecIngressCoreMapper
{
    /// <summary>
    /// Passes the signaling source address and port, the request-URI host and the tenant id
    /// straight through, in the positional order of the core record's constructor.
    /// </summary>
    public static SipRecTenantRouting ToCore(ConnectorContracts.SipRec.SipRecTenantRouting routing) =>
        new(routing.SignalingSourceIpAddress, routing.SignalingSourcePort, routing.RequestUriHost, routing.TenantId);

    /// <summary>
    /// Maps the shared Call payload first and then picks the core event type from the runtime
    /// subtype. Opened carries no sequence, while Updated and Ended carry their sequence and map
    /// their kind or reason through the helpers below.
    /// </summary>
    public static SipRecCallEvent ToCore(ConnectorContracts.SipRec.SipRecCallEvent callEvent)
    {
        var call = ToCore(callEvent.Call);
        // A subtype other than the three listed throws ArgumentOutOfRangeException, after the Call
        // payload has already been mapped.
        return callEvent switch
        {
            ConnectorContracts.SipRec.SipRecCallOpened opened => new SipRecCallOpened(call, opened.OccurredAt),
            ConnectorContracts.SipRec.SipRecCallUpdated updated => new SipRecCallUpdated(
                call,
                updated.Sequence,
                updated.OccurredAt,
                MapUpdateKind(updated.UpdateKind)),
            ConnectorContracts.SipRec.SipRecCallEnded ended => new SipRecCallEnded(
                call,
                ended.Sequence,
                ended.OccurredAt,
                MapEndReason(ended.Reason),
                ended.Detail),
            _ => throw new ArgumentOutOfRangeException(nameof(callEvent))
        };
    }

    /// <summary>
    /// Builds a core media frame by running the participant role, both endpoints and the codec
    /// through the helpers, and passing the RTP header fields and payload into a new
    /// SipRecRtpPacketInfo.
    /// </summary>
    public static SipRecMediaFrame ToCore(ConnectorContracts.SipRec.SipRecMediaFrame frame) =>
        new(
            frame.CallId,
            frame.StreamId,
            frame.ParticipantId,
            MapRole(frame.ParticipantRole),
            MapEndpoint(frame.SourceEndpoint),
            MapEndpoint(frame.DestinationEndpoint),
            MapCodec(frame.Codec),
            new SipRecRtpPacketInfo(
                frame.Packet.PayloadType,
                frame.Packet.SequenceNumber,
                frame.Packet.Timestamp,
                frame.Packet.SynchronizationSource,
                frame.Packet.Marker,
                frame.Packet.Payload),
            frame.OccurredAt);

    /// <summary>
    /// Metadata mode maps only Complete to Complete, and every other value becomes Partial.
    /// Participants and streams go through LINQ Select, so their mapping runs when those sequences
    /// are enumerated. Missing NENA identifiers stay null. Direction is set in an object
    /// initializer, and anything but Inbound or Outbound becomes Unknown.
    /// </summary>
    public static SipRecCallSnapshot ToCore(ConnectorContracts.SipRec.SipRecCallSnapshot snapshot) =>
        new(
            snapshot.CallId,
            snapshot.StartedAt,
            ToCore(snapshot.TenantRouting),
            snapshot.MetadataMode == ConnectorContracts.SipRec.SipRecMetadataMode.Complete
                ? Contracts.SipRecMetadataMode.Complete
                : Contracts.SipRecMetadataMode.Partial,
            snapshot.Participants.Select(MapParticipant),
            snapshot.MediaStreams.Select(MapStream),
            snapshot.NenaIdentifiers is null
                ? null
                : new SipRecNenaIdentifiers(snapshot.NenaIdentifiers.CallId, snapshot.NenaIdentifiers.IncidentId),
            snapshot.RecordedMediaId,
            snapshot.BusinessMetadata,
            snapshot.XCallId)
        {
            Direction = snapshot.Direction switch
            {
                ConnectorContracts.SipRec.SipRecCallDirection.Inbound => Contracts.SipRecCallDirection.Inbound,
                ConnectorContracts.SipRec.SipRecCallDirection.Outbound => Contracts.SipRecCallDirection.Outbound,
                _ => Contracts.SipRecCallDirection.Unknown
            }
        };

    /// <summary>
    /// Passes the participant's identity fields and extension metadata through and translates only
    /// the role.
    /// </summary>
    private static Contracts.SipRecCallParticipant MapParticipant(ConnectorContracts.SipRec.SipRecCallParticipant participant) =>
        new(participant.ParticipantId, MapRole(participant.Role), participant.NameId, participant.DisplayName, participant.ExtensionMetadata);

    /// <summary>
    /// Advertised endpoints and codecs are mapped through MapEndpoint and MapCodec with Select, and
    /// the other stream fields pass through unchanged.
    /// </summary>
    private static Contracts.SipRecCallMediaStream MapStream(ConnectorContracts.SipRec.SipRecCallMediaStream stream) =>
        new(
            stream.StreamId,
            stream.SessionId,
            stream.Label,
            stream.ParticipantId,
            MapRole(stream.ParticipantRole),
            stream.AdvertisedEndpoints.Select(MapEndpoint),
            stream.Codecs.Select(MapCodec),
            stream.MediaType,
            stream.IsActive);

    /// <summary>
    /// Any direction value other than SendOnly, ReceiveOnly or SendReceive becomes Unknown.
    /// </summary>
    private static Contracts.SipRecMediaEndpoint MapEndpoint(ConnectorContracts.SipRec.SipRecMediaEndpoint endpoint) =>
        new(
            endpoint.IpAddress,
            endpoint.Port,
            endpoint.Direction switch
            {
                ConnectorContracts.SipRec.SipRecMediaDirection.SendOnly => Contracts.SipRecMediaDirection.SendOnly,
                ConnectorContracts.SipRec.SipRecMediaDirection.ReceiveOnly => Contracts.SipRecMediaDirection.ReceiveOnly,
                ConnectorContracts.SipRec.SipRecMediaDirection.SendReceive => Contracts.SipRecMediaDirection.SendReceive,
                _ => Contracts.SipRecMediaDirection.Unknown
            });

    /// <summary>
    /// Codec fields map one to one, with no check on payload type, clock rate or channel count
    /// here.
    /// </summary>
    private static Contracts.SipRecCodec MapCodec(ConnectorContracts.SipRec.SipRecCodec codec) =>
        new(codec.PayloadType, codec.Name, codec.ClockRate, codec.Channels);

    /// <summary>
    /// Unlisted roles become Unknown, so an unrecognised connector role does not fail the mapping.
    /// </summary>
    private static Contracts.SipRecParticipantRole MapRole(ConnectorContracts.SipRec.SipRecParticipantRole role) =>
        role switch
        {
            ConnectorContracts.SipRec.SipRecParticipantRole.Caller => Contracts.SipRecParticipantRole.Caller,
            ConnectorContracts.SipRec.SipRecParticipantRole.CallTaker => Contracts.SipRecParticipantRole.CallTaker,
            ConnectorContracts.SipRec.SipRecParticipantRole.Supervisor => Contracts.SipRecParticipantRole.Supervisor,
            ConnectorContracts.SipRec.SipRecParticipantRole.ConferencedParty => Contracts.SipRecParticipantRole.ConferencedParty,
            _ => Contracts.SipRecParticipantRole.Unknown
        };

    /// <summary>
    /// Any update kind not listed becomes Other.
    /// </summary>
    private static Contracts.SipRecCallUpdateKind MapUpdateKind(ConnectorContracts.SipRec.SipRecCallUpdateKind kind) =>
        kind switch
        {
            ConnectorContracts.SipRec.SipRecCallUpdateKind.Reinvite => Contracts.SipRecCallUpdateKind.Reinvite,
            ConnectorContracts.SipRec.SipRecCallUpdateKind.MetadataEnriched => Contracts.SipRecCallUpdateKind.MetadataEnriched,
            ConnectorContracts.SipRec.SipRecCallUpdateKind.ParticipantsChanged => Contracts.SipRecCallUpdateKind.ParticipantsChanged,
            ConnectorContracts.SipRec.SipRecCallUpdateKind.MediaChanged => Contracts.SipRecCallUpdateKind.MediaChanged,
            _ => Contracts.SipRecCallUpdateKind.Other
        };

    /// <summary>
    /// Any unlisted end reason is reported as Error, because this mapping has no Unknown member.
    /// </summary>
    private static Contracts.SipRecCallEndReason MapEndReason(ConnectorContracts.SipRec.SipRecCallEndReason reason) =>
        reason switch
        {
            ConnectorContracts.SipRec.SipRecCallEndReason.Bye => Contracts.SipRecCallEndReason.Bye,
            ConnectorContracts.SipRec.SipRecCallEndReason.Timeout => Contracts.SipRecCallEndReason.Timeout,
            ConnectorContracts.SipRec.SipRecCallEndReason.ConnectorShutdown => Contracts.SipRecCallEndReason.ConnectorShutdown,
            _ => Contracts.SipRecCallEndReason.Error
        };
}
