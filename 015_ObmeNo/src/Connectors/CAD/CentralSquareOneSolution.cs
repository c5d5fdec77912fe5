/*
 * Pulls closed dispatch incidents from a SQL Server CAD database as a Quartz job, enriches them,
 * and hands them to DoPlainUpload. DoWork works out the time window, which is capped by a
 * stale-cursor limit unless the interval is fixed, and optionally splits it. It then builds a
 * Config, opens the connection and probes optional columns into that Config before any query
 * builder reads it. Next it runs either the per-table decomposed path or the single joined
 * monolithic path. Notes, MPS notes, alert context and initial location are layered onto the same
 * record objects through a SysId lookup. A failed main query or MPS step ends the run as
 * incomplete without uploading; the other enrichment failures are logged and the upload still goes
 * ahead.
 */
using Dapper;
using ObmeNo.Core;
using ObmeNo.Core.Jobs;
using ObmeNo.Core.Utils;
using ObmeNo.Models.CAD;
using Microsoft.Data.SqlClient;
using Quartz;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace ObmeNo.Connectors.CAD;

// Quartz will not start a second execution of this job while one is still running, so two runs
// never share the same last-run data or open competing connections.
[DisallowConcurrentExecution]
[Core.Connector("1.5.2", "CENTRAL_SQUARE_ONE_SOLUTION")]
// DB configuration
[Core.ConnectorVariable("db.host", false, typeof(string), "Host*")]
[Core.ConnectorVariable("db.integratedsecurity", false, typeof(bool), "Use Integrated Security")]
[Core.ConnectorVariable("db.user", false, typeof(string), "Username*")]
[Core.ConnectorVariable("db.password", true, typeof(string), "Password*")]
[Core.ConnectorVariable("db.database", false, typeof(string), "Database*")]
[Core.ConnectorVariable("db.availabilitygroup", false, typeof(bool), "Connect to availability group reader")]
// Connector configuration
[Core.ConnectorVariable("tablecollation", false, typeof(bool), "Use explicit table collations on join conditions", Scope = VariableScope.Both)]
[Core.ConnectorVariable("collationtype", false, typeof(string), "Collation type to use (e.g. SQL_Latin1_General_CP1_CI_AS)", Scope = VariableScope.Both)]
[Core.ConnectorVariable("decompose_query", false, typeof(bool), "Decompose query (may mitigate timeouts)", Scope = VariableScope.Both)]
[Core.ConnectorVariable("excludesystem1", false, typeof(bool), "Local database is replicated from cloud", Scope = VariableScope.Both)]
[Core.ConnectorVariable("addcontext.prem_alert_hotsp", false, typeof(bool), "Additional context: Include Premise/Alerts/Hotspot information", Scope = VariableScope.Both)]
[Core.ConnectorVariable("time_back", false, typeof(string), "Time back to query (hh:mm, default 01:00, 1 hour)", Scope = VariableScope.Both)]
[Core.ConnectorVariable("time_fixed", false, typeof(bool), "Query over a fixed time interval instead of time back", Scope = VariableScope.Both)]
[Core.ConnectorVariable("time_begin", false, typeof(string), "Fixed time interval: Beginning time (yyyy-MM-dd HH:mm)", Scope = VariableScope.Both)]
[Core.ConnectorVariable("time_end", false, typeof(string), "Fixed time interval: End time", Scope = VariableScope.Both)]
[Core.ConnectorVariable("time_split", false, typeof(string), "Split main query into intervals no longer than (hh:mm) (blank disables splitting)", Scope = VariableScope.Both)]
[Core.ConnectorVariable("view.enabled", false, typeof(bool), "Allow overriding tables with views", Scope = VariableScope.Both)]
[Core.ConnectorVariable("view.override.inmain", false, typeof(string), "Name of view overriding `inmain`", Scope = VariableScope.Both)]
[Core.ConnectorVariable("view.override.incilog", false, typeof(string), "Name of view overriding `incilog`", Scope = VariableScope.Both)]
[Core.ConnectorVariable("view.override.unitper", false, typeof(string), "Name of view overriding `unitper`", Scope = VariableScope.Both)]
[Core.ConnectorVariable("view.override.emmain", false, typeof(string), "Name of view overriding `emmain`", Scope = VariableScope.Both)]
[Core.ConnectorVariable("view.override.system1", false, typeof(string), "Name of view overriding `system1`", Scope = VariableScope.Both)]
[Core.ConnectorVariable("view.override.incinotes", false, typeof(string), "Name of view overriding `incinotes`", Scope = VariableScope.Both)]
[Core.ConnectorVariable("use_street_for_location", false, typeof(bool), "Use 'street' column for location (instead of building from streetno/streetonly/apt)", Scope = VariableScope.Both)]
[Core.ConnectorVariable("include_initial_location", false, typeof(bool), "Include the address the call taker first entered (from INCILOG), distinct from the final location", Scope = VariableScope.Both)]
// Medical Pri Started notes
[Core.ConnectorVariable("include_mps_note", false, typeof(bool), "Include \"Med. Pri Started\" (MPS) timestamp in the Notes", Scope = VariableScope.Both)]
// ResponseArea (inmain column)
[Core.ConnectorVariable("responsearea.column", false, typeof(string), "Column in inmain to map to ResponseArea (e.g. statbeat; blank disables)", Scope = VariableScope.Both)]
// External-agency responders (MCT units)
[Core.ConnectorVariable("extagency.enabled", false, typeof(bool), "Include external-agency MCT responders", Scope = VariableScope.Both)]
[Core.ConnectorVariable("extagency.unitcodes", false, typeof(string), "External agency unit codes to include (comma-separated, e.g. ALAM,LCAM)", Scope = VariableScope.Both)]
[Core.VisibleIf("extagency.unitcodes", "extagency.enabled", "true")]
// Max lookback: caps the catch-up window after an idle/reconnect (prevents the giant initial query)
[Core.ConnectorVariable("max_lookback_hours", false, typeof(int), "Maximum lookback in hours — caps how far back a stale cursor can reach so an idle/reconnected connector can't issue an oversized catch-up query (default: 8)", DefaultValue = "8", Scope = VariableScope.Both)]
public class CentralSquareOneSolution(IHttpClientFactory httpClientFactory, ILogger logger, AppConnectService appConnectService, Func<Models.Data.AppDBContext> dbContextFactory) : CADConnectorJob(httpClientFactory, dbContextFactory, appConnectService, logger)
{
    // Passed to Utils.CalculateTimeInterval as the fallback window length; it matches the 01:00
    // default named in the time_back description.
    private static readonly TimeSpan DefaultTimeBack = new(hours: 1, minutes: 0, seconds: 0);

    // Plain identifier for the optional responsearea.column, e.g. statbeat. Admin-supplied
    // config — validated here and bracket-quoted by the query builders to keep the dynamic SQL safe.
    private static readonly System.Text.RegularExpressions.Regex ResponseAreaColumnRegex = new("^[A-Za-z_][A-Za-z0-9_]*$", System.Text.RegularExpressions.RegexOptions.Compiled);

