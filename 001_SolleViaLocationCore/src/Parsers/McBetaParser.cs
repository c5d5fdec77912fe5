using System.Globalization;
using System.Text.RegularExpressions;
using SolleVia.Location.Core.Models;

namespace SolleVia.Location.Core.Parsers;

/// <summary>
/// Parser for McCain Beta-55 format (frame/ALI data)
/// </summary>
public partial class McBetaParser : ILocationParser
{
  /// <summary>
  /// STX character (0x02)
  /// </summary>
  private const char Stx = '\u0002';

  /// <summary>
  /// ETX character (0x03)
  /// </summary>
  private const char Etx = '\u0003';

  /// <summary>
  /// Backslash field delimiter
  /// </summary>
  private const char FieldDelimiter = '\\';

  /// <summary>
  /// Valid command type characters
  /// </summary>
  private static readonly HashSet<char> ValidCommandTypes = new() { 'C', 'A', '?', 'O' };

  /// <summary>
  /// Only the "(NNN) NNN-NNNN" form at the very start of the field matches. Other layouts fall back
  /// to collecting leading digits.
  /// </summary>
  [GeneratedRegex(@"^\((\d{3})\)\s*(\d{3})-(\d{4})")]
  private static partial Regex FormattedPhoneRegex();

  [GeneratedRegex(@"([A-Z]{3,4}\d?)\s+(\d{2}/\d{2})\s+(\d{2}:\d{2})$")]
  private static partial Regex PositionAndTimestampRegex();

  [GeneratedRegex(@"^(.+?)\s+(\d{3}-\d{3}-\d{4})\s*$")]
  private static partial Regex CarrierWithPhoneRegex();

  [GeneratedRegex(@"P#[\d-]+")]
  private static partial Regex CallbackNumberRegex();

  [GeneratedRegex(@"[+-]?\d+\.\d+")]
  private static partial Regex CoordinateRegex();

  [GeneratedRegex(@"TEL=(\w+)")]
  private static partial Regex TelcoCodeRegex();

  [GeneratedRegex(@"PSAP=(\w+)")]
  private static partial Regex PsapRegex();

  [GeneratedRegex(@"\*\*(.+?)\*\*")]
  private static partial Regex CallTypeRegex();

  /// <summary>
  /// Everything from the dash up to a word ending in "Sector" is taken, in any case.
  /// </summary>
  [GeneratedRegex(@"-\s*([\w\s]+Sector|[\w\s]+SECTOR)", RegexOptions.IgnoreCase)]
  private static partial Regex SectorRegex();

  /// <summary>
  /// The state must be two uppercase letters followed by whitespace. Otherwise the fallback below
  /// handles the field.
  /// </summary>
  [GeneratedRegex(@"^([A-Z]{2})\s+(\w+-?\d*)\s*(.*)$")]
  private static partial Regex StateEsrkCityRegex();

  /// <summary>
  /// Parser type identifier for registry lookup
  /// </summary>
  public string ParserType => "mc-beta-55";

  /// <summary>
  /// Quick check if data appears to be Beta-55 format
  /// </summary>
  /// <param name="rawData">The data to check</param>
  /// <returns>True if data appears to be Beta-55 format</returns>
  public bool CanParse(string rawData)
  {
    if (string.IsNullOrEmpty(rawData))
    {
      return false;
    }

    // Strip framing characters for checking
    var stripped = StripFraming(rawData);

    if (string.IsNullOrEmpty(stripped))
    {
      return false;
    }

    // Must contain backslash delimiters
    if (!stripped.Contains(FieldDelimiter))
    {
      return false;
    }

    // Check first character is a valid command type or station ID
    var firstChar = char.ToUpperInvariant(stripped[0]);
    // A leading digit is accepted because records may start straight with a numeric station id and
    // no command letter.
    return ValidCommandTypes.Contains(firstChar) || char.IsDigit(firstChar);
  }

