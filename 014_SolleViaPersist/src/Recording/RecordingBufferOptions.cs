namespace SolleVia.Persist.Recording;

/// <summary>
/// Options for on-disk recordings, their index and their retention.
/// </summary>
public sealed class RecordingBufferOptions
{
    /// <summary>Root directory holding the recording audio files and their sidecars.</summary>
    public string OutputDirectory { get; set; } = "";

    /// <summary>Hours an Uploaded recording is kept after it ended. Default 24.</summary>
    public int RetentionHours { get; set; } = 24;

    /// <summary>Hours after which a recording that never uploaded counts as abandoned. Default 72.</summary>
    public int AbandonedRecordingHours { get; set; } = 72;

    /// <summary>Minutes between retention sweeps. Default 60.</summary>
    public int CleanupIntervalMinutes { get; set; } = 60;
}
