using System.Collections.Concurrent;
using SolleVia.Pelvirel.Models;

namespace ObmeNo.Connectors.PELVIREL.Models;

/// <summary>
/// Represents SIP-level session for a position, correlating SIP INVITE/BYE with media endpoints.
/// A position may have multiple overlapping calls (keyed by Pelvirel LRDI call identifiers).
/// </summary>
public class PelvirelPositionSession
{
    /// <summary>
    /// Position identifier from SIP To header (e.g., "915-DESK-1").
    /// Correlates SIP signaling with RTP media for this position.
    /// </summary>
    public required string PositionId { get; init; }

    /// <summary>
    /// SIP Call-ID header value (used for detecting SIPy worker retransmits, not for session tracking).
    /// </summary>
    public string? SipCallId { get; set; }

    /// <summary>
    /// RTP endpoint from SDP 'o=' line (originator endpoint - caller).
    /// </summary>
    public RtpEndpointInfo? FromEndpoint { get; set; }

    /// <summary>
    /// RTP endpoint from SDP 'c=' line (answerer endpoint - recipient).
    /// </summary>
    public RtpEndpointInfo? ToEndpoint { get; set; }

    /// <summary>
    /// Collection of active calls from this position, keyed by MaxCT GUID from LRDI 1033.
    /// This handles multiple overlapping calls from the same position.
    /// </summary>
    public ConcurrentDictionary<string, PelvirelLrdiSession> ActiveCalls { get; } = new();

    /// <summary>
    /// Timestamp when the position session was created (SIP 200 OK).
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Indicates whether the position-level media session (WebSocket + RTP) is active.
    /// </summary>
    public bool IsActive { get; set; } = true;
}
