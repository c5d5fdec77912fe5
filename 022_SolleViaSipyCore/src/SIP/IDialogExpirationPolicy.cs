namespace SolleVia.Sipy.Core.SIP;

/// <summary>
/// Supplies the idle windows used by the dialog state machine.
/// </summary>
/// <remarks>
/// Production owners provide this from configuration rather than from startup
/// assumptions about the SIP network.
/// </remarks>
public interface IDialogExpirationPolicy
{
    /// <summary>
    /// Returns the early-dialog idle timeout before external SIP idle evaluation.
    /// </summary>
    TimeSpan EarlySipIdle { get; }

    /// <summary>
    /// Returns the confirmed-dialog idle timeout before external SIP idle evaluation.
    /// </summary>
    TimeSpan ConfirmedSipIdle { get; }

    /// <summary>
    /// Returns the RTP idle timeout used by RTP idle evaluation.
    /// </summary>
    TimeSpan RtpIdle { get; }

    /// <summary>
    /// Returns the terminated-state grace period used by final completion.
    /// </summary>
    TimeSpan TerminatedFinalGrace { get; }
}
