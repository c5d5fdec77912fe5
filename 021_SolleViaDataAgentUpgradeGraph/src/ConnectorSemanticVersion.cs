using SolleVia.DataAgent.ConnectorContracts;

namespace SolleVia.DataAgent.UpgradeGraph;

/// <summary>
/// An exact SemVer 2.0 version. Ordering follows SemVer precedence, so build metadata does not
/// take part and "1.0.0+a" compares equal to "1.0.0+b".
/// </summary>
public readonly struct ConnectorSemanticVersion : IComparable<ConnectorSemanticVersion>
{
    private readonly (int Major, int Minor, int Patch, string[] Prerelease) _parts;

    private ConnectorSemanticVersion((int, int, int, string[]) parts)
    {
        _parts = parts;
    }

    public static bool TryParse(string? value, out ConnectorSemanticVersion version)
    {
        var parsed = ConnectorVersionText.TryParse(value, out var major, out var minor, out var patch, out var prerelease);
        version = parsed ? new ConnectorSemanticVersion((major, minor, patch, prerelease)) : default;
        return parsed;
    }

    /// <summary>
    /// True when the version parses and lies in [MinimumInclusive, MaximumExclusive); an
    /// unparsable version or range gives false.
    /// </summary>
    public static bool IsInRange(string? version, ConnectorVersionRange? range)
        => ConnectorVersionText.IsInRange(version, range);

    public int CompareTo(ConnectorSemanticVersion other)
        => ConnectorVersionText.Compare(
            (_parts.Major, _parts.Minor, _parts.Patch, _parts.Prerelease ?? Array.Empty<string>()),
            (other._parts.Major, other._parts.Minor, other._parts.Patch, other._parts.Prerelease ?? Array.Empty<string>()));
}
