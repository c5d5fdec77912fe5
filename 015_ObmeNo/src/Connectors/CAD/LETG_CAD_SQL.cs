/*
 * Pulls dispatch incidents created within a time window from a SQL Server database, enriches them,
 * and passes them to the shared upload routine. DoWork opens one connection that every query
 * method reuses. It works out the window from the job parameters and loads the incidents. It then
 * swaps type codes for descriptions, attaches a call position from the call taker's logons, and
 * attaches notes and responders fetched in chunks of SysIds. Only the incident query is required:
 * its failure ends the run with empty results, while each enrichment query catches its own failure
 * and returns an empty collection so the run continues with less data.
 */
using System.Data;
using ObmeNo.Core;
using ObmeNo.Core.Jobs;
using ObmeNo.Core.Utils;
using ObmeNo.Models;
using ObmeNo.Models.CAD;
using ObmeNo.Models.Data;
using Microsoft.Data.SqlClient;
using Quartz;

namespace ObmeNo.Connectors.CAD;

/// <summary>
/// The time_* variables feed CalculateTimeInterval in DoWork. The db.* ones are not read in this
/// class directly; DoWork passes the job context to SQLUtils for them. Quartz will not run two
/// instances of this job definition at the same time.
/// </summary>
[DisallowConcurrentExecution]
[Connector("1.0.1", "LETG_CAD_SQL")]
[ConnectorVariable("db.host", false, typeof(string), "Host*")]
[ConnectorVariable("db.database", false, typeof(string), "Database name*")]
[ConnectorVariable("db.integratedsecurity", false, typeof(bool), "Use integrated security")]
[ConnectorVariable("db.user", false, typeof(string), "Username")]
[ConnectorVariable("db.password", true, typeof(string), "Password")]
[ConnectorVariable("time_back", false, typeof(string), "Time back to query (days.hh:mm) (default 00:30, 30 minutes)", Scope = VariableScope.Both)]
[ConnectorVariable("time_fixed", false, typeof(bool), "Backfill enabled (overrides \"Time back\")", Scope = VariableScope.Both)]
[ConnectorVariable("time_begin", false, typeof(string), "Backfill: Beginning time (yyyy-mm-dd hh:mm)", Scope = VariableScope.Both)]
[ConnectorVariable("time_end", false, typeof(string), "Backfill: End time", Scope = VariableScope.Both)]
public class LETG_CAD_SQL : CADConnectorJob
{
    /// <summary>
    /// Holds the resolved query window, which only QueryIncidents reads. It is built only after the
    /// interval resolved, so both bounds are always set.
    /// </summary>
    private class Config
    {
        public required DateTimeOffset TimeBegin { get; set; }
        public required DateTimeOffset TimeEnd { get; set; }
    }

    /// <summary>
    /// Handed to CalculateTimeInterval as the fallback for time_back, matching the 30-minute
    /// default named in the variable description.
    /// </summary>
    private readonly TimeSpan DefaultTimeBack = new(0, 30, 0);

    public LETG_CAD_SQL(IHttpClientFactory httpClientFactory, Serilog.ILogger logger, AppConnectService appConnectService,
        Func<AppDBContext> dbContextFactory) : base(httpClientFactory, dbContextFactory, appConnectService, logger)
    {
    }

