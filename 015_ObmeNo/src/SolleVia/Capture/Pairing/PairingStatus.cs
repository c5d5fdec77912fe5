/*
 * Carries one snapshot of pairing state: certificate details, peers, pending issuer migration or
 * retirement with their approvals, and the local operation.
 */
using System;

namespace SolleVia.Capture.Pairing;

/// <summary>
/// Record equality compares the array members by reference, not by their contents.
/// </summary>
public sealed record PairingStatus(
    long Revision,
    string Application,
    Guid InstanceId,
    string CertificateReference,
    string Endpoint,
    int LifetimeDays,
    CertificateSummary Issuer,
    CertificateSummary Leaf,
    DateTimeOffset? LastRenewal,
    DateTimeOffset? NextCheck,
    string Failure,
    PairingDocument[] Peers,
    bool MigrationPending,
    Guid[] MigrationApprovals,
    MigrationReceipt[] Receipts,
    string PendingIssuerFingerprint,
    bool IssuerRetirementPending,
    Guid[] RetirementApprovals,
    PairingOperation LocalOperation);
