using System.Text;
using Microsoft.Extensions.Logging;
using SIPSorcery.SIP;
using SolleVia.Sipy.Core.Buffers;
using SolleVia.Sipy.Core.Net;
using SolleVia.Sipy.Core.SIP;

namespace SolleVia.Sipy.Core.TCP;

/// <summary>
/// Cuts reassembled TCP application bytes into SIP messages (headers up to the blank line, then
/// Content-Length bytes of body), keeping a partial message per connection until the rest arrives.
/// </summary>
internal sealed class TcpSipMessageFramer : IDisposable
{
    /// <summary>A stream that buffers more than this without completing a message is reset.</summary>
    private const int MaxPendingBytes = 1024 * 1024;

    private readonly ILogger<PacketBuffer> _logger;
    private readonly bool _logFullSipMessages;
    private readonly Dictionary<TcpApplicationStreamConnection, PendingStream> _streams = new();
    private readonly object _sync = new();

    public TcpSipMessageFramer(ILogger<PacketBuffer> logger, bool enableSolacomSipRec, bool logFullSipMessages)
    {
        _logger = logger;
        _logFullSipMessages = logFullSipMessages;
    }

    public IReadOnlyList<SIPPacket> ProcessMessages(IReadOnlyList<TcpApplicationStreamMessage> messages)
    {
        List<SIPPacket>? framed = null;
        lock (_sync)
        {
            foreach (var message in messages)
            {
                if (message.IsTerminal)
                {
                    _streams.Remove(message.Connection);
                    continue;
                }
                if (message.Data.IsEmpty) continue;

                if (!_streams.TryGetValue(message.Connection, out var stream))
                {
                    _streams[message.Connection] = stream = new PendingStream { NextOffset = message.StreamOffset };
                }
                if (message.StreamOffset != stream.NextOffset)
                {
                    // Bytes were lost between segments; a partial message cannot be completed.
                    _logger.LogDebug("TCP SIP stream {Connection} skipped from offset {Expected} to {Actual}; dropping {Pending} pending bytes",
                        message.Connection, stream.NextOffset, message.StreamOffset, stream.Buffer.Length);
                    stream.Buffer.SetLength(0);
                }
                stream.Buffer.Write(message.Data.Span);
                stream.NextOffset = message.StreamOffset + message.Data.Length;
                foreach (var bytes in TakeMessages(stream.Buffer))
                {
                    var packet = ToSipPacket(message, bytes);
                    if (packet != null) (framed ??= new List<SIPPacket>()).Add(packet);
                }
                if (stream.Buffer.Length > MaxPendingBytes)
                {
                    _logger.LogWarning("TCP SIP stream {Connection} exceeded {Limit} bytes without a complete message; resetting",
                        message.Connection, MaxPendingBytes);
                    stream.Buffer.SetLength(0);
                }
            }
        }
        return framed ?? (IReadOnlyList<SIPPacket>)Array.Empty<SIPPacket>();
    }

    private static List<byte[]> TakeMessages(MemoryStream pending)
    {
        var result = new List<byte[]>();
        var data = pending.ToArray();
        var offset = 0;
        while (offset < data.Length)
        {
            // CRLF keep-alives between messages.
            while (offset + 1 < data.Length && data[offset] == '\r' && data[offset + 1] == '\n') offset += 2;
            var headerEnd = SIPMessageBuffer.FindHeaderEnd(data, offset, data.Length - offset);
            if (headerEnd < 0) break;
            var headerLines = Encoding.UTF8.GetString(data, offset, headerEnd - offset).Split("\r\n");
            var contentLength = Math.Max(0, headerLines.Select(SIPMessageBuffer.ContentLengthOf).FirstOrDefault(l => l >= 0, 0));
            var end = headerEnd + 4 + contentLength;
            if (end > data.Length) break;
            result.Add(data[offset..end]);
            offset = end;
        }
        pending.SetLength(0);
        pending.Write(data, offset, data.Length - offset);
        return result;
    }

    private SIPPacket? ToSipPacket(TcpApplicationStreamMessage message, byte[] bytes)
    {
        var buffer = SIPMessageBuffer.ParseSIPMessage(bytes, null, null);
        if (buffer == null)
        {
            _logger.LogDebug("Dropping non-SIP TCP message of {Length} bytes on {Connection}", bytes.Length, message.Connection);
            return null;
        }
        var connection = message.Connection;
        var packet = new SIPPacket
        {
            Packet = buffer,
            CaptureTimestamp = message.CaptureTimestamp,
            ConnectionInfo = new PacketConnectionInfo
            {
                SourceIPAddress = connection.SourceAddress.ToString(),
                SourcePort = connection.SourcePort,
                DestinationIPAddress = connection.DestinationAddress.ToString(),
                DestinationPort = connection.DestinationPort,
                Id = message.IpIdentification,
            },
        };
        if (packet.Request == null && packet.Response == null) return null;
        if (_logFullSipMessages)
            _logger.LogDebug("Framed TCP SIP message from {Connection}:\n{Message}", connection, Encoding.UTF8.GetString(bytes));
        return packet;
    }

    public void Dispose()
    {
        lock (_sync) _streams.Clear();
    }

    private sealed class PendingStream
    {
        public MemoryStream Buffer { get; } = new();
        public long NextOffset { get; set; }
    }
}
