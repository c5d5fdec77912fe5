namespace SolleVia.DataAgent.ConnectorContracts;

/// <summary>
/// Parses and orders exact SemVer 2.0 versions (MAJOR.MINOR.PATCH[-prerelease][+build]); build
/// metadata is kept out of the ordering.
/// </summary>
internal static class ConnectorVersionText
{
    public static bool TryParse(string? value, out int major, out int minor, out int patch, out string[] prerelease)
    {
        major = minor = patch = 0;
        prerelease = Array.Empty<string>();
        if (string.IsNullOrEmpty(value))
            return false;

        var text = value;
        var plus = text.IndexOf('+');
        if (plus >= 0)
        {
            if (!ValidIdentifiers(text[(plus + 1)..], numericRule: false))
                return false;
            text = text[..plus];
        }

        var dash = text.IndexOf('-');
        if (dash >= 0)
        {
            var tail = text[(dash + 1)..];
            if (!ValidIdentifiers(tail, numericRule: true))
                return false;
            prerelease = tail.Split('.');
            text = text[..dash];
        }

        var core = text.Split('.');
        return core.Length == 3
            && TryParseNumber(core[0], out major)
            && TryParseNumber(core[1], out minor)
            && TryParseNumber(core[2], out patch);
    }

    public static int Compare(
        (int Major, int Minor, int Patch, string[] Prerelease) left,
        (int Major, int Minor, int Patch, string[] Prerelease) right)
    {
        var order = left.Major.CompareTo(right.Major);
        if (order == 0) order = left.Minor.CompareTo(right.Minor);
        if (order == 0) order = left.Patch.CompareTo(right.Patch);
        if (order != 0) return order;

        // A release sorts above any of its prereleases.
        if (left.Prerelease.Length == 0 || right.Prerelease.Length == 0)
            return left.Prerelease.Length == right.Prerelease.Length ? 0 : left.Prerelease.Length == 0 ? 1 : -1;

        for (var index = 0; index < Math.Min(left.Prerelease.Length, right.Prerelease.Length); index++)
        {
            var a = left.Prerelease[index];
            var b = right.Prerelease[index];
            var aNumeric = a.All(char.IsAsciiDigit);
            var bNumeric = b.All(char.IsAsciiDigit);
            order = (aNumeric, bNumeric) switch
            {
                (true, true) => a.Length != b.Length ? a.Length.CompareTo(b.Length) : string.CompareOrdinal(a, b),
                (true, false) => -1,
                (false, true) => 1,
                _ => string.CompareOrdinal(a, b)
            };
            if (order != 0) return Math.Sign(order);
        }

        return left.Prerelease.Length.CompareTo(right.Prerelease.Length);
    }

    public static bool TryCompare(string? left, string? right, out int order)
    {
        order = 0;
        if (!TryParse(left, out var lMajor, out var lMinor, out var lPatch, out var lPre)
            || !TryParse(right, out var rMajor, out var rMinor, out var rPatch, out var rPre))
            return false;
        order = Compare((lMajor, lMinor, lPatch, lPre), (rMajor, rMinor, rPatch, rPre));
        return true;
    }

    /// <summary>
    /// A range is valid when its minimum parses and its maximum, if given, parses and lies above
    /// the minimum.
    /// </summary>
    public static bool IsValidRange(ConnectorVersionRange? range)
        => range is not null
            && TryParse(range.MinimumInclusive, out _, out _, out _, out _)
            && (range.MaximumExclusive is null
                || (TryCompare(range.MinimumInclusive, range.MaximumExclusive, out var order) && order < 0));

    public static bool IsInRange(string? version, ConnectorVersionRange? range)
    {
        if (!IsValidRange(range) || !TryCompare(version, range!.MinimumInclusive, out var lower) || lower < 0)
            return false;
        return range.MaximumExclusive is null
            || (TryCompare(version, range.MaximumExclusive, out var upper) && upper < 0);
    }

    private static bool TryParseNumber(string text, out int value)
    {
        value = 0;
        return text.Length > 0
            && text.All(char.IsAsciiDigit)
            && (text.Length == 1 || text[0] != '0')
            && int.TryParse(text, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out value);
    }

    private static bool ValidIdentifiers(string text, bool numericRule)
    {
        foreach (var identifier in text.Split('.'))
        {
            if (identifier.Length == 0
                || !identifier.All(character => char.IsAsciiLetterOrDigit(character) || character == '-'))
                return false;
            // Numeric prerelease identifiers carry no leading zero.
            if (numericRule && identifier.Length > 1 && identifier[0] == '0' && identifier.All(char.IsAsciiDigit))
                return false;
        }
        return true;
    }
}
