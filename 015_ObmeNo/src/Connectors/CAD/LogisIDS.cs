/*
 * Reads closed incidents from a SQL Server database and uploads them as CAD incident records with
 * their notes and responders attached. DoWork checks the SQL settings, resolves the two lookback
 * settings, opens one connection, and anchors the query window on the server's clock. The main
 * query returns flat joined rows, and ReduceToDomainIncidents folds them into one record per
 * workset id. Two follow-up queries then fill that shared dictionary in place before it is
 * uploaded. If the main query fails, the run ends with the last-run state kept; if a follow-up
 * query fails, it is logged and the upload goes ahead without that data.
 */
using Dapper;
using ObmeNo.Core;
using ObmeNo.Core.Jobs;
using ObmeNo.Core.Utils;
using ObmeNo.Models.Data;
using ObmeNo.Models.CAD;
using Microsoft.Data.SqlClient;
using Quartz;
using Serilog;

namespace ObmeNo.Connectors.CAD;

/// <summary>
/// Quartz will not start a second run of this job while one is still running, so overlapping runs
/// do not work from the same last-run data.
/// </summary>
[DisallowConcurrentExecution]
[Connector("1.0.2", "LOGIS_IDS")]
[ConnectorVariableAttribute("db.host", false, typeof(string), "Host*")]
[ConnectorVariableAttribute("db.integratedsecurity", false, typeof(bool), "Use Integrated Security")]
[ConnectorVariableAttribute("db.user", false, typeof(string), "Username*")]
[ConnectorVariableAttribute("db.password", true, typeof(string), "Password*")]
[ConnectorVariableAttribute("db.database", false, typeof(string), "Database name*")]
[ConnectorVariable("fallback_lookback_hours", false, typeof(int), "First-run lookback in hours used only when no last-run cursor exists yet (default: 1)", DefaultValue = "1", Scope = VariableScope.Both)]
[ConnectorVariable("max_lookback_hours", false, typeof(int), "Maximum lookback in hours — caps how far back a stale cursor can reach so an idle/reconnected connector can't issue an oversized catch-up query (default: 8)", DefaultValue = "8", Scope = VariableScope.Both)]
public class LogisIDS : CADConnectorJob
{

    /// <summary>
    /// Hands the dependencies to the base class, whose parameter order differs from this
    /// constructor's: the database context factory comes second.
    /// </summary>
    public LogisIDS(IHttpClientFactory httpClientFactory, ILogger logger, AppConnectService appConnectService, Func<AppDBContext> dbContextFactory) : base(httpClientFactory, dbContextFactory, appConnectService, logger) {}

