/*
 * Turns an incident's raw additional-fields payload (a JSON object, a JSON array whose first
 * object is used, or XML whose child elements become pairs) into a case-insensitive dictionary.
 * Keys must be identifier-like, blank values are dropped, and the raw payload is always cleared.
 * JSON or XML parse errors are logged and leave the dictionary untouched; other exceptions
 * propagate.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using ObmeNo.Models.CAD;
using Serilog;

namespace ObmeNo.Core.Utils;

internal static class AdditionalFieldUtils
{
    /// <summary>
    /// Requires a leading letter followed by letters, digits or underscores, so keys such as "1a"
    /// or "a-b" are rejected.
    /// </summary>
    private static readonly Regex TokenRegex =
        new("^[A-Za-z][A-Za-z0-9_]*$", RegexOptions.Compiled);

    internal static bool IsValidToken(string token) => TokenRegex.IsMatch(token);

    internal static void HydrateAdditionalIncidentFields(
        CADIncidentRecord incident,
        ILogger? logger = null)
    {
        var raw = incident.AdditionalIncidentFieldsJson;
        // Cleared before any check, so the raw payload is consumed even when it is empty or fails
        // to parse.
        incident.AdditionalIncidentFieldsJson = null;

        if (string.IsNullOrWhiteSpace(raw) || raw.Trim() == "{}")
            return;

        try
        {
            var trimmed = raw.TrimStart();
            IEnumerable<KeyValuePair<string, string?>>? pairs = null;

            if (!trimmed.StartsWith('<'))
            {
                // For an array, only the first object is used; an empty array or a JSON null
                // leaves dict null, and the method returns without setting anything.
                var dict = trimmed.StartsWith('[')
                    ? JsonSerializer.Deserialize<Dictionary<string, JsonElement>[]>(raw)
                      ?.FirstOrDefault()
                    : JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(raw);

                pairs = dict?.Select(pair => new KeyValuePair<string, string?>(
                    pair.Key,
                    ScalarText(pair.Value)));
            }
            else
            {
                pairs = XElement.Parse(raw).Elements()
                    .Select(element => new KeyValuePair<string, string?>(
                        element.Name.LocalName,
                        element.Value));
            }

            if (pairs is null)
                return;

            // Example: {"Unit":" E12 ","unit":"x","1a":"y","Code":5,"Obj":{}} becomes Unit=E12 and
            // Code=5. The duplicate "unit" loses to the first key, "1a" fails the regex, and the
            // object value maps to null and is dropped.
            var fields = pairs
                .Where(pair => TokenRegex.IsMatch(pair.Key))
                .Where(pair => !string.IsNullOrWhiteSpace(pair.Value))
                .DistinctBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(
                    pair => pair.Key,
                    pair => pair.Value!.Trim(),
                    StringComparer.OrdinalIgnoreCase);

            incident.AdditionalIncidentFields = fields.Count == 0 ? null : fields;
        }
        catch (Exception ex) when (ex is JsonException or System.Xml.XmlException)
        {
            logger?.Warning(
                "Could not parse additional incident fields payload for incident {SysId}: {Error}",
                incident.SysId,
                ex.Message);
        }
    }

    /// <summary>
    /// Numbers and booleans keep their raw JSON text, such as "5" or "true"; objects, arrays and
    /// null give null, so they are filtered out.
    /// </summary>
    private static string? ScalarText(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.String => value.GetString(),
        JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False => value.GetRawText(),
        _ => null
    };
}
