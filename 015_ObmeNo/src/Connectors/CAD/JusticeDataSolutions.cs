/*
 * Pulls CAD incidents and their responders from a PostgreSQL database and hands them to
 * DoPlainUpload. DoWork checks the connection settings and works out a time window. It loads
 * callmaster rows in that window into a dictionary keyed by SysId and adds each row's comment as a
 * note. It then queries callofficer for responders of those incidents. ResolveArrivalColumns picks
 * which callofficer columns feed ArrivedAt, either a configured pair or a pair detected from
 * information_schema. It logs that outcome only when it differs from the last outcome logged for
 * the same configuration, tracked in a static dictionary. If the arrival columns can't be read,
 * QueryRespondersWithArrivalFallback reruns the responders query without them.
 */
using System.Data.Common;
using System.Text.RegularExpressions;
using Dapper;
using Npgsql;
using Quartz;
using ObmeNo.Core;
using ObmeNo.Core.Jobs;
using ObmeNo.Core.Utils;
using ObmeNo.Models.CAD;
using ObmeNo.Models.Data;

namespace ObmeNo.Connectors.CAD;

/// <summary>
/// Quartz will not start a second execution of the same job detail while one is still running.
/// </summary>
[DisallowConcurrentExecution]
[Connector("1.1.0", "JUSTICE_DATA_SOLUTIONS")]
[ConnectorVariable("db.host", false, typeof(string), "Host")]
[ConnectorVariable("db.user", false, typeof(string), "Username")]
[ConnectorVariable("db.password", true, typeof(string), "Password")]
[ConnectorVariable("db.database", false, typeof(string), "Database name")]
[ConnectorVariable("hours_back", false, typeof(string),
    "Hours back to look for data (default: 1)", Scope = VariableScope.Both)]
[ConnectorVariable("time_fixed", false, typeof(bool),
    "Query over a fixed time interval instead of hours back, for backfilling historical data", Scope = VariableScope.Both)]
[ConnectorVariable("time_begin", false, typeof(string),
    "Fixed interval: beginning time (yyyy-MM-dd HH:mm, local server time)", Scope = VariableScope.Both)]
[VisibleIf("time_begin", "time_fixed", "true")]
[ConnectorVariable("time_end", false, typeof(string),
    "Fixed interval: end time (yyyy-MM-dd HH:mm, local server time)", Scope = VariableScope.Both)]
[VisibleIf("time_end", "time_fixed", "true")]
[ConnectorVariable("arrival_date_column", false, typeof(string),
    "callofficer column holding the on-scene date (leave blank to detect it)", Scope = VariableScope.Both)]
[ConnectorVariable("arrival_time_column", false, typeof(string),
    "callofficer column holding the on-scene time (leave blank to detect it)", Scope = VariableScope.Both)]
public class JusticeDataSolutions : CADConnectorJob
{
    /// <summary>
    /// These values must stay equal to the literal names in the ConnectorVariable attributes above,
    /// since the parameters are looked up by these constants.
    /// </summary>
    internal const string ArrivalDateColumnKey = "arrival_date_column";
    internal const string ArrivalTimeColumnKey = "arrival_time_column";

    // Non-arrival words that contain the "arriv" substring — a "leave time" for instance.
    private static readonly string[] NonArrivalWords = { "left", "leave", "depart", "clear" };

    // Keeps the combined arrival timestamp from being injectable through the configurable column names.
    private static readonly Regex PlainIdentifier = new(@"^[a-z_][a-z0-9_]*$");

    // The last logged outcome of the arrival column detection, per connector configuration:
    // the result is usually the same every run, and re-logging it every hour is noise.
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<int, string> _arrivalMappingLogged = new();

    /// <summary>
    /// The pair of callofficer column names spliced into the responders query; both have passed
    /// PlainIdentifier before one is built.
    /// </summary>
    internal sealed record ArrivalColumns(string DateColumn, string TimeColumn);

