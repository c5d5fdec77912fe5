namespace SolleVia.OpenScape.Csta;

/// <summary>
/// Outcome discriminator for pure OpenScape CSTA decoding decisions.
/// </summary>
internal enum OpenScapeCstaParseOutcome
{
    Decoded,
    /// <summary>
    /// Well-formed message that needs no state change; distinct from Malformed so it is not
    /// counted as a decoding failure.
    /// </summary>
    Unsupported,
    Malformed
}

/// <summary>
/// Internal result produced by the pure OpenScape CSTA message parser.
/// </summary>
internal sealed record OpenScapeCstaParseResult(
    OpenScapeCstaParseOutcome Outcome,
    OpenScapeCstaMessage? Message,
    string? Reason,
    string? EventType = null)
{
    public OpenScapeCstaParseResult(OpenScapeCstaParseOutcome outcome, string? reason, string? eventType = null)
        : this(outcome, null, reason, eventType)
    {
    }
}

/// <summary>
/// Raw call metadata derived from CSTA event payloads.
/// </summary>
internal sealed record OpenScapeCstaCallMetadata(
    string? CallerNumber,
    string? CallerName,
    string? CalledNumber,
    string? QueueOrSkillName,
    string? CalledDisplayNumber,
    string? LastRedirectionNumber,
    string? LastRedirectionName,
    string? LastRedirectionDisplayNumber,
    string? NetworkCalledNumber,
    string? AgentExtension,
    string? LocalConnectionInfo,
    string? Direction,
    string? Cause,
    DateTimeOffset EstablishedAt);

/// <summary>
/// Correlated OpenScape CSTA call snapshot keyed by CSTA cross-reference ID.
/// </summary>
internal sealed record OpenScapeCstaCallSnapshot(
    string OriginalCallId,
    string MonitorCrossRefId,
    OpenScapeCstaCallMetadata Metadata,
    OpenScapeCstaDevice JoiningDevice,
    string RecorderCallId,
    DateTimeOffset FirstObservedAt,
    DateTimeOffset LastObservedAt,
    DateTimeOffset? CompletedAt)
{
    /// <summary>
    /// Null when no agent has been resolved for the call; read it together with
    /// AgentIdentityAmbiguous, since a value alone does not say whether other candidates existed.
    /// </summary>
    public string? AgentId { get; init; }

    /// <summary>
    /// Set when more than one agent could match the call, so consumers should not treat AgentId as
    /// a confirmed attribution.
    /// </summary>
    public bool AgentIdentityAmbiguous { get; init; }
}

/// <summary>
/// Outcome discriminator for pure OpenScape CSTA state reduction.
/// </summary>
internal enum OpenScapeCstaStateOutcome
{
    Applied,
    Duplicate,
    Conflict,
    Ignored,
    CapacityRejected
}

/// <summary>
/// Internal result produced by the pure OpenScape CSTA state machine.
/// </summary>
internal sealed record OpenScapeCstaStateResult(
    OpenScapeCstaStateOutcome Outcome,
    string? Reason,
    OpenScapeCstaCallSnapshot? Call = null);
