/*
 * Pulls incident records from a SQL Server CAD database on a Quartz schedule and hands them to
 * DoPlainUpload. DoWork checks the configuration, reads the database server's UTC time, and
 * derives a window start from the last-run cursor, bounded by the fallback and maximum lookback
 * settings. It then calls a stored procedure with that start, keeps one record per SysId, and
 * fills in responders and notes through a session temp table of call IDs. Failures in
 * configuration, server time, the stored procedure, reading its results or dropping the temp table
 * return IncompletePreservingState(lastRunData); failures in the responder or note queries are
 * only logged, and the upload still runs.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Dapper;
using ObmeNo.Core;
using ObmeNo.Models;
using ObmeNo.Models.CAD;
using ObmeNo.Models.Data;
using Microsoft.Data.SqlClient;
using ObmeNo.Core.Jobs;
using ObmeNo.Core.Utils;
using Quartz;
using Serilog;

namespace ObmeNo.Connectors.CAD;

/// <summary>
/// Quartz will not start another run of this job while one is still executing, so two runs cannot
/// compute windows from the same cursor at the same time.
/// </summary>
[Quartz.DisallowConcurrentExecution]
[Connector("1.0.3", "SQLSERVER")]
[ConnectorVariable("db.host", false, typeof(string), "Host")]
[ConnectorVariable("db.integratedsecurity", false, typeof(bool), "Use Integrated Security")]
[ConnectorVariable("db.user", false, typeof(string), "Username")]
[ConnectorVariable("db.password", true, typeof(string), "Password")]
[ConnectorVariable("db.database", false, typeof(string), "Database")]
[ConnectorVariable("db.spname", false, typeof(string), "Stored Procedure Name", Scope = VariableScope.Both)]
[ConnectorVariable("fallback_lookback_hours", false, typeof(int), "First-run lookback in hours used only when no last-run cursor exists yet (default: 1)", DefaultValue = "1", Scope = VariableScope.Both)]
[ConnectorVariable("max_lookback_hours", false, typeof(int), "Maximum lookback in hours — caps how far back a stale cursor can reach so an idle/reconnected connector can't issue an oversized catch-up query (default: 8)", DefaultValue = "8", Scope = VariableScope.Both)]
public class SQLServer(IHttpClientFactory httpClientFactory, ILogger logger, AppConnectService appConnectService, Func<AppDBContext> dbContextFactory)
    : CADConnectorJob(httpClientFactory, dbContextFactory, appConnectService, logger)
{
    /// <summary>
    /// These defaults match the DefaultValue strings in the attributes above and are used when a
    /// setting is missing or rejected.
    /// </summary>
    private const int DefaultFallbackHours = 1;
    private const int DefaultMaxLookbackHours = 8;

    public override async Task<ConnectorRunResults> DoWork(IJobExecutionContext context, Dictionary<string, object> lastRunData)
    {
        Logger.Information("Running SQLServer connector");

        var connectorRunResults = new ConnectorRunResults();

        // Returning IncompletePreservingState hands back the incoming lastRunData, so a
        // misconfigured run leaves the stored cursor in place for the next attempt.
        if (!SQLUtils.CheckSQLConfiguration(Logger, context))
        {
            return ConnectorRunResults.IncompletePreservingState(lastRunData);
        }

        context.MergedJobDataMap.TryGetString("db.spname", out var spName);
        // The null-coalescing only applies when the key yields null; any other configured value is
        // used as given.
        spName ??= "sollevia";

        // Both lookback values come from merged job data (global + per-connector),
        // so either can be overridden at runtime without a code change. Invalid or
        // non-positive values fall back to the safe default.
        context.MergedJobDataMap.TryGetString("fallback_lookback_hours", out var fallbackRaw);
        var fallbackHours = StaleCursorLookback.ResolvePositiveIntSetting(fallbackRaw, DefaultFallbackHours, out var fallbackInvalid);
        if (fallbackInvalid)
        {
            Logger.Warning("Invalid fallback_lookback_hours {Raw}; using default {Default}", fallbackRaw, DefaultFallbackHours);
        }

        context.MergedJobDataMap.TryGetString("max_lookback_hours", out var maxRaw);
        // The attribute description says this value caps how far back a stale cursor may reach, so
        // a connector idle for 30 hours with the default of 8 should query only the last 8 hours.
        var maxHours = StaleCursorLookback.ResolvePositiveIntSetting(maxRaw, DefaultMaxLookbackHours, out var maxInvalid);
        if (maxInvalid)
        {
            Logger.Warning("Invalid max_lookback_hours {Raw}; using default {Default}", maxRaw, DefaultMaxLookbackHours);
        }

        var incidentRecords = new Dictionary<string, CADIncidentRecord>();

        // With await using, the connection stays open until DoWork returns, which the temp-table
        // queries below depend on.
        await using var connection = SQLUtils.OpenMSSQLConnection(Logger, context);

        // Get the current time from the CAD database server
        DateTime currentTime;
        try
        {
            // Taking the time from the CAD server measures the window against the same clock that
            // stamps the CAD data, not the clock of the machine running this job.
            var currentTimeSql = "SELECT GETUTCDATE()";
            currentTime = await connection.QuerySingleAsync<DateTime>(currentTimeSql);
        }
        catch (Exception e)
        {
            Logger.Error(e, "Could not read CAD server time; aborting this run");
            return ConnectorRunResults.IncompletePreservingState(lastRunData);
        }

        // Only dateParam reaches the query; windowSource and lastRunValue are used only by the log
        // call below.
        var (dateParam, windowSource, lastRunValue) =
            StaleCursorLookback.ResolveWindowStart(
                lastRunData,
                currentTime,
                TimeSpan.FromHours(fallbackHours),
                TimeSpan.FromHours(maxHours));
        StaleCursorLookback.LogWindowStart(
            Logger, windowSource, lastRunValue, currentTime, maxHours);
        Logger.Verbose("lastRunFilter: @dateParam = {Start}", dateParam);

        SqlMapper.GridReader response;
        try
        {
            // Dapper turns the anonymous property name into the @dateParam parameter, so the
            // stored procedure must declare a parameter with exactly that name.
            var parameters = new { dateParam };
            response = await connection.QueryMultipleAsync(spName, parameters, commandType: CommandType.StoredProcedure);
        }
        catch (Exception e)
        {
            Logger.Error("Error executing {command} query: {e}", spName, e);

            return ConnectorRunResults.IncompletePreservingState(lastRunData);
        }

        try
        {
            // Only the first result set of the procedure is read; any further result sets are
            // ignored.
            var cadIncidentRecord = response.Read<CADIncidentRecord>().ToList();

            if (!cadIncidentRecord.Any())
            {
                Logger.Verbose("No new closed incidents found");
                return connectorRunResults;
            }

            Logger.Verbose("Processing {records} CADIncidentRecords", cadIncidentRecord.Count());

            // Duplicate SysIds would make ToDictionary throw, so each group keeps its first row:
            // rows with SysIds A, A, B give a dictionary with the first A and B.
            incidentRecords = cadIncidentRecord
                .GroupBy(record => record.SysId)
                .Select(group => group.First())
                .ToDictionary(p => p.SysId);
        }
        catch (Exception e)
        {
            Logger.Error("Error executing CADIncidentRecords query: {e}", e);

            return ConnectorRunResults.IncompletePreservingState(lastRunData);
        }

        // Every query in this block reads #callIds, a local temp table that is visible only to the
        // session that created it. The table is created and filled at the start of this block,
        // so all of these queries must run on this same open connection.
        if (incidentRecords.Any())
        {
            // Temp Table of CallIds
            try
            {
                // The table is dropped at the end of this block; otherwise it lasts as long as the
                // session.
                await connection.ExecuteAsync("CREATE TABLE #callIds (CallID NVARCHAR(MAX))");
                // Given a sequence, Dapper runs the INSERT once per element, so there is one round
                // trip per call ID.
                await connection.ExecuteAsync("INSERT INTO #callIds (CallID) VALUES (@CallID)",
                    incidentRecords.Keys.Select(k => new { CallID = k }));

                string callIdQuery = @"SELECT
	                cu.CallID AS 'IncidentId',
	                p.IDNumber AS 'PersonnelId',
	                uu.UnitNumber AS 'UnitName',
	                du.LoginID AS 'DispatchedBy',
	                cu.DispatchDateTime AS 'DispatchedAt',
	                cu.EnrouteDateTime AS 'EnrouteAt',
	                cu.ArriveDateTime AS 'ArrivedAt', 
	                cu.ClearDateTime AS 'ClearedAt'
                FROM
	                #callIds callids
	                -- Units
	                INNER JOIN call.CallUnitHistory cu WITH(NOLOCK) ON cu.callID = callids.CallID
	                LEFT OUTER JOIN unit.unit uu WITH(NOLOCK) ON uu.UnitID = cu.unitID
	                -- Dispatcher
	                LEFT OUTER JOIN general.users du WITH(NOLOCK) ON cu.EnteredUser = du.UserID
	                -- Responder
	                LEFT OUTER JOIN call.CallUnitPersonnel cup WITH(NOLOCK) ON cup.CallID = callids.CallID AND cup.unitID = cu.UnitID
	                LEFT OUTER JOIN readonly.personnel p WITH(NOLOCK) ON p.PersonnelID = cup.PersonnelID";

                Logger.Verbose("Executing CADIncidentResponders query: {cadIncidentRespondersQuery}", callIdQuery);

                // Buffering reads every row before the loop starts, so the reader is closed before
                // the next command is sent on this connection.
                var cadIncidentResponders =
                    connection.Query<CADIncidentResponder>(callIdQuery, buffered: true);

                // Add Responders to Incident Records
                foreach (var responder in cadIncidentResponders)
                {
                    // Rows with a blank IncidentId are skipped instead of being used as a key.
                    if (!string.IsNullOrWhiteSpace(responder.IncidentId))
                    {
                        // The indexer throws if the ID is not a key; that exception ends the loop
                        // and is caught below, so later responders are not attached.
                        incidentRecords[responder.IncidentId].Responders.Add(responder);
                    }
                    else
                    {
                        Logger.Verbose("Skipping call because it doesn't have a valid ID");
                    }
                }
            }
            catch (Exception e)
            {
                // The run continues after a responder failure, so incidents can be uploaded with
                // no responders or only some of them.
                Logger.Error("Error executing CADIncidentResponders query: {e}", e);
            }

            try
            {
                string callIdQuery = @"SELECT
	                cn.CallNarrativeID AS 'NoteId',
	                cn.CallID AS 'IncidentId',
	                cn.Narrative AS 'Note',
	                cn.EnteredUser AS 'NoteBy',
	                cn.CreateDatetime AS 'NoteAt'
                FROM
	                #callIds callids
	                INNER JOIN call.CallNarrative cn ON cn.CallID = callids.CallID";

                Logger.Verbose("Executing sollevia_remarks query: {cadIncidentRecordNotesQuery}", callIdQuery);

                var cadIncidentRecordNotes =
                    connection.Query<CADIncidentRecordNote>(callIdQuery, buffered: true);

                // Unlike the responder loop, there is no blank-ID check here, so any IncidentId
                // that is not a key throws and ends note processing.
                foreach (var note in cadIncidentRecordNotes)
                {
                    incidentRecords[note.IncidentId].Notes.Add(note);
                }
            }
            catch (Exception e)
            {
                // As with responders, a failure here is logged and the records are still uploaded
                // without their notes.
                Logger.Error("Error executing CADIncidentRecordNotes query: {e}", e);
            }

            // Cleanup Temp CallIds table
            try
            {
                string dropTemporaryTableSql = "DROP TABLE #callids";

                await connection.ExecuteAsync(dropTemporaryTableSql);

            }
            catch (Exception e)
            {
                Logger.Error("Error executing CallIds query: {e}", e);

                // A failed drop aborts the run even though responders and notes were collected,
                // and the cursor is preserved.
                return ConnectorRunResults.IncompletePreservingState(lastRunData);
            }
        }

        // incidentRecords is still empty when the procedure returned no rows, but that case has
        // already returned above, so here it holds at least one record.
        return await DoPlainUpload(incidentRecords.Values, lastRunData);
    }
}
