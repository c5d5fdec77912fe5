using System.Collections.Generic;
using Serilog;

namespace ObmeNo.Core.Utils;

/// <summary>
///     Bounds the query window derived from a stored last-closed-time cursor so that a stalled cursor cannot
///     push the query back to an arbitrarily old closing time.
/// </summary>
public static class StaleCursorLookback
{
    /// <summary>
    ///     Key under which the last successfully queried closing-time cursor is stored in the last-run data.
    /// </summary>
    internal const string LastClosedTimeQueriedKey = "LAST_CLOSED_TIME_QUERIED";

    /// <summary>
    ///     Leading phrase of the warning logged when a stale cursor is clamped.
    /// </summary>
    internal const string StaleCursorClampedLogPhrase = "Stale-cursor lookback clamped";

    /// <summary>
    ///     Where the resolved query-window start came from. Drives which log line to emit.
    /// </summary>
    internal enum WindowStartSource
    {
        Cursor,
        StaleCursorClamped,
        FutureCursor,
        Fallback
    }

    /// <summary>
    ///     Resolves the start of the closed-incident query window and reports which source it came from.
    ///     The cursor is honored only when it is newer than now - maxLookback and not after now; a stale cursor
    ///     is clamped to that floor, and a future cursor or a missing one falls back to the capped lookback.
    /// </summary>
    internal static (DateTime windowStart, WindowStartSource source, DateTime? cursor) ResolveWindowStart(
        Dictionary<string, object> lastRunData,
        DateTime now,
        TimeSpan fallbackLookback,
        TimeSpan maxLookback)
    {
        // Example: now 12:00 with maxLookback 24h gives a floor of 12:00 the previous day;
        // fallback 48h is cut to 24h.
        var floor = now - maxLookback;
        var effectiveFallback = fallbackLookback < maxLookback ? fallbackLookback : maxLookback;

        // A value stored under the key that is not a DateTime is treated like a missing cursor.
        if (lastRunData.TryGetValue(LastClosedTimeQueriedKey, out var cursorRaw) && cursorRaw is DateTime cursor)
        {
            // A future cursor would give an empty or inverted window, so the fallback is used
            // instead.
            if (cursor > now)
            {
                return (now - effectiveFallback, WindowStartSource.FutureCursor, cursor);
            }

            // A cursor exactly at the floor counts as stale and is replaced by the floor itself,
            // so older closings are skipped this run.
            return cursor > floor
                ? (cursor, WindowStartSource.Cursor, cursor)
                : (floor, WindowStartSource.StaleCursorClamped, cursor);
        }

        return (now - effectiveFallback, WindowStartSource.Fallback, null);
    }

    /// <summary>
    ///     Parses a configured positive integer setting. An empty value yields the default; a malformed or
    ///     non-positive value yields the default and sets <paramref name="invalid" />.
    /// </summary>
    internal static int ResolvePositiveIntSetting(string? raw, int defaultValue, out bool invalid)
    {
        invalid = false;
        if (string.IsNullOrWhiteSpace(raw))
        {
            return defaultValue;
        }

        // Surrounding whitespace is tolerated; zero, negatives and values beyond int range all
        // count as invalid.
        if (int.TryParse(raw.Trim(), out var parsed) && parsed > 0)
        {
            return parsed;
        }

        invalid = true;
        return defaultValue;
    }

    /// <summary>
    ///     Raises the lookback cap to at least the poll interval, so incidents that closed between two runs are
    ///     not left outside every window, and clamps the fallback lookback to the resulting cap.
    /// </summary>
    internal static (int effectiveFallbackHours, int effectiveMaxHours) ResolveEffectiveLookback(
        int fallbackHours,
        int maxLookbackHours,
        double? pollIntervalHours,
        out bool capRaisedToPollInterval,
        out bool fallbackClampedToCap)
    {
        capRaisedToPollInterval = false;
        fallbackClampedToCap = false;

        // A null or non-positive poll interval leaves the cap unchanged. Example: cap 2h, poll
        // 2.5h raises the cap to 3h.
        if (pollIntervalHours is > 0 && maxLookbackHours < pollIntervalHours)
        {
            maxLookbackHours = (int)Math.Ceiling(pollIntervalHours.Value);
            capRaisedToPollInterval = true;
        }

        // Runs after the cap is raised, so the fallback is compared with the final cap.
        if (fallbackHours > maxLookbackHours)
        {
            fallbackHours = maxLookbackHours;
            fallbackClampedToCap = true;
        }

        return (fallbackHours, maxLookbackHours);
    }

    /// <summary>
    ///     Copies the prior cursor into the results so that it is kept as it was, or removes the cursor key from
    ///     the results when there was no prior cursor.
    /// </summary>
    internal static void PreserveCursorOnBackfill(
        IDictionary<string, object> resultsData,
        IReadOnlyDictionary<string, object> lastRunData)
    {
        // Keeping the prior value means a backfill run never moves the stored cursor forward or
        // back.
        if (lastRunData.TryGetValue(LastClosedTimeQueriedKey, out var prior))
        {
            resultsData[LastClosedTimeQueriedKey] = prior;
        }
        else
        {
            resultsData.Remove(LastClosedTimeQueriedKey);
        }
    }

    /// <summary>
    ///     Treats the given time as local wall-clock time and attaches the machine's current UTC offset.
    /// </summary>
    internal static DateTimeOffset AsLocalOffset(DateTime start)
    {
        // Uses today's offset, not the offset in effect at that date, so times across a
        // daylight-saving change are off by the shift.
        return new DateTimeOffset(DateTime.SpecifyKind(start, DateTimeKind.Unspecified), DateTimeOffset.Now.Offset);
    }

    /// <summary>
    ///     Emits a warning when the window start came from a stale or a future cursor.
    /// </summary>
    internal static void LogWindowStart(
        ILogger logger,
        WindowStartSource source,
        DateTime? cursor,
        DateTime now,
        int maxLookbackHours)
    {
        // Cursor and Fallback sources are not logged here.
        switch (source)
        {
            case WindowStartSource.StaleCursorClamped:
                logger.Warning(
                    "Stale-cursor lookback clamped: cursor {LastTime} is {AgeHours:F1}h old, beyond the {Cap}h cap; " +
                    "incidents closed more than {Cap}h ago are skipped this run and require a backfill to recover.",
                    cursor, (now - cursor.Value).TotalHours, maxLookbackHours);
                break;
            case WindowStartSource.FutureCursor:
                logger.Warning(
                    "Stale-cursor lookback: cursor {Cursor} is in the future (source clock skew or bad ClosedAt); " +
                    "treating as unusable and falling back to the capped lookback window.", cursor);
                break;
        }
    }
}
