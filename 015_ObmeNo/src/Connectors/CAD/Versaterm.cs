/*
 * Pulls closed incidents from a Versaterm CAD PostgreSQL database as a scheduled Quartz job and
 * hands them, with their notes and responders, to DoPlainUpload. DoWork reads the job data map,
 * builds agency and relation filters, and picks one of two sources: the sollevia_* views or the
 * raw cc/cl tables, queried through generated SQL. Each source has a rolling mode and a
 * fixed-range backfill mode. The rolling mode is a cursor-based lookback for views and a fixed
 * 30-minute clear_time window for tables. Backfills are split into chunks and capped in size.
 * Incidents collect in one dictionary keyed by SysId, which the later notes and units queries
 * attach to, and a backfill never stores a new LastClosedTimeQueried cursor.
 */
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using Dapper;
using ObmeNo.Core;
using ObmeNo.Core.Jobs;
using ObmeNo.Core.Utils;
using ObmeNo.Models.CAD;
using ObmeNo.Models.Data;
using Npgsql;
using Quartz;
using Serilog;
using Utils = ObmeNo.Core.Utils.Utils;

namespace ObmeNo.Connectors.CAD;

// Quartz does not run two executions of one job definition at the same time, so runs of one
// configured connector never overlap on the same cursor.
[DisallowConcurrentExecution]
[Connector("1.1.1", "VERSATERM")]
[ConnectorVariable("db.host", false, typeof(string), "Host")]
[ConnectorVariable("db.user", false, typeof(string), "Username")]
[ConnectorVariable("db.password", true, typeof(string), "Password")]
[ConnectorVariable("db.database", false, typeof(string), "Database name")]
[ConnectorVariable("querytype.useviews", false, typeof(bool), "Use views instead of tables", Scope = VariableScope.Both)]
// The fallback lookback window used when no cursor is available on first run
[ConnectorVariable("views.fallback_lookback_minutes", false, typeof(int), "Views mode: first-run lookback in minutes, no cursor (default: 20)", DefaultValue = "20", Scope = VariableScope.Both)]
[VisibleIf("views.fallback_lookback_minutes", "querytype.useviews", "true")]
// Hard cap applied to ANY lookback window (cursor and fallback alike) so a machine left offline can't force an unbounded scan
[ConnectorVariable("views.max_lookback_hours", false, typeof(int), "Views mode: maximum lookback in hours (default: 8)", DefaultValue = "8", Scope = VariableScope.Both)]
[VisibleIf("views.max_lookback_hours", "querytype.useviews", "true")]
[ConnectorVariable("query.time_fixed", false, typeof(bool), "Backfill a fixed date range instead of normal polling (works in both views and tables mode; normal polling is suspended while this is on)", Scope = VariableScope.Both)]
[ConnectorVariable("query.time_begin", false, typeof(string), "Backfill range start (yyyy-MM-dd HH:mm, CAD-local)", Scope = VariableScope.Both)]
[VisibleIf("query.time_begin", "query.time_fixed", "true")]
[ConnectorVariable("query.time_end", false, typeof(string), "Backfill range end, inclusive of this exact minute (yyyy-MM-dd HH:mm, CAD-local; use the next day 00:00 to cover through midnight)", Scope = VariableScope.Both)]
[VisibleIf("query.time_end", "query.time_fixed", "true")]
[ConnectorVariable("query.time_split", false, typeof(string), "Split the backfill range into chunks no longer than (hh:mm, default 01:00)", Scope = VariableScope.Both)]
[VisibleIf("query.time_split", "query.time_fixed", "true")]
[ConnectorVariable("agencytype.in", false, typeof(string), "Agency Types to include (comma separated)", Scope = VariableScope.Both)]
[ConnectorVariable("tables_exclude_fire_ems", false, typeof(bool), "Tables: Exclude fire and EMS records", Scope = VariableScope.Both)]
[ConnectorVariable("cc_relation_values", false, typeof(string), "PD/Law Enforcement (cc_data table): cc_relation values to include (comma separated, e.g. null,+,M,S,R,F or leave empty for defaults)", DefaultValue = "null,+", Scope = VariableScope.Both)]
[ConnectorVariable("cl_relation_values", false, typeof(string), "Fire/EMS (cl_data table): cl_relation values to include (comma separated, e.g. null,+,M,S,R,F,X or leave empty for defaults)", DefaultValue = "null,+", Scope = VariableScope.Both)]
[ConnectorVariable("relate_linked_incidents", false, typeof(bool), "Populate RelatedSysId from cc_to_cc / cl_to_cl", Scope = VariableScope.Both)]
public class Versaterm : CADConnectorJob
{
    // Passed as the default to ResolvePositiveIntSetting for views.fallback_lookback_minutes; the
    // same value appears as that variable's DefaultValue in the attributes.
    private const int DefaultViewsFallbackLookbackMinutes = 20;
    // Default for views.max_lookback_hours, used when the setting is absent or rejected; matches
    // the attribute's DefaultValue.
    private const int DefaultViewsMaxLookbackHours = 8;
    // Chunk length for backfills in both modes whenever query.time_split is missing or outside the
    // range ResolveSplitDuration accepts.
    private static readonly TimeSpan DefaultViewsBackfillSplit = TimeSpan.FromHours(1);
    // Hard ceilings so a mistyped range hard-stops instead of driving an unbounded scan or upload: the chunk
    // cap bounds the returned window (tables mode also bounds scan count via its preflight estimate); the
    // incident cap bounds work done in one run - tables mode must fit under it after the preflight count.
    private const int MaxBackfillChunks = 1000;
    // Views-mode cap on distinct SysIds, checked after each chunk is merged; tables mode uses the
    // lower cap below.
    private const int MaxBackfillIncidents = 50000;
    // Tables-mode cap, applied twice: first to the preflight COUNT over the whole range, then to
    // the distinct SysIds after each chunk.
    private const int MaxTablesBackfillIncidents = 10000;
    // Columns that sollevia_calls may lack. Each one is selected by name when present and as NULL
    // under the same alias otherwise, so the SELECT list keeps the same aliases for Dapper mapping
    // whatever the view contains.
    private static readonly string[] SolleviaCallsOptionalColumns =
    [
        "RelatedSysId",
        "DispatchQueueAt",
        "AdditionalContext",
        "LocationName",
        "Apartment",
        "Priority",
        "AdditionalIncidentFieldsJson"
    ];
    // Keys accepted from the additional incident fields JSON.
    private static readonly Regex AdditionalFieldTokenRegex =
        new("^[A-Za-z][A-Za-z0-9_]*$", RegexOptions.Compiled);
    // Upper bound on the incident ids passed to one notes/units query.
    private const int MaxIncidentIdsPerQuery = 2000;

    // Relationship lookups against cc_to_cc / cl_to_cl, shared by the tables-mode incident queries.
    // Built from links whose rin pair includes this incident (in either direction), so RelatedSysId carries
    // the linked incident's rin, trimmed to match SysId's formatting. LIMIT 1 guarantees one row per
    // incident. internal for test access.
    internal const string CcLinkedIncidentSelect = """

                                                           ,(select trim(case when trim(rel.complaint_rin1) = trim(cc.rin) then rel.complaint_rin2 else rel.complaint_rin1 end)
                                                             from cc_to_cc rel
                                                             where trim(rel.complaint_rin1) = trim(cc.rin)
                                                                or trim(rel.complaint_rin2) = trim(cc.rin)
                                                             limit 1) as "RelatedSysId"
                                                   """;

    // Same lookup for fire/EMS calls against cl_to_cl. The leading newline and comma in each
    // fragment let it be appended directly after the last column of a select list. Example: a link
    // row (rin1 = A, rin2 = B) seen from incident B fails the case test and yields A; seen from A
    // it yields B. When several links match, one row is returned, and without ORDER BY which one
    // is not fixed.
    internal const string ClLinkedIncidentSelect = """

                                                           ,(select trim(case when trim(rel.call_rin1) = trim(cl.rin) then rel.call_rin2 else rel.call_rin1 end)
                                                             from cl_to_cl rel
                                                             where trim(rel.call_rin1) = trim(cl.rin)
                                                                or trim(rel.call_rin2) = trim(cl.rin)
                                                             limit 1) as "RelatedSysId"
                                                   """;

    // Placeholder for a union arm whose link table can't be read. It keeps the RelatedSysId column
    // present in both arms and is chosen by BalanceLinkedIncidentSelects.
    internal const string NullLinkedIncidentSelect = """

                                                           ,NULL as "RelatedSysId"
                                                   """;

