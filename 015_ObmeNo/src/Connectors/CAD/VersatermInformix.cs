/*
 * Runs as a Quartz job that reads recently closed incidents from a Versaterm Informix database
 * over ODBC with Dapper and hands them to the base class upload. DoWork checks the three
 * connection variables, then queries incidents from the cc and cl table families in one union and
 * keys them by SysId. Two further queries fetch remarks and unit dispatches for those ids and
 * attach each row to its incident. A failed incident query returns the previous run data
 * unchanged, while a failed notes or units query is only logged and the upload still happens.
 * DisallowConcurrentExecution stops Quartz from running this job definition twice at once.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Odbc;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Dapper;
using ObmeNo.Core;
using ObmeNo.Core.Jobs;
using ObmeNo.Core.Utils;
using ObmeNo.Models;
using ObmeNo.Models.CAD;
using ObmeNo.Models.Data;
using Quartz;
using Serilog;

namespace ObmeNo.Connectors.CAD;

[DisallowConcurrentExecution]
[Connector("1.0.2", "VERSATERM_INFORMIX")]
[ConnectorVariable("db.user", false, typeof(string), "UID")]
[ConnectorVariable("db.password", true, typeof(string), "Password")]
[ConnectorVariable("db.dsn", false, typeof(string), "DSN")]
public class VersatermInformix : CADConnectorJob
{
    public VersatermInformix(IHttpClientFactory httpClientFactory, ILogger logger,
        AppConnectService appConnectService, Func<AppDBContext> dbContextFactory) : base(httpClientFactory,
        dbContextFactory, appConnectService, logger)
    {
    }

    /// <summary>
    /// Pulls incidents closed since the saved start point (or in the last 30 minutes when none is
    /// saved) from both the cc_* and cl_* table families,
    /// attaches notes and units, then uploads. Overlapping windows across runs rely on the upload
    /// step to handle repeats.
    /// </summary>
    public override async Task<ConnectorRunResults> DoWork(IJobExecutionContext context, Dictionary<string, object> lastRunData)
    {
        var results = new ConnectorRunResults();
        context.MergedJobDataMap.TryGetString("db.user", out var user);
        context.MergedJobDataMap.TryGetString("db.password", out var password);
        context.MergedJobDataMap.TryGetString("db.dsn", out var dsn);
        // All three values are required. The log shows the user and DSN but only whether a
        // password exists.
        if (string.IsNullOrEmpty(user) || string.IsNullOrEmpty(password) || string.IsNullOrEmpty(dsn))
        {
            Logger.Error(
                "Incorrect configuration: User: {user}, DSN: {database}, Password set: {passwordExists}", user, dsn,
                !string.IsNullOrEmpty(password));
            return ConnectorRunResults.IncompletePreservingState(lastRunData);
        }

        Logger.Information("Running Versaterm Informix connector");
        // The saved start point is read under the base class key LastClosedTimeQueried; when the
        // key is absent, the queries fall back to the 30-minute window.
        var LastClosedTimeQueriedValue = lastRunData.TryGetValue(LastClosedTimeQueried, out var value)
            ? (DateTime?)value
            : null;
        Dictionary<string, CADIncidentRecord> incidentRecords = [];
        // The connection comes from InformixUtils using this job's context and is disposed
        // asynchronously when the method returns.
        await using var connection =
            InformixUtils.OpenInformixConnection(Logger, context);

        try
        {
            // Without a saved start point, the 30-minute window is computed by the database clock
            // (CURRENT), not this host's clock. Only the cc branch filters out retro-added records.
            var sinceCc = LastClosedTimeQueriedValue.HasValue ? "?sinceCc?" : "(CURRENT - 30 UNITS MINUTE)";
            var sinceCl = LastClosedTimeQueriedValue.HasValue ? "?sinceCl?" : "(CURRENT - 30 UNITS MINUTE)";
            // Dapper treats ?name? tokens as pseudo-positional parameters. Each branch of the
            // union has its own name bound to the same time, so each placeholder gets its own
            // value. With no saved time there are no placeholders, and no parameters are passed.
            var queryParams = LastClosedTimeQueriedValue is { } since
                ? new { sinceCc = since, sinceCl = since }
                : null;
            // Both branches list the same columns in the same order. The cc branch sets AgencyType
            // to 'LAW', and the cl branch uses a NULL cast to VARCHAR(3) so the column types line
            // up. The cc branch takes IncidentDate from occ_date and the cl branch from occ_time.
            // CallerNumber is the phone alone when the area code is null, otherwise the two joined
            // by a hyphen, for example '555' and '1234567' becoming '555-1234567'.
            var cadQuery =
                $"""
                select 
                    trim(cc.rin) as SysId,
                    cc.jurisdiction || cc.occ_year || '-' || cc.occ_num as Number,
                    trim(cc.case_type) as IncidentType,
                    case when cc.comp_area_code is null then cc.comp_telephone 
                         else cc.comp_area_code || '-' || cc.comp_telephone end as CallerNumber,
                    -- Informix: || collapses to NULL if any operand is NULL; NVL per component so absent name parts contribute '' instead.
                    -- No trim on individual fields or outer expression: vendor-confirmed intentional. Trailing space possible when last name is absent.
                    (NVL(cc.comp_first || ' ', '') || NVL(cc.comp_middle || ' ', '') || NVL(cc.comp_name, '')) as CallerName,
                    cc.jurisdiction as Agency,
                    'LAW' as AgencyType,
                    cc.occ_date as IncidentDate,
                    trim(cb.translation) as Disposition,
                    case when cc.municipality is null then cc.address 
                         else cc.address || ', ' || cc.municipality end as Location,
                    cc.y_coordinate as Latitude,
                    cc.x_coordinate as Longitude,
                    trim(cs.call_taker_desk) as CallPosition,
                    trim(cs.call_taker_id) as CallTakerId,
                    trim(o.translation) as CallTakerName,
                    cc.how_received as CallSource,
                    cc.occ_date as CallReceivedTime,
                    cs.clear_time as ClosedAt,
                    cc.orig_time_queued as DispatchQueueAt
                from cc_data cc 
                    left outer join cc_summary cs ON cc.rin = cs.complaint_rin 
                    left outer join cleared_by cb on cs.cleared_by = cb.code 
                    left outer join officer_number o on cs.call_taker_id = o.code and cs.call_taker_jurs = o.jurisdiction 
                    left outer join trans t on t.tab_name = 'how_received' and cc.how_received = t.code 
                where 
                    nvl(cs.cc_relation,'null') in ('null', '+') 
                    and cs.retro_add = 'N' 
                    and cs.clear_time >= {sinceCc}
                union all
                select 
                    trim(cl.rin) as SysId,
                    cl.jurisdiction || cl.occ_year || '-' || cl.occ_num as Number,
                    trim(cl.call_type) as IncidentType,
                    case when cl.comp_area_code is null then cl.comp_telephone 
                         else cl.comp_area_code || '-' || cl.comp_telephone end as CallerNumber,
                    -- Informix: || collapses to NULL if any operand is NULL; NVL per component so absent name parts contribute '' instead.
                    -- No trim on individual fields or outer expression: vendor-confirmed intentional. Trailing space possible when last name is absent.
                    (NVL(cl.comp_first || ' ', '') || NVL(cl.comp_middle || ' ', '') || NVL(cl.comp_name, '')) as CallerName,
                    cl.jurisdiction as Agency,
                    CAST(NULL AS VARCHAR(3)) as AgencyType,
                    cl.occ_time as IncidentDate,
                    trim(cb.translation) as Disposition,
                    case when cl.municipality is null then cl.address 
                         else cl.address || ', ' || cl.municipality end as Location,
                    cl.y_coordinate as Latitude,
                    cl.x_coordinate as Longitude,
                    trim(cl.desk_id) as CallPosition,
                    trim(cl.call_taker_id) as CallTakerId,
                    trim(o.translation) as CallTakerName,
                    cl.how_received as CallSource,
                    cl.occ_time as CallReceivedTime,
                    cl.clear_time as ClosedAt,
                    cl.orig_time_queued as DispatchQueueAt
                from cl_data cl 
                    left outer join cleared_by cb on cl.cleared_by = cb.code 
                    left outer join officer_number o on cl.call_taker_id = o.code and cl.call_taker_jurs = o.jurisdiction 
                    left outer join trans t on t.tab_name = 'how_received' and cl.how_received = t.code
                where 
                    nvl(cl.cl_relation,'null') in ('null', '+') 
                    and cl.clear_time >= {sinceCl};
                """;
            // With a saved start point, the logged text still shows the ?sinceCc? and ?sinceCl?
            // tokens rather than the bound time.
            Logger.Verbose("Executing incidents query: {query}", cadQuery);
            var queriedIncidents = await connection.QueryAsync<CADIncidentRecord>(cadQuery, queryParams);
            // Rows with an empty SysId are dropped, and repeated SysIds keep their first row. For
            // example, two rows for "A100" from the joins or from both families become one entry.
            incidentRecords = queriedIncidents
                .Where(record => !string.IsNullOrEmpty(record.SysId))
                .GroupBy(record => record.SysId!)
                .ToDictionary(group => group.Key, group => group.First());
        }
        catch (Exception e)
        {
            Logger.Error("Error executing incidents query: {e}", e);
            // The incident query is the only failure that ends the run; the previous run data is
            // passed back instead of uploading anything.
            return ConnectorRunResults.IncompletePreservingState(lastRunData);
        }

        try
        {
            // Skipped when nothing was found, which also avoids building an empty IN () list.
            if (incidentRecords.Any())
            {
                // Each key becomes a SQL string literal with single quotes doubled, so O'B becomes
                // 'O''B'. Both branches compare trimmed ids, so padded database values still match
                // the trimmed SysId keys.
                var rins = incidentRecords.Select(x => $"'{x.Key.Replace("'", "''")}'");
                var cadNotesQuery =
                    $"""
                     select
                         cc.rin as NoteId,
                         trim(cc.complaint_rin) as IncidentId,
                         trim(cc.remarks) as Note,
                         cc.desk_id NoteBy,
                         cc.last_update as NoteAt
                     from cc_remarks cc
                     where
                         trim(cc.complaint_rin) in ({string.Join(",", rins)})
                         and cc.remarks is not null 
                     union all 
                     select
                         cl.rin as NoteId,
                         trim(cl.call_rin) as IncidentId,
                         trim(cl.remarks) as Note,
                         cl.desk_id NoteBy,
                         cl.last_update_date as NoteAt
                     from cl_remarks cl
                     where
                         trim(cl.call_rin) in ({string.Join(",", rins)})
                         and cl.remarks is not null;
                     """;
                Logger.Verbose("Executing notes query: {cadNotesQuery}", cadNotesQuery);
                var queriedNotes =
                    await connection.QueryAsync<CADIncidentRecordNote>(cadNotesQuery);
                foreach (var note in queriedNotes)
                {
                    if (note.IncidentId is not null)
                    {
                        // IncidentId is trimmed by the query so it matches the dictionary keys. An
                        // id that is not a key throws, and the catch below logs it, keeping the
                        // notes attached before that row.
                        incidentRecords[note.IncidentId].Notes.Add(note);
                    }
                }
            }
        }
        catch (Exception e)
        {
            // Notes are optional to the run: the error is logged and the incidents are still
            // uploaded.
            Logger.Error("Error executing remarks query: {e}", e);
        }

        try
        {
            if (incidentRecords.Any())
            {
                var rins = incidentRecords.Select(x => $"'{x.Key.Replace("'", "''")}'");
                // The dc rows link by complaint_rin and the fdp rows by call_rin, and fdp rows
                // need an app_id. PersonnelId repeats the unit id. With Informix ||, DispatchedBy
                // becomes NULL when either the officer translation or the dispatcher id is NULL.
                var cadUnitsQuery =
                        $"""
                         select 
                             dc.rin as UnitKey,
                             trim(dc.complaint_rin) as IncidentId,
                             trim(dc.unit_id) as UnitName,
                             dc.dispatch_time as DispatchedAt,
                             dc.enroute_time as EnrouteAt,
                             dc.at_scene_time as ArrivedAt,
                             dc.inservice_time as ClearedAt,
                             trim(dc.unit_id) as PersonnelId,
                             trim(o.translation) || ' - ' || trim(dc.dispatcher_id) as DispatchedBy
                         from dc_data dc 
                             left outer join officer_number o on dc.dispatcher_id = o.code and dc.dispatcher_jurs = o.jurisdiction
                         where 
                             trim(dc.complaint_rin) in ({string.Join(",", rins)})
                             and dc.complaint_rin is not null
                         union all 
                         select
                             fdp.rin as UnitKey,
                             trim(fdp.call_rin) as IncidentId,
                             trim(fdp.app_id) as UnitName,
                             fdp.dispatch_time as DispatchedAt,
                             fdp.enroute_time as EnrouteAt,
                             fdp.at_scene_time as ArrivedAt,
                             fdp.inservice_time as ClearedAt,
                             trim(fdp.app_id) as PersonnelId,
                             trim(o.translation) || ' - ' || trim(fdp.dispatcher_id) as DispatchedBy
                         from fdp_data fdp 
                             left outer join officer_number o on fdp.dispatcher_id = o.code and fdp.dispatcher_jurs = o.jurisdiction
                         where
                             trim(fdp.call_rin) in ({string.Join(",", rins)})
                             and fdp.app_id is not null;
                         """;
                Logger.Verbose("Executing units query: {cadUnitsQuery}", cadUnitsQuery);
                var queriedUnits =
                    await connection.QueryAsync<CADIncidentResponder>(cadUnitsQuery);
                foreach (var unit in queriedUnits)
                {
                    if (unit.IncidentId is not null)
                    {
                        // The lookup works the same way as for notes; an unknown IncidentId throws
                        // and is handled by the catch below.
                        incidentRecords[unit.IncidentId].Responders.Add(unit);
                    }
                }
            }
        }
        catch (Exception e)
        {
            // As with notes, a units failure is logged and the incidents are uploaded without the
            // remaining responders.
            Logger.Error("Error executing units query: {e}", e);
        }

        // Every kept incident is uploaded, including those without notes or units, and
        // DoPlainUpload's result becomes this run's result.
        return await DoPlainUpload(incidentRecords.Values, lastRunData);
    }
}
