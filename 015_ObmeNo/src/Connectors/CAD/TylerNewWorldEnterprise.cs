/*
 * Reads closed calls from a CAD SQL Server database on a Quartz schedule and turns them into
 * CADIncidentRecord objects for upload. DoWork turns the connector variables into a Config and
 * picks a time window: either a fixed interval, optionally split, or a look-back from the saved
 * cursor. It then either calls a configured stored procedure that returns incidents, responders
 * and notes as three result sets, or builds the incident SQL itself by string-replacing anchors in
 * IncidentsQuery after probing the schema for optional columns. The built-in path enriches the
 * de-duplicated rows with call-log, user, responder, note, alert, action and initial-location
 * queries keyed by call ID, and both paths meet in BuildIncidentsFromIdiosyncratic. After the
 * upload the saved cursor is restored for fixed intervals, or clamped to the current time
 * otherwise.
 */
using Dapper;
using ObmeNo.Core;
using ObmeNo.Core.Jobs;
using ObmeNo.Core.Utils;
using ObmeNo.Models.CAD;
using Microsoft.Data.SqlClient;
using Quartz;
using Serilog;
using System.Collections.Concurrent;
using System.Data;
using System.Data.Common;

namespace ObmeNo.Connectors.CAD;

// Quartz will not start a second execution of this job while one is running, so two runs never
// read and rewrite the same lastRunData cursor at the same moment.
[DisallowConcurrentExecution]
[Connector("1.4.0", "TYLER_NEW_WORLD_ENTERPRISE")]
[ConnectorVariable("db.host", false, typeof(string), "Host", Scope = VariableScope.Both)]
[ConnectorVariable("db.integratedsecurity", false, typeof(bool), "Use Integrated Security", Scope = VariableScope.Both)]
[ConnectorVariable("db.user", false, typeof(string), "Username", Scope = VariableScope.Both)]
[ConnectorVariable("db.password", true, typeof(string), "Password")]
[ConnectorVariable("db.database", false, typeof(string), "Database", Scope = VariableScope.Both)]
[ConnectorVariable("actionId", false, typeof(string), "Action Id", Scope = VariableScope.Both)]
[ConnectorVariable("toggle.append_oriid", false, typeof(bool), "Append ORIID to Incident Number", Scope = VariableScope.Both)]
[ConnectorVariable("hours_back", false, typeof(string), "Hours back to look for data (default: 2)", Scope = VariableScope.Both)]
[ConnectorVariable("includedagencies", false, typeof(string), "Agencies to include (comma-separated)", Scope = VariableScope.Both)]
[ConnectorVariable("include_nature_of_call", false, typeof(bool), "Include \"Nature of call\" field", Scope = VariableScope.Both)]
[ConnectorVariable("nature_line_destination", false, typeof(string), "Nature of call destination", Options = ["note|Note", "additional_context|Additional Context", "both|Both"], DefaultValue = "note", Scope = VariableScope.Both)]
[VisibleIf("nature_line_destination", "include_nature_of_call", "true")]
[ConnectorVariable("addcontext.premise", false, typeof(bool), "Include premise alerts in additional context (when not using stored procedure)", Scope = VariableScope.Both)]
[ConnectorVariable("include_extra_times", false, typeof(bool), "Include extra timestamps in notes", Scope = VariableScope.Both)]
[ConnectorVariable("storedprocedure", false, typeof(string), "Stored procedure to use (data agent uses its own query if left blank)", Scope = VariableScope.Both)]
[ConnectorVariable("toggle.use_name_for_noteby", false, typeof(bool), "Use first/last name for note entered by", Scope = VariableScope.Both)]
[ConnectorVariable("toggle.use_incident_userid_as_calltakerid", false, typeof(bool), "Use LoginID from general.users as CallTakerID (resolved from inc.UserID)", Scope = VariableScope.Both)]
[ConnectorVariable("agency_transform_fn", false, typeof(bool), "Enable agency description lookup via CallORI_2_ORIDepartament (enable only if agency DB has this function)", Scope = VariableScope.Both)]
[ConnectorVariable("agency_fn_db_prefix", false, typeof(string), "Database prefix for agency description function (leave blank if function is in current DB)", Scope = VariableScope.Both)]
[VisibleIf("agency_fn_db_prefix", "agency_transform_fn", "true")]
[ConnectorVariable("toggle.use_ori_description", false, typeof(bool), "Use Abbreviation from readonly.ori table as agency (takes precedence over agency_transform_fn)", Scope = VariableScope.Both)]
[ConnectorVariable("toggle.use_ori_department", false, typeof(bool), "Use Department from readonly.ori table as agency (takes precedence over Abbreviation and agency_transform_fn)", Scope = VariableScope.Both)]
[ConnectorVariable("include_initial_location", false, typeof(bool), "Include initial location when call address was updated mid-call", Scope = VariableScope.Both)]
[ConnectorVariable("beat_area_type_id", false, typeof(int), "Beat/Zone Geography.AreaTypeID (leave blank to skip)", Scope = VariableScope.Both)]
[ConnectorVariable("command_timeout", false, typeof(int), "SQL command timeout in seconds (leave blank for default 30s)", Scope = VariableScope.Both)]
[ConnectorVariable("time_fixed", false, typeof(bool), "Query over a fixed time interval instead of time back", Scope = VariableScope.Both)]
[ConnectorVariable("time_begin", false, typeof(string), "Fixed time interval: Beginning time (yyyy-MM-dd HH:mm)", Scope = VariableScope.Both)]
[VisibleIf("time_begin", "time_fixed", "true")]
[ConnectorVariable("time_end", false, typeof(string), "Fixed time interval: End time (yyyy-MM-dd HH:mm)", Scope = VariableScope.Both)]
[VisibleIf("time_end", "time_fixed", "true")]
[ConnectorVariable("time_split", false, typeof(string), "Split main query into intervals no longer than (hh:mm) (blank disables splitting)", Scope = VariableScope.Both)]
[VisibleIf("time_split", "time_fixed", "true")]
[ConnectorVariable("toggle.training_cad_null_incident", false, typeof(bool), "Allow null IncidentNumber for training CAD (uses TR-<CallID> as fallback number)", Scope = VariableScope.Both)]
[ConnectorVariable("toggle.use_class_of_service_as_callsource", false, typeof(bool), "Use E911 Class of Service as Call Source (falls back to existing Call Source when no matching E911 record is found for the call's address)", Scope = VariableScope.Both)]
[ConnectorVariable("max_lookback_hours", false, typeof(int), "Maximum lookback in hours — caps how far back a stale cursor can reach so an idle/reconnected connector can't issue an oversized catch-up query (default: 8)", DefaultValue = "8", Scope = VariableScope.Both)]
[ConnectorVariable("useinitialincidenttype", false, typeof(bool), "Use Initial Incident Type Instead of Final", Scope = VariableScope.Both)]
[ConnectorVariable("toggle.include_calls_without_incident", false, typeof(bool), "Include closed calls that have no incident record (no unit dispatched). Calls with no call type are still excluded. Calls without an incident row use the Tyler call number, then CALL-<CallID>; existing incident numbering and the training CAD TR-<CallID> fallback are unchanged. Data agent's own query only; no effect when a stored procedure is set", Scope = VariableScope.Both)]
public class TylerNewWorldEnterprise : CADConnectorJob
{
    // Same text as the key in the attribute above; ReadUseInitialIncidentType reads the setting
    // through this constant rather than a literal.
    internal const string UseInitialIncidentTypeKey = "useinitialincidenttype";
    internal const string IncludeCallsWithoutIncidentKey = "toggle.include_calls_without_incident";
    // Used when actionId is not set, is blank, or is blank after quote stripping; it becomes the
    // ActionID filter of the CallLog query that supplies CallPosition and call-taker data, and the
    // @ActionId argument of a stored procedure.
    private const string DefaultActionId = "63";
    // Look-back used when hours_back is not set or is not a positive integer.
    private const int DefaultHoursBack = 2;
    // Lookback cap handed to StaleCursorLookback when max_lookback_hours is not set or cannot be
    // used.
    private const int DefaultMaxLookbackHours = 8;

    // Added to the latest incident date to form the end of the CallLog search window, so log rows
    // written up to 15 minutes after the newest incident still fall inside it; see
    // CallLogRelevanceWindow.
    private static readonly TimeSpan CallLogAssignmentLagPadding = TimeSpan.FromMinutes(15);
    // Result of the LocationName schema probe, keyed by server and database. It is static, so
    // every instance and run in the process shares it, and only a positive result is ever stored,
    // so a failed probe is repeated on the next run.
    private static readonly ConcurrentDictionary<string, bool> LocationNameSchemaCache = new();
    // Same positive-only cache for the Apartment probe; internal, so other code in the assembly
    // can read or clear it.
    internal static readonly ConcurrentDictionary<string, bool> ApartmentSchemaCache = new();

    // Same text as the Agency expression in IncidentsQuery: the first non-null of the police, fire
    // and EMS ORI columns.
    internal const string RawAgencyExpression = "COALESCE(cc.PoliceORI, cc.fireORI, cc.EMSORI)";
    // Prefers the joined Department and falls back to the ORI codes converted to varchar(50), so
    // every COALESCE branch has a string type and SQL Server does not try to convert department
    // text to a number.
    internal const string OriDepartmentAgencyExpression = "COALESCE(roo.Department, CONVERT(varchar(50), cc.PoliceORI), CONVERT(varchar(50), cc.fireORI), CONVERT(varchar(50), cc.EMSORI))";
    internal const string OriAbbreviationAgencyExpression = "COALESCE(roo.Abbreviation, CONVERT(varchar(50), cc.PoliceORI), CONVERT(varchar(50), cc.fireORI), CONVERT(varchar(50), cc.EMSORI))";
    internal const string IncidentUserIdAsCallTakerExpression = "CONVERT(varchar(100), inc.UserID)";

    // All three columns must exist on geography.Area before the beat join is added;
    // QueryBeatAreaEnabled compares them, ignoring case, with the rows from BeatAreaColumnsQuery.
    internal static readonly IReadOnlyCollection<string> RequiredBeatAreaColumns =
    [
        "AreaID",
        "Description",
        "AreaTypeID"
    ];

    // Accepted SQL data types for call.call.Beat, the column the beat join compares with
    // geography.Area.AreaID; any other type turns the ResponseArea pull off for the run.
    internal static readonly IReadOnlyCollection<string> AllowedBeatColumnDataTypes =
    [
        "int",
        "smallint",
        "tinyint",
        "bigint",
        "numeric",
        "decimal"
    ];

    // Returns the subset of @ColumnNames that exists on geography.Area; Dapper expands the
    // collection parameter into an IN list.
    internal const string BeatAreaColumnsQuery = """
        SELECT COLUMN_NAME
        FROM INFORMATION_SCHEMA.COLUMNS
        WHERE TABLE_SCHEMA = 'geography'
            AND TABLE_NAME = 'Area'
            AND COLUMN_NAME IN @ColumnNames
        """;

    // Returns no rows when call.call has no Beat column, otherwise the column's DATA_TYPE name,
    // such as "int".
    internal const string CallBeatColumnQuery = """
        SELECT DATA_TYPE
        FROM INFORMATION_SCHEMA.COLUMNS
        WHERE TABLE_SCHEMA = 'call'
            AND TABLE_NAME = 'call'
            AND COLUMN_NAME = 'Beat'
        """;

    // Returns a row only when at least one area of the configured type exists, so a wrong
    // beat_area_type_id produces a warning instead of a ResponseArea that is always null.
    internal const string BeatAreaRowProbeQuery = "SELECT TOP 1 1 FROM geography.Area WITH(NOLOCK) WHERE AreaTypeID = @BeatAreaTypeId";
    // A LEFT join keeps calls whose Beat matches no area of that type; they just get a null
    // ResponseArea. Wherever this join is in the query, @BeatAreaTypeId must also be bound.
    internal const string BeatAreaJoin = "LEFT OUTER JOIN geography.Area ar WITH(NOLOCK) ON ar.AreaID = cc.Beat AND ar.AreaTypeID = @BeatAreaTypeId";
    // Inserted directly after the SysId column; its trailing comma keeps the select list valid.
    internal const string BeatAreaSelectFragment = "ar.Description AS 'ResponseArea',";

    // Columns that the ClassOfServiceApply subquery reads from e911.E911Item; all of them must
    // exist before it is added.
    internal static readonly IReadOnlyCollection<string> RequiredE911ItemColumns =
    [
        "AddressID",
        "ClassOfService",
        "EnteredDatetime"
    ];

    // Returns which of @ColumnNames exist on e911.E911Item.
    internal const string E911ItemColumnsQuery = """
        SELECT COLUMN_NAME
        FROM INFORMATION_SCHEMA.COLUMNS
        WHERE TABLE_SCHEMA = 'e911'
            AND TABLE_NAME = 'E911Item'
            AND COLUMN_NAME IN @ColumnNames
        """;

