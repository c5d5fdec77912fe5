using System.Collections.Concurrent;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using PacketDotNet;
using SharpPcap;
using SolleVia.Sipy.Core.Buffers;
using SolleVia.Sipy.Core.Net;
using SolleVia.Sipy.Core.Options;
using SolleVia.Sipy.Core.RTP;
using SolleVia.Sipy.Core.SIP;
using SolleVia.Sipy.Core.SipRec;
using Xunit;

namespace ObmeNo.Tests.Sip;

/// <summary>A captured call fed as raw frames through 022's PacketBuffer into the user agent server.</summary>
public sealed class SipCaptureTests
{
    private const string CallerIp = "127.0.0.10";
    private const string PbxIp = "127.0.0.20";

    [Fact]
    public async Task CapturedCallBuildsOneCallWhoseParticipantsGetTheirOwnRtpAndEndsOnBye()
    {
        using var packets = new PacketBuffer(NullLogger<PacketBuffer>.Instance, new FragmentCache(NullLogger<FragmentCache>.Instance));
        using var media = new RTPMediaBuffer(NullLogger<RTPMediaBuffer>.Instance, Options.Create(new RTPOptions()));
        using var uas = new SIPUserAgentServer(NullLogger<SIPUserAgentServer>.Instance);
        packets.OnSIPPacketReceived += uas.BufferSIPPacket;
        packets.OnRTPPacketReceived += media.BufferRTPPacket;
        var calls = new ConcurrentQueue<SIPCall>();
        var ended = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        uas.OnCallStarted += (call, _, _) =>
        {
            calls.Enqueue(call);
            call.OnCallEmpty += (_, captureId, _) => ended.TrySetResult(captureId);
        };
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        var tasks = new[] { packets.ProcessBuffer(cts.Token), media.ProcessBuffer(cts.Token), uas.ProcessBuffer(media, cts.Token) };

        const string callId = "call-1@127.0.0.10";
        Udp(packets, CallerIp, 5060, PbxIp, 5060, Invite(callId));
        Udp(packets, PbxIp, 5060, CallerIp, 5060, Ok(callId, "INVITE", 1, Sdp(PbxIp, 30000, eventType: 96)));
        Udp(packets, CallerIp, 5060, PbxIp, 5060, Request("ACK", callId, 1, "tag-b"));
        var dialog = await WaitFor(() => calls.SingleOrDefault()?.Dialogs.Values.SingleOrDefault(d => d.CurrentState == DialogState.Established));
        // Each side sends DTMF with the payload type the other side announced.
        Assert.True(dialog.From.TelephoneEventNegotiation.SupportsPayloadType(96));
        Assert.False(dialog.From.TelephoneEventNegotiation.SupportsPayloadType(101));
        Assert.True(dialog.To.TelephoneEventNegotiation.SupportsPayloadType(101));

        var received = new ConcurrentDictionary<string, ConcurrentBag<ushort>>();
        foreach (var participant in new[] { dialog.From, dialog.To })
            participant.SubscribeAndReplayBufferedPackets((_, _, packet, _) =>
                received.GetOrAdd(participant.User, _ => new()).Add(packet.Packet.Header.SequenceNumber));
        for (ushort seq = 1; seq <= 3; seq++)
        {
            Udp(packets, CallerIp, 20000, PbxIp, 30000, Rtp(seq, 0x1111));
            Udp(packets, PbxIp, 30000, CallerIp, 20000, Rtp((ushort)(seq + 100), 0x2222));
        }
        await WaitFor(() => received.Values.Sum(b => b.Count) == 6 ? "all" : null);
        Assert.Equal(new ushort[] { 1, 2, 3 }, received["911"].OrderBy(s => s));
        Assert.Equal(new ushort[] { 101, 102, 103 }, received["5000"].OrderBy(s => s));

        Udp(packets, PbxIp, 5060, CallerIp, 5060, Request("BYE", callId, 2, "tag-b", reverse: true));
        Udp(packets, CallerIp, 5060, PbxIp, 5060, Ok(callId, "BYE", 2, null));
        Assert.Equal(callId, await ended.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.Single(calls);
        Assert.Equal(DialogState.Completed, dialog.CurrentState);
        cts.Cancel();
        await Task.WhenAll(tasks).ContinueWith(_ => { });
    }

    [Theory]
    [InlineData("486")]
    [InlineData("CANCEL")]
    public async Task UnansweredInviteEndsTerminated(string ending)
    {
        using var packets = new PacketBuffer(NullLogger<PacketBuffer>.Instance, new FragmentCache(NullLogger<FragmentCache>.Instance));
        using var media = new RTPMediaBuffer(NullLogger<RTPMediaBuffer>.Instance, Options.Create(new RTPOptions()));
        using var uas = new SIPUserAgentServer(NullLogger<SIPUserAgentServer>.Instance);
        packets.OnSIPPacketReceived += uas.BufferSIPPacket;
        var ended = new TaskCompletionSource<SIPCall>(TaskCreationOptions.RunContinuationsAsynchronously);
        uas.OnCallStarted += (call, _, _) => call.OnCallEmpty += (c, _, _) => ended.TrySetResult(c);
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        var tasks = new[] { packets.ProcessBuffer(cts.Token), uas.ProcessBuffer(media, cts.Token) };

        const string callId = "call-2@127.0.0.10";
        Udp(packets, CallerIp, 5060, PbxIp, 5060, Invite(callId));
        Udp(packets, PbxIp, 5060, CallerIp, 5060, Message("SIP/2.0 180 Ringing", callId, 1, "INVITE", "tag-b", null));
        if (ending == "CANCEL")
        {
            Udp(packets, CallerIp, 5060, PbxIp, 5060, Message($"CANCEL sip:5000@{PbxIp} SIP/2.0", callId, 1, "CANCEL", null, null));
            Udp(packets, PbxIp, 5060, CallerIp, 5060, Message("SIP/2.0 487 Request Terminated", callId, 1, "INVITE", "tag-b", null));
        }
        else
        {
            Udp(packets, PbxIp, 5060, CallerIp, 5060, Message("SIP/2.0 486 Busy Here", callId, 1, "INVITE", "tag-b", null));
        }

        var call = await ended.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Empty(call.Dialogs);
        cts.Cancel();
        await Task.WhenAll(tasks).ContinueWith(_ => { });
    }

    [Fact]
    public async Task TcpSipMessageSplitOverTwoSegmentsIsFramedOnce()
    {
        using var packets = new PacketBuffer(NullLogger<PacketBuffer>.Instance, new FragmentCache(NullLogger<FragmentCache>.Instance),
            sipOptions: Options.Create(new SipOptions { EnableSipRec = true }));
        var framed = new ConcurrentQueue<SIPPacket>();
        packets.OnSIPPacketReceived += framed.Enqueue;
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        var task = packets.ProcessBuffer(cts.Token);

        var message = Encoding.ASCII.GetBytes(Invite("tcp-1@127.0.0.10"));
        var cut = message.Length / 2;
        Tcp(packets, 1000, message[..cut]);
        Tcp(packets, 1000 + (uint)cut, message[cut..]);
        packets.Complete();
        await task;

        var packet = Assert.Single(framed);
        Assert.Equal("tcp-1@127.0.0.10", packet.CallId);
        Assert.Contains("m=audio 20000", packet.Request!.Body);
    }

    [Fact]
    public async Task LateOfferCallWithAnUnreliableProvisionalOfferTakesTheCallersAnswerFromTheAck()
    {
        using var packets = new PacketBuffer(NullLogger<PacketBuffer>.Instance, new FragmentCache(NullLogger<FragmentCache>.Instance));
        using var media = new RTPMediaBuffer(NullLogger<RTPMediaBuffer>.Instance, Options.Create(new RTPOptions()));
        using var uas = new SIPUserAgentServer(NullLogger<SIPUserAgentServer>.Instance);
        packets.OnSIPPacketReceived += uas.BufferSIPPacket;
        packets.OnRTPPacketReceived += media.BufferRTPPacket;
        var calls = new ConcurrentQueue<SIPCall>();
        uas.OnCallStarted += (call, _, _) => calls.Enqueue(call);
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        var tasks = new[] { packets.ProcessBuffer(cts.Token), media.ProcessBuffer(cts.Token), uas.ProcessBuffer(media, cts.Token) };

        // The INVITE carries no offer; the PBX offers in a 183 without RSeq and again in the 200,
        // and the caller answers in the ACK.
        const string callId = "call-3@127.0.0.10";
        Udp(packets, CallerIp, 5060, PbxIp, 5060, Message($"INVITE sip:5000@{PbxIp} SIP/2.0", callId, 1, "INVITE", null, null));
        Udp(packets, PbxIp, 5060, CallerIp, 5060, Message("SIP/2.0 183 Session Progress", callId, 1, "INVITE", "tag-b", Sdp(PbxIp, 30000)));
        Udp(packets, PbxIp, 5060, CallerIp, 5060, Ok(callId, "INVITE", 1, Sdp(PbxIp, 30000)));
        Udp(packets, CallerIp, 5060, PbxIp, 5060, Message($"ACK sip:5000@{PbxIp} SIP/2.0", callId, 1, "ACK", "tag-b", Sdp(CallerIp, 20000)));
        var dialog = await WaitFor(() => calls.SingleOrDefault()?.Dialogs.Values.SingleOrDefault(d => d.CurrentState == DialogState.Established && d.From.MediaPort != null));

        var received = new ConcurrentBag<ushort>();
        dialog.From.SubscribeAndReplayBufferedPackets((_, _, packet, _) => received.Add(packet.Packet.Header.SequenceNumber));
        Udp(packets, CallerIp, 20000, PbxIp, 30000, Rtp(1, 0x1111));
        await WaitFor(() => received.IsEmpty ? null : "received");
        Assert.Equal(new ushort[] { 1 }, received);
        cts.Cancel();
        await Task.WhenAll(tasks).ContinueWith(_ => { });
    }

    [Fact]
    public async Task SipRecInviteWhoseMetadataHasAnEmptyParticipantStillStartsTheCall()
    {
        using var packets = new PacketBuffer(NullLogger<PacketBuffer>.Instance, new FragmentCache(NullLogger<FragmentCache>.Instance));
        using var media = new RTPMediaBuffer(NullLogger<RTPMediaBuffer>.Instance, Options.Create(new RTPOptions()));
        var converter = new SipRecPacketConverter(NullLogger<SipRecPacketConverter>.Instance, new SipRecPacketBuilder(new SipRecDialogBuilder()));
        using var uas = new SIPUserAgentServer(NullLogger<SIPUserAgentServer>.Instance, sipRecConverter: converter);
        packets.OnSIPPacketReceived += uas.BufferSIPPacket;
        var started = new TaskCompletionSource<SIPCall>(TaskCreationOptions.RunContinuationsAsynchronously);
        uas.OnCallStarted += (call, _, _) => started.TrySetResult(call);
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        var tasks = new[] { packets.ProcessBuffer(cts.Token), uas.ProcessBuffer(media, cts.Token) };

        const string metadata = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n<recording xmlns=\"urn:ietf:params:xml:ns:recording:1\">" +
            "<datamode>complete</datamode><session session_id=\"s1\"/>" +
            $"<participant participant_id=\"p1\"><nameID aor=\"sip:911@{CallerIp}\"/></participant><participant participant_id=\"p2\"/>" +
            "<stream stream_id=\"st1\" session_id=\"s1\"><label>1</label></stream></recording>";
        var body = $"--b1\r\nContent-Type: application/sdp\r\n\r\n{Sdp(CallerIp, 20000)}\r\n" +
            $"--b1\r\nContent-Type: application/rs-metadata+xml\r\nContent-Disposition: recording-session\r\n\r\n{metadata}\r\n--b1--\r\n";
        var invite = Message($"INVITE sip:srs@{PbxIp} SIP/2.0", "rec-1@127.0.0.10", 1, "INVITE", null, null)
            .Replace("Content-Length: 0\r\n\r\n", $"Content-Type: multipart/mixed;boundary=b1\r\nContent-Length: {body.Length}\r\n\r\n{body}");
        Udp(packets, CallerIp, 5060, PbxIp, 5060, invite);

        await started.Task.WaitAsync(TimeSpan.FromSeconds(10));
        cts.Cancel();
        await Task.WhenAll(tasks).ContinueWith(_ => { });
    }

    [Fact]
    public async Task SipInsideGreOverIpv6IsDecapsulatedAndReachesTheSipListener()
    {
        using var packets = new PacketBuffer(NullLogger<PacketBuffer>.Instance, new FragmentCache(NullLogger<FragmentCache>.Instance),
            decapsulationOptions: Options.Create(new PacketDecapsulationOptions { EnableGreDecapsulation = true }));
        var received = new ConcurrentQueue<SIPPacket>();
        packets.OnSIPPacketReceived += received.Enqueue;
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        var task = packets.ProcessBuffer(cts.Token);

        var udp = new UdpPacket(5060, 5060) { PayloadData = Encoding.ASCII.GetBytes(Invite("gre-1@127.0.0.10")) };
        var inner = new IPv4Packet(IPAddress.Parse(CallerIp), IPAddress.Parse(PbxIp)) { PayloadPacket = udp, TimeToLive = 64 };
        udp.UpdateCalculatedValues();
        inner.UpdateCalculatedValues();
        inner.UpdateIPChecksum();
        // A GRE header without flags, carrying IPv4 (EtherType 0x0800).
        byte[] gre = [0x00, 0x00, 0x08, 0x00, .. inner.Bytes];
        var outer = new IPv6Packet(IPAddress.IPv6Loopback, IPAddress.IPv6Loopback) { NextHeader = ProtocolType.Gre, HopLimit = 64, PayloadData = gre };
        outer.UpdateCalculatedValues();
        var ethernet = new EthernetPacket(PhysicalAddress.Parse("02-00-00-00-00-01"), PhysicalAddress.Parse("02-00-00-00-00-02"), EthernetType.IPv6)
        {
            PayloadPacket = outer,
        };
        packets.BufferPacket(new RawCapture(LinkLayers.Ethernet, new PosixTimeval(DateTime.UtcNow), ethernet.Bytes));
        packets.Complete();
        await task;

        Assert.Equal("gre-1@127.0.0.10", Assert.Single(received).CallId);
    }

    private static async Task<T> WaitFor<T>(Func<T?> probe) where T : class
    {
        for (var i = 0; i < 200; i++)
        {
            if (probe() is { } value) return value;
            await Task.Delay(50);
        }
        throw new TimeoutException("Condition not reached.");
    }

    private static string Sdp(string ip, int port, int eventType = 101) =>
        $"v=0\r\no=- 1 1 IN IP4 {ip}\r\ns=-\r\nc=IN IP4 {ip}\r\nt=0 0\r\nm=audio {port} RTP/AVP 0 {eventType}\r\na=rtpmap:{eventType} telephone-event/8000\r\n";

    private static string Invite(string callId) => Message(
        $"INVITE sip:5000@{PbxIp} SIP/2.0", callId, 1, "INVITE", null, Sdp(CallerIp, 20000));

    private static string Ok(string callId, string method, int cseq, string? sdp) =>
        Message("SIP/2.0 200 OK", callId, cseq, method, "tag-b", sdp);

    private static string Request(string method, string callId, int cseq, string toTag, bool reverse = false)
    {
        var text = Message($"{method} sip:5000@{PbxIp} SIP/2.0", callId, cseq, method, toTag, null);
        // A BYE from the callee swaps From and To.
        return reverse
            ? text.Replace("From: <sip:911", "X: <sip:911").Replace("To: <sip:5000", "From: <sip:5000").Replace("X: <sip:911", "To: <sip:911")
                .Replace(";tag=tag-a", ";tag=TMP").Replace(";tag=tag-b", ";tag=tag-a").Replace(";tag=TMP", ";tag=tag-b")
            : text;
    }

    private static string Message(string firstLine, string callId, int cseq, string method, string? toTag, string? sdp) =>
        $"{firstLine}\r\nVia: SIP/2.0/UDP {CallerIp}:5060;branch=z9hG4bK{cseq}{method}\r\n" +
        $"From: <sip:911@{CallerIp}>;tag=tag-a\r\nTo: <sip:5000@{PbxIp}>{(toTag == null ? "" : ";tag=" + toTag)}\r\n" +
        $"Call-ID: {callId}\r\nCSeq: {cseq} {method}\r\nContact: <sip:911@{CallerIp}:5060>\r\n" +
        (sdp == null ? "Content-Length: 0\r\n\r\n" : $"Content-Type: application/sdp\r\nContent-Length: {sdp.Length}\r\n\r\n{sdp}");

    private static byte[] Rtp(ushort sequence, uint ssrc)
    {
        var bytes = new byte[12 + 160];
        bytes[0] = 0x80;
        bytes[2] = (byte)(sequence >> 8);
        bytes[3] = (byte)sequence;
        bytes[8] = (byte)(ssrc >> 24);
        bytes[9] = (byte)(ssrc >> 16);
        bytes[10] = (byte)(ssrc >> 8);
        bytes[11] = (byte)ssrc;
        return bytes;
    }

    private static void Udp(PacketBuffer buffer, string source, ushort sourcePort, string destination, ushort destinationPort, string payload) =>
        Udp(buffer, source, sourcePort, destination, destinationPort, Encoding.ASCII.GetBytes(payload));

    private static void Udp(PacketBuffer buffer, string source, ushort sourcePort, string destination, ushort destinationPort, byte[] payload)
    {
        var udp = new UdpPacket(sourcePort, destinationPort) { PayloadData = payload };
        Send(buffer, source, destination, udp);
    }

    private static void Tcp(PacketBuffer buffer, uint sequence, byte[] payload)
    {
        var tcp = new TcpPacket(40000, 5060) { SequenceNumber = sequence, Acknowledgment = true, Push = true, WindowSize = 65535, PayloadData = payload };
        Send(buffer, CallerIp, PbxIp, tcp);
    }

    private static void Send(PacketBuffer buffer, string source, string destination, TransportPacket transport)
    {
        var ip = new IPv4Packet(IPAddress.Parse(source), IPAddress.Parse(destination)) { PayloadPacket = transport, TimeToLive = 64 };
        var ethernet = new EthernetPacket(PhysicalAddress.Parse("02-00-00-00-00-01"), PhysicalAddress.Parse("02-00-00-00-00-02"), EthernetType.IPv4)
        {
            PayloadPacket = ip,
        };
        if (transport is UdpPacket udp) udp.UpdateCalculatedValues();
        ip.UpdateCalculatedValues();
        ip.UpdateIPChecksum();
        buffer.BufferPacket(new RawCapture(LinkLayers.Ethernet, new PosixTimeval(DateTime.UtcNow), ethernet.Bytes));
    }
}
