/*
 * Polls the incident API for dispatch incidents in a time window and turns the settled ones into
 * CAD incident records for upload. DoWork first validates configuration. It then derives the
 * window start from the stored high-water mark and the lookback, and pages through the incident
 * list. For each listed id it fetches the detail plus that incident's paged units and notes, maps
 * them, and keeps only the incidents IsComplete accepts. Incidents that fail, lack an id or are
 * not yet complete are left out of the run. Drops and unrecognized state shapes are tallied and
 * logged once, and then the kept records go to DoPlainUpload together with the prior run data.
 */
using System.Globalization;
using System.Text;
using ObmeNo.Core;
using ObmeNo.Core.Jobs;
using ObmeNo.Core.Utils;
using ObmeNo.Models;
using ObmeNo.Models.CAD;
using ObmeNo.Models.Data;
using Polly;
using Polly.Retry;
using Quartz;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ObmeNo.Connectors.CAD;

/// <summary>
/// Quartz does not start a second execution of this job definition while one is running, so two
/// polls never overlap on the same run data. ValidateConfiguration falls back to the same 100, 24
/// and 4 shown here when a value is absent, unparsable or, for the hour settings, not positive.
/// </summary>
[DisallowConcurrentExecution]
[Connector("1.0.2", "ARMS_API")]
[ConnectorVariable("base_uri", false, typeof(string), "Base URL*", DefaultValue = "https://rw.arms.app/ARMS/public")]
[ConnectorVariable("api_token", true, typeof(string), "API Access Token*")]
[ConnectorVariable("page_size", false, typeof(int), "Page Size (1-100)", DefaultValue = "100", Scope = VariableScope.Both)]
[ConnectorVariable("initial_lookback_hours", false, typeof(int), "Initial Lookback (hours)", DefaultValue = "24", Scope = VariableScope.Both)]
[ConnectorVariable("settle_hours", false, typeof(int), "Settle Deadline (hours)", DefaultValue = "4", Scope = VariableScope.Both)]
public class ArmsApi : CADConnectorJob
    {
        /// <summary>
        /// Upper bound on pages fetched per listing or per child collection. With the list's
        /// maximum page size of 100, the incident list stops after 100,000 rows, so a server that
        /// never returns a short page cannot loop the connector forever.
        /// </summary>
        private const int MaxPages = 1_000;
        /// <summary>
        /// Subtracted from the stored high-water mark in ComputeWindowFrom, so incidents near the
        /// previous window's edge are listed again.
        /// </summary>
        private static readonly TimeSpan WindowOverlap = TimeSpan.FromMinutes(10);

        // Object variants of `state` are tried against these property names, in
        // order. `code`-style properties are tested with the postal-abbreviation filter
        // first so a `code` holding a name (e.g. "California") falls through to the
        // `description`/`name` pass.
        private static readonly string[] StateCodeProperties = { "code", "stateCode", "abbreviation", "abbr" };
        /// <summary>
        /// These are accepted as-is once trimmed and non-empty, and are tried only after every
        /// code-style name has failed the two-letter filter.
        /// </summary>
        private static readonly string[] StateNameProperties = { "description", "stateName", "name" };

        /// <summary>
        /// Case-insensitive matching lets camelCase JSON property names bind to the PascalCase
        /// properties of the nested classes; this one instance serves every request.
        /// </summary>
        private readonly JsonSerializerOptions _jsonOptions = new()
        {
            PropertyNameCaseInsensitive = true
        };

        public ArmsApi(IHttpClientFactory httpClientFactory, ILogger logger, AppConnectService appConnectService, Func<AppDBContext> dbContextFactory)
            : base(httpClientFactory, dbContextFactory, appConnectService, logger) { }

        /// <summary>
        /// An invalid configuration returns before any HTTP client is created, handing lastRunData
        /// to IncompletePreservingState. Every other path, including a failed listing, ends in
        /// DoPlainUpload with whatever complete incidents were gathered, and the finally block
        /// disposes the client.
        /// </summary>
        public override async Task<ConnectorRunResults> DoWork(IJobExecutionContext context, Dictionary<string, object> lastRunData)
        {
            Logger.Information("Running ARMS CAD API connector");

            if (!ValidateConfiguration(context, out var config))
                return ConnectorRunResults.IncompletePreservingState(lastRunData);

            var client = HttpClientFactory.CreateClient();
            try
            {
                Logger.Information(
                    "ARMS config: base_uri={BaseUri} page_size={PageSize} lookback_hours={Lookback} settle_hours={Settle}",
                    config.BaseUri, config.PageSize, config.InitialLookbackHours, config.SettleHours);

                // Captured once, so the window end and the settle cutoff in IsComplete use the
                // same instant for the whole run.
                var now = DateTime.UtcNow;

                // Window: the earlier of the high-water mark minus overlap and the rolling
                // lookback window; the lookback window alone when no mark exists yet.
                lastRunData.TryGetValue(LastClosedTimeQueried, out var lastClosedTimeQueriedObj);
                // A stored value that is not a DateTime becomes null through the as-cast and is
                // treated like a first run, giving now minus the lookback.
                var windowFrom = ComputeWindowFrom(lastClosedTimeQueriedObj as DateTime?, now, config.InitialLookbackHours);

                var completeIncidents = new List<CADIncidentRecord>();
                // Counts incidents lost to a null detail or to an exception while processing; it
                // is reported once after the loop.
                var droppedDetails = 0;
                // Maps a shape description, such as "array" or an object{...} signature, to the
                // number of incidents that carried it, so one warning summarizes the run.
                var unrecognizedStateShapes = new Dictionary<string, int>();

                try
                {
                    // FetchIncidentListItems returns partial results when a page fails rather than
                    // throwing.
                    var listItems = await FetchIncidentListItems(client, config, windowFrom, now);
                    foreach (var item in listItems)
                    {
                        try
                        {
                            // Ids are non-null here because the listing drops id-less rows; the id
                            // is concatenated into the path without escaping.
                            var incidentUrl = config.BaseUri + "/api/v1/incident/" + item.Id;
                            // This is a single attempt outside the retry policy; an exception
                            // lands in the per-item catch below and is counted as dropped.
                            var detail = await HttpUtils.FromRequestedJson<IncidentDetail>(Logger, client, BuildRequest(config, incidentUrl), _jsonOptions);
                            if (detail == null)
                            {
                                droppedDetails++;
                                Logger.Error("ARMS incident detail returned null for {Id} (caseNumber {CaseNumber}); skipping", item.Id, item.CaseNumber);
                                continue;
                            }

                            // Units and notes use the detail's own id, and a null id yields empty
                            // lists. A failure in either fetch drops the whole incident through
                            // the catch.
                            var units = await FetchUnits(client, config, detail.Id);
                            var notes = await FetchNotes(client, config, detail.Id);
                            var cadRecord = MapToCADRecord(detail, units, notes, item);

                            // A missing location gives a default JsonElement, whose kind is
                            // Undefined, so ResolveState returns neither a value nor a shape. This
                            // resolution only feeds the tally; the address reads the State
                            // property during mapping.
                            var resolution = ResolveState(detail.Location?.StateRaw ?? default);
                            if (resolution.UnrecognizedShape != null)
                            {
                                // Example: two incidents whose state is an array leave the entry
                                // "array" at 2.
                                unrecognizedStateShapes[resolution.UnrecognizedShape] =
                                    unrecognizedStateShapes.GetValueOrDefault(resolution.UnrecognizedShape) + 1;
                            }

                            // Id is the load-bearing join key; never emit a record without one.
                            if (string.IsNullOrEmpty(cadRecord.SysId))
                            {
                                Logger.Warning("ARMS incident missing id; skipping (eventNumber {EventNumber})", detail.EventNumber);
                                continue;
                            }

                            // The disposition alone makes the incident complete below, so it is
                            // still emitted; the warning only records the missing units.
                            if (detail.Disposition != null && units.Count == 0)
                            {
                                Logger.Warning(
                                    "ARMS incident {Id} (eventNumber {EventNumber}) is dispositioned but returned zero units " +
                                    "(possible soft-empty units body)", detail.Id, detail.EventNumber);
                            }

                            // The record's parsed event time is used here, so an incident with an
                            // unparsable eventDateTime can complete only through disposition,
                            // final incident or cleared units.
                            if (IsComplete(detail, units, cadRecord.IncidentDate, now, config.SettleHours))
                            {
                                completeIncidents.Add(cadRecord);
                            }
                            else
                            {
                                // Left out of this run; re-evaluated on a later poll while it is
                                // still inside the fetch window.
                                Logger.Verbose(
                                    "Holding back incomplete ARMS incident {Id} (eventNumber {EventNumber}) for re-evaluation next poll",
                                    detail.Id, detail.EventNumber);
                            }
                        }
                        catch (Exception e)
                        {
                            // Any exception from the detail, units, notes or mapping lands here,
                            // so one bad incident costs only itself.
                            droppedDetails++;
                            Logger.Error(e, "Error processing ARMS incident {Id} (caseNumber {CaseNumber})", item.Id, item.CaseNumber);
                        }
                    }
                }
                catch (Exception e)
                {
                    Logger.Error(e, "Failed to fetch ARMS incidents");
                }

                // Example of the logged text: a count of 3 with shapes "array x2;
                // object{id:number} x1".
                if (unrecognizedStateShapes.Count > 0)
                {
                    Logger.Warning(
                        "ARMS location.state had an unrecognized shape on {Count} fetched incident(s) this run; state omitted from their address. Shapes: {Shapes}",
                        unrecognizedStateShapes.Values.Sum(),
                        string.Join("; ", unrecognizedStateShapes.Select(kv => $"{kv.Key} x{kv.Value}")));
                }

                if (droppedDetails > 0)
                {
                    Logger.Error("ARMS connector dropped {Count} incident detail(s) this run (silent loss is observable here)", droppedDetails);
                }

                Logger.Information("ARMS connector emitting {Count} complete incidents", completeIncidents.Count);
                // Reached even when the listing threw, in which case an empty list is uploaded
                // with the prior run data.
                return await DoPlainUpload(completeIncidents, lastRunData);
            }
            finally
            {
                client.Dispose();
            }
        }

        /// <summary>
        /// Returns false, with config null, only when base_uri or api_token is missing. Numeric
        /// settings fall back or are clamped instead of failing. Lookback is resolved before settle
        /// because the settle clamp depends on it.
        /// </summary>
        private bool ValidateConfiguration(IJobExecutionContext context, out ConnectorConfig? config)
        {
            config = null;

            if (!QuartzUtils.CheckParams(Logger, context, "base_uri", "api_token"))
            {
                Logger.Error("Required ARMS configuration parameters are missing. Stopping job.");
                return false;
            }

            // Trailing slashes are trimmed so that concatenations such as BaseUri +
            // "/api/v1/incident" never produce a double slash.
            var baseUri = context.MergedJobDataMap.GetString("base_uri")!.TrimEnd('/');
            var apiToken = context.MergedJobDataMap.GetString("api_token")!;

            var pageSize = 100;
            if (QuartzUtils.TryParseParam<int>(context, "page_size", null, out var pageSizeParam))
                pageSize = Math.Clamp(pageSizeParam, 1, 100);

            var lookbackHours = 24;
            // Values of zero or below are ignored and 24 stays; a value of 1 is raised to 2 with a
            // warning.
            if (QuartzUtils.TryParseParam<int>(context, "initial_lookback_hours", null, out var lookbackParam) && lookbackParam > 0)
            {
                lookbackHours = ClampLookbackHours(lookbackParam);
                if (lookbackHours != lookbackParam)
                {
                    Logger.Warning(
                        "ARMS initial_lookback_hours ({Lookback}) must be at least 2 so settle_hours can remain lower; clamping to {Clamped}",
                        lookbackParam, lookbackHours);
                }
            }

            var settleHours = 4;
            // Zero or negative values keep the default of 4, which the clamp below may still
            // lower.
            if (QuartzUtils.TryParseParam<int>(context, "settle_hours", null, out var settleParam) && settleParam > 0)
                settleHours = settleParam;

            // A settle window at least as long as the lookback makes IsComplete's
            // timeout branch true the instant an incident is seen, so settle must be
            // sooner than the lookback; clamp at config resolution.
            if (settleHours >= lookbackHours)
            {
                // Example: lookback 24 with settle 30 gives 23, and lookback 2 with the default
                // settle of 4 gives 1.
                var clamped = ClampSettleHours(settleHours, lookbackHours);
                Logger.Warning(
                    "ARMS settle_hours ({Settle}) must be < initial_lookback_hours ({Lookback}); clamping settle_hours to {Clamped}",
                    settleHours, lookbackHours, clamped);
                settleHours = clamped;
            }

            config = new ConnectorConfig(baseUri, apiToken, pageSize, lookbackHours, settleHours);
            return true;
        }

        /// <summary>
        /// settle_hours must be strictly less than the lookback so it can serve as the
        /// completion deadline. When it isn't, settle to one hour under the lookback
        /// (leaving at least a one-hour span for incomplete incidents to age out)
        /// instead of silently disabling the bypass.
        /// </summary>
        internal static int ClampSettleHours(int settleHours, int lookbackHours)
            => settleHours >= lookbackHours ? Math.Max(1, lookbackHours - 1) : settleHours;

        /// <summary>
        /// initial_lookback_hours must be ≥ 2 so the clamped settle value of 1 hour
        /// remains meaningful (settle &lt; lookback invariant, and at least a
        /// one-hour window for incomplete incidents to age out before the bypass).
        /// </summary>
        internal static int ClampLookbackHours(int lookbackHours) => Math.Max(2, lookbackHours);

        /// <summary>
        /// Retries only HttpRequestException, three times, waiting 2^(attempt-1) seconds: 1 s, 2 s,
        /// then 4 s. A call therefore makes up to four attempts with about 7 seconds of waiting.
        /// Other exception types pass straight through, and a fresh policy is built for each
        /// listing or child collection.
        /// </summary>
        private AsyncRetryPolicy CreateRetryPolicy() =>
            Policy.Handle<HttpRequestException>()
                .WaitAndRetryAsync(3,
                    retryAttempt => TimeSpan.FromSeconds(Math.Pow(2, retryAttempt - 1)),
                    (ex, timespan, retryAttempt, _) =>
                        Logger.Warning(ex, "ARMS request failed; waiting {Timespan} before retry {Attempt}", timespan, retryAttempt));

        /// <summary>
        /// Pages in ascending event-time order through the window, keeping only rows that have an
        /// id. A page that still fails after retries ends the loop and returns the rows gathered so
        /// far instead of throwing.
        /// </summary>
        private async Task<List<IncidentListItem>> FetchIncidentListItems(HttpClient client, ConnectorConfig config, DateTime windowFrom, DateTime windowTo)
        {
            var items = new List<IncidentListItem>();
            var retry = CreateRetryPolicy();

            // The round-trip "o" format keeps the time zone designator; escaping encodes the
            // colons and any plus sign, which a query would otherwise read as a space.
            var fromParam = Uri.EscapeDataString(windowFrom.ToString("o", CultureInfo.InvariantCulture));
            var toParam = Uri.EscapeDataString(windowTo.ToString("o", CultureInfo.InvariantCulture));

            var pageNumber = 1;
            while (true)
            {
                // Checked before each request, so at most 1,000 pages are fetched before the loop
                // stops with partial results.
                if (pageNumber > MaxPages)
                {
                    Logger.Error("ARMS pagination exceeded {MaxPages} pages; breaking with partial results to avoid wedging the connector", MaxPages);
                    break;
                }

                string[] queryParams =
                {
                    $"eventDateTimeFrom={fromParam}",
                    $"eventDateTimeTo={toParam}",
                    $"pageSize={config.PageSize}",
                    $"pageNumber={pageNumber}",
                    "orderBy=eventDateTime",
                    "OrderDirection=asc"
                };
                var url = config.BaseUri + "/api/v1/incident?" + string.Join("&", queryParams);

                Logger.Verbose("Fetching ARMS incident list page {Page}: {Url}", pageNumber, url);

                IncidentListResponse? response;
                try
                {
                    // The request is built inside the lambda because an HttpRequestMessage can be
                    // sent only once, so each retry needs a fresh message.
                    response = await retry.ExecuteAsync(() =>
                        HttpUtils.FromRequestedJson<IncidentListResponse>(Logger, client, BuildRequest(config, url), _jsonOptions));
                }
                catch (Exception e)
                {
                    Logger.Error(e, "ARMS list page fetch failed at page {Page}; returning {Count} incidents collected so far",
                        pageNumber, items.Count);
                    break;
                }

                // `itemsOnPage` counts the raw page (before dropping id-less rows) so the
                // last-page test sees what the server actually returned.
                var itemsOnPage = response?.Items?.Count ?? 0;
                // A null response or a null item list adds nothing and counts as an empty page,
                // which ends the loop.
                foreach (var raw in response?.Items ?? new List<IncidentListItem>())
                {
                    if (raw.Id != null)
                        items.Add(raw);
                }

                // Example with page size 100: a page of 100 rows leads to the next page, while a
                // page of 37, or an empty page, stops.
                if (IsLastPage(itemsOnPage, config.PageSize))
                    break;

                pageNumber++;
            }

            return items;
        }

        /// <summary>
        /// A page shorter than the page size is the last page.
        /// </summary>
        internal static bool IsLastPage(int itemsOnPage, int pageSize) => itemsOnPage < pageSize;

        /// <summary>
        /// Returns the units across all pages. Exceptions from any page, including exhausted
        /// retries, propagate to DoWork's per-item catch.
        /// </summary>
        internal async Task<List<UnitItem>> FetchUnits(HttpClient client, ConnectorConfig config, string? incidentId)
        {
            if (incidentId == null)
                return new List<UnitItem>();

            return await FetchChildPages(client, config,
                config.BaseUri + "/api/v1/incident/" + incidentId + "/units",
                (UnitsResponse response) => response?.Items,
                (UnitsResponse response) => response?.Metadata?.NextPageUrl,
                "units");
        }

        /// <summary>
        /// Uses the same paging as FetchUnits against the notes path, and errors propagate the same
        /// way.
        /// </summary>
        internal async Task<List<NoteItem>> FetchNotes(HttpClient client, ConnectorConfig config, string? incidentId)
        {
            if (incidentId == null)
                return new List<NoteItem>();

            return await FetchChildPages(client, config,
                config.BaseUri + "/api/v1/incident/" + incidentId + "/notes",
                (NotesResponse response) => response?.Items,
                (NotesResponse response) => response?.Metadata?.NextPageUrl,
                "notes");
        }

        /// <summary>
        /// Follows metadata nextPageUrl links from firstUrl until a link is blank or MaxPages is
        /// passed. Unlike the incident listing, failures are not caught here, so the caller gets
        /// the exception instead of a partial collection. A null response adds no items and, having
        /// no next link, ends the loop.
        /// </summary>
        private async Task<List<TItem>> FetchChildPages<TResponse, TItem>(
            HttpClient client,
            ConnectorConfig config,
            string firstUrl,
            Func<TResponse, List<TItem>> getItems,
            Func<TResponse, string?> getNextPageUrl,
            string resourceName)
        {
            var items = new List<TItem>();
            var retry = CreateRetryPolicy();
            var url = firstUrl;
            var pageNumber = 1;

            while (!string.IsNullOrWhiteSpace(url))
            {
                if (pageNumber > MaxPages)
                {
                    Logger.Error("ARMS {ResourceName} pagination exceeded {MaxPages} pages; breaking with partial results", resourceName, MaxPages);
                    break;
                }

                var response = await retry.ExecuteAsync(() =>
                    HttpUtils.FromRequestedJson<TResponse>(Logger, client, BuildRequest(config, url), _jsonOptions));
                // getItems returns null for a null response or absent items; an empty list is
                // added instead.
                items.AddRange(getItems(response) ?? new List<TItem>());

                var nextPageUrl = getNextPageUrl(response);
                if (string.IsNullOrWhiteSpace(nextPageUrl))
                    break;

                // Server-supplied links pass through NormalizeNextPageUrl, so requests carrying
                // the key header stay on the configured host.
                url = NormalizeNextPageUrl(config, nextPageUrl);
                pageNumber++;
            }

            return items;
        }

        /// <summary>
        /// Lets paging code pass the whole config; delegates to the string overload below.
        /// </summary>
        private static HttpRequestMessage BuildRequest(ConnectorConfig config, string url) =>
            BuildRequest(config.ApiToken, url);

        internal static string NormalizeNextPageUrl(ConnectorConfig config, string nextPageUrl)
        {
            // An absolute nextPageUrl is followed as-is only on the configured server;
            // otherwise its path and query are taken relative to the server root.
            if (Uri.TryCreate(nextPageUrl, UriKind.Absolute, out var absolute))
            {
                var baseUri = new Uri(config.BaseUri);
                // Compares scheme, host and port, ignoring case; the path is not compared, so a
                // same-server link under any path is followed as given.
                if (Uri.Compare(absolute, baseUri, UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) == 0)
                    return nextPageUrl;

                // GetLeftPart(Authority) yields scheme, host and port without a path; the foreign
                // link's host and any fragment are dropped.
                return baseUri.GetLeftPart(UriPartial.Authority) + absolute.PathAndQuery;
            }

            // A nextPageUrl with a leading slash is taken as relative to the server root,
            // even though the API's base URL includes a path segment.
            if (nextPageUrl.StartsWith('/'))
                return new Uri(config.BaseUri).GetLeftPart(UriPartial.Authority) + nextPageUrl;

            // Relative links without a leading slash are appended under the full base path.
            return config.BaseUri + "/" + nextPageUrl.TrimStart('/');
        }

        /// <summary>
        /// Builds an ARMS request. The API key travels as an X-ApiKey header — never in a
        /// query parameter — so it cannot leak into logged request URLs.
        /// </summary>
        internal static HttpRequestMessage BuildRequest(string apiToken, string url)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, url);
            // TryAddWithoutValidation adds the token without header-format parsing, so an unusual
            // token value does not throw here.
            request.Headers.TryAddWithoutValidation("X-ApiKey", apiToken);
            return request;
        }

        /// <summary>
        /// Start of the next poll's detail-fetch window: the earlier of the stored
        /// high-water mark minus a fixed overlap margin and now - lookback. The window
        /// start never moves past now - lookback.
        /// </summary>
        internal static DateTime ComputeWindowFrom(DateTime? cursor, DateTime now, int lookbackHours)
        {
            // Example with now at 12:00 and a 24-hour lookback: lowerBound is 12:00 the previous
            // day. A cursor at 11:00 today gives 10:50, which is later, so lowerBound is returned.
            // A cursor three days old gives an earlier start, and that start is used.
            var lowerBound = now - TimeSpan.FromHours(lookbackHours);
            if (!cursor.HasValue)
                return lowerBound;

            var overlapped = cursor.Value - WindowOverlap;
            return overlapped < lowerBound ? overlapped : lowerBound;
        }

        /// <summary>
        /// An incident is emittable once it has a disposition, a final (reclassified)
        /// incident, at least one unit with every unit cleared, or its eventDateTime is
        /// older than the settle window. Evaluated at detail-fetch time; nothing is
        /// persisted per-incident.
        /// </summary>
        internal static bool IsComplete(IncidentDetail detail, List<UnitItem> units, DateTime? eventDateTime, DateTime now, int settleHours)
        {
            // Checks run in order and any one suffices; a disposition or a final classification
            // completes the incident whatever its units show.
            if (detail.Disposition != null)
                return true;

            if (detail.FinalIncident != null)
                return true;

            // The Count guard matters because All on an empty list is true. Example: three units
            // with two cleared do not complete by this rule.
            if (units.Count > 0 && units.All(u => !string.IsNullOrWhiteSpace(u.Cleared)))
                return true;

            // Example with settleHours 4 and now at 12:00: an event at 07:00 is before the 08:00
            // cutoff and completes, while one at 09:00 waits. A null event time never completes
            // here.
            if (eventDateTime.HasValue && eventDateTime.Value < now - TimeSpan.FromHours(settleHours))
                return true;

            return false;
        }

        /// <summary>
        /// Builds one record from the fetched pieces. listItem supplies only the case number and
        /// time zone, which IncidentDetail has no properties for.
        /// </summary>
        internal static CADIncidentRecord MapToCADRecord(IncidentDetail detail, List<UnitItem> units, List<NoteItem> notes, IncidentListItem? listItem = null)
        {
            var record = new CADIncidentRecord
            {
                SysId = detail.Id,
                Number = detail.EventNumber,
                CaseNumber = listItem?.CaseNumber,
                IncidentDate = ParseDateTime(detail.EventDateTime),
                IncidentType = detail.FinalIncident?.Description,
                InitialIncidentType = detail.InitialIncident?.Description,
                Disposition = detail.Disposition?.Description,
                CallSource = detail.ReceivedVia?.Description,
                Priority = detail.Priority,
                Location = BuildLocationString(detail.Location),
                Latitude = detail.Location?.Latitude,
                Longitude = detail.Location?.Longitude,
                Agency = detail.Site?.SiteName ?? detail.Site?.SiteCode,
                ResponseArea = detail.Beat?.BeatName ?? detail.Beat?.BeatCode,
                AdditionalContext = BuildAdditionalContext(detail.PublicInformation, listItem?.TimeZone, detail.Location?.CommonName)
            };

            // One responder per unit row, in API order; a row without unit info yields a null name
            // and code.
            foreach (var unit in units)
            {
                record.Responders.Add(new CADIncidentResponder
                {
                    IncidentId = detail.Id,
                    UnitName = unit.Unit?.UnitName,
                    PersonnelId = unit.Unit?.UnitCode,
                    DispatchedAt = ParseDateTime(unit.Dispatched),
                    EnrouteAt = ParseDateTime(unit.Enroute),
                    ArrivedAt = ParseDateTime(unit.Arrived),
                    ClearedAt = ParseDateTime(unit.Cleared)
                });
            }

            foreach (var note in notes)
            {
                // NoteId is a fresh GUID on each mapping, so the same note receives a different id
                // on every run.
                record.Notes.Add(new CADIncidentRecordNote
                {
                    NoteId = Guid.NewGuid().ToString(),
                    IncidentId = detail.Id,
                    Note = note.Content,
                    NoteAt = ParseDateTime(note.CreatedDate)
                });
            }

            // A null maximum (no cleared times) falls back to the incident date.
            DateTime? lastClear = record.Responders
                .Select(r => r.ClearedAt)
                .Where(t => t.HasValue)
                .DefaultIfEmpty()
                .Max();
            // Example: cleared times of 10:05 and 10:40 give 10:40. With no cleared times,
            // DefaultIfEmpty supplies one null, Max returns null, and ClosedAt takes the incident
            // date, which may itself be null.
            record.ClosedAt = lastClear ?? record.IncidentDate;

            return record;
        }

        /// <summary>
        /// Joins the non-blank parts with single spaces in street-to-zip order and falls back to
        /// the common name when all are blank. State goes through ResolveState, so an unrecognized
        /// shape just omits it.
        /// </summary>
        private static string? BuildLocationString(LocationInfo? location)
        {
            if (location == null)
                return null;

            var parts = new[]
                {
                    location.StreetNumber,
                    location.StreetName,
                    location.SuiteNumber,
                    location.LocationDetail,
                    location.City,
                    location.State,
                    location.Zip
                }
                .Where(p => !string.IsNullOrWhiteSpace(p));

            var formatted = string.Join(" ", parts).Trim();
            return string.IsNullOrWhiteSpace(formatted) ? location.CommonName : formatted;
        }

        /// <summary>
        /// Combines up to three parts with " | " in a fixed order, skipping blanks, and returns
        /// null rather than an empty string when none remain. Example: information "Lane closed"
        /// and time zone "X" give "Lane closed | timeZone: X".
        /// </summary>
        internal static string? BuildAdditionalContext(string? publicInformation, string? timeZone, string? commonName = null)
        {
            var contextParts = new List<string>();
            if (!string.IsNullOrWhiteSpace(publicInformation))
                contextParts.Add(publicInformation);
            if (!string.IsNullOrWhiteSpace(commonName))
                contextParts.Add("location commonName: " + commonName);
            if (!string.IsNullOrWhiteSpace(timeZone))
                contextParts.Add("timeZone: " + timeZone);

            return contextParts.Count > 0 ? string.Join(" | ", contextParts) : null;
        }

        /// <summary>
        /// Blank or unparsable text yields null instead of throwing. RoundtripKind marks a value
        /// ending in Z as Utc and leaves a value without a zone designator Unspecified.
        /// </summary>
        private static DateTime? ParseDateTime(string? s)
        {
            if (string.IsNullOrWhiteSpace(s))
                return null;
            return DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var value) ? value : null;
        }

        /// <summary>
        /// Resolves ARMS `location.state` down to the state string it actually carries.
        /// `state` can arrive as a bare string, an object with a `code`/`description`-style
        /// property, or JSON null.
        /// </summary>
        internal readonly record struct StateResolution(string? Value, string? UnrecognizedShape);

        /// <summary>
        /// Unknown shapes (objects without a recognizable state property, arrays) resolve
        /// to no state but surface their shape for a visible warning — never silently.
        /// </summary>
        internal static StateResolution ResolveState(JsonElement raw)
        {
            // Example results: the string "CA" returns CA, null returns nothing with no shape, and
            // the number 6 reports the shape "number".
            switch (raw.ValueKind)
            {
                // JSON null and the default element from a missing location both resolve silently.
                case JsonValueKind.Null or JsonValueKind.Undefined:
                    return new StateResolution(null, null);

                case JsonValueKind.String:
                    // A string is returned as-is, untrimmed and unfiltered, even when blank.
                    return new StateResolution(raw.GetString(), null);

                case JsonValueKind.Object:
                {
                    // Code/abbreviation properties first (tested with the postal-abbreviation
                    // filter, so a `code` holding a name falls through to the name pass),
                    // then description/name properties as accept-any.
                    var value = FindStateString(raw, StateCodeProperties, IsPostalAbbreviation)
                                ?? FindStateString(raw, StateNameProperties, _ => true);
                    // An object matching neither list reports its signature, such as
                    // object{id:number,label:string}.
                    return value != null ? new StateResolution(value, null) : new StateResolution(null, DescribeObjectShape(raw));
                }

                default:
                    // Arrays, numbers and booleans report their kind in lower case, such as
                    // "array" or "true".
                    return new StateResolution(null, raw.ValueKind.ToString().ToLowerInvariant());
            }
        }

        /// <summary>
        /// Priority follows the order of names, not the order of properties in the JSON, and names
        /// match case-insensitively. Only string values count; each candidate is trimmed and must
        /// be non-empty and pass accept. Within one name, the first matching property in document
        /// order wins.
        /// </summary>
        private static string? FindStateString(JsonElement element, string[] names, Func<string, bool> accept)
        {
            foreach (var name in names)
            {
                foreach (var property in element.EnumerateObject())
                {
                    if (property.Value.ValueKind == JsonValueKind.String
                        && string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
                    {
                        var candidate = property.Value.GetString()?.Trim();
                        if (!string.IsNullOrEmpty(candidate) && accept(candidate))
                            return candidate;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Two ASCII letters of either case, so "ca" passes while "C1" or a full name does not.
        /// </summary>
        private static bool IsPostalAbbreviation(string value) =>
            value.Length == 2 && value.All(char.IsAsciiLetter);

        /// <summary>Property names + kinds only — string values are never logged.</summary>
        private static string DescribeObjectShape(JsonElement element) =>
            "object{" + string.Join(",", element.EnumerateObject().Take(20).Select(p => p.Name + ":" + p.Value.ValueKind.ToString().ToLowerInvariant())) + "}";

        /// <summary>
        /// Holds the settings after clamping: BaseUri has no trailing slash, PageSize lies within 1
        /// to 100, InitialLookbackHours is at least 2, and SettleHours is below it.
        /// </summary>
        internal record ConnectorConfig(string BaseUri, string ApiToken, int PageSize, int InitialLookbackHours, int SettleHours);

        /// <summary>
        /// Only the items array of a list page is read; paging depends on its length, not on any
        /// metadata.
        /// </summary>
        internal class IncidentListResponse
        {
            public List<IncidentListItem>? Items { get; set; }
        }

        /// <summary>
        /// One row of a list page: its id drives the detail request, and its case number and time
        /// zone flow into the record.
        /// </summary>
        internal class IncidentListItem
        {
            public string? Id { get; set; }
            public string? EventNumber { get; set; }
            public string? EventDateTime { get; set; }
            public string? CaseNumber { get; set; }
            public string? TimeZone { get; set; }
        }

        /// <summary>
        /// The full incident body; the presence of Disposition or FinalIncident drives IsComplete,
        /// and Id becomes the record's SysId.
        /// </summary>
        internal class IncidentDetail
        {
            public string? Id { get; set; }
            public string? EventNumber { get; set; }
            public string? EventDateTime { get; set; }
            public IncidentClassification? InitialIncident { get; set; }
            public IncidentClassification? FinalIncident { get; set; }
            public CodeDescription? Disposition { get; set; }
            public CodeDescription? ReceivedVia { get; set; }

            /// <summary>
            /// Priority may arrive as a JSON number or a string; the converter stores either as
            /// text.
            /// </summary>
            [JsonConverter(typeof(StringOrNumberConverter))]
            public string? Priority { get; set; }

            public string? PublicInformation { get; set; }
            public LocationInfo? Location { get; set; }
            public SiteDetail? Site { get; set; }
            public BeatDetail? Beat { get; set; }
        }

        internal class BeatDetail
        {
            public string? BeatCode { get; set; }
            public string? BeatName { get; set; }
        }

        internal class IncidentClassification
        {
            public string? OffenseCode { get; set; }
            public string? CodeSection { get; set; }
            public string? Description { get; set; }
            public string? Classification { get; set; }
        }

        internal class CodeDescription
        {
            public string? Code { get; set; }
            public string? Description { get; set; }
        }

        internal class LocationInfo
        {
            public string? CommonName { get; set; }
            public string? StreetNumber { get; set; }
            public string? StreetName { get; set; }
            public string? City { get; set; }

            /// <summary>
            /// Kept as a raw element because state can be a string, an object or null, which a
            /// string property could not bind.
            /// </summary>
            [JsonPropertyName("state")]
            public JsonElement StateRaw { get; set; }

            [JsonIgnore]
            public string? State => ResolveState(StateRaw).Value;

            public string? Zip { get; set; }
            public CodeDescription? County { get; set; }
            public string? LocationDetail { get; set; }
            public string? SuiteNumber { get; set; }

            /// <summary>
            /// Coordinates sent as numbers are stored as invariant-culture text, so 37.5 becomes
            /// "37.5".
            /// </summary>
            [JsonConverter(typeof(StringOrNumberConverter))]
            public string? Latitude { get; set; }

            [JsonConverter(typeof(StringOrNumberConverter))]
            public string? Longitude { get; set; }
        }

        /// <summary>
        /// Reads a JSON string, number or null as a string; any other token, such as true or an
        /// object, throws JsonException and fails the enclosing deserialization.
        /// </summary>
        internal sealed class StringOrNumberConverter : JsonConverter<string>
        {
            public override string? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
            {
                return reader.TokenType switch
                {
                    JsonTokenType.Null => null,
                    JsonTokenType.String => reader.GetString(),
                    JsonTokenType.Number => reader.GetDecimal().ToString(CultureInfo.InvariantCulture),
                    _ => throw new JsonException($"Cannot convert {reader.TokenType} to string.")
                };
            }

            /// <summary>
            /// Always writes a JSON string, so a value read from a number does not serialize back
            /// as a number.
            /// </summary>
            public override void Write(Utf8JsonWriter writer, string value, JsonSerializerOptions options)
            {
                writer.WriteStringValue(value);
            }
        }

        internal class SiteDetail
        {
            public string? SiteCode { get; set; }
            public string? SiteName { get; set; }
        }

        /// <summary>
        /// Units and notes responses share the metadata shape whose nextPageUrl FetchChildPages
        /// follows.
        /// </summary>
        internal class UnitsResponse
        {
            public PagedMetadata? Metadata { get; set; }
            public List<UnitItem>? Items { get; set; }
        }

        /// <summary>
        /// Timestamps stay as text; a non-blank Cleared counts as cleared in IsComplete even when
        /// ParseDateTime cannot read it.
        /// </summary>
        internal class UnitItem
        {
            public UnitInfo? Unit { get; set; }
            public CodeDescription? Activity { get; set; }
            public string? Dispatched { get; set; }
            public string? Enroute { get; set; }
            public string? Arrived { get; set; }
            public string? Cleared { get; set; }
        }

        internal class UnitInfo
        {
            public string? UnitCode { get; set; }
            public string? UnitName { get; set; }
        }

        internal class NotesResponse
        {
            public PagedMetadata? Metadata { get; set; }
            public List<NoteItem>? Items { get; set; }
        }

        /// <summary>
        /// A blank or absent NextPageUrl ends child paging.
        /// </summary>
        internal class PagedMetadata
        {
            public string? NextPageUrl { get; set; }
        }

        /// <summary>
        /// CreatedDate becomes the note time and Content the note text.
        /// </summary>
        internal class NoteItem
        {
            public string? CreatedDate { get; set; }
            public string? Content { get; set; }
        }
    }
