/*
 * Pulls closed incidents from a Tiburon CAD SQL Server database, attaches responders and notes to
 * each one, and passes the assembled records to DoPlainUpload. DoWork takes one of two paths.
 * Views mode queries three configured views by ClosedAt, using either a rolling cursor read
 * against the server clock or a fixed backfill range split into chunks. Raw-table mode queries the
 * CARS tables for closed calls entered since the start of the previous day. In both paths
 * incidents are de-duplicated by SysId into a dictionary, and child rows are attached by
 * IncidentId; a failed child query is logged and the run goes on without those children. The
 * static helpers build the SQL text and parameter objects and decide which LastClosedTimeQueried
 * value the run carries forward.
 */
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using Dapper;
using SolleVia.PlatformClient;
using SolleVia.Sipy.Core;
using ObmeNo.Core;
using ObmeNo.Core.Jobs;
using ObmeNo.Core.Utils;
using ObmeNo.Models;
using ObmeNo.Models.CAD;
using ObmeNo.Models.Data;
using Microsoft.Data.SqlClient;
using Quartz;
using Quartz.Util;

namespace ObmeNo.Connectors.CAD;

// Quartz does not run two instances of this job key at once. The ConnectorVariable attributes
// declare the settings DoWork reads, and VisibleIf ties the views-only and backfill-only settings
// to the toggles they depend on.
[DisallowConcurrentExecution]
[Connector("1.3.0", "TIBURON")]
[ConnectorVariable("db.host", false, typeof(string), "Host")]
[ConnectorVariable("db.integratedsecurity", false, typeof(bool), "Use Integrated Security")]
[ConnectorVariable("db.user", false, typeof(string), "Username")]
[ConnectorVariable("db.password", true, typeof(string), "Password")]
[ConnectorVariable("db.database", false, typeof(string), "Database")]
[ConnectorVariable("agencies", false, typeof(string), "Agencies", Scope = VariableScope.Both)]
[ConnectorVariable("nolock", false, typeof(bool), "Append WITH (NOLOCK) to all table references (default: true)", Scope = VariableScope.Both)]
[ConnectorVariable("querytype.useviews", false, typeof(bool), "Views mode: query pre-built SQL views (one each for incidents, responders, notes) instead of raw CAD tables", Scope = VariableScope.Both)]
[ConnectorVariable("table.carscall", false, typeof(string), "CARSCall table name override (used when Views mode is off)", Scope = VariableScope.Both)]
[ConnectorVariable("table.carssegments", false, typeof(string), "CARSSegments table name override (used when Views mode is off)", Scope = VariableScope.Both)]
[ConnectorVariable("table.carscallunit", false, typeof(string), "CARSCallUnit table name override (used when Views mode is off)", Scope = VariableScope.Both)]
[ConnectorVariable("table.carsunitasgn", false, typeof(string), "CARSUnitAsgn table name override (used when Views mode is off)", Scope = VariableScope.Both)]
[ConnectorVariable("table.carscallcompletesegments", false, typeof(string), "CARSCallCompleteSegments table name override (used when Views mode is off)", Scope = VariableScope.Both)]
[ConnectorVariable("column.carscallcompletesegments.dispatcher_id", false, typeof(string), "CARSCallCompleteSegments NoteBy column name override (default: DISPATCHER_ID; used when Views mode is off)", Scope = VariableScope.Both)]
[ConnectorVariable("viewname.incident", false, typeof(string), "Incident view name (required when Views mode is on). Must expose SysId and ClosedAt; should expose Agency and IncidentDate", Scope = VariableScope.Both)]
[VisibleIf("viewname.incident", "querytype.useviews", "true")]
[ConnectorVariable("viewname.responder", false, typeof(string), "Responder view name (required when Views mode is on). Must expose IncidentId matching the incident view's SysId", Scope = VariableScope.Both)]
[VisibleIf("viewname.responder", "querytype.useviews", "true")]
[ConnectorVariable("viewname.notes", false, typeof(string), "Notes view name (required when Views mode is on). Must expose IncidentId matching the incident view's SysId", Scope = VariableScope.Both)]
[VisibleIf("viewname.notes", "querytype.useviews", "true")]
[ConnectorVariable("views.fallback_lookback_hours", false, typeof(int), "Views mode: lookback window in hours used only when no last-run cursor exists yet (default: 2)", DefaultValue = "2", Scope = VariableScope.Both)]
[VisibleIf("views.fallback_lookback_hours", "querytype.useviews", "true")]
[ConnectorVariable("views.max_lookback_hours", false, typeof(int), "Views mode: maximum lookback in hours — caps how far back a stale cursor can reach so an idle/re-enabled connector can't issue an oversized catch-up query (default: 8)", DefaultValue = "8", Scope = VariableScope.Both)]
[VisibleIf("views.max_lookback_hours", "querytype.useviews", "true")]
[ConnectorVariable("query.time_fixed", false, typeof(bool), "Views mode: backfill a fixed date range instead of the rolling cursor (rolling polling is suspended while this is on)", Scope = VariableScope.Both)]
[VisibleIf("query.time_fixed", "querytype.useviews", "true")]
[ConnectorVariable("query.time_begin", false, typeof(string), "Backfill range start (yyyy-MM-dd HH:mm, CAD-local)", Scope = VariableScope.Both)]
[VisibleIf("query.time_begin", "query.time_fixed", "true")]
[ConnectorVariable("query.time_end", false, typeof(string), "Backfill range end (yyyy-MM-dd HH:mm, CAD-local)", Scope = VariableScope.Both)]
[VisibleIf("query.time_end", "query.time_fixed", "true")]
[ConnectorVariable("query.time_split", false, typeof(string), "Split the backfill range into chunks no longer than (hh:mm) to avoid query timeouts (default: 01:00)", Scope = VariableScope.Both)]
[VisibleIf("query.time_split", "query.time_fixed", "true")]
[ConnectorVariable("views.child_query_mode", false, typeof(string), "Responder/notes query mode. Switch to 'inlist' if the default slows down your views.", Options = new[] { "subquery|Server-side subquery (default)", "inlist|Legacy client-side IN-list" }, DefaultValue = "subquery", Scope = VariableScope.Both)]
[VisibleIf("views.child_query_mode", "querytype.useviews", "true")]
public class Tiburon : CADConnectorJob
{
    // Fallback lookback in hours, used when views.fallback_lookback_hours is absent or cannot be
    // resolved to a positive integer.
    private const int DefaultViewsModeHoursBack = 2;
    // Default cap in hours on how far back a rolling views-mode query may reach, used when
    // views.max_lookback_hours is absent or invalid.
    private const int DefaultViewsModeMaxLookbackHours = 8;
    // Batch size for the IN-list child mode. Dapper turns each id into its own parameter, so 4500
    // ids become three queries of 2000, 2000 and 500, each under SQL Server's 2100-parameter
    // limit.
    private const int MaxIncidentIdsPerQuery = 2000;
    // Command timeout in seconds for both child-query modes in views mode.
    private const int ViewsModeChildQueryTimeoutSeconds = 120;
    // Backfill chunk length used when query.time_split is missing, unparsable, or outside the
    // range accepted by ResolveSplitDuration.
    private static readonly TimeSpan DefaultViewsBackfillSplit = TimeSpan.FromHours(1);
    // Upper bound on backfill chunks. For example, a 60-day range at the default one-hour split
    // needs about 1440 chunks, so the backfill refuses to run.
    private const int MaxBackfillChunks = 1000;
    // Upper bound on incidents accumulated across all backfill chunks. It is checked after each
    // chunk, and once it is exceeded the whole backfill returns null.
    private const int MaxBackfillIncidents = 50000;
    
