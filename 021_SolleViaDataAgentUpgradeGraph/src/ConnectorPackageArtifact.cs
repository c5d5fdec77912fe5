/*
 * Immutable records describing a downloadable connector package by its identity, hash, size,
 * location URI and manifest, along with the package and version pairs bundled inside it.
 */
using SolleVia.DataAgent.ConnectorContracts.Manifest;

namespace SolleVia.DataAgent.UpgradeGraph;

public sealed record ConnectorPackageArtifact
{
    public required string PackageId { get; init; }

    public required string Version { get; init; }

    public required string Sha256 { get; init; }

    public required long SizeBytes { get; init; }

    public required string ArtifactUri { get; init; }

    public required ConnectorManifest Manifest { get; init; }

    /// <summary>
    /// Falls back to an empty array when no bundled dependencies are given.
    /// </summary>
    public IReadOnlyList<ConnectorBundledDependency> BundledDependencies { get; init; } =
        Array.Empty<ConnectorBundledDependency>();
}

public sealed record ConnectorBundledDependency(string PackageId, string Version);
