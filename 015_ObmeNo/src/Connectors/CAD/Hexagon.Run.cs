using System.Data;
using System.Diagnostics;
using Dapper;
using ObmeNo.Core;
using ObmeNo.Core.Utils;
using ObmeNo.Models.CAD;
using Quartz;
using Serilog.Events;

namespace ObmeNo.Connectors.CAD;

/// <summary>
/// The run of the Hexagon connector: reads the incidents closed in the window (rolling from the
/// last closed time, or a fixed range in chunks), their notes and responders, applies the
/// connector's options with the helpers of Hexagon.cs, and uploads.
/// </summary>
public partial class Hexagon
{
    public override async Task<ConnectorRunResults> DoWork(IJobExecutionContext context, Dictionary<string, object> lastRunData)
    {
        if (!QuartzUtils.CheckParams(Logger, context, "db.host", "db.database"))
            return new ConnectorRunResults();

        var omitCommonEventCall = QuartzUtils.IsConnectorParameterTrue(context, "query.omit_common_event_call");
        var useInitialLocationFromHistory = QuartzUtils.IsConnectorParameterTrue(context, "location.use_initial_from_history");
        var useXstreetFallback = QuartzUtils.IsConnectorParameterTrue(context, "location.xstreet_fallback");
        var sources = ResolveSourceNames(context, omitCommonEventCall, useInitialLocationFromHistory);
        var useUdts = QuartzUtils.IsConnectorParameterTrue(context, "query.use_udts");
        var waitForRelated = QuartzUtils.IsConnectorParameterTrue(context, "query.wait_for_related_incidents");

        var now = DateTime.Now;
        var windows = new List<(DateTime From, DateTime Through)>();
        if (QuartzUtils.IsConnectorParameterTrue(context, "query.time_fixed"))
        {
            var begin = QuartzUtils.TimeParam(context, "query.time_begin", "yyyy-MM-dd HH:mm");
            var end = QuartzUtils.TimeParam(context, "query.time_end", "yyyy-MM-dd HH:mm");
            if (begin is null || end is null || begin >= end)
            {
                Logger.Error("Hexagon fixed range needs query.time_begin before query.time_end (yyyy-MM-dd HH:mm)");
                return new ConnectorRunResults();
            }

            var split = ResolveSplitDuration(QuartzUtils.TrimmedParam(context, "query.time_split"));
            for (var from = begin.Value.LocalDateTime; from < end.Value.LocalDateTime; from += split)
                windows.Add((from, from + split < end.Value.LocalDateTime ? from + split : end.Value.LocalDateTime));
        }
        else
        {
            var lookbackMinutes = int.TryParse(QuartzUtils.TrimmedParam(context, "query.lookback_minutes"), out var minutes) && minutes > 0 ? minutes : 30;
            var maxLookbackHours = int.TryParse(QuartzUtils.TrimmedParam(context, "max_lookback_hours"), out var hours) && hours > 0 ? hours : 8;
            var from = lastRunData.TryGetValue(LastClosedTimeQueried, out var last) && last is DateTime lastClosed
                ? lastClosed.AddMinutes(-lookbackMinutes)
                : now.AddMinutes(-lookbackMinutes);
            if (from < now.AddHours(-maxLookbackHours))
                from = now.AddHours(-maxLookbackHours);
            windows.Add((from, now));
        }

        await using var connection = OpenSourceConnection(context);
        var commonEventColumns = ReadCommonEventColumns(connection, sources.CommonEvent, Logger);
        var closedAtField = useUdts ? "dbo.string_to_datetime(a.udts)" : "dbo.string_to_datetime(a.xdts)";
        var udtsStaleCondition = string.Empty;
        var udtsStaleMinutes = 0;
        if (useUdts)
        {
            if (!int.TryParse(QuartzUtils.TrimmedParam(context, "query.udts_stale_minutes"), out var staleMinutes) || staleMinutes <= 0)
            {
                Logger.Error("Hexagon query.use_udts needs query.udts_stale_minutes");
                return new ConnectorRunResults();
            }

            udtsStaleMinutes = staleMinutes;
            udtsStaleCondition = " AND a.udts < dbo.datetime_to_string(DATEADD(MINUTE, -@udtsStaleMinutes, GETDATE()))";
        }

        var agencyExclude = QuartzUtils.TrimmedParam(context, "query.agency_exclude")
            ?.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries) ?? [];
        var agencyExcludeCondition = agencyExclude.Length > 0 ? " AND a.ag_id NOT IN @agencyExclude" : string.Empty;
        var additionalFields = ParseAdditionalFieldMappings(QuartzUtils.TrimmedParam(context, AdditionalFieldsConnectorKey), commonEventColumns, Logger);
        // The agency exclusion is part of the window filter, so the related-incident queries that
        // swap the window for an EID list need no agency parameter.
        var incidentTimeWhere = (useUdts ? "a.udts" : "a.xdts") + " BETWEEN dbo.datetime_to_string(@from) AND dbo.datetime_to_string(@through)" + agencyExcludeCondition;
        var callJoin = sources.CommonEventCall is null
            ? string.Empty
            : $"LEFT OUTER JOIN {sources.CommonEventCall} cc WITH (NOLOCK) ON cc.eid = a.eid AND cc.call_ref_num = 1";
        var incidentQuery = $"""
            SELECT
                a.eid [Metadata],
                a.num_1 [SysId],
                a.num_1 [Number],
                {BuildCaseNumberField(QuartzUtils.IsConnectorParameterTrue(context, "casenumber.use_proqa"))} [CaseNumber],
                a.tycod [IncidentType],
                a.ag_id [Agency],
                dbo.string_to_datetime(a.ad_ts) [IncidentDate],
                a.dispo [Disposition],
                {BuildLocationField(omitCommonEventCall, useXstreetFallback, commonEventColumns)} [Location],
                {StructuredLocationFieldsSelect(BuildAdditionalFieldsPayloadSelect(additionalFields, true), commonEventColumns)},
                a.priority [Priority],
                c.y_cord [Latitude],
                c.x_cord [Longitude],
                a.cterm [CallPosition],
                a.cpers [CallTakerId],
                {(sources.CommonEventCall is null ? "NULL" : "cc.clrnum")} [CallerNumber],
                {(sources.CommonEventCall is null ? "NULL" : "cc.clname")} [CallerName],
                {(sources.CommonEventCall is null ? "NULL" : "cc.call_source")} [CallSource],
                {closedAtField} [ClosedAt],
                {BuildSeeCpContextField(context, QuartzUtils.IsConnectorParameterTrue(context, "addcontext.see_cp"))} [AdditionalContext]
            FROM {sources.AgencyEvent} a WITH (NOLOCK)
                LEFT OUTER JOIN {sources.CommonEvent} c WITH (NOLOCK) ON c.eid = a.eid
                {callJoin}
            WHERE {incidentTimeWhere}{udtsStaleCondition}
            """;

