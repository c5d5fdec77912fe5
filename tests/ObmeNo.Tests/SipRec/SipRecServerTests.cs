using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging.Abstractions;
using SolleVia.SipRec.Core.Server;
using Xunit;

namespace ObmeNo.Tests.SipRec;

/// <summary>A SIPREC client on 127.0.0.1 talking UDP to SipRecServer.</summary>
public sealed class SipRecServerTests
{
    private const int RtpRangeStart = 47000;
    private const int RtpRangeEnd = 47098;

    [Fact]
    public async Task InviteIsAnsweredRecvonlyAndItsRtpReachesTheObserverInOrderUntilBye()
    {
        var observer = new Observer();
        var sipPort = FreeUdpPort();
        await using var server = new SipRecServer(Options(sipPort), observer, NullLogger.Instance);
        server.Start();
        using var sip = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        using var rtp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var rtpPort = ((IPEndPoint)rtp.Client.LocalEndPoint!).Port;

        var ok = await Send(sip, sipPort, Invite("call-1", Sdp(rtpPort, crypto: false)));
        Assert.StartsWith("SIP/2.0 200", ok);
        Assert.Contains("a=recvonly", ok);
        var answeredPort = int.Parse(Regex.Match(ok, @"m=audio (\d+) ").Groups[1].Value);
        Assert.InRange(answeredPort, RtpRangeStart, RtpRangeEnd);
        var opened = Assert.IsType<SipRecCallOpened>(await observer.Next());
        Assert.Equal("sip:5551234567@127.0.0.1", opened.Call.Participants.Single().Aor);

        for (ushort seq = 1; seq <= 3; seq++)
            await rtp.SendAsync(Rtp(seq), new IPEndPoint(IPAddress.Loopback, answeredPort));
        for (ushort seq = 1; seq <= 3; seq++)
        {
            var media = Assert.IsType<SipRecMediaReceived>(await observer.Next());
            Assert.Equal(seq, media.Packet.SequenceNumber);
            Assert.Equal(new byte[] { (byte)seq, 2, 3 }, media.Packet.Payload.ToArray());
        }

        var toTag = Regex.Match(ok, @"(?m)^To:.*;tag=([^;\r\n]+)").Groups[1].Value;
        Assert.StartsWith("SIP/2.0 200", await Send(sip, sipPort, Bye("call-1", toTag)));
        var ended = Assert.IsType<SipRecCallEnded>(await observer.Next());
        Assert.Equal(SipRecCallEndReason.Bye, ended.Reason);
        Assert.Equal(0, server.AllocatedPortCount);
    }