    // Dependencies go straight to CADConnectorJob; the class's own fields are all static or const,
    // so nothing carries over between runs except what DoWork returns.
    public Versaterm(
        IHttpClientFactory httpClientFactory,
        ILogger logger,
        AppConnectService appConnectService,
        Func<AppDBContext> dbContextFactory) : base(
        httpClientFactory, dbContextFactory, appConnectService, logger)
    {
    }

    // Maps each optional column name to its select-list entry. Example: if the probe found only
    // Priority, Priority maps to "Priority" and the other six map to NULL AS "RelatedSysId" and so
    // on. An empty set, as after a failed probe, gives NULL for all seven.
    internal static Dictionary<string, string> BuildSolleviaCallsOptionalFieldSelections(
        ISet<string> availableColumns)
    {
        return SolleviaCallsOptionalColumns.ToDictionary(
            columnName => columnName,
            columnName => availableColumns.Contains(columnName)
                ? $"\"{columnName}\""
                : $"NULL AS \"{columnName}\"");
    }

    // Returns the optional columns absent from the probe result, in SolleviaCallsOptionalColumns
    // order, and is used only for the warning in DoWork. An empty array means the view has every
    // optional column.
    internal static string[] GetMissingSolleviaCallsOptionalColumns(ISet<string> availableColumns)
    {
        return SolleviaCallsOptionalColumns
            .Where(columnName => !availableColumns.Contains(columnName))
            .ToArray();
    }

    // Keys are "table.column" strings in the form produced by the pg_catalog probe in DoWork. Both
    // rin columns must be present; otherwise the empty string gives the law arm no RelatedSysId
    // column, which BalanceLinkedIncidentSelects may later fill with NULL.
    internal static string BuildCcLinkedIncidentSelect(ISet<string> availableLinkColumns)
    {
        if (!availableLinkColumns.Contains("cc_to_cc.complaint_rin1")
            || !availableLinkColumns.Contains("cc_to_cc.complaint_rin2"))
        {
            return string.Empty;
        }

        return CcLinkedIncidentSelect;
    }

    // Works like the cc version, but also returns empty when fire/EMS is excluded, because the
    // cl_data arm is then left out of the query and the fragment would have nowhere to go.
    internal static string BuildClLinkedIncidentSelect(
        ISet<string> availableLinkColumns, bool excludeFireAndEms)
    {
        if (excludeFireAndEms
            || !availableLinkColumns.Contains("cl_to_cl.call_rin1")
            || !availableLinkColumns.Contains("cl_to_cl.call_rin2"))
        {
            return string.Empty;
        }

        return ClLinkedIncidentSelect;
    }

    /// <summary>
    /// The union needs both arms to project the same columns; when only one table's link select is
    /// available, the other arm gets an explicit NULL instead of dropping the column for every row.
    /// </summary>
    internal static (string CcSelect, string ClSelect) BalanceLinkedIncidentSelects(
        string ccSelect, string clSelect, bool excludeFireAndEms)
    {
        // Availability is judged only by emptiness. Examples: cc present, cl empty and fire/EMS
        // included gives (cc select, NULL select); both empty returns both empty, so neither arm
        // has RelatedSysId. With fire/EMS excluded the inputs come back unchanged, since there is
        // only one arm.
        var ccAvailable = ccSelect.Length > 0;
        var clAvailable = clSelect.Length > 0;
        if (excludeFireAndEms || ccAvailable == clAvailable)
        {
            return (ccSelect, clSelect);
        }

        return (ccAvailable ? ccSelect : NullLinkedIncidentSelect,
            clAvailable ? clSelect : NullLinkedIncidentSelect);
    }

    // Turns the two backfill settings into a range, or returns null after logging why.
    // AssumeUniversal gives text without an offset a zero offset, and callers later read
    // .DateTime, which keeps the clock fields as typed. An entered 08:00 therefore stays 08:00 in
    // the SQL. Equal begin and end are rejected along with reversed ones, and a null logger makes
    // failures silent.
    internal static (DateTimeOffset Begin, DateTimeOffset End)? ParseBackfillRange(
        string? beginString,
        string? endString,
        ILogger? log = null)
    {
        if (beginString == null || endString == null)
        {
            log?.Error("Specified a fixed backfill range, but query.time_begin and/or query.time_end is missing");
            return null;
        }

        if (!DateTimeOffset.TryParse(beginString, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal,
                out var beginTime)
            || !DateTimeOffset.TryParse(endString, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal,
                out var endTime))
        {
            log?.Error(
                "Specified a fixed backfill range, but query.time_begin ({GivenBegin}) and/or query.time_end ({GivenEnd}) is malformed",
                beginString, endString);
            return null;
        }

        if (endTime <= beginTime)
        {
            log?.Error(
                "query.time_end ({GivenEnd}) must be after query.time_begin ({GivenBegin})",
                endString,
                beginString);
            return null;
        }

        return (beginTime, endTime);
    }

    // Accepts only a parsed value strictly between zero and one day. Examples: "00:30" gives 30
    // minutes; "0:00" and "1.00:00" fall back to the 1-hour default; a bare "90" parses as 90 days
    // and also falls back. Null or malformed text gives the default as well.
    internal static TimeSpan ResolveSplitDuration(string? timeSplitParam)
    {
        if (timeSplitParam != null
            && TimeSpan.TryParse(timeSplitParam, CultureInfo.InvariantCulture, out var parsed)
            && parsed > TimeSpan.Zero
            && parsed < TimeSpan.FromDays(1))
        {
            return parsed;
        }
        return DefaultViewsBackfillSplit;
    }

    /// <summary>Projected number of split chunks a backfill range produces.</summary>
    internal static long ProjectedChunkCount(DateTimeOffset begin, DateTimeOffset end, TimeSpan split)
    {
        // Ceiling division on ticks. Example: a 2.5-hour range with a 1-hour split gives 2 whole
        // chunks plus 1 for the remainder, 3 in all. At the call sites the split comes from
        // ResolveSplitDuration, so it is never zero, and the range is positive after
        // ParseBackfillRange.
        var totalTicks = (end - begin).Ticks;
        var splitTicks = split.Ticks;
        return totalTicks / splitTicks + (totalTicks % splitTicks != 0 ? 1 : 0);
    }

    /// <summary>
    /// A fixed-range backfill must never write the rolling cursor: if DoUpload failed the run is marked
    /// incomplete, so keep the cursor the run started from; if it succeeded, keep the cursor that was in
    /// place before the backfill (usually none - rolling polling seeds from the lookback window on its
    /// first run afterwards).
    /// </summary>
    internal static void RestoreCursorAfterBackfill(
        ConnectorRunResults results, Dictionary<string, object> lastRunData)
    {
        // Only a DateTime value counts as a cursor. Any other type, or no entry, removes whatever
        // cursor DoPlainUpload put into the results, so no position inside the backfill range is
        // stored.
        if (lastRunData.TryGetValue(LastClosedTimeQueried, out var previousCursor)
            && previousCursor is DateTime previousCursorDateTime)
        {
            results.Data[LastClosedTimeQueried] = previousCursorDateTime;
        }
        else
        {
            results.Data.Remove(LastClosedTimeQueried);
        }
    }

    /// <summary>
    /// Which enrichment queries failed during a tables-mode run, for operator-facing messages.
    /// </summary>
    internal static string DescribeFailedEnrichment(bool notesFailed, bool unitsFailed)
    {
        // Feeds the backfill abort message. That message is only logged when at least one stage
        // failed, so the (false, false) case is not reached there.
        return (notesFailed, unitsFailed) switch
        {
            (true, true) => "notes and units",
            (true, false) => "notes",
            (false, true) => "units",
            (false, false) => "none"
        };
    }

    // Renders an inclusive BETWEEN over literal timestamp text with microseconds. Both ends are
    // inclusive, so if adjacent chunks share a boundary, a row closed exactly on it matches twice;
    // the callers' TryAdd by SysId keeps only the first copy. .DateTime drops the zero offset, as
    // described for ParseBackfillRange.
    internal static string BuildTablesWindowPredicate(
        string column,
        DateTimeOffset begin,
        DateTimeOffset end)
    {
        var beginString = begin.DateTime.ToString("yyyy-MM-dd HH:mm:ss.ffffff", CultureInfo.InvariantCulture);
        var endString = end.DateTime.ToString("yyyy-MM-dd HH:mm:ss.ffffff", CultureInfo.InvariantCulture);
        return $"{column} BETWEEN '{beginString}' AND '{endString}'";
    }

