/*
 * Parses and normalizes raw connector variable text so visibility checks can compare values.
 * Booleans collapse to "true" or "false". Other types are trimmed and unquoted, and Int32 values
 * must also parse as integers.
 */
using ObmeNo.Models.Data;

namespace ObmeNo.Core;

internal static class ConnectorVariableValue
{
    /// <summary>
    /// Accepts true/yes/1 and false/no/0, ignoring case, after trimming and removing one pair of
    /// matching single or double quotes. For example, " 'Yes' " gives true. Null or any other text
    /// returns false, with value left false.
    /// </summary>
    public static bool TryParseBoolean(string raw, out bool value)
    {
        value = false;
        if (raw == null)
        {
            return false;
        }

        var normalized = raw.Trim();
        if (normalized.Length >= 2 && ((normalized[0] == '"' && normalized[^1] == '"') || (normalized[0] == '\'' && normalized[^1] == '\'')))
        {
            normalized = normalized[1..^1].Trim();
        }

        if (normalized.Equals("true", StringComparison.OrdinalIgnoreCase) ||
            normalized.Equals("yes", StringComparison.OrdinalIgnoreCase) ||
            normalized == "1")
        {
            value = true;
            return true;
        }

        return normalized.Equals("false", StringComparison.OrdinalIgnoreCase) ||
               normalized.Equals("no", StringComparison.OrdinalIgnoreCase) ||
               normalized == "0";
    }

    public static bool IsTrue(string raw)
    {
        return TryParseBoolean(raw, out var value) && value;
    }

    /// <summary>
    /// Strips only one pair of double quotes, never single quotes. Raw must not be null, because
    /// Trim is called on it directly.
    /// </summary>
    public static string Normalize(string raw)
    {
        var trimmed = raw.Trim();
        return trimmed.Length >= 2 && trimmed.StartsWith('"') && trimmed.EndsWith('"')
            ? trimmed[1..^1]
            : trimmed;
    }

    public static bool TryNormalizeForType(ConnectorVariable variable, string raw, out string normalized)
        => TryNormalizeForType(variable.TypeName, raw, out normalized);

    public static bool TryNormalizeForType(string typeName, string raw, out string normalized)
    {
        normalized = string.Empty;
        if (string.IsNullOrWhiteSpace(raw))
        {
            return false;
        }

        // Booleans are rewritten to a canonical lowercase form, so "1", "YES" and "true" all
        // compare equal afterwards.
        if (string.Equals(typeName, nameof(System.Boolean), StringComparison.OrdinalIgnoreCase))
        {
            if (!TryParseBoolean(raw, out var boolean))
            {
                return false;
            }

            normalized = boolean ? "true" : "false";
            return true;
        }

        var text = Normalize(raw);
        if (text.Length == 0)
        {
            return false;
        }

        // Only Int32 gets a parse check. Any other type name passes the unquoted text through
        // unchanged; for example, "\"abc\"" becomes abc.
        if (string.Equals(typeName, nameof(Int32), StringComparison.OrdinalIgnoreCase) &&
            !int.TryParse(text, out _))
        {
            return false;
        }

        normalized = text;
        return true;
    }
}
