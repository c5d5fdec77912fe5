namespace SolleVia.Persist;

/// <summary>
/// Options for per-call audio buffering to on-disk files.
/// Disabled unless explicitly turned on.
/// </summary>
public sealed class AudioBufferOptions
{
    /// <summary>Master switch.</summary>
    public bool Enabled { get; set; }

    /// <summary>Root directory for per-call buffer files.</summary>
    public string Directory { get; set; } = "";

    /// <summary>Hours to retain finalized buffer files before cleanup. Default 24.</summary>
    public int RetentionHours { get; set; } = 24;

    /// <summary>Minutes between cleanup sweeps. Default 60.</summary>
    public int CleanupIntervalMinutes { get; set; } = 60;

    /// <summary>Number of frames to write before flushing to disk. Default 100.</summary>
    public int FlushEveryNFrames { get; set; } = 100;

    /// <summary>Maximum number of frames queued per call. Default 2 000.</summary>
    public int MaxQueuedFramesPerCall { get; set; } = 2_000;
}
