/*
 * Reads closed incidents for a time window from an Oracle CAD database, attaches their notes and
 * unit responders, and hands the result to DoPlainUpload. DoWork opens one OracleConnection and
 * passes it to every query; a finally block disposes it. Incident numbers from the first query
 * drive the note and responder lookups, which run in batches of at most 999 keys. The three steps
 * handle failure differently: an incident query failure ends the run with empty results, a notes
 * failure keeps the batches already fetched, and any responder failure drops all responders.
 * Cancellation is always rethrown.
 */
using System.Data;
using Dapper;
using ObmeNo.Core;
using ObmeNo.Core.Jobs;
using ObmeNo.Core.Utils;
using ObmeNo.Models.CAD;
using ObmeNo.Models.Data;
using Microsoft.EntityFrameworkCore;
using Oracle.ManagedDataAccess.Client;
using Quartz;
using Serilog;
using Serilog.Events;

namespace ObmeNo.Connectors.CAD;

/// <summary>
/// Quartz's DisallowConcurrentExecution stops a new run of the same job key from starting while the
/// previous run is still going.
/// </summary>
[DisallowConcurrentExecution]
[Connector("1.0.0", "PERATON")]
[ConnectorVariable("db.host", false, typeof(string), "Host*")]
[ConnectorVariable("db.port", false, typeof(string), "Port (default 1521)")]
[ConnectorVariable("db.servicename", false, typeof(string), "Service Name*")]
[ConnectorVariable("db.user", false, typeof(string), "Username*")]
[ConnectorVariable("db.password", true, typeof(string), "Password*")]
[ConnectorVariable("time_back", false, typeof(string), "How far back to query (hh:mm or days.hh:mm, default 00:30)", Scope = VariableScope.Both)]
[ConnectorVariable("time_fixed", false, typeof(bool), "Use a fixed date range instead of time back", Scope = VariableScope.Both)]
[ConnectorVariable("time_begin", false, typeof(string), "Fixed range start (yyyy-mm-dd hh:mm)", Scope = VariableScope.Both)]
[ConnectorVariable("time_end", false, typeof(string), "Fixed range end (yyyy-mm-dd hh:mm)", Scope = VariableScope.Both)]
[ConnectorVariable("use_utc", false, typeof(bool), "Query times in UTC (default) instead of local time", DefaultValue = "true", Scope = VariableScope.Both)]
public class Peraton(IHttpClientFactory httpClientFactory, ILogger logger, AppConnectService appConnectService, Func<AppDBContext> dbContextFactory) : CADConnectorJob(httpClientFactory, dbContextFactory, appConnectService, logger)
{
    /// <summary>
    /// Passed to CalculateTimeInterval as the fallback window, matching the 00:30 default described
    /// for time_back.
    /// </summary>
    private readonly TimeSpan DefaultTimeBack = new(0, 30, 0);
    
