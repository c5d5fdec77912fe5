/*
 * Checks a published connector release set against the current agent and the artifacts staged on
 * it before the set may be used. Validate first runs ValidateStructure and its section helpers,
 * which all append coded errors with JSON-style paths to one shared list; any structural error
 * ends validation there. It then compares the set's identity fields with the agent, indexes the
 * staged artifacts, matches every required artifact exactly and recomputes the graph hash. Only
 * when all of that passes does it rerun ConnectorReleaseSetResolver on the verified artifacts and
 * require the reproduced graph hash to equal the published one. Problems are collected rather than
 * thrown, except for null arguments.
 */
using SolleVia.DataAgent.ConnectorContracts.Manifest;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolleVia.DataAgent.UpgradeGraph;

/// <summary>
/// Stateless; the only state the methods share is the error list that Validate creates and passes
/// down to each helper.
/// </summary>
public static class ConnectorReleaseSetValidator {
    /// <summary>
    /// The returned result carries every error gathered across all stages, including any the
    /// resolver reports.
    /// </summary>
    public static ConnectorReleaseSetValidationResult Validate(
        ConnectorReleaseSet releaseSet,
        ConnectorReleaseSetResolutionRequest currentAgent,
        IReadOnlyList<ConnectorStagedArtifact> stagedArtifacts) {
        // Null arguments throw instead of becoming coded errors, because nothing could be reported
        // against a missing input.
        ArgumentNullException.ThrowIfNull(releaseSet);
        ArgumentNullException.ThrowIfNull(currentAgent);
        ArgumentNullException.ThrowIfNull(stagedArtifacts);

        // Structural errors short-circuit because later steps read Root, Artifacts and GraphHash
        // directly, and ValidateStructure is what guarantees those are present and well formed.
        List<ConnectorReleaseSetResolutionError> errors = [];
        ValidateStructure(releaseSet, errors);
        if (errors.Count > 0)
            return new ConnectorReleaseSetValidationResult(errors);
        // Exact string match, so "1.0" or "1.1.0-beta" is rejected here even if ValidateStructure
        // accepted its schema URI.
        if (releaseSet.SchemaVersion is not "1.0.0" and not "1.1.0")
            AddError(errors, "unsupported_release_set_schema", "schemaVersion", "Release-set schema is not supported.");
        // Each identity field is compared ordinally and case-sensitively and reported on its own,
        // so one call can return several mismatches at once.
        if (!string.Equals(releaseSet.AgentId, currentAgent.AgentId, StringComparison.Ordinal))
            AddError(errors, "wrong_target_agent", "agentId", "Release set targets a different agent.");
        if (!string.Equals(releaseSet.ConfigurationRevision, currentAgent.ConfigurationRevision, StringComparison.Ordinal))
            AddError(errors, "stale_configuration_revision", "configurationRevision", "Agent configuration changed after release-set resolution.");
        if (!string.Equals(releaseSet.HostApiVersion, currentAgent.HostApiVersion, StringComparison.Ordinal))
            AddError(errors, "host_contract_changed", "hostApiVersion", "Host API version changed after release-set resolution.");
        if (!string.Equals(releaseSet.ContractsVersion, currentAgent.ContractsVersion, StringComparison.Ordinal))
            AddError(errors, "host_contract_changed", "contractsVersion", "Contracts version changed after release-set resolution.");

        // Keys come from ArtifactKey, so package ids match case-insensitively while versions must
        // match exactly.
        Dictionary<string, ConnectorStagedArtifact> staged = new(StringComparer.Ordinal);
        foreach (ConnectorStagedArtifact artifact in stagedArtifacts) {
            // A malformed staged artifact is never indexed, so a release-set artifact that points
            // to it also gets artifact_not_staged below. The hash syntax check passes true here,
            // unlike the false used for release-set fields.
            if (artifact is null || !ConnectorReleaseSetSyntax.IsPackageId(artifact.PackageId) ||
                !ConnectorSemanticVersion.TryParse(artifact.Version, out _) ||
                !ConnectorReleaseSetSyntax.IsSha256(artifact.Sha256, true) || artifact.SizeBytes <= 0 || artifact.Manifest is null ||
                artifact.BundledDependencies is null || artifact.BundledDependencies.Any(dependency => dependency is null ||
                    !ConnectorReleaseSetSyntax.IsPackageId(dependency.PackageId) ||
                    !ConnectorSemanticVersion.TryParse(dependency.Version, out _)))
                AddError(errors, "invalid_staged_artifact", "stagedArtifacts", "Staged artifact metadata is invalid.");
            else if (!staged.TryAdd(ArtifactKey(artifact.PackageId, artifact.Version), artifact))
                AddError(errors, "duplicate_staged_artifact", "stagedArtifacts", "A staged artifact is listed more than once.");
        }
        // Filled only with artifacts that pass every check below; these are the only artifacts the
        // resolver is given later.
        List<ConnectorPackageArtifact> selectedArtifacts = [];
        foreach (ConnectorReleaseSetArtifact required in releaseSet.Artifacts) {
            // The path names the artifact by package@version instead of by index, since the order
            // of staged artifacts differs from the order of release-set artifacts.
            string path = $"artifacts[{required.PackageId}@{required.Version}]";
            // The checks form an else-if chain, so each artifact reports only its first failure:
            // not staged, then not verified, then identity, then dependency closure.
            if (!staged.TryGetValue(ArtifactKey(required.PackageId, required.Version), out ConnectorStagedArtifact? artifact))
                AddError(errors, "artifact_not_staged", path, "Required exact artifact is not staged.");
            else if (!artifact.ChecksumVerified || !artifact.ArchiveValidated)
                AddError(errors, "artifact_not_verified", path, "Staged artifact checksum and archive must be verified.");
            else if (!string.Equals(required.Sha256, artifact.Sha256, StringComparison.OrdinalIgnoreCase) ||
                required.SizeBytes != artifact.SizeBytes)
                AddError(errors, "artifact_identity_mismatch", path, "Staged artifact does not match the release-set identity.");
            else if (!BundledDependenciesMatch(required.BundledDependencies, artifact.BundledDependencies))
                AddError(errors, "artifact_dependency_mismatch", path + ".bundledDependencies", "Staged private dependency closure does not match the release set.");
            else selectedArtifacts.Add(new ConnectorPackageArtifact {
                PackageId = required.PackageId,
                Version = required.Version,
                Sha256 = required.Sha256,
                SizeBytes = required.SizeBytes,
                ArtifactUri = required.ArtifactUri,
                Manifest = artifact.Manifest,
                BundledDependencies = artifact.BundledDependencies.ToArray()
            });
        }
        // Recomputing the hash over the whole set catches any content that changed after the hash
        // was written, and it still runs when artifact errors were found so that all problems are
        // reported together.
        if (!string.Equals(ConnectorReleaseSetHasher.Compute(releaseSet), releaseSet.GraphHash, StringComparison.Ordinal))
            AddError(errors, "graph_hash_mismatch", "graphHash", "Release-set contents do not match its graph hash.");
        // Resolution is skipped on any error, because the resolver would otherwise run on an
        // incomplete selectedArtifacts list.
        if (errors.Count > 0) return new ConnectorReleaseSetValidationResult(errors);

        // The with expression copies the agent request, so currentAgent stays unchanged. The copy
        // is retargeted to the set's id, timestamp and root target and may only use the verified
        // artifacts.
        ConnectorReleaseSetResolutionResult resolution = ConnectorReleaseSetResolver.Resolve(currentAgent with {
            ReleaseSetId = releaseSet.ReleaseSetId,
            CreatedAt = releaseSet.CreatedAt,
            TargetPackageId = releaseSet.Root.PackageId,
            TargetVersion = releaseSet.Root.ToVersion,
            AvailableArtifacts = selectedArtifacts
        });
        // Resolver errors are copied over with their own codes and paths, so callers see them
        // alongside the validator's codes.
        foreach (ConnectorReleaseSetResolutionError error in resolution.Errors) {
            AddError(errors, error.Code, error.Path, error.Message);
        }
        // When the resolver produces no release set, its errors stand alone and no hash comparison
        // is made.
        if (resolution.ReleaseSet is not null &&
            !string.Equals(resolution.ReleaseSet.GraphHash, releaseSet.GraphHash, StringComparison.Ordinal))
            AddError(errors, "dependency_graph_mismatch", "graphHash",
                "Agent-side resolution does not reproduce the published release set.");

        return new ConnectorReleaseSetValidationResult(errors);
    }

