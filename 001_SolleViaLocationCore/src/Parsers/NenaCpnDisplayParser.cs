using System.Globalization;
using System.Text.RegularExpressions;
using SolleVia.Location.Core.Models;

namespace SolleVia.Location.Core.Parsers;

/// <summary>
/// Parser for NENA-03-002 v1 compliant CPN= (Calling Party Number) display output.
/// Handles two-character line endings (\r\n) and extracts all standard location fields.
/// </summary>
/// <remarks>
/// Parses station/ANI line, position ID/city/state, address/sector, carrier,
/// TELCO ID, class of service, ESN, callback number, and coordinates.
/// </remarks>
public partial class NenaCpnDisplayParser : ILocationParser
{
    // CPN number and NPA parsing - format: CPN=(NPA) NXX-XXXX
    // NENA-03-002 v1 section 12.7 line 3
    // The three digit groups are captured separately and joined without punctuation.
    [GeneratedRegex(@"CPN=\((\d{3})\)\s*(\d{3})-(\d{4})")]
    private static partial Regex CpnRegex();

    // Timestamp pattern - time followed by date
    [GeneratedRegex(@"(\d{2}:\d{2})\s+(\d{2}/\d{2}/\d{2})")]
    private static partial Regex TimestampRegex();

    // Coordinate patterns - X=longitude, Y=latitude
    [GeneratedRegex(@"X=([+-]?\d+\.?\d*)")]
    private static partial Regex LongitudeRegex();

    [GeneratedRegex(@"Y=([+-]?\d+\.?\d*)")]
    private static partial Regex LatitudeRegex();

    // TELCO ID
    [GeneratedRegex(@"TELCO\s*ID\s*=\s*(\w+)")]
    private static partial Regex TelcoIdRegex();

    // Position ID, City, State on a line of their own
    // CityState group supports multi-word city names (e.g., "NEW YORK", "LAKE CHARLES")
    // Uses multiline ^ anchor to match at the start of any line with optional leading whitespace
    [GeneratedRegex(@"^\s*([A-Z]{3,4}\d?)\s+([A-Z\s]+?)\s{2,}([A-Z]{2})\s*$", RegexOptions.Multiline)]
    private static partial Regex PositionCityStateRegex();

    // Address and Sector - pattern: Street Name - Direction SECTOR
    // Example: "HWY- WEST SECTOR"
    [GeneratedRegex(@"([A-Z][\w\-]+(?:[ \t]+[\w\-]+)*)\s*-\s*((?:(?:NORTH|SOUTH|EAST|WEST|[NSEW])\s*)+SECTOR)", RegexOptions.IgnoreCase)]
    private static partial Regex AddressSectorRegex();

    // Station ID (line 1 starts with station number) - NENA-03-002 v1 section 12.7 lines 7-8
    [GeneratedRegex(@"^\s*(\d+)\s+", RegexOptions.Multiline)]
    private static partial Regex StationIdRegex();

    // Street address ending in a common street suffix
    // Example: "ATLANTA HWY"
    [GeneratedRegex(@"([A-Z][\-\w \t]+\b(?:HWY|ST|AVE|RD|DR|BLVD|LN|CT|WAY|PL|CIR|PKWY)\b[\w \t\-]*)", RegexOptions.IgnoreCase)]
    private static partial Regex StreetAddressRegex();

    // Carrier name pattern - NENA Section 12.7 line 7
    // Example: "... 3    AT&T"
    // Example: "... 5    T-MOBILE"
    [GeneratedRegex(@"(T-MOBILE|VERIZON|AT&?T|SPRINT|CRICKET|METRO|US\s*CELLULAR|TRACFONE)", RegexOptions.IgnoreCase)]
    private static partial Regex CarrierRegex();

    // Normalized ANI fallback (10 digits at end of line)
    [GeneratedRegex(@"(\d{10})\s*$", RegexOptions.Multiline)]
    private static partial Regex NormalizedAniRegex();

    // Callback number - format: CPN=(NPA) NXX-XXXX  (NPA) NXX-XXXX
    // The second number on the CPN line is the callback number
    [GeneratedRegex(@"CPN=\(\d{3}\)\s*\d{3}-\d{4}\s*\((\d{3})\)\s*(\d{3})-(\d{4})")]
    private static partial Regex CallbackNumberRegex();

    // Class of service - NENA-03-002 v1 section 12.7 XX.4
    // Service class indicators: WPH1 (Wireless Phase 1), WPH2 (Wireless Phase 2), etc.
    // Word boundary \b prevents substring matches like "WRLS" matching within "WPHS1"
    [GeneratedRegex(@"\b(WPH\d?|WRLS|RESD|BUSN|VOIP|COIN|PBX|CENT)\b", RegexOptions.IgnoreCase)]
    private static partial Regex ClassOfServiceRegex();