  /// <summary>
  /// Parse raw location data into a LocationRecord
  /// </summary>
  /// <param name="rawData">The raw data to parse</param>
  /// <param name="receivedAt">Timestamp when the data was received</param>
  /// <returns>A LocationRecord if parsing succeeded</returns>
  public LocationParseResult Parse(string rawData, DateTimeOffset receivedAt)
  {
    var warnings = new List<string>();

    if (string.IsNullOrWhiteSpace(rawData))
    {
      return LocationParseResult.Failed("Raw data is empty or whitespace", null);
    }

    // Step 1: Strip framing characters
    var content = StripFraming(rawData);

    if (string.IsNullOrEmpty(content))
    {
      return LocationParseResult.Failed("No content after stripping framing characters", null);
    }

    // Step 2: Extract command type (optional)
    char? commandType = null;
    // Content cannot be empty here, so this check always holds.
    if (content.Length > 0)
    {
      var firstChar = char.ToUpperInvariant(content[0]);
      if (ValidCommandTypes.Contains(firstChar))
      {
        commandType = firstChar;
        // The command letter is removed before splitting, so field 0 is always the station id.
        // Without a command letter, the whole first field is the station id.
        content = content[1..]; // Remove command type from content
      }
    }

    // Step 3: Split by backslash
    var fields = content.Split(FieldDelimiter);

    // At least one backslash is needed. Every extractor below returns null for a field the array
    // lacks, so a short record still succeeds with missing values.
    if (fields.Length < 2)
    {
      return LocationParseResult.Failed("Insufficient fields in record", warnings);
    }

    // Step 4: Parse fields by position
    var stationId = ExtractStationId(fields, warnings);
    var (ani, positionId, sourceTimestamp) = ExtractAniPositionTimestamp(fields, receivedAt, warnings);
    var (carrier, carrierPhone) = ExtractCarrierInfo(fields, warnings);
    var (address, callbackNumber, sector) = ExtractAddressInfo(fields, warnings);
    var esn = ExtractEsn(fields, warnings);
    var (state, esrk, city) = ExtractStateEsrkCity(fields, warnings);
    var telcoCode = ExtractTelcoCode(fields, warnings);
    var coordinates = ExtractCoordinates(fields, warnings);
    var psapId = ExtractPsapId(fields, warnings);
    var callType = ExtractCallType(fields, warnings);

    // Step 5: Construct result
    var record = new LocationRecord
    {
      ReceivedAt = receivedAt,
      SourceTimestamp = sourceTimestamp,
      CommandType = commandType,
      StationId = stationId,
      Ani = ani,
      PositionId = positionId,
      Carrier = carrier,
      CarrierPhone = carrierPhone,
      Address = address,
      CallbackNumber = callbackNumber,
      Sector = sector,
      State = state,
      City = city,
      Esrk = esrk,
      Esn = esn,
      TelcoCode = telcoCode,
      Coordinates = coordinates,
      PsapId = psapId,
      CallType = callType,
      RawData = rawData,
      ParserType = this.ParserType
    };

    // Warnings are passed as null rather than an empty list when there are none.
    return LocationParseResult.Succeeded(record, warnings.Count > 0 ? warnings : null);
  }

  /// <summary>
  /// Strip STX/ETX and ASCII framing from data
  /// </summary>
  private static string StripFraming(string data)
  {
    if (string.IsNullOrEmpty(data))
      return data;

    var startIndex = 0;
    var endIndex = data.Length;

    // Strip STX (0x02) or ASCII [2] at the beginning
    if (data.StartsWith("[2]"))
    {
      startIndex = 3;
    }
    else if (data.Length > 0 && data[0] == Stx)
    {
      startIndex = 1;
    }

    // Strip ETX (0x03) or ASCII [3] at the end
    if (endIndex > startIndex + 3 && data.EndsWith("[3]"))
    {
      endIndex -= 3;
    }
    else if (endIndex > startIndex && data[endIndex - 1] == Etx)
    {
      endIndex -= 1;
    }

    if (startIndex >= endIndex)
      return string.Empty;

    return data[startIndex..endIndex];
  }

  private static string? ExtractStationId(string[] fields, List<string> warnings)
  {
    if (fields.Length < 1)
      return null;

    // Numeric station ID (e.g., "7019009500")
    var value = fields[0].Trim();
    if (string.IsNullOrEmpty(value))
    {
      warnings.Add("Station ID field is empty");
      return null;
    }

    return value;
  }

