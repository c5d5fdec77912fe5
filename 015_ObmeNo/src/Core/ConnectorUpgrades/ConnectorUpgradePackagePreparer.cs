using ObmeNo.Core.ConnectorPlugins;
using SolleVia.DataAgent.ConnectorContracts.Manifest;
using SolleVia.DataAgent.UpgradeGraph;

namespace ObmeNo.Core.ConnectorUpgrades;

/// <summary>
/// Stages every artifact of a release set, validates the set against the current agent and the
/// staged artifacts, preflights each activated instance, and records the candidates durably as
/// staged so a restart keeps CurrentKnownGood until the coordinator commits.
/// </summary>
internal sealed class ConnectorUpgradePackagePreparer(
    ConnectorPackageSelectionStore selectionStore,
    ConnectorArtifactStager stager) : IConnectorUpgradePackagePreparer
{
    public async Task<ConnectorUpgradePackagePreparationResult> PrepareAsync(
        ConnectorUpgradePackagePreparationRequest request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        var releaseSet = request.ReleaseSet;
        var errors = new List<ConnectorUpgradePackagePreparationError>();
        var staged = new List<(ConnectorReleaseSetArtifact Artifact, ConnectorArtifactStageResult Result)>();
        foreach (var artifact in releaseSet.Artifacts)
        {
            if (!Uri.TryCreate(artifact.ArtifactUri, UriKind.Absolute, out var uri))
            {
                errors.Add(new("artifact_uri_invalid", "artifactUri", "The artifact URI is not absolute.", artifact.PackageId));
                continue;
            }
            var result = await stager.StageSignedAsync(artifact, request.StagingRoot, uri, cancellationToken).ConfigureAwait(false);
            if (!result.IsSuccess)
            {
                errors.AddRange(result.Errors.Select(error => new ConnectorUpgradePackagePreparationError(
                    error.Code, error.Path ?? "artifact", error.Message, artifact.PackageId)));
                continue;
            }
            staged.Add((artifact, result));
        }
        if (errors.Count == 0)
        {
            var validation = ConnectorReleaseSetValidator.Validate(
                releaseSet, request.CurrentAgent, staged.Select(static item => item.Result.Artifact!).ToArray());
            errors.AddRange(validation.Errors.Select(static error =>
                new ConnectorUpgradePackagePreparationError(error.Code, error.Path, error.Message)));
        }

        var packages = new List<ConnectorPreparedPackageSelection>();
        foreach (var (artifact, result) in errors.Count == 0 ? staged : [])
        {
            var candidate = new ConnectorSelectedPackage
            {
                Version = artifact.Version,
                Sha256 = artifact.Sha256.ToLowerInvariant(),
                PackageDirectory = selectionStore.GetRelativePackageDirectory(result.PackageDirectory!),
                ReleaseSetId = releaseSet.ReleaseSetId,
                ConfigurationRevision = releaseSet.ConfigurationRevision,
                GraphHash = releaseSet.GraphHash,
            };
            var instances = new List<ConnectorPreparedPluginInstance>();
            foreach (var activation in releaseSet.Activations.Where(item =>
                         string.Equals(item.PackageId, artifact.PackageId, StringComparison.OrdinalIgnoreCase)))
            {
                var installed = request.CurrentAgent.InstalledPackages.FirstOrDefault(item =>
                    string.Equals(item.ConnectorInstanceId, activation.ConnectorInstanceId, StringComparison.OrdinalIgnoreCase));
                var preflight = ConnectorPluginPreflight.Validate(
                    result.PackageDirectory!,
                    installed?.Configuration ?? new Dictionary<string, string>(),
                    request.AvailableCapabilities,
                    releaseSet.HostApiVersion,
                    request.CurrentAgent.SharedAssemblies);
                if (!preflight.IsValid)
                {
                    errors.AddRange(preflight.Errors.Select(error => new ConnectorUpgradePackagePreparationError(
                        error.Code, "activations", "Candidate preflight failed.", artifact.PackageId, activation.ConnectorInstanceId)));
                    continue;
                }
                instances.Add(new(activation.ConnectorInstanceId, installed?.IsEnabled ?? true, preflight.Package!));
            }
            packages.Add(new(artifact.PackageId, candidate, instances));
        }

        if (errors.Count > 0 || packages.Count == 0)
        {
            if (packages.Count == 0 && errors.Count == 0)
            {
                errors.Add(new("release_set_empty", "artifacts", "The release set stages no package."));
            }
            return new ConnectorUpgradePackagePreparationResult(
                Array.Empty<ConnectorPreparedPackageSelection>(),
                staged.Select(static item => item.Result.Artifact!).ToArray(),
                await selectionStore.LoadAsync(cancellationToken).ConfigureAwait(false),
                errors);
        }

        await selectionStore.BeginUpgradesAsync(
            packages.Select(static package => new ConnectorPackageUpgradeRequest(package.PackageId, package.CandidatePackage)).ToArray(),
            cancellationToken).ConfigureAwait(false);
        var packageIds = packages.Select(static package => package.PackageId).ToArray();
        var state = await selectionStore.MarkReleaseSetStagedAsync(releaseSet.ReleaseSetId, packageIds, cancellationToken)
            .ConfigureAwait(false);
        return new ConnectorUpgradePackagePreparationResult(
            packages,
            staged.Select(static item => item.Result.Artifact!).ToArray(),
            state,
            errors,
            new ConnectorPluginTargetInventory(
                releaseSet.ReleaseSetId,
                releaseSet.ConfigurationRevision,
                request.AvailableCapabilities,
                packages.Select(static package => new AvailableConnectorPackage(package.PackageId, package.CandidatePackage.Version)).ToArray()),
            packageIds.Select(static packageId => new ConnectorPackageReleaseCommit(packageId)).ToArray());
    }
}