        var incidents = new List<CADIncidentRecord>();
        foreach (var (from, through) in windows)
        {
            var stopwatch = Stopwatch.StartNew();
            var rows = await LoggedQuery<CADIncidentRecord>(connection, incidentQuery, new { from, through, agencyExclude, udtsStaleMinutes }, QueryTimeoutSeconds);
            incidents.AddRange(rows);
            Logger.Information("Hexagon incidents {From} to {Through}: {Count} rows in {ElapsedMs} ms", from, through, incidents.Count, stopwatch.ElapsedMilliseconds);
        }

        var recordsRead = incidents.Count;
        var results = new List<KeyValuePair<string, object>>();
        if (waitForRelated)
        {
            if (!TryLoadRelatedIncidentGateState(lastRunData, out var state))
                Logger.Warning("Hexagon related-incident gate state was unreadable and starts empty");

            var includedPositions = PositionInclusionFilter.FromJobData(context.MergedJobDataMap);
            var gate = await ApplyRelatedIncidentGateAsync(connection, sources.AgencyEvent,
                NormalizeRelatedIncidentGateQuery(incidentQuery, closedAtField, udtsStaleCondition), incidentTimeWhere,
                incidents, incidents.ToList(), state, admitNewGroups: true, admitOnlyRetryWindow: false,
                windows[0].From, windows[^1].Through, includedPositions);
            incidents = gate.Records;
            results.Add(new(RelatedIncidentGateStateKey, state));
        }

        foreach (var incident in incidents)
        {
            incident.SysId = incident.SysId?.Trim();
            incident.Number = incident.Number?.Trim();
            incident.Metadata = incident.Metadata?.Trim();
        }

        var bySysId = incidents.Where(i => i.SysId != null).GroupBy(i => i.SysId!).ToDictionary(g => g.Key, g => g.First());
        if (bySysId.Count > 0)
            await AddNotesAndRespondersAsync(connection, sources, bySysId);

