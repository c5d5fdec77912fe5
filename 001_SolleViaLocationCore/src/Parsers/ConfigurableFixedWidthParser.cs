/*
 * Parses one fixed-width record into a LocationRecord by first removing the STX/ETX framing and
 * then cutting configured character ranges out of what remains. The constructor, FromJson and
 * FromSpecs all validate the mappings and the coordinate order once, so Parse can rely on every
 * mapping having a start position of at least 1. Parse walks the mappings in their configured
 * order. Latitude, longitude and accuracy values are collected in local variables, and every other
 * field goes onto the record through a setter table. After the loop, the coordinates are
 * range-checked and stored, and a split house number and street are joined. Problems with a single
 * field become warnings on a successful result; the only Failed result Parse returns itself is for
 * empty or whitespace input.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using SolleVia.Location.Core.Models;

namespace SolleVia.Location.Core.Parsers;

/// <summary>
/// Configurable NG-911 location parser for fixed-width CAD data.
/// Extracts fields based on character position mappings.
/// </summary>
/// <remarks>
/// Thread-safe: this parser carries no shared mutable state — its field mapping list and
/// framing characters are fixed at construction.
/// </remarks>
public partial class ConfigurableFixedWidthParser : ILocationParser
{
    /// <summary>
    /// STX and ETX control characters that may wrap a record. StripFraming also accepts the literal
    /// text forms "[2]" and "[3]".
    /// </summary>
    private const char Stx = '\x02';
    private const char Etx = '\x03';

    /// <summary>
    /// Kept in configured order. Parse applies the mappings in this order, so a later mapping of
    /// the same field type overwrites an earlier value.
    /// </summary>
    private readonly List<FixedWidthFieldMapping> _fieldMappings;
    private readonly string _parserIdentifier;
    /// <summary>
    /// True only for "lon-lat". It swaps the two numbers of any CoordinateRegex match, whether they
    /// are separated by whitespace or only by a sign. X/Y tokens ignore it.
    /// </summary>
    private readonly bool _coordinateOrderLonLat;
    /// <summary>
    /// After non-digits are stripped, an ANI shorter than this becomes null. For example,
    /// "555-1234" keeps "5551234" (7 digits), while "555-123" (6 digits) is dropped.
    /// </summary>
    private const int MinAniDigits = 7;
    /// <summary>
    /// Looked up case-insensitively by field type. Besides plain assignment, ANI is normalized and
    /// ESRN keeps only its digits. Field types missing here are handled by the special cases in
    /// ApplyFieldValue, and GetAvailableSemanticFields must be kept in step with this table.
    /// </summary>
    private static readonly Dictionary<string, Action<LocationRecord, string>> SemanticFieldSetters = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Station"] = (r, v) => r.StationId = v,
        ["ANI"] = (r, v) => r.Ani = NormalizeAni(v),
        ["PositionId"] = (r, v) => r.PositionId = v,
        ["HouseNumber"] = (r, v) => r.HouseNumber = v,
        ["Address"] = (r, v) => r.Address = v,
        ["City"] = (r, v) => r.City = v,
        ["State"] = (r, v) => r.State = v,
        ["Carrier"] = (r, v) => r.Carrier = v,
        ["CarrierPhone"] = (r, v) => r.CarrierPhone = v,
        ["CallbackNumber"] = (r, v) => r.CallbackNumber = v,
        ["ESN"] = (r, v) => r.Esn = v,
        ["ESRK"] = (r, v) => r.Esrk = v,
        ["ESRN"] = (r, v) => r.Esrn = new string(v.Where(char.IsDigit).ToArray()),
        ["TelcoCode"] = (r, v) => r.TelcoCode = v,
        ["PSAP"] = (r, v) => r.PsapId = v,
        ["CallType"] = (r, v) => r.CallType = v,
        ["ClassOfService"] = (r, v) => r.ClassOfService = v,
        ["Sector"] = (r, v) => r.Sector = v,
    };
    /// <summary>
    /// Values of these types are never written straight to the record. They are gathered across the
    /// whole loop and committed only when both latitude and longitude exist.
    /// </summary>
    private static readonly HashSet<string> CoordinateFieldTypes = new(StringComparer.OrdinalIgnoreCase) { "Latitude", "Longitude", "Coordinates", "Accuracy" };
    private static readonly HashSet<string> ValidCoordinateOrders = new(StringComparer.OrdinalIgnoreCase) { "lat-lon", "lon-lat" };

    /// <summary>
    /// Initializes a new parser from a collection of field mappings.
    /// </summary>
    /// <param name="fieldMappings">List of field mappings defining data extraction rules.</param>
    /// <param name="parserIdentifier">Optional identifier for this parser instance.</param>
    /// <param name="coordinateOrder">
    /// Overrides the coordinate order for jammed <c>&lt;lat&gt;&lt;lon&gt;</c> tokens.
    /// Accepts <c>"lat-lon"</c> or <c>"lon-lat"</c>. Spaced <c>&lt;lat&gt; &lt;lon&gt;</c> tokens and
    /// <c>X=&lt;n&gt; Y=&lt;n&gt;</c> tokens are unaffected.
    /// </param>
    public ConfigurableFixedWidthParser(
        IEnumerable<FixedWidthFieldMapping> fieldMappings,
        string? parserIdentifier = null,
        string? coordinateOrder = null)
    {
        // ToList takes a snapshot of the sequence, so a lazy source such as FromSpecs' Select runs
        // exactly once. A null argument throws.
        _fieldMappings = fieldMappings?.ToList() ?? throw new ArgumentNullException(nameof(fieldMappings));
        _parserIdentifier = parserIdentifier ?? "fixed-width";

        // The order is trimmed and compared case-insensitively, so " LON-LAT " is accepted. A
        // null, empty or whitespace-only order means lat-lon.
        var normalizedOrder = coordinateOrder?.Trim();
        if (!string.IsNullOrEmpty(normalizedOrder) && !ValidCoordinateOrders.Contains(normalizedOrder))
        {
            throw new ArgumentException(
                "Invalid coordinate order '" + coordinateOrder + "'. Must be 'lat-lon' or 'lon-lat'.",
                nameof(coordinateOrder));
        }
        _coordinateOrderLonLat = string.Equals(normalizedOrder, "lon-lat", StringComparison.OrdinalIgnoreCase);

        // This check is required because CanParse calls Min over the mappings, and Min throws on
        // an empty sequence.
        if (_fieldMappings.Count == 0)
        {
            throw new ArgumentException("At least one field mapping is required", nameof(fieldMappings));
        }

        // All invalid mappings are reported together by FieldType. Examples are a blank type, a
        // start below 1, or a positive end before the start.
        var invalidMappings = _fieldMappings.Where(m => !m.IsValid()).ToList();
        if (invalidMappings.Count > 0)
        {
            var invalidTypes = string.Join(", ", invalidMappings.Select(m => m.FieldType));
            throw new ArgumentException($"Invalid field mappings: {invalidTypes}", nameof(fieldMappings));
        }
    }

    /// <summary>
    /// Creates a parser from a JSON configuration string.
    /// </summary>
    /// <param name="json">JSON array of <c>FixedWidthFieldMapping</c> entries.</param>
    /// <param name="parserIdentifier">Optional identifier for the parser instance.</param>
    /// <param name="coordinateOrder">Optional <c>"lat-lon"</c>/<c>"lon-lat"</c> override for jammed coordinate tokens.</param>
    public static ConfigurableFixedWidthParser FromJson(
        string json,
        string? parserIdentifier = null,
        string? coordinateOrder = null)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            throw new ArgumentException("JSON configuration is required", nameof(json));
        }

        // Property names match case-insensitively, and numbers given as JSON strings such as "5"
        // are also read.
        var options = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            NumberHandling = JsonNumberHandling.AllowReadingFromString,
        };

        List<FixedWidthFieldMapping>? mappings;
        try
        {
            mappings = JsonSerializer.Deserialize<List<FixedWidthFieldMapping>>(json, options);
        }
        catch (JsonException ex)
        {
            throw new ArgumentException($"Invalid JSON configuration: {ex.Message}", nameof(json), ex);
        }

        // A JSON literal null deserializes to null rather than throwing, so it is caught here
        // together with an empty array.
        if (mappings == null || mappings.Count == 0)
        {
            throw new ArgumentException("Failed to parse JSON configuration or no mappings defined", nameof(json));
        }

        return new ConfigurableFixedWidthParser(mappings, parserIdentifier, coordinateOrder);
    }

    /// <summary>
    /// Creates a parser from a dictionary of field types to position specifications.
    /// </summary>
    /// <param name="specs">Dictionary mapping field types to <c>"start-end"</c>/<c>"start"</c> strings.</param>
    /// <param name="parserIdentifier">Optional identifier for the parser instance.</param>
    /// <param name="coordinateOrder">Optional <c>"lat-lon"</c>/<c>"lon-lat"</c> override for jammed coordinate tokens.</param>
    public static ConfigurableFixedWidthParser FromSpecs(
        Dictionary<string, string> specs,
        string? parserIdentifier = null,
        string? coordinateOrder = null)
    {
        // Each dictionary entry becomes a mapping. A spec whose start cannot be parsed leaves
        // StartPosition at 0, which the constructor then rejects as invalid.
        return new ConfigurableFixedWidthParser(
            specs.Select(kvp => FixedWidthFieldMapping.FromPositionSpec(kvp.Key, kvp.Value)),
            parserIdentifier,
            coordinateOrder);
    }

    /// <inheritdoc />
    public string ParserType => _parserIdentifier;

    /// <inheritdoc />
    public bool CanParse(string rawData)
    {
        if (string.IsNullOrEmpty(rawData))
        {
            return false;
        }

        // Only checks that at least one field could begin inside the raw text. For example,
        // mappings starting at 5 and 12 give a minimum of 4, so length 5 or more passes. Framing
        // is not stripped first.
        var minPosition = _fieldMappings.Min(m => m.ZeroBasedStart);
        return rawData.Length > minPosition;
    }

    /// <inheritdoc />
    public LocationParseResult Parse(string rawData, DateTimeOffset receivedAt)
    {
        var warnings = new List<string>();

        if (string.IsNullOrWhiteSpace(rawData))
        {
            return LocationParseResult.Failed("Raw data is empty or whitespace");
        }

        // Positions count from the unframed content, so a leading STX or "[2]" does not shift the
        // columns. RawData still keeps the original text.
        var content = StripFraming(rawData);

        var record = new LocationRecord
        {
            ReceivedAt = receivedAt,
            RawData = rawData,
            ParserType = ParserType,
        };

        // Filled in by AccumulateCoordinate across iterations, because latitude, longitude and
        // accuracy may come from separate mappings in any order.
        double? triggerLat = null;
        double? triggerLon = null;
        int? accuracy = null;

        foreach (var mapping in _fieldMappings)
        {
            // Returns null for a field that starts past the end of the content or holds only
            // spaces. Such fields are skipped without touching the record.
            var value = ExtractField(content, mapping, warnings);
            if (string.IsNullOrWhiteSpace(value))
            {
                continue;
            }

            if (CoordinateFieldTypes.Contains(mapping.FieldType))
            {
                AccumulateCoordinate(mapping.FieldType, value, _coordinateOrderLonLat, ref triggerLat, ref triggerLon, ref accuracy, warnings);
                continue;
            }

            ApplyFieldValue(record, mapping.FieldType, value, warnings);
        }

        // Runs after the loop so that separately mapped latitude and longitude can be combined
        // into one coordinate pair.
        FinalizeCoordinates(record, triggerLat, triggerLon, accuracy, warnings);
        // Must run after all fields are applied, because it needs both HouseNumber and Address to
        // be set.
        AssembleCompositeAddress(record);

        // Passes null instead of an empty list when there were no warnings.
        return LocationParseResult.Succeeded(record, warnings.Count > 0 ? warnings : null);
    }

    private static string StripFraming(string data)
    {
        if (string.IsNullOrEmpty(data))
        {
            return data;
        }

        var start = 0;
        var end = data.Length;

        // The "[2]" prefix is checked before STX, and at most one marker is removed from each end.
        if (data.StartsWith("[2]", StringComparison.Ordinal))
        {
            start = 3;
        }
        else if (data[0] == Stx)
        {
            start = 1;
        }

        // The start + 3 guard keeps a "[3]" suffix from overlapping a "[2]" prefix. For example,
        // "[2]ABC[3]" becomes "ABC", and a bare "[2]" gives start 3 and end 3, which yields an
        // empty string.
        if (end >= start + 3 && data.EndsWith("[3]", StringComparison.Ordinal))
        {
            end -= 3;
        }
        else if (end > start && data[end - 1] == Etx)
        {
            end--;
        }

        return end > start ? data[start..end] : string.Empty;
    }

    private static string? ExtractField(string content, FixedWidthFieldMapping mapping, List<string> warnings)
    {
        var start = mapping.ZeroBasedStart;
        var length = mapping.Length;

        // A field starting beyond the content is a warning, not an error, so short records still
        // produce whatever fields they do contain.
        if (start >= content.Length)
        {
            warnings.Add($"Field '{mapping.FieldType}' start position {mapping.StartPosition} " +
                         $"exceeds content length {content.Length}");
            return null;
        }

        // For example, with 10 characters of content and a mapping of 8-15, start is 7 and length
        // is 8. Since 15 exceeds 10, length becomes 3, and columns 8-10 are returned with a
        // warning.
        if (start + length > content.Length)
        {
            length = content.Length - start;
            warnings.Add($"Field '{mapping.FieldType}' truncated: requested {mapping.Length} chars, got {length}");
        }

        // Padding is trimmed, so a field made only of spaces yields null.
        var value = content.Substring(start, length).Trim();
        return string.IsNullOrEmpty(value) ? null : value;
    }

    private static void ApplyFieldValue(LocationRecord record, string fieldType, string value, List<string> warnings)
    {
        // SourceTimestamp is handled before the setter table. A parse failure is only a warning,
        // and a time zone that is not recognized still keeps the parsed value but adds a warning.
        if (string.Equals(fieldType, "SourceTimestamp", StringComparison.OrdinalIgnoreCase))
        {
            if (SourceTimestampParser.TryParse(value, out var parsed, out var unrecognizedTimeZone))
            {
                record.SourceTimestamp = parsed;
                if (unrecognizedTimeZone != null)
                {
                    warnings.Add($"SourceTimestamp '{value}' parsed but time-zone token '{unrecognizedTimeZone}' was not " +
                                 "recognized; result anchored to local time");
                }
            }
            else
            {
                warnings.Add($"SourceTimestamp '{value}' failed to parse");
            }

            return;
        }

        // An exception from a setter becomes a warning, so one bad field does not abort the whole
        // record.
        if (SemanticFieldSetters.TryGetValue(fieldType, out var setter))
        {
            try
            {
                setter(record, value);
            }
            catch (Exception ex)
            {
                warnings.Add($"Failed to set field '{fieldType}': {ex.Message}");
            }

            return;
        }

        // Any field type starting with "Attach" is accepted and discarded without a warning.
        if (fieldType.StartsWith("Attach", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        warnings.Add($"Unknown field type '{fieldType}' encountered; value was ignored");
    }

    private static string? NormalizeAni(string value)
    {
        var digits = new string(value.Where(char.IsDigit).ToArray());
        return digits.Length < MinAniDigits ? null : digits;
    }

    private static void AccumulateCoordinate(
        string fieldType,
        string value,
        bool lonLatOrder,
        ref double? lat,
        ref double? lon,
        ref int? accuracy,
        List<string> warnings)
    {
        // Upper-casing makes the switch case-insensitive, matching the CoordinateFieldTypes set
        // that routes values here.
        switch (fieldType.ToUpperInvariant())
        {
            case "LATITUDE":
                // InvariantCulture makes '.' the decimal separator whatever the machine culture
                // is. A later Latitude or Coordinates mapping overwrites this value.
                if (double.TryParse(value, CultureInfo.InvariantCulture, out var parsedLat))
                {
                    lat = parsedLat;
                }
                else
                {
                    warnings.Add($"Failed to parse Latitude value '{value}' as a number");
                }

                break;
            case "LONGITUDE":
                if (double.TryParse(value, CultureInfo.InvariantCulture, out var parsedLon))
                {
                    lon = parsedLon;
                }
                else
                {
                    warnings.Add($"Failed to parse Longitude value '{value}' as a number");
                }

                break;
            case "ACCURACY":
                if (int.TryParse(value, CultureInfo.InvariantCulture, out var parsedAcc))
                {
                    accuracy = parsedAcc;
                }
                else
                {
                    warnings.Add($"Failed to parse Accuracy value '{value}' as an integer");
                }

                break;
            case "COORDINATES":
                // The X/Y form is tried before the plain numeric form. X is stored as longitude
                // and Y as latitude, without conversion. State-plane values such as Y=38358560
                // therefore fail the latitude range check in FinalizeCoordinates and are
                // discarded.
                var xyMatch = XyCoordinateRegex().Match(value);
                if (xyMatch.Success)
                {
                    // Only one alternative of the pattern can match, so each value comes from
                    // whichever of its two named groups succeeded.
                    var xStr = xyMatch.Groups["x1"].Success
                        ? xyMatch.Groups["x1"].Value
                        : xyMatch.Groups["x2"].Value;
                    var yStr = xyMatch.Groups["y1"].Success
                        ? xyMatch.Groups["y1"].Value
                        : xyMatch.Groups["y2"].Value;

                    if (!double.TryParse(xStr, CultureInfo.InvariantCulture, out var x) ||
                        !double.TryParse(yStr, CultureInfo.InvariantCulture, out var y))
                    {
                        warnings.Add($"Coordinates matched X/Y format but failed to parse values from '{xStr}', '{yStr}'");
                        break;
                    }

                    lat = y;
                    lon = x;

                    if (xyMatch.Groups["acc"].Success)
                    {
                        if (int.TryParse(xyMatch.Groups["acc"].Value, CultureInfo.InvariantCulture, out var parsedAccuracy))
                        {
                            accuracy = parsedAccuracy;
                        }
                        else
                        {
                            warnings.Add($"Coordinates accuracy token '{xyMatch.Groups["acc"].Value}' failed to parse as integer");
                        }
                    }

                    break;
                }

                // Accepts two numbers split by whitespace, or with no space when the second starts
                // with a sign, plus an optional trailing integer accuracy. For example,
                // "40.7128-74.0060" gives 40.7128 and -74.0060, and "40.7 -74.0 15" also sets
                // accuracy to 15.
                var match = CoordinateRegex().Match(value);
                if (!match.Success)
                {
                    var orderHint = lonLatOrder ? "lon-lat" : "lat-lon";
                    warnings.Add(
                        $"Coordinates value '{value}' did not match expected format. " +
                        $"Accepted: '<num> <num> [accuracy]', '<num><+/-num>' (order={orderHint}), " +
                        "or 'X[=]<num> Y[=]<num>' in either order");
                    break;
                }

                if (!double.TryParse(match.Groups[1].Value, CultureInfo.InvariantCulture, out var first) ||
                    !double.TryParse(match.Groups[2].Value, CultureInfo.InvariantCulture, out var second))
                {
                    warnings.Add($"Coordinates matched but failed to parse values from '{match.Groups[1].Value}', '{match.Groups[2].Value}'");
                    break;
                }

                // With lon-lat order, "-74.0 40.7" gives latitude 40.7 and longitude -74.0.
                lat = lonLatOrder ? second : first;
                lon = lonLatOrder ? first : second;

                if (match.Groups[3].Success)
                {
                    if (int.TryParse(match.Groups[3].Value, CultureInfo.InvariantCulture, out var parsedAccuracy))
                    {
                        accuracy = parsedAccuracy;
                    }
                    else
                    {
                        warnings.Add($"Coordinates accuracy token '{match.Groups[3].Value}' failed to parse as integer");
                    }
                }

                break;
        }
    }

    private static void FinalizeCoordinates(
        LocationRecord record,
        double? lat,
        double? lon,
        int? accuracy,
        List<string> warnings)
    {
        // A latitude without a longitude, or the reverse, is dropped without a warning.
        if (!lat.HasValue || !lon.HasValue)
        {
            return;
        }

        // An out-of-range value discards the whole pair, and any accuracy is discarded with it.
        if (lat.Value is < -90 or > 90)
        {
            warnings.Add($"Latitude {lat.Value} out of valid range [-90, 90]; coordinates discarded");
            return;
        }

        if (lon.Value is < -180 or > 180)
        {
            warnings.Add($"Longitude {lon.Value} out of valid range [-180, 180]; coordinates discarded");
            return;
        }

        // A null accuracy does not match this pattern. Only a negative value is cleared, and the
        // coordinates are still stored. Accuracy taken from a Coordinates token is all digits, so
        // only a separate Accuracy field can be negative here.
        if (accuracy is < 0)
        {
            warnings.Add($"Accuracy {accuracy} is negative; ignored");
            accuracy = null;
        }

        record.Coordinates = LocationCoordinates.FromLatLong(lat.Value, lon.Value, accuracy);
    }

    /// <summary>
    /// Composes a full street address from split CAD fields when the source writes them
    /// separately (house number in one field, street name in another), e.g.
    /// <c>House Number=1234</c> + <c>Address=Example Road</c> →
    /// <c>Address=1234 Example Road</c>.
    /// </summary>
    /// <remarks>
    /// Activates only when both fields are populated, preserving behavior for combined
    /// sources. The house number is prepended only when the address doesn't already
    /// start with it as a whole token (a boundary check, so "123" never matches inside
    /// "1234 Example Road"); any trailing remainder (apartment/unit, e.g.
    /// <c>12 Oak St Apt 3B</c>) is kept.
    /// </remarks>
    private static void AssembleCompositeAddress(LocationRecord record)
    {
        if (string.IsNullOrWhiteSpace(record.HouseNumber) || string.IsNullOrWhiteSpace(record.Address))
        {
            return;
        }

        var address = record.Address.Trim();
        var houseNumber = record.HouseNumber.Trim();

        // The comparison is case-insensitive. For example, house "12" and address "12 Oak St"
        // leave the address unchanged because index 2 is a space. House "123" and "1234 Example
        // Road" fail the boundary test at '4' and become "123 1234 Example Road".
        if (address.StartsWith(houseNumber, StringComparison.OrdinalIgnoreCase))
        {
            var boundary = houseNumber.Length;
            if (boundary == address.Length || IsTokenBoundary(address[boundary]))
            {
                return;
            }
        }

        // Only Address is rewritten, using the trimmed parts. HouseNumber keeps its own value.
        record.Address = (houseNumber + " " + address).Trim();
    }

    /// <summary>
    /// Characters that may follow a house number that is already present, as in "12-B", "12#",
    /// "12/14" or "12.".
    /// </summary>
    private static bool IsTokenBoundary(char c) =>
        char.IsWhiteSpace(c) || c is '-' or '#' or '/' or '.';

    /// <summary>
    /// Returns the semantic field names supported for position mapping, in canonical order.
    /// </summary>
    /// <returns>A read-only list of supported semantic field names.</returns>
    public static IReadOnlyList<string> GetAvailableSemanticFields()
    {
        // Lists the 18 setter-table keys, the 4 coordinate types and SourceTimestamp. The ignored
        // "Attach" prefix is not listed.
        return
        [
            "Station",
            "ANI",
            "PositionId",
            "HouseNumber",
            "Address",
            "City",
            "State",
            "Latitude",
            "Longitude",
            "Coordinates",
            "Accuracy",
            "Carrier",
            "CarrierPhone",
            "CallbackNumber",
            "ESN",
            "ESRK",
            "ESRN",
            "TelcoCode",
            "PSAP",
            "CallType",
            "ClassOfService",
            "Sector",
            "SourceTimestamp",
        ];
    }

    /// <summary>
    /// Each number needs a leading digit, so ".5" does not match while "40." does. The lookahead
    /// lets a sign act as the separator without consuming it, so the sign stays part of the second
    /// number.
    /// </summary>
    [GeneratedRegex(@"^\s*([+-]?\d+\.?\d*)(?:\s+|(?=[+-]))([+-]?\d+\.?\d*)(?:\s+(\d+))?\s*$")]
    private static partial Regex CoordinateRegex();

    // Numeric X/Y designation tokens — e.g. "X=8523938 Y=38358560" or "Y=38358560 X=8523938"
    // — as emitted by CAD systems using local state-plane coordinates instead of lat/long.
    // Both orders are captured into the same named groups: the `x1`/`y1` alternative matches
    // when X comes first, `y2`/`x2` when Y comes first. The `=` after X or Y is optional
    // (X1234 works too). Optional trailing integer (accuracy) supported.
    [GeneratedRegex(@"^\s*(?:X=?(?<x1>[+-]?\d+\.?\d*)\s+Y=?(?<y1>[+-]?\d+\.?\d*)|Y=?(?<y2>[+-]?\d+\.?\d*)\s+X=?(?<x2>[+-]?\d+\.?\d*))(?:\s+(?<acc>\d+))?\s*$", RegexOptions.IgnoreCase)]
    private static partial Regex XyCoordinateRegex();
}
