using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using SolleVia.DataAgent.ConnectorContracts;
using SolleVia.DataAgent.ConnectorContracts.Manifest;
using SolleVia.DataAgent.UpgradeGraph;
using ObmeNo.Core.ConnectorPlugins;
namespace ObmeNo.Core.ConnectorUpgrades;
/// <summary>
/// Represents a complete connector upgrade package preparation request.
/// </summary>
internal sealed record ConnectorUpgradePackagePreparationRequest
{
    /// <summary>Gets the initialized effective release set.</summary>
    public required ConnectorReleaseSet ReleaseSet { get; init; }
    /// <summary>Gets the current Agent facts used for release-set resolution.</summary>
    public required SolleVia.DataAgent.UpgradeGraph.ConnectorReleaseSetResolutionRequest CurrentAgent { get; init; }
    /// <summary>Gets the isolated package staging root.</summary>
    public required string StagingRoot { get; init; }
    /// <summary>Gets the selected Agent's complete available capability snapshot for plugin validation.</summary>
    public required IReadOnlyList<AvailableConnectorCapability> AvailableCapabilities { get; init; }
}
/// <summary>
/// Represents one initialized plugin definition selected while preparing a package.
/// </summary>
internal sealed record ConnectorPreparedPluginInstance(
    string InstanceId,
    bool IsEnabled,
    ConnectorPluginPackage Package);
/// <summary>
/// Represents one verified reusable staged package and its restart-enabled plugin definitions.
/// </summary>
internal sealed record ConnectorPreparedPackageSelection(
    string PackageId,
    ConnectorSelectedPackage CandidatePackage,
    IReadOnlyList<ConnectorPreparedPluginInstance> Instances);
