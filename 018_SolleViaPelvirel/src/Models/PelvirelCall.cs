using SolleVia.Sipy.Core.Models;

namespace SolleVia.Pelvirel.Models;

/// <summary>
/// Represents a single emergency call extracted from a SIP session.
/// Encapsulates START and STOP LRDI records with 1-N UPDATE and CHANGE records,
/// along with the session correlation identifier for transcript linkage.
/// Functional via PositionId and correlation with PelvirelSIPSession.
/// </summary>
public class PelvirelCall
{
    /// <summary>
    /// GUID that uniquely identifies this call. Sent by MX10 in INVITE codec string.
    /// Example: ",0=setup-1673008180472261700 "
    /// Used for correlation with LRDI records.
    /// </summary>
    public required string SipToLrdiId { get; set; }

    /// <summary>
    /// W position identifier from W_POS_INFO LRDI command.
    /// Multiple calls can share the same position (same console).
    /// </summary>
    public required string PositionId { get; set; }

    /// <summary>
    /// SIP Call-ID that triggered this call (links to parent PelvirelSIPSession).
    /// </summary>
    public string? SipCallId { get; set; }

    /// <summary>
    /// Current status: Pending (waiting for STOP), Active (call lifecycle), or Closed (completed).
    /// </summary>
    public PelvirelCallStatus Status { get; set; }

    /// <summary>
    /// Timestamp when call was established (from START LRDI).
    /// </summary>
    public DateTime StartTime { get; set; }

    /// <summary>
    /// Timestamp when call ended (from STOP LRDI). Null if still active.
    /// </summary>
    public DateTime? StopTime { get; set; }

    /// <summary>
    /// Initial LRDI record (typically INVITE or START command with codec string containing SipToLrdiId).
    /// </summary>
    public required LrdiRecord StartRecord { get; set; }

    /// <summary>
    /// Final LRDI record (typically BYE or STOP command). Null if call still active.
    /// </summary>
    public LrdiRecord? StopRecord { get; set; }

    /// <summary>
    /// List of intermediate LRDI records received during the call (1-N UPDATE and CHANGE types).
    /// These detail call progress, external correlation data, and queuing information.
    /// </summary>
    public required List<LrdiRecord> Updates { get; set; }

    /// <summary>
    /// Source (console) RTP endpoint information from SIP SDP for this specific call.
    /// </summary>
    public required RtpEndpointInfo FromEndpoint { get; set; }

    /// <summary>
    /// Destination (phone) RTP endpoint information from SIP SDP for this specific call.
    /// </summary>
    public required RtpEndpointInfo ToEndpoint { get; set; }

    /// <summary>
    /// Opaque sipy-owned capture handle for this call. Pelvirel does not inspect it;
    /// equality with the component's shared no-op singleton means "nothing captured".
    /// </summary>
    public required ICaptureHandle CaptureHandle { get; set; }

    /// <summary>
    /// How long this call was active (StopTime - StartTime), or time since start if still active.
    /// </summary>
    public TimeSpan Duration =>
        (StopTime ?? DateTime.UtcNow) - StartTime;

    /// <summary>
    /// Returns human-readable summary of this call.
    /// </summary>
    public override string ToString() =>
        $"Call[{SipToLrdiId}] Pos={PositionId} " +
        $"Status={Status} Duration={Duration:hh\\:mm\\:ss}";
}
