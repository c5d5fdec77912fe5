/*
 * Pulls dispatch incidents whose last clearing falls after a resolved window start from a SQL
 * Server CAD database, reshapes them and uploads them. The run validates the SQL and job settings,
 * builds an optional call-type exclusion and an incident-type format, and works out the window
 * start from the previous run data, capped by a maximum lookback. One SQL batch returns three
 * result sets: incidents, unit status history and notes. Dapper reads them in that order, and
 * responders and notes are folded into incident records keyed by SysId before DoPlainUpload.
 * Failed configuration checks and caught exceptions return IncompletePreservingState built from
 * lastRunData.
 */
using Dapper;
using ObmeNo.Core;
using ObmeNo.Core.Jobs;
using ObmeNo.Core.Utils;
using ObmeNo.Models;
using ObmeNo.Models.CAD;
using Microsoft.Data.SqlClient;
using Quartz;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace ObmeNo.Connectors.CAD
{
    // Quartz will not start a second run of this job detail while one is still executing, so two
    // runs never query and upload overlapping windows at the same time.
    [DisallowConcurrentExecution]
    [Connector("1.0.3", "MARK43")]
    [ConnectorVariable("db.host", false, typeof(string), "Host")]
    [ConnectorVariable("db.integratedsecurity", false, typeof(bool), "Use Integrated Security")]
    [ConnectorVariable("db.user", false, typeof(string), "Username")]
    [ConnectorVariable("db.password", true, typeof(string), "Password")]
    [ConnectorVariable("db.database", false, typeof(string), "Database")]
    [ConnectorVariable("UnitDispatchedStates", false, typeof(string), "Unit dispatched status (unit_states.display_abbreviation, e.g. DP)", DefaultValue = "DP", Scope = VariableScope.Both)]
    [ConnectorVariable("UnitEnrouteStates", false, typeof(string), "Unit en route status (unit_states.display_abbreviation, e.g. ER)", DefaultValue = "ER", Scope = VariableScope.Both)]
    [ConnectorVariable("UnitArrivedStates", false, typeof(string), "Unit arrived status (unit_states.display_abbreviation, e.g. OS)", DefaultValue = "OS", Scope = VariableScope.Both)]
    [ConnectorVariable("UnitClearedStates", false, typeof(string), "Unit cleared status (unit_states.display_abbreviation, e.g. AV)", DefaultValue = "AV", Scope = VariableScope.Both)]
    [ConnectorVariable("CallForServiceTypeFilter", false, typeof(string), "Call for service type NOT IN", Scope = VariableScope.Both)]
    [ConnectorVariable("UseIncidentTypeCode", false, typeof(bool), "Format Incident Type as Code - Description (e.g. '211 - Burglary')", Scope = VariableScope.Both)]
    [ConnectorVariable("fallback_lookback_hours", false, typeof(int), "First-run lookback in hours used only when no last-run cursor exists yet (default: 1)", DefaultValue = "1", Scope = VariableScope.Both)]
    [ConnectorVariable("max_lookback_hours", false, typeof(int), "Maximum lookback in hours — caps how far back a stale cursor can reach so an idle/reconnected connector can't issue an oversized catch-up query (default: 8)", DefaultValue = "8", Scope = VariableScope.Both)]
    public class Mark43 : CADConnectorJob
    {
        // These are the fallbacks used when the corresponding job setting is absent or fails
        // ResolvePositiveIntSetting. The warnings below log which one was replaced.
        private const int DefaultFallbackHours = 1;
        private const int DefaultMaxLookbackHours = 8;

        public Mark43(IHttpClientFactory httpClientFactory, Serilog.ILogger logger, AppConnectService appConnectService, Func<Models.Data.AppDBContext> dbContextFactory) : base(httpClientFactory, dbContextFactory, appConnectService, logger) { }

        // Runs one polling pass. lastRunData carries whatever the previous run stored, and
        // ResolveWindowStart and DoPlainUpload both receive it.
        public override async Task<ConnectorRunResults> DoWork(IJobExecutionContext context, Dictionary<string, object> lastRunData)
        {
            Logger.Information("Running Mark43 connector");
            ConnectorRunResults connectorRunResults = new();

            // The SQL connection settings are checked before anything else. A failure hands
            // lastRunData back through IncompletePreservingState instead of returning an empty
            // result.
            if (!SQLUtils.CheckSQLConfiguration(Logger, context))
            {
                return ConnectorRunResults.IncompletePreservingState(lastRunData);
            }
            try
            {
                // Only these keys are required. The filter, incident-type format, lookback
                // settings and db.integratedsecurity are optional and are read with TryGetString
                // further down.
                if (!QuartzUtils.CheckParams(Logger, context, [
                    "db.host",
                    "db.user",
                    "db.password",
                    "db.database",
                    "UnitDispatchedStates",
                    "UnitEnrouteStates",
                    "UnitArrivedStates",
                    "UnitClearedStates"
                ]))
                {
                    return ConnectorRunResults.IncompletePreservingState(lastRunData);
                }
                DynamicParameters queryParameters = new();
                string CallForServiceTypeFilterClause = string.Empty;
                // Each comma-separated value is bound as its own parameter, @cfsType0, @cfsType1
                // and so on, so only placeholder names are interpolated into the SQL. For example,
                // "Test,Training" gives "WHERE vwae.call_for_service_type NOT IN
                // (@cfsType0,@cfsType1)". Items are not trimmed, so "Test, Training" binds "
                // Training" with its leading space.
                context.MergedJobDataMap.TryGetString("CallForServiceTypeFilter", out string? CallForServiceTypeFilter);
                if (!string.IsNullOrEmpty(CallForServiceTypeFilter))
                {
                    string[] filterItems = CallForServiceTypeFilter.Split(',');
                    for (int index = 0; index < filterItems.Length; index++)
                    {
                        queryParameters.Add("cfsType" + index, filterItems[index]);
                    }
                    string filterValues = string.Join(",", filterItems.Select((x, index) => "@cfsType" + index));
                    // This clause is the incident query's only WHERE. When the setting is empty,
                    // every incident collected into @cadIncidentIds is returned.
                    CallForServiceTypeFilterClause = $"WHERE vwae.call_for_service_type NOT IN ({filterValues})";
                }

                bool useCode = false;
                // The flag stays false when the setting is missing or empty. Otherwise
                // Utils.ConvertToBool interprets the string.
                context.MergedJobDataMap.TryGetString("UseIncidentTypeCode", out string? UseIncidentTypeCodeStr);
                if (!string.IsNullOrEmpty(UseIncidentTypeCodeStr))
                {
                    useCode = Utils.ConvertToBool(UseIncidentTypeCodeStr);
                }

                // With the flag on, the CASE falls back to the bare type when the code is NULL or
                // empty. A code of 211 with type Burglary becomes "211 - Burglary", and an empty
                // code with the same type stays "Burglary".
                string incidentTypeSelect = useCode
                    ? "CASE WHEN vwae.call_for_service_code IS NULL OR vwae.call_for_service_code = '' THEN vwae.call_for_service_type ELSE CONCAT(vwae.call_for_service_code, ' - ', vwae.call_for_service_type) END AS 'IncidentType'"
                    : "vwae.call_for_service_type AS 'IncidentType'";
                if (useCode)
                {
                    Logger.Information("UseIncidentTypeCode enabled: formatting IncidentType as Code - Description");
                }

                context.MergedJobDataMap.TryGetString("fallback_lookback_hours", out string? fallbackRaw);
                // The setting is parsed as hours. The out flag reports an unusable value so a
                // warning can be logged while the default is applied.
                TimeSpan fallbackLookback = TimeSpan.FromHours(
                    StaleCursorLookback.ResolvePositiveIntSetting(
                        fallbackRaw, DefaultFallbackHours, out bool fallbackInvalid));
                if (fallbackInvalid)
                {
                    Logger.Warning("Invalid fallback_lookback_hours {Raw}; using default {Default}",
                        fallbackRaw, DefaultFallbackHours);
                }

                context.MergedJobDataMap.TryGetString("max_lookback_hours", out string? maxRaw);
                // The hour count is kept as an int as well as a TimeSpan, because LogWindowStart
                // takes the hours figure.
                int maxLookbackHours = StaleCursorLookback.ResolvePositiveIntSetting(
                    maxRaw, DefaultMaxLookbackHours, out bool maxInvalid);
                TimeSpan maxLookback = TimeSpan.FromHours(maxLookbackHours);
                if (maxInvalid)
                {
                    Logger.Warning("Invalid max_lookback_hours {Raw}; using default {Default}",
                        maxRaw, DefaultMaxLookbackHours);
                }

                // The window is computed against local time. The cursor or fallback start derived
                // from it is compared with last_event_clearing_date in the first INSERT.
                DateTime now = DateTime.Now;
                // The tuple holds the start time plus the source and cursor that LogWindowStart
                // reports. The start is what becomes @dateParam.
                var (windowStart, windowSource, windowCursor) = StaleCursorLookback.ResolveWindowStart(
                    lastRunData, now, fallbackLookback, maxLookback);
                StaleCursorLookback.LogWindowStart(
                    Logger, windowSource, windowCursor, now, maxLookbackHours);

                // await using disposes the connection when the try block is left, including on the
                // early "No incidents found" return and when an exception is thrown.
                await using SqlConnection conn = SQLUtils.OpenMSSQLConnection(Logger, context);
                // The matching incident IDs are captured once into @cadIncidentIds so that all
                // three result sets describe the same incidents. Each CONVERT(DATETIME2, … AT TIME
                // ZONE 'UTC' AT TIME ZONE tz) turns a UTC column into the department's local
                // wall-clock time with the offset dropped. Because the main query inner-joins the
                // creator's profile, incidents without one yield no incident row. The notes set
                // unions each event's own narrative, whose NoteID is the event id, with its
                // additional-info entries, and ORDER BY 2,5 sorts by IncidentId, then NoteAt.
                var _sql = $@"DECLARE @cadIncidentIds TABLE (ID BIGINT);
DECLARE @departmentTimezones TABLE (department_id BIGINT, tsql_tz NVARCHAR(100));

INSERT INTO @cadIncidentIds
SELECT agency_event_id FROM analytics_cad.vw_agency_events WHERE last_event_clearing_date > @dateParam;

INSERT INTO @departmentTimezones
SELECT DISTINCT dp.department_id, tz.tsql_tz 
FROM rms.department_profiles dp
LEFT OUTER JOIN ref.time_zones tz ON tz.mysql_tz = dp.time_zone_id;

SELECT
    vwae.agency_event_id AS 'SysId',
    vwae.agency_event_number AS 'Number',
    {incidentTypeSelect},
    rp.phone_number AS 'CallerNumber',
    rp.full_name AS 'CallerName',
    vwae.agency as 'Agency',
    vwae.agency_type AS 'AgencyType',
    vwae.event_created_date as 'IncidentDate',
    (SELECT TOP 1
    disposition_attribute.display_value
  FROM
    cad.event_clearings
    INNER JOIN cad.event_clearing_dispositions ON event_clearings.id = event_clearing_dispositions.event_clearing_id AND event_clearings.department_id = event_clearing_dispositions.department_id
    INNER JOIN rms.attributes disposition_attribute ON event_clearing_dispositions.disposition_attr_id = disposition_attribute.id AND event_clearing_dispositions.department_id = disposition_attribute.department_id
  WHERE
    event_clearings.agency_event_id = vwae.agency_event_id
    AND event_clearing_dispositions.is_primary = 1
  ORDER BY event_clearings.updated_date_local DESC) AS 'Disposition',
    vwae.location_full_address AS 'Location',
    vwae.[priority] as 'Priority',
    vwae.location_latitude as 'Latitude',
    vwae.location_longitude as 'Longitude',
    cts.display_value AS 'CallPosition',
	 --ct.user_id AS 'CallTakerUserId',
    ct.badge_number AS 'CallTakerId',
    ct.full_name AS 'CallTakerName',
    vwae.call_origin AS 'CallSource',
    CONVERT(DATETIME2, ae.initiated_date_time_utc AT TIME ZONE 'UTC' AT TIME ZONE tz.tsql_tz) AS 'CallReceivedTime',
    NULL AS 'CallPickupTime',
    NULL AS 'CallHangupTime',
    vwae.last_event_clearing_date as 'ClosedAt'
FROM
  @cadIncidentIds ids
  INNER JOIN analytics_cad.vw_agency_events vwae ON vwae.agency_event_id = ids.ID
  INNER JOIN cad.agency_events ae ON ae.id = vwae.agency_event_id
  INNER JOIN analytics_rms.vw_user_profiles ct ON ct.user_id = vwae.event_created_by
  LEFT OUTER JOIN rms.department_profiles dp ON ae.department_id = dp.department_id
  LEFT OUTER JOIN ref.time_zones tz ON tz.mysql_tz = dp.time_zone_id
  LEFT OUTER JOIN analytics_cad.vw_agency_event_reporting_parties rp ON rp.agency_event_id = vwae.agency_event_id
  LEFT OUTER JOIN [cad].[call_taker_station_user_links] ctsul ON ctsul.user_id = ct.user_id
  LEFT OUTER JOIN [cad].[call_taker_stations] cts ON cts.id = ctsul.call_taker_station_id
{CallForServiceTypeFilterClause};
  
-- CADIncidentResponders
SELECT
  --Units
   hus.agency_event_id AS 'IncidentId',
   resp.badge_number AS 'PersonnelId',
   u.call_sign AS 'UnitName',
   us.display_abbreviation AS 'StateCode',
   CONVERT(DATETIME2, hus.history_created_date_utc AT TIME ZONE 'UTC' AT TIME ZONE dt.tsql_tz) AS 'StateDate'
   -- us.display_value AS 'UnitState'
   --Personnel
   -- resp.first_name AS 'PersonnelFirstName'
   -- resp.middle_name AS 'PersonnelMiddleName'
   -- resp.last_name AS 'PersonnelLastName'
FROM
  @cadIncidentIds ids
  --Units
  INNER JOIN cad.history_unit_statuses hus ON agency_event_id = ids.ID
   	LEFT OUTER JOIN cad.units u ON u.id = hus.unit_id AND u.department_id = hus.department_id
   	LEFT OUTER JOIN cad.unit_states us ON us.id = hus.unit_state_id
   	--Personnel
   	LEFT OUTER JOIN cad.history_user_unit_links huul ON hus.rms_event_id = huul.unit_status_rms_event_id AND huul.is_deleted = 0
   	LEFT OUTER JOIN RMS.user_profiles resp ON resp.user_id = huul.user_id
   	LEFT OUTER JOIN @departmentTimezones dt ON dt.department_id = hus.department_id;
  
-- CadRecordNotes
SELECT
   	ae.id AS 'NoteID',
   	ae.id AS 'IncidentId',
   	ae.narrative AS 'Note',
   	ct.badge_number AS 'NoteBy',
   	--ct.full_name AS 'NoteBy',
   	CONVERT(DATETIME2, ae.created_date_utc AT TIME ZONE 'UTC' AT TIME ZONE dt.tsql_tz) AS 'NoteAt'
FROM
   	@cadIncidentIds ids
 INNER JOIN cad.agency_events ae ON ae.id = ids.ID
   	INNER JOIN analytics_rms.vw_user_profiles ct ON ct.user_id = ae.created_by
   	LEFT OUTER JOIN @departmentTimezones dt ON dt.department_id = ae.department_id
UNION ALL
SELECT
   	ai.id AS 'NoteID',
   	el.agency_event_id AS 'IncidentId',
   	ai.text AS 'Note',
   	up.badge_number AS 'NoteBy',
   	--up.last_name + ', ' + up.first_name AS 'NoteBy',
   	CONVERT(DATETIME2, ai.created_date_utc AT TIME ZONE 'UTC' AT TIME ZONE dt.tsql_tz) AS 'NoteAt'
FROM
   	@cadIncidentIds ids
 INNER JOIN cad.[additional_info_event_links] el ON el.agency_event_id = ids.ID
   	INNER JOIN CAD.additional_infos ai ON ai.id = el.additional_info_id
   	INNER JOIN RMS.user_profiles up ON up.user_id = ai.author_id
   	LEFT OUTER JOIN @departmentTimezones dt ON dt.department_id = ai.department_id
ORDER BY 2,5";
                DateTime windowStartTimestamp = windowStart;
                // The window start is the only date parameter. It is added to the same
                // DynamicParameters object that already holds any @cfsType values.
                queryParameters.Add("dateParam", windowStartTimestamp);
                // The grid reader yields result sets strictly in batch order. The three Read calls
                // below must stay in the order incidents, responders, notes.
                SqlMapper.GridReader results = await conn.QueryMultipleAsync(_sql, queryParameters);

                List<CADIncidentRecord> records = results.Read<CADIncidentRecord>().ToList();
                // With no incident rows, the freshly constructed result is returned and the
                // responder and note sets are never read.
                if (!records.Any())
                {
                    Logger.Information("No incidents found");
                    return connectorRunResults;
                }
                // Joins to reporting parties and call-taker stations can repeat an incident row,
                // so rows are grouped by SysId and only the first row of each group is kept. Rows
                // with a null or empty SysId are dropped and cannot receive responders or notes.
                Dictionary<string, CADIncidentRecord> cadIncidentMap = records
                    .Where(record => !string.IsNullOrEmpty(record.SysId))
                    .GroupBy(record => record.SysId!)
                    .ToDictionary(group => group.Key, group => group.First());

                // The state lists are read from the job detail's own data map, not the merged map
                // used for the optional settings. Each is split on commas and trimmed, so "DP, DS"
                // yields ["DP", "DS"].
                List<string> DispatchedStates = context.JobDetail.JobDataMap.GetString("UnitDispatchedStates").Split(",").Select(x => x.Trim()).ToList();
                List<string> EnrouteStates = context.JobDetail.JobDataMap.GetString("UnitEnrouteStates").Split(",").Select(x => x.Trim()).ToList();
                List<string> ArrivedStates = context.JobDetail.JobDataMap.GetString("UnitArrivedStates").Split(",").Select(x => x.Trim()).ToList();
                List<string> ClearedStates = context.JobDetail.JobDataMap.GetString("UnitClearedStates").Split(",").Select(x => x.Trim()).ToList();

                List<CADIncidentResponderUnitState> cadIncidentResponders = results.Read<CADIncidentResponderUnitState>().ToList();

                // Each row is one status change for one unit, paired with one linked person. Rows
                // for incidents that are not in the map are skipped.
                foreach (CADIncidentResponderUnitState cadIncidentResponder in cadIncidentResponders)
                {
                    if (cadIncidentResponder.IncidentId == null)
                        continue;

                    if (!cadIncidentMap.TryGetValue(cadIncidentResponder.IncidentId, out CADIncidentRecord? responderIncident))
                        continue;

                    List<CADIncidentResponder> cadIncidentResponderList = responderIncident.Responders;
                    // A responder is identified by the unit name and personnel id together.
                    // Entries are added only when no match exists, so within this loop each pair
                    // has at most one entry, which SingleOrDefault depends on.
                    CADIncidentResponder? cadIncidentResponderToUpdate = cadIncidentResponderList
                        .SingleOrDefault(x => x.UnitName == cadIncidentResponder.UnitName && x.PersonnelId == cadIncidentResponder.PersonnelId);

                    // A responder is created even when its state code matches none of the lists,
                    // so it is still uploaded with no timestamps set.
                    if (cadIncidentResponderToUpdate == null)
                    {
                        cadIncidentResponderToUpdate = new CADIncidentResponder()
                        {
                            IncidentId = cadIncidentResponder.IncidentId,
                            PersonnelId = cadIncidentResponder.PersonnelId,
                            UnitName = cadIncidentResponder.UnitName
                        };
                        responderIncident.Responders.Add(cadIncidentResponderToUpdate);
                    }

                    if (!string.IsNullOrWhiteSpace(cadIncidentResponder.StateCode))
                    {
                        // The lists are tested in this order, so a code configured in two lists
                        // only sets the first matching field. A later row with the same category
                        // overwrites the earlier time. For example, rows DP at 10:00, OS at 10:12
                        // and DP at 10:20, read in that order, give DispatchedAt 10:20 and
                        // ArrivedAt 10:12.
                        if (DispatchedStates.Contains(cadIncidentResponder.StateCode))
                        {
                            cadIncidentResponderToUpdate.DispatchedAt = cadIncidentResponder.StateDate;
                        }
                        else if (EnrouteStates.Contains(cadIncidentResponder.StateCode))
                        {
                            cadIncidentResponderToUpdate.EnrouteAt = cadIncidentResponder.StateDate;
                        }
                        else if (ArrivedStates.Contains(cadIncidentResponder.StateCode))
                        {
                            cadIncidentResponderToUpdate.ArrivedAt = cadIncidentResponder.StateDate;
                        }
                        else if (ClearedStates.Contains(cadIncidentResponder.StateCode))
                        {
                            cadIncidentResponderToUpdate.ClearedAt = cadIncidentResponder.StateDate;
                        }
                    }
                }

                // The notes are appended in the order the batch returns them, so each incident's
                // notes are sorted by NoteAt.
                var cadIncidentNotes = results.Read<CADIncidentRecordNote>();
                foreach (CADIncidentRecordNote cadIncidentNote in cadIncidentNotes)
                {
                    if (cadIncidentNote.IncidentId == null)
                        continue;

                    if (cadIncidentMap.TryGetValue(cadIncidentNote.IncidentId, out CADIncidentRecord? noteIncident))
                    {
                        noteIncident.Notes.Add(cadIncidentNote);
                    }
                }

                // Only the deduplicated incidents, with their responders and notes attached, are
                // uploaded. lastRunData is passed along with them.
                connectorRunResults = await DoPlainUpload(cadIncidentMap.Values, lastRunData);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error executing Mark43 connector");
                // Any failure while querying, mapping or uploading is logged with its exception.
                // The run then returns IncompletePreservingState built from lastRunData instead of
                // the partially built result.
                connectorRunResults = ConnectorRunResults.IncompletePreservingState(lastRunData);
            }
            return connectorRunResults;
        }
    }
}
