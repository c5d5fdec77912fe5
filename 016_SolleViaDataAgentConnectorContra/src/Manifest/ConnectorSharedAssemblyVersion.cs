/*
 * Reads an assembly's informational version attribute as its semantic version string and throws
 * when the attribute is missing or blank.
 */
using System;
using System.Reflection;

namespace SolleVia.DataAgent.ConnectorContracts.Manifest;

public static class ConnectorSharedAssemblyVersion
{
    public static string GetSemanticVersion(Assembly assembly)
    {
        ArgumentNullException.ThrowIfNull(assembly);

        var informationalVersion = assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion;

        if (string.IsNullOrWhiteSpace(informationalVersion))
        {
            throw new InvalidOperationException(
                $"Shared assembly '{assembly.GetName().Name}' has no informational version.");
        }

        // The value is returned unparsed, so any prerelease or build suffix stays in the string.
        return informationalVersion;
    }
}
