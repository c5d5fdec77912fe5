/*
 * Turns an operator's request to move one installed connector package family to an exact version
 * into an ordered, hashed release set, or into coded errors with no release set. Resolve runs the
 * pipeline in order: input checks, a breadth-first walk over exact provider/consumer version
 * bindings that pulls in connected installed families, artifact lookup for changed families, then
 * manifest, host and rollback checks. After that it builds runtime actions for unchanged consumers
 * and a topological activation order. Every phase appends to one error list, and Resolve returns
 * after any phase that added an error. Later phases therefore rely on earlier guarantees, such as
 * unique instance IDs and one version per family.
 */
using SolleVia.DataAgent.ConnectorContracts;
using SolleVia.DataAgent.ConnectorContracts.Manifest;

namespace SolleVia.DataAgent.UpgradeGraph;

/// <summary>
/// Gathers a transitively connected exact-version package graph and builds one
/// deterministic immutable release set, or returns typed blocking errors.
/// </summary>
public static class ConnectorReleaseSetResolver
{
    /// <summary>
    /// Lower bound in seconds for the drain timeout of a PrepareTargetDrainOld activation; 1,800
    /// seconds is 30 minutes.
    /// </summary>
    private const int MinimumDrainTimeoutSeconds = 1_800;

    /// <summary>
    /// Entry point. It returns either a release set with an empty error array, or a null release
    /// set with every error gathered up to the phase that failed. No partial release set is ever
    /// returned.
    /// </summary>
    public static ConnectorReleaseSetResolutionResult Resolve(ConnectorReleaseSetResolutionRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        var errors = new List<ConnectorReleaseSetResolutionError>();

        ValidateRequest(request, errors);
        // Host consumers are checked together with the request so that both sets of input errors
        // are reported in one result.
        ConnectorHostConsumerValidation.Validate(request.HostConsumers, errors);
        if (errors.Count > 0) return Failed(errors);

        // ToDictionary would throw on a duplicate key. ValidateInstalledPackages has already
        // rejected duplicate instance IDs with the same case-insensitive rule, so the early return
        // above keeps this from throwing.
        Dictionary<string, ConnectorInstalledPackage> installedByInstance = request.InstalledPackages
            .ToDictionary(package => package.ConnectorInstanceId, StringComparer.OrdinalIgnoreCase);
        Dictionary<string, ConnectorInstalledPackage[]> installedByFamily = request.InstalledPackages
            .GroupBy(package => package.PackageId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.ToArray(), StringComparer.OrdinalIgnoreCase);

        // Every later step assumes the target family exists among the installed packages. Without
        // it there is no current version to record in the release-set root.
        if (!installedByFamily.TryGetValue(request.TargetPackageId, out var targetInstances))
        {
            AddError(errors, "target_package_not_installed", "targetPackageId", $"Package family '{request.TargetPackageId}' is not installed on the target agent.");
            return Failed(errors);
        }

        // The first instance stands for the whole family because mixed versions or checksums
        // within a family were rejected as mixed_package_family_versions.
        string currentVersion = targetInstances[0].Version;
        // Ordinal string comparison. A request that names the version already installed is
        // refused, because it would produce an empty upgrade.
        if (string.Equals(currentVersion, request.TargetVersion, StringComparison.Ordinal))
        {
            AddError(errors, "target_already_current", "targetVersion", "The package family already uses the target version.");
            return Failed(errors);
        }

        // Bindings are grouped by unordered package pair. Ambiguities found here stop resolution
        // before the walk, so each side's version maps to at most one binding.
        var relationships = BuildRelationships(request.VersionBindings, errors);
        if (errors.Count > 0) return Failed(errors);

        // Maps each family reached by the walk to its chosen exact version. It is seeded with the
        // target, so the target's own version can never be overridden by a neighbor binding.
        var selectedVersions = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            [request.TargetPackageId] = request.TargetVersion
        };
        // Collects, per family, the distinct reasons that later appear on that family's
        // activations. Ordinal comparison keeps reasons that differ only in case.
        var reasons = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase)
        {
            [request.TargetPackageId] = new(StringComparer.Ordinal) { "Operator selected this connector package family." }
        };
        // Holds one chosen binding per relationship key. A relationship reached from both of its
        // ends is therefore stored once.
        var resolvedBindings = new Dictionary<string, ConnectorPackageVersionBinding>(StringComparer.OrdinalIgnoreCase);
        var pending = new Queue<string>();
        pending.Enqueue(request.TargetPackageId);

        // Breadth-first walk. Each family is enqueued only once, when it first receives a version,
        // so the loop ends after at most one visit per installed family.
        while (pending.Count > 0)
        {
            string selectedPackageId = pending.Dequeue();
            // The indexer cannot miss, because a family is enqueued only right after its version
            // is stored.
            string selectedVersion = selectedVersions[selectedPackageId];

            // Only relationships whose provider and consumer families are both installed take
            // part. Bindings that mention an uninstalled family are ignored by the walk.
            foreach (var relationship in relationships.Values.Where(candidate =>
                candidate.Involves(selectedPackageId)
                && installedByFamily.ContainsKey(candidate.ProviderPackageId)
                && installedByFamily.ContainsKey(candidate.ConsumerPackageId)))
            {
                var bindings = relationship.Bindings
                    .Where(binding => relationship.VersionFor(binding, selectedPackageId) == selectedVersion)
                    .ToArray();
                // Every installed family linked to a selected family must have a binding for the
                // selected version, even when that neighbor keeps its installed version.
                if (bindings.Length == 0)
                {
                    AddError(errors, "missing_version_binding", "versionBindings",
                        $"No exact version binding connects installed package families '{relationship.ProviderPackageId}' and '{relationship.ConsumerPackageId}' for '{selectedPackageId}' version '{selectedVersion}'.");
                    // The walk continues after an error so that one result can report every
                    // missing or ambiguous binding.
                    continue;
                }
                if (bindings.Length > 1)
                {
                    AddError(errors, "ambiguous_version_binding", "versionBindings",
                        $"More than one exact version binding matches '{selectedPackageId}' version '{selectedVersion}'.");
                    continue;
                }

                // From here the binding is unique, and it fixes the neighbor's version.
                var binding = bindings[0];
                var neighbor = relationship.OtherPackage(selectedPackageId);
                var neighborVersion = relationship.VersionFor(binding, neighbor);
                if (selectedVersions.TryGetValue(neighbor, out var existing)
                    && !string.Equals(existing, neighborVersion, StringComparison.Ordinal))
                {
                    AddError(errors, "conflicting_version_binding", "versionBindings",
                        $"Exact bindings selected both '{existing}' and '{neighborVersion}' for package family '{neighbor}'.");
                    continue;
                }

                resolvedBindings[relationship.Key] = binding;
                // Both families named by the binding receive its reason, including a neighbor
                // whose version stays the same.
                AddFamilyReason(reasons, binding.ProviderPackageId, binding.Reason);
                AddFamilyReason(reasons, binding.ConsumerPackageId, binding.Reason);
                // The first version assigned to a neighbor wins, and later mismatches are caught
                // by the conflict check above. A neighbor is enqueued even when its chosen version
                // equals its installed one, so the walk goes on through unchanged families.
                if (!selectedVersions.ContainsKey(neighbor))
                {
                    selectedVersions[neighbor] = neighborVersion;
                    pending.Enqueue(neighbor);
                }
            }
        }
        // Errors are checked only after the whole walk so that all binding problems are reported
        // together.
        if (errors.Count > 0) return Failed(errors);

        // This cannot throw on duplicates: ValidateArtifacts rejected repeated package/version
        // identities and the request failed before reaching this point.
        var artifactsByKey = request.AvailableArtifacts.ToDictionary(artifact => ArtifactKey(artifact.PackageId, artifact.Version), StringComparer.Ordinal);
        var desired = new Dictionary<string, DesiredConnector>(StringComparer.OrdinalIgnoreCase);
        var changedFamilies = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Every installed family gets desired entries, not only the families the walk reached, so
        // the target graph describes the whole agent.
        foreach (var family in installedByFamily)
        {
            // Families the walk never reached keep their installed version, and so do reached
            // families whose binding names the installed version.
            var selectedVersion = selectedVersions.GetValueOrDefault(family.Key, family.Value[0].Version);
            bool changedVersion = !string.Equals(selectedVersion, family.Value[0].Version, StringComparison.Ordinal);
            ConnectorPackageArtifact? artifact = null;

            // Only a version change needs a catalog artifact. Unchanged families reuse their
            // installed checksum and manifest.
            if (changedVersion)
            {
                changedFamilies.Add(family.Key);
                if (!artifactsByKey.TryGetValue(ArtifactKey(family.Key, selectedVersion), out artifact))
                {
                    AddError(errors, "missing_exact_artifact", $"packages[{family.Key}]",
                        $"Exact artifact '{family.Key}@{selectedVersion}' is unavailable.");
                    // The family's instances are skipped, which is harmless because the error
                    // stops the request before the desired map is used.
                    continue;
                }
            }

            foreach (var installed in family.Value)
            {
                // All instances of one family share the selected version, checksum and manifest;
                // each keeps its own installed record and configuration.
                desired[installed.ConnectorInstanceId] = new DesiredConnector(
                    installed,
                    family.Key,
                    selectedVersion,
                    artifact?.Sha256 ?? installed.Sha256,
                    artifact?.Manifest ?? installed.Manifest,
                    artifact);
            }
        }
        if (errors.Count > 0) return Failed(errors);

        // All three checks run before the error test, so manifest, host and rollback problems
        // appear together in one result.
        ValidateManifestRelationships(desired, changedFamilies, request.VersionBindings, errors);
        // Only families the walk reached are passed as the selection, which limits the
        // host-boundary check to those families.
        ValidateResolvedGraph(request, desired, selectedVersions.Keys, errors);
        ValidateRollbackCompatibility(installedByInstance, desired, changedFamilies, errors);
        if (errors.Count > 0) return Failed(errors);

        // Built only from the bindings the walk resolved, not from every binding in the request.
        var pendingRuntimeActions = BuildRuntimeActions(installedByFamily, changedFamilies, resolvedBindings.Values);
        // Activation steps cover enabled instances of changed families only. A disabled instance
        // still receives the new version in the target graph but gets no activation.
        var orderedSteps = OrderActivationSteps(
            desired.Values.Where(connector => connector.Installed.IsEnabled && changedFamilies.Contains(connector.PackageId)).Select(connector => connector.InstanceId).ToArray(),
            pendingRuntimeActions.Values,
            resolvedBindings.Values,
            desired,
            errors);
        if (errors.Count > 0) return Failed(errors);

        var releaseSet = BuildReleaseSet(request, currentVersion, desired, changedFamilies, reasons,
            resolvedBindings.Values, pendingRuntimeActions.Values, orderedSteps);

        // Host consumers are optional. When there are none, the release set keeps the 1.0.0 schema
        // set by BuildReleaseSet.
        if (request.HostConsumers.Count > 0)
        {
            var boundConsumers = new List<ConnectorHostConsumerBinding>();
            foreach (var consumer in request.HostConsumers)
            {
                // Every desired instance of the provider family is found, and the first one
                // supplies both the installed and the selected version for the check.
                var selected = desired.Values
                    .Where(item => string.Equals(item.PackageId, consumer.ProviderPackageId, StringComparison.OrdinalIgnoreCase))
                    .ToArray();
                // Instance lookup is case-insensitive, so a consumer ID that differs from a
                // connector instance ID only in case is still rejected.
                if (selected.Length == 0 || installedByInstance.ContainsKey(consumer.InstanceId))
                {
                    AddError(errors, "invalid_host_consumer_provider", "hostConsumers", "A host consumer must refer to an installed provider and have a separate stable instance ID.");
                    continue;
                }
                // The consumer must name the provider version installed before the upgrade. It is
                // then rewritten below to the version the release set selects.
                if (consumer.ProviderVersion != selected[0].Installed.Version)
                    AddError(errors, "stale_host_consumer_binding", "hostConsumers", "Host consumer inventory must identify the currently selected provider version.");
                // The stale case is still added to the list. The error check after the loop
                // prevents it from reaching a release set.
                boundConsumers.Add(consumer with { ProviderVersion = selected[0].Version });
            }
            if (errors.Count > 0) return Failed(errors);
            // Having host consumers moves the release set to the 1.1.0 schema, and the consumers
            // are sorted by instance ID.
            releaseSet = releaseSet with
            {
                SchemaVersion = "1.1.0",
                SchemaUri = "urn:sollevia:data-agent:connector-release-set:1.1.0",
                HostConsumers = boundConsumers.OrderBy(item => item.InstanceId, StringComparer.OrdinalIgnoreCase).ToArray()
            };
        }

        // The hash is computed last, after the host-consumer fields and schema have been applied,
        // and is then stored on the release set.
        releaseSet = releaseSet with { GraphHash = ConnectorReleaseSetHasher.Compute(releaseSet) };
        return new ConnectorReleaseSetResolutionResult(releaseSet, Array.Empty<ConnectorReleaseSetResolutionError>());
    }

    /// <summary>
    /// Checks scalar fields first, then the input collections. Each problem adds its own error and
    /// none throws.
    /// </summary>
    private static void ValidateRequest(ConnectorReleaseSetResolutionRequest request,
        ICollection<ConnectorReleaseSetResolutionError> errors)
    {
        RequireStableIdentifier(request.ReleaseSetId, "releaseSetId", errors);
        RequireStableIdentifier(request.AgentId, "agentId", errors);
        RequireStableIdentifier(request.ConfigurationRevision, "configurationRevision", errors);
        RequireVersion(request.HostApiVersion, "hostApiVersion", errors);
        RequireVersion(request.ContractsVersion, "contractsVersion", errors);
        RequirePackageId(request.TargetPackageId, "targetPackageId", errors);
        RequireVersion(request.TargetVersion, "targetVersion", errors);
        // The default DateTimeOffset counts as missing.
        if (request.CreatedAt == default)
            AddError(errors, "invalid_created_at", "createdAt", "Release-set creation time is required.");

        // Any null collection gives one error and stops, because the element checks below would
        // index into it.
        if (request.InstalledPackages is null || request.AvailableArtifacts is null || request.VersionBindings is null
            || request.SharedAssemblies is null || request.HostPackages is null || request.HostCapabilities is null)
        {
            AddError(errors, "invalid_request", "$", "Release-set input collections cannot be null.");
            return;
        }

        ValidateInstalledPackages(request.InstalledPackages, errors);
        ValidateArtifacts(request.AvailableArtifacts, errors);
        ValidateBindings(request.VersionBindings, errors);
        // Each capability needs a valid name, a valid provider package ID and a version that
        // parses. One invalid field gives one error at that index.
        for (int index = 0; index < request.HostCapabilities.Count; index++)
        {
            var capability = request.HostCapabilities[index];
            if (capability is null || !ConnectorReleaseSetSyntax.IsPackageId(capability.Name)
                || !ConnectorReleaseSetSyntax.IsPackageId(capability.ProviderPackageId)
                || !ConnectorSemanticVersion.TryParse(capability.Version, out _))
            {
                AddError(errors, "invalid_host_capability", $"hostCapabilities[{index}]",
                    "Host capability identity/version is invalid.");
            }
        }
    }

    /// <summary>
    /// Checks each installed entry and then each family. The family rule is what lets Resolve read
    /// version and checksum from a family's first instance.
    /// </summary>
    private static void ValidateInstalledPackages(IReadOnlyList<ConnectorInstalledPackage> installed,
        ICollection<ConnectorReleaseSetResolutionError> errors)
    {
        // An empty inventory ends the check here, so Resolve also fails before looking for the
        // target family.
        if (installed.Count == 0)
        {
            AddError(errors, "empty_installation_graph", "installedPackages", "The agent has no installed connector packages.");
            return;
        }

        var instanceIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < installed.Count; i++)
        {
            var entry = installed[i];
            string path = $"installedPackages[{i}]";
            if (entry is null)
            {
                AddError(errors, "invalid_installed_package", path, "Installed package cannot be null.");
                continue;
            }
            RequireStableIdentifier(entry.ConnectorInstanceId, path + ".connectorInstanceId", errors);
            RequirePackageId(entry.PackageId, path + ".packageId", errors);
            RequireVersion(entry.Version, path + ".version", errors);
            // Enabled instances must carry an active generation ID, which becomes
            // PreviousGenerationId on their activation; disabled instances may omit it.
            if (!ConnectorReleaseSetSyntax.IsSha256(entry.Sha256, true) || entry.Manifest is null
                || entry.Configuration is null
                || (entry.IsEnabled && !ConnectorReleaseSetSyntax.IsStableIdentifier(entry.ActiveGenerationId)))
                AddError(errors, "invalid_installed_package", path, "Installed package metadata is incomplete or invalid.");
            else if (!string.Equals(entry.Manifest.PackageId, entry.PackageId, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(entry.Manifest.PackageVersion, entry.Version, StringComparison.Ordinal))
                AddError(errors, "installed_manifest_mismatch", path, "Installed manifest identity does not match the package inventory.");

            // Instance IDs are unique case-insensitively, which matches the comparer of
            // installedByInstance in Resolve.
            if (!instanceIds.Add(entry.ConnectorInstanceId))
                AddError(errors, "duplicate_connector_instance", path, "Connector instance is listed more than once.");
        }

        // Null entries, already reported above, are dropped before grouping.
        foreach (var family in installed.Where(package => package is not null).GroupBy(package => package.PackageId, StringComparer.OrdinalIgnoreCase))
        {
            var versions = family.Select(package => package.Version).Distinct(StringComparer.Ordinal).ToArray();
            // Checksums that differ only in letter case count as the same, while versions must
            // match exactly. For example, two instances at 1.0.0 and 1.0.1 give
            // mixed_package_family_versions.
            var hashes = family.Select(package => package.Sha256).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            if (versions.Length != 1 || hashes.Length != 1)
                AddError(errors, "mixed_package_family_versions", "installedPackages[" + family.Key + "]",
                    "All configured instances of a connector package family must use one package version and checksum.");
        }
    }

    /// <summary>
    /// Checks catalog artifacts. Resolve's artifact dictionary needs the package/version identities
    /// to be unique.
    /// </summary>
    private static void ValidateArtifacts(IReadOnlyList<ConnectorPackageArtifact> artifacts,
        ICollection<ConnectorReleaseSetResolutionError> errors)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        for (int artifactIndex = 0; artifactIndex < artifacts.Count; artifactIndex++)
        {
            var artifact = artifacts[artifactIndex];
            string path = $"availableArtifacts[{artifactIndex}]";
            if (artifact is null)
            {
                AddError(errors, "invalid_artifact", path, "Artifact cannot be null.");
                continue;
            }
            // Validity is captured before the Require calls so that the duplicate check below
            // builds a key only from a valid ID and version.
            bool validPackageId = ConnectorReleaseSetSyntax.IsPackageId(artifact.PackageId);
            bool validVersion = ConnectorSemanticVersion.TryParse(artifact.Version, out _);
            RequirePackageId(artifact.PackageId, path + ".packageId", errors);
            RequireVersion(artifact.Version, path + ".version", errors);
            // Incomplete metadata skips the remaining checks for this artifact, since they read
            // Manifest and BundledDependencies.
            if (!ConnectorReleaseSetSyntax.IsSha256(artifact.Sha256, true) || artifact.SizeBytes <= 0
                || string.IsNullOrWhiteSpace(artifact.ArtifactUri) || artifact.Manifest is null
                || artifact.BundledDependencies is null)
            {
                AddError(errors, "invalid_artifact", path, "Artifact metadata is incomplete or invalid.");
                continue;
            }
            if (!string.Equals(artifact.Manifest.PackageId, artifact.PackageId, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(artifact.Manifest.PackageVersion, artifact.Version, StringComparison.Ordinal))
                AddError(errors, "artifact_manifest_mismatch", path, "Artifact manifest identity does not match the catalog entry.");

            // ArtifactKey upper-cases the package ID and keeps the version exact, so "a"@1.0.0 and
            // "A"@1.0.0 are duplicates.
            if (validPackageId && validVersion && !seen.Add(ArtifactKey(artifact.PackageId, artifact.Version)))
                AddError(errors, "duplicate_artifact", path, "Artifact identity is listed more than once.");

            // Within one artifact a bundled package ID may appear only once, case-insensitively,
            // whatever its version.
            var dependencies = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int index = 0; index < artifact.BundledDependencies.Count; index++)
            {
                var dependency = artifact.BundledDependencies[index];
                string dependencyPath = $"{path}.bundledDependencies[{index}]";
                if (dependency is null)
                {
                    AddError(errors, "invalid_artifact", dependencyPath, "Bundled dependency cannot be null.");
                    continue;
                }
                RequirePackageId(dependency.PackageId, dependencyPath + ".packageId", errors);
                RequireVersion(dependency.Version, dependencyPath + ".version", errors);
                if (!dependencies.Add(dependency.PackageId))
                    AddError(errors, "duplicate_bundled_dependency", dependencyPath, "Bundled package is listed more than once.");
            }
        }
    }

    /// <summary>
    /// Checks each binding and then the pair rules: no exact duplicate, and one
    /// provider-to-consumer direction per unordered package pair.
    /// </summary>
    private static void ValidateBindings(IReadOnlyList<ConnectorPackageVersionBinding> bindings,
        ICollection<ConnectorReleaseSetResolutionError> errors)
    {
        // Keys of bindings already seen, used to detect exact duplicates.
        var exactKeys = new HashSet<string>(StringComparer.Ordinal);
        // Maps each unordered pair key to the first direction seen for it.
        var pairDirections = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (int index = 0; index < bindings.Count; index++)
        {
            var binding = bindings[index];
            string path = $"versionBindings[{index}]";
            if (binding is null)
            {
                AddError(errors, "invalid_version_binding", path, "Version binding cannot be null.");
                continue;
            }
            bool validProvider = ConnectorReleaseSetSyntax.IsPackageId(binding.ProviderPackageId);
            bool validProviderVersion = ConnectorSemanticVersion.TryParse(binding.ProviderVersion, out _);
            bool validConsumer = ConnectorReleaseSetSyntax.IsPackageId(binding.ConsumerPackageId);
            bool validConsumerVersion = ConnectorSemanticVersion.TryParse(binding.ConsumerVersion, out _);
            RequirePackageId(binding.ProviderPackageId, path + ".providerPackageId", errors);
            RequireVersion(binding.ProviderVersion, path + ".providerVersion", errors);
            RequirePackageId(binding.ConsumerPackageId, path + ".consumerPackageId", errors);
            RequireVersion(binding.ConsumerVersion, path + ".consumerVersion", errors);
            // A binding cannot connect a family to itself, must use a defined dependent-action
            // value and needs a non-blank reason.
            if (string.Equals(binding.ProviderPackageId, binding.ConsumerPackageId, StringComparison.OrdinalIgnoreCase)
                || !Enum.IsDefined(binding.UnchangedConsumerAction)
                || string.IsNullOrWhiteSpace(binding.Reason))
                AddError(errors, "invalid_version_binding", path, "Version binding packages, action, or reason are invalid.");
            // Skips the key-based checks when any ID or version is invalid, since the keys would
            // be built from those values.
            if (!validProvider || !validProviderVersion || !validConsumer || !validConsumerVersion) continue;

            // Package IDs are upper-cased and versions kept exact. The U+001F unit separator sits
            // between the four parts.
            string exactKey = $"{binding.ProviderPackageId.ToUpperInvariant()}\u001F{binding.ProviderVersion}\u001F{binding.ConsumerPackageId.ToUpperInvariant()}\u001F{binding.ConsumerVersion}";
            if (!exactKeys.Add(exactKey))
                AddError(errors, "duplicate_version_binding", path, "Exact version binding is listed more than once.");

            string pairKey = RelationshipKey(binding.ProviderPackageId, binding.ConsumerPackageId);
            string direction = binding.ProviderPackageId + "\u001F" + binding.ConsumerPackageId;
            // The first direction seen for a pair is kept. For example, A→B followed by B→A on the
            // same pair gives inconsistent_binding_direction for the second binding.
            if (pairDirections.TryGetValue(pairKey, out var existingDirection)
                && !string.Equals(existingDirection, direction, StringComparison.OrdinalIgnoreCase))
                AddError(errors, "inconsistent_binding_direction", path,
                    "A package relationship must use one provider-to-consumer direction.");
            else pairDirections[pairKey] = direction;
        }
    }

    /// <summary>
    /// Groups bindings by unordered pair and flags any version on either side that maps to more
    /// than one binding. All groups are returned even when errors were added.
    /// </summary>
    private static Dictionary<string, PackageRelationship> BuildRelationships(
        IReadOnlyList<ConnectorPackageVersionBinding> bindings,
        ICollection<ConnectorReleaseSetResolutionError> errors)
    {
        var relationships = new Dictionary<string, PackageRelationship>(StringComparer.OrdinalIgnoreCase);
        foreach (var group in bindings
            .GroupBy(binding => RelationshipKey(binding.ProviderPackageId, binding.ConsumerPackageId), StringComparer.OrdinalIgnoreCase))
        {
            // The first binding fixes provider and consumer for the relationship, which
            // ValidateBindings made consistent across the group.
            var first = group.First();
            var orderedBindings = group.ToArray();
            string[] sides = [first.ProviderPackageId, first.ConsumerPackageId];
            for (int index = 0; index < sides.Length; index++)
            {
                string side = sides[index];
                var ambiguousSide = orderedBindings
                    .GroupBy(binding => string.Equals(side, binding.ProviderPackageId, StringComparison.OrdinalIgnoreCase)
                        ? binding.ProviderVersion
                        : binding.ConsumerVersion, StringComparer.Ordinal)
                    .FirstOrDefault(versionGroup => versionGroup.Count() > 1);
                if (ambiguousSide is not null)
                    AddError(errors, "ambiguous_version_binding", "versionBindings",
                        $"Package family '{side}' version '{ambiguousSide.Key}' maps to more than one exact companion version.");
            }
            relationships[group.Key] = new PackageRelationship(group.Key, first.ProviderPackageId, first.ConsumerPackageId, orderedBindings);
        }
        return relationships;
    }

    /// <summary>
    /// Derives the provider/consumer pairs that desired manifests declare. It then requires exactly
    /// one request binding for each pair that involves a changed family.
    /// </summary>
    private static void ValidateManifestRelationships(IReadOnlyDictionary<string, DesiredConnector> desired,
        IReadOnlySet<string> changedFamilies,
        IReadOnlyList<ConnectorPackageVersionBinding> bindings,
        ICollection<ConnectorReleaseSetResolutionError> errors)
    {
        // Every instance of a family in desired shares one version, so the first element of each
        // array stands for the family.
        var familiesByPackage = desired.Values
            .GroupBy(connector => connector.PackageId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, items => items.ToArray(), StringComparer.OrdinalIgnoreCase);
        // Keyed by provider and consumer identity and version, so repeated declarations collapse
        // to one entry.
        var required = new Dictionary<string, RequiredManifestRelationship>(StringComparer.Ordinal);

        // Sorting by instance ID makes the path kept for each relationship the same between runs,
        // because AddRequiredRelationship keeps the first path.
        foreach (var consumer in desired.Values.OrderBy(item => item.InstanceId, StringComparer.OrdinalIgnoreCase))
        {
            // A null dependency list counts as empty.
            for (int index = 0; index < (consumer.Manifest.PackageDependencies?.Count ?? 0); index++)
            {
                var dependency = consumer.Manifest.PackageDependencies![index];
                // Skips entries that are not connector-package dependencies, name an invalid or
                // absent family, lack a range, fall outside the range for the provider's selected
                // version, or point at the consumer's own family.
                if (dependency is null || dependency.Kind != ConnectorPackageDependencyKind.ConnectorPackage
                    || !ConnectorReleaseSetSyntax.IsPackageId(dependency.PackageId)
                    || !familiesByPackage.TryGetValue(dependency.PackageId, out var provider)
                    || dependency.VersionRange is null || !ConnectorSemanticVersion.IsInRange(provider[0].Version, dependency.VersionRange)
                    || string.Equals(dependency.PackageId, consumer.PackageId, StringComparison.OrdinalIgnoreCase))
                    continue;
                AddRequiredRelationship(required, provider[0], consumer, $"connectors[{consumer.InstanceId}].packageDependencies[{index}]");
            }
            for (int index = 0; index < (consumer.Manifest.Requires?.Count ?? 0); index++)
            {
                var requirement = consumer.Manifest.Requires![index];
                // Optional, unnamed or unranged requirements create no relationship.
                if (requirement is null || requirement.Optional || string.IsNullOrWhiteSpace(requirement.Name) || requirement.VersionRange is null)
                    continue;
                // Every other family with any instance providing a capability of that name,
                // case-insensitively and within the range, becomes a provider of this consumer.
                foreach (var providerFamily in familiesByPackage.Values.Where(family =>
                    !string.Equals(family[0].PackageId, consumer.PackageId, StringComparison.OrdinalIgnoreCase)
                    && family.Any(provider => (provider.Manifest.Provides ?? Array.Empty<CapabilityProvisionManifest>()).Any(provision =>
                        provision is not null && string.Equals(provision.Name, requirement.Name, StringComparison.OrdinalIgnoreCase)
                        && ConnectorSemanticVersion.IsInRange(provision.Version, requirement.VersionRange)))))
                    AddRequiredRelationship(required, providerFamily[0], consumer, $"connectors[{consumer.InstanceId}].requires[{index}]");
            }
        }

        foreach (var relationship in required.Values)
        {
            // Relationships between two unchanged families are skipped, since their existing
            // combination is already installed.
            if (!changedFamilies.Contains(relationship.ProviderPackageId)
                && !changedFamilies.Contains(relationship.ConsumerPackageId))
                continue;
            // Counts against every binding in the request, not only those the walk resolved.
            int count = bindings.Count(binding =>
                string.Equals(binding.ProviderPackageId, relationship.ProviderPackageId, StringComparison.OrdinalIgnoreCase)
                && string.Equals(binding.ProviderVersion, relationship.ProviderVersion, StringComparison.Ordinal)
                && string.Equals(binding.ConsumerPackageId, relationship.ConsumerPackageId, StringComparison.OrdinalIgnoreCase)
                && string.Equals(binding.ConsumerVersion, relationship.ConsumerVersion, StringComparison.Ordinal));
            // A declared relationship needs exactly the one atomic binding for
            // the target package version. Otherwise a graph could load a
            // provider and consumer that the operator never co-validated.
            if (count != 1)
                AddError(errors, count == 0 ? "missing_version_binding" : "ambiguous_version_binding", relationship.Path,
                    count == 0
                        ? $"Manifest relationship requires the exact binding '{relationship.ProviderPackageId}@{relationship.ProviderVersion}' -> '{relationship.ConsumerPackageId}@{relationship.ConsumerVersion}'."
                        : $"Manifest relationship has more than one exact binding for '{relationship.ProviderPackageId}@{relationship.ProviderVersion}' -> '{relationship.ConsumerPackageId}@{relationship.ConsumerVersion}'.");
        }
    }

    /// <summary>
    /// Records a provider→consumer pair at their selected versions. TryAdd keeps the first path
    /// when the same pair is declared again.
    /// </summary>
    private static void AddRequiredRelationship(IDictionary<string, RequiredManifestRelationship> relationships,
        DesiredConnector provider,
        DesiredConnector consumer,
        string path)
    {
        // Same key shape as the exact binding key in ValidateBindings: upper-cased package IDs and
        // exact versions.
        string key = $"{provider.PackageId.ToUpperInvariant()}\u001F{provider.Version}\u001F{consumer.PackageId.ToUpperInvariant()}\u001F{consumer.Version}";
        relationships.TryAdd(key, new RequiredManifestRelationship(provider.PackageId, provider.Version,
            consumer.PackageId, consumer.Version, path));
    }

    /// <summary>
    /// Validates manifests against what the upgraded agent would offer. Host-boundary failures
    /// become full_agent_upgrade_required, and other failures keep their own codes.
    /// </summary>
    private static void ValidateResolvedGraph(ConnectorReleaseSetResolutionRequest request,
        IReadOnlyDictionary<string, DesiredConnector> desired,
        IEnumerable<string> selectedFamilies,
        ICollection<ConnectorReleaseSetResolutionError> errors)
    {
        // Available packages are every desired instance at its selected version plus the host's
        // own packages. A family with several instances appears several times.
        var packages = desired.Values
            .Select(item => new AvailableConnectorPackage(item.PackageId, item.Version))
            .Concat(request.HostPackages)
            .ToArray();
        // Capabilities offered by every desired manifest, tagged with the providing package, plus
        // the host's capabilities.
        var capabilities = desired.Values
            .SelectMany(item => (item.Manifest.Provides ?? Array.Empty<CapabilityProvisionManifest>())
                .Where(provision => provision is not null)
                .Select(provision => new AvailableConnectorCapability(provision.Name, provision.Version, item.PackageId)))
            .Concat(request.HostCapabilities)
            .ToArray();
        var selected = selectedFamilies.ToHashSet(StringComparer.OrdinalIgnoreCase);

        // The host-boundary check runs once per family the walk reached. Host-boundary errors of
        // families outside that selection are reported by neither loop.
        foreach (var family in desired.Values.Where(item => selected.Contains(item.PackageId)).GroupBy(item => item.PackageId, StringComparer.OrdinalIgnoreCase))
        {
            // The family's first instance supplies both the manifest and the configuration, so
            // only its configuration is checked here.
            var exemplar = family.First();
            var compatibility = new ConnectorHostCompatibility
            {
                HostApiVersion = request.HostApiVersion,
                Configuration = exemplar.Installed.Configuration,
                AvailableCapabilities = capabilities,
                AvailablePackages = packages,
                SharedAssemblies = request.SharedAssemblies
            };
            var result = ConnectorManifestValidator.Validate(exemplar.Manifest, compatibility);
            foreach (var error in result.Errors.Where(error => IsHostBoundaryError(error.Code)))
                AddError(errors, "full_agent_upgrade_required", $"packages[{exemplar.PackageId}].{error.Path}", error.Message);
        }

        // Every desired instance is checked with its own configuration, whatever family it belongs
        // to.
        foreach (var connector in desired.Values)
        {
            var compatibility = new ConnectorHostCompatibility
            {
                HostApiVersion = request.HostApiVersion,
                Configuration = connector.Installed.Configuration,
                AvailableCapabilities = capabilities,
                AvailablePackages = packages,
                SharedAssemblies = request.SharedAssemblies
            };
            // Host-boundary codes are filtered out here because the family loop above reports them
            // under another code.
            foreach (var error in ConnectorManifestValidator.Validate(connector.Manifest, compatibility).Errors)
                if (!IsHostBoundaryError(error.Code))
                    AddError(errors, error.Code, $"connectors[{connector.InstanceId}].{error.Path}", error.Message);
        }
    }

    /// <summary>
    /// Validation codes at the host boundary, which only a full agent upgrade
    /// can satisfy.
    /// </summary>
    private static bool IsHostBoundaryError(string? code) => code is
        "incompatible_host_api" or "invalid_host_version" or "incompatible_shared_assembly"
        or "missing_contracts_assembly" or "conflicting_host_shared_assembly";

    /// <summary>
    /// For each instance of a changed family, requires that the candidate can roll back to the
    /// installed version. It also requires that each side can read the other's data schema.
    /// </summary>
    private static void ValidateRollbackCompatibility(
        IReadOnlyDictionary<string, ConnectorInstalledPackage> installedByInstance,
        IReadOnlyDictionary<string, DesiredConnector> desired,
        IReadOnlySet<string> changedFamilies,
        ICollection<ConnectorReleaseSetResolutionError> errors)
    {
        foreach (var candidate in desired.Values.Where(item => changedFamilies.Contains(item.PackageId)))
        {
            // Cannot miss, because desired was built from the installed instances under the same
            // IDs.
            var installed = installedByInstance[candidate.InstanceId];
            var rollback = candidate.Manifest.Rollback;
            // The candidate's compatible range must include the installed version. A missing
            // section, a false Supported flag or a missing range fails the same way.
            if (rollback is null || !rollback.Supported
                || rollback.CompatiblePackageVersions is null
                || !ConnectorSemanticVersion.IsInRange(installed.Version, rollback.CompatiblePackageVersions))
                AddError(errors, "rollback_not_supported", $"connectors[{candidate.InstanceId}].rollback",
                    $"Candidate '{candidate.PackageId}' cannot roll back to installed version '{installed.Version}'.");

            var candidateSchema = candidate.Manifest.DataCompatibility?.ReadableSchemaVersions;
            var installedSchema = installed.Manifest.DataCompatibility?.SchemaVersion;
            // The candidate must read the schema the installed package wrote. A missing readable
            // range fails even when the installed schema is also missing.
            if (candidateSchema is null || !ConnectorSemanticVersion.IsInRange(installedSchema, candidateSchema))
                AddError(errors, "incompatible_data_schema", $"connectors[{candidate.InstanceId}].dataCompatibility",
                    $"Candidate '{candidate.PackageId}' cannot read installed data schema '{installedSchema}'.");
            var installedRollbackSchema = installed.Manifest.DataCompatibility?.ReadableSchemaVersions;
            var candidateSchemaVersion = candidate.Manifest.DataCompatibility?.SchemaVersion;
            // The reverse direction: after a rollback, the installed package must read the schema
            // the candidate writes.
            if (installedRollbackSchema is null || !ConnectorSemanticVersion.IsInRange(candidateSchemaVersion, installedRollbackSchema))
                AddError(errors, "rollback_data_schema_incompatible", $"connectors[{candidate.InstanceId}].dataCompatibility",
                    $"Installed '{installed.PackageId}' cannot read candidate data schema '{candidateSchemaVersion}' during rollback.");
        }
    }

    /// <summary>
    /// Builds one pending action per enabled consumer instance of an unchanged family, for each
    /// resolved binding whose provider family changes and has an enabled instance. Actions are
    /// keyed by instance ID.
    /// </summary>
    private static Dictionary<string, PendingRuntimeAction> BuildRuntimeActions(
        IReadOnlyDictionary<string, ConnectorInstalledPackage[]> installedByFamily,
        IReadOnlySet<string> changedFamilies,
        IEnumerable<ConnectorPackageVersionBinding> bindings)
    {
        var actions = new Dictionary<string, PendingRuntimeAction>(StringComparer.OrdinalIgnoreCase);
        foreach (var binding in bindings)
        {
            // Only a changed provider with an unchanged consumer needs a dependent action. A
            // consumer that also changes is activated itself.
            if (!changedFamilies.Contains(binding.ProviderPackageId) || changedFamilies.Contains(binding.ConsumerPackageId))
                continue;
            // A provider family with no enabled instance loads nothing that a consumer could
            // depend on at runtime.
            if (!installedByFamily[binding.ProviderPackageId].Any(package => package.IsEnabled))
                continue;
            foreach (var installed in installedByFamily[binding.ConsumerPackageId].Where(package => package.IsEnabled))
            {
                // The first binding for an instance creates its action with the binding's own
                // action kind and reason.
                if (!actions.TryGetValue(installed.ConnectorInstanceId, out var existing))
                {
                    actions[installed.ConnectorInstanceId] = new PendingRuntimeAction(
                        installed.ConnectorInstanceId,
                        installed.PackageId,
                        new[] { binding.ProviderPackageId },
                        binding.UnchangedConsumerAction,
                        new[] { binding.Reason });
                    continue;
                }
                // A later binding merges into the existing action. Provider IDs and reasons become
                // sorted distinct lists, and the kind is TargetedRestart when either side asks for
                // it; every other combination gives LiveUnloadReload.
                actions[installed.ConnectorInstanceId] = existing with
                {
                    ProviderPackageIds = existing.ProviderPackageIds
                        .Append(binding.ProviderPackageId)
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .Order(StringComparer.OrdinalIgnoreCase)
                        .ToArray(),
                    Action = existing.Action == ConnectorDependentActionKind.TargetedRestart
                        || binding.UnchangedConsumerAction == ConnectorDependentActionKind.TargetedRestart
                            ? ConnectorDependentActionKind.TargetedRestart : ConnectorDependentActionKind.LiveUnloadReload,
                    Reasons = existing.Reasons.Append(binding.Reason).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToArray()
                };
            }
        }
        return actions;
    }

    /// <summary>
    /// Orders activation steps and runtime-action steps with a topological sort along
    /// provider→consumer edges. When two steps are ready together, the smaller key goes first,
    /// case-insensitively.
    /// </summary>
    private static IReadOnlyList<ActivationStep> OrderActivationSteps(
        IEnumerable<string> activationInstances,
        IEnumerable<PendingRuntimeAction> runtimeActions,
        IEnumerable<ConnectorPackageVersionBinding> bindings,
        IReadOnlyDictionary<string, DesiredConnector> desired,
        ICollection<ConnectorReleaseSetResolutionError> errors)
    {
        var steps = new Dictionary<string, ActivationStep>(StringComparer.OrdinalIgnoreCase);
        // One activation step per enabled changed instance, identified by its prefixed key.
        foreach (string instance in activationInstances)
        {
            string key = ActivationKey(instance);
            steps[key] = new ActivationStep(key, instance, null);
        }
        // Runtime steps use a separate prefix, so they never collide with activation keys.
        foreach (var action in runtimeActions)
        {
            string key = RuntimeActionKey(action.ConsumerInstanceId);
            steps[key] = new ActivationStep(key, action.ConsumerInstanceId, action);
        }

        // Adjacency sets prevent a repeated edge from counting twice toward a step's in-degree.
        var outgoing = steps.Keys.ToDictionary(key => key, _ => new HashSet<string>(StringComparer.OrdinalIgnoreCase), StringComparer.OrdinalIgnoreCase);
        var indegree = steps.Keys.ToDictionary(key => key, _ => 0, StringComparer.OrdinalIgnoreCase);
        foreach (var binding in bindings)
        {
            // Only enabled instances create edges. Disabled ones have no step and would be skipped
            // below anyway.
            var providerConnectors = desired.Values.Where(item => item.Installed.IsEnabled
                && string.Equals(item.PackageId, binding.ProviderPackageId, StringComparison.OrdinalIgnoreCase)).ToArray();
            var consumerConnectors = desired.Values.Where(item => item.Installed.IsEnabled
                && string.Equals(item.PackageId, binding.ConsumerPackageId, StringComparison.OrdinalIgnoreCase)).ToArray();
            foreach (var provider in providerConnectors)
            foreach (var consumer in consumerConnectors)
            {
                // An endpoint maps to its activation step when it has one, otherwise to its
                // runtime step.
                string from = steps.ContainsKey(ActivationKey(provider.InstanceId)) ? ActivationKey(provider.InstanceId) : RuntimeActionKey(provider.InstanceId);
                string to = steps.ContainsKey(ActivationKey(consumer.InstanceId)) ? ActivationKey(consumer.InstanceId) : RuntimeActionKey(consumer.InstanceId);
                // Pairs where either instance has no step of either kind add no edge, for example
                // an unchanged provider without a runtime action.
                if (!steps.ContainsKey(from) || !steps.ContainsKey(to)) continue;
                // For example, with A changed and B an unchanged consumer, activate:a1→runtime:b1
                // means B reloads after A activates.
                if (outgoing[from].Add(to)) indegree[to]++;
            }
        }

        // The sorted set makes the order repeatable. Because "activate:" sorts before "runtime:",
        // ready activations come before ready runtime actions.
        var queue = new SortedSet<string>(indegree.Where(pair => pair.Value == 0).Select(pair => pair.Key), StringComparer.OrdinalIgnoreCase);
        var ordered = new List<ActivationStep>(steps.Count);
        while (queue.Count > 0)
        {
            // Standard Kahn step: take the smallest ready key, then release its targets whose
            // in-degree reaches zero.
            string current = queue.Min!;
            queue.Remove(current);
            ordered.Add(steps[current]);
            foreach (string target in outgoing[current])
            {
                if (--indegree[target] == 0) queue.Add(target);
            }
        }
        // Steps left with non-zero in-degree lie on a cycle. The partial order is still returned,
        // but Resolve fails on the error.
        if (ordered.Count != steps.Count)
            AddError(errors, "dependency_cycle", "versionBindings", "The exact package-family graph contains an activation cycle.");
        return ordered;
    }

    /// <summary>
    /// Maps the resolved state into the release-set contract. Arrays are sorted, checksums
    /// lowercased and GraphHash left empty for Resolve to fill.
    /// </summary>
    private static ConnectorReleaseSet BuildReleaseSet(
        ConnectorReleaseSetResolutionRequest request,
        string rootCurrentVersion,
        IReadOnlyDictionary<string, DesiredConnector> desired,
        IReadOnlySet<string> changedFamilies,
        IReadOnlyDictionary<string, HashSet<string>> familyReasons,
        IEnumerable<ConnectorPackageVersionBinding> resolvedBindings,
        IEnumerable<PendingRuntimeAction> pendingRuntimeActions,
        IReadOnlyList<ActivationStep> orderedSteps)
    {
        // Activation orders are spaced by 10 in sorted sequence. For example, three steps get 10,
        // 20 and 30.
        var orderByKey = orderedSteps.Select((step, index) => new { step.Key, Order = (index + 1) * 10 })
            .ToDictionary(item => item.Key, item => item.Order, StringComparer.OrdinalIgnoreCase);
        // Rollback orders reverse the activation sequence. With three steps, the first activated
        // gets 30 and the last gets 10, so rollback undoes the last step first.
        var rollbackByKey = orderedSteps.Select((step, index) => new { step.Key, Order = (orderedSteps.Count - index) * 10 })
            .ToDictionary(item => item.Key, item => item.Order, StringComparer.OrdinalIgnoreCase);

        // Only enabled instances of changed families are activated. The key lookups below succeed
        // because exactly these instances received activation steps.
        var activations = desired.Values
            .Where(connector => connector.Installed.IsEnabled && changedFamilies.Contains(connector.PackageId))
            .Select(connector => new ConnectorReleaseSetActivation
            {
                ConnectorInstanceId = connector.InstanceId,
                PackageId = connector.PackageId,
                Version = connector.Version,
                Sha256 = connector.Sha256.ToLowerInvariant(),
                PreviousVersion = connector.Installed.Version,
                PreviousSha256 = connector.Installed.Sha256.ToLowerInvariant(),
                PreviousGenerationId = connector.Installed.ActiveGenerationId,
                Reasons = familyReasons[connector.PackageId].Order(StringComparer.Ordinal).ToArray(),
                UpgradeStrategy = connector.Manifest.Upgrade.Strategy,
                DrainPolicy = connector.Manifest.Upgrade.Strategy == ConnectorUpgradeStrategy.PrepareTargetDrainOld
                    ? new ConnectorReleaseSetDrainPolicy
                    {
                        // Preserve a longer manifest grace period, but never
                        // allow it below this host safety floor.
                        TimeoutSeconds = Math.Max(MinimumDrainTimeoutSeconds, connector.Manifest.Upgrade.DrainTimeoutSeconds),
                        NewWorkCutoverCondition = ConnectorNewWorkCutoverCondition.AllDependentActionsSucceeded,
                        CompletionCondition = ConnectorDrainCompletionCondition.NoOutstandingGenerationLeases,
                        TimeoutAction = ConnectorDrainTimeoutAction.ForceRetirePreviousGeneration
                    } : null,
                ActivationOrder = orderByKey[ActivationKey(connector.InstanceId)],
                RollbackOrder = rollbackByKey[ActivationKey(connector.InstanceId)]
            })
            .OrderBy(activation => activation.ActivationOrder)
            .ToArray();

        // Artifact! cannot be null here, because every changed family either found its artifact or
        // stopped the request.
        var artifacts = desired.Values
            .Where(connector => changedFamilies.Contains(connector.PackageId))
            .Select(connector => connector.Artifact!)
            .GroupBy(artifact => ArtifactKey(artifact.PackageId, artifact.Version), StringComparer.Ordinal)
            .Select(group => group.First())
            .OrderBy(artifact => artifact.PackageId, StringComparer.OrdinalIgnoreCase)
            .Select(artifact => new ConnectorReleaseSetArtifact
            {
                PackageId = artifact.PackageId,
                Version = artifact.Version,
                Sha256 = artifact.Sha256.ToLowerInvariant(),
                SizeBytes = artifact.SizeBytes,
                ArtifactUri = artifact.ArtifactUri,
                BundledDependencies = artifact.BundledDependencies
                    .OrderBy(item => item.PackageId, StringComparer.OrdinalIgnoreCase)
                    .ThenBy(item => item.Version, StringComparer.Ordinal)
                    .ToArray()
            })
            .ToArray();

        // Only the bindings the walk resolved are emitted, sorted by provider and then by
        // consumer.
        var versionBindings = resolvedBindings
            .OrderBy(binding => binding.ProviderPackageId, StringComparer.OrdinalIgnoreCase)
            .ThenBy(binding => binding.ConsumerPackageId, StringComparer.OrdinalIgnoreCase)
            .Select(binding => new ConnectorReleaseSetVersionBinding
            {
                ProviderPackageId = binding.ProviderPackageId,
                ProviderVersion = binding.ProviderVersion,
                ConsumerPackageId = binding.ConsumerPackageId,
                ConsumerVersion = binding.ConsumerVersion,
                UnchangedConsumerAction = binding.UnchangedConsumerAction,
                Reason = binding.Reason
            })
            .ToArray();

        // Each pending action already has a runtime step, so both order lookups succeed.
        var runtimeActions = pendingRuntimeActions
            .Select(action => new ConnectorReleaseSetRuntimeAction
            {
                ConsumerInstanceId = action.ConsumerInstanceId,
                ConsumerPackageId = action.ConsumerPackageId,
                ProviderPackageIds = action.ProviderPackageIds,
                Action = action.Action,
                OldGenerationReleaseCondition = ConnectorGenerationLeaseReleaseCondition.AllConsumerLeasesReleased,
                // The rollback each action kind allows, as ConnectorReleaseSetValidator checks it.
                RollbackAction = action.Action switch
                {
                    ConnectorDependentActionKind.TargetedRestart => ConnectorRuntimeRollbackAction.TargetedRestartOnPreviousPackageGraph,
                    ConnectorDependentActionKind.Unchanged => ConnectorRuntimeRollbackAction.None,
                    _ => ConnectorRuntimeRollbackAction.Reload
                },
                Reason = string.Join(" ", action.Reasons),
                ActivationOrder = orderByKey[RuntimeActionKey(action.ConsumerInstanceId)],
                RollbackOrder = rollbackByKey[RuntimeActionKey(action.ConsumerInstanceId)]
            })
            .OrderBy(action => action.ActivationOrder)
            .ToArray();

        // Covers every installed instance, changed or not, enabled or not, sorted by instance ID.
        var targetGraph = desired.Values
            .OrderBy(connector => connector.InstanceId, StringComparer.OrdinalIgnoreCase)
            .Select(connector => new ConnectorReleaseGraphNode(
                connector.InstanceId,
                connector.PackageId,
                connector.Version,
                connector.Sha256.ToLowerInvariant(),
                connector.Installed.IsEnabled))
            .ToArray();

        // The 1.0.0 schema applies here. Resolve upgrades it to 1.1.0 and fills GraphHash
        // afterwards.
        return new ConnectorReleaseSet
        {
            SchemaUri = "urn:sollevia:data-agent:connector-release-set:1.0.0",
            SchemaVersion = "1.0.0",
            ReleaseSetId = request.ReleaseSetId,
            AgentId = request.AgentId,
            ConfigurationRevision = request.ConfigurationRevision,
            HostApiVersion = request.HostApiVersion,
            ContractsVersion = request.ContractsVersion,
            CreatedAt = request.CreatedAt,
            Root = new ConnectorReleaseSetRoot(request.TargetPackageId, rootCurrentVersion, request.TargetVersion),
            Artifacts = artifacts,
            Activations = activations,
            VersionBindings = versionBindings,
            RuntimeActions = runtimeActions,
            FailurePolicy = ConnectorReleaseSetFailurePolicy.RollbackEntireReleaseSet,
            TargetGraph = targetGraph,
            GraphHash = string.Empty
        };
    }

    /// <summary>
    /// Creates the family's set on first use, so families reached only through bindings still get
    /// an entry that activations can read.
    /// </summary>
    private static void AddFamilyReason(IDictionary<string, HashSet<string>> reasons, string packageId, string reason)
    {
        if (!reasons.TryGetValue(packageId, out var values))
        {
            values = new HashSet<string>(StringComparer.Ordinal);
            reasons[packageId] = values;
        }
        values.Add(reason);
    }

    /// <summary>
    /// Package IDs are upper-cased to match case-insensitively, while versions stay exact. The
    /// U+001F separator keeps the two parts apart.
    /// </summary>
    private static string ArtifactKey(string packageId, string version)
        => packageId.ToUpperInvariant() + "\u001F" + version;

    /// <summary>
    /// Identifies a package relationship independently of its
    /// provider/consumer direction.
    /// </summary>
    private static string RelationshipKey(string first, string second)
        => string.Compare(first, second, StringComparison.OrdinalIgnoreCase) <= 0
            ? first.ToUpperInvariant() + "\u001F" + second.ToUpperInvariant()
            : second.ToUpperInvariant() + "\u001F" + first.ToUpperInvariant();

    /// <summary>
    /// The "activate:" and "runtime:" prefixes let an instance ID serve both step kinds without key
    /// clashes, and they fix the tie-break order.
    /// </summary>
    private static string ActivationKey(string instanceId) => "activate:" + instanceId;
    private static string RuntimeActionKey(string instanceId) => "runtime:" + instanceId;

    /// <summary>
    /// Each Require helper adds at most one error and never stops the caller, so all invalid fields
    /// of a request are reported together.
    /// </summary>
    private static void RequireStableIdentifier(string? value, string path, ICollection<ConnectorReleaseSetResolutionError> errors)
    {
        if (!ConnectorReleaseSetSyntax.IsStableIdentifier(value))
            AddError(errors, "invalid_identifier", path, "Value must be a non-empty ASCII identifier.");
    }

    private static void RequirePackageId(string? value, string path, ICollection<ConnectorReleaseSetResolutionError> errors)
    {
        if (!ConnectorReleaseSetSyntax.IsPackageId(value))
            AddError(errors, "invalid_package_id", path, "Package ID is invalid.");
    }

    private static void RequireVersion(string? value, string path, ICollection<ConnectorReleaseSetResolutionError> errors)
    {
        if (!ConnectorSemanticVersion.TryParse(value, out _))
            AddError(errors, "invalid_version", path, "Value must be an exact semantic version.");
    }

    /// <summary>
    /// A failed result always carries a null release set.
    /// </summary>
    private static ConnectorReleaseSetResolutionResult Failed(
        IReadOnlyList<ConnectorReleaseSetResolutionError> errors) => new(null, errors);

    private static void AddError(ICollection<ConnectorReleaseSetResolutionError> errors, string code, string path, string message)
        => errors.Add(new ConnectorReleaseSetResolutionError(code, path, message));

    /// <summary>
    /// The post-resolution state of one instance. Artifact is set only when its family changes
    /// version, and Sha256 and Manifest then come from that artifact.
    /// </summary>
    private sealed record DesiredConnector(
        ConnectorInstalledPackage Installed,
        string PackageId,
        string Version,
        string Sha256,
        ConnectorManifest Manifest,
        ConnectorPackageArtifact? Artifact)
    {
        /// <summary>
        /// The key under which the instance appears in desired and in installedByInstance.
        /// </summary>
        public string InstanceId => Installed.ConnectorInstanceId;
    }

    /// <summary>
    /// All bindings between one unordered package pair, with the direction taken from the first
    /// binding.
    /// </summary>
    private sealed record PackageRelationship(
        string Key,
        string ProviderPackageId,
        string ConsumerPackageId,
        IReadOnlyList<ConnectorPackageVersionBinding> Bindings)
    {
        /// <summary>
        /// Case-insensitive test of whether either side is the given family, used to filter the
        /// walk's relationships.
        /// </summary>
        public bool Involves(string packageId)
            => string.Equals(ProviderPackageId, packageId, StringComparison.OrdinalIgnoreCase)
                || string.Equals(ConsumerPackageId, packageId, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Returns the provider for any ID that is not the provider, so callers pass only a family
        /// this relationship involves.
        /// </summary>
        public string OtherPackage(string packageId)
            => string.Equals(ProviderPackageId, packageId, StringComparison.OrdinalIgnoreCase)
                ? ConsumerPackageId : ProviderPackageId;

        /// <summary>
        /// Reads the version on the given family's side of a binding, with the same provider-first
        /// rule as OtherPackage.
        /// </summary>
        public string VersionFor(ConnectorPackageVersionBinding binding, string packageId)
            => string.Equals(ProviderPackageId, packageId, StringComparison.OrdinalIgnoreCase)
                ? binding.ProviderVersion : binding.ConsumerVersion;
    }

    /// <summary>
    /// An action still being merged for one unchanged consumer instance; ProviderPackageIds and
    /// Reasons grow as more bindings apply.
    /// </summary>
    private sealed record PendingRuntimeAction(
        string ConsumerInstanceId,
        string ConsumerPackageId,
        IReadOnlyList<string> ProviderPackageIds,
        ConnectorDependentActionKind Action,
        IReadOnlyList<string> Reasons);

    /// <summary>
    /// A provider→consumer pair at selected versions declared by manifests, with the path where it
    /// was first found.
    /// </summary>
    private sealed record RequiredManifestRelationship(
        string ProviderPackageId,
        string ProviderVersion,
        string ConsumerPackageId,
        string ConsumerVersion,
        string Path);

    /// <summary>
    /// A node in the activation ordering; RuntimeAction is null for activation steps and set for
    /// runtime-action steps.
    /// </summary>
    private sealed record ActivationStep(string Key, string ConnectorInstanceId, PendingRuntimeAction? RuntimeAction);
}
