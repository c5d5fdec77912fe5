/*
 * Pulls closed calls for service from a SQL Server CAD history database on a schedule and uploads
 * them as incident records with notes, responder timestamps, dispositions and primary call types.
 * Each run reads its settings, takes the database clock, and derives a window on t_Cleared from a
 * cursor kept in run data. It adds a bounded batch of earlier undelivered incidents, which are
 * fetched by id. Child tables are queried in chunks, once for window incidents and once for
 * retries, then joined into a dictionary keyed by trimmed incident id before a single upload.
 * Upload outcomes update a pending-retry set and the cursor, both saved in run data; a failure
 * before upload carries the prior cursor forward so the same window is read again.
 */
using Dapper;
using ObmeNo.Core;
using ObmeNo.Core.Jobs;
using ObmeNo.Models.CAD;
using ObmeNo.Models.Data;
using ObmeNo.Core.Utils;
using Newtonsoft.Json.Linq;
using Polly;
using Quartz;
using Serilog;
using Serilog.Events;
using System.Data.Common;

namespace ObmeNo.Connectors.CAD
{
    // Quartz will not start a second instance of this job while one is running, so two runs never
    // read and write the cursor and the pending set at the same time.
    [DisallowConcurrentExecution]
    [Connector(version: "1.0.0", type: "I3_VERTICALS_INTEROP")]
    [ConnectorVariable(name: "db.host", isSensitive: false, type: typeof(string), caption: "Host")]
    [ConnectorVariable(name: "db.integratedsecurity", isSensitive: false, type: typeof(bool), caption: "Use Integrated Security")]
    [ConnectorVariable(name: "db.user", isSensitive: false, type: typeof(string), caption: "Username")]
    [ConnectorVariable(name: "db.password", isSensitive: true, type: typeof(string), caption: "Password")]
    [ConnectorVariable(name: "db.database", isSensitive: false, type: typeof(string), caption: "Database")]
    [ConnectorVariable(name: "fallback_lookback_hours", isSensitive: false, type: typeof(int), caption: "First-run lookback in hours used only when no last-run cursor exists yet (default: 2)", DefaultValue = "2", Scope = VariableScope.Both)]
    [ConnectorVariable(name: "max_lookback_hours", isSensitive: false, type: typeof(int), caption: "Maximum lookback in hours — caps how far back a stale cursor can reach (default: 24)", DefaultValue = "24", Scope = VariableScope.Both)]
    [ConnectorVariable(name: "settle_minutes", isSensitive: false, type: typeof(int), caption: "Minutes to wait after close before delivering, so child rows committed just after the parent are included (default: 5)", DefaultValue = "5", Scope = VariableScope.Both)]
    [ConnectorVariable(name: "excluded_call_sources", isSensitive: false, type: typeof(string), caption: "Comma-separated CALL_SOURCE values to skip (default: CASENUM-REQ)", DefaultValue = DefaultExcludedCallSourcesValue, Scope = VariableScope.Both)]
    [ConnectorVariable(name: "command_timeout", isSensitive: false, type: typeof(int), caption: "SQL command timeout in seconds (leave blank for default 30s)", Scope = VariableScope.Both)]
    [ConnectorVariable(name: "status_map", isSensitive: false, type: typeof(string), caption: "JSON map of Adm_Unit_Times_History.Status to responder field (dispatched/enroute/arrived/cleared)", DefaultValue = DefaultStatusMapJson, Scope = VariableScope.Both)]
    public class I3VerticalsInterOp : CADConnectorJob
    {
        /// <summary>
        /// Run-data key holding the cursor as a DateTime in source-local time. It is the t_Cleared
        /// value from which the next run's window starts.
        /// </summary>
        internal const string LastClearedKey = "I3_INTEROP_LAST_CLEARED";
        private const int DefaultFallbackLookbackHours = 2;
        private const int DefaultMaxLookbackHours = 24;
        private const int DefaultSettleMinutes = 5;
        /// <summary>
        /// Upper bounds used by GetPositiveIntSetting; a configured value above its ceiling is
        /// clamped to it, not rejected.
        /// </summary>
        private const int FallbackLookbackHoursCeiling = 168;
        private const int MaxLookbackHoursCeiling = 168;
        private const int SettleMinutesCeiling = 120;
        /// <summary>
        /// Caps how many incident ids a single log message lists before it switches to a total
        /// count.
        /// </summary>
        private const int MaxLoggedIncidentIds = 20;
        private const string DefaultExcludedCallSourcesValue = "CASENUM-REQ";
        /// <summary>
        /// Parsed when the status_map variable is blank. DefaultStatusMap is the fallback when
        /// parsing fails or no valid pair survives, so the two hold the same pairs. ARR and ONS
        /// both map to arrived, and the earliest matching time wins.
        /// </summary>
        internal const string DefaultStatusMapJson = "{\"DIS\":\"dispatched\",\"ENR\":\"enroute\",\"ARR\":\"arrived\",\"ONS\":\"arrived\",\"CLR\":\"cleared\"}";
        internal static readonly IReadOnlyDictionary<string, string> DefaultStatusMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["DIS"] = "dispatched",
            ["ENR"] = "enroute",
            ["ARR"] = "arrived",
            ["ONS"] = "arrived",
            ["CLR"] = "cleared"
        };
        /// <summary>
        /// The only targets the switch in PivotResponderStatusRows handles. ParseStatusMap rejects
        /// any other target.
        /// </summary>
        internal static readonly HashSet<string> SupportedStatusMapTargets = new(StringComparer.OrdinalIgnoreCase)
        {
            "dispatched",
            "enroute",
            "arrived",
            "cleared"
        };
        private const int MaxIdsPerQuery = 1000;
        /// <summary>
        /// At most this many pending ids are retried per run, taking those with the fewest attempts
        /// first.
        /// </summary>
        private const int PendingRetryBatchSize = 500;
        /// <summary>
        /// Run-data key holding the pending set as comma-separated "id:attempts" pairs (see
        /// FormatPendingIds).
        /// </summary>
        internal const string PendingIdsKey = "I3_INTEROP_PENDING_IDS";
        /// <summary>
        /// Limit on the stored pending set; past it the highest-attempt entries are dropped.
        /// </summary>
        private const int PendingIdsCeiling = 2000;
        /// <summary>
        /// Crossing this attempt count only raises an error log. The id stays in the pending set.
        /// </summary>
        private const int StuckAttemptThreshold = 50;
        /// <summary>
        /// Call numbers equal to any of these, in any case, become null in NormalizeCallNumber.
        /// </summary>
        private static readonly HashSet<string> CallNumberSentinels = new(StringComparer.OrdinalIgnoreCase)
        {
            "CANCELLED"
        };

