/*
 * Polls a Mark43 CAD partner API for events in a time window, turns each into a CADIncidentRecord
 * with notes and responders, and uploads only the records judged complete. DoWork turns the job
 * settings into a ConnectorConfig and starts the window from the saved cursor or the lookback,
 * whichever is earlier. FetchEvents then pages through the API with retries. Each event goes
 * through ShouldSkipEvent, MapToCADRecord and IsComplete, in that order. Incomplete events are
 * left out of the upload, and they are fetched again on a later run while they still fall inside
 * the window. The nested classes are the JSON shapes the API returns.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using ObmeNo.Core;
using ObmeNo.Core.Jobs;
using ObmeNo.Core.Utils;
using ObmeNo.Models.CAD;
using ObmeNo.Models.Data;
using Polly;
using Polly.Retry;
using Quartz;
using Serilog;

namespace ObmeNo.Connectors.CAD
{
    // Quartz will not start a second execution of this job while one is still running, so two runs
    // never poll and upload at the same time.
    [DisallowConcurrentExecution]
    [Connector("1.1.0", "MARK43_API")]
    [ConnectorVariable("base_uri", false, typeof(string), "Base URL* (e.g. https://<dept>.mark43.com/partnerships/api)")]
    [ConnectorVariable("api_username", false, typeof(string), "API Basic Auth Username")]
    [ConnectorVariable("api_token", true, typeof(string), "API Basic Auth Token (password)*")]
    [ConnectorVariable("page_size", false, typeof(int), "Page Size (1-25)", DefaultValue = "25", Scope = VariableScope.Both)]
    [ConnectorVariable("initial_lookback_hours", false, typeof(int), "Initial Lookback (hours)", DefaultValue = "24", Scope = VariableScope.Both)]
    [ConnectorVariable("settle_hours", false, typeof(int), "Settle Deadline (hours)", DefaultValue = "4", Scope = VariableScope.Both)]
    [ConnectorVariable("UnitDispatchedStates", false, typeof(string), "Unit dispatched status codes (unitStateCode, e.g. DP)", DefaultValue = "DP", Scope = VariableScope.Both)]
    [ConnectorVariable("UnitEnrouteStates", false, typeof(string), "Unit en route status codes (unitStateCode, e.g. ER)", DefaultValue = "ER", Scope = VariableScope.Both)]
    [ConnectorVariable("UnitArrivedStates", false, typeof(string), "Unit arrived status codes (unitStateCode, e.g. OS)", DefaultValue = "OS", Scope = VariableScope.Both)]
    [ConnectorVariable("UnitClearedStates", false, typeof(string), "Unit cleared status codes (unitStateCode, e.g. AV)", DefaultValue = "AV", Scope = VariableScope.Both)]
    [ConnectorVariable("CallForServiceTypeFilter", false, typeof(string), "Call for service type NOT IN (comma-separated call for service types to skip)", Scope = VariableScope.Both)]
    [ConnectorVariable("UseIncidentTypeCode", false, typeof(bool), "Format Incident Type as Code - Description (e.g. '211 - Burglary')", Scope = VariableScope.Both)]
    public class Mark43Api : CADConnectorJob
    {
        // Upper bound and default for page_size. ValidateConfiguration clamps any configured value
        // into 1..25.
        private const int MaxPageSize = 25;
        // Caps the pagination loop in FetchEvents. At the maximum page size this allows 1000 × 25
        // = 25,000 events per run before the loop stops with partial results.
        private const int MaxPages = 1000;
        // Case-insensitive matching lets the PascalCase properties of the nested DTO classes bind
        // to the API's JSON names regardless of casing.
        private readonly JsonSerializerOptions _jsonOptions = new() { PropertyNameCaseInsensitive = true };

        // Only forwards its dependencies to the CADConnectorJob base.
        public Mark43Api(IHttpClientFactory httpClientFactory, ILogger logger, AppConnectService appConnectService, Func<AppDBContext> dbContextFactory)
            : base(httpClientFactory, dbContextFactory, appConnectService, logger)
        {
        }

        // Runs one poll: validate, fetch, filter, map, select complete incidents, upload. Failures
        // inside the fetch or per event are logged rather than thrown, so the upload still runs
        // with whatever was collected.
        public override async Task<ConnectorRunResults> DoWork(IJobExecutionContext context, Dictionary<string, object?> lastRunData)
        {
            Logger.Information("Running Mark43 CAD API connector");
            // Bad configuration ends the run without touching the saved state, so the next run
            // starts from the same cursor.
            if (!ValidateConfiguration(context, out var config))
                return ConnectorRunResults.IncompletePreservingState(lastRunData);

            var client = HttpClientFactory.CreateClient();
            try
            {
                Logger.Information("Mark43Api config: base_uri={BaseUri} page_size={PageSize} lookback_hours={Lookback} settle_hours={Settle}",
                config.BaseUri, config.PageSize, config.InitialLookbackHours, config.SettleHours);
                // A missing key leaves lastRunTime null, which ComputeWindowFrom treats as a first
                // run.
                lastRunData.TryGetValue(LastClosedTimeQueried, out var lastRunTime);
                var now = DateTime.UtcNow;
                // The `as DateTime?` cast yields null for any stored value that is not a DateTime.
                // Such a value falls back to the plain lookback window instead of throwing.
                var windowFrom = ComputeWindowFrom(lastRunTime as DateTime?, now, config.InitialLookbackHours);
                var completeIncidents = new List<CADIncidentRecord>();
                // Counts events whose filtering or mapping threw. Each one is lost for this run,
                // but the remaining events are still processed.
                var droppedCount = 0;
                // Counts only complete incidents whose IncidentType ended up blank. The warning
                // below reports this as a ratio of the emitted incidents.
                var missingIncidentType = 0;

                try
                {
                    // FetchEvents already catches page-level failures and returns partial results.
                    // This outer try catches any other error from the fetch and from the per-event
                    // loop.
                    var events = await FetchEvents(client, config, windowFrom, now);
                    foreach (var ev in events)
                    {
                        try
                        {
                            if (ShouldSkipEvent(ev, config.CallForServiceTypeFilter))
                            {
                                Logger.Verbose("Mark43Api skipping event {Id} (filtered call for service type)", ev.Mark43Id);
                                continue;
                            }

                            var record = MapToCADRecord(ev, config);

                            // SysId is empty when the event carries neither Mark43Id nor
                            // CadCommonEventId. Such a record has no identity to upload under.
                            if (string.IsNullOrEmpty(record.SysId))
                            {
                                Logger.Warning("Mark43Api event missing id; skipping (cadAgencyEventNumber {Number})", ev.CadAgencyEventNumber);
                                continue;
                            }
                            // Only complete records are uploaded. A held-back event is not
                            // remembered anywhere here; it only comes back if a later window still
                            // covers it.
                            if (IsComplete(ev, record, now, config.SettleHours))
                            {
                                completeIncidents.Add(record);

                                if (string.IsNullOrWhiteSpace(record.IncidentType))
                                    missingIncidentType++;
                            }
                            else
                            {
                                Logger.Verbose("Holding back incomplete Mark43 event {Id} (cadAgencyEventNumber {Number}) for re-evaluation next poll",
                                    ev.Mark43Id, ev.CadAgencyEventNumber);
                            }

                        }
                        catch (Exception ex)
                        {
                            // Catching per event keeps one malformed event from aborting the rest
                            // of the batch.
                            droppedCount++;
                            Logger.Error(ex, "Error processing Mark43 event {Id}", ev.Mark43Id);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // When this fires, completeIncidents holds only the events processed before
                    // the failure, possibly none, and the upload below still runs.
                    Logger.Error(ex, "Failed to fetch Mark43 events");
                }

                if (droppedCount > 0)
                    Logger.Error("Mark43Api connector dropped {Count} event(s) this run (silent loss is observable here)", droppedCount);

                if (missingIncidentType > 0)
                    Logger.Warning("Mark43Api produced no IncidentType for {MissingIncidentType} of {TotalIncidents} complete incident(s) in the fetch window since {WindowFrom:u}",
                        missingIncidentType, completeIncidents.Count, windowFrom);

                Logger.Information("Mark43Api connector emitting {Count} complete incidents", completeIncidents.Count);
                // Only the complete incidents are handed to the base upload, together with the
                // incoming run state.
                return await DoPlainUpload(completeIncidents, lastRunData);
            }
            finally
            {
                // The client comes from the factory and is disposed in finally, so it is released
                // even when the upload throws.
                client?.Dispose();
            }
        }

        // Builds the ConnectorConfig from the merged job data and returns false only when base_uri
        // or api_token is missing. Every other setting falls back to a default or is clamped, with
        // a warning, rather than failing the run.
        private bool ValidateConfiguration(IJobExecutionContext context, out ConnectorConfig? config)
        {
            config = null;
            if (!QuartzUtils.CheckParams(Logger, context, "base_uri", "api_token"))
            {
                Logger.Error("Required Mark43Api configuration parameters are missing. Stopping job.");
                return false;
            }

            var baseUri = context.MergedJobDataMap.GetString("base_uri")!.TrimEnd('/');
            // A missing username becomes an empty string, so the Basic auth header is built from
            // the token alone.
            var username = context.MergedJobDataMap.GetString("api_username") ?? string.Empty;
            var token = context.MergedJobDataMap.GetString("api_token")!;

            var pageSize = MaxPageSize;
            // A parsed value outside range is clamped, for example 0 → 1 and 100 → 25. An
            // unparsable value keeps the default of 25.
            if (QuartzUtils.TryParseParam<int>(context, "page_size", null, out var pageSizeValue))
                pageSize = Math.Clamp(pageSizeValue, 1, MaxPageSize);

            var lookbackHours = 24;
            // Zero or negative values are ignored and keep 24. Positive values are raised to at
            // least 2.
            if (QuartzUtils.TryParseParam<int>(context, "initial_lookback_hours", null, out var lookbackHoursValue) && lookbackHoursValue > 0)
            {
                // Example: a configured value of 1 becomes 2, which leaves room for a settle time
                // of 1 hour below it.
                lookbackHours = ClampLookbackHours(lookbackHoursValue);
                if (lookbackHours != lookbackHoursValue)
                    Logger.Warning("Mark43Api initial_lookback_hours ({Lookback}) must be at least 2 so settle_hours can remain lower; clamping to {Clamped}",
                        lookbackHoursValue, lookbackHours);
            }

            var settleHours = 4;
            // As with the lookback, only positive values replace the default of 4.
            if (QuartzUtils.TryParseParam<int>(context, "settle_hours", null, out var settleHoursValue) && settleHoursValue > 0)
                settleHours = settleHoursValue;

            // IsComplete treats an event older than settle_hours as complete. Keeping settle below
            // the lookback leaves part of the window old enough to pass that age check.
            if (settleHours >= lookbackHours)
            {
                // Example: lookback 3 and settle 6 gives settle 2. With the default lookback of
                // 24, a settle of 30 becomes 23.
                var clamped = ClampSettleHours(settleHours, lookbackHours);
                Logger.Warning("Mark43Api settle_hours ({Settle}) must be < initial_lookback_hours ({Lookback}); clamping settle_hours to {Clamped}",
                    settleHours, lookbackHours, clamped);
                settleHours = clamped;
            }

            context.MergedJobDataMap.TryGetString("UnitDispatchedStates", out var dispatchedRaw);
            context.MergedJobDataMap.TryGetString("UnitEnrouteStates", out var enrouteRaw);
            context.MergedJobDataMap.TryGetString("UnitArrivedStates", out var arrivedRaw);
            context.MergedJobDataMap.TryGetString("UnitClearedStates", out var clearedRaw);
            context.MergedJobDataMap.TryGetString("CallForServiceTypeFilter", out var filterRaw);
            // Stays false unless the setting is present and non-blank.
            var useIncidentTypeCode = false;
            context.MergedJobDataMap.TryGetString("UseIncidentTypeCode", out var useIncidentTypeCodeRaw);
            if (!string.IsNullOrWhiteSpace(useIncidentTypeCodeRaw))
                useIncidentTypeCode = Utils.ConvertToBool(useIncidentTypeCodeRaw);

            // Blank unit state settings fall back to DP, ER, OS and AV. A blank filter yields an
            // empty list, which disables call-type filtering.
            config = new ConnectorConfig(baseUri, username, token, pageSize, lookbackHours, settleHours,
                ParseCommaSeparated(string.IsNullOrWhiteSpace(dispatchedRaw) ? "DP" : dispatchedRaw),
                ParseCommaSeparated(string.IsNullOrWhiteSpace(enrouteRaw) ? "ER" : enrouteRaw),
                ParseCommaSeparated(string.IsNullOrWhiteSpace(arrivedRaw) ? "OS" : arrivedRaw),
                ParseCommaSeparated(string.IsNullOrWhiteSpace(clearedRaw) ? "AV" : clearedRaw),
                ParseCommaSeparated(filterRaw),
                useIncidentTypeCode);
            return true;
        }

        // Returns settleHours unchanged when it is already below lookbackHours. Otherwise it
        // returns one hour less than the lookback, but never below 1. ValidateConfiguration raises
        // the lookback to at least 2 first, so the result there is always below the lookback.
        internal static int ClampSettleHours(int settleHours, int lookbackHours)
        {
            if (settleHours >= lookbackHours)
                return Math.Max(1, lookbackHours - 1);

            return settleHours;
        }

        // A floor of 2 guarantees that ClampSettleHours can pick a settle time of at least 1 that
        // is still lower than the lookback.
        internal static int ClampLookbackHours(int lookbackHours)
            => Math.Max(2, lookbackHours);

        // Retries only HttpRequestException, up to 3 times after the first attempt, waiting 1, 2
        // and then 4 seconds (2^(attempt−1)). Any other exception, or a fourth
        // HttpRequestException, reaches the caller's catch in FetchEvents.
        private AsyncRetryPolicy CreateRetryPolicy()
        {
            return Polly.Policy
                .Handle<HttpRequestException>()
                .WaitAndRetryAsync(3,
                    retryAttempt => TimeSpan.FromSeconds(Math.Pow(2, retryAttempt - 1)),
                    (ex, timespan, retryAttempt, _) =>
                    {
                        Logger.Warning(ex, "Mark43Api request failed; waiting {Timespan} before retry {Attempt}", timespan, retryAttempt);
                    });
        }

        // Walks the endpoint with offset paging (from/size) over the same date window until a
        // short page, a failed page or the MaxPages cap. It returns every event gathered up to
        // that point, so callers may receive a partial list without an exception.
        internal async Task<List<Mark43Event>> FetchEvents(HttpClient client, ConnectorConfig config, DateTime windowFrom, DateTime windowTo)
        {
            var events = new List<Mark43Event>();
            var retry = CreateRetryPolicy();
            // The "o" round-trip format keeps full precision and the time-zone designator.
            // Escaping encodes the ':' and '+' characters it can contain so they survive in the
            // query string.
            var fromParam = Uri.EscapeDataString(windowFrom.ToString("o", CultureInfo.InvariantCulture));
            var toParam = Uri.EscapeDataString(windowTo.ToString("o", CultureInfo.InvariantCulture));
            var from = 0;

            while (true)
            {
                // from advances by PageSize each loop, so from / PageSize is the number of pages
                // already requested.
                if (from / config.PageSize >= MaxPages)
                {
                    Logger.Error("Mark43Api pagination exceeded {MaxPages} pages; breaking with partial results to avoid wedging the connector", MaxPages);
                    break;
                }

                var query = string.Join("&",
                    $"start_date_utc={fromParam}",
                    $"end_date_utc={toParam}",
                    $"from={from}",
                    $"size={config.PageSize}",
                    "include_unit_status_history_data=true",
                    "sort_by_start_date=true");
                var url = config.BaseUri + "/external/cad/events?" + query;

                Logger.Verbose("Fetching Mark43 events page from={From}: {Url}", from, url);
                EventsResponse? response;
                try
                {
                    // BuildRequest runs inside the lambda so every retry sends a fresh
                    // HttpRequestMessage. HttpClient refuses to send the same message instance
                    // twice.
                    response = await retry.ExecuteAsync(() => HttpUtils.FromRequestedJson<EventsResponse>(
                        Logger,
                        client,
                        BuildRequest(config, url),
                        _jsonOptions,
                        [config.Token]));
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "Mark43Api page fetch failed at offset {From}; returning {Count} events collected so far",
                        from, events.Count);
                    // Breaking instead of rethrowing keeps the events from earlier pages, which
                    // DoWork still processes and uploads.
                    break;
                }

                // A null response or null Data counts as an empty page. IsLastPage then ends the
                // loop.
                var pageItems = response?.Data ?? [];
                var pageCount = pageItems.Count;
                events.AddRange(pageItems);

                // Example with page size 25: pages of 25, 25 and 7 items are requested at from=0,
                // 25 and 50, and the third ends the loop with 57 events. When the total is an
                // exact multiple of 25, one extra request returns 0 items and ends it.
                if (IsLastPage(pageCount, config.PageSize))
                    break;

                from += config.PageSize;
            }

            return events;
        }

        // A page shorter than the requested size is taken as the end of the result set, and an
        // empty page counts as short.
        internal static bool IsLastPage(int itemsOnPage, int pageSize)
        {

            return itemsOnPage < pageSize;
        }

        // An empty filter never skips anything. Otherwise the event is skipped when either
        // SecondaryEventType or CallForServiceCode equals a filter entry, ignoring case. Event
        // values are compared as they arrive, without trimming.
        internal static bool ShouldSkipEvent(Mark43Event ev, List<string> callForServiceTypeFilter)
        {
            if (callForServiceTypeFilter.Count == 0)
                return false;
            return MatchesFilter(ev.SecondaryEventType, callForServiceTypeFilter)
                || MatchesFilter(ev.CallForServiceCode, callForServiceTypeFilter);
        }

        // Builds a GET with a Basic auth header from the configured username and token.
        private static HttpRequestMessage BuildRequest(ConnectorConfig config, string url)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Authorization = HttpUtils.BasicAuthHeader(config.Username, config.Token);
            return request;
        }
        // Returns the earlier of (cursor − 10 minutes) and (now − lookbackHours), so every run
        // reaches back at least lookbackHours. Example: at 12:00 with a 24-hour lookback and a
        // cursor of 11:50 today, 11:40 is later than yesterday's 12:00, so yesterday's 12:00 is
        // used. A cursor three days old instead pushes the start back to three days minus 10
        // minutes.
        internal static DateTime ComputeWindowFrom(DateTime? cursor, DateTime now, int lookbackHours)
        {
            var lookbackFloor = now - TimeSpan.FromHours(lookbackHours);
            if (cursor is { } c)
            {
                var overlapped = c - WindowOverlap;
                return overlapped < lookbackFloor ? overlapped : lookbackFloor;
            }
            return lookbackFloor;
        }

        // The checks run in order, and the first one that holds marks the event complete: a closed
        // date, a CLOSED or CLOSED_FORCED status (any case), every responder cleared, or a start
        // time older than settleHours.
        internal static bool IsComplete(Mark43Event ev, CADIncidentRecord record, DateTime now, int settleHours)
        {
            if (ev.EventClosedDateUtc != null)
                return true;

            if (!string.IsNullOrWhiteSpace(ev.EventStatus)
                && (ev.EventStatus.Equals("CLOSED", StringComparison.OrdinalIgnoreCase)
                    || ev.EventStatus.Equals("CLOSED_FORCED", StringComparison.OrdinalIgnoreCase)))
                return true;

            // The Count check is needed because All on an empty list is true. Without it, an event
            // with no units would count as complete right away.
            if (record.Responders.Count > 0 && record.Responders.All(r => r.ClearedAt != null))
                return true;

            // Example: settleHours 4 at 12:00 means a start of 07:30 is complete, because it is
            // before 08:00. An event with no start date can never become complete by age.
            if (record.IncidentDate is { } start && start < now - TimeSpan.FromHours(settleHours))
                return true;

            return false;
        }

        // Maps one API event to a CADIncidentRecord: header fields, location, notes and one
        // responder per involved unit. Unit timestamps are resolved from the configured state code
        // lists. ClosedAt comes from the event or from the latest unit clearance.
        internal static CADIncidentRecord MapToCADRecord(Mark43Event ev, ConnectorConfig config)
        {
            // Mark43Id is preferred, and CadCommonEventId is used only when it is null. When both
            // are null the id is null, and DoWork later skips the record.
            var id = (ev.Mark43Id?.ToString())
                     ?? (ev.CadCommonEventId?.ToString());

            string? incidentType = null;
            if (!string.IsNullOrWhiteSpace(ev.SecondaryEventType))
            {
                // Example: code "211" with type "Burglary" gives "211 - Burglary" when
                // UseIncidentTypeCode is on and "Burglary" when it is off. Without a secondary
                // type, the code alone is used.
                incidentType = config.UseIncidentTypeCode && !string.IsNullOrWhiteSpace(ev.CallForServiceCode)
                    ? $"{ev.CallForServiceCode} - {ev.SecondaryEventType}"
                    : ev.SecondaryEventType;
            }
            else if (!string.IsNullOrWhiteSpace(ev.CallForServiceCode))
            {
                incidentType = ev.CallForServiceCode;
            }

            // Joins only non-blank first and last names. A call taker with neither becomes an
            // empty string, which is stored as null below.
            var callTakerName = string.Join(" ", new[] { ev.CallTaker?.FirstName, ev.CallTaker?.LastName }
                .Where(s => !string.IsNullOrWhiteSpace(s))).Trim();

            var record = new CADIncidentRecord
            {
                SysId = id,
                Number = ev.CadAgencyEventNumber,
                IncidentType = incidentType,
                Priority = ev.EventPriority,
                CallerNumber = ev.CallerPhoneNumber,
                CallerName = ev.CallerName,
                Agency = ev.AgencyCode,
                CallSource = !string.IsNullOrWhiteSpace(ev.EventType) ? ev.EventType : ev.CommunicationType,
                CallPosition = ev.CallTakerStationId,
                CallTakerId = ev.CallTaker?.BadgeNumber,
                CallTakerName = string.IsNullOrEmpty(callTakerName) ? null : callTakerName,
                IncidentDate = ev.EventStartDateUtc,
                CallReceivedTime = ev.EventReceivedDateUtc ?? ev.CallDateUtc,
                Disposition = ev.Disposition ?? ev.DispositionAbbreviation,
                RadioChannel = ev.RadioChannels is { Count: > 0 } ? string.Join(", ", ev.RadioChannels) : null,
                RelatedSysId = ev.RelatedCadAgencyEventNumbers?.FirstOrDefault(),
            };

            var loc = ev.ExternalLocation;
            if (loc is not null)
            {
                // Only a null FullAddress triggers BuildLocationString. A blank but non-null
                // FullAddress is kept as it is.
                record.Location = loc.FullAddress ?? BuildLocationString(loc);
                record.LocationName = loc.PlaceName;
                // Blank address parts are stored as null rather than as empty or whitespace
                // strings.
                record.StreetNumber = string.IsNullOrWhiteSpace(loc.StreetNumber) ? null : loc.StreetNumber;
                record.StreetName = string.IsNullOrWhiteSpace(loc.StreetName) ? null : loc.StreetName;
                // ApartmentNumber wins when non-blank. Otherwise SubPremise is used, and null when
                // both are blank.
                record.Apartment = string.IsNullOrWhiteSpace(loc.ApartmentNumber) ? (string.IsNullOrWhiteSpace(loc.SubPremise) ? null : loc.SubPremise) : loc.ApartmentNumber;
                record.City = string.IsNullOrWhiteSpace(loc.City) ? null : loc.City;
                record.State = string.IsNullOrWhiteSpace(loc.State) ? null : loc.State;
                record.Zip = string.IsNullOrWhiteSpace(loc.Zip) ? null : loc.Zip;
                record.County = string.IsNullOrWhiteSpace(loc.County) ? null : loc.County;
                record.CrossStreet1 = string.IsNullOrWhiteSpace(loc.CrossStreet1) ? null : loc.CrossStreet1;
                record.CrossStreet2 = string.IsNullOrWhiteSpace(loc.CrossStreet2) ? null : loc.CrossStreet2;

                // Invariant culture keeps '.' as the decimal separator whatever the server's
                // culture is.
                if (loc.Latitude is { } lat)
                    record.Latitude = lat.ToString(CultureInfo.InvariantCulture);
                if (loc.Longitude is { } lon)
                    record.Longitude = lon.ToString(CultureInfo.InvariantCulture);
            }

            if (!string.IsNullOrWhiteSpace(ev.Narrative))
            {
                // The narrative note gets a new random Guid on every mapping, so the same
                // narrative carries a different NoteId on each run that fetches the event.
                record.Notes.Add(new CADIncidentRecordNote
                {
                    NoteId = Guid.NewGuid().ToString(),
                    IncidentId = id,
                    Note = ev.Narrative,
                });
            }

            foreach (var addInfo in ev.AdditionalInfos ?? [])
            {
                // Additional infos keep their ExternalId as NoteId when present, giving stable ids
                // across runs. Otherwise they get a random Guid.
                record.Notes.Add(new CADIncidentRecordNote
                {
                    NoteId = addInfo.ExternalId ?? Guid.NewGuid().ToString(),
                    IncidentId = id,
                    Note = addInfo.Text,
                    NoteAt = addInfo.CreatedDateUtc,
                    NoteBy = addInfo.Author?.BadgeNumber,
                });
            }

            var units = ev.InvolvedUnits ?? [];
            // Only the first unit in the list receives the event-level first-unit times as
            // fallbacks.
            var firstUnitFallbackApplies = true;
            foreach (var unit in units)
            {
                DateTime? dispatchedAt = null;
                string? dispatchedBy = null;
                DateTime? enrouteAt = null;
                DateTime? arrivedAt = null;
                DateTime? clearedAt = null;

                foreach (var status in unit.UnitStatuses ?? [])
                {
                    // Statuses with IsEventRelated null or true are used. Only an explicit false
                    // is excluded.
                    if (status.IsEventRelated != false)
                    {
                        // A missing code becomes "", which matches nothing, because
                        // ParseCommaSeparated drops empty entries from every state list.
                        var stateCode = status.UnitStateCode?.Trim() ?? string.Empty;
                        // The lists are checked in the order dispatched, en route, arrived,
                        // cleared, so a code configured in two lists only counts for the first.
                        // Each later status of the same kind overwrites the earlier one, which
                        // means the last in list order wins, not the latest by time.
                        if (config.UnitDispatchedStates.Contains(stateCode, StringComparer.OrdinalIgnoreCase))
                        {
                            dispatchedAt = status.UnitStatusDateUtc;
                            dispatchedBy = status.AssigningUser?.BadgeNumber;
                        }
                        else if (config.UnitEnrouteStates.Contains(stateCode, StringComparer.OrdinalIgnoreCase))
                        {
                            enrouteAt = status.UnitStatusDateUtc;
                        }
                        else if (config.UnitArrivedStates.Contains(stateCode, StringComparer.OrdinalIgnoreCase))
                        {
                            arrivedAt = status.UnitStatusDateUtc;
                        }
                        else if (config.UnitClearedStates.Contains(stateCode, StringComparer.OrdinalIgnoreCase))
                        {
                            clearedAt = status.UnitStatusDateUtc;
                        }
                    }
                }

                if (firstUnitFallbackApplies)
                {
                    // The ??= operator fills only times that no status supplied. There is no
                    // event-level fallback for the cleared time.
                    dispatchedAt ??= ev.FirstUnitDispatchDateUtc;
                    enrouteAt ??= ev.FirstUnitEnrouteDateUtc;
                    arrivedAt ??= ev.FirstUnitArrivalDateUtc;
                    firstUnitFallbackApplies = false;
                }

                record.Responders.Add(new CADIncidentResponder
                {
                    IncidentId = id,
                    UnitName = unit.UnitCallSign,
                    PersonnelId = (unit.Users as IReadOnlyCollection<Mark43User>)?.FirstOrDefault()?.BadgeNumber,
                    DispatchedBy = dispatchedBy,
                    DispatchedAt = dispatchedAt,
                    EnrouteAt = enrouteAt,
                    ArrivedAt = arrivedAt,
                    ClearedAt = clearedAt,
                });
            }

            // Max over the non-null values gives the latest clearance. It is null when no unit has
            // a cleared time.
            DateTime? latestCleared = record.Responders
                .Select(r => r.ClearedAt)
                .Where(t => t is not null)
                .Max();

            // Falls back to the latest unit clearance even when some units are still uncleared, so
            // ClosedAt can be set on an event that IsComplete does not yet accept.
            record.ClosedAt = ev.EventClosedDateUtc ?? latestCleared;

            return record;
        }
        // Joins the non-blank street number, street name, unit, city, state and zip with spaces.
        // If none are present, it returns PlaceName, which may itself be null.
        private static string? BuildLocationString(Mark43Location loc)
        {
            var parts = new[] { loc.StreetNumber, loc.StreetName, loc.ApartmentNumber ?? loc.SubPremise, loc.City, loc.State, loc.Zip }
                .Where(p => !string.IsNullOrWhiteSpace(p));
            var joined = string.Join(" ", parts).Trim();
            return string.IsNullOrWhiteSpace(joined) ? loc.PlaceName : joined;
        }

        // The settings after validation and defaulting. PageSize is within 1..25, and SettleHours
        // is below InitialLookbackHours. The state lists and the filter hold trimmed, non-empty
        // entries.
        internal record ConnectorConfig(
            string BaseUri,
            string Username,
            string Token,
            int PageSize,
            int InitialLookbackHours,
            int SettleHours,
            List<string> UnitDispatchedStates,
            List<string> UnitEnrouteStates,
            List<string> UnitArrivedStates,
            List<string> UnitClearedStates,
            List<string> CallForServiceTypeFilter,
            bool UseIncidentTypeCode);
        // ComputeWindowFrom steps back this far before a saved cursor, but the result only takes
        // effect when it is older than the lookback floor.
        private static readonly TimeSpan WindowOverlap = TimeSpan.FromMinutes(10);
        // Example: " DP , ,ER" becomes ["DP", "ER"]. Empty and whitespace-only entries are
        // dropped, and null or blank input yields an empty list.
        internal static List<string> ParseCommaSeparated(string? raw)
            => string.IsNullOrWhiteSpace(raw)
                ? []
                : raw.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        // A blank value never matches, even if the filter somehow contained an empty entry.
        private static bool MatchesFilter(string? value, List<string> callForServiceTypeFilter)
            => !string.IsNullOrWhiteSpace(value)
               && callForServiceTypeFilter.Contains(value, StringComparer.OrdinalIgnoreCase);
        // Wrapper for one page of results. A null Data is treated as an empty page.
        internal class EventsResponse
        {
            public List<Mark43Event>? Data { get; set; }
        }

        // One event as returned by the API. Every field is nullable, and the mapping supplies the
        // fallbacks.
        internal class Mark43Event
        {
            public long? Mark43Id { get; set; }
            public long? CadCommonEventId { get; set; }
            public string? CadAgencyEventNumber { get; set; }
            public string? EventType { get; set; }
            public string? SecondaryEventType { get; set; }
            public string? CallForServiceCode { get; set; }
            public string? EventPriority { get; set; }
            public string? CallerName { get; set; }
            public string? CallerPhoneNumber { get; set; }
            public string? AgencyCode { get; set; }
            public string? CommunicationType { get; set; }
            public string? Narrative { get; set; }
            public string? Disposition { get; set; }
            public string? DispositionAbbreviation { get; set; }

            public DateTime? EventStartDateUtc { get; set; }
            public DateTime? EventReceivedDateUtc { get; set; }
            public DateTime? CallDateUtc { get; set; }
            public DateTime? EventClosedDateUtc { get; set; }
            public string? EventStatus { get; set; }
            public DateTime? FirstUnitDispatchDateUtc { get; set; }
            public DateTime? FirstUnitEnrouteDateUtc { get; set; }
            public DateTime? FirstUnitArrivalDateUtc { get; set; }

            public string? CallTakerStationId { get; set; }
            public Mark43User? CallTaker { get; set; }

            public Mark43Location? ExternalLocation { get; set; }

            public List<string>? RadioChannels { get; set; }
            public List<string>? RelatedCadAgencyEventNumbers { get; set; }

            public List<Mark43AdditionalInfo>? AdditionalInfos { get; set; }
            public List<Mark43InvolvedUnit>? InvolvedUnits { get; set; }
        }

        // A person reference. Only BadgeNumber and the names are read by the mapping.
        internal class Mark43User
        {
            public string? BadgeNumber { get; set; }
            public string? FirstName { get; set; }
            public string? LastName { get; set; }

            public long? Mark43Id { get; set; }
        }

        // An extra timestamped text on an event, mapped to a note whose NoteId is ExternalId when
        // present.
        internal class Mark43AdditionalInfo
        {
            public string? Text { get; set; }
            public DateTime? CreatedDateUtc { get; set; }
            public Mark43User? Author { get; set; }
            public long? Mark43Id { get; set; }
            public string? ExternalId { get; set; }
        }

        // A unit on the event. Its status list drives the responder timestamps in MapToCADRecord.
        internal class Mark43InvolvedUnit
        {
            public string? UnitCallSign { get; set; }
            public List<Mark43User>? Users { get; set; }
            public List<Mark43UnitStatus>? UnitStatuses { get; set; }
        }

        // One status change of a unit. UnitStateCode is matched against the configured state
        // lists, and IsEventRelated = false excludes the change.
        internal class Mark43UnitStatus
        {
            public string? UnitStateCode { get; set; }
            public string? UnitState { get; set; }
            public DateTime? UnitStatusDateUtc { get; set; }
            public bool? IsEventRelated { get; set; }
            public Mark43User? AssigningUser { get; set; }
        }

        // The event location. FullAddress is preferred, and the remaining parts fill the separate
        // address fields or build an address string when FullAddress is null.
        internal class Mark43Location
        {
            public string? FullAddress { get; set; }
            public string? PlaceName { get; set; }
            public string? StreetNumber { get; set; }
            public string? StreetName { get; set; }
            public string? ApartmentNumber { get; set; }
            public string? SubPremise { get; set; }
            public string? City { get; set; }
            public string? State { get; set; }
            public string? Zip { get; set; }
            public string? County { get; set; }
            public string? CrossStreet1 { get; set; }
            public string? CrossStreet2 { get; set; }
            public double? Latitude { get; set; }
            public double? Longitude { get; set; }
        }
    }
}