    /// <summary>
    /// Forwards every dependency to the base class, which takes them in a different order.
    /// </summary>
    public JusticeDataSolutions(IHttpClientFactory httpClientFactory, Serilog.ILogger logger,
        AppConnectService appConnectService, Func<AppDBContext> dbContextFactory)
        : base(httpClientFactory, dbContextFactory, appConnectService, logger)
    {
    }

    /// <summary>
    /// Each early exit returns the empty results created first: bad settings, a null interval, or a
    /// failed incident query. Failures in notes or responders are logged and the incidents are
    /// still uploaded.
    /// </summary>
    public override async Task<ConnectorRunResults> DoWork(IJobExecutionContext context, Dictionary<string, object> lastRunData)
    {
        ConnectorRunResults results = new();

        // Extract job parameters
        context.MergedJobDataMap.TryGetString("db.host", out string? host);
        context.MergedJobDataMap.TryGetString("db.user", out string? user);
        context.MergedJobDataMap.TryGetString("db.password", out string? password);
        context.MergedJobDataMap.TryGetString("db.database", out string? database);

        // Validate configuration
        if (string.IsNullOrEmpty(host) || string.IsNullOrEmpty(user) ||
            string.IsNullOrEmpty(password) || string.IsNullOrEmpty(database))
        {
            // Only whether a password is set is logged, never its value.
            Logger.Error("Incorrect configuration: Host: {host} User: {user}, Database: {database}, Password set: {passwordExists}",
                host, user, database, !string.IsNullOrEmpty(password));
            return results;
        }

        Logger.Information("Running Justice Data Solutions connector");

        // Parse hours_back parameter, defaulting to 1 hour
        var hoursBack = 1;
        context.MergedJobDataMap.TryGetString("hours_back", out string? hoursBackParam);

        if (!string.IsNullOrEmpty(hoursBackParam))
        {
            // Zero, negative or non-numeric values fall back to one hour with a warning; for
            // example "0" gives 1 and "6" gives 6.
            if (int.TryParse(hoursBackParam, out int parsedHours) && parsedHours > 0)
            {
                hoursBack = parsedHours;
            }
            else
            {
                Logger.Warning("Invalid hours_back value '{hoursBackParam}', using default of 1 hour", hoursBackParam);
            }
        }

        // Calculate time interval for the query
        var interval = Utils.CalculateTimeInterval(
            QuartzUtils.IsConnectorParameterTrue(context, "time_fixed"),
            null,
            TimeSpan.FromHours(hoursBack),
            QuartzUtils.TrimmedParam(context, "time_begin"),
            QuartzUtils.TrimmedParam(context, "time_end"),
            Logger);

        // A null interval ends the run before any database work; the helper is given the logger to
        // report why.
        if (interval == null)
        {
            return results;
        }

        var (startSync, endSync) = interval.Value;
        DateTimeOffset startIncident = startSync;
        DateTimeOffset endIncident = endSync;

        // The WHERE clause compares against a zone-less ::timestamp built from calldate and
        // timereceived, so the bounds are passed as local server time, matching how time_begin and
        // time_end are described.
        var startTime = startIncident.LocalDateTime;
        var endTime = endIncident.LocalDateTime;

        // This one connection serves the incident query, the schema lookup and both possible
        // responder queries, and is disposed when DoWork returns.
        await using NpgsqlConnection connection = PostgreSQLUtils.OpenPostgreSQLConnection(Logger, context);

        Dictionary<string, CADIncidentRecord> incidentRecords;
        try
        {
            // Only the time bounds are parameters; the interpolated piece is fixed
            // CombinedTimestamp text, so a missing clear date or time gives a NULL ClosedAt rather
            // than a cast error. BETWEEN includes both ends. Location falls back to locationcode
            // when the address parts trim to empty. CallTakerId keeps the first five characters of
            // the badge.
            var cadIncidentsQuery = $"""
                                    SELECT c.id                                           AS "SysId",
                                           c.callno                                           AS "Number",
                                           c.calltype                                         AS "IncidentType",
                                           Concat(ph.area, '-', ph.local, '-', ph.num)     AS "CallerNumber",
                                           Concat(clr.firstname, ' ', clr.lastname)         AS "CallerName",
                                           a.agencycode                                       AS "Agency",
                                           a.agencytype                                       AS "AgencyType",
                                           Concat(c.calldate, ' ', timereceived) :: timestamp AS "IncidentDate",
                                           c.calldispocode                                    AS "Disposition",
                                           Coalesce(NULLIF(TRIM(Concat(ad.block, ' ', ad.streetdir, ' ', ad.street, ' ',
                                           ad.streettype)), ''), c.locationcode)              AS "Location",
                                           NULL                                               AS "Priority",
                                           c.latitude                                         AS "Latitude",
                                           c.longitude                                        AS "Longitude",
                                           NULL                                               AS "CallPosition",
                                           Substring(dis.badgeno FROM 1 FOR 5)                AS "CallTakerId",
                                           Concat(disp.firstname, ' ', disp.lastname)         AS "CallTakerName",
                                           c.howreceived                                      AS "CallSource",
                                           NULL                                               AS "CallReceivedtime",
                                           NULL                                               AS "CallPickupTime",
                                           NULL                                               AS "CallHangupTime",
                                           {CombinedTimestamp("c.cleardate", "timecleared")} AS "ClosedAt",
                                           c.comment                                          AS "Metadata"
                                    FROM   tdt_recman.callmaster c
                                           INNER JOIN tdt_core.agency a
                                                   ON a.id = c.agencyid
                                           LEFT OUTER JOIN tdt_core.addr ad
                                                        ON ad.id = c.calltoaddrid
                                           LEFT OUTER JOIN tdt_core.officer dis
                                                        ON dis.id = c.dispatcherid
                                           LEFT OUTER JOIN tdt_core.person disp
                                                        ON disp.id = dis.personid
                                           LEFT OUTER JOIN tdt_core.person clr
                                                        ON clr.id = c.callerid
                                           LEFT OUTER JOIN tdt_core.phone ph
                                                        ON ph.id = c.calltophoneid
                                    WHERE
                                        (CONCAT(c.calldate, ' ', c.timereceived))::timestamp BETWEEN @startTime AND @endTime
                                    ORDER  BY c.calldate
                                    """;

            var parameters = new
            {
                startTime = startTime,
                endTime = endTime
            };

            Logger.Verbose("Executing callmaster query: {query}", cadIncidentsQuery);
            IEnumerable<CADIncidentRecord> cadIncidentsQueryResults =
                await connection.QueryAsync<CADIncidentRecord>(cadIncidentsQuery, parameters);
            // ToDictionary throws on a duplicate SysId, which the catch below turns into an empty
            // run.
            incidentRecords = cadIncidentsQueryResults.ToDictionary(p => p.SysId);
        }
        catch (Exception e)
        {
            Logger.Error("Error executing callmaster query: {e}", e);
            return results;
        }

        try
        {
            // Each incident gets one note built from its own comment, credited to the call taker
            // at the incident time.
            foreach (KeyValuePair<string, CADIncidentRecord> kvp in incidentRecords)
            {
                var note = kvp.Value.Metadata;
                CADIncidentRecordNote metadataNote = new()
                {
                    IncidentId = kvp.Key,
                    NoteBy = kvp.Value.CallTakerName,
                    NoteAt = kvp.Value.IncidentDate,
                    Note = note
                };
                kvp.Value.Notes.Add(metadataNote);
            }
        }
        catch (Exception e)
        {
            Logger.Error("Error adding notes to incident record: {e}", e);
        }

        // The ids are turned into SQL string literals because BuildRespondersQuery splices them
        // into an IN list, not parameters; doubling quotes keeps an id such as 12'3 as '12''3'.
        var incidentRecordIds = incidentRecords.Keys.Select(x => "'" + x.Replace("'", "''") + "'").ToList();
        // With no incidents the responder step is skipped, which also avoids sending an empty IN()
        // list.
        if (incidentRecordIds.Any())
        {
            try
            {
                // A null result means the responders query runs with ArrivedAt left NULL.
                var arrivalColumns = await ResolveArrivalColumns(connection, context);
                var (dispatchers, arrivalReadFailure) = QueryRespondersWithArrivalFallback(
                    incidentRecordIds,
                    arrivalColumns,
                    query =>
                    {
                        Logger.Verbose("Executing callofficer query: {cadIncidentRespondersQuery}", query);
                        // The fallback helper takes a synchronous delegate, so the synchronous
                        // Dapper Query is used here.
                        return connection.Query<CADIncidentResponder>(query).ToList();
                    });

                // A failure code is only returned by the retry path, which needs non-null arrival
                // columns, so the null-forgiving operator holds.
                if (arrivalReadFailure != null)
                {
                    Logger.Warning("ArrivedAt omitted for {IncidentCount} incidents: callofficer {ArrivalDateColumn}/{ArrivalTimeColumn} could not be read as a timestamp (SQLSTATE {SqlState}). Incidents: {IncidentIds}",
                        incidentRecords.Count, arrivalColumns!.DateColumn, arrivalColumns.TimeColumn,
                        arrivalReadFailure, incidentRecords.Keys.ToList());
                }

                foreach (CADIncidentResponder responder in dispatchers)
                {
                    // The IN filter should limit responders to known keys; an unknown IncidentId
                    // would throw into the catch below, keeping responders already attached.
                    incidentRecords[responder.IncidentId].Responders.Add(responder);
                }
            }
            catch (Exception e)
            {
                Logger.Error("Error executing callofficer query: {e}", e);
            }
        }

        // lastRunData is passed through unchanged to the base upload.
        return await DoPlainUpload(incidentRecords.Values, lastRunData);
    }

