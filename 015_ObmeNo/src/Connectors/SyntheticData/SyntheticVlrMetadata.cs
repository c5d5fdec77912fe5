namespace ObmeNo.Connectors.SyntheticData;

/// <summary>
/// Call and transmission metadata for synthetic recordings. All timestamps are kept as strings, so
/// their format is not checked here, and every field except Type is optional.
/// </summary>
public class SyntheticVlrMetadata
{
    // ── Real-call identifiers ─────────────────────────────────────────

    /// <summary>
    /// Identifier for the call. Historical or other calls for the same
    /// underlying interaction share the same CallId.
    /// </summary>
    public string? CallId { get; set; }

    /// <summary>Attachment position at the console during the call.</summary>
    public string? Position { get; set; }

    /// <summary>Extension of the attachment's phone instrument.</summary>
    public string? Extension { get; set; }

    // ── Timing ────────────────────────────────────────────────────────

    /// <summary>
    /// Timestamp of when the call was received by the system.
    /// </summary>
    public string? CallReceivedAt { get; set; }

    /// <summary>Timestamp of when the call was picked up.</summary>
    public string? CallPickupTime { get; set; }

    /// <summary>Timestamp of when the call was cleared (ended).</summary>
    public string? CallHangupTime { get; set; }

    // ── Caller information ────────────────────────────────────────────

    /// <summary>
    /// Originating caller's phone number from the ANI parameter.
    /// </summary>
    public string? AniCallerNumber { get; set; }

    /// <summary>
    /// Street address of the originating caller's phone number from the ALI parameter.
    /// </summary>
    public string? AliAddress { get; set; }

    /// <summary>
    /// Geographic coordinates of the originating caller's phone number.
    /// </summary>
    public string? AniCoords { get; set; }

    /// <summary>
    /// Logical channel/position of the call taker; null when not known.
    /// </summary>
    public int? CallTakerChannelNum { get; set; }

    /// <summary>
    /// Call type.
    /// </summary>
    public string? CallType { get; set; }

    // ── Transfer linkage ──────────────────────────────────────────────

    /// <summary>
    /// CallId of the successor call this call was transferred to.
    /// </summary>
    public string? TransferredToCallId { get; set; }
    
    /// <summary>
    /// CallId of the predecessor call that was transferred to this call.
    /// </summary>
    public string? TransferredFromCallId { get; set; }

    // ── Transmission linkage ──────────────────────────────────────────

    /// <summary>
    /// Per-row identifier for the transmission.
    /// </summary>
    public string? TransmissionId { get; set; }

    /// <summary>Start of the transmission.</summary>
    public string? TransmissionStartAt { get; set; }

    /// <summary>
    /// End of the transmission.
    /// </summary>
    public string? TransmissionEndAt { get; set; }

    // ── Channel ───────────────────────────────────────────────────────

    /// <summary>
    /// Channel where the audio was recorded.
    /// </summary>
    public string? Channel { get; set; }

    // ── Audio location ────────────────────────────────────────────────

    /// <summary>
    /// S3 object key for the audio file.
    /// </summary>
    public string? AudioS3Key { get; set; }
    
    /// <summary>
    /// S3 bucket for the audio file.
    /// </summary>
    public string? AudioS3Bucket { get; set; }
    
    /// <summary>
    /// Declared non-nullable but never initialised, so a new instance holds null here until the
    /// property is assigned.
    /// </summary>
    public string Type { get; set; }
}
