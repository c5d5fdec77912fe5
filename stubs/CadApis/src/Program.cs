// Stand-in for the HTTP APIs of the CAD sources the agent's API connectors read, serving their
// routes as the connectors call them and answering from a data file given at its start. A plain
// ASP.NET Core program for 127.0.0.1; it decides nothing beyond what the file holds.
//
//   dotnet run --project stubs/CadApis -- --data cad-apis.json --urls http://127.0.0.1:5096
//
// Served so far: ARMS (ArmsApi connector, base URL http://127.0.0.1:5096/arms):
//   GET /arms/api/v1/incident?eventDateTimeFrom&eventDateTimeTo&pageSize&pageNumber  (X-ApiKey)
//   GET /arms/api/v1/incident/{id}, /units, /notes
//   CAD 365 Labs (CAD365LabsApi connector, request URL http://127.0.0.1:5096/cad365labs/incidents):
//   GET /cad365labs/incidents?StartDate=M-d-yyyy&EndDate=M-d-yyyy  (SecretKey), incidents started in those days
//   10-8 (CAD_10_8 connector, http.uri http://127.0.0.1:5096/cad108):
//   GET /cad108?timeFrom&timeTo (Unix seconds; Basic auth), incidents whose timestamp or timestamp_closed lies between
//   CentralSquare Pro API (CENTRAL_SQUARE_PRO_API connector, base_uri http://127.0.0.1:5096/cspro):
//   POST /cspro/api/token (password grant form) -> access_token; POST /cspro/api/cad/v1/cfs_core/search
//   {from_date, to_date} (Bearer), calls whose incidentDateTime lies between; GET /cspro/api/cad/v1/cfs_analytics/{cfsNumber}
//   Spillman (MOTOROLA_SPILLMAN connector, spillman.host http://127.0.0.1:5096/spillman):
//   POST /spillman, a text/xml PublicSafetyEnvelope (Basic auth) whose <Query> names one table; its children are field
//   filters (search_type equal_to, or greater_than on "HH:mm:ss MM/dd/yyyy" times) and joined tables (parentField,
//   childField, innerJoin) holding the same; answers <Response> with one element per row, joined rows nested in it
// Data file: { "Arms": { "ApiKey": "...", "Incidents": [ { "id": "1", "eventDateTime": "2026-01-01T10:00:00Z",
//   ...detail fields as the connector reads them..., "units": [ ... ], "notes": [ ... ] } ] },
//   "Cad365Labs": { "SecretKey": "...", "Incidents": [ { "Id", "StartedAt", "EndedAt", ... } ] },
//   "Cad108": { "Username": "...", "Password": "...", "Incidents": [ { "id", "idPrefix", "timestamp": "<unix s>",
//     "timestamp_closed", ...fields as the connector reads them..., "comments": [ ... ], "units": [ ... ] } ] },
//   "CentralSquarePro": { "Username", "Password", "Calls": [ { "cfsNumber", "incidentDateTime", ...cfs_core fields...,
//     "analytics": { "unit": [ ... ] } } ] },
//   "Mark43": { "Username", "Token", "Events": [ { "cadCommonEventId", "eventStartDateUtc", ...event fields... } ] },
//   "Spillman": { "Username", "Password", "Tables": { "CADMasterCallTable": [ { "RecordNumber", "TimeDateReported", ... } ],
//     "CADCallHistoryTable": [ { "MasterTableKey", "WhenCallWasClosed", ... } ], ...one flat row per object... } },
//   "CentralSquareProJson": { "Username", "Password", "Interfaces": { "solleviaincidents": [ { "CFS_number", ... } ], ... } },
//   "EForce": { "User", "Token", "Endpoints": { "Information/GetCalls": [ { "CallNumber", "CallDate": "MM/dd/yyyy HH:mm:ss" } ],
//     "Information/GetCall": [ ... ], "Information/GetCallTakers": [ ... ], ... } } }

using System.Globalization;
using System.Text.Json.Nodes;
using System.Xml.Linq;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning).AddFilter("Microsoft.Hosting.Lifetime", LogLevel.Information);
var dataFile = Path.GetFullPath(builder.Configuration["data"] ?? throw new ArgumentException("--data <file> is required"));
var app = builder.Build();

JsonObject Section(string name) => JsonNode.Parse(File.ReadAllText(dataFile))?[name] as JsonObject ?? new JsonObject();

bool ArmsAuthorized(HttpRequest request)
    => Section("Arms")["ApiKey"]?.GetValue<string>() is not { } key || request.Headers["X-ApiKey"] == key;

IEnumerable<JsonObject> ArmsIncidents() => (Section("Arms")["Incidents"] as JsonArray ?? []).OfType<JsonObject>();

