using System;

namespace SolleVia.Persist;

/// <summary>
/// JSON sidecar metadata for a per-call audio buffer file.
/// Written as a sibling <c>&lt;safeCallId&gt;.meta.json</c> alongside
/// the binary <c>.frames</c> file.
/// </summary>
public sealed class CallBufferMetadata
{
    /// <summary>Sidecar schema version. Defaults to 1.</summary>
    public int SchemaVersion { get; set; } = 1;

    /// <summary>The call identifier key.</summary>
    public string CallId { get; set; } = "";

    /// <summary>UTC timestamp when the call buffer was started.</summary>
    public DateTimeOffset StartUtc { get; set; }

    /// <summary>UTC timestamp when the call ended. Null while the call is still active.</summary>
    public DateTimeOffset? EndUtc { get; set; }

    /// <summary>Codec name.</summary>
    public string? Codec { get; set; }

    /// <summary>Why the call ended.</summary>
    public string? EndReason { get; set; }

    /// <summary>Total number of frames written to the .frames file.</summary>
    public long FrameCount { get; set; }

    /// <summary>Byte size of the .frames file. Populated at finalize.</summary>
    public long SizeBytes { get; set; }

    /// <summary>SHA-256 hex-string digest of all frame payload bytes. Populated at finalize.</summary>
    public string? Sha256 { get; set; }

    /// <summary>
    /// Lifecycle state: "Active" while the call is in progress, "Finalized"
    /// once all data has been flushed and checksummed.
    /// </summary>
    public string State { get; set; } = "Active";

    /// <summary>
    /// Bare filename of the sibling <c>.frames</c> file (no directory prefix).
    /// Allows a reader to locate the frames file.
    /// </summary>
    public string FramesFileName { get; set; } = "";

    /// <summary>
    /// The cross-system assist call ID, or null when no assist correlation was established.
    /// </summary>
    public string? AssistCallId { get; set; }
}
