/*
 * Reads closed incidents from a CAD SQL Server database over a time window and hands them to the
 * base job's plain upload. DoWork turns job settings into SQL fragments and flags, splits the
 * window into query intervals, and for each interval runs either the view-based or the table-based
 * incident query. Those queries then attach callers, responders and comments, and in view mode
 * related incidents, through follow-up queries on the same connection. Interval results are merged
 * by SysId, and optional loaders then add premise hazards, initial incident types and extra notes.
 * Follow-up failures increment one shared SecondaryQueryFailures object instead of stopping the
 * run, and incidents held back by the premise hazard step mark the run incomplete.
 */
using System.Data;
using Dapper;
using ObmeNo.Core;
using ObmeNo.Core.Jobs;
using ObmeNo.Core.Utils;
using ObmeNo.Models.CAD;
using ObmeNo.Models.Data;
using Microsoft.Data.SqlClient;
using Quartz;
using Serilog.Events;

namespace ObmeNo.Connectors.CAD;

// Quartz's DisallowConcurrentExecution stops a new run of this job from starting while one is
// still going, which is why DoWork compares WorstCaseRunDuration with the poll interval. VisibleIf
// ties the hazard-type setting to the premisehazards setting being true.
[DisallowConcurrentExecution]
[Connector("1.5.0", "MOTOROLA_PREMIER_ONE")]
[ConnectorVariable("db.host", false, typeof(string), "Host*")]
[ConnectorVariable("db.integratedsecurity", false, typeof(bool), "Use Integrated Security")]
[ConnectorVariable("db.user", false, typeof(string), "Username")]
[ConnectorVariable("db.password", true, typeof(string), "Password")]
[ConnectorVariable("db.database", false, typeof(string), "Database*")]
[ConnectorVariable("db.encrypt", false, typeof(bool), "Encrypt SQL connection (adds 'encrypt=true')")]
[ConnectorVariable("db.forcentlm", false, typeof(bool), "Force NTLM authentication instead of Kerberos")]
[ConnectorVariable("agencies", false, typeof(string), "Agencies", Scope = VariableScope.Both)]
[ConnectorVariable("jurisdictions", false, typeof(string), "Jurisdictions", Scope = VariableScope.Both)]
[ConnectorVariable("usereportnumber", false, typeof(bool), "Use Report Number instead of Incident Number", Scope = VariableScope.Both)]
[ConnectorVariable("usetimeoffered", false, typeof(bool), "Use Time Offered for Call Received Time", Scope = VariableScope.Both)]
[ConnectorVariable("useincidentstarteddatetime", false, typeof(bool), "Use Incident Started DateTime for Call Received Time", Scope = VariableScope.Both)]
[ConnectorVariable("useinitialincidenttype", false, typeof(bool), "Use Initial Incident Type for Incident Type", Scope = VariableScope.Both)]
[ConnectorVariable("filterclonedincidents", false, typeof(bool), "Filter Out Cloned Incidents", Scope = VariableScope.Both)]
[ConnectorVariable("incidenttype.notin", false, typeof(string), "Incident Type (NOT IN)", Scope = VariableScope.Both)]
[ConnectorVariable("view.mv_incident", false, typeof(string), "MV_Incident view name override", Scope = VariableScope.Both)]
[ConnectorVariable("view.mv_incident_units", false, typeof(string), "MV_IncidentUnits view name override", Scope = VariableScope.Both)]
[ConnectorVariable("view.mv_incident_unit_officer", false, typeof(string), "MV_IncidentUnitOfficer view name override", Scope = VariableScope.Both)]
[ConnectorVariable("view.mv_incident_comment", false, typeof(string), "MV_IncidentComment view name override", Scope = VariableScope.Both)]
[ConnectorVariable("view.mv_incident_person", false, typeof(string), "MV_IncidentPerson view name override", Scope = VariableScope.Both)]
[ConnectorVariable("view.mv_incident_association", false, typeof(string), "MV_IncidentAssociation view name override", Scope = VariableScope.Both)]
[ConnectorVariable("views.beat_as_response_area", false, typeof(bool), "Use beat name as response area (only applies when using views)", Scope = VariableScope.Both)]
[ConnectorVariable("excludelocationdescription", false, typeof(bool), "Exclude Location Description from Location", Scope = VariableScope.Both)]
[ConnectorVariable("usetables", false, typeof(bool), "Run Using Tables Instead of Views", Scope = VariableScope.Both)]
[ConnectorVariable("tables.disposition", false, typeof(string), "Tables: Disposition source (\"column\", \"function\", or leave blank to omit)", Scope = VariableScope.Both)]
[ConnectorVariable("command_timeout", false, typeof(int), "SQL command timeout in seconds; overrides all queries including the 120s incident query (leave blank for per-query defaults)", Scope = VariableScope.Both)]
[ConnectorVariable("time_back", false, typeof(string), "Time back to look for incidents ([days.]hh:mm, default 01:00, 1 hour)", Scope = VariableScope.Both)]
[ConnectorVariable("time_fixed", false, typeof(bool), "Query over a fixed interval instead of time back", Scope = VariableScope.Both)]
[ConnectorVariable("time_begin", false, typeof(string), "Fixed interval: Beginning time (yyyy-mm-dd hh:mm)", Scope = VariableScope.Both)]
[ConnectorVariable("time_end", false, typeof(string), "Fixed interval: End time", Scope = VariableScope.Both)]
[ConnectorVariable("time_split", false, typeof(string), "Split query into time intervals no longer than (hh:mm) (leave blank to disable splitting)", Scope = VariableScope.Both)]
[ConnectorVariable("premisehazards", false, typeof(bool), "Load Premise Hazards from MV_IncidentHistory", Scope = VariableScope.Both)]
[ConnectorVariable(PremiseHazardsIncludeTypeKey, false, typeof(bool), "Premise Hazards: Label each hazard with its type from RST_HIST_PremiseDetail", Scope = VariableScope.Both)]
[VisibleIf(PremiseHazardsIncludeTypeKey, "premisehazards", "true")]
[ConnectorVariable("populateinitialincidenttype", false, typeof(bool), "Populate Initial Incident Type as a separate field", Scope = VariableScope.Both)]
[ConnectorVariable("calltakerlastincidenttype", false, typeof(bool), "Add Call Taker Last Incident Type as a note (requires console ID pattern)", Scope = VariableScope.Both)]
[ConnectorVariable("calltakerlastincidenttype.consoleidpattern", false, typeof(string), "Call Taker Last Incident Type: Console ID pattern (SQL LIKE, e.g. CON[0-9][0-9] matches CON01, CON17, etc.)", Scope = VariableScope.Both)]
[ConnectorVariable("calleraddressasnote", false, typeof(bool), "Add Caller Address as a note", Scope = VariableScope.Both)]
[ConnectorVariable("appendcallerrelationship", false, typeof(bool), "Append caller relationship to Caller Name", Scope = VariableScope.Both)]
[ConnectorVariable("involvedcallerfallback", false, typeof(bool), "Use INVOLVED person's name when the primary caller's name is blank", Scope = VariableScope.Both)]
public class MotorolaPremierOne : CADConnectorJob
{
    // One hour, passed to Utils.CalculateTimeInterval alongside the time_back setting as its
    // default look-back.
    private static readonly TimeSpan DefaultTimeBack = new(0, 1, 0, 0);
    // Format for the window bounds written into SQL literals, applied after ToLocalTime so the
    // database compares local wall-clock values, and for timestamps in call-taker notes; it
    // carries no offset.
    private const string _timeFormat = "yyyy-MM-dd HH:mm:ss";

    // Person roles whose names may stand in for a blank primary caller name
    private static readonly HashSet<string> InvolvedCallerFallbackRoles =
        new(StringComparer.OrdinalIgnoreCase) { "INVOLVED" };

    // The six view names, each already passed through SqlIdentifierUtils.QuoteParam so they can be
    // spliced into SQL. They are built only for view mode, where the view queries and the premise
    // hazard close-time lookup read them.
    internal sealed record ViewNames(
        string Incident,
        string IncidentUnits,
        string IncidentUnitOfficer,
        string IncidentComment,
        string IncidentPerson,
        string IncidentAssociation);

    // Shared by the ConnectorVariable and VisibleIf attributes and by DoWork, so the hazard-type
    // setting key is spelled in one place.
    internal const string PremiseHazardsIncludeTypeKey = "premisehazards.includetype";

    public MotorolaPremierOne(IHttpClientFactory httpClientFactory, ILogger logger,
        AppConnectService appConnectService, Func<AppDBContext> dbContextFactory)
        : base(httpClientFactory, dbContextFactory, appConnectService, logger)
    {
    }