  private static (string? Ani, string? PositionId, DateTimeOffset? Timestamp) ExtractAniPositionTimestamp(
      string[] fields, DateTimeOffset receivedAt, List<string> warnings)
  {
    if (fields.Length < 2)
      return (null, null, null);

    // Field 1 holds the caller number, position and timestamp together. Each part is found on its
    // own, so a missing part leaves only that value null.
    var aniPositionTimestamp = fields[1].Trim();
    if (string.IsNullOrEmpty(aniPositionTimestamp))
      return (null, null, null);

    string? ani = null;
    string? positionId = null;
    DateTimeOffset? timestamp = null;

    // Extract phone number in any format (pure digits, formatted, etc.)
    // First try to match the standard formatted pattern (XXX) XXX-XXXX
    var formattedPhoneMatch = FormattedPhoneRegex().Match(aniPositionTimestamp);
    if (formattedPhoneMatch.Success)
    {
      // For example, "(602) 555-1234 ABC1 03/14 09:05" gives ani "6025551234".
      ani = formattedPhoneMatch.Groups[1].Value + formattedPhoneMatch.Groups[2].Value + formattedPhoneMatch.Groups[3].Value;
    }
    else
    {
      // Otherwise, extract any sequence of digits at the start
      var digits = new string(aniPositionTimestamp.TakeWhile(c => char.IsDigit(c) || c == '(' || c == ')' || c == '-' || c == ' ').Where(char.IsDigit).ToArray());
      if (digits.Length >= 7)  // Minimum length for a phone number
      {
        ani = digits;
      }
    }

    // Extract position ID (3-4 chars + optional digit) AND timestamp from the whole string
    // Can appear at end of string or separated by space
    var stripped = aniPositionTimestamp;
    // The regex is anchored at the end, so the position and "MM/DD HH:MM" must be the last thing
    // in the field. Trailing text means neither is found.
    var positionAndTimeMatch = PositionAndTimestampRegex().Match(stripped);
    if (positionAndTimeMatch.Success)
    {
      positionId = positionAndTimeMatch.Groups[1].Value;
      var datePart = positionAndTimeMatch.Groups[2].Value; // MM/DD
      var timePart = positionAndTimeMatch.Groups[3].Value; // HH:MM

      // Parse as MM/DD HH:MM, inferring year from receivedAt
      var yearToUse = receivedAt.Year;
      // The year comes from receivedAt. On a non-leap year, "02/29" fails to parse and the
      // timestamp stays null without a warning.
      if (DateTime.TryParseExact(
          $"{datePart}/{yearToUse} {timePart}",
          "MM/dd/yyyy HH:mm",
          CultureInfo.InvariantCulture,
          DateTimeStyles.None,
          out var parsedTime))
      {
        var candidateTimestamp = new DateTimeOffset(parsedTime, receivedAt.Offset);

        // If the parsed timestamp is more than 1 day in the future, it likely belongs to last year
        if (candidateTimestamp > receivedAt.AddDays(1))
        {
          candidateTimestamp = candidateTimestamp.AddYears(-1);
        }

        timestamp = candidateTimestamp;
      }
    }

    return (ani, positionId, timestamp);
  }

  private static (string? Carrier, string? CarrierPhone) ExtractCarrierInfo(
      string[] fields, List<string> warnings)
  {
    if (fields.Length < 3)
      return (null, null);

    var carrierInfo = fields[2].Trim();
    if (string.IsNullOrEmpty(carrierInfo))
      return (null, null);

    // Extract carrier and phone number if present
    var phoneMatch = CarrierWithPhoneRegex().Match(carrierInfo);
    if (phoneMatch.Success)
    {
      return (NormalizeWhitespace(phoneMatch.Groups[1].Value.Trim()), phoneMatch.Groups[2].Value);
    }

    // Just carrier without phone
    return (NormalizeWhitespace(carrierInfo), null);
  }

