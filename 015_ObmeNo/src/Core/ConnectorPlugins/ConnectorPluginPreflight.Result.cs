/*
 * Records returned by package preflight: an error with a code, a location and a message, the
 * package that passed, and a result that pairs an optional package with the errors found.
 */
using SolleVia.DataAgent.ConnectorContracts.Manifest;

namespace ObmeNo.Core.ConnectorPlugins;

internal sealed record ConnectorPluginPreflightError(
    string Code,
    string Path,
    string Message);

internal sealed record ConnectorPluginPackage(
    string PackageDirectory,
    string EntryAssemblyPath,
    ConnectorManifest Manifest,
    IReadOnlyDictionary<string, string> EffectiveConfiguration,
    IReadOnlyList<CapabilityRequirementManifest> ApplicableCapabilityRequirements,
    IReadOnlySet<string> SharedAssemblyNames);

internal sealed record ConnectorPluginPreflightResult(
    ConnectorPluginPackage? Package,
    IReadOnlyList<ConnectorPluginPreflightError> Errors)
{
    /// <summary>
    /// Both conditions must hold, so a result that somehow has a package and also recorded errors
    /// still counts as invalid.
    /// </summary>
    public bool IsValid => Package is not null && Errors.Count == 0;
}
