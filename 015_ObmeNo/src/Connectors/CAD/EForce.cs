#nullable enable

using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using ObmeNo.Core;
using ObmeNo.Core.Jobs;
using ObmeNo.Core.Utils;
using ObmeNo.Models;
using ObmeNo.Models.CAD;
using ObmeNo.Models.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Quartz;
using Quartz.Util;
using Polly;
using Serilog;
using HttpMethod = System.Net.Http.HttpMethod;

namespace ObmeNo.Connectors.CAD;

/// <summary>
/// Configuration parameters:
/// Required parameters:
/// - host: The base URI of the eForce API. Example: https://eforce.example
/// - username: The username for the eForce API. Example: api_user
/// - password: The password for the eForce API. Example: &lt;password&gt;
/// 
/// Required variables:
/// - open_disposition_values: Comma-delimited list of incident dispositions that are considered open. Default 'open'. Example: open,active
/// Default is a string 'open'.
/// - hours_back: The number of hours back to check for incidents. Default is 12.
/// </summary>
[DisallowConcurrentExecution]
[ConnectorVariable("open_disposition_values", isSensitive: false, type: typeof(string), caption: "Open Disposition Values", DefaultValue = DefaultOpenDispositionValuesRaw, Scope = VariableScope.Both)]
[ConnectorVariable("hours_back", isSensitive: false, type: typeof(string), caption: "Hours back to look for data (default: 12)", DefaultValue = "12", Scope = VariableScope.Both)]
[ConnectorVariable("host", isSensitive: false, type: typeof(string), caption: "Host")]
[ConnectorVariable("username", isSensitive: false, type: typeof(string), caption: "Username")]
[ConnectorVariable("password", isSensitive: true, type: typeof(string), caption: "Password")]
[ConnectorVariable("disable_closed_gate", isSensitive: false, type: typeof(bool), caption: "Disable Closed-Incident Gate (emergency rollback)", DefaultValue = "false", Scope = VariableScope.Both)]
[ConnectorVariable("use_grid_code_as_response_area", isSensitive: false, type: typeof(bool), caption: "Map ResponseArea from the raw eForce grid code instead of the grid name", DefaultValue = "false", Scope = VariableScope.Both)]
[ConnectorVariable("grid_hold_hours", isSensitive: false, type: typeof(string), caption: "Hours to hold an incident whose grid code the lookup cannot name; 0 disables the hold, max 24 (default: 2)", DefaultValue = "2", Scope = VariableScope.Both)]
[Connector(version: "1.2.1", type: "EFORCE")]
public class EForce : CADConnectorJob
{
    // DateTimeFormat expects the following format: MM/dd/yyyy HH:mm:ss
    // - MM/dd/yyyy is for the date (month/day/year)
    // - HH:mm:ss is for the time (24 hour format: hour:minute:second)
    // TimeOpen "Time open for current disposition (days.hours:minutes:seconds)" -> ex. TimeOpen": "00.00:03:18",
    private const string DateTimeFormat = "MM/dd/yyyy HH:mm:ss";
    // Format of the start/end timestamps sent to GetCalls.
    private const string QueryStringDateFormat = "yyyy-MM-ddTHH:mm:ss.fffffffzzz";
    private const int DefaultHoursBack = 12;

    // Held rows re-checked per run while the closed gate is disabled or the grid lookup is
    // degraded, oldest first; the rest wait for later runs so one run does not re-fetch the
    // whole held backlog.
    private const int HeldDrainBatchSize = 200;

    // Cap on the EnteredDate value echoed into the one-per-run warning below: notes are
    // free-form, so a runaway value must not turn that warning into a log blob.
    private const int MaxLoggedDateSampleLength = 64;

    // Most distinct GetUnitDispatchTimes status labels recorded per run / echoed per warning,
    // and the longest label kept, so the log stays a diagnostic rather than an unbounded listing.
    private const int MaxLoggedStatusLabels = 10;
    private const int MaxLoggedStatusLabelLength = 32;

    // Dedicated per-unit leg endpoint; its rows carry status labels with a status time rather
    // than enroute/arrival times, hence the status-label mapping below.
    internal const string UnitDispatchTimesEndpoint = "GetUnitDispatchTimes";

    // Verb used for GetUnitDispatchTimes; the callNumber filter travels in the query string.
    internal const string UnitDispatchTimesMethod = "POST";

    // How long an incident can stay held only because eForce reports it still open before the
    // connector warns once; it stays held until eForce reports it closed.
    private const int DefaultHeldOpenWarnAfterHours = 720;

    // Default hours an incident may be held waiting for the eForce grid lookup to name its
    // grid code, and the ceiling on the grid_hold_hours connector parameter. A value of 0
    // disables the hold outright.
    private const int DefaultGridHoldHours = 2;
    private const int MaxGridHoldHoursCap = 24;

    internal const string HeldOpenStatus = "Held open";
    internal const string HeldOpenStaleStatus = "Held open (stale)";

    // Incidents whose grid code the lookup could not name are held until the cached
    // CodeLookup/GetGrids table learns the code, up to grid_hold_hours (default 2h) --
    // once they upload their mapping is final forever. Latched under its own status so
    // the held-backlog queries catch them and a grid resolving later promotes the row.
    internal const string HeldGridLookupStatus = "Held for grid lookup";

    // Re-warn interval while the grid lookup stays unavailable.
    private const int GridLookupWarnIntervalHours = 6;

    // Latch sentinel row for the grid-lookup-degraded warning. Details in
    // TryClaimGridLookupWarningAsync.
    internal const string GridLookupWarningKey = "__grid_lookup_warning";
    internal const string GridLookupWarningStatus = "Grid lookup warning marker";

    // Dispositions treated as open when the connector variable is blank.
    internal const string DefaultOpenDispositionValuesRaw = "open";

    // eForce note EnteredDate formats, most specific first.
    internal static readonly string[] NoteDateFormats =
    {
        "M/d/yyyy H:mm:ss",
        "M/d/yyyy h:mm:ss tt",
        "M/d/yyyy H:mm",
        "M/d/yyyy h:mm tt",
        "M/d/yy H:mm:ss",
        "M/d/yy h:mm:ss tt",
        "yyyy-MM-ddTHH:mm:ss.FFFFFFF",
        "yyyy-MM-dd HH:mm:ss.FFFFFFF",
        "M/d/yyyy",
        "M/d/yy"
    };

    // Accepted GetUnitDispatchTimes StatusTime formats.
    internal static readonly string[] StatusTimeFormats =
    {
        DateTimeFormat,
        "MM/dd/yyyy h:mm:ss tt",
        "M/d/yyyy H:mm:ss",
        "M/d/yyyy h:mm:ss tt",
        "yyyy-MM-ddTHH:mm:ss.FFFFFFF",
        "yyyy-MM-ddTHH:mm:ss"
    };

    // Normalized (uppercase alphanumeric only) Status labels mapped onto the enroute and
    // arrival legs. Both sets must stay disjoint and must not shadow the non-arrival labels
    // (ACKNOWLEDGED, CLEARED, DISPATCHED), so an unmapped live label is logged once per run
    // instead of guessed at.
    internal static readonly HashSet<string> EnrouteUnitStatuses = new(StringComparer.Ordinal) { "ENROUTE" };
    internal static readonly HashSet<string> ArrivedUnitStatuses = new(StringComparer.Ordinal) { "ARRIVED", "ARRIVE", "ONSCENE", "ATSCENE" };

    // Acknowledged labels that carry no leg timestamp; their presence keeps a row from
    // counting as an unmapped status for the once-per-run mapping warning.
    internal static readonly HashSet<string> IgnoredUnitStatuses = new(StringComparer.Ordinal) { "DISPATCHED", "CLEARED", "ACKNOWLEDGED" };

    private string? _host, _user, _password;