    /// <summary>
    /// Returns the upload result on success, or an incomplete result carrying the unchanged
    /// lastRunData when configuration or the main query fails.
    /// </summary>
    public override async Task<ConnectorRunResults> DoWork(IJobExecutionContext context, Dictionary<string, object> lastRunData)
    {

        Logger.Information("Running Logis IDS connector");

        if (!SQLUtils.CheckSQLConfiguration(Logger, context) )
        {
            // Keeping the incoming state means the next run starts from the same cursor instead of
            // skipping a window.
            return ConnectorRunResults.IncompletePreservingState(lastRunData);
        }

        // When the key is absent, TryGetString leaves the raw value null, and the resolver then
        // falls back to the default passed in.
        context.MergedJobDataMap.TryGetString("fallback_lookback_hours", out var fallbackHoursRaw);
        var fallbackHours = StaleCursorLookback.ResolvePositiveIntSetting(fallbackHoursRaw, 1, out var fallbackInvalid);
        if (fallbackInvalid)
        {
            Logger.Warning("Invalid fallback_lookback_hours {Raw}; using default 1", fallbackHoursRaw);
        }
        context.MergedJobDataMap.TryGetString("max_lookback_hours", out var maxHoursRaw);
        var maxHours = StaleCursorLookback.ResolvePositiveIntSetting(maxHoursRaw, 8, out var maxInvalid);
        if (maxInvalid)
        {
            Logger.Warning("Invalid max_lookback_hours {Raw}; using default 8", maxHoursRaw);
        }

        // The connection is opened before the try block, so the finally below disposes it on every
        // path after this point, including the early returns.
        SqlConnection connection = SQLUtils.OpenMSSQLConnection(Logger, context);
        try
        {

            // Anchor on the SQL Server clock and resolve the window start through the
            // shared stale-cursor helper, which caps a too-old cursor at the max lookback.
            DateTime serverTime = await connection.QuerySingleAsync<DateTime>("SELECT GETDATE()");
            // As a worked example, with maxHours = 8 and a cursor 20 hours older than serverTime,
            // the window starts 8 hours before serverTime rather than 20.
            var (startDateTime, startSource, cursorUtc) = StaleCursorLookback.ResolveWindowStart(
                lastRunData, serverTime, TimeSpan.FromHours(fallbackHours), TimeSpan.FromHours(maxHours));
            StaleCursorLookback.LogWindowStart(Logger, startSource, cursorUtc, serverTime, maxHours);

            // The left joins can return several rows per incident, one for each transport and
            // call-taking metric combination. Columns aliased to NULL have no matching property on
            // IdiosyncraticIncident, so Dapper ignores them. Only closed worksets whose close time
            // is strictly after the start are read.
            string incidentsQuery = @"
            SELECT
                si.WorksetID AS 'SysId',
                si.ID AS 'Number',
                si.Determinant AS 'IncidentType',
                si.ApplicantPhone AS 'CallerNumber',
                si.ApplicantName AS 'CallerName',
                si.ContractName AS 'Agency',
                NULL AS 'AgencyType',
                si.Created AS 'IncidentDate',
                si.cancelReasonName AS 'Disposition',
                sl.HouseNumber AS 'HouseNumber',
                sl.Street AS 'Street',
                si.ResponsePlanName AS 'Priority',
                sl.Latitude AS 'Latitude',
                sl.Longitude AS 'Longitude',
                NULL AS 'CallPosition',
                si.CallTaker AS 'CallTakerId',
                NULL AS 'CallTakerName',
                NULL AS 'CallSource',
                si.FirstKeyStroketime AS 'CallReceivedTime',
                calltaking.PhonePickedUp AS 'CallPickupTime',
                NULL AS 'CallHangupTime',
                si.TimeClosed AS 'ClosedAt',
                si.TimeFirstResponsePlanSelected AS 'DispatchQueueAt',
                st.Id AS 'CaseNumber',
                si.ResponseAreas AS 'ResponseArea',
                NULL AS 'RadioChannel'
            FROM
                dbo.stdincident si
                LEFT JOIN dbo.stdlocation sl ON sl.Id = si.SceneLocationId
                LEFT JOIN dbo.stdtransport st ON st.IncidentId = si.Id
                LEFT JOIN dbo.StdCallTakingMetric calltaking ON calltaking.IncidentId = si.ID
            WHERE
                si.WorksetState = 'closed'
                AND si.TimeClosed > @startParam
            ";

            Logger.Verbose("Executing incidents query: {query}", incidentsQuery);

            List<IdiosyncraticIncident> idiosyncraticIncidents;

            try
            {
                // The window start is passed as a Dapper parameter, unlike the follow-up queries,
                // which inline their id lists.
                var idiosyncraticResults = await connection.QueryAsync<IdiosyncraticIncident>(
                    incidentsQuery,
                    new { startParam = startDateTime });

                idiosyncraticIncidents = idiosyncraticResults.ToList();
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error executing incidents query");
                // Nothing is uploaded if this fails, so the cursor is kept and the same window is
                // read again on the next run.
                return ConnectorRunResults.IncompletePreservingState(lastRunData);
            }

            // The dictionary is keyed by SysId, which holds the workset id; the notes and
            // responders steps below add to these records in place.
            Dictionary<string, CADIncidentRecord> incidents = ReduceToDomainIncidents(idiosyncraticIncidents);

            // With no incidents, both follow-up queries are skipped, since an empty IN () list is
            // invalid T-SQL, and an empty set is uploaded.
            if (incidents.Any())
            {

                // Each key is quoted with embedded single quotes doubled, so O'Neil becomes
                // 'O''Neil' inside the IN list.
                string incidentIds =
                    string.Join(",",
                        incidents.Select(keyval => $"'{keyval.Key.Replace("'", "''")}'")
                    );

                // A null Number becomes '' in this list, and two records sharing a Number put it
                // in the list twice.
                string incidentNumbers =
                    string.Join(",",
                        incidents.Select(keyval => $"'{keyval.Value.Number?.Replace("'", "''")}'")
                    );

                // Notes are selected by incident Number, not by workset id, which is why they are
                // routed through incidentPrimaryIds below.
                string notesQuery = $@"
                SELECT
                    cmt.IncidentcommentId AS 'NoteId',
                    cmt.IncidentId AS 'IncidentId',
                    cmt.text AS 'Note',
                    cmt.CreatedBy AS 'NoteBy',
                    cmt.Created AS 'NoteAt'
                FROM
                    dbo.DwhIncidentComment cmt
                WHERE
                    cmt.IncidentId IN ({incidentNumbers})
                ";

                Logger.Verbose("Executing notes query: {query}", notesQuery);

                // Starts empty so that a failed notes query leaves the incidents without notes
                // instead of ending the run.
                var notes = new List<CADIncidentRecordNote>();
                try
                {
                    var notesResults = await connection.QueryAsync<CADIncidentRecordNote>(notesQuery);

                    notes = notesResults.ToList();
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "Error executing notes query; continuing without notes");
                }

                // Maps each Number to the SysId of the first record carrying it. Records without a
                // Number are left out, and when worksets share a Number, only the first one in
                // dictionary order receives the notes.
                var incidentPrimaryIds = incidents
                    .Where(kv => kv.Value.Number != null)
                    .GroupBy(kv => kv.Value.Number!)
                    .ToDictionary(g => g.Key, g => g.First().Key);

                foreach (var note in notes)
                {
                    if (incidentPrimaryIds
                        .TryGetValue(note.IncidentId,
                        out var primaryId))
                    {
                        // Notes whose IncidentId matches no known Number are dropped silently.
                        incidents[primaryId].Notes.Add(note);
                    }
                }

                // Responders are matched by WorkSetId, the same value used as the dictionary key.
                // The status join can yield one row per status record. Under SQL Server's default
                // null handling, a NULL in either crew column makes PersonnelId NULL.
                string respondersQuery = $@"
                SELECT
                    ac.id AS 'ResponderId',
                    ac.WorkSetId AS 'IncidentId',
                    ac.Crew1 + '-' + ac.Crew2 AS 'PersonnelId',
                    veh.Name AS 'UnitName',
                    rts.SentToUnitBy AS 'DispatchedBy',
                    rts.Acknowledged_Unit AS 'DispatchedAt',
                    rts.Enroute_Unit AS 'EnrouteAt',
                    rts.AtScene_Unit AS 'ArrivedAt',
                    rts.Completed_Unit AS 'ClearedAt'
                FROM
                    dbo.stdAssignedCrews ac
                    LEFT JOIN dbo.stdvehicle veh ON veh.ID = ac.VehicleId
                    LEFT JOIN dbo.StdRealtimeStatus rts
                        ON rts.TransportId = ac.TransportId
                WHERE
                    ac.WorkSetId IN ({incidentIds})
                ";

                Logger.Verbose("Executing responders query: {query}", respondersQuery);

                // As with notes, a failed query leaves this list empty and the upload proceeds.
                var responders = new List<CADIncidentResponder>();
                try
                {
                    var respondersResults = await connection.QueryAsync<CADIncidentResponder>(respondersQuery);

                    responders = respondersResults.ToList();
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "Error executing responders query; continuing without responders");
                }

                foreach (var responder in responders)
                {
                    // IncidentId is aliased from WorkSetId, so it indexes the SysId-keyed
                    // dictionary directly.
                    incidents[responder.IncidentId].Responders.Add(responder);
                }
            }

            // Only the dictionary values are uploaded, and lastRunData goes along with them to the
            // base class's upload.
            return await DoPlainUpload(incidents.Select(keyval => keyval.Value), lastRunData);

        }
        finally
        {
            if (connection != null)
            {
                await connection.DisposeAsync();
            }
        }
    }