    // Only forwards dependencies to the base class. The base call takes dbContextFactory before
    // appConnectService, which is the reverse of this parameter list.
    public Tiburon(IHttpClientFactory httpClientFactory, Serilog.ILogger logger,
        AppConnectService appConnectService, Func<AppDBContext> dbContextFactory)
        : base(httpClientFactory, dbContextFactory, appConnectService, logger)
    {
    }

    internal static string BuildViewsModeAgenciesFilter(List<string> agenciesList)
    {
        // An empty list gives an empty string, which CombineViewsModeConditions leaves out of the
        // WHERE clause.
        if (!agenciesList.Any()) return string.Empty;
        // Each agency is wrapped in single quotes with embedded quotes doubled, so ["FD","A'B"]
        // becomes Agency IN('FD','A''B').
        return "Agency IN(" + string.Join(",", agenciesList.Select(x => "'" + x.Replace("'", "''") + "'")) + ")";
    }

    // Only "inlist", trimmed and compared case-insensitively, turns the subquery off. Null, empty,
    // "subquery" or any other text keeps subquery mode.
    internal static bool ResolveUseChildSubquery(string? raw)
        => !string.Equals(raw?.Trim(), "inlist", StringComparison.OrdinalIgnoreCase);

    internal static string BuildViewsModeClosedSinceFilter(bool hasCursor, int fallbackHoursBack, int maxLookbackHours)
    {
        // With no cursor, the window is the fallback hours counted back from @ServerNow, and only
        // ServerNow is bound.
        if (!hasCursor)
            return $"ClosedAt >= DATEADD(hour, -{fallbackHoursBack}, @ServerNow)";
        // With a cursor, a row must close after @LastTime and also within the cap. With a
        // 20-hour-old cursor and an 8-hour cap, only the last 8 hours are read. The hours are
        // interpolated integers; the times come from BuildRollingParams.
        return $"(ClosedAt >= @LastTime AND ClosedAt >= DATEADD(hour, -{maxLookbackHours}, @ServerNow))";
    }

    private static string CombineViewsModeConditions(string closedSinceFilter, string agenciesFilter)
    {
        // The closed-since condition always comes first and is never empty. The agencies filter is
        // added with AND only when there is one.
        var conditions = new List<string> { closedSinceFilter };
        if (!string.IsNullOrEmpty(agenciesFilter)) conditions.Add(agenciesFilter);
        return string.Join(" AND ", conditions);
    }

    // noLock is either "WITH (NOLOCK)" or empty and sits after the view name as a table hint.
    internal static string BuildViewsModeIncidentsQuery(string incidentView, string noLock, string agenciesFilter, string closedSinceFilter)
        => $"SELECT * FROM {incidentView} {noLock} WHERE {CombineViewsModeConditions(closedSinceFilter, agenciesFilter)}";

    // Dapper expands @IncidentIds from the enumerable passed in, so callers must keep each batch
    // small enough for the parameter limit.
    internal static string BuildViewsModeChildQuery(string view, string noLock)
        => $"SELECT * FROM {view} {noLock} WHERE IncidentId IN @IncidentIds";