    /// <summary>
    /// Every section is checked even after earlier failures, so one pass reports all structural
    /// problems.
    /// </summary>
    private static void ValidateStructure(
        ConnectorReleaseSet releaseSet,
        ICollection<ConnectorReleaseSetResolutionError> errors) {
        // The schema URI is optional. Any SchemaVersion other than "1.1.0" expects the 1.0.0 URN,
        // so an unknown version with that URN passes here and is caught by the check in Validate.
        if (releaseSet.SchemaUri is not null &&
            releaseSet.SchemaUri != (releaseSet.SchemaVersion == "1.1.0"
                ? "urn:sollevia:data-agent:connector-release-set:1.1.0"
                : "urn:sollevia:data-agent:connector-release-set:1.0.0"))
            AddError(errors, "invalid_schema_uri", "$schema", "Release-set schema URI is not recognized.");
        RequireStableIdentifier(releaseSet.ReleaseSetId, "releaseSetId", errors);
        RequireStableIdentifier(releaseSet.AgentId, "agentId", errors);
        RequireStableIdentifier(releaseSet.ConfigurationRevision, "configurationRevision", errors);
        RequireVersion(releaseSet.HostApiVersion, "hostApiVersion", errors);
        RequireVersion(releaseSet.ContractsVersion, "contractsVersion", errors);
        // An unset timestamp still holds the type's default value, which is treated as missing.
        if (releaseSet.CreatedAt == default)
            AddError(errors, "invalid_created_at", "createdAt", "Release-set creation time is required.");
        // A null root produces one error and skips its field checks, which would otherwise
        // dereference null.
        if (releaseSet.Root is null)
            AddError(errors, "invalid_release_set", "root", "Release-set root is required.");
        else {
            RequirePackageId(releaseSet.Root.PackageId, "root.packageId", errors);
            RequireVersion(releaseSet.Root.FromVersion, "root.fromVersion", errors);
            RequireVersion(releaseSet.Root.ToVersion, "root.toVersion", errors);
        }
        ValidateArtifacts(releaseSet.Artifacts, errors);
        ValidateActivations(releaseSet.Activations, errors);
        ValidateVersionBindings(releaseSet.VersionBindings, errors);
        ValidateRuntimeActions(releaseSet.RuntimeActions, errors);
        ValidateTargetGraph(releaseSet.TargetGraph, errors);
        // A null consumer list is checked as empty here; whether a list should be present at all
        // is decided just below.
        ConnectorHostConsumerValidation.Validate(releaseSet.HostConsumers ?? [], errors);
        // Schema 1.1.0 requires a nonempty list, and every other version must leave it null. An
        // empty list under 1.0.0 is therefore still an error.
        if ((releaseSet.HostConsumers is not null && releaseSet.SchemaVersion != "1.1.0") ||
            (releaseSet.SchemaVersion == "1.1.0" && (releaseSet.HostConsumers?.Count ?? 0) == 0))
            AddError(errors, "invalid_host_consumer_schema", "hostConsumers", "Only schema 1.1 declares a nonempty host-consumer graph.");
        // Rejects numeric values cast into the enum that name no defined member.
        if (!Enum.IsDefined(releaseSet.FailurePolicy))
            AddError(errors, "invalid_failure_policy", "failurePolicy", "Release-set failure policy is not supported.");
        if (!ConnectorReleaseSetSyntax.IsSha256(releaseSet.GraphHash, false))
            AddError(errors, "invalid_graph_hash", "graphHash", "Graph hash must be lowercase SHA-256.");
        // Runs even when sections are null, because ValidateOrder substitutes empty lists.
        ValidateOrder(releaseSet, errors);
    }

