namespace SolleVia.Sipy.Core.SipRec.Contracts;

/// <summary>
/// Reason a call-end bridge message was produced.
/// </summary>
public enum SipRecCallEndReason
{
    /// <summary>
    /// The call ended because SIP BYE was observed.
    /// </summary>
    Bye,

    /// <summary>
    /// The SIPREC connector timed out or cleaned up inactive state.
    /// </summary>
    Timeout,

    /// <summary>
    /// The SIPREC connector is shutting down owned call state.
    /// </summary>
    ConnectorShutdown,

    /// <summary>
    /// The call ended because of an implementation-defined error.
    /// </summary>
    Error,
}
