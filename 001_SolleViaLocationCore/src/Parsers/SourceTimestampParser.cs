using System.Globalization;
using System.Text.RegularExpressions;

namespace SolleVia.Location.Core.Parsers;

/// <summary>
/// Parses the dispatcher-visible timestamp that legacy feeds emit as a date/time/timezone
/// triple (NENA display <c>"09:49 11/13/24"</c>, phase 1 <c>"08:41:45 2017-02-27 EDT"</c>)
/// into a <see cref="DateTimeOffset"/>.
/// </summary>
/// <remarks>
/// <para>
/// Variants handled, isolated to this class:
/// </para>
/// <list type="bullet">
/// <item><description>Date — a single token of digit groups separated by <c>-</c> or <c>/</c>
/// (year-first or month-first, two- or four-digit year), read with invariant-culture rules; an
/// ISO 8601 <c>T</c> between date and time is treated as a separator.</description></item>
/// <item><description>Time zone — a numeric offset (<c>-04:00</c>, <c>-0400</c>, <c>+04</c>,
/// bounds-checked to -14:00/+14:00), a fixed US abbreviation or UTC/GMT/Z, a one-letter zone
/// identity mapped to a regional IANA zone, or an IANA id containing <c>/</c>; unknown tokens
/// fall back to the local zone and are reported.</description></item>
/// <item><description>Time — 12- or 24-hour, fractional seconds, and an explicit AM/PM meridiem
/// that may sit immediately after the time (<c>10:14:56AM</c>) or stand alone as its own
/// token.</description></item>
/// </list>
/// <para>
/// Numeric offsets with a non-zero minute component (e.g. <c>+03:30</c> or <c>+0330</c>) are
/// accepted. Values are rejected only when the hours component exceeds 14 or a minute value
/// is 60 or greater. Text that does not fit the token form is handed to
/// <see cref="DateTimeOffset.TryParse(string, IFormatProvider, DateTimeStyles, out DateTimeOffset)"/>.
/// </para>
/// </remarks>
internal static partial class SourceTimestampParser
{
    /// <summary>
    /// Letters map to IANA ids so that the returned offset follows daylight saving for the parsed
    /// date.
    /// </summary>
    private static readonly Dictionary<string, string> SingleLetterIanaIds = new(StringComparer.OrdinalIgnoreCase)
    {
        ["E"] = "America/New_York",
        ["C"] = "America/Chicago",
        ["M"] = "America/Denver",
        ["P"] = "America/Los_Angeles",
        ["A"] = "America/Anchorage",
        ["H"] = "Pacific/Honolulu",
    };

    /// <summary>
    /// Each entry is a fixed offset whatever the date, so "EST" in July still gives -05:00; lookups
    /// ignore case.
    /// </summary>
    private static readonly Dictionary<string, TimeSpan> FixedOffsetAbbreviations = new(StringComparer.OrdinalIgnoreCase)
    {
        ["UTC"] = TimeSpan.Zero,
        ["GMT"] = TimeSpan.Zero,
        ["Z"] = TimeSpan.Zero,
        ["EST"] = TimeSpan.FromHours(-5),
        ["EDT"] = TimeSpan.FromHours(-4),
        ["CST"] = TimeSpan.FromHours(-6),
        ["CDT"] = TimeSpan.FromHours(-5),
        ["MST"] = TimeSpan.FromHours(-7),
        ["MDT"] = TimeSpan.FromHours(-6),
        ["PST"] = TimeSpan.FromHours(-8),
        ["PDT"] = TimeSpan.FromHours(-7),
        ["AKST"] = TimeSpan.FromHours(-9),
        ["AKDT"] = TimeSpan.FromHours(-8),
        ["HST"] = TimeSpan.FromHours(-10),
        ["HAST"] = TimeSpan.FromHours(-10),
        ["HADT"] = TimeSpan.FromHours(-9),
        ["ES"] = TimeSpan.FromHours(-5),
        ["ED"] = TimeSpan.FromHours(-4),
        ["CS"] = TimeSpan.FromHours(-6),
        ["CD"] = TimeSpan.FromHours(-5),
        ["MS"] = TimeSpan.FromHours(-7),
        ["MD"] = TimeSpan.FromHours(-6),
        ["PS"] = TimeSpan.FromHours(-8),
        ["PD"] = TimeSpan.FromHours(-7),
        ["AS"] = TimeSpan.FromHours(-9),
        ["AD"] = TimeSpan.FromHours(-8),
        ["HS"] = TimeSpan.FromHours(-10),
        ["HD"] = TimeSpan.FromHours(-9),
    };

