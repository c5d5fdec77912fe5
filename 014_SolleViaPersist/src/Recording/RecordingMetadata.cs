using System.Text.Json.Serialization;

namespace SolleVia.Persist.Recording;

/// <summary>
/// JSON sidecar; wire names come from the attributes, so renaming properties leaves the format
/// unchanged. Enums are written as their names.
/// </summary>
public sealed class RecordingMetadata
{
    [JsonPropertyName("recordingId")]
    public required string RecordingId { get; init; }

    [JsonPropertyName("source")]
    public required RecordingSource Source { get; init; }

    [JsonPropertyName("mediaType")]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public required MediaType MediaType { get; init; }

    [JsonPropertyName("startUtc")]
    public required DateTimeOffset StartUtc { get; init; }

    [JsonPropertyName("endUtc")]
    public required DateTimeOffset EndUtc { get; init; }

    [JsonPropertyName("audio")]
    public required AudioFileInfo Audio { get; init; }

    /// <summary>
    /// The only settable property; everything else is fixed at construction.
    /// </summary>
    [JsonPropertyName("syncStatus")]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public SyncStatus SyncStatus { get; set; }

    /// <summary>
    /// Sidecar schema, versioned separately from RecordingFrameFormat.SchemaVersion.
    /// </summary>
    [JsonPropertyName("schemaVersion")]
    public int SchemaVersion { get; init; } = 1;

    /// <summary>
    /// Free-form values; orphan recovery stores recoveredFromOrphan and truncatedAtFrame here.
    /// </summary>
    [JsonPropertyName("extensions")]
    public Dictionary<string, object> Extensions { get; init; } = [];
}

public sealed class RecordingSource
{
    [JsonPropertyName("vendor")]
    public required string Vendor { get; init; }

    [JsonPropertyName("sourceId")]
    public required string SourceId { get; init; }

    [JsonPropertyName("channelId")]
    public required string ChannelId { get; init; }
}

public sealed class AudioFileInfo
{
    [JsonPropertyName("fileName")]
    public required string FileName { get; init; }

    [JsonPropertyName("codec")]
    public required string Codec { get; init; }

    [JsonPropertyName("frameDurationMs")]
    public required int FrameDurationMs { get; init; }

    [JsonPropertyName("frameCount")]
    public required long FrameCount { get; init; }

    [JsonPropertyName("sizeBytes")]
    public required long SizeBytes { get; init; }

    [JsonPropertyName("sha256")]
    public required string Sha256 { get; init; }
}
