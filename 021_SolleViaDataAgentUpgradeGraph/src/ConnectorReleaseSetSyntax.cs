/*
 * Checks identifier strings against ASCII-only rules: free-form stable identifiers, package ids
 * made of alphanumeric segments joined by single separators, and 64-character hex SHA-256 digests.
 */
namespace SolleVia.DataAgent.UpgradeGraph;

internal static class ConnectorReleaseSetSyntax
{
    /// <summary>
    /// The first character must be an ASCII letter or digit; the rest may also be '-', '.', '_' or
    /// ':' in any order, so "a..b" and "a:" pass here.
    /// </summary>
    public static bool IsStableIdentifier(string? value) =>
        value is [var first, .. var rest]
        && IsAsciiLetterOrDigit(first)
        && rest.All(character => IsAsciiLetterOrDigit(character) || character is '-' or '.' or '_' or ':');

    public static bool IsPackageId(string value) =>
        IsSegmentedIdentifier(value, "._-");

    /// <summary>
    /// Exactly 64 hex characters; uppercase digits count only when acceptUppercase is set.
    /// </summary>
    public static bool IsSha256(string? value, bool acceptUppercase) =>
        value is { Length: 64 }
        && value.All(character =>
            char.IsAsciiDigit(character)
            || character is >= 'a' and <= 'f'
            || (acceptUppercase && character is >= 'A' and <= 'F'));

    private static bool IsSegmentedIdentifier(string? value, string separators)
    {
        if (value is not [var first, .. var rest] || !IsAsciiLetterOrDigit(first))
        {
            return false;
        }

        // This flag is true while the last character seen was a separator, so two separators in a
        // row, or a trailing one, fail: "a.b-c" passes, but "a..b" and "a." do not.
        var pendingSeparator = false;
        foreach (var character in rest)
        {
            if (IsAsciiLetterOrDigit(character))
            {
                pendingSeparator = false;
                continue;
            }

            if (!separators.Contains(character, StringComparison.Ordinal) || pendingSeparator)
            {
                return false;
            }

            pendingSeparator = true;
        }

        return !pendingSeparator;
    }

    private static bool IsAsciiLetterOrDigit(char value) =>
        IsAsciiLetter(value) || char.IsAsciiDigit(value);

    private static bool IsAsciiLetter(char value) =>
        value is >= 'a' and <= 'z' or >= 'A' and <= 'Z';
}
