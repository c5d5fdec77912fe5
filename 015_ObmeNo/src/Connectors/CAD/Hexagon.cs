/*
 * Reads closed incident rows from a SQL Server CAD database and holds back groups of incidents
 * that share an event id (the eid, carried in Metadata) until their members are closed.
 * ApplyRelatedIncidentGateAsync admits groups from the current window, and optionally late groups
 * found by DiscoverUndeliveredRelatedIncidentsAsync, into a RelatedIncidentGateState kept in run
 * data between runs. It checks membership with QueryRelatedIncidentMembersAsync and re-reads ready
 * groups with QueryRelatedIncidentRecordsAsync. StableRelatedIncidentGroups compares a later
 * member snapshot with the stored witnesses, and PopulateCurrentBatchRelatedSysIds links group
 * members to one anchor SysId. The static builders emit SQL fragments from the common_event
 * columns that exist, and the Apply* helpers merge secondary call takers, initial incident types
 * and initial locations into records.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Dapper;
using ObmeNo.Core;
using ObmeNo.Core.Jobs;
using ObmeNo.Core.Utils;
using ObmeNo.Models.CAD;
using ObmeNo.Models.Data;
using Microsoft.Data.SqlClient;
using Newtonsoft.Json.Linq;
using Quartz;
using Serilog;
using Serilog.Events;

namespace ObmeNo.Connectors.CAD;

// Quartz does not start a second run of this job definition while one is running. Each run loads
// the gate state written by the previous run and replaces it.
[DisallowConcurrentExecution]
[Connector("1.5.1", "HEXAGON")]
[ConnectorVariable("db.host", false, typeof(string), "SQL Server host")]
[ConnectorVariable("db.user", false, typeof(string), "SQL Server username")]
[ConnectorVariable("db.password", true, typeof(string), "SQL Server password")]
[ConnectorVariable("db.database", false, typeof(string), "Hexagon CAD database name")]
[ConnectorVariable("db.integratedsecurity", false, typeof(bool), "Use Windows authentication instead of username/password")]
[ConnectorVariable("db.availabilitygroup", false, typeof(bool), "Connect to Always On read-only replica", Scope = VariableScope.Both)]
[ConnectorVariable("incident.incidenttype", false, typeof(bool), "Include incident subtype (sub_tycod) with type code", Scope = VariableScope.Both)]
[ConnectorVariable("useinitialincidenttype", false, typeof(bool), "Use Initial Incident Type Instead of Final", Scope = VariableScope.Both)]
[ConnectorVariable("notes.text", false, typeof(bool), "Exclude system-generated notes (evcom COMM_KEY filter)", Scope = VariableScope.Both)]
[ConnectorVariable("notes.add_supp_info", false, typeof(bool), "Include related persons and vehicles as notes (perso/vehic tables)", Scope = VariableScope.Both)]
[ConnectorVariable("notes.usefullname", false, typeof(bool), "Show full names for note creators instead of CAD IDs (persl table)", Scope = VariableScope.Both)]
[ConnectorVariable("unithistory.foreignkey", false, typeof(bool), "Use Intergraph-style responder join (un_hi.unique_id → un_hi_persl.un_hi_rec_id)", Scope = VariableScope.Both)]
[ConnectorVariable("query.omit_common_event_call", false, typeof(bool), "Omit common_event_call join (disables call source, caller ID, and an_al pickup time)", Scope = VariableScope.Both)]
[ConnectorVariable("query.lookback_minutes", false, typeof(string), "Query lookback window in minutes (default: 30)", Scope = VariableScope.Both)]
[ConnectorVariable("query.time_fixed", false, typeof(bool), "Query a fixed date range instead of the rolling lookback window, for backfilling historical data", Scope = VariableScope.Both)]
[ConnectorVariable("query.time_begin", false, typeof(string), "Fixed range: beginning time (yyyy-MM-dd HH:mm)", Scope = VariableScope.Both)]
[VisibleIf("query.time_begin", "query.time_fixed", "true")]
[ConnectorVariable("query.time_end", false, typeof(string), "Fixed range: end time (yyyy-MM-dd HH:mm)", Scope = VariableScope.Both)]
[VisibleIf("query.time_end", "query.time_fixed", "true")]
[ConnectorVariable("query.time_split", false, typeof(string), "Split fixed range into chunks no longer than (hh:mm) to avoid query timeouts (default: 01:00)", Scope = VariableScope.Both)]
[VisibleIf("query.time_split", "query.time_fixed", "true")]
[ConnectorVariable("query.agency_exclude", false, typeof(string), "Agency IDs to exclude from query, comma-separated (e.g. FIRE,EMS)", Scope = VariableScope.Both)]
[ConnectorVariable("location.xstreet_fallback", false, typeof(bool), "Use xstreet1/xstreet2 as location fallback for intersection calls (Hexagon 9.2)", Scope = VariableScope.Both)]
[ConnectorVariable("location.use_initial_from_history", false, typeof(bool), "Use Initial Location from Common Event History If available", Scope = VariableScope.Both)]
[ConnectorVariable(AdditionalFieldsConnectorKey, false, typeof(string), "Additional Fields", DefaultValue = "{}", Scope = VariableScope.Both)]
[ConnectorVariable("addcontext.eid", false, typeof(bool), "Include master event ID (eid) in additional context", Scope = VariableScope.Both)]
[ConnectorVariable("addcontext.see_cp", false, typeof(bool), "Include caller contact flag (common_event.see_cp by default) in additional context", Scope = VariableScope.Both)]
[ConnectorVariable(SeeCpColumnConnectorKey, false, typeof(string), "Caller contact flag column in common_event (default: see_cp; e.g. dc_contact)", Scope = VariableScope.Both)]
[VisibleIf(SeeCpColumnConnectorKey, "addcontext.see_cp", "true")]
[ConnectorVariable(EmsEventTypeChangeAdditionalPersonnelKey, false, typeof(bool), "Add EMS event-type-change user as secondary call taker AdditionalPersonnel", Scope = VariableScope.Both)]
[ConnectorVariable(SecondaryCallTakerViewKey, false, typeof(string), "SQL view of secondary (EMD) call takers with columns SYSID (agency_event.num_1) and ADDITIONAL_PERSONNEL (persl.empid); blank to disable", Scope = VariableScope.Both)]
[ConnectorVariable("diff_times_threshold", false, typeof(string), "Max seconds between pickup and incident times — excludes outliers (empty to disable)", Scope = VariableScope.Both)]
[ConnectorVariable("view.agency_event", false, typeof(string), "Override for agency_event table (incident records)", Scope = VariableScope.Both)]
[ConnectorVariable("view.common_event", false, typeof(string), "Override for common_event table (event details and location)", Scope = VariableScope.Both)]
[ConnectorVariable("view.common_event_call", false, typeof(string), "Override for common_event_call table (caller and call data)", Scope = VariableScope.Both)]
[ConnectorVariable("view.common_event_history", false, typeof(string), "Override for common_event_history table (initial/changed location values)", Scope = VariableScope.Both)]
[ConnectorVariable("view.an_al", false, typeof(string), "Override for an_al table (call pickup times)", Scope = VariableScope.Both)]
[ConnectorVariable("view.evcom", false, typeof(string), "Override for evcom table (incident notes/comments)", Scope = VariableScope.Both)]
[ConnectorVariable("view.persl", false, typeof(string), "Override for persl table (personnel names)", Scope = VariableScope.Both)]
[ConnectorVariable("view.un_hi", false, typeof(string), "Override for un_hi table (unit/responder history)", Scope = VariableScope.Both)]
[ConnectorVariable("view.un_hi_persl", false, typeof(string), "Override for un_hi_persl table (responder personnel)", Scope = VariableScope.Both)]
[ConnectorVariable("query.use_udts", false, typeof(bool), "Use last-update timestamp (udts) instead of closed timestamp (xdts); for training CADs where calls are never closed", Scope = VariableScope.Both)]
[ConnectorVariable("query.udts_stale_minutes", false, typeof(string), "Minutes since last update before a training call is treated as complete (required when use_udts is enabled)", Scope = VariableScope.Both)]
[VisibleIf("query.udts_stale_minutes", "query.use_udts", "true")]
[ConnectorVariable("casenumber.use_proqa", false, typeof(bool), "Use ProQA Case Number as CC Case Number", Scope = VariableScope.Both)]
[ConnectorVariable("max_lookback_hours", false, typeof(int), "Maximum lookback in hours — caps how far back a stale cursor can reach so an idle/reconnected connector can't issue an oversized catch-up query (default: 8)", DefaultValue = "8", Scope = VariableScope.Both)]
[ConnectorVariable("query.wait_for_related_incidents", false, typeof(bool), "Wait for every visible incident sharing an EID to close before first upload", DefaultValue = "false", Scope = VariableScope.Both)]
public partial class Hexagon : CADConnectorJob
{
    // Timeout for the main projection, sweep, schema and secondary-view queries. The membership
    // query uses its own 30-second timeout instead.
    private const int QueryTimeoutSeconds = 300;
    // ResolveSplitDuration falls back to this when query.time_split is missing, unparsable, zero
    // or negative, or one day or longer.
    private static readonly TimeSpan DefaultTimeSplit = new(hours: 1, minutes: 0, seconds: 0);
    // Hold limit for a pending group. It is measured from the group's FirstHeldAt, or from the
    // ClosedAt of any terminal member, whichever reaches 24 hours first.
    private static readonly TimeSpan RelatedIncidentMaxWait = TimeSpan.FromHours(24);
    private static readonly TimeSpan RelatedIncidentSweepInterval = TimeSpan.FromHours(1);
    private const string AdditionalFieldsConnectorKey = "additional_fields";
    private const string SeeCpColumnConnectorKey = "addcontext.see_cp.column";
    private const string EmsEventTypeChangeAdditionalPersonnelKey = "additionalpersonnel.ems_event_type_change";
    // Spliced verbatim into the evcom LIKE clause by SecondaryCallTakerAdditionalPersonnelQuery.
    // The % wildcards let the phrase match anywhere in the comment text.
    private const string EmsEventTypeChangeLikePattern = "%Event Type changed from EMS%";
    internal const string SecondaryCallTakerViewKey = "additionalpersonnel.secondary_call_taker_view";
    // Chunk size for the secondary-view lookup. Each SysId in a chunk becomes its own named
    // parameter, so one command carries at most 1000 parameters, below the SQL Server limit of
    // 2100 per request.
    internal const int MaxSecondaryCallTakerViewSysIds = 1000;
    internal const string RelatedIncidentGateStateKey = "HEXAGON_RELATED_INCIDENT_GATE";
    // Admission caps: at most 500 pending groups and 5000 witnessed SysIds in total.
    // MaxPendingRelatedGroups is also the eid chunk size for both related-incident IN queries, and
    // TryLoadRelatedIncidentGateState rejects stored state with more groups than this.
    private const int MaxPendingRelatedGroups = 500;
    private const int MaxPendingRelatedMembers = 5000;
    internal const string RelatedIncidentSweepAtKey = "HEXAGON_RELATED_INCIDENT_SWEEP_AT";
    internal const string RelatedIncidentSweepFloorKey = "HEXAGON_RELATED_INCIDENT_SWEEP_FLOOR";
    internal const string SecondaryCallTakerType = "SECONDARY_CALL_TAKER";
    // A source name must start with a letter or underscore and contain only letters, digits and
    // underscores. Only then is it placed inside c.[...] in generated SQL.
    private static readonly Regex HexagonSourceIdentifierRegex = new("^[A-Za-z_][A-Za-z0-9_]*$", RegexOptions.Compiled);
    private static readonly ConcurrentDictionary<string, HashSet<string>> _suppColumnCache = new();
    // Case-insensitive list of location field names. An additional_fields token equal to any of
    // them, such as "City" or "CITY", is rejected so it cannot collide with the structured
    // location columns.
    private static readonly HashSet<string> CanonicalLocationTokens = new(StringComparer.OrdinalIgnoreCase)
    {
        "location", "locationName", "streetNumber", "streetName", "apartment", "building",
        "floor", "city", "municipality", "state", "zip", "subdivision", "crossStreet1",
        "crossStreet2", "mapPage", "county"
    };
    public Hexagon(IHttpClientFactory httpClientFactory, ILogger logger, AppConnectService appConnectService, Func<AppDBContext> dbContextFactory) : base(httpClientFactory, dbContextFactory, appConnectService, logger)
    {
    }

    // Names the run-data entries the base job keeps when its cursor is disabled: the pending-group
    // gate state and the two sweep bookkeeping keys.
    protected override IReadOnlyCollection<string> RunStateKeysPreservedWhenCursorDisabled =>
    [
        RelatedIncidentGateStateKey,
        RelatedIncidentSweepAtKey,
        RelatedIncidentSweepFloorKey
    ];

    // Admits groups in (earliest ClosedAt, eid) order into state.Pending until a cap is hit. It
    // then queries every pending group's current members, marks groups ready when all members are
    // terminal or the hold limit is reached, and removes every suppressed eid's rows from
    // primaryRecords. Rows of ready groups are re-read by eid and appended. Groups with an open
    // member are dropped from ready, and timed-out groups are cut to members that were terminal. A
    // query failure keeps groups pending and sets AdmissionIncomplete. SafeCursor is windowThrough
    // only when admission ran without overflow.
    internal virtual async Task<RelatedIncidentGateRun> ApplyRelatedIncidentGateAsync(IDbConnection connection, string agencyEvent, string incidentQuery, string incidentTimeWhere, List<CADIncidentRecord> primaryRecords, IReadOnlyCollection<CADIncidentRecord> admissionRecords, RelatedIncidentGateState state, bool admitNewGroups, bool admitOnlyRetryWindow, DateTime windowFrom, DateTime windowThrough, IReadOnlySet<string> includedPositions, IReadOnlyCollection<CADIncidentRecord>? sweepRecords = null)
    {
        // Eids and SysIds are compared ordinally below. Trimming first makes padded values such as
        // "E1 " and "E1" land in the same group and match stored witnesses.
        foreach (var record in primaryRecords)
        {
            record.Metadata = record.Metadata?.Trim();
            record.SysId = record.SysId?.Trim();
            record.Number = record.Number?.Trim();
        }

        // The resume point comes from the state as loaded. Admission skips everything at or before
        // it, so a retried window does not re-admit groups it already walked past.
        var retryWindow = state.RetryWindow;
        // Only rows with a non-blank eid and SysId are considered. When admitOnlyRetryWindow is
        // set, rows must also close within [windowFrom, windowThrough]. A group's sort key is its
        // earliest ClosedAt, and a null ClosedAt counts as DateTime.MaxValue, so groups with no
        // closed row sort last. Ties are broken by ordinal eid.
        var admissionGroups = admissionRecords
            .Where(record => !string.IsNullOrWhiteSpace(record.Metadata) && !string.IsNullOrWhiteSpace(record.SysId) &&
                (!admitOnlyRetryWindow || record.ClosedAt is { } closedAt && closedAt >= windowFrom && closedAt <= windowThrough))
            .GroupBy(record => record.Metadata!, StringComparer.Ordinal)
            .Where(group => IsAfterRetryPrefix(group.Min(record => record.ClosedAt ?? DateTime.MaxValue), group.Key, retryWindow))
            .OrderBy(group => group.Min(record => record.ClosedAt ?? DateTime.MaxValue))
            .ThenBy(group => group.Key, StringComparer.Ordinal)
            .ToList();
        // This set includes groups that the capacity check later refuses. Their rows are still
        // suppressed at the suppressedEids step, so a refused group is never uploaded piecemeal.
        var admissionCandidateEids = admissionGroups.Select(group => group.Key).ToHashSet(StringComparer.Ordinal);
        var admissionIncomplete = false;
        var admissionOverflow = false;
        // Read once so that every FirstHeldAt and timeout comparison in this run uses the same
        // instant. The property is virtual so the clock can be replaced.
        var gateNow = RelatedIncidentGateUtcNow;
        // ToDictionary throws on a duplicate eid. TryLoadRelatedIncidentGateState rejects stored
        // state with duplicate eids, and new groups are only added when absent.
        var pendingByEid = state.Pending.ToDictionary(group => group.Eid, StringComparer.Ordinal);

        if (admitNewGroups)
        {
            // These track the last group walked in sorted order and become AfterClosedAt/AfterEid
            // if admission has to stop.
            var afterClosedAt = retryWindow?.AfterClosedAt;
            var afterEid = retryWindow?.AfterEid;
            foreach (var group in admissionGroups)
            {
                var groupClosedAt = group.Min(record => record.ClosedAt ?? DateTime.MaxValue);
                // An already-pending group is not added again but still advances the resume point,
                // so a later overflow resumes after it.
                if (pendingByEid.ContainsKey(group.Key))
                {
                    afterClosedAt = groupClosedAt;
                    afterEid = group.Key;
                    continue;
                }

                // The witnesses are the group's distinct SysIds as first seen. They are stored on
                // the pending group and later compared with live membership.
                var memberSysIds = group.Select(record => record.SysId!).Distinct(StringComparer.Ordinal).ToList();
                // Example: 4990 witnesses already held plus a new group of 11 gives 5001, which is
                // over 5000, so admission stops. Reaching 500 pending groups also stops it,
                // whatever the sizes.
                if (state.Pending.Count >= MaxPendingRelatedGroups || state.Pending.Sum(pending => pending.MemberSysIds.Count) + memberSysIds.Count > MaxPendingRelatedMembers)
                {
                    admissionIncomplete = true;
                    admissionOverflow = true;
                    // An existing retry window keeps its original From/Through, so the same fixed
                    // range is retried. Only the resume point moves to the last group admitted or
                    // skipped before the cap.
                    state.RetryWindow = new RelatedIncidentRetryWindow
                    {
                        From = retryWindow?.From ?? windowFrom,
                        Through = retryWindow?.Through ?? windowThrough,
                        AfterClosedAt = afterClosedAt,
                        AfterEid = afterEid
                    };
                    Logger.Warning("Hexagon related-incident admission reached the bounded capacity of {Groups} groups or {Members} witnesses; unadmitted groups remain suppressed in the fixed retry window", MaxPendingRelatedGroups, MaxPendingRelatedMembers);
                    // Admission stops at the first group that does not fit, so admission stays in
                    // order. The remaining candidates wait for the retry window.
                    break;
                }

                var pendingGroup = new RelatedIncidentPendingGroup { Eid = group.Key, FirstHeldAt = gateNow, MemberSysIds = memberSysIds };
                state.Pending.Add(pendingGroup);
                pendingByEid.Add(pendingGroup.Eid, pendingGroup);
                afterClosedAt = groupClosedAt;
                afterEid = group.Key;
            }

            // Stores the progress of this pass into the retry window object held by the state.
            if (retryWindow != null && state.RetryWindow != null)
            {
                state.RetryWindow.AfterClosedAt = afterClosedAt;
                state.RetryWindow.AfterEid = afterEid;
            }
        }

        // The sweep only runs when new admission completed without overflow, so late groups never
        // take capacity ahead of groups in the current window.
        if (admitNewGroups && !admissionOverflow && sweepRecords != null && sweepRecords.Count > 0)
        {
            var sweepAdmitted = new List<RelatedIncidentPendingGroup>();
            var deferred = 0;
            // Sweep groups already pending or among this window's candidates are skipped, so a
            // group is never admitted twice in one run.
            var sweepGroups = sweepRecords
                .GroupBy(record => record.Metadata!, StringComparer.Ordinal)
                .Where(group => !pendingByEid.ContainsKey(group.Key) && !admissionCandidateEids.Contains(group.Key))
                .OrderBy(group => group.Min(record => record.ClosedAt ?? DateTime.MaxValue))
                .ThenBy(group => group.Key, StringComparer.Ordinal);
            foreach (var group in sweepGroups)
            {
                var memberSysIds = group.Select(record => record.SysId!).Distinct(StringComparer.Ordinal).ToList();
                // Sweep admission only fills up to 250 groups or 2500 witnesses, half the main
                // caps. A group that does not fit is counted as deferred and the loop continues,
                // so a smaller later group can still be admitted.
                if (state.Pending.Count >= 250 || state.Pending.Sum(pending => pending.MemberSysIds.Count) + memberSysIds.Count > 2500)
                {
                    deferred++;
                    continue;
                }

                var pendingGroup = new RelatedIncidentPendingGroup { Eid = group.Key, FirstHeldAt = gateNow, MemberSysIds = memberSysIds };
                state.Pending.Add(pendingGroup);
                pendingByEid.Add(pendingGroup.Eid, pendingGroup);
                sweepAdmitted.Add(pendingGroup);
            }

            // Used only for the log line. It is the earliest ClosedAt among rows of the groups the
            // sweep admitted.
            DateTime? oldestClosed = sweepAdmitted.Count != 0
                ? sweepRecords.Where(record => sweepAdmitted.Any(group => group.Eid == record.Metadata)).Min(record => record.ClosedAt)
                : null;
            Logger.Information("Hexagon related-incident sweep admitted {Groups} late groups, deferred {Deferred} at capacity; oldest_closed_utc={OldestClosed:u}, eids={Eids}", sweepAdmitted.Count, deferred, oldestClosed, string.Join(",", sweepAdmitted.Take(20).Select(group => group.Eid)));
        }

        // Membership is checked for every pending group, including ones admitted just now and ones
        // carried over from earlier runs.
        var targetEids = state.Pending.Select(group => group.Eid).ToHashSet(StringComparer.Ordinal);
        var readyEids = new HashSet<string>(StringComparer.Ordinal);
        var timedOutEids = new HashSet<string>(StringComparer.Ordinal);
        var initialTerminalIds = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        try
        {
            var members = await QueryRelatedIncidentMembersAsync(connection, agencyEvent, targetEids);
            NormalizeRelatedIncidentMembers(members);
            // Witness sets only grow: new live SysIds are appended and the list is kept sorted and
            // distinct. A group whose live membership is empty, has a blank or duplicated SysId,
            // or has lost a witnessed SysId stays pending. It is neither ready nor checked for
            // timeout this run.
            foreach (var pending in state.Pending)
            {
                var groupMembers = members.Where(member => string.Equals(member.Eid, pending.Eid, StringComparison.Ordinal)).ToList();
                var currentIds = groupMembers.Where(member => !string.IsNullOrWhiteSpace(member.SysId)).Select(member => member.SysId).ToHashSet(StringComparer.Ordinal);
                var ambiguous = groupMembers.GroupBy(member => member.SysId, StringComparer.Ordinal).Any(group => string.IsNullOrWhiteSpace(group.Key) || group.Count() > 1);
                var witnessMissing = pending.MemberSysIds.Any(id => !currentIds.Contains(id));
                var newIds = currentIds.Where(id => !pending.MemberSysIds.Contains(id, StringComparer.Ordinal)).ToList();
                pending.MemberSysIds.AddRange(newIds);
                pending.MemberSysIds = pending.MemberSysIds.Distinct(StringComparer.Ordinal).OrderBy(id => id, StringComparer.Ordinal).ToList();
                var unstable = groupMembers.Count == 0 || ambiguous;
                if (unstable || witnessMissing)
                {
                    continue;
                }

                var terminalIds = groupMembers.Where(IsTerminalRelatedMember).Select(member => member.SysId).ToHashSet(StringComparer.Ordinal);
                // Example: a group first held at 08:00 on day one times out at 08:00 on day two or
                // later. It can time out earlier if a terminal member's ClosedAt is already 24
                // hours before gateNow. TimeoutReached is stored in the state, so once set it
                // stays set.
                if (!pending.TimeoutReached &&
                    (gateNow - pending.FirstHeldAt >= RelatedIncidentMaxWait ||
                     groupMembers.Any(member => IsTerminalRelatedMember(member) && gateNow - member.ClosedAt!.Value >= RelatedIncidentMaxWait)))
                {
                    pending.TimeoutReached = true;
                    Logger.Warning("Hexagon related-incident group {Eid} reached the 24-hour hold limit; attempting delivery only for members proven closed while open siblings remain excluded", pending.Eid);
                }

                if (pending.TimeoutReached)
                {
                    timedOutEids.Add(pending.Eid);
                }

                // A group is ready when every live member passes IsTerminalRelatedMember, or when
                // it has timed out. The terminal SysIds seen now are kept as initialTerminalIds so
                // later steps can tell which members were proven closed.
                if (pending.TimeoutReached || terminalIds.Count == currentIds.Count)
                {
                    readyEids.Add(pending.Eid);
                    initialTerminalIds[pending.Eid] = terminalIds;
                }
            }
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Hexagon related-incident membership query failed; retained {Groups} groups", state.Pending.Count);
            // After a membership failure, readyEids stays empty and every group remains pending.
            // The flag is passed back in the returned run.
            admissionIncomplete = true;
        }

        // Because witness sets only grow, carried-over groups can push the total past the
        // admission budget. The code only logs this and keeps every identity.
        var retainedMembers = state.Pending.Sum(group => group.MemberSysIds.Count);
        if (retainedMembers > MaxPendingRelatedMembers)
        {
            Logger.Warning("Hexagon related-incident state retained {Members} observed witnesses beyond the {Budget}-witness new-admission budget; no observed identity was discarded", retainedMembers, MaxPendingRelatedMembers);
        }

        // Rows of pending groups, and of every admission candidate when admitting, are removed
        // from the primary result. Ready groups come back below through the exact re-query. A row
        // with null Metadata always passes through.
        var suppressedEids = targetEids.Concat(admitNewGroups ? admissionCandidateEids : new HashSet<string>()).ToHashSet(StringComparer.Ordinal);
        // A copy of the primary rows. Re-queried related rows are added to it so the returned
        // SourceRecordsRead counts every source incident read this run.
        var sourceRecords = primaryRecords.ToList();
        var records = primaryRecords.Where(record => record.Metadata == null || !suppressedEids.Contains(record.Metadata)).ToList();
        var uploadIds = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        if (readyEids.Count > 0)
        {
            try
            {
                // The exact projection re-reads all rows of the ready eids with the time filter
                // replaced by the eid list. This returns current values, not the rows captured by
                // the window query.
                var relatedRecords = await QueryRelatedIncidentRecordsAsync(connection, incidentQuery, incidentTimeWhere, readyEids);
                foreach (var record in relatedRecords)
                {
                    record.Metadata = record.Metadata?.Trim();
                    record.SysId = record.SysId?.Trim();
                    record.Number = record.Number?.Trim();
                }

                sourceRecords.AddRange(relatedRecords);
                // An open row removes its group from ready. For a timed-out group, only an open
                // row among that group's initial terminal SysIds counts, meaning a member that
                // reopened. Siblings that were open all along do not block delivery.
                var openEids = relatedRecords
                    .Where(record => !record.ClosedAt.HasValue)
                    .Where(record => record.Metadata != null && (!timedOutEids.Contains(record.Metadata) || record.SysId != null && initialTerminalIds[record.Metadata].Contains(record.SysId)))
                    .Select(record => record.Metadata!)
                    .ToHashSet(StringComparer.Ordinal);
                readyEids.ExceptWith(openEids);
                // Keeps only rows of groups still ready. For a timed-out group, a row also needs a
                // SysId, a ClosedAt, and membership in the initial terminal set. Example:
                // timed-out group E with terminal member A closed and member B open keeps A and
                // drops B.
                relatedRecords.RemoveAll(record =>
                    record.Metadata == null ||
                    !readyEids.Contains(record.Metadata) ||
                    timedOutEids.Contains(record.Metadata) &&
                    (record.SysId == null || !record.ClosedAt.HasValue || !initialTerminalIds[record.Metadata].Contains(record.SysId)));
                // Position filtering runs after the gate decision, so a ready group can upload
                // fewer rows than it has members, or none.
                relatedRecords = relatedRecords.Where(record => includedPositions.Count == 0 || PositionInclusionFilter.ShouldInclude(record.CallPosition, includedPositions)).ToList();
                records.AddRange(relatedRecords);
                // Records which SysIds each ready eid actually uploads. A group whose rows were
                // all filtered out gets an empty set.
                foreach (var eid in readyEids)
                {
                    uploadIds[eid] = relatedRecords
                        .Where(record => string.Equals(record.Metadata, eid, StringComparison.Ordinal))
                        .Select(record => record.SysId)
                        .OfType<string>()
                        .ToHashSet(StringComparer.Ordinal);
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Hexagon related-incident full projection failed; retained {Groups} groups", readyEids.Count);
                // After a projection failure no group is ready, so every pending group is retried
                // next run. Rows already in records from the primary query are kept.
                readyEids.Clear();
                admissionIncomplete = true;
            }
        }

        // The cursor may advance to windowThrough, and the retry window is cleared, only when this
        // run admitted new groups without overflow. Otherwise SafeCursor is null and any retry
        // window stays in the state.
        DateTime? safeCursor = null;
        if (admitNewGroups && !admissionOverflow)
        {
            state.RetryWindow = null;
            safeCursor = windowThrough;
        }

        Logger.Information("Hexagon related-incident gate: pending={Pending}, ready={Ready}, retry_window={RetryWindow}, admitted_incomplete={Incomplete}", state.Pending.Count, readyEids.Count, state.RetryWindow != null, admissionIncomplete);
        // SourceRecordsRead counts distinct identities through CountDistinctSourceIncidents, so a
        // row seen in both the primary and related results counts once.
        return new RelatedIncidentGateRun(records, readyEids, uploadIds, safeCursor, admissionIncomplete, CountDistinctSourceIncidents(sourceRecords), timedOutEids, initialTerminalIds);
    }

    // Virtual so the connection source can be replaced. It opens a SQL Server connection from the
    // job context settings.
    internal virtual DbConnection OpenSourceConnection(IJobExecutionContext context)
    {
        return SQLUtils.OpenMSSQLConnection(Logger, context);
    }

    // Virtual clock used for all gate timing in ApplyRelatedIncidentGateAsync.
    internal virtual DateTime RelatedIncidentGateUtcNow => DateTime.UtcNow;

    // Scans rows closed within [from, through] and drops rows with a blank eid or SysId, with an
    // already pending eid, or outside the included positions. Any eid with a member not reported
    // as successfully uploaded is undelivered. All rows of those eids are then re-read by eid, so
    // the returned seeds can include members closed outside the range or still open.
    private async Task<List<CADIncidentRecord>> DiscoverUndeliveredRelatedIncidentsAsync(IDbConnection connection, string agencyEvent, string incidentQuery, string incidentTimeWhere, DateTime from, DateTime through, string agencyExcludeCondition, IReadOnlySet<string> includedPositions, IReadOnlySet<string> pendingEids)
    {
        var stopwatch = Stopwatch.StartNew();
        var candidates = await QueryRelatedIncidentSweepCandidatesAsync(connection, agencyEvent, from, through, agencyExcludeCondition);
        var scannedRows = candidates.Count;
        foreach (var record in candidates)
        {
            record.Metadata = record.Metadata?.Trim();
            record.SysId = record.SysId?.Trim();
        }

        // Trimming happens first, so whitespace-only eids and SysIds become empty strings and are
        // removed here.
        candidates.RemoveAll(record =>
            string.IsNullOrEmpty(record.Metadata) ||
            string.IsNullOrEmpty(record.SysId) ||
            pendingEids.Contains(record.Metadata) ||
            !(includedPositions.Count == 0 || PositionInclusionFilter.ShouldInclude(record.CallPosition, includedPositions)));
        var delivered = SuccessfullyUploadedRelatedSysIds(candidates.Select(record => record.SysId));
        // One undelivered member is enough to bring back its whole eid. Delivered siblings return
        // with it as part of the seed group.
        var undeliveredEids = candidates
            .Where(record => !delivered.Contains(record.SysId))
            .Select(record => record.Metadata!)
            .Distinct(StringComparer.Ordinal)
            .ToList();
        var seeds = new List<CADIncidentRecord>();
        if (undeliveredEids.Count > 0)
        {
            var relatedRecords = await QueryRelatedIncidentRecordsAsync(connection, incidentQuery, incidentTimeWhere, undeliveredEids);
            foreach (var record in relatedRecords)
            {
                record.Metadata = record.Metadata?.Trim();
                record.SysId = record.SysId?.Trim();
                record.Number = record.Number?.Trim();
            }

            // Seeds without an eid or SysId are dropped, because the gate groups by Metadata and
            // tracks witnesses by SysId.
            seeds = relatedRecords.Where(record => !string.IsNullOrWhiteSpace(record.Metadata) && !string.IsNullOrWhiteSpace(record.SysId)).ToList();
        }

        Logger.Information("Hexagon related-incident sweep: from_utc={From:u}, through_utc={Through:u}, scanned_rows={Scanned}, eligible_rows={Rows}, undelivered_eids={Eids}, seeds={Seeds}, elapsed_ms={ElapsedMs}", from, through, scannedRows, candidates.Count, undeliveredEids.Count, seeds.Count, stopwatch.ElapsedMilliseconds);
        return seeds;
    }

    // Returns only eid, SysId and position for rows whose xdts falls in the range. This keeps the
    // sweep scan narrow before the full projection runs for the eids that need it.
    internal virtual async Task<List<CADIncidentRecord>> QueryRelatedIncidentSweepCandidatesAsync(IDbConnection connection, string agencyEvent, DateTime from, DateTime through, string agencyExcludeCondition)
    {
        // xdts is compared as text against from/through converted by dbo.datetime_to_string, and
        // BETWEEN includes both ends. agencyExcludeCondition is spliced in as written.
        var query = $"""
            DECLARE @stringFrom VARCHAR(16) = dbo.datetime_to_string(@from);
            DECLARE @stringThrough VARCHAR(16) = dbo.datetime_to_string(@through);
            SELECT
                a.eid [Metadata],
                a.num_1 [SysId],
                a.cterm [CallPosition]
            FROM {agencyEvent} a
            WHERE a.xdts BETWEEN @stringFrom AND @stringThrough
                AND a.eid IS NOT NULL
                {agencyExcludeCondition}
            """;
        var rows = await this.LoggedQuery<CADIncidentRecord>(connection, query, new { from, through }, QueryTimeoutSeconds, LogEventLevel.Warning);
        return rows.ToList();
    }

    // Both replacements need the exact text to appear in the query. A fragment that is absent
    // leaves the query unchanged. The configured ClosedAt expression becomes the xdts-based one,
    // and the udts staleness condition is deleted.
    private static string NormalizeRelatedIncidentGateQuery(string query, string configuredClosedAtField, string udtsStaleCondition)
    {
        return query
            .Replace(configuredClosedAtField + " [ClosedAt]", "dbo.string_to_datetime(a.xdts) [ClosedAt]", StringComparison.Ordinal)
            .Replace(udtsStaleCondition, string.Empty, StringComparison.Ordinal);
    }

    // Returns an empty list without touching the database when there are no eids. Otherwise it
    // returns every agency_event row for the eids, with xdts both raw and converted.
    internal virtual async Task<List<RelatedIncidentMember>> QueryRelatedIncidentMembersAsync(IDbConnection connection, string agencyEvent, IReadOnlyCollection<string> eids)
    {
        if (eids.Count == 0)
        {
            return [];
        }

        // A blank or whitespace-only xdts becomes NULL before conversion, so such members get a
        // null ClosedAt instead of a converted blank.
        var query = $"""
            SELECT
                a.eid [Eid],
                a.num_1 [SysId],
                a.xdts [RawClosedAt],
                dbo.string_to_datetime(NULLIF(LTRIM(RTRIM(a.xdts)), '')) [ClosedAt]
            FROM {agencyEvent} a
            WHERE a.eid IN @eids
            """;
        var members = new List<RelatedIncidentMember>();
        var stopwatch = Stopwatch.StartNew();
        var completed = false;
        try
        {
            // Dapper expands `IN @eids` into one parameter per element, so chunking by 500 keeps
            // each command's parameter list bounded. Rows from all chunks are appended into one
            // list.
            foreach (var chunk in eids.Chunk(MaxPendingRelatedGroups))
            {
                members.AddRange(await this.LoggedQuery<RelatedIncidentMember>(connection, query, new { eids = chunk }, 30, LogEventLevel.Warning));
            }

            completed = true;
            return members;
        }
        finally
        {
            // The log runs in finally, so a failing chunk still logs completed=false with the rows
            // gathered so far. The exception still reaches the caller.
            Logger.Information("Hexagon related-incident membership query: target_eids={TargetEids}, rows={Rows}, elapsed_ms={ElapsedMs}, completed={Completed}", eids.Count, members.Count, stopwatch.ElapsedMilliseconds, completed);
        }
    }

    // Turns the window query into an exact lookup by eid. incidentTimeWhere must appear verbatim
    // in incidentQuery for the replacement to take effect.
    internal virtual async Task<List<CADIncidentRecord>> QueryRelatedIncidentRecordsAsync(IDbConnection connection, string incidentQuery, string incidentTimeWhere, IReadOnlyCollection<string> eids)
    {
        if (eids.Count == 0)
        {
            return [];
        }

        // The ClosedAt conversion is made blank-tolerant like the membership query. The NOLOCK
        // hints are removed so rows are read under the connection's isolation level, not as
        // uncommitted data.
        var exactQuery = incidentQuery
            .Replace(incidentTimeWhere, "a.eid IN @relatedEids", StringComparison.Ordinal)
            .Replace("dbo.string_to_datetime(a.xdts) [ClosedAt]", "dbo.string_to_datetime(NULLIF(LTRIM(RTRIM(a.xdts)), '')) [ClosedAt]", StringComparison.Ordinal)
            .Replace(" WITH (NOLOCK)", string.Empty, StringComparison.OrdinalIgnoreCase);
        var records = new List<CADIncidentRecord>();
        var stopwatch = Stopwatch.StartNew();
        var completed = false;
        try
        {
            foreach (var chunk in eids.Chunk(MaxPendingRelatedGroups))
            {
                records.AddRange(await this.LoggedQuery<CADIncidentRecord>(connection, exactQuery, new { relatedEids = chunk }, QueryTimeoutSeconds, LogEventLevel.Warning));
            }

            completed = true;
            return records;
        }
        finally
        {
            Logger.Information("Hexagon related-incident exact projection query: target_eids={TargetEids}, rows={Rows}, elapsed_ms={ElapsedMs}, completed={Completed}", eids.Count, records.Count, stopwatch.ElapsedMilliseconds, completed);
        }
    }

    // Each chunk is its own command, so parameter names restart at @sysId_0 per chunk. Rows from
    // all chunks are combined in order.
    internal async Task<List<SecondaryCallTakerViewRecord>> QuerySecondaryCallTakerViewAsync(IDbConnection connection, string view, string persl, IReadOnlyCollection<string> sysIds, bool useCommittedRead)
    {
        var rows = new List<SecondaryCallTakerViewRecord>();
        foreach (var chunk in sysIds.Chunk(MaxSecondaryCallTakerViewSysIds))
        {
            var parameters = new DynamicParameters();
            // SysIds are bound as AnsiString of size 64, matching the varchar(64) cast applied to
            // v.SYSID in SecondaryCallTakerViewQuery.
            var parameterNames = chunk.Select((sysId, i) =>
            {
                var name = $"@sysId_{i}";
                parameters.Add(name, sysId, DbType.AnsiString, size: 64);
                return name;
            }).ToList();
            var query = SecondaryCallTakerViewQuery(view, persl, parameterNames);
            // Committed reads strip every NOLOCK hint, so the view and persl reads both see
            // committed data only.
            if (useCommittedRead)
            {
                query = query.Replace(" WITH (NOLOCK)", string.Empty, StringComparison.OrdinalIgnoreCase);
            }

            rows.AddRange(await this.LoggedQuery<SecondaryCallTakerViewRecord>(connection, query, parameters, QueryTimeoutSeconds, LogEventLevel.Verbose));
        }

        return rows;
    }

    // For each ready group, compares a later member snapshot with the stored witnesses and merges
    // any new SysIds into them. A group is stable only when the snapshot is non-empty and
    // unambiguous, its SysIds equal the witnesses exactly, and it is closed. Example: witnesses
    // {A,B} and snapshot {A,B,C} is not stable, and the witnesses become {A,B,C}.
    internal static HashSet<string> StableRelatedIncidentGroups(RelatedIncidentGateState state, IReadOnlySet<string> readyEids, IReadOnlyCollection<RelatedIncidentMember> finalMembers, IReadOnlySet<string> timedOutEids, IReadOnlyDictionary<string, HashSet<string>> initialTerminalIds)
    {
        var stable = new HashSet<string>(StringComparer.Ordinal);
        foreach (var pending in state.Pending.Where(group => readyEids.Contains(group.Eid)))
        {
            var groupMembers = finalMembers.Where(member => string.Equals(member.Eid, pending.Eid, StringComparison.Ordinal)).ToList();
            var finalIds = groupMembers.Where(member => !string.IsNullOrWhiteSpace(member.SysId)).Select(member => member.SysId).ToHashSet(StringComparer.Ordinal);
            var ambiguous = groupMembers.GroupBy(member => member.SysId, StringComparer.Ordinal).Any(group => string.IsNullOrWhiteSpace(group.Key) || group.Count() > 1);
            var witnessIds = pending.MemberSysIds.ToHashSet(StringComparer.Ordinal);
            // This comparison is taken before the merge, so any added or missing member fails it.
            var membershipUnchanged = finalIds.SetEquals(witnessIds);
            foreach (var id in finalIds)
            {
                witnessIds.Add(id);
            }

            pending.MemberSysIds = witnessIds.OrderBy(id => id, StringComparer.Ordinal).ToList();
            var terminalIds = groupMembers.Where(IsTerminalRelatedMember).Select(member => member.SysId).ToHashSet(StringComparer.Ordinal);
            // A group that has not timed out is closed when every live member is terminal. A
            // timed-out group is closed only when its terminal set is exactly the set recorded at
            // gate time, and a missing record counts as not closed.
            var closed = !timedOutEids.Contains(pending.Eid)
                ? terminalIds.Count == finalIds.Count
                : initialTerminalIds.TryGetValue(pending.Eid, out var initialIds) && terminalIds.SetEquals(initialIds);
            if (!ambiguous && groupMembers.Count > 0 && membershipUnchanged && closed)
            {
                stable.Add(pending.Eid);
            }
        }

        return stable;
    }

    // Removes every batch entry whose record's eid is in heldEids. The keys are copied to a list
    // first because removing from a dictionary while enumerating it throws.
    internal static void HoldRelatedIncidentGroups(IDictionary<string, CADIncidentRecord> records, IReadOnlySet<string> heldEids)
    {
        foreach (var key in records.Where(pair => pair.Value.Metadata != null && heldEids.Contains(pair.Value.Metadata)).Select(pair => pair.Key).ToList())
        {
            records.Remove(key);
        }
    }

    // Picks one anchor SysId per ready group and sets RelatedSysId on the group's other records
    // that have none. The anchor is an earlier uploaded log item sharing a record's CorrelationKey
    // and not in this batch. Otherwise it is the ordinally smallest SysId in the group. Example:
    // SysIds "1002" and "1001" with no prior upload give anchor "1001", and "1002" gets
    // RelatedSysId "1001".
    internal void PopulateCurrentBatchRelatedSysIds(IEnumerable<CADIncidentRecord> records, IReadOnlySet<string> readyEids)
    {
        var readyRecords = records.Where(record => record.Metadata != null && readyEids.Contains(record.Metadata)).ToList();
        var currentIds = readyRecords.Select(record => record.SysId).OfType<string>().ToHashSet(StringComparer.Ordinal);
        var priorAnchors = new Dictionary<string, string>(StringComparer.Ordinal);
        // Without a Configuration there is no connector id to filter logs by, so the database
        // lookup is skipped and anchors come from the batch itself.
        if (Configuration != null && readyRecords.Count > 0)
        {
            var correlations = readyRecords.Select(record => record.CorrelationKey).OfType<string>().Distinct(StringComparer.Ordinal).ToList();
            using (var db = DbContextFactory())
            {
                // Filtering and ordering run in the database, and grouping runs in memory after
                // AsEnumerable. LINQ to Objects keeps element order inside each group, so First is
                // the earliest-created uploaded log per CorrelationKey.
                priorAnchors = db.ConnectorItemLogs
                    .Where(log => log.ConnectorId == Configuration.Id && log.UploadedAt != null && log.CorrelationKey != null && correlations.Contains(log.CorrelationKey) && !currentIds.Contains(log.Key))
                    .OrderBy(log => log.CreatedAt)
                    .AsEnumerable()
                    .GroupBy(log => log.CorrelationKey!, StringComparer.Ordinal)
                    .ToDictionary(group => group.Key, group => group.First().Key, StringComparer.Ordinal);
            }
        }

        foreach (var group in readyRecords.GroupBy(record => record.Metadata!, StringComparer.Ordinal))
        {
            var groupRecords = group
                .Where(record => !string.IsNullOrWhiteSpace(record.SysId))
                .OrderBy(record => record.SysId, StringComparer.Ordinal)
                .ToList();
            if (groupRecords.Count == 0)
            {
                continue;
            }

            // Records are visited in SysId order, and the first CorrelationKey with a prior anchor
            // decides. The fallback is the smallest SysId in this batch.
            var anchor = groupRecords
                .Select(record => record.CorrelationKey)
                .OfType<string>()
                .Select(key => priorAnchors.GetValueOrDefault(key))
                .FirstOrDefault(value => value != null) ?? groupRecords[0].SysId;
            // An existing RelatedSysId is never overwritten, and the anchor record is not linked
            // to itself.
            foreach (var record in groupRecords.Where(record => record.RelatedSysId == null && !string.Equals(record.SysId, anchor, StringComparison.Ordinal)))
            {
                record.RelatedSysId = anchor;
            }
        }
    }

    // Null eids and SysIds become empty strings. The blank checks in the gate then count them as
    // ambiguous rather than as missing values.
    internal static void NormalizeRelatedIncidentMembers(IEnumerable<RelatedIncidentMember> members)
    {
        foreach (var member in members)
        {
            member.Eid = member.Eid?.Trim() ?? string.Empty;
            member.SysId = member.SysId?.Trim() ?? string.Empty;
        }
    }

    // Orders groups by (closedAt, eid) and returns true when this group comes after the stored
    // resume point. Without a resume point every group passes. Example: after (10:00, "E5"),
    // (10:00, "E7") passes, while (10:00, "E3") and (09:59, "E9") do not.
    private static bool IsAfterRetryPrefix(DateTime closedAt, string eid, RelatedIncidentRetryWindow? retryWindow)
    {
        if (retryWindow?.AfterClosedAt is not { } afterClosedAt)
        {
            return true;
        }

        // Equal times fall back to ordinal eid comparison, matching the ThenBy order used when the
        // groups were sorted.
        return closedAt > afterClosedAt ||
            closedAt == afterClosedAt && string.Compare(eid, retryWindow.AfterEid, StringComparison.Ordinal) > 0;
    }

    // A missing state key is a normal first run: empty state and true. A stored value may be the
    // object itself or a JToken, and is deserialized and then validated. A failed check returns
    // false with state left as the loaded object. Only an exception resets it to a fresh empty
    // state.
    internal static bool TryLoadRelatedIncidentGateState(IReadOnlyDictionary<string, object> lastRunData, out RelatedIncidentGateState state)
    {
        state = new RelatedIncidentGateState();
        if (!lastRunData.TryGetValue(RelatedIncidentGateStateKey, out var value))
        {
            return true;
        }

        try
        {
            // Required.Always on Version and Pending makes ToObject throw when either is absent or
            // null. Any other stored type also throws, and both cases go to the catch.
            state = value switch
            {
                RelatedIncidentGateState existing => existing,
                JToken token => token.ToObject<RelatedIncidentGateState>()!,
                _ => throw new InvalidOperationException("Unsupported state value")
            };
            // Valid state has version 1, at most 500 groups and unique eids. Each group needs a
            // non-blank eid, a FirstHeldAt set, and at least one non-blank, distinct witness. A
            // retry window needs both ends set with From <= Through, and an AfterEid whenever
            // AfterClosedAt is present.
            return state != null &&
                state.Version == 1 &&
                state.Pending != null &&
                state.Pending.Count <= MaxPendingRelatedGroups &&
                state.Pending.Select(group => group.Eid).Distinct(StringComparer.Ordinal).Count() == state.Pending.Count &&
                state.Pending.All(group =>
                    !string.IsNullOrWhiteSpace(group.Eid) &&
                    group.FirstHeldAt != default &&
                    group.MemberSysIds is { Count: > 0 } &&
                    group.MemberSysIds.All(id => !string.IsNullOrWhiteSpace(id)) &&
                    group.MemberSysIds.Distinct(StringComparer.Ordinal).Count() == group.MemberSysIds.Count) &&
                (state.RetryWindow == null ||
                    state.RetryWindow.From != default &&
                    state.RetryWindow.Through != default &&
                    state.RetryWindow.From <= state.RetryWindow.Through &&
                    (!state.RetryWindow.AfterClosedAt.HasValue || !string.IsNullOrWhiteSpace(state.RetryWindow.AfterEid)));
        }
        catch
        {
            state = new RelatedIncidentGateState();
            return false;
        }
    }

    // For each eid, picks the earliest evcom comment (by cdts) that matches the EMS type-change
    // phrase and has a non-blank cpers, and joins persl for the name. matchIds is spliced into the
    // IN list as given, so the caller supplies it ready to use.
    internal static string SecondaryCallTakerAdditionalPersonnelQuery(string evcom, string persl, string matchIds)
    {
        // Under SQL Server's default setting, a NULL concatenated with text yields NULL. So fname
        // NULL drops the first name and its trailing space: "Ann" with no lname gives "Ann", and
        // both NULL give ''. That '' then becomes NULL.
        return $"""
            WITH SecondaryCallTakers AS (
                SELECT
                    e.eid AS [Eid],
                    NULLIF(LTRIM(RTRIM(e.cpers)), '') AS [PersonnelId],
                    NULLIF(LTRIM(RTRIM(COALESCE(cp.fname + ' ', '') + COALESCE(cp.lname, ''))), '') AS [Name],
                    '{SecondaryCallTakerType}' AS [Type],
                    ROW_NUMBER() OVER (
                        PARTITION BY e.eid
                        ORDER BY e.cdts
                    ) AS rn
                FROM {evcom} e WITH (NOLOCK)
                LEFT OUTER JOIN {persl} cp WITH (NOLOCK) ON e.cpers = cp.empid
                WHERE
                    e.eid IN ({matchIds})
                    AND e.comm LIKE '{EmsEventTypeChangeLikePattern}'
                    AND NULLIF(LTRIM(RTRIM(e.cpers)), '') IS NOT NULL
            )
            SELECT
                Eid,
                PersonnelId,
                Name,
                Type
            FROM SecondaryCallTakers
            WHERE rn = 1
            """;
    }

    // Both SYSID and ADDITIONAL_PERSONNEL are cast to varchar(64) and trimmed. A blank personnel
    // value becomes NULL, and ApplySecondaryCallTakersBySysId later skips those rows.
    internal static string SecondaryCallTakerViewQuery(string view, string persl, IReadOnlyList<string> sysIdParams)
    {
        return $"""
            SELECT
                LTRIM(RTRIM(CAST(v.SYSID AS varchar(64)))) AS [SysId],
                NULLIF(LTRIM(RTRIM(CAST(v.ADDITIONAL_PERSONNEL AS varchar(64)))), '') AS [PersonnelId],
                NULLIF(LTRIM(RTRIM(COALESCE(cp.fname + ' ', '') + COALESCE(cp.lname, ''))), '') AS [Name]
            FROM {view} v WITH (NOLOCK)
            LEFT OUTER JOIN {persl} cp WITH (NOLOCK)
                ON CAST(v.ADDITIONAL_PERSONNEL AS varchar(64)) COLLATE DATABASE_DEFAULT = cp.empid
            WHERE v.SYSID IN ({string.Join(",", sysIdParams)})
            """;
    }

    // Writes nothing when the step was neither attempted nor failed, so disabled child queries
    // produce no log line.
    internal static void LogChildRowCounts(ILogger logger, string kind, ChildRowCounts counts)
    {
        if (!counts.Attempted && !counts.QueryFailed)
        {
            return;
        }

        logger.Information("Hexagon {ChildKind} rows: returned={Returned}, applied={Applied}, unmatched={Unmatched}, query_failed={QueryFailed}, skipped={Skipped}", kind, counts.Returned, counts.Applied, counts.Unmatched, counts.QueryFailed, counts.Skipped);
    }

    // Identity is the SysId, or else the eid prefixed with "eid:" so it cannot collide with a
    // SysId of the same text. Rows with neither are each counted. Example: SysId "7", SysId "7",
    // eid-only "7" and an empty row give {"7", "eid:7"} plus one, which is 3.
    internal static int CountDistinctSourceIncidents(IEnumerable<CADIncidentRecord> records)
    {
        var identities = new HashSet<string>();
        var anonymous = 0;
        foreach (var record in records)
        {
            if (!string.IsNullOrEmpty(record.SysId))
            {
                identities.Add(record.SysId);
            }
            else if (!string.IsNullOrEmpty(record.Metadata))
            {
                identities.Add("eid:" + record.Metadata);
            }
            else
            {
                anonymous++;
            }
        }

        return identities.Count + anonymous;
    }

    // Accepts a strictly positive span shorter than one day. "01:30" gives 90 minutes. A bare "2"
    // parses as two days and "1.00:00" as one day, and both fall back to the one-hour default, as
    // do "0", negative spans and unparsable text.
    internal static TimeSpan ResolveSplitDuration(string? timeSplitParam)
    {
        if (timeSplitParam != null && TimeSpan.TryParse(timeSplitParam, out var split) && split > TimeSpan.Zero && split < TimeSpan.FromDays(1))
        {
            return split;
        }

        return DefaultTimeSplit;
    }

    // Every table name is quoted through SqlIdentifierUtils from its view.* override or a [dbo]
    // default. The sources for the call table, an_al and history are null when their feature is
    // off, and the secondary view is quoted only when configured.
    internal static SourceNames ResolveSourceNames(IJobExecutionContext context, bool omitCommonEventCall, bool useInitialLocationFromHistory)
    {
        var agencyEvent = SqlIdentifierUtils.QuoteParam(context, "view.agency_event", "[dbo].[agency_event]", 4);
        var commonEvent = SqlIdentifierUtils.QuoteParam(context, "view.common_event", "[dbo].[common_event]", 4);
        var commonEventCall = omitCommonEventCall ? null : SqlIdentifierUtils.QuoteParam(context, "view.common_event_call", "[dbo].[common_event_call]", 4);
        var commonEventHistory = useInitialLocationFromHistory ? SqlIdentifierUtils.QuoteParam(context, "view.common_event_history", "[dbo].[common_event_history]", 4) : null;
        var anAl = omitCommonEventCall ? null : SqlIdentifierUtils.QuoteParam(context, "view.an_al", "[dbo].[an_al]", 4);
        var evcom = SqlIdentifierUtils.QuoteParam(context, "view.evcom", "[dbo].[evcom]", 4);
        var persl = SqlIdentifierUtils.QuoteParam(context, "view.persl", "[dbo].[persl]", 4);
        var unHi = SqlIdentifierUtils.QuoteParam(context, "view.un_hi", "[dbo].[un_hi]", 4);
        var unHiPersl = SqlIdentifierUtils.QuoteParam(context, "view.un_hi_persl", "[dbo].[un_hi_persl]", 4);
        var secondaryCallTakerView = QuartzUtils.TrimmedParam(context, SecondaryCallTakerViewKey);
        return new SourceNames(
            agencyEvent,
            commonEvent,
            commonEventCall,
            commonEventHistory,
            anAl,
            evcom,
            persl,
            unHi,
            unHiPersl,
            secondaryCallTakerView != null ? SqlIdentifierUtils.Quote(secondaryCallTakerView, SecondaryCallTakerViewKey, 4) : null);
    }

    // SELECT TOP 0 returns no rows but still exposes the result schema, so the column names are
    // read without scanning data. commonEventSource is concatenated directly, so it must already
    // be quoted.
    internal static CommonEventColumns ReadCommonEventColumns(IDbConnection connection, string commonEventSource, ILogger logger)
    {
        try
        {
            using (var reader = connection.ExecuteReader("SELECT TOP 0 * FROM " + commonEventSource, commandTimeout: QueryTimeoutSeconds))
            {
                var schema = reader.GetSchemaTable();
                if (schema == null)
                {
                    // A missing schema, or any failure in the catch below, falls back to the fixed
                    // legacy column set, so the location SQL keeps working with the older columns.
                    return CommonEventColumns.AssumeLegacyLocationColumns();
                }

                var columns = schema.Rows
                    .Cast<DataRow>()
                    .Select(row => row["ColumnName"]?.ToString())
                    .Where(column => !string.IsNullOrWhiteSpace(column))
                    .Select(column => column!);
                return CommonEventColumns.From(columns);
            }
        }
        catch (Exception ex)
        {
            logger.Warning(ex, "Could not inspect Hexagon common_event schema; preserving legacy location columns and omitting optional structured location fields");
            return CommonEventColumns.AssumeLegacyLocationColumns();
        }
    }

    // Trims the case number and turns blanks into NULL. When the option is off the projection is a
    // literal NULL.
    internal static string BuildCaseNumberField(bool useProqaCaseNumber)
    {
        return useProqaCaseNumber ? "NULLIF(LTRIM(RTRIM(a.ProQA_CASE_NUM)), '')" : "NULL";
    }

    // The column name comes from configuration, defaults to see_cp, and is quoted as a single-part
    // identifier. Y and N map to readable text, and any other value becomes NULL.
    internal static string BuildSeeCpContextField(IJobExecutionContext context, bool addSeeCpContext)
    {
        if (!addSeeCpContext)
        {
            return "NULL";
        }

        var column = SqlIdentifierUtils.QuoteParam(context, SeeCpColumnConnectorKey, "see_cp", 1);
        return $"CASE WHEN c.{column} = 'Y' THEN 'CallerContact: Yes' WHEN c.{column} = 'N' THEN 'CallerContact: No' ELSE NULL END";
    }

    // A null column set means the legacy columns, so older callers get the same location
    // expression as before the schema check.
    internal static string BuildLocationField(bool omitCommonEventCall, bool useXstreetFallback, CommonEventColumns? commonEventColumns = null)
    {
        commonEventColumns ??= CommonEventColumns.AssumeLegacyLocationColumns();
        return BuildBaseLocationExpression(omitCommonEventCall, useXstreetFallback, commonEventColumns);
    }

    // Each structured location field is a trimmed expression when its column exists and a typed
    // NULL otherwise, so the result always has the same columns and types. Building, Floor, City,
    // State, Zip, Subdivision, MapPage and County are always NULL here. The aliases match the
    // property names Dapper maps into.
    internal static string StructuredLocationFieldsSelect(string additionalFieldsPayloadSelect, CommonEventColumns? commonEventColumns = null)
    {
        commonEventColumns ??= CommonEventColumns.AssumeLegacyLocationColumns();
        return $"""
            {CommonplaceOrLocComExpression(commonEventColumns) ?? NullString()} [LocationName],
            {TrimmedCommonEventColumn("estnum", commonEventColumns) ?? NullString()} [StreetNumber],
            {StreetNameExpression(commonEventColumns) ?? NullString()} [StreetName],
            {TrimmedCommonEventColumn("eapt", commonEventColumns) ?? NullString()} [Apartment],
            CAST(NULL AS NVARCHAR(MAX)) [Building],
            CAST(NULL AS NVARCHAR(MAX)) [Floor],
            CAST(NULL AS NVARCHAR(MAX)) [City],
            {TrimmedCommonEventColumn("emun", commonEventColumns) ?? NullString()} [Municipality],
            CAST(NULL AS NVARCHAR(MAX)) [State],
            CAST(NULL AS NVARCHAR(MAX)) [Zip],
            CAST(NULL AS NVARCHAR(MAX)) [Subdivision],
            {TrimmedCommonEventColumn("xstreet1", commonEventColumns) ?? NullString()} [CrossStreet1],
            {TrimmedCommonEventColumn("xstreet2", commonEventColumns) ?? NullString()} [CrossStreet2],
            CAST(NULL AS NVARCHAR(MAX)) [MapPage],
            CAST(NULL AS NVARCHAR(MAX)) [County],
            {additionalFieldsPayloadSelect} [AdditionalIncidentFieldsJson]
            """;
    }

    // Turns the additional_fields JSON object into token-to-SQL mappings in property order. Empty
    // input or "{}" gives none. A bad entry is skipped with a warning while the rest are kept.
    // Example: {"Zone":"c.zone_code"} maps Zone to the trimmed c.[zone_code] when that column
    // exists.
    internal static IReadOnlyList<AdditionalFieldMapping> ParseAdditionalFieldMappings(string? additionalFieldsJson, CommonEventColumns? commonEventColumns = null, ILogger? logger = null)
    {
        commonEventColumns ??= CommonEventColumns.AssumeLegacyLocationColumns();
        if (string.IsNullOrWhiteSpace(additionalFieldsJson) || additionalFieldsJson.Trim() == "{}")
        {
            return Array.Empty<AdditionalFieldMapping>();
        }

        try
        {
            using var document = JsonDocument.Parse(additionalFieldsJson);
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                logger?.Warning("Hexagon additional_fields must be a JSON object; ignoring configured value");
                return Array.Empty<AdditionalFieldMapping>();
            }

            var mappings = new List<AdditionalFieldMapping>();
            foreach (var property in document.RootElement.EnumerateObject())
            {
                // The token becomes a column alias in the FOR JSON or FOR XML payload, so it must
                // pass AdditionalFieldUtils.IsValidToken first.
                var token = property.Name.Trim();
                if (!AdditionalFieldUtils.IsValidToken(token))
                {
                    logger?.Warning("Hexagon additional_fields token {Token} is not a safe mask identifier; skipping", property.Name);
                    continue;
                }

                if (CanonicalLocationTokens.Contains(token))
                {
                    logger?.Warning("Hexagon additional_fields token {Token} duplicates a canonical location token; skipping", token);
                    continue;
                }

                if (property.Value.ValueKind != JsonValueKind.String)
                {
                    logger?.Warning("Hexagon additional_fields token {Token} must map to a string source key; skipping", token);
                    continue;
                }

                // A blank source string is dropped silently, with no warning, unlike the other
                // rejected entries.
                var source = property.Value.GetString()?.Trim();
                if (string.IsNullOrWhiteSpace(source))
                {
                    continue;
                }

                // A null expression means the source is neither a known alias nor an existing
                // column that passes the identifier check.
                var expression = ResolveAdditionalFieldExpression(source, commonEventColumns);
                if (expression == null)
                {
                    logger?.Warning("Hexagon additional_fields source {Source} for token {Token} is not a known source, safe column identifier, or present common_event column; skipping", source, token);
                    continue;
                }

                mappings.Add(new AdditionalFieldMapping(token, source, expression));
            }

            return mappings;
        }
        catch (JsonException ex)
        {
            logger?.Warning(ex, "Hexagon additional_fields is not valid JSON; ignoring configured value");
            return Array.Empty<AdditionalFieldMapping>();
        }
    }

    // True when any error in the exception meets the rule below.
    internal static bool IsJsonProjectionUnsupported(SqlException exception)
    {
        return exception.Errors.Cast<SqlError>().Any(error => IsJsonProjectionUnsupported(error.Number, error.Message));
    }

    internal static bool IsJsonProjectionUnsupported(int errorNumber, string message)
    {
        // Only error number 102 whose message mentions JSON or WITHOUT_ARRAY_WRAPPER qualifies.
        // Other syntax errors are not treated as a missing JSON feature.
        return errorNumber == 102 &&
            (message.Contains("JSON", StringComparison.OrdinalIgnoreCase) ||
             message.Contains("WITHOUT_ARRAY_WRAPPER", StringComparison.OrdinalIgnoreCase));
    }

    // Produces a correlated scalar subquery that returns one object of token-named fields for the
    // current row. With no mappings it is a typed NULL.
    internal static string BuildAdditionalFieldsPayloadSelect(IReadOnlyCollection<AdditionalFieldMapping> additionalFieldMappings, bool supportsJsonProjection)
    {
        if (additionalFieldMappings.Count == 0)
        {
            return "CAST(NULL AS NVARCHAR(MAX))";
        }

        var fields = string.Join("," + Environment.NewLine, additionalFieldMappings.Select(mapping => $"                {mapping.SqlExpression} AS [{mapping.Token}]"));
        var select = string.Join(Environment.NewLine, "    SELECT", fields);
        // The XML form renders as <fields><Zone>...</Zone></fields>, cast to NVARCHAR(MAX). FOR
        // XML PATH leaves out elements whose value is NULL.
        if (!supportsJsonProjection)
        {
            return $"CAST(({Environment.NewLine}{select}{Environment.NewLine}    FOR XML PATH('fields'), TYPE{Environment.NewLine}) AS NVARCHAR(MAX))";
        }

        // The JSON form renders as {"Zone":"..."}. FOR JSON leaves out NULL properties by default,
        // so an empty mapped value does not appear in the payload.
        return $"({Environment.NewLine}{select}{Environment.NewLine}    FOR JSON PATH, WITHOUT_ARRAY_WRAPPER{Environment.NewLine})";
    }

    // The default column set here assumes all columns exist. Without a column set, any identifier
    // that passes the regex is accepted.
    internal static string? ResolveAdditionalFieldExpression(string source, CommonEventColumns? commonEventColumns = null)
    {
        commonEventColumns ??= CommonEventColumns.AssumeAll();
        var column = source.Trim();
        // The "c." prefix is stripped case-insensitively, so "c.xstreet1", "C.xstreet1" and
        // "xstreet1" resolve the same way.
        if (column.StartsWith("c.", StringComparison.OrdinalIgnoreCase))
        {
            column = column.Substring(2);
        }

        // Friendly aliases map to the same built expressions as the structured fields: "unit"
        // resolves to eapt and "street_name" to the joined street expression. Any other name must
        // pass the identifier regex and exist in the column set. It is converted to NVARCHAR(MAX),
        // trimmed, and blank becomes NULL.
        return column.ToLowerInvariant() switch
        {
            "location_name" or "locationname" => CommonplaceOrLocComExpression(commonEventColumns),
            "street_number" or "streetnumber" or "estnum" => TrimmedCommonEventColumn("estnum", commonEventColumns),
            "street_name" or "streetname" => StreetNameExpression(commonEventColumns),
            "apartment" or "unit" or "eapt" => TrimmedCommonEventColumn("eapt", commonEventColumns),
            "municipality" or "emun" => TrimmedCommonEventColumn("emun", commonEventColumns),
            "crossstreet1" or "cross_street_1" or "xstreet1" => TrimmedCommonEventColumn("xstreet1", commonEventColumns),
            "crossstreet2" or "cross_street_2" or "xstreet2" => TrimmedCommonEventColumn("xstreet2", commonEventColumns),
            "ecompl" => TrimmedCommonEventColumn("ecompl", commonEventColumns),
            "loc_com" => commonEventColumns.Has("loc_com") ? "NULLIF(LTRIM(RTRIM(" + CleanedLocComExpression() + ")), '')" : null,
            "elocation" => TrimmedCommonEventColumn("elocation", commonEventColumns),
            "efeanme" => TrimmedCommonEventColumn("efeanme", commonEventColumns),
            "edirsuf" => TrimmedCommonEventColumn("edirsuf", commonEventColumns),
            "efeatyp" => TrimmedCommonEventColumn("efeatyp", commonEventColumns),
            _ when HexagonSourceIdentifierRegex.IsMatch(column) && commonEventColumns.Has(column) => TrimmedNullIfBlank("CONVERT(NVARCHAR(MAX), c.[" + column + "])"),
            _ => null
        };
    }

    // With the call join kept, Location is c.elocation, with blanks falling back to the
    // cross-street expression when that is enabled. With the call join omitted, Location is built
    // from estnum, efeanme, edirsuf and efeatyp, joined with spaces.
    private static string BuildBaseLocationExpression(bool omitCommonEventCall, bool useXstreetFallback, CommonEventColumns commonEventColumns)
    {
        var xstreetFallback = useXstreetFallback ? XstreetFallbackExpression(commonEventColumns) : null;
        if (!omitCommonEventCall)
        {
            return xstreetFallback != null
                ? "COALESCE(NULLIF(RTRIM(c.elocation), ''), " + xstreetFallback + ")"
                : "c.elocation";
        }

        // Missing columns are left out of the join, and if none exist the address is a typed NULL.
        var address = SpaceJoinedExpression(
        [
            TrimmedCommonEventColumn("estnum", commonEventColumns),
            TrimmedCommonEventColumn("efeanme", commonEventColumns),
            TrimmedCommonEventColumn("edirsuf", commonEventColumns),
            TrimmedCommonEventColumn("efeatyp", commonEventColumns)
        ]) ?? NullString();
        if (xstreetFallback == null)
        {
            return address;
        }

        return $"COALESCE(NULLIF(RTRIM({address}), ''), {xstreetFallback})";
    }

    // A typed NULL gives the column NVARCHAR(MAX) type even when it has no source.
    private static string NullString()
    {
        return "CAST(NULL AS NVARCHAR(MAX))";
    }

    // Trims both sides and turns an empty result into NULL, so blank and absent values look the
    // same to callers.
    private static string TrimmedNullIfBlank(string column)
    {
        return "NULLIF(LTRIM(RTRIM(" + column + ")), '')";
    }

    // Drops fragments that are null or blank, which are the ones for columns that do not exist.
    private static IReadOnlyList<string> ExistingExpressions(IEnumerable<string?> expressions)
    {
        return expressions.Where(expression => !string.IsNullOrWhiteSpace(expression)).Select(expression => expression!).ToList();
    }

    // Joins fragments with single spaces and returns null when none exist. Example: '12', 'MAIN',
    // NULL, 'ST' gives '12 MAIN ST'. With a NULL first part the text starts with a space, and the
    // outer trim removes it.
    private static string? SpaceJoinedExpression(IEnumerable<string?> expressions)
    {
        var parts = ExistingExpressions(expressions);
        if (parts.Count == 0)
        {
            return null;
        }

        List<string> lines =
        [
            "NULLIF(LTRIM(RTRIM(",
            "    COALESCE(" + parts[0] + ", '')"
        ];
        // A later part adds a space only when it is not NULL, so missing middle parts leave no
        // double spaces.
        lines.AddRange(parts.Skip(1).Select(part => $"    + CASE WHEN {part} IS NOT NULL THEN ' ' + {part} ELSE '' END"));
        lines.Add(")), '')");
        return string.Join(Environment.NewLine, lines);
    }

    // Returns null for an absent column, so callers can drop the fragment rather than reference a
    // column that does not exist.
    private static string? TrimmedCommonEventColumn(string column, CommonEventColumns commonEventColumns)
    {
        return commonEventColumns.Has(column) ? TrimmedNullIfBlank("c." + column) : null;
    }

    // Street name is the feature name, direction suffix and feature type, joined with spaces.
    private static string? StreetNameExpression(CommonEventColumns commonEventColumns)
    {
        return SpaceJoinedExpression(
        [
            TrimmedCommonEventColumn("efeanme", commonEventColumns),
            TrimmedCommonEventColumn("edirsuf", commonEventColumns),
            TrimmedCommonEventColumn("efeatyp", commonEventColumns)
        ]);
    }

    // Prefers ecompl and falls back to the cleaned loc_com. Each input is already blank-to-NULL,
    // so a blank ecompl lets COALESCE reach loc_com.
    private static string? CommonplaceOrLocComExpression(CommonEventColumns commonEventColumns)
    {
        var expressions = ExistingExpressions(
        [
            TrimmedCommonEventColumn("ecompl", commonEventColumns),
            commonEventColumns.Has("loc_com") ? CleanedLocComExpression() : null
        ]);
        if (expressions.Count == 0)
        {
            return null;
        }

        // With only one column present, COALESCE is skipped and that expression is used directly.
        var expression = expressions.Count == 1
            ? expressions[0]
            : "COALESCE(" + string.Join("," + Environment.NewLine, expressions) + ")";
        return "NULLIF(LTRIM(RTRIM(\r\n    " + expression + "\r\n)), '')";
    }

    // Removes a single leading '@' or '#' from the trimmed loc_com. '@CITY HALL' becomes 'CITY
    // HALL', and a lone '#' becomes empty.
    private static string CleanedLocComExpression()
    {
        var trimmed = "LTRIM(RTRIM(c.loc_com))";
        return $"""
            CASE
                WHEN LEFT({trimmed}, 1) IN ('@', '#') THEN SUBSTRING({trimmed}, 2, LEN({trimmed}))
                ELSE {trimmed}
            END
            """;
    }

    // Builds "xstreet1 / xstreet2" and then appends efeanme and edirsuf with spaces. Example:
    // 'OAK', 'ELM', 'MAIN', NULL gives 'OAK / ELM MAIN'. It is null when none of the four columns
    // exist.
    private static string? XstreetFallbackExpression(CommonEventColumns commonEventColumns)
    {
        var xstreet1 = TrimmedCommonEventColumn("xstreet1", commonEventColumns);
        var xstreet2 = TrimmedCommonEventColumn("xstreet2", commonEventColumns);
        var suffixes = ExistingExpressions(
        [
            TrimmedCommonEventColumn("efeanme", commonEventColumns),
            TrimmedCommonEventColumn("edirsuf", commonEventColumns)
        ]);
        if (xstreet1 == null && xstreet2 == null && suffixes.Count == 0)
        {
            return null;
        }

        // A missing xstreet1 column becomes a literal NULL inside COALESCE, so the text starts
        // empty.
        List<string> lines =
        [
            "NULLIF(RTRIM(LTRIM(",
            "    COALESCE(" + (xstreet1 ?? "NULL") + ", '')"
        ];
        // The " / " separator is written only when both cross streets are non-NULL on the row.
        if (xstreet1 != null && xstreet2 != null)
        {
            lines.Add($"    + CASE WHEN {xstreet1} IS NOT NULL AND {xstreet2} IS NOT NULL THEN ' / ' ELSE '' END");
        }

        if (xstreet2 != null)
        {
            lines.Add("    + COALESCE(" + xstreet2 + ", '')");
        }

        lines.AddRange(suffixes.Select(part => $"    + CASE WHEN {part} IS NOT NULL THEN ' ' + {part} ELSE '' END"));
        lines.Add(")), '')");
        return string.Join(Environment.NewLine, lines);
    }

    // Adds each eid's secondary call taker to every incident sharing that eid. incidentsByEid must
    // be keyed by trimmed eids, because the row's eid is trimmed before lookup.
    internal static void ApplySecondaryCallTakers(IReadOnlyDictionary<string, List<CADIncidentRecord>> incidentsByEid, IEnumerable<SecondaryCallTakerAdditionalPersonnelRecord> secondaryCallTakers)
    {
        foreach (var secondaryCallTaker in secondaryCallTakers)
        {
            var eid = secondaryCallTaker.Eid?.Trim();
            var personnelId = secondaryCallTaker.PersonnelId?.Trim();
            // Rows with a blank eid or personnel id, or an eid not in this batch, are skipped
            // without counting.
            if (string.IsNullOrWhiteSpace(eid) || string.IsNullOrWhiteSpace(personnelId) || !incidentsByEid.TryGetValue(eid, out var incidents))
            {
                continue;
            }

            // The query's Type column wins when present. A blank Type falls back to
            // SECONDARY_CALL_TAKER.
            var type = string.IsNullOrWhiteSpace(secondaryCallTaker.Type) ? SecondaryCallTakerType : secondaryCallTaker.Type.Trim();
            foreach (var incident in incidents)
            {
                AddSecondaryCallTaker(incident, personnelId, secondaryCallTaker.Name, type);
            }
        }
    }

    // Attempted is set even when no rows come back. Each row adds to Returned and then to exactly
    // one of Skipped (blank personnel), Unmatched (blank or unknown SysId) or Applied. Applied
    // counts rows, not incidents changed.
    internal static void ApplySecondaryCallTakersBySysId(IReadOnlyDictionary<string, CADIncidentRecord> incidentsBySysId, IEnumerable<SecondaryCallTakerViewRecord> rows, ChildRowCounts counts)
    {
        counts.Attempted = true;
        // Keys are re-keyed by trimmed SysId and grouped, so entries differing only in padding
        // share one list and all receive the row.
        var incidentsByTrimmedSysId = incidentsBySysId
            .GroupBy(pair => pair.Key.Trim(), StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.Select(pair => pair.Value).ToList(), StringComparer.Ordinal);
        foreach (var row in rows)
        {
            counts.Returned++;
            var sysId = row.SysId?.Trim();
            var personnelId = row.PersonnelId?.Trim();
            if (string.IsNullOrWhiteSpace(personnelId))
            {
                counts.Skipped++;
                continue;
            }

            if (string.IsNullOrWhiteSpace(sysId) || !incidentsByTrimmedSysId.TryGetValue(sysId, out var incidents))
            {
                counts.Unmatched++;
                continue;
            }

            counts.Applied++;
            foreach (var incident in incidents)
            {
                AddSecondaryCallTaker(incident, personnelId, row.Name, SecondaryCallTakerType);
            }
        }
    }

    // Creates the list on first use and skips a personnel id and type pair already present,
    // compared trimmed and case-insensitively. A blank name is stored as null.
    private static void AddSecondaryCallTaker(CADIncidentRecord incident, string personnelId, string? name, string type)
    {
        incident.AdditionalPersonnel ??= new List<CADAdditionalPersonnel>();
        if (incident.AdditionalPersonnel.Any(existing =>
                string.Equals(existing.PersonnelId?.Trim(), personnelId, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(existing.Type?.Trim(), type, StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }

        incident.AdditionalPersonnel.Add(new CADAdditionalPersonnel
        {
            PersonnelId = personnelId,
            Name = string.IsNullOrWhiteSpace(name) ? null : name.Trim(),
            Type = type
        });
    }

    // With the option on, the initial type replaces the final one only when the initial type is
    // non-blank. Otherwise the final type stays.
    internal static void ApplyIncidentTypePreference(IEnumerable<CADIncidentRecord> incidents, bool useInitialIncidentType)
    {
        if (!useInitialIncidentType)
        {
            return;
        }

        foreach (var incident in incidents)
        {
            if (!string.IsNullOrWhiteSpace(incident.InitialIncidentType))
            {
                incident.IncidentType = incident.InitialIncidentType;
            }
        }
    }

    // Picks one history entry per trimmed eid and copies all sixteen location fields onto every
    // incident with that eid, nulls included. It returns the number of incidents changed. Entries
    // with a blank eid or Location are ignored.
    internal static int ApplyInitialLocations(IEnumerable<CADIncidentRecord> incidents, IEnumerable<InitialLocationHistoryEntry> historyEntries)
    {
        // Numbered revisions come before unnumbered ones, then the lowest number, then the
        // earliest RevisionTimestamp compared as text. Example: revisions 3, 1 and null pick
        // revision 1.
        var initialByEid = historyEntries
            .Where(entry => !string.IsNullOrWhiteSpace(entry.Eid) && !string.IsNullOrWhiteSpace(entry.Location))
            .GroupBy(entry => entry.Eid!.Trim())
            .ToDictionary(
                group => group.Key,
                group => group
                    .OrderBy(entry => !entry.RevisionNumber.HasValue)
                    .ThenBy(entry => entry.RevisionNumber)
                    .ThenBy(entry => entry.RevisionTimestamp)
                    .First());
        var applied = 0;
        foreach (var incident in incidents)
        {
            var eid = incident.Metadata?.Trim();
            if (string.IsNullOrWhiteSpace(eid) || !initialByEid.TryGetValue(eid, out var initial))
            {
                continue;
            }

            incident.Location = initial.Location;
            incident.LocationName = initial.LocationName;
            incident.StreetNumber = initial.StreetNumber;
            incident.StreetName = initial.StreetName;
            incident.Apartment = initial.Apartment;
            incident.Building = initial.Building;
            incident.Floor = initial.Floor;
            incident.City = initial.City;
            incident.Municipality = initial.Municipality;
            incident.State = initial.State;
            incident.Zip = initial.Zip;
            incident.Subdivision = initial.Subdivision;
            incident.CrossStreet1 = initial.CrossStreet1;
            incident.CrossStreet2 = initial.CrossStreet2;
            incident.MapPage = initial.MapPage;
            incident.County = initial.County;
            applied++;
        }

        return applied;
    }

    // Matches eid, number and agency exactly, with no trimming. It returns the lowest-numbered
    // revision's type, puts null revisions last, and gives null when nothing matches.
    internal static string? SelectInitialIncidentType(CADIncidentRecord incident, IEnumerable<IncidentTypeHistoryEntry> initialTypes)
    {
        return initialTypes
            .Where(init => incident.Metadata == init.Eid && incident.Number == init.Num1 && incident.Agency == init.AgencyId && !string.IsNullOrWhiteSpace(init.IncidentType))
            .OrderBy(init => !init.RevisionNumber.HasValue)
            .ThenBy(init => init.RevisionNumber)
            .Select(init => init.IncidentType)
            .FirstOrDefault();
    }

    // Returns an empty list with success when no incident has both a number and an agency. A
    // failing query is swallowed and reported as Succeeded=false with an empty list.
    private async Task<(List<IncidentTypeHistoryEntry> Records, bool Succeeded)> QueryInitialIncidentTypes(IDbConnection connection, IEnumerable<CADIncidentRecord> incidents, bool useSubtype, int? commandTimeout = null)
    {
        // Materialized once because the sequence is enumerated twice, for numbers and for
        // agencies.
        incidents = incidents.ToList();
        // With subtypes, the type is tycod-sub_tycod: 'FIRE' and 'ALARM' give 'FIRE-ALARM'. A
        // blank or 'default' subtype gives 'FIRE', and a blank tycod gives the subtype alone.
        // Without subtypes the type is tycod, falling back to sub_tycod.
        var incidentTypeField = useSubtype
            ? """
              CASE
                  WHEN COALESCE(sub_tycod, '') = '' THEN NULLIF(tycod, '')
                  WHEN sub_tycod = 'default' THEN NULLIF(tycod, '')
                  WHEN COALESCE(tycod, '') = '' THEN sub_tycod
                  ELSE tycod + '-' + sub_tycod
                  END
              """
            : "COALESCE(NULLIF(tycod, ''), NULLIF(sub_tycod, ''))";
        var numbers = incidents.Where(x => x.Number != null).Select(x => x.Number!).Distinct().ToList();
        var agencies = incidents.Where(x => x.Agency != null).Select(x => x.Agency!).Distinct().ToList();
        if (numbers.Count == 0 || agencies.Count == 0)
        {
            return ([], true);
        }

        var parameters = new DynamicParameters();
        var numberParams = numbers.Select((value, i) =>
        {
            var name = $"@num1_{i}";
            // Numbers are bound as AnsiString of size 12. Agencies are bound as AnsiString with no
            // size.
            parameters.Add(name, value, DbType.AnsiString, size: 12);
            return name;
        }).ToList();
        var agencyParams = agencies.Select((value, i) =>
        {
            var name = $"@agId_{i}";
            parameters.Add(name, value, DbType.AnsiString);
            return name;
        }).ToList();
        // Filtering on number IN and agency IN can return rows for number and agency pairs not in
        // the batch. SelectInitialIncidentType then keeps only exact eid, number and agency
        // matches. The table is read by the bare name agency_event_history, and no view.* override
        // applies to it.
        var query = $"""
            SELECT
                {incidentTypeField} AS IncidentType,
                eid AS Eid,
                num_1 AS Num1,
                ag_id AS AgencyId,
                rev_num AS RevisionNumber
            FROM agency_event_history
            WHERE
                num_1 IN ({string.Join(",", numberParams)})
                AND ag_id IN ({string.Join(",", agencyParams)})
            """;
        var result = new List<IncidentTypeHistoryEntry>();
        var querySucceeded = true;
        try
        {
            result = (await this.LoggedQuery<IncidentTypeHistoryEntry>(connection, query, parameters, commandTimeout, LogEventLevel.Verbose)).ToList();
        }
        catch
        {
            querySucceeded = false;
            Logger.Verbose("Continuing without initial incident types");
        }

        return (result, querySucceeded);
    }

    // Looks up location history for the distinct trimmed eids of the incidents. An empty eid list
    // returns success without querying. Any failure is logged and returned as Succeeded=false with
    // no entries.
    private async Task<(List<InitialLocationHistoryEntry> Records, bool Succeeded)> QueryInitialLocations(IDbConnection connection, string commonEventHistory, bool useXstreetFallback, IEnumerable<CADIncidentRecord> incidents, bool useCommittedRead, int? commandTimeout = null)
    {
        var eids = incidents
            .Where(incident => !string.IsNullOrWhiteSpace(incident.Metadata))
            .Select(incident => incident.Metadata!.Trim())
            .Distinct()
            .ToList();
        if (eids.Count == 0)
        {
            return ([], true);
        }

        try
        {
            // The history table's own schema is read, so the structured fields only reference
            // columns that table has.
            var historyColumns = ReadCommonEventColumns(connection, commonEventHistory, Logger);
            if (useXstreetFallback && !historyColumns.Has("xstreet1") && !historyColumns.Has("xstreet2"))
            {
                Logger.Warning("xstreet_fallback is configured but xstreet1 and xstreet2 are not present in {Table} schema; xstreet fallback is disabled for the initial-location query", commonEventHistory);
            }

            var query = BuildInitialLocationsQuery(commonEventHistory, useXstreetFallback, historyColumns);
            // Committed reads strip the NOLOCK hint from the built query.
            if (useCommittedRead)
            {
                query = query.Replace(" WITH (NOLOCK)", string.Empty, StringComparison.OrdinalIgnoreCase);
            }

            var entries = (await this.LoggedQuery<InitialLocationHistoryEntry>(connection, query, new { Eids = eids }, commandTimeout, LogEventLevel.Warning)).ToList();
            return (entries, true);
        }
        catch (Exception ex)
        {
            Logger.Error(ex, useCommittedRead
                ? "Failed to query initial location from {Table}; gated records will remain held"
                : "Failed to query initial location from {Table}; upload will proceed without the override", commonEventHistory);
            // The log message differs by mode. Under committed reads the gated records stay held,
            // and otherwise upload goes ahead without the initial-location override.
            return ([], false);
        }
    }

    // Always takes the omitted-call branch of the location builder, so Location is built from the
    // address parts (plus the optional cross-street fallback), never from elocation. The
    // additional-fields payload is always a typed NULL here. Dapper expands @Eids into a parameter
    // list.
    internal static string BuildInitialLocationsQuery(string commonEventHistory, bool useXstreetFallback, CommonEventColumns historyColumns)
    {
        var locationField = BuildLocationField(true, useXstreetFallback, historyColumns);
        var structuredFields = StructuredLocationFieldsSelect(BuildAdditionalFieldsPayloadSelect(Array.Empty<AdditionalFieldMapping>(), false), historyColumns);
        return $"SELECT\r\n    c.eid AS Eid,\r\n    c.rev_num AS RevisionNumber,\r\n    c.rev_dts AS RevisionTimestamp,\r\n    {locationField} [Location],\r\n    {structuredFields}\r\nFROM {commonEventHistory} c WITH (NOLOCK)\r\nWHERE c.eid IN @Eids";
    }

    // Gate state serialized with Newtonsoft into run data. RetryWindow is null unless admission
    // overflowed.
    internal sealed class RelatedIncidentGateState
    {
        public RelatedIncidentRetryWindow? RetryWindow { get; set; }

        /// <summary>
        /// Required.Always makes deserialization fail when Version or Pending is missing or null,
        /// which the loader treats as invalid state.
        /// </summary>
        [Newtonsoft.Json.JsonProperty(Required = Newtonsoft.Json.Required.Always)]
        public int Version { get; set; } = 1;

        [Newtonsoft.Json.JsonProperty(Required = Newtonsoft.Json.Required.Always)]
        public List<RelatedIncidentPendingGroup> Pending { get; set; } = new();
    }

    // One held eid group. FirstHeldAt starts the 24-hour limit. TimeoutReached is stored so the
    // limit applies across runs. MemberSysIds is the witness set, which only grows and is kept
    // sorted and distinct.
    internal sealed class RelatedIncidentPendingGroup
    {
        public DateTime FirstHeldAt { get; set; }
        public bool TimeoutReached { get; set; }
        public string Eid { get; set; } = string.Empty;
        public List<string> MemberSysIds { get; set; } = new();
    }

    // A fixed [From, Through] range being re-processed after overflow. AfterClosedAt and AfterEid
    // form an exclusive resume key checked by IsAfterRetryPrefix.
    internal sealed class RelatedIncidentRetryWindow
    {
        public DateTime From { get; set; }
        public DateTime Through { get; set; }
        public DateTime? AfterClosedAt { get; set; }
        public string? AfterEid { get; set; }
    }

    // One agency_event row of a pending group, read by the membership query.
    internal sealed class RelatedIncidentMember
    {
        public string? RawClosedAt { get; set; }
        /// <summary>
        /// Null when xdts is blank, since the query turns blanks into NULL before conversion.
        /// RawClosedAt keeps the raw text.
        /// </summary>
        public DateTime? ClosedAt { get; set; }
        public string Eid { get; set; } = string.Empty;
        public string SysId { get; set; } = string.Empty;
    }

    // Result of one gate pass. UploadIds maps each ready eid to the SysIds actually placed in
    // Records. InitialTerminalIds holds the terminal members recorded at gate time, which
    // StableRelatedIncidentGroups checks timed-out groups against.
    internal sealed record RelatedIncidentGateRun(
        List<CADIncidentRecord> Records,
        HashSet<string> ReadyEids,
        Dictionary<string, HashSet<string>> UploadIds,
        DateTime? SafeCursor,
        bool AdmissionIncomplete,
        int SourceRecordsRead,
        HashSet<string> TimedOutEids,
        Dictionary<string, HashSet<string>> InitialTerminalIds);

    // Per-run tally for one child lookup. LogChildRowCounts prints it only when Attempted or
    // QueryFailed is set.
    internal sealed class ChildRowCounts
    {
        public bool Attempted { get; set; }
        public int Returned { get; set; }
        public int Applied { get; set; }
        public int Unmatched { get; set; }
        public int Skipped { get; set; }
        public bool QueryFailed { get; set; }
    }

    // Either an explicit case-insensitive column list, or a mode where Has reports every column as
    // present.
    internal sealed class CommonEventColumns
    {
        private readonly IReadOnlySet<string> _columns;
        private readonly bool _assumeAllColumns;

        private CommonEventColumns(IReadOnlySet<string> columns, bool assumeAllColumns)
        {
            _columns = columns;
            _assumeAllColumns = assumeAllColumns;
        }

        /// <summary>
        /// Has always returns true in this mode, so any identifier that passes the regex is
        /// accepted.
        /// </summary>
        public static CommonEventColumns AssumeAll()
        {
            return new CommonEventColumns(new HashSet<string>(StringComparer.OrdinalIgnoreCase), true);
        }

        /// <summary>
        /// The eleven location columns assumed when the real schema cannot be read.
        /// </summary>
        public static CommonEventColumns AssumeLegacyLocationColumns()
        {
            return From(["elocation", "estnum", "efeanme", "edirsuf", "efeatyp", "xstreet1", "xstreet2", "emun", "eapt", "ecompl", "loc_com"]);
        }

        /// <summary>
        /// Blank names are dropped and matching ignores case, so "ELOCATION" and "elocation" are
        /// the same column.
        /// </summary>
        public static CommonEventColumns From(IEnumerable<string> columns)
        {
            return new CommonEventColumns(columns.Where(column => !string.IsNullOrWhiteSpace(column)).ToHashSet(StringComparer.OrdinalIgnoreCase), false);
        }

        public bool Has(string column)
        {
            return _assumeAllColumns || _columns.Contains(column);
        }
    }

    // Quoted table and view names for one run. The optional ones are null when their feature is
    // disabled.
    internal sealed record SourceNames(
        string AgencyEvent,
        string CommonEvent,
        string? CommonEventCall,
        string? CommonEventHistory,
        string? AnAl,
        string Evcom,
        string Persl,
        string UnHi,
        string UnHiPersl,
        string? SecondaryCallTakerView);

    // One agency_event_history row, filled by Dapper from the aliases in
    // QueryInitialIncidentTypes.
    internal class IncidentTypeHistoryEntry
    {
        public string? AgencyId { get; set; }
        public string? Eid { get; set; }
        public string? IncidentType { get; set; }
        public string? Num1 { get; set; }
        public int? RevisionNumber { get; set; }
    }

    // One history row, filled from the aliases in BuildInitialLocationsQuery. The location fields
    // mirror the structured fields of CADIncidentRecord that ApplyInitialLocations copies.
    internal class InitialLocationHistoryEntry
    {
        public string? Eid { get; set; }
        public int? RevisionNumber { get; set; }
        /// <summary>
        /// Kept as text, so the tie-break ordering in ApplyInitialLocations is a string ordering.
        /// </summary>
        public string? RevisionTimestamp { get; set; }
        public string? Location { get; set; }
        public string? LocationName { get; set; }
        public string? StreetNumber { get; set; }
        public string? StreetName { get; set; }
        public string? Apartment { get; set; }
        public string? Building { get; set; }
        public string? Floor { get; set; }
        public string? City { get; set; }
        public string? Municipality { get; set; }
        public string? State { get; set; }
        public string? Zip { get; set; }
        public string? Subdivision { get; set; }
        public string? CrossStreet1 { get; set; }
        public string? CrossStreet2 { get; set; }
        public string? MapPage { get; set; }
        public string? County { get; set; }
    }

    // Token is the payload alias, Source is the configured text, and SqlExpression is the
    // resolved, safe-to-embed SQL.
    internal sealed record AdditionalFieldMapping(string Token, string Source, string SqlExpression);

    // Row from SecondaryCallTakerAdditionalPersonnelQuery, keyed by eid.
    internal class SecondaryCallTakerAdditionalPersonnelRecord
    {
        public string? Eid { get; set; }
        public string? PersonnelId { get; set; }
        public string? Name { get; set; }
        public string? Type { get; set; }
    }

    // Row from SecondaryCallTakerViewQuery, keyed by agency_event SysId.
    internal class SecondaryCallTakerViewRecord
    {
        public string? SysId { get; set; }
        public string? PersonnelId { get; set; }
        public string? Name { get; set; }
    }

    // Row shape for a person linked to an incident by IncidentSysId, with a creator and
    // descriptive fields.
    private class RelatedPerson
    {
        public string? IncidentSysId { get; set; }
        public DateTimeOffset? Time { get; set; }
        public string? Name { get; set; }
        public string? DateOfBirth { get; set; }
        public string? Age { get; set; }
        public string? EyeColor { get; set; }
        public string? Height { get; set; }
        public string? Weight { get; set; }
        public string? Race { get; set; }
        public string? Sex { get; set; }
        public string? Remarks { get; set; }
        public string? Creator { get; set; }
    }

    // Row shape for a vehicle linked to an incident by IncidentSysId, with plate, description and
    // involvement fields.
    private class RelatedVehicle
    {
        public string? IncidentSysId { get; set; }
        public DateTimeOffset? Time { get; set; }
        public string? Creator { get; set; }
        public string? License { get; set; }
        public string? Color { get; set; }
        public string? Make { get; set; }
        public string? Model { get; set; }
        public string? State { get; set; }
        public string? VIN { get; set; }
        public string? VehicRemarks { get; set; }
        public string? Involvement { get; set; }
    }
}