    // ESN (Emergency Service Number) - a single token on its own line
    // The token starts with a letter and has 4-7 alphanumeric characters
    [GeneratedRegex(@"^\s*([a-zA-Z][a-zA-Z0-9]{3,6})\s*$", RegexOptions.Multiline)]
    private static partial Regex EsnRegex();

    /// <inheritdoc />
    public string ParserType => "nena-cpn-display";

    /// <inheritdoc />
    public bool CanParse(string rawData)
    {
        // A null or empty payload is never claimed, so another parser may take it.
        if (string.IsNullOrEmpty(rawData))
        {
            return false;
        }

        // NENA format always contains "CPN="
        if (!rawData.Contains("CPN="))
        {
            // Without the marker none of the CPN patterns below can match, so the text is left to
            // another parser.
            return false;
        }

        // PLS (pipe-delimited) contains backslashes - reject those
        if (rawData.Contains('\\') && rawData.Split('\\').Length > 3)
        {
            // Up to two backslashes are tolerated; three or more give more than three split pieces
            // and mark a delimited feed, which this parser declines even though it contains
            // "CPN=".
            return false;
        }

        return true;
    }

    /// <inheritdoc />
    public LocationParseResult Parse(string rawData, DateTimeOffset receivedAt)
    {
        var warnings = new List<string>();

        // Whitespace-only input fails outright rather than succeeding with every field null.
        if (string.IsNullOrWhiteSpace(rawData))
        {
            return LocationParseResult.Failed("Raw data is empty or whitespace");
        }

        // Normalize line endings to \n only (handle \r\n  and  \r)
        var normalized = rawData
            .Replace("\r\n", "\n")
            .Replace("\r", "\n");

        // Extract ANI (from CPN field, first parentheses)
        var ani = ExtractAni(normalized, warnings);

        // Extract timestamp
        var sourceTimestamp = ExtractTimestamp(normalized, receivedAt, warnings);

        // Extract coordinates
        var coordinates = ExtractCoordinates(normalized, warnings);

        // Extract station ID
        var stationId = ExtractStationId(normalized, warnings);

        // Extract position ID, city, state
        var (positionId, city, state) = ExtractPositionCityState(normalized, warnings);

        // Extract address and sector
        var (address, sector) = ExtractAddressInfo(normalized, warnings);

        // Extract carrier
        var carrier = ExtractCarrier(normalized, warnings);

        // Extract TELCO ID
        var telcoCode = ExtractTelcoCode(normalized, warnings);

        // Extract callback number
        var callbackNumber = ExtractCallbackNumber(normalized, warnings);

        // Extract class of service
        var classOfService = ExtractClassOfService(normalized, warnings);

        // Extract ESN
        var esn = ExtractEsn(normalized, warnings);

        // Normalized ANI fallback if not already found
        if (string.IsNullOrEmpty(ani))
        {
            // The fallback runs only after every other field is read and only when the CPN pattern
            // found nothing; it takes the first line that ends in ten digits, e.g. "...
            // 4045551234" gives "4045551234".
            ani = ExtractNormalizedAni(normalized, warnings);
        }

        // RawData keeps the original text with its original line endings, not the normalized copy
        // the patterns ran against.
        var locationRecord = new LocationRecord
        {
            ReceivedAt = receivedAt,
            SourceTimestamp = sourceTimestamp,
            StationId = stationId,
            Ani = ani,
            PositionId = positionId,
            Carrier = carrier,
            Address = address,
            Sector = sector,
            State = state,
            City = city,
            TelcoCode = telcoCode,
            CallbackNumber = callbackNumber,
            ClassOfService = classOfService,
            Esn = esn,
            Coordinates = coordinates,
            RawData = rawData,
            ParserType = ParserType
        };

        // A record is returned even when every field is null; missing fields show up only as
        // warnings, and the warning list is null rather than empty when there are none.
        return LocationParseResult.Succeeded(locationRecord, warnings.Count > 0 ? warnings : null);
    }

    private static string? ExtractAni(string content, List<string> warnings)
    {
        var match = CpnRegex().Match(content);
        // Only the first CPN= on the text is used; in "CPN=(404) 555-1234" the groups join to
        // "4045551234".
        if (match.Success)
        {
            // Concatenate: NPA + NXX + XXXX
            return $"{match.Groups[1].Value}{match.Groups[2].Value}{match.Groups[3].Value}";
        }

        // This warning is added before the ten-digit fallback runs, so it stays even when the
        // fallback later fills the ANI.
        warnings.Add("Could not extract ANI from CPN= pattern");
        return null;
    }

