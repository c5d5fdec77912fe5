/*
 * Turns a SIPREC session, or a synthetic call context, into capture-style SIP packets: an INVITE
 * and its response to start a call, or a BYE and its 200 OK to end one. The session messages come
 * as text from the injected dialog builder, while the BYE pair is written here. Each message is
 * parsed into a SIP message buffer and wrapped with a capture timestamp, metadata and connection
 * info. When the caller gives no connection info, or gives it with a blank address or a zero port,
 * a fallback source and a fixed synthetic destination on port 5060 are used instead. Either pair
 * is returned whole or as an empty list, never as a single packet.
 */
using System.Net;
using System.Text;
using SolleVia.Sipy.Core.Net;
using SolleVia.Sipy.Core.SIP;
using Microsoft.Extensions.Logging;
using SIPSorcery.SIP;

namespace SolleVia.Sipy.Core.SipRec;

public sealed class SipRecPacketBuilder : ISipRecPacketBuilder
{
    /// <summary>
    /// Key under which a participant's trimmed ParticipantId is stored in its metadata. It replaces
    /// any ExtensionData entry with the same key in any letter case.
    /// </summary>
    private const string SipRecAorMetadataKey = "siprec_aor";
    private readonly ISipRecDialogBuilder _dialogBuilder;
    private readonly ILogger<SipRecPacketBuilder>? _logger;
    /// <summary>
    /// Static, so every builder instance draws packet ids from one counter. Interlocked keeps the
    /// ids distinct when packets are built at the same time on several threads.
    /// </summary>
    private static int _nextId;
    private readonly IPAddress _syntheticDestinationIpAddress;
    private readonly IPAddress _fallbackSourceIpAddress;
    private const int DefaultSipPort = 5060;
    private const string DefaultFallbackSourceIpAddress = "10.255.255.100";
    private const string DestinationIpAddress = "10.255.255.200";

    public SipRecPacketBuilder(
        ISipRecDialogBuilder dialogBuilder,
        ILogger<SipRecPacketBuilder>? logger = null,
        string? fallbackSourceIpAddress = null)
    {
        _dialogBuilder = dialogBuilder;
        _logger = logger;
        // The fallback is resolved once here, so a bad configured value is logged only once, not
        // once per packet.
        _fallbackSourceIpAddress = ResolveFallbackSourceIpAddress(fallbackSourceIpAddress, logger);
        _syntheticDestinationIpAddress = IPAddress.Parse(DestinationIpAddress);
    }

    private static IPAddress ResolveFallbackSourceIpAddress(string? fallbackSourceIpAddress, ILogger<SipRecPacketBuilder>? logger)
    {
        if (string.IsNullOrWhiteSpace(fallbackSourceIpAddress))
        {
            return IPAddress.Parse(DefaultFallbackSourceIpAddress);
        }

        if (!IPAddress.TryParse(fallbackSourceIpAddress.Trim(), out var parsed))
        {
            logger?.LogWarning(
                "SIPREC: configured fallback source IP '{Value}' is not a valid IP address; using the built-in default {Default}.",
                fallbackSourceIpAddress,
                DefaultFallbackSourceIpAddress);

            return IPAddress.Parse(DefaultFallbackSourceIpAddress);
        }

        logger?.LogInformation(
            "SIPREC: fallback source IP configured as {FallbackSourceIp}; applied only to synthetic packets that carry no real source.",
            parsed);

        return parsed;
    }


