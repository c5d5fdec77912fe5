using System.Globalization;
using SolleVia.Location.Core.Models;

namespace SolleVia.Location.Core.Parsers;

/// <summary>
/// Parses the ALI tabular format — a fixed-field-width, line-oriented record
/// carrying caller, address, coordinate and location-technology fields.
/// </summary>
public class AliTabularParser : ILocationParser
{
    public string ParserType => "ali-tabular";

    public bool CanParse(string rawData)
    {
        if (string.IsNullOrEmpty(rawData))
            return false;

        return rawData.Contains("FMAS:") &&
               rawData.Contains("GLTY:");
    }

    public LocationParseResult Parse(string rawData, DateTimeOffset receivedAt)
    {
        // This is the only failure path; any other input yields a success result, even if every
        // field is null and every line adds a warning.
        if (string.IsNullOrWhiteSpace(rawData))
            return LocationParseResult.Failed("Raw data is empty or whitespace");

        var warnings = new List<string>();

        // Normalise line endings.
        var normalized = rawData
            .Replace("\r\n", "\n")
            .Replace("\r", "\n");
        // A trailing line break leaves an empty last element, and it still counts toward
        // lines.Length in the checks below.
        var lines = normalized.Split('\n');

        // ── Line 1: SID + ANI + callback number + TIME + DATE ──
        // Columns (1-based): SID=1-6, ANI=11-22, callback=24-35, TIME=37-46, DATE=49-58
        string? stationId = null;
        string? ani = null;
        string? callbackNumber = null;
        DateTimeOffset? sourceTimestamp = null;

        if (lines.Length >= 1)
        {
            var l1 = lines[0];
            // Slice returns a shortened field when the line ends inside the column range, so a
            // short line gives partial values rather than null.
            stationId = TrimOrNull(Slice(l1, 1, 6));

            var aniRaw = Slice(l1, 11, 22);
            if (aniRaw is not null)
            {
                // Only digits are kept, so a field such as "(555) 123-4567" becomes "5551234567".
                // If fewer than 7 digits remain, ANI stays null. A line too short to reach column
                // 11 gives a null slice and no warning.
                var digits = new string(aniRaw.Where(char.IsDigit).ToArray());
                if (digits.Length >= 7) ani = digits;
                else warnings.Add("ANI on line 1 has fewer than 7 digits");
            }

            callbackNumber = TrimOrNull(Slice(l1, 24, 35));

            var timeStr = Slice(l1, 37, 46);
            var dateStr = Slice(l1, 49, 58);
            // The slices are not trimmed, so the 10-character time must fill its columns exactly
            // as "HH:mm:ss.f" with one fractional digit (e.g. "14:05:33.7"). Padding spaces make
            // the exact parse fail.
            if (timeStr is not null && dateStr is not null &&
                DateTime.TryParseExact(
                    dateStr + " " + timeStr, "MM/dd/yyyy HH:mm:ss.f",
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsedDt))
            {
                // The parsed time has no zone of its own and is given the offset of receivedAt, so
                // it is read as local to the receiving side.
                sourceTimestamp = new DateTimeOffset(parsedDt, receivedAt.Offset);
            }
            else
            {
                warnings.Add("Could not parse SourceTimestamp from line 1");
            }
        }
        else
        {
            warnings.Add("Line 1 is missing");
        }

        // ── Line 3: TELCO code + class of service ──
        string? telcoCode = null;
        string? classOfService = null;

        if (lines.Length >= 3)
        {
            var l3 = lines[2];
            // TELCO code at cols 1-5
            telcoCode = TrimOrNull(Slice(l3, 1, 5));
            // Class of service: "RESD", "WPH", "BUSN", "COIN" at cols 7-10
            classOfService = NormalizeClassOfService(TrimOrNull(Slice(l3, 7, 10)));
        }
        else
        {
            warnings.Add("Line 3 is missing");
        }

        // ── Line 6: House number + street ──
        // House number at cols 1-4, street (optionally "STREET - SECTOR") at cols 20-44
        string? houseNumber = null;
        string? address = null;
        string? sector = null;
        string? city = null;
        if (lines.Length >= 6)
        {
            var l6 = lines[5];
            houseNumber = TrimOrNull(Slice(l6, 1, 4));

            // Format varies: "STREET_NAME - SUBURB" or "STREET_NAME"
            var streetRaw = TrimOrNull(Slice(l6, 20, 44));
            if (streetRaw is not null)
            {
                // Only the first " - " splits the field, so "MAIN ST - NORTH" gives address "MAIN
                // ST" and sector "NORTH".
                var sep = streetRaw.IndexOf(" - ", StringComparison.Ordinal);
                if (sep >= 0)
                {
                    address = streetRaw[..sep].Trim();
                    sector = streetRaw[(sep + 3)..].Trim();
                }
                else
                {
                    address = streetRaw;
                }
            }

            // Prefix the house number to the street unless it is already there.
            if (!string.IsNullOrWhiteSpace(houseNumber) && !string.IsNullOrWhiteSpace(address)
                && !address.StartsWith(houseNumber, StringComparison.OrdinalIgnoreCase))
            {
                // With house number "12" and street "MAIN ST" this gives "12 MAIN ST". The check
                // is a plain prefix test, so a street such as "120 MAIN" is left without the house
                // number.
                address = houseNumber + " " + address;
            }
        }
        else
        {
            warnings.Add("Line 6 is missing");
        }

        // ── Line 7: City at cols 1-14 ──
        if (lines.Length >= 7)
        {
            city = TrimOrNull(Slice(lines[6], 1, 14));
        }
        else
        {
            warnings.Add("Line 7 is missing");
        }

        // ── Line 12: Coordinates ──
        // X at position 1, Y at position 14
        double? lat = null;
        double? lon = null;

        if (lines.Length >= 12)
        {
            var l12 = lines[11];
            // The markers only produce warnings; the coordinates below are read whether or not the
            // markers are present.
            if (l12.Length < 1 || l12[0] != 'X')
                warnings.Add("Line 12 missing expected 'X' longitude marker at position 1");
            if (l12.Length < 14 || l12[13] != 'Y')
                warnings.Add("Line 12 missing expected 'Y' latitude marker at position 14");

            // Longitude: cols 2-12 (11 chars)
            var lonRaw = TrimOrNull(SliceExact(l12, 2, 12));
            // Parsing uses the invariant culture, so the decimal separator must be '.' whatever
            // the machine's locale.
            if (lonRaw is not null && double.TryParse(lonRaw, CultureInfo.InvariantCulture, out var lonVal))
                lon = lonVal;
            else
                warnings.Add($"Could not parse longitude from line 12: '{lonRaw}'");

            // Latitude: cols 15-25 (11 chars)
            var latRaw = TrimOrNull(SliceExact(l12, 15, 25));
            if (latRaw is not null && double.TryParse(latRaw, CultureInfo.InvariantCulture, out var latVal))
                lat = latVal;
            else
                warnings.Add($"Could not parse latitude from line 12: '{latRaw}'");

        }
        else
        {
            warnings.Add("Line 12 is missing");
        }

        // ── Line 14: ESN at cols 6-8 ──
        // ── Line 20: GLTY (location technology) ──
        string? esn = null;
        string? locationTechnology = null;

        if (lines.Length >= 14)
        {
            esn = TrimOrNull(SliceExact(lines[13], 6, 8));
            if (esn is null)
                warnings.Add("ESN field on line 14 is empty or line is too short");
        }
        else
        {
            warnings.Add("Line 14 is missing");
        }

        // Unlike the other lines, a record with fewer than 20 lines adds no warning here.
        if (lines.Length >= 20)
        {
            // Locate "GLTY:" first, then slice everything after it to end of line
            var l20 = lines[19];
            var gltyIdx = l20.IndexOf("GLTY:", StringComparison.Ordinal);
            if (gltyIdx >= 0)
                locationTechnology = TrimOrNull(l20[(gltyIdx + 5)..]);
            else
                warnings.Add("GLTY label not found on line 20 — LocationTechnology not set");
        }

        // ── Line 21: NOW date/time, used when line 1 gave no timestamp ──
        // Date at cols 6-15 (MM/dd/yyyy), time at cols 17-28 (HH:mm:ss.ff)
        if (sourceTimestamp is null && lines.Length >= 21)
        {
            var l21 = lines[20];
            var nowDateRaw = TrimOrNull(Slice(l21, 6, 15));
            var nowTimeRaw = TrimOrNull(Slice(l21, 17, 28));
            if (nowDateRaw is not null && nowTimeRaw is not null &&
                DateTime.TryParseExact(
                    nowDateRaw + " " + nowTimeRaw, "MM/dd/yyyy HH:mm:ss.ff",
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out var nowDt))
            {
                sourceTimestamp = new DateTimeOffset(nowDt, receivedAt.Offset);
                // The warning is added even when the fallback succeeds, so callers can tell which
                // line the timestamp came from.
                warnings.Add("Used NOW timestamp (line 21) as fallback");
            }
            else
            {
                warnings.Add("Could not parse fallback NOW timestamp from line 21");
            }
        }

        // ── Build coordinates ──
        LocationCoordinates? coordinates = lat.HasValue && lon.HasValue
            ? LocationCoordinates.FromLatLong(lat.Value, lon.Value)
            : null;

        var record = new LocationRecord
        {
            ReceivedAt = receivedAt,
            SourceTimestamp = sourceTimestamp,
            StationId = stationId,
            Ani = ani,
            CallbackNumber = callbackNumber,
            TelcoCode = telcoCode,
            ClassOfService = classOfService,
            HouseNumber = houseNumber,
            Address = address,
            Sector = sector,
            City = city,
            Esn = esn,
            LocationTechnology = locationTechnology,
            Coordinates = coordinates,
            RawData = rawData,
            ParserType = ParserType
        };

        // Warnings are passed as null rather than an empty list when nothing was flagged.
        return LocationParseResult.Succeeded(record, warnings.Count > 0 ? warnings : null);
    }

