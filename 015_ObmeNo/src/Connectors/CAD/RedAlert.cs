/*
 * Pulls closed calls from a RedAlert CAD SQL Server database and hands them to the platform upload
 * through DoWork. DoWork reads the job settings, then uses one connection for a fixed sequence of
 * steps: probe optional DISPCALL columns, run the closed-call query, fetch notes, resolve call
 * takers through the account view and PERS, fetch responders, attach everything and upload. Only a
 * failure of the closed-call query ends the run early. Note, call-taker and responder failures are
 * logged and the run still uploads. Two static dictionaries keep column probes and no-unit log
 * state across runs for the whole process, keyed by host|database and by connector id.
 */
using System.Collections.Concurrent;
using System.Data;
using System.Text.RegularExpressions;
using Dapper;
using ObmeNo.Core;
using ObmeNo.Core.Jobs;
using ObmeNo.Core.Utils;
using ObmeNo.Models.AppConnect;
using ObmeNo.Models.CAD;
using ObmeNo.Models.Data;
using Microsoft.Data.SqlClient;
using Newtonsoft.Json;
using Quartz;
using Serilog;

namespace ObmeNo.Connectors.CAD;

// RED ALERT - CAD Connector ///////////////////////////////////////////////////////////////////////
// This connector extracts data from the RedAlert CAD (MSSQL).
//
// Workflow:
//  1. Query closed incidents (DISPCALL.DATETIMEIN set) from MSSQL after the last run time
//  2. Attach notes from DISPCALL and DISPHIST, call-taker names and responders
//  3. Process results & upload to the Platform
//
// DISPCALL timestamps are read as server-local time unless the "utc" parameter is set.
[Connector("1.3.1", "RED_ALERT")]
[ConnectorVariable("db.host", false, typeof(string), "Host")]
[ConnectorVariable("db.user", false, typeof(string), "Username")]
[ConnectorVariable("db.password", true, typeof(string), "Password")]
[ConnectorVariable("db.database", false, typeof(string), "Database name")]
[ConnectorVariable("db.integratedsecurity", false, typeof(bool), "Use Integrated Security")]
[ConnectorVariable("agencies", false, typeof(string), "Agency FDIDs to include (comma separated)", Scope = VariableScope.Both)]
[ConnectorVariable("utc", false, typeof(bool), "Timestamps are in UTC", Scope = VariableScope.Both)]
[ConnectorVariable("fallback_lookback_hours", false, typeof(int), "Lookback on the first run, in hours, before a cursor exists (default: 3)", DefaultValue = "3", Scope = VariableScope.Both)]
[ConnectorVariable("max_lookback_hours", false, typeof(int), "Maximum catch-up lookback in hours after the connector has been idle (default: 8)", DefaultValue = "8", Scope = VariableScope.Both)]
[ConnectorVariable("include_calls_without_units", false, typeof(bool), "Also pull closed calls that never had a unit assigned. Enable only if this CAD records no close time for them.", DefaultValue = "false", Scope = VariableScope.Both)]
[ConnectorVariable("calls_without_units_lookback_minutes", false, typeof(int), "How far back to look for closed calls with no units, in minutes (default: 2160, max: 2880)", DefaultValue = "2160", Scope = VariableScope.Both)]
[ConnectorVariable("user_lookup_view", false, typeof(string), "Table or view that resolves the call taker from DISPCALL.SECID (default: SEC). Use a restricted view if the account has no SEC access, or 'none' to skip name lookup.", DefaultValue = "SEC", Scope = VariableScope.Both)]
[ConnectorVariable("enroute_status_code", false, typeof(string), "DISPSTATCODE.CODE meaning en route. Varies by department — confirm before relying on enroute times (default: 21)", DefaultValue = "21", Scope = VariableScope.Both)]
[ConnectorVariable("arrived_status_code", false, typeof(string), "DISPSTATCODE.CODE meaning arrived on scene. Varies by department — confirm before relying on arrival times (default: 22)", DefaultValue = "22", Scope = VariableScope.Both)]
[DisallowConcurrentExecution] // SqlConnection is not thread safe
public class RedAlert(
    IHttpClientFactory httpClientFactory,
    ILogger logger,
    AppConnectService appConnectService,
    Func<AppDBContext> dbContextFactory)
    : CADConnectorJob(httpClientFactory, dbContextFactory, appConnectService, logger)
{
    // Passed to StaleCursorLookback.ResolvePositiveIntSetting as the fallback for
    // fallback_lookback_hours, and named in the warning when that setting is flagged invalid.
    private const int DefaultFallbackHours = 3; // Lookback when no cursor exists yet
    // The fallback for max_lookback_hours. The resolved value becomes the TimeSpan cap given to
    // ResolveWindowStart and the hour count given to LogWindowStart.
    private const int DefaultMaxLookbackHours = 8;
    // Stays in place when include_calls_without_units is off. In that case it only shows up in the
    // config log line and never reaches the query.
    private const int DefaultNoUnitLookbackMinutes = 2160; // 36 hours
    // Upper bound enforced by ClampNoUnitLookback. Exactly 2880 passes unchanged, and anything
    // above it is cut back to 2880 with a warning.
    private const int MaxNoUnitLookbackMinutes = 2880; // 48 hours

    // Bound as @closedStatus only when the no-unit branch is in the filter. That branch matches it
    // against INCSTAT for calls that carry no close time.
    private const string ClosedIncidentStatus = "CLOSED"; // DISPCALL.INCSTAT value for a closed incident

    // Returned by ResolveUserLookupView for a blank setting. The name ends up interpolated into
    // the FROM clause of the account lookup.
    private const string DefaultUserLookupView = "SEC"; // Dispatch user table
    // Compared case-insensitively, so "none", "None" and "NONE" all switch the call-taker lookup
    // off.
    private const string UserLookupDisabledValue = "none";

    // Fallbacks used by ResolveStatusCode. The resolved values are bound as @enrouteCode and
    // @arrivedCode and compared with DISPSTATCODE.CODE in the responders query.
    private const string DefaultEnrouteStatusCode = "21"; // Default DISPSTATCODE.CODE values
    private const string DefaultArrivedStatusCode = "22";

    // DATETIMEIN is used as the close time of a call.
    internal const string ClosedAtSelect = "dc.DATETIMEIN AS 'ClosedAt',";
    // Yields 1 only when both DATETIMEIN and DATETIMEOUT are NULL, and maps onto
    // RedAlertIncidentRow.NoUnitClose. It is spliced in only when the branch is enabled. Otherwise
    // the column is absent and NoUnitClose stays false. The trailing comma is needed because more
    // columns follow in the SELECT list.
    internal const string NoUnitCloseSelect = "CASE WHEN dc.DATETIMEIN IS NULL AND dc.DATETIMEOUT IS NULL THEN 1 ELSE 0 END AS 'NoUnitClose',";

    // Latitude/longitude are only projected when inside a valid range.
    internal const string LatLongSelect =
        """
        CASE WHEN dc.LATITUDE  BETWEEN  -90 AND  90 THEN LTRIM(STR(dc.LATITUDE,  12, 7)) END AS 'Latitude',
        CASE WHEN dc.LONGITUDE BETWEEN -180 AND 180 THEN LTRIM(STR(dc.LONGITUDE, 12, 7)) END AS 'Longitude',
        """;

    // Allows a single identifier or a schema.identifier pair. For example, "SEC" and "dbo.v_sec"
    // match, while "a.b.c", "[SEC]" and "SEC; x" do not. This check exists because the view name
    // is pasted into the SQL text: a table name cannot be sent as a query parameter.
    private static readonly Regex UserLookupViewRegex = new(
        @"^[A-Za-z_][A-Za-z0-9_]*(\.[A-Za-z_][A-Za-z0-9_]*)?$",
        RegexOptions.Compiled);

    // Optional DISPCALL columns, probed once per host and database.
    private static readonly string[] StructuredLocationSourceColumns =
    {
        "SITENAME", "STRNUM", "STREET", "ROOMAPT",
        "CITY", "STATE", "ZIP",
        "CROSS1", "CROSS2", "CROSS3",
        "MISC", "ADDINFO",
        "PQEMDCODE", "PQEMDDESC",
        "ALARMNUM",
    };
    // Only successful probes are stored, so a failed probe is retried on the next run. A stored
    // set is never refreshed while the process lives. A column added to DISPCALL later is
    // therefore picked up only after a restart.
    private static readonly ConcurrentDictionary<string, HashSet<string>> StructuredLocationColumnCache = new();

    // Last outcome of the no-unit branch per connector, used to choose the log level.
    private static readonly ConcurrentDictionary<string, (bool HeldRows, DateTime LastOutcomeLogged)> NoUnitBranchState = new();
    // The longest time the no-unit branch outcome goes without a Warning-level line. This holds
    // even when the outcome has not changed.
    private static readonly TimeSpan NoUnitBranchHeartbeat = TimeSpan.FromHours(6);

    // One parameter of the closed-call query. The no-unit parameters are only bound when the
    // branch that references them is in the query.
    internal readonly record struct ClosedCallParameter(string Name, object? Value, DbType? DbType);

    // With the no-unit branch on, a call qualifies in one of two ways. Either its DATETIMEIN is
    // after the cursor, or it has no in and out times, is marked CLOSED, and was created inside
    // the separate no-unit window. Creation time is the only timestamp that branch can filter on.
    // Every @token here must have a matching entry in BuildClosedCallParameters.
    internal static string BuildClosedFilter(bool includeNoUnitCloses) => includeNoUnitCloses
        ? """
          (
                        (dc.DATETIMEIN IS NOT NULL AND dc.DATETIMEIN > @dateParam)
                        OR (dc.DATETIMEIN IS NULL
                            AND dc.DATETIMEOUT IS NULL
                            AND dc.INCSTAT = @closedStatus
                            AND dc.DATETIMECREATE > @noUnitParam)
                    )
          """
        : """
          dc.DATETIMEIN IS NOT NULL
                    AND dc.DATETIMEIN > @dateParam
          """;

    // Every @token the filter references, deduplicated and sorted.
    internal static IReadOnlyCollection<string> ExtractParameterNames(string filter)
    {
        // Finds tokens with the pattern @\w+. For the no-unit filter this gives @closedStatus,
        // @dateParam and @noUnitParam. For the plain filter it gives just @dateParam. Sorting
        // makes the result easy to compare with the names BuildClosedCallParameters returns.
        return Regex.Matches(filter, @"@\w+")
            .Select(match => match.Value)
            .Distinct()
            .OrderBy(name => name)
            .ToList();
    }

    // Mirrors BuildClosedFilter switch for switch. @dateParam is always bound, and the two no-unit
    // parameters are bound only when their branch is in the filter. If one method's switch
    // changes, the other must change with it, or the parameter set no longer matches the SQL.
    internal static IReadOnlyList<ClosedCallParameter> BuildClosedCallParameters(
        bool includeNoUnitCloses, DateTime windowStart, DateTime noUnitWindowStart)
    {
        // A null DbType leaves the parameter type for Dapper to infer from the DateTime value.
        var parameters = new List<ClosedCallParameter>
        {
            new("@dateParam", windowStart, null),
        };

        if (includeNoUnitCloses)
        {
            parameters.Add(new ClosedCallParameter("@noUnitParam", noUnitWindowStart, null));
            // AnsiString sends the status as a non-Unicode varchar instead of the nvarchar Dapper
            // uses for strings by default.
            parameters.Add(new ClosedCallParameter("@closedStatus", ClosedIncidentStatus, DbType.AnsiString));
        }

        return parameters;
    }

    internal static string BuildNoUnitCloseSelect(bool includeNoUnitCloses)
    {
        // An empty string when the branch is off keeps the SELECT list valid and leaves
        // NoUnitClose at its default of false.
        return includeNoUnitCloses ? NoUnitCloseSelect : string.Empty;
    }

    // Rows from the no-unit branch pass without a close time; all others need one.
    internal static bool IsRowReadyForUpload(RedAlertIncidentRow row)
    {
        // A no-unit row with ClosedAt null still passes. A normal row with ClosedAt null is held
        // back, and DoWork counts it in its warning.
        return row.NoUnitClose || IsReadyForUpload(row);
    }

    // A closed incident is ready for upload.
    private static bool IsReadyForUpload(CADIncidentRecord record) => record.ClosedAt.HasValue;

    // Clamp the no-unit lookback to the documented maximum.
    internal static int ClampNoUnitLookback(int minutes, out bool clamped)
    {
        // For example, 4000 returns 2880 with clamped set to true, and 2160 returns 2160 with
        // clamped set to false.
        clamped = minutes > MaxNoUnitLookbackMinutes;
        return clamped ? MaxNoUnitLookbackMinutes : minutes;
    }

    // Raise the branch outcome when it changes, or once per heartbeat.
    internal static bool ShouldRaiseBranchOutcome(
        ConcurrentDictionary<string, (bool HeldRows, DateTime LastOutcomeLogged)> state,
        string key, bool hadRows, DateTime now, TimeSpan heartbeat)
    {
        // Raises on the first outcome seen for a key, on any change between had-rows and no-rows,
        // and once the heartbeat has passed since the last raise. With a 6 h heartbeat, an
        // unchanged outcome 2 h later stays quiet, while the same outcome 6 h later or a flipped
        // outcome at any time raises.
        var raise = !state.TryGetValue(key, out var previous) ||
                    previous.HeldRows != hadRows ||
                    now - previous.LastOutcomeLogged >= heartbeat;

        if (raise)
        {
            // The stored time only moves forward when a raise happens. This is what makes the
            // heartbeat count from the last raised outcome rather than from the last run.
            state[key] = (hadRows, now);
        }

        return raise;
    }

    // Carry the previous close-time cursor into a run that uploads nothing.
    internal static void PreserveLastClosedTime(ConnectorRunResults results, Dictionary<string, object> lastRunData)
    {
        // Used on every early-exit path: failed configuration, failed closed-call query and no new
        // incidents. The next run therefore starts from the same cursor. A stored value that is
        // missing or not a DateTime is not copied at all.
        if (lastRunData.TryGetValue(LastClosedTimeQueried, out var previous) && previous is DateTime asOf)
        {
            results.Data[LastClosedTimeQueried] = asOf;
        }
    }

    // Missing pass-through columns project as NULL rather than failing the query.
    internal static string BuildStructuredLocationFieldsSelect(ISet<string> availableColumns)
    {
        // Produces one column per alias. Six aliases are always a typed NULL because DISPCALL has
        // no source for them. Each line ends with a comma, so this block must sit before further
        // columns in the main SELECT. Dapper maps the columns onto the row properties by alias.
        return $"""
                {OptionalTrimmedColumn(availableColumns, "SITENAME", "LocationName")}
                {OptionalTrimmedColumn(availableColumns, "STRNUM", "StreetNumber")}
                {OptionalTrimmedColumn(availableColumns, "STREET", "StreetName")}
                {OptionalTrimmedColumn(availableColumns, "ROOMAPT", "Apartment")}
                CAST(NULL AS VARCHAR(1)) AS 'Building',
                CAST(NULL AS VARCHAR(1)) AS 'Floor',
                {OptionalTrimmedColumn(availableColumns, "CITY", "City")}
                CAST(NULL AS VARCHAR(1)) AS 'Municipality',
                {OptionalTrimmedColumn(availableColumns, "STATE", "State")}
                {OptionalTrimmedColumn(availableColumns, "ZIP", "Zip")}
                CAST(NULL AS VARCHAR(1)) AS 'Subdivision',
                {OptionalTrimmedColumn(availableColumns, "CROSS1", "CrossStreet1")}
                {OptionalTrimmedColumn(availableColumns, "CROSS2", "CrossStreet2")}
                CAST(NULL AS VARCHAR(1)) AS 'MapPage',
                CAST(NULL AS VARCHAR(1)) AS 'County',
                {OptionalTrimmedColumn(availableColumns, "CROSS3", "CrossStreet3Raw")}
                {OptionalTrimmedColumn(availableColumns, "MISC", "LocationDetailRaw")}
                {OptionalTrimmedColumn(availableColumns, "ADDINFO", "AddressInfoRaw")}
                {OptionalTrimmedColumn(availableColumns, "PQEMDCODE", "EmdCodeRaw")}
                {OptionalTrimmedColumn(availableColumns, "PQEMDDESC", "EmdDescriptionRaw")}
                {OptionalAlarmNumberColumn(availableColumns)}
                """;
    }

    // This fixed-width NULL placeholder keeps the column list and aliases the same whether or not
    // the column exists.
    private static string OptionalTrimmedColumn(ISet<string> availableColumns, string column, string alias)
    {
        if (!availableColumns.Contains(column))
        {
            return $"CAST(NULL AS VARCHAR(1)) AS '{alias}',";
        }

        // Trims both sides and turns an all-blank value into NULL. For example, "  " becomes NULL
        // and " Main St " becomes "Main St".
        return $"NULLIF(LTRIM(RTRIM(dc.{column})), '') AS '{alias}',";
    }

    // Follows the same present-or-NULL rule as OptionalTrimmedColumn, but casts instead of
    // trimming.
    private static string OptionalAlarmNumberColumn(ISet<string> availableColumns)
    {
        // ALARMNUM is cast so character and numeric column types land in one string field.
        return availableColumns.Contains("ALARMNUM")
            ? "CAST(dc.ALARMNUM AS VARCHAR(20)) AS 'AlarmNumberRaw',"
            : "CAST(NULL AS VARCHAR(1)) AS 'AlarmNumberRaw',";
    }

    // Returns the subset of StructuredLocationSourceColumns that exists in DISPCALL, for use by
    // BuildStructuredLocationFieldsSelect. Results are cached per host and database from the job
    // settings. A probe error gives an empty set for this run only.
    private async Task<ISet<string>> GetStructuredLocationColumns(IDbConnection sqlConnection, IJobExecutionContext context)
    {
        context.MergedJobDataMap.TryGetString("db.host", out var host);
        context.MergedJobDataMap.TryGetString("db.database", out var database);
        var cacheKey = $"{host}|{database}";

        if (StructuredLocationColumnCache.TryGetValue(cacheKey, out var cached))
        {
            return cached;
        }

        try
        {
            // Dapper expands the array into an IN list. The filter checks TABLE_NAME but not the
            // schema, so a DISPCALL table in any schema the account can see contributes columns.
            var columns = await sqlConnection.QueryAsync<string>(
                """
                SELECT COLUMN_NAME
                FROM INFORMATION_SCHEMA.COLUMNS
                WHERE TABLE_NAME = 'DISPCALL'
                  AND COLUMN_NAME IN @columns
                """,
                new { columns = StructuredLocationSourceColumns });

            // Case-insensitive, so a column reported as "Street" still matches the uppercase name
            // checked in OptionalTrimmedColumn.
            var available = columns.ToHashSet(StringComparer.OrdinalIgnoreCase);
            StructuredLocationColumnCache[cacheKey] = available;
            Logger.Information(
                "RedAlert optional DISPCALL columns available: {Columns}",
                available.Count == 0 ? "(none)" : string.Join(", ", available.Order()));
            return available;
        }
        catch (Exception exc)
        {
            // Failing open keeps the connector producing calls on a partial or restricted estate;
            // the structured fields are additive and the payload simply carries nulls for them.
            Logger.Warning(exc, "Could not inspect optional RedAlert DISPCALL columns; those fields will be null for this run");
            // An empty set makes every optional column project as NULL, and it is not cached.
            return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }
    }

    // Responders for every closed incident of the run in one query. En route and arrival come from
    // the configured status codes, the clear time from the last in-service status.
    internal static string BuildRespondersQuery()
    {
        // One row per incident and unit. MIN picks the first status row with the en route or
        // arrived code, and MAX picks the last in-service status. For example, a unit with code-21
        // rows at 10:02 and 10:05 gets EnrouteAt 10:02. DispatchedAt is the call's own
        // DATETIMEDISP and is shared by all its units. The LEFT JOIN keeps history rows with no
        // status code, and those add only NULLs.
        return """
            SELECT
                CAST(h.DISPCALLID AS VARCHAR(20)) AS 'IncidentId',
                h.UNITNUM AS 'PersonnelId',
                h.UNITNUM AS 'UnitName',
                c.DATETIMEDISP AS 'DispatchedAt',
                MIN(CASE WHEN sc.CODE = @enrouteCode THEN h.DATETIMESTAT END) AS 'EnrouteAt',
                MIN(CASE WHEN sc.CODE = @arrivedCode THEN h.DATETIMESTAT END) AS 'ArrivedAt',
                MAX(CASE WHEN sc.INSERVICE = 'Y' THEN h.DATETIMESTAT END) AS 'ClearedAt'
            FROM
                DISPHIST h WITH (NOLOCK)
                INNER JOIN DISPCALL c WITH (NOLOCK) ON c.DISPCALLID = h.DISPCALLID
                LEFT JOIN DISPSTATCODE sc WITH (NOLOCK) ON sc.DISPSTATCODEID = h.DISPSTATCODEID
            WHERE
                h.DISPCALLID IN @incidentIds
                AND h.UNITNUM IS NOT NULL
                AND h.UNITNUM <> ''
            GROUP BY
                h.DISPCALLID, h.UNITNUM, c.DATETIMEDISP
            """;
    }

    // Blank means the default view, 'none' disables the lookup, and anything but a bare or
    // schema-qualified identifier is rejected.
    internal static string? ResolveUserLookupView(string? configured, out bool invalid)
    {
        // Examples: null or "  " gives "SEC". "NONE" gives null with invalid false. " dbo.v_users
        // " is trimmed and returned. "sec users" gives null with invalid true. DoWork treats both
        // null results as "skip the lookup".
        invalid = false;
        var value = configured?.Trim();

        if (string.IsNullOrEmpty(value))
        {
            return DefaultUserLookupView;
        }

        if (string.Equals(value, UserLookupDisabledValue, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        if (!UserLookupViewRegex.IsMatch(value))
        {
            invalid = true;
            return null;
        }

        return value;
    }

    // The view name has already been validated by ResolveUserLookupView.
    internal static string BuildUserLookupQuery(string userLookupView)
    {
        // The view must expose SECID, USERNAME, LOGINNAME and PERSID. SECID is cast and trimmed
        // the same way as in the incident and note queries so that the string keys compare equal.
        return $"""
            SELECT
                LTRIM(RTRIM(CAST(u.SECID AS VARCHAR(20)))) AS 'SecId',
                u.USERNAME AS 'Username',
                u.LOGINNAME AS 'LoginName',
                u.PERSID AS 'PersId'
            FROM
                {userLookupView} u WITH (NOLOCK)
            WHERE
                LTRIM(RTRIM(CAST(u.SECID AS VARCHAR(20)))) IN @secIds
            """;
    }

    internal static string BuildPeopleLookupQuery()
    {
        // Second lookup step: turns the PERSID values found on the account rows into last and
        // first names.
        return """
            SELECT
                p.PERSID AS 'PersId',
                p.LNAME AS 'LastName',
                p.FNAME AS 'FirstName'
            FROM
                PERS p WITH (NOLOCK)
            WHERE
                p.PERSID IN @persIds
            """;
    }

    // Every SECID the incidents and the notes reference, deduplicated.
    internal static List<string> BuildCallTakerSecIds(
        IEnumerable<string> incidentSecIds, IEnumerable<string> noteSecIds)
    {
        // Blank or whitespace ids are dropped, and duplicates are removed by plain string
        // equality. For example, incidents ["12", null, "12"] plus notes ["7", " "] give ["12",
        // "7"].
        return incidentSecIds
            .Concat(noteSecIds)
            .Where(secId => !string.IsNullOrWhiteSpace(secId))
            .Select(secId => secId)
            .Distinct()
            .ToList();
    }

    // Id is the login name, falling back to the SECID; Name is "Last, First", falling back to
    // the user name.
    internal static CallTakerIdentity BuildCallTakerIdentity(
        string secId, string? username, string? loginName, string? lastName, string? firstName)
    {
        // "Smith" and "Ann" give "Smith, Ann". Only a last name gives "Smith", and only a first
        // name gives "Ann". With neither, Name falls back to the trimmed user name.
        var name = Blank(lastName) is { } last
            ? Blank(firstName) is { } first ? $"{last}, {first}" : last
            : Blank(firstName);

        // The first lookup pass calls this with no person names. As a result, its Name is the user
        // name until PERS data replaces it.
        return new CallTakerIdentity(
            Id: Blank(loginName) ?? Blank(secId),
            Name: name ?? Blank(username));
    }

    // The per-note author: the resolved name, then the resolved id, then the raw SECID.
    internal static string? ResolveNoteAuthor(string? secId, CallTakerIdentity? identity)
    {
        // A resolved identity with neither a name nor an id falls through to the trimmed raw
        // SECID. A blank SECID with no identity gives null.
        return identity?.Name ?? identity?.Id ?? Blank(secId);
    }

    // Prefix the unit that took the note, when the note recorded one.
    internal static string? BuildNoteBy(string? unitNum, string? callTakerName)
    {
        var unit = Blank(unitNum);
        var author = Blank(callTakerName);
        // "E1" with "Smith, Ann" gives "E1 - Smith, Ann". A note with only a unit gives "E1", one
        // with only an author gives the author, and one with neither gives null.
        return unit is not null && author is not null ? $"{unit} - {author}" : unit ?? author;
    }

    private static string? Blank(string? value)
    {
        // The shared normaliser for this file: null or whitespace becomes null, and anything else
        // is trimmed.
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    // An unset or blank variable falls back to the default.
    internal static string ResolveStatusCode(string? configured, string fallback)
    {
        // " 23 " gives "23". Null, empty or whitespace gives the fallback.
        return Blank(configured) ?? fallback;
    }

    // Copies six raw pass-through columns into a case-insensitive map of named tokens and skips
    // blank values. An empty map is stored as null rather than an empty dictionary. The raw
    // properties are ignored by both JSON serializers, so this map is the only way their values
    // reach the upload.
    internal static void HydrateAdditionalIncidentFields(RedAlertIncidentRow row)
    {
        // Only populated fields travel.
        var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        AddIfPresent(fields, "crossStreet3", row.CrossStreet3Raw);
        AddIfPresent(fields, "locationDetail", row.LocationDetailRaw);
        AddIfPresent(fields, "addressInfo", row.AddressInfoRaw);
        AddIfPresent(fields, "emdCode", row.EmdCodeRaw);
        AddIfPresent(fields, "emdDescription", row.EmdDescriptionRaw);
        AddIfPresent(fields, "alarmNumber", row.AlarmNumberRaw);
        row.AdditionalIncidentFields = fields.Count == 0 ? null : fields;
    }

    private static void AddIfPresent(Dictionary<string, string> fields, string token, string? value)
    {
        var trimmed = Blank(value);
        if (trimmed is not null)
        {
            fields[token] = trimmed;
        }
    }

    // Entry point
    public override async Task<ConnectorRunResults?> DoWork(IJobExecutionContext context, Dictionary<string, object> lastRunData)
    {
        // The steps run in a fixed order, each needing what came before: settings, window,
        // connection, column probe, closed-call query, notes, account lookup, PERS lookup,
        // identity rewrite, responders, note attachment, upload. The cursor handling for runs that
        // upload nothing goes through PreserveLastClosedTime.
        var results = new ConnectorRunResults();

        // Bails out before any connection is opened. The run is marked incomplete and the cursor
        // is carried forward.
        if (!SQLUtils.CheckSQLConfiguration(Logger, context))
        {
            PreserveLastClosedTime(results, lastRunData);
            results.RunIncomplete = true;
            return results;
        }

        Logger.Information("Running RedAlert connector");

        // Collect parameters
        context.MergedJobDataMap.TryGetString("agencies", out var agenciesString);
        agenciesString ??= string.Empty;
        // For example, " 12, ,34" gives ["12", "34"]. An empty list means no agency filter, and
        // every FDID is pulled.
        var agencies = agenciesString.Split(",")
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Select(x => x.Trim())
            .ToList();

        // Chooses the clock basis for the cursor window and for the server time read used by the
        // no-unit window.
        var utc = QuartzUtils.IsConnectorParameterTrue(context, "utc");

        context.MergedJobDataMap.TryGetString("fallback_lookback_hours", out var fallbackHoursString);
        var fallbackHours = StaleCursorLookback.ResolvePositiveIntSetting(fallbackHoursString, DefaultFallbackHours, out var fallbackHoursInvalid);
        // Per the logged message, the default is used in place of an invalid value. The warning
        // records what was rejected.
        if (fallbackHoursInvalid)
        {
            Logger.Warning("Invalid fallback_lookback_hours {Raw}; using default {Default}", fallbackHoursString, DefaultFallbackHours);
        }

        context.MergedJobDataMap.TryGetString("max_lookback_hours", out var maxHoursString);
        var maxHours = StaleCursorLookback.ResolvePositiveIntSetting(maxHoursString, DefaultMaxLookbackHours, out var maxHoursInvalid);
        // Handled the same way as fallback_lookback_hours: the value is logged and the default
        // takes its place.
        if (maxHoursInvalid)
        {
            Logger.Warning("Invalid max_lookback_hours {Raw}; using default {Default}", maxHoursString, DefaultMaxLookbackHours);
        }

        var includeNoUnitCloses = QuartzUtils.IsConnectorParameterTrue(context, "include_calls_without_units");
        // The lookback setting is only read, validated and clamped when the branch is enabled.
        var noUnitLookbackMinutes = DefaultNoUnitLookbackMinutes;
        if (includeNoUnitCloses)
        {
            context.MergedJobDataMap.TryGetString("calls_without_units_lookback_minutes", out var noUnitMinutesString);
            noUnitLookbackMinutes = StaleCursorLookback.ResolvePositiveIntSetting(
                noUnitMinutesString, DefaultNoUnitLookbackMinutes, out var noUnitMinutesInvalid);

            if (noUnitMinutesInvalid)
            {
                Logger.Warning("Invalid calls_without_units_lookback_minutes {Raw}; using default {Default}",
                    noUnitMinutesString, DefaultNoUnitLookbackMinutes);
            }

            // Keeps the requested value so the warning can show it next to the cap it was clamped
            // to.
            var requestedNoUnitLookback = noUnitLookbackMinutes;
            noUnitLookbackMinutes = ClampNoUnitLookback(noUnitLookbackMinutes, out var noUnitLookbackClamped);
            if (noUnitLookbackClamped)
            {
                Logger.Warning("calls_without_units_lookback_minutes {Requested} exceeds the cap; clamped to {Cap} minutes",
                    requestedNoUnitLookback, MaxNoUnitLookbackMinutes);
            }
        }

        context.MergedJobDataMap.TryGetString("user_lookup_view", out var userLookupViewString);
        // Null here means no lookup, either because it was disabled or because the name was
        // rejected. Only the rejected case logs a warning.
        var userLookupView = ResolveUserLookupView(userLookupViewString, out var userLookupViewInvalid);
        if (userLookupViewInvalid)
        {
            Logger.Warning("user_lookup_view {Raw} is not a bare or schema-qualified identifier; call-taker names will not be resolved", userLookupViewString);
        }

        context.MergedJobDataMap.TryGetString("enroute_status_code", out var enrouteCodeString);
        var enrouteStatusCode = ResolveStatusCode(enrouteCodeString, DefaultEnrouteStatusCode);
        context.MergedJobDataMap.TryGetString("arrived_status_code", out var arrivedCodeString);
        var arrivedStatusCode = ResolveStatusCode(arrivedCodeString, DefaultArrivedStatusCode);

        // MSSQL time zone
        var agentNow = utc ? DateTime.UtcNow : DateTime.Now;
        // windowStart becomes @dateParam for the closed-call filter. The source and
        // raw-future-cursor values are used only by the following log call.
        var (windowStart, sourceWindow, rawFutureCursor) = StaleCursorLookback.ResolveWindowStart(
            lastRunData, agentNow, TimeSpan.FromHours(fallbackHours), TimeSpan.FromHours(maxHours));
        StaleCursorLookback.LogWindowStart(Logger, sourceWindow, rawFutureCursor, agentNow, maxHours);

        Logger.Information("RedAlert config: agencies={Agencies}, utc={Utc}, userLookupView={UserLookupView}, enrouteStatusCode={EnrouteCode}, arrivedStatusCode={ArrivedCode}, includeNoUnitCloses={IncludeNoUnitCloses}, noUnitMinutes={NoUnitMinutes}",
            agencies.Any() ? string.Join(",", agencies) : "(all)", utc, userLookupView ?? "(disabled)", enrouteStatusCode, arrivedStatusCode, includeNoUnitCloses, noUnitLookbackMinutes);

        // The same DynamicParameters object later receives the closed-call parameters, so one
        // object carries every parameter of the main query.
        var agencyFilter = string.Empty;
        var incidents = new Dictionary<string, CADIncidentRecord>();
        var agencyParams = new DynamicParameters();

        if (agencies.Any())
        {
            // Each agency value is bound as its own parameter rather than pasted into SQL. For
            // example, ["12", "34"] gives "AND dc.FDID IN(@fdid0,@fdid1)".
            var agencyParameterNames = agencies
                .Select((x, i) =>
                {
                    var name = $"@fdid{i}";
                    agencyParams.Add(name, x);
                    return name;
                })
                .ToList();

            agencyFilter = $"AND dc.FDID IN({string.Join(",", agencyParameterNames)})";
        }

        // One connection serves every query below, one at a time, and is disposed when DoWork
        // returns.
        await using var sqlConnection = SQLUtils.OpenMSSQLConnection(Logger, context);

        // Start of the no-unit window: the SQL server clock when it is readable, the agent host
        // clock otherwise.
        var noUnitWindowStart = default(DateTime);
        if (includeNoUnitCloses)
        {
            // Agent host time is set first as the fallback, in case the server clock cannot be
            // read.
            noUnitWindowStart = agentNow.AddMinutes(-noUnitLookbackMinutes);
            try
            {
                // GETUTCDATE or GETDATE is chosen to match the utc setting, so the window uses the
                // same time basis as DATETIMECREATE.
                var sqlServerNow = await sqlConnection.ExecuteScalarAsync<DateTime>(
                    utc ? "SELECT GETUTCDATE()" : "SELECT GETDATE()");
                // For example, a server time of 12:00 with 2160 minutes puts the window start 36
                // hours earlier, at 00:00 two days before.
                noUnitWindowStart = sqlServerNow.AddMinutes(-noUnitLookbackMinutes);
            }
            catch (Exception exc)
            {
                Logger.Warning(exc, "Could not read SQL Server time for the no-unit close window; using agent host time");
            }
        }

        // Must run before the query text is built, because the probed columns decide whether each
        // structured field is a real column or a NULL placeholder.
        var structuredLocationColumns = await GetStructuredLocationColumns(sqlConnection, context);

        // Only a warning. Nothing in this method applies the position filter itself.
        if (PositionInclusionFilter.FromJobData(context.MergedJobDataMap).Count > 0)
        {
            Logger.Warning("RedAlert has no dispatcher workstation/position source; filter.position_include is configured and will skip every RedAlert incident until it is cleared");
        }

        try
        {
            var filter = BuildClosedFilter(includeNoUnitCloses);
            // SysId and Number both carry DISPCALLID. CaseNumber takes the lowest-id DISPCALLLINK
            // row. The LEFT JOINs keep calls that have no type, disposition, source or department
            // row, and those fields come back NULL.
            var query = $"""
                SELECT
                    CAST(dc.DISPCALLID AS VARCHAR(20)) AS 'SysId',
                    CAST(dc.DISPCALLID AS VARCHAR(20)) AS 'Number',
                    (SELECT TOP 1 dcl.INCNUM FROM DISPCALLLINK dcl WHERE dcl.DISPCALLID = dc.DISPCALLID ORDER BY dcl.DISPCALLLINKID) AS 'CaseNumber',
                    dct.DESCR AS 'IncidentType',
                    dc.INITTYPE AS 'InitialIncidentType',
                    dc.CALLPHONE AS 'CallerNumber',
                    dc.CALLNAME AS 'CallerName',
                    fd.DEPTNAME AS 'Agency',
                    dc.DATETIMECREATE AS 'IncidentDate',
                    dcd.DESCR AS 'Disposition',
                    dc.ADDRESS AS 'Location',
                    dc.DISPPRIOR AS 'Priority',
                    {LatLongSelect}
                    {BuildStructuredLocationFieldsSelect(structuredLocationColumns)}
                    LTRIM(RTRIM(CAST(dc.SECID AS VARCHAR(20)))) AS 'CallTakerId',
                    dcs.DESCR AS 'CallSource',
                    dc.DATETIME911 AS 'CallReceivedTime',
                    dc.DATETIMEREC AS 'CallPickupTime',
                    {ClosedAtSelect}
                    {BuildNoUnitCloseSelect(includeNoUnitCloses)}
                    dc.DATETIMEDISP AS 'DispatchQueueAt',
                    dc.WORKINGTG AS 'RadioChannel'
                FROM
                    DISPCALL dc WITH (NOLOCK)
                    LEFT JOIN DISPCALLTYPE dct WITH (NOLOCK) ON dc.DISPCALLTYPEID = dct.DISPCALLTYPEID
                    LEFT JOIN DISPCALLDISPOSITION dcd WITH (NOLOCK) ON dc.DISPCALLDISPOSITIONID = dcd.DISPCALLDISPOSITIONID
                    LEFT JOIN DISPCALLSOURCE dcs WITH (NOLOCK) ON dc.DISPCALLSOURCEID = dcs.DISPCALLSOURCEID
                    LEFT JOIN FDID fd WITH (NOLOCK) ON dc.FDID = fd.FDID
                WHERE
                    {filter}
                    {agencyFilter}
                """;

            Logger.Verbose("Executing incidents query: {query}", query);

            // Bind exactly the parameters the closed-call filter declares.
            foreach (var parameter in BuildClosedCallParameters(includeNoUnitCloses, windowStart, noUnitWindowStart))
            {
                // No DbType is passed for the DateTime parameters, so their type is inferred. Only
                // @closedStatus is forced to AnsiString.
                agencyParams.Add(parameter.Name, parameter.Value, parameter.DbType);
            }

            var queryResults = await sqlConnection.QueryAsync<RedAlertIncidentRow>(query, agencyParams);
            // If the joins ever return several rows for one DISPCALLID, only the first is kept.
            // That makes SysId unique for the ToDictionary call below.
            var groupedResults = queryResults
                .GroupBy(record => record.SysId)
                .Select(group => group.First())
                .ToList();

            // Rows with no usable close time are dropped, and the drop is counted.
            var readyForUpload = groupedResults.Where(IsRowReadyForUpload).ToList();

            // For example, 10 distinct calls with 8 ready to upload logs that 2 rows were held.
            if (readyForUpload.Count != groupedResults.Count)
            {
                Logger.Warning("RedAlert held {Held} rows with no usable close time after the closed-call query; no item logs were created for them",
                    groupedResults.Count - readyForUpload.Count);
            }

            foreach (var record in readyForUpload)
            {
                // Only rows that will be uploaded are hydrated.
                HydrateAdditionalIncidentFields(record);
            }

            // Keys are the DISPCALLID strings. The notes and responders queries match on these
            // keys later.
            incidents = readyForUpload.ToDictionary(p => p.SysId, p => (CADIncidentRecord)p);
            Logger.Information("RedAlert incidents retrieved: {Count}", incidents.Count);

            if (includeNoUnitCloses)
            {
                // Counted over all distinct rows. No-unit rows are never held by the readiness
                // check, so this also equals the number uploaded through that branch.
                var noUnitHeld = groupedResults.Count(row => row.NoUnitClose);
                var heldKey = Configuration?.Id.ToString() ?? "unknown";
                // Uses Warning when the branch outcome changes or the heartbeat has passed, and
                // Information otherwise. The message is the same either way.
                if (ShouldRaiseBranchOutcome(NoUnitBranchState, heldKey, noUnitHeld > 0, DateTime.UtcNow, NoUnitBranchHeartbeat))
                {
                    Logger.Warning("RedAlert no-unit close branch: window start {WindowStart} ({Minutes}m), {NoUnit} of {Total} rows had no DATETIMEIN",
                        noUnitWindowStart, noUnitLookbackMinutes, noUnitHeld, groupedResults.Count);
                }
                else
                {
                    Logger.Information("RedAlert no-unit close branch: window start {WindowStart} ({Minutes}m), {NoUnit} of {Total} rows had no DATETIMEIN",
                        noUnitWindowStart, noUnitLookbackMinutes, noUnitHeld, groupedResults.Count);
                }
            }
        }
        catch (Exception exc)
        {
            Logger.Error(exc, "Error executing incidents query");
            // The cursor is carried forward and the run is marked incomplete, so the same window
            // is queried again next time.
            PreserveLastClosedTime(results, lastRunData);
            results.RunIncomplete = true;
            return results;
        }

        // Not marked incomplete: an empty window is a normal outcome and only the cursor is
        // preserved.
        if (!incidents.Any())
        {
            Logger.Information("RedAlert: no new closed incidents found");
            PreserveLastClosedTime(results, lastRunData);
            return results;
        }

        // Add notes to incidents
        var incidentIds = incidents.Keys.ToList();
        // Stays empty if the notes query fails. Incidents are still uploaded, just without notes.
        var notes = new List<RedAlertNoteRow>();

        // The narrative on DISPCALL and the history narratives are unioned. The dc- and dh-
        // prefixes keep note ids apart even when a DISPCALLID and a DISPHISTID have the same
        // number. DATALENGTH drops empty texts.
        try
        {
            // Notes come from the call narrative and from the history rows.
            var query = """
                SELECT
                    'dc-' + CAST(dc.DISPCALLID AS VARCHAR(20)) AS 'NoteId',
                    CAST(dc.DISPCALLID AS VARCHAR(20)) AS 'IncidentId',
                    CAST(dc.CADNARR AS VARCHAR(MAX)) AS 'Note',
                    dc.UNITNUM AS 'UnitNum',
                    LTRIM(RTRIM(CAST(dc.SECID AS VARCHAR(20)))) AS 'SecId',
                    dc.DATETIMECREATE AS 'NoteAt'
                FROM DISPCALL dc WITH (NOLOCK)
                WHERE dc.DISPCALLID IN @incidentIds
                    AND dc.CADNARR IS NOT NULL
                    AND DATALENGTH(dc.CADNARR) > 0

                UNION ALL

                SELECT
                    'dh-' + CAST(dh.DISPHISTID AS VARCHAR(20)) AS 'NoteId',
                    CAST(dh.DISPCALLID AS VARCHAR(20)) AS 'IncidentId',
                    CAST(dh.NARR AS VARCHAR(MAX)) AS 'Note',
                    dh.UNITNUM AS 'UnitNum',
                    LTRIM(RTRIM(CAST(dh.SECID AS VARCHAR(20)))) AS 'SecId',
                    dh.DATETIMEENT AS 'NoteAt'
                FROM DISPHIST dh WITH (NOLOCK)
                WHERE dh.DISPCALLID IN @incidentIds
                    AND dh.NARR IS NOT NULL
                    AND DATALENGTH(dh.NARR) > 0
                """;

            Logger.Verbose("Executing notes query: {query}", query);
            // Dapper expands the key list into the IN clause.
            notes = (await sqlConnection.QueryAsync<RedAlertNoteRow>(query, new { incidentIds })).ToList();
        }
        catch (Exception exc)
        {
            Logger.Error(exc, "Error executing notes query");
        }

        // Resolve CAD account references into names before notes and uploads consume them.
        var callTakerIdentityBySecId = new Dictionary<string, CallTakerIdentity>();

        // Skipped entirely when the view is disabled or rejected. Incidents then keep the raw
        // SECID as CallTakerId and get no name.
        if (userLookupView is not null)
        {
            // Note SECIDs are included so that history entries by other dispatchers also get
            // names.
            var callTakerSecIds = BuildCallTakerSecIds(
                incidents.Values.Select(record => record.CallTakerId),
                notes.Select(note => note.SecId));

            if (callTakerSecIds.Any())
            {
                var accountRows = new List<RedAlertUserRow>();

                try
                {
                    var query = BuildUserLookupQuery(userLookupView);

                    Logger.Verbose("Executing call-taker lookup query: {query}", query);

                    // accountRows is only replaced after a successful query. A failure leaves it
                    // empty, so the PERS step is skipped too.
                    accountRows = (await sqlConnection.QueryAsync<RedAlertUserRow>(query, new { secIds = callTakerSecIds })).ToList();

                    foreach (var row in accountRows)
                    {
                        if (!string.IsNullOrWhiteSpace(row.SecId))
                        {
                            // The first pass builds an identity from login and user name alone.
                            // PERS may then replace the name.
                            callTakerIdentityBySecId[row.SecId] = BuildCallTakerIdentity(row.SecId, row.Username, row.LoginName, null, null);
                        }
                    }

                    Logger.Information("RedAlert call-taker identities resolved: {Resolved} of {Requested} distinct SECIDs via {View}",
                        callTakerIdentityBySecId.Count, callTakerSecIds.Count, userLookupView);
                }
                catch (Exception exc)
                {
                    // Whatever was added to the map before the failure is kept. Unmapped SECIDs
                    // stay as raw ids.
                    Logger.Warning(exc, "Could not resolve call-taker identities from {View}; falling back to the raw SECID", userLookupView);
                }

                // Second hop: person names come from PERS.
                var persIds = accountRows
                    .Select(row => row.PersId)
                    .OfType<int>()
                    .Distinct()
                    .ToList();

                // The PERS lookup runs only when at least one account row carried a PERSID.
                if (persIds.Any())
                {
                    try
                    {
                        var peopleQuery = BuildPeopleLookupQuery();

                        Logger.Verbose("Executing call-taker name lookup query: {query}", peopleQuery);

                        var people = await sqlConnection.QueryAsync<RedAlertPersonRow>(peopleQuery, new { persIds });
                        // A repeated PERSID in the result would make ToDictionary throw, which
                        // leads to the warning path below with the first-pass identities intact.
                        var personById = people
                            .Where(person => person.PersId.HasValue)
                            .ToDictionary(person => person.PersId!.Value, person => person);

                        foreach (var row in accountRows)
                        {
                            if (string.IsNullOrWhiteSpace(row.SecId) || !row.PersId.HasValue)
                            {
                                continue;
                            }

                            // Only replaces identities already built in the first pass. It never
                            // adds a SECID the account lookup did not resolve.
                            if (personById.TryGetValue(row.PersId.Value, out var person)
                                && callTakerIdentityBySecId.ContainsKey(row.SecId))
                            {
                                callTakerIdentityBySecId[row.SecId] = BuildCallTakerIdentity(
                                    row.SecId, row.Username, row.LoginName, person.LastName, person.FirstName);
                            }
                        }
                    }
                    catch (Exception exc)
                    {
                        // Degrade rather than lose the account values already resolved.
                        Logger.Warning(exc, "Could not enrich RedAlert call-taker names from PERS; retaining LOGINNAME and USERNAME values");
                    }
                }
            }
        }

        foreach (var incident in incidents.Values)
        {
            // Rewrites CallTakerId from the SECID to the login name. Incidents with no resolved
            // identity keep the raw SECID and no name.
            if (incident.CallTakerId is not null &&
                callTakerIdentityBySecId.TryGetValue(incident.CallTakerId, out var identity))
            {
                incident.CallTakerId = identity.Id;
                incident.CallTakerName = identity.Name;
            }
        }

        // Attach responders from DISPHIST.
        try
        {
            var query = BuildRespondersQuery();

            Logger.Verbose("Executing responders query: {query}", query);

            var responderParams = new DynamicParameters();
            // The status codes are bound as parameters, so department-specific values never enter
            // the SQL text.
            responderParams.Add("@incidentIds", incidentIds);
            responderParams.Add("@enrouteCode", enrouteStatusCode);
            responderParams.Add("@arrivedCode", arrivedStatusCode);
            var responders = await sqlConnection.QueryAsync<CADIncidentResponder>(query, responderParams);

            var attached = 0;
            var withEnroute = 0;
            var withArrived = 0;
            var withCleared = 0;

            foreach (var responder in responders)
            {
                try
                {
                    // A responder row with no id, or with an id that is not among this run's
                    // incidents, is skipped without logging.
                    if (responder.IncidentId is not null && incidents.TryGetValue(responder.IncidentId, out var incidentRecord))
                    {
                        incidentRecord.Responders.Add(responder);
                        attached++;
                        if (responder.EnrouteAt is not null) withEnroute++;
                        if (responder.ArrivedAt is not null) withArrived++;
                        if (responder.ClearedAt is not null) withCleared++;
                    }
                }
                catch (Exception exc)
                {
                    Logger.Error(exc, "Error attaching responder for incident {IncidentId}", responder.IncidentId);
                }
            }

            Logger.Information(
                "RedAlert responders attached: {Count} (enroute {Enroute}, arrived {Arrived}, cleared {Cleared}); enrouteCode={EnrouteCode}, arrivedCode={ArrivedCode}",
                attached, withEnroute, withArrived, withCleared, enrouteStatusCode, arrivedStatusCode);

            // Units were found but none carried the configured milestone codes. This usually means
            // the codes do not match this department's DISPSTATCODE values.
            if (attached > 0 && withEnroute == 0 && withArrived == 0)
            {
                Logger.Warning(
                    "RedAlert matched {Count} responder rows but no enroute or arrived milestones — verify this department's DISPSTATCODE values against enroute_status_code/arrived_status_code",
                    attached);
            }
        }
        catch (Exception exc)
        {
            // A failed responders query leaves incidents with no responders, and they are still
            // uploaded.
            Logger.Error(exc, "Error executing responders query");
        }

        var notesAdded = 0;
        foreach (var note in notes)
        {
            try
            {
                if (note.IncidentId is not null && incidents.TryGetValue(note.IncidentId, out var incidentRecord))
                {
                    // Looked up by the note's own SECID, because by now the incident CallTakerId
                    // may already hold a login name.
                    var callTaker = note.SecId is not null && callTakerIdentityBySecId.TryGetValue(note.SecId, out var resolved)
                        ? resolved
                        : null;

                    incidentRecord.Notes.Add(new CADIncidentRecordNote
                    {
                        NoteId = note.NoteId,
                        IncidentId = note.IncidentId,
                        Note = note.Note,
                        NoteBy = BuildNoteBy(note.UnitNum, ResolveNoteAuthor(note.SecId, callTaker)),
                        NoteAt = note.NoteAt
                    });
                    notesAdded++;
                }
            }
            catch (Exception exc)
            {
                Logger.Error(exc, "Error attaching note {NoteId} for incident {IncidentId}", note.NoteId, note.IncidentId);
            }
        }

        // Counts only notes whose incident was found in this run's incident set.
        Logger.Information("RedAlert notes attached: {Count}", notesAdded);
        Logger.Information("RedAlert upload: {Count} incidents", incidents.Count);

        // Process incident upload
        return await DoPlainUpload(incidents.Values, lastRunData);
    }

    // A resolved call taker: Id is the value emitted as callTakerId, Name the display name.
    internal sealed record CallTakerIdentity(string Id, string? Name);

    // Models
    internal sealed class RedAlertIncidentRow : CADIncidentRecord
    {
        /// <summary>
        /// Ignored by both Newtonsoft and System.Text.Json, so the raw columns are never serialized
        /// directly. They reach the upload only through AdditionalIncidentFields.
        /// </summary>
        [JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        public string? CrossStreet3Raw { get; set; }

        [JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        public string? LocationDetailRaw { get; set; }

        [JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        public string? AddressInfoRaw { get; set; }

        [JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        public string? EmdCodeRaw { get; set; }

        [JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        public string? EmdDescriptionRaw { get; set; }

        [JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        public string? AlarmNumberRaw { get; set; }

        /// <summary>
        /// A query-time flag used for filtering and logging, kept out of the uploaded JSON.
        /// </summary>
        [JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        public bool NoUnitClose { get; set; }
    }

    // Filled by Dapper from the aliases of the notes UNION query. SecId is already trimmed by the
    // SQL.
    private sealed class RedAlertNoteRow
    {
        public string? NoteId { get; set; }
        public string? IncidentId { get; set; }
        public string? Note { get; set; }
        public string? UnitNum { get; set; }
        public string? SecId { get; set; }
        public DateTime? NoteAt { get; set; }
    }

    // One dispatcher account as the configured view exposes it: SECID joins to DISPCALL.SECID.
    private sealed class RedAlertUserRow
    {
        /// <summary>
        /// Trimmed in SQL so it equals the keys built from incident and note SECIDs.
        /// </summary>
        public string? SecId { get; set; }
        public string? Username { get; set; }
        public string? LoginName { get; set; }
        /// <summary>
        /// Nullable because an account may have no person row. Such accounts skip the PERS step.
        /// </summary>
        public int? PersId { get; set; }
    }

    // Person names from PERS.
    private sealed class RedAlertPersonRow
    {
        /// <summary>
        /// Nullable so that rows without a PERSID can be filtered out before the dictionary is
        /// built.
        /// </summary>
        public int? PersId { get; set; }
        public string? LastName { get; set; }
        public string? FirstName { get; set; }
    }
}
