/*
 * Validation helpers for the SipRec record constructors. Strings are trimmed and either required
 * or collapsed to null. Collections are copied into read-only snapshots that reject null entries,
 * and identifier sequences are checked for exact ordinal duplicates.
 */
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;

namespace SolleVia.DataAgent.ConnectorContracts.SipRec;

internal static class SipRecContractGuard
{
    /// <summary>
    /// A single shared read-only instance is returned for every null or empty input, so those
    /// callers all receive the same object.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> EmptyDictionary =
        new ReadOnlyDictionary<string, string>(
            new Dictionary<string, string>(StringComparer.Ordinal));

    public static string Required(string? value, string parameterName)
    {
        // Throws ArgumentNullException for null and ArgumentException for empty or whitespace
        // input, each naming parameterName.
        ArgumentException.ThrowIfNullOrWhiteSpace(value, parameterName);
        return value.Trim();
    }

    public static string? Optional(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    public static IReadOnlyList<T> CopyList<T>(
        IEnumerable<T>? values,
        [CallerArgumentExpression(nameof(values))] string? parameterName = null)
    {
        // ToArray takes a copy, so later changes to the caller's collection do not reach the
        // record. A null input becomes an empty array.
        var copy = values?.ToArray() ?? Array.Empty<T>();
        if (copy.Any(value => value is null))
        {
            throw new ArgumentException(
                "Collections cannot contain null entries.",
                parameterName);
        }

        return Array.AsReadOnly(copy);
    }

    public static IReadOnlyDictionary<string, string> CopyDictionary(
        IReadOnlyDictionary<string, string>? values,
        [CallerArgumentExpression(nameof(values))] string? parameterName = null)
    {
        if (values is null || values.Count == 0)
        {
            return EmptyDictionary;
        }

        var copy = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (key, value) in values)
        {
            // Keys and values are trimmed before insertion, so " id" and "id" collide here and
            // throw as duplicates. A blank key or value throws through Required.
            var trimmedKey = Required(key, parameterName ?? nameof(values));
            var trimmedValue = Required(value, parameterName ?? nameof(values));
            if (!copy.TryAdd(trimmedKey, trimmedValue))
            {
                throw new ArgumentException(
                    $"Duplicate metadata key '{trimmedKey}'.",
                    parameterName);
            }
        }

        return new ReadOnlyDictionary<string, string>(copy);
    }

    public static void EnsureUnique(IEnumerable<string> values, string parameterName)
    {
        // Ordinal comparison makes the check case-sensitive, and the first repeated value stops
        // the loop with an exception.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var value in values)
        {
            if (!seen.Add(value))
            {
                throw new ArgumentException(
                    $"Duplicate identifier '{value}'.",
                    parameterName);
            }
        }
    }
}