    // Builds the incident SELECT for law (cc_data) and, unless fire/EMS is excluded, a UNION ALL
    // arm for fire/EMS (cl_data). Both arms project the same aliases that Dapper maps onto
    // CADIncidentRecord. The relation filter opens each WHERE and the agency filters begin with
    // "and", so the order of fragments matters. Window predicates are spliced in as raw SQL,
    // either from BuildTablesWindowPredicate or a fixed interval expression.
    internal static string BuildTablesIncidentQuery(
        string ccRelationFilter,
        string ccFilters,
        string clRelationFilter,
        string clFilters,
        bool excludeFireAndEms,
        string ccWindowPredicate,
        string clWindowPredicate,
        string ccRelatedSelect = "",
        string clRelatedSelect = "")
    {
        (ccRelatedSelect, clRelatedSelect) =
            BalanceLinkedIncidentSelects(ccRelatedSelect, clRelatedSelect, excludeFireAndEms);

        // In the law arm, AgencyType is the constant LAW, ClosedAt is cc_summary's clear_time, and
        // any RelatedSysId fragment follows InitialIncidentType. The condition cs.retro_add = 'N'
        // also requires a cc_summary row to exist, since a NULL retro_add fails it.
        var query = $"""
                     select
                     	trim(cc.rin) as "SysId"
                     	,cc.jurisdiction || cc.occ_year || '-' || cc.occ_num as "Number"
                     	,trim(cc.case_type) as "IncidentType"
                        ,concat_ws('-', cc.comp_area_code, cc.comp_telephone) as "CallerNumber"
                     	,concat_ws(' ', cc.comp_first, cc.comp_middle, cc.comp_name) as "CallerName"
                     	,cc.jurisdiction as "Agency"
                     	,'LAW' as "AgencyType"
                     	,cc.occ_date as IncidentDate
                     	,trim(cb.translation)  as "Disposition"
                     	,case when cc.municipality is null then cc.address    
                     		  else cc.address || ', ' || cc.municipality		
                     		  end as "Location"
                     	,cc.y_coordinate  as "Latitude"   
                     	,cc.x_coordinate  as "Longitude"
                     	,trim(cs.call_taker_desk)  as "CallPosition"
                     	,trim(cs.call_taker_id) as "CallTakerId"
                     	,trim(o.translation) as "CallTakerName"
                     	,'EMERGENCY_CALL' as "CallSource"
                     	,cc.how_received as "CallSource2"
                     	,cc.occ_date  as "CallReceivedTime"
                     	,NULL as "CallPickupTime"
                     	,NULL as "CallHangupTime"
                     	,cs.clear_time as "ClosedAt"
                     	,cc.time_queued as "DispatchQueueAt"
                     	,trim(cc.case_type) as "InitialIncidentType"{ccRelatedSelect}
                     from
                     	cc_data cc
                     	left outer join cc_summary cs ON cc.rin = cs.complaint_rin
                     	left outer join cleared_by cb on cs.cleared_by = cb.code
                     	left outer join officer_number o on cs.call_taker_id = o.code and cs.call_taker_jurs = o.jurisdiction
                     	left outer join trans t on t.tab_name = 'how_received' and cc.how_received = t.code 
                     where
                     	{ccRelationFilter}
                     	and cs.retro_add = 'N'
                        {ccFilters}
                     	and {ccWindowPredicate}
                     """;

        // The fire/EMS arm uses NULL for AgencyType and DispatchQueueAt and takes clear_time from
        // cl_data itself. It must match the law arm's column count and order for UNION ALL, which
        // is why the link selects are balanced before either arm is built.
        if (!excludeFireAndEms)
        {
            query += $"""

                      union all

                      select -- Fire & EMS 
                      	trim(cl.rin) as "SysId"
                      	,cl.jurisdiction || cl.occ_year || '-' || cl.occ_num as "Number"
                      	,trim(cl.call_type) as "IncidentType"
                         ,concat_ws('-', cl.comp_area_code, cl.comp_telephone) as "CallerNumber"
                         ,concat_ws(' ', cl.comp_first, cl.comp_middle, cl.comp_name) as "CallerName"
                      	,cl.jurisdiction as "Agency"
                      	,NULL as "AgencyType"
                      	,cl.occ_time as IncidentDate
                      	,trim(cb.translation)  as "Disposition"
                      	,case when cl.municipality is null then cl.address
                      		  else cl.address || ', ' || cl.municipality
                      		  end as "Location"
                      	,cl.y_coordinate  as "Latitude"
                      	,cl.x_coordinate  as "Longitude"
                      	,trim(cl.desk_id)  as "CallPosition"
                      	,trim(cl.call_taker_id)  as "CallTakerId"
                      	,trim(o.translation) as "CallTakerName"
                      	,'EMERGENCY_CALL' as "CallSource"
                      	,cl.how_received as "CallSource2"
                      	,cl.occ_time  as "CallReceivedTime"
                      	,NULL as "CallPickupTime"
                      	,NULL as "CallHangupTime"
                      	,cl.clear_time as "ClosedAt"
                      	,NULL as "DispatchQueueAt"
                      	,trim(cl.call_type) as "InitialIncidentType"{clRelatedSelect}
                      from
                      	cl_data cl
                      	left outer join cleared_by cb on cl.cleared_by = cb.code
                      	left outer join officer_number o on cl.call_taker_id = o.code and cl.call_taker_jurs = o.jurisdiction
                      	left outer join trans t on t.tab_name = 'how_received' and cl.how_received = t.code
                      where 
                      	{clRelationFilter}
                         {clFilters}
                      	and {clWindowPredicate}
                      """;
        }

        return query + ";";
    }

    /// <summary>
    /// Cheap COUNT(*) over the same window and source tables/filters as BuildTablesIncidentQuery, used to
    /// preflight a requested backfill before paying for any row materialization.
    /// </summary>
    internal static string BuildTablesBackfillCountQuery(
        string ccRelationFilter,
        string ccFilters,
        string clRelationFilter,
        string clFilters,
        bool excludeFireAndEms,
        string ccWindowPredicate,
        string clWindowPredicate)
    {
        // Sums two scalar subqueries into one Total. The law count joins only cc_summary, which
        // its relation, retro_add and clear_time predicates need. The fire/EMS count needs no join
        // because all its predicates use cl columns. It counts source rows, not distinct SysIds,
        // so the incident cap is checked again per chunk later.
        var query = $"""
                     select
                     (
                         select count(*)
                         from cc_data cc
                         left outer join cc_summary cs on cc.rin = cs.complaint_rin
                         where {ccRelationFilter}
                             and cs.retro_add = 'N'
                             {ccFilters}
                             and {ccWindowPredicate}
                     )
                     """;

        if (!excludeFireAndEms)
        {
            query +=
                $" + ( select count(*) from cl_data cl where {clRelationFilter} {clFilters} and {clWindowPredicate} )";
        }

        return query + " as \"Total\";";
    }

    internal static string BuildTablesNotesQuery(bool excludeFireAndEms)
    {
        // SET LOCAL lasts only until the transaction ends, so the BEGIN/COMMIT pair limits the
        // 150000 ms (150 s) statement_timeout to this query instead of the connection's session.
        // @incidentIds is bound as an array holding one batch of at most MaxIncidentIdsPerQuery
        // ids. Remarks with null text are left out, and IncidentId is trimmed so it can match the
        // trimmed SysId keys.
        var query = """
                    BEGIN;
                    SET LOCAL statement_timeout = '150000';
                    select
                    	cc.rin as "NoteId"
                    	,trim(cc.complaint_rin) as "IncidentId"
                    	,trim(cc.remarks) as "Note"
                    	,cc.desk_id "NoteBy"
                    	,cc.last_update as "NoteAt"
                    from
                    	cc_remarks cc
                    where
                    	cc.complaint_rin = any(@incidentIds)
                    	and cc.remarks is not null
                    """;
        // Fire/EMS remarks come from cl_remarks, keyed by call_rin, with last_update_date as the
        // note time.
        if (!excludeFireAndEms)
        {
            query += """

                     union all -- =========================================================================

                     select -- Fire & EMS 
                     	cl.rin as "NoteId"
                     	,trim(cl.call_rin) as "IncidentId"
                     	,trim(cl.remarks) as "Note"
                     	,cl.desk_id "NoteBy"
                     	,cl.last_update_date as "NoteAt"
                     from
                     	cl_remarks cl
                     where
                     	cl.call_rin = any(@incidentIds)
                     	and cl.remarks is not null
                     """;
        }

        return query + ";\r\nCOMMIT;";
    }