    /// <summary>
    /// Runs these steps in order: check the configuration, open the connection, resolve the time
    /// range, query incidents, drop incidents without a SysId, query notes and responders for the
    /// rest, merge them onto the incidents, then upload.
    /// </summary>
    public override async Task<ConnectorRunResults> DoWork(IJobExecutionContext context, Dictionary<string, object> lastRunData)
    {
        Logger.Information("Running Peraton connector");

        // Returns before any connection is opened, so the finally block is never reached on this
        // path.
        if (!OracleUtils.CheckOracleConfiguration(Logger, context))
            return new ConnectorRunResults();
        
        OracleConnection connection = OracleUtils.OpenOracleConnection(Logger, context);

        try
        {
            var timeRange = Utils.CalculateTimeInterval(
                QuartzUtils.IsConnectorParameterTrue(context, "time_fixed"),
                QuartzUtils.TrimmedParam(context, "time_back"), DefaultTimeBack,
                QuartzUtils.TrimmedParam(context, "time_begin"),
                QuartzUtils.TrimmedParam(context, "time_end"), Logger);

            // A null range ends the run with empty results, and the finally block still disposes
            // the connection.
            if (timeRange == null)
                return new ConnectorRunResults();

            var (timeBegin, timeEnd) = timeRange.Value;
            // This flag only decides how QueryIncidents converts the DateTimeOffset bounds into
            // the DateTime values it binds.
            bool useUtc = QuartzUtils.IsConnectorParameterTrue(context, "use_utc");

            var config = new Config
            {
                TimeBegin = timeBegin,
                TimeEnd = timeEnd,
                UseUtc = useUtc
            };
            
            Logger.Verbose("Built config {@Config}", config);

            List<CADIncidentRecord> incidents;

            // Cancellation is rethrown so the scheduler sees it. Any other query error is logged
            // and gives empty results for this run.
            try
            {
                incidents = await QueryIncidents(config, connection);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to query incidents for time range {TimeBegin} to {TimeEnd}", config.TimeBegin, config.TimeEnd);
                return new ConnectorRunResults();
            }

            // SysId is the defining identifier for incidents and by extension the notes and
            // responders tied to an incident; skip incidents without it.
            var nullSysIdCount = incidents.Count(x => x.SysId == null);

            if (nullSysIdCount > 0)
            {
                Logger.Warning("Filtered out {Count} incidents with null SysId; these incidents will not be uploaded", nullSysIdCount);
            }

            incidents = incidents.Where(x => x.SysId != null).ToList();

            if (!incidents.Any())
            {
                Logger.Information("No incidents found for time range {TimeBegin} to {TimeEnd}", config.TimeBegin, config.TimeEnd);
                return new ConnectorRunResults();
            }

            Logger.Information(
                "Found {Count} incidents for time range {TimeBegin} to {TimeEnd}",
                incidents.Count,
                config.TimeBegin,
                config.TimeEnd);

            // Every entry is non-null because of the filter above. The same array keys both
            // lookups, so note and responder keys line up with incident SysIds.
            var sysIds = incidents.Select(x => x.SysId).ToArray();

            var notes = await QueryNotes(sysIds, connection);
            // Both queries share the single connection and are awaited one after the other.
            var responders = await QueryResponders(sysIds, connection);
            
            Logger.Verbose(
                "Attaching {NoteCount} note groups and {ResponderCount} responder groups to {IncidentCount} incidents",
                notes.Count,
                responders.Count,
                incidents.Count
            );

            // An incident with no notes or responders is still uploaded. Matches are appended with
            // Add onto the incident's existing collections.
            foreach (var incident in incidents)
            {
                if (responders.TryGetValue(incident.SysId, out var incidentResponders))
                {
                    foreach (var responder in incidentResponders)
                        incident.Responders.Add(responder);
                }
                
                if (notes.TryGetValue(incident.SysId, out var incidentNotes))
                {
                    foreach (var note in incidentNotes)
                        incident.Notes.Add(note);
                }
            }

            return await DoPlainUpload(incidents, lastRunData);
        }
        finally
        {
            // Covers the case where OpenOracleConnection returns null, so disposal does not throw
            // and hide the original exception.
            if (connection != null)
                await connection.DisposeAsync();
        }
    }

    /// <summary>
    /// Binds the two bounds as Dapper parameters and returns the mapped rows as a list. Exceptions
    /// are left to DoWork to catch.
    /// </summary>
    private async Task<List<CADIncidentRecord>> QueryIncidents(Config config, IDbConnection connection)
    {
        const string query = """
        SELECT
            e.EVENTNUMBER AS "SysId",
            e.EVENTNUMBER AS "Number",
            e.FINTYPEDESCR AS "IncidentType",
            e.TYPEDESCR AS "InitialIncidentType",
            e.AGENCY AS "Agency",
            e.CLASS AS "AgencyType",
            e.PRIORITY AS "Priority",
            e.ENTRYDATE AS "IncidentDate",
            NVL(e.ACDDATE, e.ENTRYDATE) AS "CallReceivedTime",
            e.LOCATION AS "Location",
            e.XCOORD AS "Longitude",
            e.YCOORD AS "Latitude",
            e.CLOSEDATE AS "ClosedAt",
            e.CALLERNAME AS "CallerName",
            e.CALLERTELEPHONE AS "CallerNumber",
            e.ENTRYWKS AS "CallPosition",
            e.ENTRYPERSID AS "CallTakerId",
            e.SOURCE AS "CallSource"
        FROM CAD.CAD_ROW_DBEVH e
        -- Intentionally filters on CLOSEDATE: only closed/finalized incidents are uploaded
        WHERE e.CLOSEDATE >= :TimeBegin AND e.CLOSEDATE <= :TimeEnd
        """;

        // The bound is converted before binding. For example, 10:00 at +02:00 becomes 08:00 when
        // UseUtc is set; otherwise it is expressed on the host machine's local clock.
        var incidents = await LoggedQuery<CADIncidentRecord>(connection, query, new
        {
            TimeBegin = config.UseUtc ? config.TimeBegin.UtcDateTime : config.TimeBegin.LocalDateTime,
            TimeEnd = config.UseUtc ? config.TimeEnd.UtcDateTime : config.TimeEnd.LocalDateTime
        });

        return [.. incidents];
    }