    // Drives one run, and the order matters: the dictionary built from the interval queries is
    // what every optional loader and the premise hazard hold act on, and held incidents are
    // removed from it before the upload. A failed SQL configuration check or a null time window
    // returns an empty result, while a bad view override returns results built from lastRunData.
    public override async Task<ConnectorRunResults> DoWork(IJobExecutionContext context,
        Dictionary<string, object> lastRunData)
    {
        Logger.Information("Running MotorolaPremierOne connector");
        var results = new ConnectorRunResults();
        // A failed configuration check ends the run with an empty ConnectorRunResults before any
        // SQL connection is opened.
        if (!SQLUtils.CheckSQLConfiguration(Logger, context))
            return results;

        // A blank usetables setting means view mode. Utils.ConvertToBool is only consulted for a
        // non-empty value, and the other boolean settings below follow the same pattern.
        var useTables = false;
        var useTablesParam = context.MergedJobDataMap["usetables"]?.ToString();
        if (!string.IsNullOrEmpty(useTablesParam))
            useTables = Utils.ConvertToBool(useTablesParam);

        ViewNames views;
        try
        {
            // ResolveViewNames returns null in table mode, so views is only dereferenced on
            // view-mode paths below.
            views = ResolveViewNames(context, useTables);
        }
        catch (ArgumentException ex)
        {
            Logger.Error("Invalid MotorolaPremierOne configuration: {Reason}", ex.Message);
            // A bad view name override stops the run before any query is made. The results are
            // built from lastRunData instead of being empty.
            return ConnectorRunResults.IncompletePreservingState(lastRunData);
        }

        var excludeLocationDescription = false;
        var excludeLocationDescriptionParam = context.MergedJobDataMap["excludelocationdescription"]?.ToString();
        if (!string.IsNullOrEmpty(excludeLocationDescriptionParam))
            excludeLocationDescription = Utils.ConvertToBool(excludeLocationDescriptionParam);

        var appendCallerRelationship =
            QuartzUtils.IsConnectorParameterTrue(context, "appendcallerrelationship");

        var involvedCallerFallback =
            QuartzUtils.IsConnectorParameterTrue(context, "involvedcallerfallback");

        // A missing agencies setting becomes the empty string, so the split below yields no
        // agencies.
        context.MergedJobDataMap.TryGetString("agencies", out var agenciesParam);
        if (agenciesParam == null)
            agenciesParam = string.Empty;

        // Agencies are comma-separated: blank entries are dropped and the rest trimmed, so "A1,
        // ,B2 " yields A1 and B2. Each value is passed through
        // SqlIdentifierUtils.QuoteStringLiteral for the IN list.
        var agencies = agenciesParam.Split(",")
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Select(x => x.Trim()).ToList();

        var agenciesFilter = string.Empty;
        // With no agencies the filter stays empty, and every agency in the window is returned.
        if (agencies.Any())
            agenciesFilter = $"AND i.AgencyId IN({string.Join(",", agencies.Select(SqlIdentifierUtils.QuoteStringLiteral))})";

        var callNumberUseReportNumber = false;
        var callNumberUseReportNumberParam = context.MergedJobDataMap["usereportnumber"]?.ToString();
        if (!string.IsNullOrEmpty(callNumberUseReportNumberParam))
            callNumberUseReportNumber = Utils.ConvertToBool(callNumberUseReportNumberParam);

        // The alias must match the query the fragment lands in. View mode reads ReportNumber from
        // the incident view (i), and table mode from the left-joined report number table (irn). In
        // both modes an incident without a report number is dropped when usereportnumber is on.
        var reportNumberFilter = string.Empty;
        if (callNumberUseReportNumber && !useTables)
            reportNumberFilter = "AND i.ReportNumber IS NOT NULL";
        else if (callNumberUseReportNumber && useTables)
            reportNumberFilter = "AND irn.ReportNumber IS NOT NULL";

        var useTimeOffered = false;
        var useTimeOfferedParam = context.MergedJobDataMap["usetimeoffered"]?.ToString();
        if (!string.IsNullOrEmpty(useTimeOfferedParam))
            useTimeOffered = Utils.ConvertToBool(useTimeOfferedParam);

        var useIncidentStartedDateTime = false;
        var useIncidentStartedDateTimeParam = context.MergedJobDataMap["useincidentstarteddatetime"]?.ToString();
        if (!string.IsNullOrEmpty(useIncidentStartedDateTimeParam))
            useIncidentStartedDateTime = Utils.ConvertToBool(useIncidentStartedDateTimeParam);

        // Exclusions are lowercased here and compared with the lowercased incident type later,
        // which makes the match case-insensitive: "FIRE, Med" yields fire and med. The comparison
        // uses the composed type, so excluding fire does not exclude FIRE/STRUC.
        context.MergedJobDataMap.TryGetString("incidenttype.notin", out var incidentTypeNotInParam);
        var incidentTypeNotIn = new List<string>();

        if (!string.IsNullOrWhiteSpace(incidentTypeNotInParam))
            incidentTypeNotIn.AddRange(incidentTypeNotInParam.Split(',')
                .Where(x => !string.IsNullOrEmpty(x))
                .Select(x => x.Trim().ToLowerInvariant())
                .ToList());

        var useInitialIncidentType = false;
        var useInitialIncidentTypeParam = context.MergedJobDataMap["useinitialincidenttype"]?.ToString();
        if (!string.IsNullOrEmpty(useInitialIncidentTypeParam))
            useInitialIncidentType = Utils.ConvertToBool(useInitialIncidentTypeParam);

        // Cloned incident filtering works as an anti-join. The left join finds a row in
        // MV_ClonedIncidents when this incident is some clone's child, and the IS NULL filter then
        // drops it. Only the view query receives these fragments, so table mode ignores the
        // setting.
        var filterClonedIncident = false;
        var filterClonedIncidentParam = context.MergedJobDataMap["filterclonedincidents"]?.ToString();
        var clonedIncidentJoin = string.Empty;
        var clonedIncidentFilter = string.Empty;
        if (!string.IsNullOrEmpty(filterClonedIncidentParam))
        {
            filterClonedIncident = Utils.ConvertToBool(filterClonedIncidentParam);
        }

        if (filterClonedIncident)
        {
            clonedIncidentJoin = $"LEFT JOIN MV_ClonedIncidents ci ON ci.ChildIncidentNumber = i.IncidentNumber";
            clonedIncidentFilter = $"AND ci.ChildIncidentNumber IS NULL";
        }

        // Calculate time window
        var timeInterval = Utils.CalculateTimeInterval(
            QuartzUtils.IsConnectorParameterTrue(context, "time_fixed"),
            QuartzUtils.TrimmedParam(context, "time_back"),
            DefaultTimeBack,
            QuartzUtils.TrimmedParam(context, "time_begin"),
            QuartzUtils.TrimmedParam(context, "time_end"),
            Logger);

        // A null interval from Utils.CalculateTimeInterval ends the run with empty results and no
        // upload.
        if (timeInterval == null)
            return results;
        var totalTimeBegin = timeInterval.Value.Item1;
        // totalTimeBegin and totalTimeEnd bound the whole run. A time_split value that
        // TimeSpan.TryParse accepts hands them to Utils.SplitTimeInterval; any other value,
        // including blank, keeps the single interval from begin to end.
        var totalTimeEnd = timeInterval.Value.Item2;

        // Get time split parameter (default to no splitting if not specified)
        var timeSplitStr = QuartzUtils.TrimmedParam(context, "time_split");

        // Split time window into intervals if needed
        var queryIntervals = TimeSpan.TryParse(timeSplitStr, out var splitInterval)
            ? Utils.SplitTimeInterval(totalTimeBegin, totalTimeEnd, splitInterval)
            : new List<(DateTimeOffset, DateTimeOffset)> {(totalTimeBegin, totalTimeEnd)};

        // Table disposition source: "column" or "function"; leave blank to omit
        var tablesDispositionParam = QuartzUtils.TrimmedParam(context, "tables.disposition")
            ?.ToLowerInvariant();
        // The setting is lowercased first, so "Column" and "FUNCTION" both match. Null means
        // blank, and an unknown value is warned about and treated like blank. Only
        // QueryIncidentsFromTables reads the result, and there None selects NULL as the
        // disposition.
        TablesDispositionSource tablesDispo;
        switch (tablesDispositionParam)
        {
            case null:
                tablesDispo = TablesDispositionSource.None;
                break;
            case "column":
                tablesDispo = TablesDispositionSource.Column;
                break;
            case "function":
                tablesDispo = TablesDispositionSource.Function;
                break;
            default:
                Logger.Warning("Unrecognized table disposition source {Source}; omitting disposition",
                    tablesDispositionParam);
                tablesDispo = TablesDispositionSource.None;
                break;
        }

        // A single connection serves every query in the run, interval queries and optional loaders
        // alike, and is disposed when DoWork returns.
        await using var connection = SQLUtils.OpenMSSQLConnection(Logger, context);

        // Keyed by SysId, it holds the merged results of all intervals. The loaders that follow
        // change it in place, including removing held incidents.
        var incidentRecords = new Dictionary<string, CADIncidentRecord>();

        var commandTimeout = GetCommandTimeout(context);
        // One counter object is threaded through every query helper, so the warning near the end
        // can total failures across all intervals.
        var failures = new SecondaryQueryFailures();

        Logger.Information(
            "PremierOne run config: useTables={UseTables}, appendCallerRelationship={AppendCallerRelationship}, involvedCallerFallback={InvolvedCallerFallback}, useReportNumber={UseReportNumber}, useTimeOffered={UseTimeOffered}, useInitialIncidentType={UseInitialIncidentType}, filterClonedIncidents={FilterClonedIncidents}, queryIntervals={QueryIntervals}, agenciesConfigured={AgenciesConfigured}",
            useTables, appendCallerRelationship, involvedCallerFallback, callNumberUseReportNumber,
            useTimeOffered, useInitialIncidentType, filterClonedIncident, queryIntervals.Count, agencies.Count);

        // Derived from the trigger: with fires at 10:00 and 10:05, the poll interval is five
        // minutes. A trigger with no next fire leaves it null. That disables the overrun warning
        // and drops the poll term from the hazard release boundary.
        var pollInterval = context.NextFireTimeUtc is { } next ? next - context.FireTimeUtc : (TimeSpan?) null;

        if (commandTimeout is int ceiling
            && pollInterval is TimeSpan poll && poll > TimeSpan.Zero)
        {
            // Only an explicit command_timeout is checked. For example, 120 s over 3 intervals in
            // view mode without the INVOLVED fallback gives 120 × 3 × 7 = 2520 s, or 42 minutes.
            // That exceeds a five-minute poll and triggers the warning.
            var worstCase = WorstCaseRunDuration(ceiling, queryIntervals.Count, useTables, involvedCallerFallback);
            if (worstCase > poll)
                Logger.Warning(
                    "PremierOne command_timeout={CommandTimeout}s across {QueryIntervals} query intervals can take up to {WorstCaseMinutes:F0} minutes per run, exceeding the {PollMinutes:F0} minute poll interval; runs may be skipped because concurrent execution is disallowed. Consider lowering command_timeout, increasing time_split, or lengthening the schedule.",
                    ceiling, queryIntervals.Count, worstCase.TotalMinutes, poll.TotalMinutes);
        }

        // Intervals run one after another on the shared connection, and each call builds its own
        // dictionary with its own follow-up queries. When two intervals return the same incident,
        // the record from the earlier interval is kept and the later one is dropped.
        foreach (var (queryBegin, queryEnd) in queryIntervals)
        {
            var intervalRecords = useTables
                ? await QueryIncidentsFromTables(
                    connection,
                    agenciesFilter,
                    reportNumberFilter,
                    callNumberUseReportNumber,
                    useTimeOffered,
                    useIncidentStartedDateTime,
                    useInitialIncidentType,
                    incidentTypeNotIn,
                    queryBegin,
                    queryEnd,
                    tablesDispo,
                    appendCallerRelationship,
                    involvedCallerFallback,
                    commandTimeout,
                    failures)
                : await QueryIncidentsFromViews(
                    connection,
                    agenciesFilter,
                    reportNumberFilter,
                    excludeLocationDescription,
                    clonedIncidentJoin,
                    clonedIncidentFilter,
                    callNumberUseReportNumber,
                    useTimeOffered,
                    useIncidentStartedDateTime,
                    useInitialIncidentType,
                    incidentTypeNotIn,
                    views.Incident,
                    views.IncidentUnits,
                    views.IncidentUnitOfficer,
                    views.IncidentComment,
                    views.IncidentPerson,
                    views.IncidentAssociation,
                    queryBegin,
                    queryEnd,
                    QuartzUtils.IsConnectorParameterTrue(context, "views.beat_as_response_area"),
                    appendCallerRelationship,
                    involvedCallerFallback,
                    commandTimeout,
                    failures);

            // Merge interval results into main dictionary (deduplication)
            foreach (var (key, value) in intervalRecords)
                if (!incidentRecords.ContainsKey(key))
                    incidentRecords.Add(key, value);
        }

        // Counts the incidents the premise hazard step removed from this run; any non-zero value
        // marks the run incomplete after the upload.
        var premiseHazardsHeld = 0;
        if (QuartzUtils.IsConnectorParameterTrue(context, "premisehazards"))
        {
            var premiseHazardIncludeType =
                QuartzUtils.IsConnectorParameterTrue(context, PremiseHazardsIncludeTypeKey);
            // A hold is built only when hazard types are requested, since only that path can hold
            // incidents. Its release boundary comes from the whole window. In table mode its
            // close-time loader reads ClosedAt from the records already loaded; in view mode it
            // queries route closed times again for the candidate ids within the same window.
            var hold = premiseHazardIncludeType
                ? new PremiseHazardHold(
                    PremiseHazardReleaseBefore(
                        QuartzUtils.IsConnectorParameterTrue(context, "time_fixed"),
                        queryIntervals.Min(interval => interval.Item1),
                        queryIntervals.Max(interval => interval.Item2),
                        DateTimeOffset.UtcNow,
                        pollInterval),
                    useTables
                        ? ids => Task.FromResult<IReadOnlyDictionary<string, DateTime?>>(
                            ids.ToDictionary(id => id, id => incidentRecords.TryGetValue(id, out var record)
                                ? record.ClosedAt
                                : null))
                        : ids => LoadRouteClosedTimes(
                            connection, views.Incident, ids,
                            queryIntervals.Min(interval => interval.Item1),
                            queryIntervals.Max(interval => interval.Item2),
                            commandTimeout))
                : null;

            // Runs after every interval is merged, so hazards attach to the final set and held
            // incidents are removed from the same dictionary that is uploaded.
            premiseHazardsHeld = await LoadPremiseHazards(connection, incidentRecords, premiseHazardIncludeType,
                commandTimeout, failures, hold);
        }

        // These three loaders run only in view mode; table mode ignores their settings.
        if (QuartzUtils.IsConnectorParameterTrue(context, "populateinitialincidenttype") && !useTables)
            await LoadInitialIncidentTypes(connection, incidentRecords, commandTimeout, failures);

        if (QuartzUtils.IsConnectorParameterTrue(context, "calleraddressasnote") && !useTables)
            await LoadCallerAddressNotes(connection, incidentRecords, commandTimeout, failures);

        // The call-taker note needs a console ID pattern. With the setting on but no pattern, the
        // loader is skipped with a warning rather than querying without the filter.
        if (QuartzUtils.IsConnectorParameterTrue(context, "calltakerlastincidenttype") && !useTables)
        {
            var consoleIdPattern =
                QuartzUtils.TrimmedParam(context, "calltakerlastincidenttype.consoleidpattern");
            if (!string.IsNullOrEmpty(consoleIdPattern))
                await LoadCallTakerLastIncidentTypes(connection, incidentRecords, consoleIdPattern, commandTimeout);
            else
                Logger.Warning(
                    "calltakerlastincidenttype enabled but calltakerlastincidenttype.consoleidpattern is not set — skipping");
        }


        // Secondary failures are reported only here; the affected incidents still go up with
        // whatever data was loaded.
        if (failures.Any)
            Logger.Warning(
                "PremierOne run completed with degraded data: across {QueryIntervals} query intervals responders failed {RespondersFailures}x, caller {CallerFailures}x, comments {CommentsFailures}x, related {RelatedFailures}x; optional loaders failed {OptionalLoaderFailures}x for the run (commandTimeout={CommandTimeout}). Affected incidents are uploaded without that data and will still be reported as successfully processed.",
                queryIntervals.Count, failures.Responders, failures.Callers, failures.Comments, failures.Related,
                failures.OptionalLoaders, commandTimeout?.ToString() ?? "(default)");

        Logger.Information("PremierOne prepared {IncidentCount} incidents for upload",
            incidentRecords.Count);

        // DoPlainUpload receives only incidentRecords.Values, which no longer contains any held
        // incidents.
        results = await DoPlainUpload(incidentRecords.Values, lastRunData);
        // Held incidents must be picked up again by a later run
        if (premiseHazardsHeld > 0)
            results.RunIncomplete = true;
        return results;
    }

    // Only used for non-tables runs
    internal static ViewNames? ResolveViewNames(IJobExecutionContext context, bool useTables)
    {
        // Each name comes from its override setting or falls back to the default view name, and is
        // passed through SqlIdentifierUtils.QuoteParam. DoWork catches an ArgumentException thrown
        // while these are resolved and ends the run.
        if (useTables)
            return null;

        return new ViewNames(
            Incident: SqlIdentifierUtils.QuoteParam(context, "view.mv_incident", "MV_Incident"),
            IncidentUnits: SqlIdentifierUtils.QuoteParam(context, "view.mv_incident_units", "MV_IncidentUnits"),
            IncidentUnitOfficer:
                SqlIdentifierUtils.QuoteParam(context, "view.mv_incident_unit_officer", "MV_IncidentUnitOfficer"),
            IncidentComment: SqlIdentifierUtils.QuoteParam(context, "view.mv_incident_comment", "MV_IncidentComment"),
            IncidentPerson: SqlIdentifierUtils.QuoteParam(context, "view.mv_incident_person", "MV_IncidentPerson"),
            IncidentAssociation: SqlIdentifierUtils.QuoteParam(context, "view.mv_incident_association",
                "MV_IncidentAssociation"));
    }

