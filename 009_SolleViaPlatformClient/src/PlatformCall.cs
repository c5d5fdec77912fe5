using System.Text.Json.Serialization;

namespace SolleVia.PlatformClient
{

    /// <summary>
    ///   A participant anchored to a call — a caller, a call-taker acting for a
    ///   position, or an external PSAP. Carries RTP sources so media can be
    ///   mapped to the right channel.
    /// </summary>
    public sealed class PlatformParticipant
    {
        /// <summary>Stable across all dialogs the participant is on.</summary>
        [JsonPropertyName("id")]
        public required string Id { get; init; }

        [JsonPropertyName("displayName")]
        public string? DisplayName { get; init; }

        /// <summary>
        /// Role of the participant on the call, such as caller, call-taker or external PSAP.
        /// </summary>
        [JsonPropertyName("role")]
        public required string Role { get; init; }

        /// <summary>
        /// Join and leave times stay null until the event has been seen.
        /// </summary>
        [JsonPropertyName("joinTime")]
        public DateTime? JoinTime { get; init; }

        [JsonPropertyName("leaveTime")]
        public DateTime? LeaveTime { get; init; }

        [JsonPropertyName("lastUpdated")]
        public DateTime? LastUpdated { get; init; }

        /// <summary>
        /// SIP URI of the participant. PAssertedIdentityUri may hold a different identity.
        /// </summary>
        [JsonPropertyName("sipUri")]
        public string? SIPUri { get; init; }

        /// <summary>P-Asserted-Identity URI, distinct from Display-Name.</summary>
        [JsonPropertyName("pAssertedIdentityUri")]
        public string? PAssertedIdentityUri { get; init; }

        /// <summary>
        /// Defaults to 0 when the platform sends no channel index, so a participant without one
        /// cannot be told apart from one mapped to channel 0.
        /// </summary>
        [JsonPropertyName("channelIndex")]
        public int ChannelIndex { get; init; } = 0;

        /// <summary>
        /// Ids of every dialog this participant is on. The participant Id stays the same across all
        /// of them.
        /// </summary>
        [JsonPropertyName("dialogIds")]
        public IReadOnlyList<string> DialogIds { get; init; } = [];

        [JsonPropertyName("rtpSources")]
        public IReadOnlyList<PlatformRtpSource> RtpSources { get; init; } = [];
    }

    /// <summary>
    ///   RTP endpoint attached to a dialog, carrying codec and SSRC so media
    ///   sources can be matched even when two parties share an IP.
    /// </summary>
    public sealed class PlatformRtpSource
    {
        [JsonPropertyName("dialogId")]
        public required string DialogId { get; init; }

        /// <summary>
        /// Together with Port and SSRC, identifies this media source within the dialog.
        /// </summary>
        [JsonPropertyName("ip")]
        public required string Ip { get; init; }

        [JsonPropertyName("port")]
        public required int Port { get; init; }

        [JsonPropertyName("codec")]
        public required string Codec { get; init; }

        /// <summary>
        /// Optional. The SSRC tells media sources apart when two parties share an IP and port. When
        /// it is null, only the IP, port and codec are left to match on.
        /// </summary>
        [JsonPropertyName("ssrc")]
        public uint? SSRC { get; init; }

        [JsonPropertyName("startTime")]
        public DateTime StartTime { get; init; }

        /// <summary>
        /// Null while the stream is still running.
        /// </summary>
        [JsonPropertyName("endTime")]
        public DateTime? EndTime { get; init; }
    }

    /// <summary>
    ///   A SIP dialog as reported by the platform. Carries the state of each end.
    /// </summary>
    public sealed class PlatformDialog
    {
        [JsonPropertyName("id")]
        public required string Id { get; init; }

        /// <summary>
        /// SIP Call-ID. Together with the tags it forms DialogKey.
        /// </summary>
        [JsonPropertyName("callId")]
        public required string CallId { get; init; }

