using System.Collections.Frozen;
using System.Globalization;
using System.Text.Json;

namespace SolleVia.DataAgent.ConnectorContracts.Manifest;

/// <summary>
/// One manifest finding: a stable code, the manifest path it concerns and a display message.
/// </summary>
public sealed record ConnectorManifestValidationError(
    string Code,
    string Path,
    string Message);

/// <summary>A capability the host or an installed package offers.</summary>
public sealed record AvailableConnectorCapability(
    string Name,
    string Version,
    string ProviderPackageId);

/// <summary>A connector package present beside the one being validated.</summary>
public sealed record AvailableConnectorPackage(
    string PackageId,
    string Version);

/// <summary>
/// What the host offers a package: its API version, the instance configuration, the capabilities
/// and packages present, and the host-shared assemblies by simple name and semantic version.
/// </summary>
public sealed record ConnectorHostCompatibility
{
    public required string HostApiVersion { get; init; }

    public IReadOnlyDictionary<string, string> Configuration { get; init; }
        = new Dictionary<string, string>();

    public IReadOnlyList<AvailableConnectorCapability> AvailableCapabilities { get; init; }
        = Array.Empty<AvailableConnectorCapability>();

    public IReadOnlyList<AvailableConnectorPackage> AvailablePackages { get; init; }
        = Array.Empty<AvailableConnectorPackage>();

    public IReadOnlyDictionary<string, string> SharedAssemblies { get; init; }
        = new Dictionary<string, string>();
}

/// <summary>
/// Checks a connector manifest against the host it is to run on and resolves the instance's
/// effective configuration. Every finding is collected, so one run reports all of them.
/// </summary>
public static class ConnectorManifestValidator
{
    public static ConnectorManifestValidationResult Validate(
        ConnectorManifest manifest,
        ConnectorHostCompatibility compatibility)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        ArgumentNullException.ThrowIfNull(compatibility);
        var errors = new List<ConnectorManifestValidationError>();

        if (manifest.SchemaVersion != ConnectorManifestSchema.CurrentVersion)
            Add(errors, "unsupported_manifest_schema", "schemaVersion", "Connector manifest schema version is not supported.");
        if (string.IsNullOrWhiteSpace(manifest.PackageId))
            Add(errors, "invalid_package_id", "packageId", "Package ID is required.");
        if (!ConnectorVersionText.TryParse(manifest.PackageVersion, out _, out _, out _, out _))
            Add(errors, "invalid_version", "packageVersion", "Package version must be an exact semantic version.");
        if (string.IsNullOrWhiteSpace(manifest.ConnectorType))
            Add(errors, "invalid_connector_type", "connectorType", "Connector type is required.");
        if (!ConnectorAssemblyName.TryGetSimpleName(manifest.EntryAssembly, out _))
            Add(errors, "invalid_entry_assembly", "entryAssembly", "Entry assembly must be a file name inside the package.");
        if (string.IsNullOrWhiteSpace(manifest.EntryType))
            Add(errors, "invalid_entry_type", "entryType", "Entry type is required.");

        ValidateHostApi(manifest.HostApi, compatibility.HostApiVersion, errors);
        var fields = manifest.Configuration ?? Array.Empty<ConnectorConfigurationFieldManifest>();
        var effective = ResolveConfiguration(fields, compatibility.Configuration ?? new Dictionary<string, string>(), errors);
        var declaredKeys = fields.Where(field => field is not null && !string.IsNullOrWhiteSpace(field.Key))
            .Select(field => field.Key)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        var provides = manifest.Provides ?? Array.Empty<CapabilityProvisionManifest>();
        for (var index = 0; index < provides.Count; index++)
        {
            var provision = provides[index];
            if (provision is null || string.IsNullOrWhiteSpace(provision.Name)
                || !ConnectorVersionText.TryParse(provision.Version, out _, out _, out _, out _))
                Add(errors, "invalid_capability", $"provides[{index}]", "Provided capability needs a name and an exact semantic version.");
        }

