/*
 * Decides whether a connector assembly comes from the host's shared set or stays private. It does
 * this by comparing the assembly's simple name, ignoring case, with each name in the shared
 * requirement list.
 */
namespace SolleVia.DataAgent.ConnectorContracts.Manifest;

public static class ConnectorAssemblyIsolationPolicy
{
    public static ConnectorAssemblyScope GetScope(
        string assemblyName,
        IReadOnlyList<AssemblyRequirementManifest> sharedAssemblies)
    {
        ArgumentNullException.ThrowIfNull(sharedAssemblies);
        if (!ConnectorAssemblyName.TryGetSimpleName(assemblyName, out var simpleName))
        {
            throw new ArgumentException(
                "Assembly name must not be empty or contain a directory.",
                nameof(assemblyName));
        }

        // Null entries and names that fail simple-name parsing are skipped without throwing, so
        // they simply never match.
        var shared = sharedAssemblies.Any(requirement =>
            requirement is not null && ConnectorAssemblyName.TryGetSimpleName(
                requirement.Name,
                out var requirementName) &&
            string.Equals(requirementName, simpleName, StringComparison.OrdinalIgnoreCase));

        return shared
            ? ConnectorAssemblyScope.HostShared
            : ConnectorAssemblyScope.Private;
    }
}
