/*
 * Polls a SQL Server CAD database for calls closed since a start time derived from the last-run
 * cursor, adds remarks and unit history to each call, and uploads the batch. DoWork checks the SQL
 * settings, resolves two lookback settings, reads the server's UTC clock, and lets
 * StaleCursorLookback choose where the window starts. The main call query fills a dictionary keyed
 * by SysId, and the notes and responder queries then add to the entries in that shared dictionary.
 * The dictionary's values go to DoPlainUpload at the end.
 */
using Dapper;
using ObmeNo.Core;
using ObmeNo.Core.Jobs;
using ObmeNo.Core.Utils;
using ObmeNo.Models.CAD;
using ObmeNo.Models.Data;
using Microsoft.Data.SqlClient;
using Quartz;
using Serilog;

namespace ObmeNo.Connectors.CAD;

/// <summary>
/// Quartz does not start another execution of this job while one is still running, so two runs
/// don't poll from the same cursor at the same time.
/// </summary>
[DisallowConcurrentExecution]
[Connector("1.0.2", "PULSIUM")]
[ConnectorVariable("db.host", false, typeof(string), "Host")]
[ConnectorVariable("db.integratedsecurity", false, typeof(bool), "Use Integrated Security")]
[ConnectorVariable("db.user", false, typeof(string), "Username")]
[ConnectorVariable("db.password", true, typeof(string), "Password")]
[ConnectorVariable("db.database", false, typeof(string), "Database name")]
[ConnectorVariable("fallback_lookback_hours", false, typeof(int), "First-run lookback in hours used only when no last-run cursor exists yet (default: 2)", DefaultValue = "2", Scope = VariableScope.Both)]
[ConnectorVariable("max_lookback_hours", false, typeof(int), "Maximum lookback in hours — caps how far back a stale cursor can reach so an idle/reconnected connector can't issue an oversized catch-up query (default: 8)", DefaultValue = "8", Scope = VariableScope.Both)]
public class Pulsium(
    IHttpClientFactory httpClientFactory,
    Serilog.ILogger logger,
    AppConnectService appConnectService,
    Func<AppDBContext> dbContextFactory)
  : CADConnectorJob(httpClientFactory, dbContextFactory, appConnectService, logger)
{
    /// <summary>
    /// When the SQL settings fail the check or the main query throws, the run returns
    /// IncompletePreservingState(lastRunData), so the previous cursor is kept for the next attempt.
    /// </summary>
    public override async Task<ConnectorRunResults> DoWork(IJobExecutionContext context, Dictionary<string, object?>? lastRunData)
    {
        Logger.Information("Running Pulsium connector");
        var results = new ConnectorRunResults();

        if (!SQLUtils.CheckSQLConfiguration(Logger, context))
        {
            return ConnectorRunResults.IncompletePreservingState(lastRunData);
        }

        string? fallbackHoursRaw;
        context.MergedJobDataMap.TryGetString("fallback_lookback_hours", out fallbackHoursRaw);
        // The default of 2 matches the DefaultValue declared in the attribute above, and the out
        // flag is used only for the warning below.
        var fallbackHours = StaleCursorLookback.ResolvePositiveIntSetting(fallbackHoursRaw, defaultValue: 2, out var fallbackWasInvalid);
        if (fallbackWasInvalid)
        {
            Logger.Warning("Invalid fallback_lookback_hours {Raw}; using default 2", fallbackHoursRaw);
        }

        string? maxHoursRaw;
        context.MergedJobDataMap.TryGetString("max_lookback_hours", out maxHoursRaw);
        var maxHours = StaleCursorLookback.ResolvePositiveIntSetting(maxHoursRaw, defaultValue: 8, out var maxWasInvalid);
        if (maxWasInvalid)
        {
            Logger.Warning("Invalid max_lookback_hours {Raw}; using default 8", maxHoursRaw);
        }

        // The connection is disposed when DoWork exits, including on early returns, and all three
        // queries share it.
        await using var connection = SQLUtils.OpenMSSQLConnection(Logger, context);

        // Database time is authoritative for the polling window: local app-server clock can drift
        // after sleep, VM resume, NTP, or container restarts, which silently hides incidents.
        var sqlUtc = await connection.QuerySingleAsync<DateTime>("SELECT GETUTCDATE()");
        // This starting value is replaced by the tuple assignment below, and the source and
        // priorCursor values are used only for logging.
        var startDate = sqlUtc;
        StaleCursorLookback.WindowStartSource windowStartSource;
        // The window starts at the cursor in lastRunData, or at sqlUtc minus the fallback hours
        // when no cursor exists, and is capped by maxLookback. For example, with a maximum of 8
        // and a cursor two days old, the window starts at sqlUtc minus 8 hours.
        DateTime? priorCursor;
        (startDate, windowStartSource, priorCursor) = StaleCursorLookback.ResolveWindowStart(
            lastRunData,
            sqlUtc,
            fallbackLookback: TimeSpan.FromHours(fallbackHours),
            maxLookback: TimeSpan.FromHours(maxHours));
        StaleCursorLookback.LogWindowStart(Logger, windowStartSource, priorCursor, sqlUtc, maxHours);

        Dictionary<string, CADIncidentRecord> incidents;
        try
        {
            // Calls are selected by UTC_CLOSED, so a call that is still open is not returned.
            // CallerName is written as "Last, First", and the comma is added only when both parts
            // are non-null: LNAME 'Doe' with a null FNAME gives 'Doe'.
            var query = @"
SELECT
    ch.ATID AS 'SysId',
    ch.ATID AS 'Number',
    ch.CALL_TYPE AS 'IncidentType',
    ch.PHONE AS 'CallerNumber',
    LTRIM(
        RTRIM(
            COALESCE(ch.CH_LNAME, '') +
            CASE 
                WHEN ch.CH_LNAME IS NOT NULL AND ch.CH_FNAME IS NOT NULL THEN ', '
                ELSE ''
            END +
            COALESCE(ch.CH_FNAME, '')
        )
    ) AS 'CallerName',
    ch.AGENCY AS 'Agency',
    ch.SERVICE AS 'AgencyType',
    ch.UTC_CREATE AS 'IncidentDate',
    d.DESC_ AS 'Disposition',
    ch.LOCATION AS 'Location',
    ch.PRIORITY AS 'Priority',
    ch.LATITUDE AS 'Latitude',
    ch.LONGITUDE AS 'Longitude',
    ch.POD AS 'CallPosition', 
    ch.OPR_NAME AS 'CallTakerId',   --OPR_NAME is                 CADID
    ch.OPR_NAME AS 'CallTakerName', 
    ch.HRCVD AS 'CallSource',
    ch.UTC_Create AS 'CallReceivedTime',  
    ch.UTC_Create AS 'CallPickupTime',
    NULL AS 'CallHangupTime',
    ch.UTC_CLOSED AS 'ClosedAt',
    ch.UTC_QUEUED AS 'DispatchQueueAt',
    ch.DR AS 'CaseNumber'
FROM [dbo].[CALL_HISTORY] ch
LEFT JOIN [dbo].[DISPO] d ON CH.DSP = d.ATID       
WHERE ch.UTC_CLOSED >= @startParam
";
            Logger.Verbose("Executing 911 calls query: {query}", query);
            // startDate is sent as a SQL parameter, not pasted into the query text.
            var rawRecords = await connection.QueryAsync<CADIncidentRecord>(query, new { startParam = startDate });
            // Rows with a null or empty SysId are dropped, and repeated SysIds collapse to their
            // first row, so each key appears once and later queries can look calls up by id.
            incidents = rawRecords
                .Where(record => !string.IsNullOrEmpty(record.SysId))
                .GroupBy(record => record.SysId!)
                .ToDictionary(group => group.Key, group => group.First());
        }
        catch (Exception e)
        {
            Logger.Error("Error executing 911 calls query: {e}", e);
            return ConnectorRunResults.IncompletePreservingState(lastRunData);
        }

        try
        {
            // Running the query only when there are incidents avoids an empty IN () list, which
            // SQL Server rejects.
            if (incidents.Any())
            {
                // Each id becomes a quoted literal with its single quotes doubled: O'Neil becomes
                // 'O''Neil'.
                var idList = incidents.Select(x => "'" + x.Key.Replace("'", "''") + "'");

                var cadNotesQuery = @"
                    SELECT
                            rem.ATID AS 'IncidentId',
                            rem.REMARKS AS 'Note',
                            rem.REM_OPR AS 'NoteBy',
                            rem.REM_MSEC AS 'NoteAt'
                    FROM
                            [dbo].[CALL_HISTORY__REM_INFO] rem
		    WHERE
                            ATID IN (" + string.Join(",", idList) + @")
		    ";
                Logger.Verbose("Executing notes query: {cadNotesQuery}", cadNotesQuery);
                // buffered: true reads every row before the loop starts.
                var notesResult = connection.Query<CADIncidentRecordNote>(cadNotesQuery, buffered: true);
                foreach (var note in notesResult)
                {
                    if (note.IncidentId != null)
                    {
                        if (note.NoteAt is { } noteAt)
                        {
                            // The note time is treated as local to the machine running the
                            // connector and then converted to UTC, unlike the UTC_ columns in the
                            // main query.
                            note.NoteAt = DateTime.SpecifyKind(noteAt, DateTimeKind.Local).ToUniversalTime();
                        }
                        // The indexer throws if IncidentId is not a key, and the catch below then
                        // stops note processing for the rest of the rows.
                        incidents[note.IncidentId].Notes.Add(note);
                    }
                }
            }
        }
        catch (Exception e)
        {
            // A notes failure is only logged, and the upload still goes ahead with whatever notes
            // were attached before the error.
            Logger.Error("Error executing notes query: {e}", e);
        }

        //Pull responder/unit information
        try
        {
            if (incidents.Any())
            {
                var idList = incidents.Select(x => "'" + x.Key.Replace("'", "''") + "'");
                var tempCADIncidentRespondersQuery = @"
SELECT
    NULL AS 'ResponderId',
    uh.CALL AS 'IncidentId',
    NULL AS 'PersonnelId', -- Customer checking how to pull officer and unit
    uh.unit AS 'UnitName',  
    uh.LOGNAME AS 'DispatchedBy',
    uh.status AS 'Status',
    uh.UTC_STAMP AS 'Time'
      /*
    uh.STATUS 1 = 'DispatchedAt',
    uh.STATUS 5 = 'EnrouteAt',
    uh.STATUS 2 = 'ArrivedAt',
    uh.STATUS 3 = 'ClearedAt'
      */
FROM [dbo].[UNIT_HISTORY] uh
WHERE uh.call IN (" + string.Join(",", idList) + @")
";
                Logger.Verbose("Executing responders query: {cadIncidentRespondersQuery}", tempCADIncidentRespondersQuery);
                var respondersResult = connection.Query<ResponderRecord>(tempCADIncidentRespondersQuery, buffered: true);
                // Grouping by unit and incident turns the repeated status rows of one unit on one
                // call into a single responder.
                var grouped = respondersResult.GroupBy(r => new { r.UnitName, r.IncidentId });
                foreach (var responderGroup in grouped)
                {
                    var first = responderGroup.First();
                    // Unit rows whose call id does not match a dictionary key exactly are skipped.
                    if (incidents.TryGetValue(first.IncidentId, out var incidentRecord))
                    {
                        var candidate = new CADIncidentResponder
                        {
                            ResponderId = first.ResponderId,
                            IncidentId = first.IncidentId,
                            PersonnelId = first.PersonnelId,
                            UnitName = first.UnitName,
                            DispatchedBy = first.DispatchedBy
                        };

                        // Rows with a null status are skipped. Ordering by time does not change
                        // the result, because UpdateResponderStatus keeps the earliest time for
                        // each milestone anyway.
                        foreach (var item in responderGroup.Where(r => r.Status != null).OrderBy(r => r.Time))
                        {
                            UpdateResponderStatus(candidate, item.Status!, item.Time);
                        }

                        incidentRecord.Responders.Add(candidate);
                    }
                }
            }
        }
        catch (Exception e)
        {
            // A responders failure is only logged, so incidents are uploaded with the responders
            // added up to that point.
            Logger.Error("Error executing responders query: {e}", e);
        }
        // CallTakerId is OPR_NAME which is CADID according to the data field mapping document

        return await DoPlainUpload(incidents.Values, lastRunData);
    }

    /// <summary>
    /// Maps unit status codes 1, 5, 2 and 3 to the dispatched, en route, arrived and cleared times,
    /// keeping the earliest timestamp seen for each one. Any other code is ignored. For example,
    /// status "2" at 10:05 followed by "2" at 10:01 leaves ArrivedAt at 10:01.
    /// </summary>
    private void UpdateResponderStatus(CADIncidentResponder responder, string status, DateTime timestamp)
    {
        switch (status)
        {
            case "1": // Dispatched
                if (!responder.DispatchedAt.HasValue || timestamp < responder.DispatchedAt.Value)
                    responder.DispatchedAt = timestamp;
                break;
            case "5": // Enroute
                if (!responder.EnrouteAt.HasValue || timestamp < responder.EnrouteAt.Value)
                    responder.EnrouteAt = timestamp;
                break;
            case "2": // Arrived
                if (!responder.ArrivedAt.HasValue || timestamp < responder.ArrivedAt.Value)
                    responder.ArrivedAt = timestamp;
                break;
            case "3": // Cleared
                if (!responder.ClearedAt.HasValue || timestamp < responder.ClearedAt.Value)
                    responder.ClearedAt = timestamp;
                break;
        }
    }

    /// <summary>
    /// Row shape that Dapper fills from the responders query by matching column aliases to property
    /// names.
    /// </summary>
    private class ResponderRecord
    {
        public string? ResponderId { get; set; }
        public string IncidentId { get; set; }
        public string? PersonnelId { get; set; }
        public string UnitName { get; set; }
        public string? DispatchedBy { get; set; }
        public DateTime Time { get; set; }
        public string? Status { get; set; }
    }
}