app.MapGet("/arms/api/v1/incident", (HttpRequest request, DateTimeOffset? eventDateTimeFrom, DateTimeOffset? eventDateTimeTo, int? pageSize, int? pageNumber) =>
{
    if (!ArmsAuthorized(request)) return Results.Unauthorized();
    var size = pageSize is > 0 ? pageSize.Value : 100;
    var page = pageNumber is > 0 ? pageNumber.Value : 1;
    var items = ArmsIncidents()
        .Where(i => DateTimeOffset.TryParse(i["eventDateTime"]?.GetValue<string>(), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var at)
            && (eventDateTimeFrom is null || at >= eventDateTimeFrom) && (eventDateTimeTo is null || at <= eventDateTimeTo))
        .OrderBy(i => i["eventDateTime"]?.GetValue<string>(), StringComparer.Ordinal)
        .Skip((page - 1) * size).Take(size)
        .Select(i => new JsonObject { ["id"] = i["id"]?.DeepClone(), ["eventDateTime"] = i["eventDateTime"]?.DeepClone() });
    Console.WriteLine($"{DateTime.UtcNow:HH:mm:ss.fff} ARMS list {eventDateTimeFrom:o}..{eventDateTimeTo:o} page {page}");
    return Results.Json(new JsonObject { ["items"] = new JsonArray(items.ToArray<JsonNode?>()) });
});

app.MapGet("/arms/api/v1/incident/{id}", (HttpRequest request, string id) =>
{
    if (!ArmsAuthorized(request)) return Results.Unauthorized();
    var incident = ArmsIncidents().FirstOrDefault(i => i["id"]?.ToString() == id);
    if (incident is null) return Results.NotFound();
    var detail = (JsonObject)incident.DeepClone();
    detail.Remove("units");
    detail.Remove("notes");
    return Results.Json(detail);
});

app.MapGet("/arms/api/v1/incident/{id}/{child:regex(^(units|notes)$)}", (HttpRequest request, string id, string child) =>
{
    if (!ArmsAuthorized(request)) return Results.Unauthorized();
    var incident = ArmsIncidents().FirstOrDefault(i => i["id"]?.ToString() == id);
    if (incident is null) return Results.NotFound();
    return Results.Json(new JsonObject
    {
        ["items"] = incident[child]?.DeepClone() ?? new JsonArray(),
        ["metadata"] = new JsonObject { ["nextPageUrl"] = null },
    });
});

