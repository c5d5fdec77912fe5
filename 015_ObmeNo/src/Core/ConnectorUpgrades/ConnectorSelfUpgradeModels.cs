/*
 * Immutable records describe an agent's inventory of revisions, versions, packages, connectors and
 * shared assemblies, a catalog request naming a target package version, a page of compatible
 * packages with an optional cursor, and a release set paired with its downloads.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using SolleVia.DataAgent.ConnectorContracts.Manifest;
using SolleVia.DataAgent.UpgradeGraph;

namespace ObmeNo.Core.ConnectorUpgrades;

internal sealed record LabInventory(
    string AgentId,
    string CloudConfigurationRevision,
    string ConfigurationRevision,
    string HostApiVersion,
    string ContractsVersion,
    IReadOnlyList<LabInstalled> InstalledPackages,
    IReadOnlyList<LabBuiltIn> BuiltInConnectors,
    IReadOnlyList<ConnectorHostConsumerBinding> HostConsumers,
    IReadOnlyList<AvailableConnectorPackage> HostPackages,
    IReadOnlyList<AvailableConnectorCapability> HostCapabilities,
    IReadOnlyDictionary<string, string> SharedAssemblies);

/// <summary>
/// The request embeds the full inventory; when BeforeVersion is null, the JSON serializer omits it
/// instead of writing a null property.
/// </summary>
internal sealed record LabCatalogRequest(
    LabInventory Inventory,
    string TargetPackageId,
    string TargetVersion,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? BeforeVersion = null);

/// <summary>
/// NextCursor is nullable.
/// </summary>
internal sealed record LabCatalogPage(
    IReadOnlyList<LabCompatible> Packages,
    string? NextCursor);

internal sealed record LabRelease(
    ConnectorReleaseSet ReleaseSet,
    IReadOnlyList<LabDownload> Downloads);

/// <summary>
/// ExpiresAt carries an offset, so its time is unambiguous across time zones.
/// </summary>
internal sealed record LabDownload(
    string PackageId, string Version, string Kind, string Url, DateTimeOffset ExpiresAt);