    /// <summary>
    /// Unlike activations, bindings and runtime actions, artifacts must be non-null and nonempty.
    /// </summary>
    private static void ValidateArtifacts(
        IReadOnlyList<ConnectorReleaseSetArtifact> artifacts,
        ICollection<ConnectorReleaseSetResolutionError> errors) {
        if (artifacts is null || artifacts.Count == 0)
            AddError(errors, "invalid_release_set", "artifacts", "At least one exact artifact is required.");
        else {
            // Ordinal comparison is enough here because ArtifactKey already upper-cases package
            // ids.
            HashSet<string> identities = new(StringComparer.Ordinal);
            for (int i = 0; i < artifacts.Count; i++) {
                ConnectorReleaseSetArtifact? artifact = artifacts[i];
                string path = $"artifacts[{i}]";
                if (artifact is null)
                    AddError(errors, "invalid_release_set", path, "Artifact cannot be null.");
                else {
                    // Validity is computed separately so that duplicate detection runs only on
                    // well-formed identities; ArtifactKey would throw on a null package id.
                    bool validPackageId = ConnectorReleaseSetSyntax.IsPackageId(artifact.PackageId);
                    bool validVersion = ConnectorSemanticVersion.TryParse(artifact.Version, out _);
                    // These helpers add their own specific errors, so a bad package id shows up as
                    // invalid_package_id, not invalid_artifact.
                    RequirePackageId(artifact.PackageId, path + ".packageId", errors);
                    RequireVersion(artifact.Version, path + ".version", errors);
                    // Only the release set's hash must pass the strict syntax check (false), as
                    // opposed to the looser check used for staged artifacts.
                    if (!ConnectorReleaseSetSyntax.IsSha256(artifact.Sha256, false) || artifact.SizeBytes <= 0 ||
                        string.IsNullOrWhiteSpace(artifact.ArtifactUri) || artifact.BundledDependencies is null ||
                        artifact.BundledDependencies.Any(dependency => dependency is null ||
                            !ConnectorReleaseSetSyntax.IsPackageId(dependency.PackageId) ||
                            !ConnectorSemanticVersion.TryParse(dependency.Version, out _)))
                        AddError(errors, "invalid_artifact", path, "Artifact metadata is incomplete or invalid.");
                    if (validPackageId && validVersion &&
                        !identities.Add(ArtifactKey(artifact.PackageId, artifact.Version)))
                        AddError(errors, "duplicate_artifact", path, "Artifact identity is listed more than once.");
                }
            }
        }
    }

