/*
 * Turns a comma-separated position list from Quartz job data into a case-insensitive set and tests
 * positions against it. An empty set means every position is included.
 */
using Quartz;

namespace ObmeNo.Core;

/// <summary>
/// Position-based inclusion filter for connector processing.
/// An empty or whitespace value (the default) includes every position.
/// </summary>
internal static class PositionInclusionFilter
{
    public const string Key = "filter.position_include";
    public const string SkippedStatus = "Skipped by position inclusion filter";

    public static IReadOnlySet<string> Parse(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }

        // For example, " A, b ,,a " becomes {"A","b"}, because entries are trimmed, blanks are
        // dropped and "a" duplicates "A" when case is ignored.
        return value
            .Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    public static IReadOnlySet<string> FromJobData(JobDataMap? jobDataMap)
    {
        // A missing map or key is treated like an empty value, so everything is included.
        return jobDataMap is not null && jobDataMap.TryGetString(Key, out var value)
            ? Parse(value)
            : Parse(null);
    }

    public static bool ShouldInclude(string position, IReadOnlySet<string> includedPositions)
    {
        // With a non-empty set, a blank position is excluded. Other positions are trimmed before
        // the case-insensitive lookup.
        return includedPositions.Count == 0
            || (!string.IsNullOrWhiteSpace(position) && includedPositions.Contains(position.Trim()));
    }
}