    // Builds the view-mode incident query for one interval and filters its rows into a dictionary
    // keyed by SysId. It then fills in callers, related incidents, responders and comments. Each
    // follow-up step writes different fields of the same records. LoadRelated depends on Metadata,
    // which this query fills with IncidentKey.
    private async Task<Dictionary<string, CADIncidentRecord>> QueryIncidentsFromViews(
        IDbConnection connection,
        string agenciesFilter,
        string reportNumberFilter,
        bool excludeLocationDescription,
        string clonedIncidentJoin,
        string clonedIncidentFilter,
        bool callNumberUseReportNumber,
        bool useTimeOffered,
        bool useIncidentStartedDateTime,
        bool useInitialIncidentType,
        List<string> incidentTypeNotIn,
        string mvIncidentView,
        string mvIncidentUnitsView,
        string mvIncidentUnitOfficerView,
        string mvIncidentCommentView,
        string mvIncidentPersonView,
        string mvIncidentAssociationView,
        DateTimeOffset timeBegin,
        DateTimeOffset timeEnd,
        bool useBeatAsResponseArea,
        bool appendCallerRelationship,
        bool involvedCallerFallback,
        int? commandTimeout,
        SecondaryQueryFailures failures)
    {        // Build call number coalesce based on to-be-created parameter
        // The column order sets the precedence. With usereportnumber the list is reversed, giving
        // COALESCE(NULLIF(i.ReportNumber, ''),NULLIF(i.IncidentNumber, '')), so an empty report
        // number falls back to the incident number.
        var callNumberColumns = new[] {"i.IncidentNumber", "i.ReportNumber"};
        if (callNumberUseReportNumber)
            callNumberColumns = callNumberColumns.Reverse().ToArray();

        var callNumberCoalesce = "COALESCE(" + string.Join(",", callNumberColumns.Select(x => "NULLIF(" + x + ", '')")) + ")";

        // The default precedence is CallReceivedTime, then TimeOffered, then
        // IncidentStartedDateTime. The two overrides are applied in sequence, so with both flags
        // on the incident-started order wins because it is assigned last.
        var callReceivedTimeColumns = new[] {"i.CallReceivedTime", "i.TimeOffered", "i.IncidentStartedDateTime"};
        if (useTimeOffered)
            callReceivedTimeColumns = new[] {"i.TimeOffered", "i.CallReceivedTime", "i.IncidentStartedDateTime"};

        if (useIncidentStartedDateTime)
            callReceivedTimeColumns = new[] {"i.IncidentStartedDateTime", "i.CallReceivedTime", "i.TimeOffered"};

        var callReceivedTimeCoalesce = "COALESCE(" +
                                       string.Join(",", callReceivedTimeColumns.Select(x => "NULLIF(" + x + ", '')")) +
                                       ")";

        // Appends the modifying circumstance after a slash when one is present: type FIRE with
        // modifier STRUC yields FIRE/STRUC, and a null or empty modifier yields FIRE. The
        // initial-type variant below composes the same way.
        var incidentTypeColumn =
         "IIF(COALESCE(i.ModifyingCircumstanceCode,'')='', i.IncidentTypeCode, i.IncidentTypeCode + '/' + i.ModifyingCircumstanceCode)";

        if (useInitialIncidentType)
            incidentTypeColumn =
                "IIF(COALESCE(i.ModifyingCircumstanceCode,'')='', i.InitialIncidentTypeCode, i.InitialIncidentTypeCode + '/' + i.ModifyingCircumstanceCode)";

        // Each optional part is prefixed with a space only when it is non-empty, so blank parts
        // add nothing. LTRIM/RTRIM removes the leading space left behind when Location itself is
        // empty. Location "100 Main" with apartment "2B" yields "100 Main 2B".
        var locationComponents = new List<string>
        {
            "COALESCE(NULLIF(i.Location, ''), '')",
            "ISNULL(' ' + NULLIF(i.Apartment, ''), '')",
            "ISNULL(' ' + NULLIF(i.Building, ''), '')",
            "ISNULL(' ' + NULLIF(i.Floor, ''), '')",
            "ISNULL(' ' + NULLIF(i.Subdivision, ''), '')"
        };

        if (!excludeLocationDescription)
            locationComponents.Add("ISNULL(' ' + NULLIF(i.LocationDescription, ''), '')");

        var locationComponentsConcat = "LTRIM(RTRIM(" + string.Join(" + ", locationComponents) + "))";

        // Only the view query can switch between beat and area; the table query reads the route's
        // AreaName.
        var responseAreaColumn = useBeatAsResponseArea ? "i.BeatName" : "i.AreaName";

        // The window filter is on RouteClosedTime, so incidents are selected by when their route
        // closed, and BETWEEN is inclusive at both ends. The bounds are rendered as local literals
        // with _timeFormat. Metadata carries IncidentKey as text for LoadRelated.
        var incidentQueryString = $"""
            SELECT
                            i.RecordSerialNo AS 'SysId',
                            {callNumberCoalesce} AS 'Number',
                            {incidentTypeColumn} AS 'IncidentType',
                            i.CallerPhone AS 'CallerNumber',
                            i.CallerName AS 'CallerName',
                            i.AgencyId AS 'Agency',
                            i.ReportingDistrictName AS 'AgencyType',
                            i.IncidentDate AS 'IncidentDate',
                            i.AllDispositionDescriptions AS 'Disposition',
                            {locationComponentsConcat} AS 'Location',
                            COALESCE(i.CurrentPriorityKey, i.InitialPriorityKey) AS Priority,
                            i.Latitude,
                            i.Longitude,
                            i.DeviceId AS 'CallPosition',
                            i.CreateUserId AS 'CallTakerId',
                            i.CreateUserName AS 'CallTakerName',
                            i.CallSource AS 'CallSource',
                            {responseAreaColumn} AS 'ResponseArea',
                            {callReceivedTimeCoalesce} AS 'CallReceivedTime',
                            i.FirstUnitDispatchedTime AS 'CallDispatched',
                            i.RouteClosedTime AS 'CallClosed',
                            CAST(i.IncidentKey AS VARCHAR(50)) AS 'Metadata' -- used later to gather related incidents
                        FROM
                            {mvIncidentView} i
                            {clonedIncidentJoin}
                        WHERE
                            i.RouteClosedTime BETWEEN '{timeBegin.ToLocalTime().ToString(_timeFormat)}' AND '{timeEnd.ToLocalTime().ToString(_timeFormat)}'
                            {reportNumberFilter}
                            {agenciesFilter}
                            {clonedIncidentFilter}
            """;

        Logger.Verbose("Executing incidents query (views): {query}", incidentQueryString);

        // The main query gets IncidentQueryTimeout, which is 120 s unless command_timeout is set;
        // follow-up queries get command_timeout as it is.
        var incidents = await connection.QueryAsync<CADIncidentRecord>(incidentQueryString, commandTimeout: IncidentQueryTimeout(commandTimeout));
        // Rows with a blank Number or IncidentType, or with a type in the exclusion list, are
        // dropped. When the view returns several rows for one SysId the first is kept, which also
        // keeps ToDictionary from throwing on a duplicate key.
        var incidentRecords = incidents
            .Where(record => !string.IsNullOrEmpty(record.Number) &&
                             !string.IsNullOrEmpty(record.IncidentType) &&
                             !incidentTypeNotIn.Contains(record.IncidentType.ToLowerInvariant()))
            .GroupBy(record => record.SysId)
            .Select(group => group.First())
            .ToDictionary(p => p.SysId);

        Logger.Information(
            "PremierOne views query returned {RawCount} rows and retained {IncidentCount} incidents for window {TimeBegin} to {TimeEnd}",
            incidents.Count(), incidentRecords.Count, timeBegin, timeEnd);

        // Fetch additional data for incidents
        var idsParam = new { SysIds = incidentRecords.Select(kv => kv.Key) };

        // Try primary: find caller by IsPrimaryCaller flag
        IEnumerable<CallerCandidate> callerCandidates = [];
        // fallbackActive turns on only when the query carrying the INVOLVED-fallback columns
        // succeeded. Otherwise the name fallback stays off even if requested, because the rows
        // lack the columns it reads.
        var fallbackActive = false;
        if (involvedCallerFallback)
        {
            // The ids go through QueryByIdChunks under the parameter name SysIds, which Dapper
            // expands in the IN @SysIds clause. QueryCallerCandidates decides which query variants
            // to try.
            var outcome = await QueryCallerCandidates(
                async sql => await QueryByIdChunks<CallerCandidate>(connection, sql,
                    "SysIds", idsParam.SysIds, commandTimeout, LogEventLevel.Verbose),
                false, mvIncidentView, mvIncidentPersonView, appendCallerRelationship);
            LogCallerQueryOutcome(outcome, "views", incidentRecords.Count, appendCallerRelationship,
                commandTimeout, failures);
            callerCandidates = outcome.Candidates;
            fallbackActive = outcome.FallbackActive;
        }
        else
        {
            // Without the fallback, the SequenceNumber variant is tried first, and any failure
            // triggers the variant without it. If that also fails, the incidents keep no caller
            // data and one caller failure is counted.
            try
            {
                callerCandidates = await QueryByIdChunks<CallerCandidate>(connection,
                    CallerQueryString(false, mvIncidentView, mvIncidentPersonView,
                        includeRelationship: appendCallerRelationship), "SysIds", idsParam.SysIds, commandTimeout,
                    LogEventLevel.Verbose);
            }
            catch
            {
                // Fallback for legacy PremierOne versions that don't have the SequenceNumber column in the
                // IncidentPerson view
                try
                {
                    callerCandidates = await QueryByIdChunks<CallerCandidate>(connection,
                        CallerQueryString(false, mvIncidentView, mvIncidentPersonView, noSeqNum: true,
                            includeRelationship: appendCallerRelationship), "SysIds", idsParam.SysIds, commandTimeout,
                        LogEventLevel.Verbose);
                }
                catch (Exception e)
                {
                    failures.Callers++;
                    Logger.Warning(e,
                        "All caller candidate queries failed for PremierOne views (incidentCount={IncidentCount}, appendCallerRelationship={AppendCallerRelationship}, commandTimeout={CommandTimeout})",
                        incidentRecords.Count, appendCallerRelationship,
                        commandTimeout?.ToString() ?? "(default)");
                }
            }
        }

        // Runs even when the candidate list is empty, in which case no incident is changed.
        AddCallersToIncidents(callerCandidates, incidentRecords, appendCallerRelationship, fallbackActive);

        // Related incidents, responders and comments each catch their own errors, so one failing
        // does not stop the next.
        await LoadRelated(connection, incidentRecords, mvIncidentAssociationView, mvIncidentView, false,
            commandTimeout, failures);
        await LoadResponders(connection, incidentRecords, mvIncidentUnitsView, mvIncidentUnitOfficerView, false,
            commandTimeout, failures);
        await LoadComments(connection, incidentRecords, mvIncidentCommentView, false, commandTimeout, failures);

        return incidentRecords;
    }

