using SharpPcap;

namespace ObmeNo.Connectors.RealtimeAudio.Sources;

/// <summary>
/// Interface for packet sources that can capture network packets
/// </summary>
public interface IIPacketSource
{
    /// <summary>
    /// Event triggered when a packet is received
    /// </summary>
    event EventHandler<RawCapture> OnPacketReceived;

    /// <summary>
    /// Start capturing packets
    /// </summary>
    void StartCapture();

    /// <summary>
    /// Stop capturing packets
    /// </summary>
    void StopCapture();
}
