namespace SolleVia.Transport;

/// <summary>
/// Why an observed capture stream ended.
/// </summary>
public enum CaptureStreamEndReason
{
    CleanFin,
    Completed,
    FlowLimit,
    IdleTimeout,
    ReassemblyLimit,
    Replaced,
    Reset,
    Shutdown,
}
