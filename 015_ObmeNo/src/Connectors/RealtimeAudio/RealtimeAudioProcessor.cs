using System.Net;
using System.Threading.Channels;
using ObmeNo.Configuration;
using ObmeNo.Core.Logging;
using ObmeNo.Models.AppConnect;
using ObmeNo.Models.Realtime;
using PacketDotNet;
using SharpPcap;
using SharpPcap.LibPcap;
using SIPSorcery.Net;
using SIPSorcery.SIP;
using Serilog;

namespace ObmeNo.Connectors.RealtimeAudio;

/// <summary>
/// Takes captured packets in arrival order: UDP is reassembled, SIP goes to the SIP handler and RTP
/// is matched to the RTP sources the call's participants announced in SDP and handed to that call's
/// audio processor.
/// </summary>
public class RealtimeAudioProcessor : IAsyncDisposable
{
    private readonly ILogger _logger;
    private readonly CallManager _callManager;
    private readonly SIPHandler _sipHandler;
    private readonly PacketCounterEnricher _packetCounterEnricher;
    private readonly RealtimeAudioConfiguration _configuration;
    private readonly UdpReassembler _udpReassembler = new();
    private readonly Channel<RawCapture> _packets = Channel.CreateUnbounded<RawCapture>(new UnboundedChannelOptions { SingleReader = true });
    private readonly CancellationTokenSource _cts = new();
    private Task? _processingTask;

    public RealtimeAudioProcessor(ILogger logger, CallManager callManager, SIPHandler sipHandler,
        PacketCounterEnricher packetCounterEnricher, RealtimeAudioConfiguration configuration)
    {
        _logger = logger.ForContext<RealtimeAudioProcessor>();
        _callManager = callManager;
        _sipHandler = sipHandler;
        _packetCounterEnricher = packetCounterEnricher;
        _configuration = configuration;
    }

    /// <summary>
    /// A capture file is replayed once, so calls in it are not cleaned up for inactivity.
    /// </summary>
    public void Initialize(List<Position> positions, ConnectorDto connector, bool fromPcap)
    {
        _callManager.UpdatePositions(positions);
        _callManager.Initialize(connector, fromPcap);
        _processingTask ??= Task.Run(ProcessPacketsAsync);
    }

    public void EnqueuePacket(object? sender, RawCapture rawCapture)
    {
        _packets.Writer.TryWrite(rawCapture);
    }

    private async Task ProcessPacketsAsync()
    {
        try
        {
            await foreach (var rawCapture in _packets.Reader.ReadAllAsync(_cts.Token))
            {
                try
                {
                    await ProcessPacket(rawCapture);
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Error processing captured packet");
                }
            }
        }
        catch (OperationCanceledException) when (_cts.IsCancellationRequested)
        {
        }
    }

    internal async Task ProcessPacket(RawCapture rawCapture)
    {
        _packetCounterEnricher.Increment();
        var packet = Packet.ParsePacket(rawCapture.LinkLayerType, rawCapture.Data);
        var ipv4Packet = packet.Extract<IPv4Packet>();
        if (ipv4Packet == null)
        {
            return;
        }

        var reassembly = _udpReassembler.ProcessPacket(rawCapture, ipv4Packet, _packetCounterEnricher);
        var udpPacket = reassembly.ReassembledUdpPacket;
        if (udpPacket == null || udpPacket.PayloadData == null || udpPacket.PayloadData.Length == 0)
        {
            return;
        }

        var payload = udpPacket.PayloadData;
        var source = new IPEndPoint(ipv4Packet.SourceAddress, udpPacket.SourcePort);
        var destination = new IPEndPoint(ipv4Packet.DestinationAddress, udpPacket.DestinationPort);

        // RTP version 2 sets the top two bits of the first byte; SIP starts with an ASCII letter.
        if (payload[0] >> 6 == 2)
        {
            await HandleRtp(rawCapture, payload, source, destination);
            return;
        }

        var sipMessageBuffer = SIPMessageBuffer.ParseSIPMessage(payload,
            new SIPEndPoint(SIPProtocolsEnum.udp, destination), new SIPEndPoint(SIPProtocolsEnum.udp, source));
        if (sipMessageBuffer == null)
        {
            return;
        }

        var callSession = await _sipHandler.HandleSIPMessage(sipMessageBuffer);
        if (callSession != null)
        {
            WriteToCallPcap(callSession, reassembly.ConstituentRawFragments ?? [rawCapture]);
        }
    }

    private async Task HandleRtp(RawCapture rawCapture, byte[] payload, IPEndPoint source, IPEndPoint destination)
    {
        if (!RTPPacket.TryParse(payload, out var rtpPacket, out _))
        {
            return;
        }

        var sourceIp = source.Address.ToString();
        foreach (var callSession in _callManager.ActiveCalls)
        {
            foreach (var participant in callSession.GetParticipants())
            {
                var rtpSource = participant.RtpSources.LastOrDefault(s =>
                    s.EndTime == null && s.Port == source.Port && s.Ip == sourceIp);
                if (rtpSource == null)
                {
                    continue;
                }

                rtpSource.SSRC ??= rtpPacket.Header.SyncSource;
                callSession.LastRtpActivity = DateTime.UtcNow;
                WriteToCallPcap(callSession, [rawCapture]);
                await callSession.AudioProcessor.AddPacket(new RTPPacketInfo
                {
                    Encoding = DetermineEncoding(rtpPacket.Header.PayloadType),
                    Payload = rtpPacket.Payload,
                    SequenceNumber = rtpPacket.Header.SequenceNumber,
                    SSRC = rtpPacket.Header.SyncSource,
                    Timestamp = rtpPacket.Header.Timestamp,
                    SourceEndpoint = source,
                    DestinationEndpoint = destination,
                    DialogId = rtpSource.DialogId,
                    ParticipantId = participant.Id,
                    PcapTimestamp = rawCapture.Timeval.Date
                });
                return;
            }
        }
    }

    internal static AudioEncodings DetermineEncoding(int payloadType)
    {
        return payloadType switch
        {
            0 => AudioEncodings.G711U,
            8 => AudioEncodings.G711A,
            3 => AudioEncodings.GSM,
            18 => AudioEncodings.G729,
            _ => AudioEncodings.UNKNOWN
        };
    }

    private void WriteToCallPcap(CallSession callSession, IEnumerable<RawCapture> rawCaptures)
    {
        if (!_configuration.EnablePerCallPcap || string.IsNullOrEmpty(callSession.CallId))
        {
            return;
        }

        try
        {
            if (callSession.PcapWriter == null)
            {
                Directory.CreateDirectory(_configuration.WavFileOutputPath);
                var fileName = string.Concat(callSession.CallId.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
                var writer = new CaptureFileWriterDevice(Path.Combine(_configuration.WavFileOutputPath, fileName + ".pcap"));
                writer.Open(new DeviceConfiguration { LinkLayerType = rawCaptures.First().LinkLayerType });
                callSession.PcapWriter = writer;
            }

            foreach (var rawCapture in rawCaptures)
            {
                callSession.PcapWriter.Write(rawCapture);
            }
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "CallId: {CallId} - Could not write the call's pcap file", callSession.CallId);
        }
    }

    public async ValueTask DisposeAsync()
    {
        _packets.Writer.TryComplete();
        _cts.Cancel();
        if (_processingTask != null)
        {
            await _processingTask.ConfigureAwait(false);
        }
        _cts.Dispose();
    }
}
