/*
 * Reduces a non-blank value with no slash or backslash to a simple assembly name by dropping a
 * trailing .dll in any letter case.
 */
using System;

namespace SolleVia.DataAgent.ConnectorContracts.Manifest;

internal static class ConnectorAssemblyName
{
    public static bool TryGetSimpleName(string? value, out string simpleName)
    {
        simpleName = string.Empty;

        if (string.IsNullOrWhiteSpace(value) || value.Contains('/') || value.Contains('\\'))
        {
            return false;
        }

        simpleName = value.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)
            ? value[..^".dll".Length]
            : value;

        // A value of just ".dll" strips down to an empty name, so this returns false.
        return !string.IsNullOrWhiteSpace(simpleName);
    }
}