    public IReadOnlyList<SIPPacket> BuildPackets(
        SipRecSession session,
        string offerSdp,
        string? answerSdp = null,
        DateTimeOffset? timestamp = null,
        IReadOnlyDictionary<string, string>? sessionMetadata = null,
        PacketConnectionInfo? sourceConnection = null)
    {
        // The dialog carries the INVITE text, the response text and the active audio stream count
        // that both packets record.
        var sipDialog = _dialogBuilder.BuildDialog(session, offerSdp, answerSdp);
        // One timestamp is taken and shared, so the INVITE and its response carry the same capture
        // time.
        var packetDateTime = timestamp ?? DateTimeOffset.UtcNow;

        IReadOnlyList<IReadOnlyDictionary<string, string>>? participantMetadata = null;
        // The per-participant list is built only when at least one participant has extension data
        // or an id; otherwise it stays null. When built, it has one dictionary per participant in
        // the same order, and a participant with neither gets an empty dictionary.
        if (session.Participants.Any(participant =>
            participant.ExtensionData is { Count: > 0 } || !string.IsNullOrWhiteSpace(participant.ParticipantId)))
        {
            participantMetadata = session.Participants.Select(participant =>
            {
                // The copy uses a case-insensitive comparer, so later lookups and the siprec_aor
                // write ignore letter case.
                var metadata = participant.ExtensionData is { Count: > 0 }
                    ? new Dictionary<string, string>(participant.ExtensionData, StringComparer.OrdinalIgnoreCase)
                    : new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

                if (!string.IsNullOrWhiteSpace(participant.ParticipantId))
                {
                    metadata[SipRecAorMetadataKey] = participant.ParticipantId.Trim();
                }

                return (IReadOnlyDictionary<string, string>)metadata;
            }).ToList();
        }

        // Only the INVITE packet gets participant and session metadata. Both packets get the raw
        // session metadata and the stream count.
        var invitePacket = CreatePacket(sipDialog.InviteMessage, session.RawMetadata, packetDateTime,
            sourceConnection,
            participantMetadata,
            sessionMetadata,
            session.CallId,
            sipRecActiveAudioStreamCount: sipDialog.ActiveAudioStreamCount);
        var okPacket = CreatePacket(sipDialog.ResponseMessage, session.RawMetadata, packetDateTime,
            sourceConnection,
            callId: session.CallId,
            sipRecActiveAudioStreamCount: sipDialog.ActiveAudioStreamCount);
        // If either message fails to parse, nothing is returned, so callers never see an INVITE
        // without its response.
        if (invitePacket is null || okPacket is null)
        {
            _logger?.LogError("SIPREC: Failed to build SIP packets.");
            return Array.Empty<SIPPacket>();
        }

        return [invitePacket, okPacket];
    }

    public IReadOnlyList<SIPPacket> BuildByePackets(
        SipRecSyntheticCallContext context,
        DateTimeOffset? timestamp = null,
        PacketConnectionInfo? sourceConnection = null)
    {
        var packetDateTime = timestamp ?? DateTimeOffset.UtcNow;
        var byeMessages = BuildByeMessage(context);

        // BuildByeMessage always returns two messages here, but the count is checked before the
        // indexes are read.
        if (byeMessages.Count < 2)
        {
            _logger?.LogError("SIPREC: BuildByeMessage did not return the expected BYE and OK.");
            return Array.Empty<SIPPacket>();
        }

        // BYE packets carry no SIPREC metadata, participant metadata or stream count; the call id
        // is passed only for the connection log messages.
        var byePacket = CreatePacket(byeMessages[0], null, packetDateTime, sourceConnection, callId: context.CallId);
        var byeOkPacket = CreatePacket(byeMessages[1], null, packetDateTime, sourceConnection, callId: context.CallId);
        if (byePacket is null || byeOkPacket is null)
        {
            _logger?.LogError("SIPREC: Failed to build synthetic BYE packets.");
            return Array.Empty<SIPPacket>();
        }

        return [byePacket, byeOkPacket];
    }

    /// <summary>
    /// Parses the text as UTF-8 and wraps it with its connection info. Any exception from parsing
    /// or building is logged and turned into null, so the caller decides what to do with a failed
    /// pair. A parse failure throws before BuildConnectionInfo runs, so it uses up no id.
    /// </summary>
    private SIPPacket? CreatePacket(
        string message,
        string? metadata,
        DateTimeOffset timestamp,
        PacketConnectionInfo? sourceConnection = null,
        IReadOnlyList<IReadOnlyDictionary<string, string>>? participantMetadata = null,
        IReadOnlyDictionary<string, string>? sessionMetadata = null,
        string? callId = null,
        int? sipRecActiveAudioStreamCount = null)
    {
        try
        {
            var sipMessageBuffer = SIPMessageBuffer.ParseSIPMessage(message, Encoding.UTF8, Encoding.UTF8, null, null);
            var connectionInfo = BuildConnectionInfo(sourceConnection, callId);

            return new SIPPacket
            {
                Packet = sipMessageBuffer,
                ConnectionInfo = connectionInfo,
                CaptureTimestamp = timestamp,
                SipRecMetadata = metadata,
                ParticipantMetadata = participantMetadata,
                SessionMetadata = sessionMetadata,
                SipRecActiveAudioStreamCount = sipRecActiveAudioStreamCount
            };
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "SIPREC: Failed to build SIP packet.");
        }

