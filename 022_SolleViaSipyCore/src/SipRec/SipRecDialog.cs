using Microsoft.Extensions.Logging;

namespace SolleVia.Sipy.Core.SipRec;

/// <summary>
/// Represents the SIPREC dialog messages that should be sent to the SRS peer.
/// </summary>
public sealed record SipRecDialog(string CallId, string InviteMessage, string ResponseMessage)
{
    /// <summary>
    /// Gets the SIP Call-ID associated with this dialog.
    /// </summary>
    public string CallId { get; init; } = CallId;

    /// <summary>
    /// Gets the serialized INVITE message that requests SIPREC recording.
    /// </summary>
    public string InviteMessage { get; init; } = InviteMessage;

    /// <summary>
    /// Gets the serialized 200 OK response the SRC should send to the SRS.
    /// </summary>
    public string ResponseMessage { get; init; } = ResponseMessage;

    /// <summary>
    /// Gets the number of concurrently active audio streams observed for this dialog.
    /// </summary>
    public int? ActiveAudioStreamCount { get; init; }
}
