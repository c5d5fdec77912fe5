/*
 * Pulls incidents closed since a last-run cursor from a SQL Server dispatch database, attaches
 * their comments and unit status history, and hands them to the base class for upload. A run first
 * checks the SQL settings, opens one connection and reads the two lookback settings. It then asks
 * the server for its UTC time and derives the query window start from the previous run's data. The
 * incident query runs first and its results are keyed by SysId. The notes query, keyed by SysId,
 * and the responder query, keyed by Number, both depend on those keys. All queries share the one
 * connection, which is disposed when the run ends.
 */
using Dapper;
using ObmeNo.Core;
using ObmeNo.Core.Jobs;
using ObmeNo.Core.Utils;
using ObmeNo.Models.CAD;
using Microsoft.Data.SqlClient;
using Newtonsoft.Json;
using Quartz;
using Serilog.Events;
using Serilog;
using System.Data;
using ObmeNo.Models.Data;

namespace ObmeNo.Connectors.CAD
{
    /// <summary>
    /// Quartz will not start a second execution of this job while one is still running, so two runs
    /// never work from the same last-run data at once.
    /// </summary>
    [DisallowConcurrentExecution]
    [Connector("1.0.2", "HEXAGON_ON_CALL")]
    [ConnectorVariable("db.host", false, typeof(string), "Host*")]
    [ConnectorVariable("db.integratedsecurity", false, typeof(bool), "Use Integrated Security")]
    [ConnectorVariable("db.user", false, typeof(string), "Username")]
    [ConnectorVariable("db.password", true, typeof(string), "Password")]
    [ConnectorVariable("db.database", false, typeof(string), "Database name*")]
    [ConnectorVariable("fallback_lookback_hours", false, typeof(int), "First-run lookback in hours used only when no last-run cursor exists yet (default: 1)", DefaultValue = "1", Scope = VariableScope.Both)]
    [ConnectorVariable("max_lookback_hours", false, typeof(int), "Maximum lookback in hours — caps how far back a stale cursor can reach so an idle/reconnected connector can't issue an oversized catch-up query (default: 8)", DefaultValue = "8", Scope = VariableScope.Both)]
    public class HexagonOnCall : CADConnectorJob
    {

        /// <summary>
        /// Only forwards the dependencies to the base class, which takes the database context
        /// factory second rather than last.
        /// </summary>
        public HexagonOnCall(IHttpClientFactory httpClientFactory, Serilog.ILogger logger, AppConnectService appConnectService, Func<AppDBContext> dbContextFactory) : base(httpClientFactory, dbContextFactory, appConnectService, logger)
        {

        }