  private static (string? Address, string? CallbackNumber, string? Sector) ExtractAddressInfo(
      string[] fields, List<string> warnings)
  {
    string? callbackNumber = null;
    string? sector = null;
    var addressParts = new List<string>();

    if (fields.Length > 3)
    {
      var field3 = fields[3].Trim();

      // Extract P# callback number
      var callbackMatch = CallbackNumberRegex().Match(field3);
      if (callbackMatch.Success)
      {
        callbackNumber = callbackMatch.Value;
        // Replace removes every occurrence of the matched callback text, not just the first.
        field3 = field3.Replace(callbackMatch.Value, "").Trim();
      }
      if (!string.IsNullOrWhiteSpace(field3))
      {
        addressParts.Add(NormalizeWhitespace(field3));
      }
    }

    if (fields.Length > 4)
    {
      var sectorInfo = fields[4].Trim();
      // Extract sector
      var sectorMatch = SectorRegex().Match(sectorInfo);
      if (sectorMatch.Success)
      {
        sector = NormalizeWhitespace(sectorMatch.Groups[1].Value.Trim());
        // The match includes the leading dash, so the text before it becomes address. For example,
        // "MAIN ST - NORTH SECTOR" gives sector "NORTH SECTOR" and address part "MAIN ST".
        sectorInfo = sectorInfo[..sectorMatch.Index].Trim();
      }
      if (!string.IsNullOrWhiteSpace(sectorInfo))
      {
        addressParts.Add(NormalizeWhitespace(sectorInfo));
      }
    }

    // The address is field 3 followed by field 4, joined with a single space.
    string? address = addressParts.Count > 0 ? string.Join(" ", addressParts) : null;

    return (address, callbackNumber, sector);
  }

  private static string? ExtractEsn(string[] fields, List<string> warnings)
  {
    if (fields.Length < 7)
      return null;

    var esn = fields[6].Trim();
    // Normalize internal whitespace (ESNs can have multiple space-separated parts)
    return string.IsNullOrWhiteSpace(esn) ? null : NormalizeWhitespace(esn);
  }

  private static (string? State, string? Esrk, string? City) ExtractStateEsrkCity(
      string[] fields, List<string> warnings)
  {
    if (fields.Length < 8)
      return (null, null, null);

    var stateEsrkCity = fields[7].Trim();
    if (string.IsNullOrWhiteSpace(stateEsrkCity))
      return (null, null, null);

    // Format: "XX NNNNN CITY" or "STATE ESRK CITY EDGE*CITY2**NEXT_CITY" or "STATE CITY" (US WGS84)
    // Examples:
    // - "AZ 0001 ESRK"
    // - "TX 97779 DALLAS EDGE*RIVER OAK**DALLAS-FT.W"
    // - "CO WGS84 LADI  -104.994990 039.309550 12958" (Note: extra spaces before -104.99)
    var match = StateEsrkCityRegex().Match(stateEsrkCity);
    if (match.Success)
    {
      var state = match.Groups[1].Value;
      var secondPart = match.Groups[2].Value.Trim();
      var rest = match.Groups[3].Value.Trim();

      // Determine if secondPart is an ESRK/prefix (digits) or a city name
      var fullCityString = string.IsNullOrEmpty(rest) ? secondPart : secondPart + " " + rest;

      // Check if there's a * edge separator
      string? city = null;
      string? esrk = null;

      if (fullCityString.Contains('*'))
      {
        // First word is taken as ESRK, the remainder (including edge text) as city; a star right
        // after the ESRK, as in "1234*PUEBLO", is dropped
        var parts = fullCityString.Split(' ', 2);
        esrk = parts[0].Trim();
        city = parts.Length > 1 ? NormalizeWhitespace(parts[1].TrimStart(' ', '*').Trim()) : null;
      }
      else
      {
        // No edge separator - either city only or ESRK + city
        var parts = fullCityString.Trim().Split(' ', 2);
        // Any digit in the first word makes it the ESRK. "AZ 0001 ESRK" gives esrk "0001" and city
        // "ESRK", and a word such as "WGS84" also counts as ESRK.
        if (parts[0].Any(char.IsDigit))
        {
          esrk = parts[0].Trim();
          city = parts.Length > 1 ? NormalizeWhitespace(parts[1].Trim()) : null;
        }
        else
        {
          // No digits - entire string is city (e.g., US WGS84 format)
          city = NormalizeWhitespace(fullCityString.Trim());
        }
      }

      return (state, esrk, city);
    }

    // Fallback: try to split on spaces for better handling of WGS84 format
    // e.g., "CO WGS84 LADI  -104.994990 039.309550 12958"
    if (stateEsrkCity.Length >= 2)
    {
      var possibleState = stateEsrkCity[..2];
      if (possibleState.All(char.IsLetter))
      {
        var remainder = stateEsrkCity.Length > 2 ? NormalizeWhitespace(stateEsrkCity[2..].Trim()) : null;
        return (possibleState, null, remainder);
      }
    }

    // Last resort - treat entire string as unparseable, return just city
    return (null, null, NormalizeWhitespace(stateEsrkCity));
  }