    private int _unrecognizedNoteDateCount;
    private string? _firstUnrecognizedNoteDate;
    private UnitStatusMappingStats _unitStatusStats = new UnitStatusMappingStats();
    private AgencyMappingStats _agencyStats = new AgencyMappingStats();

    /// <summary>GetUnitDispatchTimes mapping counters and the eForce status labels the mapping
    /// does not recognize, reset at the top of each run and summarized by the end-of-run log
    /// flush.</summary>
    internal sealed class UnitStatusMappingStats
    {
        /// <summary>Rows in the GetUnitDispatchTimes payload, matched and unmatched alike.</summary>
        public int RowsSeen { get; set; }

        /// <summary>ResponseTime legs written onto responder rows.</summary>
        public int LegsApplied { get; set; }

        /// <summary>ENROUTE labels mapped onto an enroute leg (includes re-stamps by earlier rows).</summary>
        public int EnrouteApplied { get; set; }

        /// <summary>Arrival-family labels mapped onto an arrival leg (includes re-stamps by earlier rows).</summary>
        public int ArrivedApplied { get; set; }

        /// <summary>Distinct Status labels seen this run, capped at MaxLoggedStatusLabels.
        /// Ordinal-ignore-case: eForce labels vary in casing.</summary>
        public SortedSet<string> DistinctStatuses { get; } = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>The subset of distinct labels the mapping neither recognized nor named on
        /// the acknowledged-no-time list -- the once-per-run warning sample.</summary>
        public SortedSet<string> UnmappedStatuses { get; } = new(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>End-of-run Agency/ResponseArea mapping coverage counters, reset at the top of
    /// each run and summarized by the end-of-run log flush.</summary>
    internal sealed class AgencyMappingStats
    {
        /// <summary>Incidents that uploaded this run (newly mapped or held-batch releases).</summary>
        public int IncidentsMapped { get; set; }

        /// <summary>CallTakerUserId values with no GetCallTakers match.</summary>
        public int CallTakerLookupMisses { get; set; }

        /// <summary>Matched call taker rows whose Agency attribute was empty.</summary>
        public int CallTakerAgencyEmpty { get; set; }

        /// <summary>Incidents whose Agency was filled from distinct DispatchedUnitDispatchDetails
        /// UnitAgency values after the call taker lookup came up empty.</summary>
        public int UnitAgencyFallbackApplied { get; set; }

        /// <summary>Incidents uploaded with an empty Agency.</summary>
        public int AgencyUnresolved { get; set; }

        /// <summary>Incidents uploaded with no ResponseArea.</summary>
        public int ResponseAreaUnresolved { get; set; }

        /// <summary>Ingested incidents carrying a GridCode the lookup could not name, latched or
        /// resolved at upload time (with grid_hold_hours=0 every one of these uploads unmapped).</summary>
        public int ResponseAreaCodeUnresolved { get; set; }

        /// <summary>Incidents currently held for the grid lookup this run.</summary>
        public int GridHoldsActive { get; set; }

        /// <summary>Latched incidents uploaded unresolved because the hold window expired.</summary>
        public int GridHoldsReleased { get; set; }
    }

    public EForce(IHttpClientFactory httpClientFactory, ILogger logger, AppConnectService appConnectService, Func<AppDBContext> dbContextFactory) : base(httpClientFactory, dbContextFactory, appConnectService, logger)
    {
    }

    /// <summary>
    /// Call-taker fields kept per UserName. Station feeds CallPosition, and Agency is the first
    /// source tried for the incident's Agency.
    /// </summary>
    private sealed class CallTakerDetails
    {
        public string? Station { get; set; }

        public string? Agency { get; set; }
    }

    public override async Task<ConnectorRunResults> DoWork(IJobExecutionContext context, Dictionary<string, object> lastRunData)
    {
        var results = new ConnectorRunResults();
        // The per-run counters are reset here because the job instance and its fields can outlive
        // a single run.
        _unrecognizedNoteDateCount = 0;
        _firstUnrecognizedNoteDate = null;
        _unitStatusStats = new UnitStatusMappingStats();
        _agencyStats = new AgencyMappingStats();

        if (Configuration == null)
        {
            Logger.Warning("Configuration is null");
            return results;
        }

        if (!QuartzUtils.CheckParams(Logger, context, new[] { "host", "username", "password" }))
        {
            return results;
        }

        Logger.Information("Running EForce connector");
        _host = context.MergedJobDataMap.GetString("host");
        _user = context.MergedJobDataMap.GetString("username");
        _password = context.MergedJobDataMap.GetString("password");
        string? openDispositionValuesRaw = context.MergedJobDataMap.TryGetString("open_disposition_values", out string? openDispositionValue) ? openDispositionValue : null;
        string[] openDispositionValues = ParseOpenDispositionValues(openDispositionValuesRaw);

        int hoursBack = DefaultHoursBack;
        if (context.MergedJobDataMap.TryGetString("hours_back", out string? hoursBackRaw) && !string.IsNullOrEmpty(hoursBackRaw))
        {
            // Zero, negative and non-numeric values all fall back to the default of 12 with a
            // warning, and the fallback is assigned explicitly because a failed TryParse leaves
            // the variable at 0.
            if (int.TryParse(hoursBackRaw, out hoursBack) && hoursBack > 0)
            {
                Logger.Verbose("Hours back changed to {New} from default {Default}", hoursBack, DefaultHoursBack);
            }
            else
            {
                hoursBack = DefaultHoursBack;
                Logger.Warning("Invalid hours back value {Given} (must be greater than 0); using default {Default}", hoursBackRaw, DefaultHoursBack);
            }
        }

        bool closedGateDisabled = QuartzUtils.IsConnectorParameterTrue(context, "disable_closed_gate");
        if (closedGateDisabled)
        {
            Logger.Warning("EForce closed-incident gate is disabled; incidents may upload with a mid-call disposition, and any held-open backlog will be released in batches");
        }

        bool useGridCode = QuartzUtils.IsConnectorParameterTrue(context, "use_grid_code_as_response_area");
        context.MergedJobDataMap.TryGetString("grid_hold_hours", out string? gridHoldHoursRaw);
        // On rejection TryParseGridHoldHours has already set the default, so the run proceeds with
        // 2 hours and only logs.
        if (!TryParseGridHoldHours(gridHoldHoursRaw, out int gridHoldHours))
        {
            Logger.Warning("Invalid grid_hold_hours value {Given} (must be 0-{MaxGridHoldHoursCap}); using default {Default}", gridHoldHoursRaw, MaxGridHoldHoursCap, DefaultGridHoldHours);
        }

        try
        {
            try
            {
                // The window is computed in local time, and the zzz specifier in
                // QueryStringDateFormat sends the local offset, so eForce gets an unambiguous
                // instant. For example, hours_back=12 covers the twelve hours up to now.
                DateTime now = DateTime.Now;
                DateTime start = now.AddHours(-hoursBack);
                string endText = now.ToString(QueryStringDateFormat);
                string startText = start.ToString(QueryStringDateFormat);
                List<CADIncidentRecord> cads = new();

                // A failed call-taker fetch ends the whole run before any incident is read, so
                // even held incidents are not re-checked until it succeeds. The finally block
                // still flushes the run's counters.
                JToken? callTakers = await FetchJson("Information", "GetCallTakers", "GET");
                if (callTakers == null)
                {
                    Logger.Verbose("No call takers found");
                    return results;
                }

                Dictionary<string, CallTakerDetails> callTakerIdToCallTakerDataDictionary = CreateCallTakersDictionary(callTakers);

                Dictionary<string, string> gridNamesByCode = new(StringComparer.OrdinalIgnoreCase);
                bool gridLookupFailed = false;
                if (!useGridCode)
                {
                    // The fetch is marked optional so that a failure is logged at Verbose. The
                    // rate-limited warning raised through TryClaimGridLookupWarningAsync reports
                    // it instead of an error on every run.
                    JToken? grids = await FetchJson("CodeLookup", "GetGrids", "GET", optional: true);
                    gridLookupFailed = grids == null;
                    gridNamesByCode = CreateGridNameDictionary(grids);
                }

                // The lookup counts as degraded when it failed outright or returned no usable
                // rows. When raw grid codes are used, the lookup is never consulted and cannot be
                // degraded.
                bool gridLookupDegraded = !useGridCode && (gridLookupFailed || gridNamesByCode.Count == 0);

                JToken? incidents = await FetchJson("Information", "GetCalls", "POST", new[] { "start=" + startText, "end=" + endText });
                if (incidents == null || !incidents.Any())
                {
                    Logger.Verbose("No incidents found in window; still re-checking any held incidents");
                    // An empty window is replaced with an empty array rather than returned, so the
                    // held backlog is still drained on quiet runs.
                    incidents = new JArray();
                }

                await using AppDBContext dbContext = DbContextFactory();

                // This is called on every run, degraded or not, because a healthy run is what
                // removes the sentinel row so that the next outage warns immediately.
                bool warnGridLookup = await TryClaimGridLookupWarningAsync(dbContext, gridLookupDegraded, now);
                if (warnGridLookup)
                {
                    if (gridLookupFailed)
                    {
                        Logger.Warning("eForce CodeLookup/GetGrids could not be read; incidents carrying a grid code cannot be given a ResponseArea (grid_hold_hours={GridHoldHours}). Incidents with no grid code are unaffected. If this build has no grid lookup, set use_grid_code_as_response_area to true. Repeats at most every {GridLookupWarnIntervalHours}h until it recovers", gridHoldHours, GridLookupWarnIntervalHours);
                    }
                    else
                    {
                        Logger.Warning("eForce CodeLookup/GetGrids returned no usable grid rows; incidents carrying a grid code cannot be given a ResponseArea (grid_hold_hours={GridHoldHours}). Repeats at most every {GridLookupWarnIntervalHours}h until it recovers", gridHoldHours, GridLookupWarnIntervalHours);
                    }
                }
                else if (gridLookupDegraded)
                {
                    Logger.Verbose("eForce grid lookup still degraded; repeat warning suppressed");
                }

                List<string> windowKeys = new();
                foreach (JToken incident in incidents)
                {
                    string? callNumber = (string?)incident["CallNumber"];
                    if (string.IsNullOrWhiteSpace(callNumber))
                    {
                        Logger.Verbose("Skipping incident with empty SysId");
                    }
                    else
                    {
                        windowKeys.Add(callNumber);
                    }
                }

                // The query is materialized before sorting so the tie-break on Key can use an
                // ordinal comparer in memory. CreatedAt alone does not give a stable order when
                // several rows were latched in the same save. The sentinel warning row is never
                // picked up here, because its UploadedAt is always set.
                List<string> heldKeys = dbContext.ConnectorItemLogs
                    .Where(x => x.ConnectorId == Configuration.Id
                        && x.UploadedAt == null
                        && (x.Status == HeldOpenStatus || x.Status == HeldOpenStaleStatus || x.Status == HeldGridLookupStatus))
                    .Select(x => new { x.Key, x.CreatedAt })
                    .ToList()
                    .OrderBy(x => x.CreatedAt)
                    .ThenBy(x => x.Key, StringComparer.Ordinal)
                    .Select(x => x.Key)
                    .ToList();

                // The held backlog is trimmed only while the closed gate is disabled or the grid
                // lookup is degraded, because those are the states in which held rows can upload
                // in bulk. In normal running every held row is re-checked each run, however many
                // there are. Because heldKeys is ordered oldest first, Take keeps the
                // longest-waiting rows, so nothing starves: e.g. 450 held rows drain as 200, 200
                // and then 50 over three runs.
                if ((closedGateDisabled || gridLookupDegraded) && heldKeys.Count > HeldDrainBatchSize)
                {
                    Logger.Warning("EForce re-checking the oldest {BatchSize} of {TotalHeld} held incidents this run; the remainder are re-checked on subsequent runs", HeldDrainBatchSize, heldKeys.Count);
                    heldKeys = heldKeys.Take(HeldDrainBatchSize).ToList();
                }

                // Distinct means an incident that is both in the window and already held is
                // fetched and evaluated once. Window keys come first, so they lead the evaluation
                // order.
                List<string> callNumbers = windowKeys.Concat(heldKeys).Distinct().ToList();
                HashSet<string> heldKeySet = new(heldKeys);
                Logger.Verbose("EForce evaluating {WindowCount} incidents from window and {HeldCount} held incidents ({Total} total)", windowKeys.Count, heldKeys.Count, callNumbers.Count);

                Dictionary<string, ConnectorItemLog> itemLogsByKey = new();
                // The keys are looked up in chunks of 500 so the translated Contains list stays
                // bounded however large the window and backlog grow. A key may have several log
                // rows, and the newest by CreatedAt is the one every later decision reads and
                // mutates.
                foreach (string[] chunk in callNumbers.Chunk(500))
                {
                    List<string> keys = chunk.ToList();
                    var groups = dbContext.ConnectorItemLogs
                        .Where(x => x.ConnectorId == Configuration.Id && keys.Contains(x.Key))
                        .ToList()
                        .GroupBy(x => x.Key);
                    foreach (var group in groups)
                    {
                        itemLogsByKey[group.Key] = group.OrderByDescending(x => x.CreatedAt).First();
                    }
                }

                foreach (string callNumber in callNumbers)
                {
                    itemLogsByKey.TryGetValue(callNumber, out ConnectorItemLog? itemLog);
                    if (itemLog != null && itemLog.UploadedAt.HasValue)
                    {
                        Logger.Verbose("CAD Incident {SysId} has already been uploaded", callNumber);
                        continue;
                    }

                    JToken? incident = await FetchJson("Information", "GetCall", "GET", new[] { "callNumber=" + callNumber });
                    if (incident == null)
                    {
                        // A held key that eForce no longer returns is logged quietly, because it
                        // recurs on every run. A miss on a key fresh from the window is unexpected
                        // and warns.
                        if (heldKeySet.Contains(callNumber))
                        {
                            Logger.Verbose("No incidents found for call number {callNumber}", callNumber);
                        }
                        else
                        {
                            Logger.Warning("No incidents found for call number {callNumber}", callNumber);
                        }

                        continue;
                    }

                    // The closed gate comes before the grid check, so a still-open incident is
                    // always latched as Held open, even if its grid code is also unknown. The grid
                    // hold, and its clock, start only once eForce reports the incident closed.
                    if (!closedGateDisabled && !IsIncidentClosed(incident, openDispositionValues))
                    {
                        // The stale warning is measured from eForce's CallDate, not from the row's
                        // CreatedAt. An incident that was already old when first seen can
                        // therefore warn on its first hold.
                        DateTime? callDate = DateTimeUtils.ParseNullableDateTime((string?)incident["CallDate"], DateTimeFormat);
                        ConnectorItemLog heldRow = await TrackHeldIncidentAsync(dbContext, itemLogsByKey, callNumber, HeldOpenStatus);
                        if (ShouldWarnHeldOpenOnce(heldRow.Status, callDate, now, DefaultHeldOpenWarnAfterHours))
                        {
                            Logger.Warning("EForce incident {CallNumber} has been held open for over {WarnAfterHours}h (CallDate {CallDate}, Disposition {Disposition}); it will keep being held until eForce reports it closed", callNumber, DefaultHeldOpenWarnAfterHours, callDate, (string?)incident["DispositionText"]);
                            // The flip to the stale status is what makes the warning fire once per
                            // incident. ShouldWarnHeldOpenOnce returns false once the banner reads
                            // stale, and ApplyHold never demotes it back.
                            heldRow.Status = HeldOpenStaleStatus;
                        }
                        else
                        {
                            Logger.Verbose("Holding open incident {CallNumber} (Disposition {Disposition}) until it is closed", callNumber, (string?)incident["DispositionText"]);
                        }

                        continue;
                    }

                    string? responseArea = ResolveResponseArea(incident, gridNamesByCode, useGridCode, out bool gridCodeUnresolved);
                    if (ShouldHoldIncidentForGridLookup(gridCodeUnresolved, closedGateDisabled, gridHoldHours))
                    {
                        ConnectorItemLog gridRow = await TrackHeldIncidentAsync(dbContext, itemLogsByKey, callNumber, HeldGridLookupStatus);
                        // GetValueOrDefault(now) treats a row with no CreatedAt as latched this
                        // instant. With any positive hold window, that keeps it held rather than
                        // releasing it on first sight.
                        if (!ShouldReleaseGridHold(gridRow.CreatedAt.GetValueOrDefault(now), now, gridHoldHours))
                        {
                            _agencyStats.GridHoldsActive++;
                            Logger.Verbose("Holding incident {CallNumber} until the eForce grid lookup can name grid code {GridCode}", callNumber, (string?)incident["GridCode"]);
                            continue;
                        }

                        // A released grid hold falls through and uploads with a null ResponseArea.
                        // Once uploaded, that mapping is never revisited, because uploaded keys
                        // are skipped above.
                        _agencyStats.GridHoldsReleased++;
                    }

                    var cadIncidentRecord = new CADIncidentRecord
                    {
                        SysId = (string?)incident["CallNumber"],
                        Number = (string?)incident["CallNumber"],
                        IncidentDate = DateTimeUtils.ParseNullableDateTime((string?)incident["CallDate"], DateTimeFormat),
                        IncidentType = (string?)incident["CallType"],
                        Disposition = (string?)incident["DispositionText"],
                        Priority = (string?)incident["Priority"],
                        CallTakerId = (string?)incident["CallTakerUserId"],
                        CallTakerName = (string?)incident["CallTakerName"],
                        Location = (string?)incident["Location"] ?? (string?)incident["Address"],
                        Latitude = (string?)incident["Latitude"],
                        Longitude = (string?)incident["Longitude"],
                        CallSource = (string?)incident["HowReported"]
                    };

                    // A call taker id with no match leaves Agency null, which sends the incident
                    // to the unit-agency fallback below. A match with an empty Agency does the
                    // same.
                    if (cadIncidentRecord.CallTakerId != null)
                    {
                        if (callTakerIdToCallTakerDataDictionary.TryGetValue(cadIncidentRecord.CallTakerId, out CallTakerDetails? callTakerDetails))
                        {
                            cadIncidentRecord.CallPosition = callTakerDetails.Station;
                            cadIncidentRecord.Agency = callTakerDetails.Agency;
                            if (string.IsNullOrWhiteSpace(callTakerDetails.Agency))
                            {
                                _agencyStats.CallTakerAgencyEmpty++;
                            }
                        }
                        else
                        {
                            Logger.Verbose("Call taker ID from incident record {incidentCallTakerId} could not be matched to call taker in dictionary", cadIncidentRecord.CallTakerId);
                            _agencyStats.CallTakerLookupMisses++;
                        }
                    }

                    if (ShouldUseUnitAgencyFallback(cadIncidentRecord.Agency))
                    {
                        string? unitAgency = ResolveUnitAgency(incident);
                        if (unitAgency != null)
                        {
                            cadIncidentRecord.Agency = unitAgency;
                            _agencyStats.UnitAgencyFallbackApplied++;
                        }
                    }

                    cadIncidentRecord.ResponseArea = responseArea;
                    _agencyStats.IncidentsMapped++;
                    // The same blank-or-only-commas rule that triggers the unit fallback decides
                    // whether the Agency counts as unresolved. A fallback that still found nothing
                    // is therefore counted.
                    if (ShouldUseUnitAgencyFallback(cadIncidentRecord.Agency))
                    {
                        _agencyStats.AgencyUnresolved++;
                    }

                    if (string.IsNullOrWhiteSpace(cadIncidentRecord.ResponseArea))
                    {
                        _agencyStats.ResponseAreaUnresolved++;
                    }

                    if (gridCodeUnresolved)
                    {
                        _agencyStats.ResponseAreaCodeUnresolved++;
                    }

                    // ClosedAt is derived as CallDate plus TimeOpen, which is in
                    // days.hours:minutes:seconds. For example, a call at 10:00:00 with TimeOpen
                    // 00.00:03:18 closes at 10:03:18. A missing or unparseable value in either
                    // field leaves ClosedAt null.
                    string? endTime = CalculateEndTime((string?)incident["CallDate"], (string?)incident["TimeOpen"]);
                    cadIncidentRecord.ClosedAt = DateTimeUtils.ParseNullableDateTime(endTime, DateTimeFormat);

                    JToken? notes = incident["Notes"];
                    if (notes != null)
                    {
                        foreach (JToken note in notes)
                        {
                            CADIncidentRecordNote mappedNote = MapNote(note, out string? unrecognizedEnteredDate);
                            if (unrecognizedEnteredDate != null)
                            {
                                _unrecognizedNoteDateCount++;
                                _firstUnrecognizedNoteDate ??= unrecognizedEnteredDate;
                            }

                            cadIncidentRecord.Notes.Add(mappedNote);
                        }
                    }

                    // Insert(0) reverses evaluation order, so the incidents are processed and
                    // uploaded in the reverse of the order in which the window and then the held
                    // keys were walked.
                    cads.Insert(0, cadIncidentRecord);
                }

                // The only pending tracked change that reaches this save is the stale banner flip
                // on a held row, because TrackHeldIncidentAsync saves each latch as it happens.
                // Both hold paths, and so the flip, only run with the gate in force.
                if (!closedGateDisabled)
                {
                    await dbContext.SaveChangesAsync();
                }

                foreach (CADIncidentRecord cad in cads)
                {
                    await ProcessIncident(context, cad);
                }

                return await DoPlainUpload(cads, lastRunData);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error running EForce connector");
                return results;
            }
        }
        finally
        {
            // The flushes sit in the finally block so that counters from a failed or early-ended
            // run are still reported and reset. The run-start reset alone would otherwise silently
            // drop them.
            FlushUnrecognizedNoteDateWarning();
            FlushUnitStatusMappingWarning();
            FlushAgencyMappingWarning(gridHoldHours);
        }
    }

    /// <summary>Rows of the eForce GetGrids table keyed by raw GridCode (the call rows' own
    /// key is named "GridCode" too, while the table's is "Code"), with trimmed keys and
    /// values and first duplicate winning, comparing OrdinalIgnoreCase. Static so the
    /// resolution path stays unit-testable.</summary>
    internal static Dictionary<string, string> CreateGridNameDictionary(JToken? grids)
    {
        Dictionary<string, string> dict = new(StringComparer.OrdinalIgnoreCase);
        if (grids is not JArray rows)
        {
            return dict;
        }

        foreach (JToken entry in rows)
        {
            if (entry is not JObject row)
            {
                continue;
            }

            string? code = ((string?)row["Code"])?.Trim();
            string? name = ((string?)row["Name"])?.Trim();
            if (string.IsNullOrWhiteSpace(code) || string.IsNullOrWhiteSpace(name))
            {
                continue;
            }

            if (!dict.ContainsKey(code))
            {
                dict[code] = name;
            }
        }

        return dict;
    }

    /// <summary>
    /// This is keyed on UserName with the default ordinal comparer, so a CallTakerUserId must match
    /// in exact case. The first row for a name wins, and a blank Station falls back to
    /// StationBCIName.
    /// </summary>
    private Dictionary<string, CallTakerDetails> CreateCallTakersDictionary(JToken callTakers)
    {
        Dictionary<string, CallTakerDetails> dict = new();

        foreach (var entry in callTakers)
        {
            string? userName = (string?)entry["UserName"];
            if (string.IsNullOrWhiteSpace(userName))
            {
                Logger.Warning("Skipping call taker details without a username");
                continue;
            }

            string? station = (string?)entry["Station"];
            Logger.Verbose("Attempting to set position value using Station: {StationValue}", station);
            if (string.IsNullOrEmpty(station))
            {
                station = (string?)entry["StationBCIName"];
                Logger.Verbose("Falling back to StationBCIName: {StationValue}", station);
            }

            var callTakerDetails = new CallTakerDetails
            {
                Agency = (string?)entry["Agency"],
                Station = station
            };

            if (!dict.ContainsKey(userName))
            {
                dict[userName] = callTakerDetails;
            }
            else
            {
                Logger.Verbose("Skipping duplicate call taker UserName {UserName}", userName);
            }
        }

        return dict;
    }
    private string? CalculateEndTime(string? eventStartTime, string? eventDuration)
    {
        // DateTime.TryParse here uses the current culture rather than DateTimeFormat, so the
        // result depends on the host's culture settings. The end time is re-serialized with
        // DateTimeFormat so the caller can parse it back.
        if (eventStartTime == null || !DateTime.TryParse(eventStartTime, out DateTime startTime))
        {
            return null;
        }

        if (eventDuration == null || !TimeSpan.TryParse(eventDuration, out TimeSpan duration))
        {
            return null;
        }

        DateTime endTime = startTime.Add(duration);
        return endTime.ToString(DateTimeFormat);
    }

    /// <summary>
    /// A null return means "no data" to every caller. A non-200 status, an exception, or a body
    /// that is not JSON all produce it, and optional only lowers the log level.
    /// </summary>
    private async Task<JToken?> FetchJson(string interfaceName, string endpointName, string httpMethodType, string[]? filters = null, bool optional = false)
    {
        try
        {
            if (_password == null)
            {
                Logger.Error("Password cannot be null");
                return null;
            }

            Dictionary<string, string> headers = new()
            {
                { "caduser", _user ?? "" }
            };

            filters ??= Array.Empty<string>();
            string[] queryParams = filters.ToArray();
            string url = $"{_host}/{interfaceName}/{endpointName}";
            // The UriBuilder serves only the log line. The request itself is sent with url and
            // queryParams separately.
            var uriBuilder = new UriBuilder(url) { Query = string.Join("&", queryParams) };
            Logger.Verbose("Sending {Method} request to {Uri}", httpMethodType, uriBuilder.Uri);

            HttpResponseMessage response;
            if (httpMethodType == "GET")
            {
                response = await HttpUtils.GetRequestBearer(url, _password, headers, queryParams);
            }
            else
            {
                // Every non-GET verb is sent as a POST with an empty body, so the filters always
                // travel in the query string.
                response = await HttpUtils.PostRequestBearer(url, new StringContent(string.Empty), _password, headers, queryParams);
            }

            // Only 200 counts as success, so any other 2xx status is also treated as no data.
            if (response.StatusCode != HttpStatusCode.OK)
            {
                if (optional)
                {
                    Logger.Verbose("eForce {Interface}/{Endpoint} returned {StatusCode}", interfaceName, endpointName, response.StatusCode);
                }
                else
                {
                    Logger.Error("eForce {Interface}/{Endpoint} returned {StatusCode}", interfaceName, endpointName, response.StatusCode);
                }

                return null;
            }

            string json = await response.Content.ReadAsStringAsync();
            return JToken.Parse(json);
        }
        catch (Exception ex)
        {
            if (optional)
            {
                Logger.Verbose(ex, "Error while fetching {interfaceName}/{endpointName}", interfaceName, endpointName);
            }
            else
            {
                Logger.Error(ex, "Error while fetching {interfaceName}/{endpointName}", interfaceName, endpointName);
            }

            return null;
        }
    }

    /// <summary>
    /// True when eForce reports the incident closed: the ServiceDispositionTriggerClose flag
    /// when present, otherwise a non-empty disposition that is not one of the open values.
    /// </summary>
    internal static bool IsIncidentClosed(JToken incident, string[] openDispositionValues)
    {
        // An explicit ServiceDispositionTriggerClose flag always wins over the disposition text,
        // even when the text is in the open list. With no flag, a blank disposition is treated as
        // open, so the incident stays held.
        bool? triggerClose = (bool?)incident["ServiceDispositionTriggerClose"];
        if (triggerClose.HasValue)
        {
            return triggerClose.Value;
        }

        string? disposition = ((string?)incident["DispositionText"])?.Trim();
        if (string.IsNullOrEmpty(disposition))
        {
            return false;
        }

        // For example, with open values "open,active", the disposition " Active " is open, while
        // "Closed" or any unlisted value counts as closed.
        return !openDispositionValues.Contains(disposition, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Latches an incident that cannot go out yet: held for eForce to report it closed, or
    /// held for the grid lookup to learn its grid code. Existing rows keep their CreatedAt,
    /// except when first latched for the grid lookup, so the stale-hold and release windows
    /// measure how long the incident has actually waited; the row's CreatedAt is what the
    /// held queries order by.
    /// </summary>
    private async Task<ConnectorItemLog> TrackHeldIncidentAsync(AppDBContext dbContext, Dictionary<string, ConnectorItemLog> itemLogsByKey, string callNumber, string holdStatus)
    {
        // An existing row is written only when its hold actually changes, so a steady hold costs
        // no database write per run.
        if (itemLogsByKey.TryGetValue(callNumber, out ConnectorItemLog? existing))
        {
            if (ApplyHold(existing, holdStatus, DateTime.Now))
            {
                await dbContext.SaveChangesAsync();
            }

            return existing;
        }

        // A new row's CreatedAt starts both the stale and the grid release clocks. It is saved
        // immediately, so the latch survives a failure later in the run.
        var row = new ConnectorItemLog
        {
            ConnectorId = Configuration.Id,
            CreatedAt = DateTime.Now,
            Key = callNumber,
            UploadedAt = null,
            Status = holdStatus,
            CorrelationKey = null
        };
        dbContext.ConnectorItemLogs.Add(row);
        itemLogsByKey[callNumber] = row;

        await dbContext.SaveChangesAsync();
        return row;
    }

    /// <summary>
    /// True exactly when this run should say out loud that the grid lookup is
    /// unavailable: degraded now and not warned within the last GridLookupWarnIntervalHours.
    /// The claim is kept as a sentinel row; recovery removes it so a future outage warns again.
    /// </summary>
    private async Task<bool> TryClaimGridLookupWarningAsync(AppDBContext dbContext, bool degraded, DateTime now)
    {
        // There is at most one sentinel per connector. It is found by its reserved key, so it
        // never collides with a call number unless eForce issues that exact key.
        ConnectorItemLog? latch = dbContext.ConnectorItemLogs
            .FirstOrDefault(x => x.ConnectorId == Configuration.Id && x.Key == GridLookupWarningKey);

        if (!degraded)
        {
            if (latch is not null)
            {
                dbContext.ConnectorItemLogs.Remove(latch);
                await dbContext.SaveChangesAsync();
            }

            return false;
        }

        // While degraded and still inside the interval, the sentinel is left untouched, so the
        // six-hour window runs from the last warning and not from this run.
        if (!ShouldWarnGridLookupDegraded(latch?.CreatedAt, now, GridLookupWarnIntervalHours))
        {
            return false;
        }

        // UploadedAt is set so the held-row query, which keys on a null UploadedAt, never
        // picks the sentinel up. Refreshing CreatedAt re-arms the window.
        if (latch is null)
        {
            dbContext.ConnectorItemLogs.Add(new ConnectorItemLog
            {
                ConnectorId = Configuration.Id,
                CreatedAt = now,
                Key = GridLookupWarningKey,
                UploadedAt = now,
                Status = GridLookupWarningStatus,
                CorrelationKey = null
            });
        }
        else
        {
            // Moving CreatedAt forward to now is what re-arms the interval. For example, a warning
            // at 08:00 suppresses repeats until 14:00.
            latch.CreatedAt = now;
        }

        await dbContext.SaveChangesAsync();
        return true;
    }

    // A stale hold keeps its banner for the life of the outage or the latched row.
    internal static bool ShouldRefreshHeldStatus(string? currentStatus)
    {
        // Both held-open banners count as already held. A stale row therefore stays stale, and a
        // plain Held open row is not rewritten every run.
        return currentStatus is not HeldOpenStatus and not HeldOpenStaleStatus;
    }

    internal static bool ShouldRefreshGridHeldStatus(string? currentStatus)
    {
        // A row already latched for the grid keeps its status and clock. A row coming from a
        // held-open or any other status is rewritten.
        return currentStatus is not HeldGridLookupStatus;
    }

    // Latching (not held open) is a fresh wait, so the row's clock starts at this run.
    internal static bool ShouldResetHoldStart(string? currentStatus, string holdStatus)
    {
        // Only the move into the grid hold resets the clock. A row going back to Held open keeps
        // its original CreatedAt, so its backlog order is preserved.
        return holdStatus == HeldGridLookupStatus && currentStatus is not HeldGridLookupStatus;
    }

    /// <summary>
    /// Applies one run's hold to an existing row. Returns false (unchanged) when the
    /// banner and clock already say what this run observed.
    /// </summary>
    internal static bool ApplyHold(ConnectorItemLog row, string holdStatus, DateTime now)
    {
        // Transitions: open to grid rewrites the status and restarts the clock. Grid to open
        // rewrites the status and keeps the clock. A repeat of the same hold changes nothing.
        bool shouldWrite = holdStatus == HeldGridLookupStatus
            ? ShouldRefreshGridHeldStatus(row.Status)
            : ShouldRefreshHeldStatus(row.Status);
        if (!shouldWrite)
        {
            return false;
        }

        if (ShouldResetHoldStart(row.Status, holdStatus))
        {
            row.CreatedAt = now;
        }

        row.Status = holdStatus;
        return true;
    }

    /// <summary>
    /// True when a grid-code incident the lookup could not name should latch for the grid rather
    /// than upload: the lookup has not named it, the closed gate is in force, and the configured
    /// window is open. Zero hours disables the hold.
    /// </summary>
    internal static bool ShouldHoldIncidentForGridLookup(bool gridCodeUnresolved, bool closedGateDisabled, int gridHoldHours)
    {
        // With the gate disabled, nothing is held for the grid, because those incidents upload
        // unmapped straight away. Zero hours has the same effect.
        return gridCodeUnresolved && !closedGateDisabled && gridHoldHours > 0;
    }

    /// <summary>
    /// True when a latched grid hold has waited past its window and should upload unmapped.
    /// </summary>
    internal static bool ShouldReleaseGridHold(DateTime heldSince, DateTime now, int maxHoldHours)
    {
        // The window is inclusive at its end. For example, with 2 hours, a row latched at 10:00 is
        // released on the first run at or after 12:00.
        return heldSince <= now.AddHours(-maxHoldHours);
    }

    /// <summary>
    /// Parses the grid_hold_hours connector variable. Blank defaults; anything that is not an
    /// integer in [0, MaxGridHoldHoursCap] is rejected -- including -1 as the spelling of "off",
    /// which could mean anything -- and falls back to the default with a log line, exactly as an
    /// invalid hours_back does.
    /// </summary>
    internal static bool TryParseGridHoldHours(string? raw, out int hours)
    {
        // hours is preset to the default so that both the blank path and the rejection path leave
        // a usable value, e.g. "25", "-1" and "abc" all yield 2.
        hours = DefaultGridHoldHours;
        if (string.IsNullOrWhiteSpace(raw))
        {
            return true;
        }

        if (!int.TryParse(raw, out int parsed) || parsed < 0 || parsed > MaxGridHoldHoursCap)
        {
            return false;
        }

        hours = parsed;
        return true;
    }

    /// <summary>
    /// True when a still-open held incident's eForce call date is past the warn window and
    /// the banner has not flipped yet: fires exactly once per incident, which stays held until
    /// eForce reports it closed. Null dates never trip the warning.
    /// </summary>
    internal static bool ShouldWarnHeldOpenOnce(string? currentStatus, DateTime? callDate, DateTime now, int warnAfterHours)
    {
        // With the default of 720 hours, an incident whose CallDate is 30 days or more in the past
        // warns on the next run that still finds it open.
        return currentStatus != HeldOpenStaleStatus
            && callDate.HasValue
            && callDate.Value <= now.AddHours(-warnAfterHours);
    }

    /// <summary>
    /// True when the once-per-outage grid-lookup warning should fire this run: never warned, or
    /// last warned past the interval. Null LastWarnedAt warns immediately.
    /// </summary>
    internal static bool ShouldWarnGridLookupDegraded(DateTime? lastWarnedAt, DateTime now, int intervalHours)
    {
        // The boundary is inclusive, matching ShouldReleaseGridHold: a warning issued exactly six
        // hours ago allows a new one.
        return !lastWarnedAt.HasValue || lastWarnedAt.Value <= now.AddHours(-intervalHours);
    }

    /// <summary>
    /// Maps one eForce Notes element, substituting null for an unrecognized EnteredDate and
    /// writing the raw value to unrecognizedEnteredDate (null when the value was absent or
    /// matched a known format). Text keeps its raw value; Json.NET already unescapes the
    /// source \/ sequences. Static so the notes have a testable seam the incident path can't
    /// provide.
    /// </summary>
    internal static CADIncidentRecordNote MapNote(JToken note, out string? unrecognizedEnteredDate)
    {
        string? enteredDateRaw = (string?)note["EnteredDate"];
        DateTime? noteAt = ParseNoteEnteredDate(enteredDateRaw, out bool recognized);

        // Blank values count as recognized, so only a present value that matches no format raises
        // the once-per-run warning.
        unrecognizedEnteredDate = recognized ? null : enteredDateRaw;

        return new CADIncidentRecordNote
        {
            NoteBy = (string?)note["EnteredBy"],
            NoteAt = noteAt,
            Note = (string?)note["Text"]
        };
    }

    /// <summary>
    /// Parses an eForce note EnteredDate against every supported format, returning null for
    /// an absent, unparseable, or unrecognized value. matchedKnownFormat distinguishes a
    /// recognized absence of a date from a present-but-unrecognized value worth one warning
    /// per run.
    /// </summary>
    internal static DateTime? ParseNoteEnteredDate(string? enteredDate, out bool matchedKnownFormat)
    {
        matchedKnownFormat = true;
        if (string.IsNullOrWhiteSpace(enteredDate))
        {
            return null;
        }

        // The value is trimmed before matching, and NoteDateFormats is tried in order, so the more
        // specific time-bearing formats take precedence over the date-only ones.
        string raw = enteredDate.Trim();
        DateTime? noteAt = DateTimeUtils.ParseNullableDateTime(raw, NoteDateFormats);
        if (noteAt.HasValue)
        {
            return noteAt;
        }

        matchedKnownFormat = false;
        return null;
    }

    /// <summary>
    /// Caps the sample echoed into the once-per-run note date warning: notes are free-form
    /// and an unrecognized value might still be arbitrarily large.
    /// </summary>
    internal static string? TruncateDateSample(string? sample)
    {
        if (sample is null || sample.Length <= MaxLoggedDateSampleLength)
        {
            return sample;
        }

        // The result can reach 67 characters: 64 kept plus the "..." marker.
        return sample[..MaxLoggedDateSampleLength] + "...";
    }

    private void FlushUnrecognizedNoteDateWarning()
    {
        if (_unrecognizedNoteDateCount == 0)
        {
            return;
        }

        Logger.Warning("eForce note EnteredDate did not match a known format for {Count} note(s) this run; first unrecognized value was {EnteredDate}. NoteAt was left null for these notes.", _unrecognizedNoteDateCount, TruncateDateSample(_firstUnrecognizedNoteDate));
        _unrecognizedNoteDateCount = 0;
        _firstUnrecognizedNoteDate = null;
    }

    /// <summary>
    /// True when a run's GetUnitDispatchTimes payload produced at least one status label the
    /// mapping neither recognized nor knew to ignore: the acknowledged-no-time labels leave
    /// legs empty without ever tripping the once-per-run warning. Internal for the tests.
    /// </summary>
    internal static bool ShouldWarnUnitStatusMapping(UnitStatusMappingStats stats)
    {
        // RowsSeen also counts rows later skipped for a blank unit or status. A label is sampled
        // only after both are present.
        return stats.RowsSeen > 0 && stats.UnmappedStatuses.Count > 0;
    }

    // One per run, after the per-incident telemetry: unmapped Status labels are the path to
    // a one-line mapping addition (the static status sets, NormalizeUnitStatus for
    // casing/punctuation variants) once a tenant update changes eForce's wire format.
    private void FlushUnitStatusMappingWarning()
    {
        if (!ShouldWarnUnitStatusMapping(_unitStatusStats))
        {
            return;
        }

        Logger.Warning("eForce GetUnitDispatchTimes returned {RowCount} unit status row(s) this run carrying unrecognized label(s): {Statuses}. Applied {EnrouteApplied} enroute and {ArrivedApplied} arrival leg(s). Any responder leg behind an unrecognized label stays empty until that label is added to the status mapping.", _unitStatusStats.RowsSeen, string.Join(", ", _unitStatusStats.UnmappedStatuses), _unitStatusStats.EnrouteApplied, _unitStatusStats.ArrivedApplied);
        // The stats are replaced after the warning so that a later run starts clean even without
        // the reset at run start.
        _unitStatusStats = new UnitStatusMappingStats();
    }

    // Once per connector run (never per incident); gridHoldHours is the run's effective hold
    // ceiling, echoed as operator context.
    private void FlushAgencyMappingWarning(int gridHoldHours)
    {
        AgencyMappingStats stats = _agencyStats;
        // The stats are swapped out before logging, so a failure in a log call cannot carry counts
        // into the next run.
        _agencyStats = new AgencyMappingStats();

        if (stats.GridHoldsReleased > 0)
        {
            Logger.Warning("eForce released {GridHoldsReleased} incident(s) for upload past the {GridHoldHours}h grid hold with no ResponseArea; once delivered they will not match channels filtered by response area.", stats.GridHoldsReleased, gridHoldHours);
        }

        // The coverage line is logged at Information only when something went unresolved or is
        // held. A fully mapped run stays silent here.
        if (stats.GridHoldsActive > 0 || stats.AgencyUnresolved > 0 || stats.ResponseAreaUnresolved > 0 || stats.ResponseAreaCodeUnresolved > 0)
        {
            Logger.Information("eForce mapping coverage this run: {IncidentsMapped} incident(s) mapped, {GridHoldsActive} held for the grid lookup; Agency unresolved on {AgencyUnresolved}, ResponseArea unresolved on {ResponseAreaUnresolved} ({ResponseAreaCodeUnresolved} with an unmapped GridCode)", stats.IncidentsMapped, stats.GridHoldsActive, stats.AgencyUnresolved, stats.ResponseAreaUnresolved, stats.ResponseAreaCodeUnresolved);
        }

        if (stats.IncidentsMapped == 0)
        {
            return;
        }

        // The Agency warning fires only when every uploaded incident this run lacks an Agency,
        // which points to a systemic gap rather than a few incidents.
        if (stats.AgencyUnresolved == stats.IncidentsMapped)
        {
            Logger.Warning("eForce left Agency unresolved for {AgencyUnresolved}/{IncidentsMapped} incident(s) this run ({CallTakerLookupMisses} call-taker lookup miss(es), {CallTakerAgencyEmpty} call-taker match(es) with empty Agency, {UnitAgencyFallbackApplied} unit-agency fallback(s) applied); radio channels filtered by agency will not match these incidents.", stats.AgencyUnresolved, stats.IncidentsMapped, stats.CallTakerLookupMisses, stats.CallTakerAgencyEmpty, stats.UnitAgencyFallbackApplied);
        }

        // The same all-or-nothing rule applies to ResponseArea. The count in brackets separates
        // grid codes the lookup could not name from incidents that carried no GridCode at all.
        if (stats.ResponseAreaUnresolved == stats.IncidentsMapped)
        {
            Logger.Warning("eForce left ResponseArea unresolved for {ResponseAreaUnresolved}/{IncidentsMapped} incident(s) this run ({ResponseAreaCodeUnresolved} carried a GridCode the grid lookup could not name; the rest carried no GridCode at all).", stats.ResponseAreaUnresolved, stats.IncidentsMapped, stats.ResponseAreaCodeUnresolved);
        }
    }

    /// <summary>
    /// Splits the open_disposition_values variable on commas, trimming entries; blank falls
    /// back to DefaultOpenDispositionValuesRaw.
    /// </summary>
    internal static string[] ParseOpenDispositionValues(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return DefaultOpenDispositionValuesRaw.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        }

        // Entries are compared case-insensitively later. For example, "open, ,Active" yields
        // ["open", "Active"].
        return raw.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }

    internal static string[] BuildCallNumberFilters(string? callNumber)
    {
        return new[] { "callNumber=" + callNumber };
    }

    /// <summary>
    /// True when the Agency is blank or consists only of empty comma-separated entries.
    /// </summary>
    internal static bool ShouldUseUnitAgencyFallback(string? agency)
    {
        if (string.IsNullOrWhiteSpace(agency))
        {
            return true;
        }

        // For example, ", ," and " , " count as blank, while "Fire, " does not.
        return agency.Split(',', StringSplitOptions.TrimEntries).All(string.IsNullOrWhiteSpace);
    }

    /// <summary>
    /// Distinct (OrdinalIgnoreCase) UnitAgency values of DispatchedUnitDispatchDetails in
    /// first-seen order, joined with ", "; null when there are none.
    /// </summary>
    internal static string? ResolveUnitAgency(JToken? incident)
    {
        if (incident == null)
        {
            return null;
        }

        if (incident["DispatchedUnitDispatchDetails"] is not JArray details)
        {
            return null;
        }

        // For example, unit agencies "Fire", "fire" and "EMS" give "Fire, EMS". The first spelling
        // seen wins, because the comparison ignores case.
        HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
        List<string> agencies = new();
        foreach (JToken entry in details)
        {
            if (entry is not JObject detail)
            {
                continue;
            }

            string? unitAgency = ((string?)detail["UnitAgency"])?.Trim();
            if (!string.IsNullOrWhiteSpace(unitAgency) && seen.Add(unitAgency))
            {
                agencies.Add(unitAgency);
            }
        }

        return agencies.Count != 0 ? string.Join(", ", agencies) : null;
    }

    /// <summary>
    /// Resolves the incident's ResponseArea from its GridCode: the raw code when useGridCode is
    /// set, otherwise the grid name from the lookup. gridCodeUnresolved is true when a code was
    /// present but the lookup could not name it.
    /// </summary>
    internal static string? ResolveResponseArea(JToken? incident, IReadOnlyDictionary<string, string>? gridNamesByCode, bool useGridCode, out bool gridCodeUnresolved)
    {
        gridCodeUnresolved = false;
        string? gridCode = ((string?)incident?["GridCode"])?.Trim();
        if (string.IsNullOrWhiteSpace(gridCode))
        {
            return null;
        }

        if (useGridCode)
        {
            return gridCode;
        }

        if (gridNamesByCode != null && gridNamesByCode.TryGetValue(gridCode, out string? gridName) && !string.IsNullOrWhiteSpace(gridName))
        {
            return gridName;
        }

        gridCodeUnresolved = true;
        return null;
    }

    /// <summary>
    /// Uppercases a status label and drops everything but letters and digits.
    /// </summary>
    internal static string NormalizeUnitStatus(string? status)
    {
        if (string.IsNullOrWhiteSpace(status))
        {
            return string.Empty;
        }

        // For example, "On Scene" becomes "ONSCENE" and "en-route" becomes "ENROUTE", so spacing,
        // punctuation and casing variants all land on the same set entry.
        StringBuilder builder = new(status.Length);
        foreach (char ch in status)
        {
            if (char.IsLetterOrDigit(ch))
            {
                builder.Append(char.ToUpperInvariant(ch));
            }
        }

        return builder.ToString();
    }

    private static string ShortenStatusLabel(string status)
    {
        if (status.Length <= MaxLoggedStatusLabelLength)
        {
            return status;
        }

        // The label is cut without a marker, so two long labels with the same 32-character prefix
        // collapse into one sample entry.
        return status.Substring(0, MaxLoggedStatusLabelLength);
    }

    /// <summary>
    /// Stamps enroute and arrival legs from GetUnitDispatchTimes rows onto the matching
    /// responders (by trimmed unit name, OrdinalIgnoreCase), keeping the earliest time per leg.
    /// </summary>
    internal static void ApplyUnitStatusTimes(List<CADIncidentResponder> responders, JToken? unitStatusTimes, UnitStatusMappingStats? stats = null)
    {
        ArgumentNullException.ThrowIfNull(responders);
        if (responders.Count == 0 || unitStatusTimes is not JArray rows)
        {
            return;
        }

        foreach (JToken row in rows)
        {
            if (stats != null)
            {
                stats.RowsSeen++;
            }

            string? unitId = ((string?)row["UnitId"])?.Trim();
            if (string.IsNullOrEmpty(unitId))
            {
                continue;
            }

            string? status = ((string?)row["Status"])?.Trim();
            if (string.IsNullOrEmpty(status))
            {
                continue;
            }

            // The cap is checked before adding, so once ten labels are recorded, even repeats are
            // not added. This keeps the sample bounded regardless of payload size.
            if (stats != null && stats.DistinctStatuses.Count < MaxLoggedStatusLabels)
            {
                stats.DistinctStatuses.Add(ShortenStatusLabel(status));
            }

            string normalized = NormalizeUnitStatus(status);
            bool isEnroute = EnrouteUnitStatuses.Contains(normalized);
            bool isArrived = ArrivedUnitStatuses.Contains(normalized);
            if (!isEnroute && !isArrived)
            {
                if (stats != null && !IgnoredUnitStatuses.Contains(normalized) && stats.UnmappedStatuses.Count < MaxLoggedStatusLabels)
                {
                    stats.UnmappedStatuses.Add(ShortenStatusLabel(status));
                }

                continue;
            }

            // Rows whose time cannot be parsed are dropped without being counted as unmapped,
            // since the label itself was recognized.
            DateTime? statusTime = ParseStatusTime(row["StatusTime"]);
            if (!statusTime.HasValue)
            {
                continue;
            }

            // Only the first responder with a matching unit name is stamped. A unit dispatched
            // twice on one call gets all its legs on the first entry.
            CADIncidentResponder? responder = responders.FirstOrDefault(r => string.Equals(r.UnitName?.Trim(), unitId, StringComparison.OrdinalIgnoreCase));
            if (responder == null)
            {
                continue;
            }

            // Keeping the earliest time per leg makes the result independent of row order. For
            // example, ENROUTE rows at 10:05 and 10:02 leave 10:02.
            if (isEnroute && (!responder.EnrouteAt.HasValue || statusTime.Value < responder.EnrouteAt.Value))
            {
                responder.EnrouteAt = statusTime;
                if (stats != null)
                {
                    stats.LegsApplied++;
                    stats.EnrouteApplied++;
                }
            }

            if (isArrived && (!responder.ArrivedAt.HasValue || statusTime.Value < responder.ArrivedAt.Value))
            {
                responder.ArrivedAt = statusTime;
                if (stats != null)
                {
                    stats.LegsApplied++;
                    stats.ArrivedApplied++;
                }
            }
        }
    }

    private static DateTime? ParseStatusTime(JToken? statusTimeToken)
    {
        if (statusTimeToken == null || statusTimeToken.Type == JTokenType.Null)
        {
            return null;
        }

        // Json.NET may already have turned the value into a Date token while parsing, so that
        // token is used directly. Only string values go through StatusTimeFormats.
        if (statusTimeToken.Type == JTokenType.Date)
        {
            return (DateTime?)statusTimeToken;
        }

        return DateTimeUtils.ParseNullableDateTime((string?)statusTimeToken, StatusTimeFormats);
    }

    private async Task ProcessIncident(IJobExecutionContext context, CADIncidentRecord cadIncidentRecord)
    {
        ArgumentNullException.ThrowIfNull(context);
        Logger.Verbose("Processing incident {SysId} from {IncidentDate}", cadIncidentRecord.SysId, cadIncidentRecord.IncidentDate);

        // Callers and responders are fetched in separate try blocks, so a failure in either one
        // still lets the incident upload with whatever the other one filled.
        try
        {
            JToken? callers = await FetchJson("Information", "GetCallCaller", "GET", new[] { $"callNumber={cadIncidentRecord.SysId}" });
            if (callers != null && callers.Any())
            {
                foreach (var caller in callers)
                {
                    // The first caller with a first name or a phone number wins. The name is the
                    // first and last names joined by a space, so a missing part leaves a leading
                    // or trailing space.
                    if ((string?)caller["CallNameFirst"] != null || (string?)caller["CallPhoneNumber"] != null)
                    {
                        cadIncidentRecord.CallerName = (string?)caller["CallNameFirst"] + " " + caller["CallNameLast"];
                        cadIncidentRecord.CallerNumber = (string?)caller["CallPhoneNumber"];
                        break;
                    }
                }
            }
            else
            {
                Logger.Verbose("No callers found for incident {sysId}", cadIncidentRecord.SysId);
            }
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Error while processing callers for incident {sysId}", cadIncidentRecord.SysId);
        }

        try
        {
            JToken? responders = await FetchJson("Information", "GetDispatchTimesByCall", "GET", new[] { $"callNumber={cadIncidentRecord.SysId}" });
            if (responders != null && responders.Any())
            {
                foreach (var responder in responders)
                {
                    CADIncidentResponder responderToAdd = new CADIncidentResponder()
                    {
                        UnitName = (string?)responder["Unit"],
                        DispatchedAt = DateTimeUtils.ParseNullableDateTime((string?)responder["DispatchedTime"], DateTimeFormat),
                        DispatchedBy = cadIncidentRecord.CallTakerId,
                        ClearedAt = DateTimeUtils.ParseNullableDateTime((string?)responder["ClearedTime"], DateTimeFormat),
                        EnrouteAt = null,
                        ArrivedAt = null
                    };

                    cadIncidentRecord.Responders.Add(responderToAdd);
                }
                // Unit legs are fetched only when GetDispatchTimesByCall returned responders,
                // because ApplyUnitStatusTimes has no rows to stamp otherwise. EnrouteAt and
                // ArrivedAt stay null when this fetch fails.
                JToken? unitStatusTimes = await FetchJson("Information", UnitDispatchTimesEndpoint, UnitDispatchTimesMethod, BuildCallNumberFilters(cadIncidentRecord.SysId));
                ApplyUnitStatusTimes(cadIncidentRecord.Responders, unitStatusTimes, _unitStatusStats);
            }
            else
            {
                Logger.Verbose("No responders found for incident {sysId}", cadIncidentRecord.SysId);
            }
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Error while processing responders for incident {sysId}", cadIncidentRecord.SysId);
        }
    }
}