        return null;
    }

    private PacketConnectionInfo BuildConnectionInfo(PacketConnectionInfo? sourceConnection, string? callId)
    {
        // An id is taken on every call, whichever branch follows, so each packet gets its own id.
        var id = (uint)Interlocked.Increment(ref _nextId);

        // A new object is made rather than reusing the caller's, so the per-packet id is set
        // without changing the caller's connection info.
        if (IsUsable(sourceConnection))
        {
            return new PacketConnectionInfo
            {
                SourceIPAddress = sourceConnection!.SourceIPAddress,
                SourcePort = sourceConnection.SourcePort,
                DestinationIPAddress = sourceConnection.DestinationIPAddress,
                DestinationPort = sourceConnection.DestinationPort,
                Id = id
            };
        }

        // Incomplete info is logged as a warning and missing info only at debug level, since a
        // null connection is the expected case for synthetic packets.
        if (sourceConnection is not null)
        {
            _logger?.LogWarning(
                "SIPREC: source connection info for CallId {CallId} is incomplete (Source={SourceIp}:{SourcePort}, Destination={DestinationIp}:{DestinationPort}); falling back to source {FallbackSourceIp}.",
                callId ?? "<unknown>",
                sourceConnection.SourceIPAddress,
                sourceConnection.SourcePort,
                sourceConnection.DestinationIPAddress,
                sourceConnection.DestinationPort,
                _fallbackSourceIpAddress);
        }
        else
        {
            _logger?.LogDebug(
                "SIPREC: no source connection info supplied for CallId {CallId}; using fallback source {FallbackSourceIp}.",
                callId ?? "<unknown>",
                _fallbackSourceIpAddress);
        }

        // No usable source connection info: use the configured fallback source IP and the synthetic destination.
        return new PacketConnectionInfo
        {
            SourceIPAddress = _fallbackSourceIpAddress.ToString(),
            SourcePort = DefaultSipPort,
            DestinationIPAddress = _syntheticDestinationIpAddress.ToString(),
            DestinationPort = DefaultSipPort,
            Id = id
        };
    }

    private static bool IsUsable(PacketConnectionInfo? connection)
    {
        return connection is not null
               && !string.IsNullOrWhiteSpace(connection.SourceIPAddress)
               && !string.IsNullOrWhiteSpace(connection.DestinationIPAddress)
               && connection.SourcePort != 0
               && connection.DestinationPort != 0;
    }

    /// <summary>
    /// Returns the BYE first and the 200 OK second, the order BuildByePackets reads them by index.
    /// Both messages share one Via string, so the response carries the same fresh branch as the
    /// request it answers.
    /// </summary>
    private static IReadOnlyList<string> BuildByeMessage(SipRecSyntheticCallContext context)
    {
        var byeBuilder = new StringBuilder();
        var okBuilder = new StringBuilder();

        var viaHeader = $"Via: SIP/2.0/UDP siprec.local;branch={Guid.NewGuid():N}\r\n";
        var fromHeader = $"From: \"{context.FromDisplay}\" <{context.FromUri}>;tag={context.FromTag}\r\n";
        var toHeader = $"To: \"{context.ToDisplay}\" <{context.ToUri}>;tag={context.ToTag}\r\n";
        var callIdHeader = $"Call-ID: {context.CallId}\r\n";
        var cseqHeader = $"CSeq: 2 BYE\r\n";
        // The extra CRLF ends the header section, so neither message has a body.
        var contentLengthHeader = "Content-Length: 0\r\n\r\n";

        byeBuilder.Append("BYE ");
        // The request-URI is the To party's URI, so the BYE is addressed to the To side of the
        // dialog.
        byeBuilder.Append(context.ToUri);
        byeBuilder.Append(" SIP/2.0\r\n");
        byeBuilder.Append(viaHeader);
        byeBuilder.Append("Max-Forwards: 70\r\n");
        byeBuilder.Append(fromHeader);
        byeBuilder.Append(toHeader);
        byeBuilder.Append(callIdHeader);
        byeBuilder.Append(cseqHeader);
        byeBuilder.Append(contentLengthHeader);

        // The response repeats the request's Via, From, To, Call-ID and CSeq but has no
        // Max-Forwards, a header that belongs only in requests.
        okBuilder.Append("SIP/2.0 200 OK\r\n");
        okBuilder.Append(viaHeader);
        okBuilder.Append(fromHeader);
        okBuilder.Append(toHeader);
        okBuilder.Append(callIdHeader);
        okBuilder.Append(cseqHeader);
        okBuilder.Append(contentLengthHeader);

        return [byeBuilder.ToString(), okBuilder.ToString()];
    }
}
