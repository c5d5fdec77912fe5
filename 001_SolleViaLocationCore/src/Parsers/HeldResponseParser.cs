/*
 * Turns a HELD XML payload into a LocationRecord by streaming it once with XmlReader and
 * dispatching on each element's local name. Parse keeps per-call state in locals: a radius seen
 * before any pos waits in pendingRadius for ParseCoordinates, and street and service pieces are
 * joined only after the loop. Most fields keep the first non-empty value through ??=, so later
 * duplicates are dropped. The result fails on blank input, malformed XML, or when no coordinates,
 * address or ANI are found. Bad single values become warnings instead of failures.
 */
using System.Globalization;
using System.Xml;
using SolleVia.Location.Core.Models;

namespace SolleVia.Location.Core.Parsers;

/// <summary>
/// Parses HELD responses (RFC 5985) into LocationRecord.
/// Handles both lookupResponse (Mode 1 dispatch) and locationResponse (ServiceURI fetch).
///
/// Wireshark-validated edge cases:
/// - A3 is actually City/Village (not Township as TXT might suggest)
/// - DataProviderString is the carrier name
/// - Radius is in EPSG::9001 (meters)
/// </summary>
public sealed class HeldResponseParser : ILocationParser
{
    public string ParserType => "held-response";

    public bool CanParse(string rawData)
    {
        // This is a substring test rather than a parse, so any text mentioning these markers is
        // claimed here even if it is not XML; Parse then reports the failure.
        return !string.IsNullOrEmpty(rawData)
            && (rawData.Contains("locationResponse", StringComparison.OrdinalIgnoreCase)
                || rawData.Contains("urn:ietf:params:xml:ns:geopriv:held", StringComparison.OrdinalIgnoreCase));
    }