    // Table-mode counterpart of the view query: the SQL returns raw columns, and the Process
    // helpers compose number, type, location, names and call received time in C#. The
    // excludelocationdescription, filterclonedincidents and beat settings are not applied here,
    // and LoadRelated is not called.
    private async Task<Dictionary<string, CADIncidentRecord>> QueryIncidentsFromTables(
        IDbConnection connection,
        string agenciesFilter,
        string reportNumberFilter,
        bool callNumberUseReportNumber,
        bool useTimeOffered,
        bool useIncidentStartedDateTime,
        bool useInitialIncidentType,
        List<string> incidentTypeNotIn,
        DateTimeOffset timeBegin,
        DateTimeOffset timeEnd,
        TablesDispositionSource tablesDispo,
        bool appendCallerRelationship,
        bool involvedCallerFallback,
        int? commandTimeout,
        SecondaryQueryFailures failures)
    {
        // Function calls the database function for each route. Column inlines a subquery that
        // concatenates ", CODE - description" entries with FOR XML PATH and strips the leading two
        // characters with STUFF. Code A with description Arrest plus code B without one gives "A -
        // Arrest, B". None selects NULL.
        var dispositionColumn = tablesDispo switch
        {
            TablesDispositionSource.Function => "dbo.GetDispositionDescriptions(ir.IncidentRouteKey)",
            TablesDispositionSource.Column =>
                // Equivalent of dbo.GetDispositionDescriptions: codes joined with " - " descriptions, ordered by date/code
                """
                (SELECT STUFF((
                        SELECT ', ' + LTRIM(RTRIM(dispo.DispositionCode))
                             + ISNULL(' - ' + NULLIF(LTRIM(RTRIM(dispo.DispositionDescription)), ''), '')
                        FROM RST_IM_Incident_Disposition_Current dispo WITH (NOLOCK)
                        WHERE dispo.IncidentRecordSerialNo = i.RecordSerialNo
                            AND NULLIF(LTRIM(RTRIM(dispo.DispositionCode)), '') IS NOT NULL
                        ORDER BY dispo.DispositionDate, dispo.DispositionCode
                        FOR XML PATH(''), TYPE
                    ).value('.', 'NVARCHAR(MAX)'), 1, 2, ''))
                """,
            _ => "NULL",
        };

        // Build incident number based on preferences
        var incidentNumberColumn = callNumberUseReportNumber ? "i.ReportNumber," : "";

        // The inner join to the route table returns one row per route, each filtered on its own
        // RouteClosedTime, and the loop below keeps the first row per SysId. Scheduled incidents
        // are excluded. The primary-caller join supplies the caller name and phone, and links to
        // the 911 call for TimeReceivedAtSwitch and TimeOffered. Call taker names come through the
        // CAD user and agency joins. ReportNumber is selected only when usereportnumber is on.
        var unformattedIncidentQueryString = $"""
        SELECT
            i.RecordSerialNo AS 'SysId',
            i.IncidentNumber AS 'Number',
            {incidentNumberColumn}
            i.IncidentTypeCode,
            i.InitialIncidentTypeCode,
            i.ModifyingCircumstanceCode,
            ip.Phone AS 'CallerNumber',
            ip.FirstName AS 'CallerFirstName',
            ip.LastName AS 'CallerLastName',
            i.AgencyId AS 'Agency',
            i.ReportingDistrictName AS 'AgencyType',
            i.IncidentDate AS 'IncidentDate',
            {dispositionColumn} AS 'Disposition',
            i.Location,
            i.Apartment,
            i.Building,
            i.Floor,
            i.Subdivision,
            i.LocationDescription,
            i.CurrentPriorityKey AS Priority,
            i.Latitude,
            i.Longitude,
            i.DeviceId AS 'CallPosition',
            i.UserId AS 'CallTakerId',
            eu.Common_Name AS 'CallTakerFirstName',
            eu.Surname AS 'CallTakerLastName',
            i.CallSource AS 'CallSource',
            e911.TimeReceivedAtSwitch,
            e911.TimeOffered,
            i.IncidentStartedDateTime,
            ir.FirstUnitDispatchedTime AS 'CallDispatched',
            ir.RouteClosedTime AS 'CallClosed',
            ir.AreaName AS 'ResponseArea'
        FROM
            RST_IM_Incident_Current i WITH (NOLOCK)
            INNER JOIN RST_IM_Incident_Route_Current ir WITH (NOLOCK) ON ir.IncidentRecordSerialNo = i.RecordSerialNo
            LEFT OUTER JOIN RST_IM_Incident_ReportNumber_Current irn WITH (NOLOCK) ON irn.IncidentRecordSerialNo = i.RecordSerialNo
            LEFT OUTER JOIN RST_IM_Person_Current ip WITH (NOLOCK) ON i.RecordSerialNo = ip.IncidentRecordSerialNo AND ip.IsPrimaryCaller = 1 AND ip.IsActive = 1
            LEFT OUTER JOIN RST_E911_Calls_Current e911 WITH (NOLOCK) ON e911.CallKey = ip.E911CallKey
            LEFT OUTER JOIN RSU_PR_CADUser cu WITH (NOLOCK) ON cu.CadUserKey = i.CreateUserKey
            LEFT OUTER JOIN RSU_PR_Agency a WITH (NOLOCK) ON a.AgencyKey = cu.AgencyKey
            LEFT OUTER JOIN RSU_EUser_User eu WITH (NOLOCK) ON eu.User_Id = cu.CadUserId AND eu.Agency_Id = a.AgencyId
        WHERE
            (i.IsScheduled = 0 OR i.IsScheduled is null)
            AND ir.RouteClosedTime BETWEEN '{timeBegin.ToLocalTime().ToString(_timeFormat)}' AND '{timeEnd.ToLocalTime().ToString(_timeFormat)}'
            {reportNumberFilter}
            {agenciesFilter}
        """;

        // Unlike the follow-up loaders, a failure of the main query is logged and rethrown. That
        // fails the whole run instead of uploading partial data.
        var incidents = new List<IdiosyncraticIncident>();
        try
        {
            incidents = (await LoggedQuery<IdiosyncraticIncident>(connection, unformattedIncidentQueryString, null,
                IncidentQueryTimeout(commandTimeout), LogEventLevel.Warning)).ToList();
        }
        catch (Exception e)
        {
            Logger.Error(e, "Failed to query incidents");
            throw;
        }

        var normalIncidents = new Dictionary<string, CADIncidentRecord>();
        // Rows are skipped when the SysId, the composed call number or the composed type is blank,
        // or when the type is excluded; these are the same rules the view query applies.
        foreach (var record in incidents)
        {
            var incidentSysId = record.SysId;
            if (string.IsNullOrEmpty(incidentSysId))
                continue;

            var callNumber = ProcessCallNumber(record, callNumberUseReportNumber);
            if (string.IsNullOrEmpty(callNumber))
                continue;

            var incidentType = ProcessIncidentType(record, useInitialIncidentType);

            if (string.IsNullOrEmpty(incidentType) ||
                incidentTypeNotIn.Contains(incidentType.ToLowerInvariant()))
                continue;

            var location = ProcessLocation(record);
            var callReceivedTime = ProcessCallReceivedTime(record, useTimeOffered, useIncidentStartedDateTime);
            // CallerName here comes from the primary-caller join; AddCallersToIncidents overwrites
            // it for any incident that has caller candidates.
            var callerName = ProcessName(record.CallerFirstName, record.CallerLastName);
            var callTakerName = ProcessName(record.CallTakerFirstName, record.CallTakerLastName);

            // A disposition longer than 255 characters is cut by TrimDispositionToLimit, and the
            // warning fires only when something was removed.
            var disposition = TrimDispositionToLimit(record.Disposition);
            if (record.Disposition != null && disposition.Length < record.Disposition.Length)
                Logger.Warning(
                    "Incident {SysId} disposition trimmed from {OriginalLength} to {TrimmedLength} characters to fit the CommsCoach limit",
                    incidentSysId, record.Disposition.Length, disposition.Length);

            var cadIncidentRecord = new CADIncidentRecord
            {
                SysId = incidentSysId,
                Number = callNumber,
                IncidentType = incidentType,
                CallerNumber = record.CallerNumber,
                CallerName = callerName,
                Agency = record.Agency,
                AgencyType = record.AgencyType,
                IncidentDate = record.IncidentDate,
                Disposition = disposition,
                Location = location,
                Priority = record.Priority,
                Latitude = record.Latitude,
                Longitude = record.Longitude,
                CallPosition = record.CallPosition,
                CallTakerId = record.CallTakerId,
                CallTakerName = callTakerName,
                CallSource = record.CallSource,
                CallReceivedTime = callReceivedTime,
                DispatchQueueAt = record.CallDispatched,
                ClosedAt = record.CallClosed
            };

            // The first surviving row per SysId wins, just as the view mode's GroupBy-First does.
            if (!normalIncidents.ContainsKey(record.SysId))
                normalIncidents[record.SysId] = cadIncidentRecord;
        }

        Logger.Information(
            "PremierOne tables query returned {RawCount} rows and retained {IncidentCount} incidents for window {TimeBegin} to {TimeEnd}",
            incidents.Count, normalIncidents.Count, timeBegin, timeEnd);

        // Fetch dispatch and notes data
        var idsParam = new { SysIds = normalIncidents.Select(kv => kv.Key) };

        // The SequenceNumber query is tried first; a failure falls back to the query without that column
        IEnumerable<CallerCandidate> callerCandidates = [];
        var fallbackActive = false;
        // Uses the same caller selection as view mode: passing true makes CallerQueryString read
        // the person and incident tables instead of views.
        if (involvedCallerFallback)
        {
            var outcome = await QueryCallerCandidates(
                async sql => await QueryByIdChunks<CallerCandidate>(connection, sql,
                    "SysIds", idsParam.SysIds, commandTimeout, LogEventLevel.Verbose),
                true, null, null, appendCallerRelationship);
            LogCallerQueryOutcome(outcome, "tables", normalIncidents.Count, appendCallerRelationship,
                commandTimeout, failures);
            callerCandidates = outcome.Candidates;
            fallbackActive = outcome.FallbackActive;
        }
        else
        {
            try
            {
                callerCandidates =
                    await QueryByIdChunks<CallerCandidate>(connection,
                        CallerQueryString(true, noSeqNum: false, includeRelationship: appendCallerRelationship),
                        "SysIds", idsParam.SysIds, commandTimeout, LogEventLevel.Verbose);
            }
            catch
            {
                Logger.Verbose("No SequenceNumber; Falling back to RecordSerialNo");
                try
                {
                    callerCandidates =
                        await QueryByIdChunks<CallerCandidate>(connection,
                            CallerQueryString(true, noSeqNum: true, includeRelationship: appendCallerRelationship),
                            "SysIds", idsParam.SysIds, commandTimeout, LogEventLevel.Verbose);
                }
                catch (Exception e)
                {
                    failures.Callers++;
                    Logger.Warning(e,
                        "All caller candidate queries failed for PremierOne tables (incidentCount={IncidentCount}, appendCallerRelationship={AppendCallerRelationship}, commandTimeout={CommandTimeout})",
                        normalIncidents.Count, appendCallerRelationship,
                        commandTimeout?.ToString() ?? "(default)");
                }
            }
        }

        // Callers, responders and comments touch different fields; related incidents are not
        // loaded in table mode.
        AddCallersToIncidents(callerCandidates, normalIncidents, appendCallerRelationship, fallbackActive);
        await LoadResponders(connection, normalIncidents, String.Empty, String.Empty, true, commandTimeout,
            failures);
        await LoadComments(connection, normalIncidents, String.Empty, true, commandTimeout, failures);

        return normalIncidents;
    }

    private string ProcessCallNumber(IdiosyncraticIncident record, bool useReportNumber)
    {
        // CoalesceStrings skips null, empty and whitespace values. With Number null and
        // ReportNumber R123, the result is R123 whichever order applies. With both blank, the
        // empty result makes the caller skip the row.
        return useReportNumber
            ? CoalesceStrings(record.ReportNumber, record.Number)
            : CoalesceStrings(record.Number, record.ReportNumber);
    }

    private string ProcessIncidentType(IdiosyncraticIncident record, bool useInitialIncidentType)
    {
        // Uses the same composition as the view SQL: type FIRE with modifier STRUC gives
        // FIRE/STRUC. A missing type code returns empty even when a modifier exists, and the row
        // is dropped.
        var incidentTypeCode = useInitialIncidentType ? record.InitialIncidentTypeCode : record.IncidentTypeCode;

        var modifyingCircumstanceCode = record.ModifyingCircumstanceCode;

        return string.IsNullOrEmpty(incidentTypeCode)
            ? string.Empty
            : string.IsNullOrEmpty(modifyingCircumstanceCode)
                ? incidentTypeCode
                : $"{incidentTypeCode}/{modifyingCircumstanceCode}";
    }

    private string ProcessLocation(IdiosyncraticIncident record)
    {
        // Parts are joined with spaces in a fixed order, and blank ones are skipped.
        // LocationDescription is included whenever it is non-blank.
        var parts = new List<string>();
        AddIfNotEmpty(parts, record.Location);
        AddIfNotEmpty(parts, record.Apartment);
        AddIfNotEmpty(parts, record.Building);
        AddIfNotEmpty(parts, record.Floor);
        AddIfNotEmpty(parts, record.Subdivision);
        AddIfNotEmpty(parts, record.LocationDescription);

        return string.Join(" ", parts).Trim();
    }

    private DateTime? ProcessCallReceivedTime(IdiosyncraticIncident record, bool useTimeOffered,
        bool useIncidentStartedDateTime)
    {
        var timeReceivedAtSwitch = record.TimeReceivedAtSwitch;
        var timeOffered = record.TimeOffered;
        var incidentStartedDateTime = record.IncidentStartedDateTime;

        // useTimeOffered is checked first, so with both flags on TimeOffered leads. Each order
        // falls through nulls: with TimeReceivedAtSwitch null and TimeOffered set, the default
        // order returns TimeOffered.
        if (useTimeOffered)
            return timeOffered ?? timeReceivedAtSwitch ?? incidentStartedDateTime;
        if (useIncidentStartedDateTime)
            return incidentStartedDateTime ?? timeReceivedAtSwitch ?? timeOffered;
        return timeReceivedAtSwitch ?? timeOffered ?? incidentStartedDateTime;
    }

    // Upper bound on disposition length, enforced on the table path.
    private const int MaxDispositionLength = 255;

    // Dispositions are comma-and-space separated, so cut at the last complete entry within the limit; a single
    // entry longer than that falls back to a hard truncation.
    internal static string TrimDispositionToLimit(string? disposition)
    {
        // Null becomes the empty string. Take a 300-character list whose last ", " before index
        // 255 sits at index 240: LastIndexOf searches backward from 255, finds 240, and the first
        // 240 characters are returned, dropping the partial entry. A match at 0, or no match,
        // falls back to the first 255 characters.
        if (string.IsNullOrEmpty(disposition) || disposition.Length <= MaxDispositionLength)
            return disposition ?? string.Empty;

        var separator = disposition.LastIndexOf(", ", MaxDispositionLength,
            StringComparison.Ordinal);
        return separator > 0
            ? disposition[..separator]
            : disposition[..MaxDispositionLength];
    }

    private static string ProcessName(string firstName, string lastName)
    {
        // Blank parts are skipped, so a missing first name gives just the last name, and two
        // blanks give the empty string, which callers treat as no name.
        var parts = new List<string>();
        AddIfNotEmpty(parts, firstName);
        AddIfNotEmpty(parts, lastName);

        return string.Join(" ", parts).Trim();
    }

    // Returns null when the value is absent, non-numeric or not positive
    internal static int? ParseCommandTimeout(string? raw)
    {
        // " 45 " gives 45, while "0", "-5" and "abc" give null.
        if (string.IsNullOrWhiteSpace(raw))
            return null;
        return int.TryParse(raw.Trim(), out var value) && value > 0 ? value : null;
    }

    // Reads command_timeout and warns when a non-blank value cannot be used. It then clamps the
    // value to the ceiling and warns again when the result undercuts the 120 s incident default.
    // For example, 900 becomes 600 with a warning, and 60 stays 60 with a warning that the main
    // query will use 60. Null means every query keeps its own default.
    private int? GetCommandTimeout(IJobExecutionContext context)
    {
        context.MergedJobDataMap.TryGetString("command_timeout", out var raw);
        var parsed = ParseCommandTimeout(raw);
        if (parsed is null && !string.IsNullOrWhiteSpace(raw))
            Logger.Warning(
                "Invalid PremierOne command_timeout value {Value}; using connector defaults", raw);

        var clamped = ClampCommandTimeout(parsed);

        if (parsed is int requested && clamped is int effective && effective != requested)
            Logger.Warning(
                "PremierOne command_timeout={Requested}s exceeds the {Max}s ceiling; using {Effective}s",
                requested, MaxCommandTimeoutSeconds, effective);

        if (clamped is int bounded && bounded < DefaultIncidentQueryTimeoutSeconds)
            Logger.Warning(
                "PremierOne command_timeout={CommandTimeout}s is below the {Default}s default for the main incident query, which will now use the lower value",
                bounded, DefaultIncidentQueryTimeoutSeconds);

        return clamped;
    }

    // Caps a configured timeout at the maximum
    internal static int? ClampCommandTimeout(int? seconds)
    {
        // Null passes through untouched, 900 becomes 600, and any value of 600 or less is returned
        // as given.
        return seconds is > MaxCommandTimeoutSeconds
            ? MaxCommandTimeoutSeconds
            : seconds;
    }

    // Ceiling for command_timeout; higher values are lowered to it.
    private const int MaxCommandTimeoutSeconds = 600; // 10 minutes
    // Used for the main incident queries, the call-taker history query and the close-time lookup
    // whenever command_timeout is unset.
    private const int DefaultIncidentQueryTimeoutSeconds = 120; // 2 minutes

    // Follow-up queries receive the raw command_timeout instead. A null timeout passed to Dapper
    // leaves the command's own default in place.
    internal static int? IncidentQueryTimeout(int? configured)
        => configured ?? DefaultIncidentQueryTimeoutSeconds;

