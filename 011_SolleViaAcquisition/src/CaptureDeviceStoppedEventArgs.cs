using SharpPcap;

namespace SolleVia.Acquisition;

/// <summary>
/// Per-device stop notification raised by <see cref="PacketCaptureSource.CaptureDeviceStopped"/>.
/// </summary>
public sealed class CaptureDeviceStoppedEventArgs(
    string deviceName,
    CaptureStoppedEventStatus status,
    bool unexpected,
    int remainingActiveDevices) : EventArgs
{
    public string DeviceName { get; } = deviceName;
    public CaptureStoppedEventStatus Status { get; } = status;
    public bool Unexpected { get; } = unexpected;
    public int RemainingActiveDevices { get; } = remainingActiveDevices;
}
