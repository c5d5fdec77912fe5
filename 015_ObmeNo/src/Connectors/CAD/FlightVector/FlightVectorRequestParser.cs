/*
 * Turns a FlightVector webhook JSON payload into a CAD incident record, or reports why it could
 * not. Parse reads the top-level dates first into a shared warnings list. It then drops updates
 * that are neither completed nor closed and requires a number. Finally it fills the record from
 * top-level fields, request and patient time entries, the flight plan and the asset. Scalar reads
 * go through the Get and TryGetDate helpers, which treat a missing value, JSON null or a blank
 * value as absent rather than as an error, so only unparseable dates produce warnings. Readable
 * summaries of contacts, waypoints and patient legs go into AdditionalContext beside the
 * structured fields.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using ObmeNo.Models.CAD;

namespace ObmeNo.Connectors.CAD.FlightVector;

public static class FlightVectorRequestParser
{
    /// <summary>
    /// Returns Failed for malformed JSON, a non-object root or a closed payload without a number.
    /// Returns IgnoredOpenUpdate when the payload is neither completed nor closed. Otherwise
    /// returns Parsed with the record and the warnings gathered along the way.
    /// </summary>
    public static FlightVectorParseResult Parse(string json)
    {
        JsonDocument document;
        try
        {
            // A JsonException from here becomes a Failed result; once parsing succeeds, the using
            // block below disposes the document.
            document = JsonDocument.Parse(json);
        }
        catch (JsonException ex)
        {
            return FlightVectorParseResult.Failed("Malformed JSON: " + ex.Message);
        }

        using (document)
        {
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return FlightVectorParseResult.Failed("FlightVector payload must be a JSON object.");
            }

            // Dates are read before the open-update check, so warnings are gathered even for
            // payloads that are then ignored; IgnoredOpenUpdate is not given them.
            var warnings = new List<string>();
            var closeTime = GetDateOrWarn(root, "closeTime", warnings);
            var updateTime = GetDateOrWarn(root, "time", warnings);
            var callTime = GetDateOrWarn(root, "911callTime", warnings);
            var dispatchQueueTime = GetDateOrWarn(root, "scheduledTimeOfDeparture", warnings);
            // These two values are discarded; they are read only so that an unparseable value
            // still adds a warning.
            _ = GetDateOrWarn(root, "scheduledTimeAtScene", warnings);
            _ = GetDateOrWarn(root, "originalETA", warnings);
            // A null label leaves request-time warnings unprefixed.
            var requestTimes = ReadTimeEntries(root, "times", label: null, warnings);

            var completed = GetBool(root, "completed");
            // Closed means completed is true (JSON true, or a string bool.TryParse accepts such as
            // "True") or closeTime parsed to a value; completed false or missing with no closeTime
            // is ignored.
            var isClosedUpdate = completed == true || closeTime.HasValue;
            if (!isClosedUpdate)
            {
                return FlightVectorParseResult.IgnoredOpenUpdate();
            }

            var number = GetString(root, "number");
            // GetString returns raw text for numbers and null for blank strings, so a numeric
            // number such as 4512 becomes "4512" and "  " fails here.
            if (string.IsNullOrWhiteSpace(number))
            {
                return FlightVectorParseResult.Failed("Closed FlightVector payload is missing required number.");
            }

            // Takes the latest non-null request time; with none, DefaultIfEmpty yields
            // DateTime.MinValue, which ClosedAt below treats as no value. Example: times 10:00,
            // null and 10:30 give 10:30.
            var latestRequestTime = requestTimes
                .Select(t => t.Time)
                .Where(t => t.HasValue)
                .Select(t => t!.Value)
                .DefaultIfEmpty()
                .Max();

            // Finds the first entry named CAD Created, matched case-insensitively; the result is
            // null if there is no such entry or its time is null.
            var createdTime = requestTimes
                .FirstOrDefault(t => string.Equals(t.Name, "CAD Created", StringComparison.OrdinalIgnoreCase))
                ?.Time;

            // SysId reuses number, which the check above guarantees is non-blank. ClosedAt prefers
            // closeTime, then the latest request time, then time. IncidentDate prefers the CAD
            // Created entry, then time, then 911callTime.
            var incident = new CADIncidentRecord
            {
                SysId = number!,
                Number = number,
                IncidentType = GetString(root, "callType"),
                Priority = GetString(root, "priority"),
                ResponseArea = GetString(root, "base"),
                Location = GetString(root, "sceneName"),
                LocationName = GetString(root, "sceneName"),
                Municipality = GetString(root, "jurisdiction"),
                Latitude = GetCoordinate(root, "scenePosition", "lat"),
                Longitude = GetCoordinate(root, "scenePosition", "lng"),
                CallTakerId = GetString(root, "username"),
                CallTakerName = GetString(root, "username"),
                CallerName = GetString(root, "requestorName"),
                CallerNumber = GetString(root, "requestorPhone"),
                CallReceivedTime = callTime,
                IncidentDate = createdTime ?? updateTime ?? callTime,
                DispatchQueueAt = dispatchQueueTime,
                ClosedAt = closeTime ?? (latestRequestTime == default ? updateTime : latestRequestTime),
                Disposition = GetString(root, "reasonForClose"),
                AdditionalContext = BuildAdditionalContext(root),
                AdditionalIncidentFields = BuildAdditionalIncidentFields(root)
            };

            // Request time notes are added before patient time notes, so they come first in Notes.
            AddTimeNotes(incident, requestTimes, prefix: "Request");
            AddPatientTimeNotes(incident, root, warnings);

            // The flight plan times are used only by the responder, which is added only when an
            // asset identifier exists.
            var flightPlanTimes = ScanFlightPlanWaypoints(root, warnings);
            AddResponderIfAssetExists(incident, root, closeTime, flightPlanTimes);

            return FlightVectorParseResult.Parsed(incident, warnings);
        }
    }

    /// <summary>
    /// Returns the parsed UTC value or null: a missing or blank property gives null with no
    /// warning, and an unparseable one gives null plus a warning.
    /// </summary>
    private static DateTime? GetDateOrWarn(JsonElement element, string propertyName, List<string> warnings)
    {
        if (!TryGetDate(element, propertyName, out var value, out var error))
        {
            warnings.Add(error!);
        }
        return value;
    }

    /// <summary>
    /// Turns each time entry into a note whose id comes from the prefix slug and the entry's
    /// position in the list. Example: prefix "Request" gives ids request-time-0, request-time-1 and
    /// text such as "Request time - CAD Created: &lt;notes&gt;".
    /// </summary>
    private static void AddTimeNotes(CADIncidentRecord incident, List<FlightVectorTimeEntry> times, string? prefix)
    {
        var noteIdPrefix = BuildNoteIdPrefix(prefix);
        for (var index = 0; index < times.Count; index++)
        {
            var entry = times[index];
            if (string.IsNullOrWhiteSpace(entry.Name) && string.IsNullOrWhiteSpace(entry.Notes))
            {
                continue;
            }

            // When notes are present, they are appended after the name with a colon.
            var displayName = string.IsNullOrWhiteSpace(entry.Notes)
                ? entry.Name
                : entry.Name + ": " + entry.Notes;

            // NoteBy is the username already copied into CallTakerName, so this must run after the
            // record is built.
            incident.Notes.Add(new CADIncidentRecordNote
            {
                NoteId = $"{noteIdPrefix}-time-{index}",
                Note = prefix + " time - " + displayName,
                NoteBy = incident.CallTakerName,
                NoteAt = entry.Time
            });
        }
    }

    /// <summary>
    /// For each object in patients, reads its times and adds them as notes under a Patient prefix.
    /// A missing patients property, or one that is not an array, adds nothing.
    /// </summary>
    private static void AddPatientTimeNotes(CADIncidentRecord incident, JsonElement root, List<string> warnings)
    {
        if (!root.TryGetProperty("patients", out var patients) || patients.ValueKind != JsonValueKind.Array)
        {
            return;
        }

        // The counter advances only for object entries, so non-object patients do not shift the
        // 1-based fallback numbering used when a patient has no number.
        int patientIndex = 0;
        foreach (var patient in patients.EnumerateArray())
        {
            if (patient.ValueKind != JsonValueKind.Object)
            {
                continue;
            }

            var patientNumber = GetString(patient, "number");
            var prefix = string.IsNullOrWhiteSpace(patientNumber)
                ? $"Patient {patientIndex + 1}"
                : $"Patient {patientNumber}";
            // The prefix doubles as the warning label, so a bad date reads like "Patient 2 Invalid
            // datetime value for time.".
            var times = ReadTimeEntries(patient, "times", prefix, warnings);
            AddTimeNotes(incident, times, prefix);
            patientIndex++;
        }
    }

    /// <summary>
    /// Makes a lowercase slug: letters and digits are kept, and each run of other characters
    /// becomes one '-', with no leading or trailing '-'. Example: "Patient #A-7 " gives
    /// patient-a-7. Null, empty or all-symbol input gives "time".
    /// </summary>
    private static string BuildNoteIdPrefix(string? prefix)
    {
        var sb = new StringBuilder((prefix ?? string.Empty).Length);
        var prefixValue = prefix ?? string.Empty;
        var previousWasSeparator = false;
        foreach (var ch in prefixValue)
        {
            if (char.IsLetterOrDigit(ch))
            {
                sb.Append(char.ToLowerInvariant(ch));
                previousWasSeparator = false;
            }
            else if (sb.Length > 0 && !previousWasSeparator)
            {
                // A dash is written only after some output and never twice in a row, which rules
                // out leading and doubled dashes.
                sb.Append('-');
                previousWasSeparator = true;
            }
        }

        // Removes the dash left by trailing non-alphanumeric characters.
        while (sb.Length > 0 && sb[^1] == '-')
        {
            sb.Length--;
        }

        return sb.Length == 0 ? "time" : sb.ToString();
    }

    /// <summary>
    /// Takes departTime from the first object waypoint that has one, and arriveTime from the first
    /// that has one, independently. Example: waypoint 1 with only departTime and waypoint 2 with
    /// only arriveTime fill both. Once a value is found, later waypoints are not checked for it, so
    /// their bad dates add no warning.
    /// </summary>
    private static (DateTime? DispatchedAt, DateTime? ArrivedAt) ScanFlightPlanWaypoints(JsonElement root, List<string> warnings)
    {
        DateTime? dispatchedAt = null;
        DateTime? arrivedAt = null;

        if (root.TryGetProperty("flightPlan", out var flightPlan) && flightPlan.ValueKind == JsonValueKind.Array)
        {
            foreach (var waypoint in flightPlan.EnumerateArray())
            {
                if (waypoint.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }

                if (!dispatchedAt.HasValue)
                {
                    // TryGetDate succeeds with null for a missing value and leaves error null, so
                    // no warning is added and the next waypoint is still tried.
                    if (TryGetDate(waypoint, "departTime", out var depart, out var error) && depart.HasValue)
                    {
                        dispatchedAt = depart;
                    }
                    else if (error != null)
                    {
                        warnings.Add(error);
                    }
                }

                if (!arrivedAt.HasValue)
                {
                    if (TryGetDate(waypoint, "arriveTime", out var arrive, out var error) && arrive.HasValue)
                    {
                        arrivedAt = arrive;
                    }
                    else if (error != null)
                    {
                        warnings.Add(error);
                    }
                }
            }
        }

        return (dispatchedAt, arrivedAt);
    }

    /// <summary>
    /// Adds one responder named by assetCallSign, or by assetNNumber when the call sign is missing
    /// or blank; with neither, no responder is added. ClearedAt uses closeTime only, not the
    /// ClosedAt fallbacks.
    /// </summary>
    private static void AddResponderIfAssetExists(CADIncidentRecord incident, JsonElement root, DateTime? closeTime, (DateTime? DispatchedAt, DateTime? ArrivedAt) flightPlanTimes)
    {
        var unitName = GetString(root, "assetCallSign") ?? GetString(root, "assetNNumber");
        if (string.IsNullOrWhiteSpace(unitName))
        {
            return;
        }

        incident.Responders.Add(new CADIncidentResponder
        {
            UnitName = unitName,
            DispatchedAt = flightPlanTimes.DispatchedAt,
            ArrivedAt = flightPlanTimes.ArrivedAt,
            ClearedAt = closeTime
        });
    }

    /// <summary>
    /// ReadTimeEntries always supplies a Name, using a positional fallback when name is missing.
    /// </summary>
    private sealed record FlightVectorTimeEntry(string Name, DateTime? Time, string? Notes);

    /// <summary>
    /// A missing or non-array property gives an empty list. Non-object items are skipped but still
    /// counted, so a fallback name reflects JSON position: in ["x", {}] the object becomes "Time
    /// 2".
    /// </summary>
    private static List<FlightVectorTimeEntry> ReadTimeEntries(JsonElement root, string propertyName, string? label, List<string> warnings)
    {
        var entries = new List<FlightVectorTimeEntry>();
        if (!root.TryGetProperty(propertyName, out var timesElement) || timesElement.ValueKind != JsonValueKind.Array)
        {
            return entries;
        }

        int index = 0;
        foreach (var item in timesElement.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Object)
            {
                index++;
                continue;
            }

            // An unparseable time still yields an entry, with a null time, after adding a warning
            // prefixed by the label when one is given.
            if (!TryGetDate(item, "time", out var time, out var error))
            {
                warnings.Add(label == null ? error! : label + " " + error);
            }

            entries.Add(new FlightVectorTimeEntry(
                GetString(item, "name") ?? $"Time {index + 1}",
                time,
                GetString(item, "notes")));
            index++;
        }
        return entries;
    }

    /// <summary>
    /// Collects receiverName plus pickupName and dropoffName from the first patient leg; returns
    /// null rather than an empty dictionary when none are set.
    /// </summary>
    private static Dictionary<string, string>? BuildAdditionalIncidentFields(JsonElement root)
    {
        var fields = new Dictionary<string, string>();
        AddField(fields, "receiverName", GetString(root, "receiverName"));

        var firstPatientLeg = GetFirstPatientLeg(root);
        if (firstPatientLeg != null)
        {
            AddField(fields, "pickupName", GetString(firstPatientLeg.Value, "pickupName"));
            AddField(fields, "dropoffName", GetString(firstPatientLeg.Value, "dropoffName"));
        }

        return fields.Count == 0 ? null : fields;
    }

    /// <summary>
    /// Scans patients in order and returns the first object leg found; a patient without a legs
    /// array, or whose legs hold no object, is passed over.
    /// </summary>
    private static JsonElement? GetFirstPatientLeg(JsonElement root)
    {
        if (!root.TryGetProperty("patients", out var patients) || patients.ValueKind != JsonValueKind.Array)
        {
            return null;
        }

        foreach (var patient in patients.EnumerateArray())
        {
            if (patient.ValueKind != JsonValueKind.Object ||
                !patient.TryGetProperty("legs", out var legs) ||
                legs.ValueKind != JsonValueKind.Array)
            {
                continue;
            }

            foreach (var leg in legs.EnumerateArray())
            {
                if (leg.ValueKind == JsonValueKind.Object)
                {
                    return leg;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Blank values are skipped, and a repeated key overwrites the earlier value.
    /// </summary>
    private static void AddField(Dictionary<string, string> fields, string key, string? value)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            fields[key] = value;
        }
    }

    /// <summary>
    /// Builds labelled lines in a fixed order and joins them with Environment.NewLine; returns null
    /// when every part is blank. reasonForClose and jurisdiction appear here as well as in their
    /// own record fields.
    /// </summary>
    private static string? BuildAdditionalContext(JsonElement root)
    {
        var lines = new List<string>();
        AddLine(lines, "FlightVector time zone", GetString(root, "timeZone"));
        AddLine(lines, "Reason for close", GetString(root, "reasonForClose"));
        AddLine(lines, "Jurisdiction", GetString(root, "jurisdiction"));
        AddLine(lines, "Requestor", FormatContact(root, "requestor"));
        AddLine(lines, "Receiver", FormatContact(root, "receiver"));
        AddFlightPlan(lines, root);
        AddPatientLegs(lines, root);
        return lines.Count == 0 ? null : string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Adds one "Flight plan:" line. Each object waypoint becomes "name, arrive &lt;time&gt;,
    /// depart &lt;time&gt;, lat,lon" with blank parts dropped, and waypoints are joined with " | ".
    /// Waypoint coordinates are read from the lon key, unlike lng under scenePosition.
    /// </summary>
    private static void AddFlightPlan(List<string> lines, JsonElement root)
    {
        if (!root.TryGetProperty("flightPlan", out var flightPlan) || flightPlan.ValueKind != JsonValueKind.Array)
        {
            return;
        }

        var waypoints = new List<string>();
        foreach (var waypoint in flightPlan.EnumerateArray())
        {
            if (waypoint.ValueKind != JsonValueKind.Object)
            {
                continue;
            }

            var parts = new List<string>();
            AddPart(parts, GetString(waypoint, "name"));
            // Unparseable waypoint times are left out here with no warning.
            AddPart(parts, FormatDatePart("arrive", waypoint, "arriveTime"));
            AddPart(parts, FormatDatePart("depart", waypoint, "departTime"));
            AddPart(parts, FormatPosition(waypoint, "lat", "lon"));
            if (parts.Count > 0)
            {
                waypoints.Add(string.Join(", ", parts));
            }
        }

        if (waypoints.Count > 0)
        {
            lines.Add("Flight plan: " + string.Join(" | ", waypoints));
        }
    }

    /// <summary>
    /// Writes one line per object leg across all patients, such as "Patient 3 leg: 1, &lt;type&gt;,
    /// &lt;levelOfCare&gt;, pickup X, dropoff Y", or "Patient leg:" when the patient has no number.
    /// </summary>
    private static void AddPatientLegs(List<string> lines, JsonElement root)
    {
        if (!root.TryGetProperty("patients", out var patients) || patients.ValueKind != JsonValueKind.Array)
        {
            return;
        }

        foreach (var patient in patients.EnumerateArray())
        {
            if (patient.ValueKind != JsonValueKind.Object ||
                !patient.TryGetProperty("legs", out var legs) ||
                legs.ValueKind != JsonValueKind.Array)
            {
                continue;
            }

            var patientNumber = GetString(patient, "number");
            foreach (var leg in legs.EnumerateArray())
            {
                if (leg.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }

                var parts = new List<string>();
                AddPart(parts, GetString(leg, "requestLegNumber"));
                AddPart(parts, GetString(leg, "type"));
                AddPart(parts, GetString(leg, "levelOfCare"));
                AddPart(parts, FormatLocationPart("pickup", leg, "pickupName"));
                AddPart(parts, FormatLocationPart("dropoff", leg, "dropoffName"));

                if (parts.Count > 0)
                {
                    var prefix = string.IsNullOrWhiteSpace(patientNumber) ? "Patient leg" : $"Patient {patientNumber} leg";
                    lines.Add($"{prefix}: {string.Join(", ", parts)}");
                }
            }
        }
    }

    /// <summary>
    /// Reads the fields named by the prefix, such as requestorName and requestorPhone, and joins
    /// the non-blank ones with commas; returns null if none are set.
    /// </summary>
    private static string? FormatContact(JsonElement root, string prefix)
    {
        var parts = new List<string>();
        AddPart(parts, GetString(root, prefix + "Name"));
        AddPart(parts, GetString(root, prefix + "Type"));
        AddPart(parts, GetString(root, prefix + "Unit"));
        AddPart(parts, GetString(root, prefix + "Room"));
        AddPart(parts, GetString(root, prefix + "Phone"));
        AddPart(parts, GetString(root, prefix + "Doctor"));
        return parts.Count == 0 ? null : string.Join(", ", parts);
    }

    /// <summary>
    /// Uses the round-trip "O" format; TryGetDate yields UTC values, so the text ends in Z. A
    /// missing or unparseable date gives null.
    /// </summary>
    private static string? FormatDatePart(string label, JsonElement element, string propertyName)
    {
        if (!TryGetDate(element, propertyName, out var date, out _) || !date.HasValue)
        {
            return null;
        }

        return $"{label} {date.Value:O}";
    }

    private static string? FormatLocationPart(string label, JsonElement element, string propertyName)
    {
        var value = GetString(element, propertyName);
        return string.IsNullOrWhiteSpace(value) ? null : label + " " + value;
    }

    /// <summary>
    /// Both coordinates are required; their raw texts are joined with a comma and no space, as in
    /// 44.1,-73.2.
    /// </summary>
    private static string? FormatPosition(JsonElement element, string latitudeProperty, string longitudeProperty)
    {
        var latitude = GetNumber(element, latitudeProperty);
        var longitude = GetNumber(element, longitudeProperty);
        return latitude == null || longitude == null ? null : latitude + "," + longitude;
    }

    private static void AddLine(List<string> lines, string label, string? value)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            lines.Add(label + ": " + value);
        }
    }

    private static void AddPart(List<string> parts, string? value)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            parts.Add(value!);
        }
    }

    /// <summary>
    /// Missing, JSON null and blank strings give null. Numbers give their raw JSON text, so 1.50
    /// stays "1.50". Booleans give "true" or "false", and objects and arrays give null.
    /// </summary>
    private static string? GetString(JsonElement element, string propertyName)
    {
        if (!element.TryGetProperty(propertyName, out var property) || property.ValueKind == JsonValueKind.Null)
        {
            return null;
        }

        return property.ValueKind switch
        {
            JsonValueKind.String => string.IsNullOrWhiteSpace(property.GetString()) ? null : property.GetString(),
            JsonValueKind.Number => property.GetRawText(),
            JsonValueKind.True => "true",
            JsonValueKind.False => "false",
            _ => null
        };
    }

    /// <summary>
    /// Accepts JSON booleans and any string bool.TryParse accepts, case-insensitively; anything
    /// else, including 1 or "yes", gives null.
    /// </summary>
    private static bool? GetBool(JsonElement element, string propertyName)
    {
        if (!element.TryGetProperty(propertyName, out var property))
        {
            return null;
        }

        switch (property.ValueKind)
        {
            case JsonValueKind.True:
                return true;
            case JsonValueKind.False:
                return false;
            case JsonValueKind.String when bool.TryParse(property.GetString(), out var value):
                return value;
            default:
                return null;
        }
    }

    /// <summary>
    /// Reads a number from a nested object such as scenePosition; returns null if that property is
    /// missing or not an object.
    /// </summary>
    private static string? GetCoordinate(JsonElement root, string objectName, string propertyName)
    {
        if (!root.TryGetProperty(objectName, out var obj) || obj.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        return GetNumber(obj, propertyName);
    }

    /// <summary>
    /// Numbers give their raw JSON text, and strings are returned unchecked, so non-numeric text
    /// passes through; other kinds give null.
    /// </summary>
    private static string? GetNumber(JsonElement element, string propertyName)
    {
        if (!element.TryGetProperty(propertyName, out var property))
        {
            return null;
        }

        return property.ValueKind switch
        {
            JsonValueKind.Number => property.GetRawText(),
            JsonValueKind.String => property.GetString(),
            _ => null
        };
    }

    /// <summary>
    /// Returns true with a null value when the property is missing, JSON null or blank, so absence
    /// is never an error. Non-string values such as numbers are parsed from their raw text. Strings
    /// without an offset are taken as UTC; those with one are converted, so +02:00 moves back two
    /// hours. On failure it returns false with a message naming the property.
    /// </summary>
    private static bool TryGetDate(JsonElement element, string propertyName, out DateTime? value, out string? error)
    {
        value = null;
        error = null;

        if (!element.TryGetProperty(propertyName, out var property) || property.ValueKind == JsonValueKind.Null)
        {
            return true;
        }

        string rawValue = property.ValueKind == JsonValueKind.String ? property.GetString() ?? string.Empty : property.GetRawText();
        if (string.IsNullOrWhiteSpace(rawValue))
        {
            return true;
        }

        if (DateTimeOffset.TryParse(rawValue, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var parsed))
        {
            value = parsed.UtcDateTime;
            return true;
        }

        error = "Invalid datetime value for " + propertyName + ".";
        return false;
    }
}