    // For each call, takes the latest non-blank ClassOfService entered for the call's current
    // address during the 15 minutes up to and including the call's creation. Example: a call
    // created at 10:20 with entries at 10:00, 10:08 and 10:19 gets the 10:19 value, while 10:00
    // falls before the 10:05 lower bound. OUTER APPLY yields NULL when nothing matches, and the
    // CallSource COALESCE then keeps the original source.
    internal const string ClassOfServiceApply = """
        OUTER APPLY (
            SELECT TOP (1) LTRIM(RTRIM(ei.ClassOfService)) AS ClassOfService
            FROM e911.E911Item ei WITH(NOLOCK)
            WHERE ei.AddressID = ga.AddressID
                AND ei.EnteredDatetime <= cc.CreateDateTime
                AND ei.EnteredDatetime >= DATEADD(MINUTE, -15, cc.CreateDateTime)
                AND NULLIF(LTRIM(RTRIM(ei.ClassOfService)), '') IS NOT NULL
            ORDER BY ei.EnteredDatetime DESC
        ) coS
        """;

    // Must match the LocationName line in IncidentsQuery exactly; the swap in
    // IncidentsViaPlainQuery compares the query before and after Replace to notice a miss.
    internal const string LocationNameSelectPlaceholder = "NULL AS 'LocationName',";
    // Blank or whitespace-only LocationInfo becomes NULL rather than an empty string.
    internal const string LocationNameSelectExpression = "NULLIF(LTRIM(RTRIM(cc.LocationInfo)), '') AS 'LocationName',";

    // The one call.call column the LocationName swap depends on.
    internal static readonly IReadOnlyCollection<string> RequiredLocationNameColumns = ["LocationInfo"];

    // Returns which of @ColumnNames exist on call.call.
    internal const string CallColumnsQuery = """
        SELECT COLUMN_NAME
        FROM INFORMATION_SCHEMA.COLUMNS
        WHERE TABLE_SCHEMA = 'call'
            AND TABLE_NAME = 'call'
            AND COLUMN_NAME IN @ColumnNames
        """;

    // Matched against IncidentsQuery in the same way as LocationNameSelectPlaceholder.
    internal const string ApartmentSelectPlaceholder = "NULL AS 'Apartment',";
    // Takes Qualifier from the call's current address; a blank value becomes NULL.
    internal const string ApartmentSelectExpression = "NULLIF(LTRIM(RTRIM(ga.Qualifier)), '') AS 'Apartment',";

    // The one geography.Address column the Apartment swap depends on.
    internal static readonly IReadOnlyCollection<string> RequiredApartmentColumns = ["Qualifier"];
    // Qualifier must have one of these character types; AddressColumnsQuery filters on them
    // directly, so a column with another type looks the same as an absent one.
    internal static readonly IReadOnlyCollection<string> AllowedApartmentColumnDataTypes =
    [
        "char",
        "varchar",
        "nchar",
        "nvarchar"
    ];

    // Unlike the other column queries, this one also filters on DATA_TYPE, so its result contains
    // only columns that exist with an allowed type.
    internal const string AddressColumnsQuery = """
        SELECT COLUMN_NAME
        FROM INFORMATION_SCHEMA.COLUMNS
        WHERE TABLE_SCHEMA = 'geography'
            AND TABLE_NAME = 'Address'
            AND COLUMN_NAME IN @ColumnNames
            AND DATA_TYPE IN @DataTypes
        """;

    // Base query: one row per call that has an incident row, is flagged closed, and closed at or
    // after @LastTime. The NULL columns are placeholders that later steps may swap for real
    // expressions, and several exact lines act as Replace anchors. Editing that text makes most
    // swaps silently do nothing; only the anchors checked by ApplyCallsWithoutIncident and
    // ApplyCallLevelOriLookup throw. The INNER JOIN to general.CallType drops calls with no call
    // type. LEFT joins that match several rows per call return duplicate call rows, which are
    // de-duplicated by SysId afterwards.
    internal const string IncidentsQuery = """
        SELECT
            cc.CallID AS 'SysId',
            inc.IncidentNumber,
            inc.ORIID,
            ct.name AS 'IncidentType',
            vsiit.EntryValue AS 'InitialIncidentType',
            cc.callphone AS 'CallerNumber',
            CONCAT(cp.FirstName, ' ', cp.LastName) AS 'CallerName',
            COALESCE(cc.PoliceORI, cc.fireORI, cc.EMSORI) AS 'Agency',
            cta.AgencyType AS 'AgencyType',
            cc.createdatetime AS 'IncidentDate',
            vsecd.EntryValue AS 'Disposition',
            ga.UserInput AS 'Location',
            NULL AS 'LocationName',
            NULL AS 'Apartment',
            gcp.CallPriority AS 'Priority',
            ga.LatitudeY AS 'Latitude',
            ga.LongitudeX AS 'Longitude',
            NULL AS 'CallPosition',
            NULL AS 'CallTakerId',
            NULL AS 'CallTakerName',
            cs.EntryValue AS 'CallSource',
            cc.CreateDateTime AS 'CallReceivedTime',
            cc.ClosedDatetime AS 'ClosedAt',
            cc.NatureOfCall
        FROM
            call.Incident inc WITH(NOLOCK)
            INNER JOIN call.call cc WITH(NOLOCK) ON inc.CallID = cc.CallID
            INNER JOIN general.CallType ct WITH(NOLOCK) ON ct.calltypeid = cc.calltypeid
            LEFT OUTER JOIN call.callperson cp WITH(NOLOCK) ON cp.callid = cc.calliD AND cp.PrimaryCallerFlag = 1
            LEFT OUTER JOIN geography.Address ga WITH(NOLOCK) ON cc.CurrentAddressID = ga.AddressID
            LEFT OUTER JOIN general.CallPriority gcp WITH(NOLOCK) ON gcp.CallPriorityID = cc.CallPriorityID
            -- CallSource
            LEFT OUTER JOIN general.ValidationSetEntry cs WITH(NOLOCK) ON cc.vsCallSource = cs.EntryID
            -- AgencyType
            LEFT OUTER JOIN call.CallTypeByAgency cta WITH(NOLOCK) ON cc.CallID = cta.CallID
            -- Disposition
            LEFT OUTER JOIN call.CallDisposition cd WITH(NOLOCK) ON cc.CallID = cd.CallID
            LEFT OUTER JOIN general.ValidationSetEntry vsecd WITH(NOLOCK) ON cd.vsDisposition = vsecd.EntryID
            -- InitialIncidentType
            LEFT OUTER JOIN general.ValidationSetEntry vsiit WITH(NOLOCK) ON inc.vsIncidentType = vsiit.EntryID
        WHERE
            cc.ClosedDatetime >= @LastTime
            AND cc.ClosedFlag = 1
        """;

    // Anchors for the call-driven rewrite: the FROM table and the join to call.call are swapped,
    // so closed calls without an incident row come back with NULL incident columns.
    // ApplyCallsWithoutIncident requires each anchor to occur exactly once.
    internal const string IncidentDrivenFromAnchor = "call.Incident inc WITH(NOLOCK)";
    internal const string IncidentDrivenCallJoinAnchor = "INNER JOIN call.call cc WITH(NOLOCK) ON inc.CallID = cc.CallID";
    // After the rewrite call.call drives the query, so the ClosedFlag and ClosedDatetime filters
    // apply to every closed call.
    internal const string CallDrivenFromSource = "call.call cc WITH(NOLOCK)";
    internal const string CallDrivenIncidentJoin = "LEFT OUTER JOIN call.Incident inc WITH(NOLOCK) ON inc.CallID = cc.CallID";
    // Also the insertion point for extra select columns; it stays in the query after each insert,
    // because the replacement text begins with it.
    internal const string CallNumberSelectAnchor = "inc.IncidentNumber,";
    // Yields 1 when the outer join found no call.Incident row; it is read into
    // GwIsIncidentlessCall and decides which numbering rule ResolveDisplayNumber uses.
    internal const string IncidentlessCallSelectExpression =
        "CAST(CASE WHEN inc.CallID IS NULL THEN 1 ELSE 0 END AS bit) AS 'GwIsIncidentlessCall',";
    // Converted to varchar(50), so both text and integer callnumber columns map onto the same
    // string property.
    internal const string CallNumberSelectExpression = "CONVERT(varchar(50), cc.callnumber) AS 'GwCallNumber',";

    // Types accepted for call.call.callnumber; with any other type GwCallNumber is not selected.
    internal static readonly IReadOnlyCollection<string> AllowedCallNumberColumnDataTypes =
    [
        "char",
        "varchar",
        "nchar",
        "nvarchar",
        "int",
        "smallint",
        "tinyint",
        "bigint"
    ];

    // Returns no rows when call.call has no callnumber column.
    internal const string CallNumberColumnTypeQuery = """
        SELECT DATA_TYPE
        FROM INFORMATION_SCHEMA.COLUMNS
        WHERE TABLE_SCHEMA = 'call'
            AND TABLE_NAME = 'call'
            AND COLUMN_NAME = 'callnumber'
        """;

    // Positive-only cache for the callnumber probe, keyed by server and database like the other
    // schema caches.
    internal static readonly ConcurrentDictionary<string, bool> CallNumberSchemaCache = new();

    // This text appears only after the Department or Abbreviation replacement adds the
    // readonly.ori join, which is why ApplyCallLevelOriLookup has to run after that replacement.
    internal const string RooIncidentOriJoinAnchor = "roo ON roo.ORIID = inc.ORIID";
    // Keeps the incident-level ORIID match and adds a second one for rows without an incident:
    // when inc.CallID is NULL, the readonly.ori row is chosen by comparing its ORIID as text with
    // the first non-null call ORI code. COLLATE DATABASE_DEFAULT gives both sides the same
    // collation for that comparison.
    internal const string RooCallLevelOriJoin =
        "roo ON roo.ORIID = inc.ORIID\n" +
        "                    OR (inc.CallID IS NULL AND CONVERT(varchar(50), roo.ORIID) COLLATE DATABASE_DEFAULT = " +
        "COALESCE(CONVERT(varchar(50), cc.PoliceORI), CONVERT(varchar(50), cc.fireORI), " +
        "CONVERT(varchar(50), cc.EMSORI)) COLLATE DATABASE_DEFAULT)";

    // Appended to the end of the WHERE clause; a call passes when any of its three ORI codes is in
    // the list. It is replaced when an ORI lookup toggle makes Agency a resolved name.
    internal const string RawIncludedAgenciesFilter = """

            AND (cc.PoliceORI IN @IncludedAgencies
                 OR cc.FireORI IN @IncludedAgencies
                 OR cc.EMSORI IN @IncludedAgencies)
        """;

    // Filters on the same expression that produces Agency, so the included list must hold
    // department names, or raw ORI codes for calls whose ORI has no department. It depends on the
    // roo join being present.
    internal const string OriDepartmentIncludedAgenciesFilter =
        "\n\n                AND (COALESCE(roo.Department, CONVERT(varchar(50), cc.PoliceORI), CONVERT(varchar(50), cc.fireORI), CONVERT(varchar(50), cc.EMSORI)) IN @IncludedAgencies)";

    // Abbreviation counterpart of the filter above; the included list then holds abbreviations.
    internal const string OriAbbreviationIncludedAgenciesFilter =
        "\n\n                AND (COALESCE(roo.Abbreviation, CONVERT(varchar(50), cc.PoliceORI), CONVERT(varchar(50), cc.fireORI), CONVERT(varchar(50), cc.EMSORI)) IN @IncludedAgencies)";

    // Reads CallLog rows with the fixed ActionId 14 for the given calls;
    // BuildIncidentsFromIdiosyncratic matches them to each call's taker to write
    // AdditionalContext.
    internal const string PremiseAlertsQuery = """
        SELECT
            log.CallId AS 'IncidentId',
            log.LogDateTime AS 'Time',
            log.LogUser AS 'LoginId'
        FROM
            Call.CallLog log WITH(NOLOCK)
        WHERE
            log.CallId IN @Ids
            AND log.ActionId = 14
        """;

    // One row per unit-history entry and assigned person, so a unit with several people on a call
    // repeats its times with different PersonnelId values. IncidentId carries the call ID, which
    // is how rows attach to incidents.
    internal const string RespondersQuery = """
        SELECT
            cu.CallID AS 'IncidentId',
            p.IDNumber AS 'PersonnelId',
            uu.UnitNumber AS 'UnitName',
            cu.EnteredUser AS 'DispatchedBy',
            cu.DispatchDateTime AS 'DispatchedAt',
            cu.EnrouteDateTime AS 'EnrouteAt',
            cu.ArriveDateTime AS 'ArrivedAt',
            cu.ClearDateTime AS 'ClearedAt'
        FROM
            call.CallUnitHistory cu WITH(NOLOCK)
            LEFT JOIN unit.unit uu WITH(NOLOCK) ON uu.UnitID = cu.unitID
            LEFT JOIN call.CallUnitPersonnel cup WITH(NOLOCK) ON cup.CallID = cu.CallID AND cup.unitID = cu.unitID
            LEFT JOIN readonly.personnel p WITH(NOLOCK) ON p.PersonnelID = cup.PersonnelID
        WHERE
            cu.CallID IN @Ids
        """;