        /// <summary>
        /// Returns IncompletePreservingState with the incoming lastRunData when configuration is
        /// missing or the incident query fails, so nothing is uploaded and the prior state is
        /// passed back; otherwise the result comes from DoPlainUpload.
        /// </summary>
        public override async Task<ConnectorRunResults> DoWork(IJobExecutionContext context, Dictionary<string, object> lastRunData)
        {
            Logger.Information("Running Hexagon OnCall connector");

            ConnectorRunResults results = new ConnectorRunResults();

            // The configuration is checked before any connection is opened, so an incomplete setup
            // returns without touching the database.
            if (!SQLUtils.CheckSQLConfiguration(Logger, context))
            {
                return ConnectorRunResults.IncompletePreservingState(lastRunData);
            }

            // The connection is opened outside the try, but every later exit, including the early
            // return on query failure, passes through the finally block that disposes it.
            SqlConnection conn = SQLUtils.OpenMSSQLConnection(Logger, context);
            try
            {
                // The bool from TryGetString is ignored, so a missing setting arrives as an unset
                // raw value and is left to ResolvePositiveIntSetting; the warning is logged only
                // when its out flag reports the value as invalid.
                context.MergedJobDataMap.TryGetString("fallback_lookback_hours", out var fallbackLookbackHoursRaw);
                int fallbackLookbackHours = StaleCursorLookback.ResolvePositiveIntSetting(fallbackLookbackHoursRaw, 1, out var fallbackInvalid);
                if (fallbackInvalid)
                {
                    Logger.Warning("Invalid fallback_lookback_hours {Raw}; using default 1", fallbackLookbackHoursRaw);
                }

                context.MergedJobDataMap.TryGetString("max_lookback_hours", out var maxLookbackHoursRaw);
                int maxLookbackHours = StaleCursorLookback.ResolvePositiveIntSetting(maxLookbackHoursRaw, 8, out var maxInvalid);
                if (maxInvalid)
                {
                    Logger.Warning("Invalid max_lookback_hours {Raw}; using default 8", maxLookbackHoursRaw);
                }

                // Anchor every lookback on the database server clock (UTC) rather than the
                // connector host's wall clock.
                DateTime runStart = await conn.QuerySingleAsync<DateTime>("SELECT GETUTCDATE()");
                // Both hour settings become TimeSpans here; with the defaults, a 1-hour fallback
                // and an 8-hour cap are passed together with the server time read just above.
                var (startParam, startSource, lastCursorUsed) = StaleCursorLookback.ResolveWindowStart(
                    lastRunData, runStart, TimeSpan.FromHours(fallbackLookbackHours), TimeSpan.FromHours(maxLookbackHours));
                StaleCursorLookback.LogWindowStart(Logger, startSource, lastCursorUsed, runStart, maxLookbackHours);

                Dictionary<string, CADIncidentRecord> incidentRecords;
                try
                {
                    // IncidentType is null whenever the type description is null, even if a
                    // subtype exists; a type with no subtype is used alone, and "Fire" with
                    // "Structure" becomes "Fire | Structure". The aliases match CADIncidentRecord
                    // property names for Dapper's mapping, and the NULL columns fill fields this
                    // source does not supply. The filter is a strict greater-than, so a
                    // ClosingTime exactly equal to startParam is excluded.
                    string callSQL = @"SELECT
    a.CommonEventId [SysId],
    a.AgencyEventId [Number],
    CASE WHEN a.agencyeventtypecodedesc IS NULL
    THEN
        NULL
    ELSE
        CASE WHEN a.agencyeventsubtypecodedesc IS NULL
        THEN
            a.agencyeventtypecodedesc
        ELSE
            CONCAT(a.agencyeventtypecodedesc, ' | ', a.agencyeventsubtypecodedesc)
        END
    END [IncidentType],
    a.AgencyId [Agency],
    a.priority [Priority],
    CAST(a.CreatedTime as datetime) as [IncidentDate],
    NULL AS 'Disposition',
    cel.Location [Location],
    cec.CallSource [CallSource],
    CAST(a.ClosingTime AS datetime) AS [ClosedAt],
    cec.CallerPhoneNumber [CallerNumber],
    cec.CallerName [CallerName],
    a.CreatedPositionId [CallPosition],
    a.CreatedEmployeeId [CallTakerId],
    CONCAT(cp.FirstName, ' ', cp.lastname) [CallTakerName],
    NULL AS 'CallReceivedTime',
    CAST(a.StartedTime AS datetime) AS [CallPickupTime],
    NULL AS 'CallHangupTime',
    NULL AS 'CaseNumber'
from [dbo].[agencyevent] a WITH (NOLOCK)
    left join [dbo].[CommonEvent] c WITH (NOLOCK) on a.CommonEventId = c.CommonEventId
    left join dbo.CommonEventLocation cel on C.EventLocationId = cel.CommonEventLocationId
    left join [dbo].[commoneventcall] cec WITH (NOLOCK) on a.CommonEventId = cec.CommonEventId
    left join [dbo].[DefinedEmployee] cp WITH (NOLOCK) on a.CreatedEmployeeId = cp.EmployeeId
WHERE
    a.ClosingTime > @startParam";//CreatedTime won't work because certain sites have calls go in as closed therefore missing opened ones

                    Logger.Verbose("Executing 911 calls query: {query}", callSQL);
                    // SysId is the CommonEventId, so several agency events under one common event,
                    // or join rows fanned out by several call rows, collapse to whichever row
                    // comes first. Rows with a null or empty SysId are dropped because they cannot
                    // be dictionary keys.
                    incidentRecords = (await conn.QueryAsync<CADIncidentRecord>(callSQL, new { startParam = startParam }))
                        .Where(record => !string.IsNullOrEmpty(record.SysId))
                        .GroupBy(record => record.SysId)
                        .ToDictionary(group => group.Key, group => group.First());
                }
                catch (Exception e)
                {
                    Logger.Error("Error executing 911 calls query: {e}", e);
                    return ConnectorRunResults.IncompletePreservingState(lastRunData);
                }

                // With no incidents the enrichment queries are skipped, but the empty collection
                // still goes to DoPlainUpload.
                if (incidentRecords.Any())
                {
                    // Notes link to the common event id (SysId), while unit history links to the
                    // agency event id (Number), so two separate id lists are built; Dapper expands
                    // each list into the IN @Ids clause.
                    List<string> ids = incidentRecords.Select(x => x.Key).ToList();
                    object idsParam = new
                    {
                        Ids = ids
                    };
                    List<string> agencyIds = incidentRecords.Where(x => x.Value.Number != null).Select(x => x.Value.Number).ToList();
                    object agencyIdsParam = new
                    {
                        Ids = agencyIds
                    };

                    #region Notes
                    string notesSql = @"SELECT
    Id AS 'NoteId',
    CommonEventId AS 'IncidentId',
    commenttext AS 'Note',
    CreatedEmployeeId AS 'NoteBy',
    CAST(createdtime AS datetime) AS 'NoteAt'
FROM
  CommonEventComment
WHERE
  CommonEventId IN @Ids";

                    List<CADIncidentRecordNote> notes = new List<CADIncidentRecordNote>();
                    try
                    {
                        // Null IncidentIds are filtered out because Dictionary.TryGetValue throws
                        // on a null key.
                        notes = (await LoggedQuery<CADIncidentRecordNote>(
                            conn, notesSql, idsParam, logFail: LogEventLevel.Verbose))
                            .Where(n => n.IncidentId != null)
                            .ToList();
                    }
                    catch
                    {
                        // Best-effort: notes are supplementary and must not warn on failure.
                    }

                    foreach (var note in notes)
                    {
                        // Notes whose IncidentId is not a loaded SysId are silently dropped.
                        if (incidentRecords.TryGetValue(note.IncidentId, out var incident))
                        {
                            incident.Notes.Add(note);
                        }
                    }
                    #endregion

                    #region Responders

                    string respondersSql = @"SELECT
    unitid AS 'ResponderId',
    AssignedAgencyEventId AS 'IncidentId',
    null AS 'PersonnelId',
    unitid AS 'UnitName',
    CreatedEmployeeId AS 'DispatchedBy',
    actioncode AS 'ActionCode',  --29=Dispatched,1=Arrived,32=Enroute,26=Cleared
    CAST(CreatedTime AS datetime) AS 'Time'
FROM
    ActiveUnitHistory
WHERE
    AssignedAgencyEventId IN @Ids";

                    List<ResponderRecord> responderRecords = new List<ResponderRecord>();
                    try
                    {
                        // On failure the catch leaves responderRecords empty, so incidents are
                        // uploaded without responders rather than failing the run.
                        responderRecords = (await LoggedQuery<ResponderRecord>(
                            conn, respondersSql, agencyIdsParam, logFail: LogEventLevel.Verbose))
                            .Where(x => x.IncidentId != null)
                            .ToList();
                    }
                    catch
                    {
                        // Best-effort: responders are supplementary and must not warn on failure.
                    }

                    // Each unit on an agency event becomes one responder, built from all of that
                    // unit's status rows.
                    var responders = responderRecords.GroupBy(r => new { r.UnitName, r.IncidentId });

                    // Index incidents by Number (= AgencyEventId) once, so per-responder lookup is
                    // O(1) instead of rescanning incidentRecords.Values for every responder record.
                    var recordsByNumber = incidentRecords.Values
                        .Where(x => x.Number != null)
                        .GroupBy(x => x.Number)
                        .ToDictionary(g => g.Key, g => g.ToArray());

                    foreach (var incident in responders)
                    {
                        // Identity fields, including DispatchedBy, come from the group's first row
                        // in query order, not from the earliest or latest status.
                        var record = incident.First();
                        if (!recordsByNumber.TryGetValue(record.IncidentId, out var incidentMatches))
                        {
                            Logger.Verbose("Skipping {Count} responder status records for Number {Number} because no known incident has that AgencyEventId",
                                incident.Count(), record.IncidentId);
                            continue;
                        }

                        // This single instance is added to every incident that shares the Number,
                        // so all of them hold the same object.
                        var responder = new CADIncidentResponder
                        {
                            ResponderId = record.ResponderId,
                            IncidentId = record.IncidentId,
                            PersonnelId = record.PersonnelId,
                            UnitName = record.UnitName,
                            DispatchedBy = record.DispatchedBy
                        };
                        // Visiting newest first lets each later assignment overwrite, so every
                        // timestamp ends as the earliest occurrence. For example, dispatches at
                        // 10:20 and 10:05 are visited in that order, and DispatchedAt ends as
                        // 10:05. A null Time sorts below every value, so such rows come last and
                        // set the field to null.
                        foreach (var r in incident.OrderByDescending(r => r.Time))
                        {
                            // ActionCode is compared as a string, and any code other than these
                            // four is ignored.
                            switch (r.ActionCode)
                            {
                                case "29":
                                    responder.DispatchedAt = r.Time;
                                    break;
                                case "1":
                                    responder.ArrivedAt = r.Time;
                                    break;
                                case "32":
                                    responder.EnrouteAt = r.Time;
                                    break;
                                case "26":
                                    responder.ClearedAt = r.Time;
                                    break;
                            }
                        }

                        foreach (var i in incidentMatches)
                        {
                            i.Responders.Add(responder);
                        }
                    }

                    #endregion
                }

                // Runs for both an empty and a populated result set, and its return value becomes
                // the run's result.
                return await DoPlainUpload(incidentRecords.Values, lastRunData);
            }
            finally
            {
                if (conn is not null)
                    await conn.DisposeAsync();
            }
        }

        /// <summary>
        /// This holds one row of the unit history query. Dapper fills it by matching the column
        /// aliases to these property names, and Time is nullable so missing timestamps can map.
        /// </summary>
        private class ResponderRecord
        {
            public string ResponderId { get; set; }
            public string IncidentId { get; set; }
            public string PersonnelId { get; set; }
            public string UnitName { get; set; }
            public string DispatchedBy { get; set; }
            public DateTime? Time { get; set; }
            public string ActionCode { get; set; }
        }
    }
}
