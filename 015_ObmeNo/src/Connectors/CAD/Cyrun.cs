/*
 * Loads closed incidents for a time window from a SQL Server dispatch database, enriches them and
 * uploads them. DoWork checks the configuration, opens one connection that every later query
 * shares, and derives the window from the backfill or time-back settings. It then loads incidents,
 * drops those without a SysId, translates type codes, sets call positions from logon history,
 * attaches notes and responders, and passes the list to DoPlainUpload. Each lookup query catches
 * its own exceptions and returns an empty result, so a failed lookup leaves fields unchanged
 * instead of ending the run.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using ObmeNo.Core;
using ObmeNo.Core.Jobs;
using ObmeNo.Core.Utils;
using ObmeNo.Models.CAD;
using ObmeNo.Models.Data;
using Quartz;
using Serilog;
using Serilog.Events;

namespace ObmeNo.Connectors.CAD;
using Models;
using System;
using LogonsRow = (string UserID, System.DateTime DateTime, string Workstation);
using IncidentCodeRow = (string EventCode, string Description);

/// <summary>
/// The time_* variables are read in DoWork and passed to CalculateTimeInterval; per its
/// description, time_fixed switches from a rolling time_back window to the fixed time_begin and
/// time_end bounds.
/// </summary>
[Connector("1.0.0", "CYRUN")]
[ConnectorVariable("db.host", false, typeof(string), "Host*")]
[ConnectorVariable("db.database", false, typeof(string), "Database name*")]
[ConnectorVariable("db.integratedsecurity", false, typeof(bool), "Use integrated security")]
[ConnectorVariable("db.user", false, typeof(string), "Username")]
[ConnectorVariable("db.password", true, typeof(string), "Password")]
[ConnectorVariable("time_back", false, typeof(string), "Time back to query ([days.]hh:mm) (default 00:30, 30 minutes)", Scope = VariableScope.Both)]
[ConnectorVariable("time_fixed", false, typeof(bool), "Backfill enabled (overrides \"Time back\")", Scope = VariableScope.Both)]
[ConnectorVariable("time_begin", false, typeof(string), "Backfill: Beginning time (yyyy-mm-dd hh:mm)", Scope = VariableScope.Both)]
[ConnectorVariable("time_end", false, typeof(string), "Backfill: End time", Scope = VariableScope.Both)]
[DisallowConcurrentExecution]
public class Cyrun : CADConnectorJob
{
    public Cyrun(
        IHttpClientFactory httpClientFactory,
        ILogger logger,
        AppConnectService appConnectService,
        Func<AppDBContext> dbContextFactory)
    : base(httpClientFactory, dbContextFactory, appConnectService, logger) {}

    /// <summary>
    /// Passed to CalculateTimeInterval as the fallback window length of 30 minutes, matching the
    /// default named in the time_back description.
    /// </summary>
    private readonly TimeSpan DefaultTimeBack = new TimeSpan(0, 30, 0);

	/// <summary>
	/// The connection is opened with await using, so it is disposed when this method returns; every
	/// query below is awaited before that point. lastRunData is passed through untouched to
	/// DoPlainUpload.
	/// </summary>
	public override async Task<ConnectorRunResults> DoWork(IJobExecutionContext context,
        Dictionary<string, object> lastRunData)
	{
        Logger.Information("Running Cyrun connector");

        // A failed configuration check ends the run with empty results before any connection is
        // opened.
        if (!SQLUtils.CheckSQLConfiguration(Logger, context))
        {
            return new ConnectorRunResults();
        }

        // Build the connection
        await using var connection = SQLUtils.OpenMSSQLConnection(Logger, context);
    
        // Obtain actual time back based on the potential backfill variables
        var timeInterval = Core.Utils.Utils.CalculateTimeInterval(
            timeFixed: QuartzUtils.IsConnectorParameterTrue(context, "time_fixed"),
            timeBackString: QuartzUtils.TrimmedParam(context, "time_back"),
            defaultTimeBack: DefaultTimeBack,
            beginString: QuartzUtils.TrimmedParam(context, "time_begin"),
            endString: QuartzUtils.TrimmedParam(context, "time_end"),
            log: Logger);

        DateTimeOffset timeBegin;
        DateTimeOffset timeEnd;

        // A null interval ends the run with empty results, so no query runs against an undefined
        // window.
        if (timeInterval.HasValue)
        {
            (var parsedTimeBegin, var parsedTimeEnd) = timeInterval.Value;

            timeBegin = parsedTimeBegin;
            timeEnd = parsedTimeEnd;
        }
        else
        {
            return new ConnectorRunResults();
        }

        var config = new Config
        {
            TimeBegin = timeBegin,
            TimeEnd = timeEnd,
        };

        Logger.Information("Config: timeBegin={TimeBegin} timeEnd={TimeEnd}", config.TimeBegin, config.TimeEnd);
        Logger.Verbose("Built config {@Config}", config);

        List<CADIncidentRecord> incidents;
        // Any exception from the incident query ends the run with empty results, and this catch
        // adds no logging of its own.
        try
        {
            incidents = await QueryIncidents(config, connection);
        }
        catch
        {
            return new ConnectorRunResults();
        }

        Logger.Information("Queried {Count} incidents", incidents.Count);

        // Remove all incidents with no SysId
        incidents = incidents.Where(x => x.SysId != null).ToList();

        // Returning here skips every lookup, so the later queries never receive an empty id or
        // code list.
        if (!incidents.Any()) return new ConnectorRunResults();

        // Map IncidentType values from EventCodes lookup
        var allIncidentTypeSet = incidents
            .SelectMany((CADIncidentRecord incident) => new string[] { incident.IncidentType, incident.InitialIncidentType })
            .Where(code => !string.IsNullOrEmpty(code))
            .Select(code => code!)
            .Distinct()
            .ToArray();

        // Current and initial codes go into one distinct list, so a single lookup serves both
        // fields. For example, incidents with codes (A, B) and (A, null) produce the list [A, B].
        var incidentTypeMap = await QueryIncidentTypes(allIncidentTypeSet, connection);

        foreach (var incident in incidents)
        {
            string incidentTranslatedName = string.Empty;
            string initialTranslatedName = string.Empty;

            // The null check comes first because Dictionary.TryGetValue throws on a null key. A
            // code with no match in the map keeps its raw value.
            if (incident.InitialIncidentType != null && incidentTypeMap.TryGetValue(incident.InitialIncidentType, out initialTranslatedName))
            {
                incident.InitialIncidentType = initialTranslatedName;
            }
            
            if (incident.IncidentType != null && incidentTypeMap.TryGetValue(incident.IncidentType, out incidentTranslatedName))
            {
                incident.IncidentType = incidentTranslatedName;
            }
        }

        // Map CallPosition values from LogonHistory lookup
        var logonRelevant = incidents.Where(x => x.IncidentDate != null).Select(x => x.IncidentDate!.Value).ToList();
        if (logonRelevant.Any())
        {
            // The window opens 24 hours before the earliest incident so that a logon made up to a
            // day earlier can still match. For example, incidents at 10:00 and 14:00 query logons
            // from 10:00 the previous day up to 14:00.
            var logonRelevanceBegin = logonRelevant.Min().AddHours(-24);
            var logonRelevanceEnd = logonRelevant.Max();

            // Only null ids are removed here, so duplicates and blank ids still reach the query.
            var callTakers = incidents.Where(x => x.CallTakerId != null).Select(x => x.CallTakerId).ToList();

            var logons = await QueryLogons(callTakers, logonRelevanceBegin, logonRelevanceEnd, connection);
            // ApplyLogons overwrites CallPosition in place on the matched incidents.
            ApplyLogons(logons, incidents);
        }

        // Build pre-required lookup variables
        var sysIds = incidents.Select(x => x.SysId).ToArray();

        // Query Notes and Responders later since the queries support batching
        var notes = await QueryNotes(sysIds, connection);
        // Notes and responders are both keyed by SysId, the same EventNum value the incident query
        // returns.
        var responders = await QueryResponders(sysIds, connection);

        // Associate responders with incidents
        foreach (var incident in incidents)
        {
            // An incident with no responder or note rows keeps its collections as they already
            // were.
            if (responders.TryGetValue(incident.SysId, out var incidentResponders))
            {
                foreach (var responder in incidentResponders)
                {
                    incident.Responders.Add(responder);
                }
            }

            if (notes.TryGetValue(incident.SysId, out var incidentNotes))
            {
                foreach (var note in incidentNotes)
                {
                    incident.Notes.Add(note);
                }
            }
        }

        return await DoPlainUpload(incidents, lastRunData);
	}

    /// <summary>
    /// Groups logons by user and sorts each group newest first, so the first logon at or before the
    /// incident time is the latest one. For example, with logons at 08:00 on WS1 and 12:00 on WS2
    /// and an incident at 11:00, the result is WS1. For an incident at 07:00 no logon qualifies, so
    /// the default tuple gives a null position.
    /// </summary>
    private void ApplyLogons(IEnumerable<LogonsRow> logons, IEnumerable<CADIncidentRecord> incidents)
    {
        if (!logons.Any() || !incidents.Any()) return;

        // GroupBy makes the user keys unique, so ToDictionary cannot fail. Keys use the default
        // case-sensitive string comparison, so ids must match the incident's CallTakerId exactly.
        var logonsByCallTaker = logons.GroupBy(tuple => tuple.Item1)
            .ToDictionary(group => group.Key, group => group
                .OrderByDescending(tuple => tuple.Item2)
                .Select(tuple => (tuple.Item2, tuple.Item3)).ToArray());

        // Only incidents whose call taker has at least one logon are touched; every other incident
        // keeps its CallPosition.
        var matches = incidents.Where(x => !string.IsNullOrWhiteSpace(x.CallTakerId) && x.IncidentDate != null && logonsByCallTaker.ContainsKey(x.CallTakerId));

        Logger.Verbose("Attempting to add position to {Count} incidents", matches.Count());

        foreach (var incident in matches)
        {
            var incidentTime = incident.IncidentDate!.Value;
            var position = logonsByCallTaker[incident.CallTakerId!].FirstOrDefault(x => x.Item1 <= incidentTime).Item2;

            incident.CallPosition = position;
        }
    }

    private async Task<List<CADIncidentRecord>> QueryIncidents(
        Config config,
        IDbConnection connection)
    {
        // Selects closed events whose DtCreated lies in the window, with both ends inclusive.
        // Location joins the trimmed number, street, "Apt" plus apartment, city and named
        // location, skips blank parts, then trims the result and turns an all-blank result into
        // NULL. For example, 12, Main St, no apartment and Springfield give "12 Main St
        // Springfield". OUTER APPLY keeps events that have no complainant, and TOP (1) without
        // ORDER BY picks one complainant row in no fixed order. Agency takes the first true flag,
        // checking Police, then Fire, then EMS.
        var query = @"SELECT
    DtCreated AS 'CallReceivedTime',
    ReceivingDisp AS 'CallTakerId',
    TimeCleared AS 'ClosedAt',
    DtCreated AS 'IncidentDate',
    DeptCode AS 'IncidentType',
    OrigDeptCode AS 'InitialIncidentType',
    Latitude AS 'Latitude',
    -- TEC-3003: Lakeshore Institute runs SQL Server <2017, which does not support CONCAT_WS.
    -- Use CONCAT + ISNULL/NULLIF to get the same null- and empty-skipping, space-separated behavior.
    NULLIF(
        LTRIM(RTRIM(
            CONCAT(
                ISNULL(NULLIF(LTRIM(RTRIM(EventMaster.Number)), '') + ' ', ''),
                ISNULL(NULLIF(LTRIM(RTRIM(Street)), '') + ' ', ''),
                ISNULL('Apt ' + NULLIF(LTRIM(RTRIM(Apt)), '') + ' ', ''),
                ISNULL(NULLIF(LTRIM(RTRIM(City)), '') + ' ', ''),
                ISNULL(NULLIF(LTRIM(RTRIM(Location)), '') + ' ', '')  -- TEC-3009: named location (e.g. building); intentionally also mapped to AdditionalContext below
            )
        )),
        ''
    ) AS 'Location',
    Longitude AS 'Longitude',
    EventNum AS 'Number',
    Hot AS 'Priority',
    Beat AS 'ResponseArea',
    EventNum AS 'SysId',
    -- CaseMaster.CaseNum AS 'CaseNumber', -- TODO how to join?
    cm.PhoneNum AS 'CallerNumber',
    CASE
        WHEN cm.CompLast IS NOT NULL AND cm.CompFirst IS NOT NULL
            THEN CONCAT(cm.CompLast, ', ', cm.CompFirst)
        WHEN cm.CompLast IS NOT NULL THEN cm.CompLast
        WHEN cm.CompFirst IS NOT NULL THEN cm.CompFirst
        ELSE NULL
    END AS 'CallerName',
    CASE
        WHEN Police IN ('1', 'Y', 'y', 'T', 't', 'true', 'TRUE') THEN 'PD'
        WHEN Fire IN ('1', 'Y', 'y', 'T', 't', 'true', 'TRUE') THEN 'FD'
        WHEN EMS IN ('1', 'Y', 'y', 'T', 't', 'true', 'TRUE') THEN 'EMS'
        ELSE NULL
    END AS 'Agency',
    NULL AS 'AgencyType',
    Disposition AS 'Disposition',
    NULL AS 'CallPosition', -- set later
    NULL AS 'CallTakerName',
    NULL AS 'CallSource',
    NULL AS 'CallPickupTime',
    NULL AS 'CallHangupTime',
    TimeDispatched AS 'DispatchQueueAt',
    NULLIF(LTRIM(RTRIM(Location)), '') AS 'AdditionalContext',
    NULL AS 'RadioChannel',
    RelatedEvents AS 'RelatedSysId'
FROM EventMaster
OUTER APPLY (
    SELECT TOP (1) CompLast, CompFirst, PhoneNum
    FROM ComplainantMaster
    WHERE ComplainantMaster.EventNum = EventMaster.EventNum
) cm
WHERE DtCreated BETWEEN @TimeBegin AND @TimeEnd
AND Status = 'Closed'";

        // The bounds are converted to the local time zone of the machine running the connector, so
        // DtCreated is compared as local time.
        return (await LoggedQuery<CADIncidentRecord>(connection, query, new { TimeBegin = config.TimeBegin.LocalDateTime, TimeEnd = config.TimeEnd.LocalDateTime }, null, LogEventLevel.Error)).ToList();
    }

    /// <summary>
    /// Translates event codes into descriptions. Any failure returns an empty map, and all types
    /// then stay as raw codes.
    /// </summary>
    private async Task<Dictionary<string, string>> QueryIncidentTypes(IEnumerable<string> incidentTypeSet, IDbConnection connection)
    {
        var query = @"SELECT
    EventCode,
    Description
FROM EventCodes
WHERE EventCode IN @Codes";

        try
        {
            var rows = await LoggedQuery<IncidentCodeRow>(
                connection,
                query,
                new { Codes = incidentTypeSet },
                null,
                LogEventLevel.Verbose);

            // ToDictionary throws on a duplicate or null EventCode. The catch below then returns
            // an empty map, so no type is translated in that run.
            return rows.ToDictionary(row => row.EventCode, row => row.Description);
        }
        catch (Exception ex)
        {
            Logger.Verbose(ex, "Continuing without human-readable incident types");
            return new Dictionary<string, string>();
        }
    }

    /// <summary>
    /// Tries logons with dispatcher access levels first and falls back to all access levels only
    /// when that query returns no rows. An exception skips the fallback and returns an empty list,
    /// so no position is set.
    /// </summary>
    private async Task<List<LogonsRow>> QueryLogons(IEnumerable<string> callTakers, DateTime logonRelevanceBegin, DateTime logonRelevanceEnd, IDbConnection connection)
    {
        var query = @"SELECT
    UserName AS 'CallTaker',
    DateTimeOn AS 'LogTime',
    WorkStation AS 'Position'
FROM LogonHistory
WHERE UserName IN @CallTakers
AND DateTimeOn BETWEEN @LogonRelevanceBegin AND @LogonRelevanceEnd
AND AccessLevel IN ('DISPATCHER', 'DispatchLead')";

        var fallbackQuery = @"SELECT
    UserName AS 'CallTaker',
    DateTimeOn AS 'LogTime',
    WorkStation AS 'Position'
FROM LogonHistory
WHERE UserName IN @CallTakers
AND DateTimeOn BETWEEN @LogonRelevanceBegin AND @LogonRelevanceEnd";

        try
        {
            var logonQuery = await LoggedQuery<LogonsRow>(connection, query, new { CallTakers = callTakers, LogonRelevanceBegin = logonRelevanceBegin, LogonRelevanceEnd = logonRelevanceEnd }, null, LogEventLevel.Warning);
            var logons = logonQuery.ToList();

            // The fallback runs only for an empty result, not when the first query throws.
            if (!logons.Any())
            {
                Logger.Verbose("No logon records found with AccessLevel filter, retrying without filter");
                var fallbackLogonQuery = await LoggedQuery<LogonsRow>(connection, fallbackQuery, new { CallTakers = callTakers, LogonRelevanceBegin = logonRelevanceBegin, LogonRelevanceEnd = logonRelevanceEnd }, null, LogEventLevel.Warning);
                logons = fallbackLogonQuery.ToList();
            }

            return logons;
        }
        catch (Exception ex)
        {
            Logger.Warning(ex, "Continuing without workstation");
            return new List<LogonsRow>();
        }
    }

    /// <summary>
    /// Returns each incident's notes keyed by incident id. Ids are passed to QueryByIdChunks under
    /// the SysIds parameter name that the query's IN clause uses.
    /// </summary>
    private async Task<Dictionary<string, CADIncidentRecordNote[]>> QueryNotes(IEnumerable<string> sysIds, IDbConnection connection)
    {
        var query = @"SELECT
    EventNum AS 'IncidentId',
    DateTime AS 'NoteAt',
    Dispatcher AS 'NoteBy',
    Notes AS 'Note'
FROM EventNotes
WHERE EventNum IN @SysIds";

        try
        {
            var notes = await QueryByIdChunks<CADIncidentRecordNote>(connection, query, "SysIds", sysIds, null, LogEventLevel.Warning);

            // Rows with a null IncidentId are dropped because they cannot be attached to any
            // incident; the remaining rows form one array per incident.
            return notes
                .Where(x => x.IncidentId != null)
                .GroupBy((x) => x.IncidentId!)
                .ToDictionary(
                    group => group.Key,
                    group => group.ToArray());
        }
        catch (Exception ex)
        {
            Logger.Warning(ex, "Continuing without notes");
            return new Dictionary<string, CADIncidentRecordNote[]>();
        }
    }

    private async Task<Dictionary<string, CADIncidentResponder[]>> QueryResponders(IEnumerable<string> sysIds, IDbConnection connection)
    {
        var query = @"SELECT
    EventNum AS 'IncidentId',
    UnitID AS 'UnitName',
    OfficerID AS 'PersonnelId',
    AssignedDT AS 'DispatchedAt',
    EnRouteDT AS 'EnrouteAt',
    ArrivedDT AS 'ArrivedAt',
    ClearedDT AS 'ClearedAt'
FROM EventOfficers
WHERE EventNum IN @SysIds";

        try
        {
            var responders = await QueryByIdChunks<CADIncidentResponder>(
                connection,
                query,
                "SysIds",
                sysIds,
                null,
                LogEventLevel.Warning);

            // Grouped the same way as the notes, so DoWork can look up each incident's responders
            // by SysId.
            return responders
                .Where(x => x.IncidentId != null)
                .GroupBy((x) => x.IncidentId!)
                .ToDictionary(
                    group => group.Key,
                    group => group.ToArray());
        }
        catch (Exception ex)
        {
            Logger.Warning(ex, "Continuing without responders");
            return new Dictionary<string, CADIncidentResponder[]>();
        }
    }

    /// <summary>
    /// Holds the resolved window. Both properties are required, so an instance cannot be built
    /// without them.
    /// </summary>
    private class Config
    {
        public required DateTimeOffset TimeBegin { get; set; }
        public required DateTimeOffset TimeEnd { get; set; }
    }
}
