using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace SolleVia.DataAgent.ConnectorContracts.Manifest;

/// <summary>
/// Declares a stable Data Agent capability supplied by an installed connector package.
/// </summary>
public sealed record CapabilityProvisionManifest
{
    /// <summary>
    /// Gets the stable capability name, such as date-time-usage.
    /// </summary>
    public required string Name { get; init; }

    /// <summary>
    /// Gets the capability SemVer version.
    /// </summary>
    public required string Version { get; init; }
}

/// <summary>
/// Declares a capability another package needs from the shared resolved load set.
/// </summary>
public sealed record CapabilityRequirementManifest
{
    /// <summary>
    /// Gets the stable capability name being required.
    /// </summary>
    public required string Name { get; init; }

    /// <summary>
    /// Gets the compatible capability version range.
    /// </summary>
    public required ConnectorVersionRange VersionRange { get; init; }

    /// <summary>
    /// Gets a value indicating whether activation may continue without this capability.
    /// </summary>
    public bool Optional { get; init; }

    /// <summary>
    /// Gets the explicit condition that marks this capability optional when satisfied.
    /// </summary>
    public ConnectorActivationCondition? When { get; init; }
}

/// <summary>
/// Declares a dependency on another connector package.
/// </summary>
public sealed record PackageDependencyManifest
{
    /// <summary>
    /// Gets the required package identifier.
    /// </summary>
    public required string PackageId { get; init; }

    /// <summary>
    /// Gets the compatible package version range.
    /// </summary>
    public required ConnectorVersionRange VersionRange { get; init; }

    /// <summary>
    /// Gets a value indicating whether the dependency is required or optional.
    /// </summary>
    public required ConnectorPackageDependencyKind Kind { get; init; }

    /// <summary>
    /// Gets the explicit condition evaluated before dependency resolution.
    /// </summary>
    public ConnectorActivationCondition? When { get; init; }
}

/// <summary>
/// Declares an external assembly compatibility requirement.
/// </summary>
public sealed record AssemblyRequirementManifest
{
    /// <summary>
    /// Gets the required assembly name.
    /// </summary>
    public required string Name { get; init; }

    /// <summary>
    /// Gets the compatible assembly version range.
    /// </summary>
    public required ConnectorVersionRange VersionRange { get; init; }
}

/// <summary>
/// Declares a conflict with another connector package or capability.
/// </summary>
public sealed record ConnectorConflictManifest
{
    /// <summary>
    /// Gets the conflicting package identifier when the conflict targets a package.
    /// </summary>
    public string? PackageId { get; init; }

    /// <summary>
    /// Gets the conflicting capability name when the conflict targets a capability.
    /// </summary>
    public string? Capability { get; init; }

    /// <summary>
    /// Gets the conflicting version range for package or capability conflicts.
    /// </summary>
    public ConnectorVersionRange? VersionRange { get; init; }

    /// <summary>
    /// Gets a concise explanation shown when the conflict rejects activation.
    /// </summary>
    public required string Reason { get; init; }
}

/// <summary>
/// Describes the configuration criteria that determine whether a feature requirement applies.
/// </summary>
public sealed record ConnectorActivationCondition
{
    /// <summary>
    /// Gets the validated configuration key inspected by this condition.
    /// </summary>
    public required string ConfigurationKey { get; init; }

    /// <summary>
    /// Gets the comparison applied to the configuration value.
    /// </summary>
    public required ConnectorConditionOperator Operator { get; init; }

    /// <summary>
    /// Gets the expected string value for comparison-based conditions.
    /// </summary>
    public required string Value { get; init; }

    /// <summary>
    /// Gets additional clauses that must all match for compound conditions.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public System.Collections.Generic.IReadOnlyList<ConnectorConditionClause>? AllOf { get; init; }

    /// <summary>
    /// Gets a value indicating whether the condition result is inverted.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault)]
    public bool Negate { get; init; }
}

/// <summary>
/// Describes one clause inside a compound configuration-driven requirement condition.
/// </summary>
public sealed record ConnectorConditionClause
{
    /// <summary>
    /// Gets the validated configuration key inspected by this clause.
    /// </summary>
    public required string ConfigurationKey { get; init; }

    /// <summary>
    /// Gets the operator used to compare the configured value.
    /// </summary>
    public required ConnectorConditionOperator Operator { get; init; }

    /// <summary>
    /// Gets the expected configuration value for this clause.
    /// </summary>
    public required string Value { get; init; }
}

/// <summary>
/// Declares host guidance for updating an incompatible connector package.
/// </summary>
public sealed record ConnectorUpgradeManifest
{
    /// <summary>
    /// Gets a value indicating whether the package can hot-swap or requires a cold restart.
    /// </summary>
    public required ConnectorUpgradeStrategy Strategy { get; init; }

    /// <summary>
    /// Gets the maximum seconds the host waits for bound tenant work to drain before failing the update.
    /// </summary>
    [System.Text.Json.Serialization.JsonRequired]
    public int DrainTimeoutSeconds { get; init; }
}

/// <summary>
/// Declares the data schema a package writes and the schema versions it can read.
/// </summary>
public sealed record ConnectorDataCompatibilityManifest
{
    /// <summary>
    /// Gets the SemVer version of the data schema this package writes.
    /// </summary>
    public required string SchemaVersion { get; init; }

    /// <summary>
    /// Gets the range of data schema versions this package can read.
    /// </summary>
    public required ConnectorVersionRange ReadableSchemaVersions { get; init; }
}

/// <summary>
/// Declares whether the host may roll this package back and to which installed versions.
/// </summary>
public sealed record ConnectorRollbackManifest
{
    /// <summary>
    /// Gets a value indicating whether a rollback from this package is supported.
    /// </summary>
    [System.Text.Json.Serialization.JsonRequired]
    public bool Supported { get; init; }

    /// <summary>
    /// Gets the package versions this package can roll back to.
    /// </summary>
    public ConnectorVersionRange? CompatiblePackageVersions { get; init; }
}