    // Concatenates a date column and a time column into one timestamp. Blank or NULL inputs
    // stay NULL, so a responder who was never on scene reads as NULL rather than aborting the whole query.
    internal static string CombinedTimestamp(string dateColumn, string timeColumn) =>
        $"CASE WHEN NULLIF(TRIM({dateColumn}::text), '') IS NULL OR NULLIF(TRIM({timeColumn}::text), '') IS NULL " +
        $"THEN NULL ELSE CONCAT({dateColumn}, ' ', {timeColumn})::timestamp END";

    // True unless this outcome was the last one logged for the connector configuration.
    internal static bool IsNewArrivalOutcome(int? connectorId, string outcome)
    {
        // Without a configuration id there is nothing to key on, so every outcome counts as new
        // and is logged.
        if (!connectorId.HasValue)
        {
            return true;
        }

        // Outcomes are compared as whole strings, so a changed candidate list or column pair
        // counts as a new outcome.
        if (_arrivalMappingLogged.TryGetValue(connectorId.Value, out var logged) && logged == outcome)
        {
            return false;
        }

        // Only the latest outcome is stored: outcomes A, A, B, A return true, false, true, true.
        _arrivalMappingLogged[connectorId.Value] = outcome;
        return true;
    }

    // The columns holding the on-scene time vary between installs, so rather than assume names, look at
    // what the database user can actually see. When either arrival_date_column or arrival_time_column is
    // configured, the configured pair is used; otherwise pick the timestamp-shaped pair from
    // information_schema. Null when neither yields a usable pair, in which case ArrivedAt is simply not
    // mapped this run.
    private async Task<ArrivalColumns?> ResolveArrivalColumns(DbConnection connection, IJobExecutionContext context)
    {
        try
        {
            // information_schema lists only the columns the connecting user may access, so
            // detection and validation see only those.
            const string columnsQuery = """
                SELECT column_name, data_type
                FROM information_schema.columns
                WHERE table_schema = 'tdt_recman' AND table_name = 'callofficer'
                """;

            var allColumns = (await connection.QueryAsync<(string ColumnName, string DataType)>(columnsQuery)).ToList();

            var configuredDate = QuartzUtils.TrimmedParam(context, ArrivalDateColumnKey);
            var configuredTime = QuartzUtils.TrimmedParam(context, ArrivalTimeColumnKey);
            ArrivalColumns? arrivalColumns;
            string outcome;
            // Setting either key alone switches to the configured path, where the missing half
            // makes ConfiguredArrivalColumns return null.
            if (configuredDate != null || configuredTime != null)
            {
                // A half-configured pair is a configuration error, not an invitation to auto-detect.
                arrivalColumns = ConfiguredArrivalColumns(configuredDate, configuredTime,
                    allColumns.Select(c => c.ColumnName));
                outcome = arrivalColumns == null
                    ? $"configured {ArrivalDateColumnKey}/{ArrivalTimeColumnKey} ('{configuredDate}'/'{configuredTime}') are not both existing lower-case callofficer columns"
                    : $"configured {arrivalColumns.DateColumn}/{arrivalColumns.TimeColumn}";
            }
            else
            {
                // Detection considers only columns whose type can take part in the cast, but the
                // failure message lists name-matching candidates of any type, so a maintainer can
                // see rejected ones.
                arrivalColumns = FindArrivalColumns(
                    allColumns.Where(c => IsTimestampPartType(c.DataType)).Select(c => c.ColumnName));
                outcome = arrivalColumns == null
                    ? "no unique arrival date/time column pair; candidates: " + string.Join(", ",
                        allColumns.Where(c => IsArrivalColumn(c.ColumnName)).Select(c => $"{c.ColumnName} ({c.DataType})"))
                    : $"detected {arrivalColumns.DateColumn}/{arrivalColumns.TimeColumn}";
            }

            // Configuration may be null, giving a null id and therefore logging every run.
            if (IsNewArrivalOutcome(Configuration?.Id, outcome))
            {
                if (arrivalColumns == null)
                {
                    Logger.Warning("JDS ArrivedAt is not mapped: {ArrivalMappingOutcome}. Set {ArrivalDateColumnKey} and {ArrivalTimeColumnKey} to choose the columns; information_schema only lists columns this database user can access",
                        outcome, ArrivalDateColumnKey, ArrivalTimeColumnKey);
                }
                else
                {
                    Logger.Information("JDS ArrivedAt is mapped from callofficer columns: {ArrivalMappingOutcome}", outcome);
                }
            }

            return arrivalColumns;
        }
        catch (Exception e)
        {
            // Any failure here only costs ArrivedAt; the responders query still runs without it.
            Logger.Warning(e, "Could not read callofficer columns; ArrivedAt is not mapped this run");
            return null;
        }
    }

