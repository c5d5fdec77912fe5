/*
 * Keeps one persisted pairing record covering the local issuer and leaf certificates, the approved
 * peer documents, and a two-phase issuer migration gated by signed test receipts. Every public
 * member holds the sync lock. Methods that take a revision call Check first. State changes go
 * through Commit, which bumps Revision, persists through write, replaces the cached record and
 * raises Changed. The record is read lazily once, or defaulted when nothing is stored, and
 * certificates are cached by thumbprint in loaded. Migration runs in this order: StageIssuer, a
 * receipt from each peer through AcceptReceipt, ActivateIssuer, a confirmed receipt from each
 * peer, then FinalizeIssuer.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace SolleVia.Capture.Pairing;

/// <summary>Owns all mutations of persisted pairing state and certificate activation.</summary>
public sealed class PairingManager
{
    /// <summary>
    /// Compared with "capture" and "dataagent" to choose the endpoint rules in Prepare and the peer
    /// application Approve expects.
    /// </summary>
    private readonly string application;
    /// <summary>
    /// Called on every Status, Check and ActiveCertificate, so a changed storage identity blocks
    /// use of the stored pairing. It also seeds the default record.
    /// </summary>
    private readonly Func<Guid> identity;
    /// <summary>
    /// Creates, loads and deletes certificates by thumbprint; this class keeps only thumbprints in
    /// state.
    /// </summary>
    private readonly IPairingCertificates certificates;
    private readonly TimeProvider clock;
    /// <summary>
    /// Invoked at most once per instance, on the first State access; after that the cached record
    /// is authoritative.
    /// </summary>
    private readonly Func<PairingState?> read;
    private readonly Action<PairingState> write;
    /// <summary>
    /// Lock taken by every public member. Status and ActiveCertificate are also called from inside
    /// other locked methods, which relies on Monitor being re-entrant.
    /// </summary>
    private readonly object sync = new();
    /// <summary>
    /// Case-insensitive thumbprint cache. CheckRenewal will not delete a retired leaf whose
    /// thumbprint is present here.
    /// </summary>
    private readonly Dictionary<string, X509Certificate2> loaded = new(StringComparer.OrdinalIgnoreCase);
    private PairingState? state;

    public PairingManager(string application, Func<Guid> identity, IPairingCertificates certificates,
        TimeProvider clock, Func<PairingState?> read, Action<PairingState> write)
    { (this.application, this.identity, this.certificates, this.clock, this.read, this.write) = (application, identity, certificates, clock, read, write); }
    /// <summary>
    /// Raised by Commit while the lock is still held, so handlers run inside the lock.
    /// </summary>
    public event Action? Changed;
    /// <summary>
    /// Default record: revision 0, the current identity, a 365-day lifetime, and empty peer and
    /// retired arrays.
    /// </summary>
    private PairingState State => state ??= read() ?? new PairingState(0, identity(), null, 365, null, null, null, null, null, null, [], [], null, null, null, null, null, null, null);
    /// <summary>
    /// Throws when the identity has changed. Certificate summaries come back null instead of
    /// throwing when a certificate cannot be loaded.
    /// </summary>
    public PairingStatus Status() { lock (sync) { var v = State; if (v.InstanceId != identity()) throw new PairingException("identity_changed", "Capture storage identity changed. Restore its original identity before using paired certificates."); return new(v.Revision, application, v.InstanceId, PairingProtocol.BindingReference(application, v.InstanceId), v.Endpoint, v.LifetimeDays, Summary(v.IssuerThumbprint), Summary(v.LeafThumbprint), v.LastRenewal, v.NextCheck, v.Failure, v.Peers.ToArray(), v.PendingIssuer != null, v.MigrationApprovals ?? [], v.Receipts ?? [], v.PendingIssuer == null ? null : PairingProtocol.Fingerprint(Load(v.PendingIssuer)), v.PreviousIssuer != null, v.RetirementApprovals ?? [], v.LocalOperation); } }
    /// <summary>
    /// Accepts only 365, 730 or 1095 days. Capture requires a valid endpoint, while dataagent
    /// always stores a null endpoint. The endpoint cannot change while peers exist. The current
    /// record is written once before any issuer is created, an existing issuer is reused, and
    /// RenewCore then always issues a fresh leaf, so a successful call raises Revision by two.
    /// </summary>
    public PairingStatus Prepare(long revision, string? endpoint, int lifetimeDays) { lock (sync) { Check(revision); if (lifetimeDays is not (365 or 730 or 1095)) throw new PairingException("invalid_lifetime", "Choose one, two, or three years."); if (application == "capture" && !PairingProtocol.ValidEndpoint(endpoint)) throw new PairingException("invalid_endpoint", "Enter the HTTPS address DataAgent will use, including the delivery port."); if (application == "dataagent") endpoint = null; if (State.Endpoint != null && State.Endpoint != endpoint && State.Peers.Length != 0) throw new PairingException("address_in_use", "Remove existing pairings before changing the paired address."); var now = clock.GetUtcNow(); write(State); var ca = State.IssuerThumbprint == null ? certificates.CreateIssuer(application, State.InstanceId, now) : Load(State.IssuerThumbprint); Commit(State with { IssuerThumbprint = ca.Thumbprint, Endpoint = endpoint, LifetimeDays = lifetimeDays }); RenewCore(now); return Status(); } }
    /// <summary>
    /// Idempotent: an unfinished operation for the same peer is returned as is when no id is given
    /// or the id matches; otherwise it is replaced. There is no revision check here.
    /// </summary>
    public PairingOperation BeginLocalOperation(Guid peer, Guid? operationId = null) { lock (sync) { if (peer == Guid.Empty) throw new PairingException("invalid_peer","Discover the peer installation before pairing."); var existing = State.LocalOperation; if (existing != null && existing.Stage != "complete" && existing.PeerInstanceId == peer && (operationId == null || existing.Id == operationId)) return existing; var operation = new PairingOperation(operationId ?? Guid.NewGuid(), peer, "preparing_certificates", null); Commit(State with{LocalOperation=operation}); return operation; } }
    /// <summary>
    /// Only the operation that is currently recorded may advance. Stage is stored as given.
    /// </summary>
    public void UpdateLocalOperation(Guid operationId,string stage,string? failure=null) { lock(sync){ var current=State.LocalOperation; if(current==null || current.Id!=operationId) throw new PairingException("operation_changed","Another local setup operation started. Refresh setup before continuing."); Commit(State with{LocalOperation=current with{Stage=stage,Failure=failure}}); } }
    /// <summary>
    /// Issues a new leaf even when the current one is far from expiry.
    /// </summary>
    public PairingStatus Renew(long revision) { lock (sync) { Check(revision); RenewCore(clock.GetUtcNow()); return Status(); } }
    /// <summary>
    /// Skips when there is no issuer or the next check lies in the future. Retired certificates are
    /// deleted 7 days after replacement, one commit each. A leaf with more than 60 days left only
    /// reschedules 24 hours ahead; for example, one expiring in 45 days is renewed. Listed
    /// exception types record a failure code and retry after an hour, while others propagate.
    /// </summary>
    public void CheckRenewal() { lock (sync) { if (State.IssuerThumbprint == null) return; var now = clock.GetUtcNow(); if (State.NextCheck > now) return; try { foreach (var retired in State.Retired.Where(r => r.ActivatedReplacementAt.AddDays(7) <= now && !loaded.ContainsKey(r.Thumbprint)).ToArray()) { certificates.DeleteOwned(retired.Thumbprint); Commit(State with { Retired = State.Retired.Where(r => r != retired).ToArray() }); } if (State.LeafThumbprint != null && Load(State.LeafThumbprint).NotAfter.ToUniversalTime() > now.AddDays(60)) Commit(State with { NextCheck = now.AddHours(24), Failure = null }); else RenewCore(now); } catch (Exception ex) when (ex is CryptographicException or PairingException or IOException or UnauthorizedAccessException) { Commit(State with { NextCheck = now.AddHours(1), Failure = (ex as PairingException)?.Code ?? "renewal_failed" }); } } }
    /// <summary>
    /// Callers already hold the lock. A new leaf is signed by the current issuer with the stored
    /// endpoint and lifetime, and the previous leaf moves to Retired stamped with now.
    /// </summary>
    private void RenewCore(DateTimeOffset now)
    {
        if (State.IssuerThumbprint == null) throw new PairingException("setup_required", "Create the local certificate first.");
        var ca = Load(State.IssuerThumbprint); var leaf = certificates.CreateLeaf(application, State.InstanceId, State.Endpoint, State.LifetimeDays, ca, now);
        // Caching the new leaf avoids reloading it through certificates on the next Load.
        loaded[leaf.Thumbprint] = leaf;
        // The replaced leaf's timestamp starts the 7-day deletion window in CheckRenewal.
        RetiredLeaf[] retired = State.LeafThumbprint == null ? State.Retired : [.. State.Retired, new RetiredLeaf(State.LeafThumbprint, now)];
        Commit(State with { LeafThumbprint = leaf.Thumbprint, ActivatedAt = now, LastRenewal = now, NextCheck = now.AddHours(24), Failure = null, Retired = retired });
    }
    /// <summary>
    /// Returns null when the identity changed, no leaf exists, or the leaf has expired. NotAfter is
    /// converted to UTC before the comparison.
    /// </summary>
    public X509Certificate2? ActiveCertificate() { lock (sync) { if (State.InstanceId != identity() || State.LeafThumbprint == null) return null; var c = Load(State.LeafThumbprint); return c.NotAfter.ToUniversalTime() > clock.GetUtcNow().UtcDateTime ? c : null; } }
    /// <summary>
    /// Exports the issuer certificate, not the leaf, as base64 with its fingerprint. With pending
    /// set, it exports the staged issuer for peers to pre-approve.
    /// </summary>
    public PairingDocument Export(bool pending = false) { lock (sync) { var thumbprint = pending ? State.PendingIssuer : State.IssuerThumbprint; if (thumbprint == null) throw new PairingException("setup_required", "Create a certificate before exporting a pairing file."); var c = Load(thumbprint); return new(1, application, State.InstanceId, PairingProtocol.Reference(application, State.InstanceId), State.Endpoint, Convert.ToBase64String(c.RawData), PairingProtocol.Fingerprint(c)); } }
    /// <summary>
    /// The document must come from the opposite application and its fingerprint must match what the
    /// user confirmed. An identical document already approved returns without a commit. A second
    /// document for the same instance needs migration, exactly one existing entry and the same
    /// endpoint, so a peer holds at most two issuer entries during migration. Approved peers are
    /// capped at 200.
    /// </summary>
    public PairingStatus Approve(long revision, PairingDocument document, string confirmedFingerprint, bool migration = false) { lock (sync) { Check(revision); PairingProtocol.Validate(document, application == "capture" ? "dataagent" : "capture", clock.GetUtcNow()); if (confirmedFingerprint != document.Fingerprint) throw new PairingException("fingerprint_required", "Compare the fingerprint with the other application's UI and confirm it."); var existing = State.Peers.Where(p => p.InstanceId == document.InstanceId).ToArray(); if (existing.Any(p => p == document)) return Status(); if (existing.Length != 0 && (!migration || existing.Length != 1 || existing[0].Endpoint != document.Endpoint)) throw new PairingException("issuer_changed", "An existing peer's issuer cannot be replaced silently. Use issuer migration."); if (State.Peers.Length >= 200) throw new PairingException("peer_limit", "Remove an unused pairing before adding another."); Commit(State with { Peers = [.. State.Peers, document] }); return Status(); } }
    /// <summary>
    /// Drops every entry for the instance along with its approvals and owned receipts. It commits
    /// even when nothing matched.
    /// </summary>
    public PairingStatus Remove(long revision, Guid instanceId) { lock (sync) { Check(revision); Commit(State with { Peers = State.Peers.Where(p => p.InstanceId != instanceId).ToArray(), MigrationApprovals = (State.MigrationApprovals ?? []).Where(id => id != instanceId).ToArray(), RetirementApprovals = (State.RetirementApprovals ?? []).Where(id => id != instanceId).ToArray(), Receipts = (State.Receipts ?? []).Where(r => r.OwnerInstanceId != instanceId).ToArray() }); return Status(); } }
    /// <summary>
    /// Returns the first approved peer whose document validates the presented leaf, or null.
    /// </summary>
    public PairingDocument? Authenticate(X509Certificate2 certificate, string? host = null) { lock (sync) return State.Peers.FirstOrDefault(peer => PairingProtocol.ValidateLeaf(certificate, peer, clock.GetUtcNow(), host)); }
    /// <summary>
    /// Blocked until a previous migration is finalized. It is a no-op while the pending leaf has
    /// more than 60 days left. A pending issuer is reused if one exists. Every new pending leaf
    /// clears MigrationApprovals, so peers must test it again, and the replaced pending leaf is
    /// retired.
    /// </summary>
    public PairingStatus StageIssuer(long revision) { lock (sync) { Check(revision); if (State.PreviousIssuer != null) throw new PairingException("retirement_required", "Finalize the previous issuer migration before staging another issuer."); if (State.PendingIssuer != null && State.PendingLeaf != null && Load(State.PendingLeaf).NotAfter.ToUniversalTime() > clock.GetUtcNow().AddDays(60)) return Status(); if (State.IssuerThumbprint == null) throw new PairingException("setup_required", "Complete initial certificate setup first."); var now = clock.GetUtcNow(); var ca = State.PendingIssuer == null ? certificates.CreateIssuer(application, State.InstanceId, now) : Load(State.PendingIssuer); if (State.PendingIssuer == null) Commit(State with { PendingIssuer = ca.Thumbprint, MigrationApprovals = [] }); var leaf = certificates.CreateLeaf(application, State.InstanceId, State.Endpoint, State.LifetimeDays, ca, now); Commit(State with { PendingLeaf = leaf.Thumbprint, MigrationApprovals = [], Retired = State.PendingLeaf == null ? State.Retired : [.. State.Retired, new RetiredLeaf(State.PendingLeaf, now)] }); return Status(); } }
    /// <summary>
    /// N format writes the instance id as 32 hex digits without hyphens.
    /// </summary>
    public string MigrationServerName { get { lock (sync) return $"galvalix-migration-{State.InstanceId:N}.invalid"; } }
    public X509Certificate2? PendingCertificate() { lock (sync) return State.PendingLeaf == null ? null : Load(State.PendingLeaf); }
    /// <summary>
    /// The peer must match an approved document exactly. The receipt names the peer as owner and
    /// this installation as tester, and is signed with the active leaf's RSA key over ReceiptBytes
    /// using SHA-256 and PKCS#1. It replaces any earlier receipt for the same peer and fingerprint.
    /// </summary>
    public MigrationReceipt RecordSuccessfulPeerTest(PairingDocument peer, bool activeCertificateConfirmed = false) { lock (sync) { if (!State.Peers.Contains(peer)) throw new PairingException("unapproved_peer", "Approve the peer issuer before testing it."); var certificate = ActiveCertificate() ?? throw new PairingException("certificate_unavailable", "Renew the local certificate before verifying a peer."); using var key = certificate.GetRSAPrivateKey()!; var receipt = new MigrationReceipt(1, peer.InstanceId, peer.Fingerprint, State.InstanceId, Convert.ToBase64String(certificate.RawData), "", activeCertificateConfirmed, clock.GetUtcNow()); receipt = receipt with { Signature = Convert.ToBase64String(key.SignData(ReceiptBytes(receipt), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) }; Commit(State with { Receipts = [.. (State.Receipts ?? []).Where(r => r.OwnerInstanceId != peer.InstanceId || r.IssuerFingerprint != peer.Fingerprint), receipt] }); return receipt; } }
    /// <summary>
    /// Checks a receipt a peer signed for this installation's pending issuer, or for the current
    /// issuer while the previous one awaits finalization. TestedAt must fall between one day ago
    /// and one minute ahead. The signer must validate against an approved document for that peer,
    /// using the endpoint host. Before activation the receipt adds a migration approval; afterwards
    /// it must be confirmed and under five minutes old, and it adds a retirement approval.
    /// Re-imports replace the previous approval.
    /// </summary>
    public PairingStatus AcceptReceipt(long revision, MigrationReceipt receipt) { lock (sync) { Check(revision); var pendingFingerprint = State.PendingIssuer ?? (State.PreviousIssuer != null ? State.IssuerThumbprint : null); if (receipt.Version != 1 || pendingFingerprint == null || receipt.OwnerInstanceId != State.InstanceId || receipt.IssuerFingerprint != PairingProtocol.Fingerprint(Load(pendingFingerprint)) || receipt.PeerCertificate.Length > 16_000 || receipt.Signature.Length > 2048 || receipt.TestedAt > clock.GetUtcNow().AddMinutes(1) || receipt.TestedAt < clock.GetUtcNow().AddDays(-1)) throw new PairingException("invalid_receipt", "This test receipt does not match the pending issuer."); using var signer = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(receipt.PeerCertificate)); var peer = State.Peers.FirstOrDefault(p => p.InstanceId == receipt.PeerInstanceId && PairingProtocol.ValidateLeaf(signer, p, clock.GetUtcNow(), p.Endpoint == null ? null : new Uri(p.Endpoint).DnsSafeHost)); using var key = signer.GetRSAPublicKey(); if (peer == null || key == null || !key.VerifyData(ReceiptBytes(receipt), Convert.FromBase64String(receipt.Signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) throw new PairingException("invalid_receipt", "The receipt was not signed by an approved peer."); if (State.PendingIssuer != null) Commit(State with { MigrationApprovals = [.. (State.MigrationApprovals ?? []).Where(id => id != peer.InstanceId), peer.InstanceId] }); else { if (!receipt.ActiveCertificateConfirmed || receipt.TestedAt < clock.GetUtcNow().AddMinutes(-5)) throw new PairingException("active_test_required", "Import a normal connection test receipt from the last five minutes to confirm activation."); Commit(State with { RetirementApprovals = [.. (State.RetirementApprovals ?? []).Where(id => id != peer.InstanceId), peer.InstanceId] }); } return Status(); } }
    /// <summary>
    /// Every approved peer needs a migration approval, which holds trivially with no peers. The
    /// pending leaf must have more than 60 days left. The old issuer is kept as PreviousIssuer and
    /// the old leaf is retired.
    /// </summary>
    public PairingStatus ActivateIssuer(long revision) { lock (sync) { Check(revision); if (State.PendingIssuer == null || State.PendingLeaf == null || State.Peers.Any(p => !(State.MigrationApprovals ?? []).Contains(p.InstanceId))) throw new PairingException("peer_tests_required", "Import successful candidate test receipts from every approved peer before activating this issuer."); var now = clock.GetUtcNow(); if (Load(State.PendingLeaf).NotAfter.ToUniversalTime() <= now.AddDays(60)) throw new PairingException("candidate_expiring", "The pending certificate is too close to expiry. Repair migration before activation."); Commit(State with { PreviousIssuer = State.IssuerThumbprint, IssuerThumbprint = State.PendingIssuer, LeafThumbprint = State.PendingLeaf, PendingIssuer = null, PendingLeaf = null, ActivatedAt = now, LastRenewal = now, NextCheck = now.AddHours(24), Failure = null, RetirementApprovals = [], Retired = State.LeafThumbprint == null ? State.Retired : [.. State.Retired, new RetiredLeaf(State.LeafThumbprint, now)] }); return Status(); } }
    /// <summary>
    /// After every peer has confirmed the new issuer, the previous issuer joins Retired, so
    /// CheckRenewal deletes it 7 days later.
    /// </summary>
    public PairingStatus FinalizeIssuer(long revision) { lock (sync) { Check(revision); if (State.PreviousIssuer == null || State.Peers.Any(p => !(State.RetirementApprovals ?? []).Contains(p.InstanceId))) throw new PairingException("active_tests_required", "Import normal connection test receipts from every peer after activation before finalizing migration."); Commit(State with { Retired = [.. State.Retired, new RetiredLeaf(State.PreviousIssuer, clock.GetUtcNow())], PreviousIssuer = null, RetirementApprovals = [], MigrationApprovals = [] }); return Status(); } }
    /// <summary>
    /// Removes one of a peer's two issuer documents. The remaining document must be the only other
    /// entry for that peer and needs a confirmed receipt from between five minutes ago and one
    /// minute ahead.
    /// </summary>
    public PairingStatus RetirePeerIssuer(long revision, Guid id, string fingerprint) { lock (sync) { Check(revision); PairingDocument[] remaining = State.Peers.Where(p => p.InstanceId == id && p.Fingerprint != fingerprint).ToArray(); if (remaining.Length != 1 || !(State.Receipts ?? []).Any(r => r.OwnerInstanceId == id && r.IssuerFingerprint == remaining[0].Fingerprint && r.ActiveCertificateConfirmed && r.TestedAt >= clock.GetUtcNow().AddMinutes(-5) && r.TestedAt <= clock.GetUtcNow().AddMinutes(1))) throw new PairingException("replacement_test_required", "Activate the replacement on the peer, then run a normal connection test within five minutes before retiring old trust."); Commit(State with { Peers = State.Peers.Where(p => p.InstanceId != id || p.Fingerprint != fingerprint).ToArray() }); return Status(); } }
    /// <summary>
    /// Newline-separated signing input with Guids in D format and TestedAt in round-trip O format.
    /// It excludes Signature and PeerCertificate, so signing with an empty Signature yields the
    /// bytes a verifier rebuilds.
    /// </summary>
    private static byte[] ReceiptBytes(MigrationReceipt receipt) => Encoding.UTF8.GetBytes($"sollevia-pairing-test-v1\n{receipt.OwnerInstanceId:D}\n{receipt.IssuerFingerprint}\n{receipt.PeerInstanceId:D}\n{receipt.ActiveCertificateConfirmed}\n{receipt.TestedAt:O}");
    /// <summary>
    /// Optimistic concurrency: if two windows read revision 5 and one commits to 6, the other's
    /// call with 5 fails.
    /// </summary>
    private void Check(long revision) { if (revision != State.Revision) throw new PairingException("revision_conflict", "Setup changed in another window. Refresh and review your changes."); if (State.InstanceId != identity()) throw new PairingException("identity_changed", "Restore the original installation identity before changing pairing."); }
    /// <summary>
    /// The new record is persisted before the cache is replaced, so a failed write leaves the
    /// cached state unchanged.
    /// </summary>
    private void Commit(PairingState next) { next = next with { Revision = State.Revision + 1 }; write(next); state = next; Changed?.Invoke(); }
    /// <summary>
    /// Only successful loads are cached; a failing load is retried on the next call.
    /// </summary>
    private X509Certificate2 Load(string thumbprint) => loaded.TryGetValue(thumbprint, out var c) ? c : loaded[thumbprint] = certificates.Load(thumbprint);
    /// <summary>
    /// Days are floored: 29.9 days left gives 29, and half a day past expiry gives -1. Listed load
    /// failures yield null.
    /// </summary>
    private CertificateSummary? Summary(string? thumbprint) { if (thumbprint == null) return null; try { var expires = new DateTimeOffset(Load(thumbprint).NotAfter.ToUniversalTime()); return new(thumbprint, expires, (int)Math.Floor((expires - clock.GetUtcNow()).TotalDays), PairingProtocol.Fingerprint(Load(thumbprint))); } catch (Exception ex) when (ex is CryptographicException or PairingException or UnauthorizedAccessException) { return null; } }
}