  private static string? ExtractTelcoCode(string[] fields, List<string> warnings)
  {
    if (fields.Length < 9)
      return null;

    var telco = fields[8].Trim();
    if (string.IsNullOrWhiteSpace(telco))
      return null;

    // Format: "TEL=V1" or "TEL=S2" or "[Custom]..."
    var match = TelcoCodeRegex().Match(telco);
    // A field without "TEL=" yields null rather than the raw text.
    if (!match.Success)
      return null;

    return match.Groups[1].Value;
  }

  private static LocationCoordinates? ExtractCoordinates(string[] fields, List<string> warnings)
  {
    if (fields.Length < 10)
      return null;

    var coordField = fields[9].Trim();
    if (string.IsNullOrWhiteSpace(coordField))
      return null;

    // Format: May contain coordinates in several formats
    // Try to extract any two floating-point numbers
    var coordMatches = CoordinateRegex().Matches(coordField);
    // Only numbers with a decimal point count. Integers such as an uncertainty value are never
    // taken as coordinates.
    if (coordMatches.Count < 2)
      return null;

    // The two numbers are taken in the order found; a first value outside the latitude range marks
    // the longitude-first layout and the pair is swapped.
    if (!double.TryParse(coordMatches[0].Value, CultureInfo.InvariantCulture, out var first) ||
        !double.TryParse(coordMatches[1].Value, CultureInfo.InvariantCulture, out var second))
    {
      warnings.Add($"Failed to parse coordinates from: {coordField}");
      return null;
    }

    // Try to find uncertainty after the second match by slicing the remainder
    double? uncertainty = null;
    // Uncertainty is read only from the digits right after the second coordinate. For example,
    // "-104.994990 039.309550 12958" gives 12958. A value too large for an int fails TryParse and
    // leaves uncertainty null.
    var remainder = coordField[(coordMatches[1].Index + coordMatches[1].Length)..].Trim();
    // Extract digits from the start to avoid matching unrelated numbers deeper in the string
    var uncertaintyStr = new string(remainder.TakeWhile(char.IsDigit).ToArray());
    if (!string.IsNullOrEmpty(uncertaintyStr) && int.TryParse(uncertaintyStr, out var uncertaintyInt))
    {
      uncertainty = uncertaintyInt;
    }

    if (Math.Abs(first) > 90 && Math.Abs(second) <= 90)
    {
      (first, second) = (second, first);
    }

    return LocationCoordinates.FromLatLong(first, second, uncertainty);
  }

  private static string? ExtractPsapId(string[] fields, List<string> warnings)
  {
    if (fields.Length < 11)
      return null;

    var psap = fields[10].Trim();
    if (string.IsNullOrWhiteSpace(psap))
      return null;

    // Format: "PSAP=33913"
    var match = PsapRegex().Match(psap);
    // A field without "PSAP=" yields null rather than the raw text.
    if (!match.Success)
      return null;

    return match.Groups[1].Value;
  }

  private static string? ExtractCallType(string[] fields, List<string> warnings)
  {
    if (fields.Length < 12)
      return null;

    var callType = fields[11].Trim();
    if (string.IsNullOrWhiteSpace(callType))
      return null;

    // Format: "**ANI**", "**WPH2**", "**ALI**", "**SMS**"
    // Extract between ** markers
    var match = CallTypeRegex().Match(callType);
    // Unlike the TEL and PSAP fields, a call type without ** markers is kept as its trimmed raw
    // text.
    if (!match.Success)
      return callType; // Return raw if no ** markers

    return match.Groups[1].Value;
  }

  /// <summary>
  /// Any run of whitespace, including tabs and newlines, becomes one space. Leading and trailing
  /// whitespace is not trimmed here.
  /// </summary>
  private static string NormalizeWhitespace(string value) => WhitespaceRegex().Replace(value, " ");

  [GeneratedRegex(@"\s+")]
  private static partial Regex WhitespaceRegex();
}