    // Runs the responders query. If the arrival columns cannot be read as a timestamp, retries once
    // without them so one bad row doesn't throw away every incident in the batch.
    internal static (IReadOnlyList<CADIncidentResponder> Responders, string? ArrivalReadFailure) QueryRespondersWithArrivalFallback(
        IEnumerable<string> quotedIncidentIds,
        ArrivalColumns? arrivalColumns,
        Func<string, IReadOnlyList<CADIncidentResponder>> runQuery)
    {
        // Materialised once because the list may feed two query builds.
        var ids = quotedIncidentIds.ToList();
        if (arrivalColumns == null)
        {
            // No arrival pair means there is nothing to fall back from, so a failure here reaches
            // DoWork's catch.
            return (runQuery(BuildRespondersQuery(ids, null)), null);
        }

        try
        {
            // Only PostgresException with a matching SQLSTATE is caught; anything else, or a
            // failure of the retry itself, reaches the caller.
            return (runQuery(BuildRespondersQuery(ids, arrivalColumns)), null);
        }
        catch (PostgresException ex) when (IsArrivalReadFailure(ex.SqlState))
        {
            // data_exception: the column holds values a timestamp cast won't accept.
            // undefined_column: another role can see the column in information_schema but not
            // select it — omit ArrivedAt rather than sacrifice the whole upload.
            return (runQuery(BuildRespondersQuery(ids, null)), ex.SqlState);
        }
    }

