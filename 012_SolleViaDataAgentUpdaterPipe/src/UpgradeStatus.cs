using System.Text.Json.Serialization;

namespace SolleVia.DataAgent.UpdaterPipe;

/// <summary>One lifecycle stage the updater reached for a command.</summary>
/// <param name="LiveMedia">What was live when the stage was reached; null when the report makes no claim about it.</param>
public sealed record UpgradeStatusReport(
    [property: JsonPropertyName("commandId")] string CommandId,
    [property: JsonPropertyName("stage")] string Stage,
    [property: JsonPropertyName("at")] DateTimeOffset At,
    [property: JsonPropertyName("version")] string? Version = null,
    [property: JsonPropertyName("reason")] string? Reason = null,
    [property: JsonPropertyName("forced")] bool? Forced = null,
    [property: JsonPropertyName("liveMedia")] IReadOnlyList<MediaFamilyActivity>? LiveMedia = null);

/// <summary>The cloud's receipt for one report, matched by command, stage and time.</summary>
public sealed record UpgradeStatusAcknowledgement(
    [property: JsonPropertyName("commandId")] string CommandId,
    [property: JsonPropertyName("stage")] string? Stage,
    [property: JsonPropertyName("at")] DateTimeOffset At);