    internal static string BuildTablesUnitsQuery(bool excludeFireAndEms)
    {
        // Unlike the notes query, this one sets no timeout of its own. DispatchedBy joins the
        // officer translation and the dispatcher id with ||, which in PostgreSQL yields NULL when
        // either part is NULL.
        var query = """
                    select
                    	dc.rin as "UnitKey"
                    	,trim(dc.complaint_rin) as "IncidentId"
                    	,trim(dc.unit_id) as "UnitName"
                    	,dc.dispatch_time as "DispatchedAt"
                    	,dc.enroute_time as "EnrouteAt"
                    	,dc.at_scene_time as "ArrivedAt"
                    	,dc.inservice_time as "ClearedAt"
                    	,trim(dc.unit_id) as "PersonnelId"
                    	,trim(o.translation) || ' - ' || trim(dc.dispatcher_id) as "DispatchedBy"
                    from
                    	dc_data dc
                    	left outer join officer_number o on dc.dispatcher_id = o.code and dc.dispatcher_jurs = o.jurisdiction
                    where
                    	dc.complaint_rin = any(@incidentIds)
                    """;

        if (!excludeFireAndEms)
        {
            // Union column names come from the first arm, so this arm's "SysId" alias is still
            // read as IncidentId. Apparatus rows without an app_id are dropped.
            query += """

                     union all -- =========================================================================

                     select
                     	fdp.rin as "UnitKey"
                     	,trim(fdp.call_rin) as "SysId"
                     	,trim(fdp.app_id) as "UnitName"
                     	,fdp.dispatch_time as "DispatchedAt"
                     	,fdp.enroute_time as "EnrouteAt"
                     	,fdp.at_scene_time as "ArrivedAt"
                     	,fdp.inservice_time as "ClearedAt"
                     	,trim(fdp.app_id) as "PersonnelId"
                     	,trim(o.translation) || ' - ' || trim(fdp.dispatcher_id) as "DispatchedBy"
                     from
                     	fdp_data fdp
                     	left outer join officer_number o on fdp.dispatcher_id = o.code and fdp.dispatcher_jurs = o.jurisdiction
                     where
                     	fdp.call_rin = any(@incidentIds)
                     	and fdp.app_id is not null
                     """;
        }

        return query + ";";
    }

