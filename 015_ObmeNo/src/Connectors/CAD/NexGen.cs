/*
 * Pulls closed incidents from a NexGen SQL Server database through four stored procedures and
 * uploads them as CAD incident records. Between runs it keeps a delivery cursor and retry state in
 * the job's run data. DoWork resolves a query window and calls the incidents procedure.
 * SelectClosedIncidents keeps rows that are closed and past the cursor, and remembers open or
 * unparsable rows as held incidents. Notes, responders and status changes are then joined onto the
 * kept incidents by incident id before DoPlainUpload. After the upload,
 * UpdateRetryStateAfterUpload and the scan-floor helpers rewrite the cursor, the held maps and the
 * ids already delivered at the cursor instant. A backfill mode instead queries a fixed UTC range
 * and gives back the previous run data unchanged.
 */
using Dapper;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using Quartz;
using Quartz.Util;
using Serilog;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using ObmeNo.Connectors.CAD;
using ObmeNo.Core;
using ObmeNo.Core.Jobs;
using ObmeNo.Core.Utils;
using ObmeNo.Models.CAD;
using ObmeNo.Models.Data;

namespace ObmeNo.Connectors.CAD
{
    // Settings are read from the merged job data map. DisallowConcurrentExecution stops Quartz
    // from running two instances of this job at the same time, so each run reads the cursor and
    // held state written by the run before it.
    [ConnectorVariable("db.host", false, typeof(string), "Host")]
    [ConnectorVariable("db.integratedsecurity", false, typeof(bool), "Use Integrated Security")]
    [ConnectorVariable("db.user", false, typeof(string), "Username")]
    [ConnectorVariable("db.password", true, typeof(string), "Password")]
    [ConnectorVariable("db.database", false, typeof(string), "Database")]
    [ConnectorVariable("hours_back", false, typeof(int), "Initial lookback window in hours (default: 2)", DefaultValue = "2", Scope = VariableScope.Both)]
    [ConnectorVariable("held_retry_hours", false, typeof(int), "Maximum held incident retry window in hours (default: 48, max: 168)", DefaultValue = "48", Scope = VariableScope.Both)]
    [ConnectorVariable("use_utc", false, typeof(bool), "Source procedure timestamps are UTC (disable for agent local time)", DefaultValue = "true", Scope = VariableScope.Both)]
    [ConnectorVariable("command_timeout", false, typeof(int), "SQL command timeout in seconds (leave blank for default 30s)", Scope = VariableScope.Both)]
    [ConnectorVariable("backfill.enabled", false, typeof(bool), "Enable a fixed UTC date/time backfill instead of rolling polling", DefaultValue = "false", Scope = VariableScope.Both)]
    [ConnectorVariable("backfill.begin", false, typeof(string), "Backfill start (UTC, yyyy-MM-dd HH:mm)", Scope = VariableScope.Both)]
    [VisibleIf("backfill.begin", "backfill.enabled", "true")]
    [ConnectorVariable("backfill.end", false, typeof(string), "Backfill end (UTC, yyyy-MM-dd HH:mm)", Scope = VariableScope.Both)]
    [VisibleIf("backfill.end", "backfill.enabled", "true")]
    [Connector("1.1.1", "NEXGEN")]
    [DisallowConcurrentExecution]
    public class NexGen : CADConnectorJob
    {
        // Supplies the current UTC instant for cursors, lookbacks and retry expiry, and the local
        // zone used when use_utc is false.
        private readonly TimeProvider _timeProvider;
        // Each procedure is called with a single @last_refresh parameter built by
        // BuildProcedureCommand.
        internal const string IncidentsProcedure = "sollevia.Incidents";
        internal const string NotesProcedure = "sollevia.Notes";
        internal const string RespondersProcedure = "sollevia.Responders";
        internal const string ResponderStatusChangesProcedure = "sollevia.Responders_Status_Changes";

        // held_retry_hours must lie in 1..MaxHeldRetryHours; any other value falls back to
        // DefaultHeldRetryHours.
        private const int DefaultHoursBack = 2;
        private const int DefaultHeldRetryHours = 48;
        private const int MaxHeldRetryHours = 168;
        private const string BackfillEnabledKey = "backfill.enabled";
        private const string BackfillBeginKey = "backfill.begin";
        private const string BackfillEndKey = "backfill.end";
        // Held incidents map an incident id to the earliest UTC time a retry query must reach back
        // to. Discovery maps the same ids to when they were first seen, and expiry is measured
        // from that time.
        internal const string HeldIncidentsKey = "NEXGEN_HELD_INCIDENTS";
        internal const string HeldIncidentDiscoveryKey = "NEXGEN_HELD_INCIDENT_DISCOVERY";
        // Ids already delivered at the exact cursor instant, so rows closed at the cursor are not
        // sent twice.
        internal const string CursorIncidentIdsKey = "NEXGEN_CURSOR_INCIDENT_IDS";
        // The scan floor raises the default held-retry start above the delivery cursor until the
        // cursor catches up with it. The pending floor holds a newer floor that is promoted only
        // after a fully handled delivery batch.
        internal const string ScanFloorKey = "NEXGEN_SCAN_FLOOR";
        internal const string PendingScanFloorKey = "NEXGEN_PENDING_SCAN_FLOOR";
        // Ids whose held retries expired. While a pending floor is saved they are not held again
        // when they show up open or unparsable.
        internal const string DeferredExpiredIncidentIdsKey = "NEXGEN_DEFERRED_EXPIRED_INCIDENT_IDS";

        // Without a timeProvider, the system clock and the system local zone are used.
        public NexGen(IHttpClientFactory httpClientFactory, ILogger logger, AppConnectService appConnectService, Func<AppDBContext> dbContextFactory, TimeProvider? timeProvider = null) 
            : base(httpClientFactory, dbContextFactory, appConnectService, logger) 
        {
            _timeProvider = timeProvider ?? TimeProvider.System;
        }

        // Runs one rolling poll or backfill pass and returns the run data for the next run. Held
        // state and expiry are settled before the window is resolved, because the held retry times
        // set the query start. The supplementary procedures run only when at least one incident is
        // deliverable. Retry state is rewritten only after the upload reports which records
        // succeeded.
        public override async Task<ConnectorRunResults> DoWork(IJobExecutionContext context, Dictionary<string, object> lastRunData)
        {
            Logger.Information("Running NexGen connector");
            // With incomplete SQL settings, the previous run data is handed back so the cursor and
            // held state survive.
            if (!SQLUtils.CheckSQLConfiguration(Logger, context))
            {
                return ConnectorRunResults.IncompletePreservingState(lastRunData);
            }

            // Backfill starts with empty held and discovery maps, so a fixed-range pass neither
            // retries nor expires held incidents.
            var isBackfill = QuartzUtils.IsConnectorParameterTrue(context, BackfillEnabledKey);
            var nowUtc = _timeProvider.GetUtcNow().UtcDateTime;
            var heldIncidents = isBackfill ? new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase) : LoadHeldIncidents(lastRunData);
            var heldDiscovery = isBackfill ? new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase) : LoadIncidentDates(lastRunData, HeldIncidentDiscoveryKey);
            // Discovery times for ids that are no longer held are dropped. Held ids without a
            // discovery time get the current time, so their expiry is counted from this run.
            foreach (var stale in heldDiscovery.Keys.Where(id => !heldIncidents.ContainsKey(id)).ToList())
            {
                heldDiscovery.Remove(stale);
            }
            foreach (var incidentId in heldIncidents.Keys)
            {
                heldDiscovery.TryAdd(incidentId, nowUtc);
            }
            IReadOnlyList<string> expiredIncidents = [];
            // The pending floor and the deferred ids belong together. The deferred ids are loaded
            // only while a pending floor is saved; otherwise the set starts empty.
            var pendingScanFloor = isBackfill ? null : GetStateTimestamp(lastRunData, PendingScanFloorKey);
            var deferredExpiredIncidentIds = !isBackfill && pendingScanFloor.HasValue
                ? LoadIncidentIds(lastRunData, DeferredExpiredIncidentIdsKey)
                : new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Backfill has no held state to expire, so the default hours serve only as the
            // earliest retry bound passed to selection.
            var heldRetryHours = isBackfill ? DefaultHeldRetryHours : GetHeldRetryHours(context);
            if (!isBackfill)
            {
                // Held ids first seen more than heldRetryHours ago expire. They join the deferred
                // set so that selection will not hold them again in this run.
                expiredIncidents = FindExpiredHeldIncidentIds(heldDiscovery, nowUtc, heldRetryHours);
                deferredExpiredIncidentIds.UnionWith(expiredIncidents);
                if (expiredIncidents.Count > 0)
                {
                    // The pending floor only moves later. With now at 12:00 and 48 hours, the
                    // floor is 12:00 two days earlier, and it replaces any earlier pending floor.
                    var floor = nowUtc.AddHours(-heldRetryHours);
                    if (pendingScanFloor is not { } currentFloor || currentFloor < floor)
                    {
                        pendingScanFloor = floor;
                    }
                }
                foreach (var incidentId in expiredIncidents)
                {
                    Logger.Warning(
                        "NexGen stopped historical retries for held incident {IncidentId} after {HeldRetryHours} hours; normal polling can still rediscover it if the source timestamp advances",
                        incidentId,
                        heldRetryHours);
                }
            }
            // Only backfill yields null, when its begin or end is missing, unparsable or reversed.
            // The run then fails instead of polling.
            var queryWindow = ResolveQueryWindow(context, lastRunData, heldIncidents, isBackfill) ?? throw new InvalidOperationException(
                $"NexGen backfill requires valid {BackfillBeginKey} and {BackfillEndKey} UTC timestamps.");
            // Timestamps from every procedure are read in this zone and converted to UTC. The
            // query parameter is converted back into it.
            var sourceTimeZone = ResolveSourceTimeZone(context, _timeProvider.LocalTimeZone);
            var commandTimeout = GetCommandTimeout(context);
            Logger.Information(
                "NexGen {QueryMode} query from {Begin} through {End}; command timeout {CommandTimeout}",
                queryWindow.IsBackfill ? "backfill" : "rolling",
                queryWindow.Begin,
                queryWindow.End?.ToString("O") ?? "open",
                commandTimeout?.ToString() ?? "default");
            Logger.Information("NexGen source timezone {SourceTimeZone}; query bounds, cursor and output are normalized through UTC", sourceTimeZone.Id);

