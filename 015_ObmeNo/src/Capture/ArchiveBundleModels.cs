namespace ObmeNo.Capture;

internal sealed record ArchiveBundleStatus(
    string BundleId,
    string State,
    long ArchiveExpiresAt,
    long? CommitRevision,
    Dictionary<string, ArchiveRoleStatus> Roles,
    bool ReceiptReady,
    string? BlockedReason = null);

/// <summary>One role of a bundle as the service reports it: expected length and hash, bytes received.</summary>
internal sealed record ArchiveRoleStatus(long Length, string? Sha256, long ReceivedLength, bool Complete);

/// <summary>
/// Upload outcome for one role's part, with the length the service reports received.
/// </summary>
internal sealed record ArchivePartResult(string Role, long ReceivedLength, bool Complete);

/// <summary>
/// Result of one HTTP call; Bundle, PartResult, ReceiptJws and RetryAfter default to null, so callers check
/// Outcome before reading them.
/// </summary>
internal sealed record ArchiveHttpResult(
    ArchiveHttpOutcome Outcome,
    int Status,
    string? Code = null,
    ArchiveBundleStatus? Bundle = null,
    ArchivePartResult? PartResult = null,
    string? ReceiptJws = null,
    DateTimeOffset? RetryAfter = null);
