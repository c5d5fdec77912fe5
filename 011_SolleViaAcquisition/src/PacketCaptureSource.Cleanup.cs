using SharpPcap;

namespace SolleVia.Acquisition;

public sealed partial class PacketCaptureSource
{
    /// <summary>
    /// Detaches this instance's handlers from a device and closes it. Errors are logged, not thrown.
    /// </summary>
    private void CleanupDevice(ICaptureDevice device)
    {
        RetirePacketSession(device);
        device.OnCaptureStopped -= OnCaptureStopped;
        SafeInvoke(device.Close, $"closing capture device {device.Name}");
    }
}