    /// <summary>
    /// A null list is rejected, but an empty one is allowed.
    /// </summary>
    private static void ValidateActivations(
        IReadOnlyList<ConnectorReleaseSetActivation> activations,
        ICollection<ConnectorReleaseSetResolutionError> errors) {
        if (activations is null)
            AddError(errors, "invalid_release_set", "activations", "Activations are required.");
        else {
            // Instance ids that differ only in case count as the same instance.
            HashSet<string> identities = new(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < activations.Count; i++) {
                ConnectorReleaseSetActivation? activation = activations[i];
                string path = $"activations[{i}]";
                if (activation is null)
                    AddError(errors, "invalid_release_set", path, "Activation cannot be null.");
                else {
                    RequireStableIdentifier(activation.ConnectorInstanceId, path + ".connectorInstanceId", errors);
                    RequirePackageId(activation.PackageId, path + ".packageId", errors);
                    RequireVersion(activation.Version, path + ".version", errors);
                    RequireVersion(activation.PreviousVersion, path + ".previousVersion", errors);
                    RequireStableIdentifier(activation.PreviousGenerationId, path + ".previousGenerationId", errors);
                    // Zero and negative order values are rejected; whether order values are unique
                    // is checked separately in ValidateOrder.
                    if (!ConnectorReleaseSetSyntax.IsSha256(activation.Sha256, false) || !ConnectorReleaseSetSyntax.IsSha256(activation.PreviousSha256, false) ||
                        activation.Reasons is null || activation.Reasons.Count == 0 || activation.Reasons.Any(string.IsNullOrWhiteSpace) ||
                        activation.ActivationOrder <= 0 || activation.RollbackOrder <= 0)
                        AddError(errors, "invalid_activation", path, "Activation identity, reasons, or ordering are invalid.");
                    // Drain requires a policy with defined enum values and a timeout of at least
                    // 1800 seconds (30 minutes); Cutover must have no policy. Any other defined
                    // strategy is unconstrained here.
                    if (!Enum.IsDefined(activation.UpgradeStrategy) ||
                        (activation.UpgradeStrategy == ConnectorUpgradeStrategy.Drain &&
                            (activation.DrainPolicy is null || activation.DrainPolicy.TimeoutSeconds < 1800 ||
                             !Enum.IsDefined(activation.DrainPolicy.NewWorkCutoverCondition) || !Enum.IsDefined(activation.DrainPolicy.CompletionCondition) ||
                             !Enum.IsDefined(activation.DrainPolicy.TimeoutAction))) ||
                        (activation.UpgradeStrategy == ConnectorUpgradeStrategy.Cutover && activation.DrainPolicy is not null))
                        AddError(errors, "invalid_activation", path + ".drainPolicy", "Activation drain policy does not match the upgrade strategy or 30-minute minimum.");
                    // A null instance id is also added to the set, so a second null counts as a
                    // duplicate as well as an invalid identifier.
                    if (!identities.Add(activation.ConnectorInstanceId))
                        AddError(errors, "duplicate_activation", path, "Connector instance has more than one activation.");
                }
            }
        }
    }

