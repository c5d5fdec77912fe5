/*
 * Records the progress of archiving one recording bundle as an immutable entry, with the bundle's
 * parts described by role, offset, length and hash. Each change of state yields a new entry
 * through a record `with` copy. ForNewBundle clears the per-bundle remote and progress fields. It
 * keeps the identifiers, manifest, original-file data, required roles, timestamps and the
 * Failures, BlockedExpiries and RejectedBundles counters.
 */
namespace ObmeNo.Capture;

internal sealed record ArchiveJournalPart
{
    public ArchiveJournalPart(string Role, long Offset, int Length, string Sha256)
    {
        this.Role = Role;
        this.Offset = Offset;
        this.Length = Length;
        this.Sha256 = Sha256;
    }

    public string Role { get; init; }
    public long Offset { get; init; }
    public int Length { get; init; }
    public string Sha256 { get; init; }

    /// <summary>
    /// Enables positional deconstruction, e.g. `var (role, offset, length, sha) = part;`.
    /// </summary>
    public void Deconstruct(out string Role, out long Offset, out int Length, out string Sha256)
    {
        Role = this.Role;
        Offset = this.Offset;
        Length = this.Length;
        Sha256 = this.Sha256;
    }
}

internal sealed record ArchiveJournalEntry
{
    /// <summary>
    /// A new entry starts at schema 1 in the "intent" phase with empty collections, while required
    /// members must come from the caller's object initializer.
    /// </summary>
    public ArchiveJournalEntry()
    {
        SchemaVersion = 1;
        Phase = "intent";
        RequiredRoles = [];
        // Ordinal comparison makes keys case-sensitive, so "a" and "A" are separate entries.
        ReceivedLength = new(StringComparer.Ordinal);
        Parts = [];
    }

    /// <summary>
    /// A `with` copy is shallow, so the dictionary and parts array are replaced here rather than
    /// shared with the previous entry.
    /// </summary>
    public ArchiveJournalEntry ForNewBundle() => this with
    {
        Phase = "intent",
        Identity = null,
        RemoteState = null,
        CommitRevision = null,
        ArchiveExpiresAt = null,
        ReceivedLength = new(StringComparer.Ordinal),
        Parts = [],
        ReceiptJws = null,
        ProcessingSha256 = null,
        ProcessingLength = 0,
        Blocked = null,
        Polls = 0,
        ExpiredGeneration = null,
        Resync = false,
        RemoteBlocked = null,
        ReceiptRefetched = false
    };

    public int SchemaVersion { get; init; }
    public required string SourceInstallationId { get; init; }
    public required string RecordingId { get; init; }
    public Guid ManagedConnectionId { get; init; }
    public required string TenantId { get; init; }
    public required string CaptureInstanceId { get; init; }
    public required string ConnectionsOrigin { get; init; }
    public string Phase { get; init; }
    public ArchiveJournalIdentity? Identity { get; init; }
    public string ManifestBase64 { get; init; }
    public string ManifestSha256 { get; init; }
    public long ManifestLength { get; init; }
    public string OriginalSha256 { get; init; }
    public long OriginalLength { get; init; }
    public bool OriginalEncrypted { get; init; }
    public string[] RequiredRoles { get; init; }
    public string? ProcessingSha256 { get; init; }
    public long ProcessingLength { get; init; }
    public string? RemoteState { get; init; }
    public long? CommitRevision { get; init; }
    public long? ArchiveExpiresAt { get; init; }
    /// <summary>
    /// This dictionary stays mutable inside an init-only record, so a `with` copy shares it unless
    /// the copy replaces it.
    /// </summary>
    public Dictionary<string, long> ReceivedLength { get; init; }
    public ArchiveJournalPart[] Parts { get; init; }
    public string? ReceiptJws { get; init; }
    public long? ExpiredGeneration { get; init; }
    public bool Resync { get; init; }
    public string? RemoteBlocked { get; init; }
    public int BlockedExpiries { get; init; }
    public bool ReceiptRefetched { get; init; }
    public int RejectedBundles { get; init; }

    public string? Blocked { get; init; }
    public string? LastError { get; init; }
    public int Failures { get; init; }
    public int Polls { get; init; }
    public DateTimeOffset NextAttemptUtc { get; init; }
    public DateTimeOffset CreatedUtc { get; init; }
    public DateTimeOffset UpdatedUtc { get; init; }
}
