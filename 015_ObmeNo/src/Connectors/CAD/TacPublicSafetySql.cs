/*
 * Pulls closed calls, their narrative notes and their unit responders from a SQL Server CAD
 * database and uploads them as incident records. DoWork resolves the time window and settings,
 * reads incidents whose closed time falls in the window through the views-mode or tables-mode
 * query, then fetches notes (tables mode only) and responders in chunks of candidate SysIds. A
 * child query that fails with record-specific conversion errors is split in halves under a shared
 * re-query budget, so only incidents whose rows cannot be read are held back; other failures abort
 * the run. Held incidents are removed before upload, and the returned cursor is capped at the
 * earliest held closed time so it does not move past them. The static builders produce the SQL
 * text and interpolate only source and column names that pass the regex checks.
 */
using Dapper;
using ObmeNo.Core;
using ObmeNo.Core.Jobs;
using ObmeNo.Core.Utils;
using ObmeNo.Models.CAD;
using ObmeNo.Models.Data;
using Microsoft.Data.SqlClient;
using Quartz;
using System.Net.Http;
using System.Data;
using System.Text.RegularExpressions;
using System.ComponentModel.DataAnnotations;

namespace ObmeNo.Connectors.CAD;

/// <summary>
/// Connector for the TAC Public Safety SQL Server database.
///
/// Every query runs NOLOCK against either:
/// - call/unit views (GOVCALLS/GOVUNITS views; default), or
/// - call/unit tables (CALL/UNIT).
/// </summary>
[DisallowConcurrentExecution]
[Connector("1.1.0", "TAC_PUBLIC_SAFETY_SQL")]
[ConnectorVariable("db.host", false, typeof(string), "Host*")]
[ConnectorVariable("db.database", false, typeof(string), "Database name*")]
[ConnectorVariable("db.integratedsecurity", false, typeof(bool), "Use integrated security")]
[ConnectorVariable("db.user", false, typeof(string), "Username")]
[ConnectorVariable("db.password", true, typeof(string), "Password")]
// TAC variants differ enough that the schema is an explicit choice, not something
// inferred from which objects happen to exist:
//   views  - GOVCALLS/GOVUNITS views.
//   tables - raw CALL/UNIT tables with bit-flag columns and split date/time
//            fields.
[ConnectorVariable("source.mode", false, typeof(string), "Source schema", Options = [SourceModeViews + "|GOVCALLS/GOVUNITS views (Privinia default)", SourceModeTables + "|CALL/UNIT tables"], DefaultValue = SourceModeViews, Scope = VariableScope.Both)]
[ConnectorVariable("source.call", false, typeof(string), "Call table/view (default [GOVCALLS] for views, [CALL] for tables)", Scope = VariableScope.Both)]
[ConnectorVariable("source.unit", false, typeof(string), "Unit table/view (default [GOVUNITS] for views, [UNIT] for tables)", Scope = VariableScope.Both)]
// Call type column(s) read by the views-mode query.
[ConnectorVariable(IncidentTypeColumnsKey, false, typeof(string), "Views mode only: call type column(s) in the call view, comma separated (up to 5), first non-blank wins (default " + DefaultIncidentTypeColumn + "; e.g. INCIDENTTYPE,INCIDENTTYPE2)", Scope = VariableScope.Both)]
[VisibleIf(IncidentTypeColumnsKey, "source.mode", SourceModeViews)]
[ConnectorVariable("time_back", false, typeof(string), "Time back to query ([days.]hh:mm) (default 00:30, 30 minutes)", Scope = VariableScope.Both)]
[ConnectorVariable("time_fixed", false, typeof(bool), "Backfill enabled (overrides \"Time back\")", Scope = VariableScope.Both)]
[ConnectorVariable("time_begin", false, typeof(string), "Backfill: Beginning time (yyyy-mm-dd hh:mm)", Scope = VariableScope.Both)]
[ConnectorVariable("time_end", false, typeof(string), "Backfill: End time", Scope = VariableScope.Both)]
[ConnectorVariable("max_lookback_hours", false, typeof(int), "Maximum lookback in hours — caps how far back a stale cursor can reach so an idle/reconnected connector can't issue an oversized catch-up query (default: 8)", DefaultValue = "8", Scope = VariableScope.Both)]
public class TacPublicSafetySql(IHttpClientFactory httpClientFactory, Serilog.ILogger logger, AppConnectService appConnectService, Func<AppDBContext> dbContextFactory) : CADConnectorJob(httpClientFactory, dbContextFactory, appConnectService, logger)
{
    // Used as the fallback window length when time_back is not set; 30 minutes, matching the
    // default named in the time_back setting's label.
    private static readonly TimeSpan DefaultTimeBack = new(hours: 0, minutes: 30, seconds: 0);
    public const string SourceModeViews = "views";
    public const string SourceModeTables = "tables";
    public const string DefaultSourceMode = SourceModeViews;
    public const string DefaultViewCallSource = "[GOVCALLS]";
    public const string DefaultViewUnitSource = "[GOVUNITS]";
    public const string DefaultTableCallSource = "[CALL]";
    public const string DefaultTableUnitSource = "[UNIT]";
    // Backwards-compatible aliases for the views defaults.
    public const string DefaultCallSource = DefaultViewCallSource;
    public const string DefaultUnitSource = DefaultViewUnitSource;
    // Key of the comma-separated setting read by TryGetIncidentTypeColumns; the same constant
    // drives the VisibleIf attribute, so the setting is only shown in views mode.
    public const string IncidentTypeColumnsKey = "source.incident_type_columns";
    public const string DefaultIncidentTypeColumn = "INCIDENTTYPE";
    // Limits on the incident type setting: at most 5 distinct columns after de-duplication, and at
    // most 512 characters of raw text before parsing starts.
    internal const int MaxIncidentTypeColumns = 5;
    internal const int MaxIncidentTypeColumnsLength = 512;
    // SQL Server error 207 is raised for a column name the source does not have;
    // IsInvalidColumnFailure looks for it to give call-view column drift its own log message.
    private const int InvalidColumnSqlErrorNumber = 207;
    // Each child query binds up to 1000 SysIds, and in views mode up to 1000 incident numbers as
    // well. Dapper expands each list into one parameter per value, so a chunk stays at 2000 or
    // fewer, under SQL Server's limit of 2100 parameters per request.
    private const int SqlParameterChunkSize = 1000;
    // Total re-queries that failure isolation may spend in one run, shared by every chunk and by
    // both the notes and responder queries.
    internal const int MaxIsolationQueries = 200;
    // Errors in this set are treated as caused by individual bad rows, which makes bisecting the
    // SysId list worthwhile. Any other error means the whole query is broken and aborts the run.
    private static readonly HashSet<int> RecordSpecificSqlErrorNumbers =
    [
        241, // conversion failed when converting date and/or time
        242,
        245, // conversion failed when converting varchar/nvarchar to int
        248,
        293,
        295,
        517,
        8114, // error converting data type
        8115, // arithmetic overflow converting expression to data type
        8134, // divide by zero
    ];
    // Companion errors SQL Server reports alongside a record-specific error; on
    // their own they do not make a failure record-specific.
    private static readonly HashSet<int> NonDiagnosticCompanionSqlErrorNumbers =
    [
        3621, // The statement has been terminated.
    ];
    // Mutable counter shared by reference across recursive isolation calls and chunks, so spending
    // in one branch reduces what every later branch can use.
    internal sealed class IsolationBudget(int remaining)
    {
        public int Remaining { get; private set; } = remaining;