    public LocationParseResult Parse(string rawData, DateTimeOffset receivedAt)
    {
        if (string.IsNullOrWhiteSpace(rawData))
            return LocationParseResult.Failed("Empty HELD response payload");

        try
        {
            var warnings = new List<string>();
            var record = new LocationRecord { ReceivedAt = receivedAt, ParserType = ParserType };
            double? pendingRadius = null;
            String? streetName = null, streetSuffix = null;
            String? serviceType = null, serviceMobility = null;

            // With DTDs prohibited and no resolver, a payload carrying a DOCTYPE raises
            // XmlException, which the catch below turns into a failed result.
            using var reader = XmlReader.Create(new StringReader(rawData), new XmlReaderSettings
            {
                IgnoreWhitespace = true,
                IgnoreComments = true,
                IgnoreProcessingInstructions = true,
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null
            });

            // Every branch must advance the reader or the loop would revisit the same node;
            // ReadElementContentAsString moves past the end tag, so those branches need no extra
            // Read.
            while (!reader.EOF)
            {
                if (reader.NodeType != XmlNodeType.Element)
                {
                    reader.Read();
                    continue;
                }

                // Matching uses LocalName only, so prefixes and namespaces are ignored and
                // same-named elements from any namespace are treated alike.
                switch (reader.LocalName)
                {
                    case "pos":
                        ParseCoordinates(reader.ReadElementContentAsString(), record, pendingRadius, warnings);
                        // The held radius is cleared once a pos has used it, so it cannot attach
                        // to anything read later.
                        pendingRadius = null;
                        break;

                    case "radius":
                        pendingRadius = ParseRadius(reader, record, warnings);
                        break;

                    case "country":
                        ReadTrimmed(reader, v => record.Country ??= v);
                        break;

                    case "A1":
                        ReadTrimmed(reader, v => record.State ??= v);
                        break;

                    case "A2":
                        // A2 is consumed and its value dropped, so no field receives it.
                        ReadTrimmed(reader, _ => { });
                        break;

                    case "A3":
                        // Wireshark: A3 is actually City/Village, NOT Township
                        ReadTrimmed(reader, v => record.City ??= v);
                        break;

                    case "RD":
                        ReadTrimmed(reader, v => streetName ??= v);
                        break;

                    case "STS":
                        ReadTrimmed(reader, v => streetSuffix ??= v);
                        break;

                    case "HNO":
                        ReadTrimmed(reader, v => record.HouseNumber ??= v);
                        break;

                    case "PC":
                        ReadTrimmed(reader, v => record.PostalCode ??= v);
                        break;

                    case "LOC":
                        ReadTrimmed(reader, v => record.Sector ??= v);
                        break;

                    case "NAM":
                        // NAM and DataProviderString both feed Carrier, so whichever appears first
                        // in the document wins.
                        ReadTrimmed(reader, v => record.Carrier ??= v);
                        break;

                    case "DataProviderString":
                        ReadTrimmed(reader, v => record.Carrier ??= v);
                        break;

                    case "ServiceType":
                        ReadTrimmed(reader, v => serviceType ??= v);
                        break;

                    case "ServiceMobility":
                        ReadTrimmed(reader, v => serviceMobility ??= v);
                        break;

                    case "ESN":
                        ReadTrimmed(reader, v => record.Esn ??= v);
                        break;

                    case "contact":
                        // Unlike the trimmed fields, contact text reaches ParseContact even when
                        // empty or "."; its prefix checks leave the ANI unset in that case.
                        ParseContact(reader.ReadElementContentAsString(), record);
                        break;

                    case "timestamp":
                        ReadTrimmed(reader, v =>
                        {
                            // A timestamp that does not parse is dropped without a warning; with
                            // DateTimeStyles.None, text lacking an offset is read in the local
                            // offset.
                            if (DateTimeOffset.TryParse(v, CultureInfo.InvariantCulture, DateTimeStyles.None, out var ts))
                                record.SourceTimestamp ??= ts;
                        });
                        break;

                    default:
                        // Unknown elements are stepped into rather than skipped, so known elements
                        // nested inside wrappers are still reached.
                        reader.Read();
                        break;
                }
            }

            if (streetName is not null || streetSuffix is not null)
            {
                // With RD "Main" and STS "St" the address becomes "Main St"; either piece alone is
                // used as-is.
                record.Address ??= (streetSuffix, streetName) switch
                {
                    (null, var name) => name,
                    (var suffix, null) => suffix,
                    (var suffix, var name) => $"{name} {suffix}"
                };
            }

            // The house number is prefixed unless the address already begins with it followed by a
            // space, '#', '-' or the end. With HNO "12", "Main St" becomes "12 Main St" and "12-B
            // Main St" is kept, but "123 Main" becomes "12 123 Main".
            if (record.HouseNumber is not null && record.Address is not null
                && (!record.Address.StartsWith(record.HouseNumber, StringComparison.OrdinalIgnoreCase)
                    || (record.Address.Length > record.HouseNumber.Length
                        && record.Address[record.HouseNumber.Length] is not (' ' or '#' or '-'))))
            {
                record.Address = $"{record.HouseNumber} {record.Address}";
            }
            else if (record.HouseNumber is not null && record.Address is null)
            {
                record.Address = record.HouseNumber;
            }

            // Combine ServiceType + Mobility (e.g. "connectedcar/static")
            if (serviceType is not null || serviceMobility is not null)
            {
                record.ClassOfService ??= (serviceType, serviceMobility) switch
                {
                    (null, var mobility) => mobility,
                    (var type, null) => type,
                    (var type, var mobility) => $"{type}/{mobility}"
                };
            }

            record.RawData = rawData;

            // An ANI alone counts as usable, so a response whose only data is a contact URI still
            // succeeds.
            if (record.Coordinates is null && record.Address is null && record.Ani is null)
            {
                warnings.Add("No location data, address, or ANI found in HELD response");
                return LocationParseResult.Failed("No usable data in HELD response", warnings);
            }

            return LocationParseResult.Succeeded(record, warnings.Count > 0 ? warnings : null);
        }
        catch (XmlException ex)
        {
            // Only XmlException is caught; warnings gathered so far are discarded, and other
            // exceptions reach the caller.
            return LocationParseResult.Failed($"XML parse error: {ex.Message}");
        }
    }

