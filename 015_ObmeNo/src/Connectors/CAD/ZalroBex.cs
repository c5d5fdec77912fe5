/*
 * Pulls closed incidents from an Oracle CAD schema for a time window, enriches them, and hands
 * them to the shared upload. DoWork opens one connection, runs the incident query, and maps and
 * de-duplicates the rows by SysId. It then uses that SysId array to fetch dispositions, call-taker
 * names and usernames, notes and responders in batches. Lookup rows pass through BuildLookup,
 * which reduces them to one value per id. Only the incident query aborts a run; a failed lookup
 * batch just leaves later incidents without that field. The connection is disposed in a finally
 * block once DoWork has opened it.
 */
using Oracle.ManagedDataAccess.Client;
using Quartz;
using Serilog.Events;
using ObmeNo.Core;
using ObmeNo.Core.Exceptions;
using ObmeNo.Core.Jobs;
using ObmeNo.Core.Utils;
using ObmeNo.Models.CAD;
using ObmeNo.Models.Data;

namespace ObmeNo.Connectors.CAD;

/// <summary>
/// Quartz will not start a second run of this job definition while one is still executing.
/// </summary>
[DisallowConcurrentExecution]
[Connector("1.0.5", "ZALROBEX")]
[ConnectorVariable("db.host", false, typeof(string), "Host*")]
[ConnectorVariable("db.port", false, typeof(string), "Port (default 1521)")]
[ConnectorVariable("db.servicename", false, typeof(string), "Service Name*", Scope = VariableScope.Both)]
[ConnectorVariable("db.user", false, typeof(string), "Username*")]
[ConnectorVariable("db.password", true, typeof(string), "Password*")]
[ConnectorVariable("time_back", false, typeof(string), "How far back to query (hh:mm or days.hh:mm, default 08:00)", Scope = VariableScope.Both)]
[ConnectorVariable("time_fixed", false, typeof(bool), "Use a fixed date range instead of time back", Scope = VariableScope.Both)]
[ConnectorVariable("time_begin", false, typeof(string), "Fixed range start (yyyy-mm-dd hh:mm)", Scope = VariableScope.Both)]
[ConnectorVariable("time_end", false, typeof(string), "Fixed range end (yyyy-mm-dd hh:mm)", Scope = VariableScope.Both)]
[ConnectorVariable("use_utc", false, typeof(bool), "Query times in UTC instead of local time (default: local)", DefaultValue = "false", Scope = VariableScope.Both)]
public class ZalroBex(
    IHttpClientFactory httpClientFactory,
    Serilog.ILogger logger,
    AppConnectService appConnectService,
    Func<AppDBContext> dbContextFactory) : CADConnectorJob(httpClientFactory, dbContextFactory, appConnectService, logger)
{
    /// <summary>
    /// Holds the same call-taker filter used by CallTakerNamesQuery and CallTakerUserNamesQuery.
    /// For each complaint it keeps only the TYPE 'R' row with the lowest numeric OFFICERID, so each
    /// complaint yields at most one call taker.
    /// </summary>
    internal const string PrimaryCallTakerFilter = """
        WHERE co.TYPE = 'R'
          AND co.COMPLAINTID IN :SysIds
          AND co.OFFICERID = (
              SELECT MIN(co2.OFFICERID)
              FROM ENTCAD.COMPLAINT_OFFICERS co2
              WHERE co2.COMPLAINTID = co.COMPLAINTID AND co2.TYPE = 'R'
          )
        """;

    /// <summary>
    /// Matches the USERS join in CallTakerUserNamesQuery and NoteAuthorUserNamesQuery: a personnel
    /// row pairs only with USERS rows whose ACTIVE flag is 'T'.
    /// </summary>
    internal const string ActiveUserJoinPredicate = "u.PERSONNELID = p.PF_NAMEID AND u.ACTIVE = 'T'";

    /// <summary>
    /// Passed to Utils.CalculateTimeInterval as the eight-hour default look-back.
    /// </summary>
    private readonly TimeSpan DefaultTimeBack = new(8, 0, 0);

    public override async Task<ConnectorRunResults> DoWork(IJobExecutionContext context, Dictionary<string, object?> lastRunData)
    {
        Logger.Information("Running Evviria County NY connector");

        // When this check returns false, the run ends with empty results before any connection is
        // opened.
        if (!OracleUtils.CheckOracleConfiguration(Logger, context))
        {
            return new ConnectorRunResults();
        }

        // The connection is opened before the try, so the finally below disposes it on every later
        // exit, including the early returns.
        OracleConnection connection = OracleUtils.OpenOracleConnection(Logger, context);
        try
        {
        var timeInterval = Utils.CalculateTimeInterval(
            timeFixed: QuartzUtils.IsConnectorParameterTrue(context, "time_fixed"),
            timeBackString: QuartzUtils.TrimmedParam(context, "time_back"),
            defaultTimeBack: DefaultTimeBack,
            beginString: QuartzUtils.TrimmedParam(context, "time_begin"),
            endString: QuartzUtils.TrimmedParam(context, "time_end"),
            log: Logger);

        // A null interval ends the run with empty results and no query.
        if (!timeInterval.HasValue)
        {
            return new ConnectorRunResults();
        }

        var (timeBegin, timeEnd) = timeInterval.Value;

        var useUtc = QuartzUtils.IsConnectorParameterTrue(context, "use_utc");
        var config = new Config
        {
            TimeBegin = timeBegin,
            TimeEnd = timeEnd,
            UseUtc = useUtc
        };
        Logger.Verbose("Built config {@Config}", config);

        List<IncidentRow> incidentRows;
        try
        {
            // This is the one query whose failure ends the run. Every later lookup degrades to
            // partial data instead.
            incidentRows = await QueryIncidents(config, connection);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown rather than logged and turned into an empty result, so the
            // scheduler sees the run as cancelled.
            throw;
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Failed to query incidents for time range {TimeBegin} to {TimeEnd}", config.TimeBegin, config.TimeEnd);
            return new ConnectorRunResults();
        }

        // Mapping happens before the fallback count, but the count reads the raw rows, because
        // MapIncident has already replaced a blank IncidentType.
        var incidents = incidentRows.Select(MapIncident).ToList();

        // FINALDISPATCHCODE can resolve blank, so IncidentType falls back to InitialIncidentType.
        var typeFallbackCount = incidentRows.Count(x =>
            string.IsNullOrWhiteSpace(x.IncidentType) && !string.IsNullOrWhiteSpace(x.InitialIncidentType));
        if (typeFallbackCount > 0)
        {
            Logger.Warning("Fell back IncidentType to InitialIncidentType for {Count} incidents because FINALDISPATCHCODE resolved blank (CP-1109)", typeFallbackCount);
        }

        // Counted before filtering so the warning can report how many rows were dropped.
        var nullSysIdCount = CountNullSysId(incidents);
        if (nullSysIdCount > 0)
        {
            Logger.Warning("Filtered out {Count} incidents with null SysId; these incidents will not be uploaded", nullSysIdCount);
        }

        incidents = FilterNullSysId(incidents);

        // Counts extra rows per id. Rows with SysIds A, A, B, C, C give 5 − 3 = 2.
        var duplicateSysIdCount = incidents.Count - incidents.Select(x => x.SysId).Distinct().Count();
        if (duplicateSysIdCount > 0)
        {
            Logger.Warning(
                "Collapsed {Count} duplicate-SysId incident rows (unexpected - COMPLAINT_TIMES join on COMPLAINTID is "
                + "confirmed 1:1 per CP-524); an arbitrary row per SysId was kept",
                duplicateSysIdCount);
        }

        // DistinctBy keeps the first row for each SysId. From here on every SysId is non-null and
        // unique, which the lookup dictionaries keyed by SysId rely on.
        incidents = incidents.DistinctBy(x => x.SysId).ToList();

        if (!incidents.Any())
        {
            Logger.Information("No incidents found for time range {TimeBegin} to {TimeEnd}", config.TimeBegin, config.TimeEnd);
            return new ConnectorRunResults();
        }

        Logger.Information("Found {Count} incidents for time range {TimeBegin} to {TimeEnd}", incidents.Count, config.TimeBegin, config.TimeEnd);

        // This one array of complaint ids drives every lookup below, including the note-author
        // lookup.
        var sysIds = incidents.Select(x => x.SysId).ToArray();

        // Each lookup catches its own batch failures, so a short or empty dictionary here leaves
        // only that field unset on the affected incidents.
        var dispositions = await QueryDispositions(sysIds, connection);
        var callTakerNames = await QueryCallTakerNames(sysIds, connection);
        var callTakerUserNames = await QueryCallTakerUserNames(sysIds, connection);

        foreach (var incident in incidents)
        {
            // An incident with no entry keeps whatever Disposition it already had.
            if (dispositions.TryGetValue(incident.SysId, out var d))
            {
                incident.Disposition = d;
            }

            if (callTakerNames.TryGetValue(incident.SysId, out var ct))
            {
                incident.CallTakerName = ct;
            }
        }

        // This replaces the numeric CallTakerId with a username where one resolved.
        // CallTakerUserNamesQuery is keyed by COMPLAINTID rather than by officer id, so the
        // overwrite does not disturb any other lookup.
        var (callTakerResolved, callTakerUnresolved) = ApplyCallTakerUserNames(incidents, callTakerUserNames);
        if (callTakerUnresolved > 0)
        {
            Logger.Warning(
                "Resolved CallTakerId to a CAD username for {Resolved} of {Total} incidents with a call taker; "
                + "{FellBack} kept the numeric OFFICERID because no ACTIVE='T' ENTCAD.USERS row resolved (CP-1127)",
                callTakerResolved, callTakerResolved + callTakerUnresolved, callTakerUnresolved);
        }
        else if (callTakerResolved > 0)
        {
            // Reached only when some incidents had a call taker and all of them resolved.
            Logger.Information("Resolved CallTakerId to a CAD username for all {Resolved} incidents with a call taker (CP-1127)", callTakerResolved);
        }
        else
        {
            // Reaching here means no incident carried a call taker at all; say so rather than
            // letting that pass as a healthy run.
            Logger.Warning("No incident in this batch of {Count} carried a call taker to resolve a CAD username for (CP-1127)", incidents.Count);
        }

        var notes = await QueryNotes(sysIds, connection);
        var responders = await QueryResponders(sysIds, connection);

        // Note authors are rewritten in place on the note objects, so this must finish before the
        // notes are attached below. The fetch is bound to the same complaint ids and connection.
        await ResolveNoteAuthorUserNamesAsync(
            Logger,
            notes,
            (query, options) => FetchLookupRows(sysIds, connection, query, options));

        Logger.Verbose("Attaching {NoteCount} note groups and {ResponderCount} responder groups to {IncidentCount} incidents", notes.Count, responders.Count, incidents.Count);

        // Responders and notes are appended to each incident's existing collections. An incident
        // missing from either dictionary gets nothing added.
        foreach (var incident in incidents)
        {
            if (responders.TryGetValue(incident.SysId, out var incResponders))
            {
                foreach (var responder in incResponders)
                {
                    incident.Responders.Add(responder);
                }
            }

            if (notes.TryGetValue(incident.SysId, out var incNotes))
            {
                foreach (var note in incNotes)
                {
                    incident.Notes.Add(note);
                }
            }
        }

        return await DoPlainUpload(incidents, lastRunData);
        }
        finally
        {
            // Guards the dispose so the finally block never calls DisposeAsync on a null
            // connection.
            if (connection is not null)
            {
                await connection.DisposeAsync();
            }
        }
    }

    /// <summary>
    /// Carries the resolved window and the UTC flag from DoWork into QueryIncidents.
    /// </summary>
    private class Config
    {
        public required DateTimeOffset TimeBegin { get; set; }
        public required DateTimeOffset TimeEnd { get; set; }
        public required bool UseUtc { get; set; }
    }

    /// <summary>
    /// Selects incidents whose DATECLEARED falls inside the window, with both ends inclusive. It
    /// joins dispatch-code and call-source tables to turn codes into descriptions.
    /// </summary>
    private async Task<List<IncidentRow>> QueryIncidents(Config config, System.Data.IDbConnection connection)
    {
        const string query = """
            SELECT
                TO_CHAR(a.COMPLAINTID) AS "SysId",
                a.COMPLAINT AS "Number",
                finaldisp.CODE_DESC AS "IncidentType",
                initialdisp.CODE_DESC AS "InitialIncidentType",
                a.AGENCY AS "Agency",
                a.PRIORITY AS "Priority",
                t.DATEREPORTED AS "IncidentDate",
                -- DATERECEIVED, not DATEREPORTED: "reported" is when the incident was logged,
                -- "received" is when the 911 call came in. Feeds audio-call matching (CP-524).
                t.DATERECEIVED AS "CallReceivedTime",
                a.DATEBASE AS "CallPickupTime",
                t.DATECLEARED AS "ClosedAt",
                TO_CHAR(a.STRNUMBER) AS "StreetNumber",
                a.STRPREFIX AS "StreetPrefix",
                a.STRNAME AS "StreetNamePart",
                a.STRSUFFIX AS "StreetSuffix",
                a.APARTMENT AS "Apartment",
                a.CITY AS "City",
                a.ZIP AS "Zip",
                a.CRSPREFIX AS "CrossStreetPrefix",
                a.CRSSTREET AS "CrossStreetNamePart",
                a.CRSSUFFIX AS "CrossStreetSuffix",
                a.DISPATCHDISTRICT AS "ResponseArea",
                a.DISPATCHSECTOR AS "DispatchSector",
                callsource.CODE_DESC AS "CallSource",
                -- Scalar subquery avoids fanning out the incident row if a COMPLAINTID has
                -- more than one TYPE='R' officer. Numeric MIN(OFFICERID) then TO_CHAR, not
                -- MIN(TO_CHAR(...)) which sorts lexicographically ("10" before "9").
                -- QueryCallTakerNames and QueryCallTakerUserNames share this construct.
                (SELECT TO_CHAR(MIN(co.OFFICERID))
                 FROM ENTCAD.COMPLAINT_OFFICERS co
                 WHERE co.COMPLAINTID = a.COMPLAINTID AND co.TYPE = 'R') AS "CallTakerId",
                TO_CHAR(a.YCOORD) AS "Latitude",
                TO_CHAR(a.XCOORD) AS "Longitude"
            FROM ENTCAD.COMPLAINT_ARCHIVE a
            -- Joins on COMPLAINTID, confirmed 1:1 via a unique index (CP-524). Still
            -- load-bearing: the WHERE clause below filters on t.DATECLEARED, so this LEFT
            -- JOIN behaves as an INNER JOIN. If this connector ever reports zero incidents
            -- in production, check this join first.
            LEFT JOIN ENTCAD.COMPLAINT_TIMES t ON t.COMPLAINTID = a.COMPLAINTID
            LEFT JOIN ENTCAD.CD_DISPATCHCODES finaldisp ON finaldisp.CODE = a.FINALDISPATCHCODE
            LEFT JOIN ENTCAD.CD_DISPATCHCODES initialdisp ON initialdisp.CODE = a.DISPATCHCODE
            LEFT JOIN ENTCAD.CD_CALLSOURCES callsource ON callsource.CODE = a.SOURCE
            -- Only closed/finalized incidents are uploaded (matches Peraton's approach).
            WHERE t.DATECLEARED >= :TimeBegin AND t.DATECLEARED <= :TimeEnd
            """;

        // UseUtc decides which clock the bound times are expressed in. An instant of 10:00-05:00
        // is sent as 15:00 when it is true, and as the host's local wall time otherwise. This call
        // passes LogEventLevel.Error, while the lookup queries pass Warning.
        var results = await this.LoggedQuery<IncidentRow>(connection, query, new
        {
            TimeBegin = config.UseUtc ? config.TimeBegin.UtcDateTime : config.TimeBegin.LocalDateTime,
            TimeEnd = config.UseUtc ? config.TimeEnd.UtcDateTime : config.TimeEnd.LocalDateTime
        }, null, LogEventLevel.Error);

        return results.ToList();
    }

    /// <summary>
    /// Each property matches a quoted column alias in QueryIncidents. Street, cross-street and
    /// sector parts are recombined or moved aside by MapIncident.
    /// </summary>
    private class IncidentRow
    {
        public string SysId { get; set; }
        public string? Number { get; set; }
        public string? IncidentType { get; set; }
        public string? InitialIncidentType { get; set; }
        public string? Agency { get; set; }
        public string? Priority { get; set; }
        public DateTime? IncidentDate { get; set; }
        public DateTime? CallReceivedTime { get; set; }
        public DateTime? CallPickupTime { get; set; }
        public DateTime? ClosedAt { get; set; }
        public string? StreetNumber { get; set; }
        public string? StreetPrefix { get; set; }
        public string? StreetNamePart { get; set; }
        public string? StreetSuffix { get; set; }
        public string? Apartment { get; set; }
        public string? City { get; set; }
        public string? Zip { get; set; }
        public string? CrossStreetPrefix { get; set; }
        public string? CrossStreetNamePart { get; set; }
        public string? CrossStreetSuffix { get; set; }
        public string? ResponseArea { get; set; }
        public string? DispatchSector { get; set; }
        public string? CallSource { get; set; }
        public string? CallTakerId { get; set; }
        public string? Latitude { get; set; }
        public string? Longitude { get; set; }
    }

    /// <summary>
    /// UnresolvedIsExpected changes the failure wording and stops warnings about null Value rows.
    /// DeterministicPick selects PickLookupValue's sorted pick. AmbiguityCause is appended to the
    /// duplicate warning when set.
    /// </summary>
    internal sealed record LookupOptions(
        string LookupName,
        string ValueColumn,
        bool UnresolvedIsExpected = false,
        bool DeterministicPick = false,
        string? AmbiguityCause = null);

    /// <summary>
    /// Every lookup query aliases its columns to "SysId" and "Value". For the note-author lookup,
    /// SysId holds an author personnel id, not a complaint id.
    /// </summary>
    internal class LookupRow
    {
        public string? SysId { get; set; }
        public string? Value { get; set; }
    }

    /// <summary>
    /// A null, empty or whitespace final type falls back to the initial type, which may itself be
    /// null.
    /// </summary>
    internal static string? ResolveIncidentType(string? finalType, string? initialType) =>
        string.IsNullOrWhiteSpace(finalType) ? initialType : finalType;

    /// <summary>
    /// Blank parts are dropped and the rest are trimmed and joined with single spaces. (" N ",
    /// "MAIN", null) gives "N MAIN", and three blank parts give null rather than "".
    /// </summary>
    internal static string? ComposeStreetName(string? prefix, string? name, string? suffix)
    {
        var joined = string.Join(" ",
            new[] { prefix, name, suffix }
                .Where(p => !string.IsNullOrWhiteSpace(p))
                .Select(p => p!.Trim()));
        return joined.Length == 0 ? null : joined;
    }

    internal static int CountNullSysId(List<CADIncidentRecord> incidents) =>
        incidents.Count(x => x.SysId is null);

    internal static List<CADIncidentRecord> FilterNullSysId(List<CADIncidentRecord> incidents) =>
        incidents.Where(x => x.SysId is not null).ToList();

    /// <summary>
    /// Every record gets the same fixed State and County values. The dispatch sector goes into
    /// AdditionalIncidentFields only when it is non-blank; otherwise that field is null.
    /// </summary>
    private static CADIncidentRecord MapIncident(IncidentRow row) => new()
    {
        SysId = row.SysId,
        Number = row.Number,
        IncidentType = ResolveIncidentType(row.IncidentType, row.InitialIncidentType),
        InitialIncidentType = row.InitialIncidentType,
        Agency = row.Agency,
        Priority = row.Priority,
        IncidentDate = row.IncidentDate,
        CallReceivedTime = row.CallReceivedTime,
        CallPickupTime = row.CallPickupTime,
        ClosedAt = row.ClosedAt,
        StreetNumber = row.StreetNumber,
        StreetName = ComposeStreetName(row.StreetPrefix, row.StreetNamePart, row.StreetSuffix),
        Apartment = row.Apartment,
        City = row.City,
        State = "NY",
        Zip = row.Zip,
        County = "Evviria",
        CrossStreet1 = ComposeStreetName(row.CrossStreetPrefix, row.CrossStreetNamePart, row.CrossStreetSuffix),
        ResponseArea = row.ResponseArea,
        CallSource = row.CallSource,
        CallTakerId = row.CallTakerId,
        Latitude = row.Latitude,
        Longitude = row.Longitude,
        AdditionalIncidentFields = string.IsNullOrWhiteSpace(row.DispatchSector)
            ? null
            : new Dictionary<string, string> { ["dispatchSector"] = row.DispatchSector }
    };

    /// <summary>
    /// Incidents with a blank CallTakerId are skipped and counted in neither total. An incident
    /// whose SysId maps to a non-blank username has CallTakerId replaced with the trimmed name. Any
    /// other incident with a call taker keeps its numeric id and counts as unresolved. For example,
    /// three incidents with ids, two of them resolvable, return (2, 1).
    /// </summary>
    internal static (int Resolved, int Unresolved) ApplyCallTakerUserNames(List<CADIncidentRecord> incidents, Dictionary<string, string?> userNames)
    {
        var resolved = 0;
        var unresolved = 0;

        foreach (var incident in incidents)
        {
            if (string.IsNullOrWhiteSpace(incident.CallTakerId))
            {
                continue;
            }

            if (incident.SysId is not null
                && userNames.TryGetValue(incident.SysId, out var userName)
                && !string.IsNullOrWhiteSpace(userName))
            {
                incident.CallTakerId = userName.Trim();
                resolved++;
            }
            else
            {
                unresolved++;
            }
        }

        return (resolved, unresolved);
    }

    /// <summary>
    /// Unlike the call-taker version, this looks names up by the note's own NoteBy value, the
    /// author personnel id, rather than by incident id. It mutates the note objects directly.
    /// </summary>
    internal static (int Resolved, int Unresolved) ApplyNoteAuthorUserNames(IEnumerable<CADIncidentRecordNote> notes, Dictionary<string, string?> userNames)
    {
        var resolved = 0;
        var unresolved = 0;

        foreach (var note in notes)
        {
            if (string.IsNullOrWhiteSpace(note.NoteBy))
            {
                continue;
            }

            if (userNames.TryGetValue(note.NoteBy, out var userName) && !string.IsNullOrWhiteSpace(userName))
            {
                note.NoteBy = userName.Trim();
                resolved++;
            }
            else
            {
                unresolved++;
            }
        }

        return (resolved, unresolved);
    }

    /// <summary>
    /// BuildLookup reduces the rows to one username per author id, using the note-author options,
    /// before the names are applied.
    /// </summary>
    internal static (int Resolved, int Unresolved) ResolveNoteAuthors(
        Serilog.ILogger logger,
        IEnumerable<CADIncidentRecordNote> notes,
        IReadOnlyCollection<LookupRow> rows) =>
        ApplyNoteAuthorUserNames(notes, BuildLookup(logger, rows, NoteAuthorUserNamesLookup));

    /// <summary>
    /// Builds a lookup keyed by the record's <c>SysId</c>, which is the incident's <c>COMPLAINTID</c>.
    /// Failures are isolated per lookup so one warning
    /// path cannot silently discard unrelated incident data.
    /// </summary>
    private async Task<Dictionary<string, string?>> QueryLookup(string[] sysIds, System.Data.IDbConnection connection, string query, LookupOptions options)
    {
        // A failed batch only shortens the row list, so BuildLookup works on whatever came back.
        var results = await FetchLookupRows(sysIds, connection, query, options);
        return BuildLookup(Logger, results, options);
    }

    private async Task<List<LookupRow>> FetchLookupRows(string[] sysIds, System.Data.IDbConnection connection, string query, LookupOptions options)
    {
        // Only the name, column and expected-unresolved flag matter while fetching. The pick and
        // cause options are used later, in BuildLookup.
        var (lookupName, valueColumn, unresolvedIsExpected, _, _) = options;
        var results = new List<LookupRow>();
        // Each query binds at most 999 ids, which stays under Oracle's limit of 1000 expressions
        // in an IN list. For example, 2,500 ids run as batches of 999, 999 and 502.
        var batches = sysIds.Chunk(999).ToArray();

        // Draining stops at the first failed batch and keeps what already came back.
        for (var i = 0; i < batches.Length; i++)
        {
            var batch = batches[i];
            try
            {
                results.AddRange(await this.LoggedQuery<LookupRow>(connection, query, new { SysIds = batch }, null, LogEventLevel.Warning));
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Both branches log the same failure. They differ only in wording, so the message
                // matches whether unresolved incidents keep an existing value or get none.
                if (unresolvedIsExpected)
                {
                    Logger.Warning(ex,
                        "Failed to query {LookupName} batch {BatchIndex}/{BatchCount} (~{BatchSize} incidents affected, {FetchedSoFar} fetched so far); the remaining incidents keep their existing {ValueColumn}",
                        lookupName, i + 1, batches.Length, batch.Length, results.Count, valueColumn);
                }
                else
                {
                    Logger.Warning(ex,
                        "Failed to query {LookupName} batch {BatchIndex}/{BatchCount} (~{BatchSize} incidents affected, {FetchedSoFar} fetched so far); continuing with {ValueColumn} left null for the remaining incidents",
                        lookupName, i + 1, batches.Length, batch.Length, results.Count, valueColumn);
                }
                // Later batches are not attempted, so incidents in them and after them get no
                // value from this lookup.
                break;
            }
        }

        return results;
    }

    /// <summary>
    /// Rows with a null SysId or null Value are always dropped. Null Values are reported only when
    /// unresolved is not expected, because expected lookups produce them from unmatched LEFT JOINs.
    /// A SysId without a surviving row simply has no key in the result, so callers see it as
    /// unresolved.
    /// </summary>
    internal static Dictionary<string, string?> BuildLookup(Serilog.ILogger logger, IReadOnlyCollection<LookupRow> results, LookupOptions options)
    {
        var (lookupName, valueColumn, unresolvedIsExpected, deterministicPick, ambiguityCause) = options;

        if (!unresolvedIsExpected)
        {
            var filteredCount = results.Count(x => x.SysId is null || x.Value is null);
            if (filteredCount > 0)
            {
                logger.Warning("Filtered out {Count} {LookupName} rows with null SysId or Value", filteredCount, lookupName);
            }
        }
        else
        {
            var nullSysIdCount = results.Count(x => x.SysId is null);
            if (nullSysIdCount > 0)
            {
                logger.Warning("Filtered out {Count} {LookupName} rows with a null SysId", nullSysIdCount, lookupName);
            }
        }

        // Filtering before GroupBy guarantees every group key is non-null, which is why the key
        // can be asserted non-null further down.
        var groups = results
            .Where(x => x.SysId is not null && x.Value is not null)
            .GroupBy(x => x.SysId)
            .ToArray();

        // Warn and keep one value rather than throw: one ambiguous id must not discard
        // an hour's incident batch.
        // Only warn when the duplicate is genuinely ambiguous (distinct values for one id) - a pure
        // query fanout could otherwise repeat the identical value and trigger a misleading warning.
        var ambiguousDuplicateGroupCount = groups.Count(group => group.Select(x => x.Value).Distinct().Count() > 1);
        // With no cause given, the arbitrary-pick wording is used, even if DeterministicPick is
        // set.
        if (ambiguousDuplicateGroupCount > 0)
        {
            if (ambiguityCause is null)
            {
                logger.Warning(
                    "{Count} {LookupName} SysIds resolved to more than one distinct {ValueColumn} value; an arbitrary one was kept for each "
                        + "(no ordering column available to disambiguate - see CP-524)",
                    ambiguousDuplicateGroupCount,
                    lookupName,
                    valueColumn);
            }
            else if (deterministicPick)
            {
                logger.Warning(
                    "{Count} {LookupName} SysIds resolved to more than one distinct {ValueColumn} value; the lowest was kept for each, so the choice is stable across runs ({Cause})",
                    ambiguousDuplicateGroupCount,
                    lookupName,
                    valueColumn,
                    ambiguityCause);
            }
            else
            {
                logger.Warning(
                    "{Count} {LookupName} SysIds resolved to more than one distinct {ValueColumn} value; an arbitrary one was kept for each ({Cause})",
                    ambiguousDuplicateGroupCount,
                    lookupName,
                    valueColumn,
                    ambiguityCause);
            }
        }

        // Each surviving group becomes one entry. For example, rows (7,"x"), (7,"y"), (8,"z") give
        // {7: pick of x/y, 8: z}.
        return groups.ToDictionary(
            group => group.Key!,
            group => PickLookupValue(group.Select(x => x.Value), deterministicPick));
    }

    // Which value a duplicate id keeps, made explicit so the connectors' shared behaviour is the
    // same whether or not these lookups sort their rows.
    internal static string? PickLookupValue(IEnumerable<string?> values, bool deterministicPick) =>
        deterministicPick
            ? values.OrderBy(value => string.IsNullOrWhiteSpace(value)).ThenBy(value => value, StringComparer.Ordinal).First()
            : values.First();

    /// <summary>
    /// Oracle's || treats NULL as an empty string. So an officer with no PERSONNEL match yields a
    /// single space instead of NULL, and BuildLookup's null filter keeps that row.
    /// </summary>
    internal static readonly string CallTakerNamesQuery = """
        SELECT
            TO_CHAR(co.COMPLAINTID) AS "SysId",
            p.PF_FNAME || ' ' || p.PF_LNAME AS "Value"
        FROM ENTCAD.COMPLAINT_OFFICERS co
        LEFT JOIN ENTCAD.PERSONNEL p ON p.PF_NAMEID = co.OFFICERID
        WHERE co.TYPE = 'R'
          AND co.COMPLAINTID IN :SysIds
          AND co.OFFICERID = (
              SELECT MIN(co2.OFFICERID)
              FROM ENTCAD.COMPLAINT_OFFICERS co2
              WHERE co2.COMPLAINTID = co.COMPLAINTID AND co2.TYPE = 'R'
          )
        """;

    // CAD usernames for the call takers, keyed by COMPLAINTID. These are swapped in for the
    // numeric PERSONNEL.PF_NAMEID, which is stable but means nothing to a 911 operator. Same
    // call-taker pick as CallTakerNamesQuery so the username and the name always describe the
    // same person. The USERS join mirrors NoteAuthorUserNamesQuery; a call taker with no
    // ACTIVE='T' USERS row loses its value and the incident keeps its numeric id.
    internal static readonly string CallTakerUserNamesQuery = """
        SELECT
            TO_CHAR(co.COMPLAINTID) AS "SysId",
            u.USER_NAME AS "Value"
        FROM ENTCAD.COMPLAINT_OFFICERS co
        LEFT JOIN ENTCAD.PERSONNEL p ON p.PF_NAMEID = co.OFFICERID
        LEFT JOIN ENTCAD.USERS u ON u.PERSONNELID = p.PF_NAMEID AND u.ACTIVE = 'T'
        WHERE co.TYPE = 'R'
          AND co.COMPLAINTID IN :SysIds
          AND co.OFFICERID = (
              SELECT MIN(co2.OFFICERID)
              FROM ENTCAD.COMPLAINT_OFFICERS co2
              WHERE co2.COMPLAINTID = co.COMPLAINTID AND co2.TYPE = 'R'
          )
        """;

    // Author usernames keyed by the author's personnel id rather than by COMPLAINTID:
    // SysIds here are author ids. Only ACTIVE='T' USERS rows are joined.
    internal static readonly string NoteAuthorUserNamesQuery = """
        SELECT DISTINCT
            TO_CHAR(m.PF_NAMEID) AS "SysId",
            u.USER_NAME AS "Value"
        FROM ENTCAD.CFS_MEMOS m
        INNER JOIN ENTCAD.COMPLAINT_ARCHIVE a ON a.CFSID = m.CFSID
        INNER JOIN ENTCAD.PERSONNEL p ON p.PF_NAMEID = m.PF_NAMEID
        INNER JOIN ENTCAD.USERS u ON u.PERSONNELID = p.PF_NAMEID AND u.ACTIVE = 'T'
        WHERE a.COMPLAINTID IN :SysIds
        """;

    /// <summary>
    /// Both username lookups expect gaps and sort duplicate values, so the same username wins on
    /// every run.
    /// </summary>
    internal static readonly LookupOptions CallTakerUserNamesLookup = new(
        LookupName: "call taker usernames",
        ValueColumn: "CallTakerId",
        UnresolvedIsExpected: true,
        DeterministicPick: true,
        AmbiguityCause: "the officer holds more than one ACTIVE='T' ENTCAD.USERS row");

    internal static readonly LookupOptions NoteAuthorUserNamesLookup = new(
        LookupName: "note author usernames",
        ValueColumn: "NoteBy",
        UnresolvedIsExpected: true,
        DeterministicPick: true,
        AmbiguityCause: "SysIds here are author personnel ids; the author holds more than one ACTIVE='T' ENTCAD.USERS row");

    /// <summary>
    /// The fetch is passed in as a delegate. DoWork binds it to FetchLookupRows, but any function
    /// returning LookupRow lists can supply the rows.
    /// </summary>
    internal static async Task ResolveNoteAuthorUserNamesAsync(
        Serilog.ILogger logger,
        Dictionary<string, ObmeNo.Models.CAD.CADIncidentRecordNote[]> notes,
        Func<string, LookupOptions, Task<List<LookupRow>>> fetchLookupRows)
    {
        // Skip the lookup entirely when there is nothing to resolve.
        var notesWithAuthor = notes.Values.SelectMany(x => x).Where(x => !string.IsNullOrWhiteSpace(x.NoteBy)).ToList();

        // When no note has an author, no query is sent at all.
        if (notesWithAuthor.Count == 0)
        {
            return;
        }

        // Although the query is keyed on author ids in its output, its IN list filters on
        // complaint ids. That is why the incident ids are the right input here.
        var results = await fetchLookupRows(NoteAuthorUserNamesQuery, NoteAuthorUserNamesLookup);
        var (resolved, unresolved) = ResolveNoteAuthors(logger, notesWithAuthor, results);

        // All notes with an author resolving is logged only at Debug, while gaps are logged as a
        // warning.
        if (unresolved > 0)
        {
            logger.Warning(
                "Resolved NoteBy to a CAD username for {Resolved} of {Total} notes with an author; {FellBack} kept the numeric PF_NAMEID because no ACTIVE='T' ENTCAD.USERS row resolved",
                resolved,
                resolved + unresolved,
                unresolved);
        }
        else
        {
            logger.Debug("Resolved NoteBy to a CAD username for all {Resolved} notes with an author", resolved);
        }
    }

    /// <summary>
    /// Uses default options, so null descriptions from the code-table LEFT JOIN are warned about
    /// and dropped. Duplicate dispositions for one complaint keep whichever row came first.
    /// </summary>
    private async Task<Dictionary<string, string?>> QueryDispositions(string[] sysIds, System.Data.IDbConnection connection) =>
        await QueryLookup(sysIds, connection, """
            SELECT
                TO_CHAR(d.COMPLAINTID) AS "SysId",
                cd.CODE_DESC AS "Value"
            FROM ENTCAD.COMPLAINT_DISPOSITION d
            LEFT JOIN ENTCAD.CD_COMPLAINTDISPOSITION cd ON cd.CODE = d.DISPOSITIONCODE
            WHERE d.COMPLAINTID IN :SysIds
            """, new LookupOptions("dispositions", "Disposition"));

    private async Task<Dictionary<string, string?>> QueryCallTakerNames(string[] sysIds, System.Data.IDbConnection connection) =>
        await QueryLookup(sysIds, connection, CallTakerNamesQuery, new LookupOptions("call taker names", "CallTakerName"));

    /// <summary>
    /// Shares CallTakerNamesQuery's officer pick, so the username and the display name refer to the
    /// same officer row.
    /// </summary>
    private async Task<Dictionary<string, string?>> QueryCallTakerUserNames(string[] sysIds, System.Data.IDbConnection connection) =>
        await QueryLookup(sysIds, connection, CallTakerUserNamesQuery, CallTakerUserNamesLookup);

    /// <summary>
    /// Fetches memos for the incidents in batches and groups them into arrays keyed by complaint
    /// id, for DoWork to attach.
    /// </summary>
    private async Task<Dictionary<string, ObmeNo.Models.CAD.CADIncidentRecordNote[]>> QueryNotes(string[] sysIds, System.Data.IDbConnection connection)
    {
        const string query = """
            SELECT
                TO_CHAR(a.COMPLAINTID) AS "IncidentId",
                TO_CHAR(m.MEMO_ID) AS "NoteId",
                m.REMARKS AS "Note",
                TO_CHAR(m.PF_NAMEID) AS "NoteBy",
                m.TIMESTAMP AS "NoteAt"
            FROM ENTCAD.CFS_MEMOS m
            INNER JOIN ENTCAD.COMPLAINT_ARCHIVE a ON a.CFSID = m.CFSID
            WHERE a.COMPLAINTID IN :SysIds
            """;

        var allNotes = new List<ObmeNo.Models.CAD.CADIncidentRecordNote>();
        // Batches the same way as FetchLookupRows, for the same IN-list size limit, and also stops
        // at the first failure.
        var batches = sysIds.Chunk(999).ToArray();
        for (var i = 0; i < batches.Length; i++)
        {
            try
            {
                allNotes.AddRange(await this.LoggedQuery<ObmeNo.Models.CAD.CADIncidentRecordNote>(connection, query, new { SysIds = batches[i] }, null, LogEventLevel.Warning));
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                Logger.Warning(
                    ex,
                    "Failed to query notes batch {BatchIndex}/{BatchCount} (~{BatchSize} incidents affected, {FetchedSoFar} notes fetched so far); continuing without remaining notes",
                    i + 1, batches.Length, batches[i].Length, allNotes.Count);
                break;
            }
        }

        var missingIncidentCount = allNotes.Count(x => x.IncidentId is null);
        if (missingIncidentCount > 0)
        {
            Logger.Warning("Filtered out {Count} notes with null IncidentId; these notes will not be attached to any incident", missingIncidentCount);
        }

        // Notes without an incident id are dropped before grouping. Each remaining incident's
        // notes keep the order the batches returned them in.
        return allNotes
            .Where(x => x.IncidentId is not null)
            .GroupBy(x => x.IncidentId)
            .ToDictionary(group => group.Key, group => group.ToArray());
    }

    /// <summary>
    /// Only officer rows of TYPE 'D' or 'P' are read, so the 'R' rows used for the call taker are
    /// not listed as responders. A missing unit leaves UnitName null through the LEFT JOIN.
    /// </summary>
    private async Task<Dictionary<string, ObmeNo.Models.CAD.CADIncidentResponder[]>> QueryResponders(string[] sysIds, System.Data.IDbConnection connection)
    {
        const string query = """
            SELECT
                TO_CHAR(co.COMPLAINTID) AS "IncidentId",
                TO_CHAR(co.OFFICERID) AS "PersonnelId",
                u.UNITNAME AS "UnitName"
            FROM ENTCAD.COMPLAINT_OFFICERS co
            LEFT JOIN ENTCAD.DIS_UNIT u ON u.UNITID = co.UNITID
            WHERE co.TYPE IN ('D', 'P') AND co.COMPLAINTID IN :SysIds
            """;

        var allResponders = new List<ObmeNo.Models.CAD.CADIncidentResponder>();
        var batches = sysIds.Chunk(999).ToArray();
        for (var i = 0; i < batches.Length; i++)
        {
            try
            {
                allResponders.AddRange(await this.LoggedQuery<ObmeNo.Models.CAD.CADIncidentResponder>(connection, query, new { SysIds = batches[i] }, null, LogEventLevel.Warning));
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                Logger.Warning(
                    ex,
                    "Failed to query responders batch {BatchIndex}/{BatchCount} (~{BatchSize} incidents affected, {FetchedSoFar} responders fetched so far); continuing without remaining responders",
                    i + 1, batches.Length, batches[i].Length, allResponders.Count);
                break;
            }
        }

        // Counted before the filter below so the warning reports how many responders were dropped.
        var missingIncidentCount = allResponders.Count(x => x.IncidentId is null);
        if (missingIncidentCount > 0)
        {
            Logger.Warning("Filtered out {Count} responders with null IncidentId; these will not be attached to any incident", missingIncidentCount);
        }

        return allResponders
            .Where(x => x.IncidentId is not null)
            .GroupBy(x => x.IncidentId)
            .ToDictionary(group => group.Key, group => group.ToArray());
    }
}
