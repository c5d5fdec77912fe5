using System.Collections.Concurrent;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;
using NAudio.Wave;
using ObmeNo.Configuration;
using ObmeNo.Connectors.RealtimeAudio;
using ObmeNo.Connectors.RealtimeAudio.Services;
using ObmeNo.Core.Logging;
using JitterBuffer = ObmeNo.Connectors.RealtimeAudio.Services.JitterBuffer.JitterBuffer;
using ObmeNo.Models.Realtime;
using PacketDotNet;
using Serilog.Core;
using SharpPcap;
using SIPSorcery.SIP;
using Xunit;

namespace ObmeNo.Tests.Audio;

/// <summary>The rules the realtime audio connector rests on: dialog matching, B2BUA legs, playout order, codecs.</summary>
public sealed class RealtimeAudioTests
{
    private static CallSession NewSession(string callId)
        => new(Logger.None, _ => null!, new CallWebSocketHandler(Logger.None, null!)) { CallId = callId };

    private static SIPRequest Request(string method, string callId, string from, string to, string? pai = null)
    {
        var text = $"{method} sip:taker@127.0.0.1 SIP/2.0\r\nVia: SIP/2.0/UDP 127.0.0.2;branch=z9hG4bK1\r\n" +
                   $"From: {from}\r\nTo: {to}\r\nCall-ID: {callId}\r\nCSeq: 1 {method}\r\n" +
                   (pai == null ? "" : $"P-Asserted-Identity: {pai}\r\n") + "Content-Length: 0\r\n\r\n";
        return SIPRequest.ParseSIPRequest(SIPMessageBuffer.ParseSIPMessage(Encoding.UTF8.GetBytes(text), null, null)!);
    }

    [Fact]
    public void ByeFromTheCalleeFindsTheDialogThroughItsSwappedTags()
    {
        var session = NewSession("c1");
        session.AddOrUpdateDialog(new Dialog { Id = "d1", CallId = "c1", FromTag = "f1", ToTag = "t1", FromParticipantId = "a", ToParticipantId = "b" });

        var byeFromCallee = Request("BYE", "c1", "<sip:taker@127.0.0.1>;tag=t1", "<sip:caller@127.0.0.2>;tag=f1");
        var byeOtherDialog = Request("BYE", "c1", "<sip:taker@127.0.0.1>;tag=t9", "<sip:caller@127.0.0.2>;tag=f1");

        Assert.Equal("d1", session.GetDialogByKey(SIPUtils.GenerateDialogKey(byeFromCallee.Header))?.Id);
        Assert.Null(session.GetDialogByKey(SIPUtils.GenerateDialogKey(byeOtherDialog.Header)));
    }

    [Theory]
    [InlineData("<sip:+13055551212@127.0.0.3>", true)]
    [InlineData("<sip:13055551212@127.0.0.3>", true)]
    [InlineData("<sip:3055559999@127.0.0.3>", false)]
    public void B2buaLegCorrelatesToTheFirstLegByItsNormalisedAssertedCaller(string pai, bool correlated)
    {
        var first = NewSession("leg1");
        var caller = first.GetOrCreateParticipant("CALLER", "sip:3055551212@127.0.0.2");
        first.AddOrUpdateDialog(new Dialog { Id = "d1", CallId = "leg1", FromTag = "f1", FromParticipantId = caller.Id, ToParticipantId = "x" });
        var service = new B2BUACorrelationService(Logger.None, new ConcurrentDictionary<string, CallSession> { ["leg1"] = first });
        service.RegisterB2BUACorrelationKey(first);

        var secondLeg = Request("INVITE", "leg2", "<sip:sbc@127.0.0.3>;tag=f2", "<sip:taker@127.0.0.1>", pai);

        Assert.Equal(correlated, service.TryCorrelateB2BUALeg(secondLeg, out var existing));
        Assert.Equal(correlated ? first : null, existing);
    }

    [Fact]
    public async Task JitterBufferReleasesPacketsInSequenceOrderAndDropsDuplicatesAndForeignSsrc()
    {
        await using var buffer = new JitterBuffer(new JitterBufferConfiguration { InitialDelayMs = 0, MinDelayMs = 0, Adaptive = false, MinPacketBuffer = 1 }, Logger.None);
        var released = new ConcurrentQueue<ushort>();
        buffer.PacketReady += p => { released.Enqueue(p.SequenceNumber); return Task.CompletedTask; };
        RTPPacketInfo Packet(ushort seq, uint ssrc = 7) => new()
        {
            Encoding = AudioEncodings.G711U, SequenceNumber = seq, SSRC = ssrc, Payload = [1], ParticipantId = "p", DialogId = "d",
            SourceEndpoint = new IPEndPoint(IPAddress.Loopback, 1), DestinationEndpoint = new IPEndPoint(IPAddress.Loopback, 2),
            ArrivalTime = DateTime.UtcNow.AddSeconds(1)
        };

        Assert.True(buffer.AddPacket(Packet(12)));
        Assert.True(buffer.AddPacket(Packet(10)));
        Assert.False(buffer.AddPacket(Packet(10)));
        Assert.False(buffer.AddPacket(Packet(11, ssrc: 8)));
        Assert.True(buffer.AddPacket(Packet(11)));

        for (var i = 0; i < 300 && released.Count < 3; i++) await Task.Delay(10);
        Assert.Equal(new ushort[] { 10, 11, 12 }, released.ToArray());
    }

