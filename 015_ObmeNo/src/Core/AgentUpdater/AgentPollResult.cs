namespace ObmeNo.Core.AgentUpdater;

/// <summary>
/// Result of exactly one update attempt. Transport failures and parse
/// failures are outcomes, not exceptions. A response retains its HTTP status.
/// </summary>
internal sealed record AgentPollResult(
    AgentPollOutcome Outcome,
    AgentPollResponse? Response = null,
    int? StatusCode = null);
