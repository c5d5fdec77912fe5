/*
 * Turns a UTF-8 JSON payload into an AxonPrrRecord. AxonPrrMetadataParser reads the header fields,
 * and its error is translated into AxonPrrParseError. Each element of the metadata's location list
 * is then mapped to a LocationRecord, elements that cannot be mapped are dropped, and the
 * survivors are sorted by source timestamp. All property lookups go through one case-insensitive
 * helper, and numeric fields are accepted either as JSON numbers or as numeric strings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using SolleVia.Location.Core.Models;
using SolleVia.Sipy.Metadata;

namespace SolleVia.Location.Runtime;

public static class AxonPrrParser
{
    public static bool TryParse(
        ReadOnlyMemory<byte> utf8Json,
        DateTimeOffset receivedAt,
        out AxonPrrRecord? record,
        out AxonPrrParseError error)
    {
        // Assigned first so that every false return leaves the record null.
        record = null;
        if (!AxonPrrMetadataParser.TryParse(utf8Json, out AxonPrrMetadata metadata, out AxonPrrMetadataParseError parseError))
        {
            // Any metadata error without its own arm falls through to InvalidRecordId.
            error = parseError switch
            {
                AxonPrrMetadataParseError.MalformedJson => AxonPrrParseError.MalformedJson,
                AxonPrrMetadataParseError.MissingRecordId => AxonPrrParseError.MissingRecordId,
                AxonPrrMetadataParseError.MissingCncId => AxonPrrParseError.MissingCncId,
                _ => AxonPrrParseError.InvalidRecordId
            };
            return false;
        }

        List<LocationRecord> locations = [];
        foreach (JsonElement element in metadata.Locations)
        {
            // Unmappable elements are skipped without error, so a successful parse can carry an
            // empty location list.
            if (TryMapLocation(element, receivedAt, out LocationRecord? location))
            {
                locations.Add(location!);
            }
        }

        // Nullable.Compare puts null timestamps first. List.Sort is unstable, so locations with
        // equal timestamps may change order.
        locations.Sort(static (left, right) => Nullable.Compare(left.SourceTimestamp, right.SourceTimestamp));
        record = new AxonPrrRecord(
            metadata.RecordId,
            metadata.CncId,
            metadata.XCallId,
            metadata.Ani,
            metadata.CpeUserName,
            metadata.CpeStationName,
            metadata.Metadata,
            locations
        );
        error = AxonPrrParseError.None;
        return true;
    }

    public static bool TryExtractXCallId(string recordId, string cncId, out string xCallId)
    {
        return AxonPrrMetadataParser.TryExtractXCallId(recordId, cncId, out xCallId);
    }

    /// <summary>
    /// Fails when the timestamp is missing, unparsable or outside DateTimeOffset's range, when
    /// civicLocation is absent, or when civic yields neither valid coordinates nor any address
    /// field.
    /// </summary>
    private static bool TryMapLocation(JsonElement element, DateTimeOffset receivedAt, out LocationRecord? location)
    {
        location = null;
        // The range check keeps FromUnixTimeMilliseconds from throwing. The limit is
        // 253402300799999, so 253402300800000 is rejected.
        if (!TryInt64Property(element, "locationTimestamp", out long timestamp) ||
            timestamp < DateTimeOffset.MinValue.ToUnixTimeMilliseconds() ||
            timestamp > DateTimeOffset.MaxValue.ToUnixTimeMilliseconds() ||
            !TryProperty(element, "civicLocation", out JsonElement civic))
        {
            return false;
        }

        double? latitude = DoubleProperty(civic, "latitude");
        double? longitude = DoubleProperty(civic, "longitude");
        // Both values must be present, finite and in range. The IsFinite check matters because a
        // string such as "NaN" parses. For example, latitude 45.5 with longitude 200 gives no
        // coordinates, but the location survives if any address field is set.
        bool validCoordinates = latitude is { } lat &&
            longitude is { } lon &&
            double.IsFinite(lat) &&
            double.IsFinite(lon) &&
            lat is >= -90 and <= 90 &&
            lon is >= -180 and <= 180;
        string? address = StringProperty(civic, "formattedAddress");
        string? street = StringProperty(civic, "street");
        string? city = StringProperty(civic, "city");
        string? state = StringProperty(civic, "state");
        string? postalCode = StringProperty(civic, "zipCode");
        string? country = StringProperty(civic, "country");

        if (!validCoordinates && address is null && street is null && city is null &&
            state is null && postalCode is null && country is null)
        {
            return false;
        }

        // Address prefers formattedAddress and falls back to street. RawData keeps the whole
        // location element, not just the civic block.
        location = new LocationRecord
        {
            ReceivedAt = receivedAt,
            SourceTimestamp = DateTimeOffset.FromUnixTimeMilliseconds(timestamp),
            Coordinates = validCoordinates ? LocationCoordinates.FromLatLong(latitude!.Value, longitude!.Value) : null,
            Address = address ?? street,
            City = city,
            State = state,
            PostalCode = postalCode,
            Country = country,
            RawData = element.GetRawText(),
            ParserType = "PRR_LOCATION"
        };
        return true;
    }

    /// <summary>
    /// A linear scan where the first case-insensitive match wins among duplicate names. A
    /// non-object element always yields false.
    /// </summary>
    private static bool TryProperty(JsonElement element, string name, out JsonElement value)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            foreach (JsonProperty property in element.EnumerateObject())
            {
                if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    value = property.Value;
                    return true;
                }
            }
        }

        value = default;
        return false;
    }

    /// <summary>
    /// Non-string values and blank strings yield null, and other strings are trimmed.
    /// </summary>
    private static string? StringProperty(JsonElement element, string name)
    {
        if (!TryProperty(element, name, out JsonElement value) || value.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        string? text = value.GetString();
        return string.IsNullOrWhiteSpace(text) ? null : text.Trim();
    }

    private static double? DoubleProperty(JsonElement element, string name)
    {
        if (!TryProperty(element, name, out JsonElement value))
        {
            return null;
        }

        if (value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out double number))
        {
            return number;
        }

        // The string is parsed with the invariant culture, so "45.5" reads the same on every
        // machine.
        return value.ValueKind == JsonValueKind.String &&
            double.TryParse(value.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out number)
                ? number
                : null;
    }

    /// <summary>
    /// Fractional numbers such as 1.5 fail TryGetInt64. Strings allow a sign and surrounding
    /// whitespace but no decimal point.
    /// </summary>
    private static bool TryInt64Property(JsonElement element, string name, out long value)
    {
        value = 0;
        if (!TryProperty(element, name, out JsonElement property))
        {
            return false;
        }

        return property.ValueKind == JsonValueKind.Number
            ? property.TryGetInt64(out value)
            : property.ValueKind == JsonValueKind.String &&
                long.TryParse(property.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
    }
}
