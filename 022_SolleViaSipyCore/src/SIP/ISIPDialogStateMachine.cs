using SIPSorcery.SIP;

namespace SolleVia.Sipy.Core.SIP;

/// <summary>
/// Represents the current state of a SIP dialog.
/// </summary>
public enum DialogState
{
    /// <summary>The state is not known.</summary>
    Unknown,

    /// <summary>The initial INVITE was seen and nothing answered it yet.</summary>
    Initial,

    /// <summary>The dialog has been established but not yet confirmed.</summary>
    Early,

    /// <summary>The dialog is ringing.</summary>
    Ringing,

    /// <summary>The dialog is carrying early media.</summary>
    EarlyMedia,

    /// <summary>The dialog has been confirmed.</summary>
    Confirmed,

    /// <summary>The 2xx was acknowledged, so media flows.</summary>
    Established,

    /// <summary>The dialog is waiting for completion.</summary>
    CompletionPending,

    /// <summary>The dialog has completed successfully.</summary>
    Completed,

    /// <summary>The dialog has been terminated.</summary>
    Terminated,

    /// <summary>The INVITE was answered with a final failure before any answer.</summary>
    Rejected,
}

/// <summary>
/// Observes SIP messages and maintains the current dialog state.
/// </summary>
public interface ISIPDialogStateMachine
{
    /// <summary>
    /// Gets the current dialog state.
    /// </summary>
    DialogState CurrentState { get; }

    /// <summary>
    /// Gets the previous dialog state.
    /// </summary>
    DialogState PreviousState { get; }

    /// <summary>
    /// Observes a SIP request.
    /// </summary>
    void ObserveRequest(SIPRequest request);

    /// <summary>
    /// Observes a SIP response.
    /// </summary>
    void ObserveResponse(SIPResponse response);

    /// <summary>
    /// Forces the state machine to the terminated state.
    /// </summary>
    void ForceTerminate();
}