    // Class 22 is data exceptions, class 42 syntax error / access rule violation.
    internal static bool IsArrivalReadFailure(string? sqlState) =>
        sqlState != null && (sqlState.StartsWith("22", StringComparison.Ordinal)
                          || sqlState.StartsWith("42", StringComparison.Ordinal));

    /// <summary>
    /// Both names must be given, lower-case plain identifiers, and present among the trimmed column
    /// names with case-sensitive comparison; so "ArrivalDate" is rejected even if such a column
    /// exists.
    /// </summary>
    internal static ArrivalColumns? ConfiguredArrivalColumns(string? dateColumn, string? timeColumn,
        IEnumerable<string> columnNames)
    {
        var columns = columnNames.Select(c => c.Trim()).ToHashSet(StringComparer.Ordinal);
        return dateColumn != null && timeColumn != null
            && PlainIdentifier.IsMatch(dateColumn) && PlainIdentifier.IsMatch(timeColumn)
            && columns.Contains(dateColumn) && columns.Contains(timeColumn)
            ? new ArrivalColumns(dateColumn, timeColumn)
            : null;
    }

    // A column qualifies when its name mentions arrival (or scene) and is not obviously about leaving.
    // The pair must be unambiguous: exactly one date-shaped and one time-shaped candidate.
    internal static ArrivalColumns? FindArrivalColumns(IEnumerable<string> columnNames)
    {
        // Names are trimmed and must be lower-case identifiers before the arrival check, then
        // duplicates are dropped.
        var candidates = columnNames.Select(c => c.Trim())
            .Where(c => PlainIdentifier.IsMatch(c) && IsArrivalColumn(c)).Distinct().ToList();
        // A name starting with "time" counts only as a time column, even if it ends in "date".
        var date = candidates.Where(c => c.EndsWith("date") && !c.StartsWith("time")).ToList();
        var time = candidates.Where(c => c.StartsWith("time")).ToList();
        // With candidates arrivaldate and timearrived the pair is returned; adding scenedate makes
        // two date candidates and gives null rather than a guess.
        return date.Count == 1 && time.Count == 1 ? new ArrivalColumns(date[0], time[0]) : null;
    }