    // Narratives keyed by call ID; NoteBy holds the raw EnteredUser until the optional full-name
    // mapping.
    internal const string NotesQuery = """
        SELECT
            cn.CallNarrativeID AS 'NoteId',
            cn.CallID AS 'IncidentId',
            cn.Narrative AS 'Note',
            cn.EnteredUser AS 'NoteBy',
            cn.CreateDatetime AS 'NoteAt'
        FROM
            call.CallNarrative cn WITH(NOLOCK)
        WHERE
            cn.CallID IN @Ids
        """;

    public TylerNewWorldEnterprise(IHttpClientFactory httpClientFactory, ILogger logger, AppConnectService appConnectService, Func<Models.Data.AppDBContext> dbContextFactory)
        : base(httpClientFactory, dbContextFactory, appConnectService, logger)
    {
    }

    // Every failure path returns IncompletePreservingState built from the incoming lastRunData: a
    // failed configuration check, unusable fixed times, a failed query or a failed upload. The
    // next run therefore starts from the same saved state.
    public override async Task<ConnectorRunResults> DoWork(IJobExecutionContext context, Dictionary<string, object> lastRunData)
    {
        Logger.Information("Running TylerNewWorldEnterprise connector");

        // The SQL settings are checked before anything touches the database.
        if (!SQLUtils.CheckSQLConfiguration(Logger, context))
            return ConnectorRunResults.IncompletePreservingState(lastRunData);

        string actionId;
        // An absent or blank actionId falls back to the default without a warning.
        if (!context.MergedJobDataMap.TryGetString("actionId", out var actionIdRaw) || string.IsNullOrWhiteSpace(actionIdRaw))
        {
            actionId = DefaultActionId;
        }
        else
        {
            // Strips whitespace and quote characters; trimming runs again because quotes may
            // enclose spaces. Example: " ' 12 ' " becomes "' 12 '", then " 12 ", then "12".
            actionId = actionIdRaw.Trim().Trim('\'', '"').Trim();
            if (string.IsNullOrWhiteSpace(actionId))
            {
                Logger.Warning("actionId was empty after stripping quotes from {Raw}; using default {Default}", actionIdRaw, DefaultActionId);
                actionId = DefaultActionId;
            }
        }

        // Exactly one of these ends up set: the fixed branch sets only queryIntervals and the
        // look-back branch sets only lastTime, and the stored-procedure path depends on that.
        DateTime? lastTime = null;
        List<(DateTimeOffset, DateTimeOffset)>? queryIntervals = null;

        if (QuartzUtils.IsConnectorParameterTrue(context, "time_fixed"))
        {
            // Utils.CalculateTimeInterval receives time_begin and time_end; a null result ends the
            // run before any query.
            if (Utils.CalculateTimeInterval(true, null, TimeSpan.Zero,
                    QuartzUtils.TrimmedParam(context, "time_begin"), QuartzUtils.TrimmedParam(context, "time_end"), Logger) is { } interval)
            {
                var (timeBegin, timeEnd) = interval;
                var timeSplit = QuartzUtils.TrimmedParam(context, "time_split");
                // Only a positive span leads to Utils.SplitTimeInterval. TimeSpan.TryParse reads
                // "01:30" as one hour thirty minutes, and a bare "2" as two days.
                if (timeSplit != null && TimeSpan.TryParse(timeSplit, out var splitInterval) && splitInterval > TimeSpan.Zero)
                {
                    queryIntervals = Utils.SplitTimeInterval(timeBegin, timeEnd, splitInterval);
                }
                else
                {
                    // Any other value, including zero or a negative span, gives one interval over
                    // the whole range; the warning is skipped only when no split was given.
                    if (timeSplit != null)
                        Logger.Warning("time_split '{Value}' is zero, negative, or unparseable; querying as a single interval", timeSplit);
                    queryIntervals = [(timeBegin, timeEnd)];
                }
            }
            else
            {
                return ConnectorRunResults.IncompletePreservingState(lastRunData);
            }
        }
        else
        {
            var hoursBack = DefaultHoursBack;
            if (context.MergedJobDataMap.TryGetString("hours_back", out var hoursBackRaw) && !string.IsNullOrEmpty(hoursBackRaw))
            {
                // Only a positive integer is accepted; "0", "-3" or "1.5" fall back to 2.
                if (int.TryParse(hoursBackRaw, out hoursBack) && hoursBack > 0)
                {
                    Logger.Verbose("Hours back changed to {New} from default {Default}", hoursBack, DefaultHoursBack);
                }
                else
                {
                    Logger.Warning("Invalid hours back value {Given}; using default {Default}", hoursBackRaw, DefaultHoursBack);
                    // Reassigned because a failed int.TryParse has already overwritten hoursBack
                    // with 0.
                    hoursBack = DefaultHoursBack;
                }
            }
            else
            {
                Logger.Verbose("No hours back given; using default {Default}", DefaultHoursBack);
            }

            // The TryGetString result is ignored; the raw value, possibly null, goes to
            // ResolvePositiveIntSetting, which sets rawLookbackInvalid for the warning below.
            context.MergedJobDataMap.TryGetString("max_lookback_hours", out var maxLookbackHoursRaw);
            var maxLookbackHours = StaleCursorLookback.ResolvePositiveIntSetting(
                maxLookbackHoursRaw, DefaultMaxLookbackHours, out var rawLookbackInvalid);
            if (rawLookbackInvalid)
                Logger.Warning(
                    "Invalid max_lookback_hours {Raw}; using default {Default}",
                    maxLookbackHoursRaw, DefaultMaxLookbackHours);

            var nowUtc = DateTime.UtcNow;
            // The window start comes from the saved run data, the current UTC time, the hours_back
            // look-back and the lookback cap. It becomes @LastTime, the lower bound on
            // ClosedDatetime.
            var (windowStart, startSource, previousCursor) = StaleCursorLookback.ResolveWindowStart(
                lastRunData, nowUtc, TimeSpan.FromHours(hoursBack), TimeSpan.FromHours(maxLookbackHours));
            StaleCursorLookback.LogWindowStart(
                Logger, startSource, previousCursor, nowUtc, maxLookbackHours);
            lastTime = windowStart;
        }

        // Agency filtering is off only when includedagencies is not set or is blank.
        var ignoreIncludedAgencies = !context.MergedJobDataMap.TryGetString("includedagencies", out var includedAgenciesRaw) ||
                                     string.IsNullOrWhiteSpace(includedAgenciesRaw);

        // Example: " A , B,,C " splits into A, B and C; entries are trimmed and empty ones are
        // dropped.
        IEnumerable<string> includedAgencies = ignoreIncludedAgencies
            ? Enumerable.Empty<string>()
            : includedAgenciesRaw!.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);

        // A blank value selects the built-in query; any other value is used as the procedure name
        // verbatim.
        var storedProcedure = context.MergedJobDataMap.TryGetString("storedprocedure", out var storedProcedureRaw) && !string.IsNullOrWhiteSpace(storedProcedureRaw)
            ? storedProcedureRaw
            : null;

        int? beatAreaTypeId = null;
        if (context.MergedJobDataMap.TryGetString("beat_area_type_id", out var beatAreaTypeIdRaw) && !string.IsNullOrWhiteSpace(beatAreaTypeIdRaw))
        {
            // Any integer is accepted after trimming; an unparseable value only turns the
            // ResponseArea pull off for this run.
            if (int.TryParse(beatAreaTypeIdRaw.Trim(), out var parsedBeatAreaTypeId))
                beatAreaTypeId = parsedBeatAreaTypeId;
            else
                Logger.Warning("Invalid beat_area_type_id value {Value}; Beat/Zone ResponseArea pull is disabled", beatAreaTypeIdRaw);
        }

        int? commandTimeout = null;
        if (context.MergedJobDataMap.TryGetString("command_timeout", out var commandTimeoutRaw) && !string.IsNullOrWhiteSpace(commandTimeoutRaw))
        {
            // Only positive whole seconds are accepted; otherwise CommandTimeout stays null and
            // each command keeps its own default.
            if (int.TryParse(commandTimeoutRaw.Trim(), out var parsedCommandTimeout) && parsedCommandTimeout > 0)
                commandTimeout = parsedCommandTimeout;
            else
                Logger.Warning("Invalid command_timeout value {Value}; using default timeout", commandTimeoutRaw);
        }

        // Every setting is gathered here, so the query and build methods read nothing from the job
        // context. The agency function prefix loses spaces and trailing dots ("AgencyDb." becomes
        // "AgencyDb") before it is bracket-quoted later. nature_line_destination defaults to
        // "note"; unrecognized text is kept and later causes a warning and no nature-of-call
        // output.
        var config = new Config
        {
            ActionId = actionId,
            UseAgencyDescriptionFn = QuartzUtils.IsConnectorParameterTrue(context, "agency_transform_fn"),
            AgencyFnDbPrefix = context.MergedJobDataMap.TryGetString("agency_fn_db_prefix", out var prefix) && !string.IsNullOrWhiteSpace(prefix)
                ? prefix.Trim().TrimEnd('.')
                : null,
            BeatAreaTypeId = beatAreaTypeId,
            UseOriDescription = QuartzUtils.IsConnectorParameterTrue(context, "toggle.use_ori_description"),
            UseOriDepartment = QuartzUtils.IsConnectorParameterTrue(context, "toggle.use_ori_department"),
            AppendORIID = QuartzUtils.IsConnectorParameterTrue(context, "toggle.append_oriid"),
            LastTime = lastTime,
            QueryIntervals = queryIntervals,
            IgnoreIncludedAgencies = ignoreIncludedAgencies,
            IncludedAgencies = includedAgencies,
            IncludeExtraTimes = QuartzUtils.IsConnectorParameterTrue(context, "include_extra_times"),
            IncludeNatureOfCall = QuartzUtils.IsConnectorParameterTrue(context, "include_nature_of_call"),
            NatureLineDestination = context.MergedJobDataMap.TryGetString("nature_line_destination", out var nld) && !string.IsNullOrWhiteSpace(nld)
                ? nld.Trim()
                : "note",
            UseNameForNoteBy = QuartzUtils.IsConnectorParameterTrue(context, "toggle.use_name_for_noteby"),
            UseIncidentUserIdAsCallTakerId = QuartzUtils.IsConnectorParameterTrue(context, "toggle.use_incident_userid_as_calltakerid"),
            IncludePremiseAlerts = QuartzUtils.IsConnectorParameterTrue(context, "addcontext.premise"),
            IncludeInitialLocation = QuartzUtils.IsConnectorParameterTrue(context, "include_initial_location"),
            UseClassOfServiceAsCallSource = QuartzUtils.IsConnectorParameterTrue(context, "toggle.use_class_of_service_as_callsource"),
            StoredProcedure = storedProcedure,
            CommandTimeout = commandTimeout,
            TrainingCadNullIncident = QuartzUtils.IsConnectorParameterTrue(context, "toggle.training_cad_null_incident"),
            UseInitialIncidentType = ReadUseInitialIncidentType(context),
            IncludeCallsWithoutIncident = ReadIncludeCallsWithoutIncident(context)
        };

        Logger.Information("Config: ActionId={ActionId}, LastTime={LastTime}, QueryIntervals={QueryIntervals}, StoredProcedure={StoredProcedure}, BeatAreaTypeId={BeatAreaTypeId}, IncludeNatureOfCall={IncludeNatureOfCall}, NatureLineDestination={NatureLineDestination}, CommandTimeout={CommandTimeout}, UseInitialIncidentType={UseInitialIncidentType}, IncludeCallsWithoutIncident={IncludeCallsWithoutIncident}",
            config.ActionId, config.LastTime?.ToString() ?? "(none)",
            config.QueryIntervals == null ? "(none)" : $"{config.QueryIntervals.Count} interval(s) from {config.QueryIntervals[0].Item1:u} to {config.QueryIntervals[^1].Item2:u}",
            config.StoredProcedure ?? "(none)", config.BeatAreaTypeId?.ToString() ?? "(none)",
            config.IncludeNatureOfCall, config.NatureLineDestination, config.CommandTimeout?.ToString() ?? "(default)",
            config.UseInitialIncidentType, config.IncludeCallsWithoutIncident);
        Logger.Verbose("Built config {@Config}", config);

        // Disposed when DoWork returns, which is after the upload as well as after the queries.
        await using var connection = OpenConnection(context);