    /// <summary>
    /// A null list is rejected, but an empty one is allowed.
    /// </summary>
    private static void ValidateVersionBindings(
        IReadOnlyList<ConnectorReleaseSetVersionBinding> bindings,
        ICollection<ConnectorReleaseSetResolutionError> errors) {
        if (bindings is null)
            AddError(errors, "invalid_release_set", "versionBindings", "Version bindings are required.");
        else {
            HashSet<string> identities = new(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < bindings.Count; i++) {
                ConnectorReleaseSetVersionBinding? binding = bindings[i];
                string path = $"versionBindings[{i}]";
                if (binding is null)
                    AddError(errors, "invalid_release_set", path, "Version binding cannot be null.");
                else {
                    RequirePackageId(binding.ProviderPackageId, path + ".providerPackageId", errors);
                    RequireVersion(binding.ProviderVersion, path + ".providerVersion", errors);
                    RequirePackageId(binding.ConsumerPackageId, path + ".consumerPackageId", errors);
                    RequireVersion(binding.ConsumerVersion, path + ".consumerVersion", errors);
                    // Provider and consumer must be different packages, compared without regard to
                    // case.
                    if (!Enum.IsDefined(binding.UnchangedConsumerAction) || string.IsNullOrWhiteSpace(binding.Reason) ||
                        string.Equals(binding.ProviderPackageId, binding.ConsumerPackageId, StringComparison.OrdinalIgnoreCase))
                        AddError(errors, "invalid_version_binding", path, "Version binding packages, action, or reason are invalid.");
                    // The key keeps direction, so A→B and B→A are distinct bindings. The set
                    // ignores case, so "A"→"B" and "a"→"b" collide.
                    string key = binding.ProviderPackageId + "\u001F" + binding.ConsumerPackageId;
                    if (!identities.Add(key))
                        AddError(errors, "duplicate_version_binding", path, "A resolved package relationship is listed more than once.");
                }
            }
        }
    }