    // Runs one poll or one backfill pass and returns either DoPlainUpload's results or a results
    // object marked incomplete. lastRunData holds the previous run's Data, and the stored cursor
    // is read here as a window start only by the views rolling path. Every failure path ends in
    // IncompletePreservingState or FailPreservingCursor so that the earlier cursor is kept.
    public override async Task<ConnectorRunResults> DoWork(IJobExecutionContext context,
        Dictionary<string, object> lastRunData)
    {
        var connectorRunResults = new ConnectorRunResults();

        // Missing keys leave these values unset, and the emptiness check below treats them like
        // blank settings.
        context.MergedJobDataMap.TryGetString("db.host", out var host);
        context.MergedJobDataMap.TryGetString("db.user", out var user);
        context.MergedJobDataMap.TryGetString("db.password", out var password);
        context.MergedJobDataMap.TryGetString("db.database", out var database);

        // This check happens before any connection is opened, and the password appears in the log
        // only as a set/not-set flag.
        if (string.IsNullOrEmpty(host) || string.IsNullOrEmpty(user) || string.IsNullOrEmpty(password) ||
            string.IsNullOrEmpty(database))
        {
            Logger.Error("Incorrect configuration: Host: {host} User: {user}, Database: {database}, Password set: {passwordExists}",
                host, user, database, !string.IsNullOrEmpty(password));
            // Preserve the last good cursor.
            return ConnectorRunResults.IncompletePreservingState(lastRunData);
        }

        Logger.Information("Running Versaterm connector");

        var useViews = false;
        // An absent or empty value leaves useViews false, which selects tables mode.
        var useViewsVariableValue =
            context.MergedJobDataMap["querytype.useviews"]?.ToString();
        if (!string.IsNullOrEmpty(useViewsVariableValue))
        {
            useViews = Utils.ConvertToBool(useViewsVariableValue);
        }

        // Agency filters
        var ccFilters = string.Empty;
        var clFilters = string.Empty;
        // Each comma-separated agency becomes a quoted literal, with embedded single quotes
        // doubled. Example: "PD1, SO" gives " and cc.jurisdiction IN ('PD1','SO')", and the same
        // list is used for cl.jurisdiction. Both strings begin with "and" so they can be appended
        // to a WHERE that already has a condition.
        context.MergedJobDataMap.TryGetString("agencytype.in", out var agencyTypeIn);
        if (agencyTypeIn != null)
        {
            var agencyTypeInCsv = string.Join(",",
                agencyTypeIn.Split(',').Select(x => "'" + x.Trim().Replace("'", "''") + "'"));
            ccFilters += " and cc.jurisdiction IN (" + agencyTypeInCsv + ")";
            clFilters = " and cl.jurisdiction IN (" + agencyTypeInCsv + ")";
        }

        // cc_data relation value filters
        context.MergedJobDataMap.TryGetString("cc_relation_values", out var cc_relation_values);
        string ccRelationFilter;
        // coalesce turns a SQL NULL relation into the text 'null', so the token null in the
        // setting matches incidents without a relation. Example: "null, +, M" gives
        // coalesce(cs.cc_relation,'null') in ('null', '+', 'M'), and the null token is matched
        // regardless of case. A blank setting uses the defaults null and +.
        if (string.IsNullOrWhiteSpace(cc_relation_values))
        {
            ccRelationFilter = "coalesce(cs.cc_relation,'null') in ('null', '+')";
        }
        else
        {
            var ccRelationList = cc_relation_values.Split(',').Select(x =>
                x.Trim().ToLower() == "null" ? "'null'" : "'" + x.Trim().Replace("'", "''") + "'");
            ccRelationFilter = "coalesce(cs.cc_relation,'null') in (" + string.Join(", ", ccRelationList) + ")";
        }

        // cl_data relation value filters
        context.MergedJobDataMap.TryGetString("cl_relation_values", out var cl_relation_values);
        string clRelationFilter;
        // The fire/EMS filter follows the same rules but reads cl_relation directly from cl_data
        // instead of a summary table.
        if (string.IsNullOrWhiteSpace(cl_relation_values))
        {
            clRelationFilter = "coalesce(cl.cl_relation,'null') in ('null', '+')";
        }
        else
        {
            var clRelationList = cl_relation_values.Split(',').Select(x =>
                x.Trim().ToLower() == "null" ? "'null'" : "'" + x.Trim().Replace("'", "''") + "'");
            clRelationFilter = "coalesce(cl.cl_relation,'null') in (" + string.Join(", ", clRelationList) + ")";
        }

        // Set by either fixed-range branch. It decides whether an enrichment failure aborts before
        // upload and whether the cursor is restored at the end.
        var backfillMode = false;
        // A note/responder failure (most commonly Postgres statement_timeout) would upload incidents with
        // empty notes/units, which are then de-duplicated away on later runs.
        var notesQueryFailed = false;
        var unitsQueryFailed = false;
        // Shared accumulator keyed by SysId. Every branch fills it, and the notes and units stages
        // look incidents up in it to attach their rows.
        var incidentRecords = new Dictionary<string, CADIncidentRecord>();
        // Opened before the try so that the finally disposes it, when it is non-null, on every
        // return path below.
        var connection = PostgreSQLUtils.OpenPostgreSQLConnection(Logger, context);

        try
        {
            if (useViews)
            {
                // ************************************
                // Query data using the QOL views
                // ************************************
                Logger.Information("Running Versaterm connector using views...");

                // Linked incidents are only resolved by the tables-mode SQL, so in views mode the
                // setting just triggers this warning.
                if (QuartzUtils.IsConnectorParameterTrue(context, "relate_linked_incidents"))
                {
                    Logger.Warning(
                        "relate_linked_incidents is a tables-mode setting and has no effect in views mode; add a RelatedSysId column to the sollevia_calls view instead.");
                }

                // sollevia_calls destinations deployed before RelatedSysId/DispatchQueueAt fail every batch upload
                // with Postgres 42703 (undefined column). Probe the view's columns once per run - cached nowhere
                // so a column change after view republish is picked up by the next run - and select NULL for any
                // optional column the view doesn't have yet.
                var availableSolleviaCallsColumns = new HashSet<string>();
                var solleviaCallsColumnInspectionFailed = false;
                try
                {
                    // The probe is limited to schemas on the current search_path, the same ones an
                    // unqualified sollevia_calls resolves against.
                    var columnRows = await connection.QueryAsync<string>(
                        """
                        SELECT column_name
                        FROM information_schema.columns
                        WHERE table_schema = ANY(current_schemas(false))
                            AND table_name = 'sollevia_calls'
                            AND column_name IN ('RelatedSysId', 'DispatchQueueAt', 'AdditionalContext', 'LocationName', 'Apartment', 'Priority', 'AdditionalIncidentFieldsJson');
                        """);
                    // Column names are compared case-sensitively here, matching the quoted
                    // mixed-case identifiers in the IN list.
                    availableSolleviaCallsColumns = columnRows.ToHashSet();
                }
                catch (Exception ex)
                {
                    // The set stays empty, so every optional column falls back to NULL. The
                    // missing-columns warning below is skipped because an empty probe result says
                    // nothing about the view.
                    solleviaCallsColumnInspectionFailed = true;
                    Logger.Warning(ex,
                        "Could not inspect sollevia_calls columns; continuing with NULL fallback for optional view fields.");
                }

                if (!solleviaCallsColumnInspectionFailed)
                {
                    var missingOptionalColumns = GetMissingSolleviaCallsOptionalColumns(availableSolleviaCallsColumns);
                    if (missingOptionalColumns.Length != 0)
                    {
                        Logger.Warning(
                            "sollevia_calls is missing optional columns {MissingColumns}; continuing with NULL fallback(s). Update the Versaterm SQL view to populate those fields.",
                            string.Join(", ", missingOptionalColumns));
                    }
                }

                // Built once per run and spliced into every sollevia_calls query below, rolling or
                // backfill.
                var optionalFieldSelections =
                    BuildSolleviaCallsOptionalFieldSelections(availableSolleviaCallsColumns);

                // Fixed-range backfill: query sollevia_calls once per split interval over the whole range,
                // ignoring the rolling cursor window.
                if (QuartzUtils.IsConnectorParameterTrue(context, "query.time_fixed"))
                {
                    backfillMode = true;
                    var parsedRange = ParseBackfillRange(
                        QuartzUtils.TrimmedParam(context, "query.time_begin"),
                        QuartzUtils.TrimmedParam(context, "query.time_end"),
                        Logger);
                    // An unusable range ends the run as incomplete without running any query.
                    if (parsedRange == null)
                    {
                        FailPreservingCursor();
                        return connectorRunResults;
                    }
                    var (beginTime, endTime) = parsedRange.Value;

                    var timeSplit = ResolveSplitDuration(QuartzUtils.TrimmedParam(context, "query.time_split"));
                    var projectedChunks = ProjectedChunkCount(beginTime, endTime, timeSplit);
                    // Checked before splitting, so an oversized range is rejected without building
                    // the chunk list. Example: a 30-day range at the 1-hour default projects 720
                    // chunks and passes, while 50 days projects 1200 and fails.
                    if (projectedChunks > MaxBackfillChunks)
                    {
                        Logger.Error(
                            "Backfill range is too large: {Count} chunk(s) of {Split} exceeds the {Max} limit. Narrow query.time_begin/query.time_end or increase query.time_split, then re-run.",
                            projectedChunks, timeSplit, MaxBackfillChunks);
                        FailPreservingCursor();
                        return connectorRunResults;
                    }

                    var chunks = Utils.SplitTimeInterval(beginTime, endTime, timeSplit);
                    Logger.Information(
                        "Versaterm views-mode backfill: querying {Begin} to {End} in {Count} chunk(s) of <= {Split}",
                        chunks.First().Item1, chunks.Last().Item2, chunks.Count, timeSplit);

                    try
                    {
                        foreach (var (chunkBegin, chunkEnd) in chunks)
                        {
                            // Chunk bounds are rendered as wall-clock text through .DateTime and
                            // compared with an inclusive BETWEEN on ClosedAt.
                            var beginString = chunkBegin.DateTime.ToString("yyyy-MM-dd HH:mm:ss.ffffff",
                                CultureInfo.InvariantCulture);
                            var endString =
                                chunkEnd.DateTime.ToString("yyyy-MM-dd HH:mm:ss.ffffff", CultureInfo.InvariantCulture);

                            var cadIncidentQuery = $"""
                                                    SELECT
                                                        sysid AS "SysId",
                                                        "Number",
                                                        "IncidentType",
                                                        "CallerNumber",
                                                        "CallerName",
                                                        "Agency",
                                                        "AgencyType",
                                                        incidentdate AS "IncidentDate",
                                                        "Disposition",
                                                        "Location",
                                                        "Latitude",
                                                        "Longitude",
                                                        "CallPosition",
                                                        "CallTakerId",
                                                        "CallTakerName",
                                                        "CallSource2" AS "CallSource",
                                                        "CallReceivedTime",
                                                        "CallPickupTime",
                                                        "CallHangupTime",
                                                        "ClosedAt",
                                                        {optionalFieldSelections["RelatedSysId"]},
                                                        {optionalFieldSelections["DispatchQueueAt"]},
                                                        {optionalFieldSelections["AdditionalContext"]},
                                                        {optionalFieldSelections["LocationName"]},
                                                        {optionalFieldSelections["Apartment"]},
                                                        {optionalFieldSelections["Priority"]},
                                                        {optionalFieldSelections["AdditionalIncidentFieldsJson"]}
                                                    FROM
                                                        sollevia_calls
                                                    WHERE
                                                        "ClosedAt" IS NOT NULL
                                                        AND "ClosedAt" BETWEEN '{beginString}' AND '{endString}'
                                                    ORDER BY
                                                        "ClosedAt";
                                                    """;

                            var backfillRecords = await connection.QueryAsync<CADIncidentRecord>(cadIncidentQuery);
                            foreach (var record in backfillRecords)
                            {
                                // TryAdd keeps the first copy of each SysId across chunks, and
                                // only newly added records are hydrated, so a duplicate row from a
                                // later chunk is neither stored nor parsed.
                                if (!string.IsNullOrEmpty(record.SysId) && incidentRecords.TryAdd(record.SysId, record))
                                {
                                    HydrateAdditionalIncidentFields(record, Logger);
                                }
                            }

                            // Checked after each chunk, so the run stops right after the chunk
                            // that crosses the cap and nothing is uploaded.
                            if (incidentRecords.Count > MaxBackfillIncidents)
                            {
                                Logger.Error(
                                    "Backfill exceeded the {Max}-incident single-run limit. Narrow query.time_begin/query.time_end and re-run.",
                                    MaxBackfillIncidents);
                                FailPreservingCursor();
                                return connectorRunResults;
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // Any query failure aborts the whole backfill instead of uploading part of
                        // the range.
                        Logger.Error(e, "Error executing sollevia_calls backfill query");
                        FailPreservingCursor();
                        return connectorRunResults;
                    }
                }
                else
                {
                    // Views are non-incremental: re-parse everything since the last cursor and dedupe downstream.
                    // A stale or missing cursor would otherwise force a long scan, so the cursor is treated as a
                    // checkpoint and the actual query window is capped at views.max_lookback_hours.
                    context.MergedJobDataMap.TryGetString("views.fallback_lookback_minutes", out var fallbackLookbackRaw);
                    // ResolvePositiveIntSetting reports through its out flag whether the raw text
                    // was rejected. The fallback warning waits until it is known that the fallback
                    // was used, while the max-lookback warning is logged at once because that cap
                    // applies on every run.
                    var fallbackLookbackMinutes = StaleCursorLookback.ResolvePositiveIntSetting(
                        fallbackLookbackRaw, DefaultViewsFallbackLookbackMinutes, out var fallbackLookbackInvalid);
                    var fallbackLookback = TimeSpan.FromMinutes(fallbackLookbackMinutes);
                    context.MergedJobDataMap.TryGetString("views.max_lookback_hours", out var maxLookbackRaw);
                    var maxLookbackHours = StaleCursorLookback.ResolvePositiveIntSetting(
                        maxLookbackRaw, DefaultViewsMaxLookbackHours, out var maxLookbackInvalid);
                    var maxLookback = TimeSpan.FromHours(maxLookbackHours);
                    if (maxLookbackInvalid)
                    {
                        Logger.Warning(
                            "Invalid views.max_lookback_hours {Raw}; using default {Default}",
                            maxLookbackRaw, DefaultViewsMaxLookbackHours);
                    }

                    var now = DateTime.Now;
                    // ResolveWindowStart picks the query start from the stored cursor or the
                    // fallback, bounded by maxLookback, and reports which source it used for the
                    // log line and the warnings below.
                    var (begin, source, rawCursor) =
                        StaleCursorLookback.ResolveWindowStart(lastRunData, now, fallbackLookback, maxLookback);
                    StaleCursorLookback.LogWindowStart(Logger, source, rawCursor, now, maxLookbackHours);
                    if (source == StaleCursorLookback.WindowStartSource.Fallback)
                    {
                        if (fallbackLookbackInvalid)
                        {
                            Logger.Warning(
                                "Invalid views.fallback_lookback_minutes {Raw}; using default {Default}",
                                fallbackLookbackRaw, DefaultViewsFallbackLookbackMinutes);
                        }

                        // This only logs; the window start has already been computed with
                        // maxLookback passed in.
                        if (fallbackLookback > maxLookback)
                        {
                            Logger.Warning(
                                "views.fallback_lookback_minutes {Minutes} exceeds the {Cap}h maximum; clamping to {Cap}h",
                                fallbackLookbackMinutes, maxLookbackHours);
                        }
                    }

                    // The window has a start but no end, so everything closed at or after begin is
                    // read again on each run until the cursor moves.
                    var query1Begin = begin.ToString("yyyy-MM-dd HH:mm:ss.ffffff", CultureInfo.InvariantCulture);

                    try
                    {
                        var cadIncidentQuery = $"""
                                                SELECT
                                                    sysid AS "SysId",
                                                    "Number",
                                                    "IncidentType",
                                                    "CallerNumber",
                                                    "CallerName",
                                                    "Agency",
                                                    "AgencyType",
                                                    incidentdate AS "IncidentDate",
                                                    "Disposition",
                                                    "Location",
                                                    "Latitude",
                                                    "Longitude",
                                                    "CallPosition",
                                                    "CallTakerId",
                                                    "CallTakerName",
                                                    "CallSource2" AS "CallSource",
                                                    "CallReceivedTime",
                                                    "CallPickupTime",
                                                    "CallHangupTime",
                                                    "ClosedAt",
                                                    {optionalFieldSelections["RelatedSysId"]},
                                                    {optionalFieldSelections["DispatchQueueAt"]},
                                                    {optionalFieldSelections["AdditionalContext"]},
                                                    {optionalFieldSelections["LocationName"]},
                                                    {optionalFieldSelections["Apartment"]},
                                                    {optionalFieldSelections["Priority"]},
                                                    {optionalFieldSelections["AdditionalIncidentFieldsJson"]}
                                                FROM
                                                    sollevia_calls
                                                WHERE
                                                    "ClosedAt" IS NOT NULL
                                                    AND "ClosedAt" >= '{query1Begin}'
                                                ORDER BY
                                                    "ClosedAt";
                                                """;

                        Logger.Verbose("Executing sollevia_calls query: {query}", cadIncidentQuery);
                        var cadIncidentRecords = await connection.QueryAsync<CADIncidentRecord>(cadIncidentQuery);
                        // Grouping keeps the first row for each SysId, and rows with an empty
                        // SysId are dropped.
                        incidentRecords = cadIncidentRecords
                            .Where(record => !string.IsNullOrEmpty(record.SysId))
                            .GroupBy(record => record.SysId!)
                            .ToDictionary(group => group.Key, group => group.First());
                        // Hydration runs once per kept record, after duplicates have been dropped.
                        foreach (var cadIncidentRecord in incidentRecords.Values)
                        {
                            HydrateAdditionalIncidentFields(cadIncidentRecord, Logger);
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.Error(e, "Error executing sollevia_calls query");
                        // A failed incident query returns at once, before notes or units are
                        // tried, and keeps the previous run's state.
                        return ConnectorRunResults.IncompletePreservingState(lastRunData);
                    }
                }

                // SysIds become quoted SQL literals, with single quotes doubled, for the IN lists
                // below; an empty dictionary skips both enrichment queries.
                var sysIds = incidentRecords.Keys.Select(x => "'" + x.Replace("'", "''") + "'").ToList();

                if (sysIds.Any())
                {
                    try
                    {
                        var cadIncidentRespondersQuery = $"""
                                                          SELECT
                                                              sysid AS "IncidentId",
                                                              "PersonnelId",
                                                              "UnitName",
                                                              "DispatcherId" AS "DispatchedBy",
                                                              "DispatchedAt",
                                                              "EnrouteAt",
                                                              "ArrivedAt",
                                                              "ClearedAt"
                                                          FROM
                                                              sollevia_units
                                                          WHERE
                                                              sysid IN({string.Join(",", sysIds)})
                                                          """;

                        Logger.Verbose("Executing sollevia_units query: {cadIncidentRespondersQuery}",
                            cadIncidentRespondersQuery);
                        // The buffered Query runs synchronously. A returned sysid that is not a
                        // dictionary key makes the indexer throw, and the catch turns that into
                        // unitsQueryFailed. Unlike tables mode, the notes query is still tried
                        // after a units failure.
                        var cadIncidentResponders =
                            connection.Query<CADIncidentResponder>(cadIncidentRespondersQuery, buffered: true);
                        foreach (var record in cadIncidentResponders)
                        {
                            incidentRecords[record.IncidentId].Responders.Add(record);
                        }
                    }
                    catch (Exception e)
                    {
                        unitsQueryFailed = true;
                        Logger.Error("Error executing sollevia_units query: {e}", e);
                    }

                    try
                    {
                        // NoteId and NoteBy are cast to varchar in the query, so both arrive as
                        // text whatever their types in the view.
                        var cadIncidentRecordNotesQuery = $"""
                                                           SELECT
                                                               "NoteId"::varchar AS "NoteId",
                                                               sysid AS "IncidentId",
                                                               "Note",
                                                               "NoteBy"::varchar AS "NoteBy",
                                                               "NoteAt"
                                                           FROM
                                                               sollevia_remarks
                                                           WHERE
                                                               sysid IN({string.Join(",", sysIds)})
                                                           """;

                        Logger.Verbose("Executing sollevia_remarks query: {cadIncidentRecordNotesQuery}",
                            cadIncidentRecordNotesQuery);
                        var cadIncidentRecordNotes =
                            connection.Query<CADIncidentRecordNote>(cadIncidentRecordNotesQuery, buffered: true);

                        foreach (var record in cadIncidentRecordNotes)
                        {
                            incidentRecords[record.IncidentId].Notes.Add(record);
                        }
                    }
                    catch (Exception e)
                    {
                        notesQueryFailed = true;
                        Logger.Error("Error executing sollevia_remarks query: {e}", e);
                    }
                }
            }
            else
            {
                // *********************************
                // Query data from CAD tables (PDs)
                // *********************************
                Logger.Information("Running Versaterm connector using tables...");

                // With fire/EMS excluded, every query below drops its cl arm and the cl link
                // select is not built.
                var excludeFireAndEms = QuartzUtils.IsConnectorParameterTrue(context, "tables_exclude_fire_ems");
                var linkQueries = QuartzUtils.IsConnectorParameterTrue(context, "relate_linked_incidents");
                var ccRelatedSelect = string.Empty;
                var clRelatedSelect = string.Empty;
                if (linkQueries)
                {
                    var availableLinkColumns = new HashSet<string>();
                    try
                    {
                        // The probe returns "table.column" strings for the four rin columns. It
                        // covers tables, views, materialized views, foreign and partitioned tables
                        // on the search path, and lists only those the current user can SELECT
                        // from. The Build*LinkedIncidentSelect helpers then decide from this set.
                        var columnRows = await connection.QueryAsync<string>(
                            """
                            SELECT cls.relname || '.' || att.attname
                            FROM pg_catalog.pg_class cls
                            JOIN pg_catalog.pg_attribute att ON att.attrelid = cls.oid AND att.attnum > 0 AND NOT att.attisdropped
                            WHERE cls.relkind IN ('r', 'v', 'm', 'f', 'p')
                                AND pg_catalog.pg_table_is_visible(cls.oid)
                                AND ((cls.relname = 'cc_to_cc' AND att.attname IN ('complaint_rin1', 'complaint_rin2'))
                                  OR (cls.relname = 'cl_to_cl' AND att.attname IN ('call_rin1', 'call_rin2')))
                                AND has_table_privilege(cls.oid, 'SELECT');
                            """);
                        availableLinkColumns = columnRows.ToHashSet();
                    }
                    catch (Exception ex)
                    {
                        Logger.Warning(ex, "Could not inspect cc_to_cc/cl_to_cl; continuing without linked incidents.");
                    }

                    // After a failed probe the set is empty, so both selects come back empty and
                    // each enabled table gets its warning.
                    ccRelatedSelect = BuildCcLinkedIncidentSelect(availableLinkColumns);
                    if (ccRelatedSelect.Length == 0)
                    {
                        Logger.Warning(
                            "relate_linked_incidents is on but cc_to_cc is not readable; law incidents will have no RelatedSysId. Grant SELECT on cc_to_cc to the DataAgent database user.");
                    }

                    clRelatedSelect = BuildClLinkedIncidentSelect(availableLinkColumns,
                        excludeFireAndEms);
                    // No cl warning when fire/EMS is excluded, because the cl arm is then absent
                    // by design.
                    if (clRelatedSelect.Length == 0 && !excludeFireAndEms)
                    {
                        Logger.Warning(
                            "relate_linked_incidents is on but cl_to_cl is not readable; fire/EMS incidents will have no RelatedSysId. Grant SELECT on cl_to_cl to the DataAgent database user.");
                    }
                }

                // Fixed-range backfill: one join query per split interval over the whole range, ignoring the
                // rolling 30-minute clear_time window this connector normally uses.
                if (QuartzUtils.IsConnectorParameterTrue(context, "query.time_fixed"))
                {
                    // Same range parsing, split resolution and chunk cap as the views backfill;
                    // tables mode adds a row-count preflight before any incident query.
                    backfillMode = true;
                    var parsedRange = ParseBackfillRange(
                        QuartzUtils.TrimmedParam(context, "query.time_begin"),
                        QuartzUtils.TrimmedParam(context, "query.time_end"),
                        Logger);
                    if (parsedRange == null)
                    {
                        FailPreservingCursor();
                        return connectorRunResults;
                    }
                    var (beginTime, endTime) = parsedRange.Value;

                    var timeSplit = ResolveSplitDuration(QuartzUtils.TrimmedParam(context, "query.time_split"));
                    var projectedChunks = ProjectedChunkCount(beginTime, endTime, timeSplit);
                    if (projectedChunks > MaxBackfillChunks)
                    {
                        Logger.Error(
                            "Backfill range is too large: {Count} chunk(s) of {Split} exceeds the {Max} limit. Narrow query.time_begin/query.time_end or increase query.time_split, then re-run.",
                            projectedChunks, timeSplit, MaxBackfillChunks);
                        FailPreservingCursor();
                        return connectorRunResults;
                    }

                    var chunks = Utils.SplitTimeInterval(beginTime, endTime, timeSplit);
                    Logger.Information(
                        "Versaterm tables-mode backfill: querying {Begin} to {End} in {Count} chunk(s) of <= {Split} (agent host TZ {TimeZone}); fire and EMS records {FireEmsState}",
                        chunks.First().Item1,
                        chunks.Last().Item2,
                        chunks.Count,
                        timeSplit,
                        TimeZoneInfo.Local.Id,
                        excludeFireAndEms ? "excluded" : "included"
                    );

                    // Preflight an estimated total before materializing anything.
                    try
                    {
                        // The count runs once over the whole begin..end range, not per chunk, with
                        // the same filters and clear_time columns as the incident query. A failure
                        // here aborts the backfill.
                        var countQuery = BuildTablesBackfillCountQuery(ccRelationFilter, ccFilters,
                            clRelationFilter, clFilters, excludeFireAndEms,
                            BuildTablesWindowPredicate("cs.clear_time", beginTime, endTime),
                            BuildTablesWindowPredicate("cl.clear_time", beginTime, endTime));
                        Logger.Verbose("Executing backfill preflight count query: {countQuery}", countQuery);
                        var estimatedTotal =
                            await connection.ExecuteScalarAsync<long>(countQuery);
                        Logger.Information("Backfill preflight: approximately {Estimate} source row(s) in range",
                            estimatedTotal);
                        // Example: 12000 counted rows exceed the 10000 cap and stop the run before
                        // any incident query runs.
                        if (estimatedTotal > MaxTablesBackfillIncidents)
                        {
                            Logger.Error(
                                "Backfill preflight estimates {Estimate} source row(s) in range, above the {Max}-incident per-run cap. Narrow query.time_begin/query.time_end (one day per pass is the supported size) and re-run.",
                                estimatedTotal, MaxTablesBackfillIncidents);
                            FailPreservingCursor();
                            return connectorRunResults;
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.Error(e, "Error executing backfill preflight count query");
                        FailPreservingCursor();
                        return connectorRunResults;
                    }

                    try
                    {
                        foreach (var (chunkBegin, chunkEnd) in chunks)
                        {
                            // Only the two window predicates change from chunk to chunk; the
                            // relation, agency and link fragments stay the same.
                            var query = BuildTablesIncidentQuery(
                                ccRelationFilter,
                                ccFilters,
                                clRelationFilter,
                                clFilters,
                                excludeFireAndEms,
                                BuildTablesWindowPredicate("cs.clear_time", chunkBegin, chunkEnd),
                                BuildTablesWindowPredicate("cl.clear_time", chunkBegin, chunkEnd),
                                ccRelatedSelect,
                                clRelatedSelect);

                            Logger.Verbose("Executing cc_data backfill query: {query}", query);
                            var backfillResults = await connection.QueryAsync<CADIncidentRecord>(query);
                            var added = 0;
                            foreach (var record in backfillResults)
                            {
                                // Records with an empty SysId are skipped, and a SysId already
                                // held from an earlier chunk is not replaced; added counts only
                                // new keys.
                                if (!string.IsNullOrEmpty(record.SysId) && incidentRecords.TryAdd(record.SysId, record))
                                {
                                    added++;
                                }
                            }

                            Logger.Information(
                                "Backfill chunk {Begin} to {End}: {Added} new incident(s), {Total} total so far",
                                chunkBegin, chunkEnd, added, incidentRecords.Count);

                            // The preflight counts source rows before joins, so distinct incidents
                            // are checked again here after each chunk.
                            if (incidentRecords.Count > MaxTablesBackfillIncidents)
                            {
                                Logger.Error(
                                    "Backfill passed preflight but reached {Count} incident(s), above the {Max}-incident per-run cap. Narrow query.time_begin/query.time_end and re-run.",
                                    incidentRecords.Count, MaxTablesBackfillIncidents);
                                FailPreservingCursor();
                                return connectorRunResults;
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.Error(e, "Error executing cc_data backfill query");
                        FailPreservingCursor();
                        return connectorRunResults;
                    }
                }
                else
                {
                    try
                    {
                        // The window is relative to the database's current_timestamp, 30 minutes
                        // back with no upper bound, and does not read the stored cursor. Each poll
                        // re-reads anything cleared in that span.
                        var query = BuildTablesIncidentQuery(
                            ccRelationFilter,
                            ccFilters,
                            clRelationFilter,
                            clFilters,
                            excludeFireAndEms,
                            "cs.clear_time >= current_timestamp - interval '30 minutes'",
                            "cl.clear_time >= current_timestamp - interval '30 minutes'",
                            ccRelatedSelect,
                            clRelatedSelect);

                        Logger.Verbose("Executing cc_data query: {query}", query);
                        var cadIncidentRecords = await connection.QueryAsync<CADIncidentRecord>(query);
                        // Grouping keeps the first row for each SysId, and rows with an empty
                        // SysId are dropped.
                        incidentRecords = cadIncidentRecords
                            .Where(record => !string.IsNullOrEmpty(record.SysId))
                            .GroupBy(record => record.SysId!)
                            .ToDictionary(group => group.Key, group => group.First());
                    }
                    catch (Exception e)
                    {
                        Logger.Error("Error executing calls query: {e}", e);
                        // Returns at once, keeping the previous run's state; no notes or units are
                        // fetched.
                        return ConnectorRunResults.IncompletePreservingState(lastRunData);
                    }
                }

                // Logged only when at least one arm had a link select.
                if (ccRelatedSelect.Length > 0 || clRelatedSelect.Length > 0)
                {
                    var linked = incidentRecords.Values.Count(record => !string.IsNullOrEmpty(record.RelatedSysId));
                    Logger.Information("Linked incidents: {Linked} of {Total} incident(s) have a RelatedSysId",
                        linked, incidentRecords.Count);
                }

                // Fetch notes/units in batches of incident ids.
                if (incidentRecords.Any())
                {
                    try
                    {
                        var unmatchedNotes = 0;
                        string? firstUnmatchedNoteIncidentId = null;
                        // Chunk splits the keys into arrays of at most 2000. Example: 4500
                        // incidents give batches of 2000, 2000 and 500.
                        var batches = incidentRecords.Keys.Chunk(MaxIncidentIdsPerQuery).ToArray();

                        var cadNotesQuery = BuildTablesNotesQuery(excludeFireAndEms);
                        Logger.Verbose("Executing notes query: {cadNotesQuery}", cadNotesQuery);
                        for (var batchIndex = 0; batchIndex < batches.Length; batchIndex++)
                        {
                            try
                            {
                                var cadIncidentNotes =
                                    await connection.QueryAsync<CADIncidentRecordNote>(cadNotesQuery, new { incidentIds = batches[batchIndex] });
                                foreach (var record in cadIncidentNotes)
                                {
                                    // Rows with a null id are skipped silently. Ids outside the
                                    // dictionary are counted, and only the first one is kept for a
                                    // single warning after the loop.
                                    if (record.IncidentId == null)
                                    {
                                        continue;
                                    }

                                    if (!incidentRecords.TryGetValue(record.IncidentId, out var incidentRecord))
                                    {
                                        unmatchedNotes++;
                                        firstUnmatchedNoteIncidentId ??= record.IncidentId;
                                        continue;
                                    }

                                    incidentRecord.Notes.Add(record);
                                }
                            }
                            catch (Exception e)
                            {
                                // break leaves notes from earlier batches attached, but
                                // notesQueryFailed still skips the units stage and, in a backfill,
                                // aborts the upload. In rolling mode the run goes on to upload.
                                notesQueryFailed = true;
                                Logger.Error(e,
                                    "Error executing remarks query on batch {Batch} of {Total}; stopping notes and skipping units for this run",
                                    batchIndex + 1, batches.Length);
                                break;
                            }
                        }

                        if (unmatchedNotes > 0)
                        {
                            Logger.Warning(
                                "Skipped {Count} note(s) whose incident id was not in this run's result set (first: {IncidentId})",
                                unmatchedNotes, firstUnmatchedNoteIncidentId);
                        }

                        // The batch summary is logged only when batching actually happened and
                        // every batch succeeded.
                        if (batches.Length > 1 && !notesQueryFailed)
                        {
                            Logger.Information("Fetched notes in {Count} batch(es) of <= {Size} incident id(s)",
                                batches.Length, MaxIncidentIdsPerQuery);
                        }
                    }
                    catch (Exception e)
                    {
                        // Catches failures outside the per-batch try and marks notes as failed the
                        // same way.
                        notesQueryFailed = true;
                        Logger.Error("Error executing remarks query: {e}", e);
                    }

                    // Skipped outright when notes failed - units come from a separate table and would
                    // otherwise succeed, uploading incidents with responders but without notes.
                    if (notesQueryFailed)
                    {
                        Logger.Warning(
                            "Skipping the units query because the notes query failed; responders will be missing from this run");
                    }
                    else
                    {
                        try
                        {
                            if (incidentRecords.Any())
                            {
                                var unmatchedNotes = 0;
                                string? firstUnmatchedNoteIncidentId = null;

                                // Units use the same batch size as notes. Unlike notes, a failing
                                // units batch ends the whole stage through the outer catch,
                                // leaving responders from earlier batches attached.
                                var batches = incidentRecords.Keys.Chunk(MaxIncidentIdsPerQuery).ToArray();
                                var cadUnitsQuery = BuildTablesUnitsQuery(excludeFireAndEms);
                                Logger.Verbose("Executing units query: {cadUnitsQuery}", cadUnitsQuery);
                                foreach (var batch in batches)
                                {
                                    var cadUnits =
                                        await connection.QueryAsync<CADIncidentResponder>(cadUnitsQuery, new { incidentIds = batch });
                                    foreach (var record in cadUnits)
                                    {
                                        if (record.IncidentId == null)
                                        {
                                            continue;
                                        }

                                        if (!incidentRecords.TryGetValue(record.IncidentId, out var incidentRecord))
                                        {
                                            unmatchedNotes++;
                                            firstUnmatchedNoteIncidentId ??= record.IncidentId;
                                            continue;
                                        }

                                        incidentRecord.Responders.Add(record);
                                    }
                                }

                                // The counter here tallies responder rows whose incident id is not
                                // in the dictionary.
                                if (unmatchedNotes > 0)
                                {
                                    Logger.Warning(
                                        "Skipped {Count} responder(s) whose incident id was not in this run's result set (first: {IncidentId})",
                                        unmatchedNotes, firstUnmatchedNoteIncidentId);
                                }

                                if (batches.Length > 1)
                                {
                                    Logger.Information(
                                        "Fetched units in {Count} batch(es) of <= {Size} incident id(s)",
                                        batches.Length, MaxIncidentIdsPerQuery);
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            // In rolling mode a units failure is only logged, and the incidents
                            // are still uploaded.
                            unitsQueryFailed = true;
                            Logger.Error("Error executing units query: {e}", e);
                        }
                    }
                }
            }

            // Only backfills abort on an enrichment failure; rolling runs continue to
            // DoPlainUpload with whatever notes and responders were attached.
            if (backfillMode && (notesQueryFailed || unitsQueryFailed))
            {
                Logger.Error(
                    "Backfill aborted before upload: the {FailedStage} query failed, so {Count} incident(s) would have been delivered without their notes and/or responders and then permanently de-duplicated. Nothing was uploaded — resolve the failure and re-run the same range.",
                    DescribeFailedEnrichment(notesQueryFailed, unitsQueryFailed), incidentRecords.Count);
                FailPreservingCursor();
                return connectorRunResults;
            }

            // In rolling mode these results, including any cursor DoPlainUpload sets, are returned
            // unchanged.
            var results = await DoPlainUpload(incidentRecords.Values, lastRunData);
            if (backfillMode)
            {
                // Overrides the cursor in the upload results so that the backfill range does not
                // become the rolling position.
                RestoreCursorAfterBackfill(results, lastRunData);
                Logger.Information(
                    "Backfill pass complete: {Count} incident(s) processed with {NoteCount} note(s) and {ResponderCount} responder(s) attached (already-seen incidents are de-duplicated on upload). Disable query.time_fixed to resume rolling polling.",
                    incidentRecords.Count,
                    incidentRecords.Values.Sum(i => i.Notes.Count),
                    incidentRecords.Values.Sum(i => i.Responders.Count));
            }

            return results;
        }
        finally
        {
            // Runs on every return inside the try, including the early backfill failures.
            if (connection != null)
            {
                await connection.DisposeAsync();
            }
        }

        // Shared by the backfill failure paths. It copies a DateTime cursor from lastRunData into
        // connectorRunResults and marks the run incomplete. Every caller returns that same object
        // right after calling it.
        void FailPreservingCursor()
        {
            if (lastRunData.TryGetValue(LastClosedTimeQueried, out var preservedCursor)
                && preservedCursor is DateTime preservedCursorDateTime)
            {
                connectorRunResults.Data[LastClosedTimeQueried] = preservedCursorDateTime;
            }
            connectorRunResults.RunIncomplete = true;
        }
    }

    // Deserializes AdditionalIncidentFieldsJson into the AdditionalIncidentFields dictionary (null when empty).
    // The raw JSON property is always cleared.
    internal static void HydrateAdditionalIncidentFields(CADIncidentRecord incident, ILogger? logger = null)
    {
        // The raw property is cleared before parsing, so it ends up null on every path, including
        // the parse-error path.
        var rawJson = incident.AdditionalIncidentFieldsJson;
        incident.AdditionalIncidentFieldsJson = null;

        // Blank text or an empty object leaves AdditionalIncidentFields as it was.
        if (string.IsNullOrWhiteSpace(rawJson) || rawJson.Trim() == "{}")
        {
            return;
        }

        try
        {
            // Expects a flat object of string values. A number, nested object or array makes
            // Deserialize throw JsonException, which is caught below, and the JSON literal null
            // yields null.
            var parsed = JsonSerializer.Deserialize<Dictionary<string, string>>(rawJson);
            if (parsed == null)
            {
                return;
            }

            // Keys must match the token regex, blank values are dropped, and keys differing only
            // in case collapse to the first one in enumeration order, with its value trimmed.
            // Example: {"Beat":" 12 ","beat":"9","1x":"a","Zone":""} gives {Beat: "12"}. The
            // result also looks keys up case-insensitively.
            var additionalFields = parsed
                .Where(pair => AdditionalFieldTokenRegex.IsMatch(pair.Key))
                .Where(pair => !string.IsNullOrWhiteSpace(pair.Value))
                .GroupBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(
                    group => group.First().Key,
                    group => group.First().Value.Trim(),
                    StringComparer.OrdinalIgnoreCase);

            // A set that filters down to nothing is stored as null, not an empty dictionary.
            incident.AdditionalIncidentFields = additionalFields.Count == 0 ? null : additionalFields;
        }
        catch (JsonException ex)
        {
            // The record keeps whatever AdditionalIncidentFields it already had, and the run goes
            // on.
            logger?.Warning(ex, "Could not parse additional incident fields JSON for incident {SysId}", incident.SysId);
        }
    }
}