    // Returns IncompletePreservingState(lastRunData) when the SQL settings, the interval or the
    // main query fail, so the next run sees the same state. Returns an incomplete result with the
    // preserved cursor when MPS hydration fails. Otherwise returns whatever DoPlainUpload reports,
    // with the cursor kept in place for fixed-interval runs. Every enrichment step reads and
    // writes the same CADIncidentRecord instances held in incidentsDapper and incidentsLookup.
    public override async Task<ConnectorRunResults> DoWork(IJobExecutionContext context, Dictionary<string, object?> lastRunData)
    {
        Logger.Information("Running CentralSquareOneSolution connector");

        // Used only on the MPS failure path; every other exit builds its result elsewhere.
        var run_results = new ConnectorRunResults();

        // Check SQL variables for null
        if (!SQLUtils.CheckSQLConfiguration(Logger, context))
        {
            // Returns before any connection is opened, so the finally block below is not involved.
            return ConnectorRunResults.IncompletePreservingState(lastRunData);
        }

        // Calculate time interval
        // `time_fixed` makes this a backfill run: on success the cursor is preserved rather than
        // advanced (see PreserveCursorOnBackfill after the upload).
        var timeFixed = QuartzUtils.IsConnectorParameterTrue(context, "time_fixed");

        // Yields a nullable (begin, end) tuple; null signals configuration it could not turn into
        // a window.
        var intervalResult = Utils.CalculateTimeInterval(
            timeFixed,
            QuartzUtils.TrimmedParam(context, "time_back"),
            DefaultTimeBack,
            QuartzUtils.TrimmedParam(context, "time_begin"),
            QuartzUtils.TrimmedParam(context, "time_end"),
            Logger);
        // The deconstructing var pattern fails on a null result, so this branch runs exactly when
        // no interval came back, and it binds timeBegin and timeEnd otherwise.
        if (intervalResult is not var (timeBegin, timeEnd))
        {
            return ConnectorRunResults.IncompletePreservingState(lastRunData);
        }

        // Cap the lookback — a reconnected, long-idle connector must not run one oversized pull.
        // Skipped for an explicit fixed interval, where the admin chose the window deliberately.
        if (!timeFixed)
        {
            // A missing key leaves rawMaxLookback null, which the resolver below treats like any
            // unusable value.
            context.MergedJobDataMap.TryGetString("max_lookback_hours", out var rawMaxLookback);
            // Falls back to 8 hours and sets the flag when the raw value is rejected.
            int maxLookback = ObmeNo.Core.Utils.StaleCursorLookback.ResolvePositiveIntSetting(rawMaxLookback, 8, out var lookbackConfigInvalid);
            if (lookbackConfigInvalid)
            {
                Logger.Warning("Invalid max_lookback_hours {Raw}; using default 8", rawMaxLookback);
            }

            // Local wall-clock time, consistent with the LocalDateTime values the window is
            // compared in.
            var now = DateTime.Now;
            // The length of the requested window, e.g. time_back 01:00 gives end 10:00, begin
            // 09:00 and a one-hour span that the resolver may extend from the stored cursor.
            var unclampedLookback = timeEnd.LocalDateTime - timeBegin.LocalDateTime;
            // Chooses the effective start from the stored cursor in lastRunData, this span and the
            // cap. With the default cap of 8, a cursor left two days earlier cannot pull the start
            // further back than now minus 8 hours. The source and storedCursor outputs feed only
            // the log line below.
            var (effectiveBegin, source, storedCursor) = ObmeNo.Core.Utils.StaleCursorLookback.ResolveWindowStart(
                lastRunData, now, unclampedLookback, TimeSpan.FromHours(maxLookback));
            ObmeNo.Core.Utils.StaleCursorLookback.LogWindowStart(Logger, source, storedCursor, now, maxLookback);
            // Only the beginning moves; timeEnd stays as CalculateTimeInterval produced it.
            timeBegin = ObmeNo.Core.Utils.StaleCursorLookback.AsLocalOffset(effectiveBegin);
        }

        // Optional query splitting
        List<(DateTimeOffset, DateTimeOffset)> queryIntervals;
        // A value TimeSpan.TryParse rejects silently falls back to one unsplit interval, the same
        // as leaving it blank.
        var timeSplit = QuartzUtils.TrimmedParam(context, "time_split");
        if (timeSplit is not null && TimeSpan.TryParse(timeSplit, out TimeSpan splitSpan))
        {
            // Each resulting pair drives one main query; in the decomposed path, an incident
            // closing exactly on a shared bound can come back from two neighbouring pieces.
            queryIntervals = Utils.SplitTimeInterval(timeBegin, timeEnd, splitSpan);
        }
        else
        {
            // Single interval: the whole window is queried at once.
            queryIntervals = new List<(DateTimeOffset, DateTimeOffset)>(1) { (timeBegin, timeEnd) };
        }

        // Build SQL config object
        var collation = QuartzUtils.IsConnectorParameterTrue(context, "tablecollation");
        // Copied verbatim into SQL after the COLLATE keyword when enabled.
        var collationType = context.JobDetail.JobDataMap.GetString("collationtype");
        // Empty unless tablecollation is true and a type is given; e.g.
        // SQL_Latin1_General_CP1_CI_AS yields "COLLATE SQL_Latin1_General_CP1_CI_AS", which is
        // appended to join conditions.
        var collateClause = collation && !string.IsNullOrWhiteSpace(collationType) ? $"COLLATE {collationType}" : "";

        // When false, every source name below is the plain table name regardless of any override
        // values.
        var views = QuartzUtils.IsConnectorParameterTrue(context, "view.enabled");
        // Maps a table key to the name used in FROM clauses: with view.enabled true and
        // view.override.inmain set to a view name, "inmain" returns that view name, while a blank
        // override or disabled views return the key itself.
        string fgl(string key)
        {
            var viewOverride = views ? QuartzUtils.TrimmedParam(context, $"view.override.{key}") : null;
            return string.IsNullOrWhiteSpace(viewOverride) ? key : viewOverride;
        }

        // ResponseArea — an optional inmain column admins can name; surfaced only when configured.
        // Validate the identifier up front so a bad name never makes it into any query, and mark
        // whether it's present on inmain (probed after connecting; a missing/unqueryable column is
        // tolerated — the feature is a no-op rather than breaking the whole run).
        var responseAreaRaw = QuartzUtils.TrimmedParam(context, "responsearea.column");
        // Blank input gives null with invalid false, which disables the feature without a warning.
        string? responseAreaColumn = ParseResponseAreaColumn(responseAreaRaw, out var responseAreaColumnInvalid);
        if (responseAreaColumnInvalid)
        {
            Logger.Warning("Invalid responsearea.column {Column}; must be a plain column identifier. ResponseArea will not be mapped", responseAreaRaw);
        }

        // Both *Exists flags start false here and are only set after the probes below, so the
        // query builders must not run before those probes.
        var sqlConfig = new Config
        {
            CollateClause = collateClause,
            DecomposeQuery = QuartzUtils.IsConnectorParameterTrue(context, "decompose_query"),
            ExcludeSystem1 = QuartzUtils.IsConnectorParameterTrue(context, "excludesystem1"),
            UseStreetForLocation = QuartzUtils.IsConnectorParameterTrue(context, "use_street_for_location"),
            ExternalAgencyEnabled = QuartzUtils.IsConnectorParameterTrue(context, "extagency.enabled"),
            ExternalAgencyCodes = ParseExternalAgencyCodes(QuartzUtils.TrimmedParam(context, "extagency.unitcodes")),
            QueryIntervals = queryIntervals,
            SourceInmain = fgl("inmain"),
            SourceIncilog = fgl("incilog"),
            SourceUnitper = fgl("unitper"),
            SourceEmmain = fgl("emmain"),
            SourceSystem1 = fgl("system1"),
            SourceIncinotes = fgl("incinotes"),
            ResponseAreaColumn = responseAreaColumn,
        };

        // The @ operator makes Serilog destructure the Config into its properties rather than
        // calling ToString.
        Logger.Verbose("Built configuration {@Config}", sqlConfig);

        // External agency enabled without any unit codes fetches nothing.
        if (sqlConfig.ExternalAgencyEnabled && sqlConfig.ExternalAgencyCodes.Count == 0)
        {
            Logger.Warning("extagency.enabled is true but extagency.unitcodes is empty — no external-agency responders will be fetched");
        }

        // Open database connection
        var connection = SQLUtils.OpenMSSQLConnection(Logger, context);
        // The finally block disposes the connection on every exit from here on, including the
        // early returns inside.
        try
        {
            // Probe for the configured ResponseArea column. Failures (column absent / not queryable)
            // just leave it null for this run and are logged as warnings.
            if (sqlConfig.ResponseAreaColumn != null)
            {
                try
                {
                    // A TOP 0 select returns no rows; only whether it throws matters. Its failure
                    // is logged at Debug because the catches below report it at Warning.
                    await LoggedQuery<object>(connection, ColumnProbeQuery(sqlConfig.SourceInmain, sqlConfig.ResponseAreaColumn), logFail: Serilog.Events.LogEventLevel.Debug);
                    // Makes ResponseAreaSelect emit the real column instead of a NULL literal.
                    sqlConfig.ResponseAreaColumnExists = true;
                }
                catch (SqlException missing) when (missing.Number == 207)
                {
                    // The flag stays false, so both query builders select NULL under the
                    // ResponseArea alias and the query still runs.
                    Logger.Warning("responsearea.column {Column} not found on {Source}; ResponseArea will be null", sqlConfig.ResponseAreaColumn, sqlConfig.SourceInmain);
                }
                catch (Exception e)
                {
                    // Any other failure is treated the same as absence for this run, unlike the
                    // business probe below, which assumes presence.
                    Logger.Warning(e, "Failed to probe responsearea.column {Column} on {Source}; ResponseArea will be null for this run", sqlConfig.ResponseAreaColumn, sqlConfig.SourceInmain);
                }
            }

            // Probe for the optional `inmain.business` column.
            try
            {
                // Same zero-row probe shape as above, for the business column that
                // LocationNameSelect reads.
                await LoggedQuery<object>(connection, ColumnProbeQuery(sqlConfig.SourceInmain, LocationNameColumn), logFail: Serilog.Events.LogEventLevel.Debug);
                // Set only on success; the catch recomputes the flag from the error number.
                sqlConfig.LocationNameColumnExists = true;
            }
            catch (Exception e)
            {
                // Non-SQL exceptions give null here, which
                // LocationNameColumnUsableAfterProbeFailure treats as usable.
                var sqlErrorNumber = (e as SqlException)?.Number;
                // 207 or 230 gives false; any other number or null gives true, so the column stays
                // in the SELECT.
                sqlConfig.LocationNameColumnExists = LocationNameColumnUsableAfterProbeFailure(sqlErrorNumber);
                if (sqlConfig.LocationNameColumnExists)
                {
                    // Unexpected probe failure (timeout, transport, etc.) — the column might
                    // well exist and be usable; keep it in SELECT rather than silently
                    // dropping the field for this run.
                    Logger.Warning(e, "Failed to probe {Column} on {Source}; assuming it exists for this run", LocationNameColumn, sqlConfig.SourceInmain);
                }
                else if (sqlErrorNumber == 230)
                {
                    // The column exists but the connector account lacks SELECT on it — report
                    // null, but point at the fix.
                    Logger.Warning("SELECT on {Column} is denied on {Source}; LocationName will be null until the grant is fixed", LocationNameColumn, sqlConfig.SourceInmain);
                }
                else
                {
                    // Error 207: the column is simply absent, logged at Information because
                    // nothing needs fixing.
                    Logger.Information("{Column} not found on {Source}; LocationName will be null", LocationNameColumn, sqlConfig.SourceInmain);
                }
            }

            // Do the heavy metal query
            List<CADIncidentRecord> incidentsDapper = [];
            // QueryMonolithic is synchronous and QueryDecomposed is awaited; both return the
            // de-duplicated incident list for all query intervals.
            try
            {
                incidentsDapper = sqlConfig.DecomposeQuery
                    ? await QueryDecomposed(sqlConfig, connection)
                    : QueryMonolithic(sqlConfig, connection);
            }
            // The whole point of this is to retry an incomplete run,
            // so it's only reported back as having not completed.
            catch (Exception e)
            {
                // Nothing is uploaded after this; the stored state stays as it was so the same
                // window is retried.
                Logger.Error(e, "Failed to query for incidents");
                // Because the connection is already open, the finally block still disposes it on
                // this return.
                return ConnectorRunResults.IncompletePreservingState(lastRunData);
            }
            // Records without a SysId are left out of the lookup, so no enrichment reaches them,
            // but they remain in incidentsDapper and are still uploaded.
            var incidentsLookup = incidentsDapper.Where(x => x.SysId is not null).ToDictionary(x => x.SysId!);

            // Append call notes to each incident (if any)
            if (incidentsDapper.Any())
            {
                // Builds an inline quoted list with single quotes doubled, e.g. ids A1 and O'B
                // become 'A1','O''B'; a null SysId contributes ''.
                var sysIds = string.Join(",", incidentsDapper.Select(x => "'" + x.SysId?.Replace("'", "''") + "'"));
                try
                {
                    // The ids are inlined as literals rather than Dapper parameters, so this one
                    // statement carries every id. With ExcludeSystem1 set, NoteBy is NULL and the
                    // system1 join is dropped.
                    var notesQuery = $@"SELECT
    n.id AS NoteId,
    n.eventid AS IncidentId,
    n.[notes] AS Note,
    {(sqlConfig.ExcludeSystem1 ? "NULL" : "u.username")} AS NoteBy,
    n.[datetime] AS NoteAt
FROM {sqlConfig.SourceIncinotes} n WITH(NOLOCK)
{(sqlConfig.ExcludeSystem1 ? "" : $"LEFT OUTER JOIN {sqlConfig.SourceSystem1} u WITH(NOLOCK) ON n.userid = u.userid {sqlConfig.CollateClause}")}
WHERE n.eventid IN({sysIds})";
                    // Verbose level logs the full statement including every inlined id.
                    Logger.Verbose("Executing notes query: {Query}", notesQuery);
                    // Dapper's synchronous Query buffers all rows before the loop runs, so the
                    // connection is free again for the MPS queries that follow.
                    foreach (var note in connection.Query<CADIncidentRecordNote>(notesQuery))
                    {
                        if (note.IncidentId is not null)
                        {
                            // Notes are appended in the order the query returns them; nothing here
                            // sorts them.
                            incidentsLookup[note.IncidentId].Notes.Add(note);
                        }
                    }
                }
                catch (Exception e)
                {
                    // A notes failure is only logged; the incidents continue to upload without
                    // notes.
                    Logger.Error("Error executing notes query: {e}", e);
                }

                // Optional: attach the "Med. Pri Started" (MPS) timestamp as a Note, read from the
                // INCILOG rows with transtype 'MPS'.
                if (QuartzUtils.IsConnectorParameterTrue(context, "include_mps_note"))
                {
                    try
                    {
                        // Starts with the preferred column; only a 207 from the probe switches to
                        // the fallback.
                        var mpsTimeColumn = MpsPreferredTimeColumn;
                        try
                        {
                            // The identifier is not bracketed here, unlike ColumnProbeQuery, since
                            // it is a fixed constant.
                            await LoggedQuery<object>(connection, MedicalProtocolProbeQuery(sqlConfig.SourceIncilog), logFail: Serilog.Events.LogEventLevel.Debug);
                        }
                        catch (SqlException missing) when (missing.Number == 207)
                        {
                            // Error 207 means the preferred column is absent on this source, so
                            // the timestamp column is used for both the note id and NoteAt.
                            mpsTimeColumn = MpsFallbackTimeColumn;
                            Logger.Warning("MPS: {Preferred} not found on {Source}; falling back to {Fallback}", MpsPreferredTimeColumn, sqlConfig.SourceIncilog, MpsFallbackTimeColumn);
                        }
                        catch (Exception probeError)
                        {
                            // Timeouts and similar errors keep the preferred column; if it truly
                            // is missing, the notes query below throws and the run is abandoned by
                            // the outer catch.
                            Logger.Warning(probeError, "MPS: probe for {Preferred} on {Source} failed; assuming it exists for this run", MpsPreferredTimeColumn, sqlConfig.SourceIncilog);
                        }
                        Logger.Debug("MPS: reading timestamps from {Column}", mpsTimeColumn);

                        var mpsNotes = new List<CADIncidentRecordNote>();
                        // Dapper expands @SysIds into one parameter per element, so each batch of
                        // at most 999 stays under SQL Server's parameter limit; no incidents means
                        // no batches and no queries.
                        foreach (var batch in MpsIdBatches(incidentsLookup.Keys))
                        {
                            // Each row becomes a note whose NoteId combines the incident id and
                            // the formatted time, so two MPS rows at the same second produce the
                            // same NoteId.
                            mpsNotes.AddRange(await LoggedQuery<CADIncidentRecordNote>(connection, MedicalProtocolNotesQuery(sqlConfig, mpsTimeColumn), new { SysIds = batch }));
                        }

                        // Counts only notes that found their incident; the log line shows it
                        // against the total rows returned.
                        var mpsApplied = 0;
                        foreach (var note in mpsNotes)
                        {
                            if (note.IncidentId is not null && incidentsLookup.TryGetValue(note.IncidentId, out var incident))
                            {
                                incident.Notes.Add(note);
                                mpsApplied++;
                            }
                        }
                        // Logs applied versus returned rows, which makes unmatched incident ids
                        // visible.
                        Logger.Information("MPS: applied {Applied}/{Rows} MPS note(s) across {Total} incident(s)", mpsApplied, mpsNotes.Count, incidentsLookup.Count);
                    }
                    // A failed MPS hydrate abandons the run without uploading, so it is retried.
                    catch (Exception e)
                    {
                        // Unlike the other enrichments, an MPS failure leaves the whole run
                        // unuploaded.
                        Logger.Error(e, "Failed to hydrate MPS times for {Count} incident(s); abandoning this run without uploading so it retries", incidentsLookup.Count);
                        // Copies the cursor from lastRunData into the fresh result so the next run
                        // starts from the same point.
                        ObmeNo.Core.Utils.StaleCursorLookback.PreserveCursorOnBackfill(run_results.Data, lastRunData);
                        // Marks the run incomplete without a DoPlainUpload call, so none of this
                        // run's incidents are sent.
                        run_results.RunIncomplete = true;
                        return run_results;
                    }
                }

                // Append AdditionalContext (if any)
                if (QuartzUtils.IsConnectorParameterTrue(context, "addcontext.prem_alert_hotsp"))
                {
                    try
                    {
                        // Query 'entities' (incidents) w/ alert event counts > 0
                        IEnumerable<IncidentWithAlertCounts>? incidentsWithAlertCounts = Enumerable.Empty<IncidentWithAlertCounts>();
                        try
                        {
                            // Results are collected into a local list and assigned only after
                            // every batch succeeds, so a failing batch discards the earlier ones
                            // too.
                            var alertCounts = new List<IncidentWithAlertCounts>();
                            foreach (var batch in MpsIdBatches(incidentsLookup.Keys))
                            {
                                alertCounts.AddRange(await LoggedQuery<IncidentWithAlertCounts>(connection, AlertCountsQuery(sqlConfig), new { SysIds = batch }));
                            }
                            // Only incidents with at least one non-zero count reach this list,
                            // because of the query's WHERE clause.
                            incidentsWithAlertCounts = alertCounts;
                        }
                        catch
                        {
                        }

                        // Query every alert event selection for the `incidents` queried
                        IEnumerable<AlertSelection>? alertSelections = Enumerable.Empty<AlertSelection>();
                        // The selections query runs only for incidents that reported counts, and
                        // its ids are the RTRIM'd ones the counts query returned.
                        if (incidentsWithAlertCounts.Any())
                        {
                            try
                            {
                                var selections = new List<AlertSelection>();
                                // The ids passed here are the counts rows' trimmed ids, batched in
                                // the same 999-id chunks.
                                foreach (var batch in MpsIdBatches(incidentsWithAlertCounts.Select(x => x.IncidentId!)))
                                {
                                    selections.AddRange(await LoggedQuery<AlertSelection>(connection, AlertSelectionsQuery(sqlConfig), new { SysIds = batch }));
                                }
                                // Same all-or-nothing assignment as the counts list; a failure
                                // leaves no selections, and each incident then reads "did not
                                // select any".
                                alertSelections = selections;
                            }
                            catch
                            {
                            }

                            // Log counts
                            if (Logger.IsEnabled(Serilog.Events.LogEventLevel.Verbose))
                            {
                                // Computed only when Verbose is on, so normal runs skip the
                                // grouping.
                                var countByType = alertSelections
                                    .Where(x => x.LogType is not null)
                                    .GroupBy(x => x.LogType!)
                                    .ToDictionary(group => group.Key, group => group.Count());
                                // alertSelections.Count() enumerates the list again; it is already
                                // materialised, so no query runs.
                                Logger.Verbose("Selections query found {Count} actions whose types have frequencies: {TypeCounts}",
                                    alertSelections.Count(),
                                    countByType);
                            }
                        }

                        // By hand, for each incident
                        foreach (var incident in incidentsWithAlertCounts)
                        {
                            // Both queries RTRIM inci_id, so ids compare equal here even when the
                            // column is space-padded. The sequence is lazy and is re-filtered by
                            // each Where and Count below.
                            var evts = alertSelections.Where(x => x.IncidentId is not null && x.IncidentId.Equals(incident.IncidentId));
                            // Count() forces a pass over evts purely for this log line.
                            Logger.Verbose("Processing {Count} selection events for incident {SysId}", evts.Count(), incident.IncidentId);
                            // Prem, Alert, Hotspot
                            // Append additional content
                            var incidentPremAndAlertsAlertBuilder = new StringBuilder();
                            // The counts are strings read straight from the database, so they
                            // appear exactly as stored.
                            incidentPremAndAlertsAlertBuilder.Append($"Presented {incident.CountAlerts} Alert notifications.");
                            // The VALR, VHOT and VPRM transtypes are the three selection kinds the
                            // selections query filters on; each section below reads one of them.
                            var alertsSelections = evts.Where(x => x.LogType is not null && x.LogType.Equals("VALR"));
                            if (alertsSelections.Any())
                            {
                                foreach (var job in alertsSelections)
                                {
                                    // Each selection adds a tab-indented line. With counts 2, 0
                                    // and 1 and one VALR selection, the text reads "Presented 2
                                    // Alert notifications." followed by one user line. Then come
                                    // "Presented 0 Hotspot notifications." with the "Call taker
                                    // did not select" line, and the Premise section.
                                    incidentPremAndAlertsAlertBuilder.Append($"\n\t{AlertSelectionUser(job.Username, job.UserId)} selected Alerts at {job.LogTime}.");
                                }
                            }
                            else
                            {
                                // Printed whenever no VALR rows exist, including when the
                                // selections query failed.
                                incidentPremAndAlertsAlertBuilder.Append($"\n\tCall taker did not select any Alert notifications.");
                            }
                            // A blank line separates each of the three sections.
                            incidentPremAndAlertsAlertBuilder.Append($"\n\nPresented {incident.CountHotspot} Hotspot notifications.");
                            var hotspotSelections = evts.Where(x => x.LogType is not null && x.LogType.Equals("VHOT"));
                            if (hotspotSelections.Any())
                            {
                                foreach (var job in hotspotSelections)
                                {
                                    // AlertSelectionUser prefers the joined username and falls
                                    // back to the raw user id.
                                    incidentPremAndAlertsAlertBuilder.Append($"\n\t{AlertSelectionUser(job.Username, job.UserId)} selected Hotspot at {job.LogTime}.");
                                }
                            }
                            else
                            {
                                incidentPremAndAlertsAlertBuilder.Append($"\n\tCall taker did not select any Hotspot notifications.");
                            }
                            // Premise is always the last section.
                            incidentPremAndAlertsAlertBuilder.Append($"\n\nPresented {incident.CountPremise} Premise notifications.");
                            var premisseSelections = evts.Where(x => x.LogType is not null && x.LogType.Equals("VPRM"));
                            if (premisseSelections.Any())
                            {
                                foreach (var job in premisseSelections)
                                {
                                    // Rows keep the query's order; nothing sorts them by LogTime.
                                    incidentPremAndAlertsAlertBuilder.Append($"\n\t{AlertSelectionUser(job.Username, job.UserId)} selected Premise at {job.LogTime}.");
                                }
                            }
                            else
                            {
                                incidentPremAndAlertsAlertBuilder.Append($"\n\tCall taker did not select any Premise notifications.");
                            }

                            // Set AdditionalContext
                            incidentsLookup[incident.IncidentId!].AdditionalContext = incidentPremAndAlertsAlertBuilder.ToString();
                        }
                    }
                    catch (Exception e)
                    {
                        // Ends context building for any remaining incidents, but the upload still
                        // proceeds.
                        Logger.Error("Error executing one of the additional context queries: {e}", e);
                    }
                }

                // Optional: surface the address the call taker first typed (INCILOG's ENT/CHG rows),
                // when it differs from `Location` (the final address). Best-effort — any failure
                // is logged and the upload proceeds without it.
                if (QuartzUtils.IsConnectorParameterTrue(context, "include_initial_location"))
                {
                    try
                    {
                        // Batches use the same 999-id chunking, and every row for every batch is
                        // collected before grouping.
                        var initialLocationRows = new List<IncilogStreetEntry>();
                        foreach (var batch in MpsIdBatches(incidentsLookup.Keys))
                        {
                            initialLocationRows.AddRange(await LoggedQuery<IncilogStreetEntry>(connection, InitialLocationQuery(sqlConfig.SourceIncilog), new { SysIds = batch }));
                        }
                        var applied = 0;
                        // Groups by the RTRIM'd incident id so that ENT and CHG rows of one
                        // incident are considered together.
                        foreach (var group in initialLocationRows.Where(x => x.IncidentId is not null).GroupBy(x => x.IncidentId!))
                        {
                            // Skips ids that do not match a lookup key exactly.
                            if (!incidentsLookup.TryGetValue(group.Key, out var incident))
                            {
                                continue;
                            }
                            // Prefers the first ENT comment; otherwise it takes the old value from
                            // the first CHG, or returns null.
                            var initialLocation = InitialLocationFromStreetLog(group);
                            // Incidents with no usable street entry keep InitialLocation unset.
                            if (string.IsNullOrWhiteSpace(initialLocation))
                            {
                                continue;
                            }
                            // Only kept when it differs from the final Location.
                            if (!string.Equals(initialLocation, incident.Location?.Trim(), StringComparison.OrdinalIgnoreCase))
                            {
                                // For example, an initial "100 MAIN ST" against a Location of "100
                                // Main St " counts as equal after the trim and case-insensitive
                                // comparison, so nothing is set.
                                incident.InitialLocation = initialLocation;
                                applied++;
                            }
                        }
                        // The total counts every incident, including those without a SysId that
                        // could never be matched.
                        Logger.Information("InitialLocation: populated {Applied}/{Total} incidents from {Rows} INCILOG street row(s)",
                            applied, incidentsDapper.Count, initialLocationRows.Count);
                    }
                    catch (Exception e)
                    {
                        // Incidents keep whatever InitialLocation values were set before the
                        // failure.
                        Logger.Error(e, "Failed to query initial location data; upload will proceed without it");
                    }
                }
            }

            // Uploads incidentsDapper, so records missing a SysId are sent too, together with
            // every enrichment attached through the lookup.
            var finalResults = await DoPlainUpload(incidentsDapper, lastRunData);
            // For time_fixed runs, the result's cursor is replaced by the one in lastRunData, so a
            // backfill leaves the live window untouched.
            if (timeFixed)
            {
                // Keep the cursor where it is for a fixed-interval backfill.
                ObmeNo.Core.Utils.StaleCursorLookback.PreserveCursorOnBackfill(finalResults.Data, lastRunData);
            }
            return finalResults;
        }
        finally
        {
            // Null is checked because the open helper's result is not guaranteed non-null here.
            if (connection is not null)
            {
                // Runs after any return inside the try, including the incomplete results, so the
                // connection never outlives the run.
                await connection.DisposeAsync();
            }
        }
    }