    // The incident filter is evaluated again on the server, so this query must get the same
    // parameter object as the incident query. Children of incidents that closed between the two
    // queries can come back, and the ContainsKey check in DoWork drops them.
    internal static string BuildViewsModeChildSubquery(string childView, string incidentView, string noLock, string agenciesFilter, string closedSinceFilter)
        => $"SELECT * FROM {childView} {noLock} WHERE IncidentId IN (SELECT SysId FROM {incidentView} {noLock} WHERE {CombineViewsModeConditions(closedSinceFilter, agenciesFilter)})";

    // Raw-table incident query: closed calls whose entry date is on or after midnight of the
    // previous day by the server's clock. CallSource comes from the ALI segment, or
    // 'NON-EMERGENCY' when none is joined. agenciesFilter must start with AND because it is
    // appended after the last WHERE condition.
    internal static string BuildRawTableIncidentsQuery(string carsCall, string carsSegments, string noLock, string agenciesFilter)
    {
        // Times are stored as a date column plus an hhmmss string. stuff adds colons at positions
        // 5 and 3, so "143025" becomes "1430:25" and then "14:30:25". It is cast to time, then to
        // datetime, and added to the date column.
        return $@"SELECT
               c.CALLKEY AS 'SysId',
               c.CALL_NO AS 'Number',
               c.REPORT_NO AS 'CaseNumber',
               -- COALESCE(c.CALL_TYPE_FINAL_D, c.CALL_TYPE_FINAL, c.CALL_TYPE_ORIG_D, c.CALL_TYPE_ORIG) AS 'IncidentType',
               COALESCE(c.CALL_TYPE_FINAL, c.CALL_TYPE_ORIG) AS 'IncidentType',
               C.FIRST_COMP_PHONE AS 'CallerNumber',
               c.COMP_NAME AS 'CallerName',
               c.AGENCY AS 'Agency',
               c.SERVICE AS 'AgencyType',
               c.CALL_ENTRY_DATE + CAST(cast(stuff(stuff(c.CALL_ENTRY_TIME,5,0,':'),3,0,':') as time) AS DateTime) AS 'IncidentDate',
               c.DISPOSITION AS 'Disposition',
               c.LOCATION_ADDRESS AS 'Location',
               c.PRIORITY AS 'Priority',
               c.YCOORD AS 'Latitude',
               c.XCOORD AS 'Longitude',
               c.ENTRY_WORKSTN AS 'CallPosition',
               c.ENTRY_OPER_ID AS 'CallTakerId',
               NULL AS 'CallTakerName',
               COALESCE (cs.SEGMENT_911_SOURCE,'NON-EMERGENCY') AS 'CallSource',
               c.CALL_CREATED_DATE + CAST(cast(stuff(stuff(c.CALL_CREATED_TIME,5,0,':'),3,0,':') as time) AS DateTime) AS 'CallReceivedTime',
               c.CALL_CREATED_DATE + CAST(cast(stuff(stuff(c.CALL_CREATED_TIME,5,0,':'),3,0,':') as time) AS DateTime) AS 'CallPickupTime',
               c.CALL_CLOSE_DATE + CAST(cast(stuff(stuff(c.CALL_CLOSE_TIME,5,0,':'),3,0,':') as time) AS DateTime) AS 'ClosedAt'
            FROM
                {carsCall} c {noLock}
                LEFT OUTER JOIN {carsSegments} cs {noLock} ON c.CALLKEY = cs.CALLKEY AND cs.SEGMENT_NAME ='ALI'
            WHERE
                c.CALL_CLOSE_DATE IS NOT NULL
                AND c.CALL_ENTRY_DATE >= CAST(DATEADD(dd, -1, GETDATE()) AS date)
	            {agenciesFilter}";
    }

    // Property names must match the SQL parameters. With no cursor only ServerNow is sent, because
    // the no-cursor filter has no @LastTime.
    internal static object BuildRollingParams(DateTime? lastClosedTime, DateTime serverNow)
    {
        if (lastClosedTime == null)
            return new { ServerNow = serverNow };
        return new { LastTime = lastClosedTime.Value, ServerNow = serverNow };
    }

    // BETWEEN includes both ends. A row closed exactly on a boundary shared by two chunks matches
    // both, and the SysId GroupBy in DoWork collapses the duplicate.
    internal static string BuildViewsModeBackfillFilter()
        => "ClosedAt BETWEEN @Start AND @End";

    internal static TimeSpan ResolveSplitDuration(string? timeSplitParam)
    {
        // Only values strictly between zero and one day are accepted. "00:30" gives 30 minutes.
        // "2" parses as two days and is rejected, and "-01:00" or "abc" also fall back to one
        // hour.
        if (timeSplitParam != null
                && TimeSpan.TryParse(timeSplitParam, out var parsed)
                && parsed > TimeSpan.Zero
                && parsed < TimeSpan.FromDays(1))
            return parsed;
        return DefaultViewsBackfillSplit;
    }

    // SysId becomes the dictionary key in DoWork, so blank or null ids are removed first.
    internal static List<CADIncidentRecord> FilterIncidentsWithSysId(IEnumerable<CADIncidentRecord> records)
        => records.Where(record => !string.IsNullOrWhiteSpace(record.SysId)).ToList();

    // Rows with a null IncidentId cannot be matched to an incident, so they are dropped before
    // matching.
    internal static List<CADIncidentResponder> FilterRespondersWithIncidentId(IEnumerable<CADIncidentResponder> records)
        => records.Where(record => record.IncidentId != null).ToList();

