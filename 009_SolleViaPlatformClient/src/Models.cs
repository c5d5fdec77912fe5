using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SolleVia.PlatformClient;

// ---------------------------------------------------------------------------
// Call Type
// ---------------------------------------------------------------------------

/// <summary>
/// Specifies the voice quality profile used when origination a platform call.
/// Determines the audio codec, bandwidth, and mixing strategy applied to the call.
/// </summary>
public enum PlatformCallType
{
    /// <summary>
    /// Platform default call type, to be used when no explicit selection
    /// is needed. The underlying type resolves to a standard voice-grade profile.
    /// </summary>
    [JsonStringEnumMemberName("default")]
    Default,

    /// <summary>
    /// High-fidelity voice profile (for ex: 44.1kHZ sample rate). Provides higher audio
    /// quality at the cost of increased bandwidth consumption.
    /// </summary>
    [JsonStringEnumMemberName("hiFi")]
    HiFi,

    /// <summary>
    /// Low-bitrate voice profile optimized for constrained networks.
    /// Lower audio quality, suitable if bandwidth is limited.
    /// </summary>
    [JsonStringEnumMemberName("lowBitRate")]
    LowBitRate,

    /// <summary>
    /// Low-latency voice profile optimized for real-time responsiveness.
    /// Recommended for live two-way conversations where delay must be
    /// minimised, typically at the expense of higher bandwidth.
    /// </summary>
    [JsonStringEnumMemberName("lowLatency")]
    LowLatency
}

// ---------------------------------------------------------------------------
// Request
// ---------------------------------------------------------------------------

/// <summary>
/// Platform call request that can be used to override
/// defaults applied when establishing a new platform call. Null properties
/// are omitted from the wire payload, causing the platform to apply its defaults.
/// </summary>
public class PlatformCallStartRequest
    {
        /// <summary>
        /// Address of the user who is making the call. Defaults to the client's own address.
        /// </summary>
        public string? From { get; set; }

    /// <summary>
    /// Address of the user who should receive the call. Must be specified for the call to be processed.
    /// </summary>
    public string? To { get; set; }

    /// <summary>
    /// Optional type of call like 'default', 'lowLatency', 'lowBitRate' and 'hiFi'.
    /// </summary>
    public PlatformCallType? CallType { get; set; }

    /// <summary>
    /// Position ID (or caller ID) of the user on whose behalf this call is being requested.
    /// Used as the displayed caller ID when the call is delivered to the destination.
    /// </summary>
    public string? PositionId { get; set; }
}

// ---------------------------------------------------------------------------
// Response
// ---------------------------------------------------------------------------

/// <summary>
/// Dialog (call semi-session) state
/// </summary>
public enum PlatformDialogState
{
    /// <summary>
    /// The dialog is about to be established. (Not set explicitly.)
    /// </summary>
    [JsonStringEnumMemberName("PENDING")]
    Pending,

    /// <summary>
    /// The dialog has been established (initial INVITE was answered with code 200). (Not set explicitly.)
    /// </summary>
    [JsonStringEnumMemberName("ESTABLISHED")]
    Established,

    /// <summary>
    /// The dialog has ended. Final state. (Not set explicitly.)
    /// </summary>
    [JsonStringEnumMemberName("TERMINATED")]
    Terminated,

    /// <summary>
    /// The dialog has ended because there was no answer either some client or proxies involved. Final state.
    /// </summary>
    [JsonStringEnumMemberName("NOT_FOUND")]
    NotFound,

    /// <summary>
    /// The dialog has been terminated because it has been confirmed as hung by a call control operator. Final state.
    /// </summary>
    [JsonStringEnumMemberName("CONFIRMED_AS_HUNG")]
    ConfirmedAsHung
}

/// <summary>
/// The state of the actually created call semi-session within one platform call.
/// </summary>
public record PlatformDialog
{
    /// <summary>Dialog (call semi-session) ID.</summary>
    public string? Id { get; init; }

    /// <summary>Unique identifier of the call.</summary>
    public string? CallId { get; init; }

    /// <summary>SIP client call identifier for the originating party.</summary>
    public string? FromTag { get; init; }

    /// <summary>SIP client call identifier for the receiving party (often empty).</summary>
    public string? ToTag { get; init; }

    /// <summary>ID of the participant who created the dialog.</summary>
    public string? FromParticipantId { get; init; }

    /// <summary>State of the originating participant at the time of dialog state snapshot.</summary>
    public PlatformParticipantState FromParticipantState { get; init; }

    /// <summary>ID of the participant who received the incoming call.</summary>
    public string? ToParticipantId { get; init; }

    /// <summary>State of the receiving participant at the time of dialog state snapshot.</summary>
    public PlatformParticipantState ToParticipantState { get; init; }

    /// <summary>For BYE control commands - ID of the dialog being replaced (if it was 'INVITE replaces').</summary>
    public string? ReplacesDialogId { get; init; }

    /// <summary>For INVITE control commands - list of replaced dialog IDs.</summary>
    public IReadOnlyList<string>? ReplacedByDialogs { get; init; }

    /// <summary>Whether the call is considered active based on participant antenna connections.</summary>
    public bool IsActive { get; init; }

    /// <summary>Indicates whether the call is being put on hold or has been taken off hold.</summary>
    public bool IsOnHold { get; init; }

    /// <summary>Current state of the dialog.</summary>
    public PlatformDialogState State { get; init; }

    /// <summary>RFC3339 timestamp of when the created call was first seen by the registrar.</summary>
    public DateTime FirstSeen { get; init; }

