// Part of the SIPSorcery stand-in: SDP, RTP packets, the RTP channel, the user agent shell,
// the local-address lookup and the static payload types.
using System.Buffers.Binary;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using SIPSorcery.SIP;

namespace SIPSorceryMedia.Abstractions
{
    /// <summary>The static RTP payload types (RFC 3551).</summary>
    public enum SDPWellKnownMediaFormatsEnum
    {
        PCMU = 0,
        GSM = 3,
        G723 = 4,
        DVI4 = 5,
        DVI4_16K = 6,
        LPC = 7,
        PCMA = 8,
        G722 = 9,
        L16_2 = 10,
        L16 = 11,
        QCELP = 12,
        CN = 13,
        MPA = 14,
        G728 = 15,
        DVI4_11K = 16,
        DVI4_22K = 17,
        G729 = 18,
    }
}

namespace SIPSorcery.Sys
{
    public static class NetServices
    {
        /// <summary>The local address the OS would use to reach the remote address (no packet is sent).</summary>
        public static IPAddress GetLocalAddressForRemote(IPAddress remote)
        {
            if (IPAddress.IsLoopback(remote)) return remote;
            using var socket = new Socket(remote.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
            socket.Connect(remote, 9);
            return ((IPEndPoint)socket.LocalEndPoint!).Address;
        }
    }
}

namespace SIPSorcery.SIP.App
{
    /// <summary>User agent shell: the project keeps one beside its transport and only disposes it.</summary>
    public class SIPUserAgent : IDisposable
    {
        public SIPUserAgent(SIPTransport transport, SIPEndPoint? outboundProxy, bool isServer, object? answerSdp)
        {
            Transport = transport;
            IsServer = isServer;
        }

        public SIPTransport Transport { get; }
        public bool IsServer { get; }

        public void Dispose() => GC.SuppressFinalize(this);
    }
}

namespace SIPSorcery.Net
{
    public enum SDPMediaTypesEnum
    {
        invalid = 0,
        audio = 1,
        video = 2,
        application = 3,
        data = 4,
        control = 5,
        image = 6,
        message = 7,
        text = 8,
    }

    public class SDPConnectionInformation
    {
        public string ConnectionNetworkType { get; set; } = "IN";
        public string ConnectionAddressType { get; set; } = "IP4";
        public string ConnectionAddress { get; set; } = string.Empty;

        public static SDPConnectionInformation Parse(string value)
        {
            // c=IN IP4 192.0.2.1[/ttl]
            var parts = value.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 3) throw new FormatException("Malformed SDP connection line: " + value);
            return new SDPConnectionInformation
            {
                ConnectionNetworkType = parts[0],
                ConnectionAddressType = parts[1],
                ConnectionAddress = parts[2].Split('/')[0],
            };
        }

        public override string ToString() => "c=" + ConnectionNetworkType + " " + ConnectionAddressType + " " + ConnectionAddress;
    }

    public class SDPAudioVideoMediaFormat
    {
        public SDPAudioVideoMediaFormat(int id) => ID = id;

        public int ID { get; }
        public string? Rtpmap { get; set; }
        public string? Fmtp { get; set; }

        /// <summary>The encoding name from a=rtpmap, or the static payload type's name.</summary>
        public string Name()
        {
            if (!string.IsNullOrEmpty(Rtpmap)) return Rtpmap.Split('/')[0].Trim();
            return Enum.IsDefined(typeof(SIPSorceryMedia.Abstractions.SDPWellKnownMediaFormatsEnum), ID)
                ? ((SIPSorceryMedia.Abstractions.SDPWellKnownMediaFormatsEnum)ID).ToString()
                : ID.ToString(CultureInfo.InvariantCulture);
        }

        public int ClockRate()
        {
            var parts = Rtpmap?.Split('/');
            return parts is { Length: > 1 } && int.TryParse(parts[1], out var rate) ? rate : 8000;
        }
    }

    public class SDPSsrcAttribute
    {
        public SDPSsrcAttribute(uint ssrc, string? cname)
        {
            SSRC = ssrc;
            Cname = cname;
        }

        public uint SSRC { get; }
        public string? Cname { get; }
    }

    public class SDPMediaAnnouncement
    {
        public SDPMediaTypesEnum Media { get; set; }
        public int Port { get; set; }
        public string Transport { get; set; } = "RTP/AVP";
        public SDPConnectionInformation? Connection { get; set; }
        public Dictionary<int, SDPAudioVideoMediaFormat> MediaFormats { get; } = new();
        public List<SDPSsrcAttribute> SsrcAttributes { get; } = new();
        public List<string> ExtraMediaAttributes { get; } = new();
        /// <summary>sendrecv, sendonly, recvonly or inactive, when the section states one.</summary>
        public string? MediaStreamStatus { get; set; }
    }

    public class SDP
    {
        public const string SDP_MIME_CONTENT_TYPE = "application/sdp";