        if (QuartzUtils.IsConnectorParameterTrue(context, "useinitialincidenttype"))
        {
            var (initialTypes, succeeded) = await QueryInitialIncidentTypes(connection, incidents,
                QuartzUtils.IsConnectorParameterTrue(context, "incident.incidenttype"), QueryTimeoutSeconds);
            if (succeeded)
            {
                foreach (var incident in incidents)
                    incident.InitialIncidentType = SelectInitialIncidentType(incident, initialTypes);
            }
            ApplyIncidentTypePreference(incidents, true);
        }

        if (useInitialLocationFromHistory && sources.CommonEventHistory is not null)
        {
            var (history, succeeded) = await QueryInitialLocations(connection, sources.CommonEventHistory, useXstreetFallback, incidents, false, QueryTimeoutSeconds);
            if (succeeded)
                ApplyInitialLocations(incidents, history);
        }

        return await DoPlainUpload(incidents, lastRunData, results, recordsRead);
    }

    private async Task AddNotesAndRespondersAsync(IDbConnection connection, SourceNames sources, Dictionary<string, CADIncidentRecord> bySysId)
    {
        var eids = bySysId.Values.Select(i => i.Metadata).OfType<string>().Distinct().ToList();
        var byEid = bySysId.Values.Where(i => i.Metadata != null).GroupBy(i => i.Metadata!).ToDictionary(g => g.Key, g => g.ToList());
        foreach (var chunk in eids.Chunk(MaxPendingRelatedGroups))
        {
            var notes = await LoggedQuery<CADIncidentRecordNote>(connection, $"""
                SELECT CAST(e.comm_key AS varchar(32)) [NoteId], e.eid [IncidentId], e.comm [Note], e.cpers [NoteBy], dbo.string_to_datetime(e.cdts) [NoteAt]
                FROM {sources.Evcom} e WITH (NOLOCK)
                WHERE e.eid IN @eids
                ORDER BY e.cdts
                """, new { eids = chunk }, QueryTimeoutSeconds, LogEventLevel.Warning);
            foreach (var note in notes)
            {
                if (note.IncidentId != null && byEid.TryGetValue(note.IncidentId.Trim(), out var owners))
                    owners.ForEach(owner => owner.Notes.Add(note));
            }
        }

        foreach (var chunk in bySysId.Keys.Chunk(MaxPendingRelatedGroups))
        {
            var responders = await LoggedQuery<CADIncidentResponder>(connection, $"""
                SELECT u.num_1 [IncidentId], u.unid [UnitName], p.empid [PersonnelId],
                    MIN(CASE WHEN u.unit_status = 'DP' THEN dbo.string_to_datetime(u.cdts) END) [DispatchedAt],
                    MIN(CASE WHEN u.unit_status = 'ER' THEN dbo.string_to_datetime(u.cdts) END) [EnrouteAt],
                    MIN(CASE WHEN u.unit_status = 'AR' THEN dbo.string_to_datetime(u.cdts) END) [ArrivedAt],
                    MAX(CASE WHEN u.unit_status IN ('AK', 'AV', 'CL') THEN dbo.string_to_datetime(u.cdts) END) [ClearedAt]
                FROM {sources.UnHi} u WITH (NOLOCK)
                    LEFT OUTER JOIN {sources.UnHiPersl} p WITH (NOLOCK) ON p.unid = u.unid AND p.cdts = u.cdts
                WHERE u.num_1 IN @sysIds
                GROUP BY u.num_1, u.unid, p.empid
                """, new { sysIds = chunk }, QueryTimeoutSeconds, LogEventLevel.Warning);
            foreach (var responder in responders)
            {
                if (responder.IncidentId != null && bySysId.TryGetValue(responder.IncidentId.Trim(), out var incident))
                    incident.Responders.Add(responder);
            }
        }
    }

    /// <summary>A related member is terminal once it has a close time.</summary>
    private static bool IsTerminalRelatedMember(RelatedIncidentMember member) => member.ClosedAt.HasValue;

    /// <summary>The given SysIds that this connector's item log records as uploaded.</summary>
    private HashSet<string?> SuccessfullyUploadedRelatedSysIds(IEnumerable<string?> sysIds)
    {
        var wanted = sysIds.OfType<string>().Distinct(StringComparer.Ordinal).ToList();
        using var db = DbContextFactory();
        var connectorId = Configuration?.Id ?? 0;
        var uploaded = new HashSet<string?>(StringComparer.Ordinal);
        foreach (var chunk in wanted.Chunk(1000))
        {
            uploaded.UnionWith(db.ConnectorItemLogs
                .Where(log => log.ConnectorId == connectorId && log.UploadedAt != null && chunk.Contains(log.Key))
                .Select(log => log.Key));
        }
        return uploaded;
    }
}