    internal static List<CADIncidentRecordNote> FilterNotesWithIncidentId(IEnumerable<CADIncidentRecordNote> records)
        => records.Where(record => record.IncidentId != null).ToList();

    // A blank override gives DISPATCHER_ID. Any other value is trimmed and put into the SQL as a
    // column name.
    internal static string ResolveNoteByColumn(string? configured)
        => string.IsNullOrWhiteSpace(configured) ? "DISPATCHER_ID" : configured.Trim();

    // The incidentRecordIds must already be quoted and escaped, as raw mode does, because they are
    // joined straight into a literal IN list. Segments with a NULL narrative are skipped, and
    // NoteAt is decoded from date plus hhmmss as in the incident query.
    internal static string BuildNotesQuery(string segmentsTable, string noLock, string noteByColumn, IEnumerable<string> incidentRecordIds)
    {
        return $@"SELECT
	                    d.CALLKEY AS 'IncidentId',
                        d.SEGMENT_NARRATIVE AS 'Note',
	                    d.{noteByColumn} AS 'NoteBy',
                        d.SEGMENT_DATE + CAST(cast(stuff(stuff(d.SEGMENT_TIME,5,0,':'),3,0,':') as time) AS DateTime) AS 'NoteAt'
                    FROM
	                    {segmentsTable} d {noLock}
                    WHERE
                        d.SEGMENT_NARRATIVE IS NOT NULL
                        AND d.CALLKEY IN({string.Join(",", incidentRecordIds)})";
    }

    internal static void PreserveLastClosedTime(ConnectorRunResults results, Dictionary<string, object> lastRunData)
    {
        // Copies the previous cursor into the results only if it was stored as a DateTime;
        // otherwise results.Data is left as it is. The early-exit paths use this so the next run
        // starts from the same cursor.
        if (lastRunData.TryGetValue(LastClosedTimeQueried, out var raw) && raw is DateTime last)
            results.Data[LastClosedTimeQueried] = last;
    }

    internal static void RestoreCursorAfterBackfill(ConnectorRunResults results, Dictionary<string, object> lastRunData)
    {
        // Unlike PreserveLastClosedTime, this removes the key when there was no earlier cursor.
        // That way a backfill never moves or creates the rolling cursor: the next rolling run uses
        // the cursor from before the backfill, or the fallback window if there was none.
        if (lastRunData.TryGetValue(LastClosedTimeQueried, out var raw) && raw is DateTime last)
            results.Data[LastClosedTimeQueried] = last;
        else
            results.Data.Remove(LastClosedTimeQueried);
    }

    internal static (DateTimeOffset Begin, DateTimeOffset End)? ParseBackfillRange(string? beginString, string? endString, Serilog.ILogger? log = null)
    {
        // Either bound missing makes the whole range unusable, and null tells the caller to stop.
        if (beginString == null || endString == null)
        {
            log?.Error("Specified a fixed backfill range, but query.time_begin and/or query.time_end is missing");
            return null;
        }

        // AssumeUniversal gives a zero offset to text with no offset. QueryViewsModeBackfill later
        // takes .DateTime, so the wall-clock value as typed is compared with CAD-local ClosedAt.
        // The order of begin and end is not checked here.
        if (!DateTimeOffset.TryParse(beginString, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var begin)
                || !DateTimeOffset.TryParse(endString, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var end))
        {
            log?.Error("Specified a fixed backfill range, but query.time_begin ({GivenBegin}) and/or query.time_end ({GivenEnd}) is malformed", beginString, endString);
            return null;
        }

        return (begin, end);
    }

    // Runs the backfill chunk by chunk and returns every incident row found, or null on bad
    // settings, too many chunks, too many incidents, or a query error. DoWork treats null as an
    // incomplete run.
    private async Task<IEnumerable<CADIncidentRecord>?> QueryViewsModeBackfill(
        System.Data.IDbConnection connection,
        IJobExecutionContext context,
        string incidentView,
        string noLock,
        List<string> agenciesList)
    {
        var range = ParseBackfillRange(QuartzUtils.TrimmedParam(context, "query.time_begin"), QuartzUtils.TrimmedParam(context, "query.time_end"), Logger);
        if (range == null) return null;

        var (begin, end) = range.Value;
        var split = ResolveSplitDuration(QuartzUtils.TrimmedParam(context, "query.time_split"));
        // Chunks are checked against MaxBackfillChunks before any query runs.
        var chunks = Core.Utils.Utils.SplitTimeInterval(begin, end, split);
        if (chunks.Count > MaxBackfillChunks)
        {
            Logger.Error("Backfill range is too large: {Count} chunk(s) of {Split} exceeds the {Max} limit. Narrow query.time_begin/query.time_end or increase query.time_split, then re-run.", chunks.Count, split, MaxBackfillChunks);
            return null;
        }
        Logger.Information("Tiburon views-mode backfill: querying {Begin} to {End} in {Count} chunk(s) of <= {Split}", chunks[0].Item1, chunks[chunks.Count - 1].Item2, chunks.Count, split);

        var closedSinceFilter = BuildViewsModeBackfillFilter();
        var viewsAgenciesFilter = BuildViewsModeAgenciesFilter(agenciesList);
        // One query text serves every chunk; only @Start and @End change.
        var query = BuildViewsModeIncidentsQuery(incidentView, noLock, viewsAgenciesFilter, closedSinceFilter);

        var accumulated = new List<CADIncidentRecord>();
        try
        {
            foreach (var (chunkBegin, chunkEnd) in chunks)
            {
                // .DateTime drops the offset, which sends the typed range to SQL Server as an
                // offset-free datetime.
                accumulated.AddRange(await connection.QueryAsync<CADIncidentRecord>(query, new { Start = chunkBegin.DateTime, End = chunkEnd.DateTime }));
                // Checked after each chunk, so a run that goes over the limit stops early instead
                // of reading the rest of the range.
                if (accumulated.Count > MaxBackfillIncidents)
                {
                    Logger.Error("Backfill exceeded the {Max}-incident single-run limit. Narrow query.time_begin/query.time_end and re-run.", MaxBackfillIncidents);
                    return null;
                }
            }
        }
        catch (Exception e)
        {
            Logger.Error(e, "Error executing CADIncidentRecords views-mode backfill query");
            return null;
        }

        return accumulated;
    }