        public string? Owner { get; set; }
        public string? SessionName { get; set; }
        public SDPConnectionInformation? Connection { get; set; }
        public List<SDPMediaAnnouncement> Media { get; } = new();
        public List<string> ExtraSessionAttributes { get; } = new();
        public string? SessionMediaStreamStatus { get; set; }

        public static SDP ParseSDPDescription(string sdpDescription)
        {
            var sdp = new SDP();
            SDPMediaAnnouncement? media = null;
            foreach (var raw in sdpDescription.Split('\n'))
            {
                var line = raw.TrimEnd('\r').Trim();
                if (line.Length < 2 || line[1] != '=') continue;
                var value = line[2..];
                switch (line[0])
                {
                    case 'o':
                        sdp.Owner = value;
                        break;
                    case 's':
                        sdp.SessionName = value;
                        break;
                    case 'c':
                        var connection = SDPConnectionInformation.Parse(value);
                        if (media == null) sdp.Connection = connection;
                        else media.Connection = connection;
                        break;
                    case 'm':
                        media = ParseMediaLine(value);
                        sdp.Media.Add(media);
                        break;
                    case 'a':
                        if (media == null)
                        {
                            if (IsStreamStatus(value)) sdp.SessionMediaStreamStatus = value;
                            else sdp.ExtraSessionAttributes.Add(line);
                        }
                        else
                        {
                            ParseMediaAttribute(media, value, line);
                        }
                        break;
                }
            }
            return sdp;
        }

        private static bool IsStreamStatus(string value) => value is "sendrecv" or "sendonly" or "recvonly" or "inactive";

        private static SDPMediaAnnouncement ParseMediaLine(string value)
        {
            // m=audio 49170 RTP/AVP 0 8 101
            var parts = value.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 3) throw new FormatException("Malformed SDP media line: " + value);
            var media = new SDPMediaAnnouncement
            {
                Media = Enum.TryParse<SDPMediaTypesEnum>(parts[0], true, out var type) ? type : SDPMediaTypesEnum.invalid,
                Port = int.TryParse(parts[1].Split('/')[0], NumberStyles.None, CultureInfo.InvariantCulture, out var port)
                    ? port
                    : throw new FormatException("Malformed SDP media port: " + value),
                Transport = parts[2],
            };
            foreach (var format in parts.Skip(3))
            {
                if (int.TryParse(format, NumberStyles.None, CultureInfo.InvariantCulture, out var id))
                    media.MediaFormats[id] = new SDPAudioVideoMediaFormat(id);
            }
            return media;
        }