    // Row shape for AlertCountsQuery; Dapper fills it by matching the column aliases. The counts
    // are kept as strings and printed as-is.
    private class IncidentWithAlertCounts
    {
        public string? IncidentId { get; set; }
        public string? CountAlerts { get; set; }
        public string? CountHotspot { get; set; }
        public string? CountPremise { get; set; }
    }

    // Row shape for AlertSelectionsQuery; Username is NULL when system1 is excluded, which makes
    // AlertSelectionUser fall back to the id.
    private class AlertSelection
    {
        public string? IncidentId { get; set; }
        public string? LogType { get; set; }
        public string? LogTime { get; set; }
        public string? UserId { get; set; }
        public string? Username { get; set; }
    }

    /// <summary>
    /// One row of the `INCILOG` initial-location query: a `Street` entry recorded when the call
    /// taker entered or changed the address.
    /// </summary>
    internal class IncilogStreetEntry
    {
        /// <summary>
        /// RTRIM'd in the query, so it matches the trimmed grouping keys.
        /// </summary>
        public string? IncidentId { get; set; }
        public string? TransType { get; set; }
        /// <summary>
        /// For CHG rows, InitialLocationFromStreetLog reads the text before "--&gt;" as the old
        /// address.
        /// </summary>
        public string? Comments { get; set; }
        /// <summary>
        /// Nullable; null times sort first when entries are ordered.
        /// </summary>
        public DateTime? LogTime { get; set; }
    }