    /// <summary>
    /// A null list is rejected, but an empty one is allowed.
    /// </summary>
    private static void ValidateRuntimeActions(
        IReadOnlyList<ConnectorReleaseSetRuntimeAction> actions,
        ICollection<ConnectorReleaseSetResolutionError> errors) {
        if (actions is null)
            AddError(errors, "invalid_release_set", "runtimeActions", "Runtime actions are required.");
        else {
            HashSet<string> identities = new(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < actions.Count; i++) {
                ConnectorReleaseSetRuntimeAction? action = actions[i];
                string path = $"runtimeActions[{i}]";
                if (action is null)
                    AddError(errors, "invalid_release_set", path, "Runtime action cannot be null.");
                else {
                    RequireStableIdentifier(action.ConsumerInstanceId, path + ".consumerInstanceId", errors);
                    RequirePackageId(action.ConsumerPackageId, path + ".consumerPackageId", errors);
                    // Providers must be nonempty, well formed and unique ignoring case. Unchanged
                    // must roll back with None, and TargetedRestart with
                    // TargetedRestartOnPreviousPackageGraph. No rollback pairing is enforced for
                    // other action kinds.
                    if (action.ProviderPackageIds is null || action.ProviderPackageIds.Count == 0 ||
                        action.ProviderPackageIds.Any(packageId => !ConnectorReleaseSetSyntax.IsPackageId(packageId)) ||
                        action.ProviderPackageIds.Distinct(StringComparer.OrdinalIgnoreCase).Count() != action.ProviderPackageIds.Count ||
                        !Enum.IsDefined(action.Action) ||
                        !Enum.IsDefined(action.OldGenerationReleaseCondition) ||
                        !Enum.IsDefined(action.RollbackAction) ||
                        string.IsNullOrWhiteSpace(action.Reason) || action.ActivationOrder <= 0 || action.RollbackOrder <= 0 ||
                        (action.Action == ConnectorDependentActionKind.Unchanged &&
                            action.RollbackAction != ConnectorRuntimeRollbackAction.None) ||
                        (action.Action == ConnectorDependentActionKind.TargetedRestart &&
                            action.RollbackAction != ConnectorRuntimeRollbackAction.TargetedRestartOnPreviousPackageGraph))
                        AddError(errors, "invalid_runtime_action", path, "Runtime action identity, behavior, or ordering are invalid.");
                    // One runtime action per consumer instance, compared without regard to case.
                    if (!identities.Add(action.ConsumerInstanceId))
                        AddError(errors, "duplicate_runtime_action", path, "Consumer instance has more than one runtime action.");
                }
            }
        }
    }

    /// <summary>
    /// The graph must be non-null and nonempty.
    /// </summary>
    private static void ValidateTargetGraph(
        IReadOnlyList<ConnectorReleaseGraphNode> graph,
        ICollection<ConnectorReleaseSetResolutionError> errors) {
        if (graph is null || graph.Count == 0)
            AddError(errors, "invalid_release_set", "targetGraph", "Exact target graph is required.");
        else {
            HashSet<string> instances = new(StringComparer.OrdinalIgnoreCase);
            // Paths here have no index, so errors on different nodes share the same path.
            foreach (ConnectorReleaseGraphNode? node in graph) {
                if (node is null)
                    AddError(errors, "invalid_release_set", "targetGraph", "Target graph node cannot be null.");
                else {
                    RequireStableIdentifier(node.ConnectorInstanceId, "targetGraph.connectorInstanceId", errors);
                    RequirePackageId(node.PackageId, "targetGraph.packageId", errors);
                    RequireVersion(node.Version, "targetGraph.version", errors);
                    // A bad checksum and a repeated instance id both produce the same
                    // invalid_graph_node error.
                    if (!ConnectorReleaseSetSyntax.IsSha256(node.Sha256, false) || !instances.Add(node.ConnectorInstanceId))
                        AddError(errors, "invalid_graph_node", "targetGraph", "Target graph identity or checksum is invalid.");
                }
            }
            // Null nodes are skipped, and nodes are grouped by package id ignoring case. Each
            // family must share one version (exact match) and one hash (case ignored). For
            // example, instances of pkg.a at 1.0.0 and 1.1.0 fail.
            foreach (IGrouping<string, ConnectorReleaseGraphNode> family in graph
                .Where(node => node is not null)
                .GroupBy(node => node!.PackageId, StringComparer.OrdinalIgnoreCase)) {
                if (family.Select(node => node.Version).Distinct(StringComparer.Ordinal).Count() != 1 ||
                    family.Select(node => node.Sha256).Distinct(StringComparer.OrdinalIgnoreCase).Count() != 1)
                    AddError(errors, "mixed_package_family_versions", "targetGraph", "A target graph cannot contain mixed versions of one package family.");
            }
        }
    }