    [Fact]
    public void WavRecordingKeepsTheAudioAfterTheRtpTimestampWraps()
    {
        var dir = Directory.CreateTempSubdirectory("obmeno-wav-").FullName;
        var session = NewSession("wrap");
        var taker = session.GetOrCreateParticipant("TAKER", "sip:taker@127.0.0.1");
        var writer = new AudioFileWriter(new DataAgentConfiguration { DataPath = dir }, new RealtimeAudioConfiguration { EnableWavFileCreation = true }, Logger.None, session);
        for (var i = 0; i < 1500; i++)
            writer.WriteToWavFile(new RTPPacketInfo
            {
                Encoding = AudioEncodings.G711U, SequenceNumber = (ushort)i, Timestamp = unchecked(uint.MaxValue - 750 * 160 + 1 + (uint)i * 160), Payload = new byte[160],
                ParticipantId = taker.Id, DialogId = "d", SourceEndpoint = new IPEndPoint(IPAddress.Loopback, 1), DestinationEndpoint = new IPEndPoint(IPAddress.Loopback, 2)
            });
        writer.Dispose();

        using var wav = new WaveFileReader(Path.Combine(dir, "audio", $"wrap_TAKER_{taker.Id}.wav"));
        Assert.Equal(1500 * 160, wav.SampleCount);
    }

    [Fact]
    public void MultichannelRecordingPlacesEachParticipantByWhenItsFirstPacketArrived()
    {
        var dir = Directory.CreateTempSubdirectory("obmeno-wav-").FullName;
        var session = NewSession("two");
        var caller = session.GetOrCreateParticipant("CALLER", "sip:caller@127.0.0.2");
        var taker = session.GetOrCreateParticipant("TAKER", "sip:taker@127.0.0.1");
        session.AddOrUpdateDialog(new Dialog { Id = "d", CallId = "two", FromTag = "f1", ToTag = "t1", FromParticipantId = caller.Id, ToParticipantId = taker.Id, State = DialogState.Confirmed });
        var writer = new AudioFileWriter(new DataAgentConfiguration { DataPath = dir }, new RealtimeAudioConfiguration { EnableWavFileCreation = true }, Logger.None, session);
        var start = DateTime.UtcNow;
        void Send(string participantId, uint rtpBase, int i, int firstArrivalMs)
            => writer.WriteToWavFile(new RTPPacketInfo
            {
                Encoding = AudioEncodings.G711U, SequenceNumber = (ushort)i, Timestamp = rtpBase + (uint)i * 160, Payload = new byte[160],
                ParticipantId = participantId, DialogId = "d", SourceEndpoint = new IPEndPoint(IPAddress.Loopback, 1), DestinationEndpoint = new IPEndPoint(IPAddress.Loopback, 2),
                ArrivalTime = start.AddMilliseconds(firstArrivalMs + i * 20)
            });

        // Each source starts its RTP timestamps from its own base; the taker's first packet arrives 100 ms after the caller's.
        for (var i = 0; i < 50; i++)
        {
            Send(caller.Id, 3_000_000, i, 0);
            Send(taker.Id, 40_000, i, 100);
        }
        writer.Dispose();

        using var wav = new WaveFileReader(Path.Combine(dir, "audio", "two_multichannel.wav"));
        Assert.Equal(800 + 50 * 160, wav.SampleCount);
    }

    [Fact]
    public void AFragmentCapturedTwiceStillReassemblesItsSipMessage()
    {
        var sip = Encoding.ASCII.GetBytes("OPTIONS sip:taker@127.0.0.1 SIP/2.0\r\n" + new string('x', 2000) + "\r\n\r\n");
        var udp = new UdpPacket(5060, 5060) { PayloadData = sip };
        var datagram = udp.Bytes;
        RawCapture Fragment(int from, int length, bool more)
        {
            var ip = new IPv4Packet(IPAddress.Parse("127.0.0.2"), IPAddress.Parse("127.0.0.1")) { Id = 7, TimeToLive = 64, Protocol = PacketDotNet.ProtocolType.Udp, FragmentOffset = from / 8, FragmentFlags = (ushort)(more ? 1 : 0), PayloadData = datagram[from..(from + length)] };
            ip.UpdateCalculatedValues();
            var frame = new EthernetPacket(PhysicalAddress.Parse("02-00-00-00-00-01"), PhysicalAddress.Parse("02-00-00-00-00-02"), EthernetType.IPv4) { PayloadPacket = ip };
            return new RawCapture(LinkLayers.Ethernet, new PosixTimeval(DateTime.UtcNow), frame.Bytes);
        }
        var reassembler = new UdpReassembler();
        UdpReassemblyResult Process(RawCapture raw) => reassembler.ProcessPacket(raw, Packet.ParsePacket(raw.LinkLayerType, raw.Data).Extract<IPv4Packet>(), new PacketCounterEnricher());

        var first = Fragment(0, 1480, more: true);
        Process(first);
        Process(first);
        var result = Process(Fragment(1480, datagram.Length - 1480, more: false));

        Assert.Equal(sip, result.ReassembledUdpPacket?.PayloadData);
    }

    [Theory]
    [InlineData(AudioEncodings.G711U, 0xFF, 0)]
    [InlineData(AudioEncodings.G711U, 0x00, -32124)]
    [InlineData(AudioEncodings.G711A, 0xD5, 8)]
    public void G711DecodesToLittleEndianPcm16(AudioEncodings encoding, byte encoded, short sample)
    {
        var pcm = AudioCodecHandler.DecodeToLinearPcm([encoded, encoded], encoding);

        Assert.Equal(4, pcm.Length);
        Assert.Equal(sample, BitConverter.ToInt16(pcm, 2));
    }

    [Fact]
    public void UnknownEncodingIsRefused()
        => Assert.Throws<NotSupportedException>(() => AudioCodecHandler.DecodeToLinearPcm([1], AudioEncodings.UNKNOWN));
}
