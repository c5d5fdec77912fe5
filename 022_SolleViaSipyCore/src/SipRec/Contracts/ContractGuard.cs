/*
 * Validates and normalizes constructor inputs for the SIPREC contract records. Strings are trimmed
 * and blank optional strings become null. Collections are copied into read-only snapshots that
 * reject null entries, and dictionaries also reject blank or duplicate entries. EnsureUnique
 * rejects repeated identifiers. Failures surface as ArgumentException carrying the caller's
 * parameter name.
 */
using System.Collections.ObjectModel;

namespace SolleVia.Sipy.Core.SipRec.Contracts;

internal static class ContractGuard
{
    /// <summary>
    /// A shared read-only empty result returned for null or empty input, so no new dictionary is
    /// allocated on those calls.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> EmptyDictionary =
        new ReadOnlyDictionary<string, string>(new Dictionary<string, string>(StringComparer.Ordinal));

    public static string Required(string? value, string parameterName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(value, parameterName);
        return value.Trim();
    }

    public static string? Optional(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    public static IReadOnlyList<T> CopyList<T>(
        IEnumerable<T>? values,
        [System.Runtime.CompilerServices.CallerArgumentExpression(nameof(values))] string? parameterName = null)
    {
        // Copying to an array detaches the result from later changes to the source, and a null
        // source yields an empty list.
        T[] copy = values?.ToArray() ?? [];
        if (copy.Any(value => value is null))
        {
            throw new ArgumentException(
                "Collections in the SIPREC bridge contract cannot contain null entries.",
                parameterName ?? nameof(values));
        }

        return Array.AsReadOnly(copy);
    }

    public static IReadOnlyDictionary<string, string> CopyDictionary(
        IReadOnlyDictionary<string, string>? values,
        [System.Runtime.CompilerServices.CallerArgumentExpression(nameof(values))] string? parameterName = null)
    {
        if (values is null || values.Count == 0)
        {
            return EmptyDictionary;
        }

        string resolvedParameterName = parameterName ?? nameof(values);
        var copy = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (KeyValuePair<string, string> entry in values)
        {
            // Keys and values are trimmed before the duplicate check, so "id" and " id " collide.
            // The comparison is ordinal, so "Id" and "id" do not collide.
            string key = Required(entry.Key, resolvedParameterName);
            string value = Required(entry.Value, resolvedParameterName);
            if (!copy.TryAdd(key, value))
            {
                throw new ArgumentException($"Duplicate metadata key '{key}'.", resolvedParameterName);
            }
        }

        return new ReadOnlyDictionary<string, string>(copy);
    }

    public static void EnsureUnique(IEnumerable<string> values, string parameterName, string description)
    {
        // Uses ordinal comparison and throws on the first repeated value, naming that value in the
        // message.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (string value in values)
        {
            if (!seen.Add(value))
            {
                throw new ArgumentException($"Duplicate {description} identifier '{value}'.", parameterName);
            }
        }
    }
}