    /// <summary>
    /// Activations and runtime actions share one order space. An activation with ActivationOrder 2
    /// and a runtime action with ActivationOrder 2 conflict, while rollback orders are checked as a
    /// separate space.
    /// </summary>
    private static void ValidateOrder(ConnectorReleaseSet releaseSet,
        ICollection<ConnectorReleaseSetResolutionError> errors) {
        // OfType drops null entries, which were already reported by the section validators.
        int[] activationOrder = (releaseSet.Activations ?? []).OfType<ConnectorReleaseSetActivation>()
            .Select(item => item.ActivationOrder).Concat((releaseSet.RuntimeActions ?? []).OfType<ConnectorReleaseSetRuntimeAction>().Select(item => item.ActivationOrder))
            .ToArray();
        int[] rollbackOrder = (releaseSet.Activations ?? []).OfType<ConnectorReleaseSetActivation>()
            .Select(item => item.RollbackOrder).Concat((releaseSet.RuntimeActions ?? []).OfType<ConnectorReleaseSetRuntimeAction>().Select(item => item.RollbackOrder))
            .ToArray();
        // Non-positive values still count here, so two zeros add a duplicate_execution_order error
        // on top of the earlier invalid-ordering error.
        if (activationOrder.Distinct().Count() != activationOrder.Length ||
            rollbackOrder.Distinct().Count() != rollbackOrder.Length)
            AddError(errors, "duplicate_execution_order", "activations",
                "Activation and rollback order values must be unique.");
    }

    /// <summary>
    /// Both sides are mapped to keys and sorted, so list order does not matter but repeats do:
    /// [a@1, a@1] does not match [a@1]. Callers have already rejected null lists and null entries.
    /// </summary>
    private static bool BundledDependenciesMatch(
        IReadOnlyList<ConnectorBundledDependency> expected,
        IReadOnlyList<ConnectorBundledDependency> actual) =>
        expected.Select(item => ArtifactKey(item.PackageId, item.Version)).Order(StringComparer.Ordinal)
            .SequenceEqual(actual.Select(item => ArtifactKey(item.PackageId, item.Version)).Order(StringComparer.Ordinal), StringComparer.Ordinal);

    /// <summary>
    /// For package "Pkg.A" at version "1.2.0", the key is "PKG.A" + U+001F + "1.2.0". The separator
    /// keeps id/version boundaries from merging.
    /// </summary>
    private static string ArtifactKey(string packageId, string version) => packageId.ToUpperInvariant() + "\u001F" + version;

    /// <summary>
    /// Each Require helper adds at most one error and never stops the caller's other checks.
    /// </summary>
    private static void RequireStableIdentifier(string? value, string path,
        ICollection<ConnectorReleaseSetResolutionError> errors) {
        if (!ConnectorReleaseSetSyntax.IsStableIdentifier(value))
            AddError(errors, "invalid_identifier", path, "Value must be a non-empty ASCII identifier.");
    }
    private static void RequirePackageId(string? value, string path,
        ICollection<ConnectorReleaseSetResolutionError> errors) {
        if (!ConnectorReleaseSetSyntax.IsPackageId(value)) AddError(errors, "invalid_package_id", path, "Package ID is invalid.");
    }
    private static void RequireVersion(string? value, string path,
        ICollection<ConnectorReleaseSetResolutionError> errors) {
        if (!ConnectorSemanticVersion.TryParse(value, out _)) AddError(errors, "invalid_version", path, "Value must be an exact semantic version.");
    }
    /// <summary>
    /// Every error in the validator goes through this method, so the error shape is defined in one
    /// place.
    /// </summary>
    private static void AddError(ICollection<ConnectorReleaseSetResolutionError> errors, string code, string path,
        string message) => errors.Add(new ConnectorReleaseSetResolutionError(code, path, message));
}