    // Loads child rows (responders or notes) for views mode. The IN-list mode sends the collected
    // ids in batches; the subquery mode lets SQL Server repeat the incident filter. Both calls are
    // synchronous.
    private List<T> QueryViewsModeChild<T>(
        System.Data.IDbConnection connection,
        bool useSubquery,
        string childView,
        string incidentView,
        string noLock,
        string agenciesFilter,
        string? closedSinceFilter,
        object? lastTimeParam,
        List<string> incidentRecordIds)
    {
        if (!useSubquery)
        {
            var query = BuildViewsModeChildQuery(childView, noLock);
            Logger.Verbose("Executing views-mode child IN-list query: {Query}", query);
            var results = new List<T>();
            // Chunk yields arrays of at most MaxIncidentIdsPerQuery ids, and the results of all
            // batches are concatenated.
            foreach (var chunk in incidentRecordIds.Chunk(MaxIncidentIdsPerQuery))
            {
                results.AddRange(connection.Query<T>(query, new { IncidentIds = chunk }, commandTimeout: ViewsModeChildQueryTimeoutSeconds));
            }
            return results;
        }

        // closedSinceFilter is null only in backfill, and DoWork never enables the subquery then,
        // so the null-forgiving use holds.
        var subQuery = BuildViewsModeChildSubquery(childView, incidentView, noLock, agenciesFilter, closedSinceFilter!);
        Logger.Verbose("Executing views-mode child subquery: {Query} with {@Params}", subQuery, lastTimeParam);
        // lastTimeParam is the same object used for the incident query, so @LastTime and
        // @ServerNow have the same values in both queries.
        return connection.Query<T>(subQuery, lastTimeParam, commandTimeout: ViewsModeChildQueryTimeoutSeconds).ToList();
    }