        [JsonPropertyName("fromTag")]
        public required string FromTag { get; init; }

        [JsonPropertyName("toTag")]
        public string? ToTag { get; init; }

        /// <summary>
        /// Key used to match a dialog across reports. A missing ToTag becomes an empty segment, so
        /// an early dialog with no ToTag yields "callId|fromTag|", which differs from the key once
        /// the ToTag is known.
        /// </summary>
        [JsonIgnore]
        public string DialogKey => $"{CallId}|{FromTag}|{ToTag ?? string.Empty}";

        [JsonPropertyName("fromParticipantId")]
        public required string FromParticipantId { get; init; }

        /// <summary>
        /// Written and read as the enum member name rather than its number, so renaming an enum
        /// member changes the wire format.
        /// </summary>
        [JsonConverter(typeof(JsonStringEnumConverter<PlatformParticipantState>))]
        [JsonPropertyName("fromParticipantState")]
        public PlatformParticipantState FromParticipantState { get; init; }

        [JsonPropertyName("toParticipantId")]
        public required string ToParticipantId { get; init; }

        [JsonConverter(typeof(JsonStringEnumConverter<PlatformParticipantState>))]
        [JsonPropertyName("toParticipantState")]
        public PlatformParticipantState ToParticipantState { get; init; }

        /// <summary>
        /// Set when this dialog replaced an earlier one. The reverse link is held in
        /// ReplacedByDialogs on the earlier dialog.
        /// </summary>
        [JsonPropertyName("replacesDialogId")]
        public string? ReplacesDialogId { get; init; }

        /// <summary>
        /// One of the inputs to WasEverActive, alongside State and the participant states.
        /// </summary>
        [JsonPropertyName("isActive")]
        public bool IsActive { get; init; }

        [JsonPropertyName("isOnHold")]
        public bool IsOnHold { get; init; }

        /// <summary>
        /// Separate from IsActive and the participant states. WasEverActive combines all of them.
        /// </summary>
        [JsonConverter(typeof(JsonStringEnumConverter<PlatformDialogState>))]
        [JsonPropertyName("state")]
        public PlatformDialogState State { get; init; }

        /// <summary>
        ///   Broader than current State — also covers a recorded answer time and
        ///   participant-level ACTIVE signals. A dialog that rang without answer has none of
        ///   these set.
        /// </summary>
        [JsonIgnore]
        public bool WasEverActive =>
            AnsweredTime.HasValue ||
            State == PlatformDialogState.Confirmed ||
            IsActive ||
            FromParticipantState == PlatformParticipantState.Connected ||
            ToParticipantState == PlatformParticipantState.Connected;

        /// <summary>
        /// FirstSeen and LastSeen are set from observation, not from SIP timestamps.
        /// </summary>
        [JsonPropertyName("firstSeen")]
        public DateTime FirstSeen { get; init; }

        [JsonPropertyName("lastSeen")]
        public DateTime LastSeen { get; init; }

        /// <summary>
        /// Null for a dialog that rang without being answered.
        /// </summary>
        [JsonPropertyName("answeredTime")]
        public DateTime? AnsweredTime { get; init; }

        [JsonPropertyName("terminationReason")]
        public string? TerminationReason { get; init; }

        /// <summary>
        /// Ids of the dialogs that replaced this one. Empty, not null, when there are none.
        /// </summary>
        [JsonPropertyName("replacedByDialogs")]
        public IReadOnlyList<string> ReplacedByDialogs { get; init; } = [];
    }

