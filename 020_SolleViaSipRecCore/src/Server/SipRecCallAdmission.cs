namespace SolleVia.SipRec.Core.Server;

/// <summary>
/// What an <see cref="ISipRecCallAdmissionPolicy"/> sees of a new SIPREC recording request
/// before any media resources are allocated for it.
/// </summary>
/// <param name="CallId">The SIP Call-ID of the initial INVITE.</param>
/// <param name="Signaling">The socket pair and Request-URI host the INVITE arrived on.</param>
/// <param name="ReceivedAt">When the INVITE was received.</param>
public sealed record SipRecCallAdmissionContext(
    string CallId,
    SipRecSignalingInfo Signaling,
    DateTimeOffset ReceivedAt);

/// <summary>
/// The answer of an <see cref="ISipRecCallAdmissionPolicy"/>. A refused request names its
/// <see cref="Rejection"/>, which the server maps to the SIP final response.
/// </summary>
/// <param name="IsAccepted">Whether the recording session may be opened.</param>
/// <param name="Rejection">Why the request is refused; required when not accepted.</param>
/// <param name="Reason">Free text for the log.</param>
public sealed record SipRecCallAdmissionDecision(
    bool IsAccepted,
    SipRecCallAdmissionRejection? Rejection = null,
    string? Reason = null);
