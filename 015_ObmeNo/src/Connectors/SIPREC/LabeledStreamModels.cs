using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.Logging;
using NAudio.Wave;
using SIPSorcery.Net;

namespace ObmeNo.Connectors.SIPREC;

/// <summary>
///     Represents an RTP media stream from a SIPREC session with its labeled data
/// </summary>
public class RTPMediaStream
{
    public List<int> PayloadTypes { get; set; } = [];
    public List<string> Codecs { get; set; } = [];
    public string MediaType { get; set; }

    /// <summary>
    ///     Remote port for RTP traffic
    /// </summary>
    public int RemotePort { get; set; }

    /// <summary>
    ///     Local allocated RTP port
    /// </summary>
    public int LocalRtpPort { get; set; }

    /// <summary>
    ///     Local allocated RTCP port
    /// </summary>
    public int LocalRtcpPort { get; set; }

    /// <summary>
    ///     Protocol for the RTP stream (usually "RTP/AVP")
    /// </summary>
    public string? Protocol { get; set; }

    /// <summary>
    ///     Media stream direction (sendonly, recvonly, sendrecv, inactive)
    /// </summary>
    public string? Direction { get; set; }

    /// <summary>
    ///     Connection address for the media
    /// </summary>
    public string? ConnectionInfo { get; set; }

    /// <summary>
    ///     SSRC (Synchronization Source) identifier for this RTP stream
    /// </summary>
    public uint? SSRC { get; set; }

    public int PacketCount { get; set; }

    /// <summary>
    ///     Label ID(s) from the SIPREC metadata that this media stream corresponds to
    /// </summary>
    public string? Label { get; set; }

    /// <summary>
    ///     Associated participant data from SIPREC metadata
    /// </summary>
    public LabeledStreamData? StreamData { get; set; }

    public DateTime? LastCommunication { get; set; }

    public string? GetAor()
    {
        var participant = StreamData?.GetParticipant;
        // Returns "unknown" instead of null when there is no stream data or no AOR.
        return participant?.Aor ?? "unknown";
    }

    public RTPChannel? RtpChannel { get; set; }

    /// <summary>
    ///     Returns a method that when called, stops further packet processing for this stream
    /// </summary>
    public Action? UnSubscribePacketEvent { get; set; }

    public WaveFileWriter? WaveFile { get; set; }

    public void StartWav(string fileName, WaveFormat? waveFormat = null)
    {
        // With no format given, the file is 8 kHz, 16-bit mono PCM.
        waveFormat ??= new WaveFormat(8000, 16, 1);
        WaveFile = new WaveFileWriter(fileName, waveFormat);
    }

    /// <summary>
    /// Each step catches its own exceptions so that a failure does not stop the later steps. Packet
    /// events are dropped before the channel and the file close.
    /// </summary>
    public void Close(string reason)
    {
        try
        {
            // Unsubscribe from RTP packet events first
            UnSubscribePacketEvent?.Invoke();
        } catch {}
        
        try
        {
            RtpChannel?.Close(reason);
        }
        catch {}

        try
        {
            WaveFile?.Close();
        }
        catch {}
        
    }
}

/// <summary>
///     Manages RTP port allocation for SIPREC sessions
/// </summary>
public class PortManager
{
    private readonly int _endPort;
    private readonly HashSet<int> _allocatedPorts = [];
    private readonly object _lock = new();
    private readonly int _startPort;

    public PortManager(int startPort, int endPort)
    {
        _startPort = startPort;
        _endPort = endPort;
    }

    /// <summary>
    ///     Allocates a pair of consecutive ports (RTP and RTCP)
    /// </summary>
    public (int rtpPort, int rtcpPort)? AllocatePortPair()
    {
        // Walks even steps from _startPort, so pairs are even/odd only when _startPort is even.
        // Both ports stay below _endPort. Example: 10000..10004 offers 10000/10001 and
        // 10002/10003.
        lock (_lock)
        {
            // RTP ports should be even numbers, RTCP ports should be odd (RTP + 1)
            for (var port = _startPort; port < _endPort - 1; port += 2)
            {
                var rtpPort = port;
                var rtcpPort = port + 1;

                if (_allocatedPorts.Contains(rtpPort) || _allocatedPorts.Contains(rtcpPort)) continue;
                // Test if ports are actually available
                if (!IsPortAvailable(rtpPort) || !IsPortAvailable(rtcpPort)) continue;
                _allocatedPorts.Add(rtpPort);
                _allocatedPorts.Add(rtcpPort);
                return (rtpPort, rtcpPort);
            }

            return null;
        }
    }

    /// <summary>
    ///     Releases a pair of ports back to the pool
    /// </summary>
    public void ReleasePortPair(int rtpPort, int rtcpPort)
    {
        lock (_lock)
        {
            _allocatedPorts.Remove(rtpPort);
            _allocatedPorts.Remove(rtcpPort);
        }
    }

    /// <summary>
    ///     Tests if a port is actually available on the system
    /// </summary>
    private bool IsPortAvailable(int port)
    {
        try
        {
            // Only IPv4 on all interfaces is checked.
            using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            socket.Bind(new IPEndPoint(IPAddress.Any, port));
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    ///     Gets the current allocation status for debugging
    /// </summary>
    public int GetAllocatedPortCount()
    {
        lock (_lock)
        {
            return _allocatedPorts.Count;
        }
    }
}
