/*
 * Pulls incident records from SQL Server views, attaches their notes and responders, and uploads
 * them. DoWork first checks the SQL configuration and resolves the quoted view names, then picks a
 * time window: a fixed backfill range, a span of minutes back from now, or a start taken from the
 * previous run's cursor when closed-date filtering is on. It builds the incident query from text
 * fragments and keys the rows by SysId. Notes and responders are then fetched by those ids over
 * the same connection and added to their incidents. A configuration or incident-query failure ends
 * the run with lastRunData handed back, while a failed notes or responders query only logs and the
 * upload goes ahead without them.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using Quartz;
using Quartz.Util;
using Serilog;
using ObmeNo.Core.Jobs;
using ObmeNo.Core.Utils;
using ObmeNo.Models.Data;
using ObmeNo.Models.CAD;
using ObmeNo.Core;
using static ObmeNo.Core.Utils.SqlIdentifierUtils;
using static ObmeNo.Core.Utils.StaleCursorLookback;

namespace ObmeNo.Connectors.CAD;

// Quartz will not start another execution of this job while one is still running. Each
// ConnectorVariable declares a setting that DoWork or its helpers read by key.
[DisallowConcurrentExecution]
[Connector("1.1.6", "CSI_INFOSHARE")]
[ConnectorVariable("db.host", false, typeof(string), "Host*")]
[ConnectorVariable("db.database", false, typeof(string), "Database name*")]
[ConnectorVariable("db.integratedsecurity", false, typeof(bool), "Use integrated security")]
[ConnectorVariable("db.user", false, typeof(string), "Username")]
[ConnectorVariable("db.password", true, typeof(string), "Password")]
[ConnectorVariable("view.incidents", false, typeof(string), "Name of incidents/units view (Default VCAD_EVENT_CFS_SolleVia)", Scope = VariableScope.Both)]
[ConnectorVariable("view.notes", false, typeof(string), "Name of notes view (Default VCAD_EVENT_CFS_SolleVia_Note)", Scope = VariableScope.Both)]
[ConnectorVariable("view.responders", false, typeof(string), "Name of responders view (Default VCAD_EVENT_CFS_SolleVia)", Scope = VariableScope.Both)]
[ConnectorVariable("view.desk", false, typeof(string), "Name of desk/position view (Default VCAD_EVENT_CFS_SolleVia_Desk)", Scope = VariableScope.Both)]
[ConnectorVariable("minutesback", false, typeof(string), "Minutes back to query", Scope = VariableScope.Both)]
[ConnectorVariable("backfill.enabled", false, typeof(bool), "Backfill enabled (overrides \"Minutes back\")", Scope = VariableScope.Both)]
[ConnectorVariable("backfill.begin", false, typeof(string), "Backfill: Beginning time (yyyy-mm-dd hh:mm)", Scope = VariableScope.Both)]
[ConnectorVariable("backfill.end", false, typeof(string), "Backfill: End time", Scope = VariableScope.Both)]
[ConnectorVariable("calltaker.usename_as_id", false, typeof(bool), "Use CallTakerName as CallTakerId", Scope = VariableScope.Both)]
[ConnectorVariable("query.use_closed_date", false, typeof(bool), "Filter CLOSED incidents by last updated time instead of incident date", DefaultValue = "true", Scope = VariableScope.Both)]
[ConnectorVariable("callposition.enabled", false, typeof(bool), "Enable CallPosition field mapping", Scope = VariableScope.Both)]
[ConnectorVariable("callposition.column", false, typeof(string), "Column name for CallPosition in desk view (Default desk)", Scope = VariableScope.Both)]
[ConnectorVariable("callposition.taker_desk", false, typeof(bool), "Map CallPosition from taker_desk on the incidents view; takes precedence over the legacy desk-view join (CP-168)", Scope = VariableScope.Both)]
[ConnectorVariable("max_lookback_hours", false, typeof(int), "Maximum lookback in hours — caps how far back a stale cursor can reach so an idle/reconnected connector can't issue an oversized catch-up query (default: 8)", DefaultValue = "8", Scope = VariableScope.Both)]
public class CSIInfoshare : CADConnectorJob
{
    // The incidents and responders defaults are the same view, so by default responder columns are
    // read from the incidents view.
    private const string DefaultSourceIncidents = "VCAD_EVENT_CFS_SolleVia";
    private const string DefaultSourceNotes = "VCAD_EVENT_CFS_SolleVia_Note";
    private const string DefaultSourceResponders = "VCAD_EVENT_CFS_SolleVia";
    private const string DefaultSourceDesk = "VCAD_EVENT_CFS_SolleVia_Desk";
    // Default column for the legacy desk join, used only when callposition.column is not set.
    private const string CallTakerDeskColumn = "desk";
    // Sent as the @ClosedStatus parameter rather than inlined, and matched against
    // cad_event_status only in closed-date mode.
    internal const string ClosedStatus = "CLOSED";
    // Used when minutesback is missing or does not parse as an unsigned integer, so a negative
    // value also falls back to 30.
    private const uint DefaultMinutesBack = 30;
    // Exact format for backfill.begin and backfill.end: four-digit year, two-digit month and day,
    // then 24-hour hours and minutes.
    private const string TimeFormat = "yyyy-MM-dd HH:mm";

    /// <summary>
    /// SQL identifiers resolved from the connector's parameters.
    /// </summary>
    internal sealed record SqlIdentifiers(string SourceIncidents, string SourceNotes, string SourceResponders, string? SourceDesk, string? CallPositionColumn);

    public CSIInfoshare(IHttpClientFactory httpClientFactory, ILogger logger, AppConnectService appConnectService, Func<AppDBContext> dbContextFactory)
        : base(httpClientFactory, dbContextFactory, appConnectService, logger)
    {
    }

    public override async Task<ConnectorRunResults> DoWork(IJobExecutionContext context, Dictionary<string, object?> lastRunData)
    {
        Logger.Information("Running CSI Infoshare connector");

        // Every early exit in DoWork returns IncompletePreservingState(lastRunData) rather than a
        // new state, before anything is queried or uploaded.
        if (!SQLUtils.CheckSQLConfiguration(Logger, context))
        {
            return ConnectorRunResults.IncompletePreservingState(lastRunData);
        }

        // taker_desk wins over callposition.enabled. Both flags go to UsesLegacyDeskJoin here and
        // again to BuildCallPositionFragments, so the desk identifiers are resolved exactly when
        // the join fragment needs them.
        bool fromTakerDesk = QuartzUtils.IsConnectorParameterTrue(context, "callposition.taker_desk");
        bool cpEnabled = QuartzUtils.IsConnectorParameterTrue(context, "callposition.enabled");
        SqlIdentifiers identifiers;

        try
        {
            identifiers = ResolveSqlIdentifiers(context, UsesLegacyDeskJoin(fromTakerDesk, cpEnabled));
        }
        catch (ArgumentException ex)
        {
            // The exception message is logged and the run stops before any connection is opened.
            Logger.Error("Invalid CSI Infoshare configuration: {Reason}", ex.Message);
            return ConnectorRunResults.IncompletePreservingState(lastRunData);
        }

        bool useClosedDate = QuartzUtils.IsConnectorParameterTrue(context, "query.use_closed_date");

        DateTimeOffset timeBegin, timeEnd;
        // Backfill ignores minutesback and the closed-date cursor. Both bounds come straight from
        // the settings.
        if (QuartzUtils.IsConnectorParameterTrue(context, "backfill.enabled"))
        {
            DateTimeOffset? timeBeginTmp = TimeParam(context, "backfill.begin", TimeFormat);
            DateTimeOffset? timeEndTmp = TimeParam(context, "backfill.end", TimeFormat);
            // Both bounds are required. A missing or unparsable value on either end fails the run
            // instead of falling back to a default.
            if (timeBeginTmp == null)
            {
                Logger.Error("Failed to find or parse backfill beginning time");
                return ConnectorRunResults.IncompletePreservingState(lastRunData);
            }

            if (timeEndTmp == null)
            {
                Logger.Error("Failed to find or parse backfill end time");
                return ConnectorRunResults.IncompletePreservingState(lastRunData);
            }

            timeBegin = timeBeginTmp.Value;
            timeEnd = timeEndTmp.Value;
        }
        else
        {
            if (!QuartzUtils.TryParseParam(context, "minutesback", null, out uint minutesBack))
            {
                Logger.Verbose("Failed to find or parse minutes back parameter; defaulting to {Default}", DefaultMinutesBack);
                minutesBack = DefaultMinutesBack;
            }

            // The end of a live window is always the current UTC instant. Only the start depends
            // on the mode.
            timeEnd = DateTimeOffset.UtcNow;
            if (useClosedDate)
            {
                context.MergedJobDataMap.TryGetString("max_lookback_hours", out string? rawLookbackHours);
                // The cap defaults to 8 hours. The invalid flag only triggers the warning, and the
                // default is used either way.
                int lookbackHours = ResolvePositiveIntSetting(rawLookbackHours, 8, out bool lookbackHoursInvalid);
                if (lookbackHoursInvalid)
                {
                    Logger.Warning("Invalid max_lookback_hours {Raw}; using default 8", rawLookbackHours);
                }

                // Local wall-clock time, because the window start is built as a local DateTime and
                // then turned into an offset by AsLocalOffset. The cursor in lastRunData, the
                // minutes-back span and the lookback cap all feed into ResolveWindowStart.
                var now = DateTime.Now;
                var (windowStart, source, cursor) = ResolveWindowStart(lastRunData, now, TimeSpan.FromMinutes(minutesBack), TimeSpan.FromHours(lookbackHours));
                LogWindowStart(Logger, source, cursor, now, lookbackHours);
                timeBegin = AsLocalOffset(windowStart);
            }
            else
            {
                // Without closed-date mode the window is a plain sliding span. For example, with
                // minutesBack 30 and timeEnd 12:00 UTC, timeBegin is 11:30 UTC.
                timeBegin = timeEnd.AddMinutes(-minutesBack);
            }
        }

        var config = new Config
        {
            SourceIncidents = identifiers.SourceIncidents,
            SourceNotes = identifiers.SourceNotes,
            SourceResponders = identifiers.SourceResponders,
            SourceDesk = identifiers.SourceDesk,
            TimeBegin = timeBegin,
            TimeEnd = timeEnd,
        };

        bool useNameAsId = QuartzUtils.IsConnectorParameterTrue(context, "calltaker.usename_as_id");
        // With the name option, CallTakerName is selected twice, once aliased as CallTakerId, so
        // both fields carry the name.
        var callTakerIdColumn = useNameAsId ? "CallTakerName AS 'CallTakerId'" : "CallTakerId";

        var (callPositionSelectFragment, callPositionJoinFragment) = BuildCallPositionFragments(identifiers, fromTakerDesk, cpEnabled);

        Logger.Information("Config: sourceIncidents={SourceIncidents}, sourceNotes={SourceNotes}, sourceResponders={SourceResponders}, sourceDesk={SourceDesk}, timeBegin={TimeBegin}, timeEnd={TimeEnd}, useClosedDate={UseClosedDate}, useNameAsId={UseNameAsId}, callPositionEnabled={CallPositionEnabled}, callPositionFromTakerDesk={CallPositionFromTakerDesk}",
            config.SourceIncidents, config.SourceNotes, config.SourceResponders, config.SourceDesk, config.TimeBegin, config.TimeEnd, useClosedDate, useNameAsId, cpEnabled, fromTakerDesk);

        // The connection is disposed when DoWork returns, and all three queries run on it in
        // sequence.
        await using var connection = SQLUtils.OpenMSSQLConnection(Logger, context);

        // In closed-date mode the filter is on last_updated_time plus status CLOSED. Otherwise
        // rows are filtered by IncidentDate, and both bounds are inclusive through BETWEEN.
        var qry = BuildIncidentQuery(config.SourceIncidents, useClosedDate, callTakerIdColumn, callPositionSelectFragment, callPositionJoinFragment);
        Dictionary<string, CADIncidentRecord> incidents;
        try
        {
            // The bounds are sent as local DateTime values without an offset. Rows with a null
            // SysId are dropped. A duplicate SysId makes ToDictionary throw, which the catch below
            // turns into a failed run.
            incidents = (await LoggedQuery<CADIncidentRecord>(
                connection,
                qry,
                new { TimeBegin = config.TimeBegin.LocalDateTime, TimeEnd = config.TimeEnd.LocalDateTime, ClosedStatus },
                logFail: Serilog.Events.LogEventLevel.Warning))
                .Where(incident => incident.SysId != null)
                .ToDictionary(incident => incident.SysId!);

            Logger.Information("Fetched {IncidentCount} incidents", incidents.Count);
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "While querying for incidents");
            return ConnectorRunResults.IncompletePreservingState(lastRunData);
        }

        // A lazy projection of the dictionary keys, used as the @Ids list for both the notes and
        // the responders query.
        var incidentIds = incidents.Select(keyval => keyval.Key);

        // The view name was already quoted by ResolveSqlIdentifiers, so it is interpolated
        // directly, while the ids go in as a parameter.
        var notesQry = $"""
            SELECT distinct
                NoteId,
                case_id AS 'IncidentId',
                Note,
                NoteBy,
                NoteAt
            FROM {config.SourceNotes}
            WHERE case_id IN @Ids
            """;

        // empty list if we can't query notes
        IEnumerable<CADIncidentRecordNote> notes = Enumerable.Empty<CADIncidentRecordNote>();
        // A notes failure leaves notes empty and the incidents are still uploaded.
        try
        {
            var incidentNotesResult = await LoggedQuery<CADIncidentRecordNote>(
                connection,
                notesQry,
                new { Ids = incidentIds },
                logFail: Serilog.Events.LogEventLevel.Warning);
            // Materialized once so the count log and the attach loop below do not run the query
            // result twice.
            List<CADIncidentRecordNote> queryResult = incidentNotesResult.ToList();
            notes = queryResult;

            Logger.Information("Fetched {NoteCount} notes", queryResult.Count);
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "While querying for notes — incidents will be uploaded WITHOUT notes");
        }

        foreach (CADIncidentRecordNote note in notes)
        {
            // Notes without an incident id cannot be attached and are skipped with a warning.
            if (note.IncidentId == null)
            {
                Logger.Warning("Skipping note with null IncidentId (NoteId={NoteId})", note.NoteId);
                continue;
            }
            // Notes for ids not in the dictionary are dropped silently.
            if (incidents.ContainsKey(note.IncidentId))
            {
                incidents[note.IncidentId].Notes.Add(note);
            }
        }

        // The DISTINCT covers all nine columns, so the same responder can appear more than once if
        // any timestamp differs.
        var respondersQry = $"""
            SELECT distinct
                unit_trooper_staff_id AS 'ResponderId',
                case_id AS 'IncidentId',
                staff_name AS 'PersonnelId',
                unit_name AS 'UnitName',
                dispatcher_name AS 'DispatchedBy',
                unit_dispatched_datetime AS 'DispatchedAt',
                unit_enroute_datetime AS 'EnrouteAt',
                unit_arrived_datetime AS 'ArrivedAt',
                unit_released_datetime AS 'ClearedAt'
            FROM {config.SourceResponders}
            WHERE case_id IN @Ids
            """;

        // empty list if we can't query responders
        IEnumerable<CADIncidentResponder> responders = Enumerable.Empty<CADIncidentResponder>();
        // Same fallback as notes: on error, responders stays empty and the upload continues.
        try
        {
            var incidentRespondersResult = await LoggedQuery<CADIncidentResponder>(
                connection,
                respondersQry,
                new { Ids = incidentIds },
                logFail: Serilog.Events.LogEventLevel.Warning);
            var queryResult = incidentRespondersResult.ToList();
            responders = queryResult;

            Logger.Information("Fetched {ResponderCount} responders", queryResult.Count);
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "While querying for responders — incidents will be uploaded WITHOUT responders");
        }
        // Same attach rules as for notes: null ids are warned about and skipped, and unknown ids
        // are ignored.
        foreach (CADIncidentResponder responder in responders)
        {
            if (responder.IncidentId == null)
            {
                Logger.Warning("Skipping responder with null IncidentId (ResponderId={ResponderId})", responder.ResponderId);
                continue;
            }
            if (incidents.ContainsKey(responder.IncidentId))
            {
                incidents[responder.IncidentId].Responders.Add(responder);
            }
        }

        // Incidents with no notes or responders are still uploaded. These counts only report how
        // many got children.
        Logger.Information("Uploading {Count} incidents ({WithNotes} with notes, {WithResponders} with responders)",
            incidents.Count,
            incidents.Values.Count(i => i.Notes.Count > 0),
            incidents.Values.Count(i => i.Responders.Count > 0));

        // The backfill flag is read again so UploadIncidents can keep the earlier cursor for
        // backfill runs.
        return await UploadIncidents(incidents.Values, lastRunData, QuartzUtils.IsConnectorParameterTrue(context, "backfill.enabled"));
    }

    /// <summary>
    /// Whether the legacy desk-view join (reading <c>pos.{column}</c> off
    /// <c>view.desk</c>) should be emitted. The `taker_desk` toggle on the incidents
    /// view takes precedence, so the join is skipped entirely when it's on.
    /// </summary>
    internal static bool UsesLegacyDeskJoin(bool fromTakerDesk, bool enabled) => enabled && !fromTakerDesk;

    /// <summary>
    /// Resolves and quotes the connector's user-supplied SQL identifiers from the job
    /// context. The desk view and CallPosition column are only resolved for the legacy desk join.
    /// </summary>
    internal static SqlIdentifiers ResolveSqlIdentifiers(IJobExecutionContext context, bool legacyDeskJoin) =>
        new(
            QuoteParam(context, "view.incidents", DefaultSourceIncidents, 4),
            QuoteParam(context, "view.notes", DefaultSourceNotes, 4),
            QuoteParam(context, "view.responders", DefaultSourceResponders, 4),
            legacyDeskJoin ? QuoteParam(context, "view.desk", DefaultSourceDesk, 4) : null,
            legacyDeskJoin ? QuoteParam(context, "callposition.column", CallTakerDeskColumn, 1) : null);

    /// <summary>
    /// The CallPosition SELECT + JOIN fragments. Only dereferences
    /// <c>identifiers.SourceDesk</c> / <c>identifiers.CallPositionColumn</c> on the
    /// legacy desk-join branch.
    /// </summary>
    internal static (string SelectFragment, string JoinFragment) BuildCallPositionFragments(
        SqlIdentifiers identifiers,
        bool fromTakerDesk,
        bool enabled)
    {
        // taker_desk reads the desk column straight off the incidents view with no join, whether
        // or not callposition.enabled is set.
        if (fromTakerDesk)
        {
            return (",\n                desk AS 'CallPosition'", "");
        }
        // When neither option applies, both fragments are empty and the query has no CallPosition
        // column.
        if (!UsesLegacyDeskJoin(fromTakerDesk, enabled))
        {
            return ("", "");
        }
        // The desk view and column are null unless ResolveSqlIdentifiers was called with
        // legacyDeskJoin true, so a mismatch between the two calls throws here instead of
        // producing broken SQL.
        if (identifiers is not { SourceDesk: { } sourceDesk, CallPositionColumn: { } cpColumn })
        {
            throw new InvalidOperationException(
                "Desk join identifiers were not resolved for the legacy desk join.");
        }
        // The subquery groups the desk view by cfs_number and takes MAX of the column, so the LEFT
        // JOIN adds at most one row per incident row. Incidents with no desk row get a null
        // CallPosition.
        return (
            $",\n                pos.{cpColumn} AS 'CallPosition'",
            $"\n            LEFT JOIN (SELECT cfs_number, MAX({cpColumn}) AS {cpColumn} FROM {sourceDesk} GROUP BY cfs_number) pos ON pos.cfs_number = inc.cad_event_number");
    }

    /// <summary>
    /// SQL text assembly for the CSI incident query.
    /// </summary>
    internal static string BuildIncidentQuery(
        string sourceIncidents,
        bool useClosedDate,
        string callTakerIdColumn,
        string callPositionSelectFragment,
        string callPositionJoinFragment) =>
        $"""
            SELECT distinct
                case_id AS 'SysId',
                cad_event_number AS 'Number',
                cad_event_cfs_code_desc AS 'IncidentType',
                phone AS 'CallerNumber',
                caller_name AS 'CallerName',
                Agency,
                AgencyType,
                IncidentDate,
                cad_event_disposition_desc AS 'Disposition',
                cad_event_location AS 'Location',
                cad_event_priority AS 'Priority',
                cad_event_latitude AS 'Latitude',
                cad_event_longitude AS 'Longitude',
                {callTakerIdColumn},
                CallTakerName,
                cad_event_type AS 'CallSource',
                received_datetime AS 'CallReceivedTime',
                last_updated_time AS 'ClosedAt',
                pd_case_number AS 'CaseNumber',
                cad_event_zone AS 'ResponseArea'{callPositionSelectFragment}
            FROM {sourceIncidents} inc{callPositionJoinFragment}
            WHERE {(useClosedDate ? "last_updated_time" : "IncidentDate")} BETWEEN @TimeBegin AND @TimeEnd
            {(useClosedDate ? "AND cad_event_status = @ClosedStatus" : "")}
            """;

    // Holds the resolved view names and window for the log line and the queries. SourceDesk is
    // only logged here, since the join uses the identifiers directly.
    private class Config
    {
        public required string SourceIncidents { get; set; }
        public required string SourceNotes { get; set; }
        public required string SourceResponders { get; set; }
        public required string? SourceDesk { get; set; }

        public required DateTimeOffset TimeBegin { get; set; }
        public required DateTimeOffset TimeEnd { get; set; }
    }

    // DoPlainUpload builds the outcome either way. For a backfill, the outcome's data is then
    // adjusted from lastRunData before it is returned.
    internal async Task<ConnectorRunResults> UploadIncidents(IEnumerable<CADIncidentRecord> incidents, Dictionary<string, object?> lastRunData, bool isBackfill)
    {
        var outcome = await DoPlainUpload(incidents, lastRunData);
        if (isBackfill)
        {
            // On a backfill, do not advance the live-poll cursor to a historical window;
            // keep the cursor the run loaded via `lastRunData`.
            PreserveCursorOnBackfill(outcome.Data, lastRunData);
        }
        return outcome;
    }

    /// <summary>
    /// Parses an optional time parameter from the job context (null if missing or unparsable).
    /// </summary>
    private static DateTimeOffset? TimeParam(IJobExecutionContext context, string key, string format)
    {
        // A missing key returns null here, which DoWork reports as a failure to find or parse the
        // time.
        string? value = QuartzUtils.TrimmedParam(context, key);
        if (value == null)
        {
            return null;
        }

        // AssumeLocal reads the text in the host's time zone and AdjustToUniversal then shifts it
        // to offset zero. For example, on a UTC+2 host, a 10:00 value becomes 08:00 +00:00, and
        // LocalDateTime later turns it back to 10:00 for the query.
        return DateTimeOffset.TryParseExact(value, format, null, System.Globalization.DateTimeStyles.AssumeLocal | System.Globalization.DateTimeStyles.AdjustToUniversal, out DateTimeOffset result)
            ? result
            : null;
    }
}
