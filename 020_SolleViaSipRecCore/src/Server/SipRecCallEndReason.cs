namespace SolleVia.SipRec.Core.Server;

/// <summary>
/// Identifies the transport-level end reason for a tracked SIPREC dialog.
/// </summary>
public enum SipRecCallEndReason
{
    /// <summary>The recording session ended through a SIP BYE.</summary>
    Bye,

    /// <summary>The recording session ended because the server call timeout elapsed.</summary>
    Timeout,

    /// <summary>The recording session ended because the server is stopping.</summary>
    ServerStopping,

    /// <summary>The recording session ended because of an internal processing error.</summary>
    Error
}