    // Per-interval multipliers, one for each mode, used only by WorstCaseRunDuration.
    private const int WorstCaseViewsQueryAttemptsPerInterval = 7;
    private const int WorstCaseTablesQueryAttemptsPerInterval = 5;

    // Used to warn when one run's commands could take longer than the poll interval (runs don't overlap, so the
    // next run is skipped).
    internal static TimeSpan WorstCaseRunDuration(int commandTimeoutSeconds, int queryIntervals, bool useTables,
        bool involvedCallerFallback = false)
    {
        // Multiplies the timeout by the number of intervals and by the attempt count for the mode,
        // plus the fallback's extra attempts. For example, 60 s over 2 intervals in table mode
        // with the fallback on gives 60 × 2 × (5 + 4) = 1080 s, or 18 minutes.
        var attempts = (useTables ? WorstCaseTablesQueryAttemptsPerInterval : WorstCaseViewsQueryAttemptsPerInterval) +
                       (involvedCallerFallback ? InvolvedCallerFallbackExtraQueryAttempts : 0);
        return TimeSpan.FromSeconds((double) commandTimeoutSeconds * queryIntervals * attempts);
    }

    // Loads dispatched units for all incidents in one query, with the ids inlined as quoted
    // literals, then appends each responder to its incident. Units whose ids are not in the
    // dictionary are dropped. Any exception is caught, counted under Responders and logged with up
    // to five sample ids, and those incidents go up without responders.
    private async Task LoadResponders(IDbConnection connection, Dictionary<string, CADIncidentRecord> incidentRecords,
        string mvIncidentUnitsView, string mvIncidentUnitOfficerView, bool useTables, int? commandTimeout,
        SecondaryQueryFailures failures)
    {
        var incidentIdList = incidentRecords.Keys.Select(x => "'" + x + "'").ToList();
        if (!incidentIdList.Any())
            return;

        try
        {
            string cadIncidentRespondersQuery;
            if (useTables)
            {
                cadIncidentRespondersQuery = $"""
                                              SELECT
                                                  idu.IncidentRecordSerialNo AS 'IncidentId',
                                                  iuo.PersonnelCode AS 'PersonnelId',
                                                  idu.Callsign AS 'UnitName',
                                                  idu.UserId AS 'DispatchedBy',
                                                  idu.DispatchTime AS 'DispatchedAt',
                                                  idu.EnrouteTime AS 'EnrouteAt',
                                                  idu.OnSceneTime AS 'ArrivedAt',
                                                  idu.ClearTime AS 'ClearedAt'
                                              FROM
                                                  RST_IM_Dispatched_Unit_Current idu WITH (NOLOCK)
                                                  INNER JOIN RST_IM_Incident_Current i WITH (NOLOCK) ON idu.IncidentRecordSerialNo = i.RecordSerialNo
                                                  LEFT OUTER JOIN MV_IncidentUnitOfficer iuo ON iuo.RecordSerialNo = idu.RecordSerialNo AND iuo.UnitKey = idu.UnitKey
                                              WHERE
                                                  idu.IncidentRecordSerialNo IN({string.Join(",", incidentIdList)})
                                              """;
            }
            else
            {
                cadIncidentRespondersQuery = $"""
                                              SELECT
                                                  iu.IncidentRecordSerialNo AS 'IncidentId',
                                                  iuo.PersonnelCode AS 'PersonnelId',
                                                  iu.Callsign AS 'UnitName',
                                                  iu.UserId AS 'DispatchedBy',
                                                  iu.DispatchTime AS 'DispatchedAt',
                                                  iu.EnrouteTime AS 'EnrouteAt',
                                                  iu.OnSceneTime AS 'ArrivedAt',
                                                  iu.ClearTime AS 'ClearedAt'
                                              FROM
                                                  {mvIncidentUnitsView} iu
                                                  LEFT OUTER JOIN {mvIncidentUnitOfficerView} iuo ON iuo.RecordSerialNo = iu.RecordSerialNo AND iuo.UnitKey = iu.UnitKey
                                              WHERE
                                                  iu.IncidentRecordSerialNo IN({string.Join(",", incidentIdList)})
                                              """;
            }

            Logger.Verbose("Executing responders query: {cadIncidentRespondersQuery}", cadIncidentRespondersQuery);

            var reponders = await connection.QueryAsync<CADIncidentResponder>(cadIncidentRespondersQuery, commandTimeout: commandTimeout);

            foreach (var responder in reponders)
            {
                // A unit with an arrival time but no dispatch time gets ArrivedAt copied into
                // DispatchedAt, so it still has a start time. A unit with neither keeps a null
                // DispatchedAt.
                if (!responder.DispatchedAt.HasValue && responder.ArrivedAt.HasValue)
                {
                    Logger.Verbose(
                        "Responder {UnitName} on incident {IncidentId} has null DispatchTime; using ArrivedAt as window start",
                        responder.UnitName, responder.IncidentId);
                    responder.DispatchedAt = responder.ArrivedAt;
                }

                if (incidentRecords.ContainsKey(responder.IncidentId))
                    incidentRecords[responder.IncidentId].Responders.Add(responder);
            }
        }
        catch (Exception e)
        {
            failures.Responders++;
            Logger.Warning(e,
                "Error executing responders query for {IncidentCount} incidents (useTables={UseTables}, unitsView={UnitsView}, officerView={OfficerView}, commandTimeout={CommandTimeout}, sampleIncidentIds={SampleIncidentIds}); these incidents will be uploaded without responders or dispatcher attribution",
                incidentRecords.Count, useTables,
                useTables ? "RST_IM_Dispatched_Unit_Current" : mvIncidentUnitsView,
                useTables ? "MV_IncidentUnitOfficer" : mvIncidentUnitOfficerView,
                commandTimeout?.ToString() ?? "(default)",
                incidentRecords.Keys.Take(5).ToArray());
        }
    }

    // Follows the same shape as LoadResponders: one query with inlined ids, notes appended to the
    // matching incidents, and any failure counted under Comments and logged. The table query also
    // requires the incident to have an IncidentNumber.
    private async Task LoadComments(IDbConnection connection, Dictionary<string, CADIncidentRecord> incidentRecords,
        string mvIncidentCommentView, bool useTables, int? commandTimeout, SecondaryQueryFailures failures)
    {
        var incidentIdList = incidentRecords.Keys.Select(x => "'" + x + "'").ToList();

        if (!incidentIdList.Any())
            return;

        try
        {
            string cadIncidentRecordNotesQuery;
            if (useTables)
            {
                cadIncidentRecordNotesQuery = $"""
                                              SELECT
                                                  CAST(ic.IncidentCommentKey AS VARCHAR(50)) AS 'NoteId',
                                                  ic.IncidentRecordSerialNo AS 'IncidentId',
                                                  ic.Comments AS 'Note',
                                                  ic.UserId AS 'NoteBy',
                                                  ic.DateCommented AS 'NoteAt'
                                              FROM
                                                  RST_IM_Incident_Comment ic WITH (NOLOCK)
                                                  INNER JOIN RST_IM_Incident_Current i WITH (NOLOCK) ON i.RecordSerialNo = ic.IncidentRecordSerialNo
                                              WHERE
                                                  ic.IncidentRecordSerialNo IN({string.Join(",", incidentIdList)})
                                                  AND i.IncidentNumber IS NOT NULL
                                              """;
            }
            else
            {
                cadIncidentRecordNotesQuery = $"""
                                              SELECT
                                                  CAST(ic.IncidentCommentKey AS VARCHAR(50)) AS 'NoteId',
                                                  ic.IncidentRecordSerialNo AS 'IncidentId',
                                                  ic.Comments AS 'Note',
                                                  ic.UserId AS 'NoteBy',
                                                  ic.DateCommented AS 'NoteAt'
                                              FROM
                                                  {mvIncidentCommentView} ic
                                              WHERE
                                                  ic.IncidentRecordSerialNo IN({string.Join(",", incidentIdList)})
                                              """;
            }

            Logger.Verbose("Executing comments query: {cadIncidentRecordNotesQuery}", cadIncidentRecordNotesQuery);

            var notes =
                await connection.QueryAsync<CADIncidentRecordNote>(cadIncidentRecordNotesQuery, commandTimeout: commandTimeout);

            foreach (var note in notes)
                if (incidentRecords.ContainsKey(note.IncidentId))
                    incidentRecords[note.IncidentId].Notes.Add(note);
        }
        catch (Exception e)
        {
            failures.Comments++;
            Logger.Warning(e,
                "Error executing comments query for {IncidentCount} incidents (useTables={UseTables}, commandTimeout={CommandTimeout}); these incidents will be uploaded without comments",
                incidentRecords.Count, useTables, commandTimeout?.ToString() ?? "(default)");
        }
    }

    // Optional premise hazards loading, failures are logged and swallowed so the rest of the incident data is still uploaded.
    private Task<int> LoadPremiseHazards(
        IDbConnection connection,
        Dictionary<string, CADIncidentRecord> incidentRecords,
        bool includeType,
        int? commandTimeout,
        SecondaryQueryFailures failures,
        PremiseHazardHold? hold)
    {
        // Only supplies the Dapper query delegate and the instance logger. The hold and fallback
        // logic sits in the static ApplyPremiseHazards, which takes the query as a delegate.
        return ApplyPremiseHazards(
            async query =>
            {
                Logger.Verbose("Executing premise hazards query: {query}", query);
                return await connection.QueryAsync<PremiseHazardRecord>(query,
                    commandTimeout: commandTimeout);
            },
            incidentRecords, includeType, commandTimeout, failures, Logger, hold);
    }

    // Runs the premise hazard queries through the given delegate and attaches the hazards to the incidents.
    // Returns the number of incidents withheld for a later run.
    internal static async Task<int> ApplyPremiseHazards(
        Func<string, Task<IEnumerable<PremiseHazardRecord>>> runQuery,
        Dictionary<string, CADIncidentRecord> incidentRecords,
        bool includeType,
        int? commandTimeout,
        SecondaryQueryFailures failures,
        ILogger logger,
        PremiseHazardHold? hold = null,
        Func<Exception, bool>? typeSourceUnavailable = null)
    {
        // An empty dictionary returns 0 without querying. With types requested,
        // QueryPremiseHazards already falls back on recognised type-source errors. Any other
        // failure is handled by the catch clauses below. Without types, the failure is counted and
        // hazards are skipped. With types and a hold, HoldIncidentsWithHazards decides which
        // incidents leave this upload. With types and no hold, the exception reaches the caller.
        if (incidentRecords.Count == 0)
            return 0;

        var incidentIdList = string.Join(",", incidentRecords.Keys.Select(x => "'" + x + "'"));

        var held = 0;
        PremiseHazardQueryResult result;
        try
        {
            result = await QueryPremiseHazards(runQuery, incidentIdList, includeType, typeSourceUnavailable);
        }
        catch (Exception e) when (!includeType)
        {
            // Hazards are supplementary data; losing them must not take the rest of the incident data down with them
            failures.OptionalLoaders++;
            logger.Warning(e,
                "Continuing without premise hazards (commandTimeout={CommandTimeout})",
                commandTimeout?.ToString() ?? "(default)");
            return 0;
        }
        catch (Exception e) when (hold is not null)
        {
            (result, held) = await HoldIncidentsWithHazards(runQuery, incidentIdList, incidentRecords,
                hold, e, commandTimeout, failures, logger);
        }

        // Set when the typed query failed in a way the type-source check recognised and the
        // description query then succeeded. Hazards still go out, without types, and this counts
        // as one optional loader failure.
        if (result.TypeQueryError is not null)
        {
            failures.OptionalLoaders++;
            logger.Warning(result.TypeQueryError,
                "Premise hazard type source is unavailable; sending {IncidentCount} incidents with hazard descriptions only (commandTimeout={CommandTimeout})",
                incidentRecords.Count, commandTimeout?.ToString() ?? "(default)");
        }

        // Each incident that has hazard text gets its AdditionalContext replaced by the joined
        // text. Hazards for ids no longer in the dictionary, such as held ones, are ignored.
        foreach (var (incidentId, additionalContext) in BuildPremiseHazardContexts(result.Rows, result.TypesIncluded))
            if (incidentRecords.TryGetValue(incidentId, out var record))
                record.AdditionalContext = additionalContext;

        return held;
    }

    // Used when the premise hazard query fails while a hold is in place: incidents with hazards whose route closed
    // at or after the release boundary are removed from this upload; the rest go out with description-only
    // hazards. Returns those descriptions plus the number of held incidents.
    private static async Task<(PremiseHazardQueryResult Result, int Held)> HoldIncidentsWithHazards(
        Func<string, Task<IEnumerable<PremiseHazardRecord>>> runQuery,
        string incidentIdList,
        Dictionary<string, CADIncidentRecord> incidentRecords,
        PremiseHazardHold hold,
        Exception typeQueryError,
        int? commandTimeout,
        SecondaryQueryFailures failures,
        ILogger logger)
    {
        // Reruns the untyped query to learn which incidents have hazards. If that also fails
        // nothing is known, so every incident becomes a candidate and no hazard text is attached.
        List<PremiseHazardRecord> rows;
        HashSet<string> candidates;
        try
        {
            rows = (await runQuery(PremiseHazardsQueryString(incidentIdList, false))).ToList();
            candidates = rows
                .Where(r => r.IncidentId is not null && incidentRecords.ContainsKey(r.IncidentId))
                .Select(r => r.IncidentId!)
                .ToHashSet();
        }
        catch (Exception e)
        {
            logger.Warning(e,
                "Premise hazard description query also failed (commandTimeout={CommandTimeout})",
                commandTimeout?.ToString() ?? "(default)");
            rows = [];
            candidates = incidentRecords.Keys.ToHashSet();
        }

        // A failed or skipped close-time lookup leaves this empty, so no candidate is held and all
        // of them are released without types.
        IReadOnlyDictionary<string, DateTime?> closedTimes = new Dictionary<string, DateTime?>();
        try
        {
            if (candidates.Count > 0)
                closedTimes = await hold.LoadClosedTimes(candidates);
        }
        catch (Exception e)
        {
            logger.Warning(e,
                "Premise hazard close-time lookup failed (commandTimeout={CommandTimeout})",
                commandTimeout?.ToString() ?? "(default)");
        }

        // With ReleaseBefore at 09:30, a candidate closed at 09:45 is held and removed from
        // incidentRecords. One closed at 09:10, or one with no closed time returned, is released.
        var held = candidates.Where(id => closedTimes.TryGetValue(id, out var closedAt)
            && closedAt is { } value && value >= hold.ReleaseBefore).ToHashSet();
        foreach (var incidentId in held)
            incidentRecords.Remove(incidentId);

        // Released candidates go out without hazard types; however many there are, they count as
        // one optional loader failure.
        var released = candidates.Count - held.Count;
        if (released > 0)
            failures.OptionalLoaders++;

        logger.Error(typeQueryError,
            "Premise hazard query failed; holding {HeldCount} incidents for the next run and sending {ReleasedCount} without hazard types (commandTimeout={CommandTimeout})",
            held.Count, released, commandTimeout?.ToString() ?? "(default)");

        // Hazard rows of held incidents are filtered out, and the removal above keeps those
        // incidents out of this upload.
        return (new PremiseHazardQueryResult(
            rows.Where(r => r.IncidentId is null || !held.Contains(r.IncidentId)).ToList(),
            TypesIncluded: false,
            TypeQueryError: null), held.Count);
    }