        var applicable = new List<CapabilityRequirementManifest>();
        var requires = manifest.Requires ?? Array.Empty<CapabilityRequirementManifest>();
        for (var index = 0; index < requires.Count; index++)
        {
            var requirement = requires[index];
            var path = $"requires[{index}]";
            if (requirement is null || string.IsNullOrWhiteSpace(requirement.Name)
                || !ConnectorVersionText.IsValidRange(requirement.VersionRange))
            {
                Add(errors, "invalid_capability_requirement", path, "Capability requirement needs a name and a valid version range.");
                continue;
            }

            // The condition makes the requirement optional when it holds.
            var optional = requirement.Optional
                || (requirement.When is not null && Matches(requirement.When, effective, declaredKeys, path + ".when", errors));
            var available = (compatibility.AvailableCapabilities ?? Array.Empty<AvailableConnectorCapability>()).Any(capability =>
                capability is not null
                && string.Equals(capability.Name, requirement.Name, StringComparison.OrdinalIgnoreCase)
                && ConnectorVersionText.IsInRange(capability.Version, requirement.VersionRange));
            if (!optional && !available)
                Add(errors, "missing_capability", path, $"Required capability '{requirement.Name}' is not available in a compatible version.");
            applicable.Add(requirement with { Optional = optional, When = null });
        }

        var sharedRequirements = manifest.SharedAssemblies ?? Array.Empty<AssemblyRequirementManifest>();
        var dependencies = manifest.PackageDependencies ?? Array.Empty<PackageDependencyManifest>();
        for (var index = 0; index < dependencies.Count; index++)
        {
            var dependency = dependencies[index];
            var path = $"packageDependencies[{index}]";
            if (dependency is null || string.IsNullOrWhiteSpace(dependency.PackageId)
                || !ConnectorVersionText.IsValidRange(dependency.VersionRange) || !Enum.IsDefined(dependency.Kind))
            {
                Add(errors, "invalid_package_dependency", path, "Package dependency needs a package ID, a valid version range and a kind.");
                continue;
            }

            if (dependency.When is not null && !Matches(dependency.When, effective, declaredKeys, path + ".when", errors))
                continue;
            switch (dependency.Kind)
            {
                case ConnectorPackageDependencyKind.ConnectorPackage:
                    if (!(compatibility.AvailablePackages ?? Array.Empty<AvailableConnectorPackage>()).Any(package =>
                        package is not null
                        && string.Equals(package.PackageId, dependency.PackageId, StringComparison.OrdinalIgnoreCase)
                        && ConnectorVersionText.IsInRange(package.Version, dependency.VersionRange)))
                        Add(errors, "missing_package_dependency", path, $"Connector package '{dependency.PackageId}' is not available in a compatible version.");
                    break;
                case ConnectorPackageDependencyKind.HostShared:
                    if (!ConnectorVersionText.IsInRange(FindSharedVersion(compatibility, dependency.PackageId), dependency.VersionRange))
                        Add(errors, "incompatible_shared_assembly", path, $"Host-shared package '{dependency.PackageId}' is not available in a compatible version.");
                    break;
                // Bundled packages are checked against the package's own dependency manifest.
            }
        }

        var sharedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (var index = 0; index < sharedRequirements.Count; index++)
        {
            var requirement = sharedRequirements[index];
            var path = $"sharedAssemblies[{index}]";
            if (requirement is null || !ConnectorAssemblyName.TryGetSimpleName(requirement.Name, out var simpleName)
                || !ConnectorVersionText.IsValidRange(requirement.VersionRange))
            {
                Add(errors, "invalid_shared_assembly", path, "Shared assembly needs a file name and a valid version range.");
                continue;
            }

            sharedNames.Add(simpleName);
            if (!ConnectorVersionText.IsInRange(FindSharedVersion(compatibility, simpleName), requirement.VersionRange))
                Add(errors, "incompatible_shared_assembly", path, $"Host-shared assembly '{simpleName}' is not available in a compatible version.");
        }

        // Capability interfaces are only type-identical when the contracts assembly is shared.
        if (!sharedNames.Contains(ConnectorManifestSchema.ContractsAssemblyName))
            Add(errors, "missing_contracts_assembly", "sharedAssemblies", $"'{ConnectorManifestSchema.ContractsAssemblyName}' must be declared as a shared assembly.");

        var privateAssemblies = manifest.PrivateAssemblies ?? Array.Empty<string>();
        for (var index = 0; index < privateAssemblies.Count; index++)
        {
            var path = $"privateAssemblies[{index}]";
            if (!ConnectorAssemblyName.TryGetSimpleName(privateAssemblies[index], out var simpleName))
                Add(errors, "invalid_private_assembly", path, "Private assembly must be a file name inside the package.");
            else if (sharedNames.Contains(simpleName)
                || string.Equals(simpleName, ConnectorManifestSchema.ContractsAssemblyName, StringComparison.OrdinalIgnoreCase))
                Add(errors, "conflicting_host_shared_assembly", path, $"Assembly '{simpleName}' cannot be both private and host-shared.");
        }

