/*
 * String vocabularies for stored captures: mapping state, completeness, eviction cause and loss
 * reason. Each is a set of constants rather than an enum, so the stored values are plain strings.
 */
namespace SolleVia.DataAgent.SipyStorage;

internal static class CaptureMappingState
{
    /// <summary>
    /// Each value is its constant name in upper snake case; for example, Mapped is MAPPED.
    /// </summary>
    public const string UnresolvedActive = "UNRESOLVED_ACTIVE";
    public const string Mapped = "MAPPED";
    public const string Ignored = "IGNORED";
    public const string UnmappedAtCompletion = "UNMAPPED_AT_COMPLETION";
    public const string IdentifierUnavailable = "IDENTIFIER_UNAVAILABLE";
}

internal static class CaptureCompleteness
{
    public const string Complete = "COMPLETE";
    public const string Partial = "PARTIAL";
    public const string Corrupt = "CORRUPT";
}

internal static class CaptureEviction
{
    public const string QuotaExceeded = "QUOTA_EXCEEDED";
    public const string FreeSpaceFloor = "FREE_SPACE_FLOOR";
}

internal static class CaptureLoss
{
    public const string RestartRecovery = "RESTART_RECOVERY";
    public const string TruncatedRecord = "TRUNCATED_RECORD";
    public const string PersistenceFailed = "PERSISTENCE_FAILED";
    public const string MediaMissingOrCorrupt = "MEDIA_MISSING_OR_CORRUPT";
    public const string Evicted = "EVICTED";
}
