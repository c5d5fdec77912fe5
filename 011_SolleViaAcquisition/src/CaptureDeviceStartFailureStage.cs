namespace SolleVia.Acquisition;

/// <summary>Stage at which starting a capture device failed.</summary>
public enum CaptureDeviceStartFailureStage
{
    /// <summary>
    /// Zero is the default, so an uninitialized stage reads as Open.
    /// </summary>
    Open = 0,
    Start = 1,
}
