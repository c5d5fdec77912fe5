/*
 * Chooses a position identifier from one of three sources: the user name, the station name, or a
 * metadata entry found by a dotted path. NormalizePath cleans that path, and
 * SipyMetadataOptions.Validate also uses it to reject bad custom paths.
 */
using System.Collections.Generic;
using System.Linq;

namespace SolleVia.Sipy.Runtime.Metadata;

/// <summary>Resolves positioning identifiers from validated metadata.</summary>
public static class PrrPositionIdentifier
{
    public static string? Resolve(string source, string? path,
        string? userName, string? stationName, IReadOnlyDictionary<string, string> metadata)
    {
        string? key = NormalizePath(path);
        // Source names match without regard to case, and a custom lookup returns the first key
        // equal to the normalized path, ignoring case.
        var value = source.ToLowerInvariant() switch
        {
            "cpeuser.username" => userName,
            "cpestation.name" => stationName,
            "custom" when key is not null => metadata
                .FirstOrDefault(pair => string.Equals(pair.Key, key, StringComparison.OrdinalIgnoreCase)).Value,
            _ => null
        };
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    public static string? NormalizePath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }

        var normalized = path.Trim();
        if (normalized.StartsWith("$.", StringComparison.Ordinal))
        {
            normalized = normalized[2..];
        }

        // For example, " $.fullRecord.agent.id " becomes "agent.id", while an empty segment such
        // as "a..b" gives null.
        if (normalized.StartsWith("fullRecord.", StringComparison.OrdinalIgnoreCase))
        {
            normalized = normalized[11..];
        }

        var parts = normalized.Split('.', StringSplitOptions.TrimEntries);
        return parts.Length > 0 && parts.All(part => part.Length > 0
            && part.All(character => char.IsLetterOrDigit(character)
                || character is '-' or '_'))
            ? string.Join('.', parts)
            : null;
    }
}