        var conflicts = manifest.Conflicts ?? Array.Empty<ConnectorConflictManifest>();
        for (var index = 0; index < conflicts.Count; index++)
        {
            var conflict = conflicts[index];
            var path = $"conflicts[{index}]";
            if (conflict is null || string.IsNullOrWhiteSpace(conflict.Reason)
                || (string.IsNullOrWhiteSpace(conflict.PackageId) == string.IsNullOrWhiteSpace(conflict.Capability))
                || (conflict.VersionRange is not null && !ConnectorVersionText.IsValidRange(conflict.VersionRange)))
            {
                Add(errors, "invalid_conflict", path, "A conflict names either a package or a capability, with a reason.");
                continue;
            }

            bool InRange(string version) => conflict.VersionRange is null || ConnectorVersionText.IsInRange(version, conflict.VersionRange);
            if (conflict.PackageId is { Length: > 0 } packageId
                && (compatibility.AvailablePackages ?? Array.Empty<AvailableConnectorPackage>()).Any(package =>
                    package is not null
                    && string.Equals(package.PackageId, packageId, StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(package.PackageId, manifest.PackageId, StringComparison.OrdinalIgnoreCase)
                    && InRange(package.Version)))
                Add(errors, "conflicting_package", path, conflict.Reason);
            if (conflict.Capability is { Length: > 0 } capabilityName
                && (compatibility.AvailableCapabilities ?? Array.Empty<AvailableConnectorCapability>()).Any(capability =>
                    capability is not null
                    && string.Equals(capability.Name, capabilityName, StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(capability.ProviderPackageId, manifest.PackageId, StringComparison.OrdinalIgnoreCase)
                    && InRange(capability.Version)))
                Add(errors, "conflicting_capability", path, conflict.Reason);
        }

        if (manifest.Upgrade is null || !Enum.IsDefined(manifest.Upgrade.Strategy) || manifest.Upgrade.DrainTimeoutSeconds < 0)
            Add(errors, "invalid_upgrade", "upgrade", "Upgrade strategy or drain timeout is invalid.");
        var data = manifest.DataCompatibility;
        if (data is null || !ConnectorVersionText.IsInRange(data.SchemaVersion, data.ReadableSchemaVersions))
            Add(errors, "invalid_data_compatibility", "dataCompatibility", "Data schema version must be exact and readable by the package itself.");
        if (manifest.Rollback is null
            || (manifest.Rollback.Supported && !ConnectorVersionText.IsValidRange(manifest.Rollback.CompatiblePackageVersions)))
            Add(errors, "invalid_rollback", "rollback", "A supported rollback needs a valid compatible version range.");

        return new ConnectorManifestValidationResult(errors, effective)
        {
            ApplicableCapabilityRequirements = applicable
        };
    }

    private static void ValidateHostApi(ConnectorVersionRange? hostApi, string? hostApiVersion, List<ConnectorManifestValidationError> errors)
    {
        if (!ConnectorVersionText.IsValidRange(hostApi))
            Add(errors, "invalid_version_range", "hostApi", "Host API range is invalid.");
        else if (!ConnectorVersionText.TryParse(hostApiVersion, out _, out _, out _, out _))
            Add(errors, "invalid_host_version", "hostApi", "Host API version is not a semantic version.");
        else if (!ConnectorVersionText.IsInRange(hostApiVersion, hostApi))
            Add(errors, "incompatible_host_api", "hostApi", $"Host API version '{hostApiVersion}' is outside the package's supported range.");
    }

    /// <summary>
    /// Takes each field's configured value (by key, then by alias) or its default, checks it
    /// against the field's type and options, and reports required fields left without a value
    /// while they are visible. Values are never echoed, as a field may be sensitive.
    /// </summary>
    private static FrozenDictionary<string, string> ResolveConfiguration(
        IReadOnlyList<ConnectorConfigurationFieldManifest> fields,
        IReadOnlyDictionary<string, string> configuration,
        List<ConnectorManifestValidationError> errors)
    {
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (var index = 0; index < fields.Count; index++)
        {
            var field = fields[index];
            var path = $"configuration[{index}]";
            if (field is null || string.IsNullOrWhiteSpace(field.Key) || !Enum.IsDefined(field.Type))
            {
                Add(errors, "invalid_configuration_field", path, "Configuration field needs a key and a defined type.");
                continue;
            }

            foreach (var name in (field.Aliases ?? Array.Empty<string>()).Prepend(field.Key))
                if (string.IsNullOrWhiteSpace(name) || !names.Add(name))
                    Add(errors, "duplicate_configuration_key", path, $"Configuration key or alias '{name}' is declared more than once.");

            string? value = configuration.TryGetValue(field.Key, out var configured) ? configured : null;
            foreach (var alias in field.Aliases ?? Array.Empty<string>())
                if (value is null && alias is not null && configuration.TryGetValue(alias, out var aliased))
                    value = aliased;
            value ??= field.DefaultValue;
            if (!string.IsNullOrEmpty(value))
                values[field.Key] = value;
        }

        var declared = values.Keys.Concat(fields.Where(field => field?.Key is not null).Select(field => field.Key))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        for (var index = 0; index < fields.Count; index++)
        {
            var field = fields[index];
            if (field is null || string.IsNullOrWhiteSpace(field.Key) || !Enum.IsDefined(field.Type))
                continue;
            var path = $"configuration[{index}]";
            var visible = field.VisibleWhen is null || Matches(field.VisibleWhen, values, declared, path + ".visibleWhen", errors);
            if (!values.TryGetValue(field.Key, out var value))
            {
                if (field.Required && visible)
                    Add(errors, "missing_required_configuration", path, $"Configuration '{field.Key}' is required.");
                continue;
            }

            var options = field.Options ?? Array.Empty<ConnectorConfigurationOptionManifest>();
            if (!IsValueOfType(value, field.Type)
                || (options.Count > 0 && !options.Any(option => option is not null && string.Equals(option.Value, value, StringComparison.Ordinal))))
                Add(errors, "invalid_configuration_value", path, $"Configuration '{field.Key}' does not hold a valid {field.Type} value.");
        }

        return values.ToFrozenDictionary(StringComparer.Ordinal);
    }

    private static bool IsValueOfType(string value, ConnectorConfigurationValueType type)
    {
        switch (type)
        {
            case ConnectorConfigurationValueType.Integer:
                return long.TryParse(value, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out _);
            case ConnectorConfigurationValueType.Number:
                return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) && double.IsFinite(number);
            case ConnectorConfigurationValueType.Boolean:
                return bool.TryParse(value, out _);
            case ConnectorConfigurationValueType.Json:
                try
                {
                    using var document = JsonDocument.Parse(value);
                    return true;
                }
                catch (JsonException)
                {
                    return false;
                }
            default:
                return true;
        }
    }