        /// <summary>
        /// Shared column list for the window query and the by-id pending query. Text columns are
        /// trimmed and blanks become NULL. Street_Number and Call_Priority become NULL when zero or
        /// negative. t_Received feeds both IncidentDate and CallReceivedTime. The aliases must
        /// match IncidentRow property names for Dapper's mapping.
        /// </summary>
        private const string IncidentSelect = @"
SELECT
    CAST(h.ID AS varchar(32))                               AS SysId,
    -- 'CANCELLED' is a sentinel, not a call number (see NormalizeCallNumber); normalised in C#
    -- rather than here so it cannot depend on the database's collation case-sensitivity.
    NULLIF(RTRIM(LTRIM(h.Call_Number)), '')                 AS Number,
    NULLIF(RTRIM(LTRIM(h.CASENUMBERS)), '')                 AS CaseNumber,
    NULLIF(RTRIM(LTRIM(h.Call_Code)), '')                   AS IncidentType,
    NULLIF(RTRIM(LTRIM(h.Common_Place)), '')                AS LocationName,
    CASE WHEN h.Street_Number > 0
         THEN CAST(h.Street_Number AS varchar(16)) END      AS StreetNumber,
    NULLIF(RTRIM(LTRIM(h.Street_Name)), '')                 AS StreetName,
    NULLIF(RTRIM(LTRIM(h.Apartment)), '')                   AS Apartment,
    NULLIF(RTRIM(LTRIM(h.City)), '')                        AS City,
    NULLIF(RTRIM(LTRIM(h.Subdivision)), '')                 AS Subdivision,
    NULLIF(RTRIM(LTRIM(h.Cross_Street_1)), '')              AS CrossStreet1,
    NULLIF(RTRIM(LTRIM(h.Cross_Street_2)), '')              AS CrossStreet2,
    NULLIF(RTRIM(LTRIM(h.Lat)), '')                         AS Latitude,
    NULLIF(RTRIM(LTRIM(h.Lng)), '')                         AS Longitude,
    CASE WHEN h.Call_Priority > 0
         THEN CAST(h.Call_Priority AS varchar(16)) END      AS Priority,
    NULLIF(RTRIM(LTRIM(h.Call_Taker)), '')                  AS CallTakerName,
    NULLIF(RTRIM(LTRIM(h.CALL_SOURCE)), '')                 AS CallSource,
    -- Compat level < 110 here (schema discovery's TRY_CONVERT failure proves it): no CONCAT_WS
    -- (SQL 2017+) or TRY_CONVERT (110+) can run, so string concatenation must use '+'.
    NULLIF(LTRIM(RTRIM(ISNULL(h.Caller_First, '') + ' ' + ISNULL(h.Caller_Last, ''))), '') AS CallerName,
    -- Source stores '' not NULL, so NULLIF must wrap each COALESCE argument individually or the
    -- empty string wins over NULLIF and the fallback never fires.
    COALESCE(NULLIF(RTRIM(LTRIM(h.Caller_Phone)), ''),
             NULLIF(RTRIM(LTRIM(h.Incident_Telephone)), ''))        AS CallerNumber,
    COALESCE(NULLIF(RTRIM(LTRIM(h.Patrol_Zone)), ''),
             NULLIF(RTRIM(LTRIM(h.Law_Resp_Zone)), ''),
             NULLIF(RTRIM(LTRIM(h.Fire_Resp_Zone)), ''),
             NULLIF(RTRIM(LTRIM(h.Ems_Resp_Zone)), ''))             AS ResponseArea,
    h.t_Received                                            AS IncidentDate,
    h.t_Received                                            AS CallReceivedTime,
    h.t_Dispatched                                          AS DispatchQueueAt,
    h.t_Cleared                                             AS ClosedAt,
    h.INVOLVES_LAW                                          AS InvolvesLaw,
    h.INVOLVES_FIR                                          AS InvolvesFir,
    h.INVOLVES_EMS                                          AS InvolvesEms
FROM dbo.Adm_Cfs_History h WITH (NOLOCK)";

        /// <summary>
        /// Both window bounds are inclusive, so an incident closed exactly at the cursor is read
        /// again on the next run. The explicit IS NULL test is needed because NOT IN on a NULL
        /// value yields unknown, which would silently drop every call without a source.
        /// </summary>
        private const string IncidentQuery = IncidentSelect + @"
WHERE h.t_Cleared >= @windowStart
  AND h.t_Cleared <= @windowEnd
  AND (h.CALL_SOURCE IS NULL OR RTRIM(LTRIM(h.CALL_SOURCE)) NOT IN @excludedSources);";

        /// <summary>
        /// Fetches retries by id only, with no t_Cleared or CALL_SOURCE filter, so a pending
        /// incident is read again wherever it now falls.
        /// </summary>
        private const string PendingIncidentQuery = IncidentSelect + @"
WHERE h.ID IN @Ids;";

        /// <summary>
        /// The plain-text remark is preferred; the raw REMARK column is used only when the plain
        /// text is empty.
        /// </summary>
        private const string NotesQuery = @"
SELECT
    CAST(r.ID AS varchar(32))                                        AS NoteId,
    CAST(r.CFS_ID AS varchar(32))                                    AS IncidentId,
    COALESCE(NULLIF(RTRIM(LTRIM(r.REMARK_PLAINTEXT)), ''),
             NULLIF(RTRIM(LTRIM(r.REMARK)), ''))                     AS Note,
    NULLIF(RTRIM(LTRIM(r.ENTERED_BY)), '')                           AS NoteBy,
    r.DATE_ENTERED                                                   AS NoteAt
FROM dbo.Adm_CFS_Remarks_History r WITH (NOLOCK)
WHERE r.CFS_ID IN @Ids;";

        /// <summary>
        /// One row per unit status change. PivotResponderStatusRows collapses these into one
        /// responder per incident and unit.
        /// </summary>
        private const string ResponderStatusQuery = @"
SELECT
    CAST(u.CFS_ID AS varchar(32))             AS CfsId,
    NULLIF(RTRIM(LTRIM(u.Unit_ID)), '')       AS UnitId,
    NULLIF(RTRIM(LTRIM(u.Status)), '')        AS Status,
    u.Status_Time                             AS StatusTime
FROM dbo.Adm_Unit_Times_History u WITH (NOLOCK)
WHERE u.CFS_ID IN @Ids;";

        /// <summary>
        /// An incident can return several disposition rows; JoinDispositions merges them into one
        /// string.
        /// </summary>
        private const string DispositionQuery = @"
SELECT
    CAST(d.CFS_ID AS varchar(32))              AS CfsId,
    NULLIF(RTRIM(LTRIM(d.Code)), '')           AS Code,
    NULLIF(RTRIM(LTRIM(d.Description)), '')    AS Description
FROM dbo.Adm_CFS_Dispo_History d WITH (NOLOCK)
WHERE d.CFS_ID IN @Ids;";

        /// <summary>
        /// PRIMARY is a reserved word in T-SQL, so the column and its alias are bracketed. The CAST
        /// gives Dapper an int for CallCodeRow.Primary.
        /// </summary>
        private const string CallCodesQuery = @"
SELECT
    CAST(c.CFS_ID AS varchar(32))              AS CfsId,
    CAST(c.[PRIMARY] AS int)                   AS [Primary],
    NULLIF(RTRIM(LTRIM(c.Description)), '')    AS Description
FROM dbo.Adm_Cfs_Call_Codes_History c WITH (NOLOCK)
WHERE c.CFS_ID IN @Ids;";

        /// <summary>
        /// All collaborators pass straight to CADConnectorJob; the connector holds no state of its
        /// own between runs beyond what it returns in run data.
        /// </summary>
        public I3VerticalsInterOp(IHttpClientFactory httpClientFactory, ILogger logger, AppConnectService appConnectService, Func<AppDBContext> dbContextFactory)
            : base(httpClientFactory, dbContextFactory, appConnectService, logger)
        {
        }

        // The pending retry set survives a cursor-disabled run. Run-state-only - this is not a
        // connector_item_log key (LastClearedKey).
        protected override IReadOnlyCollection<string> RunStateKeysPreservedWhenCursorDisabled
            => new[] { PendingIdsKey };

        /// <summary>
        /// Runs one pass: settings, server time, window, incident query, pending retries, child
        /// queries, joining, upload, then pending-set and cursor updates. Every early return
        /// carries the prior run data forward. Failures that must be retried also set
        /// RunIncomplete.
        /// </summary>
        public override async Task<ConnectorRunResults> DoWork(IJobExecutionContext context, Dictionary<string, object> lastRunData)
        {
            Logger.Information("Running I3 Verticals InterOp connector");

            // With incomplete SQL settings, nothing is queried; the run data is returned unchanged
            // and flagged incomplete.
            if (!SQLUtils.CheckSQLConfiguration(Logger, context))
            {
                var incomplete = PreserveRunData(lastRunData);
                incomplete.RunIncomplete = true;
                return incomplete;
            }

            // Settings are read on every run, so edits take effect on the next run. Out-of-range
            // values fall back to a default or a ceiling rather than failing.
            int fallbackLookbackHours = GetPositiveIntSetting(context, "fallback_lookback_hours", DefaultFallbackLookbackHours, FallbackLookbackHoursCeiling);
            int maxLookbackHours = GetPositiveIntSetting(context, "max_lookback_hours", DefaultMaxLookbackHours, MaxLookbackHoursCeiling);
            int settleMinutes = GetPositiveIntSetting(context, "settle_minutes", DefaultSettleMinutes, SettleMinutesCeiling);
            int? commandTimeout = GetCommandTimeout(context);
            var excludedSources = GetExcludedCallSources(context);
            var statusMap = GetStatusMap(context);

            // The connection is disposed when DoWork returns, on every path, including the early
            // returns below.
            await using var connection = OpenConnection(context);

            DateTime serverNow;
            try
            {
                // The window is built from the database clock, not the host's, so it compares
                // directly with t_Cleared in the same local time. If that read fails, the run
                // stops without touching the cursor.
                serverNow = await connection.QuerySingleAsync<DateTime>("SELECT GETDATE()");
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to read I3 Verticals InterOp server time; preserving cursor");
                var incomplete = PreserveRunData(lastRunData);
                incomplete.RunIncomplete = true;
                return incomplete;
            }

            // Example: serverNow 12:00 with settle_minutes 5 gives windowEnd 11:55, so an incident
            // closed at 11:58 waits for a later run.
            var windowEnd = serverNow.AddMinutes(-settleMinutes);
            var windowStart = ResolveWindowStart(lastRunData, serverNow, windowEnd, fallbackLookbackHours, maxLookbackHours, Logger);

            // This happens when the cursor sits at or after windowEnd, for example a cursor
            // between windowEnd and serverNow. The run data is returned as is, and pending retries
            // are not attempted on this path.
            if (windowEnd <= windowStart)
            {
                Logger.Debug("I3 Verticals InterOp has no window to query ({WindowStart} through {WindowEnd}); preserving cursor", windowStart, windowEnd);
                return PreserveRunData(lastRunData);
            }

            Logger.Information("I3 Verticals InterOp querying {WindowStart} through {WindowEnd} (source-local time)", windowStart, windowEnd);

            List<IncidentRow> incidentRows;
            try
            {
                // If the window query fails, the cursor is kept. When none exists yet, windowStart
                // is stored so the next run retries from the same point rather than recomputing a
                // fallback window.
                incidentRows = (await LoggedQuery<IncidentRow>(connection, IncidentQuery, new
                {
                    windowStart,
                    windowEnd,
                    excludedSources,
                }, commandTimeout, LogEventLevel.Warning)).ToList();
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to query I3 Verticals InterOp incidents from {WindowStart} through {WindowEnd}", windowStart, windowEnd);
                var incomplete = PreserveRunDataWithBoundary(lastRunData, windowStart);
                incomplete.RunIncomplete = true;
                return incomplete;
            }

            // Trimmed, case-insensitive ids of window incidents. Later steps use this set to tell
            // window incidents from retries, both for child-query failure handling and for the
            // cursor.
            var windowSysIds = incidentRows
                .Where(row => !string.IsNullOrWhiteSpace(row.SysId))
                .Select(row => row.SysId!.Trim())
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            var retriesDegraded = false;
            // Returns the bounded retry batch. The out parameter is the full reconciled set, which
            // stays the base of what is stored back.
            var pendingIds = LoadPendingIncidentIds(lastRunData, out var reconciledPendingIds);
            // Pending ids that already appear in the window are delivered through the window path,
            // so only the rest are fetched by id.
            var pendingOnlyIds = pendingIds.Where(id => !windowSysIds.Contains(id)).ToList();
            if (pendingOnlyIds.Count > 0)
            {
                // A failed pending fetch does not abort the run. No retry rows are added, and
                // retriesDegraded later stops any attempt counts from changing.
                var (pendingRows, pendingFailed) = await QueryChildRows<IncidentRow>(connection, "pending incidents", PendingIncidentQuery, pendingOnlyIds, commandTimeout);
                if (pendingFailed)
                {
                    Logger.Warning("I3 Verticals InterOp failed to query pending incidents; retries are skipped this run and window delivery continues");
                    retriesDegraded = true;
                }
                else if (pendingRows.Count > 0)
                {
                    Logger.Information("I3 Verticals InterOp pulled in {PendingCount} previously undelivered incident(s) by id", pendingRows.Count);
                    incidentRows.AddRange(pendingRows);
                }
            }

            // Rows with a blank ID cannot be keyed or joined. They are counted here so the run can
            // warn and be flagged incomplete.
            var identifiedRows = incidentRows
                .Where(row => !string.IsNullOrWhiteSpace(row.SysId))
                .ToList();
            int droppedIdentityRows = incidentRows.Count - identifiedRows.Count;

            // Keeps the first row per trimmed, case-insensitive id, so each incident is mapped
            // once.
            var incidentProjections = identifiedRows
                .GroupBy(row => row.SysId!.Trim(), StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First())
                .ToList();

            int incidentsRead = incidentProjections.Count;

            if (droppedIdentityRows > 0)
            {
                Logger.Warning("I3 Verticals InterOp dropped {DroppedCount} incident row(s) with a null or blank ID in window {WindowStart} through {WindowEnd}", droppedIdentityRows, windowStart, windowEnd);
            }

            // Nothing usable to upload.
            if (incidentProjections.Count == 0)
            {
                // If rows existed but all lacked ids, the run aborts, keeping the cursor so the
                // window is read again.
                if (droppedIdentityRows > 0)
                {
                    return AbortBeforeUpload(lastRunData, windowStart, reconciledPendingIds);
                }

                Logger.Information("I3 Verticals InterOp has no closed incidents in this window");
                // With a truly empty window, the cursor moves to windowEnd, and the reconciled
                // pending set is stored with no attempt counts changed.
                var empty = PreserveRunData(lastRunData);
                empty.Data[LastClearedKey] = windowEnd;
                ApplyPendingIds(empty, reconciledPendingIds);
                return empty;
            }

            // Keyed by trimmed id, case-insensitive. Every child join below looks incidents up in
            // this dictionary.
            var incidents = incidentProjections
                .Select(MapIncident)
                .Where(incident => incident.SysId != null)
                .ToDictionary(i => i.SysId!, StringComparer.OrdinalIgnoreCase);

            // Child queries are split into window and retry lists so that a retry-side failure can
            // be handled apart from a window-side one.
            var windowIncidentIds = incidents.Keys.Where(windowSysIds.Contains).ToList();
            var retryIncidentIds = incidents.Keys.Where(id => !windowSysIds.Contains(id)).ToList();

            // Each child type runs the window query first and then the retry query; see
            // QueryChildRowsSplit.
            var (noteRows, notesWindowFailed, notesRetryFailed) = await QueryChildRowsSplit<CADIncidentRecordNote>(
                connection, "notes", NotesQuery, windowIncidentIds, retryIncidentIds, commandTimeout);

            var (unitTimeRows, respondersWindowFailed, respondersRetryFailed) = await QueryChildRowsSplit<UnitTimeRow>(
                connection, "responders", ResponderStatusQuery, windowIncidentIds, retryIncidentIds, commandTimeout);

            var (dispositionRows, dispositionWindowFailed, dispositionRetryFailed) = await QueryChildRowsSplit<DispositionRow>(
                connection, "disposition", DispositionQuery, windowIncidentIds, retryIncidentIds, commandTimeout);

            var (callCodeRows, callCodesWindowFailed, callCodesRetryFailed) = await QueryChildRowsSplit<CallCodeRow>(
                connection, "call codes", CallCodesQuery, windowIncidentIds, retryIncidentIds, commandTimeout);

            // Child-query-failure abort: a transient DB error on any child table would otherwise
            // upload incidents with empty notes/responders/disposition/call-code facts while the cursor
            // advances past them as if delivered. Abort before upload so the window retries next run.
            // Window-side failures abort the whole run; retry-child failures only defer those retries.
            var failedWindowChildTypes = new List<string>();
            if (notesWindowFailed) failedWindowChildTypes.Add("notes");
            if (respondersWindowFailed) failedWindowChildTypes.Add("responders");
            if (dispositionWindowFailed) failedWindowChildTypes.Add("disposition");
            if (callCodesWindowFailed) failedWindowChildTypes.Add("call codes");
            if (failedWindowChildTypes.Count > 0)
            {
                // Failed child types get a count line with query_failed=true, since the normal
                // count logging further down is never reached on this path.
                foreach (var childKind in failedWindowChildTypes)
                {
                    LogChildRowCounts(Logger, childKind, new ChildRowCounts { Attempted = true, QueryFailed = true });
                }

                Logger.Warning("I3 Verticals InterOp aborting run before upload; failed child queries: {FailedChildTypes}", failedWindowChildTypes);
                return AbortBeforeUpload(lastRunData, windowStart, reconciledPendingIds);
            }

            // A retry-side child failure leaves the window delivery intact but marks retries as
            // degraded for this run.
            if (notesRetryFailed || respondersRetryFailed || dispositionRetryFailed || callCodesRetryFailed)
            {
                retriesDegraded = true;
            }

            // Only when the retry queries fully succeeded may the pending ids have their counters
            // touched after upload.
            var retryBatchForAttempts = retriesDegraded ? new List<string>() : pendingIds;

            // Retry incidents are removed before upload so none is sent with partial child data.
            // Because retryBatchForAttempts is empty and they produce no processed records, their
            // pending counts stay as they were.
            if (retriesDegraded)
            {
                foreach (var id in retryIncidentIds)
                {
                    incidents.Remove(id);
                }

                Logger.Warning("I3 Verticals InterOp deferring {DeferredCount} previously undelivered incident(s) this run", retryIncidentIds.Count);
            }

            // Joins run after incidents are final, so rows for removed retries count as unmatched.
            // ApplyPrimaryIncidentTypes runs last and overwrites the Call_Code type only where a
            // primary call-code row exists.
            var notesCounts = AttachNotes(incidents, noteRows);
            LogChildRowCounts(Logger, "notes", notesCounts);

            var responderCounts = AttachResponders(incidents, unitTimeRows, statusMap);
            LogChildRowCounts(Logger, "responders", responderCounts);

            var dispositionCounts = ApplyDispositions(incidents, dispositionRows);
            LogChildRowCounts(Logger, "disposition", dispositionCounts);

            var callCodeCounts = ApplyPrimaryIncidentTypes(incidents, callCodeRows);
            LogChildRowCounts(Logger, "call codes", callCodeCounts);

            // The processed records in the result drive both the pending-set update and the cursor
            // below.
            var results = await DoPlainUpload(incidents.Values, lastRunData, null, incidentsRead);

            // Failed window incidents enter the pending set here, so they are retried by id on
            // later runs even after the cursor moves past them.
            UpdatePendingIds(results, reconciledPendingIds, retryBatchForAttempts, Logger);
            ApplyCursorAfterUpload(results, incidents, lastRunData, windowStart, windowEnd, windowSysIds);

            // StatusVocabularyMiss: data arrived but the deployment's status_map has the wrong
            // keys - until someone fixes the variable, every run for this connector is a quiet no-op,
            // so the run is flagged incomplete, as it is for dropped rows and deferred retries.
            if ((responderCounts.StatusVocabularyMiss || droppedIdentityRows > 0) || retriesDegraded)
            {
                results.RunIncomplete = true;
            }

            return results;
        }

        /// <summary>
        /// Virtual, so a subclass can supply a different connection.
        /// </summary>
        internal virtual DbConnection OpenConnection(IJobExecutionContext context)
        {
            return SQLUtils.OpenMSSQLConnection(Logger, context);
        }

        /// <summary>
        /// Reads which undelivered incident IDs still need a retry. The run-state pending set is
        /// reconciled against the connector_item_log: the most recent item-log row decides each id
        /// (uploaded rows drop out, undelivered ones are added with one attempt).
        /// </summary>
        internal virtual List<string> LoadPendingIncidentIds(IReadOnlyDictionary<string, object> lastRunData, out Dictionary<string, int> reconciled)
        {
            // A stored value of any type other than string is treated as empty.
            var pending = ParsePendingIds(lastRunData.TryGetValue(PendingIdsKey, out var raw) ? raw as string : null);

            // Without a configuration the item log cannot be filtered, so only the run-state set
            // is used.
            if (Configuration != null)
            {
                try
                {
                    using var db = DbContextFactory();
                    // All item-log rows for this connector are loaded and grouped in memory. For
                    // each key, only the row with the latest CreatedAt decides.
                    var connectorLogs = db.ConnectorItemLogs
                        .Where(x => x.ConnectorId == Configuration.Id)
                        .ToList();
                    var latestByKey = connectorLogs
                        .GroupBy(x => x.Key, StringComparer.OrdinalIgnoreCase)
                        .Select(g => g.OrderByDescending(x => x.CreatedAt).First());
                    foreach (var item in latestByKey)
                    {
                        // Example: a key whose newest row has UploadedAt set leaves the set, even
                        // if run state still listed it with 7 attempts.
                        if (item.UploadedAt.HasValue)
                        {
                            pending.Remove(item.Key);
                        }
                        else if (!pending.ContainsKey(item.Key))
                        {
                            // An undelivered key already tracked keeps its count; a new one starts
                            // at 1.
                            pending[item.Key] = 1;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The run-state pending set above is still usable.
                    Logger.Error(ex, "I3 Verticals InterOp failed to load undelivered incident ids from the item log; continuing with the run-state pending set only");
                }
            }

            // The out value is the full reconciled set, before stuck logging and before batching.
            reconciled = pending;

            if (pending.Count == 0)
            {
                return new List<string>();
            }

            // Sorted ordinally so the logged list is stable from run to run.
            var stuckIds = pending
                .Where(kvp => kvp.Value > StuckAttemptThreshold)
                .Select(kvp => kvp.Key)
                .OrderBy(id => id, StringComparer.Ordinal)
                .ToList();
            if (stuckIds.Count > 0)
            {
                var shown = string.Join(",", stuckIds.Take(MaxLoggedIncidentIds));
                if (stuckIds.Count > MaxLoggedIncidentIds)
                {
                    shown += $",... ({stuckIds.Count} total)";
                }

                Logger.Error("I3 Verticals InterOp has {StuckCount} incident(s) above {Threshold} delivery attempts: {IncidentIds}", stuckIds.Count, StuckAttemptThreshold, shown);
            }

            // Fewest-attempts-first ordering decides which ids make the bounded retry batch.
            var ids = OrderPendingIds(pending).Select(kvp => kvp.Key).ToList();
            // Example: 700 pending ids give a batch of the 500 with the fewest attempts. The other
            // 200 stay in the reconciled set and are stored again.
            if (ids.Count > PendingRetryBatchSize)
            {
                Logger.Warning("I3 Verticals InterOp retrying {BatchSize} of {TotalPending} undelivered incidents this run; the remainder are retried on subsequent runs", PendingRetryBatchSize, ids.Count);
                ids = ids.Take(PendingRetryBatchSize).ToList();
            }

            return ids;
        }

        /// <summary>
        /// The key is removed when the set is empty; otherwise a stale value copied by
        /// PreserveRunData would survive.
        /// </summary>
        internal static void ApplyPendingIds(ConnectorRunResults results, IReadOnlyDictionary<string, int> pending)
        {
            if (pending.Count == 0)
            {
                results.Data.Remove(PendingIdsKey);
            }
            else
            {
                results.Data[PendingIdsKey] = FormatPendingIds(pending);
            }
        }
        /// <summary>
        /// Builds this run's pending-retry set by UNION, never replacement: a prior undelivered
        /// incident absent from this run's fetch keeps its prior count. Per incident: a successful
        /// save removes it, a failed save counts one more attempt, and retry-batch members that
        /// were never saved also count one.
        /// </summary>
        internal static void UpdatePendingIds(ConnectorRunResults results, IReadOnlyDictionary<string, int> reconciled, IReadOnlyCollection<string> retryBatch, ILogger logger)
        {
            // A copy, so the caller's reconciled set is never changed.
            var pending = new Dictionary<string, int>(reconciled, StringComparer.OrdinalIgnoreCase);

            // Ids with a save attempt this run.
            var attempted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Every processed record with an id counts, window or retry. A failed window incident
            // enters the set at 1; a failed retry goes up by one.
            foreach (var record in results.ProcessedRecords)
            {
                if (record.Id is null)
                {
                    continue;
                }

                attempted.Add(record.Id);
                if (record.Status == ConnectorProcessedRecord.RecordStatus.SUCCESS)
                {
                    pending.Remove(record.Id);
                }
                else
                {
                    pending[record.Id] = pending.TryGetValue(record.Id, out var current) ? current + 1 : 1;
                }
            }

            // Batch members with no processed record still count one attempt. An example is a
            // pending id whose by-id query returned no row.
            foreach (var deferredId in retryBatch)
            {
                if (!attempted.Contains(deferredId))
                {
                    pending[deferredId] = pending.TryGetValue(deferredId, out var current) ? current + 1 : 1;
                }
            }

            // Example: 2100 entries keep the 2000 with the fewest attempts, with ties broken by
            // ordinal id, and drop 100.
            if (pending.Count > PendingIdsCeiling)
            {
                var ordered = OrderPendingIds(pending).ToList();
                var dropped = ordered.Count - PendingIdsCeiling;
                logger.Error("I3 Verticals InterOp pending-retry set has {Total} entries, exceeding the {Ceiling} ceiling; dropping the {Dropped} highest-attempt entries", ordered.Count, PendingIdsCeiling, dropped);
                pending = ordered.Take(PendingIdsCeiling).ToDictionary(kvp => kvp.Key, kvp => kvp.Value, StringComparer.OrdinalIgnoreCase);
            }

            ApplyPendingIds(results, pending);
        }
        /// <summary>
        /// All-or-nothing. If any chunk fails, the rows from earlier chunks are discarded and an
        /// empty list comes back flagged as failed. An empty id list sends no query and succeeds.
        /// </summary>
        internal async Task<(List<T> Rows, bool QueryFailed)> QueryChildRows<T>(DbConnection connection, string childTypeName, string query, List<string> ids, int? commandTimeout)
        {
            var rows = new List<T>();

            try
            {
                foreach (var chunk in ChunkIds(ids, MaxIdsPerQuery))
                {
                    rows.AddRange(await LoggedQuery<T>(connection, query, new { Ids = chunk }, commandTimeout, LogEventLevel.Warning));
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "I3 Verticals InterOp failed to query {ChildType} for {IncidentCount} incident(s); aborting run before upload", childTypeName, ids.Count);
                return (new List<T>(), true);
            }

            return (rows, false);
        }

        /// <summary>
        /// Window and retry children run as separate queries so a retry-child failure cannot fail the
        /// whole run the way a window-child failure must. Retry children merge into the window rows.
        /// </summary>
        internal async Task<(List<T> Rows, bool WindowQueryFailed, bool RetryQueryFailed)> QueryChildRowsSplit<T>(
            DbConnection connection, string childTypeName, string query, List<string> windowIds, List<string> retryIds, int? commandTimeout)
        {
            // When the window query fails, the retry query is skipped, since the run will abort
            // anyway.
            var (windowRows, windowQueryFailed) = await QueryChildRows<T>(connection, childTypeName, query, windowIds, commandTimeout);
            if (windowQueryFailed || retryIds.Count == 0)
            {
                return (windowRows, windowQueryFailed, false);
            }

            var (retryRows, retryQueryFailed) = await QueryChildRows<T>(connection, childTypeName, query, retryIds, commandTimeout);
            if (retryQueryFailed)
            {
                // Window rows are still returned, so the window incidents can be delivered while
                // the retries are deferred.
                return (windowRows, false, true);
            }

            windowRows.AddRange(retryRows);
            return (windowRows, false, false);
        }

        /// <summary>
        /// Notes are matched by exact IncidentId through the dictionary's case-insensitive
        /// comparer. Notes with no matching incident are dropped but counted as unmatched.
        /// </summary>
        internal static ChildRowCounts AttachNotes(Dictionary<string, CADIncidentRecord> incidents, List<CADIncidentRecordNote> notes)
        {
            foreach (var note in notes)
            {
                if (note.IncidentId != null && incidents.TryGetValue(note.IncidentId, out var incident))
                {
                    incident.Notes.Add(note);
                }
            }

            return CountChildRows(notes, n => n.IncidentId, incidents);
        }

        /// <summary>
        /// Pivots the unit rows, judges whether the status map fits the data at all, attaches
        /// responders, and reports rows lost to a null Status_Time.
        /// </summary>
        internal ChildRowCounts AttachResponders(Dictionary<string, CADIncidentRecord> incidents, List<UnitTimeRow> rows, IReadOnlyDictionary<string, string> statusMap)
        {
            var responders = PivotResponderStatusRows(rows, statusMap, out var unmappedStatusCodes);

            // A vocabulary miss needs all three conditions: some unmapped code, at least one
            // responder, and no timestamp on any responder. One mapped timestamp anywhere turns it
            // into a warning instead.
            var vocabularyMiss = unmappedStatusCodes.Count > 0 && responders.Count > 0
                && responders.All(r => r.DispatchedAt == null && r.EnrouteAt == null && r.ArrivedAt == null && r.ClearedAt == null);

            if (vocabularyMiss)
            {
                Logger.Error("I3 Verticals InterOp mapped no unit status codes this run - every responder timestamp is empty. Observed code(s): {Codes}. Check the status_map connector variable against Adm_Unit_Times_History.Status.",
                    string.Join(",", unmappedStatusCodes.OrderBy(code => code, StringComparer.OrdinalIgnoreCase)));
            }
            else if (unmappedStatusCodes.Count > 0)
            {
                Logger.Warning("I3 Verticals InterOp observed unmapped unit status code(s) this run: {Codes}",
                    string.Join(",", unmappedStatusCodes.OrderBy(code => code, StringComparer.OrdinalIgnoreCase)));
            }

            foreach (var responder in responders)
            {
                if (responder.IncidentId != null && incidents.TryGetValue(responder.IncidentId, out var incident))
                {
                    incident.Responders.Add(responder);
                }
            }

            // These are exactly the rows the pivot skipped for a null time even though their code
            // is mapped. Codes are upper-cased to match how the pivot looks them up.
            var missingTimestampRows = rows
                .Where(r => r.StatusTime == null
                    && !string.IsNullOrWhiteSpace(r.CfsId)
                    && !string.IsNullOrWhiteSpace(r.UnitId)
                    && r.Status != null
                    && statusMap.ContainsKey(r.Status.Trim().ToUpperInvariant()))
                .ToList();

            if (missingTimestampRows.Count > 0)
            {
                var incidentIds = missingTimestampRows
                    .Select(r => r.CfsId!.Trim())
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(id => id, StringComparer.OrdinalIgnoreCase)
                    .ToList();
                var shown = string.Join(",", incidentIds.Take(MaxLoggedIncidentIds));
                if (incidentIds.Count > MaxLoggedIncidentIds)
                {
                    shown += $",... ({incidentIds.Count} incidents total)";
                }

                Logger.Warning("I3 Verticals InterOp dropped {MissingCount} unit status row(s) with a null Status_Time for incident(s) {IncidentIds}; those responder timestamps will be absent", missingTimestampRows.Count, shown);
            }

            var counts = CountChildRows(responders, r => r.IncidentId, incidents);
            counts.StatusVocabularyMiss = vocabularyMiss;
            counts.MissingTimestampRows = missingTimestampRows.Count;
            return counts;
        }

        /// <summary>
        /// Counts are taken over the raw rows, not the joined result. A row whose Code and
        /// Description are both blank still counts as applied when its id matches.
        /// </summary>
        internal static ChildRowCounts ApplyDispositions(Dictionary<string, CADIncidentRecord> incidents, List<DispositionRow> rows)
        {
            foreach (var (incidentId, disposition) in JoinDispositions(rows))
            {
                if (incidents.TryGetValue(incidentId, out var incident))
                {
                    incident.Disposition = disposition;
                }
            }

            return CountChildRows(rows, r => TrimToNull(r.CfsId), incidents);
        }

        /// <summary>
        /// Non-primary rows with a matching id also count as applied, even though only primary rows
        /// set the type.
        /// </summary>
        internal static ChildRowCounts ApplyPrimaryIncidentTypes(Dictionary<string, CADIncidentRecord> incidents, List<CallCodeRow> rows)
        {
            foreach (var (incidentId, description) in ResolvePrimaryIncidentTypes(rows))
            {
                if (incidents.TryGetValue(incidentId, out var incident))
                {
                    incident.IncidentType = description;
                }
            }

            return CountChildRows(rows, r => TrimToNull(r.CfsId), incidents);
        }

        /// <summary>
        /// Classifies each returned child row as applied (its CfsId matches an incident in this run)
        /// or unmatched (null CfsId or an incident not in the map).
        /// </summary>
        internal static ChildRowCounts CountChildRows<T>(IReadOnlyCollection<T> rows, Func<T, string?> incidentIdSelector, IReadOnlyDictionary<string, CADIncidentRecord> incidents)
        {
            // Every row lands in exactly one of Applied and Unmatched, so the two always add up to
            // Returned.
            var counts = new ChildRowCounts { Attempted = true, Returned = rows.Count };
            foreach (var row in rows)
            {
                var incidentId = incidentIdSelector(row);
                if (incidentId != null && incidents.ContainsKey(incidentId))
                {
                    counts.Applied++;
                }
                else
                {
                    counts.Unmatched++;
                }
            }

            return counts;
        }

        /// <summary>
        /// Example with max_lookback_hours: blank gives 24, "300" is clamped to 168 with a warning,
        /// and "0" or "abc" gives 24 with a warning.
        /// </summary>
        private int GetPositiveIntSetting(IJobExecutionContext context, string key, int defaultValue, int maxValue)
        {
            var raw = QuartzUtils.TrimmedParam(context, key);
            if (string.IsNullOrEmpty(raw))
            {
                return defaultValue;
            }

            if (int.TryParse(raw, out var value) && value > 0)
            {
                if (value <= maxValue)
                {
                    return value;
                }

                Logger.Warning("I3 Verticals InterOp {Key} value {Value} exceeds the supported maximum {Max}; clamping to {Max}", key, value, maxValue);
                return maxValue;
            }

            Logger.Warning("Invalid I3 Verticals InterOp {Key} value {Value}; using default {Default}", key, raw, defaultValue);
            return defaultValue;
        }

        /// <summary>
        /// A null result leaves the timeout to the query helper, without passing a value.
        /// </summary>
        private int? GetCommandTimeout(IJobExecutionContext context)
        {
            var raw = QuartzUtils.TrimmedParam(context, "command_timeout");
            if (string.IsNullOrEmpty(raw))
            {
                return null;
            }

            if (int.TryParse(raw, out var seconds) && seconds > 0)
            {
                return seconds;
            }

            Logger.Warning("Invalid I3 Verticals InterOp command_timeout value {Value}; using default timeout", raw);
            return null;
        }

        /// <summary>
        /// The raw value is read untrimmed. An absent variable gives the default exclusion, while a
        /// present but blank one yields an empty set, so no call source is excluded.
        /// </summary>
        private HashSet<string> GetExcludedCallSources(IJobExecutionContext context)
        {
            var raw = context.MergedJobDataMap.TryGetString("excluded_call_sources", out var value) ? value : null;
            return ParseExcludedCallSources(raw);
        }

        /// <summary>
        /// Always returns a usable map; ParseStatusMap falls back to the default map instead of
        /// failing.
        /// </summary>
        private Dictionary<string, string> GetStatusMap(IJobExecutionContext context)
        {
            var raw = QuartzUtils.TrimmedParam(context, "status_map");
            return ParseStatusMap(raw, Logger);
        }

        /// <summary>
        /// Per-child-type tally used for logging and for flagging the run incomplete.
        /// </summary>
        internal sealed class ChildRowCounts
        {
            /// <summary>
            /// Separates a child type that was queried and returned nothing from one that was never
            /// queried.
            /// </summary>
            public bool Attempted { get; set; }
            public int Returned { get; set; }
            public int Applied { get; set; }
            public int Unmatched { get; set; }
            public bool QueryFailed { get; set; }
            // True only when rows WERE returned but none of the joined codes mapped (whole-run capability
            // miss): the aggregate "no children this run" reason beside these counts would otherwise lie
            // when the rows were present but the vocabulary didn't match.
            public bool StatusVocabularyMiss { get; set; }
            // Joined rows that couldn't be applied because Status_Time was null: those responder
            // timestamps are absent downstream.
            public int MissingTimestampRows { get; set; }
        }

        /// <summary>
        /// Resolves the run's query window start from the last completed run's cursor (the max
        /// t_Cleared that saved to the backend). A missing cursor falls back to
        /// (window end - fallback_lookback_hours), never earlier than the max lookback floor.
        ///
        /// Two guards:
        /// - Future-dated cursor (clock skew, bad manual edit): fall back, or t_Cleared >= start is
        ///   false for every row and the connector never delivers again.
        /// - Stale cursor: clamped up to window-end minus max_lookback_hours.
        /// </summary>
        internal static DateTime ResolveWindowStart(IReadOnlyDictionary<string, object> lastRunData, DateTime serverNow, DateTime windowEnd, int fallbackLookbackHours, int maxLookbackHours, ILogger? logger = null)
        {
            // Example: windowEnd 11:55 with max_lookback_hours 24 gives a floor of 11:55 the
            // previous day. With no cursor and fallback 2, the start is 09:55.
            var maxLookbackFloor = windowEnd.AddHours(-maxLookbackHours);

            DateTime start;
            // A cursor stored as any other type is treated as missing and takes the fallback path.
            if (lastRunData.TryGetValue(LastClearedKey, out var stored) && stored is DateTime cursor)
            {
                // The test is against serverNow, not windowEnd. A cursor between the two is kept,
                // and DoWork then finds an empty window.
                if (cursor > serverNow)
                {
                    logger?.Warning("I3 Verticals InterOp cursor {Cursor} is in the future; falling back to the {FallbackLookbackHours}h lookback", cursor, fallbackLookbackHours);
                    var fallbackStart = windowEnd.AddHours(-fallbackLookbackHours);
                    // Example: fallback 48 with max 24 is clamped to the 24-hour floor.
                    start = fallbackStart < maxLookbackFloor ? maxLookbackFloor : fallbackStart;
                }
                else if (cursor < maxLookbackFloor)
                {
                    logger?.Warning("I3 Verticals InterOp stale-cursor lookback clamped: cursor {Cursor} is older than the {MaxLookbackHours}h cap; using {Clamped} instead", cursor, maxLookbackHours, maxLookbackFloor);
                    start = maxLookbackFloor;
                }
                else
                {
                    start = cursor;
                }
            }
            else
            {
                var fallbackStart = windowEnd.AddHours(-fallbackLookbackHours);
                start = fallbackStart < maxLookbackFloor ? maxLookbackFloor : fallbackStart;
            }

            return start;
        }

        /// <summary>
        /// Example: "101:3, 102,:5,103:x" gives 101 with 3, 102 with 1 and 103 with 1; ":5" is
        /// skipped for its empty id. A missing, non-numeric or non-positive count becomes 1.
        /// </summary>
        internal static Dictionary<string, int> ParsePendingIds(string? raw)
        {
            var result = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrWhiteSpace(raw))
            {
                return result;
            }

            foreach (var part in raw.Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                var colonIndex = part.IndexOf(':');
                var id = (colonIndex >= 0 ? part[..colonIndex] : part).Trim();
                if (id.Length == 0)
                {
                    continue;
                }

                var countText = colonIndex >= 0 ? part[(colonIndex + 1)..] : null;
                var attempts = countText != null && int.TryParse(countText, out var parsed) && parsed > 0 ? parsed : 1;

                result[id] = attempts;
            }

            return result;
        }

        /// <summary>
        /// Example: {b:2, a:1, c:1} is written as "a:1,c:1,b:2", which ParsePendingIds reads back
        /// into the same set.
        /// </summary>
        internal static string FormatPendingIds(IReadOnlyDictionary<string, int> pending)
        {
            return string.Join(',', OrderPendingIds(pending).Select(kvp => $"{kvp.Key}:{kvp.Value}"));
        }

        /// <summary>
        /// Orders by attempt count, fewest first, then by id, so the order is explicit and stable.
        /// </summary>
        internal static IOrderedEnumerable<KeyValuePair<string, int>> OrderPendingIds(IReadOnlyDictionary<string, int> pending)
        {
            // The ordinal tie-break gives a fixed order regardless of culture, which both batching
            // and ceiling trimming rely on.
            return pending.OrderBy(kvp => kvp.Value).ThenBy(kvp => kvp.Key, StringComparer.Ordinal);
        }

        /// <summary>
        /// A null input gives the default set. Example: " A , ,b" gives {A, b}, compared
        /// case-insensitively.
        /// </summary>
        internal static HashSet<string> ParseExcludedCallSources(string? raw)
        {
            var value = raw ?? DefaultExcludedCallSourcesValue;
            return value
                .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
        }

        internal static Dictionary<string, string> ParseStatusMap(string? raw, ILogger? logger = null)
        {
            // A blank variable is parsed from the default JSON rather than taken from the
            // dictionary.
            var json = string.IsNullOrWhiteSpace(raw) ? DefaultStatusMapJson : raw;
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var rejected = new List<string>();

            try
            {
                var parsed = JObject.Parse(json);
                foreach (var property in parsed.Properties())
                {
                    // Entries whose value is not a non-blank JSON string are skipped silently,
                    // unlike unsupported targets, which are logged.
                    var target = property.Value.Type == JTokenType.String
                        ? property.Value.Value<string>()
                        : null;
                    if (string.IsNullOrWhiteSpace(target))
                    {
                        continue;
                    }

                    // Codes are upper-cased and targets lower-cased. Example:
                    // {"dis":"Dispatched","X":"onscene"} keeps DIS mapped to dispatched and logs
                    // X=onscene as rejected.
                    var code = property.Name.Trim().ToUpperInvariant();
                    var normalizedTarget = target.Trim().ToLowerInvariant();
                    if (!SupportedStatusMapTargets.Contains(normalizedTarget))
                    {
                        rejected.Add($"{code}={normalizedTarget}");
                        continue;
                    }

                    result[code] = normalizedTarget;
                }
            }
            catch (Exception ex)
            {
                // Malformed JSON, or JSON that is not an object, falls back to the whole default
                // map.
                logger?.Warning(ex, "I3 Verticals InterOp invalid status_map JSON; using default mapping");
                return new Dictionary<string, string>(DefaultStatusMap, StringComparer.OrdinalIgnoreCase);
            }

            if (rejected.Count > 0)
            {
                logger?.Warning("I3 Verticals InterOp status_map rejected unsupported target(s): {Rejected}", string.Join(",", rejected));
            }

            // An object that produced no valid pair also falls back, so the map used for pivoting
            // is never empty.
            if (result.Count == 0)
            {
                return new Dictionary<string, string>(DefaultStatusMap, StringComparer.OrdinalIgnoreCase);
            }

            return result;
        }

        /// <summary>
        /// Groups rows by trimmed incident and unit id. The tuple key compares ordinally, so unit
        /// ids differing only in case become separate responders. Rows with a blank incident or
        /// unit id are ignored entirely.
        /// </summary>
        internal static List<CADIncidentResponder> PivotResponderStatusRows(IEnumerable<UnitTimeRow> rows, IReadOnlyDictionary<string, string> statusMap, out HashSet<string> unmappedStatusCodes)
        {
            var unmapped = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var responders = new List<CADIncidentResponder>();

            var grouped = rows
                .Where(r => !string.IsNullOrWhiteSpace(r.CfsId) && !string.IsNullOrWhiteSpace(r.UnitId))
                .GroupBy(r => (CfsId: r.CfsId!.Trim(), UnitId: r.UnitId!.Trim()));

            foreach (var group in grouped)
            {
                // A responder is added even when none of its rows map, leaving all four timestamps
                // null.
                var responder = new CADIncidentResponder
                {
                    IncidentId = group.Key.CfsId,
                    UnitName = group.Key.UnitId,
                };

                foreach (var row in group)
                {
                    // A timeless row is skipped before its code is checked, so its code never
                    // counts as unmapped.
                    if (row.StatusTime == null)
                    {
                        continue;
                    }

                    var statusTime = row.StatusTime.Value;
                    var code = row.Status?.Trim().ToUpperInvariant();
                    if (string.IsNullOrEmpty(code) || !statusMap.TryGetValue(code, out var field))
                    {
                        if (!string.IsNullOrEmpty(code))
                        {
                            unmapped.Add(code);
                        }

                        continue;
                    }

                    // The earliest time wins for dispatched, enroute and arrived, and the latest
                    // wins for cleared. Example: DIS at 10:00 and 10:05 gives 10:00; CLR at 10:30
                    // and 10:45 gives 10:45.
                    switch (field)
                    {
                        case "dispatched":
                            if (responder.DispatchedAt == null || statusTime < responder.DispatchedAt.Value)
                            {
                                responder.DispatchedAt = statusTime;
                            }

                            break;
                        case "enroute":
                            if (responder.EnrouteAt == null || statusTime < responder.EnrouteAt.Value)
                            {
                                responder.EnrouteAt = statusTime;
                            }

                            break;
                        case "arrived":
                            if (responder.ArrivedAt == null || statusTime < responder.ArrivedAt.Value)
                            {
                                responder.ArrivedAt = statusTime;
                            }

                            break;
                        case "cleared":
                            if (responder.ClearedAt == null || statusTime > responder.ClearedAt.Value)
                            {
                                responder.ClearedAt = statusTime;
                            }

                            break;
                    }
                }

                responders.Add(responder);
            }

            unmappedStatusCodes = unmapped;
            return responders;
        }

        /// <summary>
        /// Per incident, each row contributes its Description, or its Code when the description is
        /// blank. Distinct values are joined with ", ". Example: (A, "Report taken") and (B, blank)
        /// give "Report taken, B". Incidents whose rows have neither value get no entry.
        /// </summary>
        internal static Dictionary<string, string> JoinDispositions(IEnumerable<DispositionRow> rows)
        {
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            var grouped = rows
                .Where(r => !string.IsNullOrWhiteSpace(r.CfsId))
                .GroupBy(r => r.CfsId!.Trim(), StringComparer.OrdinalIgnoreCase);

            foreach (var group in grouped)
            {
                var values = group
                    .Select(r => TrimToNull(r.Description) ?? TrimToNull(r.Code))
                    .Where(v => v != null)
                    .Select(v => v!)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();

                if (values.Count > 0)
                {
                    result[group.Key] = string.Join(", ", values);
                }
            }

            return result;
        }

        /// <summary>
        /// Only rows with Primary equal to 1 and a non-blank id and description count. If an
        /// incident has several such rows, the last one read wins.
        /// </summary>
        internal static Dictionary<string, string> ResolvePrimaryIncidentTypes(IEnumerable<CallCodeRow> rows)
        {
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            foreach (var row in rows)
            {
                if (row.Primary != 1)
                {
                    continue;
                }

                var cfsId = TrimToNull(row.CfsId);
                var description = TrimToNull(row.Description);
                if (cfsId == null || description == null)
                {
                    continue;
                }

                result[cfsId] = description;
            }

            return result;
        }

        /// <summary>
        /// IncidentType here comes from Call_Code and may later be replaced by the primary
        /// call-code description. Date columns pass through unchanged in source-local time.
        /// </summary>
        internal static CADIncidentRecord MapIncident(IncidentRow row)
        {
            return new CADIncidentRecord
            {
                SysId = TrimToNull(row.SysId),
                Number = NormalizeCallNumber(row.Number),
                CaseNumber = TrimToNull(row.CaseNumber),
                IncidentType = TrimToNull(row.IncidentType),
                LocationName = TrimToNull(row.LocationName),
                StreetNumber = TrimToNull(row.StreetNumber),
                StreetName = TrimToNull(row.StreetName),
                Apartment = TrimToNull(row.Apartment),
                City = TrimToNull(row.City),
                Subdivision = TrimToNull(row.Subdivision),
                CrossStreet1 = TrimToNull(row.CrossStreet1),
                CrossStreet2 = TrimToNull(row.CrossStreet2),
                Latitude = TrimToNull(row.Latitude),
                Longitude = TrimToNull(row.Longitude),
                Priority = TrimToNull(row.Priority),
                CallTakerName = TrimToNull(row.CallTakerName),
                CallSource = TrimToNull(row.CallSource),
                CallerName = TrimToNull(row.CallerName),
                CallerNumber = TrimToNull(row.CallerNumber),
                ResponseArea = TrimToNull(row.ResponseArea),
                IncidentDate = row.IncidentDate,
                CallReceivedTime = row.CallReceivedTime,
                DispatchQueueAt = row.DispatchQueueAt,
                ClosedAt = row.ClosedAt,
                AgencyType = ResolveAgencyType(row.InvolvesLaw, row.InvolvesFir, row.InvolvesEms),
            };
        }

        /// <summary>
        /// Flags are joined in a fixed LAW, FIRE, EMS order. Example: law and EMS give "LAW/EMS". A
        /// null or false flag adds nothing, and no flags at all gives null.
        /// </summary>
        internal static string? ResolveAgencyType(bool? involvesLaw, bool? involvesFir, bool? involvesEms)
        {
            var types = new List<string>();
            if (involvesLaw == true)
            {
                types.Add("LAW");
            }

            if (involvesFir == true)
            {
                types.Add("FIRE");
            }

            if (involvesEms == true)
            {
                types.Add("EMS");
            }

            return types.Count > 0 ? string.Join("/", types) : null;
        }

        /// <summary>
        /// Example: 2500 ids with size 1000 give chunks of 1000, 1000 and 500, and an empty list
        /// gives no chunks. chunkSize must be positive; with zero, the offset would never advance.
        /// </summary>
        internal static List<List<string>> ChunkIds(IReadOnlyList<string> ids, int chunkSize)
        {
            var chunks = new List<List<string>>();
            for (var offset = 0; offset < ids.Count; offset += chunkSize)
            {
                chunks.Add(ids.Skip(offset).Take(chunkSize).ToList());
            }

            return chunks;
        }

        /// <summary>
        /// Sets the cursor from upload outcomes for window incidents only. Failed retries are
        /// tracked by the pending set and do not hold the cursor back.
        /// </summary>
        internal static void ApplyCursorAfterUpload(
            ConnectorRunResults results,
            IReadOnlyDictionary<string, CADIncidentRecord> incidents,
            IReadOnlyDictionary<string, object> lastRunData,
            DateTime windowStart,
            DateTime windowEnd,
            IReadOnlySet<string> windowSysIds)
        {
            var hasFailures = results.ProcessedRecords.Any(r =>
                r.Status == ConnectorProcessedRecord.RecordStatus.FAILURE &&
                r.Id != null &&
                windowSysIds.Contains(r.Id));

            if (hasFailures)
            {
                // A failed window incident keeps the prior cursor, or windowStart on a first run,
                // so the whole window is read again. Incidents that were saved are then read and
                // uploaded again.
                var prior = lastRunData.TryGetValue(LastClearedKey, out var stored) && stored is DateTime priorCursor
                    ? priorCursor
                    : windowStart;
                results.Data[LastClearedKey] = prior;
                return;
            }

            // When nothing was processed at all despite incidents being present, the cursor moves
            // to windowEnd.
            if (results.ProcessedRecords.Count == 0 && incidents.Count > 0)
            {
                results.Data[LastClearedKey] = windowEnd;
                return;
            }

            // Example: window incidents saved with ClosedAt 10:12 and 10:40 set the cursor to
            // 10:40, and the inclusive query reads 10:40 again next run. If no window incident was
            // saved, the cursor becomes windowEnd.
            var maxSavedClosedAt = results.ProcessedRecords
                .Where(r => r.Status == ConnectorProcessedRecord.RecordStatus.SUCCESS && r.Id != null && windowSysIds.Contains(r.Id))
                .Select(r => incidents.TryGetValue(r.Id!, out var incident) ? incident.ClosedAt : null)
                .Where(closedAt => closedAt.HasValue)
                .Select(closedAt => closedAt!.Value)
                .DefaultIfEmpty(windowEnd)
                .Max();

            results.Data[LastClearedKey] = maxSavedClosedAt;
        }

        /// <summary>
        /// Copies every prior key, including the cursor and the pending set, so an early return
        /// loses neither.
        /// </summary>
        internal static ConnectorRunResults PreserveRunData(IReadOnlyDictionary<string, object> lastRunData)
        {
            var results = new ConnectorRunResults();
            foreach (var (key, value) in lastRunData)
            {
                results.Data[key] = value;
            }

            return results;
        }

        /// <summary>
        /// Carries forward prior run data, stamping the window start as the cursor when none exists yet.
        /// </summary>
        internal static ConnectorRunResults PreserveRunDataWithBoundary(IReadOnlyDictionary<string, object> lastRunData, DateTime windowStart)
        {
            // An existing cursor always wins; windowStart fills in only when there is none.
            var results = PreserveRunData(lastRunData);
            if (!results.Data.ContainsKey(LastClearedKey))
            {
                results.Data[LastClearedKey] = windowStart;
            }

            return results;
        }

        /// <summary>
        /// Used wherever a run must be retried in full. The cursor is held, the run is flagged
        /// incomplete, and the reconciled pending set is saved.
        /// </summary>
        internal static ConnectorRunResults AbortBeforeUpload(IReadOnlyDictionary<string, object> lastRunData, DateTime windowStart, IReadOnlyDictionary<string, int> reconciledPendingIds)
        {
            var results = PreserveRunDataWithBoundary(lastRunData, windowStart);
            results.RunIncomplete = true;

            // Persist the reconciled pending set as-is; an abort adds no attempts.
            ApplyPendingIds(results, reconciledPendingIds);

            return results;
        }

        /// <summary>
        /// Whitespace-only and null both become null; anything else is trimmed.
        /// </summary>
        internal static string? TrimToNull(string? value)
        {
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }

        /// <summary>
        /// Normalises the vendor call number, treating known non-identifier strings as null so ingest
        /// neither stores nor logs them. 'CANCELLED' is a sentinel, never a genuine call number.
        /// </summary>
        internal static string? NormalizeCallNumber(string? value)
        {
            // Trimming happens before the sentinel check, so " cancelled " also becomes null.
            var result = TrimToNull(value);
            return result != null && CallNumberSentinels.Contains(result) ? null : result;
        }

        /// <summary>
        /// Nothing is logged for a child type that was neither attempted nor marked failed.
        /// </summary>
        internal static void LogChildRowCounts(ILogger logger, string kind, ChildRowCounts counts)
        {
            if (!counts.Attempted && !counts.QueryFailed)
            {
                return;
            }

            logger.Information("I3 Verticals InterOp {ChildKind} rows: returned={Returned}, applied={Applied}, unmatched={Unmatched}, query_failed={QueryFailed}",
                kind, counts.Returned, counts.Applied, counts.Unmatched, counts.QueryFailed);
        }

        /// <summary>
        /// Dapper maps columns onto these properties by alias name, so renaming one means renaming
        /// the matching alias in IncidentSelect.
        /// </summary>
        internal sealed class IncidentRow
        {
            public string? SysId { get; set; }

            public string? Number { get; set; }

            public string? CaseNumber { get; set; }

            public string? IncidentType { get; set; }

            public string? LocationName { get; set; }

            public string? StreetNumber { get; set; }

            public string? StreetName { get; set; }

            public string? Apartment { get; set; }

            public string? City { get; set; }

            public string? Subdivision { get; set; }

            public string? CrossStreet1 { get; set; }

            public string? CrossStreet2 { get; set; }

            public string? Latitude { get; set; }

            public string? Longitude { get; set; }

            public string? Priority { get; set; }

            public string? CallTakerName { get; set; }

            public string? CallSource { get; set; }

            public string? CallerName { get; set; }

            public string? CallerNumber { get; set; }

            public string? ResponseArea { get; set; }

            public DateTime? IncidentDate { get; set; }

            public DateTime? CallReceivedTime { get; set; }

            public DateTime? DispatchQueueAt { get; set; }

            public DateTime? ClosedAt { get; set; }

            /// <summary>
            /// Nullable, so a NULL flag in the source maps without error. ResolveAgencyType counts
            /// only a true value.
            /// </summary>
            public bool? InvolvesLaw { get; set; }

            public bool? InvolvesFir { get; set; }

            public bool? InvolvesEms { get; set; }
        }

        /// <summary>
        /// One unit status change from ResponderStatusQuery; CfsId is the incident id cast to text.
        /// </summary>
        internal sealed class UnitTimeRow
        {
            public string? CfsId { get; set; }

            public string? UnitId { get; set; }

            public string? Status { get; set; }

            public DateTime? StatusTime { get; set; }
        }

        /// <summary>
        /// Raw disposition row; JoinDispositions does the trimming and merging.
        /// </summary>
        internal sealed class DispositionRow
        {
            public string? CfsId { get; set; }

            public string? Code { get; set; }

            public string? Description { get; set; }
        }

        internal sealed class CallCodeRow
        {
            public string? CfsId { get; set; }

            /// <summary>
            /// Nullable, so a NULL flag maps without error; only 1 marks the primary call code.
            /// </summary>
            public int? Primary { get; set; }

            public string? Description { get; set; }
        }
    }
}
