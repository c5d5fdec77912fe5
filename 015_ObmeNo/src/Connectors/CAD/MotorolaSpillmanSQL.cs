/*
 * Pulls incidents from a CAD SQL Server database on a Quartz schedule and uploads them. DoWork
 * first resolves settings, view names and a time window. The window is either a fixed backfill
 * range or a lookback from the stored cursor, capped by max_lookback_hours. Incidents are then
 * found by one of two routes: closed rows in cdhist, or, with the cdhist bypass, cdcall.modwhen up
 * to a settle delay behind the database clock. The shared incident dictionary is then filled in
 * order with call-taker positions, notes, optional secondary call takers and responders, and each
 * of those steps catches its own errors. A cursor-mode key stored beside LastClosedTimeQueried
 * records which query produced that cursor, so switching modes or running a backfill does not
 * reuse a cursor from the other query.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using Dapper;
using Microsoft.Data.SqlClient;
using Quartz;
using Serilog;
using Serilog.Events;
using ObmeNo.Core;
using ObmeNo.Core.Jobs;
using ObmeNo.Core.Utils;
using ObmeNo.Models.CAD;

namespace ObmeNo.Connectors.CAD
{
    // Quartz will not start a second run of this job while one is still running, which matters
    // because each run reads the cursor the previous run stored. The db.* variables are not read
    // in this class. The other keys are read in DoWork or its helpers.
    [DisallowConcurrentExecution]
    [Connector("1.2.0", "MOTOROLA_SPILLMAN_SQL")]
    [ConnectorVariable("db.host", false, typeof(string), "Host")]
    [ConnectorVariable("db.user", false, typeof(string), "Username")]
    [ConnectorVariable("db.integratedsecurity", false, typeof(bool), "Use Integrated Security")]
    [ConnectorVariable("db.password", true, typeof(string), "Password")]
    [ConnectorVariable("db.database", false, typeof(string), "Database")]
    [ConnectorVariable("usecdcallreportedtime", false, typeof(bool), "Use cdCall Reported Time as Incident Date", Scope = VariableScope.Both)]
    [ConnectorVariable("tables.skip_cdhist", false, typeof(bool), "Tables: Bypass CDHist Query Using CDCall modwhen", Scope = VariableScope.Both)]
    [ConnectorVariable("usecomplainant", false, typeof(bool), "Use complainant information instead of caller information", Scope = VariableScope.Both)]
    [ConnectorVariable("excludeaplilog", false, typeof(bool), "Exclude table \"aplilog\"", Scope = VariableScope.Both)]
    [ConnectorVariable("position.logon_lookback_hours", false, typeof(string), "Position logon lookback hours (default: 16)", DefaultValue = "16", Scope = VariableScope.Both)]
    [ConnectorVariable("view.cdcall", false, typeof(string), "CDCall table view name override", Scope = VariableScope.Both)]
    [ConnectorVariable("view.cdhist", false, typeof(string), "CDHist table view name override", Scope = VariableScope.Both)]
    [ConnectorVariable("view.cdccomnt", false, typeof(string), "CDCComnt table view name override", Scope = VariableScope.Both)]
    [ConnectorVariable("view.gbaddr", false, typeof(string), "GBAddr table view name override", Scope = VariableScope.Both)]
    [ConnectorVariable("view.rlmain", false, typeof(string), "RLMain table view name override", Scope = VariableScope.Both)]
    [ConnectorVariable("view.aplilog", false, typeof(string), "APLILog table view name override", Scope = VariableScope.Both)]
    [ConnectorVariable("view.apnames", false, typeof(string), "APNames table view name override", Scope = VariableScope.Both)]
    [ConnectorVariable("view.cdunito", false, typeof(string), "CDUnitO table view name override", Scope = VariableScope.Both)]
    [ConnectorVariable("view.nmmain", false, typeof(string), "NMMain table view name override", Scope = VariableScope.Both)]
    [ConnectorVariable("minutesback", false, typeof(string), "Minutes back to query for events", Scope = VariableScope.Both)]
    [ConnectorVariable("backfill.enabled", false, typeof(bool), "Enable backfill mode", Scope = VariableScope.Both)]
    [ConnectorVariable("backfill.begin", false, typeof(string), "Backfill time range: Beginning (yyyy-mm-dd hh:mm) (24h time)", Scope = VariableScope.Both)]
    [ConnectorVariable("backfill.end", false, typeof(string), "Backfill time range: End", Scope = VariableScope.Both)]
    [ConnectorVariable("time_zone_veldabex_kludge", false, typeof(bool), "Adjust for UTC/local time zone mismatch", Scope = VariableScope.Both)]
    [ConnectorVariable("additionalpersonnel.powerphone_secondary_call_taker", false, typeof(bool), "Use latest PowerPhone Q: comment user as secondary call taker AdditionalPersonnel", Scope = VariableScope.Both)]
    [ConnectorVariable("max_lookback_hours", false, typeof(int), "Maximum lookback in hours — caps how far back a stale cursor can reach so an idle/reconnected connector can't issue an oversized catch-up query (default: 8)", DefaultValue = "8", Scope = VariableScope.Both)]
    [ConnectorVariable("status.dispatch_codes", false, typeof(string), "Additional radio log codes meaning dispatched (comma separated, e.g. DSP); ASSGN, PAGED, D and DISP are built in", Scope = VariableScope.Both)]
    [ConnectorVariable("status.enroute_codes", false, typeof(string), "Additional radio log codes meaning en route (comma separated); ENRT, ENROUTE and ER are built in", Scope = VariableScope.Both)]
    [ConnectorVariable("status.arrived_codes", false, typeof(string), "Additional radio log codes meaning arrived/on scene (comma separated, e.g. 97); ARRVD, ARRIVED and A are built in", Scope = VariableScope.Both)]
    public class MotorolaSpillmanSQL : CADConnectorJob
    {
        // Parse format for backfill.begin and backfill.end: 24-hour clock, minute precision, no
        // seconds.
        private const string TimeFormat = "yyyy-MM-dd HH:mm";
        private const string PositionLogonLookbackHoursKey = "position.logon_lookback_hours";
        // Used when minutesback is missing or does not parse as an unsigned integer.
        private const uint DefaultMinutesBack = 60;
        private const int DefaultPositionLogonLookbackHours = 16;
        // Also the fallback in ResolvePositionLogonLookback when the setting is missing,
        // unparsable, zero or negative.
        private static readonly TimeSpan DefaultPositionLogonLookback = TimeSpan.FromHours(DefaultPositionLogonLookbackHours);
        // In bypass mode, only rows whose modwhen is at least this far behind the database clock
        // count as ready. For example, a database clock of 12:00 gives a ready-through of 11:55,
        // so a row modified at 11:57 waits for a later run.
        internal static readonly TimeSpan ModwhenSettleDelay = TimeSpan.FromMinutes(5);
        // Quoted table or view names, one per source. CDHist is null when cdhist is bypassed,
        // APLILog is null when aplilog is excluded, and NMMain is null unless complainant data is
        // used.
        internal sealed record SqlIdentifiers(
            string CDCall,
            string CDHist,
            string CDCComnt,
            string GBAddr,
            string RLMain,
            string APLILog,
            string APNames,
            string CDUnitO,
            string NMMain);

        internal const string SkipCdhistKey = "tables.skip_cdhist";
        // Run-data key naming the query that produced the stored LastClosedTimeQueried value.
        // CurrentCursorMode treats a missing, non-string or blank value as the cdhist mode.
        internal const string CursorModeKey = "LAST_CLOSED_TIME_QUERY_MODE";
        internal const string CdhistCursorMode = "cdhist";
        internal const string ModwhenCursorMode = "cdcall_modwhen";
        internal const string PowerPhoneSecondaryCallTakerAdditionalPersonnelKey = "additionalpersonnel.powerphone_secondary_call_taker";
        // Written into the secondary call taker SQL as a literal, and also used as the type when a
        // returned row has a blank Type.
        internal const string SecondaryCallTakerType = "SECONDARY_CALL_TAKER";

        public MotorolaSpillmanSQL(IHttpClientFactory httpClientFactory, ILogger logger, AppConnectService appConnectService, Func<Models.Data.AppDBContext> dbContextFactory) : base(httpClientFactory, dbContextFactory, appConnectService, logger)
        {
        }

        // Runs one pass: it resolves the window, loads and enriches incidents, uploads them and
        // returns the run data that the next run receives as lastRunData. Early failures return
        // the previous run data unchanged, so the next run retries the same range.
        public override async Task<ConnectorRunResults> DoWork(IJobExecutionContext context, Dictionary<string, object> lastRunData)
        {
            Logger.Information("Running Spillman SQL connector");

            var connectorRunResults = new ConnectorRunResults();

            // An incomplete SQL configuration ends the run without moving the cursor.
            if (!SQLUtils.CheckSQLConfiguration(Logger, context))
            {
                return ConnectorRunResults.IncompletePreservingState(lastRunData);
            }

            var useComplainant = QuartzUtils.IsConnectorParameterTrue(context, "usecomplainant");
            var excludeAplilog = QuartzUtils.IsConnectorParameterTrue(context, "excludeaplilog");
            var statusCodes = SpillmanStatusCodes.Create(
                QuartzUtils.TrimmedParam(context, "status.dispatch_codes"),
                QuartzUtils.TrimmedParam(context, "status.enroute_codes"),
                QuartzUtils.TrimmedParam(context, "status.arrived_codes"));
            statusCodes.WarnRemappedCodes(Logger, Configuration?.Id);

            SqlIdentifiers sqlIdentifiers;
            try
            {
                var skipCdhistForSql = QuartzUtils.IsConnectorParameterTrue(context, SkipCdhistKey);
                // ResolveSqlIdentifiers reads every view override. An ArgumentException raised
                // while resolving them ends the run with the previous state kept.
                sqlIdentifiers = ResolveSqlIdentifiers(context, skipCdhistForSql, useComplainant, excludeAplilog);
            }
            catch (ArgumentException ex)
            {
                Logger.Error("Invalid Spillman SQL configuration: {Reason}", ex.Message);
                return ConnectorRunResults.IncompletePreservingState(lastRunData);
            }

            DateTimeOffset timeBegin;
            DateTimeOffset timeEnd;

            var useVeldabexKludge = QuartzUtils.IsConnectorParameterTrue(context, "time_zone_veldabex_kludge");
            var skipCdhist = QuartzUtils.IsConnectorParameterTrue(context, SkipCdhistKey);
            var isBackfill = QuartzUtils.IsConnectorParameterTrue(context, "backfill.enabled");
            var cursorMode = skipCdhist ? ModwhenCursorMode : CdhistCursorMode;
            // A filtered copy of the run data is built in bypass mode, or when the stored mode is
            // modwhen. That copy drops the cursor if the stored mode differs from the current one.
            // For example, switching from cdhist to bypass drops the cdhist cursor, so the window
            // falls back to minutesback. A stored cdhist mode in cdhist mode uses lastRunData as
            // it is.
            var cursorRunData = skipCdhist || string.Equals(CurrentCursorMode(lastRunData), ModwhenCursorMode, StringComparison.Ordinal)
                ? CursorRunDataForMode(lastRunData, cursorMode)
                : lastRunData;

            if (isBackfill)
            {
                // With the kludge, backfill text is read as UTC. Otherwise it is read as the
                // host's local time and converted to UTC.
                var styles = useVeldabexKludge
                    ? DateTimeStyles.AssumeUniversal
                    : DateTimeStyles.AssumeLocal | DateTimeStyles.AdjustToUniversal;
                var begin = QuartzUtils.TimeParam(context, "backfill.begin", TimeFormat, styles);
                var end = QuartzUtils.TimeParam(context, "backfill.end", TimeFormat, styles);

                // Both bounds are required. A missing or malformed one ends the run with state
                // kept.
                if (!begin.HasValue)
                {
                    Logger.Error("Failed to find or parse backfill beginning time");
                    return ConnectorRunResults.IncompletePreservingState(lastRunData);
                }
                if (!end.HasValue)
                {
                    Logger.Error("Failed to find or parse backfill end time");
                    return ConnectorRunResults.IncompletePreservingState(lastRunData);
                }

                (timeBegin, timeEnd) = (begin.Value, end.Value);
            }
            else
            {
                if (!QuartzUtils.TryParseParam<uint>(context, "minutesback", null, out var minutesBack))
                {
                    Logger.Verbose("Failed to find or parse minutes back parameter; defaulting to {Default}", DefaultMinutesBack);
                    minutesBack = DefaultMinutesBack;
                }

                context.MergedJobDataMap.TryGetString("max_lookback_hours", out var maxLookbackRaw);
                // A missing or invalid raw value falls back to 8 hours. The invalid flag only
                // drives the warning below.
                var maxLookbackHours = StaleCursorLookback.ResolvePositiveIntSetting(maxLookbackRaw, 8, out var maxLookbackInvalid);
                if (maxLookbackInvalid)
                {
                    Logger.Warning("Invalid max_lookback_hours {Raw}; using default 8", maxLookbackRaw);
                }
                // With the kludge, the host's local wall-clock time is labelled UTC, so it lines
                // up with database times kept in local time. Otherwise this is true UTC.
                var nowLocal = useVeldabexKludge
                    ? DateTime.SpecifyKind(DateTime.Now, DateTimeKind.Utc)
                    : DateTime.UtcNow;
                // StaleCursorLookback picks the window start from the stored cursor, the
                // minutesback span and the max lookback cap. It also reports which source it used,
                // for the log line that follows.
                var (windowStartLocal, windowSource, rawCursor) = StaleCursorLookback.ResolveWindowStart(
                    cursorRunData,
                    nowLocal,
                    TimeSpan.FromMinutes(minutesBack),
                    TimeSpan.FromHours(maxLookbackHours));
                StaleCursorLookback.LogWindowStart(Logger, windowSource, rawCursor, nowLocal, maxLookbackHours);
                // Reads the clock again instead of reusing nowLocal, so the end is a moment later
                // than the instant used to compute the start. The kludge labels local time as UTC
                // in the same way as nowLocal.
                timeEnd = useVeldabexKludge ?
                    new DateTimeOffset(DateTime.SpecifyKind(DateTime.Now, DateTimeKind.Utc)) :
                    DateTimeOffset.UtcNow;
                // The start is wrapped with a zero offset. Under the kludge it is local wall-clock
                // time carried as if it were UTC.
                timeBegin = new DateTimeOffset(windowStartLocal, TimeSpan.Zero);
            }

            var config = new Config
            {
                TimeBegin = timeBegin,
                TimeEnd = timeEnd,
                IncidentDateSource = (skipCdhist || QuartzUtils.IsConnectorParameterTrue(context, "usecdcallreportedtime"))
                    ? IncidentDateKind.CDCallReportedTime
                    : IncidentDateKind.CDHistOpened,
                SkipCdhist = skipCdhist,
                IsBackfill = isBackfill,
                VeldabexKludge = useVeldabexKludge,
                CursorMode = cursorMode,
                UseComplainant = useComplainant,
                ExcludeAPLILog = excludeAplilog,
                PositionLogonLookback = ResolvePositionLogonLookback(context),
                SourceCDCall = sqlIdentifiers.CDCall,
                SourceCDHist = sqlIdentifiers.CDHist,
                SourceCDCComnt = sqlIdentifiers.CDCComnt,
                SourceGBAddr = sqlIdentifiers.GBAddr,
                SourceRLMain = sqlIdentifiers.RLMain,
                SourceAPLILog = sqlIdentifiers.APLILog,
                SourceAPNames = sqlIdentifiers.APNames,
                SourceCDUnitO = sqlIdentifiers.CDUnitO,
                SourceNMMain = sqlIdentifiers.NMMain,
            };
            Logger.Verbose("Built config {@Config}", config);

            // The connection is disposed when DoWork returns, after the upload.
            await using DbConnection connection = SQLUtils.OpenMSSQLConnection(Logger, context);

            if (config.SkipCdhist)
            {
                Logger.Information(
                    "Tables CDHist bypass enabled; using CDCall.modwhen after a {SettleMinutes}-minute settle delay",
                    ModwhenSettleDelay.TotalMinutes);
            }

            // In bypass mode both lists stay empty and incidents are selected by modwhen instead
            // of by id.
            List<Cdhist> cdhistEntries = new List<Cdhist>();
            List<string> sysIds = new List<string>();
            if (!config.SkipCdhist)
            {
                // QueryCdhist returns an empty list both when no rows match and when the query
                // fails. Either way the run returns a fresh result that carries none of
                // lastRunData.
                cdhistEntries = await QueryCdhist(connection, config);

                if (cdhistEntries.Count == 0)
                {
                    return connectorRunResults;
                }

                // Drops rows with no call id or no real closed time, then keeps the
                // earliest-closed row per call. For example, a call closed at 10:05 and again at
                // 10:40 keeps the 10:05 row, with its agency, disposition and opened time.
                cdhistEntries = cdhistEntries
                    .Where(x => x.callid != null && x.closed.HasValue && x.closed > DateTime.MinValue)
                    .GroupBy(x => x.callid!)
                    .Select(group => group.MinBy(x => x.closed)!)
                    .ToList();

                sysIds = cdhistEntries
                    .Select(x => x.callid)
                    .ToList();
            }

            Dictionary<string, CADIncidentRecord> incidentRecords = new Dictionary<string, CADIncidentRecord>();
            DateTimeOffset readyThrough;
            try
            {
                // In bypass mode this is the database clock minus the settle delay, capped at
                // TimeEnd. For example, a database clock of 12:00 with TimeEnd 11:58 gives 11:55.
                // A database clock of 12:10 gives 12:05, which is capped to 11:58.
                readyThrough = config.SkipCdhist
                    ? ModwhenReadyThrough(await QuerySourceTime(connection, config.VeldabexKludge), config.TimeEnd)
                    : config.TimeEnd;
                var query = BuildIncidentQuery(
                    config.SourceCDCall,
                    config.SourceGBAddr,
                    config.SourceAPNames,
                    config.SourceNMMain,
                    config.UseComplainant,
                    config.SkipCdhist);
                // The cdhist route fetches cdcall rows for the collected call ids in chunks. The
                // bypass route selects cdcall rows by modwhen between the window start and
                // readyThrough.
                var incidentResults = !config.SkipCdhist
                    ? await QueryByIdChunks<CADIncidentRecord>(connection, query, "SysIds", sysIds)
                    : await LoggedQuery<CADIncidentRecord>(connection, query, new
                    {
                        TimeBegin = config.TimeBegin,
                        ReadyThrough = readyThrough
                    });
                // In bypass mode this also drops rows with a null or minimum modwhen. Duplicate
                // SysIds keep the first row returned.
                incidentRecords = incidentResults
                    .Where(incident => !config.SkipCdhist || IsModwhenReady(incident.ClosedAt, readyThrough))
                    .GroupBy(p => p.SysId)
                    .ToDictionary(g => g.Key, g => g.First());

                // Nothing is ready in bypass mode. The cursor still advances to readyThrough,
                // since every row modified up to that point has settled, and the mode is then
                // recorded.
                if (config.SkipCdhist && !incidentRecords.Any())
                {
                    var safeEmptyResults = AdvanceCursorAfterSafeEmptyBypassQuery(lastRunData, readyThrough);
                    FinalizeCursorRunData(safeEmptyResults, lastRunData, config.CursorMode, config.IsBackfill);
                    return safeEmptyResults;
                }

                foreach (var incident in incidentRecords.Values)
                {
                    // Copied before the cdhist overlay below. DispatchQueueAt therefore keeps the
                    // cdcall reported time even when IncidentDate is later replaced by the cdhist
                    // opened time.
                    incident.DispatchQueueAt = incident.IncidentDate;
                }

                // Runs before the cdhist overlay, so positions are matched against the cdcall
                // reported time rather than the cdhist opened time.
                await QueryAndAddPositions(config, incidentRecords.Values, connection);

                if (!config.SkipCdhist)
                {
                    // ToDictionary cannot meet a duplicate key here, because the entries were
                    // reduced to one per call id above.
                    var cdhistLookup = cdhistEntries.ToDictionary(c => c.callid!);

                    foreach (var incident in incidentRecords.Values)
                    {
                        // This match uses the exact SysId, untrimmed, unlike the trimmed lookups
                        // used for notes and responders.
                        if (incident.SysId is not null && cdhistLookup.TryGetValue(incident.SysId, out var cdhistEntry))
                        {
                            incident.Agency = cdhistEntry.agency;
                            incident.Disposition = cdhistEntry.dispos;
                            incident.ClosedAt = cdhistEntry.closed;

                            if (config.IncidentDateSource == IncidentDateKind.CDHistOpened)
                            {
                                incident.IncidentDate = cdhistEntry.opened;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error executing call query");
                // A failure in bypass mode returns the previous run data so the cursor does not
                // move. In cdhist mode it returns an empty result.
                return config.SkipCdhist ? PreserveRunData(lastRunData) : connectorRunResults;
            }

            try
            {
                if (incidentRecords.Count != 0)
                {
                    var sql = @$"SELECT
                            cdcomnt.uuid AS 'NoteId',
                            cdcomnt.callid AS 'IncidentId',
                            cdcomnt.comment AS 'Note',
                            cdcomnt.entrdby AS 'NoteBy',
                            --Possible cdcomnt.addtime
                            cdcomnt.enttime AS 'NoteAt'
                        FROM
                            {config.SourceCDCComnt} cdcomnt
                        WHERE
                            cdcomnt.callid IN @SysIds";

                    Logger.Verbose("Executing comments query: {query}", sql);

                    // Notes are fetched in chunks by the untrimmed incident keys. They are then
                    // matched on trimmed ids, so padding differences between the two tables still
                    // link, and each note's IncidentId is replaced with the incident's own SysId.
                    var notes = await QueryByIdChunks<CADIncidentRecordNote>(connection, sql, "SysIds", incidentRecords.Keys);
                    var incidentsByTrimmedId = TrimmedIncidentLookup(incidentRecords.Values);
                    var unmatchedNotes = 0;
                    foreach (var note in notes)
                    {
                        var trimmedIncidentId = TrimToNull(note.IncidentId);
                        if (trimmedIncidentId is null || !incidentsByTrimmedId.TryGetValue(trimmedIncidentId, out var incident))
                        {
                            unmatchedNotes++;
                            continue;
                        }

                        note.IncidentId = incident.SysId;
                        incident.Notes.Add(note);
                    }
                    if (unmatchedNotes > 0)
                    {
                        Logger.Debug("Spillman note rows with no matching incident: {UnmatchedNotes}", unmatchedNotes);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error executing notes query");
            }

            try
            {
                // Only runs when at least one incident exists and the secondary call taker setting
                // is on. Errors are logged and the incidents are uploaded without the extra
                // personnel.
                if (ShouldQueryPowerPhoneSecondaryCallTakers(context, incidentRecords))
                {
                    var sql = PowerPhoneSecondaryCallTakerAdditionalPersonnelQuery(
                        config.SourceCDCComnt,
                        config.SourceAPNames);

                    Logger.Verbose("Executing PowerPhone secondary call taker query: {query}", sql);

                    var secondaryCallTakers = await QueryByIdChunks<PowerPhoneSecondaryCallTakerAdditionalPersonnelRecord>(
                        connection,
                        sql,
                        "SysIds",
                        incidentRecords.Keys);
                    var secondaryCallTakerList = secondaryCallTakers.ToList();
                    Logger.Verbose("Query returned {Count} PowerPhone secondary call takers.", secondaryCallTakerList.Count);

                    ApplyPowerPhoneSecondaryCallTakers(incidentRecords, secondaryCallTakerList);
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error executing PowerPhone secondary call taker query");
            }

            try
            {
                if (incidentRecords.Count != 0)
                {
                    // The LEFT JOIN keeps radio log rows for units that have no cdunito row. Those
                    // rows come back with a null ResponderId and PersonnelId, and BuildResponders
                    // falls back to the unit name.
                    var sql = $@"SELECT
                                        cdunito.officer AS 'ResponderId',
                                        rlmain.callid AS 'IncidentId',
                                        cdunito.officer AS 'PersonnelId',
                                        rlmain.unit AS 'UnitName',
                                        rlmain.dpatchr AS 'DispatchedBy',
                                        rlmain.logdate AS 'Time',
                                        rlmain.tencode AS 'Status'
                                    FROM
                                        {config.SourceRLMain} rlmain
                                        LEFT OUTER JOIN {config.SourceCDUnitO} cdunito ON rlmain.unit = cdunito.unitno
                                    WHERE
                                        rlmain.callid IN @SysIds";

                    Logger.Verbose("Executing responders query: {query}", sql);

                    var rawResponders = await QueryByIdChunks<ResponderRecord>(connection, sql, "SysIds", incidentRecords.Keys);
                    var responderRecordsList = rawResponders.ToList();
                    // Counts status codes that the configured classifier does not map, only for
                    // the debug log. Those rows are still passed on and their unmapped codes are
                    // ignored.
                    var unmappedCodeCounts = statusCodes.CountUnmapped(
                        responderRecordsList.Select(r => r.Status));

                    if (unmappedCodeCounts.Count > 0)
                    {
                        Logger.Debug("Spillman radio log codes not mapped to a responder time: {UnmappedCodes}", unmappedCodeCounts);
                    }

                    var incidentsByTrimmedId = TrimmedIncidentLookup(incidentRecords.Values);
                    var counts = new ResponderRowCounts();
                    BuildResponders(
                        responderRecordsList,
                        incidentsByTrimmedId,
                        statusCodes,
                        counts);
                    Logger.Debug(
                        "Spillman responder rows: returned={Returned}, applied={Applied}, unmatched_incident={UnmatchedIncident}, missing_unit={MissingUnit}",
                        counts.Returned,
                        counts.Applied,
                        counts.UnmatchedIncident,
                        counts.MissingUnit);
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error executing responders query");
            }

            // Uploads with cursorRunData, so after a mode switch the dropped cursor from the other
            // query is not handed on.
            var results = await DoPlainUpload(incidentRecords.Values, cursorRunData, null);

            // In bypass mode FinalizeCursorRunData merges back old keys and sets the mode. In a
            // cdhist backfill, only the prior cursor is restored, so a backfill does not move the
            // live cursor.
            if (config.SkipCdhist)
            {
                FinalizeCursorRunData(results, lastRunData, config.CursorMode, config.IsBackfill);
            }
            else if (config.IsBackfill)
            {
                StaleCursorLookback.PreserveCursorOnBackfill(results.Data, cursorRunData);
            }

            return results;
        }

        // Builds the cdcall incident query. Table names are inserted as text, already quoted by
        // ResolveSqlIdentifiers, while ids and times are bound as Dapper parameters. CONCAT_WS
        // skips NULL name parts. ClosedAt is only selected in bypass mode; in cdhist mode it is
        // filled from cdhist afterward. Metadata carries apnames.uidname, which
        // QueryAndAddPositions matches against aplilog.usrname.
        internal static string BuildIncidentQuery(
            string cdcall,
            string gbaddr,
            string apnames,
            string nmmain,
            bool useComplainant,
            bool skipCdhist)
        {
            var callerPhoneField = useComplainant ? "nmmain.phone" : "cd.cphone";
            var callerNameExpr = useComplainant
                ? "CONCAT_WS(' ', nmmain.first, nmmain.last)"
                : "cd.contact";
            var callerFromJoin = useComplainant
                ? $"LEFT OUTER JOIN {nmmain} nmmain ON cd.compln = nmmain.number"
                : string.Empty;
            var closedAtSelect = skipCdhist
                ? "cd.modwhen           AS 'ClosedAt',"
                : string.Empty;
            var incidentScope = skipCdhist
                ? "WHERE cd.modwhen BETWEEN @TimeBegin AND @ReadyThrough;"
                : "WHERE cd.number IN @SysIds;";

            var incidentQuery = $@"SELECT
    cd.number             AS 'SysId',
    cd.number             AS 'Number',
    cd.nature             AS 'IncidentType',
    {callerPhoneField}   AS 'CallerNumber',
    {callerNameExpr}     AS 'CallerName',
    cd.type               AS 'AgencyType',
    cd.reptd              AS 'IncidentDate',
    cd.rtaddr             AS 'Location',
    cd.priort             AS 'Priority',
    gbaddr.latlong.Lat    AS 'Latitude',
    gbaddr.latlong.Long   AS 'Longitude',
    cd.rcvdby             AS 'CallTakerId',
    apnames.fullnam       AS 'CallTakerName',
    cd.hwrcvd             AS 'CallSource',
    cd.whenoc1            AS 'CallReceivedTime',
    cd.whenoc1            AS 'CallPickupTime',
    cd.htime              AS 'CallHangupTime',
    {closedAtSelect}
    NULL                  AS 'CallPosition', -- set in a separate query
    apnames.uidname AS 'Metadata' -- used to find position in a separate query
FROM {cdcall} cd
LEFT OUTER JOIN {gbaddr} gbaddr
    ON gbaddr.number = cd.addrid
LEFT OUTER JOIN {apnames} apnames
    ON apnames.[desc] = cd.rcvdby
{callerFromJoin}
{incidentScope}";

            return incidentQuery;
        }

        internal static DateTimeOffset ModwhenReadyThrough(DateTimeOffset sourceTime)
        {
            // Plain offset subtraction: 12:00 becomes 11:55.
            return sourceTime.Subtract(ModwhenSettleDelay);
        }

        /// <summary>Caps checkpoint moves at the queried window end.</summary>
        internal static DateTimeOffset ModwhenReadyThrough(DateTimeOffset sourceTime, DateTimeOffset windowEnd)
        {
            var readyThrough = ModwhenReadyThrough(sourceTime);
            // For example, a ready-through of 12:05 against a window end of 11:58 returns 11:58,
            // so the checkpoint never passes the range actually queried.
            return readyThrough > windowEnd ? windowEnd : readyThrough;
        }

        // Compares modwhen against the clock part of readyThrough without converting offsets, so
        // both values must share one time basis. Null and DateTime.MinValue count as not ready.
        internal static bool IsModwhenReady(DateTime? modwhen, DateTimeOffset readyThrough)
        {
            return modwhen is not null
                && modwhen.Value > DateTime.MinValue
                && modwhen.Value <= readyThrough.DateTime;
        }

        // Each source gets its view override or a default name. The default for CDHist reuses
        // CdhistCursorMode, whose value is also the table name.
        internal static SqlIdentifiers ResolveSqlIdentifiers(
            IJobExecutionContext context,
            bool skipCdhist,
            bool useComplainant,
            bool excludeAplilog)
        {
            return new SqlIdentifiers(
                CDCall: SqlIdentifierUtils.QuoteParam(context, "view.cdcall", "cdcall"),
                CDHist: skipCdhist
                    ? null
                    : SqlIdentifierUtils.QuoteParam(context, "view.cdhist", CdhistCursorMode),
                CDCComnt: SqlIdentifierUtils.QuoteParam(context, "view.cdccomnt", "cdccomnt"),
                GBAddr: SqlIdentifierUtils.QuoteParam(context, "view.gbaddr", "gbaddr"),
                RLMain: SqlIdentifierUtils.QuoteParam(context, "view.rlmain", "rlmain"),
                APLILog: excludeAplilog
                    ? null
                    : SqlIdentifierUtils.QuoteParam(context, "view.aplilog", "aplilog"),
                APNames: SqlIdentifierUtils.QuoteParam(context, "view.apnames", "apnames"),
                CDUnitO: SqlIdentifierUtils.QuoteParam(context, "view.cdunito", "cdunito"),
                NMMain: useComplainant
                    ? SqlIdentifierUtils.QuoteParam(context, "view.nmmain", "nmmain")
                    : null);
        }

        // Copies every key of the previous run data into a new result, so returning it leaves the
        // cursor unchanged.
        internal static ConnectorRunResults PreserveRunData(
            IReadOnlyDictionary<string, object> lastRunData)
        {
            var results = new ConnectorRunResults();

            foreach (var (key, value) in lastRunData)
            {
                results.Data[key] = value;
            }

            return results;
        }

        // Returns a case-insensitive copy of the run data. The cursor is dropped when the stored
        // mode, defaulting to cdhist, differs from the requested mode. For example, stored cdhist
        // with requested cdcall_modwhen drops LastClosedTimeQueried, while matching modes keep it.
        internal static Dictionary<string, object> CursorRunDataForMode(
            IReadOnlyDictionary<string, object> lastRunData,
            string cursorMode)
        {
            var selected = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

            foreach (var (key, value) in lastRunData)
            {
                selected[key] = value;
            }

            var migratingCdhistCursor = !string.Equals(
                CurrentCursorMode(lastRunData),
                cursorMode,
                StringComparison.Ordinal);
            if (migratingCdhistCursor)
            {
                selected.Remove(LastClosedTimeQueried);
            }

            return selected;
        }

        internal static ConnectorRunResults AdvanceCursorAfterSafeEmptyBypassQuery(
            IReadOnlyDictionary<string, object> lastRunData,
            DateTimeOffset readyThrough)
        {
            var results = PreserveRunData(lastRunData);
            // Stores the clock part of readyThrough, which is the same basis that the modwhen
            // comparison uses.
            results.Data[LastClosedTimeQueried] = readyThrough.DateTime;
            return results;
        }

        // Merges the previous run data under this run's values, then settles the mode key. The
        // check for a cursor happens before merging, because the merge would otherwise always
        // bring in the old cursor. A run that set no cursor leaves the inherited cursor with its
        // old mode label. A backfill puts back the prior cursor and mode, and removes the mode if
        // there was none before.
        internal static void FinalizeCursorRunData(
            ConnectorRunResults results,
            IReadOnlyDictionary<string, object> lastRunData,
            string cursorMode,
            bool isBackfill)
        {
            var thisRunEstablishedCursor = results.Data.ContainsKey(LastClosedTimeQueried);

            foreach (var (key, value) in lastRunData)
            {
                results.Data.TryAdd(key, value);
            }

            if (isBackfill)
            {
                StaleCursorLookback.PreserveCursorOnBackfill(results.Data, lastRunData);

                if (lastRunData.TryGetValue(CursorModeKey, out var priorMode))
                {
                    results.Data[CursorModeKey] = priorMode;
                }
                else
                {
                    results.Data.Remove(CursorModeKey);
                }
                return;
            }

            if (thisRunEstablishedCursor)
            {
                results.Data[CursorModeKey] = cursorMode;
            }
        }

        private static string CurrentCursorMode(IReadOnlyDictionary<string, object> lastRunData)
        {
            return lastRunData.TryGetValue(CursorModeKey, out var value)
                && value is string mode
                && !string.IsNullOrWhiteSpace(mode)
                    ? mode
                    : CdhistCursorMode;
        }

        // With the kludge the server's local time is read, matching data stored in local time.
        // Both results are labelled UTC so they compare directly with the window times.
        private static async Task<DateTimeOffset> QuerySourceTime(IDbConnection connection, bool veldabexKludge)
        {
            var sql = veldabexKludge ? "SELECT GETDATE()" : "SELECT GETUTCDATE()";
            var sourceTime = await connection.QuerySingleAsync<DateTime>(sql);
            return new DateTimeOffset(DateTime.SpecifyKind(sourceTime, DateTimeKind.Utc));
        }

        // Selects cdhist rows closed within the window, with both ends inclusive through BETWEEN.
        // Errors are logged and give an empty list, which DoWork treats the same as no rows.
        private async Task<List<Cdhist>> QueryCdhist(IDbConnection connection, Config config)
        {
            var cdhistQuery = $@"SELECT
    callid,
    agency,
    opened,
    dispos,
    closed
FROM {config.SourceCDHist}
WHERE closed BETWEEN @TimeBegin AND @TimeEnd";

            var cdhistEntries = new List<Cdhist>();

            try
            {
                var cdhistResults = await LoggedQuery<Cdhist>(connection, cdhistQuery, new
                {
                    TimeBegin = config.TimeBegin,
                    TimeEnd = config.TimeEnd
                }, logFail: LogEventLevel.Error);

                cdhistEntries = cdhistResults.ToList();
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Cannot continue without Cdhist records");
            }

            return cdhistEntries;
        }

        // Sets CallPosition from aplilog logons, with one query per lookup window. A failure in
        // one window only leaves that window's incidents without a position. Each incident gets
        // the position of the latest successful logon at or before its incident date.
        private async Task QueryAndAddPositions(
            Config config,
            IEnumerable<CADIncidentRecord> incidents,
            IDbConnection connection)
        {
            if (config.ExcludeAPLILog)
            {
                Logger.Verbose("Skipping position query because aplilog is excluded");
                return;
            }

            var callTakerWindows = BuildLogonLookupWindows(
                incidents,
                config.PositionLogonLookback);
            if (!callTakerWindows.Any())
            {
                Logger.Verbose("Skipping position query because no incidents have both call taker metadata and incident dates");
            }
            else
            {
                var query = $@"SELECT
    logtime AS LogTime,
    comp AS Position,
    usrname AS CallTaker
FROM {config.SourceAPLILog} aplilog
WHERE aplilog.logtime BETWEEN @Begin AND @End
    AND aplilog.result = 'OK'
    AND aplilog.applctn = 'SPI'
    AND aplilog.comp IS NOT NULL
    AND aplilog.comp <> ''
    AND aplilog.usrname = @CallTaker";

                foreach (var window in callTakerWindows)
                {
                    List<LogonRecord> matchingLogonRecords;
                    try
                    {
                        var logonRecords = await LoggedQuery<LogonRecord>(connection, query, new
                        {
                            Begin = window.Begin,
                            End = window.End,
                            CallTaker = window.CallTaker
                        });

                        // Rows without a time or position are discarded, and the rest are sorted
                        // newest first so FirstOrDefault below picks the most recent logon.
                        matchingLogonRecords = logonRecords
                            .Where(x => x.LogTime.HasValue && !string.IsNullOrWhiteSpace(x.Position))
                            .OrderByDescending(x => x.LogTime)
                            .ToList();
                    }
                    catch (Exception ex)
                    {
                        Logger.Warning(
                            ex,
                            "Continuing without positions for call taker {CallTaker} between {Begin} and {End}",
                            window.CallTaker,
                            window.Begin,
                            window.End);
                        continue;
                    }

                    foreach (var incident in window.Incidents)
                    {
                        // An incident dated before every logon in its window gets a null position.
                        incident.CallPosition = matchingLogonRecords
                            .Where(log => log.LogTime <= incident.IncidentDate)
                            .Select(log => log.Position)
                            .FirstOrDefault();
                    }
                }
            }
        }

        internal static IReadOnlyList<LogonLookupWindow> BuildLogonLookupWindows(
            IEnumerable<CADIncidentRecord> incidents)
        {
            return BuildLogonLookupWindows(incidents, DefaultPositionLogonLookback);
        }

        // Groups incidents by call-taker metadata, ordered by key for a fixed query order, and
        // sorts each group by incident date. A new window starts when an incident is more than the
        // lookback after the current window's first incident. For example, with 16 hours and
        // incidents at 01:00, 10:00 and 20:00, the first two share a window beginning 16 hours
        // before 01:00 and ending at 10:00. The 20:00 incident is 19 hours after 01:00, so it
        // starts a second window beginning at 04:00. Incidents without a date or metadata are
        // skipped.
        internal static IReadOnlyList<LogonLookupWindow> BuildLogonLookupWindows(
            IEnumerable<CADIncidentRecord> incidents,
            TimeSpan positionLogonLookback)
        {
            var lookupWindows = new List<LogonLookupWindow>();

            foreach (var callTakerGroup in incidents
                .Where(x => x.IncidentDate.HasValue && !string.IsNullOrWhiteSpace(x.Metadata))
                .GroupBy(x => x.Metadata!)
                .OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                var incidentsInGroup = callTakerGroup
                    .OrderBy(x => x.IncidentDate)
                    .ToList();

                var currentWindowIncidents = new List<CADIncidentRecord>();
                DateTime currentWindowStart = default;
                DateTime currentWindowEnd = default;

                // The incident list is copied before Clear, so each finished window keeps its own
                // list.
                void FlushWindow()
                {
                    if (!currentWindowIncidents.Any())
                    {
                        return;
                    }

                    lookupWindows.Add(new LogonLookupWindow(
                        CallTaker: callTakerGroup.Key,
                        Begin: currentWindowStart.Subtract(positionLogonLookback),
                        End: currentWindowEnd,
                        Incidents: currentWindowIncidents.ToList()));

                    currentWindowIncidents.Clear();
                }

                foreach (var incident in incidentsInGroup)
                {
                    var incidentDate = incident.IncidentDate!.Value;

                    if (!currentWindowIncidents.Any())
                    {
                        currentWindowStart = incidentDate;
                        currentWindowEnd = incidentDate;
                        currentWindowIncidents.Add(incident);
                        continue;
                    }

                    if (incidentDate - currentWindowStart > positionLogonLookback)
                    {
                        FlushWindow();
                        currentWindowStart = incidentDate;
                        currentWindowEnd = incidentDate;
                        currentWindowIncidents.Add(incident);
                        continue;
                    }

                    currentWindowEnd = incidentDate;
                    currentWindowIncidents.Add(incident);
                }

                FlushWindow();
            }

            return lookupWindows;
        }

        internal sealed record LogonLookupWindow(
            string CallTaker,
            DateTime Begin,
            DateTime End,
            IReadOnlyList<CADIncidentRecord> Incidents);

        // Tallies for the responder debug log. Applied counts matched radio log rows, not the
        // responders built from them.
        internal sealed class ResponderRowCounts
        {
            public int Returned { get; set; }
            public int Applied { get; set; }
            public int UnmatchedIncident { get; set; }
            public int MissingUnit { get; set; }
        }

        private static TimeSpan ResolvePositionLogonLookback(IJobExecutionContext context)
        {
            if (!QuartzUtils.TryParseParam<int>(context, PositionLogonLookbackHoursKey, null, out var hours) || hours <= 0)
            {
                return DefaultPositionLogonLookback;
            }

            return TimeSpan.FromHours(hours);
        }

        // Requires at least one incident as well as the setting, so no query runs for an empty
        // batch.
        internal static bool ShouldQueryPowerPhoneSecondaryCallTakers(
            IJobExecutionContext context,
            IReadOnlyDictionary<string, CADIncidentRecord> incidentsBySysId)
        {
            return incidentsBySysId.Any()
                && QuartzUtils.IsConnectorParameterTrue(context, PowerPhoneSecondaryCallTakerAdditionalPersonnelKey);
        }

        // For each call, keeps only the newest comment with source 2, a non-blank author and
        // trimmed text starting with "Q:". Blank text becomes NULL and fails the LIKE. Rows are
        // ordered by addtime, falling back to enttime, with ties broken by enttime and then uuid.
        // The author's full name is joined from apnames and may be null.
        internal static string PowerPhoneSecondaryCallTakerAdditionalPersonnelQuery(string cdccomnt, string apnames)
        {
            return $@"WITH PowerPhoneSecondaryCallTakers AS (
    SELECT
        cdcomnt.callid AS [IncidentId],
        NULLIF(LTRIM(RTRIM(cdcomnt.entrdby)), '') AS [PersonnelId],
        NULLIF(LTRIM(RTRIM(apnames.fullnam)), '') AS [Name],
        '{SecondaryCallTakerType}' AS [Type],
        ROW_NUMBER() OVER (
            PARTITION BY cdcomnt.callid
            ORDER BY COALESCE(cdcomnt.addtime, cdcomnt.enttime) DESC,
                cdcomnt.enttime DESC,
                cdcomnt.uuid DESC
        ) AS rn
    FROM {cdccomnt} cdcomnt
    LEFT OUTER JOIN {apnames} apnames
        ON apnames.[desc] = cdcomnt.entrdby
    WHERE
        cdcomnt.callid IN @SysIds
        AND cdcomnt.source = 2
        AND NULLIF(LTRIM(RTRIM(cdcomnt.entrdby)), '') IS NOT NULL
        AND NULLIF(LTRIM(RTRIM(cdcomnt.comment)), '') LIKE 'Q:%'
)
SELECT
    IncidentId,
    PersonnelId,
    Name,
    Type
FROM PowerPhoneSecondaryCallTakers
WHERE rn = 1";
        }

        // Adds each returned author as additional personnel on the matching incident. Ids are
        // trimmed first, and rows with a blank id or no matching incident are skipped. An entry
        // with the same personnel id and type, compared case-insensitively, is not added twice.
        // The list is created when it is null.
        internal static void ApplyPowerPhoneSecondaryCallTakers(
            IReadOnlyDictionary<string, CADIncidentRecord> incidentsBySysId,
            IEnumerable<PowerPhoneSecondaryCallTakerAdditionalPersonnelRecord> secondaryCallTakers)
        {
            foreach (var secondaryCallTaker in secondaryCallTakers)
            {
                var incidentId = secondaryCallTaker.IncidentId?.Trim();
                var personnelId = secondaryCallTaker.PersonnelId?.Trim();

                if (string.IsNullOrWhiteSpace(incidentId)
                    || string.IsNullOrWhiteSpace(personnelId)
                    || !incidentsBySysId.TryGetValue(incidentId, out var incident))
                {
                    continue;
                }

                var type = string.IsNullOrWhiteSpace(secondaryCallTaker.Type)
                    ? SecondaryCallTakerType
                    : secondaryCallTaker.Type.Trim();

                incident.AdditionalPersonnel ??= new List<CADAdditionalPersonnel>();
                if (incident.AdditionalPersonnel.Any(existing =>
                        string.Equals(existing.PersonnelId?.Trim(), personnelId, StringComparison.OrdinalIgnoreCase)
                        && string.Equals(existing.Type?.Trim(), type, StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }

                incident.AdditionalPersonnel.Add(new CADAdditionalPersonnel
                {
                    PersonnelId = personnelId,
                    Name = string.IsNullOrWhiteSpace(secondaryCallTaker.Name) ? null : secondaryCallTaker.Name.Trim(),
                    Type = type,
                });
            }
        }

        // Turns radio log rows into responders. It counts and drops rows whose trimmed incident id
        // has no incident, or that have neither a unit nor an officer. The rest are grouped by
        // incident, unit and officer, sorted by time, and folded into status times. For example, a
        // group with dispatched rows at 10:01 and 10:03 and an arrived row at 10:12 gives
        // DispatchedAt 10:01 and ArrivedAt 10:12.
        internal static List<CADIncidentResponder> BuildResponders(
            IEnumerable<ResponderRecord> records,
            IReadOnlyDictionary<string, CADIncidentRecord> incidentsByTrimmedId,
            SpillmanStatusCodes statusCodes,
            ResponderRowCounts? counts = null)
        {
            counts ??= new ResponderRowCounts();
            var matchedRows = new List<(ResponderRecord Record, string IncidentId, string UnitName, string ResponderId)>();

            foreach (var r in records)
            {
                counts.Returned++;

                var trimmedIncidentId = TrimToNull(r.IncidentId);
                var trimmedResponderId = TrimToNull(r.ResponderId);
                // The officer id stands in for the unit when the unit is blank, for grouping only.
                // UnitName on the responder below still comes from the raw unit and can stay null.
                var unitName = TrimToNull(r.UnitName) ?? trimmedResponderId;

                if (trimmedIncidentId is null || !incidentsByTrimmedId.ContainsKey(trimmedIncidentId))
                {
                    counts.UnmatchedIncident++;
                    continue;
                }

                if (unitName is null)
                {
                    counts.MissingUnit++;
                    continue;
                }

                // The responder id can be null here when no officer row was joined. All such rows
                // for a unit then group together.
                matchedRows.Add((r, trimmedIncidentId, unitName, trimmedResponderId!));
            }

            var responders = new List<CADIncidentResponder>();

            foreach (var grouped in matchedRows.GroupBy(x => (x.IncidentId, x.UnitName, x.ResponderId), x => x.Record))
            {
                var incident = incidentsByTrimmedId[grouped.Key.IncidentId];
                var sortedRecords = grouped
                    .OrderBy(r => r.Time)
                    .ToList();

                var responder = new CADIncidentResponder
                {
                    ResponderId = grouped.Key.ResponderId,
                    IncidentId = incident.SysId,
                    PersonnelId = grouped.Key.ResponderId,
                    UnitName = TrimToNull(sortedRecords[0].UnitName),
                    DispatchedBy = sortedRecords
                        .Select(r => r.DispatchedBy)
                        .FirstOrDefault(d => !string.IsNullOrWhiteSpace(d)),
                };

                foreach (var record in sortedRecords)
                {
                    var status = record.Status;
                    var timestamp = record.Time;
                    // Rows missing a code or a time cannot set a status time and are skipped.
                    if (status is null || timestamp is null)
                    {
                        continue;
                    }

                    UpdateResponderStatus(responder, status, timestamp.Value, statusCodes);
                }

                incident.Responders.Add(responder);
                responders.Add(responder);
            }

            counts.Applied = matchedRows.Count;

            return responders;
        }

        // Keys incidents by trimmed SysId. When trimming makes two ids equal, the first incident
        // wins.
        internal static Dictionary<string, CADIncidentRecord> TrimmedIncidentLookup(
            IEnumerable<CADIncidentRecord> incidents)
        {
            return incidents
                .GroupBy(i => i.SysId.Trim())
                .ToDictionary(g => g.Key, g => g.First());
        }

        private static string? TrimToNull(string? value)
        {
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }

        // Keeps the earliest time for each status kind. The rows already arrive in time order, and
        // the less-than check also keeps the earliest if they do not. Codes the classifier does
        // not place in these four kinds are ignored.
        private static void UpdateResponderStatus(
            CADIncidentResponder responder,
            string status,
            DateTime timestamp,
            SpillmanStatusCodes statusCodes)
        {
            switch (statusCodes.Classify(status))
            {
                case SpillmanResponderStatus.Dispatched:
                    if (responder.DispatchedAt is null || timestamp < responder.DispatchedAt)
                    {
                        responder.DispatchedAt = timestamp;
                    }
                    return;
                case SpillmanResponderStatus.Enroute:
                    if (responder.EnrouteAt is null || timestamp < responder.EnrouteAt)
                    {
                        responder.EnrouteAt = timestamp;
                    }
                    return;
                case SpillmanResponderStatus.Arrived:
                    if (responder.ArrivedAt is null || timestamp < responder.ArrivedAt)
                    {
                        responder.ArrivedAt = timestamp;
                    }
                    return;
                case SpillmanResponderStatus.Cleared:
                    if (responder.ClearedAt is null || timestamp < responder.ClearedAt)
                    {
                        responder.ClearedAt = timestamp;
                    }
                    return;
                default:
                    return;
            }
        }

        // Filled by Dapper from the column aliases in the aplilog query. CallTaker is not selected
        // there, so it stays null.
        private class LogonRecord
        {
            public string? CallTaker { get; set; }
            public DateTime? LogTime { get; set; }
            public string? Position { get; set; }
        }

        internal class PowerPhoneSecondaryCallTakerAdditionalPersonnelRecord
        {
            public string? IncidentId { get; set; }
            public string? PersonnelId { get; set; }
            public string? Name { get; set; }
            public string? Type { get; set; }
        }

        internal class ResponderRecord
        {
            public string? ResponderId { get; set; }
            public string? IncidentId { get; set; }
            public string? PersonnelId { get; set; }
            public string? UnitName { get; set; }
            public string? DispatchedBy { get; set; }
            public DateTime? Time { get; set; }
            public string? Status { get; set; }
        }

        // Property names match the cdhist column names so Dapper can map the rows without aliases.
        private class Cdhist
        {
            public string? callid { get; set; }
            public string? agency { get; set; }
            public DateTime? opened { get; set; }
            public string? dispos { get; set; }
            public DateTime? closed { get; set; }
        }

        private enum IncidentDateKind
        {
            CDCallReportedTime,
            CDHistOpened
        }

        // One snapshot of this run's settings and resolved source names, built once in DoWork and
        // passed to the query helpers.
        private class Config
        {
            public required DateTimeOffset TimeBegin { get; set; }
            public required DateTimeOffset TimeEnd { get; set; }
            public required IncidentDateKind IncidentDateSource { get; set; }
            public required bool SkipCdhist { get; set; }
            public required bool IsBackfill { get; set; }
            public required bool VeldabexKludge { get; set; }
            public required string CursorMode { get; set; }
            public required bool UseComplainant { get; set; }
            public required bool ExcludeAPLILog { get; set; }
            public required TimeSpan PositionLogonLookback { get; set; }
            public required string SourceCDCall { get; set; }
            public required string SourceCDHist { get; set; }
            public required string SourceCDCComnt { get; set; }
            public required string SourceGBAddr { get; set; }
            public required string SourceRLMain { get; set; }
            public required string SourceAPLILog { get; set; }
            public required string SourceAPNames { get; set; }
            public required string SourceCDUnitO { get; set; }
            public required string SourceNMMain { get; set; }
        }
    }
}
