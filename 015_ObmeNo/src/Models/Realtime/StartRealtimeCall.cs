/*
 * Payload announcing the start of a realtime call: matched position, endpoints, reference ID,
 * participants and dialogs, media layout, start and ring times, and an optional call detail
 * record.
 */
using Newtonsoft.Json.Converters;

namespace ObmeNo.Models.Realtime;

public class StartRealtimeCall
{
    public long? PositionId { get; set; }

    /// <summary>
    /// The identifier that matched a configured position.
    /// Null if no position was matched.
    /// </summary>
    public string? MatchedIdentifier { get; set; }

    [Newtonsoft.Json.JsonProperty("callId")]
    public string? SolleViaCallId { get; set; }
    public required string From { get; set; }
    public required string To { get; set; }
    public required string ReferenceCallId { get; set; }
    public List<Participant> Participants { get; set; } = new();
    public List<Dialog> Dialogs { get; set; } = new();

    /// <summary>
    /// The layout serializes as its enum name and defaults to DUAL when it is not set.
    /// </summary>
    [Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
    public MediaLayout MediaLayout { get; set; } = MediaLayout.DUAL;
    public DateTime StartTime { get; set; }
    public DateTime RingTime { get; set; }
    public CallDetailRecordDto? Cdr { get; set; }
}