    private static string? ExtractNormalizedAni(string content, List<string> warnings)
    {
        var match = NormalizedAniRegex().Match(content);
        if (!match.Success)
        {
            return null;
        }

        return match.Groups[1].Value;
    }

    private static DateTimeOffset? ExtractTimestamp(string content, DateTimeOffset receivedAt, List<string> warnings)
    {
        var match = TimestampRegex().Match(content);
        if (!match.Success)
        {
            warnings.Add("Could not extract timestamp");
            return null;
        }

        var timeStr = match.Groups[1].Value;
        var dateStr = match.Groups[2].Value;

        // The two-digit year follows the invariant culture's century window, and seconds are not
        // accepted; "11/13/24 09:49" reads as 13 November 2024, 09:49.
        if (DateTime.TryParseExact($"{dateStr} {timeStr}", "MM/dd/yy HH:mm",
            CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed))
        {
            // The feed carries no zone, so the wall time is given the offset of receivedAt; a time
            // that text shows from another zone is labelled with the receiver's offset.
            return new DateTimeOffset(parsed, receivedAt.Offset);
        }

        warnings.Add($"Failed to parse timestamp: {timeStr} {dateStr}");
        return null;
    }

    private static LocationCoordinates? ExtractCoordinates(string content, List<string> warnings)
    {
        var lonMatch = LongitudeRegex().Match(content);
        var latMatch = LatitudeRegex().Match(content);

        // Both axes must be found; a lone X= or Y= yields no coordinates, with a warning only when
        // a marker is present.
        if (!lonMatch.Success || !latMatch.Success)
        {
            if (content.Contains("X=") || content.Contains("Y="))
            {
                warnings.Add("Found coordinate markers but could not parse values");
            }
            return null;
        }

        var lonStr = lonMatch.Groups[1].Value;
        var latStr = latMatch.Groups[1].Value;

        // Check if coordinates might be truncated (ends with '.' or has < 3 decimal places)
        // This can happen when CPN= appears mid-line in multi-example captures
        // Look for continuation digits on the next immediate line
        if (latStr.EndsWith('.') || (latStr.Contains('.') && latStr.Split('.')[1].Length < 3))
        {
            // The continuation must begin right after the match, allowing only whitespace,
            // including a line break, before the digits.
            var afterLat = content[(latMatch.Index + latMatch.Length)..];
            var contMatch = Regex.Match(afterLat, @"^\s*(\d+)");
            if (contMatch.Success)
            {
                // "Y=33.7" followed by "490" on the next line becomes "33.7490"; "Y=33." followed
                // by "7490" becomes "33.7490".
                latStr = latStr + contMatch.Groups[1].Value;
            }
        }

        // Invariant culture keeps "." as the decimal mark regardless of the host's regional
        // settings.
        if (!double.TryParse(lonStr, CultureInfo.InvariantCulture, out var longitude) ||
            !double.TryParse(latStr, CultureInfo.InvariantCulture, out var latitude))
        {
            warnings.Add($"Failed to parse coordinate values: X={lonStr}, Y={latStr}");
            return null;
        }

        return LocationCoordinates.FromLatLong(latitude, longitude);
    }

    private static string? ExtractStationId(string content, List<string> warnings)
    {
        // Takes the first line that begins with digits and then whitespace, so any earlier line of
        // that shape wins over the station line.
        var match = StationIdRegex().Match(content);
        if (!match.Success)
        {
            return null;
        }

        return match.Groups[1].Value;
    }

    private static (string? positionId, string? city, string? state) ExtractPositionCityState(string content, List<string> warnings)
    {
        // Position ID, city and state (state followed by optional trailing whitespace)
        var match = PositionCityStateRegex().Match(content);
        // The pattern is case-sensitive, so only upper-case lines qualify; the city must be
        // separated from the state by at least two spaces.
        if (match.Success)
        {
            var positionId = match.Groups[1].Value.Trim();
            var city = NormalizeWhitespace(match.Groups[2].Value.Trim());
            var state = match.Groups[3].Value.Trim();
            return (positionId, city, state);
        }

        // Fallback: any line ending in a two-letter state, with an optional short ID containing a digit
        foreach (var line in content.Split('\n'))
        {
            // The first line of any kind that ends in two capitals after a space is taken, so this
            // fallback can pick up lines that hold no city at all.
            var fallbackMatch = Regex.Match(line.Trim(), @"^(.+?)\s+([A-Z]{2})\s*$");
            if (fallbackMatch.Success)
            {
                var cityStateCandidate = fallbackMatch.Groups[1].Value.Trim();
                var stateCandidate = fallbackMatch.Groups[2].Value;

                // Split potential ID from city name
                var idMatch = cityStateCandidate.Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
                // A leading word counts as a position ID only when it is at most five characters
                // and holds a digit; "P12 LAKE CHARLES LA" gives ID "P12", while "MAIN ST GA"
                // keeps "MAIN ST" as the city.
                if (idMatch.Length == 2 && idMatch[0].Length <= 5 && idMatch[0].Any(char.IsDigit))
                {
                    return (idMatch[0], NormalizeWhitespace(idMatch[1]), stateCandidate);
                }

                return (null, NormalizeWhitespace(cityStateCandidate), stateCandidate);
            }
        }

        return (null, null, null);
    }

