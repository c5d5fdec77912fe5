/*
 * Defines the immutable contract for one captured RTP packet in a SIP recording stream.
 * SipRecRtpPacketInfo holds the RTP header fields and the payload, and SipRecMediaFrame wraps that
 * packet with call, stream, participant, endpoint and codec data. Both constructors validate their
 * arguments before storing them, so a constructed frame's codec and packet share one payload type.
 * The frame's idempotency key is derived from call, stream and RTP identity fields.
 */
using System;
using System.Buffers;

namespace SolleVia.DataAgent.ConnectorContracts.SipRec
{
    public sealed record SipRecRtpPacketInfo
    {
        public SipRecRtpPacketInfo(byte payloadType, ushort sequenceNumber, uint timestamp, uint synchronizationSource, bool marker, ReadOnlyMemory<byte> payload)
        {
            // RTP carries the payload type in 7 bits, so only 0–127 are accepted, and SipRecCodec
            // applies the same bound.
            if (payloadType > 127) throw new ArgumentOutOfRangeException(nameof(payloadType));
            PayloadType = payloadType;
            SequenceNumber = sequenceNumber;
            Timestamp = timestamp;
            SynchronizationSource = synchronizationSource;
            Marker = marker;
            // ToArray copies the bytes, so later writes to the caller's buffer do not alter the
            // stored payload.
            Payload = payload.ToArray();
        }

        public byte PayloadType { get; }
        public ushort SequenceNumber { get; }
        public uint Timestamp { get; }
        public uint SynchronizationSource { get; }
        public bool Marker { get; }
        public ReadOnlyMemory<byte> Payload { get; }
    }

    public sealed record SipRecMediaFrame : SipRecIngressMessage
    {
        public SipRecMediaFrame(
            string callId,
            string streamId,
            string participantId,
            SipRecParticipantRole participantRole,
            SipRecMediaEndpoint sourceEndpoint,
            SipRecMediaEndpoint destinationEndpoint,
            SipRecCodec codec,
            SipRecRtpPacketInfo packet,
            DateTimeOffset capturedAt,
            int contractVersion = 1)
            : base(contractVersion, capturedAt)
        {
            CallId = SipRecContractGuard.Required(callId, nameof(callId));
            StreamId = SipRecContractGuard.Required(streamId, nameof(streamId));
            ParticipantId = SipRecContractGuard.Optional(participantId);
            // Enum.IsDefined rejects numeric casts that have no named member, such as
            // (SipRecParticipantRole)99.
            if (!Enum.IsDefined(participantRole)) throw new ArgumentOutOfRangeException(nameof(participantRole));
            ArgumentNullException.ThrowIfNull(sourceEndpoint);
            ArgumentNullException.ThrowIfNull(destinationEndpoint);
            ArgumentNullException.ThrowIfNull(codec);
            ArgumentNullException.ThrowIfNull(packet);
            // The codec and the packet header must agree: codec type 0 with a packet of type 8
            // throws, and the error names codec as the bad argument.
            if (codec.PayloadType != packet.PayloadType)
                throw new ArgumentException("Codec and RTP payload types must match.", nameof(codec));
            ParticipantRole = participantRole;
            SourceEndpoint = sourceEndpoint;
            DestinationEndpoint = destinationEndpoint;
            Codec = codec;
            Packet = packet;
        }

        public string CallId { get; }
        public string StreamId { get; }
        public string ParticipantId { get; }
        public SipRecParticipantRole ParticipantRole { get; }
        public SipRecMediaEndpoint SourceEndpoint { get; }
        public SipRecMediaEndpoint DestinationEndpoint { get; }
        public SipRecCodec Codec { get; }
        public SipRecRtpPacketInfo Packet { get; }
        /// <summary>
        /// The key is built anew on each read from CallId, StreamId, SSRC, sequence number and RTP
        /// timestamp, so a packet resent with the same five values yields a key from identical
        /// parts.
        /// </summary>
        public SipRecMediaFrameKey IdempotencyKey => new(
            CallId, StreamId, Packet.SynchronizationSource, Packet.SequenceNumber, Packet.Timestamp);
        public override SipRecIngressMessageKind Kind => SipRecIngressMessageKind.MediaFrame;
    }
}
