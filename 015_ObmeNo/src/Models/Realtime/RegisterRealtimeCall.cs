/*
 * Payload registering a realtime call with its line type, call ID, start time, reference call ID
 * and optional caller number.
 */
using System.Text.Json.Serialization;
using SolleVia.DataAgent.ConnectorContracts;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace ObmeNo.Models.Realtime;

public class RegisterRealtimeCall
{
    /// <summary>
    /// Call line type, serialized as callSource.
    /// </summary>
    [JsonProperty("callSource", NullValueHandling = NullValueHandling.Ignore)]
    [System.Text.Json.Serialization.JsonPropertyName("callSource")]
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public ConnectorCallLineType LineType { get; set; }

    /// <summary>
    /// Only Newtonsoft renames this to callId; no System.Text.Json name is set here.
    /// </summary>
    [JsonProperty("callId")]
    public required string SolleViaCallId { get; set; }
    public DateTime StartTime { get; set; }
    public required string ReferenceCallId { get; set; }
    public string? AniNumber { get; set; }
}