            try
            {
                // Backfill uses an empty set so that ids delivered at the rolling cursor are not
                // skipped inside the fixed range.
                var cursorIncidentIds = queryWindow.IsBackfill ? new HashSet<string>(StringComparer.OrdinalIgnoreCase) : LoadIncidentIds(lastRunData, CursorIncidentIdsKey);
                // A single connection serves all four procedures and is disposed when the method
                // exits.
                await using var connection = OpenConnection(context);
                // queryWindow.Begin can reach back before the delivery cursor to cover held
                // incidents. Selection below decides which of the returned rows are delivered.
                var incidentRows = await QueryProcedure<IncidentRow>(connection, IncidentsProcedure, queryWindow.Begin, commandTimeout, sourceTimeZone);
                // Passing now minus heldRetryHours as the earliest bound keeps a newly held
                // incident from reaching back beyond the retry window. Open, unparsable and
                // deferred-ambiguous rows are added to heldIncidents and heldDiscovery as a side
                // effect.
                var incidents = SelectClosedIncidents(
                    incidentRows,
                    queryWindow.HeldRetryBegin,
                    queryWindow.DeliveryBegin,
                    queryWindow.End,
                    nowUtc,
                    nowUtc.AddHours(-heldRetryHours),
                    heldIncidents,
                    heldDiscovery,
                    cursorIncidentIds,
                    deferredExpiredIncidentIds,
                    out var closedHeldIncidentIds,
                    out var unclosedRows,
                    out var invalidClosedTimes,
                    sourceTimeZone);
                // With nothing to deliver, the prior run data is kept, so the cursor does not
                // move. In rolling mode the updated held state is written over it.
                if (incidents.Count == 0)
                {
                    Logger.Information("NexGen has no safely deliverable incidents in this query window");
                    var emptyResults = PreserveRunData(lastRunData);
                    if (!queryWindow.IsBackfill)
                    {
                        // Expired ids are retired here because no upload runs. The pending floor
                        // and the deferred ids are saved for a later run to promote.
                        RetireExpiredHeldIncidents(heldIncidents, heldDiscovery, expiredIncidents);
                        PersistRetryState(emptyResults.Data, heldIncidents, heldDiscovery, cursorIncidentIds);
                        PersistPendingScanFloor(emptyResults.Data, pendingScanFloor);
                        PersistIncidentIds(emptyResults.Data, DeferredExpiredIncidentIdsKey, deferredExpiredIncidentIds);
                    }
                    return emptyResults;
                }

                // These procedures use the same begin as the incidents query. Rows for incidents
                // outside the selected set are skipped while attaching.
                var noteRows = await QueryProcedure<NoteRow>(connection, NotesProcedure, queryWindow.Begin, commandTimeout, sourceTimeZone);
                var responderRows = await QueryProcedure<ResponderRow>(connection, RespondersProcedure, queryWindow.Begin, commandTimeout, sourceTimeZone);
                var statusRows = await QueryProcedure<StatusChangeRow>(connection, ResponderStatusChangesProcedure, queryWindow.Begin, commandTimeout, sourceTimeZone);
                // Responders must be attached before status changes, which look responders up by
                // unit and may create new ones.
                AttachNotes(incidents, noteRows, sourceTimeZone);
                AttachResponders(incidents, responderRows, sourceTimeZone);
                AttachStatusChanges(incidents, statusRows, sourceTimeZone);
                // Incidents whose call position is missing from a non-empty inclusion list are
                // counted as handled in the retry bookkeeping, like successful uploads, so they
                // neither stay held nor block the batch check. An empty list excludes nothing.
                var includedPositions = Core.PositionInclusionFilter.FromJobData(context.MergedJobDataMap);
                var positionFilteredIncidentIds = includedPositions.Count == 0
                    ? new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                    : incidents.Values
                        .Where(incident => !Core.PositionInclusionFilter.ShouldInclude(incident.CallPosition, includedPositions))
                        .Select(incident => incident.SysId)
                        .ToHashSet(StringComparer.OrdinalIgnoreCase);
                // The steps below read the new cursor from results.Data under
                // LastClosedTimeQueried, and fall back to the prior cursor when it is absent.
                var results = await DoPlainUpload(incidents.Values, lastRunData);
                if (queryWindow.IsBackfill)
                {
                    // Backfill replaces whatever state the upload produced with the previous run
                    // data, so the rolling cursor and held state are unchanged when polling
                    // resumes.
                    RestoreRunData(results, lastRunData);
                    Logger.Information(
                        "NexGen backfill pass processed {Count} incident(s); disable {BackfillEnabledKey} to resume rolling polling",
                        incidents.Count,
                        BackfillEnabledKey);
                }
                else
                {
                    // Rolling mode rewrites the cursor, the held maps and the cursor ids from the
                    // upload outcome.
                    UpdateRetryStateAfterUpload(
                        results,
                        incidents,
                        heldIncidents,
                        heldDiscovery,
                        closedHeldIncidentIds,
                        expiredIncidents,
                        cursorIncidentIds,
                        positionFilteredIncidentIds,
                        queryWindow.DeliveryBegin,
                        sourceTimeZone);
                    // The saved scan floor is carried into the new data, and removed once the
                    // delivery cursor has reached it.
                    ApplyPendingScanFloor(results.Data, GetStateTimestamp(lastRunData, ScanFloorKey));
                    PersistPendingScanFloor(results.Data, pendingScanFloor);
                    PersistIncidentIds(results.Data, DeferredExpiredIncidentIdsKey, deferredExpiredIncidentIds);
                    // A pending floor is promoted only after a fully handled batch has moved the
                    // cursor to or past it. Promotion raises the scan floor if needed; because the
                    // cursor has already reached the pending floor, the scan floor is dropped
                    // unless a later saved floor is still ahead. The deferred ids are then
                    // released.
                    if (WasDeliveryBatchHandled(results, queryWindow.DeliveryBegin, incidents.Count, positionFilteredIncidentIds.Count)
                        && pendingScanFloor.HasValue
                        && GetStateTimestamp(results.Data, LastClosedTimeQueried) is { } finalCursor
                        && finalCursor >= pendingScanFloor.Value)
                    {
                        ApplyPendingScanFloor(results.Data, pendingScanFloor);
                        results.Data.Remove(PendingScanFloorKey);
                        results.Data.Remove(DeferredExpiredIncidentIdsKey);
                    }
                }
                return results;
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown without the error log.
                throw;
            }
            catch (Exception ex)
            {
                // Other failures are logged with the query window and rethrown.
                Logger.Error(
                    ex,
                    "Failed to query NexGen stored procedures from {Begin} through {End}",
                    queryWindow.Begin,
                    queryWindow.End?.ToString("O") ?? "open");
                throw;
            }
        }

        // Filters incident rows into the records to deliver, keyed case-insensitively by SysId.
        // retryBegin and earliestHeldRetryBegin bound the retry time stored for newly held ids.
        // deliveryBegin, end and cursorIncidentIds decide which closed rows pass the cursor. Ids
        // in suppressedHeldIncidentIds are never newly held. Already held ids skip the cursor
        // check once they are closed, and are reported in closedHeldIncidentIds. The held maps are
        // changed in place.
        internal Dictionary<string, CADIncidentRecord> SelectClosedIncidents(
            IEnumerable<IncidentRow> rows,
            DateTime retryBegin,
            DateTime deliveryBegin,
            DateTime? end,
            DateTime observedAt,
            DateTime earliestHeldRetryBegin,
            IDictionary<string, DateTime> heldIncidents,
            IDictionary<string, DateTime> heldDiscovery,
            ISet<string> cursorIncidentIds,
            ISet<string> suppressedHeldIncidentIds,
            out HashSet<string> closedHeldIncidentIds,
            out int unclosedRows,
            out int invalidClosedTimes,
            TimeZoneInfo? sourceTimeZone = null)
        {
            var incidents = new Dictionary<string, CADIncidentRecord>(StringComparer.OrdinalIgnoreCase);
            closedHeldIncidentIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int deliveryFiltered = 0;
            int deferredAmbiguousLocalTimes = 0;
            unclosedRows = 0;
            invalidClosedTimes = 0;
            foreach (var row in rows)
            {
                // A blank SysId gives a null id, which cannot be held. If such a row is closed and
                // passes the cursor, it is dropped after mapping.
                var incidentId = TrimToNull(row.SysId);
                // Computed for every row but used only when the row is held.
                var rowRetryBegin = ResolveHeldRetryBegin(
                    row,
                    sourceTimeZone ?? TimeZoneInfo.Utc,
                    retryBegin,
                    earliestHeldRetryBegin,
                    observedAt);
                // An unparsable or impossible close time keeps the incident held, so it is retried
                // instead of the cursor moving past it.
                if (!TryParseTimestamp(row.ClosedAt, sourceTimeZone ?? TimeZoneInfo.Utc, out var closedAt, out var isAmbiguousLocalTime))
                {
                    invalidClosedTimes++;
                    TrackHeldIncident(heldIncidents, heldDiscovery, suppressedHeldIncidentIds, incidentId, rowRetryBegin, observedAt);
                    continue;
                }
                // A null close time means the incident is still open.
                if (closedAt is null)
                {
                    unclosedRows++;
                    TrackHeldIncident(heldIncidents, heldDiscovery, suppressedHeldIncidentIds, incidentId, rowRetryBegin, observedAt);
                    continue;
                }
                // In rolling mode, a close time in the repeated local hour is converted with the
                // standard offset and can land after now. For example, with offsets -4 then -5
                // hours, the first 01:30 is 05:30 UTC but converts to 06:30 UTC. If now is 05:45
                // UTC, the row is held until the clock passes that instant.
                if (!end.HasValue && isAmbiguousLocalTime && closedAt.Value > observedAt)
                {
                    deferredAmbiguousLocalTimes++;
                    TrackHeldIncident(heldIncidents, heldDiscovery, suppressedHeldIncidentIds, incidentId, rowRetryBegin, observedAt);
                    continue;
                }
                // Held ids are delivered once closed, even when their close time is behind the
                // cursor.
                var isHeldIncident = incidentId is not null && heldIncidents.ContainsKey(incidentId);
                if (!isHeldIncident && !IsAfterDeliveryCursor(closedAt.Value, incidentId, deliveryBegin, end, cursorIncidentIds, isAmbiguousLocalTime, sourceTimeZone))
                {
                    deliveryFiltered++;
                    continue;
                }
                // MapIncident parses the row again, so its ClosedAt matches the value checked
                // above.
                var incident = MapIncident(row, sourceTimeZone, Logger);
                if (string.IsNullOrWhiteSpace(incident.SysId))
                {
                    Logger.Warning("Skipping NexGen incident without SysId");
                    continue;
                }
                if (isHeldIncident)
                {
                    closedHeldIncidentIds.Add(incident.SysId);
                }
                // For duplicate SysIds the first row wins. A held id is still marked closed by the
                // duplicate.
                if (!incidents.TryAdd(incident.SysId, incident))
                {
                    Logger.Warning("Skipping duplicate NexGen incident SysId {SysId}", incident.SysId);
                }
            }
            Logger.Information(
                "NexGen incident selection: {UnclosedCount} unclosed, {InvalidClosedTimeCount} invalid close times, {DeferredAmbiguousCount} awaiting the repeated local hour, {OutsideWindowCount} outside the UTC window, {EligibleCount} eligible",
                unclosedRows,
                invalidClosedTimes,
                deferredAmbiguousLocalTimes,
                deliveryFiltered,
                incidents.Count);
            // Rows with unparsable close times are not delivered; they stay held when they have an
            // id.
            if (invalidClosedTimes > 0)
            {
                Logger.Warning("Observed {Count} NexGen incidents with invalid close times; retaining identities with retry boundaries", invalidClosedTimes);
            }
            if (unclosedRows > 0)
            {
                Logger.Information("Observed {Count} open NexGen incidents; retaining identities for rediscovery", unclosedRows);
            }
            if (deliveryFiltered > 0)
            {
                Logger.Information("Filtered {Count} NexGen incident row(s) outside the requested window {Begin} through {End}", deliveryFiltered, deliveryBegin, end?.ToString("O") ?? "open");
            }
            return incidents;
        }

        // Opens a SQL Server connection from the job settings; it can be overridden.
        internal virtual DbConnection OpenConnection(IJobExecutionContext context)
        {
            return SQLUtils.OpenMSSQLConnection(Logger, context);
        }

        // Runs one procedure and buffers all rows into a list, with Dapper mapping columns onto T
        // by name. The log shows the source-local parameter rather than the UTC begin.
        internal virtual async Task<List<T>> QueryProcedure<T>(IDbConnection connection, string procedure, DateTime lastRefresh, int? commandTimeout, TimeZoneInfo sourceTimeZone)
        {
            var command = BuildProcedureCommand(procedure, lastRefresh, commandTimeout, sourceTimeZone);
            Logger.Information("Executing NexGen {ProcedureName} with source @last_refresh {LastRefresh} in {SourceTimeZone}", procedure, ((DynamicParameters)command.Parameters!).Get<DateTime>("last_refresh"), sourceTimeZone.Id);
            var result = (await connection.QueryAsync<T>(command)).ToList();
            Logger.Information("NexGen stored procedure {ProcedureName} returned {Count} rows", procedure, result.Count);
            return result;
        }

        // Converts the UTC begin into the source zone's wall-clock time for @last_refresh.
        internal static CommandDefinition BuildProcedureCommand(string procedure, DateTime beginUtc, int? commandTimeout, TimeZoneInfo sourceTimeZone)
        {
            var sourceLocal = TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(beginUtc, DateTimeKind.Utc), sourceTimeZone);
            // Inside the repeated local hour, the bound is moved back by the difference between
            // the two offsets, so that rows from both occurrences of the hour are returned.
            // Example: offsets -4 and -5 hours turn a local 01:30 into 00:30.
            if (sourceTimeZone.IsAmbiguousTime(sourceLocal))
            {
                var offsets = sourceTimeZone.GetAmbiguousTimeOffsets(sourceLocal);
                sourceLocal -= offsets.Max() - offsets.Min();
            }
            var parameters = new DynamicParameters();
            // Unspecified kind with DateTime2 sends the local wall-clock value without any further
            // conversion.
            parameters.Add("last_refresh", DateTime.SpecifyKind(sourceLocal, DateTimeKind.Unspecified), DbType.DateTime2);
            return new CommandDefinition(
                procedure,
                parameters,
                commandType: CommandType.StoredProcedure,
                commandTimeout: commandTimeout,
                flags: CommandFlags.Buffered);
        }

        // A blank use_utc means UTC. A value that is not a boolean throws instead of guessing a
        // zone. False selects the supplied local zone, or the system local zone when none is
        // given.
        internal static TimeZoneInfo ResolveSourceTimeZone(IJobExecutionContext context, TimeZoneInfo? localTimeZone = null)
        {
            var useUtc = QuartzUtils.TrimmedParam(context, "use_utc");
            if (string.IsNullOrEmpty(useUtc))
            {
                return TimeZoneInfo.Utc;
            }
            if (!ConnectorVariableValue.TryParseBoolean(useUtc, out var booleanValue))
            {
                throw new InvalidOperationException("NexGen use_utc must be true or false.");
            }
            return booleanValue ? TimeZoneInfo.Utc : localTimeZone ?? TimeZoneInfo.Local;
        }

        // Rolling mode starts from the delivery cursor and reaches back to the oldest held retry
        // time. Backfill uses the configured fixed range, and returns null when that range is
        // invalid.
        private QueryWindow? ResolveQueryWindow(IJobExecutionContext context, Dictionary<string, object> lastRunData, IReadOnlyDictionary<string, DateTime> heldIncidents, bool isBackfill)
        {
            if (!isBackfill)
            {
                var deliveryBegin = GetLastRefresh(context, lastRunData);
                var scanFloor = GetStateTimestamp(lastRunData, ScanFloorKey);
                // Example: cursor 10:00 and scan floor 11:00 give a held-retry start of 11:00. An
                // oldest held incident at 07:00 then makes the query begin at 07:00, while
                // delivery still starts after 10:00.
                var heldRetryBegin = scanFloor is { } floor && floor > deliveryBegin ? floor : deliveryBegin;
                var retryBegin = heldRetryBegin;
                if (heldIncidents.Count > 0)
                {
                    var oldestHeldIncident = heldIncidents.Values.Min();
                    if (retryBegin > oldestHeldIncident)
                    {
                        retryBegin = oldestHeldIncident;
                    }
                }
                if (heldIncidents.Count > 0)
                {
                    Logger.Information("NexGen is retrying {HeldCount} held incident(s) from {RetryBegin} while the delivery cursor remains {DeliveryBegin}", heldIncidents.Count, retryBegin, deliveryBegin);
                }
                // Arguments in order: query begin, delivery cursor, default held-retry start, open
                // end, rolling.
                return new QueryWindow(retryBegin, deliveryBegin, heldRetryBegin, null, false);
            }
            var backfillRange = ParseBackfillRange(
                QuartzUtils.TrimmedParam(context, BackfillBeginKey),
                QuartzUtils.TrimmedParam(context, BackfillEndKey));
            if (backfillRange is null)
            {
                Logger.Error("NexGen backfill requires valid {BackfillBeginKey} and {BackfillEndKey} UTC timestamps with the start at or before the end", BackfillBeginKey, BackfillEndKey);
                return null;
            }
            // Backfill uses one begin for query, delivery and retry, with an inclusive end.
            return new QueryWindow(
                backfillRange.Value.Begin,
                backfillRange.Value.Begin,
                backfillRange.Value.Begin,
                backfillRange.Value.End,
                true);
        }

        // Blank uses the default. A non-integer, zero, a negative value or anything above
        // MaxHeldRetryHours logs a warning and also uses the default.
        private int GetHeldRetryHours(IJobExecutionContext context)
        {
            var rawValue = QuartzUtils.TrimmedParam(context, "held_retry_hours");
            if (string.IsNullOrEmpty(rawValue))
            {
                return DefaultHeldRetryHours;
            }
            if (int.TryParse(rawValue, out var hours) && hours > 0 && hours <= MaxHeldRetryHours)
            {
                return hours;
            }
            Logger.Warning("Invalid NexGen held_retry_hours value {Value}; using default {DefaultHeldRetryHours}", rawValue, DefaultHeldRetryHours);
            return DefaultHeldRetryHours;
        }

        // Strings without an offset are read as UTC; strings with an offset are converted, so
        // 12:00+02:00 becomes 10:00 UTC. Equal begin and end are accepted; a begin after the end
        // returns null.
        internal static (DateTime Begin, DateTime End)? ParseBackfillRange(string? beginValue, string? endValue)
        {
            if (!DateTimeOffset.TryParse(beginValue, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var begin)
                || !DateTimeOffset.TryParse(endValue, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var end)
                || begin > end)
            {
                return null;
            }
            return (begin.UtcDateTime, end.UtcDateTime);
        }

        // Builds fresh results that hold a copy of every key and value from the previous run data.
        internal static ConnectorRunResults PreserveRunData(IReadOnlyDictionary<string, object> lastRunData)
        {
            var results = new ConnectorRunResults();
            RestoreRunData(results, lastRunData);
            return results;
        }

        internal static void RestoreRunData(ConnectorRunResults results, IReadOnlyDictionary<string, object> lastRunData)
        {
            // Clearing first drops keys the upload wrote, so only the previous run data remains.
            results.Data.Clear();
            foreach (var (key, value) in lastRunData)
            {
                results.Data[key] = value;
            }
        }

        internal static Dictionary<string, DateTime> LoadHeldIncidents(IReadOnlyDictionary<string, object> data)
            => LoadIncidentDates(data, HeldIncidentsKey);

        // The saved value may be a JObject or a typed dictionary such as the one PersistRetryState
        // writes. Any other type, or a missing key, yields an empty map. JSON null values are
        // skipped.
        internal static Dictionary<string, DateTime> LoadIncidentDates(IReadOnlyDictionary<string, object> data, string key)
        {
            var incidents = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
            if (!data.TryGetValue(key, out var value))
            {
                return incidents;
            }
            if (value is JObject jObject)
            {
                foreach (var property in jObject.Properties())
                {
                    if (property.Value.ToObject<DateTime?>() is { } closedAt)
                    {
                        incidents[property.Name] = closedAt;
                    }
                }
            }
            else if (value is IReadOnlyDictionary<string, DateTime> typed)
            {
                foreach (var item in typed)
                {
                    incidents[item.Key] = item.Value;
                }
            }
            return incidents;
        }

        // Expiry is strict: with a cutoff of now minus 48 hours, an id discovered one minute
        // before the cutoff expires, and one discovered exactly at it does not. The result is
        // sorted for stable logging and persistence.
        internal static IReadOnlyList<string> FindExpiredHeldIncidentIds(
            IReadOnlyDictionary<string, DateTime> heldDiscovery,
            DateTime nowUtc,
            int heldRetryHours)
        {
            var cutoff = nowUtc.AddHours(-heldRetryHours);
            return heldDiscovery
                .Where(pair => pair.Value < cutoff)
                .Select(pair => pair.Key)
                .OrderBy(value => value, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        // Removes each id from both maps so the two stay in step.
        internal static void RetireExpiredHeldIncidents(
            IDictionary<string, DateTime> heldIncidents,
            IDictionary<string, DateTime> heldDiscovery,
            IEnumerable<string> expiredIncidentIds)
        {
            foreach (var incidentId in expiredIncidentIds)
            {
                heldIncidents.Remove(incidentId);
                heldDiscovery.Remove(incidentId);
            }
        }

        // Accepts a DateTime or a DateTimeOffset, the latter converted to UTC. Any other stored
        // type, or a missing key, reads as null.
        internal static DateTime? GetStateTimestamp(IReadOnlyDictionary<string, object> data, string key)
            => data.TryGetValue(key, out var value)
                ? value switch
                {
                    DateTime timestamp => timestamp,
                    DateTimeOffset timestamp => timestamp.UtcDateTime,
                    _ => null
                }
                : null;

        // The scan floor only rises. Once the delivery cursor is at or past it, the floor is
        // removed because it no longer raises the retry start.
        internal static void ApplyPendingScanFloor(
            Dictionary<string, object> data,
            DateTime? pendingScanFloor)
        {
            if (pendingScanFloor is { } pending
                && (GetStateTimestamp(data, ScanFloorKey) is not { } current || current < pending))
            {
                data[ScanFloorKey] = pending;
            }
            if (GetStateTimestamp(data, ScanFloorKey) is { } currentScanFloor
                && GetStateTimestamp(data, LastClosedTimeQueried) is { } currentDeliveryCursor
                && currentDeliveryCursor >= currentScanFloor)
            {
                data.Remove(ScanFloorKey);
            }
        }

        // A null pending floor removes the key, so a floor is not kept after it has been promoted.
        internal static void PersistPendingScanFloor(
            Dictionary<string, object> data,
            DateTime? pendingScanFloor)
        {
            if (pendingScanFloor is { } floor)
            {
                data[PendingScanFloorKey] = floor;
            }
            else
            {
                data.Remove(PendingScanFloorKey);
            }
        }

        // An empty set removes the key. Otherwise the ids are stored as a case-insensitively
        // sorted array, which LoadIncidentIds reads back.
        internal static void PersistIncidentIds(IDictionary<string, object> data, string key, IReadOnlySet<string> incidentIds)
        {
            if (incidentIds.Count == 0)
            {
                data.Remove(key);
                return;
            }
            data[key] = incidentIds.Order(StringComparer.OrdinalIgnoreCase).ToArray();
        }

        // When records were processed, the batch counts as handled only if every one succeeded.
        // With no processed records, it counts as handled if every candidate was excluded by
        // position, or if the cursor moved past priorCursor.
        internal static bool WasDeliveryBatchHandled(
            ConnectorRunResults results,
            DateTime priorCursor,
            int candidateCount,
            int positionFilteredCount)
        {
            if (results.ProcessedRecords.Count > 0)
            {
                return results.ProcessedRecords.All(record => record.Status == ConnectorProcessedRecord.RecordStatus.SUCCESS);
            }
            return candidateCount > 0 && positionFilteredCount == candidateCount
                || GetStateTimestamp(results.Data, LastClosedTimeQueried) is { } finalCursor && finalCursor > priorCursor;
        }

        // Reads a JSON array or any string sequence, such as the array PersistIncidentIds writes.
        // Blank entries are dropped, and other stored types give an empty set.
        internal static HashSet<string> LoadIncidentIds(IReadOnlyDictionary<string, object> data, string key)
        {
            if (!data.TryGetValue(key, out var value))
            {
                return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            }
            IEnumerable<string> values = value switch
            {
                JArray array => array.Values<string>(),
                IEnumerable<string> strings => strings,
                _ => []
            };
            return new HashSet<string>(
                values.Where(candidate => !string.IsNullOrWhiteSpace(candidate))!,
                StringComparer.OrdinalIgnoreCase);
        }

        // Null ids and suppressed ids are never held. Existing entries are not overwritten, so
        // both the first retry start and the first discovery time survive later sightings.
        private static void TrackHeldIncident(
            IDictionary<string, DateTime> heldIncidents,
            IDictionary<string, DateTime> heldDiscovery,
            ISet<string> suppressedHeldIncidentIds,
            string? incidentId,
            DateTime retryBegin,
            DateTime observedAt)
        {
            if (incidentId is null || suppressedHeldIncidentIds.Contains(incidentId))
            {
                return;
            }
            if (!heldIncidents.ContainsKey(incidentId))
            {
                heldIncidents[incidentId] = retryBegin;
            }
            if (!heldDiscovery.ContainsKey(incidentId))
            {
                heldDiscovery[incidentId] = observedAt;
            }
        }

        // The retry start is the incident's creation time when it parses and is not in the future,
        // otherwise the normal start. Either way it is never earlier than earliestRetryBegin.
        // Example: earliest T-48h and normal T-2h; a creation time of T-5h gives T-5h, T-60h gives
        // T-48h, and an unparsable one gives T-2h.
        internal static DateTime ResolveHeldRetryBegin(
            IncidentRow row,
            TimeZoneInfo sourceTimeZone,
            DateTime normalRetryBegin,
            DateTime earliestRetryBegin,
            DateTime observedAt)
        {
            var boundedRetryBegin = normalRetryBegin < earliestRetryBegin ? earliestRetryBegin : normalRetryBegin;
            if (!TryParseTimestamp(row.IncidentDate, sourceTimeZone, out var createdAt)
                || createdAt is not { } createdAtValue
                || createdAtValue > observedAt)
            {
                return boundedRetryBegin;
            }
            return createdAtValue < earliestRetryBegin ? earliestRetryBegin : createdAtValue;
        }

        // With an end, the window is inclusive on both sides. Without one, a row passes if it is
        // after the cursor, or exactly at it and not already delivered. Example: cursor 10:00 with
        // ids {A}; A at 10:00 is rejected, B at 10:00 passes, C at 09:59 is rejected. A row before
        // the cursor still passes when both it and the cursor lie in the repeated local hour of
        // the same date and its id is not yet recorded.
        internal static bool IsAfterDeliveryCursor(
            DateTime closedAt,
            string? incidentId,
            DateTime begin,
            DateTime? end,
            ISet<string> cursorIncidentIds,
            bool isAmbiguousLocalTime = false,
            TimeZoneInfo? sourceTimeZone = null)
            => end.HasValue
                ? closedAt >= begin && closedAt <= end.Value
                : closedAt > begin
                    || closedAt == begin && (incidentId is null || !cursorIncidentIds.Contains(incidentId))
                    || closedAt < begin && isAmbiguousLocalTime
                        && (incidentId is null || !cursorIncidentIds.Contains(incidentId))
                        && sourceTimeZone is not null
                        && TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(begin, DateTimeKind.Utc), sourceTimeZone) is var cursorLocal
                        && TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(closedAt, DateTimeKind.Utc), sourceTimeZone) is var deferredLocal
                        && cursorLocal.Date == deferredLocal.Date
                        && sourceTimeZone.IsAmbiguousTime(cursorLocal)
                        && sourceTimeZone.IsAmbiguousTime(deferredLocal);

        // Empty maps remove their keys. Non-empty maps are copied into new dictionaries before
        // being stored.
        internal static void PersistRetryState(
            IDictionary<string, object> data,
            IReadOnlyDictionary<string, DateTime> heldIncidents,
            IReadOnlyDictionary<string, DateTime> heldDiscovery,
            IReadOnlySet<string> cursorIncidentIds)
        {
            if (heldIncidents.Count == 0)
            {
                data.Remove(HeldIncidentsKey);
            }
            else
            {
                data[HeldIncidentsKey] = heldIncidents.ToDictionary(pair => pair.Key, pair => pair.Value);
            }
            if (heldDiscovery.Count == 0)
            {
                data.Remove(HeldIncidentDiscoveryKey);
            }
            else
            {
                data[HeldIncidentDiscoveryKey] = heldDiscovery.ToDictionary(pair => pair.Key, pair => pair.Value);
            }
            PersistIncidentIds(data, CursorIncidentIdsKey, cursorIncidentIds);
        }

        // Turns the upload outcome into the next run's retry state. Handled ids are the successful
        // uploads plus the ids excluded by position.
        private static void UpdateRetryStateAfterUpload(
            ConnectorRunResults results,
            IReadOnlyDictionary<string, CADIncidentRecord> incidents,
            Dictionary<string, DateTime> heldIncidents,
            Dictionary<string, DateTime> heldDiscovery,
            IReadOnlySet<string> closedHeldIncidentIds,
            IEnumerable<string> expiredHeldIncidentIds,
            HashSet<string> cursorIncidentIds,
            IReadOnlySet<string> positionFilteredIncidentIds,
            DateTime priorCursor,
            TimeZoneInfo sourceTimeZone)
        {
            var processedIds = results.ProcessedRecords
                .Where(record => record.Status == ConnectorProcessedRecord.RecordStatus.SUCCESS && record.Id is not null)
                .Select(record => record.Id!)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            var handledIds = new HashSet<string>(processedIds, StringComparer.OrdinalIgnoreCase);
            handledIds.UnionWith(positionFilteredIncidentIds);
            // The cursor never moves backwards, and it is always written back, even when the
            // upload left no cursor.
            var newCursor = results.Data.TryGetValue(LastClosedTimeQueried, out var cursorValue) && cursorValue is DateTime cursor
                ? cursor
                : priorCursor;
            newCursor = newCursor > priorCursor ? newCursor : priorCursor;
            results.Data[LastClosedTimeQueried] = newCursor;
            var cursorAdvanced = newCursor > priorCursor;

            // A handled held id leaves the held maps. An unhandled one leaves only if the cursor
            // advanced to or past its close time. Example: prior cursor 10:00 and new 10:05; an
            // unhandled held incident closed at 10:03 is released, one closed at 10:07 stays.
            foreach (var id in closedHeldIncidentIds)
            {
                if (!handledIds.Contains(id))
                {
                    if (!cursorAdvanced || incidents[id].ClosedAt is not { } retryClosedAt || retryClosedAt > newCursor)
                    {
                        continue;
                    }
                }
                heldIncidents.Remove(id);
                heldDiscovery.Remove(id);
            }

            // The recorded ids are reset when the cursor advances, except when the old and new
            // cursor share the repeated local hour. In that hour, earlier UTC instants can still
            // reappear as later local times.
            if (cursorAdvanced && !IsInSameAmbiguousLocalHour(priorCursor, newCursor, sourceTimeZone))
            {
                cursorIncidentIds.Clear();
            }
            // Incidents closed exactly at the new cursor are recorded, so the next run's equality
            // check skips them.
            foreach (var incident in incidents.Values.Where(incident =>
                incident.ClosedAt == newCursor && (cursorAdvanced || handledIds.Contains(incident.SysId))))
            {
                cursorIncidentIds.Add(incident.SysId);
            }
            // Handled incidents closed in the same repeated local hour as the cursor are recorded
            // as well, matching the ambiguous-hour exception in IsAfterDeliveryCursor.
            foreach (var incident in incidents.Values)
            {
                if (incident.SysId is { } incidentId
                    && handledIds.Contains(incidentId)
                    && incident.ClosedAt is { } incidentClosedAt
                    && incidentClosedAt <= newCursor
                    && IsInSameAmbiguousLocalHour(incidentClosedAt, newCursor, sourceTimeZone))
                {
                    cursorIncidentIds.Add(incidentId);
                }
            }
            // Held ids closed in this run were settled above, so only the others among the expired
            // ids are retired.
            RetireExpiredHeldIncidents(heldIncidents, heldDiscovery, expiredHeldIncidentIds.Where(incidentId => !closedHeldIncidentIds.Contains(incidentId)));
            PersistRetryState(results.Data, heldIncidents, heldDiscovery, cursorIncidentIds);
        }

        // True only when both instants map to ambiguous local times on the same local date. A zone
        // with no repeated hour, such as UTC, always gives false.
        private static bool IsInSameAmbiguousLocalHour(DateTime firstUtc, DateTime secondUtc, TimeZoneInfo sourceTimeZone)
        {
            var firstLocal = TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(firstUtc, DateTimeKind.Utc), sourceTimeZone);
            var secondLocal = TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(secondUtc, DateTimeKind.Utc), sourceTimeZone);
            return firstLocal.Date == secondLocal.Date
                && sourceTimeZone.IsAmbiguousTime(firstLocal)
                && sourceTimeZone.IsAmbiguousTime(secondLocal);
        }

        // A null close time is outside. The bounds are inclusive, and a null end leaves the window
        // open.
        internal static bool IsInQueryWindow(DateTime? closedAt, DateTime begin, DateTime? end)
            => closedAt.HasValue && closedAt.Value >= begin && (!end.HasValue || closedAt.Value <= end.Value);

        // Returns the saved cursor as UTC. Without one, it returns now minus hours_back.
        internal DateTime GetLastRefresh(IJobExecutionContext context, Dictionary<string, object> lastRunData)
        {
            const int DefaultHoursBackLookback = DefaultHoursBack;
            if (lastRunData.TryGetValue(LastClosedTimeQueried, out var value)
                && value is DateTime lastCursorDateTime)
            {
                Logger.Verbose("Using NexGen cursor {LastRefresh}", lastCursorDateTime);
                return lastCursorDateTime;
            }
            if (lastRunData.TryGetValue(LastClosedTimeQueried, out value)
                && value is DateTimeOffset lastCursorDateTimeOffset)
            {
                Logger.Verbose("Using NexGen cursor {LastRefresh}", lastCursorDateTimeOffset);
                return lastCursorDateTimeOffset.UtcDateTime;
            }

            // Example: at 12:00 UTC, hours_back 3 gives 09:00. A value of 0 or a non-number logs a
            // warning and gives 10:00 from the two-hour default.
            var hoursBack = DefaultHoursBackLookback;
            if (context.MergedJobDataMap.TryGetString("hours_back", out var hoursBackValue)
                && !string.IsNullOrWhiteSpace(hoursBackValue)
                && int.TryParse(hoursBackValue.Trim(), out var parsedHoursBack)
                && parsedHoursBack > 0)
            {
                hoursBack = parsedHoursBack;
            }
            else if (!string.IsNullOrWhiteSpace(hoursBackValue))
            {
                Logger.Warning("Invalid NexGen hours_back value {Value}; using default {Default}", hoursBackValue, DefaultHoursBackLookback);
            }

            var lastRefresh = _timeProvider.GetUtcNow().UtcDateTime.AddHours(-hoursBack);
            Logger.Verbose("No NexGen cursor; using {HoursBack} hour lookback from {LastRefresh}", hoursBack, lastRefresh);
            return lastRefresh;
        }

        // A blank or missing value returns null, which leaves the command timeout at its default.
        // Non-positive or non-numeric values are warned about and also return null.
        private int? GetCommandTimeout(IJobExecutionContext context)
        {
            if (!context.MergedJobDataMap.TryGetString("command_timeout", out var value)
                || string.IsNullOrWhiteSpace(value))
            {
                return null;
            }
            if (int.TryParse(value.Trim(), out var seconds) && seconds > 0)
            {
                return seconds;
            }
            Logger.Warning("Invalid NexGen command_timeout value {Value}; using default timeout", value);
            return null;
        }

        // Blank strings become null, and paired columns fall back in order, the first non-blank
        // one winning. Optional timestamps that fail to parse are logged and left empty. ClosedAt
        // is parsed without a warning because selection has already reported it.
        internal static CADIncidentRecord MapIncident(IncidentRow row, TimeZoneInfo? sourceTimeZone = null, ILogger? logger = null)
        {
            var zone = sourceTimeZone ?? TimeZoneInfo.Utc;
            var incidentId = TrimToNull(row.SysId);
            return new CADIncidentRecord
            {
                SysId = incidentId,
                Number = TrimToNull(row.Number) ?? TrimToNull(row.IncidentNumber),
                CaseNumber = TrimToNull(row.CaseNumber) ?? TrimToNull(row.CaseId),
                IncidentType = TrimToNull(row.IncidentType) ?? TrimToNull(row.IncidentTypeActual),
                InitialIncidentType = TrimToNull(row.InitialIncidentType) ?? TrimToNull(row.IncidentTypeInitial),
                InitialLocation = TrimToNull(row.InitialLocation),
                Agency = TrimToNull(row.Agency),
                AgencyType = TrimToNull(row.AgencyType),
                Priority = TrimToNull(row.Priority),
                IncidentDate = ParseOptionalTimestamp(row.IncidentDate, zone, IncidentsProcedure, "IncidentDate", incidentId, logger),
                Disposition = TrimToNull(row.Disposition),
                LocationName = TrimToNull(row.LocationName),
                StreetNumber = TrimToNull(row.StreetNumber),
                StreetName = TrimToNull(row.StreetName),
                Apartment = TrimToNull(row.Apartment),
                Building = TrimToNull(row.Building),
                Floor = TrimToNull(row.Floor),
                City = TrimToNull(row.City),
                Municipality = TrimToNull(row.Municipality),
                State = TrimToNull(row.State),
                Zip = TrimToNull(row.Zip),
                Subdivision = TrimToNull(row.Subdivision),
                CrossStreet1 = TrimToNull(row.CrossStreet1),
                CrossStreet2 = TrimToNull(row.CrossStreet2),
                MapPage = TrimToNull(row.MapPage),
                County = TrimToNull(row.County),
                Latitude = TrimToNull(row.Latitude),
                Longitude = TrimToNull(row.Longitude),
                CallerName = TrimToNull(row.CallerName),
                CallerNumber = TrimToNull(row.CallerNumber),
                CallPosition = TrimToNull(row.CallPosition),
                CallTakerId = TrimToNull(row.CallTakerId),
                CallTakerName = TrimToNull(row.CallTakerName),
                CallSource = TrimToNull(row.CallSource),
                CallReceivedTime = ParseOptionalTimestamp(row.CallReceivedTime, zone, IncidentsProcedure, "CallReceivedTime", incidentId, logger),
                CallPickupTime = ParseOptionalTimestamp(row.CallPickupTime, zone, IncidentsProcedure, "CallPickupTime", incidentId, logger),
                CallHangupTime = ParseOptionalTimestamp(row.CallHangupTime, zone, IncidentsProcedure, "CallHangupTime", incidentId, logger),
                ClosedAt = TryParseTimestamp(row.ClosedAt, zone, out var closedAt) ? closedAt : null,
                DispatchQueueAt = ParseOptionalTimestamp(row.DispatchQueueAt, zone, IncidentsProcedure, "DispatchQueueAt", incidentId, logger),
                AdditionalContext = TrimToNull(row.AdditionalContext),
                ResponseArea = TrimToNull(row.ResponseArea),
                RadioChannel = TrimToNull(row.RadioChannel)
            };
        }

        // Reads the value as UTC when it carries no kind of its own.
        internal static bool TryParseClosedAt(object? value, out DateTime? closedAt)
            => TryParseTimestamp(value, TimeZoneInfo.Utc, out closedAt);

        internal static bool TryParseTimestamp(object? value, TimeZoneInfo sourceTimeZone, out DateTime? timestamp)
            => TryParseTimestamp(value, sourceTimeZone, out timestamp, out _);

        // Success with a null timestamp means the value is absent; false means it is present but
        // unusable.
        private static bool TryParseTimestamp(object? value, TimeZoneInfo sourceTimeZone, out DateTime? timestamp, out bool isAmbiguousLocalTime)
        {
            timestamp = null;
            isAmbiguousLocalTime = false;
            // Null, DBNull and blank strings count as absent rather than invalid.
            if (value is null || value is DBNull || value is string raw && string.IsNullOrWhiteSpace(raw))
            {
                return true;
            }
            if (value is DateTimeOffset offset)
            {
                // Year 1 marks a default or date-less value and is rejected.
                if (offset.UtcDateTime.Year == 1)
                {
                    return false;
                }
                timestamp = offset.UtcDateTime;
                return true;
            }
            DateTime sourceTimestamp;
            // With NoCurrentDateDefault, a time-only string gets year 1 and is rejected below;
            // RoundtripKind keeps a trailing Z as UTC.
            if (value is DateTime sourceValue)
            {
                sourceTimestamp = sourceValue;
            }
            else if (value is string text && DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.NoCurrentDateDefault | DateTimeStyles.RoundtripKind, out var parsed))
            {
                sourceTimestamp = parsed;
            }
            else
            {
                return false;
            }
            if (sourceTimestamp.Year == 1)
            {
                return false;
            }
            if (sourceTimestamp.Kind == DateTimeKind.Utc)
            {
                timestamp = sourceTimestamp;
            }
            else if (sourceTimestamp.Kind == DateTimeKind.Local)
            {
                // Values that already carry Local kind are converted with the machine zone rather
                // than the source zone.
                timestamp = sourceTimestamp.ToUniversalTime();
            }
            else if (sourceTimeZone.IsInvalidTime(sourceTimestamp))
            {
                // This timestamp value never existed in the source zone. Hold the incident instead of moving its cursor.
                return false;
            }
            else
            {
                // ConvertTimeToUtc treats an ambiguous wall-clock time as standard time. The flag
                // lets callers handle the repeated hour.
                isAmbiguousLocalTime = sourceTimeZone.IsAmbiguousTime(sourceTimestamp);
                timestamp = TimeZoneInfo.ConvertTimeToUtc(sourceTimestamp, sourceTimeZone);
            }
            return true;
        }

        // Turns an unusable value into null with a warning that names the procedure and field, so
        // the rest of the record is kept.
        internal static DateTime? ParseOptionalTimestamp(object? value, TimeZoneInfo sourceTimeZone, string procedure, string field, string? incidentId, ILogger? logger = null)
        {
            if (TryParseTimestamp(value, sourceTimeZone, out var parsed))
            {
                return parsed;
            }
            logger?.Warning("NexGen {ProcedureName} returned an invalid {Field} for incident {IncidentId}; retaining available content with that timestamp empty", procedure, field, incidentId);
            return null;
        }

        // The incident id is taken from IncidentId, or from SysId when that is blank. Rows for
        // incidents that were not selected are skipped.
        internal void AttachNotes(IReadOnlyDictionary<string, CADIncidentRecord> incidents, IEnumerable<NoteRow> rows, TimeZoneInfo? sourceTimeZone = null)
        {
            var zone = sourceTimeZone ?? TimeZoneInfo.Utc;
            foreach (var row in rows)
            {
                var incidentId = ResolveIncidentId(row.IncidentId, row.SysId);
                if (incidentId is null || !incidents.TryGetValue(incidentId, out var incident))
                {
                    Logger.Verbose("Skipping NexGen note {NoteId} for unknown incident {IncidentId}", row.NoteId, row.SysId);
                    continue;
                }

                // Notes with the same NoteId are added once, compared case-insensitively. Notes
                // without a NoteId are always added.
                var noteId = TrimToNull(row.NoteId);
                if (noteId is not null && incident.Notes.Any(note => string.Equals(note.NoteId, noteId, StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }

                // Author and time fall back through the alternative columns. Each fallback parse
                // may log its own warning.
                incident.Notes.Add(new CADIncidentRecordNote
                {
                    IncidentId = incidentId,
                    NoteId = noteId,
                    Note = row.Note,
                    NoteBy = TrimToNull(row.NoteBy) ?? TrimToNull(row.NoteByLastChanged) ?? TrimToNull(row.NoteByCreated),
                    NoteAt = ParseOptionalTimestamp(row.NoteAt, zone, NotesProcedure, "NoteAt", incidentId, Logger)
                        ?? ParseOptionalTimestamp(row.NoteAtChanged, zone, NotesProcedure, "NoteAtChanged", incidentId, Logger)
                        ?? ParseOptionalTimestamp(row.NoteAtCreated, zone, NotesProcedure, "NoteAtCreated", incidentId, Logger)
                });
            }
        }

        // Rows merge into one responder per PersonnelId and UnitName pair, compared
        // case-insensitively, where two nulls count as equal.
        internal void AttachResponders(IReadOnlyDictionary<string, CADIncidentRecord> incidents, IEnumerable<ResponderRow> rows, TimeZoneInfo? sourceTimeZone = null)
        {
            var zone = sourceTimeZone ?? TimeZoneInfo.Utc;
            foreach (var row in rows)
            {
                var incidentId = ResolveIncidentId(row.IncidentId, row.SysId);
                var personnelId = TrimToNull(row.PersonnelId);
                var unitName = TrimToNull(row.UnitName);
                if (incidentId is null || !incidents.TryGetValue(incidentId, out var incident))
                {
                    Logger.Verbose("Skipping NexGen responder for unknown incident {IncidentId}", row.SysId);
                    continue;
                }
                // A row with neither PersonnelId nor UnitName cannot be matched later, so it is
                // skipped.
                if (personnelId is null && unitName is null)
                {
                    Logger.Warning("Skipping NexGen responder for incident {IncidentId} without PersonnelId or UnitName", incidentId);
                    continue;
                }

                var dispatchedAt = ParseOptionalTimestamp(row.DispatchedAt, zone, RespondersProcedure, "DispatchedAt", incidentId, Logger);
                var enrouteAt = ParseOptionalTimestamp(row.EnrouteAt, zone, RespondersProcedure, "EnrouteAt", incidentId, Logger);
                var arrivedAt = ParseOptionalTimestamp(row.ArrivedAt, zone, RespondersProcedure, "ArrivedAt", incidentId, Logger);
                var clearedAt = ParseOptionalTimestamp(row.ClearedAt, zone, RespondersProcedure, "ClearedAt", incidentId, Logger);
                var responder = incident.Responders.FirstOrDefault(existing =>
                    string.Equals(existing.PersonnelId, personnelId, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(existing.UnitName, unitName, StringComparison.OrdinalIgnoreCase));
                if (responder is null)
                {
                    responder = new CADIncidentResponder
                    {
                        IncidentId = incidentId,
                        PersonnelId = personnelId,
                        UnitName = unitName,
                        DispatchedBy = TrimToNull(row.DispatchedBy),
                        DispatchedAt = dispatchedAt,
                        EnrouteAt = enrouteAt,
                        ArrivedAt = arrivedAt,
                        ClearedAt = clearedAt
                    };
                    incident.Responders.Add(responder);
                    continue;
                }

                // For a repeated responder, a missing DispatchedBy is filled in and each time
                // keeps the earliest value.
                responder.DispatchedBy ??= TrimToNull(row.DispatchedBy);
                MergeResponderTimes(responder, dispatchedAt, enrouteAt, arrivedAt, clearedAt);
            }
        }

        // Status changes are matched to responders by unit, then by PersonnelId. A row that cannot
        // be matched may create a new responder.
        internal void AttachStatusChanges(IReadOnlyDictionary<string, CADIncidentRecord> incidents, IEnumerable<StatusChangeRow> rows, TimeZoneInfo? sourceTimeZone = null)
        {
            var zone = sourceTimeZone ?? TimeZoneInfo.Utc;
            foreach (var row in rows)
            {
                var incidentId = ResolveIncidentId(row.IncidentId, row.SysId);
                var unitId = TrimToNull(row.UnitId);
                if (incidentId is null || unitId is null || !incidents.TryGetValue(incidentId, out var incident))
                {
                    Logger.Verbose("Skipping NexGen status change for unknown incident {IncidentId} or unit {UnitId}", row.SysId, row.UnitId);
                    continue;
                }

                var personnelId = TrimToNull(row.PersonnelId);
                var timestamp = ParseOptionalTimestamp(row.LastChangedAt, zone, ResponderStatusChangesProcedure, "LastChangedAt", incidentId, Logger);
                // Unsupported statuses and missing times are rejected before any responder is
                // looked up, so they never create a responder.
                if (NormalizeUnitStatus(row.UnitStatus) is null || timestamp is null)
                {
                    Logger.Verbose("Skipping unsupported NexGen unit status {UnitStatus} for incident {IncidentId} and unit {UnitId}", row.UnitStatus, incidentId, unitId);
                    continue;
                }
                var matchingResponders = incident.Responders
                    .Where(responder => string.Equals(responder.UnitName, unitId, StringComparison.OrdinalIgnoreCase))
                    .ToList();
                var responder = matchingResponders.FirstOrDefault(candidate =>
                    personnelId is not null && string.Equals(candidate.PersonnelId, personnelId, StringComparison.OrdinalIgnoreCase));
                // Example for unit E1: with only (P1,E1), a row without personnel updates P1,
                // while a row for P2 creates (P2,E1). With (P1,E1) and (P2,E1), a row without
                // personnel is ambiguous and skipped.
                if (responder is null && matchingResponders.Count == 1 && personnelId is null)
                {
                    responder = matchingResponders[0];
                }
                if (responder is null)
                {
                    if (matchingResponders.Count > 1 && personnelId is null)
                    {
                        Logger.Warning("Skipping ambiguous NexGen status change for incident {IncidentId} and unit {UnitId}", incidentId, unitId);
                        continue;
                    }
                    responder = new CADIncidentResponder
                    {
                        IncidentId = incidentId,
                        PersonnelId = personnelId,
                        UnitName = unitId
                    };
                    incident.Responders.Add(responder);
                }
                ApplyStatusChange(responder, row, timestamp);
            }
        }

        // Reads the time as UTC. An unparsable time leaves the timestamp null, so the call returns
        // false.
        internal static bool ApplyStatusChange(CADIncidentResponder responder, StatusChangeRow row)
        {
            TryParseTimestamp(row.LastChangedAt, TimeZoneInfo.Utc, out var timestamp);
            return ApplyStatusChange(responder, row, timestamp);
        }

        // Each status field keeps its earliest time. Returns true for any supported status with a
        // time, even when no field changes.
        private static bool ApplyStatusChange(CADIncidentResponder responder, StatusChangeRow row, DateTime? timestamp)
        {
            var status = NormalizeUnitStatus(row.UnitStatus);
            if (status is null || timestamp is not { } changedAt)
            {
                return false;
            }
            switch (status)
            {
                case "Dispatched":
                    // Dispatcher and time change together, and LastChangedBy replaces DispatchedBy
                    // only when it is non-blank.
                    if (IsEarlier(changedAt, responder.DispatchedAt))
                    {
                        responder.DispatchedAt = changedAt;
                        responder.DispatchedBy = TrimToNull(row.LastChangedBy) ?? responder.DispatchedBy;
                    }
                    break;
                case "Enroute" when IsEarlier(changedAt, responder.EnrouteAt):
                    responder.EnrouteAt = changedAt;
                    break;
                case "Arrived" when IsEarlier(changedAt, responder.ArrivedAt):
                    responder.ArrivedAt = changedAt;
                    break;
                case "Cleared" when IsEarlier(changedAt, responder.ClearedAt):
                    responder.ClearedAt = changedAt;
                    break;
            }
            return true;
        }

        // Strips everything but letters and digits, then uppercases, so "On Scene" becomes ONSCENE
        // and "en-route" becomes ENROUTE. Unknown values give null.
        internal static string? NormalizeUnitStatus(string? status)
        {
            if (string.IsNullOrWhiteSpace(status))
            {
                return null;
            }
            var normalized = new string(status.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
            return normalized switch
            {
                "DISPATCH" or "DISPATCHED" => "Dispatched",
                "ENROUTE" => "Enroute",
                "ARRIVED" or "ONSCENE" or "ARRIVE" => "Arrived",
                "CLEARED" or "CLEAR" => "Cleared",
                _ => null
            };
        }

        // Any time counts as earlier than a missing one.
        private static bool IsEarlier(DateTime candidate, DateTime? existing)
            => !existing.HasValue || candidate < existing.Value;

        // Only supplied times that are earlier than the current ones replace them.
        private static void MergeResponderTimes(CADIncidentResponder responder, DateTime? dispatchedAt, DateTime? enrouteAt, DateTime? arrivedAt, DateTime? clearedAt)
        {
            if (dispatchedAt.HasValue && IsEarlier(dispatchedAt.Value, responder.DispatchedAt))
            {
                responder.DispatchedAt = dispatchedAt;
            }
            if (enrouteAt.HasValue && IsEarlier(enrouteAt.Value, responder.EnrouteAt))
            {
                responder.EnrouteAt = enrouteAt;
            }
            if (arrivedAt.HasValue && IsEarlier(arrivedAt.Value, responder.ArrivedAt))
            {
                responder.ArrivedAt = arrivedAt;
            }
            if (clearedAt.HasValue && IsEarlier(clearedAt.Value, responder.ClearedAt))
            {
                responder.ClearedAt = clearedAt;
            }
        }

        private static string? TrimToNull(string? value)
            => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

        // IncidentId is preferred, and SysId is used when it is blank.
        internal static string? ResolveIncidentId(string? incidentId, string? sysId)
            => TrimToNull(incidentId) ?? TrimToNull(sysId);

        // Columns of the incidents procedure, filled by name. Timestamp columns are object-typed
        // so that DateTime, DateTimeOffset or string values all reach TryParseTimestamp.
        internal sealed class IncidentRow
        {
            public string? SysId { get; set; }
            public string? Number { get; set; }
            public string? IncidentNumber { get; set; }
            public string? IncidentType { get; set; }
            public string? IncidentTypeInitial { get; set; }
            public string? InitialIncidentType { get; set; }
            public string? IncidentTypeActual { get; set; }
            public string? Agency { get; set; }
            public string? AgencyType { get; set; }
            public string? Priority { get; set; }
            public object? IncidentDate { get; set; }
            public string? Disposition { get; set; }
            public string? Location { get; set; }
            public string? Latitude { get; set; }
            public string? Longitude { get; set; }
            public object? ClosedAt { get; set; }
            public string? CallerName { get; set; }
            public string? CallerNumber { get; set; }
            public string? CallTakerId { get; set; }
            public string? CallTakerName { get; set; }
            public string? CallSource { get; set; }
            public object? CallReceivedTime { get; set; }
            public object? CallPickupTime { get; set; }
            public object? CallHangupTime { get; set; }
            public object? DispatchQueueAt { get; set; }
            public string? CallPosition { get; set; }
            public string? AdditionalContext { get; set; }
            public string? RadioChannel { get; set; }
            public string? CaseNumber { get; set; }
            public string? CaseId { get; set; }
            public string? ResponseArea { get; set; }
            public string? InitialLocation { get; set; }
            public string? LocationName { get; set; }
            public string? StreetNumber { get; set; }
            public string? StreetName { get; set; }
            public string? Apartment { get; set; }
            public string? Building { get; set; }
            public string? Floor { get; set; }
            public string? City { get; set; }
            public string? Municipality { get; set; }
            public string? State { get; set; }
            public string? Zip { get; set; }
            public string? Subdivision { get; set; }
            public string? CrossStreet1 { get; set; }
            public string? CrossStreet2 { get; set; }
            public string? MapPage { get; set; }
            public string? County { get; set; }
        }

        // Begin is the query parameter, DeliveryBegin the cursor for new deliveries, and
        // HeldRetryBegin the default retry start for newly held ids. End is null in rolling mode.
        private readonly record struct QueryWindow(
            DateTime Begin,
            DateTime DeliveryBegin,
            DateTime HeldRetryBegin,
            DateTime? End,
            bool IsBackfill);

        // Columns of the notes procedure. Each NoteBy and NoteAt column has alternates that are
        // tried in order.
        internal sealed class NoteRow
        {
            public string? IncidentId { get; set; }
            public string? SysId { get; set; }
            public string? NoteId { get; set; }
            public string? Note { get; set; }
            public string? NoteBy { get; set; }
            public string? NoteByCreated { get; set; }
            public string? NoteByLastChanged { get; set; }
            public object? NoteAt { get; set; }
            public object? NoteAtCreated { get; set; }
            public object? NoteAtChanged { get; set; }
        }

        // Columns of the responders procedure. The four times are merged to their earliest values.
        internal sealed class ResponderRow
        {
            public string? IncidentId { get; set; }
            public string? SysId { get; set; }
            public string? PersonnelId { get; set; }
            public string? UnitName { get; set; }
            public string? DispatchedBy { get; set; }
            public object? DispatchedAt { get; set; }
            public object? EnrouteAt { get; set; }
            public object? ArrivedAt { get; set; }
            public object? ClearedAt { get; set; }
        }

        // Columns of the status-changes procedure. UnitId is matched against responders' UnitName.
        internal sealed class StatusChangeRow
        {
            public string? IncidentId { get; set; }
            public string? SysId { get; set; }
            public string? PersonnelId { get; set; }
            public string? UnitStatus { get; set; }
            public string? LastChangedBy { get; set; }
            public object? LastChangedAt { get; set; }
            public string? UnitId { get; set; }
        }
    }
}
