/*
 * Immutable records describing a connector release set for System.Text.Json serialization:
 * identifying metadata, the root package's version change, artifacts, activations, version
 * bindings, runtime actions, a failure policy and a target graph with its hash. All members except
 * HostConsumers and SchemaUri are required, so object initializers must set each one.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;

namespace SolleVia.DataAgent.UpgradeGraph;

public sealed record ConnectorReleaseSet
{
    /// <summary>
    /// Left out of serialized JSON when null rather than written as null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<ConnectorHostConsumerBinding>? HostConsumers { get; init; }

    /// <summary>
    /// Serialized under the JSON key "$schema" instead of the property name.
    /// </summary>
    [JsonPropertyName("$schema")]
    public string? SchemaUri { get; init; }

    public required string SchemaVersion { get; init; }

    public required string ReleaseSetId { get; init; }

    public required string AgentId { get; init; }

    public required string ConfigurationRevision { get; init; }

    public required string HostApiVersion { get; init; }

    public required string ContractsVersion { get; init; }

    public required DateTimeOffset CreatedAt { get; init; }

    public required ConnectorReleaseSetRoot Root { get; init; }

    public required IReadOnlyList<ConnectorReleaseSetArtifact> Artifacts { get; init; }

    public required IReadOnlyList<ConnectorReleaseSetActivation> Activations { get; init; }

    public required IReadOnlyList<ConnectorReleaseSetVersionBinding> VersionBindings { get; init; }

    public required IReadOnlyList<ConnectorReleaseSetRuntimeAction> RuntimeActions { get; init; }

    public required ConnectorReleaseSetFailurePolicy FailurePolicy { get; init; }

    public required IReadOnlyList<ConnectorReleaseGraphNode> TargetGraph { get; init; }

    public required string GraphHash { get; init; }
}

/// <summary>
/// Positional record whose constructor takes package id, starting version and target version in
/// that order, with value equality over all three.
/// </summary>
public sealed record ConnectorReleaseSetRoot(
    string PackageId,
    string FromVersion,
    string ToVersion);

public sealed record ConnectorReleaseSetArtifact
{
    public required string PackageId { get; init; }

    public required string Version { get; init; }

    public required string Sha256 { get; init; }

    /// <summary>
    /// Stored as a long, so sizes above int's 2,147,483,647 bytes still fit.
    /// </summary>
    public required long SizeBytes { get; init; }

    public required string ArtifactUri { get; init; }

    public required IReadOnlyList<ConnectorBundledDependency> BundledDependencies { get; init; }
}
