namespace SolleVia.DataAgent.Workers.CST.Core
{
    /// <summary>
    /// Why WorkerHost.RunAsync returned; Program turns it into the process exit code.
    /// </summary>
    public enum WorkerStopReason
    {
        InputClosed,
        Shutdown,
        Overloaded,
        FrameTooLarge,
        InitializeFailed,
        HostProtocolError,
        CshrInvariantViolation
    }
}