    /// <summary>Safely slice a line — returns null if the line is shorter than start.</summary>
    private static string? Slice(string line, int start, int end)
    {
        // Converts to a 0-based index. For Slice(line, 11, 22) on a 15-character line, s = 10 and
        // len = min(12, 5) = 5, so columns 11-15 are returned.
        var s = start - 1;
        if (s >= line.Length) return null;
        var len = Math.Min(end - start + 1, line.Length - s);
        return line.Substring(s, len);
    }

    /// <summary>Slice exactly start-end (1-based) or return null if line is too short.</summary>
    private static string? SliceExact(string line, int start, int end)
    {
        // All or nothing: the whole column range must exist, unlike Slice, which returns a partial
        // field.
        if (line.Length < end) return null;
        return line.Substring(start - 1, end - start + 1);
    }

    private static string? TrimOrNull(string? value)
    {
        if (value is null) return null;
        var trimmed = value.Trim();
        // A blank field and a missing field both become null, so callers need only one check.
        return trimmed.Length > 0 ? trimmed : null;
    }

    /// <summary>
    /// For example "wph1" and "WRLS" both become "Wireless", and a null code stays null.
    /// </summary>
    private static string? NormalizeClassOfService(string? code) =>
        code?.ToUpperInvariant() switch
        {
            "WPH" or "WPH1" or "WPH2" or "WRLS" => "Wireless",
            "RESD" => "Residential",
            "BUSN" => "Business",
            "VOIP" => "VoIP",
            "COIN" => "Coin/Payphone",
            "PBX" => "PBX",
            "CENT" => "Centrex",
            _ => code
        };
}