    /// <summary>
    /// A condition holds when its own comparison and every AllOf clause hold, inverted by Negate.
    /// A key that names no declared field is reported and the condition does not hold.
    /// </summary>
    private static bool Matches(
        ConnectorActivationCondition condition,
        IReadOnlyDictionary<string, string> values,
        IReadOnlySet<string> declaredKeys,
        string path,
        List<ConnectorManifestValidationError> errors)
    {
        var clauses = (condition.AllOf ?? Array.Empty<ConnectorConditionClause>())
            .Select(clause => (ConfigurationKey: clause?.ConfigurationKey, Operator: clause?.Operator, Value: clause?.Value))
            .Prepend((ConfigurationKey: condition.ConfigurationKey, Operator: (ConnectorConditionOperator?)condition.Operator, Value: condition.Value))
            .ToArray();
        foreach (var (key, _, _) in clauses)
        {
            if (key is null || !declaredKeys.Contains(key))
            {
                Add(errors, "invalid_condition", path, $"Condition key '{key}' is not a declared configuration field.");
                return false;
            }
        }

        var result = clauses.All(clause =>
        {
            var equal = string.Equals(values.GetValueOrDefault(clause.ConfigurationKey!), clause.Value, StringComparison.OrdinalIgnoreCase);
            return clause.Operator == ConnectorConditionOperator.NotEquals ? !equal : equal;
        });
        return condition.Negate ? !result : result;
    }

    private static string? FindSharedVersion(ConnectorHostCompatibility compatibility, string simpleName)
    {
        if (compatibility.SharedAssemblies is null)
            return null;
        if (compatibility.SharedAssemblies.TryGetValue(simpleName, out var version))
            return version;
        return compatibility.SharedAssemblies
            .FirstOrDefault(pair => string.Equals(pair.Key, simpleName, StringComparison.OrdinalIgnoreCase)).Value;
    }

    private static void Add(List<ConnectorManifestValidationError> errors, string code, string path, string message)
        => errors.Add(new ConnectorManifestValidationError(code, path, message));
}
