/*
 * Reads closed incidents from a SQL Server CAD database on a Quartz schedule, attaches their notes
 * and responder status timelines, and uploads them through the base connector. DoWork resolves two
 * lookback settings, opens one connection, reads the database clock and derives the window start
 * from the previous run's data. It then runs three queries in order: the incident query builds a
 * dictionary keyed by SysId, and the notes and responder queries look up into that dictionary. A
 * failed incident query ends the run and hands back the previous run data, while a failed notes or
 * responder query is only logged and the incidents are still uploaded. The connection is disposed
 * in a finally block once it has been opened.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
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
/// Quartz will not start a second run of this job while one is still executing, so two runs never
/// work from the same previous-run data at once.
/// </summary>
[DisallowConcurrentExecution]
[Connector("1.0.2", "OMNIGO")]
[ConnectorVariable("db.host", false, typeof(string), "Host")]
[ConnectorVariable("db.integratedsecurity", false, typeof(bool), "Use Integrated Security")]
[ConnectorVariable("db.user", false, typeof(string), "Username")]
[ConnectorVariable("db.password", true, typeof(string), "Password")]
[ConnectorVariable("db.database", false, typeof(string), "Database name")]
[ConnectorVariable("fallback_lookback_hours", false, typeof(int),
    "First-run lookback in hours used only when no last-run cursor exists yet (default: 1)",
    DefaultValue = "1", Scope = VariableScope.Both)]
[ConnectorVariable("max_lookback_hours", false, typeof(int),
    "Maximum lookback in hours — caps how far back a stale cursor can reach so an " +
    "idle/reconnected connector can't issue an oversized catch-up query (default: 8)",
    DefaultValue = "8", Scope = VariableScope.Both)]
public class Omnigo : CADConnectorJob
{
    /// <summary>
    /// The base constructor takes the context factory before the connect service, so the arguments
    /// are passed in a different order from this constructor's own parameters.
    /// </summary>
    public Omnigo(IHttpClientFactory httpClientFactory, ILogger logger, AppConnectService appConnectService, Func<AppDBContext> dbContextFactory) : base(httpClientFactory, dbContextFactory, appConnectService, logger)
    {
    }

    /// <summary>
    /// lastRunData is whatever the previous run returned, and is null when there has been no
    /// earlier run; it is passed on unchanged on the early-exit paths.
    /// </summary>
    public override async Task<ConnectorRunResults> DoWork(IJobExecutionContext context, Dictionary<string, object>? lastRunData)
    {
        Logger.Information("Running Omnigo connector");

        var result = new ConnectorRunResults();

        // Incomplete SQL settings stop the run before any connection is attempted, and the
        // previous run data is returned as it was.
        if (!SQLUtils.CheckSQLConfiguration(Logger, context))
        {
            return ConnectorRunResults.IncompletePreservingState(lastRunData);
        }

        // First-run-only lookback fallback, plus the max-age cap for a stale
        // cursor. Only consulted when no last-run cursor exists.
        // Empty/invalid values fall back to the documented defaults rather than failing the run.
        var fallbackHoursRaw = string.Empty;
        context.MergedJobDataMap.TryGetString("fallback_lookback_hours", out fallbackHoursRaw);
        // The out flag reports whether the default was substituted, and only drives the warning
        // below; the run continues either way.
        var fallbackHours = StaleCursorLookback.ResolvePositiveIntSetting(fallbackHoursRaw, 1, out var fallbackParseFallback);
        if (fallbackParseFallback)
        {
            Logger.Warning("Invalid fallback_lookback_hours {Raw}; using default 1", fallbackHoursRaw);
        }

        var maxHoursRaw = string.Empty;
        context.MergedJobDataMap.TryGetString("max_lookback_hours", out maxHoursRaw);
        var maxHours = StaleCursorLookback.ResolvePositiveIntSetting(maxHoursRaw, 8, out var maxParseFallback);
        if (maxParseFallback)
        {
            Logger.Warning("Invalid max_lookback_hours {Raw}; using default 8", maxHoursRaw);
        }

        // The connection is opened outside the try, so the finally block disposes it on every path
        // that follows, including the early returns.
        var connection = SQLUtils.OpenMSSQLConnection(Logger, context);

        try
        {
            // Database's clock is authoritative for run boundaries; avoids drift
            // against a misconfigured host.
            var dbNow = await connection.QuerySingleAsync<DateTime>("SELECT GETDATE()");

            // fallbackHours only matters when there is no previous cursor, and maxHours limits how
            // far back the start may reach. For example, with the default maximum of 8 and a
            // database clock of 12:00, the start can go back no earlier than 04:00.
            var (startDate, windowSource, lastRunUtc) = StaleCursorLookback.ResolveWindowStart(
                lastRunData,
                dbNow,
                TimeSpan.FromHours(fallbackHours),
                TimeSpan.FromHours(maxHours));
            StaleCursorLookback.LogWindowStart(Logger, windowSource, lastRunUtc, dbNow, maxHours);

            Dictionary<string, CADIncidentRecord> cad911Calls;

            try
            {
                // Only closed incidents in config set 1 that closed after the window start are
                // selected, so an incident is picked up when it closes, not when it opens. When
                // the person's phone is null or empty, the caller number falls back to the
                // establishment's phone, and the caller name falls back when the person name is
                // null. Agency joins the non-null Police, Fire and EMS values in sorted order with
                // commas. The inner joins to the contact reference and address drop events that
                // have no linked address, and an event with several address links yields several
                // rows.
                var query = @"
                SELECT
                    e.ID AS 'SysId',
                    e.IncidentNumber AS 'Number',
                    CASE 
                        WHEN e.Category IS NOT NULL AND e.SubCategory IS NOT NULL 
                            THEN CONCAT(e.Category, '-', e.SubCategory)
                        WHEN e.Category IS NOT NULL 
                            THEN e.Category
                        WHEN e.SubCategory IS NOT NULL 
                            THEN e.SubCategory
                        ELSE NULL
                    END AS 'IncidentType',
                    CASE WHEN p.CallerNumber IS NULL OR p.CallerNumber = '' THEN est.CallersNumber ELSE p.CallerNumber END AS 'CallerNumber',
	                CASE WHEN p.Name IS NULL THEN est.EstablishmentName ELSE p.Name END AS 'CallerName',
                    (SELECT STRING_AGG(value, ', ') WITHIN GROUP (ORDER BY value)
                     FROM (VALUES (e.Police), (e.Fire), (e.EMS)) AS x(value)
                     WHERE value IS NOT NULL) AS 'Agency',
                    e.Type AS 'AgencyType',
                    e.OpenedDateTime AS 'IncidentDate',
                    ISNULL(e.DispositionCode,cea.DispositionCode) AS 'Disposition',
                    CONCAT(adr.StreetNo, ' ', adr.Street, ' ', adr.AptSuite) AS 'Location', 
                    e.Priority AS 'Priority',
                    c.Latitude AS 'Latitude',
                    c.Longitude AS 'Longitude',
                    la.ComputerName AS 'CallPosition',
                    e.OpenedDispatcher AS 'CallTakerId',
                    us.DisplayName AS 'CallTakerName',
                    c.ServiceClass AS 'CallSource',
                    c.CallDateTime AS 'CallReceivedTime',   
                    NULL AS 'CallPickupTime',
                    NULL AS 'CallHangupTime',
                    NULL AS 'CaseNumber',
                    NULL AS 'DispatchQueueAt',
                    e.ClosedDateTime AS 'ClosedAt'
                FROM
                    dbo.CADEvent e WITH(NOLOCK)
                                   
                  OUTER APPLY
                  (
                  SELECT
                  TOP 1
                  DispositionCode
                  FROM 
                  CADEventAgency cea WITH (NOLOCK)
                  WHERE
                  cea.EventID = e.ID
                  ) cea                 

                  OUTER APPLY
                  (
                  SELECT TOP 1
                  CONCAT(p.FirstName, ' ', p.LastName) as Name,
                  ph.Number AS CallerNumber
                  FROM 
                  FWPerson p
                  JOIN tAssocEntity ae on AE.AssocEntity_ID2 = p.Person_ID
                  JOIN tEntity_ContactReference ecr ON ecr.Entity_ID = p.Person_ID
                  JOIN tPhone ph ON ph.Phone_ID = ecr.ContRef_ID AND ph.Deleted = 'N'
                  WHERE ae.AssocEntity_ID1 = e.ID
                  ORDER BY p.CreatedDateTime

                  ) p

                  OUTER APPLY
                  (
                  SELECT TOP 1
                  est.EstablishmentName, 
                  ph.Number AS CallersNumber
                  FROM 
                  tEstablishment est
                  JOIN tAssocEntity ae ON ae.AssocEntity_ID2 = est.Establishment_ID
                  JOIN tEntity_ContactReference ecr ON ecr.Entity_ID = est.Establishment_ID
                  JOIN tPhone ph ON ph.Phone_ID = ecr.ContRef_ID AND ph.Deleted = 'N'
                  WHERE ae.AssocEntity_ID1 = e.ID
                  ) est
                  JOIN tEntity_ContactReference ecr ON ecr.Entity_ID = e.ID
                  JOIN FWAddress adr ON adr.Address_ID = ecr.ContRef_ID
                  LEFT OUTER JOIN dbo.CADE911Call c WITH(NOLOCK) ON e.ID = c.EventID
                  LEFT OUTER JOIN dbo.tUser us WITH(NOLOCK) ON us.UserId = e.OpenedDispatcher
                  OUTER APPLY (SELECT TOP 1 UserId, ComputerName, LoginDateTime FROM dbo.FWLoginAudit aud WHERE aud.UserID = e.OpenedDispatcher ORDER BY aud.LoginDateTime DESC) la
                WHERE
                    e.ClosedDateTime IS NOT NULL
                     AND e.ClosedDateTime > @startParam
	                 AND e.ConfigSetID = 1
	                 AND e.IsIncident = 1
                ORDER BY e.OpenedDateTime DESC;
            ";

                // The SQL is logged only at Verbose level, because it is large and constant.
                Logger.Verbose("Executing 911 calls query: {query}", query);

                // startParam is bound as a parameter, and each column alias maps by name onto a
                // CADIncidentRecord property.
                var incidens = await connection.QueryAsync<CADIncidentRecord>(query, new
                {
                    startParam = startDate
                });

                // Grouping by SysId removes the duplicate rows produced by the address join;
                // without it, ToDictionary would throw on a repeated key. Rows with an empty or
                // null SysId are dropped. For example, an event linked to two addresses returns
                // two rows, and only the first one is kept.
                cad911Calls = incidens.Where(record => !string.IsNullOrEmpty(record.SysId))
                    .GroupBy(record => record.SysId)
                    .ToDictionary(group => group.Key, group => group.First());
            }
            catch (Exception ex)
            {
                Logger.Error("Error executing 911 calls query: {e}", ex);

                // No upload happens, and the previous run data is returned so that the next run
                // retries the same window.
                return ConnectorRunResults.IncompletePreservingState(lastRunData);
            }

            try
            {
                // With no incidents, both follow-up queries are skipped and an empty set is
                // uploaded.
                if (cad911Calls.Any())
                {
                    // Dapper expands `IN @eventIds` into one parameter for each dictionary key.
                    var eventIds = cad911Calls.Keys;

                    var cadNotesQuery = @"
                    SELECT
	                    n.EventID AS 'IncidentId',
	                    n.Note AS 'Note',
	                    n.CreatedDateTime AS 'NoteAt',
	                    n.UserName AS 'NoteBy',
	                    n.ID AS 'NoteId'
                    FROM 
	                    dbo.CADEventNote n WITH(NOLOCK)
                    WHERE 
                        n.EventID IN @eventIds
                ";

                    Logger.Verbose("Executing notes query: {cadNotesQuery}", cadNotesQuery);

                    var notes = connection.Query<CADIncidentRecordNote>(cadNotesQuery, new { eventIds });

                    foreach (var note in notes)
                    {
                        // Notes with a null IncidentId are skipped. The query filters on the
                        // dictionary keys, so every other note's id is expected to match an
                        // incident.
                        if (note.IncidentId != null)
                            cad911Calls[note.IncidentId].Notes.Add(note);
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure here is only logged. Any notes attached before the error stay on their
                // incidents, and the upload still runs.
                Logger.Error("Error executing notes query: {e}", ex);
            }

            try
            {
                if (cad911Calls.Any())
                {
                    var eventIds = cad911Calls.Keys;

                    // Each activity-log row is one status change for a unit. The same Unit value
                    // fills the responder, personnel and unit-name columns.
                    var cadIncidentRespondersQuery = @"
                      SELECT
                          al.Unit AS 'ResponderId',
                          e.ID AS 'IncidentId',
                          al.Unit AS 'PersonnelId',
                          al.Unit AS 'UnitName',   
                          al.Dispatcher AS 'DispatchedBy',
                          al.Status AS 'Status',
                          al.CreatedDateTime AS 'Time'
                      FROM
                          dbo.CADActivityLog al WITH(NOLOCK)
                          LEFT OUTER JOIN dbo.CADEvent e WITH(NOLOCK) ON e.ID = al.EventID
                      WHERE
                          e.ID IN @eventIds;
                ";

                    Logger.Verbose("Executing responders query: {cadIncidentRespondersQuery}", cadIncidentRespondersQuery);

                    var results = connection.Query<ResponderRecord>(cadIncidentRespondersQuery, new { eventIds });

                    // Each unit therefore becomes one responder per incident, and its rows form
                    // that responder's timeline. For example, unit E1 with DISPATCHED at 10:00,
                    // ENROUTE at 10:02 and ARRIVAL at 10:09 becomes one responder with all three
                    // times set.
                    var groupedResults = results.GroupBy(r => new { r.ResponderId, r.IncidentId });

                    foreach (var responderGroup in groupedResults)
                    {
                        // The identity fields, including DispatchedBy, come from whichever row the
                        // database returned first, not from the earliest row by time.
                        var firstResponder = responderGroup.First();
                        
                        // A group without an incident id, or whose id is not in the dictionary, is
                        // dropped rather than attached.
                        if (string.IsNullOrWhiteSpace(firstResponder.IncidentId) || !cad911Calls.TryGetValue(firstResponder.IncidentId, out var call911Call))
                            continue;

                        var responder = new CADIncidentResponder
                        {
                            ResponderId = firstResponder.ResponderId,
                            IncidentId = firstResponder.IncidentId,
                            PersonnelId = firstResponder.PersonnelId,
                            UnitName = firstResponder.UnitName,
                            DispatchedBy = firstResponder.DispatchedBy
                        };

                        // Sorting does not change the result, because UpdateResponderStatus keeps
                        // the earliest time for each status whatever order the rows arrive in.
                        var statusUpdates = responderGroup.OrderBy(r => r.Time);

                        foreach (var statusUpdate in statusUpdates)
                        {
                            // Blank statuses are skipped here because UpdateResponderStatus calls
                            // ToUpper on its argument.
                            if (string.IsNullOrWhiteSpace(statusUpdate.Status))
                                continue;

                            UpdateResponderStatus(responder, statusUpdate.Status, statusUpdate.Time);
                        }

                        // The responder is attached only after its whole timeline is built.
                        call911Call.Responders.Add(responder);
                    }
                }
            }
            catch (Exception ex)
            {
                // Responders attached before the error remain on their incidents, and the upload
                // below still runs.
                Logger.Error("Error executing responders query: {e}", ex);
            }

            // Whatever notes and responders were attached are uploaded with the incidents, and the
            // base class's upload result becomes the run result.
            return await DoPlainUpload(cad911Calls.Values, lastRunData);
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
    /// Matches four status words without regard to case, and for each one keeps the earliest
    /// timestamp seen; any other status is ignored. For example, ENROUTE rows at 10:05 and then
    /// 10:02 leave EnrouteAt at 10:02.
    /// </summary>
    private void UpdateResponderStatus(CADIncidentResponder responder, string status, DateTime timestamp)
    {
        switch (status.ToUpper())
        {
            case "DISPATCHED":
                if (!responder.DispatchedAt.HasValue || timestamp < responder.DispatchedAt.Value)
                    responder.DispatchedAt = timestamp;
                break;
            case "ENROUTE":
                if (!responder.EnrouteAt.HasValue || timestamp < responder.EnrouteAt.Value)
                    responder.EnrouteAt = timestamp;
                break;
            case "ARRIVAL":
                if (!responder.ArrivedAt.HasValue || timestamp < responder.ArrivedAt.Value)
                    responder.ArrivedAt = timestamp;
                break;
            case "CLEAR":
                if (!responder.ClearedAt.HasValue || timestamp < responder.ClearedAt.Value)
                    responder.ClearedAt = timestamp;
                break;
        }
    }

    /// <summary>
    /// This is the row shape Dapper fills from the responder query's aliases. Only the grouping in
    /// DoWork reads it, and it is copied into a CADIncidentResponder before upload.
    /// </summary>
    private class ResponderRecord
    {
        public string? ResponderId { get; set; }
        public string? IncidentId { get; set; }
        public string? PersonnelId { get; set; }
        public string? UnitName { get; set; }
        public string? DispatchedBy { get; set; }
        /// <summary>
        /// This field is not nullable. The earliest-time comparisons in UpdateResponderStatus
        /// depend on each row having a time.
        /// </summary>
        public DateTime Time { get; set; }
        public string? Status { get; set; }
    }
}
