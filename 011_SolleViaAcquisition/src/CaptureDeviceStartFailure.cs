namespace SolleVia.Acquisition;

/// <summary>
/// Describes a capture interface that failed to start.
/// </summary>
/// <param name="DeviceName">Name of the failed capture interface.</param>
/// <param name="Stage">Lifecycle stage where the failure occurred.</param>
public sealed record CaptureDeviceStartFailure(
    string DeviceName,
    CaptureDeviceStartFailureStage Stage);