    /// <summary>
    /// Accepts both year-first and month-first shapes; which field is the year is left to the
    /// invariant-culture date parse later.
    /// </summary>
    [GeneratedRegex(@"^\d{1,4}[-/]\d{1,2}[-/]\d{1,4}$")]
    private static partial Regex DateTokenRegex();

    /// <summary>
    /// The optional tail lets a meridiem or zone be fused to the time, e.g. "10:14:56AM" or
    /// "08:41:45-04:00"; up to four letters are allowed in the tail.
    /// </summary>
    [GeneratedRegex(@"^(?<time>\d{1,2}:\d{1,2}(?::\d{1,2}(?:\.\d+)?)?)(?<tz>[A-Za-z]{1,4}|[+-]\d{2}(?::?\d{2})?|Z)?$")]
    private static partial Regex TimeTokenRegex();

    [GeneratedRegex(@"^(?<sign>[+-])(?<h>\d{2})(?::?(?<m>\d{2}))?$")]
    private static partial Regex NumericOffsetRegex();

    [GeneratedRegex(@"(?<=\d)T(?=\d)")]
    private static partial Regex IsoDateTimeSeparatorRegex();

    /// <summary>
    /// Attempts to parse the dispatcher-visible date/time/timezone triple.
    /// </summary>
    /// <param name="value">Timestamp text such as <c>"09:49 11/13/24"</c> or <c>"08:41:45 2017-02-27 EDT"</c>.</param>
    /// <param name="result">The parsed value when the method returns <c>true</c>.</param>
    /// <returns><c>true</c> when the text matched a known combination of date, time, and time zone.</returns>
    public static bool TryParse(string? value, out DateTimeOffset result) =>
        TryParse(value, out result, out _);