        private static void ParseMediaAttribute(SDPMediaAnnouncement media, string value, string line)
        {
            if (IsStreamStatus(value))
            {
                media.MediaStreamStatus = value;
                return;
            }
            var colon = value.IndexOf(':');
            var name = colon < 0 ? value : value[..colon];
            var rest = colon < 0 ? string.Empty : value[(colon + 1)..];
            var space = rest.IndexOf(' ');
            var first = space < 0 ? rest : rest[..space];
            var tail = space < 0 ? string.Empty : rest[(space + 1)..].Trim();
            switch (name)
            {
                case "rtpmap" when int.TryParse(first, out var id):
                    if (!media.MediaFormats.TryGetValue(id, out var format)) media.MediaFormats[id] = format = new SDPAudioVideoMediaFormat(id);
                    format.Rtpmap = tail;
                    break;
                case "fmtp" when int.TryParse(first, out var id):
                    if (media.MediaFormats.TryGetValue(id, out var fmtp)) fmtp.Fmtp = tail;
                    break;
                case "ssrc" when uint.TryParse(first, NumberStyles.None, CultureInfo.InvariantCulture, out var ssrc):
                    if (media.SsrcAttributes.All(s => s.SSRC != ssrc))
                        media.SsrcAttributes.Add(new SDPSsrcAttribute(ssrc, tail.StartsWith("cname:", StringComparison.Ordinal) ? tail[6..] : null));
                    break;
                default:
                    media.ExtraMediaAttributes.Add(line);
                    break;
            }
        }
    }

    public class RTPHeader
    {
        public const int MIN_HEADER_LEN = 12;

        public int Version { get; set; } = 2;
        public int PaddingFlag { get; set; }
        public int HeaderExtensionFlag { get; set; }
        public int CSRCCount { get; set; }
        public int MarkerBit { get; set; }
        public int PayloadType { get; set; }
        public ushort SequenceNumber { get; set; }
        public uint Timestamp { get; set; }
        public uint SyncSource { get; set; }
        public int Length { get; set; }
        public int PaddingLength { get; set; }
    }

    public class RTPPacket
    {
        public RTPPacket(byte[] packet)
        {
            if (packet == null || packet.Length < RTPHeader.MIN_HEADER_LEN)
                throw new ArgumentException("The buffer is shorter than an RTP header.", nameof(packet));
            if (!TryParse(packet, out var parsed, out _))
                throw new ApplicationException("The buffer is not an RTP version 2 packet.");
            Header = parsed.Header;
            Payload = parsed.Payload;
        }

        private RTPPacket(RTPHeader header, byte[] payload)
        {
            Header = header;
            Payload = payload;
        }

        public RTPHeader Header { get; }
        public byte[] Payload { get; set; }

        public static bool TryParse(ReadOnlySpan<byte> buffer, out RTPPacket packet, out int payloadOffset)
        {
            packet = null!;
            payloadOffset = 0;
            if (buffer.Length < RTPHeader.MIN_HEADER_LEN) return false;
            var header = new RTPHeader
            {
                Version = buffer[0] >> 6,
                PaddingFlag = (buffer[0] >> 5) & 1,
                HeaderExtensionFlag = (buffer[0] >> 4) & 1,
                CSRCCount = buffer[0] & 0x0F,
                MarkerBit = buffer[1] >> 7,
                PayloadType = buffer[1] & 0x7F,
                SequenceNumber = BinaryPrimitives.ReadUInt16BigEndian(buffer[2..]),
                Timestamp = BinaryPrimitives.ReadUInt32BigEndian(buffer[4..]),
                SyncSource = BinaryPrimitives.ReadUInt32BigEndian(buffer[8..]),
            };
            if (header.Version != 2) return false;
            var offset = RTPHeader.MIN_HEADER_LEN + 4 * header.CSRCCount;
            if (header.HeaderExtensionFlag == 1)
            {
                if (buffer.Length < offset + 4) return false;
                offset += 4 + 4 * BinaryPrimitives.ReadUInt16BigEndian(buffer[(offset + 2)..]);
            }
            if (buffer.Length < offset) return false;
            var end = buffer.Length;
            if (header.PaddingFlag == 1)
            {
                header.PaddingLength = buffer[^1];
                end -= header.PaddingLength;
                if (end < offset) return false;
            }
            header.Length = offset;
            payloadOffset = offset;
            packet = new RTPPacket(header, buffer[offset..end].ToArray());
            return true;
        }
    }

    /// <summary>Receives RTP on a UDP port (and RTCP on the next one when asked).</summary>
    public class RTPChannel : IDisposable
    {
        private readonly Socket _rtpSocket;
        private readonly Socket? _controlSocket;
        private readonly CancellationTokenSource _closing = new();
        private bool _started;

        public RTPChannel(bool createControlSocket, IPAddress bindAddress, int bindPort)
        {
            _rtpSocket = new Socket(bindAddress.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
            _rtpSocket.Bind(new IPEndPoint(bindAddress, bindPort));
            RTPLocalEndPoint = (IPEndPoint)_rtpSocket.LocalEndPoint!;
            if (createControlSocket)
            {
                _controlSocket = new Socket(bindAddress.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
                try
                {
                    _controlSocket.Bind(new IPEndPoint(bindAddress, RTPLocalEndPoint.Port + 1));
                }
                catch (SocketException)
                {
                    _controlSocket.Dispose();
                    _rtpSocket.Dispose();
                    throw;
                }
            }
        }

        public IPEndPoint RTPLocalEndPoint { get; }
        public bool IsClosed { get; private set; }

        public event Action<int, IPEndPoint, byte[]>? OnRTPDataReceived;

        public event Action<int, IPEndPoint, byte[]>? OnControlDataReceived;

        public void Start()
        {
            if (_started) return;
            _started = true;
            _ = ReceiveLoop(_rtpSocket, data => OnRTPDataReceived, data: true);
            if (_controlSocket != null) _ = ReceiveLoop(_controlSocket, data => OnControlDataReceived, data: false);
        }

        private async Task ReceiveLoop(Socket socket, Func<bool, Action<int, IPEndPoint, byte[]>?> handler, bool data)
        {
            var buffer = new byte[65535];
            var any = new IPEndPoint(socket.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, 0);
            var localPort = ((IPEndPoint)socket.LocalEndPoint!).Port;
            while (!_closing.IsCancellationRequested)
            {
                SocketReceiveFromResult received;
                try
                {
                    received = await socket.ReceiveFromAsync(buffer, SocketFlags.None, any, _closing.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) { return; }
                catch (ObjectDisposedException) { return; }
                catch (SocketException) { continue; }
                try
                {
                    handler(data)?.Invoke(localPort, (IPEndPoint)received.RemoteEndPoint, buffer.AsSpan(0, received.ReceivedBytes).ToArray());
                }
                catch (Exception)
                {
                    // A failing subscriber does not stop the channel.
                }
            }
        }

        public void Close(string reason)
        {
            if (IsClosed) return;
            IsClosed = true;
            _closing.Cancel();
            _rtpSocket.Dispose();
            _controlSocket?.Dispose();
        }

        public void Dispose()
        {
            Close("disposed");
            GC.SuppressFinalize(this);
        }
    }
}