        IEnumerable<CADIncidentRecord> incidents;
        try
        {
            // Any exception from either path ends the run with the previous state.
            incidents = config.StoredProcedure != null
                ? await IncidentsViaStoredProcedure(config, connection, config.StoredProcedure)
                : await IncidentsViaPlainQuery(config, connection);
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Fatal error while querying database");
            return ConnectorRunResults.IncompletePreservingState(lastRunData);
        }

        try
        {
            var wasFixedInterval = config.QueryIntervals != null;
            // DoPlainUpload receives the previous run data and returns the new data, which may
            // contain LastClosedTimeQueried.
            var result = await DoPlainUpload(incidents, lastRunData);

            // Undoes whatever the upload wrote to the cursor: the earlier value goes back in, and
            // if there was none the key is dropped, so a backfill never creates or moves the
            // cursor.
            if (wasFixedInterval)
            {
                // Fixed interval queries leave the saved cursor unchanged
                if (lastRunData.TryGetValue(LastClosedTimeQueried, out var savedCursor))
                    result.Data[LastClosedTimeQueried] = savedCursor;
                else
                    result.Data.Remove(LastClosedTimeQueried);
            }

            // Clamp the persisted cursor to the current time so a future-dated
            // record can't pin the connector past real time.
            if (result.Data.TryGetValue(LastClosedTimeQueried, out var maxClosedAtObj) &&
                maxClosedAtObj is DateTime maxClosedAt)
            {
                var nowUtc = DateTime.UtcNow;
                // Example: a latest time of 12:05 while now is 12:00 is saved as 12:00; a latest
                // time of 11:55 is kept.
                var clampedClosedAt = ClampFutureCursor(maxClosedAt, nowUtc);
                if (clampedClosedAt != maxClosedAt)
                {
                    Logger.Warning(
                        "Latest incident time {Cursor} is in the future; clamping the saved cursor to {Now}",
                        maxClosedAt, nowUtc);
                    result.Data[LastClosedTimeQueried] = clampedClosedAt;
                }
            }

            return result;
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Fatal error while uploading incidents");
            return ConnectorRunResults.IncompletePreservingState(lastRunData);
        }
    }

    // Pure cursor clamp: a DB server clock that has drifted ahead of actual time should not
    // become the lastRunData cursor, or the connector would keep skipping every row just at or
    // before the (wrong) cursor on future polls until real time catches up.
    internal static DateTime ClampFutureCursor(DateTime cursor, DateTime now)
        => cursor > now ? now : cursor;

    // Virtual, so a subclass can supply a different DbConnection; the default opens SQL Server
    // through SQLUtils with the job's settings.
    internal virtual DbConnection OpenConnection(IJobExecutionContext context)
        => SQLUtils.OpenMSSQLConnection(Logger, context);

    // Builds the final SQL in a fixed order: call-driven rewrite, beat join, class of service,
    // LocationName, Apartment, ORI agency lookup, call-level ORI fallback, call taker, agency
    // filter, and finally the time predicate. It then runs once or once per interval and
    // de-duplicates by SysId. Each enrichment query catches and logs its own failure so the upload
    // still happens, but the main query and the callnumber and apartment probes let exceptions
    // reach DoWork.
    internal async Task<IEnumerable<CADIncidentRecord>> IncidentsViaPlainQuery(Config config, IDbConnection connection)
    {
        Logger.Verbose($"Using data agent's own queries, not stored procedure, to query the database");

        // Starts as the filter on raw ORI codes; the ORI lookup branches swap it, so the filter
        // matches the Agency value they produce.
        var includedAgenciesFilter = RawIncludedAgenciesFilter;

        var incidentsQuery = IncidentsQuery;

        // The callnumber probe runs only with the toggle on; its result decides whether
        // GwCallNumber is selected.
        var callNumberEnabled = config.IncludeCallsWithoutIncident && await QueryCallNumberEnabled(connection, config.CommandTimeout);
        incidentsQuery = ApplyCallsWithoutIncident(incidentsQuery, config.IncludeCallsWithoutIncident, callNumberEnabled);
        if (config.IncludeCallsWithoutIncident)
            Logger.Information("Include calls without incident enabled; querying closed calls from call.call with call.Incident as an outer join (call number column {CallNumberState})",
                callNumberEnabled ? "selected" : "unavailable, using CALL-<CallID>");

        // beatAreaEnabled also decides later whether @BeatAreaTypeId is bound, so the join and its
        // parameter always appear together.
        var beatAreaEnabled = false;
        if (config.BeatAreaTypeId != null)
        {
            beatAreaEnabled = await QueryBeatAreaEnabled(connection, config.BeatAreaTypeId.Value, config.CommandTimeout);
            if (beatAreaEnabled)
            {
                Logger.Information("Beat/Zone ResponseArea pull enabled with Geography.AreaTypeID {AreaTypeId}", config.BeatAreaTypeId);

                // Puts ResponseArea after SysId and the area join right after the address join.
                incidentsQuery = incidentsQuery
                    .Replace(
                        "cc.CallID AS 'SysId',",
                        $"cc.CallID AS 'SysId',\n                {BeatAreaSelectFragment}")
                    .Replace(
                        "LEFT OUTER JOIN geography.Address ga WITH(NOLOCK) ON cc.CurrentAddressID = ga.AddressID",
                        $"LEFT OUTER JOIN geography.Address ga WITH(NOLOCK) ON cc.CurrentAddressID = ga.AddressID\n                {BeatAreaJoin}");
            }
        }

        if (config.UseClassOfServiceAsCallSource)
        {
            // The apply references ga, so it is placed after the address join; CallSource then
            // prefers the E911 value and falls back to the original entry.
            var classOfServiceEnabled = await QueryClassOfServiceEnabled(connection, config.CommandTimeout);
            if (classOfServiceEnabled)
            {
                Logger.Information("UseClassOfServiceAsCallSource enabled; joining e911.E911Item via AddressID for CallSource");
                incidentsQuery = incidentsQuery
                    .Replace(
                        "LEFT OUTER JOIN general.ValidationSetEntry cs WITH(NOLOCK) ON cc.vsCallSource = cs.EntryID",
                        $"LEFT OUTER JOIN general.ValidationSetEntry cs WITH(NOLOCK) ON cc.vsCallSource = cs.EntryID\n                {ClassOfServiceApply}")
                    .Replace(
                        "cs.EntryValue AS 'CallSource',",
                        "COALESCE(coS.ClassOfService, cs.EntryValue) AS 'CallSource',");
            }
            else
            {
                Logger.Warning("UseClassOfServiceAsCallSource is enabled but e911.E911Item schema check failed; CallSource is unchanged for this run");
            }
        }

        // This probe runs on every call of this method, with no toggle; when the column exists the
        // placeholder is swapped.
        var locationNameEnabled = await QueryLocationNameEnabled(connection, config.CommandTimeout);
        if (locationNameEnabled)
        {
            var replaced = incidentsQuery.Replace(LocationNameSelectPlaceholder, LocationNameSelectExpression);
            // String.Replace returns an equal string when the placeholder is absent, so equality
            // means the swap missed.
            if (replaced == incidentsQuery)
            {
                Logger.Warning("LocationName placeholder {Placeholder} not found in the incidents query; LocationName will not be populated", LocationNameSelectPlaceholder);
            }
            else
            {
                Logger.Information("Selecting call.call.LocationInfo as the canonical LocationName sub-field");
                incidentsQuery = replaced;
            }
        }

        // Same pattern as LocationName; this probe catches no exceptions, so a database error here
        // ends the run.
        var apartmentEnabled = await QueryApartmentEnabled(connection, config.CommandTimeout);
        if (apartmentEnabled)
        {
            var replaced = incidentsQuery.Replace(ApartmentSelectPlaceholder, ApartmentSelectExpression);
            if (replaced == incidentsQuery)
            {
                Logger.Warning("Apartment placeholder {Placeholder} not found in the incidents query; Apartment will not be populated", ApartmentSelectPlaceholder);
            }
            else
            {
                Logger.Information("Selecting geography.Address.Qualifier as the canonical Apartment sub-field");
                incidentsQuery = replaced;
            }
        }



        // Department wins over Abbreviation, which wins over the agency function; only one agency
        // lookup is applied.
        if (config.UseOriDepartment)
        {
            if (config.UseOriDescription)
                Logger.Warning("Both toggle.use_ori_department and toggle.use_ori_description are enabled; using Department from readonly.ori as Agency");
            Logger.Information("UseOriDepartment enabled; joining a de-duplicated readonly.ori lookup on inc.ORIID for Department as Agency");
            includedAgenciesFilter = OriDepartmentIncludedAgenciesFilter;
            // The subquery groups readonly.ori by ORIID and takes MIN of the trimmed, non-blank
            // Department, so each ORIID joins at most one row and cannot multiply call rows.
            // Example: departments "", "Fire" and "EMS" under one ORIID give "EMS", because NULLIF
            // turns "" into NULL, which MIN ignores.
            incidentsQuery = incidentsQuery
                .Replace("COALESCE(cc.PoliceORI, cc.fireORI, cc.EMSORI) AS 'Agency'",
                    "COALESCE(roo.Department, CONVERT(varchar(50), cc.PoliceORI), CONVERT(varchar(50), cc.fireORI), CONVERT(varchar(50), cc.EMSORI)) AS 'Agency'")
                .Replace("INNER JOIN general.CallType ct WITH(NOLOCK) ON ct.calltypeid = cc.calltypeid",
                    "INNER JOIN general.CallType ct WITH(NOLOCK) ON ct.calltypeid = cc.calltypeid\n" +
                    "                LEFT OUTER JOIN (\n" +
                    "                    SELECT\n" +
                    "                        ORIID,\n" +
                    "                        MIN(NULLIF(LTRIM(RTRIM(Department)), '')) AS Department\n" +
                    "                    FROM readonly.ori WITH(NOLOCK)\n" +
                    "                    GROUP BY ORIID\n" +
                    "                ) roo ON roo.ORIID = inc.ORIID");
        }
        else if (config.UseOriDescription)
        {
            // Same shape as the Department branch, using Abbreviation.
            Logger.Information("UseOriDescription enabled; joining a de-duplicated readonly.ori lookup on inc.ORIID for Abbreviation as Agency");
            includedAgenciesFilter = OriAbbreviationIncludedAgenciesFilter;
            incidentsQuery = incidentsQuery
                .Replace("COALESCE(cc.PoliceORI, cc.fireORI, cc.EMSORI) AS 'Agency'",
                    "COALESCE(roo.Abbreviation, CONVERT(varchar(50), cc.PoliceORI), CONVERT(varchar(50), cc.fireORI), CONVERT(varchar(50), cc.EMSORI)) AS 'Agency'")
                .Replace("INNER JOIN general.CallType ct WITH(NOLOCK) ON ct.calltypeid = cc.calltypeid",
                    "INNER JOIN general.CallType ct WITH(NOLOCK) ON ct.calltypeid = cc.calltypeid\n" +
                    "                LEFT OUTER JOIN (\n" +
                    "                    SELECT\n" +
                    "                        ORIID,\n" +
                    "                        MIN(NULLIF(LTRIM(RTRIM(Abbreviation)), '')) AS Abbreviation\n" +
                    "                    FROM readonly.ori WITH(NOLOCK)\n" +
                    "                    GROUP BY ORIID\n" +
                    "                ) roo ON roo.ORIID = inc.ORIID");
        }
        else if (config.UseAgencyDescriptionFn)
        {
            // The optional database name is wrapped in brackets with any ] doubled, so "AgencyDb"
            // produces [AgencyDb].[integration].[CallORI_2_ORIDepartament]. The function is
            // applied to each ORI code before COALESCE, and the agency filter keeps working on the
            // raw codes.
            var dbPrefix = config.AgencyFnDbPrefix != null ? $"[{config.AgencyFnDbPrefix.Replace("]", "]]")}]." : "";
            var dbFuncName = $"{dbPrefix}[integration].[CallORI_2_ORIDepartament]";
            Logger.Information("Agency description lookup enabled; applying {Fn} to ORI fields", dbFuncName);
            incidentsQuery = incidentsQuery.Replace(
                "COALESCE(cc.PoliceORI, cc.fireORI, cc.EMSORI) AS 'Agency'",
                $"COALESCE({dbFuncName}(cc.PoliceORI), {dbFuncName}(cc.fireORI), {dbFuncName}(cc.EMSORI)) AS 'Agency'");
        }

        // Needed only when the call-driven rewrite and a readonly.ori join are both present; it
        // must run after the ORI branch that creates the join anchor, or ApplyCallLevelOriLookup
        // throws.
        if (config.IncludeCallsWithoutIncident && (config.UseOriDepartment || config.UseOriDescription))
        {
            incidentsQuery = ApplyCallLevelOriLookup(incidentsQuery);
        }

        // Selects the raw user ID as text, which QueryUsers and LoginIdOrRaw turn into a login ID
        // after the query. For calls without an incident row inc.UserID is NULL, leaving
        // CallTakerId for the call log to fill.
        if (config.UseIncidentUserIdAsCallTakerId)
        {
            Logger.Information("UseIncidentUserIdAsCallTakerId enabled; selecting raw inc.UserID for C# LoginID lookup");
            incidentsQuery = incidentsQuery.Replace(
                "NULL AS 'CallTakerId',",
                "CONVERT(varchar(100), inc.UserID) AS 'CallTakerId',");
        }

        // Appended after all replacements, at the end of the WHERE clause; @IncludedAgencies is
        // bound only when this filter is present.
        if (!config.IgnoreIncludedAgencies)
            incidentsQuery += includedAgenciesFilter;

        List<IdiosyncraticIncident> rawIncidents;
        if (config.QueryIntervals != null)
        {
            // Each interval is bounded inclusively on both ends. If adjacent intervals share an
            // endpoint, a call closed exactly then is returned twice and removed by the SysId
            // de-duplication below.
            var fixedQuery = incidentsQuery.Replace("cc.ClosedDatetime >= @LastTime",
                "cc.ClosedDatetime >= @TimeBegin AND cc.ClosedDatetime <= @TimeEnd");
            var allRaw = new List<IdiosyncraticIncident>();

            foreach (var (intervalBegin, intervalEnd) in config.QueryIntervals)
            {
                Logger.Verbose("Querying interval {Begin} to {End}", intervalBegin, intervalEnd);
                var parameters = new DynamicParameters();
                // Bounds are passed as UtcDateTime values, so ClosedDatetime is compared against
                // UTC wall-clock times.
                parameters.Add("TimeBegin", intervalBegin.UtcDateTime);
                parameters.Add("TimeEnd", intervalEnd.UtcDateTime);
                if (!config.IgnoreIncludedAgencies)
                    parameters.Add("IncludedAgencies", config.IncludedAgencies);
                if (beatAreaEnabled)
                    parameters.Add("BeatAreaTypeId", config.BeatAreaTypeId);

                var intervalRaw = await LoggedQuery<IdiosyncraticIncident>(connection, fixedQuery, parameters, config.CommandTimeout);
                allRaw.AddRange(intervalRaw);
            }

            rawIncidents = allRaw;
        }
        else
        {
            var parameters = new DynamicParameters();
            // This branch runs only in look-back mode, where DoWork always sets LastTime.
            parameters.Add("LastTime", config.LastTime);
            if (!config.IgnoreIncludedAgencies)
                parameters.Add("IncludedAgencies", config.IncludedAgencies);
            if (beatAreaEnabled)
                parameters.Add("BeatAreaTypeId", config.BeatAreaTypeId);

            rawIncidents = (await LoggedQuery<IdiosyncraticIncident>(connection, incidentsQuery, parameters, config.CommandTimeout)).ToList();
        }

        // Keeps the first row per SysId, in the order the database returned them, and drops the
        // null-SysId group that GroupBy keeps. Example: rows A, A, B and null give A and B, and
        // droppedCount is 2.
        var incidents = rawIncidents
            .GroupBy(i => i.SysId!)
            .Where(g => g.Key != null)
            .Select(g => g.First())
            .ToList();

        var droppedCount = rawIncidents.Count - incidents.Count;
        if (droppedCount > 0)
        {
            Logger.Warning("Dropped {Dropped} raw incidents with null SysId or duplicates (raw={Raw}, final={Final})", droppedCount, rawIncidents.Count, incidents.Count);
        }

        Logger.Verbose("After de-duplicating and removing null SysIds, have {Count} incidents", incidents.Count);

        Logger.Verbose("{WithType}/{Total} incidents have InitialIncidentType populated",
            incidents.Count(i => i.InitialIncidentType != null), incidents.Count);

        if (beatAreaEnabled)
        {
            var populated = incidents.Count(i => i.ResponseArea != null);
            if (populated == 0 && incidents.Count > 0)
                Logger.Warning("0/{Total} incidents have ResponseArea populated; Beat/Zone pull is enabled with AreaTypeID {AreaTypeId} but resolved nothing", incidents.Count, config.BeatAreaTypeId);
            else
                Logger.Verbose("{WithArea}/{Total} incidents have ResponseArea populated", populated, incidents.Count);
        }

        if (!incidents.Any())
            return Enumerable.Empty<CADIncidentRecord>();

        // One ID list is reused by every enrichment query.
        var idsParam = new { Ids = incidents.Select(x => x.SysId!).ToList() };

        // Runs before the call-log step, so a taker resolved from the incident wins;
        // ApplyCallLogRecords only fills a CallTakerId that is still null.
        if (config.UseIncidentUserIdAsCallTakerId)
        {
            var usersById = await QueryUsers(incidents.Where(i => i.CallTakerId != null).Select(i => i.CallTakerId!), connection, config.CommandTimeout);
            foreach (var incident in incidents)
                incident.CallTakerId = LoginIdOrRaw(incident.CallTakerId, usersById);
        }

        // IncidentDate, the call creation time, sizes the CallLog window; rows without it are left
        // out, and when none have it the CallLog step is skipped.
        var incidentTimes = incidents.Where(x => x.IncidentDate != null).Select(x => x.IncidentDate!.Value).ToList();

        if (incidentTimes.Any())
        {
            var (logRelevanceBegin, logRelevanceEnd) = CallLogRelevanceWindow(incidentTimes);

            // CallLog is searched by time and ActionID rather than by call ID; rows for other
            // calls are discarded in ApplyCallLogRecords.
            var callLogRecords = await QueryCallLogRecords(
                logRelevanceBegin,
                logRelevanceEnd,
                config.ActionId,
                connection,
                config.CommandTimeout);

            Logger.Verbose("Retrieved {Count} CallLog records for time range {Begin} to {End}",
                callLogRecords.Count, logRelevanceBegin, logRelevanceEnd);

            // User IDs from the log become login IDs and full names for the call-taker fields.
            var logUsersById = await QueryUsers(callLogRecords.Where(r => r.LogUser != null).Select(r => r.LogUser!).Distinct(), connection, config.CommandTimeout);
            ApplyCallLogRecords(callLogRecords, incidents, logUsersById);
        }
        else
        {
            Logger.Verbose("No incident times available; skipping CallLog query");
        }

        // Starts empty, so a failed query uploads incidents without responders instead of failing
        // the run.
        IEnumerable<CADIncidentResponder> responders = Enumerable.Empty<CADIncidentResponder>();
        try
        {
            var queriedResponders = await QueryByIdChunks<CADIncidentResponder>(connection, RespondersQuery, "Ids", idsParam.Ids, config.CommandTimeout);
            // DispatchedBy user IDs become login IDs where general.Users has one; others keep the
            // trimmed raw value.
            var responderUsersById = await QueryUsers(queriedResponders.Where(r => r.DispatchedBy != null).Select(r => r.DispatchedBy!), connection, config.CommandTimeout);
            foreach (var responder in queriedResponders)
                responder.DispatchedBy = LoginIdOrRaw(responder.DispatchedBy, responderUsersById);
            responders = queriedResponders;
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Failed to query responders for {Count} incidents; upload will proceed without responder data", incidents.Count);
        }

        IEnumerable<CADIncidentRecordNote> notes = Enumerable.Empty<CADIncidentRecordNote>();
        try
        {
            var queriedNotes = await QueryByIdChunks<CADIncidentRecordNote>(connection, NotesQuery, "Ids", idsParam.Ids, config.CommandTimeout);
            // NoteBy becomes a full name only with this toggle on; otherwise the raw EnteredUser
            // stays.
            if (config.UseNameForNoteBy)
            {
                var noteUsersById = await QueryUsers(queriedNotes.Where(n => n.NoteBy != null).Select(n => n.NoteBy!), connection, config.CommandTimeout);
                foreach (var note in queriedNotes)
                    note.NoteBy = FullNameOrRaw(note.NoteBy, noteUsersById);
            }
            notes = queriedNotes;
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Failed to query notes for {Count} incidents; upload will proceed without note data", incidents.Count);
        }

        // Stays null when the toggle is off or the query fails; BuildIncidentsFromIdiosyncratic
        // then leaves AdditionalContext alone.
        IEnumerable<Alert>? alerts = null;
        if (config.IncludePremiseAlerts)
        {
            try
            {
                var queriedAlerts = await QueryByIdChunks<Alert>(connection, PremiseAlertsQuery, "Ids", idsParam.Ids, config.CommandTimeout);
                var alertUsersById = await QueryUsers(queriedAlerts.Where(a => a.LoginId != null).Select(a => a.LoginId!), connection, config.CommandTimeout);
                foreach (var alert in queriedAlerts)
                    alert.LoginId = LoginIdOrRaw(alert.LoginId, alertUsersById);
                alerts = queriedAlerts;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to query premise alerts; continuing without alert data");
            }
        }

        // QueryActions logs its own errors and returns an empty list, so extra timestamps never
        // fail the run.
        List<ActionLogEntry>? actions = config.IncludeExtraTimes
            ? await QueryActions(connection, idsParam.Ids, config.CommandTimeout)
            : null;

        if (config.IncludeInitialLocation)
        {
            // Reads ActionID 16 rows whose description starts "Call Location Changed from" and
            // keeps the text after the first " to ", up to the end. Example: "Call Location
            // Changed from X to Y" yields "Y"; a description without " to " yields NULL.
            const string initialLocationQuery = """
                SELECT
                    cl.CallID AS 'SysId',
                    CASE
                        WHEN CHARINDEX(' to ', cl.Description) > 0
                        THEN SUBSTRING(cl.Description, CHARINDEX(' to ', cl.Description) + 4, LEN(cl.Description))
                        ELSE NULL
                    END AS 'InitialLocation',
                    cl.LogDateTime
                FROM Call.CallLog cl WITH(NOLOCK)
                WHERE cl.CallID IN @Ids
                    AND cl.ActionID = 16
                    AND cl.Description LIKE 'Call Location Changed from %'
                """;
            try
            {
                // Dapper fills the value tuple by column position: call ID, extracted location,
                // log time.
                var locationChangeRecords = await QueryByIdChunks<(string CallID, string InitialLocation, DateTime? LogDateTime)>(connection, initialLocationQuery, "Ids", idsParam.Ids, config.CommandTimeout);
                // The earliest row per call wins; a null LogDateTime sorts before every real time.
                var firstLocationByCallId = locationChangeRecords
                    .GroupBy(r => r.CallID)
                    .ToDictionary(g => g.Key, g => g.OrderBy(r => r.LogDateTime).First().InitialLocation);
                var appliedCount = 0;
                foreach (var incident in incidents)
                {
                    // Set only when it differs from the current Location, so an unchanged address
                    // is not reported twice.
                    if (incident.SysId != null && firstLocationByCallId.TryGetValue(incident.SysId, out var initialLoc) && initialLoc != incident.Location)
                    {
                        incident.InitialLocation = initialLoc;
                        appliedCount++;
                    }
                }
                Logger.Verbose("{Applied}/{Total} incidents have InitialLocation populated", appliedCount, incidents.Count);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to query initial location data; upload will proceed without it");
            }
        }

        return BuildIncidentsFromIdiosyncratic(config, incidents, responders, notes, alerts, actions);
    }

    // The input must not be empty, since Max and Min throw on an empty sequence; the caller checks
    // first. Example: times 10:00 and 12:00 give 10:00 to 12:15. If the earliest time lies 40 days
    // before the latest, begin becomes 30 days before that 12:15 end.
    internal static (DateTime Begin, DateTime End) CallLogRelevanceWindow(IEnumerable<DateTime> incidentTimes)
    {
        var times = incidentTimes.ToList();
        var end = times.Max().Add(CallLogAssignmentLagPadding);
        var earliestAllowed = end.AddDays(-30);
        var begin = times.Min() < earliestAllowed ? earliestAllowed : times.Min();
        return (begin, end);
    }

    // Four checks run in order: the Area columns, a Beat column on call.call, its type, and at
    // least one area row of the configured type. The first failing check logs why and returns
    // false, as does any database error. Nothing is cached, so every run repeats the checks.
    private async Task<bool> QueryBeatAreaEnabled(IDbConnection connection, int beatAreaTypeId, int? commandTimeout = null)
    {
        try
        {
            var areaColumns = (await LoggedQuery<string>(
                connection,
                BeatAreaColumnsQuery,
                new { ColumnNames = RequiredBeatAreaColumns },
                commandTimeout)).ToHashSet(StringComparer.OrdinalIgnoreCase);

            if (!RequiredBeatAreaColumns.All(areaColumns.Contains))
            {
                Logger.Warning("Beat/Zone ResponseArea pull disabled; geography.Area does not expose required columns {RequiredColumns}", RequiredBeatAreaColumns);
                return false;
            }

            var beatColumns = (await LoggedQuery<string>(connection, CallBeatColumnQuery, null, commandTimeout)).ToList();
            if (beatColumns.Count == 0)
            {
                Logger.Warning("Beat/Zone ResponseArea pull disabled; call.call does not expose a Beat column");
                return false;
            }
            // Only the first type is checked; a schema, table and column name identify one column,
            // so at most one row comes back.
            var beatColumnDataType = beatColumns[0];
            if (!AllowedBeatColumnDataTypes.Contains(beatColumnDataType, StringComparer.OrdinalIgnoreCase))
            {
                Logger.Warning("Beat/Zone ResponseArea pull disabled; call.call.Beat has data type {ActualType}, expected one of {AllowedTypes}", beatColumnDataType, AllowedBeatColumnDataTypes);
                return false;
            }

            var rows = (await LoggedQuery<int>(connection, BeatAreaRowProbeQuery, new { BeatAreaTypeId = beatAreaTypeId }, commandTimeout)).ToList();
            if (rows.Count == 0)
            {
                Logger.Warning("Beat/Zone ResponseArea pull disabled; geography.Area has no rows with AreaTypeID {AreaTypeId} — check the beat_area_type_id connector variable", beatAreaTypeId);
                return false;
            }

            return true;
        }
        catch (Exception ex)
        {
            Logger.Warning(ex, "Failed to validate Beat/Zone schema; Beat/Zone ResponseArea pull is disabled for this run");
            return false;
        }
    }

    // A column check is followed by a TOP 0 read, which returns no rows but still fails if this
    // login cannot read the table. Either failure turns the feature off for this run only.
    private async Task<bool> QueryClassOfServiceEnabled(IDbConnection connection, int? commandTimeout = null)
    {
        try
        {
            var e911Columns = (await LoggedQuery<string>(
                connection,
                E911ItemColumnsQuery,
                new { ColumnNames = RequiredE911ItemColumns },
                commandTimeout)).ToHashSet(StringComparer.OrdinalIgnoreCase);

            if (!RequiredE911ItemColumns.All(e911Columns.Contains))
            {
                Logger.Warning("ClassOfService CallSource pull disabled; e911.E911Item does not expose required columns {RequiredColumns}", RequiredE911ItemColumns);
                return false;
            }

            await connection.QueryAsync<int>("SELECT TOP 0 1 FROM e911.E911Item WITH(NOLOCK)", commandTimeout: commandTimeout);

            return true;
        }
        catch (Exception ex)
        {
            Logger.Warning(ex, "Failed to validate e911.E911Item schema; ClassOfService CallSource pull is disabled for this run");
            return false;
        }
    }

    private async Task<bool> QueryLocationNameEnabled(IDbConnection connection, int? commandTimeout = null)
    {
        // For a SqlConnection the key is server and database, e.g. "srv|cad"; otherwise it is the
        // database name alone. A cached true skips the query.
        var cacheKey = connection is SqlConnection sqlConn
            ? $"{sqlConn.DataSource}|{sqlConn.Database}"
            : connection.Database ?? "";
        if (LocationNameSchemaCache.TryGetValue(cacheKey, out var cachedResult))
            return cachedResult;

        try
        {
            var callColumns = (await LoggedQuery<string>(
                connection,
                CallColumnsQuery,
                new { ColumnNames = RequiredLocationNameColumns },
                commandTimeout)).ToHashSet(StringComparer.OrdinalIgnoreCase);

            if (!RequiredLocationNameColumns.All(callColumns.Contains))
            {
                Logger.Warning("LocationName pull disabled; call.call does not expose required columns {RequiredColumns}", RequiredLocationNameColumns);
                return false;
            }

            LocationNameSchemaCache[cacheKey] = true;
            return true;
        }
        catch (Exception ex)
        {
            Logger.Warning(ex, "Failed to validate call.call LocationName schema; LocationName pull is disabled for this run");
            return false;
        }
    }

    // Each anchor must occur exactly once, so the rewrite can neither silently miss nor hit twice.
    // The FROM table and the call join are swapped, then GwIsIncidentlessCall is inserted after
    // IncidentNumber. With the toggle off the query comes back unchanged.
    internal static string ApplyCallsWithoutIncident(string query, bool includeCallsWithoutIncident, bool selectCallNumber)
    {
        if (!includeCallsWithoutIncident)
            return query;

        if (CountOccurrences(query, IncidentDrivenFromAnchor) != 1
            || CountOccurrences(query, IncidentDrivenCallJoinAnchor) != 1
            || CountOccurrences(query, CallNumberSelectAnchor) != 1)
        {
            throw new InvalidOperationException("The incidents query no longer matches the anchors for including calls without an incident record");
        }

        var transformed = query
            .Replace(IncidentDrivenFromAnchor, CallDrivenFromSource)
            .Replace(IncidentDrivenCallJoinAnchor, CallDrivenIncidentJoin)
            .Replace(CallNumberSelectAnchor, "inc.IncidentNumber,\n    " + IncidentlessCallSelectExpression);
        // The anchor still exists after the first insert, so this second Replace puts GwCallNumber
        // directly after it, giving the order IncidentNumber, GwCallNumber, GwIsIncidentlessCall.
        if (selectCallNumber)
            transformed = transformed.Replace(CallNumberSelectAnchor, "inc.IncidentNumber,\n    " + CallNumberSelectExpression);
        return transformed;
    }

    internal static string ApplyCallLevelOriLookup(string query)
    {
        // Throws when the readonly.ori join is absent or duplicated, which is what happens if this
        // runs before the Department or Abbreviation replacement.
        if (CountOccurrences(query, RooIncidentOriJoinAnchor) != 1)
        {
            throw new InvalidOperationException("The incidents query no longer matches the readonly.ori join anchor for calls without an incident record");
        }

        // Incidentless calls have a NULL inc.ORIID, so fall back to the call's ORI code.
        return query.Replace(
            RooIncidentOriJoinAnchor,
            RooCallLevelOriJoin);
    }

    // Counts non-overlapping ordinal matches, resuming after each one. Example: "aaaa" contains
    // "aa" twice.
    private static int CountOccurrences(string text, string value)
    {
        var count = 0;
        var index = text.IndexOf(value, StringComparison.Ordinal);
        while (index >= 0)
        {
            count++;
            index = text.IndexOf(value, index + value.Length, StringComparison.Ordinal);
        }

        return count;
    }

    // No rows means no column, which gives false; otherwise the first type is compared ignoring
    // case, so "VARCHAR" passes and "uniqueidentifier" fails.
    internal static bool CallNumberColumnUsable(IReadOnlyList<string> dataTypes)
        => dataTypes.Count > 0 &&
           AllowedCallNumberColumnDataTypes.Contains(dataTypes[0], StringComparer.OrdinalIgnoreCase);

    // Caches only a positive answer. There is no try block, so a database error propagates, and
    // with the toggle on the run ends with its previous state.
    internal async Task<bool> QueryCallNumberEnabled(IDbConnection connection, int? commandTimeout = null)
    {
        var cacheKey = connection is SqlConnection sqlConn
            ? $"{sqlConn.DataSource}|{sqlConn.Database}"
            : connection.Database ?? "";
        if (CallNumberSchemaCache.TryGetValue(cacheKey, out var cachedResult))
            return cachedResult;

        var columnTypes = (await LoggedQuery<string>(connection, CallNumberColumnTypeQuery, null, commandTimeout)).ToList();
        if (!CallNumberColumnUsable(columnTypes))
        {
            if (columnTypes.Count == 0)
                Logger.Warning("Call number pull disabled; call.call does not expose a callnumber column. Calls without an incident number use CALL-<CallID>");
            else
                Logger.Warning("Call number pull disabled; call.call.callnumber has data type {ActualType}, expected one of {AllowedTypes}. Calls without an incident number use CALL-<CallID>", columnTypes[0], AllowedCallNumberColumnDataTypes);
            return false;
        }

        CallNumberSchemaCache[cacheKey] = true;
        return true;
    }

    internal async Task<bool> QueryApartmentEnabled(IDbConnection connection, int? commandTimeout = null)
    {
        var cacheKey = connection is SqlConnection sqlConn
            ? $"{sqlConn.DataSource}|{sqlConn.Database}"
            : connection.Database ?? "";
        if (ApartmentSchemaCache.TryGetValue(cacheKey, out var cachedResult))
            return cachedResult;

        // Name and type are filtered in one query, so a single membership check covers both.
        var addressColumns = (await LoggedQuery<string>(
            connection,
            AddressColumnsQuery,
            new { ColumnNames = RequiredApartmentColumns, DataTypes = AllowedApartmentColumnDataTypes },
            commandTimeout)).ToHashSet(StringComparer.OrdinalIgnoreCase);

        if (!RequiredApartmentColumns.All(addressColumns.Contains))
        {
            Logger.Warning("Apartment pull disabled; geography.Address does not expose required columns {RequiredColumns} as {AllowedDataTypes}",
                RequiredApartmentColumns, AllowedApartmentColumnDataTypes);
            return false;
        }

        ApartmentSchemaCache[cacheKey] = true;
        return true;
    }

    // Dapper fills this by column name from QueryCallLogRecords; CallPosition comes from the
    // MachineID alias.
    private class CallLogRecord
    {
        public string? CallID { get; set; }
        public string? LogUser { get; set; }
        public DateTime? LogDateTime { get; set; }
        public string? CallPosition { get; set; }
    }

    // Returns every row with the configured ActionID logged inside the inclusive BETWEEN range,
    // for any call. On failure it returns an empty list, so only the call-taker data is lost.
    private async Task<List<CallLogRecord>> QueryCallLogRecords(
        DateTime timeBegin,
        DateTime timeEnd,
        string actionId,
        IDbConnection connection,
        int? commandTimeout = null)
    {
        const string query = """
            SELECT
                cl.CallID,
                cl.LogUser,
                cl.LogDateTime,
                cl.MachineID AS 'CallPosition'
            FROM Call.CallLog cl WITH(NOLOCK)
            WHERE cl.ActionID = @ActionId
            AND cl.LogDateTime BETWEEN @TimeBegin AND @TimeEnd
            """;

        try
        {
            var results = await LoggedQuery<CallLogRecord>(connection, query, new { ActionId = actionId, TimeBegin = timeBegin, TimeEnd = timeEnd }, commandTimeout, Serilog.Events.LogEventLevel.Verbose);
            return results.ToList();
        }
        catch (Exception ex)
        {
            Logger.Warning(ex, "Failed to query CallLog for CallPosition/CallTaker data; continuing without it");
            return new List<CallLogRecord>();
        }
    }

    internal static IReadOnlyCollection<string> NumericUserIds(IEnumerable<string> userIds)
        => userIds.Where(userId => int.TryParse(userId, out _)).Distinct().ToList();

    // Numeric IDs are rewritten in canonical int form, so dictionary keys built from general.Users
    // and lookups from source columns agree. Example: " 007 " and "+7" both become "7", while
    // non-numeric text is only trimmed.
    internal static string NormalizeUserIdKey(string rawUserId)
    {
        var trimmed = rawUserId.Trim();
        return int.TryParse(trimmed, out var numericUserId)
            ? numericUserId.ToString()
            : trimmed;
    }

    // Returns an empty dictionary without a query when no numeric IDs remain. Any error, including
    // ToDictionary meeting two rows with the same normalized key, also yields an empty dictionary,
    // and callers then fall back to raw values.
    private async Task<Dictionary<string, (string? LoginId, string? FullName)>> QueryUsers(
        IEnumerable<string> userIds,
        IDbConnection connection,
        int? commandTimeout = null)
    {
        var uniqueUserIds = NumericUserIds(userIds);

        if (!uniqueUserIds.Any())
            return new Dictionary<string, (string?, string?)>();

        const string query = """
            SELECT
                UserID,
                LoginID,
                CONCAT(FirstName, ' ', LastName) AS 'FullName'
            FROM general.Users WITH(NOLOCK)
            WHERE UserID IN @UserIds
            """;

        try
        {
            var results = await LoggedQuery<(string UserID, string? LoginID, string? FullName)>(
                connection, query, new { UserIds = uniqueUserIds }, commandTimeout, Serilog.Events.LogEventLevel.Verbose);
            return results.ToDictionary(u => NormalizeUserIdKey(u.UserID), u => (u.LoginID, u.FullName));
        }
        catch (Exception ex)
        {
            Logger.Warning(ex, "Failed to query user details from general.Users; affected display values fall back to the raw source value");
            return new Dictionary<string, (string?, string?)>();
        }
    }

    // Only a null number triggers the fallback. Example: with the toggle on, a null number and
    // SysId "881" give "TR-881"; an empty string is returned as it is.
    internal static string? ResolveDisplayNumber(string? incidentNumber, string? sysId, bool trainingCadNullIncident)
    {
        if (trainingCadNullIncident && incidentNumber == null)
            return sysId == null ? null : $"TR-{sysId}";
        return incidentNumber;
    }

    // Rows without an incident ignore the training toggle and use the first usable value: a
    // non-blank incident number, the trimmed call number, then CALL-SysId, otherwise null.
    // Example: a call number of " C17 " gives "C17", and no call number with SysId "881" gives
    // "CALL-881".
    internal static string? ResolveDisplayNumber(string? incidentNumber, string? sysId, bool trainingCadNullIncident, string? callNumber, bool isIncidentlessCall)
    {
        if (!isIncidentlessCall)
            return ResolveDisplayNumber(incidentNumber, sysId, trainingCadNullIncident);

        // A call that has an incident record uses the incident number verbatim; only incidentless calls
        // (the gated include-calls-without-incident query) reach the CALL-<CallID> fallback.
        if (!string.IsNullOrWhiteSpace(incidentNumber))
            return incidentNumber;
        if (!string.IsNullOrWhiteSpace(callNumber))
            return callNumber.Trim();
        if (!string.IsNullOrWhiteSpace(sysId))
            return $"CALL-{sysId}";
        return null;
    }

    // Null or blank input comes back unchanged, so null can escape despite the non-null return
    // type. Otherwise the value is looked up under its normalized key, and a blank or absent login
    // keeps the trimmed raw value. Example: " 42 " with users {"42": ("disp1", …)} gives "disp1".
    internal static string LoginIdOrRaw(string? rawUserId, IReadOnlyDictionary<string, (string? LoginID, string? FullName)> users)
    {
        if (string.IsNullOrWhiteSpace(rawUserId))
            return rawUserId!;
        var trimmed = rawUserId.Trim();
        return users.TryGetValue(NormalizeUserIdKey(trimmed), out var user) && !string.IsNullOrWhiteSpace(user.LoginID)
            ? user.LoginID!
            : trimmed;
    }

    // FullName comes from SQL CONCAT, which treats NULL as empty, so a user with neither name
    // yields " "; IsNullOrWhiteSpace rejects that and the trimmed raw ID is kept.
    internal static string FullNameOrRaw(string? rawUserId, IReadOnlyDictionary<string, (string? LoginID, string? FullName)> users)
    {
        if (string.IsNullOrWhiteSpace(rawUserId))
            return rawUserId!;
        var trimmed = rawUserId.Trim();
        return users.TryGetValue(NormalizeUserIdKey(trimmed), out var user) && !string.IsNullOrWhiteSpace(user.FullName)
            ? user.FullName!.Trim()
            : trimmed;
    }

    // A blank log user gives (null, null), which tells ApplyCallLogRecords there is no taker. An
    // unknown user gives the trimmed ID twice, and for a known user each part falls back to the
    // trimmed ID on its own.
    internal static (string? LoginId, string? FullName) CallLogUserDisplayValues(
        string? logUser,
        IReadOnlyDictionary<string, (string? LoginID, string? FullName)> users)
    {
        if (string.IsNullOrWhiteSpace(logUser))
            return (null, null);

        var trimmedUserId = logUser.Trim();
        return users.TryGetValue(NormalizeUserIdKey(trimmedUserId), out var user)
            ? (
                string.IsNullOrWhiteSpace(user.LoginID) ? trimmedUserId : user.LoginID,
                string.IsNullOrWhiteSpace(user.FullName) ? trimmedUserId : user.FullName!.Trim())
            : (trimmedUserId, trimmedUserId);
    }

    // Uses the earliest log record per uploaded call, with null times first. It always overwrites
    // CallPosition and fills the taker fields only where they are still null.
    private void ApplyCallLogRecords(
        IEnumerable<CallLogRecord> callLogRecords,
        IEnumerable<IdiosyncraticIncident> incidents,
        Dictionary<string, (string? LoginId, string? FullName)> users)
    {
        // Nothing to match when either side is empty.
        if (!callLogRecords.Any() || !incidents.Any())
            return;

        var incidentCallIds = incidents
            .Where(i => i.SysId != null)
            .Select(i => i.SysId!)
            .ToHashSet();

        // Records for calls outside this upload are discarded before grouping.
        var recordsByCallId = callLogRecords
            .Where(r => r.CallID != null && incidentCallIds.Contains(r.CallID))
            .GroupBy(r => r.CallID!)
            .ToDictionary(g => g.Key, g => g.OrderBy(r => r.LogDateTime).First());

        var appliedCount = 0;
        foreach (var incident in incidents)
        {
            if (incident.SysId == null || !recordsByCallId.TryGetValue(incident.SysId, out var record))
                continue;

            // Overwritten whenever a record exists, even with a null MachineID.
            incident.CallPosition = record.CallPosition;
            var (loginId, fullName) = CallLogUserDisplayValues(record.LogUser, users);
            if (loginId != null)
            {
                // ??= keeps a taker already resolved from inc.UserID; the name is filled only
                // alongside a non-null login.
                incident.CallTakerId ??= loginId;
                incident.CallTakerName ??= fullName;
            }
            appliedCount++;
        }

        Logger.Verbose("Applied CallPosition/CallTaker data to {Count} incidents", appliedCount);
    }

    // The procedure is called with @LastTime and @ActionId and must return incidents, responders
    // and notes as three result sets, in that order. No alerts, actions, user lookups or initial
    // locations are added, and LocationName and Apartment are dropped later. Errors are logged and
    // rethrown to DoWork.
    private async Task<IEnumerable<CADIncidentRecord>> IncidentsViaStoredProcedure(Config config, IDbConnection connection, string procedure)
    {
        DateTime lastTime;
        if (config.QueryIntervals != null)
        {
            // In fixed mode only the first interval's start is used; its end and any further
            // intervals are ignored.
            lastTime = config.QueryIntervals[0].Item1.UtcDateTime;
            Logger.Warning("Stored procedures do not support a fixed time interval end bound; time_end is ignored and incidents since {Begin} will be queried", config.QueryIntervals[0].Item1);
            if (config.QueryIntervals.Count > 1)
                Logger.Warning("Stored procedures do not support interval splitting; only the first interval ({Begin} to {End}) will be queried", config.QueryIntervals[0].Item1, config.QueryIntervals[0].Item2);
        }
        else
        {
            lastTime = config.LastTime!.Value;
        }
        if (config.IncludeCallsWithoutIncident)
            Logger.Warning("Include calls without incident is enabled but a stored procedure is configured; the toggle applies to the built-in query only and has no effect");
        // The anonymous object's property names become the procedure's parameter names, so the
        // procedure must accept exactly @LastTime and @ActionId.
        var parameters = new { LastTime = lastTime, ActionId = config.ActionId };

        Logger.Verbose("Querying the database using stored procedure {ProcedureName} with {@Parameters}", procedure, parameters);

        try
        {
            // Each Read is buffered, so the Count() calls in the logs enumerate in-memory lists,
            // and the reader can move on to the next result set.
            using var gridReader = await connection.QueryMultipleAsync(procedure, parameters, commandType: CommandType.StoredProcedure, commandTimeout: config.CommandTimeout);
            var incidents = gridReader.Read<IdiosyncraticIncident>(buffered: true);
            Logger.Verbose("Stored procedure returned {Count} incidents", incidents.Count());
            var responders = gridReader.Read<CADIncidentResponder>(buffered: true);
            Logger.Verbose("Stored procedure returned {Count} responders", responders.Count());
            var notes = gridReader.Read<CADIncidentRecordNote>(buffered: true);
            Logger.Verbose("Stored procedure returned {Count} notes", notes.Count());

            return BuildIncidentsFromIdiosyncratic(config, incidents, responders, notes, null, null);
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Failed to execute stored procedure");
            throw;
        }
    }

    // Returns every CallLog row for the given calls, whatever its ActionID; the builder picks
    // actions 16, 19 and 35 from them. On failure it returns an empty list.
    private async Task<List<ActionLogEntry>> QueryActions(IDbConnection connection, IEnumerable<string> sysIds, int? commandTimeout = null)
    {
        const string query = """
            SELECT
                LogID AS 'Id',
                CallID AS 'SysId',
                ActionID AS 'ActionId',
                Description AS 'Description',
                LogUser AS 'User',
                LogDatetime AS 'LogTime'
            FROM
                Call.CallLog WITH(NOLOCK)
            WHERE
                CallID IN @SysIds
            """;
        var results = new List<ActionLogEntry>();
        try
        {
            results = await QueryByIdChunks<ActionLogEntry>(connection, query, "SysIds", sysIds, commandTimeout);
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Failed to query action log entries; continuing without extra timestamps");
        }
        return results;
    }

    // Built once in DoWork and read by both query paths and the builder; exactly one of LastTime
    // and QueryIntervals is set.
    internal class Config
    {
        public required string ActionId { get; set; }
        public required bool UseAgencyDescriptionFn { get; set; }
        public required string? AgencyFnDbPrefix { get; set; }
        public required int? BeatAreaTypeId { get; set; }
        public required bool UseOriDescription { get; set; }
        public required bool UseOriDepartment { get; set; }
        public required bool AppendORIID { get; set; }
        public required DateTime? LastTime { get; set; }
        /// <summary>When set, overrides LastTime with explicit fixed intervals.</summary>
        public required List<(DateTimeOffset Begin, DateTimeOffset End)>? QueryIntervals { get; set; }
        public required bool IgnoreIncludedAgencies { get; set; }
        /// <summary>
        /// Empty when IgnoreIncludedAgencies is true.
        /// </summary>
        public required IEnumerable<string> IncludedAgencies { get; set; }
        public required bool IncludeExtraTimes { get; set; }
        public required bool IncludeNatureOfCall { get; set; }
        /// <summary>Where to write the Nature of Call value: note, additional_context, or both</summary>
        public required string NatureLineDestination { get; set; }
        public required bool IncludePremiseAlerts { get; set; }
        public required bool UseNameForNoteBy { get; set; }
        public required bool UseIncidentUserIdAsCallTakerId { get; set; }
        public required bool IncludeInitialLocation { get; set; }
        public required bool UseClassOfServiceAsCallSource { get; set; }
        public required string? StoredProcedure { get; set; }
        public required int? CommandTimeout { get; set; }
        /// <summary>When true, a null IncidentNumber falls back to TR-&lt;CallID&gt; rather than an empty string.</summary>
        public required bool TrainingCadNullIncident { get; set; }
        /// <summary>When true, the incident `Type` shows the initial type (call.Incident.vsIncidentType) instead
        /// of the final type (call.call.CallTypeID).</summary>
        public required bool UseInitialIncidentType { get; set; }
        /// <summary>When true, the built-in query reads closed calls directly from call.call and left-joins call.Incident,
        /// emitting closed calls without an incident record. Calls with no call type are still excluded. The toggle has
        /// no effect on the stored procedure path.</summary>
        public required bool IncludeCallsWithoutIncident { get; set; }
    }

    // Dapper target for the incident result set: columns map by alias, and properties with no
    // matching column keep their defaults. The built-in query never selects CaseNumber,
    // CallPickupTime, CallHangupTime, DispatchQueueAt, AdditionalContext or RadioChannel, so those
    // come only from a stored procedure or from later steps.
    internal class IdiosyncraticIncident
    {
        /// <summary>
        /// The call ID as text; every enrichment query and every lookup dictionary keys on it.
        /// </summary>
        public string? SysId { get; set; }
        public string? CaseNumber { get; set; }
        public string? IncidentType { get; set; }
        public string? InitialIncidentType { get; set; }
        public string? CallerNumber { get; set; }
        public string? CallerName { get; set; }
        public string? Agency { get; set; }
        public string? AgencyType { get; set; }
        public DateTime? IncidentDate { get; set; }
        public string? Disposition { get; set; }
        public string? Location { get; set; }
        public string? LocationName { get; set; }
        public string? Apartment { get; set; }
        public string? InitialLocation { get; set; }
        public string? Priority { get; set; }
        public string? Latitude { get; set; }
        public string? Longitude { get; set; }
        public string? CallPosition { get; set; }
        public string? CallTakerId { get; set; }
        public string? CallTakerName { get; set; }
        public string? CallSource { get; set; }
        public DateTime? CallReceivedTime { get; set; }
        public DateTime? CallPickupTime { get; set; }
        public DateTime? CallHangupTime { get; set; }
        public DateTime? ClosedAt { get; set; }
        public DateTime? DispatchQueueAt { get; set; }
        public string? AdditionalContext { get; set; }
        public string? ResponseArea { get; set; }
        public string? RadioChannel { get; set; }
        public string? ORIID { get; set; }
        public string? IncidentNumber { get; set; }
        // Nature of Call value, written to a note and/or the additional context when enabled.
        public string? NatureOfCall { get; set; }
        /// <summary>
        /// callnumber from call.call, selected only when include_calls_without_incident is enabled and call.call.callnumber
        /// has a usable type. Incidentless calls can otherwise return a NULL IncidentNumber.
        /// </summary>
        public string? GwCallNumber { get; set; }
        /// <summary>True when the call has no call.Incident row (gated include-calls-without-incident path only).</summary>
        public bool GwIsIncidentlessCall { get; set; }
        public List<CADIncidentRecordNote> Notes { get; } = new();
        public List<CADIncidentResponder> Responders { get; } = new();
    }

    // Filled from PremiseAlertsQuery; LoginId starts as the raw LogUser and is mapped to a login
    // ID before the builder compares it with CallTakerId.
    internal class Alert
    {
        public string? IncidentId { get; set; }
        public string? LoginId { get; set; }
        public DateTime? Time { get; set; }
    }

    // One CallLog row from QueryActions; ActionId is text, so the builder compares it with "16",
    // "19" and "35".
    internal class ActionLogEntry
    {
        public string? Id { get; set; }
        public string? SysId { get; set; }
        public string? ActionId { get; set; }
        public string? Description { get; set; }
        public string? User { get; set; }
        public DateTime? LogTime { get; set; }
    }

    // Maps each raw row to a CADIncidentRecord with its display number and keeps the first record
    // per non-null SysId, which is the only de-duplication stored-procedure rows get. It then
    // applies the incident-type preference, attaches responders and notes by IncidentId, and
    // dropping those that match no incident. Finally it rewrites AdditionalContext from alerts and
    // adds action notes and DispatchQueueAt.
    internal IEnumerable<CADIncidentRecord> BuildIncidentsFromIdiosyncratic(
        Config config,
        IEnumerable<IdiosyncraticIncident> incidents,
        IEnumerable<CADIncidentResponder> responders,
        IEnumerable<CADIncidentRecordNote> notes,
        IEnumerable<Alert>? alerts,
        IEnumerable<ActionLogEntry>? actions)
    {
        Logger.Verbose("Assembling final CADIncidentRecord's from collected data");

        var locationNameTotal = 0;
        var spLocationNameCount = 0;
        // The counters change inside the Select lambda, which runs only when ToDictionary
        // enumerates it, so they are final by the log below.
        var finalIncidents = incidents.Select(idio =>
        {
            locationNameTotal++;
            if (config.StoredProcedure != null && idio.LocationName != null)
                spLocationNameCount++;

            // The incident-less numbering rule applies only with the toggle on and the built-in
            // query; stored-procedure rows always use the training or verbatim rule.
            var incidentDisplayResult = ResolveDisplayNumber(
                idio.IncidentNumber, idio.SysId, config.TrainingCadNullIncident,
                idio.GwCallNumber,
                config.IncludeCallsWithoutIncident
                    && config.StoredProcedure == null
                    && idio.GwIsIncidentlessCall);

            // Example: display number "C17" and ORIID "5" with AppendORIID give "C17-5"; a null
            // display number gives "" and no suffix.
            var incident = new CADIncidentRecord
            {
                SysId = idio.SysId,
                Number = (config.AppendORIID && idio.ORIID != null && incidentDisplayResult != null)
                    ? $"{incidentDisplayResult}-{idio.ORIID}"
                    : incidentDisplayResult ?? "",
                CaseNumber = idio.CaseNumber,
                IncidentType = idio.IncidentType,
                InitialIncidentType = idio.InitialIncidentType,
                CallerNumber = idio.CallerNumber,
                CallerName = idio.CallerName,
                Agency = idio.Agency,
                AgencyType = idio.AgencyType,
                IncidentDate = idio.IncidentDate,
                Disposition = idio.Disposition,
                Location = idio.Location,
                // LocationName and Apartment apply to the built-in query only.
                LocationName = config.StoredProcedure == null ? idio.LocationName : null,
                Apartment = config.StoredProcedure == null ? idio.Apartment : null,
                InitialLocation = idio.InitialLocation,
                Priority = idio.Priority,
                Latitude = idio.Latitude,
                Longitude = idio.Longitude,
                CallPosition = idio.CallPosition,
                CallTakerId = idio.CallTakerId,
                CallTakerName = idio.CallTakerName,
                CallSource = idio.CallSource,
                CallReceivedTime = idio.CallReceivedTime,
                CallPickupTime = idio.CallPickupTime,
                CallHangupTime = idio.CallHangupTime,
                ClosedAt = idio.ClosedAt,
                DispatchQueueAt = idio.DispatchQueueAt,
                AdditionalContext = idio.AdditionalContext,
                ResponseArea = idio.ResponseArea,
                RadioChannel = idio.RadioChannel
            };

            // The nature line is inserted at position 0, so it stays ahead of the database notes
            // and action notes appended later. An AdditionalContext set here can still be replaced
            // by the alert step.
            if (config.IncludeNatureOfCall && idio.NatureOfCall != null)
            {
                switch (config.NatureLineDestination)
                {
                    case "note":
                        // A new GUID is generated for every build, so the same nature line carries
                        // a different NoteId on each upload; NoteAt is the incident date.
                        incident.Notes.Insert(0, new CADIncidentRecordNote
                        {
                            NoteId = Guid.NewGuid().ToString(),
                            IncidentId = idio.SysId,
                            Note = $"Nature of call: {idio.NatureOfCall}",
                            NoteBy = "SolleVia",
                            NoteAt = idio.IncidentDate
                        });
                        break;
                    case "additional_context":
                        incident.AdditionalContext = $"Nature of call: {idio.NatureOfCall}";
                        break;
                    // Writes both the note and the AdditionalContext line.
                    case "both":
                        incident.Notes.Insert(0, new CADIncidentRecordNote
                        {
                            NoteId = Guid.NewGuid().ToString(),
                            IncidentId = idio.SysId,
                            Note = $"Nature of call: {idio.NatureOfCall}",
                            NoteBy = "SolleVia",
                            NoteAt = idio.IncidentDate
                        });
                        incident.AdditionalContext = $"Nature of call: {idio.NatureOfCall}";
                        break;
                    // Any other text writes nothing and logs once per incident that has a nature
                    // of call.
                    default:
                        Logger.Warning("Unrecognized nature_line_destination value {Value}; expected note, additional_context, or both. Nature of call not written.", config.NatureLineDestination);
                        break;
                }
            }

            return incident;
        }).Where(incident => incident.SysId != null)
            .GroupBy(incident => incident.SysId!)
            .ToDictionary(g => g.Key, g => g.First());

        // Runs after de-duplication and returns the number of promoted types for the log.
        var appliedInitialTypeCount = ApplyIncidentTypePreference(finalIncidents.Values, config.UseInitialIncidentType);
        if (config.UseInitialIncidentType && finalIncidents.Count > 0)
        {
            Logger.Information(
                "Use initial incident type: {Promoted}/{Total} incidents promoted InitialIncidentType to IncidentType",
                appliedInitialTypeCount, finalIncidents.Count);
        }

        // Counts stored-procedure rows whose LocationName was returned but nulled above.
        if (spLocationNameCount > 0)
        {
            Logger.Information("{Count}/{Total} stored-procedure incidents returned a LocationName column; it is not applied (CP-618 covers the built-in query only)", spLocationNameCount, locationNameTotal);
        }

        // Responders keep their query order; those for calls not in this upload are skipped.
        foreach (var responder in responders)
        {
            if (responder.IncidentId != null && finalIncidents.ContainsKey(responder.IncidentId))
                finalIncidents[responder.IncidentId].Responders.Add(responder);
        }

        // Database notes are appended after any nature line.
        foreach (var note in notes)
        {
            if (note.IncidentId != null && finalIncidents.ContainsKey(note.IncidentId))
                finalIncidents[note.IncidentId].Notes.Add(note);
        }

        if (alerts != null)
        {
            // For each call with alerts, the first alert whose LoginId equals the incident's
            // CallTakerId, both login IDs after mapping, decides AdditionalContext; with no such
            // alert it becomes null. Because this runs after the nature step, it replaces any
            // earlier AdditionalContext on calls that have alerts. The stored time is treated as
            // UTC and shown in the host's local zone.
            foreach (var alertGroup in alerts.GroupBy(alert => alert.IncidentId))
            {
                if (alertGroup.Key == null || !finalIncidents.ContainsKey(alertGroup.Key))
                    continue;

                var incident = finalIncidents[alertGroup.Key];
                var alert = alertGroup.FirstOrDefault(alert => alert.LoginId == incident.CallTakerId);
                if (alert != null)
                    incident.AdditionalContext = $"User {(alert.LoginId ?? "(unknown)")} viewed alerts tab at {(alert.Time != null ? DateTime.SpecifyKind(alert.Time.Value, DateTimeKind.Utc).ToLocalTime().ToString() : "(unknown time)")}";
                else
                    incident.AdditionalContext = null;
            }
        }

        if (actions != null)
        {
            // Newest first, so action notes are appended from newest to oldest. Where and
            // OrderByDescending are deferred and run again for each enumeration below.
            actions = actions
                .Where(x => x.SysId != null)
                .OrderByDescending(x => x.LogTime);

            // Adds one note per matching entry whose SysId belongs to an incident in this upload;
            // NoteAt is the log time.
            void ApplyLoggedEvents(
                Func<ActionLogEntry, bool> pred,
                Func<ActionLogEntry, string> noteWriter)
            {
                var matches = actions.Where(pred);
                foreach (var match in matches)
                {
                    var sysId = match.SysId!;
                    if (finalIncidents.TryGetValue(sysId, out var incident))
                    {
                        incident.Notes.Add(new CADIncidentRecordNote
                        {
                            NoteId = Guid.NewGuid().ToString(),
                            IncidentId = sysId,
                            Note = noteWriter(match),
                            NoteBy = "SolleVia",
                            NoteAt = match.LogTime,
                        });
                    }
                }
            }

            // Action 16 entries become notes naming the user and the description.
            ApplyLoggedEvents(
                x => x.ActionId == "16",
                x => $"Call location changed by user {x.User ?? "(unknown)"}: {x.Description}");

            // Action 19 entries count only when their description starts with "EMD", a
            // case-sensitive prefix check.
            ApplyLoggedEvents(
                x => x.ActionId == "19" && x.Description != null && x.Description.StartsWith("EMD"),
                x => $"EMD code changed by user {x.User ?? "(unknown)"}: {x.Description}");

            // Action 35: the earliest entry sets DispatchQueueAt
            var statusChanges = actions
                .Where(x => x.ActionId == "35")
                .GroupBy(x => x.SysId!)
                .ToDictionary(g => g.Key, g => g.ToList());

            // A call with action 35 entries gets the earliest non-null LogTime. If all are null,
            // FirstOrDefault gives null and replaces any stored-procedure value; calls without
            // entries keep theirs.
            foreach (var (sysId, incident) in finalIncidents)
            {
                if (statusChanges.TryGetValue(sysId, out var entries))
                {
                    incident.DispatchQueueAt = entries
                        .Where(x => x.LogTime != null)
                        .OrderBy(x => x.LogTime)
                        .Select(x => x.LogTime)
                        .FirstOrDefault();
                }
            }
        }

        // Returns the dictionary's values, so callers should not rely on any particular order.
        return finalIncidents.Select(kv => kv.Value);
    }

    /// <summary>
    /// Data agent emits the initial incident type in <see cref="CADIncidentRecord.InitialIncidentType"/>
    /// unconditionally; when the site toggle is on, the model's <c>IncidentType</c> shows the initial
    /// value (call.Incident.vsIncidentType) instead of the final type (call.call.CallTypeID).
    /// </summary>
    internal static int ApplyIncidentTypePreference(IEnumerable<CADIncidentRecord> incidents, bool useInitialIncidentType)
    {
        // With the toggle off nothing changes and 0 is returned.
        if (!useInitialIncidentType)
            return 0;

        var applied = 0;
        foreach (var incident in incidents)
        {
            // A blank initial type leaves the final type in place and is not counted. Example:
            // initial "TRAFFIC" over final "ACCIDENT" gives "TRAFFIC".
            if (!string.IsNullOrWhiteSpace(incident.InitialIncidentType))
            {
                incident.IncidentType = incident.InitialIncidentType;
                applied++;
            }
        }
        return applied;
    }

    // Reads the raw map entry through ConnectorVariableValue.IsTrue rather than QuartzUtils; ?.
    // passes null to IsTrue when the entry's value is null.
    internal static bool ReadUseInitialIncidentType(IJobExecutionContext context)
        => ConnectorVariableValue.IsTrue(context.MergedJobDataMap[UseInitialIncidentTypeKey]?.ToString());

    // Same pattern as ReadUseInitialIncidentType, for the include-calls-without-incident key.
    internal static bool ReadIncludeCallsWithoutIncident(IJobExecutionContext context)
        => ConnectorVariableValue.IsTrue(context.MergedJobDataMap[IncludeCallsWithoutIncidentKey]?.ToString());
}