    // Incidents whose route closed at or after this boundary may still be seen again by a later run, so they are
    // held. For fixed-window runs nothing is held.
    internal static DateTime PremiseHazardReleaseBefore(bool timeFixed, DateTimeOffset windowBegin,
        DateTimeOffset windowEnd, DateTimeOffset now, TimeSpan? pollInterval)
    {
        // For a rolling window, the boundary is the later of two values: the window midpoint, and
        // now plus two polls minus the window length. Take a 09:00–10:00 window run at 10:00 with
        // a five-minute poll. The midpoint is 09:30, and the second term is 10:00 + 10 min − 60
        // min = 09:10, so the boundary is 09:30. The value is converted to local wall-clock time
        // to match the closed times the queries return.
        if (timeFixed)
            return DateTime.MinValue;
        var windowLength = windowEnd - windowBegin;
        var inputCutoff = windowBegin + windowLength / 2;
        var hazardCutoff = now + 2 * (pollInterval ?? TimeSpan.Zero) - windowLength;
        return (inputCutoff > hazardCutoff ? inputCutoff : hazardCutoff).ToLocalTime().DateTime;
    }

    // Queries RouteClosedTime for the candidate ids within the run's window, with the ids inlined
    // as literals. Several rows for one id reduce to the earliest time. Ids outside the window are
    // absent from the result, so HoldIncidentsWithHazards releases them.
    private async Task<IReadOnlyDictionary<string, DateTime?>> LoadRouteClosedTimes(
        IDbConnection connection, string mvIncidentView, IReadOnlyCollection<string> incidentIds,
        DateTimeOffset timeBegin, DateTimeOffset timeEnd, int? commandTimeout)
    {
        var queryString = $"""
            SELECT
                i.RecordSerialNo AS 'IncidentId',
                i.RouteClosedTime AS 'ClosedAt'
            FROM
                {mvIncidentView} i
            WHERE
                i.RecordSerialNo IN({string.Join(",", incidentIds.Select(x => "'" + x + "'"))})
                AND i.RouteClosedTime BETWEEN '{timeBegin.ToLocalTime().ToString(_timeFormat)}' AND '{timeEnd.ToLocalTime().ToString(_timeFormat)}'
            """;

        var rows = await LoggedQuery<IncidentClosedTime>(connection, queryString,
            null, IncidentQueryTimeout(commandTimeout), LogEventLevel.Warning);
        return rows.Where(r => r.IncidentId is not null)
            .GroupBy(r => r.IncidentId!)
            .ToDictionary(g => g.Key, g => g.Min(r => r.ClosedAt));
    }

    // Dapper row for the close-time lookup, matched by column alias.
    private sealed class IncidentClosedTime
    {
        public string? IncidentId { get; set; }
        public DateTime? ClosedAt { get; set; }
    }

    /// <summary>
    /// Runs the premise hazard SQL query and, when hazard type support is requested, falls back to descriptions
    /// only if the type source turns out to be unavailable.
    /// </summary>
    /// <param name="typeSourceUnavailable">
    /// Decides whether a failed type query means the type source is unavailable.
    /// </param>
    internal static async Task<PremiseHazardQueryResult> QueryPremiseHazards(
        Func<string, Task<IEnumerable<PremiseHazardRecord>>> runQuery,
        string incidentIdList,
        bool includeType,
        Func<Exception, bool>? typeSourceUnavailable = null)
    {
        // The default decision reads SqlException.Number, so a non-SQL exception or an unlisted
        // number propagates instead of falling back. With includeType off only the description
        // query runs, and its exceptions propagate to ApplyPremiseHazards.
        typeSourceUnavailable ??= e => PremiseHazardTypeSourceUnavailable(
            (e as SqlException)?.Number);

        Exception? typeQueryError = null;
        if (includeType)
        {
            try
            {
                return new PremiseHazardQueryResult(
                    await runQuery(PremiseHazardsQueryString(incidentIdList, true)),
                    TypesIncluded: true, TypeQueryError: null);
            }
            catch (Exception e) when (typeSourceUnavailable(e))
            {
                typeQueryError = e;
            }
        }

        return new PremiseHazardQueryResult(
            await runQuery(PremiseHazardsQueryString(incidentIdList, false)),
            false, typeQueryError);
    }

    // SQL error numbers that mean the type source cannot be used: missing column or object (207/208) and
    // permission denied (229/230).
    internal static bool PremiseHazardTypeSourceUnavailable(int? sqlErrorNumber) =>
        sqlErrorNumber is 207 or 208 or 229 or 230;

    // The typed variant left-joins the premise detail table, so a transaction with several detail
    // rows repeats once per type. It orders by incident, time and transaction so each incident's
    // hazards keep a stable order. The untyped variant returns one row per history entry,
    // unordered. The ids arrive already quoted and joined.
    internal static string PremiseHazardsQueryString(string incidentIdList, bool includeType)
    {
        return includeType
            ? $"""
            SELECT
                ih.IncidentRecordSerialNo AS 'IncidentId',
                ih.TransactionDescription AS 'Description',
                CAST(ih.TransactionKey AS VARCHAR(50)) AS 'TransactionKey',
                pd.PremiseHazardTypeCode AS 'TypeCode'
            FROM
                MV_IncidentHistory ih
                LEFT OUTER JOIN RST_HIST_PremiseDetail pd WITH (NOLOCK) ON pd.TransactionKey = ih.TransactionKey
            WHERE
                ih.IncidentRecordSerialNo IN({incidentIdList})
                AND ih.TransactionType = 'PREM/HAZ'
            ORDER BY ih.IncidentRecordSerialNo, ih.Timestamp, ih.TransactionKey
            """
            : $"""
            SELECT
                ih.IncidentRecordSerialNo AS 'IncidentId',
                ih.TransactionDescription AS 'Description'
            FROM
                MV_IncidentHistory ih
            WHERE
                ih.IncidentRecordSerialNo IN({incidentIdList})
                AND ih.TransactionType = 'PREM/HAZ'
            """;
    }

    // Joins each incident's hazards with " | ". With types, rows that share TransactionKey and description form one
    // hazard whose types are collected case-insensitively.
    internal static Dictionary<string, string> BuildPremiseHazardContexts(
        IEnumerable<PremiseHazardRecord> rows, bool includeType)
    {
        // Take three rows for one incident: (K1, "Dog", BITE), (K1, "Dog", animal) and (K2, "Gas",
        // null). They give "[animal, BITE] Dog | Gas". The first two share a key and description,
        // so their types merge into one sorted, case-insensitive set. A row with a null
        // TransactionKey starts a new entry. Incidents whose entries are all blank get no context.
        var contexts = new Dictionary<string, string>();
        foreach (var group in rows.Where(r => r.IncidentId is not null).GroupBy(r => r.IncidentId!))
        {
            List<string> parts;
            if (!includeType)
            {
                parts = group.Where(h => !string.IsNullOrEmpty(h.Description)).Select(h => h.Description!).ToList();
            }
            else
            {
                var occurrences = new List<(string Description, SortedSet<string> Types)>();
                var keys = new Dictionary<(string TransactionKey, string? Description), int>();
                foreach (var hazard in group)
                {
                    if (hazard.TransactionKey is null
                        || !keys.TryGetValue((hazard.TransactionKey, hazard.Description), out var index))
                    {
                        index = occurrences.Count;
                        occurrences.Add((hazard.Description, new SortedSet<string>(StringComparer.OrdinalIgnoreCase)));
                        if (hazard.TransactionKey is not null)
                            keys[(hazard.TransactionKey, hazard.Description)] = index;
                    }

                    var type = hazard.TypeCode?.Trim();
                    if (!string.IsNullOrEmpty(type))
                        occurrences[index].Types.Add(type);
                }

                parts = occurrences.Select(h => FormatPremiseHazard(h.Description, h.Types)).OfType<string>().ToList();
            }

            if (parts.Any())
                contexts[group.Key] = string.Join(" | ", parts);
        }

        return contexts;
    }

    // Hazard types go in square brackets ahead of the description
    private static string? FormatPremiseHazard(string? description, IReadOnlyCollection<string> types)
    {
        // No types and a blank description give null, which the caller's OfType<string> drops.
        // Types with a blank description give just the tag, such as "[BITE]".
        if (types.Count == 0)
            return string.IsNullOrEmpty(description) ? null : description;

        var typeTag = "[" + string.Join(", ", types) + "]";
        return string.IsNullOrWhiteSpace(description) ? typeTag : typeTag + " " + description;
    }

    // Row shape for both hazard queries; TransactionKey and TypeCode stay null with the untyped
    // query.
    internal class PremiseHazardRecord
    {
        public string? IncidentId { get; set; }
        public string? Description { get; set; }
        public string? TransactionKey { get; set; }
        public string? TypeCode { get; set; }
    }

    // ReleaseBefore comes from PremiseHazardReleaseBefore. LoadClosedTimes maps candidate ids to
    // route closed times, and an id missing from its result is not held.
    internal sealed record PremiseHazardHold(
        DateTime ReleaseBefore,
        Func<IReadOnlyCollection<string>, Task<IReadOnlyDictionary<string, DateTime?>>> LoadClosedTimes);

    // Carries the rows and whether types were loaded, which BuildPremiseHazardContexts needs to
    // choose its grouping. It also carries the recognised type-query error when the description
    // fallback was used.
    internal sealed record PremiseHazardQueryResult(
        IEnumerable<PremiseHazardRecord> Rows,
        bool TypesIncluded,
        Exception? TypeQueryError);

    // Sets InitialIncidentType using the same slash composition as the main query, and skips
    // incidents without an initial type code. A failure is counted as an optional loader failure,
    // and the run continues.
    private async Task LoadInitialIncidentTypes(
        IDbConnection connection,
        Dictionary<string, CADIncidentRecord> incidentRecords,
        int? commandTimeout,
        SecondaryQueryFailures failures)
    {
        var incidentRecordIds = incidentRecords.Keys.Select(x => "'" + x + "'").ToList();
        if (!incidentRecordIds.Any())
            return;

        try
        {
            var queryString = $"""
                SELECT
                    i.RecordSerialNo AS 'SysId',
                    IIF(COALESCE(i.InitialModifyingCircumstance,'')='', i.InitialIncidentTypeCode, i.InitialIncidentTypeCode + '/' + i.InitialModifyingCircumstance) AS 'InitialIncidentType'
                FROM
                    MV_Incident i
                WHERE
                    i.RecordSerialNo IN({string.Join(",", incidentRecordIds)})
                    AND i.InitialIncidentTypeCode IS NOT NULL
                """;

            Logger.Verbose("Executing initial incident type query: {query}", queryString);

            var results = await connection.QueryAsync<InitialIncidentTypeRecord>(queryString, commandTimeout: commandTimeout);

            foreach (var record in results)
            {
                if (record.SysId is not null && incidentRecords.TryGetValue(record.SysId, out var incident))
                    incident.InitialIncidentType = record.InitialIncidentType;
            }
        }
        catch (Exception e)
        {
            failures.OptionalLoaders++;
            Logger.Warning(e,
                "Continuing without initial incident types (commandTimeout={CommandTimeout})",
                commandTimeout?.ToString() ?? "(default)");
        }
    }

    // Adds one note per returned row whose address is not blank, with a NoteId built from the
    // SysId and NoteBy set to System. Errors count as an optional loader failure.
    private async Task LoadCallerAddressNotes(
        IDbConnection connection,
        Dictionary<string, CADIncidentRecord> incidentRecords,
        int? commandTimeout,
        SecondaryQueryFailures failures)
    {
        var incidentRecordIds = incidentRecords.Keys.Select(x => "'" + x + "'").ToList();
        if (!incidentRecordIds.Any())
            return;

        try
        {
            var queryString = $"""
                SELECT
                    i.RecordSerialNo AS 'SysId',
                    i.CallerAddress AS 'CallerAddress'
                FROM
                    MV_Incident i
                WHERE
                    i.RecordSerialNo IN({string.Join(",", incidentRecordIds)})
                    AND i.CallerAddress IS NOT NULL
                    AND i.CallerAddress != ''
                """;

            Logger.Verbose("Executing caller address query: {query}", queryString);

            var results = await connection.QueryAsync<CallerAddressRecord>(queryString, commandTimeout: commandTimeout);

            foreach (var record in results)
            {
                if (record.SysId is not null && !string.IsNullOrWhiteSpace(record.CallerAddress) &&
                    incidentRecords.TryGetValue(record.SysId, out var incident))
                {
                    incident.Notes.Add(new CADIncidentRecordNote
                    {
                        NoteId = "CallerAddress-" + record.SysId,
                        IncidentId = record.SysId,
                        Note = "Caller Address: " + record.CallerAddress,
                        NoteBy = "System"
                    });
                }
            }
        }
        catch (Exception e)
        {
            failures.OptionalLoaders++;
            Logger.Warning(e,
                "Continuing without caller address notes (commandTimeout={CommandTimeout})",
                commandTimeout?.ToString() ?? "(default)");
        }
    }

