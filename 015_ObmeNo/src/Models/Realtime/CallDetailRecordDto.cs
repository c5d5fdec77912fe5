using SolleVia.DataAgent.ConnectorContracts;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Text.Json.Serialization;

namespace ObmeNo.Models.Realtime;

/// <summary>
/// Data Transfer Object for Call Detail Records (CDR)
/// </summary>
public class CallDetailRecordDto
{
    /// <summary>
    /// LineType within the call.
    /// </summary>

    [JsonProperty("callSource", NullValueHandling = NullValueHandling.Ignore)]
    [JsonPropertyName("callSource")]
    [System.Text.Json.Serialization.JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ConnectorCallLineType LineType { get; set; }

    /// <summary>
    /// Platform call ID (converted from SIP call ID)
    /// </summary>
    public string? SolleViaCallId { get; set; }

    /// <summary>
    /// SIP-specific call identifier (Call-ID header)
    /// </summary>
    public required string CallId { get; set; }

    /// <summary>
    /// ANI/caller number
    /// </summary>
    public string? AniNumber { get; set; }

    /// <summary>
    /// List of participant extensions/names
    /// </summary>
    public List<CdrParticipant>? Participants { get; set; }

    /// <summary>
    /// Timestamp when call started (INVITE received)
    /// </summary>
    public DateTime CallStartedAt { get; set; }

    /// <summary>
    /// Timestamp when call was answered (200 OK)
    /// </summary>
    public DateTime? CallAnsweredAt { get; set; }

    /// <summary>
    /// Timestamp when call ended (BYE received)
    /// </summary>
    public DateTime? CallEndedAt { get; set; }

    /// <summary>
    /// Call duration in milliseconds (end - start)
    /// </summary>
    public long? CallDurationMs { get; set; }

    /// <summary>
    /// Ring duration in milliseconds (answered - start)
    /// </summary>
    public long? RingDurationMs { get; set; }

    /// <summary>
    /// Whether call was successfully answered and completed
    /// </summary>
    public bool? Success { get; set; }

    /// <summary>
    /// Reason for call failure/unanswered (e.g., "No Answer", "Busy", "Cancelled")
    /// </summary>
    public string? FailureReason { get; set; }

    /// <summary>
    /// Disposition of the call.
    /// </summary>
    [Newtonsoft.Json.JsonConverter(typeof(StringEnumConverter))]
    public CallCdrStatus? CallStatus { get; set; }

    /// <summary>
    /// Type of call (forwarded or transferred).
    /// </summary>
    [Newtonsoft.Json.JsonConverter(typeof(StringEnumConverter))]
    public CallType? CallType { get; set; }

    /// <summary>
    /// Call id of the call which "received" the transfer.
    /// </summary>
    public string? TransferredToCallId { get; set; }

    /// <summary>
    /// Call ID of the call which "initiated" the transfer.
    /// </summary>
    public string? TransferredFromCallId { get; set; }

    /// <summary>
    /// Reason for transfer of the call.
    /// </summary>
    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    [Newtonsoft.Json.JsonConverter(typeof(StringEnumConverter))]
    public CdrTransferredFromReason? TransferredFromReason { get; set; }

    /// <summary>
    /// The caller name in which the park feature was initiated.
    /// </summary>
    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public string? ParkedBy { get; set; }

    /// <summary>
    /// Timestamp when the call was initially parked.
    /// </summary>
    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public DateTime? ParkedAt { get; set; }

    /// <summary>
    /// Outcome for the park event.
    /// </summary>
    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    [Newtonsoft.Json.JsonConverter(typeof(StringEnumConverter))]
    public CdrParkOutcome? ParkOutcome { get; set; }

    /// <summary>
    /// Timestamp when the park duration ended.
    /// </summary>
    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public DateTime? ParkEndedAt { get; set; }

    /// <summary>
    /// The caller name in which the park released the call was initiated.
    /// </summary>
    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public string? UnparkedBy { get; set; }

    /// <summary>
    /// Timestamp when the park was successfully released.
    /// </summary>
    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public DateTime? UnparkedAt { get; set; }

    /// <summary>
    /// Total duration of the park event.
    /// </summary>
    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public long? ParkDurationMs { get; set; }

    /// <summary>
    /// Name of the connector which serviced the call.
    /// </summary>
    public string? ConnectorName { get; set; }

    /// <summary>
    /// When this CDR record was created
    /// </summary>
    public DateTime CreatedAt { get; set; }

    /// <summary>
    /// When this CDR record was last updated
    /// </summary>
    public DateTime? UpdatedAt { get; set; }
}
