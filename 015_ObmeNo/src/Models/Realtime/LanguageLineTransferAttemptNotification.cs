using Newtonsoft.Json;

namespace ObmeNo.Models.Realtime;

/// <summary>
/// JSON payload describing a LanguageLine transfer attempt on an active call.
/// </summary>
public sealed class LanguageLineTransferAttemptNotification
{
    public required string TransferAttemptId { get; init; }
    public required string CallId { get; init; }
    /// <summary>
    /// Required like the other ids, so every notification names the position the attempt was made
    /// from.
    /// </summary>
    public required long PositionId { get; init; }

    /// <summary>
    /// Optional per-call sequence number of the transfer attempt.
    /// </summary>
    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public int? Sequence { get; init; }

    public required DateTime ObservedAt { get; init; }

    /// <summary>
    /// Optional digits associated with the transfer attempt.
    /// </summary>
    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public string? Digits { get; init; }
}
