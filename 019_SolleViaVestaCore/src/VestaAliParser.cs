/*
 * Builds a VestaAliRecord from a list of text strings, or returns null when no string holds a
 * ###-###-#### number followed by CBN. From that match on, the strings are cut into 40-character
 * rows. Fields are then pulled by regex from single rows or from the rows joined with newlines.
 * The ESN row anchors both the address rows and the locality search, and the first timestamp row
 * gives a DateTimeOffset. That offset comes from a fixed abbreviation table or from the supplied
 * zone.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace SolleVia.Vesta.Core;

internal static partial class VestaAliParser
{
    /// <summary>
    /// The match index becomes the cut point, so text before the number on that string is dropped.
    /// </summary>
    [GeneratedRegex(@"\d{3}-\d{3}-\d{4}\s+CBN", RegexOptions.CultureInvariant)]
    private static partial Regex Start();

    /// <summary>
    /// The zone letters must sit directly against the clock, and a single letter-or-digit token
    /// after whitespace is captured as the class.
    /// </summary>
    [GeneratedRegex(
        @"^[ \t]*(?<date>\d{2}/\d{2}/\d{4})[ \t]+(?<clock>\d{2}:\d{2}:\d{2}(?:\.\d+)?)(?<zone>[A-Za-z]+)?(?=[ \t]|$)(?:[ \t]+(?<class>[A-Za-z0-9]+))?",
        RegexOptions.CultureInvariant, 50)]
    private static partial Regex TimestampRow();

    /// <summary>
    /// Timeout for the inline Regex calls, the same 50 ms as the generated timestamp pattern.
    /// </summary>
    private static readonly TimeSpan RegexTimeout = TimeSpan.FromMilliseconds(50);

    public static VestaAliRecord? Parse(IReadOnlyList<string> strings, TimeZoneInfo sourceZone)
    {
        int first = -1;
        Match? start = null;
        for (int i = 0; i < strings.Count; i++)
        {
            Match m = Start().Match(strings[i]);
            if (!m.Success) continue;
            first = i;
            start = m;
            break;
        }

        if (first < 0)
            return null;

        var rows = CollectRows(strings, first, start!.Index);
        var raw = string.Join('\n', rows);
        // Holds -1 when no row has ESN followed by digits, which also disables the address,
        // locality and provider lookups.
        int esn = rows.FindIndex(line => Regex.IsMatch(line, @"\bESN\s+\d+", RegexOptions.CultureInvariant, RegexTimeout));
        int locality = FindLocalityIndex(rows, esn);

        // Takes the rows between ESN and the locality row, or one row when no locality follows,
        // and stops at the first row containing a colon; for example, esn 3 and locality 6 take
        // rows 4 and 5.
        string[] address = esn >= 0 && esn + 1 < rows.Count
            ? rows.Skip(esn + 1).Take(locality > esn ? locality - esn - 1 : 1).TakeWhile(line => !line.Contains(':')).ToArray()
            : [];
        // Rows are concatenated with no separator because they are 40-character slices of the same
        // text.
        string? addressText = address.Length == 0 ? null : Regex.Replace(string.Concat(address), @"[ \t]+", " ", RegexOptions.CultureInvariant, RegexTimeout).Trim();
        // Captures a house number with an optional letter suffix, plus a lone letter only when two
        // spaces or the line end follow it; for example, "123 N  MAIN" gives "123 N".
        string? serviceAddress = address.Length == 0 ? null : Field(@"^(\d+[A-Za-z]?(?:[ \t]+[A-Za-z](?=[ \t]{2,}|$))?)[ \t]+", address[0]);
        if (serviceAddress is not null)
            serviceAddress = Regex.Replace(serviceAddress, @"[ \t]+", " ");

        string? locationLine = locality < 0 ? null : rows[locality];
        Match? timestamp = rows.Select(line => TimestampRow().Match(line)).FirstOrDefault(m => m.Success);
        DateTimeOffset? sourceTimestamp = null;
        // DateTimeStyles.None leaves the kind Unspecified, so any offset can be attached below;
        // fractions longer than seven digits fail to parse and leave no timestamp.
        if (timestamp is not null
            && DateTime.TryParseExact(
                timestamp.Groups["date"].Value + " " + timestamp.Groups["clock"].Value,
                ["MM/dd/yyyy HH:mm:ss.FFFFFFF", "MM/dd/yyyy HH:mm:ss"],
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out DateTime sourceLocal))
        {
            string zoneText = timestamp.Groups["zone"].Value;
            // An abbreviation missing from this table yields no timestamp at all, not a fallback
            // to sourceZone.
            int? offsetHours = zoneText.ToUpperInvariant() switch
            {
                "UTC" or "GMT" => 0,
                "AST" or "EDT" => -4,
                "ADT" => -3,
                "EST" or "CDT" => -5,
                "CST" or "MDT" => -6,
                "MST" or "PDT" => -7,
                "PST" or "AKDT" => -8,
                "HDT" or "AKST" => -9,
                "HST" => -10,
                _ => null
            };
            try
            {
                // Without zone text, local times skipped or repeated by a daylight-saving change
                // in sourceZone are left null rather than guessed.
                if (offsetHours is not null)
                    sourceTimestamp = new DateTimeOffset(sourceLocal, TimeSpan.FromHours(offsetHours.Value));
                else if (zoneText.Length == 0
                         && !sourceZone.IsInvalidTime(sourceLocal)
                         && !sourceZone.IsAmbiguousTime(sourceLocal))
                    sourceTimestamp = new DateTimeOffset(sourceLocal, sourceZone.GetUtcOffset(sourceLocal));
            }
            catch (ArgumentException)
            {
            }
        }

        double? y = NumberField(@"Y=([+-]?\d+\.\d+)");
        double? x = NumberField(@"X=([+-]?\d+\.\d+)");
        if (y is < -90 or > 90)
            y = null;
        if (x is < -180 or > 180)
            x = null;

        double? accuracyMeters = NumberField(@"within\s+([\d.]+)\s*meters");
        double? confidence = NumberField(@"(\d+)%\s*sure");
        // Carrier code is the first non-space token after the callback number on the first row.
        string? carrierCode = Field(@"CBN[ \t]+[+\d-]+[ \t]+(\S+)", rows[0]);
        string? provider = esn >= 0 ? Field(@"^(.+?)\s+ESN\s+", rows[esn]) : null;
        // ESN on the first row, or a provider starting with CBN, means ESN shares a row with the
        // callback number, so the carrier code is used instead.
        if (esn == 0 || provider?.StartsWith("CBN", StringComparison.OrdinalIgnoreCase) == true)
            provider = null;

        return new VestaAliRecord(rows.ToArray(), raw,
            Field(@"^(\d{3}-\d{3}-\d{4})", null),
            Field(@"CBN[ \t]+(\+?[\d-]+)", rows[0]),
            provider ?? carrierCode,
            timestamp is null || !timestamp.Groups["class"].Success ? null : timestamp.Groups["class"].Value,
            esn >= 0 ? Field(@"\bESN\s+(\d+)", rows[esn]) : null,
            serviceAddress,
            addressText,
            locationLine is null ? null : Field(@"^(.+?)\s{2,}[A-Z]{2}\s*$", locationLine),
            locationLine is null ? null : Field(@"\s{2,}([A-Z]{2})\s*$", locationLine),
            y,
            x,
            accuracyMeters is >= 0 ? accuracyMeters : null,
            confidence is >= 0 and <= 100 ? confidence : null,
            Field("LocTechn:([^\n]+)", null),
            sourceTimestamp) { CarrierCode = carrierCode };

        // Searches text, or all rows when text is null, and returns the first group trimmed, or
        // null when nothing matches.
        string? Field(string pattern, string? text = null)
        {
            Match m = Regex.Match(text ?? raw, pattern, RegexOptions.CultureInvariant, RegexTimeout);
            return m.Success ? m.Groups[1].Value.Trim() : null;
        }

        // Unparsable captures such as "1.2.3" and infinite values become null.
        double? NumberField(string pattern) =>
            double.TryParse(Field(pattern, null), NumberStyles.Float,
                CultureInfo.InvariantCulture, out double value) && double.IsFinite(value)
                ? value
                : null;
    }

    /// <summary>
    /// Starts two rows after ESN, so the first address row is never chosen, and stops at a
    /// Comments: or Tabular/Legacy row. The last row ending in two spaces plus two capitals wins,
    /// and a Township: row resets the result, so only a later match counts.
    /// </summary>
    private static int FindLocalityIndex(IReadOnlyList<string> lines, int esnIndex)
    {
        if (esnIndex < 0)
            return -1;
        int result = -1;
        for (int i = esnIndex + 2; i < lines.Count; i++)
        {
            string line = lines[i].TrimStart();
            if (line.StartsWith("Comments:", StringComparison.OrdinalIgnoreCase)
                || line.Contains("Tabular/Legacy", StringComparison.Ordinal))
                break;
            if (line.StartsWith("Township:", StringComparison.OrdinalIgnoreCase))
                result = -1;
            else if (Regex.IsMatch(line, @"^.+[ \t]{2,}[A-Z]{2}[ \t]*$", RegexOptions.CultureInvariant, RegexTimeout))
                result = i;
        }
        return result;
    }

    /// <summary>
    /// Splits each string into 40-character rows, so a 95-character string gives 40, 40 and 15. It
    /// stops at 128 rows or right after a row containing Tabular/Legacy, which is kept.
    /// </summary>
    private static List<string> CollectRows(IReadOnlyList<string> strings, int first, int startIndex)
    {
        var rows = new List<string>();
        for (int i = first; i < strings.Count && rows.Count < 128; i++)
        {
            string raw = i == first ? strings[i][startIndex..] : strings[i];
            for (int offset = 0; offset < raw.Length && rows.Count < 128; offset += 40)
            {
                string row = raw.Substring(offset, Math.Min(40, raw.Length - offset));
                rows.Add(row);
                if (row.Contains("Tabular/Legacy", StringComparison.Ordinal))
                    return rows;
            }
        }

        return rows;
    }
}