    // Finds incident-type updates made at consoles matching the LIKE pattern and adds the latest
    // one for each incident as a note. The ids and the pattern go as Dapper parameters, so IN
    // @IncidentRecordIds expands into one parameter per id. Errors are only logged, since this
    // loader takes no failure counter.
    private async Task LoadCallTakerLastIncidentTypes(
        IDbConnection connection,
        Dictionary<string, CADIncidentRecord> incidentRecords,
        string consoleIdPattern,
        int? commandTimeout)
    {
        var incidentRecordIds = incidentRecords.Keys.ToList();
        if (!incidentRecordIds.Any())
            return;

        try
        {
            var queryString = """
                SELECT
                    ih.IncidentRecordSerialNo AS 'SysId',
                    ih.TransactionDescription AS 'TransactionDescription',
                    ih.UserID AS 'UserId',
                    ih.Timestamp AS 'Timestamp'
                FROM MV_IncidentHistory ih
                WHERE ih.IncidentRecordSerialNo IN @IncidentRecordIds
                    AND ih.TransactionType = 'INC UPDT'
                    AND ih.TransactionDescription LIKE 'Incident Updated: Incident Type:%'
                    AND ih.ConsoleID_DeviceID LIKE @ConsoleIdPattern
                ORDER BY ih.Timestamp DESC
                """;

            // SQL Server accepts at most 2100 parameters per command, so the ids are sent in batches.
            var results = new List<CallTakerLastIncidentTypeRecord>();
            // Batches are cut by incident, so all rows for one incident land in the same batch,
            // and the descending Timestamp order still puts each incident's latest update first.
            foreach (var batch in incidentRecordIds.Chunk(2000))
            {
                var parameters = new { IncidentRecordIds = batch, ConsoleIdPattern = consoleIdPattern };

                results.AddRange(await LoggedQuery<CallTakerLastIncidentTypeRecord>(connection, queryString,
                    parameters, IncidentQueryTimeout(commandTimeout), LogEventLevel.Warning));
            }

            Logger.Verbose("Call taker last incident type query returned {Count} rows for {IncidentCount} incidents",
                results.Count(), incidentRecords.Count);

            // GroupBy keeps the source order inside each group, so group.First() is the newest
            // matching update.
            var resultsByIncident = results.GroupBy(r => r.SysId);

            foreach (var group in resultsByIncident)
            {
                if (group.Key is null)
                    continue;

                var record = group.First();
                var incidentType = ParseIncidentTypeFromDescription(record.TransactionDescription);

                if (incidentType is null || !incidentRecords.TryGetValue(group.Key, out var incident))
                    continue;

                // With type FIRE, user U1 and a timestamp, the note reads "Call Taker Last
                // Incident Type: FIRE (changed by U1 at <timestamp in _timeFormat>)".
                var noteText = "Call Taker Last Incident Type: " + incidentType;
                if (!string.IsNullOrEmpty(record.UserId))
                    noteText += " (changed by " + record.UserId;
                if (record.Timestamp.HasValue)
                    noteText += " at " + record.Timestamp.Value.ToString(_timeFormat);
                if (!string.IsNullOrEmpty(record.UserId) || record.Timestamp.HasValue)
                    noteText += ")";

                incident.Notes.Add(new CADIncidentRecordNote
                {
                    NoteId = "CallTakerLastIncidentType-" + group.Key,
                    IncidentId = group.Key,
                    Note = noteText,
                    NoteBy = "System"
                });
            }
        }
        catch (Exception e)
        {
            Logger.Warning(e,
                "Failed to load call taker last incident types — continuing without them");
        }
    }

    private static string? ParseIncidentTypeFromDescription(string? description)
    {
        // Expected format: "Incident Updated: Incident Type: INC-TYPE Circumstance: MOD-CODE Modification Type..."
        if (string.IsNullOrEmpty(description) || !description.StartsWith("Incident Updated: Incident Type: "))
            return null;

        // Takes the first space-delimited token after the prefix, so the documented format yields
        // INC-TYPE. A description equal to the prefix gives null, and a remainder with no space is
        // returned whole.
        var afterPrefix = description.Substring("Incident Updated: Incident Type: ".Length);
        if (string.IsNullOrEmpty(afterPrefix))
            return null;

        var spaceIndex = afterPrefix.IndexOf(' ');
        if (spaceIndex < 0)
            return afterPrefix;

        return afterPrefix.Substring(0, spaceIndex);
    }

    private static string CoalesceStrings(params string[] values)
    {
        // Returns the first value that is not null, empty or whitespace, or the empty string if
        // there is none; the argument order is the precedence.
        foreach (var value in values)
            if (!string.IsNullOrWhiteSpace(value))
                return value;

        return string.Empty;
    }

    private static void AddIfNotEmpty(List<string> list, string? value)
    {
        // Whitespace-only values are skipped, which keeps joined names and locations free of
        // doubled spaces.
        if (!string.IsNullOrWhiteSpace(value))
            list.Add(value);
    }

    // Counts failed secondary queries for the run's summary log line
    internal sealed class SecondaryQueryFailures
    {
        /// <summary>
        /// Responders, Callers, Related and Comments can grow once per query interval.
        /// OptionalLoaders grows once per optional loader or hazard fallback per run. DoWork logs
        /// the totals only when Any is true.
        /// </summary>
        public int Responders { get; set; }
        public int Callers { get; set; }
        public int Related { get; set; }
        public int Comments { get; set; }
        public int OptionalLoaders { get; set; }
        public bool Any => Responders > 0 || Callers > 0 || Related > 0 || Comments > 0 || OptionalLoaders > 0;
    }

    // Row shapes for the optional loaders, matched by Dapper to the column aliases in their
    // queries.
    private class InitialIncidentTypeRecord
    {
        public string? SysId { get; set; }
        public string? InitialIncidentType { get; set; }
    }

    private class CallerAddressRecord
    {
        public string? SysId { get; set; }
        public string? CallerAddress { get; set; }
    }

    // SysId groups the history rows by incident, and UserId and Timestamp feed the note text.
    private class CallTakerLastIncidentTypeRecord
    {
        public string? SysId { get; set; }
        public string? TransactionDescription { get; set; }
        public string? UserId { get; set; }
        public DateTime? Timestamp { get; set; }
    }

    // Links this run's incidents that share a parent event. It first gets their event keys, looked
    // up by the IncidentKey held in Metadata, then every incident under those events, including
    // ones outside this run. In each group of two or more, RelatedSysId becomes the first other
    // incident's SysId, and RelatedIncidentType the distinct types of the others. An event holding
    // ours (FIRE) and two others (MED, MED) gives the first other's SysId and "MED".
    private async Task LoadRelated(IDbConnection connection,
        Dictionary<string, CADIncidentRecord> incidentRecords, string mvIncidentAssociationView,
        string mvIncidentView, bool useTables, int? commandTimeout, SecondaryQueryFailures failures)
    {
        // Relates incidents that share a parent event
        if (!incidentRecords.Any())
            return;

        try
        {
            if (useTables)
            {
                Logger.Verbose("Loading related incidents isn't implemented for PremierOne tables.");
                return;
            }

            var eventKeysQuery = $"""
                                  SELECT DISTINCT
                                      CAST(EventKey AS VARCHAR(50)) AS EventKey
                                  FROM {mvIncidentAssociationView}
                                  WHERE CAST(IncidentKey AS VARCHAR(50)) IN @IncidentKeys
                                  """;

            // Incidents without Metadata take no part. The keys go through QueryByIdChunks under
            // IncidentKeys for the IN @IncidentKeys clause.
            var incidentKeys = incidentRecords.Values.Where(x => x.Metadata is not null).Select(x => x.Metadata);
            var associations = await QueryByIdChunks<IncidentEventAssociation>(connection, eventKeysQuery, "IncidentKeys", incidentKeys!,
                commandTimeout, LogEventLevel.Verbose);
            // DISTINCT holds within one batch only, so keys repeated across batches are dropped here.
            var eventKeys = associations.Where(a => !string.IsNullOrEmpty(a.EventKey))
                .Select(a => a.EventKey).Distinct().ToList();

            if (!eventKeys.Any())
                return;

            var relatedIncidentsQuery = $"""
                                         SELECT
                                             CAST(a.EventKey AS VARCHAR(50)) AS EventKey,
                                             CAST(a.IncidentKey AS VARCHAR(50)) AS IncidentKey,
                                             i.RecordSerialNo AS SysId,
                                             IIF(COALESCE(i.ModifyingCircumstanceCode,'')='', i.IncidentTypeCode, i.IncidentTypeCode + '/' + i.ModifyingCircumstanceCode) AS IncidentType
                                         FROM {mvIncidentAssociationView} a
                                         INNER JOIN {mvIncidentView} i ON a.IncidentKey = i.IncidentKey
                                         WHERE CAST(a.EventKey AS VARCHAR(50)) IN @EventKeys
                                         """;

            var allAssocations = (await QueryByIdChunks<IncidentEventAssociation>(connection,
                relatedIncidentsQuery, "EventKeys", eventKeys!, commandTimeout, LogEventLevel.Verbose)).ToList();

            // Events with a single incident relate nothing and are dropped, and rows missing
            // either key are ignored.
            var groupedByEventKey = allAssocations
                .Where(a => !string.IsNullOrEmpty(a.EventKey) && !string.IsNullOrEmpty(a.IncidentKey))
                .GroupBy(a => a.EventKey)
                .Where(g => g.Count() > 1)
                .ToDictionary(g => g.Key!, g => g.ToList());

            // DistinctBy runs before ToDictionary and keeps the first incident per key, so a
            // repeated IncidentKey cannot throw.
            var incidentByMetadata = incidentRecords.Values
                .DistinctBy(x => x.Metadata).Where(x => x.Metadata is not null)
                .ToDictionary(x => x.Metadata!);

            // An incident under several shared events is written once per event, so the last group
            // processed sets its values.
            foreach (var (_, associations2) in groupedByEventKey)
            foreach (var association in associations2)
            {
                if (!incidentByMetadata.TryGetValue(association.IncidentKey, out var incident))
                    continue;

                var otherIncidents = associations2.Where(a => a.IncidentKey != association.IncidentKey).ToList();
                var firstRelated = otherIncidents.FirstOrDefault();
                if (firstRelated?.SysId is not null)
                    incident.RelatedSysId = firstRelated.SysId;

                var incidentTypes = otherIncidents.Where(a => !string.IsNullOrEmpty(a.IncidentType))
                    .Select(a => a.IncidentType).Distinct().ToList();
                if (incidentTypes.Any())
                    incident.RelatedIncidentType = string.Join(", ", incidentTypes);
            }
        }
        catch (Exception e)
        {
            failures.Related++;
            Logger.Warning(e,
                "PremierOne related-incidents query failed for {IncidentCount} incidents (commandTimeout={CommandTimeout}); continuing without relating incidents under the same parent event",
                incidentRecords.Count, commandTimeout?.ToString() ?? "(default)");
        }
    }

    // One row shape serves both association queries; the first query fills only EventKey.
    private class IncidentEventAssociation
    {
        public string? EventKey { get; set; }
        public string? IncidentKey { get; set; }
        public string? SysId { get; set; }
        public string? IncidentType { get; set; }
    }

    // Raw row from the table-mode incident query, mapped by column name or alias, which the
    // Process helpers turn into a CADIncidentRecord. ReportNumber is filled only when the query
    // selects it.
    private class IdiosyncraticIncident
    {
        public string? SysId { get; set; }

        public string? Number { get; set; }

        public string? CallerNumber { get; set; }

        public string? Agency { get; set; }

        public string? AgencyType { get; set; }

        public DateTime? IncidentDate { get; set; }

        public string? Priority { get; set; }

        public string? Disposition { get; set; }

        public string? Latitude { get; set; }

        public string? Longitude { get; set; }

        public string? CallPosition { get; set; }

        public string? CallTakerId { get; set; }

        public string? CallSource { get; set; }

        public DateTime? CallDispatched { get; set; }

        public DateTime? CallClosed { get; set; }

        public string? ResponseArea { get; set; }

        public string? ReportNumber { get; set; }

        public string? IncidentTypeCode { get; set; }
        public string? InitialIncidentTypeCode { get; set; }
        public string? ModifyingCircumstanceCode { get; set; }

        public string? CallerFirstName { get; set; }
        public string? CallerLastName { get; set; }

        public string? Location { get; set; }
        public string? Apartment { get; set; }
        public string? Building { get; set; }
        public string? Floor { get; set; }
        public string? Subdivision { get; set; }
        public string? LocationDescription { get; set; }

        public string? CallTakerFirstName { get; set; }
        public string? CallTakerLastName { get; set; }

        public DateTime? TimeReceivedAtSwitch { get; set; }
        public DateTime? TimeOffered { get; set; }
        public DateTime? IncidentStartedDateTime { get; set; }
    }

    /// <summary>
    /// Attempts at the caller query with the INVOLVED fallback columns before giving up on the fallback.
    /// </summary>
    private const int FallbackCallerQueryAttempts = 2;
    /// <summary>
    /// Extra query attempts per query interval in the worst case when the INVOLVED fallback is on.
    /// </summary>
    private const int InvolvedCallerFallbackExtraQueryAttempts = 4;

    // FallbackActive is true only when the query with the INVOLVED columns succeeded.
    // FallbackSkipped means the plain query was used, and Error is that query's failure.
    // FallbackColumnsMissing and FallbackError explain why the fallback was skipped.
    internal sealed record CallerQueryResult(
        IEnumerable<CallerCandidate> Candidates,
        bool FallbackActive,
        bool FallbackSkipped,
        Exception? Error,
        bool FallbackColumnsMissing = false,
        Exception? FallbackError = null);