    // Built once per run in DoWork. The probe flags are then updated on the same instance after
    // the connection opens, and every query builder and mapper reads it afterwards.
    internal class Config
    {
        /// <summary>
        /// Either "" or "COLLATE &lt;type&gt;", appended directly into join conditions.
        /// </summary>
        public required string CollateClause { get; set; }
        public required bool DecomposeQuery { get; set; }
        public required bool ExcludeSystem1 { get; set; }
        public required bool UseStreetForLocation { get; set; }
        public required bool ExternalAgencyEnabled { get; set; }
        /// <summary>
        /// Upper-cased and trimmed by ParseExternalAgencyCodes; empty disables the external-agency
        /// query even when it is enabled.
        /// </summary>
        public required IReadOnlySet<string> ExternalAgencyCodes { get; set; }
        /// <summary>
        /// The windows each main query runs over, in order; the decomposed path relies on that
        /// order for duplicate skipping.
        /// </summary>
        public required List<(DateTimeOffset, DateTimeOffset)> QueryIntervals { get; set; }
        /// <summary>
        /// These six names are the table or view names chosen by fgl, inserted unquoted into FROM
        /// clauses.
        /// </summary>
        public required string SourceInmain { get; set; }
        public required string SourceIncilog { get; set; }
        public required string SourceUnitper { get; set; }
        public required string SourceEmmain { get; set; }
        public required string SourceSystem1 { get; set; }
        public required string SourceIncinotes { get; set; }
        // Optional ResponseArea column name (validated). Null when unset.
        public string? ResponseAreaColumn { get; set; }
        // Whether ResponseAreaColumn exists on inmain (probed after the connection opens). Only
        // meaningful when ResponseAreaColumn is non-null.
        public bool ResponseAreaColumnExists { get; set; }
        // Whether `inmain.business` exists on this install (probed after the connection opens,
        // same shape as ResponseAreaColumnExists above).
        public bool LocationNameColumnExists { get; set; }
    }

