/*
 * Defines the input and outcome of resolving a connector release set. The request carries required
 * identity, version and target fields plus optional host, installed, artifact and binding
 * collections; errors hold a code, path and message; the result pairs the release set with its
 * errors.
 */
using SolleVia.DataAgent.ConnectorContracts.Manifest;

namespace SolleVia.DataAgent.UpgradeGraph;

public sealed record ConnectorReleaseSetResolutionRequest
{
    /// <summary>
    /// Optional collections default to empty arrays, so callers may omit them and readers can
    /// enumerate them without null checks.
    /// </summary>
    public IReadOnlyList<ConnectorHostConsumerBinding> HostConsumers { get; init; } =
        Array.Empty<ConnectorHostConsumerBinding>();
    /// <summary>
    /// Required members must be set in the object initializer, or creation does not compile.
    /// </summary>
    public required string ReleaseSetId { get; init; }
    public required string AgentId { get; init; }
    public required string ConfigurationRevision { get; init; }
    public required string HostApiVersion { get; init; }
    public required string ContractsVersion { get; init; }
    public required DateTimeOffset CreatedAt { get; init; }
    public required string TargetPackageId { get; init; }
    public required string TargetVersion { get; init; }
    /// <summary>
    /// Each request gets its own empty dictionary when none is supplied.
    /// </summary>
    public IReadOnlyDictionary<string, string> SharedAssemblies { get; init; }
        = new Dictionary<string, string>();
    public IReadOnlyList<AvailableConnectorPackage> HostPackages { get; init; } =
        Array.Empty<AvailableConnectorPackage>();
    public IReadOnlyList<AvailableConnectorCapability> HostCapabilities { get; init; } =
        Array.Empty<AvailableConnectorCapability>();
    public IReadOnlyList<ConnectorInstalledPackage> InstalledPackages { get; init; } =
        Array.Empty<ConnectorInstalledPackage>();
    public IReadOnlyList<ConnectorPackageArtifact> AvailableArtifacts { get; init; } =
        Array.Empty<ConnectorPackageArtifact>();
    public IReadOnlyList<ConnectorPackageVersionBinding> VersionBindings { get; init; } =
        Array.Empty<ConnectorPackageVersionBinding>();
}

public sealed record ConnectorReleaseSetResolutionError(
    string Code,
    string Path,
    string Message);

public sealed record ConnectorReleaseSetResolutionResult(
    ConnectorReleaseSet ReleaseSet,
    IReadOnlyList<ConnectorReleaseSetResolutionError> Errors)
{
    /// <summary>
    /// Holds only when a release set is present and no errors were recorded; a set with one error
    /// gives false.
    /// </summary>
    public bool IsValid => ReleaseSet is not null && Errors.Count == 0;
}
