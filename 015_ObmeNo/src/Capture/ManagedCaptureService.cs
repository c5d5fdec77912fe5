/*
 * Runs managed capture connectors and keeps each one matched to its binding. Without a setup
 * store, it starts one reconcile loop per configured binding and lets them run until shutdown.
 * With a store, it reads the store every second, stops or drains loops whose settings changed, and
 * starts loops for new bindings. Each loop loads stored credentials, enrolls with Connections when
 * needed, and fetches its configuration with a bearer token. If that configuration passes local
 * approval, the loop saves it and starts a consumer, an optional archive loop and a health
 * reporter under an endpoint ownership lease. The loop renews that lease on every successful
 * cycle.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using SolleVia.Capture.Pairing;
using ObmeNo.Configuration;
using Serilog;

namespace ObmeNo.Capture;

/// <summary>
/// The setup store decides the mode: when it is null, bindings come only from the managed options.
/// The other optional dependencies may be absent.
/// </summary>
public sealed class ManagedCaptureService(ManagedCaptureOptions managed, CaptureIngestionOptions hostOptions, CaptureEndpointOwnership ownership, IHttpClientFactory clients, Serilog.ILogger logger, TimeProvider clock, IManagedCaptureConsumerFactory consumerFactory, ManagedCaptureSetupStore? setup = null, CaptureSetupGuide? guide = null, CaptureSetupPolicyClient? setupPolicy = null, IManagedCaptureArchiveFactory? archiveFactory = null) : BackgroundService
{
    /// <summary>
    /// Fields copy the primary-constructor parameters. setupPolicy is not stored because it is only
    /// needed to build policyClient.
    /// </summary>
    private ManagedCaptureOptions managed=managed; private ObmeNo.Configuration.CaptureIngestionOptions hostOptions=hostOptions; private CaptureEndpointOwnership ownership=ownership; private IHttpClientFactory clients=clients; private Serilog.ILogger logger=logger; private TimeProvider clock=clock; private IManagedCaptureConsumerFactory consumerFactory=consumerFactory; private ManagedCaptureSetupStore? setup=setup; private CaptureSetupGuide? guide=guide; private IManagedCaptureArchiveFactory? archiveFactory=archiveFactory;
    /// <summary>
    /// Without an injected client, one is built from the same HTTP factory and clock.
    /// </summary>
    private readonly CaptureSetupPolicyClient policyClient = setupPolicy ?? new CaptureSetupPolicyClient(clients, clock);

    /// <summary>
    /// Supervises every managed connection until stoppingToken fires. It returns early, and starts
    /// nothing, when the configuration is rejected.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // An invalid host-and-managed combination is logged once, and the service ends without
        // starting any binding.
        if (!CaptureIngestionOptionsValidator.ManagedConfigurationOnly(hostOptions, managed, out var configurationError)) { logger.Error("Capture configuration error: {Reason}", configurationError); return; }
        if (setup is null)
        {
            // In static mode a disabled managed section means nothing runs.
            if (!managed.Enabled) return;
            // One bad binding rejects the whole set. The set is rejected for more than 100
            // bindings, a duplicate ConnectionId, an empty identifier, a tenant that is not
            // positive, or an invalid origin.
            if (!ManagedCapturePolicy.ValidOrigin(managed.ConnectionsBaseUrl) || managed.Bindings.Count > 100 || managed.Bindings.Select(b => b.ConnectionId).Distinct().Count() != managed.Bindings.Count || managed.Bindings.Any(b => b.ConnectionId == Guid.Empty || b.AgentId == Guid.Empty || b.TenantId <= 0 || b.CaptureInstanceId == Guid.Empty || !ManagedCapturePolicy.ValidOrigin(b.LocalEndpoint.Endpoint))) { logger.Error("Managed Capture local enrollment configuration is invalid; no managed consumers were started"); return; }
            // Old spool files are swept once, before any consumer can write new ones.
            CaptureSpoolCleanup.SweepOrphaned(hostOptions.SpoolDirectory, hostOptions.SpoolOrphanMaxAgeMinutes, logger);
            // No drain token is passed, so each static loop ends only when the process stops.
            await Task.WhenAll(managed.Bindings.Select(binding => RunBindingAsync(binding, managed.ConnectionsBaseUrl, null, stoppingToken))); return;
        }
        // Ensures the orphan sweep runs once, at the first non-empty snapshot, and not on every
        // poll.
        var sweptOrphans = false;
        // Keyed by ConnectionId. AddressIdentity holds the full settings text, so any change
        // retires the loop. Version holds the Identity text, which decides between a graceful
        // drain and a hard cancel.
        var running = new Dictionary<Guid, (string AddressIdentity, string Version, CancellationTokenSource Cancellation, CancellationTokenSource Drain, Task Task)>();
        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                // An unreadable store counts as an empty snapshot, so the diff below stops every
                // running loop and does not keep stale connectors alive.
                CaptureSetupBinding[] current; try { current = setup.Snapshot(); } catch (Exception error) { logger.Warning("Capture setup unavailable ({FailureType}); managed connections are stopping", error.GetType().Name); current = []; }
                // These checks also protect the ToDictionary call below, which would throw on a
                // duplicate key. Failing them empties the snapshot and stops everything.
                if (current.Length > 100 || current.Select(x => x.Binding.ConnectionId).Distinct().Count() != current.Length)
                {
                    logger.Error("Managed Capture binding count or duplicate identities are invalid"); current = [];
                }
                if (!sweptOrphans && current.Length != 0)
                {
                    CaptureSpoolCleanup.SweepOrphaned(hostOptions.SpoolDirectory, hostOptions.SpoolOrphanMaxAgeMinutes, logger);
                    guide?.SweepExpired();
                    sweptOrphans = true;
                }
                // The text covers the binding and every tunable. Advanced entries are sorted by
                // ordinal key so that enumeration order alone cannot make the text differ and
                // restart a loop.
                var snapshots = current.ToDictionary(x => x.Binding.ConnectionId, x => (Binding: x, ConnectionsAddressText: JsonSerializer.Serialize(new { x.Binding, BaseUrl = x.ConnectionsBaseUrl, x.RequestTimeoutSeconds, x.DeliveryDeadlineSeconds, x.MaxAttempts, Advanced = x.Advanced?.OrderBy(pair => pair.Key, StringComparer.Ordinal).ToArray(), x.CertificateRevision, x.EnrollmentRevision })));
                // A copy is iterated because entries are removed inside the loop.
                foreach (var pair in running.ToArray())
                {
                    // A connection that is gone from the snapshot yields the default tuple. Its
                    // null text never equals a stored identity, so the loop is retired.
                    var desired = snapshots.TryGetValue(pair.Key, out var snapshot) ? snapshot : default;
                    if (desired.ConnectionsAddressText != pair.Value.AddressIdentity || pair.Value.Task.IsCompleted)
                    {
                        // A changed Connections address uses the ordinary
                        // bounded connector drain. Agent, tenant, capture,
                        // enrollment, and address changes always become a new
                        // connector owner after retiring the old one.
                        if (desired.Binding is not null && Identity(desired.Binding) == pair.Value.Version) pair.Value.Drain.Cancel(); else pair.Value.Cancellation.Cancel();
                        // Only finished loops are removed. A draining loop stays in running, and
                        // because the start pass below skips ids in running, no replacement starts
                        // until it ends. For example, a timeout-only change keeps the same
                        // Identity, so the loop is drained. It is removed on a later poll once it
                        // completes, and then restarted with the new settings.
                        if (pair.Value.Task.IsCompleted) { try { await pair.Value.Task; } catch (OperationCanceledException) { } pair.Value.Cancellation.Dispose(); pair.Value.Drain.Dispose(); running.Remove(pair.Key); }
                    }
                }
                // This pass picks up new ids and ids just removed above, so a completed loop is
                // restarted in the same poll.
                foreach (var pair in snapshots.Where(x => !running.ContainsKey(x.Key)))
                {
                    var snapshot = pair.Value.Item1;
                    // Invalid entries never enter running, so they are checked and reported again
                    // on every poll until the store changes.
                    if (!ManagedCapturePolicy.ValidOrigin(snapshot.ConnectionsBaseUrl) || snapshot.Binding.ConnectionId == Guid.Empty || snapshot.Binding.AgentId == Guid.Empty || snapshot.Binding.TenantId <= 0 || snapshot.Binding.CaptureInstanceId == Guid.Empty || !ManagedCapturePolicy.ValidOrigin(snapshot.Binding.LocalEndpoint.Endpoint))
                    {
                        setup.Report(pair.Key, "needs_attention", "invalid_connections_address");
                        continue;
                    }
                    // Cancellation is linked to shutdown for a hard stop. Drain is independent and
                    // only asks the loop to wind down once its current connector has finished.
                    var cancellation = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
                    var drain = new CancellationTokenSource();
                    // The tuple order matters: the settings text goes in AddressIdentity and the
                    // Identity text goes in Version, matching the comparisons above.
                    running[pair.Key] = (pair.Value.Item2, Identity(snapshot), cancellation, drain, RunBindingAsync(snapshot.Binding, snapshot.ConnectionsBaseUrl, snapshot, cancellation.Token, drain.Token));
                }
                // Polls once a second on the injected clock. Shutdown ends the wait and leaves the
                // loop through the finally block.
                await Task.Delay(TimeSpan.FromSeconds(1), clock, stoppingToken);
            }
        }
        finally
        {
            // All loops are cancelled first so that they unwind together. Each is then awaited and
            // its token sources disposed.
            foreach (var managed in running.Values) managed.Cancellation.Cancel();
            foreach (var managed in running.Values) { try { await managed.Task; } catch (OperationCanceledException) { } managed.Cancellation.Dispose(); managed.Drain.Dispose(); }
        }
    }
    /// <summary>
    /// Covers only the binding, the base URL and the enrollment revision. Changes to timeouts,
    /// attempts, advanced settings or the certificate revision leave it equal and take the drain
    /// path.
    /// </summary>
    private static string Identity(CaptureSetupBinding value) => JsonSerializer.Serialize(new { value.Binding, value.ConnectionsBaseUrl, value.EnrollmentRevision });
    /// <summary>
    /// Runs one connection through repeated bounded cycles. In static mode drainToken is the
    /// default token, so only shutdown ends the loop.
    /// </summary>
    private async Task RunBindingAsync(ManagedCaptureBinding binding, string connectionsBaseUrl, CaptureSetupBinding? settings, CancellationToken stoppingToken, CancellationToken drainToken = default)
    {
        // Credentials are kept under the spool directory, keyed by ConnectionId.
        var credentials = new ManagedCaptureCredentialStore(Path.Combine(hostOptions.SpoolDirectory, "managed-credentials"));
        var state = default(ManagedCaptureState?);
        // These locals are shared by the cycles, by StopConsumerAsync and by the reporter
        // callback. A runningVersion of 0 means no connector is running.
        CancellationTokenSource? consumerCancellation = null; Task? consumer = null, archive = null, reporter = null; CaptureHealthEvidence? evidence = null; IDisposable? lease = null; var runningVersion = 0L;
        // tuning keeps default options until the first cycle resolves it, and activeLease stays
        // null until a configuration is accepted.
        var tuning = new CaptureIngestionOptions(); int? activeLease = null; int? reportInterval = null; var leaseGrantedAt = clock.GetUtcNow();
        // Shutdown cancels the current connector at once, even while a cycle is waiting on the
        // network.
        using var processShutdown = stoppingToken.Register(() => consumerCancellation?.Cancel());
        // A lease heartbeat/configuration request must leave ample time for a
        // temporary Connections renewal to complete before the ownership lease
        // expires.
        int ReportInterval() => Math.Min(tuning.ConfigurationRefreshSeconds, (activeLease ?? 90) / 3);
        // Half of the remaining lease time, capped by the configured timeout and never below 1.
        // For a 60-second lease granted 40 seconds ago with a 30-second setting, the result is
        // min(30, 20 / 2) = 10. An expired lease gives 1.
        int ConfigurationTimeout() => Math.Max(1, Math.Min(tuning.ConfigurationTimeoutSeconds, (activeLease is { } seconds ? (int)Math.Floor((leaseGrantedAt.AddSeconds(seconds) - clock.GetUtcNow()).TotalSeconds / 2) : tuning.ConfigurationTimeoutSeconds)));
        // Publishes the current lease, the reporter interval and the derived timings to the setup
        // store, when one exists.
        void Report() => setup?.ReportProtocol(binding.ConnectionId, activeLease, reportInterval, ReportInterval(), ConfigurationTimeout());
        try
        {
        try
        {
        // Stored state is read once. Later cycles update it in memory only after writing it to
        // disk.
        state = await credentials.ReadAsync(binding.ConnectionId, stoppingToken).ConfigureAwait(false);
        while (!stoppingToken.IsCancellationRequested)
        {
            // A draining loop exits once its connector has finished or was never started.
            if (drainToken.IsCancellationRequested && (consumer is null || consumer.IsCompleted)) break;
          try // one bounded reconcile cycle (a connector may stay down)
          {
            // Advanced overrides are resolved again on each cycle, so ReportInterval and the
            // timeouts follow the latest settings.
            tuning = CaptureAdvancedSettings.Resolve(hostOptions, settings?.Advanced);
            using var cycle = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
            // Bounds the whole cycle, enrollment included, so that it ends while the current lease
            // still has time left.
            cycle.CancelAfter(TimeSpan.FromSeconds(ConfigurationTimeout()));
            using var http = clients.CreateClient("CaptureRadioTransmission");
            // The client timeout is disabled because the cycle token alone bounds each request.
            http.Timeout = Timeout.InfiniteTimeSpan;
            // A base URL that does not canonicalize fails this cycle, and the loop retries on the
            // next one.
            var effectiveBaseUrl = ManagedCapturePolicy.CanonicalOrigin(connectionsBaseUrl) ?? throw new InvalidOperationException("Invalid Connections origin.");
            var baseUri = new Uri(effectiveBaseUrl);
            var enrollmentVersion = settings?.EnrollmentRevision ?? 0;
            if (ManagedCapturePolicy.NeedsEnrollment(state, binding, enrollmentVersion, effectiveBaseUrl))
            {
                // The connector is stopped before its credentials can be replaced.
                await StopConsumerAsync().ConfigureAwait(false);
                // An enrollment code is used once: a missing code, or one equal to the stored
                // hash, needs a new code from Connections.
                if (string.IsNullOrWhiteSpace(binding.EnrollmentCode) || state?.EnrollmentHash == ManagedCapturePolicy.Hash(binding.EnrollmentCode)) throw new PairingException("reenrollment_required", "Obtain a new enrollment code from Connections for this address or upgraded credential state.");
                var enrollmentHash = ManagedCapturePolicy.Hash(binding.EnrollmentCode);
                // A recorded attempt with the same hash may have succeeded on the server, so the
                // same code is refused instead of being resent.
                if (await credentials.ReadAttemptAsync(binding.ConnectionId, cycle.Token).ConfigureAwait(false) == enrollmentHash) throw new PairingException("enrollment_uncertain", "This code was already attempted. Obtain a new enrollment code from Connections.");
                setup?.BeginEnrollment(binding.ConnectionId, binding.EnrollmentCode, enrollmentVersion, effectiveBaseUrl);
                // The attempt is recorded before the POST, so a failure after sending still blocks
                // a second use of that code.
                await credentials.WriteAttemptAsync(binding.ConnectionId, enrollmentHash, cycle.Token).ConfigureAwait(false); setup?.Report(binding.ConnectionId, "enrolling");
                // A non-success status throws before the body is read.
                using var enrolled = await http.PostAsJsonAsync(new Uri(baseUri, "/radio/capture/v1/enroll"), new { agentId=binding.AgentId, enrollmentCode=binding.EnrollmentCode }, cycle.Token).ConfigureAwait(false); enrolled.EnsureSuccessStatusCode(); var credentialsValue = await ReadAsync<ManagedCaptureCredentials>(enrolled, cycle.Token).ConfigureAwait(false);
                // The returned definition must match the local binding and must not fall below the
                // version floor.
                if (!ManagedCapturePolicy.Allows(binding, credentialsValue.Definition, ManagedCapturePolicy.EnrollmentVersionFloor(state, binding, enrollmentVersion, effectiveBaseUrl))) throw new InvalidOperationException("Enrollment identity does not match local approval.");
                var candidate = new ManagedCaptureState(credentialsValue, enrollmentHash, enrollmentVersion, effectiveBaseUrl);
                // The new state is written to disk before it is adopted in memory, so a crash
                // cannot leave unsaved credentials in use.
                await credentials.WriteAsync(binding.ConnectionId, candidate, cycle.Token).ConfigureAwait(false);
                state = candidate;
            }
            // Called on every successful cycle, not only after a new enrollment.
            setup?.CompleteEnrollment(binding.ConnectionId, state.EnrollmentHash, enrollmentVersion, effectiveBaseUrl);
            if (!ManagedCapturePolicy.SameEnrollmentContext(state, binding, enrollmentVersion, effectiveBaseUrl)) throw new PairingException("reenrollment_required", "Credentials do not belong to this Connections address.");
            // The configuration token travels as a bearer value in a custom header.
            using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(baseUri, "/radio/capture/v1/configuration")); request.Headers.Add("X-GW-AUTHORIZATION", "Bearer " + state.Credentials.ConfigurationToken);
            using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cycle.Token).ConfigureAwait(false);
            // A 401, 403 or 404 stops the connector before throwing, so lost authorization ends
            // local capture. Other failures throw below and leave the connector running until its
            // lease timer fires.
            if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden or HttpStatusCode.NotFound)
            {
                await StopConsumerAsync().ConfigureAwait(false); response.EnsureSuccessStatusCode();
            }
            response.EnsureSuccessStatusCode();
            var snapshot = await ReadAsync<ManagedCaptureSnapshot>(response, cycle.Token).ConfigureAwait(false);
            var definition = snapshot.Definition;
            // The lease must be between 30 and 90 seconds. A disallowed definition also stops the
            // connector.
            if (!ManagedCapturePolicy.Allows(binding, definition, state.Credentials.Definition.Version) || snapshot.LeaseSeconds is < 30 or > 90) { await StopConsumerAsync().ConfigureAwait(false); throw new InvalidOperationException("Capture configuration violates local approval or revision policy."); }
            // The lease clock restarts only when a configuration is accepted, and
            // ConfigurationTimeout counts down from here.
            activeLease = snapshot.LeaseSeconds; leaseGrantedAt = clock.GetUtcNow(); Report();
            var routing = CaptureTranscriptionRouting.Parse(JsonSerializer.Serialize(new { mappings = definition.Mappings }));
            // The same version with different content is refused, so any content change must come
            // with a new revision.
            if (definition.Version == state.Credentials.Definition.Version && JsonSerializer.Serialize(definition) != JsonSerializer.Serialize(state.Credentials.Definition)) { await StopConsumerAsync().ConfigureAwait(false); throw new InvalidOperationException("Capture configuration changed without a revision."); }
            var policyState = state with { Credentials = state.Credentials with { Definition = definition } };
            // If the accepted definition cannot be saved, the connector stops rather than run on
            // settings that are not stored.
            try { await credentials.WriteAsync(binding.ConnectionId, policyState, cycle.Token).ConfigureAwait(false); }
            catch { await StopConsumerAsync().ConfigureAwait(false); throw; }
            state = policyState;
            // The policy is read with the current lease end as its deadline.
            var policy = await policyClient.ReadAsync(effectiveBaseUrl, state, leaseGrantedAt.AddSeconds(snapshot.LeaseSeconds), cycle.Token, true).ConfigureAwait(false);
            // Updates a running connector's evidence before any restart decision.
            evidence?.SetPolicy(policy);
            if (!definition.Enabled)
            {
                await StopConsumerAsync().ConfigureAwait(false);
            }
            else
            {
            // A new connector starts when none is running, the last one ended or its lease
            // expired, or the definition version changed.
            if (consumer is null || consumer.IsCompleted || consumerCancellation!.IsCancellationRequested || runningVersion != definition.Version)
            {
                await StopConsumerAsync().ConfigureAwait(false);
                // The JSON round trip copies the local endpoint, so the edits below do not change
                // the binding itself.
                var leaseValue = JsonSerializer.Deserialize<CaptureEndpointOptions>(JsonSerializer.Serialize(binding.LocalEndpoint))!;
                leaseValue.TenantId = definition.TenantId; leaseValue.ManagedConnectionId = definition.Id; leaseValue.ExpectedCaptureInstanceId = definition.CaptureInstanceId; leaseValue.TranscriptionRouting = routing;
                // No new connector starts while draining. The break leaves the loop, and the
                // finally block cleans up.
                if (drainToken.IsCancellationRequested) break;
                var resolved = CaptureAdvancedSettings.Resolve(hostOptions, settings?.Advanced);
                // Draining stops admission of new work without cutting off the connector that is
                // running.
                resolved.AdmissionCancellation = drainToken;
                resolved.Captures = [leaseValue];
                // Checked again because the state may have changed earlier in this cycle.
                if (!ManagedCapturePolicy.SameEnrollmentContext(state, binding, enrollmentVersion, effectiveBaseUrl)) throw new PairingException("reenrollment_required", "Credentials do not belong to this Connections address.");
                resolved.ConnectionsBaseUrl = effectiveBaseUrl;
                // Per-binding delivery settings apply only when a positive request timeout is set.
                if (settings?.RequestTimeoutSeconds > 0) { resolved.ConnectionsTimeoutSeconds = settings.RequestTimeoutSeconds; resolved.LiveDeliveryDeadlineSeconds = settings.DeliveryDeadlineSeconds; resolved.LiveDeliveryMaxAttempts = settings.MaxAttempts; }
                // Resolved options must pass validation before the endpoint is claimed.
                if (!CaptureIngestionOptionsValidator.TryValidate(resolved, out var error)) throw new InvalidOperationException(error);
                // The endpoint is claimed before the consumer starts, and StopConsumerAsync
                // releases it.
                lease = ownership.Acquire(leaseValue.Endpoint);
                // The connector cancels itself when the lease ends unless a later cycle renews it.
                // With a 60-second lease, ReportInterval is at most 20 seconds, which allows about
                // three renewal attempts.
                consumerCancellation = new CancellationTokenSource(TimeSpan.FromSeconds(snapshot.LeaseSeconds), clock);
                var delivery = new ManagedCaptureDeliveryCredential(definition.Id, state.Credentials.DeliveryToken);
                evidence = new CaptureHealthEvidence(definition, clock);
                policyClient.RegisterLocal(definition.Id, enrollmentVersion, effectiveBaseUrl, evidence);
                evidence.SetPolicy(policy);
                var archiveWake = new ArchiveWakeSignal();
                resolved.ArchiveWakeup = archiveWake.Pulse;
                // The consumer, the archive loop and the reporter share one lease token, so they
                // stop together.
                consumer = consumerFactory.RunAsync(leaseValue, resolved, delivery, evidence, consumerCancellation.Token);
                archive = archiveFactory is null
                    ? null
                    : RunArchiveAsync(
                        archiveFactory,
                        leaseValue,
                        resolved,
                        delivery,
                        definition,
                        effectiveBaseUrl,
                        archiveWake,
                        binding.ConnectionId,
                        consumerCancellation.Token,
                        drainToken);
                // Each reported interval is recorded and republished through Report.
                reporter = new CaptureHealthReporter(clients, clock, logger, tuning, _ => { reportInterval = _; Report(); }).RunAsync(baseUri, state.Credentials.ConfigurationToken, definition.CaptureInstanceId, evidence, consumerCancellation.Token);
                runningVersion = definition.Version;
            }
            else
            {
                // Renewal pushes the self-cancel deadline one full lease past now.
                consumerCancellation.CancelAfter(TimeSpan.FromSeconds(snapshot.LeaseSeconds));
                // A reporter that ended is restarted on the same evidence and lease token.
                if (reporter?.IsCompleted == true && evidence is not null) reporter = new CaptureHealthReporter(clients, clock, logger, tuning, _ => { reportInterval = _; Report(); }).RunAsync(baseUri, state.Credentials.ConfigurationToken, definition.CaptureInstanceId, evidence, consumerCancellation.Token);
            }
            }
            setup?.Report(binding.ConnectionId, definition.Enabled ? "cloud_authorized" : "disabled_in_connections");
          }
            catch (Exception error) when (!stoppingToken.IsCancellationRequested)
            {
                // Only PairingException codes pass through. Any other error is reported as
                // synchronization_failed.
                var pairing = error as PairingException; var failure = pairing?.Code ?? "synchronization_failed";
                setup?.Report(binding.ConnectionId, failure == "reenrollment_required" ? failure : "needs_attention", failure);
                logger.Warning("Managed Capture {ConnectionId} synchronization failed ({FailureType}); existing connector configuration is unaffected", binding.ConnectionId, error.GetType().Name);
            }
            // The wait before the next cycle is cut short when draining starts.
            using var refreshCancellation = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
            using var drainRefresh = drainToken.Register(refreshCancellation.Cancel);
            try
            {
                // While draining with a connector, the wait ends when either the interval passes
                // or the connector finishes, and drain does not cancel it.
                if (drainToken.IsCancellationRequested && consumer is not null)
                {
                    var leaseDeadline = Task.Delay(TimeSpan.FromSeconds(ReportInterval()), clock, stoppingToken);
                    await Task.WhenAny(leaseDeadline, consumer).ConfigureAwait(false);
                }
                else
                    // While draining, never delay past the remaining bounded
                    // connector lifetime just to reconfigure that connector.
                    await Task.Delay(TimeSpan.FromSeconds(ReportInterval()), clock, refreshCancellation.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (drainToken.IsCancellationRequested && !stoppingToken.IsCancellationRequested) { }
        }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { }
        catch (Exception error) { logger.Error("Managed Capture {ConnectionId} stopped ({FailureType})", binding.ConnectionId, error.GetType().Name); } // one failure must not collapse every other managed host
        }
        finally
        {
            // Stops the connector on every exit path. A failure here is logged and not rethrown.
            try { await StopConsumerAsync().ConfigureAwait(false); }
            catch (Exception error) { logger.Error("Managed Capture {ConnectionId} stopped ({FailureType})", binding.ConnectionId, error.GetType().Name); }
        }

        // Tears down in a fixed order: cancel, await the consumer, await the archive and the
        // reporter, then release the evidence, the token source, the ownership lease and
        // runningVersion.
        async Task StopConsumerAsync()
        {
            // Never count an in-flight consumer as stopped.
            consumerCancellation?.Cancel();
            // A consumer fault still goes through the finally block, so the archive, the reporter
            // and the lease are released before it propagates.
            try { if (consumer is not null) await consumer; } catch (OperationCanceledException) { }
            finally
            {
                try { if (archive is not null) await archive; } catch (OperationCanceledException) { }
                archive = null;
                try { if (reporter is not null) await reporter; } catch (OperationCanceledException) { }
                reporter = null;
                consumer = null;
                evidence = null;
                consumerCancellation?.Dispose();
                consumerCancellation = null;
                lease?.Dispose();
                lease = null;
                runningVersion = 0;
            }
        }
    }

    /// <summary>
    /// Runs one archive pass that stops on lease expiry or drain. Its failures are logged, not
    /// rethrown.
    /// </summary>
    private async Task RunArchiveAsync(
        IManagedCaptureArchiveFactory factory,
        CaptureEndpointOptions endpoint,
        CaptureIngestionOptions options,
        ManagedCaptureDeliveryCredential credentialResolver,
        ManagedCaptureDefinition definition,
        string connectionsBaseUrl,
        ArchiveWakeSignal wake,
        Guid connectionId,
        CancellationToken lease,
        CancellationToken drain)
    {
        // Stops on either the lease or the drain token.
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(lease, drain);
        try
        {
            // Yielding returns the task to the caller before the factory runs any synchronous
            // work, so starting the archive does not hold up the cycle.
            await Task.Yield();
            await factory.RunAsync(
                endpoint,
                options,
                credentialResolver,
                definition,
                connectionsBaseUrl,
                wake,
                snapshot => setup?.ReportArchive(connectionId, snapshot),
                stop.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested)
        {
            // Normal archive teardown for a changed/superseded lease, or the
            // caller owns unwinding during process shutdown.
        }
        catch (Exception error)
        {
            // This loop must never affect live transcript intake or delivery.
            logger.Warning(
                "Managed Capture {ConnectionId} archive loop stopped ({FailureType}); live delivery is unaffected",
                connectionId,
                error.GetType().Name);
        }
    }
    /// <summary>
    /// Buffers at most 65,536 bytes before parsing, and a JSON null body is turned into
    /// InvalidDataException.
    /// </summary>
    private static async Task<T> ReadAsync<T>(HttpResponseMessage response, CancellationToken ct) { await response.Content.LoadIntoBufferAsync(65_536, ct).ConfigureAwait(false); return await response.Content.ReadFromJsonAsync<T>(ManagedCapturePolicy.Json, ct).ConfigureAwait(false) ?? throw new InvalidDataException("Capture response was empty."); }
}