    /// <summary>
    /// Returns notes grouped by incident number. If a batch fails, the notes from earlier batches
    /// are kept and the later batches are not queried.
    /// </summary>
    private async Task<Dictionary<string, CADIncidentRecordNote[]>> QueryNotes(string[] sysIds, IDbConnection connection)
    {
        const string query = """
        SELECT
            t.EVENTNUMBER AS "IncidentId",
            t.WORKSTATION AS "NoteId",
            t.TEXT AS "Note",
            t.PERSID AS "NoteBy",
            t.ENTRYDATE AS "NoteAt"
        FROM CAD.CAD_ROW_DBEVH_TXT t
        WHERE t.EVENTNUMBER IN :SysIds
        """;

        var allNotes = new List<CADIncidentRecordNote>();
        // For example, 2,500 SysIds split into batches of 999, 999 and 502.
        var batches = sysIds.Chunk(999).ToArray();

        // Process in chunks of 999 to respect Oracle's IN clause limit (max 1000 items)
        for (var i = 0; i < batches.Length; i++)
        {
            var batch = batches[i];

            try
            {
                // Dapper expands the array into a parenthesised parameter list for IN :SysIds. The
                // Warning level is passed on to LoggedQuery.
                var results = await LoggedQuery<CADIncidentRecordNote>(connection, query, new { SysIds = batch }, null, LogEventLevel.Warning);

                allNotes.AddRange(results);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // The break keeps the notes already collected and skips every later batch.
                Logger.Warning(ex, "Failed to query notes batch {BatchIndex}/{BatchCount} (~{BatchSize} incidents affected, {FetchedSoFar} notes fetched so far); continuing without remaining notes", i + 1, batches.Length, batch.Length, allNotes.Count);
                break;
            }
        }
        
        var nullIncidentIdCount = allNotes.Count(x => x.IncidentId == null);

        if (nullIncidentIdCount > 0)
        {
            Logger.Warning("Filtered out {Count} notes with null IncidentId; these notes will not be attached to any incident", nullIncidentIdCount);
        }

        // Notes whose IncidentId is null are dropped before grouping, because GroupBy would
        // otherwise collect them all under a null key.
        return allNotes
            .Where(x => x.IncidentId != null)
            .GroupBy(x => x.IncidentId)
            .ToDictionary(group => group.Key, group => group.ToArray());
    }

