/*
 * Bundles the packet capture service, packet buffer, RTP media buffer and SIP user agent server so
 * they can be passed and disposed as one unit, next to a record that carries the leg kind, trunk
 * channel, call id, station and side flag of a pending park continuation.
 */
using SolleVia.Sipy.Core.Buffers;
using SolleVia.Sipy.Core.Services;
using SolleVia.Sipy.Core.SIP;

namespace ObmeNo.Connectors.SIPY.Services;

internal sealed record SipyPendingParkContinuation(
    ObmeNo.Connectors.SIPY.ViperFeed.ViperLegKind Kind,
    string TrunkChannel,
    string UniqueCallId,
    string Station,
    bool PositionOnFromSide);

internal sealed class SipyServiceContext : IDisposable
{
    private readonly PacketCaptureService? _packetCapture;
    private readonly PacketBuffer _packetBuffer;
    private readonly RTPMediaBuffer _rtpMediaBuffer;
    private readonly SIPUserAgentServer _sipUserAgentServer;
    private bool _disposed;

    public SipyServiceContext(
        PacketCaptureService? packetCapture,
        PacketBuffer packetBuffer,
        RTPMediaBuffer rtpMediaBuffer,
        SIPUserAgentServer sipUserAgentServer)
    {
        _packetCapture = packetCapture;
        _packetBuffer = packetBuffer;
        _rtpMediaBuffer = rtpMediaBuffer;
        _sipUserAgentServer = sipUserAgentServer;
    }

    public PacketCaptureService? PacketCapture => _packetCapture;

    public PacketBuffer PacketBuffer => _packetBuffer;

    public RTPMediaBuffer RtpMediaBuffer => _rtpMediaBuffer;

    public SIPUserAgentServer SipUserAgentServer => _sipUserAgentServer;

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Disposes the SIP server first, then the media buffer, packet buffer and optional
        // capture. _disposed is set only after all four return, so if one Dispose throws, a later
        // call starts again from the SIP server.
        _sipUserAgentServer.Dispose();
        _rtpMediaBuffer.Dispose();
        _packetBuffer?.Dispose();
        _packetCapture?.Dispose();
        _disposed = true;
    }
}