    [Fact]
    public async Task InviteWhoseSdpOffersNoKeyWhileSrtpIsRequiredIsRejectedWithoutASession()
    {
        var sipPort = FreeUdpPort();
        await using var server = new SipRecServer(
            new SipRecServerOptions(sipPort, RtpRangeStart, RtpRangeEnd, IPAddress.Loopback) { SrtpMode = SipRecSrtpMode.Required },
            new Observer(), NullLogger.Instance);
        server.Start();
        using var sip = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));

        var response = await Send(sip, sipPort, Invite("call-2", Sdp(20000, crypto: false)));

        Assert.StartsWith("SIP/2.0 488", response);
        Assert.Equal(0, server.ActiveSessionCount);
        Assert.Equal(0, server.AllocatedPortCount);
    }

    private static SipRecServerOptions Options(int sipPort) =>
        new(sipPort, RtpRangeStart, RtpRangeEnd, IPAddress.Loopback);

    /// <summary>SipRecServer listens on its SIP port over UDP and TCP, so the port is free for both.</summary>
    private static int FreeUdpPort()
    {
        while (true)
        {
            using var tcp = new TcpListener(IPAddress.Loopback, 0);
            tcp.Start();
            var port = ((IPEndPoint)tcp.LocalEndpoint).Port;
            try
            {
                using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
                return port;
            }
            catch (SocketException)
            {
            }
        }
    }

    private static async Task<string> Send(UdpClient client, int port, string message)
    {
        await client.SendAsync(Encoding.UTF8.GetBytes(message), new IPEndPoint(IPAddress.Loopback, port));
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        while (true)
        {
            var text = Encoding.UTF8.GetString((await client.ReceiveAsync(timeout.Token)).Buffer);
            if (!text.StartsWith("SIP/2.0 1", StringComparison.Ordinal))
                return text;
        }
    }

    private static string Sdp(int rtpPort, bool crypto) =>
        "v=0\r\no=SRC 1 1 IN IP4 127.0.0.1\r\ns=-\r\nc=IN IP4 127.0.0.1\r\nt=0 0\r\n" +
        $"m=audio {rtpPort} {(crypto ? "RTP/SAVP" : "RTP/AVP")} 0\r\na=rtpmap:0 PCMU/8000\r\na=sendonly\r\na=label:1\r\n";

    private static string Invite(string callId, string sdp)
    {
        const string metadata =
            "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n" +
            "<recording xmlns=\"urn:ietf:params:xml:ns:recording:1\"><datamode>complete</datamode>" +
            "<session session_id=\"s1\"/>" +
            "<participant participant_id=\"p1\"><nameID aor=\"sip:5551234567@127.0.0.1\"/></participant>" +
            "<stream stream_id=\"st1\" session_id=\"s1\"><label>1</label></stream>" +
            "<participantstreamassoc participant_id=\"p1\"><send>st1</send></participantstreamassoc></recording>\r\n";
        var body = "--b1\r\nContent-Type: application/sdp\r\n\r\n" + sdp +
            "--b1\r\nContent-Type: application/rs-metadata+xml\r\nContent-Disposition: recording-session\r\n\r\n" + metadata +
            "--b1--\r\n";
        return Request("INVITE", callId, 1, null, "multipart/mixed;boundary=b1", body);
    }

    private static string Bye(string callId, string toTag) => Request("BYE", callId, 2, toTag, null, "");

    private static string Request(string method, string callId, int cseq, string? toTag, string? contentType, string body) =>
        $"{method} sip:srs@127.0.0.1 SIP/2.0\r\n" +
        $"Via: SIP/2.0/UDP 127.0.0.1:5070;branch=z9hG4bK-{callId}-{cseq}\r\n" +
        "From: <sip:src@127.0.0.1>;tag=src1\r\n" +
        $"To: <sip:srs@127.0.0.1>{(toTag is null ? "" : ";tag=" + toTag)}\r\n" +
        $"Call-ID: {callId}\r\nCSeq: {cseq} {method}\r\nContact: <sip:src@127.0.0.1:5070>\r\nMax-Forwards: 70\r\n" +
        (method == "INVITE" ? "Require: siprec\r\n" : "") +
        (contentType is null ? "" : $"Content-Type: {contentType}\r\n") +
        $"Content-Length: {Encoding.UTF8.GetByteCount(body)}\r\n\r\n" + body;

    private static byte[] Rtp(ushort seq)
    {
        var packet = new byte[15];
        packet[0] = 0x80;
        packet[2] = (byte)(seq >> 8);
        packet[3] = (byte)seq;
        packet[7] = (byte)(seq * 160);
        packet[11] = 0x42;
        packet[12] = (byte)seq;
        packet[13] = 2;
        packet[14] = 3;
        return packet;
    }

    private sealed class Observer : ISipRecServerObserver
    {
        private readonly System.Threading.Channels.Channel<SipRecServerObservation> _events =
            System.Threading.Channels.Channel.CreateUnbounded<SipRecServerObservation>();

        public ValueTask OnObservationAsync(SipRecServerObservation observation, CancellationToken cancellationToken) =>
            _events.Writer.WriteAsync(observation, cancellationToken);

        public async Task<SipRecServerObservation> Next()
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            return await _events.Reader.ReadAsync(timeout.Token);
        }
    }
}