    /// <summary>
    /// Every failure path returns a new, empty ConnectorRunResults instead of throwing. lastRunData
    /// is not read here and is passed straight through to DoPlainUpload.
    /// </summary>
    public async override Task<ConnectorRunResults> DoWork(IJobExecutionContext context, Dictionary<string, object> lastRunData)
    {
        Logger.Information("Running LETG_CAD_SQL connector");

        // Stops before any connection is opened when the database parameters fail the check.
        if (!SQLUtils.CheckSQLConfiguration(Logger, context))
        {
            return new ConnectorRunResults();
        }

        // await using disposes the connection on every exit, including the early returns below.
        // Each query method receives this same open connection.
        await using SqlConnection connection = SQLUtils.OpenMSSQLConnection(Logger, context);

        var fixedTime = QuartzUtils.IsConnectorParameterTrue(context, "time_fixed");
        var timeBackString = QuartzUtils.TrimmedParam(context, "time_back");
        var timeBeginString = QuartzUtils.TrimmedParam(context, "time_begin");
        var timeEndString = QuartzUtils.TrimmedParam(context, "time_end");
        var timeInterval = Utils.CalculateTimeInterval(fixedTime, timeBackString, DefaultTimeBack, timeBeginString, timeEndString, Logger);
        DateTimeOffset timeBegin, timeEnd;
        // Tuple is deconstructed as (begin, end) despite the temp names; order matches
        // Config, so begin stays before end. A null interval means the parameters could not be
        // parsed, and the run ends with empty results.
        if( timeInterval is (var tempTimeEnd, var tempTimeBegin))
        {
            (timeBegin, timeEnd) = (tempTimeEnd, tempTimeBegin);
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
        // The @ makes Serilog destructure Config, so both bounds appear as structured properties
        // in verbose logs.
        Logger.Verbose("Built config {@Config}", config);

        List<CADIncidentRecord> incidents;
        // The incident query is the one required step. Any exception from it ends the run with
        // empty results rather than reaching Quartz, and this catch logs nothing itself.
        try
        {
            incidents = await QueryIncidents(config, connection);
            Logger.Information("Retrieved {Count} incidents from CAD system", incidents.Count);
        }
        catch
        {
            return new ConnectorRunResults();
        }

        var count = incidents.Count;

        // rows with no SysId are unusable and can't enter the pipeline
        incidents = incidents.Where(x => x.SysId != null).ToList();
        // Compares against the count taken before filtering, so the warning fires only when rows
        // were actually dropped.
        if (count != incidents.Count)
        {
            Logger.Warning("Filtered out {FilteredCount} incidents with null SysIds", count - incidents.Count);
        }

        // Returning here skips every enrichment query when the window holds no usable incidents.
        if (!incidents.Any())
        {
            Logger.Information("No incidents found in time range, connector run complete");
            return new ConnectorRunResults();
        }

        // Extract unique incident types (both Type and SubType fields)
        var incidentTypeSet = incidents
            .SelectMany(incident => new[] { incident.IncidentType, incident.InitialIncidentType })
            .Where(code => !string.IsNullOrEmpty(code))
            .Select(code => code!)
            .Distinct()
            .ToArray();

        Dictionary<string, string> incidentLookup;
        // The lookup is skipped when no incident carries a code, which avoids a round trip with an
        // empty IN list. Either way the result maps a code to its description.
        if (incidentTypeSet.Any())
        {
            incidentLookup = await QueryIncidentTypes(incidentTypeSet, connection);
        }
        else
        {
            incidentLookup = [];
        }

        // A field is replaced only when the lookup found its code, so unknown codes, or a failed
        // lookup returning an empty map, leave the raw code in place. Both lookups run before
        // either assignment, so rewriting one field cannot change the other's lookup.
        foreach (var incident in incidents)
        {
           string type = string.Empty, subtype = string.Empty;
           var hasType = incident.InitialIncidentType is not null && incidentLookup.TryGetValue(incident.InitialIncidentType, out type!);
           var hasSubType = incident.IncidentType is not null && incidentLookup.TryGetValue(incident.IncidentType, out subtype!);
           if (hasType)
           {
               incident.InitialIncidentType = type;
           }
           if (hasSubType)
           {
               incident.IncidentType = subtype;
           }
        }

        // The logon window runs from 24 hours before the earliest incident to the latest incident,
        // so a call taker who logged on long before their first call is still found. For example,
        // incidents at 10:00 and 14:00 on one day request logons from 10:00 the previous day
        // through 14:00.
        var logonRelevanceBegin = incidents.Where(x => x.IncidentDate is not null).Select((x) => x.IncidentDate!.Value).ToList();
        if (logonRelevanceBegin.Any())
        {
            // Despite its name, this is the earlier bound. It goes into QueryLogons' begin
            // parameter, and logonRelevanceStart goes into its end parameter.
            var logonRelevanceEnd = logonRelevanceBegin.Min().AddHours(-24);
            var logonRelevanceStart = logonRelevanceBegin.Max();
            var callTakers = incidents.Where(x => x.CallTakerId is not null).Select(x => x.CallTakerId!).Distinct().ToList();
            // With no call takers there is nothing to match, so the logon query is skipped.
            if (callTakers.Any())
            {
                var logons = await QueryLogons(callTakers, logonRelevanceEnd, logonRelevanceStart, connection);
                ApplyLogons(logons, incidents);
            }
        }

        // Query additional data for all incidents
        var validSysIdsArray = incidents.Select(x => x.SysId).ToArray();

        var reportNotes = new Dictionary<string, CADIncidentRecordNote[]>();
        var reportResponders = new Dictionary<string, CADIncidentResponder[]>();

        // Process SysIds in chunks to respect SQL Server's 2100 parameter limit
        var chunkSize = 1000;
        // Each chunk issues one notes query and one responders query, and the results are keyed by
        // incident SysId, so merging adds the keys of that chunk's SysIds. For example, 2,500
        // incidents run as three chunks of 1000, 1000 and 500.
        foreach (string[] chunk in validSysIdsArray.Chunk(chunkSize))
        {
            // Merge chunk results into main dictionaries
            var chunkNotes = await QueryNotes(chunk, connection);
            foreach (var kvp in chunkNotes)
            {
                reportNotes[kvp.Key] = kvp.Value;
            }
            
            var chunkResponders = await QueryResponders(chunk, connection);
            foreach (var kvp in chunkResponders)
            {
                reportResponders[kvp.Key] = kvp.Value;
            }
        }

        // Assign data to incidents
        foreach (var incident in incidents)
        {
            // A responder with no clear time takes the incident's ClosedAt. Responders and notes
            // are attached only for SysIds that came back from their query.
            if (reportResponders.TryGetValue(incident.SysId, out var responders))
            {
                foreach (var responder in responders)
                {
                    if (!responder.ClearedAt.HasValue)
                    {
                        responder.ClearedAt = incident.ClosedAt;
                    }
                    incident.Responders.Add(responder);
                }
            }
            // Notes are added in the order QueryNotes returns them, which follows its ORDER BY
            // CreateDT, because LINQ grouping keeps the source order within each group.
            if (reportNotes.TryGetValue(incident.SysId, out CADIncidentRecordNote[]? notes))
            {
                foreach (var note in notes)
                {
                    incident.Notes.Add(note);
                }
            }
        }

        // Do the upload
        return await DoPlainUpload(incidents, lastRunData);
    }

    /// <summary>
    /// Sets CallPosition to the position of the call taker's latest logon at or before the incident
    /// time. Incidents with no call taker, no date, or no fetched logons for their call taker are
    /// left unchanged.
    /// </summary>
    private void ApplyLogons(IEnumerable<(string CallTaker, DateTime LogTime, string Position)> logons, IEnumerable<CADIncidentRecord> incidents)
    {
        if (!logons.Any() || !incidents.Any())
        {
            return;
        }

        // Each call taker's logons are sorted newest first here, so the first entry not later than
        // an incident is the closest preceding logon. This does not rely on the SQL ORDER BY.
        var logonsByCallTaker = logons
            .GroupBy(tuple => tuple.CallTaker)
            .ToDictionary(
                group => group.Key,
                group => group.OrderByDescending(tuple => tuple.LogTime)
                    .Select(tuple => (tuple.LogTime, tuple.Position))
                    .ToArray()
            );

        var callerAndTimeSet = incidents.Where(x => !string.IsNullOrWhiteSpace(x.CallTakerId) && x.IncidentDate.HasValue &&  logonsByCallTaker.ContainsKey(x.CallTakerId)).ToList();

        Logger.Verbose("Attempting to add position to {Count} incidents", callerAndTimeSet.Count);

        foreach (var incident in callerAndTimeSet)
        {
            DateTime incidentTime = incident.IncidentDate!.Value;
            var callTakerLogons = logonsByCallTaker[incident.CallTakerId!];
            // For example, with logons at 08:00 on A and 12:00 on B and an incident at 11:30, the
            // sorted list is 12:00, 08:00, and the first entry not after 11:30 gives A. If every
            // logon is later than the incident, FirstOrDefault yields the default tuple, whose
            // Position is null, and that null is assigned.
            var callPosition = callTakerLogons.FirstOrDefault(x => x.LogTime <= incidentTime).Position;
            incident.CallPosition = callPosition;
        }
    }

    /// <summary>
    /// Fetches one row per event created in the window. Code values, the call taker, the newest
    /// location, the earliest caller and one case number are flattened into the row by the joins
    /// and OUTER APPLY subqueries. BETWEEN includes both bounds. NOT ce.EventTypeID = 0 is unknown
    /// for a NULL type, so events with no type are excluded along with type 0.
    /// </summary>
    private async Task<List<CADIncidentRecord>> QueryIncidents(Config config, IDbConnection connection)
    {
        const string sql = """
            SELECT
                CAST(ce.id AS NVARCHAR(36)) AS 'SysId',
                ce.EventNumber AS 'Number',
                CAST(ce.ParentEventID AS NVARCHAR(36)) AS 'RelatedSysId',
                e.UserName AS 'CallTakerID',
                CONCAT_WS(' ',e.FirstName,e.LastName) AS 'CallTakerName',
                cv.Code AS 'CallSource',
                cv1.Code AS 'IncidentType',
                cv3.Code AS 'InitialIncidentType',
                cv4.Code AS 'Priority',
                cv5.Code AS 'Disposition',
                ce.ShortDescription AS 'AdditionalContext',
                -- Location data: OUTER APPLY fetches the single newest CADLocation entry once per event,
                -- because CADLocation can have multiple entries and IsPrimary filter is unreliable.
                -- Using OUTER APPLY instead of scalar subqueries reduces CADLocation reads from 3 to 1.
                CONCAT_WS(' ',cl.HouseNumber,cl.StreetName,cl.Suffix,cl.City) AS 'Location',
                a.name AS 'Agency',
                cv2.Code AS 'AgencyType',
                ce.CreateDT AS 'CallReceivedTime',
                ce.CreateDT AS 'IncidentDate',
                ce.ReportedDT AS 'CallPickupTime',
                ce.CommittedDT AS 'DispatchQueueAt',
                ce.ClosedDT AS 'ClosedAt',
                cl.Latitude AS 'Latitude',
                cl.Longitude AS 'Longitude',
                ci.Phone1 AS 'CallerNumber',
                CONCAT_WS(' ',ci.FirstName,ci.LastName) AS 'CallerName',
                icr.ICR AS 'CaseNumber'
            FROM CADEvent ce
            LEFT JOIN Agency a on ce.AgencyID = a.ID
            LEFT JOIN Employee e on ce.CreatedByEmployeeID = e.ID
            LEFT JOIN CodeValue cv on ce.CallSourceID = cv.ID
            LEFT JOIN CodeValue cv1 on ce.EventTypeID = cv1.ID
            LEFT JOIN CodeValue cv2 on a.AgencyTypeID = cv2.ID
            LEFT JOIN CodeValue cv3 on ce.EventSubTypeID = cv3.ID
            LEFT JOIN CodeValue cv4 on ce.GroupPriorityID = cv4.ID
            LEFT JOIN CodeValue cv5 on ce.DispositionID = cv5.ID
            OUTER APPLY (
                SELECT TOP (1) cl.HouseNumber, cl.StreetName, cl.Suffix, cl.City, cl.Latitude, cl.Longitude
                FROM CADLocation cl
                WHERE cl.CADEventID = ce.ID
                ORDER BY cl.CreateDT DESC
            ) cl
            -- OUTER APPLY TOP 1 prevents row multiplication when an event has multiple callers or case numbers.
            OUTER APPLY (
                SELECT TOP (1) ci.Phone1, ci.FirstName, ci.LastName
                FROM CADCallerInformation ci
                WHERE ci.CADEventID = ce.ID
                ORDER BY ci.CreateDT ASC
            ) ci
            OUTER APPLY (
                SELECT TOP (1) icr.ICR
                FROM CADICR icr
                WHERE icr.CADEventID = ce.ID
            ) icr
            WHERE ce.CreateDT BETWEEN @TimeBegin AND @TimeEnd AND NOT ce.EventTypeID = 0
            """;

        // Both bounds are sent as LocalDateTime, this process's local wall-clock time without an
        // offset, so CreateDT is compared against local clock values. The ids are cast to text in
        // the SQL so they match the string keys used later.
        IEnumerable<CADIncidentRecord> incidentsReader = await LoggedQuery<CADIncidentRecord>(connection, sql, new { TimeBegin = config.TimeBegin.LocalDateTime, TimeEnd = config.TimeEnd.LocalDateTime }, logFail: Serilog.Events.LogEventLevel.Error);

        return incidentsReader.ToList();
    }

    /// <summary>
    /// Maps each requested code to its long verbiage in language 1. When no verbiage row exists, it
    /// falls back to the code itself.
    /// </summary>
    private async Task<Dictionary<string, string>> QueryIncidentTypes(IEnumerable<string> incidentTypeSet, IDbConnection connection)
    {
        const string sql = """
            SELECT
                cv.Code AS EventCode,
                COALESCE(cvv.VerbiageLong, cv.Code) AS Description
            FROM CodeValue cv
            LEFT JOIN CodeValueVerbiage cvv ON cv.ID = cvv.ValueID AND cvv.ValueLanguageID = 1
            WHERE cv.Code IN @Codes
            """;

        try
        {
            var queryResults = await LoggedQuery<(string, string)>(connection, sql, new { Codes = incidentTypeSet }, logFail: Serilog.Events.LogEventLevel.Verbose);

            // A code can come back on several rows, and ToDictionary would throw on a repeated
            // key. The rows are therefore grouped and the first description is kept; which row
            // counts as first depends on the unordered query.
            return queryResults
                .GroupBy(tuple => tuple.Item1) // Group by event code
                .ToDictionary(
                    g => g.Key,
                    g => g.First().Item2
                );
        }
        catch (Exception ex)
        {
            // An empty map leaves every incident with its raw codes.
            Logger.Verbose(ex, "Continuing without human-readable incident types");
            return [];
        }
    }

    /// <summary>
    /// Returns each login of the given call takers between the two bounds, with the workstation
    /// alias or, when that is null, the PC name. The inner joins drop logins whose employee or PC
    /// settings row is missing.
    /// </summary>
    private async Task<List<(string CallTaker, DateTime LogTime, string Position)>> QueryLogons(IEnumerable<string> callTakers, DateTime logonRelevanceBegin, DateTime logonRelevanceEnd, IDbConnection connection)
    {
        var sqlWorkstation = $"""
            SELECT
                e.UserName AS 'CallTaker',
                sl.CreateDT AS 'LogTime',
                COALESCE(pc.Alias, pc.PCName) AS 'Position'
            FROM SessionLogin sl
            INNER JOIN Employee e ON sl.EmployeeID = e.ID
            INNER JOIN PCSettings pc ON sl.PCSettingsID = pc.ID
            WHERE e.UserName IN @CallTakers
            AND sl.CreateDT BETWEEN @LogonRelevanceBegin AND @LogonRelevanceEnd
            ORDER BY sl.CreateDT DESC
            """;

        try
        {
            var logons = await LoggedQuery<(string, DateTime, string)>(connection, sqlWorkstation, new
            {
                CallTakers = callTakers,
                LogonRelevanceBegin = logonRelevanceBegin,
                LogonRelevanceEnd = logonRelevanceEnd
            }, logFail: Serilog.Events.LogEventLevel.Warning);
            return logons.ToList();
        }
        catch (Exception ex)
        {
            // With an empty list, ApplyLogons returns at once and no CallPosition is touched.
            Logger.Warning(ex, "Continuing without workstation");
            return [];
        }
    }

    /// <summary>
    /// Returns the notes of the given events keyed by event id. The id is cast to text the same way
    /// as SysId in QueryIncidents, so the keys match incident SysIds. NULLIF turns an empty
    /// ExtendedNotes into NULL, which CONCAT_WS skips, so no trailing space is added.
    /// </summary>
    private async Task<Dictionary<string, CADIncidentRecordNote[]>> QueryNotes(IEnumerable<string> sysIds, IDbConnection connection)
    {
        var sql = """
            SELECT
                CAST(cn.CADEventID AS NVARCHAR(36)) AS 'IncidentId',
                CAST(cn.ID AS NVARCHAR(36)) AS 'NoteId',
                cn.CreateDT AS 'NoteAt',
                CONCAT_WS(' ',e.FirstName,e.LastName) AS 'NoteBy',
                CONCAT_WS(' ', cn.Notes, NULLIF(cn.ExtendedNotes, '')) AS 'Note'
            FROM CADNotes cn
            LEFT JOIN Employee e on cn.EmployeeID = e.ID
            WHERE cn.CADEventID IN @SysIds
            ORDER BY cn.CreateDT
            """;

        try
        {
            var notesResults = await LoggedQuery<CADIncidentRecordNote>(connection, sql, new { SysIds = sysIds }, logFail: Serilog.Events.LogEventLevel.Warning);

            // Convert to dictionary for easy lookup
            return notesResults
                .Where(x => x.IncidentId != null) // Filter out results with null IncidentId
                .GroupBy(x => x.IncidentId!)
                .ToDictionary(
                    group => group.Key,
                    group => group.ToArray()
                );
        }
        catch (Exception ex)
        {
            Logger.Warning(ex, "Continuing without notes");
            return new Dictionary<string, CADIncidentRecordNote[]>();
        }
    }

    /// <summary>
    /// Collapses each unit's status audit trail into one row per event and unit. The row holds the
    /// earliest dispatch or assigned, enroute, and arrived or on-scene times, the latest available
    /// or clear time, and the unit's badges joined with commas. A stage with no matching status
    /// code yields NULL; DoWork fills in only the ClearedAt gap.
    /// </summary>
    private async Task<Dictionary<string, CADIncidentResponder[]>> QueryResponders(IEnumerable<string> sysIds, IDbConnection connection)
    {
        const string sql = """
            SELECT
                CAST(mau.EventID AS NVARCHAR(36)) AS 'IncidentId',
                u.Description AS 'UnitName',
                CAST(u.ID AS NVARCHAR(36)) AS 'ResponderId',
                STRING_AGG(e.Badge, ',') AS 'PersonnelId',
                MIN(CASE WHEN cv.Code IN ('Dispatch', 'Assigned') THEN mau.CreateDT END) AS 'DispatchedAt',
                MIN(CASE WHEN cv.Code = 'Enroute' THEN mau.CreateDT END) AS 'EnrouteAt',
                MIN(CASE WHEN cv.Code IN ('Arrived', 'OnScene') THEN mau.CreateDT END) AS 'ArrivedAt',
                MAX(CASE WHEN cv.Code IN ('Available', 'Clear', 'Cleared') THEN mau.CreateDT END) AS 'ClearedAt'
            FROM MobileAuditUnit mau
            INNER JOIN Unit u ON mau.UnitID = u.ID
            LEFT JOIN CodeValue cv ON mau.UnitStatusID = cv.ID
            LEFT JOIN MobileAuditUnitEmployee maue ON maue.AuditUnitID = mau.ID
            LEFT JOIN Employee e ON maue.EmployeeID = e.ID
            WHERE mau.EventID IN @SysIds
            -- GROUP BY required for aggregate functions (STRING_AGG, MIN, MAX)
            GROUP BY mau.EventID, u.Description, u.ID
            """;
        try
        {
            var respondersResults = await LoggedQuery<CADIncidentResponder>(connection, sql, new { SysIds = sysIds }, logFail: Serilog.Events.LogEventLevel.Warning);

            // Convert to dictionary for easy lookup
            return respondersResults
                .Where(x => x.IncidentId != null) // Filter out results with null IncidentId
                .GroupBy(x => x.IncidentId!)
                .ToDictionary(
                    group => group.Key,
                    group => group.ToArray()
                );
        }
        catch (Exception ex)
        {
            // An empty map leaves every incident without responders, and the upload still
            // proceeds.
            Logger.Warning(ex, "Continuing without responders");
            return new Dictionary<string, CADIncidentResponder[]>();
        }
    }

}