    // Row shape for DecomposedInmainQuery. Its lower-case property names match the selected column
    // names, so Dapper maps them directly, and MapInmain turns the row into a CADIncidentRecord.
    internal class Inmain
    {
        public string? inci_id { get; set; }
        public string? nature { get; set; }
        public string? callerph { get; set; }
        public string? callernm { get; set; }
        public string? agency { get; set; }
        public string? service { get; set; }
        public DateTime? calltime { get; set; }
        public string? closecode { get; set; }
        public string? case_id { get; set; }
        public string? street { get; set; }
        public string? streetno { get; set; }
        public string? streetonly { get; set; }
        public string? apt { get; set; }
        public string? priority { get; set; }
        public string? latitude { get; set; }
        public string? longitude { get; set; }
        public string? console { get; set; }
        public string? calltaker { get; set; }
        public string? callsource { get; set; }
        public DateTime? timeclose { get; set; }
        public DateTime? timeroute { get; set; }
        /// <summary>
        /// Filled only through the response_area alias produced by ResponseAreaSelect; when that
        /// feature is off the column is absent and this stays null.
        /// </summary>
        public string? response_area { get; set; }
        /// <summary>
        /// Optional `business` column on `inmain`, mapped to LocationName.
        /// </summary>
        public string? business { get; set; }
    }

    // Row shape for the decomposed responder query and for both external-agency queries; each
    // (inci_id, unitperid) group becomes one responder.
    private class IncilogPersonnel
    {
        public string? inci_id { get; set; }
        public string? unitperid { get; set; }
        public string? unitcode { get; set; }
        public string? transtype { get; set; }
        /// <summary>
        /// Groups are ordered by this timestamp, so later status rows overwrite earlier ones of the
        /// same type.
        /// </summary>
        public DateTime? timestamp { get; set; }
        public string? userid { get; set; }
    }

    // Links a unitperid to an officer id, which is then looked up as emmain.empl_id.
    private class Unitper
    {
        public string? unitperid { get; set; }
        public string? officerid { get; set; }
    }

    // Supplies the department id used as ResponderId and the name parts joined into PersonnelId.
    private class Emmain
    {
        public string? empl_id { get; set; }
        public string? emdept_id { get; set; }
        public string? emfname { get; set; }
        public string? emlname { get; set; }
    }

    // Maps a user id to the username used for the call taker's name.
    private class System1
    {
        public string? userid { get; set; }
        public string? username { get; set; }
    }

