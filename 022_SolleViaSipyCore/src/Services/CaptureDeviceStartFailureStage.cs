using SharpPcap;

namespace SolleVia.Sipy.Core.Services;

/// <summary>
/// Identifies which pcap operation failed while preparing exclusive capture device access.
/// </summary>
public enum CaptureDeviceStartFailureStage
{
    /// <summary>
    /// The pcap <see cref="ICaptureDevice.Open"/> call failed.
    /// </summary>
    Open,

    /// <summary>
    /// The pcap <see cref="ICaptureDevice.StartCapture"/> call failed.
    /// </summary>
    Start,
}
