namespace SolleVia.Acquisition;

/// <summary>Outcome of a stopped capture.</summary>
public enum CaptureStopStatus
{
    /// <summary>
    /// Zero is the default, so an uninitialized status reads as a clean completion.
    /// </summary>
    CompletedWithoutError = 0,
    ErrorWhileCapturing = 1,
}
