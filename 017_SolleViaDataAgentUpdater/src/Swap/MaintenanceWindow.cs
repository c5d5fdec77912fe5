using System.Globalization;

namespace SolleVia.DataAgent.Updater.Swap;

/// <summary>A daily window of local time, written <c>HH:mm-HH:mm</c>; one that ends before it starts runs over midnight.</summary>
internal sealed record MaintenanceWindow(TimeOnly Start, TimeOnly End)
{
    /// <summary>The window a setting names, or null when the setting is empty.</summary>
    /// <exception cref="FormatException">The setting is not two times joined by '-', or names an empty window.</exception>
    public static MaintenanceWindow? Parse(string? setting)
    {
        if (string.IsNullOrWhiteSpace(setting))
        {
            return null;
        }

        var parts = setting.Split('-');
        if (parts.Length != 2
            || !TimeOnly.TryParseExact(parts[0].Trim(), "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out var start)
            || !TimeOnly.TryParseExact(parts[1].Trim(), "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out var end))
        {
            throw new FormatException($"'{setting}' is not a window written HH:mm-HH:mm.");
        }

        if (start == end)
        {
            throw new FormatException($"'{setting}' is an empty window.");
        }

        return new MaintenanceWindow(start, end);
    }

    /// <summary>Whether a time of day falls in the window, its start included and its end not.</summary>
    public bool Contains(TimeOnly time) => time.IsBetween(Start, End);
}
