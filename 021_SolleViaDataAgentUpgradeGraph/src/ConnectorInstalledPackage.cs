/*
 * Immutable record describing a package installed for one connector instance: its identity, hash,
 * manifest, enabled state, an optional active generation and its configuration.
 */
using SolleVia.DataAgent.ConnectorContracts.Manifest;

namespace SolleVia.DataAgent.UpgradeGraph;

public sealed record ConnectorInstalledPackage
{
    public required string ConnectorInstanceId { get; init; }

    public required string PackageId { get; init; }

    public required string Version { get; init; }

    public required string Sha256 { get; init; }

    public required ConnectorManifest Manifest { get; init; }

    /// <summary>
    /// Falls back to enabled when an initializer leaves it out.
    /// </summary>
    public bool IsEnabled { get; init; } = true;

    public string? ActiveGenerationId { get; init; }

    /// <summary>
    /// Starts as an empty dictionary when not initialized.
    /// </summary>
    public IReadOnlyDictionary<string, string> Configuration { get; init; } =
        new Dictionary<string, string>();
}