    /// <summary>
    /// Groups the joined rows by SysId and builds one record from each group, so the returned
    /// dictionary has no duplicate keys. A group with a null SysId is dropped; every row in a group
    /// shares the key, so testing the first row is enough. Most fields come from the first row.
    /// CallPickupTime is the earliest non-null pickup across the group, and it is null when every
    /// row's pickup is null. For Location, "12" and "Main St" give "12 Main St". If only one part
    /// is present, C# concatenation treats the null as empty and yields just that part, and if both
    /// are null the result is an empty string.
    /// </summary>
    private Dictionary<string, CADIncidentRecord> ReduceToDomainIncidents(IEnumerable<IdiosyncraticIncident> incidents)
    {
        return incidents.GroupBy(incident => incident.SysId)
            .Where(group => group.First().SysId != null)
            .Select(group =>
            {

                var baseRecord = group.First();

                return new CADIncidentRecord()
                {
                    SysId = baseRecord.SysId,
                    Number = baseRecord.Number,
                    IncidentType = baseRecord.IncidentType,
                    CallerNumber = baseRecord.CallerNumber,
                    CallerName = baseRecord.CallerName,
                    Agency = baseRecord.Agency,
                    IncidentDate = baseRecord.IncidentDate,
                    Disposition = baseRecord.Disposition,
                    Location = baseRecord.HouseNumber != null && baseRecord.Street != null ?
                                baseRecord.HouseNumber + " " + baseRecord.Street :
                                baseRecord.HouseNumber + baseRecord.Street,
                    Priority = baseRecord.Priority,
                    Latitude = baseRecord.Latitude,
                    Longitude = baseRecord.Longitude,
                    CallTakerId = baseRecord.CallTakerId,
                    CallReceivedTime = baseRecord.CallReceivedTime,
                    CallPickupTime = group.Select(incident => incident.CallPickupTime)
                                        .Where(datetime => datetime.HasValue).Min(),
                    ClosedAt = baseRecord.ClosedAt,
                    DispatchQueueAt = baseRecord.DispatchQueueAt,
                    CaseNumber = baseRecord.CaseNumber,
                    ResponseArea = baseRecord.ResponseArea
                };

            }).ToDictionary(incident => incident.SysId, incident => incident);
    }

    /// <summary>
    /// Row shape that Dapper fills by matching the query's column aliases to property names; there
    /// is one instance per joined row, not per incident.
    /// </summary>
    private class IdiosyncraticIncident
    {
        public string? SysId { get; set; }
        public string? Number { get; set; }
        public string? IncidentType { get; set; }
        public string? CallerNumber { get; set; }
        public string? CallerName { get; set; }
        public string? Agency { get; set; }
        public DateTime? IncidentDate { get; set; }
        public string? Disposition { get; set; }
        public string? Priority { get; set; }
        /// <summary>
        /// Coordinates are read as strings and copied to the record without being parsed.
        /// </summary>
        public string? Latitude { get; set; }
        public string? Longitude { get; set; }
        public string? CallTakerId { get; set; }
        public DateTime? CallReceivedTime { get; set; }
        public DateTime? ClosedAt { get; set; }
        public DateTime? DispatchQueueAt { get; set; }
        public string? CaseNumber { get; set; }
        public string? ResponseArea { get; set; }
        public string? HouseNumber { get; set; }
        public string? Street { get; set; }
        public DateTime? CallPickupTime { get; set; }
    }
}