        /// <summary>
        /// All-or-nothing: with Remaining 1 and count 2 it returns false and Remaining stays 1;
        /// nothing is ever partly consumed.
        /// </summary>
        public bool TryConsume(int count)
        {
            if (Remaining < count)
            {
                return false;
            }

            Remaining -= count;
            return true;
        }
    }
    // Accepts one to three dot-separated parts, each either a plain identifier or a bracketed name
    // without ']', CR, LF or ';'. For example GOVCALLS, dbo.GOVCALLS and db.dbo.[GOVCALLS] pass,
    // while a four-part name, a space outside brackets or a trailing ';' fail.
    private static readonly Regex SqlSourceRegex = new(
        @"^(?:[A-Za-z_][A-Za-z0-9_]*|\[[^\]\r\n;]+\])(?:\.(?:[A-Za-z_][A-Za-z0-9_]*|\[[^\]\r\n;]+\])){0,2}$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
    // Only a safe plain name or one safe bracketed name is accepted per
    // incident type column position.
    private static readonly Regex SqlColumnNameRegex = new(
        @"^(?:[A-Za-z_][A-Za-z0-9_]{0,127}|\[[^\]\p{C};\s][^\]\p{C};]{0,127}\])\z",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public override async Task<ConnectorRunResults> DoWork(IJobExecutionContext context, Dictionary<string, object> lastRunData)
    {
        Logger.Information("Running TAC Public Safety SQL connector");

        // Every early exit before the connection opens hands lastRunData to
        // IncompletePreservingState, so a configuration error yields an incomplete run built from
        // the previous state.
        if (!Core.Utils.SQLUtils.CheckSQLConfiguration(Logger, context)) return ConnectorRunResults.IncompletePreservingState(lastRunData);

        var fixedDates = Core.Utils.QuartzUtils.IsConnectorParameterTrue(context, "time_fixed");
        // A null interval means the time settings could not be resolved; the run stops below with
        // the previous state kept.
        var timeInterval = Core.Utils.Utils.CalculateTimeInterval(fixedDates,
            Core.Utils.QuartzUtils.TrimmedParam(context, "time_back"), DefaultTimeBack,
            Core.Utils.QuartzUtils.TrimmedParam(context, "time_begin"), Core.Utils.QuartzUtils.TrimmedParam(context, "time_end"),
            Logger);

        if (timeInterval == null) return ConnectorRunResults.IncompletePreservingState(lastRunData);

        var timeBegin = timeInterval.Value.Item1;
        var timeEnd = timeInterval.Value.Item2;

        // Outside a backfill, the start of the call query's window follows the
        // stale cursor, capped at the maximum lookback.
        if (!fixedDates)
        {
            // A missing, non-positive or unparsable max_lookback_hours falls back to 8 hours and
            // is logged.
            context.MergedJobDataMap.TryGetString("max_lookback_hours", out var lookbackRaw);
            var lookback = StaleCursorLookback.ResolvePositiveIntSetting(lookbackRaw, 8, out var lookbackInvalid);
            if (lookbackInvalid)
            {
                Logger.Warning("Invalid max_lookback_hours {Raw}; using default 8", lookbackRaw);
            }

            // The span requested by time_back is passed along with the last run's data, so
            // ResolveWindowStart can choose a start from the stale cursor, bounded by the lookback
            // hours. Only timeBegin is replaced; timeEnd keeps the computed end.
            var now = DateTime.Now;
            var requestedSpan = timeEnd.LocalDateTime - timeBegin.LocalDateTime;
            var (floor, floorSource, rawClosedTime) = StaleCursorLookback.ResolveWindowStart(lastRunData, now, requestedSpan, TimeSpan.FromHours(lookback));
            StaleCursorLookback.LogWindowStart(Logger, floorSource, rawClosedTime, now, lookback);

            timeBegin = StaleCursorLookback.AsLocalOffset(floor);
        }

        // The mode is resolved first because it selects the default call and unit sources below,
        // and decides whether the incident type setting is parsed at all.
        if (!TryGetSourceMode(context, out var sourceMode)) return ConnectorRunResults.IncompletePreservingState(lastRunData);

        if (!TryGetSqlSource(context, "source.call", DefaultCallSourceFor(sourceMode), out var callSource)
            || !TryGetSqlSource(context, "source.unit", DefaultUnitSourceFor(sourceMode), out var unitSource))
        {
            return ConnectorRunResults.IncompletePreservingState(lastRunData);
        }
        if (!TryGetIncidentTypeColumns(context, sourceMode, out var incidentTypeColumns))
        {
            return ConnectorRunResults.IncompletePreservingState(lastRunData);
        }

        Logger.Information("Config: sourceMode={SourceMode}, callSource={CallSource}, unitSource={UnitSource}, incidentTypeColumns={IncidentTypeColumns}, timeBegin={TimeBegin}, timeEnd={TimeEnd}",
            sourceMode, callSource, unitSource, string.Join(",", incidentTypeColumns), timeBegin, timeEnd);

        var config = new Config
        {
            SourceMode = sourceMode,
            CallSource = callSource,
            UnitSource = unitSource,
            IncidentTypeColumns = incidentTypeColumns,
            TimeBegin = timeBegin,
            TimeEnd = timeEnd
        };

        // One connection serves the incident query and every child query of the run, and is
        // disposed when DoWork returns or throws.
        await using var connection = Core.Utils.SQLUtils.OpenMSSQLConnection(Logger, context);

        // Rows with a blank SysId are dropped, and when a SysId repeats only its first row is
        // kept, so each dictionary key maps to exactly one record.
        var incidents = (await QueryIncidents(config, connection))
            .Where(m => !string.IsNullOrWhiteSpace(m.SysId))
            .GroupBy(m => m.SysId!)
            .ToDictionary(m => m.Key, m => m.First());

        Logger.Information("Fetched {IncidentCount} incidents", incidents.Count);

        // Nothing was found in the window, so no upload or child query runs.
        if (!incidents.Any()) return new ConnectorRunResults();

        // In views mode responders are matched by incident number, so a call with a
        // blank incident number cannot be bound to its units and is held back.
        var blankSysIds = config.SourceMode == SourceModeViews
            ? incidents
                .Where(kv => kv.Value.Number is { } number && string.IsNullOrWhiteSpace(number))
                .Select(kv => kv.Key)
                .ToList()
            : [];

        foreach (var sysId in blankSysIds)
        {
            Logger.Warning("Holding TAC incident {SysId} because its blank incident number cannot be bound to match its responders in {UnitSource}", sysId, config.UnitSource);
        }

        // Ordinal comparison matches the dictionary keys. These are the SysIds whose child rows
        // are queried.
        var candidateSysIds = incidents.Keys
            .Except(blankSysIds, StringComparer.Ordinal)
            .ToArray();

        // Children are fetched for the whole candidate set before any incident is
        // removed or uploaded.
        var allNotes = new List<CADIncidentRecordNote>();
        // Kept in lists across chunks, then distributed by IncidentId.
        var allResponders = new List<CADIncidentResponder>();
        // SysId -> (child kind, failure): every incident whose child rows could not
        // be queried this run. These are held back from the upload rather than
        // uploaded with missing notes/responders.
        var failedChildren = new Dictionary<string, (string Kind, Exception Failure)>(StringComparer.Ordinal);
        var isolationBudget = new IsolationBudget(MaxIsolationQueries);
        // SysIds that failed in a multi-row group after the budget ran out, so they were held
        // without being confirmed as individually bad.
        var budgetExhausted = new HashSet<string>(StringComparer.Ordinal);

        foreach (var chunk in candidateSysIds.Chunk(SqlParameterChunkSize))
        {
            if (config.SourceMode == SourceModeTables)
            {
                // In tables mode notes come from a separate query; in views mode they were already
                // attached by AddConsolidatedNote during QueryIncidents.
                var noteResult = await QueryIsolatingFailures(chunk, ids => QueryTableConsolidatedNotes(config, connection, ids), isolationBudget);
                allNotes.AddRange(noteResult.Rows);
                foreach (var (sysId, failure) in noteResult.Failed)
                {
                    failedChildren.TryAdd(sysId, ("narrative notes", failure));
                }
                budgetExhausted.UnionWith(noteResult.Unisolated);
            }

            // The incident numbers are recomputed for each sub-list the isolator passes in, so a
            // bisected half binds only the numbers of its own SysIds.
            var responderResult = await QueryIsolatingFailures(chunk, ids => QueryResponders(config, connection, ids, IncidentNumbersFor(incidents, ids)), isolationBudget);
            allResponders.AddRange(responderResult.Rows);
            foreach (var (sysId, failure) in responderResult.Failed)
            {
                failedChildren.TryAdd(sysId, ("responders", failure));
            }
            budgetExhausted.UnionWith(responderResult.Unisolated);

            // Flags a views-mode chunk that had incident numbers to match, had no failures and
            // still returned no responders. This points to a type or format mismatch between the
            // call and unit incident numbers rather than calls without units.
            if (IsSuspiciousEmptyResponderChunk(config.SourceMode, IncidentNumbersFor(incidents, chunk).Count, responderResult.Failed.Count, responderResult.Rows.Count))
            {
                Logger.Warning("TAC responder query returned no rows from {UnitSource} for a chunk of {ChunkSize} incidents; if these calls had units, check that its INCIDENTNUMBER matches the call source's incident number in type and format", config.UnitSource, chunk.Length);
            }
        }

        // When every candidate failed with the same SQL error, the failure is
        // reported once as source-wide instead of once per incident.
        var confirmedFailure = CommonFailureErrorNumber(candidateSysIds.Length, failedChildren.Values.Select(held => held.Failure).ToList());
        if (confirmedFailure is { } failureNumber)
        {
            Logger.Error("TAC child row queries failed for all {CandidateCount} candidate incidents (SQL error {SqlErrorNumber}); the failure is likely view-wide (check sp_helptext on {UnitSource}), not record-specific. Holding SysIds {HeldSysIds}",
                candidateSysIds.Length, failureNumber, config.UnitSource, failedChildren.Keys.ToList());
        }
        else
        {
            foreach (var (sysId, (kind, failure)) in failedChildren)
            {
                // Every key in failedChildren is still in incidents at this point, because removal
                // happens further down; TryGetValue only guards the Number lookup.
                incidents.TryGetValue(sysId, out var incident);
                Logger.Warning(failure, "Holding TAC incident {SysId} ({Number}) because its {ChildKind} could not be queried (SQL error {SqlErrorNumber})", sysId, incident?.Number, kind, (failure as SqlException)?.Number);
            }
        }

        if (budgetExhausted.Count > 0)
        {
            Logger.Warning("TAC child row isolation budget of {MaxIsolationQueries} re-queries was exhausted; {UnisolatedCount} held incidents were not individually confirmed as having bad source records and will be retried next run", MaxIsolationQueries, budgetExhausted.Count);
        }

        // Holds both incidents whose children failed and blank-numbered ones. Keys missing from
        // the dictionary are ignored, so a SysId listed twice is removed only once.
        var held = RemoveHeldIncidents(incidents, failedChildren.Keys.Concat(blankSysIds));
        if (held.Count > 0)
        {
            // held.Count + incidents.Count restores the count from before removal, for example 3
            // held + 47 kept = 50.
            Logger.Warning("Holding {HeldCount} of {CandidateCount} TAC incidents until their source records can be read", held.Count, held.Count + incidents.Count);
        }

        if (config.SourceMode == SourceModeTables)
        {
            Logger.Information("Fetched {NoteCount} consolidated narrative notes", allNotes.Count);
        }
        Logger.Information("Fetched {ResponderCount} responders", allResponders.Count);

        foreach (var note in allNotes)
        {
            // A child row whose IncidentId is null or belongs to a held or unknown incident is
            // skipped.
            if (note.IncidentId != null && incidents.TryGetValue(note.IncidentId, out var incident))
            {
                incident.Notes.Add(note);
            }
        }

        foreach (var responder in allResponders)
        {
            if (responder.IncidentId != null && incidents.TryGetValue(responder.IncidentId, out var incident))
            {
                incident.Responders.Add(responder);
            }
        }

        // Everything found was held. The result carries the previous LAST_CLOSED_TIME_QUERIED, if
        // there was one, and is marked incomplete, so the window does not advance past the held
        // calls.
        if (incidents.Count == 0)
        {
            Logger.Error("No TAC Public Safety incidents uploaded this run: all {HeldCount} candidates are held because their source records could not be queried", held.Count);
            // Keep the previous cursor and leave the run incomplete.
            var failedResult = new ConnectorRunResults { RunIncomplete = true };
            if (lastRunData.TryGetValue("LAST_CLOSED_TIME_QUERIED", out var retainedCursor))
            {
                failedResult.Data["LAST_CLOSED_TIME_QUERIED"] = retainedCursor;
            }
            return failedResult;
        }

        Logger.Information("Uploading {Count} incidents ({WithNotes} with notes, {WithResponders} with responders)",
            incidents.Count,
            incidents.Values.Count(incident => incident.Notes.Count > 0),
            incidents.Values.Count(incident => incident.Responders.Count > 0));

        // Only the incidents that were not held are passed to the upload; the last run data lets
        // DoPlainUpload build results.Data.
        var results = await DoPlainUpload(incidents.Select(keyval => keyval.Value), lastRunData, null, null);

        // The cursor must not move past an incident that was held back.
        if (held.Count > 0)
        {
            // The capping runs after the upload, because it edits the cursor that the upload
            // returned in results.Data.
            CapCursorAtHeldIncidents(results.Data, held);
            results.RunIncomplete = true;
        }

        // During a backfill the cursor handling is delegated to PreserveCursorOnBackfill with both
        // the new and previous run data.
        if (fixedDates)
        {
            StaleCursorLookback.PreserveCursorOnBackfill(results.Data, lastRunData);
        }

        return results;
    }

    // Emits one note per call row whose NARATIVE is not blank, with NoteId '<PK>:narrative'.
    // NoteBy falls back from DIS to [USER], and NoteAt falls back from LASTUPDATE to the call's
    // combined DATE and TRC. The @SysIds list is expanded by Dapper into an IN list.
    public static string BuildTableConsolidatedNotesQuery(string callSource)
    {
        // In table mode the call's notes live in CALL.NARATIVE on the call row.
        var noteAt = DateTimeFromPartsExpression("c.DATE", "c.TRC");
        return $@"SELECT
    CONCAT(CONVERT(varchar(64), c.PK), ':narrative') AS 'NoteId',
    CONVERT(varchar(64), c.PK) AS 'IncidentId',
    NULLIF(LTRIM(RTRIM(c.NARATIVE)), '') AS 'Note',
    COALESCE(NULLIF(LTRIM(RTRIM(c.DIS)), ''), NULLIF(LTRIM(RTRIM(c.[USER])), '')) AS 'NoteBy',
    COALESCE(c.LASTUPDATE, {noteAt}) AS 'NoteAt'
FROM {callSource} c WITH (NOLOCK)
WHERE CONVERT(varchar(64), c.PK) IN @SysIds
AND NULLIF(LTRIM(RTRIM(c.NARATIVE)), '') IS NOT NULL";
    }

    // Incidents are selected by a closed time derived from the units: the latest combined CLR_DATE
    // and TCL for each TRN_NO. A call with no cleared unit inside the prefilter has no ClosedCalls
    // row and is dropped by the inner join.
    public static string BuildTableIncidentsQuery(string callSource, string unitSource)
    {
        // For example, with @TimeBegin at 10:00 on some day, the CTE prefilter keeps unit rows
        // cleared from midnight two days earlier. Clears on those earlier days still take part in
        // MAX, and the outer BETWEEN on ClosedAt decides the final set.
        var closedAt = DateTimeFromPartsExpression("u.CLR_DATE", "u.TCL");
        var callReceivedAt = DateTimeFromPartsExpression("c.DATE", "c.TRC");

        return $@"-- TAC does not expose a reliable call-level closed timestamp in table mode.
-- Compute it from the latest cleared unit, then filter on that value.
;WITH UnitClears AS (
    SELECT
        u.TRN_NO,
        {closedAt} AS ClosedAt
    FROM {unitSource} u WITH (NOLOCK)
    WHERE u.CLR_DATE IS NOT NULL
    -- Prefilter UNIT rows by clear date to avoid scanning old history; the
    -- final ClosedAt BETWEEN filter below is the correctness boundary.
    AND u.CLR_DATE >= DATEADD(DAY, -2, CONVERT(date, @TimeBegin))
),
ClosedCalls AS (
    SELECT
        TRN_NO,
        MAX(ClosedAt) AS ClosedAt
    FROM UnitClears
    WHERE ClosedAt IS NOT NULL
    GROUP BY TRN_NO
)
SELECT
    -- Normalize legacy DBF-style padded strings in SQL so Dapper maps clean
    -- values and output-only cleanup stays out of C# post-processing.
    CONVERT(varchar(64), c.PK) AS 'SysId',
    CONVERT(varchar(50), c.TRN_NO) AS 'Number',
    {CaseNumberExpression("c")} AS 'CaseNumber',
    NULLIF(LTRIM(RTRIM(c.CODE)), '') AS 'IncidentType',
    NULLIF(LTRIM(RTRIM(c.FCODE)), '') AS 'InitialIncidentType',
    {AgencyTypeExpression("c")} AS 'AgencyType',
    NULLIF(LTRIM(RTRIM(c.AGENCY)), '') AS 'Agency',
    {callReceivedAt} AS 'IncidentDate',
    {callReceivedAt} AS 'CallReceivedTime',
    closed.ClosedAt AS 'ClosedAt',
    NULLIF(LTRIM(RTRIM(c.DISPO)), '') AS 'Disposition',
    {LocationExpression("c")} AS 'Location',
    NULLIF(LTRIM(RTRIM(c.P)), '') AS 'Priority',
    CONVERT(varchar(32), c.LATITUDE) AS 'Latitude',
    CONVERT(varchar(32), c.LONGITUDE) AS 'Longitude',
    NULLIF(LTRIM(RTRIM(c.SOURCEPOS)), '') AS 'CallPosition',
    NULLIF(LTRIM(RTRIM(c.DIS)), '') AS 'CallTakerId',
    NULL AS 'AdditionalContext',
    NULLIF(LTRIM(RTRIM(c.RESPONSE)), '') AS 'ResponseArea'
FROM {callSource} c WITH (NOLOCK)
INNER JOIN ClosedCalls closed ON closed.TRN_NO = c.TRN_NO
WHERE closed.ClosedAt BETWEEN @TimeBegin AND @TimeEnd
AND NULLIF(LTRIM(RTRIM(c.PK)), '') IS NOT NULL";
    }

    // Units join to calls on TRN_NO, and rows are limited to calls whose PK is in @SysIds.
    // DispatchedBy prefers the unit's CAD value, then the call's DISP2, and each timestamp is
    // rebuilt from split date and time columns.
    public static string BuildTableRespondersQuery(string callSource, string unitSource)
    {
        var dispatchedAt = DateTimeFromPartsExpression("u.TDP_DATE", "u.TDP");
        var enrouteAt = DateTimeFromPartsExpression("u.ENR_DATE", "u.ENR");
        var arrivedAt = DateTimeFromPartsExpression("u.ARV_DATE", "u.TAR");
        var clearedAt = DateTimeFromPartsExpression("u.CLR_DATE", "u.TCL");

        return $@"SELECT
    CONVERT(varchar(64), u.PK) AS 'ResponderId',
    CONVERT(varchar(64), c.PK) AS 'IncidentId',
    NULLIF(LTRIM(RTRIM(u.BADGE1)), '') AS 'PersonnelId',
    NULLIF(LTRIM(RTRIM(u.UNIT)), '') AS 'UnitName',
    COALESCE(NULLIF(LTRIM(RTRIM(u.CAD)), ''), NULLIF(LTRIM(RTRIM(c.DISP2)), '')) AS 'DispatchedBy',
    {dispatchedAt} AS 'DispatchedAt',
    {enrouteAt} AS 'EnrouteAt',
    {arrivedAt} AS 'ArrivedAt',
    {clearedAt} AS 'ClearedAt'
FROM {unitSource} u WITH (NOLOCK)
INNER JOIN {callSource} c WITH (NOLOCK) ON c.TRN_NO = u.TRN_NO
WHERE CONVERT(varchar(64), c.PK) IN @SysIds";
    }

    // When no incident type columns are passed, the default single INCIDENTTYPE column is used.
    // The Note, NoteBy, NoteAt and NoteId columns map onto TacIncidentRecord and are turned into a
    // note by AddConsolidatedNote.
    public static string BuildViewIncidentsQuery(string callSource, IReadOnlyList<string>? incidentTypeColumns = null)
    {
        return $@"SELECT
    CONVERT(varchar(64), c.SYSID) AS 'SysId',
    CONVERT(varchar(50), c.INCIDENTNUMBER) AS 'Number',
    NULLIF(LTRIM(RTRIM(c.CASEID)), '') AS 'CaseNumber',
    {IncidentTypeExpression("c", incidentTypeColumns)} AS 'IncidentType',
    NULL AS 'InitialIncidentType',
    NULLIF(LTRIM(RTRIM(c.AGENCYTYPE)), '') AS 'AgencyType',
    NULLIF(LTRIM(RTRIM(c.AGENCY)), '') AS 'Agency',
    c.INCIDENTDATE AS 'IncidentDate',
    COALESCE(c.CALLRECEIVEDTIME, c.DATEOFCALL, c.INCIDENTDATE) AS 'CallReceivedTime',
    c.CLOSEDATE AS 'ClosedAt',
    NULLIF(LTRIM(RTRIM(c.DISPOSITION)), '') AS 'Disposition',
    NULLIF(LTRIM(RTRIM(c.LOCATION)), '') AS 'Location',
    NULLIF(LTRIM(RTRIM(c.PRIORITY)), '') AS 'Priority',
    CONVERT(varchar(32), c.LATITUDE) AS 'Latitude',
    CONVERT(varchar(32), c.LONGITUDE) AS 'Longitude',
    NULLIF(LTRIM(RTRIM(c.CALLERNUMBER)), '') AS 'CallerNumber',
    {CallerNameExpression("c")} AS 'CallerName',
    NULLIF(LTRIM(RTRIM(c.CALLPOSITION)), '') AS 'CallPosition',
    NULLIF(LTRIM(RTRIM(c.CALLTAKER)), '') AS 'CallTakerId',
    NULLIF(LTRIM(RTRIM(c.CALLSOURCE)), '') AS 'CallSource',
    NULL AS 'AdditionalContext',
    NULLIF(LTRIM(RTRIM(c.RESPONSEAGENCY)), '') AS 'ResponseArea',
    CONCAT(CONVERT(varchar(64), c.SYSID), ':note') AS 'NoteId',
    -- TAC exposed the consolidated narrative as NOTEAT even though it is varchar.
    NULLIF(LTRIM(RTRIM(c.NOTEAT)), '') AS 'Note',
    COALESCE(NULLIF(LTRIM(RTRIM(c.CALLTAKER)), ''), NULLIF(LTRIM(RTRIM(c.DISPATCHER)), '')) AS 'NoteBy',
    COALESCE(c.CALLRECEIVEDTIME, c.DATEOFCALL, c.INCIDENTDATE) AS 'NoteAt'
FROM {callSource} c WITH (NOLOCK)
WHERE c.CLOSEDATE BETWEEN @TimeBegin AND @TimeEnd
AND NULLIF(LTRIM(RTRIM(c.SYSID)), '') IS NOT NULL";
    }

    // The join on INCIDENTNUMBER can match calls that share a number. The extra SysId filter keeps
    // only rows for the requested calls, while the IncidentNumbers list narrows the unit rows
    // themselves.
    public static string BuildViewRespondersQuery(string callSource, string unitSource)
    {
        return $@"SELECT
    {ResponderIdExpression("c", "u")} AS 'ResponderId',
    CONVERT(varchar(64), c.SYSID) AS 'IncidentId',
    NULLIF(LTRIM(RTRIM(u.PERSONNELID)), '') AS 'PersonnelId',
    NULLIF(LTRIM(RTRIM(u.UNITNAME)), '') AS 'UnitName',
    NULLIF(LTRIM(RTRIM(c.DISPATCHER)), '') AS 'DispatchedBy',
    u.DISPATCHEDAT AS 'DispatchedAt',
    u.ENROUTEAT AS 'EnrouteAt',
    u.ARRIVEDAT AS 'ArrivedAt',
    u.CLEAREDAT AS 'ClearedAt'
FROM {unitSource} u WITH (NOLOCK)
INNER JOIN {callSource} c WITH (NOLOCK) ON u.INCIDENTNUMBER = c.INCIDENTNUMBER
-- Filter unit rows on their own incident number so SQL Server can discard other calls'
-- unit rows before evaluating the vendor view's computed datetime columns; a malformed
-- unit row on an unrelated call must not fail this query. The SYSID predicate keeps the
-- incident identity mapping exact.
WHERE u.INCIDENTNUMBER IN @IncidentNumbers
AND CONVERT(varchar(64), c.SYSID) IN @SysIds";
    }

    // Rejects any column that fails the name regex, even though TryParseIncidentTypeColumns has
    // already checked it, because this method is public and interpolates the name straight into
    // SQL. Each column is converted to nvarchar(max), trimmed and blanked to NULL. With
    // INCIDENTTYPE,INCIDENTTYPE2 the result is COALESCE of two such terms, so the first non-blank
    // one wins.
    public static string IncidentTypeExpression(string callAlias, IReadOnlyList<string>? columns = null)
    {
        var resolvedColumns = columns is { Count: > 0 } ? columns : [DefaultIncidentTypeColumn];
        foreach (var column in resolvedColumns)
        {
            if (!SqlColumnNameRegex.IsMatch(column))
            {
                throw new ArgumentException("Incident type column is not a single plain or bracketed name", nameof(columns));
            }
        }
        var candidates = resolvedColumns.Select(column => $"NULLIF(LTRIM(RTRIM(CONVERT(nvarchar(max), {callAlias}.{BracketColumn(column)}))), '')").ToList();
        return candidates.Count == 1 ? candidates[0] : "COALESCE(" + string.Join(", ", candidates) + ")";
    }

    // In tables mode the raw value is ignored and always resolves to the default single column
    // with no error, so a bad value cannot block a tables-mode run.
    public static bool TryResolveIncidentTypeColumns(string sourceMode, string? raw, out IReadOnlyList<string> columns, out string? error)
    {
        // The setting only applies to the views-mode query.
        if (sourceMode != SourceModeViews)
        {
            columns = [DefaultIncidentTypeColumn];
            error = null;
            return true;
        }

        return TryParseIncidentTypeColumns(raw, out columns, out error);
    }

    // Every failure path still sets columns to the default alongside the error text. A null or
    // blank raw value succeeds with the default.
    public static bool TryParseIncidentTypeColumns(string? raw, out IReadOnlyList<string> columns, out string? error)
    {
        error = null;
        if (string.IsNullOrWhiteSpace(raw))
        {
            columns = [DefaultIncidentTypeColumn];
            return true;
        }

        // The length check runs before splitting, so an oversized value is rejected without
        // scanning its parts.
        if (raw.Length > MaxIncidentTypeColumnsLength)
        {
            columns = [DefaultIncidentTypeColumn];
            error = $"The value is longer than {MaxIncidentTypeColumnsLength} characters";
            return false;
        }

        var parsed = new List<string>();
        // An empty part, as in "A,,B", fails the regex and rejects the whole value. For
        // "INCIDENTTYPE, INCIDENTTYPE2,INCIDENTTYPE" the parts are trimmed and the ordinal
        // duplicate dropped, leaving two columns. INCIDENTTYPE and [INCIDENTTYPE] count as
        // different entries.
        foreach (var part in raw.Split(','))
        {
            var column = part.Trim();
            if (!SqlColumnNameRegex.IsMatch(column))
            {
                columns = [DefaultIncidentTypeColumn];
                error = "Each column must be a single name like INCIDENTTYPE2 or [INCIDENTTYPE2], separated by commas";
                return false;
            }

            if (!parsed.Contains(column, StringComparer.Ordinal))
            {
                parsed.Add(column);
            }
        }

        // The limit is checked after de-duplication, so six entries containing one repeat still
        // pass.
        if (parsed.Count > MaxIncidentTypeColumns)
        {
            columns = [DefaultIncidentTypeColumn];
            error = $"At most {MaxIncidentTypeColumns} columns are allowed";
            return false;
        }

        columns = parsed;
        return true;
    }

    // Returns the first non-blank of OCA, ACCI_NO, FIRE_NO and EMS_NO, falling back to TRN_NO as
    // text, so a call with none of them still gets its transaction number.
    public static string CaseNumberExpression(string callAlias)
    {
        return $@"COALESCE(
        NULLIF(LTRIM(RTRIM({callAlias}.OCA)), ''),
        NULLIF(LTRIM(RTRIM({callAlias}.ACCI_NO)), ''),
        NULLIF(LTRIM(RTRIM({callAlias}.FIRE_NO)), ''),
        NULLIF(LTRIM(RTRIM({callAlias}.EMS_NO)), ''),
        CONVERT(varchar(50), {callAlias}.TRN_NO)
    )";
    }

    // Produces NULL when either part fails to parse, instead of raising a conversion error.
    // Otherwise it adds the seconds since midnight of the time to the parsed date: a time text of
    // '01:02:03' gives 3723 seconds, added to the date's midnight.
    public static string DateTimeFromPartsExpression(string dateExpression, string timeExpression)
    {
        // TAC tables store both dates and times as character data. Use a
        // literal time anchor in DATEADD() instead of time + date subtraction:
        // the latter fails when the source time portion is char/varchar.
        var timeText = $"NULLIF(LTRIM(RTRIM(CONVERT(varchar(20), {timeExpression}))), '')";
        var parsedDate = $"TRY_CONVERT(datetime2, {dateExpression})";
        var parsedTime = $"TRY_CONVERT(time(0), {timeText})";

        return $@"CASE
        WHEN {parsedDate} IS NULL
        OR {parsedTime} IS NULL
            THEN NULL
        ELSE DATEADD(
            SECOND,
            DATEDIFF(
                SECOND,
                CAST('00:00:00' AS time),
                {parsedTime}
            ),
            {parsedDate}
        )
    END";
    }

    // Each non-blank part is followed by one space, BUILDING and APT get 'Bldg ' and 'Apt '
    // prefixes, and ZIP is appended last without a space. Under SQL Server's default null
    // concatenation, NULL + ' ' is NULL, so ISNULL turns blank parts into ''. With LOC1 'X' and
    // APT '4' set, the result is 'X Apt 4'. An all-blank row yields NULL.
    public static string LocationExpression(string callAlias)
    {
        return $@"NULLIF(
        LTRIM(RTRIM(
            CONCAT(
                ISNULL(NULLIF(LTRIM(RTRIM({callAlias}.COMMON_NAM)), '') + ' ', ''),
                ISNULL(NULLIF(LTRIM(RTRIM({callAlias}.LOC1)), '') + ' ', ''),
                ISNULL(NULLIF(LTRIM(RTRIM({callAlias}.LOC2)), '') + ' ', ''),
                ISNULL('Bldg ' + NULLIF(LTRIM(RTRIM({callAlias}.BUILDING)), '') + ' ', ''),
                ISNULL('Apt ' + NULLIF(LTRIM(RTRIM({callAlias}.APT)), '') + ' ', ''),
                ISNULL(NULLIF(LTRIM(RTRIM({callAlias}.CITY)), '') + ' ', ''),
                ISNULL(NULLIF(LTRIM(RTRIM({callAlias}.ZIP)), ''), '')
            )
        )),
        ''
    )";
    }