    /// <summary>
    /// Attempts to parse the dispatcher-visible date/time/timezone triple and reports when the
    /// offset came from the local-zone fallback for an unrecognized time-zone token.
    /// </summary>
    /// <param name="value">Timestamp text such as <c>"09:49 11/13/24"</c> or <c>"08:41:45 2017-02-27 EDT"</c>.</param>
    /// <param name="result">The parsed value when the method returns <c>true</c>.</param>
    /// <param name="unrecognizedTimeZone">
    /// The time-zone token that could not be resolved and fell back to the local zone, or
    /// <c>null</c> when the offset is authoritative.
    /// </param>
    /// <returns><c>true</c> when the text matched a known combination of date, time, and time zone.</returns>
    public static bool TryParse(string? value, out DateTimeOffset result, out string? unrecognizedTimeZone)
    {
        result = default;
        unrecognizedTimeZone = null;

        // Null, empty or whitespace input gives false with result left at default.
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        var trimmed = value.Trim();

        if (TryParseStructured(trimmed, out result, out unrecognizedTimeZone))
        {
            return true;
        }

        // The library fallback runs only when the token reading fails, and a success from it never
        // reports an unrecognized zone.
        if (DateTimeOffset.TryParse(trimmed, CultureInfo.InvariantCulture, DateTimeStyles.None, out result))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Parses whitespace-separated tokens rather than requiring one exact format. Each token is
    /// classified by content as a meridiem, a date, a time (including fractional seconds), or a
    /// time zone (named, offset, one-letter, and bare <c>Z</c>). A time token with a fused
    /// AM/PM or zone tail is split, the <c>10:14:56AM</c> shape.
    /// </summary>
    private static bool TryParseStructured(string input, out DateTimeOffset result, out string? unrecognizedTimeZone)
    {
        result = default;
        unrecognizedTimeZone = null;

        // Only a T between two digits is replaced, so "2017-02-27T08:41:45" splits into date and
        // time, while letters inside zone names are left alone.
        var structuredInput = IsoDateTimeSeparatorRegex().Replace(input, " ");

        var tokens = structuredInput.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        if (tokens.Length == 0)
        {
            return false;
        }

        string? date = null;
        string? time = null;
        string? meridiem = null;
        Func<DateTime, TimeSpan>? offsetSelector = null;
        string? unresolvedToken = null;

        foreach (var raw in tokens)
        {
            var token = raw.Trim();
            if (token.Length == 0)
            {
                continue;
            }

            // Only the first meridiem is kept; a later "AM" or "PM" falls through to the other
            // checks.
            if (meridiem is null && IsMeridiem(token))
            {
                meridiem = token.ToUpperInvariant();
                continue;
            }

            // Only the first date token is kept; a second date-shaped token falls through and may
            // be taken as a time or zone candidate.
            if (date is null && DateTokenRegex().IsMatch(token))
            {
                date = token;
                continue;
            }

            var timeMatch = TimeTokenRegex().Match(token);

            if (time is null && timeMatch.Success)
            {
                time = timeMatch.Groups["time"].Value;

                // A tail on the time token is either an AM/PM meridiem fused onto the time
                // (the "10:14:56AM" shape) or an explicit zone (numeric offset or letters).
                if (timeMatch.Groups["tz"].Success && timeMatch.Groups["tz"].Value.Length > 0)
                {
                    var qualifier = timeMatch.Groups["tz"].Value;

                    if (IsMeridiem(qualifier))
                    {
                        meridiem = qualifier.ToUpperInvariant();
                    }
                    else if (TryResolveTimeZone(qualifier, out var tailOffset))
                    {
                        // A zone fused to the time replaces any zone already read from an earlier
                        // token, while separate zone tokens keep the first one found.
                        offsetSelector = tailOffset;
                    }
                    else if (unresolvedToken is null)
                    {
                        unresolvedToken = qualifier;
                    }
                }

                continue;
            }

            if (TryResolveTimeZone(token, out var resolved))
            {
                if (offsetSelector is null)
                {
                    offsetSelector = resolved;
                }

                continue;
            }

            if (LooksLikeTimeZoneCandidate(token) && unresolvedToken is null)
            {
                unresolvedToken = token;
            }
        }

        // Both a date and a time are required; a lone time such as "09:49" fails here and is left
        // to the library fallback.
        if (date is null || time is null)
        {
            return false;
        }

        var combined = meridiem is null ? $"{date} {time}" : $"{date} {time} {meridiem}";

        // A 12-hour time with "PM" becomes afternoon here, and "13:00 PM" fails and sends the text
        // to the library fallback.
        if (!DateTime.TryParse(combined, CultureInfo.InvariantCulture, DateTimeStyles.None, out var wall))
        {
            return false;
        }

        // With no resolvable zone the host's local offset for that wall time is used.
        var offset = offsetSelector is not null
            ? offsetSelector(wall)
            : TimeZoneInfo.Local.GetUtcOffset(wall);

        // Unspecified kind lets the constructor accept any offset; a Local or Utc kind that
        // disagreed with the offset would throw.
        result = new DateTimeOffset(DateTime.SpecifyKind(wall, DateTimeKind.Unspecified), offset);

        if (offsetSelector is null)
        {
            // A stray token is reported only when the local fallback was used; once a zone
            // resolved, leftovers are ignored.
            unrecognizedTimeZone = unresolvedToken;
        }

        return true;
    }

    private static bool TryResolveTimeZone(string token, out Func<DateTime, TimeSpan>? offsetSelector)
    {
        offsetSelector = null;

        if (string.IsNullOrEmpty(token))
        {
            return false;
        }

        // Numeric offset: -04:00, -0400, +04. The combined offset must fit a real UTC
        // offset — hours beyond 14 or minutes of 60 or more are rejected.
        var numeric = NumericOffsetRegex().Match(token);
        if (numeric.Success)
        {
            var sign = numeric.Groups["sign"].Value == "-" ? -1 : 1;
            if (!int.TryParse(numeric.Groups["h"].Value, out var hours))
            {
                return false;
            }

            var minutes = numeric.Groups["m"].Success && numeric.Groups["m"].Value.Length > 0
                ? int.Parse(numeric.Groups["m"].Value, CultureInfo.InvariantCulture)
                : 0;

            // "+1500" and "+0460" are rejected here; "+1400" and "-0330" pass.
            if (minutes >= 60 || hours > 14)
            {
                return false;
            }

            var totalMinutes = sign * ((hours * 60) + minutes);

            // Also rejects "+14:30", which passes the hour check but exceeds 840 minutes.
            if (totalMinutes < -840 || totalMinutes > 840)
            {
                return false;
            }

            var offset = TimeSpan.FromMinutes(totalMinutes);
            offsetSelector = _ => offset;
            return true;
        }

        // Fixed-offset abbreviations (UTC, GMT, Z, EST, EDT, ES, ED, ...).
        if (FixedOffsetAbbreviations.TryGetValue(token, out var fixedOffset))
        {
            offsetSelector = _ => fixedOffset;
            return true;
        }

        // One-letter zone identities map to a regional IANA zone and return DST-aware offsets.
        // Single letters are never looked up directly as zone ids, since some of them would
        // resolve to unrelated zones on some platforms.
        if (SingleLetterIanaIds.TryGetValue(token, out var letterId) && TryGetTimeZoneInfo(letterId, out var letterTz))
        {
            // Invalid or ambiguous wall times around a daylight-saving change get the zone's
            // standard offset by library rule.
            offsetSelector = dt => letterTz!.GetUtcOffset(DateTime.SpecifyKind(dt, DateTimeKind.Unspecified));
            return true;
        }

        // Only tokens with a slash are tried as zone ids, so bare words never reach the system
        // zone lookup.
        if (token.Contains('/') && TryGetTimeZoneInfo(token, out var ianaTz))
        {
            offsetSelector = dt => ianaTz!.GetUtcOffset(DateTime.SpecifyKind(dt, DateTimeKind.Unspecified));
            return true;
        }

        return false;
    }

    private static bool IsMeridiem(string token) =>
        string.Equals(token, "AM", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(token, "PM", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Whether an unrecognized token is plausibly a time-zone identifier: a signed token, a
    /// token containing a slash, or up to five letters. Other tokens are not reported as
    /// unrecognized zones.
    /// </summary>
    private static bool LooksLikeTimeZoneCandidate(string token)
    {
        if (string.IsNullOrEmpty(token))
        {
            return false;
        }

        if (token[0] == '+' || token[0] == '-')
        {
            return true;
        }

        if (token.Contains('/'))
        {
            return true;
        }

        if (token.Length <= 5 && token.All(char.IsLetter))
        {
            return true;
        }

        return false;
    }

    private static bool TryGetTimeZoneInfo(string id, out TimeZoneInfo? tz)
    {
        // Both id styles are tried, since the system lookup may accept only one of them on a given
        // platform.
        if (TryFindDirect(id, out tz))
        {
            return true;
        }

        // IANA-vs-Windows translation NEVER falls back to local time — a caller asserting a
        // specific zone must get the exact clock, or none at all.
        if (TimeZoneInfo.TryConvertIanaIdToWindowsId(id, out var windowsId) && TryFindDirect(windowsId, out tz))
        {
            return true;
        }

        if (TimeZoneInfo.TryConvertWindowsIdToIanaId(id, out var ianaId) && TryFindDirect(ianaId, out tz))
        {
            return true;
        }

        tz = null;
        return false;
    }

    private static bool TryFindDirect(string id, out TimeZoneInfo? tz)
    {
        try
        {
            // Any other exception from the lookup is not caught here and passes to the caller.
            tz = TimeZoneInfo.FindSystemTimeZoneById(id);
            return true;
        }
        catch (TimeZoneNotFoundException)
        {
            tz = null;
            return false;
        }
        catch (InvalidTimeZoneException)
        {
            tz = null;
            return false;
        }
    }
}
