namespace ObmeNo.Core.AgentUpdater
{
    /// <summary>
    /// States a desired-state long poll can end in.
    /// </summary>
    internal enum AgentPollOutcome
    {
        /// <summary>The endpoint answered with an agent document.</summary>
        Polled,

        /// <summary>Authentication was refused (HTTP 401 or 403).</summary>
        Unauthorized,

        /// <summary>The agent identity is unknown (HTTP 404).</summary>
        NotFound,

        /// <summary>Some other answer the endpoint returns by design.</summary>
        Refused,

        /// <summary>The endpoint failed (HTTP 5xx).</summary>
        ServerError,

        /// <summary>The request never reached an endpoint: a connection or name-resolution failure.</summary>
        Unreachable,

        /// <summary>The endpoint answered, but with a body the client could not read as an agent document.</summary>
        InvalidResponse,
    }
}