    // Checked in order, so a call flagged for both police and fire maps to 'PD'. No flag set gives
    // NULL.
    private static string AgencyTypeExpression(string callAlias)
    {
        return $@"CASE
        WHEN {callAlias}.POLICE = 1 THEN 'PD'
        WHEN {callAlias}.FIRE = 1 THEN 'FD'
        WHEN {callAlias}.EMS = 1 THEN 'EMS'
        ELSE NULL
    END";
    }

    // Joins first, middle and last name with single spaces, skipping blank parts; all blank gives
    // NULL.
    public static string CallerNameExpression(string callAlias)
    {
        return $@"NULLIF(LTRIM(RTRIM(CONCAT(
        ISNULL(NULLIF(LTRIM(RTRIM({callAlias}.CFNM)), '') + ' ', ''),
        ISNULL(NULLIF(LTRIM(RTRIM({callAlias}.CMI)), '') + ' ', ''),
        ISNULL(NULLIF(LTRIM(RTRIM({callAlias}.CLNM)), ''), '')
    ))), '')";
    }

    // The result is '<SYSID>:<unit>:<time>'. The unit part falls back from UNITNAME to PERSONNELID
    // to the literal 'unit', and the time is the latest-stage timestamp present (cleared, arrived,
    // enroute, then dispatched) in style 126, ISO 8601 text. When no timestamp exists, the
    // incident number takes its place.
    public static string ResponderIdExpression(string callAlias, string unitAlias)
    {
        return $@"CONCAT(
        CONVERT(varchar(64), {callAlias}.SYSID),
        ':',
        COALESCE(NULLIF(LTRIM(RTRIM({unitAlias}.UNITNAME)), ''), NULLIF(LTRIM(RTRIM({unitAlias}.PERSONNELID)), ''), 'unit'),
        ':',
        COALESCE(
            CONVERT(varchar(33), {unitAlias}.CLEAREDAT, 126),
            CONVERT(varchar(33), {unitAlias}.ARRIVEDAT, 126),
            CONVERT(varchar(33), {unitAlias}.ENROUTEAT, 126),
            CONVERT(varchar(33), {unitAlias}.DISPATCHEDAT, 126),
            CONVERT(varchar(50), {unitAlias}.INCIDENTNUMBER)
        )
    )";
    }

    public static bool IsValidSqlSourceName(string source) => SqlSourceRegex.IsMatch(source);

    // Anything other than a SqlException, such as a timeout raised by another layer, counts as not
    // record-specific and so aborts the run.
    internal static bool IsRecordSpecificFailure(Exception exception)
    {
        if (exception is not SqlException sqlException) return false;
        return AreRecordSpecificSqlErrors(sqlException.Errors.Cast<SqlError>().Select(error => error.Number).ToList());
    }

    // Every error reported by the exception must be record-specific or a companion in the
    // non-diagnostic set, and at least one must be record-specific. So [8114, 3621] passes, [3621]
    // alone fails, [8114, 207] fails, and an empty list fails.
    internal static bool AreRecordSpecificSqlErrors(IReadOnlyCollection<int> errorNumbers)
    {
        return errorNumbers.Any(IsRecordSpecificSqlError)
            && errorNumbers.All(number => IsRecordSpecificSqlError(number) || NonDiagnosticCompanionSqlErrorNumbers.Contains(number));
    }

    internal static bool IsRecordSpecificSqlError(int errorNumber) => RecordSpecificSqlErrorNumbers.Contains(errorNumber);

    // The optional errorNumber delegate replaces the SqlException number lookup; it defaults to
    // SqlException.Number and yields null for other exceptions. With 3 candidates and 3 failures
    // all numbered 8114, it returns 8114. With one candidate, two failures out of three, or mixed
    // numbers it returns null, and a null number shared by all failures also returns null.
    internal static int? CommonFailureErrorNumber(
        int candidateCount,
        IReadOnlyCollection<Exception> failures,
        Func<Exception, int?>? errorNumber = null)
    {
        if (candidateCount < 2 || failures.Count != candidateCount)
        {
            return null;
        }

        errorNumber ??= exception => (exception as SqlException)?.Number;
        var numbers = failures.Select(errorNumber).Distinct().ToList();
        return numbers.Count == 1 ? numbers[0] : null;
    }

    internal sealed class IsolatedQueryResult<T>
    {
        public List<T> Rows { get; } = [];
        // The failure recorded for each SysId that could not be queried.
        public Dictionary<string, Exception> Failed { get; } = new(StringComparer.Ordinal);
        // Failed SysIds that were not isolated because the shared budget ran out.
        public HashSet<string> Unisolated { get; } = new(StringComparer.Ordinal);
    }

    // Record-specific failures are split in halves until single bad SysIds are found, and every
    // other exception propagates to the caller. When no classifier is given,
    // IsRecordSpecificFailure is used.
    internal static async Task<IsolatedQueryResult<T>> QueryIsolatingFailures<T>(
        IReadOnlyList<string> sysIds,
        Func<IReadOnlyList<string>, Task<List<T>>> query,
        IsolationBudget budget,
        Func<Exception, bool>? isRecordSpecific = null)
    {
        var result = new IsolatedQueryResult<T>();
        await QueryIsolatingFailures(sysIds, query, budget, isRecordSpecific ?? IsRecordSpecificFailure, result);
        return result;
    }

    // For 8 SysIds with one bad row: the failing 8 splits into 4 and 4, the failing 4 into 2 and
    // 2, and the failing 2 into 1 and 1, spending 2 + 2 + 2 = 6 budget. Only the bad SysId ends up
    // in Failed, and the good groups' rows land in Rows.
    private static async Task QueryIsolatingFailures<T>(
        IReadOnlyList<string> sysIds,
        Func<IReadOnlyList<string>, Task<List<T>>> query,
        IsolationBudget budget,
        Func<Exception, bool> isRecordSpecific,
        IsolatedQueryResult<T> result)
    {
        if (sysIds.Count == 0) return;

        try
        {
            result.Rows.AddRange(await query(sysIds));
        }
        catch (Exception exception) when (isRecordSpecific(exception))
        {
            // A single SysId is recorded as failed without spending budget. For larger groups,
            // splitting costs 2 for the two halves; if that cannot be paid, the whole group is
            // marked failed and also Unisolated.
            if (sysIds.Count == 1 || !budget.TryConsume(2))
            {
                foreach (var sysId in sysIds)
                {
                    result.Failed[sysId] = exception;
                }
                if (sysIds.Count > 1)
                {
                    result.Unisolated.UnionWith(sysIds);
                }
                return;
            }

            // Odd counts put the extra SysId in the second half, for example 5 splits into 2 and
            // 3. The halves run one after another, so the first half's spending reduces the budget
            // left for the second.
            var half = sysIds.Count / 2;
            await QueryIsolatingFailures(sysIds.Take(half).ToList(), query, budget, isRecordSpecific, result);
            await QueryIsolatingFailures(sysIds.Skip(half).ToList(), query, budget, isRecordSpecific, result);
        }
    }

    // Mutates the passed dictionary and returns the removed records, which carry the ClosedAt
    // values needed by CapCursorAtHeldIncidents.
    internal static List<CADIncidentRecord> RemoveHeldIncidents(
        Dictionary<string, CADIncidentRecord> incidents,
        IEnumerable<string> heldSysIds)
    {
        var removed = new List<CADIncidentRecord>();
        foreach (var sysId in heldSysIds)
        {
            if (incidents.Remove(sysId, out var incident))
            {
                removed.Add(incident);
            }
        }

        return removed;
    }

    internal static void CapCursorAtHeldIncidents(IDictionary<string, object?> resultsData, IEnumerable<CADIncidentRecord> heldIncidents)
    {
        // Takes the earliest non-null ClosedAt among held incidents; Min over an empty nullable
        // sequence returns null, and the cursor is then left alone. The cursor moves back only
        // when it is a DateTime later than that earliest time; a cursor already earlier stays
        // unchanged.
        var cap = heldIncidents.Select(incident => incident.ClosedAt).Where(closedAt => closedAt.HasValue).Min();
        if (cap.HasValue && resultsData.TryGetValue(LastClosedTimeQueried, out var cursor) && cursor is DateTime cursorValue && cursorValue > cap.Value)
        {
            resultsData[LastClosedTimeQueried] = cap.Value;
        }
    }

    // Selects SysIds whose Number is non-null and blank; each SysId must be a key of the
    // dictionary, or the indexer throws.
    internal static List<string> UnnumberedSysIds(IReadOnlyDictionary<string, CADIncidentRecord> incidents, IEnumerable<string> sysIds)
    {
        return sysIds
            .Where(sysId => incidents[sysId].Number is { } number && string.IsNullOrWhiteSpace(number))
            .ToList();
    }

    // Incident numbers are bound as ANSI strings of length 50 to match the
    // unit view's varchar incident number column.
    internal static IEnumerable<DbString> AnsiIncidentNumbers(IEnumerable<string> incidentNumbers)
    {
        // Dapper sends each DbString with IsAnsi set as a varchar parameter of length 50 instead
        // of nvarchar. The list is materialised once, so the bound values do not change between
        // enumerations.
        return incidentNumbers.Select(number => new DbString { Value = number, IsAnsi = true, Length = 50 }).ToList();
    }

    // Pure check used after each responder chunk in DoWork; it is true only in views mode, with at
    // least one incident number, no failures and zero rows.
    internal static bool IsSuspiciousEmptyResponderChunk(
        string sourceMode,
        int incidentNumberCount,
        int failedCount,
        int responderRowCount)
    {
        return sourceMode == SourceModeViews
            && incidentNumberCount > 0
            && failedCount == 0
            && responderRowCount == 0;
    }

    // Null and whitespace numbers are dropped and duplicates merged ordinally, so calls sharing a
    // number bind it once. Every SysId passed in must be a key of the dictionary.
    internal static List<string> IncidentNumbersFor(IReadOnlyDictionary<string, CADIncidentRecord> incidents, IEnumerable<string> sysIds)
    {
        return sysIds
            .Select(sysId => incidents[sysId].Number)
            .Where(number => !string.IsNullOrWhiteSpace(number))
            .Select(number => number!)
            .Distinct(StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>Attaches the call's consolidated narrative as a note.</summary>
    private static CADIncidentRecord AddConsolidatedNote(TacIncidentRecord incident)
    {
        // A blank narrative adds nothing. The note's IncidentId is the SysId, which is the same
        // key used for attaching child rows in DoWork.
        if (!string.IsNullOrWhiteSpace(incident.Note))
        {
            incident.Notes.Add(new CADIncidentRecordNote
            {
                NoteId = incident.NoteId,
                IncidentId = incident.SysId,
                Note = incident.Note,
                NoteBy = incident.NoteBy,
                NoteAt = incident.NoteAt,
            });
        }

        return incident;
    }

    // Receives the extra note columns of the views incident query by alias, so the narrative
    // travels with the incident row until AddConsolidatedNote turns it into a note.
    private class TacIncidentRecord : CADIncidentRecord
    {
        public string? NoteId { get; set; }
        public string? Note { get; set; }
        public string? NoteBy { get; set; }
        public DateTime? NoteAt { get; set; }
    }

    // Snapshot of the resolved settings, built once in DoWork and passed to every query builder
    // call.
    private class Config
    {
        public required string SourceMode { get; set; }
        public required string CallSource { get; set; }
        public required string UnitSource { get; set; }
        public required IReadOnlyList<string> IncidentTypeColumns { get; set; }
        public required DateTimeOffset TimeBegin { get; set; }
        public required DateTimeOffset TimeEnd { get; set; }
    }

    private static string DefaultCallSourceFor(string sourceMode) => sourceMode == SourceModeTables ? DefaultTableCallSource : DefaultViewCallSource;
    private static string DefaultUnitSourceFor(string sourceMode) => sourceMode == SourceModeTables ? DefaultTableUnitSource : DefaultViewUnitSource;
    // Plain names are wrapped in brackets and already bracketed names are left as they are, so the
    // SQL always uses a bracketed column.
    private static string BracketColumn(string column) => column.StartsWith('[') ? column : $"[{column}]";

    private bool TryGetSourceMode(IJobExecutionContext context, out string sourceMode)
    {
        // A null parameter falls back to views. The value is lowercased, so 'Tables' is accepted,
        // and any other value is logged and stops the run.
        sourceMode = (QuartzUtils.TrimmedParam(context, "source.mode") ?? DefaultSourceMode).ToLowerInvariant();
        if (sourceMode == SourceModeViews || sourceMode == SourceModeTables) return true;

        Logger.Error("Invalid TAC Public Safety SQL source mode {SourceMode}. Use 'views' or 'tables'", sourceMode);
        return false;
    }

    // Sources are operator-configured identifiers, NOT user input, but they are
    // interpolated into the FROM clause, which a parameterised query cannot do.
    // Validate to a dotted identifier of plain or simple bracketed parts so a
    // typo in the connector config cannot inject arbitrary SQL.
    private bool TryGetSqlSource(IJobExecutionContext context, string key, string defaultValue, out string source)
    {
        // The default applies only when the parameter comes back null. A configured value must
        // still pass the dotted-name regex before it reaches the FROM clause.
        source = QuartzUtils.TrimmedParam(context, key) ?? defaultValue;
        if (IsValidSqlSourceName(source)) return true;

        Logger.Error("Invalid TAC Public Safety SQL source override {Key}={Source}. Use a table or view name like [GOVCALLS], [CALL], dbo.GOVCALLS, or [dbo].[GOVCALLS]", key, source);
        return false;
    }

    internal bool TryGetIncidentTypeColumns(IJobExecutionContext context, string sourceMode, out IReadOnlyList<string> columns)
    {
        var raw = QuartzUtils.TrimmedParam(context, IncidentTypeColumnsKey);
        if (TryResolveIncidentTypeColumns(sourceMode, raw, out columns, out var error)) return true;

        // The value is cut to 100 characters plus '...' for the log, so a 512-character rejected
        // value does not flood it.
        var displayed = raw is null or { Length: <= 100 } ? raw ?? string.Empty : raw[..100] + "...";
        Logger.Error("Invalid TAC Public Safety SQL setting {Key}={Value}. {Error}", IncidentTypeColumnsKey, displayed, error);
        return false;
    }

    /// <summary>
    /// Table-mode call narratives live on CALL.NARATIVE, keyed by the same PK as
    /// the incident row.
    /// </summary>
    private async Task<List<CADIncidentRecordNote>> QueryTableConsolidatedNotes(Config config, IDbConnection connection, IReadOnlyList<string> sysIds)
    {
        // Record-specific SQL errors pass out of the filter below unlogged, so
        // QueryIsolatingFailures can bisect; any other exception is logged here and rethrown.
        var sql = BuildTableConsolidatedNotesQuery(config.CallSource);
        // A failure that is not record-specific aborts the run rather than
        // uploading incidents without their notes.
        try
        {
            var notes = await LoggedQuery<CADIncidentRecordNote>(connection, sql, new { SysIds = sysIds }, null, Serilog.Events.LogEventLevel.Debug);
            return notes.ToList();
        }
        catch (Exception exception) when (!IsRecordSpecificFailure(exception))
        {
            Logger.Error(exception, "Aborting TAC Public Safety upload because consolidated narrative notes could not be queried");
            throw;
        }
    }

    private async Task<List<CADIncidentRecord>> QueryIncidents(Config config, IDbConnection connection)
    {
        try
        {
            // Both modes bind the window as local DateTime values, because the SQL compares them
            // against the source's date columns.
            if (config.SourceMode == SourceModeTables)
            {
                var tableQuery = BuildTableIncidentsQuery(config.CallSource, config.UnitSource);
                var tableParams = new
                {
                    TimeBegin = config.TimeBegin.LocalDateTime,
                    TimeEnd = config.TimeEnd.LocalDateTime
                };

                var records = await LoggedQuery<CADIncidentRecord>(connection, tableQuery, tableParams, null, Serilog.Events.LogEventLevel.Debug);
                return records.ToList();
            }

            var viewQuery = BuildViewIncidentsQuery(config.CallSource, config.IncidentTypeColumns);
            var viewParams = new
            {
                TimeBegin = config.TimeBegin.LocalDateTime,
                TimeEnd = config.TimeEnd.LocalDateTime
            };

            var incidents = await LoggedQuery<TacIncidentRecord>(connection, viewQuery, viewParams, null, Serilog.Events.LogEventLevel.Debug);
            // Each views-mode row gets its narrative note attached before the records are upcast
            // to CADIncidentRecord.
            return incidents.Select(AddConsolidatedNote).ToList<CADIncidentRecord>();
        }
        catch (Exception exception)
        {
            // Call-side column drift (for example a renamed INCIDENTTYPE2) fails here
            // identically on every run until the Incident type column(s) setting is corrected.
            if (config.SourceMode == SourceModeViews && IsInvalidColumnFailure(exception))
            {
                Logger.Error(exception, "Aborting TAC Public Safety upload: the call view {CallSource} rejected a column name (SQL error 207). Check {Key}={Columns} first, then the view's other columns. Fix it before the stale-cursor lookback passes", config.CallSource, IncidentTypeColumnsKey, string.Join(",", config.IncidentTypeColumns));
            }
            else
            {
                Logger.Error(exception, "Aborting TAC Public Safety upload because incidents could not be queried");
            }

            throw;
        }
    }

    // True when any error in the exception's collection is 207, even alongside other errors.
    internal static bool IsInvalidColumnFailure(Exception exception)
    {
        return exception is SqlException sqlException
            && sqlException.Errors.Cast<SqlError>().Any(error => error.Number == InvalidColumnSqlErrorNumber);
    }

    private async Task<List<CADIncidentResponder>> QueryResponders(
        Config config,
        IDbConnection connection,
        IReadOnlyList<string> sysIds,
        IReadOnlyCollection<string> incidentNumbers)
    {
        // Views mode needs the incident numbers as ANSI parameters; tables mode binds only SysIds.
        // Non-record-specific failures are logged and rethrown, while record-specific ones reach
        // the isolator unlogged.
        var isTables = config.SourceMode == SourceModeTables;
        var sql = isTables
            ? BuildTableRespondersQuery(config.CallSource, config.UnitSource)
            : BuildViewRespondersQuery(config.CallSource, config.UnitSource);

        // The view source also filters on the unit rows' own incident numbers;
        // the table source keeps its SYSID filter.
        object parameters = isTables
            ? new { SysIds = sysIds }
            : new { IncidentNumbers = AnsiIncidentNumbers(incidentNumbers), SysIds = sysIds };

        try
        {
            var responders = await LoggedQuery<CADIncidentResponder>(connection, sql, parameters, null, Serilog.Events.LogEventLevel.Debug);
            return responders.ToList();
        }
        catch (Exception exception) when (!IsRecordSpecificFailure(exception))
        {
            Logger.Error(exception, "Aborting TAC Public Safety upload because responders could not be queried");
            throw;
        }
    }
}