    public override async Task<ConnectorRunResults> DoWork(IJobExecutionContext context, Dictionary<string, object> lastRunData)
    {
        Logger.Information("Running Tiburon connector");

        var connectorRunResults = new ConnectorRunResults();

        // Incomplete configuration ends the run through the base helper, with nothing queried.
        if (!SQLUtils.CheckSQLConfiguration(Logger, context)) return ConnectorRunResults.IncompletePreservingState(lastRunData);

        context.MergedJobDataMap.TryGetString("agencies", out var agencies);
        agencies ??= string.Empty;
        // Splits on commas, drops blank entries and trims the rest, so "FD, EMS,,PD " becomes FD,
        // EMS and PD.
        var agenciesList = agencies.Split(",")
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Select(x => x.Trim())
            .ToList();

        // When nolock is not set at all, the hint is on. When it is set, it follows
        // IsConnectorParameterTrue.
        var nolock = QuartzUtils.TrimmedParam(context, "nolock") == null || QuartzUtils.IsConnectorParameterTrue(context, "nolock");
        var noLock = nolock ? "WITH (NOLOCK)" : string.Empty;

        var viewsMode = QuartzUtils.IsConnectorParameterTrue(context, "querytype.useviews");

        // await using disposes the connection when DoWork returns, on every path.
        await using var connection = SQLUtils.OpenMSSQLConnection(Logger, context);

        // Controls whether child queries are forced into IN-list mode and whether the cursor is
        // restored after upload.
        var backfillMode = false;

        Dictionary<string, CADIncidentRecord> incidentRecords;

        if (viewsMode)
        {
            Logger.Information("Running Tiburon connector using views");

            context.MergedJobDataMap.TryGetString("viewname.incident", out var incidentView);
            context.MergedJobDataMap.TryGetString("viewname.responder", out var responderView);
            context.MergedJobDataMap.TryGetString("viewname.notes", out var notesView);

            // All three views are required, because the responders and notes queries have no
            // fallback.
            if (string.IsNullOrWhiteSpace(incidentView) || string.IsNullOrWhiteSpace(responderView) || string.IsNullOrWhiteSpace(notesView))
            {
                Logger.Error("Views mode is enabled but viewname.incident, viewname.responder, and viewname.notes must all be configured");
                return ConnectorRunResults.IncompletePreservingState(lastRunData);
            }

            context.MergedJobDataMap.TryGetString("views.child_query_mode", out var childQueryModeParam);
            var childSubqueryEnabled = ResolveUseChildSubquery(childQueryModeParam);

            var viewsAgenciesFilter = BuildViewsModeAgenciesFilter(agenciesList);

            // Set only on the rolling path. They stay null in backfill, where the child subquery
            // is never used.
            string? rollingClosedSinceFilter = null;
            object? rollingLastTimeParam = null;

            IEnumerable<CADIncidentRecord> records;
            if (QuartzUtils.IsConnectorParameterTrue(context, "query.time_fixed"))
            {
                backfillMode = true;
                var backfillRecords = await QueryViewsModeBackfill(connection, context, incidentView.Trim(), noLock, agenciesList);
                // On backfill failure the previous cursor is carried forward and the run is marked
                // incomplete.
                if (backfillRecords == null)
                {
                    PreserveLastClosedTime(connectorRunResults, lastRunData);
                    connectorRunResults.RunIncomplete = true;
                    return connectorRunResults;
                }
                records = backfillRecords;
            }
            else
            {
                context.MergedJobDataMap.TryGetString("views.fallback_lookback_hours", out var fallbackHoursParam);
                context.MergedJobDataMap.TryGetString("views.max_lookback_hours", out var maxLookbackParam);

                // Each setting falls back to its default and raises its invalid flag when the raw
                // value is not a positive integer, as the warnings below report.
                var fallbackHoursConfigured = StaleCursorLookback.ResolvePositiveIntSetting(fallbackHoursParam, DefaultViewsModeHoursBack, out var fallbackHoursInvalid);
                var maxLookbackConfigured = StaleCursorLookback.ResolvePositiveIntSetting(maxLookbackParam, DefaultViewsModeMaxLookbackHours, out var maxLookbackInvalid);
                if (fallbackHoursInvalid) Logger.Warning("Invalid views.fallback_lookback_hours {Raw}; using default {Default}", fallbackHoursParam, DefaultViewsModeHoursBack);
                if (maxLookbackInvalid) Logger.Warning("Invalid views.max_lookback_hours {Raw}; using default {Default}", maxLookbackParam, DefaultViewsModeMaxLookbackHours);

                // Nullable DateTimeOffset subtraction gives null when there is no next fire time,
                // and pollHours is then null too.
                TimeSpan? pollInterval = context.NextFireTimeUtc - context.FireTimeUtc;
                double? pollHours = pollInterval?.TotalHours;

                // Adjusts the configured values against the poll interval: the cap may be raised
                // above the interval, and the fallback may be clamped to the cap, as the two
                // warnings describe.
                var (fallbackHours, maxLookbackHours) =
                    StaleCursorLookback.ResolveEffectiveLookback(fallbackHoursConfigured, maxLookbackConfigured, pollHours, out var maxLookbackWasUpshifted, out var fallbackWasClamped);

                if (maxLookbackWasUpshifted)
                    Logger.Warning("views.max_lookback_hours {Cap}h is tighter than the ~{Poll:F1}h poll interval; raising the effective cap to {Effective}h so a normal-cadence run isn't clamped", maxLookbackConfigured, pollHours, maxLookbackHours);
                if (fallbackWasClamped)
                    Logger.Warning("views.fallback_lookback_hours {Fallback}h exceeds the {Cap}h cap; clamping fallback to the cap", fallbackHoursConfigured, maxLookbackHours);

                DateTime serverNow;
                try
                {
                    // The window is measured on the CAD server's clock, not the connector host's.
                    // Without server time the run cannot build its filter, so it stops and keeps
                    // the cursor.
                    serverNow = await connection.QuerySingleAsync<DateTime>("SELECT GETDATE()");
                }
                catch (Exception e)
                {
                    Logger.Error(e, "Could not read CAD server time; aborting this run");
                    PreserveLastClosedTime(connectorRunResults, lastRunData);
                    connectorRunResults.RunIncomplete = true;
                    return connectorRunResults;
                }

                DateTime? lastClosedTime = null;
                // The cursor is used only if last-run data holds it as a DateTime. Any other value
                // means no cursor, and the fallback window applies.
                if (lastRunData.TryGetValue(LastClosedTimeQueried, out var lastRunDate) && lastRunDate is DateTime last)
                {
                    lastClosedTime = last;
                    var cursorAge = serverNow - last;
                    // This only logs. The cap itself is enforced by the SQL filter from
                    // BuildViewsModeClosedSinceFilter.
                    if (cursorAge.TotalHours > maxLookbackHours)
                    {
                        Logger.Warning("Stale-cursor lookback clamped: cursor {LastTime} is {AgeHours:F1}h old, beyond the {Cap}h cap; incidents closed more than {Cap}h ago are skipped this run and require a backfill to recover.", lastClosedTime, cursorAge.TotalHours, maxLookbackHours);
                    }
                    else
                    {
                        Logger.Verbose("Last run time {LastTime} found; using as views-mode lookback start (cap {Cap}h)", lastClosedTime, maxLookbackHours);
                    }
                }
                else
                {
                    Logger.Verbose("No last run time; using fallback views-mode lookback of {Hours} hour(s) from the database server's clock", fallbackHours);
                }

                var closedSinceFilter = BuildViewsModeClosedSinceFilter(lastClosedTime.HasValue, fallbackHours, maxLookbackHours);

                var incidentsQuery = BuildViewsModeIncidentsQuery(incidentView.Trim(), noLock, viewsAgenciesFilter, closedSinceFilter);
                // Kept so the child subqueries repeat exactly the incident filter and parameters
                // used here.
                rollingClosedSinceFilter = closedSinceFilter;

                var incidentParams = BuildRollingParams(lastClosedTime, serverNow);
                rollingLastTimeParam = incidentParams;

                Logger.Verbose("Executing CADIncidentRecords views-mode query: {Query} with LastTime={LastTime} ServerNow={ServerNow}", incidentsQuery, lastClosedTime, serverNow);
                try
                {
                    records = await connection.QueryAsync<CADIncidentRecord>(incidentsQuery, incidentParams);
                }
                catch (Exception e)
                {
                    Logger.Error(e, "Error executing CADIncidentRecords views-mode query");
                    PreserveLastClosedTime(connectorRunResults, lastRunData);
                    connectorRunResults.RunIncomplete = true;
                    return connectorRunResults;
                }
            }

            // Materialized once so hydration and filtering work on the same objects that go into
            // the dictionary.
            var incidentList = records.ToList();
            foreach (var i in incidentList)
                Core.Utils.AdditionalFieldUtils.HydrateAdditionalIncidentFields(i, Logger);
            var incidentsWithId = FilterIncidentsWithSysId(incidentList);
            if (incidentsWithId.Count != incidentList.Count)
                Logger.Warning("Skipped {SkippedCount} views-mode incident record(s) with a missing SysId from view {IncidentView}", incidentList.Count - incidentsWithId.Count, incidentView);
            // When a SysId appears more than once, the first row is kept.
            incidentRecords = incidentsWithId.GroupBy(record => record.SysId).Select(group => group.First()).ToDictionary(p => p.SysId);

            var incidentRecordIds = incidentRecords.Keys.ToList();

            // With no incidents there is nothing to upload. The cursor is carried forward and the
            // run is not marked incomplete.
            if (!incidentRecordIds.Any())
            {
                PreserveLastClosedTime(connectorRunResults, lastRunData);
                return connectorRunResults;
            }

            // Backfill always uses the IN-list, because the child subquery has no backfill range
            // or @Start/@End parameters.
            var sub = childSubqueryEnabled && !backfillMode;

            // Child failures are only logged. The incidents are still uploaded, without those
            // responders.
            try
            {
                var responders = QueryViewsModeChild<CADIncidentResponder>(
                    connection, sub, responderView.Trim(), incidentView.Trim(), noLock, viewsAgenciesFilter, rollingClosedSinceFilter, rollingLastTimeParam, incidentRecordIds);
                var respondersWithId = FilterRespondersWithIncidentId(responders);
                if (respondersWithId.Count != responders.Count)
                    Logger.Warning("Skipped {SkippedCount} views-mode responder record(s) with a missing IncidentId from view {ResponderView}", responders.Count - respondersWithId.Count, responderView);
                foreach (var responder in respondersWithId)
                {
                    // Children whose IncidentId is not among this run's incidents are dropped.
                    if (incidentRecords.ContainsKey(responder.IncidentId!)) incidentRecords[responder.IncidentId!].Responders.Add(responder);
                }
            }
            catch (Exception e)
            {
                Logger.Error(e, "Error executing CADIncidentResponders views-mode query");
            }

            // Same handling as responders: a failure leaves the incidents without notes instead of
            // ending the run.
            try
            {
                var notes = QueryViewsModeChild<CADIncidentRecordNote>(
                    connection, sub, notesView.Trim(), incidentView.Trim(), noLock, viewsAgenciesFilter, rollingClosedSinceFilter, rollingLastTimeParam, incidentRecordIds);
                var notesWithId = FilterNotesWithIncidentId(notes);
                if (notesWithId.Count != notes.Count)
                    Logger.Warning("Skipped {SkippedCount} views-mode notes record(s) with a missing IncidentId from view {NotesView}", notes.Count - notesWithId.Count, notesView);
                foreach (var note in notesWithId)
                {
                    if (incidentRecords.ContainsKey(note.IncidentId!)) incidentRecords[note.IncidentId!].Notes.Add(note);
                }
            }
            catch (Exception e)
            {
                Logger.Error(e, "Error executing CADIncidentRecordNotes views-mode query");
            }
        }
        else
        {
            // Each CARS table name can be overridden; a blank setting keeps the default name.
            context.MergedJobDataMap.TryGetString("table.carscall", out var carsCall);
            carsCall = string.IsNullOrWhiteSpace(carsCall) ? "CARSCall" : carsCall.Trim();
            context.MergedJobDataMap.TryGetString("table.carssegments", out var carsSegments);
            carsSegments = string.IsNullOrWhiteSpace(carsSegments) ? "CARSSegments" : carsSegments.Trim();
            context.MergedJobDataMap.TryGetString("table.carscallunit", out var carsCallUnit);
            carsCallUnit = string.IsNullOrWhiteSpace(carsCallUnit) ? "CARSCallUnit" : carsCallUnit.Trim();
            context.MergedJobDataMap.TryGetString("table.carsunitasgn", out var carsUnitAssign);
            carsUnitAssign = string.IsNullOrWhiteSpace(carsUnitAssign) ? "CARSUnitAsgn" : carsUnitAssign.Trim();
            context.MergedJobDataMap.TryGetString("table.carscallcompletesegments", out var carsCallCompleteSegments);
            carsCallCompleteSegments = string.IsNullOrWhiteSpace(carsCallCompleteSegments) ? "CARSCallCompleteSegments" : carsCallCompleteSegments.Trim();

            context.MergedJobDataMap.TryGetString("column.carscallcompletesegments.dispatcher_id", out var dispatcherIdCol);
            var noteByColumn = ResolveNoteByColumn(dispatcherIdCol);

            // The raw query needs the c. alias and a leading AND, unlike the views-mode agencies
            // filter.
            var agenciesFilter = string.Empty;
            if (agenciesList.Any())
            {
                agenciesFilter = "AND c.AGENCY IN(" + string.Join(",", agenciesList.Select(x => "'" + x.Replace("'", "''") + "'")) + ")";
            }

            var incidentsQuery = BuildRawTableIncidentsQuery(carsCall, carsSegments, noLock, agenciesFilter);
            Logger.Verbose("Executing CADIncidentRecords query: {query}", incidentsQuery);

            IEnumerable<CADIncidentRecord> records;
            try
            {
                // Takes no parameters; the date window and agencies are already in the SQL text.
                records = await connection.QueryAsync<CADIncidentRecord>(incidentsQuery);
            }
            catch (Exception e)
            {
                Logger.Error(e, "Error executing CADIncidentRecords query");
                PreserveLastClosedTime(connectorRunResults, lastRunData);
                connectorRunResults.RunIncomplete = true;
                return connectorRunResults;
            }

            // Duplicate CALLKEY rows from several joined ALI segments collapse to the first row.
            incidentRecords = records.GroupBy(record => record.SysId).Select(group => group.First()).ToDictionary(p => p.SysId);

            // Ids are quoted and escaped once here and reused for both child queries as literal IN
            // lists, without batching.
            var incidentRecordIds = incidentRecords.Keys.Select(x => "'" + x.Replace("'", "''") + "'").ToList();

            if (!incidentRecordIds.Any())
            {
                PreserveLastClosedTime(connectorRunResults, lastRunData);
                return connectorRunResults;
            }

            // One row per unit on each call. DispatchedBy comes from the parent call's
            // DISPATCHER_ID, and PersonnelId comes from the unit-assignment join.
            var cadIncidentRespondersQuery = $@"SELECT
	                    u.CALLKEY AS 'IncidentId',
	                    ua.PERS_ID AS 'PersonnelId',
	                    u.UNIT_ID AS 'UnitName',
	                    u.CALL_NO AS 'CallSign',
	                    c.DISPATCHER_ID AS 'DispatchedBy',
	                    u.UNIT_DISPATCH_DATE + CAST(cast(stuff(stuff(u.UNIT_DISPATCH_TIME,5,0,':'),3,0,':') as time) AS DateTime) AS 'DispatchedAt',
	                    u.UNIT_ENROUTE_DATE + CAST(cast(stuff(stuff(u.UNIT_ENROUTE_TIME,5,0,':'),3,0,':') as time) AS DateTime) AS 'EnrouteAt',
	                    u.UNIT_ONSCENE_DATE + CAST(cast(stuff(stuff(u.UNIT_ONSCENE_TIME,5,0,':'),3,0,':') as time) AS DateTime) AS 'ArrivedAt',
	                    u.UNIT_CLEAR_DATE + CAST(cast(stuff(stuff(u.UNIT_CLEAR_TIME,5,0,':'),3,0,':') as time) AS DateTime) AS 'ClearedAt'
                    FROM
	                    {carsCallUnit} u {noLock}
	                    LEFT OUTER JOIN {carsCall} c {noLock} ON c.CALLKEY = u.CALLKEY
	                    LEFT OUTER JOIN {carsUnitAssign} ua {noLock} ON ua.UNITKEY = u.UNITKEY
                    WHERE
	                    u.CALLKEY IN({string.Join(",", incidentRecordIds)})";

            Logger.Verbose("Executing CADIncidentResponder query: {cadIncidentRespondersQuery}", cadIncidentRespondersQuery);
            try
            {
                var cadIncidentRespondersRecords = connection.Query<CADIncidentResponder>(cadIncidentRespondersQuery);

                foreach (var responder in cadIncidentRespondersRecords)
                {
                    // Skips rows with no IncidentId and rows for calls not in this run.
                    if (responder.IncidentId != null && incidentRecords.ContainsKey(responder.IncidentId)) incidentRecords[responder.IncidentId].Responders.Add(responder);
                }
            }
            catch (Exception e)
            {
                Logger.Error(e, "Error executing CADIncidentResponders query");
            }

            try
            {
                // Built inside the try so that a failure while building or running the notes query
                // is logged without losing the responders already attached.
                var cadIncidentRecordNotesQuery = BuildNotesQuery(carsCallCompleteSegments, noLock, noteByColumn, incidentRecordIds);
                Logger.Verbose("Executing CADIncidentRecordNotes query: {cadIncidentRecordNotesQuery}", cadIncidentRecordNotesQuery);

                var cadIncidentRecordNotesRecords = connection.Query<CADIncidentRecordNote>(cadIncidentRecordNotesQuery);

                foreach (var cadIncidentRecordNote in cadIncidentRecordNotesRecords)
                {
                    if (cadIncidentRecordNote.IncidentId != null && incidentRecords.ContainsKey(cadIncidentRecordNote.IncidentId)) incidentRecords[cadIncidentRecordNote.IncidentId].Notes.Add(cadIncidentRecordNote);
                }
            }
            catch (Exception e)
            {
                Logger.Error("Error executing CADIncidentRecordNotes query: {e}", e);
            }
        }

        // The upload gets every de-duplicated incident together with the previous last-run data.
        var result = await DoPlainUpload(incidentRecords.Values, lastRunData);

        // After a backfill, the cursor entry in the upload result is replaced with the
        // pre-backfill value, or removed, so rolling polling resumes where it left off.
        if (backfillMode)
        {
            RestoreCursorAfterBackfill(result, lastRunData);
            Logger.Information("Backfill pass complete: {Count} incident(s) in range processed (already-seen incidents are de-duplicated on upload). Disable query.time_fixed once the gap is filled to resume rolling polling.", incidentRecords.Count);
        }

        return result;
    }
}
