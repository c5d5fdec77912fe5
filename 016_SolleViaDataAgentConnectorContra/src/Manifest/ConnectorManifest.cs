/*
 * Models the whole connector manifest as an immutable record that System.Text.Json binds property
 * for property. Scalar and object members use the C# required keyword, while collection members
 * carry JsonRequired instead, so manifest JSON must name every list even though code building the
 * record may leave them out and get an empty array.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace SolleVia.DataAgent.ConnectorContracts.Manifest;

public sealed record ConnectorManifest
{
    /// <summary>
    /// Mapped to the literal "$schema" key, since the camel-case policy would otherwise write
    /// "schemaUri".
    /// </summary>
    [JsonPropertyName("$schema")]
    public string? SchemaUri { get; init; }

    public required string SchemaVersion { get; init; }

    public required string PackageId { get; init; }

    public required string PackageVersion { get; init; }

    public required string ConnectorType { get; init; }

    public required string EntryAssembly { get; init; }

    public required string EntryType { get; init; }

    public required ConnectorVersionRange HostApi { get; init; }

    /// <summary>
    /// Unlike the lists below, Configuration has no default, so both JSON and code must set it.
    /// </summary>
    public required IReadOnlyList<ConnectorConfigurationFieldManifest> Configuration { get; init; }

    [JsonRequired]
    public IReadOnlyList<CapabilityProvisionManifest> Provides { get; init; }
        = Array.Empty<CapabilityProvisionManifest>();

    [JsonRequired]
    public IReadOnlyList<CapabilityRequirementManifest> Requires { get; init; }
        = Array.Empty<CapabilityRequirementManifest>();

    [JsonRequired]
    public IReadOnlyList<PackageDependencyManifest> PackageDependencies { get; init; }
        = Array.Empty<PackageDependencyManifest>();

    [JsonRequired]
    public IReadOnlyList<AssemblyRequirementManifest> SharedAssemblies { get; init; }
        = Array.Empty<AssemblyRequirementManifest>();

    [JsonRequired]
    public IReadOnlyList<string> PrivateAssemblies { get; init; }
        = Array.Empty<string>();

    [JsonRequired]
    public IReadOnlyList<ConnectorConflictManifest> Conflicts { get; init; }
        = Array.Empty<ConnectorConflictManifest>();

    public required ConnectorUpgradeManifest Upgrade { get; init; }

    public required ConnectorDataCompatibilityManifest DataCompatibility { get; init; }

    public required ConnectorRollbackManifest Rollback { get; init; }
}
