using SolleVia.DataAgent.ConnectorContracts;
using SolleVia.DataAgent.ConnectorContracts.Manifest;
using SolleVia.DataAgent.UpgradeGraph;
using Xunit;

namespace ObmeNo.Tests.Contracts;

public class UpgradeGraphTests
{
    internal const string Sipy = "sollevia.connector.sipy";
    private const string Location = "sollevia.connector.location";

    internal static ConnectorManifest Manifest(string packageId, string version) => new()
    {
        SchemaVersion = "1.0.0",
        PackageId = packageId,
        PackageVersion = version,
        ConnectorType = "SIPY_AUDIO",
        EntryAssembly = "Connector.dll",
        EntryType = "Connector.Plugin",
        HostApi = new ConnectorVersionRange("2.0.0", "3.0.0"),
        Configuration = [],
        SharedAssemblies = [new() { Name = ConnectorManifestSchema.ContractsAssemblyName, VersionRange = new("1.0.0") }],
        Upgrade = new() { Strategy = ConnectorUpgradeStrategy.Cutover },
        DataCompatibility = new() { SchemaVersion = "1.0.0", ReadableSchemaVersions = new("1.0.0", "2.0.0") },
        Rollback = new() { Supported = true, CompatiblePackageVersions = new("1.0.0", "2.0.0") }
    };

    internal static readonly Dictionary<string, string> HostShared = new() { [ConnectorManifestSchema.ContractsAssemblyName] = "1.0.0" };

    private static ConnectorInstalledPackage Installed(string instance, string packageId, char hash) => new()
    {
        ConnectorInstanceId = instance,
        PackageId = packageId,
        Version = "1.0.0",
        Sha256 = new string(hash, 64),
        Manifest = Manifest(packageId, "1.0.0"),
        ActiveGenerationId = instance + "-gen1"
    };

    private static ConnectorReleaseSetResolutionRequest Request(ConnectorManifest candidate) => new()
    {
        ReleaseSetId = "rs-1",
        AgentId = "agent-1",
        ConfigurationRevision = "rev-1",
        HostApiVersion = "2.0.0",
        ContractsVersion = "1.0.0",
        CreatedAt = new DateTimeOffset(2026, 1, 1, 0, 0, 0, TimeSpan.Zero),
        TargetPackageId = Sipy,
        TargetVersion = "1.1.0",
        SharedAssemblies = HostShared,
        InstalledPackages = [Installed("sipy-1", Sipy, 'a'), Installed("location-1", Location, 'c')],
        AvailableArtifacts =
        [
            new() { PackageId = Sipy, Version = "1.1.0", Sha256 = new string('b', 64), SizeBytes = 10, ArtifactUri = "https://127.0.0.1/sipy.zip", Manifest = candidate }
        ],
        VersionBindings =
        [
            new() { ProviderPackageId = Sipy, ProviderVersion = "1.1.0", ConsumerPackageId = Location, ConsumerVersion = "1.0.0", UnchangedConsumerAction = ConnectorDependentActionKind.TargetedRestart, Reason = "Location binds to SIPY." }
        ]
    };

    [Fact]
    public void ResolvedReleaseSetPassesAgentSideValidation()
    {
        var request = Request(Manifest(Sipy, "1.1.0"));
        var resolution = ConnectorReleaseSetResolver.Resolve(request);
        Assert.True(resolution.IsValid, string.Join("; ", resolution.Errors.Select(e => e.Code)));
        var releaseSet = resolution.ReleaseSet;
        Assert.Equal("1.0.0", Assert.Single(releaseSet.Activations).PreviousVersion);
        Assert.Equal(ConnectorRuntimeRollbackAction.TargetedRestartOnPreviousPackageGraph, Assert.Single(releaseSet.RuntimeActions).RollbackAction);

        var artifact = request.AvailableArtifacts[0];
        var staged = new ConnectorStagedArtifact
        {
            PackageId = artifact.PackageId, Version = artifact.Version, Sha256 = artifact.Sha256, SizeBytes = artifact.SizeBytes,
            Manifest = artifact.Manifest, BundledDependencies = [], ChecksumVerified = true, ArchiveValidated = true
        };
        var validation = ConnectorReleaseSetValidator.Validate(releaseSet, request, [staged]);
        Assert.True(validation.IsReadyForActivation, string.Join("; ", validation.Errors.Select(e => e.Code)));
    }

    public static TheoryData<string, string, string> Refusals => new()
    {
        // The candidate needs a capability nothing on the agent provides.
        { "capability", "missing_capability", "connectors[sipy-1].requires[0]" },
        // The candidate's host API range excludes the running host.
        { "hostApi", "full_agent_upgrade_required", "packages[sollevia.connector.sipy].hostApi" },
    };

    [Theory]
    [MemberData(nameof(Refusals))]
    public void CandidateIsRefused(string change, string code, string path)
    {
        var candidate = Manifest(Sipy, "1.1.0");
        candidate = change == "capability"
            ? candidate with { Requires = [new() { Name = "siprec.media-source", VersionRange = new("1.0.0", "2.0.0") }] }
            : candidate with { HostApi = new ConnectorVersionRange("3.0.0") };

        var resolution = ConnectorReleaseSetResolver.Resolve(Request(candidate));

        Assert.False(resolution.IsValid);
        var error = Assert.Single(resolution.Errors);
        Assert.Equal((code, path), (error.Code, error.Path));
    }
}
