/*
 * Declares immutable records for pairing data: the full pairing snapshot with optional pending and
 * migration fields, a signed per-peer migration receipt, and a certificate summary.
 */
namespace SolleVia.Capture.Pairing;

/// <summary>
/// Trailing parameters default to null, so callers may omit them; record equality compares the
/// array members by reference, not content.
/// </summary>
public sealed record PairingState(
    long Revision,
    Guid InstanceId,
    string Endpoint,
    int LifetimeDays,
    string IssuerThumbprint,
    string LeafThumbprint,
    DateTimeOffset? ActivatedAt,
    DateTimeOffset? LastRenewal,
    DateTimeOffset? NextCheck,
    string Failure,
    PairingDocument[] Peers,
    RetiredLeaf[] Retired,
    string? PendingIssuer = null,
    string? PendingLeaf = null,
    Guid[]? MigrationApprovals = null,
    string? PreviousIssuer = null,
    MigrationReceipt[]? Receipts = null,
    Guid[]? RetirementApprovals = null,
    PairingOperation? LocalOperation = null);

/// <summary>
/// Unset, ActiveCertificateConfirmed is false and TestedAt is DateTimeOffset.MinValue.
/// </summary>
public sealed record MigrationReceipt(
    int Version,
    Guid OwnerInstanceId,
    string IssuerFingerprint,
    Guid PeerInstanceId,
    string PeerCertificate,
    string Signature,
    bool ActiveCertificateConfirmed = false,
    DateTimeOffset TestedAt = default);

/// <summary>
/// DaysRemaining is stored beside ExpiresAt, not computed from it.
/// </summary>
public sealed record CertificateSummary(
    string Thumbprint,
    DateTimeOffset ExpiresAt,
    int DaysRemaining,
    string Fingerprint);
