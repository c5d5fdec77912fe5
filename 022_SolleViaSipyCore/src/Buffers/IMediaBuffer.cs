using SolleVia.Sipy.Core.RTP;

namespace SolleVia.Sipy.Core.Buffers;

/// <summary>
/// Contracts for subscribing to RTP packets that match a given stream filter.
/// Callbacks run synchronously in the capture processing path.
/// </summary>
public interface IMediaBuffer : IDisposable
{
    /// <summary>
    /// Subscribes to RTP packets matching the supplied endpoint filter.
    /// </summary>
    void AddListener(RTPStreamMatch filter, RTPPacketReceived callback);

    /// <summary>
    /// Removes a previously registered RTP packet callback.
    /// </summary>
    bool RemoveListener(RTPPacketReceived callback);

    /// <summary>
    /// Callback invoked for each matching RTP packet.
    /// </summary>
    public delegate void RTPPacketReceived(RTPPacket packet, RTPStreamMatchDirection? direction);

}
