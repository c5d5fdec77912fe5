namespace SolleVia.Sipy.Core.Options;

/// <summary>
/// Optional protocol controls for recognizing SIPREC boundary traffic without changing the
/// default OpenSIPS-oriented SIP/RTP recording path. When both SIP-derived recording and
/// the separate SIPREC B2BUA transfer feature are enabled, SIP-derived recordings that are
/// resolved by one of the final configured transfer correlation headers are withheld so
/// SIPREC remains the single output for those calls.
/// </summary>
public sealed class SipOptions
{
    /// <summary>
    /// These are public limits for the allow-list pickup count and for captured INVITE header count
    /// and value length.
    /// </summary>
    public const int MaximumAllowListPickupCalls = 10000;
    public const int MaximumCaptureInviteHeaders = 32;
    public const int MaximumCaptureInviteHeaderValueLength = 1024;

    /// <summary>
    /// Off by default.
    /// </summary>
    public bool LogFullSipMessages { get; set; } = false;

    /// <summary>
    /// Recognizes SIPREC metadata and delegates SIPREC-license calls to the SIPREC recorder.
    /// Effective mode still remains disabled when telephone-event handling is enabled.
    /// </summary>
    public bool EnableSipRec { get; set; }

    /// <summary>
    /// Standalone SIPREC-only mode: skips SIP/RTP recording and suppresses non-SIPREC SIP
    /// observation. This is intended for setups where OpenSIPS is absent and only SIPREC
    /// metadata/media should be captured.
    /// </summary>
    public bool ParseOnlySipRec { get; set; }

    /// <summary>
    /// Experimental Solacom/HT extension. Generic SIPREC remains the compatibility path;
    /// this mode is evaluated separately after the sequence captures are available.
    /// Effective mode still remains disabled when telephone-event handling is enabled.
    /// </summary>
    public bool EnableSolacomSipRec { get; set; }

    /// <summary>
    /// Optional client fallback for hosted-voice captures that expose only the outer
    /// signaling source address.
    /// </summary>
    public string? SyntheticSourceIpAddress { get; set; }

    /// <summary>
    /// Final post-capture discard policy. When provided, a recording is withheld only if this
    /// exact SIP header name and value appear in that recording's own ordered wire SIP.
    /// </summary>
    public string? IgnoreCallsWithInviteHeaders { get; set; }

    /// <summary>
    /// Final post-capture allow list. When enabled, a recording is persisted only if this exact
    /// SIP header name and value appear in that recording's own ordered wire SIP. UUIDs and
    /// header values are case-sensitive, and IgnoreCallsWithInviteHeaders wins when both match.
    /// </summary>
    public bool EnableInviteHeaderAllowList { get; set; }

    /// <summary>
    /// This is the header name and value checked when EnableInviteHeaderAllowList is set. It is
    /// null by default.
    /// </summary>
    public string? AllowCallsWithInviteHeaders { get; set; }

    /// <summary>
    /// Maximum retention for unmatched per-call token observations. When an allow list is
    /// configured, every new INVITE waits in memory until SIPREC resolves it or this timeout
    /// expires; it is never written just because client-owned SIP/RTP packets were captured.
    /// </summary>
    public int AllowListPickupTtlSeconds { get; set; } = 30;

    /// <summary>
    /// Single number to exclude by From URI user, plus 11-digit/E.164 equivalents.
    /// </summary>
    public string? DiscardedNumbers { get; set; }

    /// <summary>
    /// Ignores OpenSIPS BAL-API blind-destination response legs when mid-call Assist is enabled.
    /// </summary>
    public bool DiscardBlockAssist { get; set; } = true;

    /// <summary>
    /// Ignores the auxiliary distribution legs created by OpenSIPS PBX-Hunt-Group. Direct hunt
    /// targets are intentionally recorded long enough for most ordinary queue-targeted skills
    /// calls; batch/outbound CPA calls remain bounded by channel release behavior.
    /// </summary>
    public bool DiscardBlockHuntGroupLegs { get; set; } = true;

    /// <summary>
    /// Null by default.
    /// </summary>
    public List<string>? DiscardCorrelationHeaders { get; set; }

    /// <summary>
    /// The retention in seconds for discard correlation entries. It defaults to 120.
    /// </summary>
    public int DiscardCorrelationTtlSeconds { get; set; } = 120;

    /// <summary>
    /// Ignores mid-call supervisor replacement INVITEs carrying this process-local marker only.
    /// </summary>
    public bool DiscardBlockReplacesLegs { get; set; } = true;

    /// <summary>
    /// The retention in seconds for replacement-leg discard entries. It defaults to 60.
    /// </summary>
    public int DiscardReplacesTtlSeconds { get; set; } = 60;

    /// <summary>
    /// List of SIP header field names whose values should be appended to the
    /// recording metadata for each call. Names are matched case-insensitively and
    /// look-up covers the compact SIP form (for example "i" for "Call-ID").
    /// Each header is captured from the initial INVITE that established the call.
    /// </summary>
    public List<string>? CaptureInviteHeaders { get; set; }
}