    /// <summary>
    /// Runs the caller candidate query with the relationship and person RecordSerialNo columns the INVOLVED
    /// fallback needs. When that keeps failing (or the columns are missing), falls back to the plain caller query
    /// and reports the fallback as skipped.
    /// </summary>
    internal static async Task<CallerQueryResult> QueryCallerCandidates(
        Func<string, Task<IEnumerable<CallerCandidate>>> runQuery,
        bool useTables,
        string? mvIncidentView,
        string? mvIncidentPersonView,
        bool appendCallerRelationship,
        Func<Exception, int?>? sqlErrorNumber = null)
    {
        // Each attempt runs the INVOLVED-column query in both SequenceNumber variants. A
        // missing-column failure goes straight to the plain query, while any other failure retries
        // once before doing so. The worst case is six queries: two variants on each of two
        // attempts, then two plain variants. If the plain query also fails, the result has no
        // candidates and carries the error.
        sqlErrorNumber ??= e => (e as SqlException)?.Number;

        var attempt = 1;

        while (true)
        {
            var (candidates, fallbackError, missingColumn) =
                await RunWithMissingColumnFallback(includeRelationship: true, includeRecordSerialNo: true);
            if (candidates != null)
                return new CallerQueryResult(candidates, FallbackActive: true, FallbackSkipped: false,
                    Error: null);

            if (missingColumn || attempt == FallbackCallerQueryAttempts)
            {
                var (primaryCandidates, error, _) =
                    await RunWithMissingColumnFallback(appendCallerRelationship, includeRecordSerialNo: false);
                return new CallerQueryResult(
                    primaryCandidates ?? Array.Empty<CallerCandidate>(),
                    FallbackActive: false,
                    FallbackSkipped: true,
                    Error: error,
                    FallbackColumnsMissing: missingColumn,
                    FallbackError: fallbackError);
            }

            attempt++;
        }

        // Invalid column name (207) or permission denied (230)
        bool IsMissingColumn(Exception e) => sqlErrorNumber(e) is 207 or 230;

        // Returns candidates from the first variant that works. MissingColumn is true only when
        // both variants failed with a missing-column or permission error, which tells the loop
        // that a retry cannot help.
        async Task<(IEnumerable<CallerCandidate>? Candidates, Exception? Error, bool MissingColumn)>
            RunWithMissingColumnFallback(bool includeRelationship, bool includeRecordSerialNo)
        {
            // PremierOne builds differ in whether the SequenceNumber column exists; try with it first
            Exception first;
            try
            {
                return (await runQuery(CallerQueryString(useTables, mvIncidentView, mvIncidentPersonView,
                    noSeqNum: false, includeRelationship: includeRelationship,
                    includeRecordSerialNo: includeRecordSerialNo)), null, false);
            }
            catch (Exception e)
            {
                first = e;
            }

            try
            {
                return (await runQuery(CallerQueryString(useTables, mvIncidentView, mvIncidentPersonView,
                    noSeqNum: true, includeRelationship: includeRelationship,
                    includeRecordSerialNo: includeRecordSerialNo)), null, false);
            }
            catch (Exception fallbackEx)
            {
                return (null, fallbackEx, IsMissingColumn(first) && IsMissingColumn(fallbackEx));
            }
        }
    }

    /// <summary>
    /// Logs the outcome of the caller candidate queries when the INVOLVED fallback was requested, and counts a
    /// failed caller query.
    /// </summary>
    private void LogCallerQueryOutcome(CallerQueryResult result, string source, int incidentCount,
        bool appendCallerRelationship, int? commandTimeout, SecondaryQueryFailures failures)
    {
        // Missing columns are logged as an error, because they recur on every run; a skip after
        // repeated failures is only a warning. Only a failed plain query counts as a caller
        // failure.
        if (result.FallbackSkipped && result.FallbackColumnsMissing)
            Logger.Error(result.FallbackError,
                "involvedcallerfallback is on but PremierOne {Source} person source lacks a column it needs; {IncidentCount} incidents use the caller query without the INVOLVED fallback",
                source, incidentCount);
        else if (result.FallbackSkipped)
            Logger.Warning(result.FallbackError,
                "PremierOne {Source} caller query with involvedcallerfallback failed twice; {IncidentCount} incidents use the caller query without the INVOLVED fallback",
                source, incidentCount);

        if (result.Error != null)
        {
            failures.Callers++;
            Logger.Warning(result.Error,
                "All caller candidate queries failed for PremierOne {Source} (incidentCount={IncidentCount}, appendCallerRelationship={AppendCallerRelationship}, commandTimeout={CommandTimeout})",
                source, incidentCount, appendCallerRelationship,
                commandTimeout?.ToString() ?? "(default)");
        }
    }

    // Builds one of two caller candidate queries over the person source joined to incidents and
    // limited to active persons; Dapper expands IN @SysIds into a parameter list. Table mode
    // ignores the view arguments.
    internal static string CallerQueryString(
        bool useTables,
        string? mvIncidentView = null,
        string? mvIncidentPersonView = null,
        bool noSeqNum = false,
        bool includeRelationship = false,
        bool includeRecordSerialNo = false)
    {
        string incidentTable;
        string personTable;
        // ip.Roles is aliased Relationship so CallerCandidate.Relationship receives it, and the
        // leading comma lets it follow the last fixed column.
        var extraColumn = includeRelationship ? ",\n                ip.Roles AS 'Relationship'" : string.Empty;
        // Only the SequenceNumber query carries the person's RecordSerialNo, under its own column name
        var recordSerialNoColumn = includeRecordSerialNo
            ? "ip.RecordSerialNo AS 'FallbackRecordSerialNo',\n                "
            : string.Empty;

        if (useTables)
        {
            incidentTable = "RST_IM_Incident_Current";
            personTable = "RST_IM_Person_Current";
        }
        else
        {
            incidentTable = mvIncidentView ?? "MV_Incidents";
            personTable = mvIncidentPersonView ?? "MV_IncidentPerson";
        }

        // The variant without SequenceNumber fills RecordSerialNo, which feeds SelectCaller's
        // lowest-RecordSerialNo step. The SequenceNumber variant leaves RecordSerialNo null, so
        // that step finds nothing among its rows. PersonRecordSerialNo reads the person's id from
        // either variant.
        return noSeqNum
            ? $"""
               SELECT
                   ip.RecordSerialNo AS 'RecordSerialNo',
                   i.RecordSerialNo AS 'SysId',
                   ip.FirstName,
                   ip.LastName,
                   ip.Phone,
                   ip.IsPrimaryCaller{extraColumn}
               FROM
                   {personTable} ip
               INNER JOIN {incidentTable} i
                   ON ip.IncidentRecordSerialNo = i.RecordSerialNo
               WHERE
                   i.RecordSerialNo IN @SysIds
                   AND ip.IsActive = 1
               """
            : $"""
               SELECT
                   {recordSerialNoColumn}i.RecordSerialNo AS 'SysId',
                   ip.FirstName,
                   ip.LastName,
                   ip.Phone,
                   ip.IsPrimaryCaller,
                   ip.SequenceNumber{extraColumn}
               FROM
                   {personTable} ip
               INNER JOIN {incidentTable} i
                   ON ip.IncidentRecordSerialNo = i.RecordSerialNo
               WHERE
                   i.RecordSerialNo IN @SysIds
                   AND ip.IsActive = 1
               """;
    }

    // Dapper row for either caller query; AddCallersToIncidents groups candidates by SysId.
    internal class CallerCandidate
    {
        public string? RecordSerialNo { get; set; }
        public string? SysId { get; set; }
        public bool? IsPrimaryCaller { get; set; }
        public int? SequenceNumber { get; set; }
        public string? Phone { get; set; }
        public string? FirstName { get; set; }
        public string? LastName { get; set; }
        // ip.Roles, loaded when the relationship column is requested
        public string? Relationship { get; set; }
        // Person RecordSerialNo from the SequenceNumber query
        public string? FallbackRecordSerialNo { get; set; }

        /// <summary>
        /// Prefers RecordSerialNo from the variant without SequenceNumber and falls back to
        /// FallbackRecordSerialNo, so the name fallback can order candidates from either variant.
        /// </summary>
        public string? PersonRecordSerialNo => RecordSerialNo ?? FallbackRecordSerialNo;
    }

    // Primary supplies the phone, and Strategy names the step that chose it, for logging.
    // NameFallback is set only when the INVOLVED fallback filled a blank name.
    internal sealed record CallerSelection(CallerCandidate Primary, string Strategy,
        CallerCandidate? NameFallback)
    {
        // Whose name becomes CallerName: the primary's own name, unless the fallback filled a blank one
        public CallerCandidate NameSource => NameFallback ?? Primary;
    }

    /// <summary>
    /// Picks the caller for one incident: by IsPrimaryCaller flag, then SequenceNumber 1, then lowest
    /// RecordSerialNo. With involvedCallerFallback, a blank caller name is filled from a named candidate with an
    /// INVOLVED role; CallerNumber stays the primary's own phone.
    /// </summary>
    internal static CallerSelection? SelectCaller(IEnumerable<CallerCandidate> candidates,
        bool involvedCallerFallback)
    {
        // Suppose A is flagged primary with a blank name. B has role involved, SequenceNumber 2
        // and a name. C has role INVOLVED, no SequenceNumber and a name. The flag picks A, and
        // with the fallback on, A's blank name brings in B. Candidates with a SequenceNumber sort
        // before those without, then by number, then by numeric person RecordSerialNo.
        var list = candidates.ToList();

        // Try IsPrimaryCaller flag first
        var chosen = list.Where(x => x.IsPrimaryCaller == true).FirstOrDefault();
        var strategy = string.Empty;
        if (chosen != null)
            strategy = "isPrimaryCaller flag";

        // Fallback: pick person with SequenceNumber = 1
        if (chosen == null)
        {
            chosen = list.Where(x => x.SequenceNumber is 1).FirstOrDefault();
            if (chosen != null)
                strategy = "sequence number";
        }

        // Fallback: pick person with lowest RecordSerialNo
        if (chosen == null)
        {
            // Only rows from the query without SequenceNumber carry RecordSerialNo, so this step
            // chooses among those rows.
            chosen = list.Where(x => x.RecordSerialNo != null).MinBy(x => x.RecordSerialNo);

            if (chosen != null)
                strategy = "RecordSerialNo";
        }

        if (chosen == null)
            return null;

        CallerCandidate? nameFallback = null;
        // The fallback is considered only when the chosen caller's composed name is blank; a
        // primary with any name keeps it.
        if (involvedCallerFallback && string.IsNullOrWhiteSpace(ProcessName(chosen.FirstName, chosen.LastName)))
        {
            nameFallback = list
                .Where(x => !ReferenceEquals(x, chosen)
                            && HasFallbackRole(x.Relationship)
                            && !string.IsNullOrWhiteSpace(ProcessName(x.FirstName, x.LastName)))
                .OrderBy(x => x.SequenceNumber is null)
                .ThenBy(x => x.SequenceNumber)
                .ThenBy(x => ParseRecordSerialNo(x.PersonRecordSerialNo))
                .FirstOrDefault();
        }

        return new CallerSelection(chosen, strategy, nameFallback);
    }

    /// <summary>Case-insensitive, trimmed match against the INVOLVED roles.</summary>
    private static bool HasFallbackRole(string? roles)
        => roles is not null && InvolvedCallerFallbackRoles.Contains(roles.Trim());

    // Unparseable keys sort last
    private static long ParseRecordSerialNo(string? value)
        => long.TryParse(value?.Trim(), out var key) ? key : long.MaxValue;

    // Builds CallerName from the selection's NameSource, with the relationship in parentheses when
    // appendcallerrelationship is on.
    internal static string BuildCallerName(CallerCandidate source, bool appendCallerRelationship)
        => appendCallerRelationship
            ? FormatCallerNameWithRelationship(source.FirstName, source.LastName, source.Relationship)
            : ProcessName(source.FirstName, source.LastName);

    // A blank relationship leaves the name untouched, and a blank name stays blank with no dangling separator
    internal static string FormatCallerNameWithRelationship(string? firstName, string? lastName,
        string? relationship)
    {
        // First name A, last name B and relationship " Neighbor " give "A B (Neighbor)"; a null
        // relationship gives "A B".
        var name = ProcessName(firstName, lastName);
        var role = relationship?.Trim();
        return string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(role)
            ? name
            : name + " (" + role + ")";
    }

    // Groups the candidates by incident, chooses a caller for each group and overwrites CallerName
    // and CallerNumber. Incidents with no candidates, or none that can be chosen, keep what the
    // main query gave them.
    private void AddCallersToIncidents(IEnumerable<CallerCandidate> callerCandidates,
        Dictionary<string, CADIncidentRecord> incidents, bool appendCallerRelationship, bool involvedCallerFallback)
    {
        foreach (var sysIdGroup in callerCandidates.GroupBy(x => x.SysId))
        {
            Logger.Verbose("Processing {Count} caller candidates for incident {SysId}",
                sysIdGroup.Count(), sysIdGroup.Key);

            var incident = incidents[sysIdGroup.Key];

            var selection = SelectCaller(sysIdGroup, involvedCallerFallback);

            if (selection == null)
            {
                Logger.Verbose("Found no primary caller for incident with ID {SysId}", incident.SysId);
                continue;
            }

            Logger.Verbose("Found caller for incident with ID {SysId} by strategy {Strategy}",
                incident.SysId, selection.Strategy);

            var nameSource = selection.NameSource;
            if (selection.NameFallback is { } fallback)
                Logger.Verbose(
                    "Caller name for incident {SysId} supplied by INVOLVED person fallback (RecordSerialNo={RecordSerialNo}, SequenceNumber={SequenceNumber})",
                    incident.SysId, fallback.PersonRecordSerialNo, fallback.SequenceNumber);

            incident.CallerName = BuildCallerName(nameSource, appendCallerRelationship);
            incident.CallerNumber = selection.Primary.Phone;
        }
    }

    // Disposition source for table mode; None makes the query select NULL as Disposition.
    private enum TablesDispositionSource
    {
        None = 0,
        Function = 1,
        Column = 2,
    }
}