    // Pairing the on-scene date with a leave or release time would yield a later timestamp with no error,
    // quietly turning on-scene time into off-scene time.
    private static bool IsArrivalColumn(string column) =>
        (column.Contains("arriv", StringComparison.OrdinalIgnoreCase)
         || column.Contains("scene", StringComparison.OrdinalIgnoreCase))
        && !NonArrivalWords.Any(w => column.Contains(w, StringComparison.OrdinalIgnoreCase));

    // Data types whose values can take part in the combined timestamp cast.
    internal static bool IsTimestampPartType(string dataType) =>
        dataType != null
        && (dataType is "date" or "text"
            || dataType.StartsWith("time", StringComparison.Ordinal)
            || dataType.StartsWith("character", StringComparison.Ordinal));

    /// <summary>
    /// The ids must already be quoted and escaped, as DoWork does, because they are joined straight
    /// into the IN list. Both PersonnelId and UnitName come from the badge number. The inner join
    /// to person drops responders whose officer has no matching person row.
    /// </summary>
    internal static string BuildRespondersQuery(IEnumerable<string> quotedIncidentIds, ArrivalColumns? arrivalColumns)
    {
        // A NULL-typed column so Dapper maps ArrivedAt to null rather than choking on an absent column.
        var arrivalSelect = arrivalColumns == null
            ? "NULL::timestamp"
            : CombinedTimestamp("co." + arrivalColumns.DateColumn, "co." + arrivalColumns.TimeColumn);

        return $"""
            SELECT
                co.callid AS "IncidentId",
                coo.badgeno AS "PersonnelId",
                coo.badgeno AS "UnitName",
                NULL AS "DispatchedBy",
                {CombinedTimestamp("co.dispatchdate", "co.timedispatched")} AS "DispatchedAt",
                {CombinedTimestamp("co.enroutedate", "co.timeenrouted")} AS "EnrouteAt",
                {arrivalSelect} AS "ArrivedAt",
                {CombinedTimestamp("co.cleardate", "co.timecleared")} AS "ClearedAt"
            FROM
                tdt_recman.callofficer co
                INNER JOIN tdt_core.officer coo ON coo.id = co.officerid
                INNER JOIN tdt_core.person cop ON cop.id = coo.personid
            WHERE
                co.callid IN({string.Join(",", quotedIncidentIds)})
            """;
    }
}