    /// <summary>
    /// Makes two batched reads, status rows and unit rows, and pivots them into one responder per
    /// incident and unit. Any failure in any step returns an empty dictionary.
    /// </summary>
    private async Task<Dictionary<string, CADIncidentResponder[]>> QueryResponders(string[] sysIds, IDbConnection connection)
    {
        const string statusQuery = """
        SELECT
            s.EVENTNUMBER AS "EventNumber",
            s.UNIT AS "Unit",
            s.STATUS AS "Status"
        FROM CAD.CAD_ROW_DBEVH_UNA_STL s
        WHERE s.EVENTNUMBER IN :SysIds
        """;

        // The same batches are reused for the unit query further down.
        var batches = sysIds.Chunk(999).ToArray();
        var statusRecords = new List<StatusRecord>();

        // Process in chunks of 999 to respect Oracle's IN clause limit (max 1000 items)
        for (var i = 0; i < batches.Length; i++)
        {
            var batch = batches[i];

            try
            {
                var results = await LoggedQuery<StatusRecord>(connection, statusQuery, new { SysIds = batch }, null, LogEventLevel.Warning);

                statusRecords.AddRange(results);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                Logger.Warning(ex, "Failed to query status records batch {BatchIndex}/{BatchCount} (~{BatchSize} incidents in batch); continuing without responders", i + 1, batches.Length, batch.Length);            
                // Unlike notes, a single failed batch discards every responder, so no incident is
                // uploaded with only some of its units.
                return [];
            }
        }

        const string unitQuery = """
        SELECT
            u.EVENTNUMBER AS "EventNumber",
            u.UNIT AS "Unit",
            u.DISPWKS AS "PersonnelId",
            u.DISPPERSID AS "DispatchedBy"
        FROM CAD.CAD_ROW_DBEVH_UNA u
        WHERE u.EVENTNUMBER IN :SysIds
        """;

        var unitRecords = new List<UnitRecord>();

        // Process in chunks of 999 to respect Oracle's IN clause limit (max 1000 items)
        for (var i = 0; i < batches.Length; i++)
        {
            var batch = batches[i];

            try
            {
                var results = await LoggedQuery<UnitRecord>(connection, unitQuery, new { SysIds = batch }, null, LogEventLevel.Warning);

                unitRecords.AddRange(results);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {             
                Logger.Warning(ex, "Failed to query unit records batch {BatchIndex}/{BatchCount} (~{BatchSize} incidents in batch); continuing without responders", i + 1, batches.Length, batch.Length);            
                return [];
            }
        }

        try
        {
            // If several unit rows share an event and unit, only the first one returned is used
            // for personnel and dispatcher.
            var unitLookup = unitRecords
                .GroupBy(u => (u.EventNumber, u.Unit))
                .ToDictionary(g => g.Key, g => g.First());
            
            // Pivot errors are caught below, so a bad record costs the responder list rather than
            // the whole run.
            var grouped = PivotStatusRecords(statusRecords, unitLookup);
            
            Logger.Verbose(
                "Pivoted {StatusCount} status records into {ResponderCount} responders across {IncidentCount} incidents",
                statusRecords.Count,
                grouped.Values.Sum(r => r.Length),
                grouped.Count
            );

            return grouped;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Failed to pivot {StatusCount} status records and {UnitCount} unit records into responders; continuing without responders", statusRecords.Count, unitRecords.Count);
            return [];
        }
    }

    /// <summary>
    /// Folds status rows into responders. For example, rows (E1, U1, DSP), (E1, U1, ONS) and (E1,
    /// U2, DSP) give two responders under E1: U1 with DispatchedAt and ArrivedAt set, and U2 with
    /// only DispatchedAt set.
    /// </summary>
    private Dictionary<string, CADIncidentResponder[]> PivotStatusRecords(List<StatusRecord> statusRecords, Dictionary<(string EventNumber, string Unit), UnitRecord> unitLookup)
    {
        var nullKeyCount = statusRecords.Count(r => r.EventNumber == null || r.Unit == null);

        if (nullKeyCount > 0)
        {
            Logger.Warning("Filtered out {Count} status records with null EventNumber or Unit; these will not become responders", nullKeyCount);
        }

        return statusRecords
            .Where(r => r.EventNumber != null && r.Unit != null)
            .GroupBy(r => (r.EventNumber, r.Unit))
            .Select(group =>
            {
                var responder = new CADIncidentResponder
                {
                    IncidentId = group.Key.EventNumber,
                    UnitName = group.Key.Unit
                };

                foreach (var record in group)
                {
                    // Status codes not listed here are ignored. If a code appears more than once,
                    // the last row in query order overwrites the earlier ones.
                    switch (record.Status)
                    {
                        case "DSP":
                            responder.DispatchedAt = record.StatusDate;
                            break;
                        case "ENR":
                            responder.EnrouteAt = record.StatusDate;
                            break;
                        case "ONS":
                            responder.ArrivedAt = record.StatusDate;
                            break;
                        case "AOR":
                            responder.ClearedAt = record.StatusDate;
                            break;
                    }
                }

                // With no matching unit row, PersonnelId and DispatchedBy stay unset, but the
                // responder is still kept.
                if (unitLookup.TryGetValue((group.Key.EventNumber, group.Key.Unit), out var unit))
                {
                    responder.PersonnelId = unit.PersonnelId;
                    responder.DispatchedBy = unit.DispatchedBy;
                }

                return responder;
            })
            .GroupBy(r => r.IncidentId)
            .ToDictionary(group => group.Key, group => group.ToArray());
    }
    
    /// <summary>
    /// Holds the resolved window bounds and the UTC choice, which are passed from DoWork to
    /// QueryIncidents.
    /// </summary>
    private class Config
    {
        public required DateTimeOffset TimeBegin { get; set; }
        public required DateTimeOffset TimeEnd { get; set; }
        public required bool UseUtc { get; set; }
    }

    /// <summary>
    /// Filled by Dapper from the column aliases in statusQuery. Every field is nullable, and rows
    /// with a null EventNumber or Unit are dropped in the pivot.
    /// </summary>
    private class StatusRecord
    {
        public string? EventNumber { get; set; }
        public string? Unit { get; set; }
        public string? Status { get; set; }
        public DateTime? StatusDate { get; set; }
    }

    /// <summary>
    /// Filled from unitQuery aliases. Its EventNumber and Unit values form the lookup key that
    /// joins it to status rows.
    /// </summary>
    private class UnitRecord
    {
        public string? EventNumber { get; set; }
        public string? Unit { get; set; }
        public string? PersonnelId { get; set; }
        public string? DispatchedBy { get; set; }
    }
}
