using System.Buffers.Binary;
using System.Net;
using System.Text;
using SolleVia.OpenScape.Csta;
using SolleVia.Sipy.Core.TCP;
using SolleVia.Viper;
using Xunit;

namespace ObmeNo.Tests.Sip;

/// <summary>Sniffed TCP feeds (Viper AMI, OpenScape CSTA) decoded into their events.</summary>
public sealed class ConsoleFeedDecodingTests
{
    private static TcpApplicationStreamMessage Data(int port, string text) => Data(port, Encoding.ASCII.GetBytes(text));

    private static TcpApplicationStreamMessage Data(int port, byte[] bytes) =>
        new(new TcpApplicationStreamConnection(IPAddress.Loopback, (ushort)port, IPAddress.Loopback, 1234, 1),
            TcpApplicationStreamMessageKind.Data, DateTimeOffset.UtcNow, 0, bytes);

    [Fact]
    public void ViperAmiParkBlockDecodesAndOneWithoutUniqueCallIdIsMalformed()
    {
        var processor = new ViperConsoleFeedProcessor(new ViperConsoleFeedOptions());

        var batch = processor.Process(Data(40001,
            "Event: UserEvent\r\nUserEvent: Park\r\nOp: P\r\nUniqueCallId: 1700000000.42\r\nChannel: SIP/trunk-0001\r\nParkDN: 701\r\n\r\n" +
            "Event: UserEvent\r\nUserEvent: Park\r\nOp: P\r\nChannel: SIP/trunk-0002\r\n\r\n"));

        var parked = Assert.Single(batch.Events);
        Assert.Equal(ViperParkEventKind.Parked, parked.Kind);
        Assert.Equal("1700000000.42", parked.UniqueCallId);
        Assert.Equal("SIP/trunk-0001", parked.TrunkChannel);
        Assert.Contains(batch.Diagnostics, d => d.Outcome == ViperConsoleFeedOutcome.Malformed && d.Reason == "park_missing_unique_call_id");
    }

    [Fact]
    public void OpenScapeCstaFrameDecodesToItsEventAndABadFrameIsMalformed()
    {
        var processor = new OpenScapeCstaProcessor(new OpenScapeCstaProcessorOptions());
        const string xml =
            "<EstablishedEvent xmlns=\"http://www.ecma-international.org/standards/ecma-323/csta/ed4\">" +
            "<monitorCrossRefID>77</monitorCrossRefID><establishedConnection><callID>C1</callID><deviceID>N&lt;1001&gt;</deviceID></establishedConnection>" +
            "<answeringDevice><deviceIdentifier>1001</deviceIdentifier></answeringDevice>" +
            "<callingDevice><deviceIdentifier>5551234</deviceIdentifier></callingDevice>" +
            "<calledDevice><deviceIdentifier>911</deviceIdentifier></calledDevice></EstablishedEvent>";

        var decoded = processor.Process(Data(40002, Frame("0001", Encoding.UTF8.GetBytes(xml))));
        var malformed = processor.Process(Data(40003, Frame("0002", Encoding.UTF8.GetBytes("<EstablishedEvent"))));

        Assert.Contains(decoded.Diagnostics, d => d.EventType == "EstablishedEvent" && d.Outcome == OpenScapeCstaOutcome.Decoded);
        var bad = Assert.Single(malformed.Diagnostics);
        Assert.Equal((OpenScapeCstaOutcome.Malformed, "malformed_xml"), (bad.Outcome, bad.Reason));
    }

    private static byte[] Frame(string token, byte[] body)
    {
        var frame = new byte[8 + body.Length];
        BinaryPrimitives.WriteInt32BigEndian(frame, frame.Length);
        Encoding.ASCII.GetBytes(token).CopyTo(frame, 4);
        body.CopyTo(frame, 8);
        return frame;
    }
}
