/*
 * Event data for a stopped capture device: its name, its stop status, whether the stop was
 * unexpected, and how many devices are still active.
 */
using SharpPcap;

namespace SolleVia.Sipy.Core.Services;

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