app.MapGet("/cad365labs/incidents", (HttpRequest request, string? startDate, string? endDate) =>
{
    var section = Section("Cad365Labs");
    if (section["SecretKey"]?.GetValue<string>() is { } key && request.Headers["SecretKey"] != key) return Results.Unauthorized();
    if (!DateTime.TryParseExact(startDate, "M-d-yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var start)
        || !DateTime.TryParseExact(endDate, "M-d-yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var end))
        return Results.BadRequest();
    var items = (section["Incidents"] as JsonArray ?? []).OfType<JsonObject>()
        .Where(i => DateTime.TryParse(i["StartedAt"]?.GetValue<string>(), CultureInfo.InvariantCulture, DateTimeStyles.None, out var at)
            && at.Date >= start && at.Date <= end)
        .Select(i => i.DeepClone());
    Console.WriteLine($"{DateTime.UtcNow:HH:mm:ss.fff} CAD365LABS {startDate}..{endDate}");
    return Results.Json(new JsonArray(items.ToArray()));
});

app.MapGet("/cad108", (HttpRequest request, long? timeFrom, long? timeTo) =>
{
    var section = Section("Cad108");
    var expected = "Basic " + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(
        $"{section["Username"]?.GetValue<string>()}:{section["Password"]?.GetValue<string>()}"));
    if (request.Headers.Authorization != expected) return Results.Unauthorized();
    if (timeFrom is null || timeTo is null) return Results.BadRequest();
    bool Within(JsonNode? value) => long.TryParse(value?.ToString(), out var at) && at >= timeFrom && at <= timeTo;
    var items = (section["Incidents"] as JsonArray ?? []).OfType<JsonObject>()
        .Where(i => Within(i["timestamp"]) || Within(i["timestamp_closed"]))
        .Select(i => i.DeepClone());
    Console.WriteLine($"{DateTime.UtcNow:HH:mm:ss.fff} CAD108 {timeFrom}..{timeTo}");
    return Results.Json(new JsonArray(items.ToArray()));
});

var csproTokens = new HashSet<string>();
app.MapPost("/cspro/api/token", async (HttpRequest request) =>
{
    var section = Section("CentralSquarePro");
    var form = await request.ReadFormAsync();
    if (form["grant_type"] != "password" || form["username"] != section["Username"]?.GetValue<string>()
        || form["password"] != section["Password"]?.GetValue<string>())
        return Results.BadRequest(new { error = "invalid_grant" });
    var token = Guid.NewGuid().ToString("N");
    lock (csproTokens) csproTokens.Add(token);
    return Results.Json(new JsonObject { ["access_token"] = token, ["token_type"] = "bearer" });
});

bool CsproAuthorized(HttpRequest request)
{
    var header = request.Headers.Authorization.ToString();
    lock (csproTokens) return header.StartsWith("Bearer ", StringComparison.Ordinal) && csproTokens.Contains(header[7..]);
}

IEnumerable<JsonObject> CsproCalls() => (Section("CentralSquarePro")["Calls"] as JsonArray ?? []).OfType<JsonObject>();

app.MapPost("/cspro/api/cad/v1/cfs_core/search", async (HttpRequest request) =>
{
    if (!CsproAuthorized(request)) return Results.Unauthorized();
    var window = JsonNode.Parse(await new StreamReader(request.Body).ReadToEndAsync());
    if (!DateTimeOffset.TryParse(window?["from_date"]?.ToString(), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var from)
        || !DateTimeOffset.TryParse(window?["to_date"]?.ToString(), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var to))
        return Results.BadRequest();
    var calls = CsproCalls()
        .Where(c => DateTimeOffset.TryParse(c["incidentDateTime"]?.ToString(), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var at)
            && at >= from && at <= to)
        .Select(c => { var copy = (JsonObject)c.DeepClone(); copy.Remove("analytics"); return (JsonNode)copy; });
    Console.WriteLine($"{DateTime.UtcNow:HH:mm:ss.fff} CSPRO search {from:o}..{to:o}");
    return Results.Json(new JsonObject { ["previous"] = null, ["next"] = null, ["cfs_cores"] = new JsonArray(calls.ToArray()) });
});

app.MapGet("/cspro/api/cad/v1/cfs_analytics/{cfsNumber}", (HttpRequest request, string cfsNumber) =>
{
    if (!CsproAuthorized(request)) return Results.Unauthorized();
    var call = CsproCalls().FirstOrDefault(c => c["cfsNumber"]?.ToString() == cfsNumber);
    return call is null ? Results.NotFound() : Results.Json(call["analytics"]?.DeepClone() ?? new JsonObject());
});

app.MapGet("/mark43/external/cad/events", (HttpRequest request, DateTimeOffset? start_date_utc, DateTimeOffset? end_date_utc, int? from, int? size) =>
{
    var section = Section("Mark43");
    var expected = "Basic " + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(
        $"{section["Username"]?.GetValue<string>()}:{section["Token"]?.GetValue<string>()}"));
    if (request.Headers.Authorization != expected) return Results.Unauthorized();
    if (start_date_utc is null || end_date_utc is null) return Results.BadRequest();
    var events = (section["Events"] as JsonArray ?? []).OfType<JsonObject>()
        .Where(e => DateTimeOffset.TryParse(e["eventStartDateUtc"]?.ToString(), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var at)
            && at >= start_date_utc && at <= end_date_utc)
        .OrderBy(e => e["eventStartDateUtc"]?.ToString(), StringComparer.Ordinal)
        .Skip(from is > 0 ? from.Value : 0).Take(size is > 0 ? size.Value : 25)
        .Select(e => e.DeepClone());
    Console.WriteLine($"{DateTime.UtcNow:HH:mm:ss.fff} MARK43 events {start_date_utc:o}..{end_date_utc:o} from {from}");
    return Results.Json(new JsonObject { ["data"] = new JsonArray(events.ToArray()) });
});

app.MapGet("/csprojson/{file}", (HttpRequest request, string file) =>
{
    var section = Section("CentralSquareProJson");
    if (request.Query["username"] != section["Username"]?.GetValue<string>() || request.Query["password"] != section["Password"]?.GetValue<string>())
        return Results.Unauthorized();
    if (!file.EndsWith(".json", StringComparison.Ordinal) || section["Interfaces"]?[file[..^5]] is not JsonArray rows)
        return Results.NotFound();
    var filters = request.Query.Where(q => q.Key is not ("username" or "password")).ToList();
    var matching = rows.OfType<JsonObject>()
        .Where(row => filters.All(f => row[f.Key]?.ToString() == f.Value.ToString()))
        .Select(row => row.DeepClone());
    Console.WriteLine($"{DateTime.UtcNow:HH:mm:ss.fff} CSPROJSON {file} {string.Join('&', filters.Select(f => f.Key + "=" + f.Value))}");
    return Results.Json(new JsonObject { ["data"] = new JsonArray(matching.ToArray()) });
});

app.MapMethods("/eforce/{iface}/{endpoint}", ["GET", "POST"], (HttpRequest request, string iface, string endpoint) =>
{
    var section = Section("EForce");
    if (request.Headers.Authorization != "Bearer " + section["Token"]?.GetValue<string>() || request.Headers["caduser"] != section["User"]?.GetValue<string>())
        return Results.Unauthorized();
    if (section["Endpoints"]?[iface + "/" + endpoint] is not JsonArray rows)
        return Results.NotFound();
    // The connector sends the offset's '+' unescaped, so it arrives as a space.
    DateTime? When(string key) => DateTime.TryParse(request.Query[key].ToString().Replace(' ', '+'), CultureInfo.InvariantCulture,
        DateTimeStyles.AdjustToUniversal, out var at) ? at : null;
    var (start, end) = (When("start"), When("end"));
    var fields = request.Query.Where(q => q.Key is not ("start" or "end")).ToList();
    var matching = rows.OfType<JsonObject>()
        .Where(row => fields.All(f => row.FirstOrDefault(p => string.Equals(p.Key, f.Key, StringComparison.OrdinalIgnoreCase)).Value?.ToString() == f.Value.ToString()))
        .Where(row => start is null || end is null
            || DateTime.TryParseExact(row["CallDate"]?.ToString(), "MM/dd/yyyy HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var at)
               && at >= start && at <= end)
        .Select(row => row.DeepClone()).ToArray();
    Console.WriteLine($"{DateTime.UtcNow:HH:mm:ss.fff} EFORCE {request.Method} {iface}/{endpoint}{request.QueryString}");
    if (iface == "Information" && endpoint == "GetCall")
        return matching.Length == 0 ? Results.NotFound() : Results.Json(matching[0]);
    return Results.Json(new JsonArray(matching));
});

app.MapPost("/spillman", async (HttpRequest request) =>
{
    var section = Section("Spillman");
    var expected = "Basic " + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(
        $"{section["Username"]?.GetValue<string>()}:{section["Password"]?.GetValue<string>()}"));
    if (request.Headers.Authorization != expected) return Results.Text("Invalid username or password", statusCode: 401);
    var query = XDocument.Parse(await new StreamReader(request.Body).ReadToEndAsync()).Descendants("Query").Elements().FirstOrDefault();
    if (query is null || query.Descendants().Any(e => e.Attribute("search_type")?.Value is { } type && type is not ("equal_to" or "greater_than")))
        return Results.BadRequest();
    var tables = section["Tables"] as JsonObject ?? new JsonObject();

    static bool Matches(string? value, XElement filter)
    {
        if (filter.Attribute("search_type")!.Value == "equal_to") return value == filter.Value;
        const string format = "HH:mm:ss MM/dd/yyyy";
        return DateTime.TryParseExact(value, format, CultureInfo.InvariantCulture, DateTimeStyles.None, out var at)
            && DateTime.TryParseExact(filter.Value, format, CultureInfo.InvariantCulture, DateTimeStyles.None, out var from)
            && at > from;
    }

    // Rows of the query's table that pass its filters, each with its joined rows nested under their table's name;
    // an innerJoin with no matching row drops the row.
    IEnumerable<XElement> Rows(XElement table, Func<JsonObject, bool> joinedTo) =>
        (tables[table.Name.LocalName] as JsonArray ?? []).OfType<JsonObject>().Where(joinedTo)
            .Where(row => table.Elements().Where(e => e.Attribute("search_type") is not null).All(f => Matches(row[f.Name.LocalName]?.ToString(), f)))
            .Select(row =>
            {
                var element = new XElement(table.Name.LocalName, row.Select(p => new XElement(p.Key, p.Value?.ToString())));
                foreach (var join in table.Elements().Where(e => e.Attribute("parentField") is not null))
                {
                    var parentValue = row[join.Attribute("parentField")!.Value]?.ToString();
                    var childField = join.Attribute("childField")?.Value ?? "";
                    var children = Rows(join, child => parentValue is not null && child[childField]?.ToString() == parentValue).ToList();
                    if (children.Count == 0 && join.Attribute("innerJoin")?.Value == "true") return null;
                    element.Add(children);
                }
                return element;
            })
            .OfType<XElement>();

    var rows = Rows(query, _ => true).ToList();
    Console.WriteLine($"{DateTime.UtcNow:HH:mm:ss.fff} SPILLMAN {query.Name.LocalName} "
        + string.Join(' ', query.Descendants().Where(e => e.Attribute("search_type") is not null).Select(f => $"{f.Name.LocalName} {f.Attribute("search_type")!.Value} '{f.Value}'"))
        + $" -> {rows.Count}");
    var envelope = new XElement("PublicSafetyEnvelope", new XAttribute("version", "1.0"),
        new XElement("PublicSafety", new XAttribute("id", ""), new XElement("Response", rows)));
    return Results.Content(envelope.ToString(), "text/xml");
});

app.Run();