    // For example, " alam, LCAM,,alam " gives {"ALAM", "LCAM"}: entries are trimmed, empty ones
    // dropped, upper-cased with the invariant culture, and duplicates merged by the set.
    internal static HashSet<string> ParseExternalAgencyCodes(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            // Null or blank input gives an empty set, which the callers treat as "fetch nothing".
            return new HashSet<string>();
        }
        return raw.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(c => c.ToUpperInvariant())
            .ToHashSet();
    }

    // Validates the optional responsearea.column value as a plain column identifier and returns it
    // for bracket-quoting in query builders (null when unset, disabling the feature). Only a
    // non-blank value that fails validation is an error (blank means simply disabled) —
    // split out so it's unit-testable and shared with the query builders.
    internal static string? ParseResponseAreaColumn(string? raw, out bool invalid)
    {
        // Set before any return, so callers always read a definite value.
        invalid = false;
        // Blank means the feature is off and is not an error.
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }
        // The trimmed value is what gets validated and returned, so " statbeat " becomes
        // "statbeat".
        var column = raw.Trim();
        // The pattern requires a letter or underscore followed only by letters, digits and
        // underscores; "stat beat", "1col" and "a.b" all fail.
        if (ResponseAreaColumnRegex.IsMatch(column))
        {
            return column;
        }
        // Reports invalid and still returns null, so a bad name disables the feature instead of
        // reaching SQL.
        invalid = true;
        return null;
    }

    // The ResponseArea SELECT fragment for the configured column, or "" when the feature is off.
    // A missing column yields a NULL literal so the rest of the query still works. The value is
    // converted to nvarchar, trimmed, and empty becomes NULL.
    internal static string ResponseAreaSelect(string? column, bool columnExists, string tablePrefix, string alias)
    {
        // Adds no column, so the Dapper row's ResponseArea property is left null.
        if (column is null)
        {
            return "";
        }
        if (!columnExists)
        {
            // Keeps the alias in the select list, so both paths map ResponseArea even when the
            // column is missing.
            return $"NULL AS {alias},";
        }
        // For example, "statbeat", true, "inm." and "'ResponseArea'" give
        // NULLIF(LTRIM(RTRIM(CONVERT(NVARCHAR(100), inm.[statbeat]))), '') AS 'ResponseArea',. The
        // trailing comma is required because more columns always follow in both queries.
        return $"NULLIF(LTRIM(RTRIM(CONVERT(NVARCHAR(100), {tablePrefix}[{column}]))), '') AS {alias},";
    }

    // Zero-row probe verifying a (bracket-quoted, already-validated) column identifier exists on
    // the given source table/view.
    internal static string ColumnProbeQuery(string sourceInmain, string column) => $"SELECT TOP 0 [{column}] FROM {sourceInmain}";

    // Evaluates to "business", shared by the probe, the SELECT fragment and the Inmain property,
    // so the three can't drift apart.
    internal const string LocationNameColumn = nameof(Inmain.business);

    // Normalizes the raw column value so empty/whitespace becomes null.
    internal static string? NormalizeResponseArea(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    // Only error 207 (invalid column name) or 230 (SELECT permission denied) show the column
    // can't be used; any other probe failure assumes the column is available.
    internal static bool LocationNameColumnUsableAfterProbeFailure(int? sqlErrorNumber) => sqlErrorNumber is not 207 and not 230;

    // Same shape as ResponseAreaSelect without the "off" case; the business column is always
    // either selected or replaced by NULL, and the trailing comma is needed for the next column.
    internal static string LocationNameSelect(bool columnExists, string tablePrefix, string alias)
    {
        if (!columnExists)
        {
            return $"NULL AS {alias},";
        }
        return $"NULLIF(LTRIM(RTRIM(CONVERT(NVARCHAR(100), {tablePrefix}[{LocationNameColumn}]))), '') AS {alias},";
    }

    // Whitespace-only names become null and others are trimmed, matching the SQL-side NULLIF over
    // LTRIM/RTRIM.
    internal static string? NormalizeLocationName(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Verbatim `inmain.closecode`, trimmed.
    /// </summary>
    internal static string? NormalizeDisposition(string? value) => value?.Trim();

    /// <summary>
    /// Normalizes `ResponseArea`, `LocationName` and `Disposition` on a record read by the
    /// monolithic query, consistent with <see cref="MapInmain"/> on the decomposed path.
    /// </summary>
    internal static CADIncidentRecord NormalizeMonolithicRecord(CADIncidentRecord record)
    {
        // The SQL already trims and nulls blanks when the column exists; repeating it here keeps
        // the record identical to a decomposed-path one.
        record.ResponseArea = NormalizeResponseArea(record.ResponseArea);
        record.LocationName = NormalizeLocationName(record.LocationName);
        // The monolithic SQL already trims closecode; this is a no-op there and keeps both paths
        // consistent.
        record.Disposition = NormalizeDisposition(record.Disposition);
        return record;
    }

    // Selects the log rows filed under the configured unit codes. RTRIM lets padded unit codes
    // match the trimmed configured codes, and unitperid 0 rows are excluded. The decomposed path
    // calls it without NOLOCK and the monolithic path with it. Dapper expands both @Ids and @Codes
    // into parameter lists.
    internal static string ExternalAgencyQuery(string sourceIncilog, bool nolock = false) => @$"SELECT
    inci_id,
    unitperid,
    unitcode,
    transtype,
    timestamp,
    userid
FROM {sourceIncilog}{(nolock ? " WITH(NOLOCK)" : "")}
WHERE inci_id IN @Ids
AND radorev = 'R'
AND RTRIM(unitcode) IN @Codes
AND unitperid <> 0";

    /// <summary>
    /// The main inmain query for the decomposed mode.
    /// </summary>
    internal static string DecomposedInmainQuery(Config config) => $@"SELECT
    inci_id,
    nature,
    callerph,
    callernm,
    agency,
    service,
    calltime,
    closecode,
    case_id,
    {(config.UseStreetForLocation ? "street," : "streetno,\n            streetonly,\n            apt,")}
    priority,
    latitude,
    longitude,
    console,
    calltaker,
    callsource,
    timeclose,
    {LocationNameSelect(config.LocationNameColumnExists, tablePrefix: "", alias: LocationNameColumn)}
    {ResponseAreaSelect(config.ResponseAreaColumn, config.ResponseAreaColumnExists, tablePrefix: "", alias: "response_area")}
    timeroute
FROM {config.SourceInmain}
WHERE timeclose BETWEEN @TimeBegin AND @TimeEnd";

    // SQL Server caps a parameter list at 2100, so the MPS query is run over chunks of ids.
    internal const int MpsIdBatchSize = 999;

    // Chunk keeps order and yields arrays of at most 999, e.g. 2500 ids give 999, 999 and 502; an
    // empty input gives no batches.
    internal static IEnumerable<string[]> MpsIdBatches(IEnumerable<string> sysIds) => sysIds.Chunk(MpsIdBatchSize);

    // The note body used for the "Med. Pri started" Notes entry.
    internal const string MedicalProtocolNoteText = "Med. Pri Started (MPS)";

    // Preferred MPS time column; not present on every install, so it's probed before use.
    internal const string MpsPreferredTimeColumn = "mps_local_time";

    /// <summary>
    /// Fallback MPS time column, used when <see cref="MpsPreferredTimeColumn"/> doesn't exist.
    /// </summary>
    internal const string MpsFallbackTimeColumn = "timestamp";

    /// <summary>
    /// Zero-row probe confirming that <see cref="MpsPreferredTimeColumn"/> exists.
    /// </summary>
    internal static string MedicalProtocolProbeQuery(string sourceIncilog) => $"SELECT TOP 0 {MpsPreferredTimeColumn} FROM {sourceIncilog}";

    /// <summary>
    /// MPS note query: one synthetic note per `INCILOG` row with <c>transtype='MPS'</c>, timed by
    /// the given column.
    /// </summary>
    internal static string MedicalProtocolNotesQuery(Config config, string timeColumn) => $@"SELECT
    'MPS-' + RTRIM(i.inci_id) + '-' + CONVERT(NVARCHAR(20), i.{timeColumn}, 120) AS NoteId,
    RTRIM(i.inci_id) AS IncidentId,
    '{MedicalProtocolNoteText}' AS Note,
    {(config.ExcludeSystem1 ? "NULL" : "u.username")} AS NoteBy,
    i.{timeColumn} AS NoteAt
FROM {config.SourceIncilog} i WITH(NOLOCK)
{(config.ExcludeSystem1 ? "" : $"LEFT OUTER JOIN {config.SourceSystem1} u WITH(NOLOCK) ON i.userid = u.userid {config.CollateClause}")}
WHERE i.inci_id IN @SysIds
AND i.transtype = 'MPS'
AND i.{timeColumn} IS NOT NULL";

    /// <summary>
    /// Alert/hotspot/premise counts for incidents that have at least one of them.
    /// </summary>
    internal static string AlertCountsQuery(Config config) => @"SELECT
    RTRIM(inci_id) AS IncidentId,
    alerts_cnt AS CountAlerts,
    hotsp_cnt AS CountHotspot,
    prem_cnt AS CountPremise
FROM " + config.SourceInmain + @" WITH(NOLOCK)
WHERE
    inci_id IN @SysIds
    AND (alerts_cnt > 0
         OR hotsp_cnt > 0
         OR prem_cnt > 0)";

    // Returns one row per VALR, VHOT or VPRM log entry for the given incidents, with the trimmed
    // id and, unless system1 is excluded, the joined username.
    internal static string AlertSelectionsQuery(Config config) => $@"SELECT
    RTRIM(i.inci_id) AS [IncidentId],
    i.transtype AS [LogType],
    i.timestamp AS [LogTime],
    i.userid AS [UserId],
    {(config.ExcludeSystem1 ? "NULL" : "s.username")} AS [Username]
FROM {config.SourceIncilog} i WITH(NOLOCK)
{(config.ExcludeSystem1 ? "" : $"LEFT OUTER JOIN {config.SourceSystem1} s WITH(NOLOCK) ON i.userid = s.userid {config.CollateClause}")}
WHERE
    i.inci_id IN @SysIds
    AND i.transtype IN ('VALR','VHOT','VPRM')";

    // For example, username " u1 " with id 17 gives "User u1 (ID 17)", while a blank username
    // gives "User ID 17"; a null id prints as an empty string after "ID".
    internal static string AlertSelectionUser(string? username, string? userId)
    {
        if (!string.IsNullOrWhiteSpace(username))
        {
            return $"User {username.Trim()} (ID {userId})";
        }
        return "User ID " + userId;
    }

    /// <summary>
    /// `INCILOG` `Street` entries (`ENT` and `CHG`) for a set of incidents, with their comments
    /// and timestamps — see <see cref="InitialLocationFromStreetLog"/>.
    /// </summary>
    internal static string InitialLocationQuery(string sourceIncilog) => $@"SELECT
    RTRIM(i.inci_id) AS IncidentId,
    i.transtype AS TransType,
    i.comments AS Comments,
    i.timestamp AS LogTime
FROM {sourceIncilog} i WITH(NOLOCK)
WHERE i.inci_id IN @SysIds
AND i.transtype IN ('ENT','CHG')
AND i.descript LIKE '%Street%'";

    /// <summary>
    /// Determines the initial address for one incident's `INCILOG` street rows. Prefers the
    /// oldest `ENT` row's comments; otherwise takes the oldest `CHG` row and uses the part of its
    /// comments before "-->" (the old value). Returns null when nothing can be recovered.
    /// </summary>
    internal static string? InitialLocationFromStreetLog(IEnumerable<IncilogStreetEntry> entries)
    {
        // OrderBy puts null LogTime values before any timestamp, so an undated row counts as the
        // earliest.
        var ordered = entries.OrderBy(e => e.LogTime).ToList();
        // Only the first ENT row is examined; if its comments are blank, later ENT rows are not
        // tried and the method falls through to CHG.
        var ent = ordered.FirstOrDefault(e => string.Equals(e.TransType?.Trim(), "ENT", StringComparison.OrdinalIgnoreCase));
        if (!string.IsNullOrWhiteSpace(ent?.Comments))
        {
            return ent!.Comments.Trim();
        }
        // Reached when there is no ENT row or its comments are blank.
        var chg = ordered.FirstOrDefault(e => string.Equals(e.TransType?.Trim(), "CHG", StringComparison.OrdinalIgnoreCase));
        if (!string.IsNullOrWhiteSpace(chg?.Comments))
        {
            var comments = chg!.Comments;
            // For example, "12 OAK AVE --> 40 ELM ST" yields "12 OAK AVE", while text without the
            // arrow is used whole.
            var oldSeparator = comments.IndexOf("-->", StringComparison.Ordinal);
            var oldPart = oldSeparator >= 0 ? comments[..oldSeparator] : comments;
            // A CHG whose text starts with the arrow leaves nothing after trimming, and the method
            // then returns null.
            var recovered = oldPart.Trim();
            if (!string.IsNullOrWhiteSpace(recovered))
            {
                return recovered;
            }
        }
        return null;
    }

    // Turns one decomposed-path inmain row into a record. SysId and Number both come from inci_id
    // untrimmed, and CallTakerName starts null for QueryDecomposed to fill in. The normalizers
    // applied here match the ones NormalizeMonolithicRecord applies on the other path.
    internal static CADIncidentRecord MapInmain(Inmain inmain, Config config)
    {
        return new CADIncidentRecord
        {
            SysId = inmain.inci_id,
            Number = inmain.inci_id,
            IncidentType = inmain.nature?.Trim(),
            CallerNumber = inmain.callerph,
            CallerName = inmain.callernm,
            Agency = inmain.agency,
            AgencyType = inmain.service,
            IncidentDate = inmain.calltime,
            Disposition = NormalizeDisposition(inmain.closecode),
            CaseNumber = inmain.case_id,
            Location = config.UseStreetForLocation ? inmain.street?.Trim() : JoinNonNull(" ", inmain.streetno, inmain.streetonly, inmain.apt),
            Priority = inmain.priority,
            Latitude = inmain.latitude,
            Longitude = inmain.longitude,
            CallPosition = inmain.console,
            CallTakerId = inmain.calltaker?.Trim(),
            CallSource = inmain.callsource,
            ClosedAt = inmain.timeclose,
            CallTakerName = null,
            DispatchQueueAt = inmain.timeroute,
            ResponseArea = NormalizeResponseArea(inmain.response_area),
            LocationName = NormalizeLocationName(inmain.business),
        };
    }

    // Skips only null parts, not empty ones, so ("A", null, "", "B") gives "A  B" with two
    // separators around the empty part; all nulls give "".
    private static string JoinNonNull(string sep, params string?[] objs)
    {
        var sb = new StringBuilder();
        var needSep = false;
        foreach (var o in objs)
        {
            if (o != null)
            {
                if (needSep)
                {
                    sb.Append(sep);
                }
                else
                {
                    needSep = true;
                }
                sb.Append(o);
            }
        }
        return sb.ToString();
    }

    // Runs the decomposed path once per query interval. Each pass reads inmain, maps the rows and
    // drops incidents already seen, then fills call-taker names, responders, personnel and
    // external-agency responders for that interval's new incidents only. It returns the
    // accumulated list in interval order.
    private async Task<List<CADIncidentRecord>> QueryDecomposed(Config config, System.Data.IDbConnection connection)
    {
        var incidents = new List<CADIncidentRecord>();
        foreach (var (queryStart, queryEnd) in config.QueryIntervals)
        {
            // Query data
            var query = DecomposedInmainQuery(config);
            // The bounds are passed as local DateTime parameters; BETWEEN includes both ends,
            // which is why neighbouring intervals can return the same incident.
            var inmain = await LoggedQuery<Inmain>(connection, query, new { TimeBegin = queryStart.LocalDateTime, TimeEnd = queryEnd.LocalDateTime });
            // Exists scans the accumulated list for each new row, so the cost grows with the total
            // number of incidents across intervals.
            var incidentRecords = inmain.Select(inmain => MapInmain(inmain, config))
                .Where(x => !incidents.Exists(i => i.SysId == x.SysId)).ToList();
            // The rows are mapped once, so the lookup below holds the same objects as incidents.
            // An incident that an earlier interval already returned (closed on the shared bound)
            // is kept from that interval only.
            if (incidentRecords.Any())
            {
                // Added before the sub-queries, so every later mutation through the lookup also
                // changes the objects in incidents.
                incidents.AddRange(incidentRecords);
                // The lookup and the sub-queries cover only this interval's incidents, so those
                // of earlier intervals are not queried again. A null SysId makes ToDictionary
                // throw and fails the whole run.
                var incidentsLookup = incidentRecords.ToDictionary(x => x.SysId);

                // Query subdata related to 'incident' ids
                var sysIds = new
                {
                    Ids = incidentRecords.Where(x => x.SysId is not null).Select(x => x.SysId)
                };
                // With system1 excluded no name lookup runs, and CallTakerName stays null from
                // MapInmain.
                if (!config.ExcludeSystem1)
                {
                    var calltakerQuery = $@"SELECT
    userid,
    username
FROM {config.SourceSystem1}
WHERE userid IN @Ids";
                    var calltakerRows = new List<System1>();
                    // Call-taker ids are already trimmed by MapInmain, de-duplicated and chunked
                    // under the parameter limit.
                    foreach (var batch in incidentRecords.Where(x => x.CallTakerId is not null).Select(x => x.CallTakerId).Distinct().Chunk(MpsIdBatchSize))
                    {
                        calltakerRows.AddRange(await LoggedQuery<System1>(connection, calltakerQuery, new { Ids = batch }));
                    }
                    // Keys are the user ids exactly as returned, so lookup succeeds only when they
                    // equal the trimmed CallTakerId.
                    var calltakers = calltakerRows.ToDictionary(x => x.userid, x => x.username);
                    // Need the user's actual name, can't count on the calltaker field being correct
                    foreach (var incident in incidents)
                    {
                        if ((incident.CallTakerId is not null) && calltakers.ContainsKey(incident.CallTakerId))
                        {
                            incident.CallTakerName = calltakers[incident.CallTakerId];
                        }
                    }
                }
                // One query per batch returns every log row that has a unit assignment; the rows
                // are grouped into responders below.
                var responderQuery = $@"SELECT
    inci_id,
    unitperid,
    unitcode,
    transtype,
    timestamp,
    userid
FROM {config.SourceIncilog}
WHERE inci_id IN @Ids
AND unitperid <> 0";
                var responderLogs = new List<IncilogPersonnel>();
                foreach (var batch in sysIds.Ids.Chunk(MpsIdBatchSize))
                {
                    responderLogs.AddRange(await LoggedQuery<IncilogPersonnel>(connection, responderQuery, new { Ids = batch }));
                }
                // Materialised by ToList, so the TR side effects on incidentsLookup happen here,
                // once.
                var responders = responderLogs
                    // Group `IncilogPersonnel` records by (incident ID, unitper ID)
                    // These form the 'Responders' that make up the 'incidents' model
                    .GroupBy(log => (log.inci_id, log.unitperid))
                    // Project the sequence of (IncidentID, UnitperID) -> IncilogPersonnel
                    // into sequence of 'Responder's and auxiliary unit perm ID
                    .Select(group =>
                    {
                        // For each group of records
                        var responder = new CADIncidentResponder();
                        string? unitperId = null;
                        // Within a group, ??= keeps the first non-null value, while each status
                        // case overwrites its time. D at 10:00 and again at 10:05 ends with
                        // DispatchedAt 10:05 and DispatchedBy from the later row.
                        foreach (var log in group.OrderBy(x => x.timestamp))
                        {
                            // First present value will be taken
                            unitperId ??= log.unitperid;
                            responder.IncidentId ??= log.inci_id;
                            responder.UnitName ??= log.unitcode?.Trim();
                            switch (log.transtype?.Trim())
                            {
                                // lgdispstatus
                                case "D":
                                    responder.DispatchedAt = log.timestamp;
                                    responder.DispatchedBy = log.userid;
                                    break;
                                case "E":
                                    responder.EnrouteAt = log.timestamp;
                                    break;
                                case "A":
                                    responder.ArrivedAt = log.timestamp;
                                    break;
                                case "C":
                                    responder.ClearedAt = log.timestamp;
                                    break;
                                // lgcallstatus
                                case "TR":
                                    // Updates the incident's CallReceivedTime; when several groups
                                    // carry TR rows, the one processed last wins.
                                    if (incidentsLookup.ContainsKey(log.inci_id!))
                                    {
                                        incidentsLookup[log.inci_id!].CallReceivedTime = log.timestamp;
                                    }
                                    break;
                            }
                        }

                        // Return Responder and unitper ID
                        return (responder, unitperId);
                    })
                    .ToList();

                // Personnel query:
                // Get the 'ASSIGN' records (from `unitper`) for each 'responder' in 'responders'
                var personnelQuery = $@"SELECT
    unitperid,
    officerid
FROM {config.SourceUnitper}
WHERE unitperid in @Ids
AND unitperid <> 0";
                // Only distinct, non-null unitper ids are queried, in 999-id chunks.
                var unitpers = new List<Unitper>();
                foreach (var batch in responders.Where(x => x.unitperId is not null).Select(x => x.unitperId).Distinct().Chunk(MpsIdBatchSize))
                {
                    unitpers.AddRange(await LoggedQuery<Unitper>(connection, personnelQuery, new { Ids = batch }));
                }
                // DistinctBy keeps the first row for each unitperid, so a repeated id cannot make
                // ToDictionary throw here.
                Dictionary<string, string?> unitperMap = unitpers.DistinctBy(x => x.unitperid).ToDictionary(x => x.unitperid!, x => x.officerid);

                // Department query:
                // Get personell records with their department (link to the 'ASSIGN' once it's present)
                var deptQuery = $@"SELECT
    empl_id,
    emdept_id,
    emfname,
    emlname
FROM {config.SourceEmmain}
WHERE empl_id IN @Ids";
                // Only distinct, non-null officer ids are looked up in emmain.
                var depts = new List<Emmain>();
                foreach (var batch in unitperMap.Values.Where(officerid => officerid is not null).Distinct().Chunk(MpsIdBatchSize))
                {
                    depts.AddRange(await LoggedQuery<Emmain>(connection, deptQuery, new { Ids = batch }));
                }
                // Create mapping
                Dictionary<string, Emmain> map = depts.ToDictionary(x => x.empl_id!);
                // Map personnel-related fields
                foreach (var (responder, unitperId) in responders)
                {
                    // A responder with no unitper, no officer or no emmain match keeps a null
                    // ResponderId and PersonnelId.
                    if (unitperId is not null)
                    {
                        if (unitperMap.ContainsKey(unitperId))
                        {
                            var officerId = unitperMap[unitperId];
                            if (officerId is not null)
                            {
                                if (map.ContainsKey(officerId))
                                {
                                    var dept = map[officerId];
                                    responder.ResponderId = dept.emdept_id;
                                    // PersonnelId is "first last" with a single space; a missing
                                    // part is dropped by JoinNonNull.
                                    responder.PersonnelId = JoinNonNull(" ", dept.emfname, dept.emlname);
                                }
                            }
                        }
                    }
                }

                // Attach responders to their incidents
                foreach (var (responder, _) in responders)
                {
                    // Responders are added in grouping order; a responder whose id has no match in
                    // this interval's lookup is dropped.
                    if (responder.IncidentId is not null && incidentsLookup.ContainsKey(responder.IncidentId))
                    {
                        incidentsLookup[responder.IncidentId].Responders.Add(responder);
                    }
                }

                // Optional: additional responders filed under external-agency unit codes, read
                // from `incilog`. Additive only — a failure is logged and the incidents are sent
                // without them.
                if (config.ExternalAgencyEnabled && config.ExternalAgencyCodes.Count > 0)
                {
                    // Batches reuse the same incident ids as the responder query and pass the
                    // whole code set with each batch.
                    try
                    {
                        var externalLogs = new List<IncilogPersonnel>();
                        foreach (var batch in sysIds.Ids.Chunk(MpsIdBatchSize))
                        {
                            externalLogs.AddRange(await LoggedQuery<IncilogPersonnel>(connection, ExternalAgencyQuery(config.SourceIncilog), new { Ids = batch, Codes = config.ExternalAgencyCodes }));
                        }
                        var externalResponders = externalLogs
                            .GroupBy(log => (log.inci_id, log.unitperid))
                            .Select(group =>
                            {
                                // Only D, A and C statuses are recorded for these responders.
                                var responder = new CADIncidentResponder();
                                foreach (var log in group.OrderBy(x => x.timestamp))
                                {
                                    responder.IncidentId ??= log.inci_id;
                                    responder.UnitName ??= log.unitcode?.Trim();
                                    // Builds ids such as "ALAM:12345" from the trimmed unit code
                                    // and unitperid, a format distinct from the department ids
                                    // used for internal responders.
                                    responder.ResponderId ??= $"{log.unitcode?.Trim()}:{log.unitperid}";
                                    // The unit code stands in as PersonnelId, since no personnel
                                    // lookup is done for these rows.
                                    responder.PersonnelId ??= log.unitcode?.Trim();
                                    switch (log.transtype?.Trim())
                                    {
                                        case "D":
                                            responder.DispatchedAt = log.timestamp;
                                            responder.DispatchedBy = log.userid;
                                            break;
                                        case "A":
                                            responder.ArrivedAt = log.timestamp;
                                            break;
                                        case "C":
                                            responder.ClearedAt = log.timestamp;
                                            break;
                                    }
                                }
                                return responder;
                            });
                        // The Select is lazy, so the grouping runs during this loop.
                        foreach (var responder in externalResponders)
                        {
                            if (responder.IncidentId is not null && incidentsLookup.ContainsKey(responder.IncidentId))
                            {
                                var inc = incidentsLookup[responder.IncidentId];
                                // Skip responders whose ResponderId already exists on this incident.
                                if (!inc.Responders.Any(r => r.ResponderId == responder.ResponderId))
                                {
                                    // Because the ids carry the unit code and unitperid, two log
                                    // groups for the same unit on one incident stay separate
                                    // responders.
                                    inc.Responders.Add(responder);
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // Only the external responders are lost; the incidents and their other
                        // data are still returned.
                        Logger.Error("Error executing external-agency responder query: {e}", e);
                    }
                }
            }
        }
        // Only incidents from the first interval that returned them are present, each appearing
        // once.
        return incidents;
    }

    /// <summary>
    /// The main joined query for the non-decomposed mode.
    /// </summary>
    internal static string MonolithicIncidentQuery(Config config, DateTimeOffset timeBegin, DateTimeOffset timeEnd) => $@"SELECT DISTINCT
    inm.inci_id AS 'SysId',
    inm.inci_id AS 'Number',
    LTRIM(RTRIM(inm.nature)) AS 'IncidentType', -- OneSolution sends nature with inconsistent whitespace (leading/trailing)
    inm.callerph AS 'CallerNumber',
    inm.callernm AS 'CallerName',
    inm.agency AS 'Agency',
    inm.service AS 'AgencyType',
    inm.calltime AS 'IncidentDate',
    LTRIM(RTRIM(inm.closecode)) AS 'Disposition',
    inm.case_id AS 'CaseNumber',
    {(config.UseStreetForLocation ? "RTRIM(inm.street)" : "ISNULL(CONVERT(VARCHAR(10), FLOOR(inm.streetno)) + ' ', '') + ISNULL(inm.streetonly,'') + ' ' + ISNULL(inm.apt,'')")} AS 'Location',
    inm.priority AS 'Priority',
    CASE
    WHEN ISNUMERIC(inm.latitude) = 1 THEN CAST(inm.latitude AS float)
    ELSE NULL
    END AS 'Latitude',
    CASE
    WHEN ISNUMERIC(inm.longitude) = 1 THEN CAST(inm.longitude AS float)
    ELSE NULL
    END AS 'Longitude',
    inm.console AS 'CallPosition',
    RTRIM(inm.calltaker) AS 'CallTakerId',
    {(config.ExcludeSystem1 ? "NULL" : "sys.username")} AS 'CallTakerName',
    inm.callsource AS 'CallSource',
    NULL AS 'CallPickupTime',
    NULL AS 'CallHangupTime',
    inm.timeclose AS 'ClosedAt',
    inm.timeroute AS 'DispatchQueueAt',
    {LocationNameSelect(config.LocationNameColumnExists, tablePrefix: "inm.", alias: "'LocationName'")}
    {ResponseAreaSelect(config.ResponseAreaColumn, config.ResponseAreaColumnExists, tablePrefix: "inm.", alias: "'ResponseArea'")}

    --Unit
    em.emdept_id AS 'ResponderId',
    RTRIM(ilog.unitcode) AS 'UnitName',
    ilog.transtype AS 'Status',
    ilog.timestamp AS 'Date',
    ilog.userid AS 'DispatchedBy',

    --Personell
    em.emdept_id AS 'Id',
    ISNULL(em.emfname, '') + ' ' + ISNULL(em.emlname, '') AS 'PersonnelId'
FROM {config.SourceInmain} inm WITH(NOLOCK)
LEFT OUTER JOIN {config.SourceIncilog} ilog WITH(NOLOCK) ON ilog.inci_id {config.CollateClause} = inm.inci_id  AND ilog.unitperid != 0
LEFT OUTER JOIN {config.SourceUnitper} ud WITH(NOLOCK) ON ilog.unitperid = ud.unitperid AND ud.unitperid <> 0
LEFT OUTER JOIN {config.SourceEmmain} em WITH(NOLOCK) ON ud.officerid = em.empl_id
{(config.ExcludeSystem1 ? "" : @$"
            LEFT OUTER JOIN {config.SourceSystem1} sys WITH(NOLOCK) ON inm.calltaker = sys.userid
            LEFT OUTER JOIN {config.SourceSystem1} sys2 WITH(NOLOCK) ON ilog.userid = sys2.userid
            ")}
WHERE
    inm.timeclose BETWEEN '{timeBegin.ToLocalTime():s}' AND '{timeEnd.ToLocalTime():s}'";

    // Runs MonolithicIncidentQuery once per interval and folds the joined rows into one record per
    // SysId. A record gets one responder per non-blank department id, and each row's status sets
    // that responder's time. Afterwards it adds external-agency responders with a single query.
    // Any main-query error is rethrown, so DoWork ends the run as incomplete.
    private List<CADIncidentRecord> QueryMonolithic(Config config, System.Data.IDbConnection connection)
    {
        // Keyed by SysId across all intervals, so an incident returned by two neighbouring
        // intervals keeps the first record and only gains responder updates from the second.
        var incidents = new Dictionary<string, CADIncidentRecord>();
        foreach (var (queryStart, queryEnd) in config.QueryIntervals)
        {
            try
            {
                Logger.Verbose("Querying from {TimeBegin} to {TimeEnd}", queryStart, queryEnd);
                // The time bounds are inlined as local times in sortable yyyy-MM-ddTHH:mm:ss form
                // rather than passed as parameters. SELECT DISTINCT collapses identical joined
                // rows.
                var query = MonolithicIncidentQuery(config, queryStart, queryEnd);
                Logger.Verbose("Executing incidents query: {query}", query);
                // Dapper's multi-map splits each row at the ResponderId column. Everything before
                // it fills a CADIncidentRecord and the rest fills the value tuple by position, so
                // the tuple's order must match the query's column order. Results are buffered, so
                // the callback runs for every row. The returned list is not used; all results live
                // in the dictionary.
                connection.Query<CADIncidentRecord, (string? ResponderId, string? UnitName, string? Status, DateTime? Date, string? DispatchedBy, string? Id, string? PersonnelId), CADIncidentRecord>(query,
                    (CADIncidentRecord i, (string? ResponderId, string? UnitName, string? Status, DateTime? Date, string? DispatchedBy, string? Id, string? PersonnelId) r) =>
                    {
                        try
                        {
                            // Only the first row for a SysId is normalized and stored, and its
                            // scalar fields win over those of later rows.
                            if (!incidents.TryGetValue(i.SysId!, out var incident))
                            {
                                incident = NormalizeMonolithicRecord(i);
                                incidents.Add(incident.SysId!, incident);
                            }
                            // The status switch, including TR, runs only for rows whose joined
                            // employee has a non-blank department id; rows without personnel add
                            // nothing beyond the incident itself.
                            if (!string.IsNullOrWhiteSpace(r.ResponderId))
                            {
                                // Responders are added only when no match exists, so
                                // SingleOrDefault sees at most one.
                                var responder = incident.Responders.SingleOrDefault(x => x.ResponderId == r.ResponderId);
                                if (responder is null)
                                {
                                    responder = new CADIncidentResponder
                                    {
                                        UnitName = r.UnitName?.Trim(),
                                        PersonnelId = r.PersonnelId,
                                        ResponderId = r.ResponderId,
                                        IncidentId = i.SysId,
                                    };
                                    incident.Responders.Add(responder);
                                }
                                // Each joined row carries one log status. For a given responder
                                // the last row read sets each time, and the result depends on the
                                // order of the query's rows.
                                switch (r.Status?.Trim())
                                {
                                    // lgdispstatus
                                    case "D":
                                        responder.DispatchedAt = r.Date;
                                        responder.DispatchedBy = r.DispatchedBy;
                                        break;
                                    case "E":
                                        responder.EnrouteAt = r.Date;
                                        break;
                                    case "A":
                                        responder.ArrivedAt = r.Date;
                                        break;
                                    case "C":
                                        responder.ClearedAt = r.Date;
                                        break;
                                    // lgcallstatus
                                    case "TR":
                                        // Set on the incident from whichever TR row is read last.
                                        incident.CallReceivedTime = r.Date;
                                        break;
                                }
                            }
                            return incident;
                        }
                        catch (Exception e)
                        {
                            Logger.Error(e, "Error parsing results");
                            // A row that fails to map is logged and skipped; the remaining rows
                            // are still processed.
                            return null!;
                        }
                    },
                    splitOn: "ResponderId");
            }
            catch (Exception e)
            {
                Logger.Error("Error executing incidents query: {e}", e);
                // Rethrown so that DoWork catches it and returns the preserved state instead of
                // uploading a partial set.
                throw;
            }
        }

        // Attach additional responders filed under external-agency unit codes, read from
        // `incilog`. Additive only — a failure logs and sends the base set unchanged.
        if (config.ExternalAgencyEnabled && config.ExternalAgencyCodes.Count > 0 && incidents.Count > 0)
        {
            try
            {
                // All incident ids go into one query, with NOLOCK enabled on this path.
                var externalLogs = connection.Query<IncilogPersonnel>(ExternalAgencyQuery(config.SourceIncilog, true),
                    new
                    {
                        Ids = incidents.Keys,
                        Codes = config.ExternalAgencyCodes,
                    });
                var externalResponders = externalLogs
                    .GroupBy(log => (log.inci_id, log.unitperid))
                    .Select(group =>
                    {
                        // IncidentId comes from the group key rather than the first log row, which
                        // gives the same value.
                        var responder = new CADIncidentResponder
                        {
                            IncidentId = group.Key.inci_id,
                        };
                        foreach (var log in group.OrderBy(x => x.timestamp))
                        {
                            responder.UnitName ??= log.unitcode?.Trim();
                            // Same "CODE:unitperid" id format as the decomposed path, so the
                            // duplicate check below behaves the same on both paths.
                            responder.ResponderId ??= $"{log.unitcode?.Trim()}:{log.unitperid}";
                            responder.PersonnelId ??= log.unitcode?.Trim();
                            switch (log.transtype?.Trim())
                            {
                                case "D":
                                    responder.DispatchedAt = log.timestamp;
                                    responder.DispatchedBy = log.userid;
                                    break;
                                case "A":
                                    responder.ArrivedAt = log.timestamp;
                                    break;
                                case "C":
                                    responder.ClearedAt = log.timestamp;
                                    break;
                            }
                        }
                        return responder;
                    });
                foreach (var responder in externalResponders)
                {
                    // Incident keys are the untrimmed SysIds; a responder is attached only when
                    // its inci_id equals one exactly.
                    if (responder.IncidentId is not null && incidents.TryGetValue(responder.IncidentId, out var incident))
                    {
                        // Skip responders whose ResponderId already exists on this incident.
                        if (!incident.Responders.Any(r => r.ResponderId == responder.ResponderId))
                        {
                            incident.Responders.Add(responder);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Error("Error executing external-agency responder query: {e}", e);
            }
        }
        // Returns each incident once, whichever interval first produced it.
        return incidents.Values.ToList();
    }
}