    /// <summary>
    ///   Platform's SIP-native CDR event.
    /// </summary>
    public sealed class PlatformCallDetailRecord
    {
        /// <summary>"INVITE", "BYE", "RINGING", "ANSWERED", "TRANSFER", etc.</summary>
        [JsonPropertyName("lineType")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public PlatformCallLineType LineType { get; init; }

        /// <summary>The short call identifier, created by the platform.</summary>
        [JsonPropertyName("callId")]
        public string? SolleViaCallId { get; init; }

        /// <summary>The reference call identifier.</summary>
        [JsonPropertyName("referenceCallId")]
        public required string CallId { get; init; }

        /// <summary>
        /// Caller number as reported in the CDR. May be null.
        /// </summary>
        [JsonPropertyName("aniNumber")]
        public string? AniNumber { get; init; }

        /// <summary>
        /// Null when the CDR carries no participant list, unlike PlatformParticipant lists, which
        /// default to empty.
        /// </summary>
        [JsonPropertyName("participants")]
        public IReadOnlyList<PlatformCdrParticipant>? Participants { get; init; }

        [JsonPropertyName("callStartedAt")]
        public DateTime CallStartedAt { get; init; }

        [JsonPropertyName("callAnsweredAt")]
        public DateTime? CallAnsweredAt { get; init; }

        [JsonPropertyName("callEndedAt")]
        public DateTime? CallEndedAt { get; init; }

        /// <summary>
        /// Null until the call has ended, along with CallEndedAt.
        /// </summary>
        [JsonPropertyName("callDurationMs")]
        public long? CallDurationMs { get; init; }

        [JsonPropertyName("ringDurationMs")]
        public long? RingDurationMs { get; init; }

        /// <summary>
        /// Null while the outcome is unknown. FailureReason is expected to be read together with
        /// it.
        /// </summary>
        [JsonPropertyName("success")]
        public bool? Success { get; init; }

        [JsonPropertyName("failureReason")]
        public string? FailureReason { get; init; }

        /// <summary>
        /// Nullable, so a missing or null status reads as null rather than the enum's first member.
        /// </summary>
        [JsonPropertyName("callStatus")]
        [JsonConverter(typeof(JsonStringEnumConverter<PlatformCallStatus>))]
        public PlatformCallStatus? CallStatus { get; init; }

        [JsonPropertyName("callType")]
        [JsonConverter(typeof(JsonStringEnumConverter<PlatformCallType>))]
        public PlatformCallType? CallType { get; init; }

        /// <summary>
        /// Links to the call on the other side of a transfer, one field for each direction.
        /// </summary>
        [JsonPropertyName("transferredToCallId")]
        public string? TransferredToCallId { get; init; }

        [JsonPropertyName("transferredFromCallId")]
        public string? TransferredFromCallId { get; init; }

        [JsonPropertyName("connectorName")]
        public string? ConnectorName { get; init; }

        /// <summary>
        /// Time the record was created, distinct from the call's own timestamps.
        /// </summary>
        [JsonPropertyName("createdAt")]
        public DateTime CreatedAt { get; init; }

        /// <summary>
        /// Null until the record is updated.
        /// </summary>
        [JsonPropertyName("updatedAt")]
        public DateTime? UpdatedAt { get; init; }
    }

    /// <summary>
    ///   A call participant as carried inside Platform's CDR. Identified by phone number;
    ///   role distinguishes the caller from call-taker and transfer targets.
    /// </summary>
    public sealed class PlatformCdrParticipant
    {
        [JsonPropertyName("phoneNumber")]
        public string? PhoneNumber { get; init; }

        /// <summary>"CALLER", "CALLTAKER", "TRANSFER_TARGET", "EXTERNAL_PSAP", etc.</summary>
        [JsonPropertyName("role")]
        public string? Role { get; init; }

        [JsonPropertyName("displayName")]
        public string? DisplayName { get; init; }

        /// <summary>
        /// A string here, while the call start request carries PositionId as a long.
        /// </summary>
        [JsonPropertyName("positionId")]
        public string? PositionId { get; init; }

        [JsonPropertyName("positionName")]
        public string? PositionName { get; init; }

        [JsonPropertyName("joinedAt")]
        public DateTime? JoinedAt { get; init; }

        [JsonPropertyName("leftAt")]
        public DateTime? LeftAt { get; init; }
    }
}
