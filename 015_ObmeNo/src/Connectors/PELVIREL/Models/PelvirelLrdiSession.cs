using SolleVia.Pelvirel.Models;
using ObmeNo.Models.Realtime;

namespace ObmeNo.Connectors.PELVIREL.Models;

/// <summary>
/// Represents a Pelvirel call session that is keyed by MaxCT GUID from LRDI messages.
/// This session tracks the call lifecycle (LRDI 1033/1040) independently from the position-level BYE.
/// </summary>
public class PelvirelLrdiSession
{
    /// <summary>
    /// Indicates whether this session represents a static-capture call (capture-channel routing).
    /// </summary>
    public bool IsStaticCapture { get; init; }

    /// <summary>
    /// MaxCT GUID from LRDI 1033 metadata 1140.
    /// This is the call identifier in the Pelvirel system and is typically 'unknown' at SIP INVITE time.
    /// </summary>
    public required string MaxCtGuid { get; init; }

    /// <summary>
    /// Assist call id assigned by the Pelvirel system once the LRDI start record is captured.
    /// </summary>
    public string? AssistCallId { get; set; }

    /// <summary>
    /// Position ID (from SIP To header).
    /// Used to correlate SIP media with LRDI call control for the same position.
    /// </summary>
    public required string PositionId { get; init; }

    /// <summary>
    /// Reference to the position-level session (if needed for correlation).
    /// </summary>
    public PelvirelPositionSession? PositionSession { get; set; }

    /// <summary>
    /// ANI/caller number from LRDI metadata.
    /// </summary>
    public string? Ani { get; set; }

    /// <summary>
    /// Username from LRDI metadata (e.g., "ivr", "Shift1").
    /// </summary>
    public string? UserName { get; set; }

    /// <summary>
    /// Caller position for platform delivery .
    /// </summary>
    public Position? CallerPosition { get; set; }

    /// <summary>
    /// Call-taker position for platform delivery .
    /// </summary>
    public Position? CallTakerPosition { get; set; }
    /// <summary>
    /// LRDI start record (1033) metadata extracted when the call was established.
    /// </summary>
    public LrdiRecord? LrdiStartRecord { get; set; }

    /// <summary>
    /// Timestamp when this session was created (when first LRDI 1033 was received).
    /// </summary>
    public DateTime StartTime { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Timestamp when this session should end (computed from LRDI 1040).
    /// Null if capture is still in progress.
    /// </summary>
    public DateTime? StopTime { get; set; }

    /// <summary>
    /// Current state of the Pelvirel call session.
    /// </summary>
    public PelvirelCallSessionState State { get; set; }

    /// <summary>
    /// Indicates whether the channel-level buffer codec has been set for this call.
    /// </summary>
    public bool BufferCodecSet { get; set; }
}
