/*
 * Keeps the saved Capture connection bindings in a protected file, overlays them on the legacy
 * bindings from options, and returns validated copies for the UI and for delivery polling. Every
 * method that reads or changes saved bindings takes one lock. The ones that take a revision
 * compare it with the current one first, and each stored change goes through Commit, which raises
 * the revision, writes the file and replaces the cached state. A legacy binding stays visible
 * until it is adopted or its id is listed in Removed. Runtime, protocol and archive reports are
 * kept only in memory, keyed by connection id, and are merged into Status.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.IO;
using ObmeNo.Configuration;
using SolleVia.Capture.Pairing;

namespace ObmeNo.Capture;

public sealed class ManagedCaptureSetupStore(string directory, ManagedCaptureOptions legacy,
    PairingManager pairing, Func<CaptureEndpointOptions, EnterpriseCertificateStatus>? inspectCertificate = null,
    Func<bool>? uiEnabled = null, CaptureIngestionOptions? hostDefaults = null) {
    /// <summary>
    /// Encrypted backing file for the whole binding set; it is written on every Commit and by the
    /// first State read when a stored reference needs rewriting.
    /// </summary>
    private readonly ProtectedSetupFile<CaptureSetupBindings> file = new(directory, "bindings.bin");
    /// <summary>
    /// Host-wide delivery defaults, used to fill each binding's advanced settings on save and shown
    /// in Status.
    /// </summary>
    private readonly CaptureIngestionOptions hostDefaults = hostDefaults ?? new();
    /// <summary>
    /// Certificate inspector, swappable for tests, and called at most once a minute per connection
    /// for Status.
    /// </summary>
    private readonly Func<CaptureEndpointOptions, EnterpriseCertificateStatus> inspectCertificate = inspectCertificate
        ?? CaptureEnterpriseCertificate.Inspect;
    /// <summary>
    /// When this returns false, Snapshot leaves out every saved binding, and only enabled legacy
    /// bindings are polled.
    /// </summary>
    private readonly Func<bool> uiEnabled = uiEnabled ?? (() => true);
    /// <summary>
    /// Guards state, the file and certificateHealth; the three ConcurrentDictionary reports below
    /// are written without it.
    /// </summary>
    private readonly object sync = new();
    /// <summary>
    /// One-minute cache of enterprise certificate checks per connection id, cleared for a
    /// connection when its enterprise settings are saved.
    /// </summary>
    private readonly Dictionary<Guid, (DateTimeOffset Expires, EnterpriseCertificateStatus Status)> certificateHealth = [];
    /// <summary>
    /// Null until the first State read; after that it always mirrors the last value written to the
    /// file.
    /// </summary>
    private CaptureSetupBindings? state;

    /// <summary>
    /// Loads the file lazily and starts from revision 0 with no bindings and no removals when the
    /// file is absent. If any stored dataagent reference for a binding's own agent differs from its
    /// canonical form, every binding is re-cloned, which normalizes the references. The set is then
    /// written back with the revision raised by one, so callers holding the older revision get a
    /// conflict.
    /// </summary>
    private CaptureSetupBindings State {
        get {
            if (state is not null) return state;
            var read = file.Read() ?? new CaptureSetupBindings(0, [], []);
            if (read.Bindings.Any(b => b.Binding.CertificateReference != NormalizeReference(b.Binding))) {
                read = read with { Revision = read.Revision + 1, Bindings = [.. read.Bindings.Select(Clone)] };
                file.Write(read);
            }
            return state = read;
        }
    }
    /// <summary>
    /// Last stage and failure reported by the delivery loop, stamped with UTC time.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, CaptureRuntimeStatus> runtime = new();
    private readonly ConcurrentDictionary<Guid, object> protocol = new();
    private readonly ConcurrentDictionary<Guid, object> archive = new();

    /// <summary>
    /// Builds the UI view under the lock. Enterprise trust details appear only for bindings whose
    /// reference is not a dataagent pairing reference, and the PFX password is reduced to a
    /// configured flag. Legacy entries are listed only when their id is neither removed nor already
    /// saved.
    /// </summary>
    public object Status() { lock (sync) { return new {
        revision = State.Revision,
        advanced = CaptureAdvancedSettings.Describe(hostDefaults),
        bindings = State.Bindings.Select(b => new {
            connectionId = b.Binding.ConnectionId, agentId = b.Binding.AgentId, tenantId = b.Binding.TenantId,
            captureInstanceId = b.Binding.CaptureInstanceId, certificateReference = b.Binding.CertificateReference,
            localEndpoint = b.Binding.LocalEndpoint.Endpoint, connectionsBaseUrl = b.ConnectionsBaseUrl, b.Enabled,
            requestTimeoutSeconds = b.RequestTimeoutSeconds, deliveryDeadlineSeconds = b.DeliveryDeadlineSeconds,
            maxAttempts = b.MaxAttempts, delivery = b.Advanced,
            protocol = protocol.GetValueOrDefault(b.Binding.ConnectionId),
            canInvestigate = b.Binding.EnrollmentCode.Length > 0,
            runtime = runtime.GetValueOrDefault(b.Binding.ConnectionId),
            archive = archive.GetValueOrDefault(b.Binding.ConnectionId),
            enterpriseTrust = IsManaged(b.Binding) ? null : new {
                thumbprint = b.Binding.LocalEndpoint.ClientCertThumbprint,
                pfxPath = b.Binding.LocalEndpoint.ClientCertPfxPath,
                pfxPasswordConfigured = !string.IsNullOrEmpty(b.Binding.LocalEndpoint.ClientCertPfxPassword),
                certificate = CertificateHealth(b)
            }
        }).ToArray(),
        legacy = legacy.Bindings.Where(b => !State.Removed.Contains(b.ConnectionId))
            .Where(b => !State.Bindings.Any(u => u.Binding.ConnectionId == b.ConnectionId))
            .Select(b => new { connectionId = b.ConnectionId, agentId = b.AgentId, tenantId = b.TenantId,
                captureInstanceId = b.CaptureInstanceId, certificateReference = NormalizeReference(b),
                localEndpoint = b.LocalEndpoint.Endpoint,
                runtime = runtime.GetValueOrDefault(b.ConnectionId) }).ToArray()
    }; } }

    /// <summary>Records protocol timings reported by Connections: lease, report interval, refresh and timeout.</summary>
    public void ReportProtocol(Guid id, int? leaseSeconds, int? reportIntervalSeconds,
        int? refreshSeconds, int? timeoutSeconds)
        => protocol[id] = new { leaseSeconds, reportIntervalSeconds, refreshSeconds, timeoutSeconds };

    /// <summary>
    /// The snapshot object is stored as given and reappears in Status for that connection.
    /// </summary>
    public void ReportArchive(Guid id, object snapshot) => archive[id] = snapshot;

    public void Report(Guid id, string stage, string? failure = null)
        => runtime[id] = new(stage, failure, DateTimeOffset.UtcNow);

    /// <summary>
    /// Returns a deep copy, so the caller can edit it without touching the cached state; an unknown
    /// id yields null.
    /// </summary>
    public CaptureSetupBinding? FindForGuide(Guid id) {
        lock (sync) return State.Bindings.FirstOrDefault(item => item.Binding.ConnectionId == id) is { } found ? Clone(found) : null;
    }

    /// <summary>
    /// Read without the lock; an id with no report yields the default value.
    /// </summary>
    public CaptureRuntimeStatus RuntimeForGuide(Guid id) => runtime.GetValueOrDefault(id);

    /// <summary>
    /// Saves a managed-pairing binding. Beyond the revision check, it must point at a Capture peer
    /// in the current pairing status at that peer's exact endpoint, and use this agent's id and
    /// pairing reference. Delivery limits must fit 1–300 s per request, a deadline between that
    /// timeout and 3600 s, and 1–20 attempts. TLS bypass flags are refused.
    /// </summary>
    public void Save(long revision, CaptureSetupBinding value) {
        lock (sync) {
            Check(revision);
            value = Clone(value);
            CaptureAdvancedSettings.Resolve(hostDefaults, value.Advanced);
            var b = value.Binding;
            var d = pairing.Status();
            var peer = d.Peers.FirstOrDefault(p => p.InstanceId == b.CaptureInstanceId);
            if (b.ConnectionId == Guid.Empty || b.AgentId != d.InstanceId || b.TenantId <= 0 || peer is null
                || b.LocalEndpoint.Endpoint != peer.Endpoint || b.CertificateReference != d.CertificateReference
                || !ManagedCapturePolicy.ValidOrigin(value.ConnectionsBaseUrl)
                || value.RequestTimeoutSeconds is < 1 or > 300 || value.DeliveryDeadlineSeconds < value.RequestTimeoutSeconds
                || value.DeliveryDeadlineSeconds > 3600 || value.MaxAttempts is < 1 or > 20
                || b.EnrollmentCode.Length > 4096 || b.LocalEndpoint.SkipTlsValidation || b.LocalEndpoint.AllowInsecureLoopback)
                throw new PairingException("invalid_binding", "Check the approved Capture, connection ID, tenant, HTTPS Connections address, and delivery limits.");
            // Endpoint uniqueness here is an exact string match against other saved bindings;
            // legacy bindings are not checked.
            if (State.Bindings.Any(x => x.Binding.ConnectionId != b.ConnectionId && x.Binding.LocalEndpoint.Endpoint == peer.Endpoint))
                throw new PairingException("duplicate_endpoint", "This Capture already has a configured connection.");
            // A legacy id that is neither saved nor removed must go through Adopt first. Once
            // removed, it can be saved directly as a new binding.
            var previous = State.Bindings.FirstOrDefault(x => x.Binding.ConnectionId == b.ConnectionId);
            if (previous is null && legacy.Bindings.Any(item => item.ConnectionId == b.ConnectionId) && !State.Removed.Contains(b.ConnectionId))
                throw new PairingException("adoption_required", "Adopt the JSON connection before editing it.");
            // Applies the enrollment-code rules against the previous saved copy before replacing
            // it; saving also takes the id out of Removed.
            value = PrepareEnrollment(value, previous);
            var next = State with {
                Bindings = [.. State.Bindings.Where(x => x.Binding.ConnectionId != b.ConnectionId), Clone(value)],
                Removed = State.Removed.Where(id => id != b.ConnectionId).ToArray()
            };
            Commit(next);
        }
    }

    /// <summary>
    /// Saves a binding trusted through an enterprise client certificate rather than managed
    /// pairing. The caller must confirm the identities. Any dataagent or capture pairing reference,
    /// approved pairing list or TLS bypass is refused, even when only the previous saved copy was
    /// managed. The certificate must be ready or expiring before an enabled binding is stored.
    /// </summary>
    public void SaveEnterprise(long revision, CaptureSetupBinding value, bool confirmIdentity, bool clearPfxPassword = false) {
        lock (sync) {
            Check(revision);
            value = Clone(value);
            CaptureAdvancedSettings.Resolve(hostDefaults, value.Advanced);
            var b = value.Binding; var endpoint = b.LocalEndpoint;
            var previous = State.Bindings.FirstOrDefault(x => x.Binding.ConnectionId == b.ConnectionId);
            if (!confirmIdentity) throw new PairingException("confirmation_required",
                "Confirm the tenant, agent, Capture identity, endpoint and enterprise certificate before saving.");
            if (IsManaged(b) || previous is not null && IsManaged(previous.Binding) || IsPairingReference(b.CertificateReference, "capture")
                || endpoint.ApprovedPairing is not null || endpoint.SkipTlsValidation || endpoint.AllowInsecureLoopback)
                throw new PairingException("invalid_enterprise_trust",
                    "Enterprise certificates cannot replace managed pairing or bypass TLS validation. Use the managed pairing editor for that connection.");
            if (b.ConnectionId == Guid.Empty || b.AgentId == Guid.Empty || b.CaptureInstanceId == Guid.Empty || b.TenantId <= 0
                || string.IsNullOrWhiteSpace(b.CertificateReference) || b.CertificateReference.Length > 256
                || !ManagedCapturePolicy.ValidOrigin(endpoint.Endpoint) || !ManagedCapturePolicy.ValidOrigin(value.ConnectionsBaseUrl)
                || value.RequestTimeoutSeconds is < 1 or > 300 || value.DeliveryDeadlineSeconds < value.RequestTimeoutSeconds
                || value.DeliveryDeadlineSeconds > 3600 || value.MaxAttempts is < 1 or > 20 || b.EnrollmentCode.Length > 4096)
                throw new PairingException("invalid_binding", "Enter the expected connection identities, HTTPS addresses and valid delivery limits.");
            // Unlike Save, this refuses any legacy id without a saved copy, even one that was
            // removed.
            if (previous is null && legacy.Bindings.Any(item => item.ConnectionId == b.ConnectionId))
                throw new PairingException("adoption_required", "Adopt the JSON connection before editing its enterprise certificate.");
            // The endpoint was already checked by ValidOrigin above, so the Uri is parsed here for
            // a normalized comparison. Other saved bindings and active legacy bindings collide on
            // a match, so a difference only in host letter case still counts as a duplicate.
            var endpointUri = new Uri(endpoint.Endpoint);
            if (State.Bindings.Any(item => item.Binding.ConnectionId != b.ConnectionId && SameEndpoint(item.Binding.LocalEndpoint.Endpoint, endpointUri))
                || legacy.Enabled && legacy.Bindings.Any(item => item.ConnectionId != b.ConnectionId
                    && !State.Removed.Contains(item.ConnectionId)
                    && !State.Bindings.Any(saved => saved.Binding.ConnectionId == item.ConnectionId)
                    && SameEndpoint(item.LocalEndpoint.Endpoint, endpointUri)))
                throw new PairingException("duplicate_endpoint", "This Capture already has a configured connection.");
            // Normalizes a pasted thumbprint such as "ab:cd ef…" to "ABCDEF…" by dropping
            // whitespace and colons and uppercasing.
            endpoint.ClientCertThumbprint = string.IsNullOrWhiteSpace(endpoint.ClientCertThumbprint) ? null
                : new string([.. endpoint.ClientCertThumbprint.Where(c => !char.IsWhiteSpace(c) && c != ':')]).ToUpperInvariant();
            endpoint.ClientCertPfxPath = string.IsNullOrWhiteSpace(endpoint.ClientCertPfxPath) ? null : endpoint.ClientCertPfxPath.Trim();
            // Exactly one source is allowed, so both or neither fails the first test. A thumbprint
            // must be 40 hex characters, which is a SHA-1 hash of 20 bytes. A PFX path must be
            // fully qualified and at most 2048 characters.
            if (endpoint.ClientCertThumbprint is null == (endpoint.ClientCertPfxPath is null)
                || endpoint.ClientCertThumbprint is not null && (endpoint.ClientCertThumbprint.Length != 40 || !endpoint.ClientCertThumbprint.All(Uri.IsHexDigit))
                || endpoint.ClientCertPfxPath is not null && (endpoint.ClientCertPfxPath.Length > 2048 || !Path.IsPathFullyQualified(endpoint.ClientCertPfxPath))
                || endpoint.ClientCertPfxPassword?.Length > 4096)
                throw new PairingException("invalid_certificate_source",
                    "Choose one certificate: a LocalMachine/My SHA-1 thumbprint or an absolute PFX path on the DataAgent computer.");
            // The password is dropped with the PFX path or on request. A null password with an
            // unchanged path keeps the stored one, since the form does not send it back.
            if (endpoint.ClientCertPfxPath is null || clearPfxPassword) endpoint.ClientCertPfxPassword = null;
            else if (endpoint.ClientCertPfxPassword is null && endpoint.ClientCertPfxPath == previous?.Binding.LocalEndpoint.ClientCertPfxPath)
                endpoint.ClientCertPfxPassword = previous.Binding.LocalEndpoint.ClientCertPfxPassword;
            value = PrepareEnrollment(value, previous);
            // Inspection runs on the normalized endpoint after the password is resolved, so a kept
            // password is checked too.
            var status = inspectCertificate(endpoint);
            if (value.Enabled && status.State is not ("ready" or "expiring"))
                throw new PairingException("certificate_not_ready", $"{status.Message} Save paused to finish provisioning first.");
            // Overrides the value PrepareEnrollment copied from the previous binding; each
            // enterprise save raises the certificate revision, for example 3 to 4, or 0 to 1 for a
            // new binding.
            value = value with { CertificateRevision = (previous?.CertificateRevision ?? 0) + 1 };
            Commit(State with {
                Bindings = [.. State.Bindings.Where(item => item.Binding.ConnectionId != b.ConnectionId), value],
                Removed = State.Removed.Where(id => id != b.ConnectionId).ToArray()
            });
            // Drops the cached health so the next Status inspects the new certificate instead of
            // showing up to a minute of stale state.
            certificateHealth.Remove(b.ConnectionId);
        }
    }

    /// <summary>
    /// Managed means the reference starts with "dataagent:" or "dataagent-" followed by a GUID,
    /// compared case-insensitively.
    /// </summary>
    private static bool IsManaged(ManagedCaptureBinding binding) => IsPairingReference(binding.CertificateReference, "dataagent");
    /// <summary>
    /// "capture:x" matches at once; "capture-" matches only when the rest parses as a hyphenated
    /// GUID, so "capture-abc" does not.
    /// </summary>
    private static bool IsPairingReference(string value, string application) => value.StartsWith(application + ":", StringComparison.OrdinalIgnoreCase)
        || value.StartsWith(application + "-", StringComparison.OrdinalIgnoreCase) && Guid.TryParseExact(value[(application.Length + 1)..], "D", out _);
    /// <summary>
    /// Rewrites only a dataagent reference that PairingProtocol matches to this binding's own agent
    /// id into its canonical form; any other reference passes through unchanged.
    /// </summary>
    private static string NormalizeReference(ManagedCaptureBinding binding)
        => PairingProtocol.MatchesReference(binding.CertificateReference, "dataagent", binding.AgentId)
            ? PairingProtocol.BindingReference("dataagent", binding.AgentId)
            : binding.CertificateReference;

    /// <summary>
    /// Relative or unparsable strings never match, and matching uses Uri equality rather than raw
    /// text.
    /// </summary>
    private static bool SameEndpoint(string value, Uri other) => Uri.TryCreate(value, UriKind.Absolute, out var uri) && uri == other;

    /// <summary>
    /// An identity change is a different agent, tenant, Capture instance or reference, or a
    /// different origin for the endpoint or the Connections address. A path change alone on the
    /// same origin does not count.
    /// </summary>
    private static bool IdentityChanged(CaptureSetupBinding old, CaptureSetupBinding next) =>
        old.Binding.AgentId != next.Binding.AgentId || old.Binding.TenantId != next.Binding.TenantId
        || old.Binding.CaptureInstanceId != next.Binding.CaptureInstanceId
        || old.Binding.CertificateReference != next.Binding.CertificateReference
        || !ManagedCapturePolicy.SameOrigin(old.Binding.LocalEndpoint.Endpoint, next.Binding.LocalEndpoint.Endpoint)
        || !ManagedCapturePolicy.SameOrigin(old.ConnectionsBaseUrl, next.ConnectionsBaseUrl);

    /// <summary>
    /// On an identity change, a fresh code is required: it may not be blank, equal to the last
    /// attempted code, or equal to the stored code, all compared by hash. Attempted hash and
    /// certificate revision are carried over from the previous copy.
    /// </summary>
    private CaptureSetupBinding PrepareEnrollment(CaptureSetupBinding value, CaptureSetupBinding? previous) {
        var identityChanged = previous is not null && IdentityChanged(previous, value);
        var code = value.Binding.EnrollmentCode;
        if (identityChanged && (string.IsNullOrWhiteSpace(code) || previous!.AttemptedEnrollmentHash == ManagedCapturePolicy.Hash(code)
                || (previous.Binding.EnrollmentCode.Length > 0 && ManagedCapturePolicy.Hash(previous.Binding.EnrollmentCode) == ManagedCapturePolicy.Hash(code))))
            throw new PairingException("reenrollment_required", "Identity or Connections address changes require a new enrollment code from Connections.");
        // The UI/API never echoes the raw code, so an unchanged form save keeps the
        // previous code rather than erasing it.
        if (!identityChanged && code.Length == 0 && previous is not null)
            value.Binding.EnrollmentCode = previous.Binding.EnrollmentCode;
        // A new or re-identified binding gets State.Revision + 1, the same revision the following
        // Commit writes. For example, at revision 7 both become 8, which ties the enrollment to
        // this save.
        return value with {
            AttemptedEnrollmentHash = previous?.AttemptedEnrollmentHash,
            CertificateRevision = previous?.CertificateRevision ?? 0,
            EnrollmentRevision = previous is null || identityChanged ? State.Revision + 1 : previous.EnrollmentRevision
        };
    }

    /// <summary>
    /// Called only from Status under the lock. A cached result is reused until one minute after it
    /// was taken, and an unknown id is inspected and cached.
    /// </summary>
    private EnterpriseCertificateStatus CertificateHealth(CaptureSetupBinding binding) {
        if (certificateHealth.TryGetValue(binding.Binding.ConnectionId, out var cached) && cached.Expires > DateTimeOffset.UtcNow)
            return cached.Status;
        var status = inspectCertificate(binding.Binding.LocalEndpoint);
        certificateHealth[binding.Binding.ConnectionId] = (DateTimeOffset.UtcNow.AddMinutes(1), status);
        return status;
    }

    /// <summary>
    /// Adds the id to Removed once, even on repeat calls, which also hides a legacy binding with
    /// that id from Status and Snapshot.
    /// </summary>
    public void Remove(long revision, Guid id) {
        lock (sync) {
            Check(revision);
            var next = State with {
                Bindings = [.. State.Bindings.Where(x => x.Binding.ConnectionId != id)],
                Removed = [.. State.Removed.Where(x => x != id), id]
            };
            Commit(next);
        }
    }

    /// <summary>
    /// Copies a legacy binding into the saved set with the given delivery defaults. An already
    /// saved id returns without a commit, after the revision check. A previously removed id gets
    /// State.Revision + 1 as its last constructor value, the revision this commit writes, instead
    /// of 0.
    /// </summary>
    public void Adopt(long revision, Guid id, CaptureIngestionOptions defaults) {
        lock (sync) {
            Check(revision);
            var item = legacy.Bindings.SingleOrDefault(x => x.ConnectionId == id) ?? throw new PairingException("binding_missing", "The legacy binding no longer exists.");
            if (State.Bindings.Any(x => x.Binding.ConnectionId == id)) return;
            var next = State with {
                Bindings = [.. State.Bindings, Clone(new(item, legacy.ConnectionsBaseUrl, legacy.Enabled, defaults.ConnectionsTimeoutSeconds,
                    defaults.LiveDeliveryDeadlineSeconds, defaults.LiveDeliveryMaxAttempts, null, 0, State.Removed.Contains(id) ? State.Revision + 1 : 0))],
                Removed = State.Removed.Where(x => x != id).ToArray()
            };
            Commit(next);
        }
    }

    /// <summary>
    /// Builds the list the delivery loop polls, as deep copies so the trust changes below never
    /// reach stored state. Enabled legacy bindings that are not removed or saved are added with
    /// zeroed delivery limits.
    /// </summary>
    public CaptureSetupBinding[] Snapshot() {
        lock (sync) {
            var result = uiEnabled() ? State.Bindings.Where(x => x.Enabled).Select(Clone).ToList()
                : [];
            if (legacy.Enabled)
                result.AddRange(legacy.Bindings.Where(b => !State.Removed.Contains(b.ConnectionId)
                        && !State.Bindings.Any(x => x.Binding.ConnectionId == b.ConnectionId))
                    .Select(b => Clone(new(b, legacy.ConnectionsBaseUrl, true, 0, 0, 0, null))));
            // Without any dataagent-managed binding, the pairing status is not read at all.
            if (!result.Any(x => IsManaged(x.Binding))) return [.. result];
            var current = pairing.Status();
            // Only refresh exact same-pairing endpoints. Enterprise and unpaired
            // bindings retain their explicit certificate/trust configuration.
            foreach (var binding in result) {
                var trust = binding.Binding;
                // Bindings for another agent or an older pairing reference keep their stored trust
                // untouched.
                if (trust.AgentId != current.InstanceId || trust.CertificateReference != current.CertificateReference) continue;
                // An empty array here means the Capture peer is not currently approved, and the
                // final filter removes that binding; null means no pairing list was set and is
                // kept.
                trust.LocalEndpoint.ApprovedPairing = [.. current.Peers.Where(p => p.InstanceId == trust.CaptureInstanceId)];
                trust.LocalEndpoint.ClientCertThumbprint = current.Leaf?.Thumbprint;
                trust.LocalEndpoint.ClientCertPfxPath = null;
                trust.LocalEndpoint.ClientCertPfxPassword = null;
            }
            // A managed Capture peer may be temporarily unapproved; drop only
            // that binding and keep other configured endpoints polling.
            return [.. result.Where(x => x.Binding.LocalEndpoint.ApprovedPairing is not { Length: 0 })];
        }
    }

    /// <summary>
    /// Records the code's hash before the enrollment call is made, so a retry after an unknown
    /// outcome is refused rather than reusing a code Connections may already have accepted. An
    /// unknown id returns quietly. A changed revision, origin or code is reported as a context
    /// change.
    /// </summary>
    public void BeginEnrollment(Guid id, string code, long enrollmentRevision, string origin) {
        lock (sync) {
            if (State.Bindings.FirstOrDefault(x => x.Binding.ConnectionId == id) is not { } current) return;
            var hash = ManagedCapturePolicy.Hash(code);
            if (!MatchesEnrollment(current, hash, enrollmentRevision, origin))
                throw new PairingException("enrollment_context_changed", "The saved enrollment changed. Waiting for the current connection settings.");
            if (current.AttemptedEnrollmentHash == hash)
                throw new PairingException("enrollment_uncertain", "The previous code was already attempted. Issue a new enrollment code in Connections before retrying.");
            Commit(State with {
                Bindings = [.. State.Bindings.Select(x => x.Binding.ConnectionId == id ? x with { AttemptedEnrollmentHash = hash } : x)]
            });
        }
    }

    /// <summary>
    /// Clears the stored code after a successful enrollment, but only if the binding still has a
    /// code and the same revision, origin and code hash; otherwise the newer settings are left
    /// untouched.
    /// </summary>
    public void CompleteEnrollment(Guid id, string codeHash, long enrollmentRevision, string origin) {
        lock (sync) {
            if (State.Bindings.FirstOrDefault(x => x.Binding.ConnectionId == id) is not { Binding.EnrollmentCode.Length: > 0 } current
                || !MatchesEnrollment(current, codeHash, enrollmentRevision, origin)) return;
            var clean = Clone(current);
            clean.Binding.EnrollmentCode = "";
            Commit(State with { Bindings = [.. State.Bindings.Select(x => x.Binding.ConnectionId == id ? clean : x)] });
        }
    }

    /// <summary>
    /// The code is compared by hash, so the caller needs only the hash of the code it used.
    /// </summary>
    private static bool MatchesEnrollment(CaptureSetupBinding binding, string codeHash, long revision, string origin)
        => binding.EnrollmentRevision == revision
            && ManagedCapturePolicy.SameOrigin(binding.ConnectionsBaseUrl, origin)
            && ManagedCapturePolicy.Hash(binding.Binding.EnrollmentCode) == codeHash;

    /// <summary>
    /// Optimistic concurrency check: a caller holding an older revision, including one raised by
    /// the State migration, must reload before changing anything.
    /// </summary>
    private void Check(long revision) { if (revision != State.Revision) throw new PairingException("revision_conflict", "Connections changed. Refresh and review your changes."); }
    /// <summary>
    /// The file is written before the cache is replaced, so a failed write leaves the in-memory
    /// state on the old revision.
    /// </summary>
    private void Commit(CaptureSetupBindings next) { next = next with { Revision = State.Revision + 1 }; file.Write(next); state = next; }
    /// <summary>
    /// A JSON round trip produces a deep copy, and its reference is normalized so every stored or
    /// returned binding uses the canonical dataagent form.
    /// </summary>
    private static CaptureSetupBinding Clone(CaptureSetupBinding value) {
        var clone = JsonSerializer.Deserialize<CaptureSetupBinding>(JsonSerializer.Serialize(value))!;
        clone.Binding.CertificateReference = NormalizeReference(clone.Binding);
        return clone;
    }
}