    /// <summary>RFC3339 timestamp of the last update on this dialogagent activity.</summary>
    public DateTime LastSeen { get; init; }

    /// <summary>RFC3339 timestamp when the party answered the call (null if not answered).</summary>
    public DateTime? AnsweredTime { get; init; }

    /// <summary>Why the dialog was terminated, taken from the BYE payload (null if not terminated).</summary>
    public string? TerminationReason { get; init; }
}

/// <summary>
/// The state of the call participant.
/// </summary>
public enum PlatformParticipantState
{
    /// <summary>
    /// The call participant is dialing to connect to the software's call processing.
    /// </summary>
    [JsonStringEnumMemberName("INVITING")]
    Inviting,

    /// <summary>
    /// The call participant is actively connected to the software's call processing
    /// or has been connected since the platform was started.
    /// </summary>
    [JsonStringEnumMemberName("CONNECTED")]
    Connected,

    /// <summary>
    /// The final state of the participant which participated in a call.
    /// </summary>
    [JsonStringEnumMemberName("DISCONNECTED")]
    Disconnected,

    /// <summary>
    /// The state has not been determined yet.
    /// </summary>
    [JsonStringEnumMemberName("NOT_DETERMINED")]
    NotDetermined
}

/// <summary>
/// A platform call provides full call information and state.
/// </summary>
/// <param name="PlatformId">ID of the platform that processed the call.</param>
/// <param name="Id">ID of the call generated by SolleVia Call Processing Services (CPS).</param>
/// <param name="TraceId">For debugging purposes in case of call part on remote site.</param>
/// <param name="CallType">Type of the call as defined by the requesting client.</param>
/// <param name="Dialogs">List of SIP dialogs (call semi-sessions) applicable to this call.</param>
public record PlatformCallResponse(
    string? PlatformId,
    string? Id,
    string? TraceId,
    PlatformCallType CallType,
    IReadOnlyList<PlatformDialog> Dialogs
);

// ---------------------------------------------------------------------------
// Call Detail Records (CDR)
// ---------------------------------------------------------------------------

/// <summary>
/// Represents the connection detail record (CDR), also known as the SIP detail record.
/// </summary>
public record PlatformCdrParticipant
{
    /// <summary>The phone number of the participant.</summary>
    public string? PhoneNumber { get; init; }

    /// <summary>The role of the participant. See available values in the CallHandlingRole table (see the CallHandlingRole data model). Returned only if the processed call was sent with the provided participant role.</summary>
    public string? Role { get; init; }

    /// <summary>The name of the participant.</summary>
    public string? DisplayName { get; init; }

    /// <summary>The Position ID of the call handler. Returned only for call handlers (users with the Console Operator platform role). Not present when the participant is a call taker, including Conference Owner.</summary>
    public string? PositionId { get; init; }

    /// <summary>The position name of the call handler, if the call was processed by a call handler (user with the Console Operator role). Returned only for call handlers.</summary>
    public string? PositionName { get; init; }

    /// <summary>The UTC, ISO 8601 time and date stamp that indicates when the call participant joined the call. Can be <c>null</c> if the participant did not join.</summary>
    public DateTime? JoinedAt { get; init; }

    /// <summary>The UTC, ISO 8601 time and date stamp that indicates when the call participant left the call. Can be <c>null</c> if the participant is still in the call.</summary>
    public DateTime? LeftAt { get; init; }
}

/// <summary>
/// An object containing call information about the established call. 
/// </summary>
/// <param name="Ref">ID of the call generated by SolleVia Call Processing Services (CPS).</param>
/// <param name="ConferenceId">The ID of the conference, if the call was available on the conferencing platform.</param>
/// <param name="Type">The type of the call.</param>
/// <param name="SourceName">The name of the source of the call (call originator).</param>
/// <param name="DestinationName">The name of the destination of the call (call recipient).</param>
/// <param name="Direction">The mission of the 'Source' participant in a call. Can be 'incoming', 'outgoing' or 'other'.</param>
/// <param name="InitialReferralTime">The UTC, ISO 8601 time and date stamp that indicates when the call starts to be processed.</param>
/// <param name="ClosedAt">The UTC, ISO 8601 time and date stamp that indicates when the call is closed. Can be null if the call is still active.</param>
/// <param name="UpdatedAt">The UTC, ISO 8601 time and date stamp that indicates when the call was last updated (time of last call participants change).</param>
/// <param name="RecordingAvailable">Indicates that the current call has one or more recordings.</param>
/// <param name="Participants">List of call participants injected in the call.</param>
/// <remarks>
/// The maximal hold time for any participant during the call may be returned. For ex: let's assume SharedLine is
/// connecting A and B, where B is placed on hold by SharedLine and then left A: in this case maxHoldTimeMs value will
/// be greater than zero as SharedLine is connecting A and B and at the same time B is being held). 
///
/// Can use this <c>maxHoldTimeMs</c> value for SLA calculations if
/// the SharedLine had no other platform service connected.
/// </remarks>
public record PlatformCallDetailRecord(
    string? Ref,
    string? ConferenceId,
    string? Type,
    string? SourceName,
    string? DestinationName,
    string? Direction,
    DateTime InitialReferralTime,
    DateTime? ClosedAt,
    DateTime UpdatedAt,
    long MaximalHoldTimeInMs,
    long TransferDurationInMs,
    bool RecordingAvailable,
    IReadOnlyList<PlatformCdrParticipant>? Participants
);
