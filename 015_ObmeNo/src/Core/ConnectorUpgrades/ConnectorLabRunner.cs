/*
 * Runs one local Lab connector request at a time through argument checks, catalog lookup, artifact
 * staging and preflight, and then a first-time bootstrap or a release-set upgrade. ExecuteAsync
 * turns away disabled, unknown or malformed commands before taking a single-slot lock that never
 * waits, so a concurrent caller gets "busy" instead of queueing. Under the lock it captures
 * inventory with a management key, asks the catalog for a query page, bootstrap artifact or
 * release set, stages and preflights exactly one artifact, and captures inventory again before
 * acting. Results from inside the lock go through Set, so Status lets pollers follow stages such
 * as "capturing", "validating" and "executing".
 */
using SolleVia.DataAgent.ConnectorContracts.Manifest;
using SolleVia.DataAgent.UpgradeGraph;
using ObmeNo.Core.ConnectorPlugins;
using ObmeNo.Models.AppConnect;
using System.Diagnostics.CodeAnalysis;

namespace ObmeNo.Core.ConnectorUpgrades;

/// <summary>
/// Executes approved local-Lab requests without machine-host authority or generalized artifact sources.
/// </summary>
internal sealed class ConnectorLabRunner(
    ConnectorLabOptions options,
    ConnectorLabCatalogClient catalog,
    IConnectorLabInventory inventory,
    Func<CancellationToken, Task<string>> credential,
    ConnectorArtifactStager stager,
    ConnectorPackageSelectionStore selections,
    IPackagedSipyAgentOwner owner,
    IConnectorLabBootstrapper bootstrapper,
    IConnectorReleaseSetUpgradeCoordinator coordinator)
{
    /// <summary>
    /// One permit, and it is only ever requested with a zero timeout, so it marks a run as in
    /// progress rather than ordering callers.
    /// </summary>
    private readonly SemaphoreSlim _operation = new(1, 1);
    /// <summary>
    /// Holds non-query request ids, compared case-insensitively, for the runner's lifetime; nothing
    /// here removes entries, so once 128 are recorded every later non-query command returns
    /// duplicate_or_capacity.
    /// </summary>
    private readonly HashSet<string> _requests = new(StringComparer.OrdinalIgnoreCase);
    private ConnectorLabStatus _status = new(null, "idle");
    /// <summary>
    /// Volatile.Read pairs with the Volatile.Write in Set, so a poller on another thread sees the
    /// latest whole status record.
    /// </summary>
    public ConnectorLabStatus Status => Volatile.Read(ref _status);
    public async Task<ConnectorLabStatus> ExecuteAsync(ConnectorLabCommand command, CancellationToken token)
    {
        // These early rejections return without touching _status or the lock, so Status keeps
        // showing the previous run.
        if (!options.Enabled) return new ConnectorLabStatus(null, "disabled");
        if (command.Operation == "status") return Status;
        if (command.Operation is not "query" and not "validate" and not "bootstrap" and not "upgrade")
            return new ConnectorLabStatus(null, "invalid_operation");
        // Query and validate may run on any owner, but bootstrap and upgrade also need
        // AllowExecution and the packaged Sipy owner, which RestartStatus later inspects.
        if (command.Operation is "bootstrap" or "upgrade" && (!options.AllowExecution || owner is not SipyPackagedAgentOwner))
            return new ConnectorLabStatus(null, "execution_disabled");
        // BeforeVersion is accepted only on a query that names no Version, and it must be a
        // parseable semantic version of at most 128 characters.
        if (command.BeforeVersion is not null && (command.Operation != "query" || command.Version is not null ||
            command.BeforeVersion.Length > 128 ||
            !ConnectorSemanticVersion.TryParse(command.BeforeVersion, out _))) return new ConnectorLabStatus(null, "invalid_request");
        // Non-query commands need a RequestId of 32 hex digits without hyphens ("N" format), a
        // parseable Version of at most 128 characters, and a 64-character InventoryRevision
        // matching the fingerprint returned by an earlier query.
        if (command.Operation != "query" && !(Guid.TryParseExact(command.RequestId, "N", out _) &&
            command.Version is { Length: <= 128 } && ConnectorSemanticVersion.TryParse(command.Version, out _) &&
            command.InventoryRevision is { Length: 64 })) return new ConnectorLabStatus(null, "invalid_request");
        // The early return sits outside the try, so finally releases the semaphore only when this
        // call actually acquired it.
        if (!await _operation.WaitAsync(0, token).ConfigureAwait(false)) return new ConnectorLabStatus(command.RequestId, "busy");
        try
        {
            if (command.Operation != "query")
            {
                // Checked and added under the lock, so two concurrent calls cannot both claim one
                // id; queries are never recorded and can be repeated freely.
                if (_requests.Contains(command.RequestId) || _requests.Count >= 128)
                    return new ConnectorLabStatus(command.RequestId, "duplicate_or_capacity");
                _requests.Add(command.RequestId);
            }
            // When the owner reports a pending bootstrap restart, the run reports that and does
            // nothing else, although the id recorded above is already spent.
            var restart = RestartStatus(command.RequestId);
            if (restart is not null) return Set(restart);
            Set(new(command.RequestId, "capturing", command.Version));
            // The key is kept so that the check before activation can tell whether the credential
            // changed mid-run.
            var managementKey = await credential(token).ConfigureAwait(false);
            var authority = await catalog.AuthorityAsync(managementKey, token).ConfigureAwait(false);
            var captured = await inventory.CaptureAsync(authority, await catalog.ConfigurationAsync(managementKey, token).ConfigureAwait(false), token).ConfigureAwait(false);
            // A single connector of this type anywhere in the captured agent blocks every
            // operation except status.
            if (captured.Agent.Connectors.Any(item => string.Equals(item.Type, "PELVIREL_AUDIO", StringComparison.OrdinalIgnoreCase)))
                return Set(new(command.RequestId, "unsupported_host_consumer"));
            var request = new LabCatalogRequest(captured.WireInventory, "sollevia.connector.sipy", command.Version, command.BeforeVersion);
            if (command.Operation == "query")
            {
                var page = await catalog.QueryAsync(request, managementKey, token).ConfigureAwait(false);
                var packages = page.Packages;
                // More than 10 entries, any other package id, or a malformed version rejects the
                // whole page; the status carries no request id because queries have none.
                if (packages.Count > 10 ||
                    packages.Any(item => item.PackageId != request.TargetPackageId || item.Version is not { Length: <= 128 } ||
                        !ConnectorSemanticVersion.TryParse(item.Version, out _)))
                    return Set(new(null, "invalid_catalog_query"));
                // The fingerprint returned here is what a following validate, bootstrap or upgrade
                // must echo as InventoryRevision.
                return Set(new(null, "inventory_ready", null, captured.Fingerprint, packages.Select(item => item.Version).ToArray(),
                    null, page.NextCursor));
            }
            if (captured.Fingerprint != command.InventoryRevision) return Set(new(command.RequestId, "stale_inventory"));
            // Bootstrap requires no installed packages and upgrade requires at least one; for
            // example, a bootstrap with one installed package ends in wrong_installation_state.
            var rebind = captured.Resolution.InstalledPackages.Count > 0;
            if (command.Operation == "bootstrap" && rebind || command.Operation == "upgrade" && !rebind) return Set(new(command.RequestId, "wrong_installation_state"));
            var validatedPackageDirectories = new List<ConnectorArtifactStageResult>();
            ConnectorReleaseSet? releaseSet = null;
            IReadOnlyList<SolleVia.DataAgent.UpgradeGraph.ConnectorReleaseSetArtifact> artifacts;
            IReadOnlyList<LabDownload> downloads;
            if (rebind)
            {
                var release = await catalog.RequestAsync<LabRelease>("release-sets", request, managementKey, token).ConfigureAwait(false);
                releaseSet = release.ReleaseSet;
                // The resolution gets the target release-set id and version before validation, so
                // the offline check below and the final check both judge this target.
                captured.Resolution = captured.Resolution with { ReleaseSetId = releaseSet.ReleaseSetId, TargetVersion = command.Version };
                // The service constructs root from this same final set, so identity, authored graph,
                // status, and capability append-only proof are not self-referential.
                if (releaseSet.Root.PackageId != request.TargetPackageId || releaseSet.Root.ToVersion != command.Version ||
                    releaseSet.Artifacts.Any(item => item.PackageId != request.TargetPackageId) ||
                    releaseSet.RuntimeActions.Count != 0 ||
                    // Package bytes are discarded below until this complete, offline graph passes.
                    ConnectorReleaseSetValidator.Validate(releaseSet, captured.Resolution, []).Errors.Any(item =>
                        item.Code != "artifact_not_staged")) return Set(new(command.RequestId, "invalid_release_set"));
                artifacts = releaseSet.Artifacts; downloads = release.Downloads;
            }
            else
            {
                var bootstrap = await catalog.RequestAsync<LabBootstrap>("bootstrap", request, managementKey, token).ConfigureAwait(false);
                // The bootstrap answer must match the authority's agent and cloud revision, the
                // captured configuration revision, and the requested package and version.
                if (bootstrap.AgentId != authority.AgentId || bootstrap.CloudConfigurationRevision != authority.CloudConfigurationRevision ||
                    bootstrap.ConfigurationRevision != captured.WireInventory.ConfigurationRevision ||
                    bootstrap.Artifact.PackageId != request.TargetPackageId || bootstrap.Artifact.Version != command.Version ||
                    bootstrap.Artifact.Manifest.PackageDependencies.Any(item => item.Kind != ConnectorPackageDependencyKind.WorkerCapability))
                    return Set(new(command.RequestId, "invalid_catalog_binding"));
                // Wraps the bootstrap artifact in the release-set artifact shape, so one staging
                // loop serves both paths.
                var artifact = new SolleVia.DataAgent.UpgradeGraph.ConnectorReleaseSetArtifact
                {
                    PackageId = bootstrap.Artifact.PackageId,
                    Version = bootstrap.Artifact.Version,
                    Sha256 = bootstrap.Artifact.Sha256,
                    SizeBytes = bootstrap.Artifact.SizeBytes,
                    ArtifactUri = bootstrap.Artifact.ArtifactUri,
                    BundledDependencies = bootstrap.Artifact.BundledDependencies
                };
                artifacts = [artifact];
                downloads = [bootstrap.Download];
            }
            // Only single-artifact sets with a matching single download continue.
            if (artifacts.Count != 1 || downloads.Count != artifacts.Count)
                return Set(new(command.RequestId, "unsupported_artifact_set"));
            Set(new(command.RequestId, "validating", command.Version));
            foreach (var artifact in artifacts)
            {
                var download = downloads.SingleOrDefault(item => item.PackageId == artifact.PackageId && item.Version == artifact.Version);
                // The download must still have at least 30 seconds before it expires; a link with
                // 20 seconds left yields invalid_download.
                if (download is null || download.ExpiresAt - DateTimeOffset.UtcNow < TimeSpan.FromSeconds(30) ||
                    !Uri.TryCreate(download.Url, UriKind.Absolute, out var uri))
                    return Set(new(command.RequestId, "invalid_download"));
                // Artifacts are staged under the directory holding the selection state file, the
                // same root the upgrade request uses later.
                var result = await stager.StageSignedAsync(artifact, Path.GetDirectoryName(selections.StateFilePath), uri, token).ConfigureAwait(false);
                if (!result.IsSuccess) return Set(new(command.RequestId, "staging_failed", null, null, null, result.Errors.Select(item => item.Code).ToArray()));
                validatedPackageDirectories.Add(result);
                // v1 rejects graph dependencies and host-transport/native requirements; no ordered spawn set
                // exists for an unmanaged dependency consumer without a separately approved dependency graph.
                if (result.Artifact.Manifest.PackageDependencies.Any(item => item.Kind != ConnectorPackageDependencyKind.WorkerCapability))
                    return Set(new(command.RequestId, "unsupported_dependency"));
                // Each captured instance's configuration is preflighted against the staged
                // package, with 16 MiB passed as the size limit.
                foreach (var instance in captured.Instances)
                {
                    var preflight = ConnectorPluginPreflight.Validate(
                        result.PackageDirectory, instance.Configuration, captured.WireInventory.HostCapabilities, captured.WireInventory.HostApiVersion,
                        captured.WireInventory.SharedAssemblies, 16L * 1024 * 1024);
                    if (!preflight.IsValid) return Set(new(command.RequestId, "preflight_failed", null, null, null,
                        preflight.Errors.Select(item => item.Code).Distinct().ToArray()));
                    // Package is dereferenced with !, relying on a valid preflight always carrying
                    // a package.
                    var restrictedErrors = SipyDirectConfigurationValidation.Validate(preflight.Package!.EffectiveConfiguration);
                    if (restrictedErrors.Count > 0) return Set(new(command.RequestId, "preflight_failed", null, null, null, restrictedErrors));
                }
            }
            // Bootstrap has no release set and skips this; for upgrades the set is validated
            // again, now with staged artifacts, and must be ready for activation, not merely free
            // of other errors.
            if (releaseSet is not null && !ConnectorReleaseSetValidator.Validate(
                releaseSet, captured.Resolution, [.. validatedPackageDirectories.Select(item => item.Artifact)]).IsReadyForActivation)
                return Set(new(command.RequestId, "graph_validation_failed"));
            // Re-capture only at staging→activation: validation intentionally crossed async awaits.
            // Atomic reservation/activation consume this fingerprint later; an earlier fence cannot authorize them.
            var finalInventory = await inventory.CaptureAsync(
                await catalog.AuthorityAsync(managementKey, token).ConfigureAwait(false),
                await catalog.ConfigurationAsync(managementKey, token).ConfigureAwait(false), token).ConfigureAwait(false);
            // A rotated management key counts as stale, just like a changed fingerprint.
            if (finalInventory.Fingerprint != captured.Fingerprint || await credential(token).ConfigureAwait(false) != managementKey) return Set(new(command.RequestId, "stale_inventory"));
            // A validate command stops here, after staging and both captures, without changing the
            // installation.
            if (command.Operation is not "bootstrap" and not "upgrade")
                return Set(new(command.RequestId, "validated_only", command.Version));
            // Bootstrap only persists the selection and asks for a restart; later calls then hit
            // RestartStatus until the restart happens.
            if (!rebind)
            {
                await bootstrapper.InitializeAsync(captured, new ConnectorSelectedPackage
                {
                    Version = command.Version,
                    Sha256 = artifacts[0].Sha256,
                    // This selection becomes trusted process/security input after restart.
                    // Never persist a local filesystem authority path in it.
                    PackageDirectory = selections.GetRelativePackageDirectory(validatedPackageDirectories[0].PackageDirectory),
                    HostConsumers = BuiltInLocationSipyRebind.Describe(captured.Agent, command.Version)
                }, token).ConfigureAwait(false);
                return Set(new(command.RequestId, "restart_required", command.Version));
            }
            // Upgrade execution is handed to the coordinator; the resulting status text is the
            // enum name of its outcome.
            Set(new(command.RequestId, "executing", command.Version));
            var upgradeResult = await coordinator.ExecuteAsync(new ConnectorReleaseSetUpgradeRequest(new ConnectorUpgradePackagePreparationRequest
            {
                ReleaseSet = releaseSet,
                CurrentAgent = captured.Resolution,
                StagingRoot = Path.GetDirectoryName(selections.StateFilePath),
                AvailableCapabilities = captured.WireInventory.HostCapabilities
            })
            { AgentConfiguration = captured.Agent }, token).ConfigureAwait(false);
            return Set(new(command.RequestId, upgradeResult.Status.ToString(), command.Version, null, null,
                upgradeResult.Diagnostics.Select(item => item.Code).Distinct().ToArray()));
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // Only cancellation from the caller's own token lands here; other cancellations fall
            // to the general handler. A pending restart outranks both outcomes.
            return Set(RestartStatus(command.RequestId) ?? new(command.RequestId, "cancelled"));
        }
        catch (Exception)
        {
            return Set(RestartStatus(command.RequestId) ?? new(command.RequestId, "operation_failed"));
        }
        finally { _operation.Release(); }
    }
    /// <summary>
    /// Yields a status only when the owner is the packaged Sipy owner with a restart required,
    /// reporting restart_required if the selection was committed and bootstrap_recovery_required if
    /// not.
    /// </summary>
    private ConnectorLabStatus? RestartStatus(string? requestId) => owner is SipyPackagedAgentOwner
    {
        LabBootstrapRestartRequired: true
    } packagedAgent ? new(requestId, packagedAgent.LabBootstrapSelectionCommitted ? "restart_required" : "bootstrap_recovery_required", packagedAgent.PackageVersion) : null;
    /// <summary>
    /// Publishes and returns the same record, so call sites can write return Set(...).
    /// </summary>
    private ConnectorLabStatus Set(ConnectorLabStatus status) { Volatile.Write(ref _status, status); return status; }
}