    private static void ParseCoordinates(string posText, LocationRecord record, double? pendingRadius, List<string> warnings)
    {
        // The first two whitespace-separated numbers are taken as latitude then longitude, and any
        // further value is ignored. For example, "40.7 -74.0 10" gives lat 40.7 and lon -74.0.
        var parts = posText.Trim().Split([' ', '\t', '\n', '\r'], StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length >= 2
            && double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var lat)
            && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var lon))
        {
            // A later pos never replaces the first one, and no warning is added when it is
            // skipped.
            record.Coordinates ??= LocationCoordinates.FromLatLong(lat, lon, pendingRadius);
        }
        else
        {
            warnings.Add($"Could not parse coordinates from: {posText}");
        }
    }

    /// <summary>
    /// Returns a radius to hold only when no coordinates exist yet. Otherwise it fills in accuracy
    /// on the existing coordinates if they lack it and returns null. A negative or non-numeric
    /// value adds a warning and returns null.
    /// </summary>
    private static double? ParseRadius(XmlReader reader, LocationRecord record, List<string> warnings)
    {
        // The attribute must be read before the content, because reading the content moves the
        // reader off the element.
        var uom = reader.GetAttribute("uom");
        var radiusText = reader.ReadElementContentAsString();
        if (!double.TryParse(radiusText.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var radius) || radius < 0)
        {
            warnings.Add($"Invalid radius value: {radiusText}");
            return null;
        }

        // Wireshark capture confirmed EPSG::9001 = meters
        if (uom is not null && !uom.Contains("9001"))
        {
            warnings.Add($"Radius uom is '{uom}', expected meters (EPSG::9001). Value used as-is.");
        }

        // If pos already set coordinates, update accuracy in place
        if (record.Coordinates is not null)
        {
            if (record.Coordinates.Value.AccuracyMeters is null)
            {
                // Coordinates is rebuilt rather than modified, since it is reached through .Value
                // as a nullable struct.
                record.Coordinates = LocationCoordinates.FromLatLong(record.Coordinates.Value.Latitude, record.Coordinates.Value.Longitude, radius);
            }
            // Otherwise preserve the existing accuracy — don't overwrite
            return null;
        }

        return radius;
    }

    private static void ParseContact(string contactText, LocationRecord record)
    {
        var text = contactText.Trim();

        string? phoneNumber = null;

        // Only tel: and sip: URIs yield a number; any other scheme leaves the ANI unset.
        if (text.StartsWith("tel:", StringComparison.OrdinalIgnoreCase))
            phoneNumber = text[4..];
        else if (text.StartsWith("sip:", StringComparison.OrdinalIgnoreCase))
        {
            var uri = text[4..];
            var atIdx = uri.IndexOf('@');
            // The user part before '@' is taken; if '@' is the first character, the whole
            // remainder is kept.
            phoneNumber = atIdx > 0 ? uri[..atIdx] : uri;
        }

        if (phoneNumber is null)
            return;

        // URI parameters are cut off first, so digits in something like ";ext=9" do not join the
        // number.
        int separatorIdx = phoneNumber.IndexOfAny([';', '?']);
        if (separatorIdx >= 0)
            phoneNumber = phoneNumber[..separatorIdx];

        // For example, "tel:+1-202-555-0143;ext=9" is cut to "+1-202-555-0143", which becomes
        // "12025550143", then "2025550143" below.
        var digits = new string(phoneNumber.Where(char.IsDigit).ToArray());

        if (digits.Length == 0)
            return;

        // Strip leading US country code so the ANI is stored as a bare 10-digit number.
        if (digits.Length == 11 && digits.StartsWith('1'))
            digits = digits[1..];

        // The first contact that yields digits wins.
        record.Ani ??= digits;
    }

    private static void ReadTrimmed(XmlReader reader, Action<string> setter)
    {
        var value = reader.ReadElementContentAsString().Trim();
        // A lone "." is treated like an empty value, and the setter is not called.
        if (!string.IsNullOrEmpty(value) && value != ".")
            setter(value);
    }
}
