namespace ObmeNo.Core.AgentUpdater;

/// <summary>
/// Outcome of one upgrade poll. Failures are values, not exceptions. Unauthorized covers 401/403;
/// 404 is NotFound; 5xx is ServerError; any other non-2xx (including 402, 408 and 429) is Refused;
/// a 2xx whose body is not the expected JSON or is too large is InvalidResponse; a transport fault
/// or timed-out body read is Unreachable.
/// </summary>
internal enum AgentPollOutcome
{
    /// <summary>
    /// Polled is the only outcome whose result carries a non-null Response.
    /// </summary>
    Polled,
    NotFound,
    Unauthorized,
    Refused,
    ServerError,
    InvalidResponse,
    /// <summary>
    /// Unreachable may still carry a status code when headers arrived but the body read failed or
    /// timed out.
    /// </summary>
    Unreachable,
}

/// <summary>Outcome plus the parsed body (non-null only for Polled).</summary>
internal readonly record struct AgentPollResult(
    AgentPollOutcome Outcome,
    AgentPollResponse? Response,
    int? StatusCode);
