/*
 * Validates and normalizes values for contract snapshots. Identifiers are trimmed and must not be
 * blank, collections are copied into read-only wrappers, and duplicate entries or keys throw
 * ArgumentException. CopyList and CopyDictionary take the caller's argument expression as the
 * parameter name reported in exceptions.
 */
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;

namespace SolleVia.SipRec.Core.Server;

/// <summary>Validation helpers for immutable contract snapshots.</summary>
internal static class SipRecServerContractGuard
{
    /// <summary>
    /// One shared empty instance is returned for every null or empty input; nothing in this class
    /// adds to the dictionary behind the wrapper.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> EmptyDictionary =
        new ReadOnlyDictionary<string, string>(
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase));

    /// <summary>Returns a non-empty identifier after trimming.</summary>
    /// <param name="value">Value to validate.</param>
    /// <param name="parameterName">Parameter name in emitted exceptions.</param>
    /// <returns>The trimmed identifier.</returns>
    public static string Required(string value, string parameterName)
    {
        System.ArgumentException.ThrowIfNullOrWhiteSpace(value, parameterName);
        return value.Trim();
    }

    /// <summary>Normalizes an optional identifier by trimming and converting blanks to null.</summary>
    public static string? Optional(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>Copies a list and rejects null entries.</summary>
    public static IReadOnlyList<T> CopyList<T>(
        IEnumerable<T?>? values,
        [CallerArgumentExpression(nameof(values))] string? parameterName = null)
    {
        // A null input becomes an empty list instead of throwing.
        T?[] result = values?.ToArray() ?? [];

        if (result.Any(value => value is null))
        {
            throw new ArgumentException(
                "Contract collections cannot contain null entries.",
                parameterName ?? nameof(values));
        }

        // The null check above justifies the null-forgiving conversion. AsReadOnly wraps this new
        // array, so later changes to the source sequence don't show up in the result.
        T[] nonNullValues = result!;
        return Array.AsReadOnly(nonNullValues);
    }

    /// <summary>Copies metadata and rejects case-insensitive duplicate keys.</summary>
    public static IReadOnlyDictionary<string, string> CopyDictionary(
        IReadOnlyDictionary<string, string>? values,
        [CallerArgumentExpression(nameof(values))] string? parameterName = null)
    {
        if (values is null || values.Count == 0)
        {
            return EmptyDictionary;
        }

        Dictionary<string, string> result =
            new(values.Count, StringComparer.OrdinalIgnoreCase);

        // Keys are trimmed before the case-insensitive insert, so "Tenant" and " tenant " count as
        // duplicates and throw.
        foreach ((string key, string value) in values)
        {
            string normalizedKey = Required(key, parameterName ?? nameof(values));
            // Values are trimmed as well, and a null or blank value throws just as a blank key
            // does.
            string normalizedValue = Required(value, parameterName ?? nameof(values));

            if (!result.TryAdd(normalizedKey, normalizedValue))
            {
                throw new ArgumentException(
                    $"The contract contains duplicate metadata key '{normalizedKey}'.",
                    parameterName ?? nameof(values));
            }
        }

        return new ReadOnlyDictionary<string, string>(result);
    }

    /// <summary>Ensures unique case-sensitive identifiers.</summary>
    public static void EnsureUnique(
        IEnumerable<string> values,
        string parameterName,
        string description)
    {
        // The comparison is ordinal and values aren't trimmed, so "abc" and "ABC" are both
        // accepted here, unlike dictionary keys.
        HashSet<string> seen = new(StringComparer.Ordinal);

        foreach (string value in values)
        {
            if (!seen.Add(value))
            {
                throw new ArgumentException(
                    $"The contract contains duplicate {description} '{value}'.",
                    parameterName);
            }
        }
    }
}
