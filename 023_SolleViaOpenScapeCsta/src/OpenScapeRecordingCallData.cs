/*
 * Holds one call's recording data as an immutable record: a required provider call id, optional
 * numbers, names and text, and observation timestamps where establishment and completion may be
 * absent.
 */
namespace SolleVia.OpenScape.Csta
{
    public sealed record OpenScapeRecordingCallData(
        string ProviderCallId,
        string? ProviderRecordingCallId,
        string? RecordingSourceNumber,
        string? RecordingDestinationNumber,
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
        DateTimeOffset FirstObservedAt,
        DateTimeOffset LastObservedAt,
        DateTimeOffset? EstablishedAt,
        DateTimeOffset? CompletedAt)
    {
        /// <summary>
        /// Set only through an object initializer or a with expression, because it sits outside the
        /// positional parameters.
        /// </summary>
        public string? AgentId { get; init; }

        /// <summary>
        /// Defaults to false; record equality still compares it with every other member.
        /// </summary>
        public bool AgentIdentityAmbiguous { get; init; }
    }
}