    private static (string? address, string? sector) ExtractAddressInfo(string content, List<string> warnings)
    {
        string? address = null;
        string? sector = null;

        // Try Address & Sector format first: "... HWY- WEST SECTOR"
        var match = AddressSectorRegex().Match(content);
        // When the sector form matches, its address wins and the plain street pattern is not
        // tried.
        if (match.Success)
        {
            address = NormalizeWhitespace(match.Groups[1].Value.Trim());
            sector = NormalizeWhitespace(match.Groups[2].Value.Trim());
            return (address, sector);
        }

        // Try simple street address: "ATLANTA HWY   "
        var streetMatch = StreetAddressRegex().Match(content);
        // Without the sector form, the sector stays null even when an address is found.
        if (streetMatch.Success)
        {
            address = NormalizeWhitespace(streetMatch.Groups[1].Value.Trim());
        }

        return (address, sector);
    }

    private static string? ExtractCarrier(string content, List<string> warnings)
    {
        // Only names in the fixed list are recognized, and the first one anywhere in the text is
        // taken, so a name inside a street or city line also counts.
        var match = CarrierRegex().Match(content);
        if (!match.Success)
        {
            return null;
        }

        // Case is kept as the feed printed it; "us   cellular" becomes "us cellular".
        return NormalizeWhitespace(match.Groups[1].Value);
    }

    private static string? ExtractTelcoCode(string content, List<string> warnings)
    {
        var match = TelcoIdRegex().Match(content);
        if (!match.Success)
        {
            return null;
        }

        return match.Groups[1].Value;
    }

    private static string? ExtractCallbackNumber(string content, List<string> warnings)
    {
        // Format: CPN=(NPA) NXX-XXXX  (NPA) NXX-XXXX
        // When there are two patterns, second parentheses is callback number
        // Returns the digits concatenated
        // NENA Section 12.7 line 3

        var match = CallbackNumberRegex().Match(content);
        if (match.Success)
        {
            // Returns null when the CPN line holds only one number; the callback is never
            // defaulted to the ANI.
            return $"{match.Groups[1].Value}{match.Groups[2].Value}{match.Groups[3].Value}";
        }

        return null;
    }

    private static string? ExtractClassOfService(string content, List<string> warnings)
    {
        // Service class indicator
        // Common values: WPH1 (Wireless Phase 1), WPH2 (Wireless Phase 2), RESD (Residential), etc.
        // WPH, WPH1, WPH2 and WRLS all normalize to "Wireless"

        // Match well-known service class indicators with word boundary to avoid substring matches
        var match = ClassOfServiceRegex().Match(content);
        if (match.Success)
        {
            // Upper-casing before the switch lets lower-case feed values map too.
            var raw = match.Groups[1].Value.ToUpperInvariant();
            return raw switch
            {
                "WPH" or "WPH1" or "WPH2" or "WRLS" => "Wireless",
                "RESD" => "Residential",
                "BUSN" => "Business",
                "VOIP" => "VoIP",
                "COIN" => "Coin/Payphone",
                "PBX" => "PBX",
                "CENT" => "Centrex",
                _ => raw,
            };
        }

        return null;
    }

    private static string? ExtractEsn(string content, List<string> warnings)
    {
        // ESN (Emergency Service Number)
        // Pattern: the first line holding a single token of 4-7 alphanumeric chars
        // starting with a letter, with optional surrounding whitespace

        var match = EsnRegex().Match(content);
        // The pattern matches any line holding one such token, so the first qualifying line in the
        // text is taken whether or not it is the ESN line.
        if (!match.Success)
        {
            return null;
        }

        return match.Groups[1].Value;
    }

    private static string NormalizeWhitespace(string value)
    {
        // Replace consecutive whitespace with single space
        return WhitespaceRegex().Replace(value, " ").Trim();
    }

    /// <summary>
    /// Shared by the whitespace collapse above; runs of spaces, tabs and line breaks all become one
    /// space.
    /// </summary>
    [GeneratedRegex(@"\s+")]
    private static partial Regex WhitespaceRegex();
}
