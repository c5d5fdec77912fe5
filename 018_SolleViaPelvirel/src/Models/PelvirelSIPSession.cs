using System.Collections.Concurrent;
using SolleVia.Pelvirel.Buffers;

namespace SolleVia.Pelvirel.Models;

/// <summary>
/// Represents a SIP session established when a console sends INVITE to the Caller.
/// This is a long-lived operator session (typically 8+ hours, spanning multiple calls).
/// A session can host 0-N calls, with nullable ActiveCall field tracking the current call.
/// For static-console deployments, PositionId holds the console IP rather than an LRDI W-position ID.
/// </summary>
public class PelvirelSIPSession
{
    /// <summary>
    /// All writes go through ActiveCall so that every start or stop also refreshes
    /// LastActiveCallUpdate.
    /// </summary>
    private PelvirelCall? _activeCall;
    /// <summary>
    /// Kept separate from LastActiveCallUpdate. Setting SessionStarted again after activity has
    /// been recorded does not reset the timeout clock.
    /// </summary>
    private DateTime _sessionStarted;

    /// <summary>
    /// Console identifier from the SIP INVITE To: header user (W:position_id format).
    /// Example: "1_-801" or "W:10C0EB3E".
    /// This groups all calls from the same operator position.
    /// </summary>
    public string? PositionId { get; set; }

    /// <summary>
    /// SIP Call-ID from the INVITE header. Used to match SIP 481 orphans and for logging/debugging.
    /// Example: "mx10-instance1--b2bCall".
    /// </summary>
    public required string SipCallId { get; set; }

    /// <summary>
    /// GUID sent by MX10 in INVITE codec string for LRDI correlation.
    /// Example: ",0=setup-1673008180472261700 "
    /// Only one can be active at a time per session.
    /// Null if no call is currently active.
    /// </summary>
    public string? SipToLrdiId { get; set; }

    /// <summary>
    /// RTP endpoint where position's audio is coming from, from SIP INVITE SDP.
    /// </summary>
    public RtpEndpointInfo? FromEndpoint { get; set; }

    /// <summary>
    /// RTP endpoint where audio is being sent to, from SIP SDP.
    /// </summary>
    public RtpEndpointInfo? ToEndpoint { get; set; }

    /// <summary>
    /// When this session was created. The setter initializes LastActiveCallUpdate
    /// when none has been recorded, so legacy callers and expiry-regression tests
    /// retain the old "time since session start" behavior.
    /// </summary>
    public DateTime SessionStarted
    {
        get => _sessionStarted;
        set
        {
            // The seed applies only while LastActiveCallUpdate is still default. Setting
            // ActiveCall before SessionStarted means the session start no longer seeds the
            // timeout.
            _sessionStarted = value;
            // If this seed were removed, a session that never had a call would keep the default
            // timestamp and look expired at once.
            if (LastActiveCallUpdate == default)
                LastActiveCallUpdate = value;
        }
    }

    /// <summary>
    /// Call that is currently active in this session. Only one can be active at a time per session.
    /// Null if no call is currently active.
    /// Each call has unique GUID stored in SipToLrdiId.
    /// Setting this property (start or stop) automatically advances LastActiveCallUpdate,
    /// so the session timeout only fires after ActiveCall is null.
    /// </summary>
    public PelvirelCall? ActiveCall
    {
        get => _activeCall;
        set
        {
            // Assigning null counts as activity too, so the timeout runs from when the last call
            // ended, not from when the session began.
            _activeCall = value;
            // The clock uses wall-clock UTC, not a value passed in. Tests that set ActiveCall and
            // then check expiry depend on the real current time.
            LastActiveCallUpdate = DateTime.UtcNow;
        }
    }

    /// <summary>
    /// Circular buffer holding ~10 minutes of RTP packets received in this session.
    /// Shared across all calls in the session for memory efficiency.
    /// Packets are segmented by call detection at transcription time using LRDI timestamps.
    /// </summary>
    public required CircularRtpBuffer RtpBuffer { get; set; }

    /// <summary>
    /// Last activity timestamp for session timeout detection.
    /// Updated on any relevant activity in this session/call to reset timeout timer.
    /// Automatically updated when ActiveCall is started or stopped.
    /// </summary>
    public DateTime LastActiveCallUpdate { get; set; }

    /// <summary>
    /// Returns human-readable summary of this session.
    /// </summary>
    public override string ToString() =>
        $"Session[{PositionId ?? "Unknown"}] CallId={SipCallId} " +
        $"SipToLrdiId={SipToLrdiId ?? "none"}";
}
