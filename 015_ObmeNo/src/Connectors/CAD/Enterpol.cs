/*
 * Pulls closed CAD incidents from SQL Server views, attaches their responding units and memo
 * notes, and hands them to the base upload. DoWork first checks the SQL configuration. It then
 * probes INFORMATION_SCHEMA for optional columns, and the answers pick which SQL fragments the
 * static builders return. Next it resolves the query window from the last-run cursor and runs the
 * incident query, whose Dapper multi-map callback fills the shared incidentRecords dictionary. The
 * notes queries and the optional incident log memo pass take their IN lists from that dictionary's
 * keys, so they must run after it. The connection is disposed in a finally block on every exit
 * path.
 */
using System.Data;

using Dapper;

using ObmeNo.Core;
using ObmeNo.Core.Jobs;
using ObmeNo.Core.Utils;
using ObmeNo.Models;
using ObmeNo.Models.CAD;
using ObmeNo.Models.Data;

using Microsoft.Data.SqlClient;

using Quartz;

using Serilog;

namespace ObmeNo.Connectors.CAD;

// Quartz will not start a second execution of this job while one with the same job key is still
// running.
[DisallowConcurrentExecution]
[Connector("1.1.3", "ENTERPOL")]
[ConnectorVariable("db.host", false, typeof(string), "Host")]
[ConnectorVariable("db.user", false, typeof(string), "Username")]
[ConnectorVariable("db.password", true, typeof(string), "Password")]
[ConnectorVariable("db.database", false, typeof(string), "Database name")]
[ConnectorVariable("db.integratedsecurity", false, typeof(bool), "Use Integrated Security")]
[ConnectorVariable("include_caller_name", false, typeof(bool), "Include caller name", Scope = VariableScope.Both)]
[ConnectorVariable("include_initial_dispatch_call_comments", false, typeof(bool), "Include initial dispatch/call comments as CAD notes", Scope = VariableScope.Both)]
[ConnectorVariable("calltaker.use_as_id", false, typeof(bool), "Use personnel names as personnel IDs", Scope = VariableScope.Both)]
[ConnectorVariable("toggle.use_incident_log_memos", false, typeof(bool),
    "Include Incident Log memos from vCommCoach_IncidentLogMemos as CAD notes", Scope = VariableScope.Both)]
[ConnectorVariable("fallback_lookback_hours", false, typeof(int),
    "First-run lookback in hours used only when no last-run cursor exists yet (default: 3)",
    Scope = VariableScope.Both, DefaultValue = "3")]
[ConnectorVariable("max_lookback_hours", false, typeof(int),
    "Maximum lookback in hours — caps how far back a stale cursor can reach so an idle/reconnected connector can't issue an oversized catch-up query (default: 8)",
    Scope = VariableScope.Both, DefaultValue = "8")]
public class Enterpol : CADConnectorJob
{
    /// <summary>
    /// CommCoach IncidentLogMemos view — one note per IncidentLog entry per incident
    /// (Date, EnteredBy, Description, ExpandedNotes).
    /// The view must exist in the configured database on the CAD server; when absent the
    /// query errors and is logged, and the run continues without these notes.
    /// </summary>
    internal const string IncidentLogMemosView = "vCommCoach_IncidentLogMemos";

    /// <summary>
    /// Separator used when folding a memo's ExpandedNotes into its note text
    /// (a CRLF-based <c>--</c> divider line). Also used to detect overlap with
    /// already-uploaded UnitAndIncident notes when deduplicating.
    /// </summary>
    internal const string ExpandedNotesSeparator = "\r\n--\r\n";

    /// <summary>
    /// Connector constructor
    /// </summary>
    /// <param name="httpClientFactory"></param>
    /// <param name="logger"></param>
    /// <param name="appConnectService"></param>
    /// <param name="dbContextFactory"></param>
    public Enterpol(IHttpClientFactory httpClientFactory, ILogger logger, AppConnectService appConnectService, Func<AppDBContext> dbContextFactory) : base(httpClientFactory, dbContextFactory, appConnectService, logger)
    {
    }

    /// <summary>
    /// Housekeeping, this is where the magic happens
    /// </summary>
    /// <param name="context"></param>
    /// <param name="lastRunData"></param>
    public override async Task<ConnectorRunResults> DoWork(IJobExecutionContext context, Dictionary<string, object> lastRunData)
    {
        ConnectorRunResults ret = new();

        // Are we configured to talk to <X>?
        if (!SQLUtils.CheckSQLConfiguration(Logger, context))
        {
            // We are not, bailing out.
            return ConnectorRunResults.IncompletePreservingState(lastRunData);
        }

        Logger.Information("Running Enterpol connector...");

        // When the flag is off, the literal NULL fills placeholder {0}. The CallerName column then
        // still exists in the result set and simply maps to null.
        string callerNameString = QuartzUtils.IsConnectorParameterTrue(context, "include_caller_name") ? "inc.CallerName" : "NULL";
        bool usePersonnelNameAsPersonnelId = QuartzUtils.IsConnectorParameterTrue(context, "calltaker.use_as_id");
        // calltaker.use_as_id switches CallTakerId from the person ID column to the CallTaker name
        // column. The same column choice is reused for NoteBy of the initial description note.
        string callTakerIdColumn = usePersonnelNameAsPersonnelId ? "CallTaker" : "CallTakerPersonID";
        string calltakerIdString = $"inc.{callTakerIdColumn}";

        // Keyed by SysId and filled only by the multi-map callback below. Its keys later become
        // the @cadIncidentIds list for both note queries.
        Dictionary<string, CADIncidentRecord> incidentRecords = [];

        // Open connection to SQL server!
        SqlConnection sqlConnection = SQLUtils.OpenMSSQLConnection(Logger, context);

        // The finally below disposes the connection on every return, including the early
        // IncompletePreservingState return when the incident query fails.
        try
        {
            bool includeDispatchCallComments = QuartzUtils.IsConnectorParameterTrue(context, "include_initial_dispatch_call_comments");

            // Check the available columns first so optional Enterpol fields can be ignored on older schemas.
            HashSet<string> availableColumns = GetAvailableColumns(sqlConnection);
            // The initial description note needs both the toggle and the column. This flag also
            // decides whether the notes query takes its UNION form with casts and NoteSource.
            bool useIncidentDescription = includeDispatchCallComments
                && HasColumn(availableColumns, "vCommCoach_IncidentUnits", "IncidentDescription");
            bool useMemoPersonnelName = usePersonnelNameAsPersonnelId
                && HasColumn(availableColumns, "vCommCoach_IncidentUnitMemos", "EnteredByName");
            // TypeOfMemo is needed to find each unit's 'Dispatched' memo. Without it, DispatchedBy
            // falls back to the incident's CallTaker.
            bool useMemoType = HasColumn(availableColumns, "vCommCoach_IncidentUnitMemos", "TypeOfMemo");
            // Example: with use_as_id on and EnteredByName present, this yields "EnteredByName".
            // Both the dispatch OUTER APPLY and the notes NoteBy then read that column.
            string memoEnteredByColumn = SelectMemoEnteredByColumn(usePersonnelNameAsPersonnelId, useMemoPersonnelName);
            string dispatchedMemoLookupSql = BuildDispatchedMemoLookupSql(memoEnteredByColumn, useMemoType);
            string responderDispatchedByExpression = BuildResponderDispatchedByExpression(useMemoType);

            if (includeDispatchCallComments && !useIncidentDescription)
            {
                Logger.Warning("Skipping Enterpol initial dispatch/call comments because IncidentDescription is not available");
            }

            if (usePersonnelNameAsPersonnelId && !useMemoPersonnelName)
            {
                Logger.Warning("Using EnteredBy for Enterpol memo personnel because EnteredByName is not available");
            }

            // When the key is absent, TryGetString returns false, and null is passed on so the
            // resolver applies the default of 3.
            if (!context.MergedJobDataMap.TryGetString("fallback_lookback_hours", out string? rawFallbackLookback))
            {
                rawFallbackLookback = null;
            }

            int fallbackLookbackHours = StaleCursorLookback.ResolvePositiveIntSetting(
                rawFallbackLookback,
                3,
                out bool fallbackLookbackIsInvalid);

            if (fallbackLookbackIsInvalid)
            {
                Logger.Warning("Invalid fallback_lookback_hours {Raw}; using default 3", rawFallbackLookback);
            }

            if (!context.MergedJobDataMap.TryGetString("max_lookback_hours", out string? rawMaxLookback))
            {
                rawMaxLookback = null;
            }

            int maxLookbackHours = StaleCursorLookback.ResolvePositiveIntSetting(
                rawMaxLookback,
                8,
                out bool maxLookbackIsInvalid);

            if (maxLookbackIsInvalid)
            {
                Logger.Warning("Invalid max_lookback_hours {Raw}; using default 8", rawMaxLookback);
            }

            // The window is computed against this machine's local clock rather than UTC. The
            // resulting start is compared directly with DatTimeCallClosed.
            DateTime nowLocal = DateTime.Now;

            (DateTime windowStart, StaleCursorLookback.WindowStartSource source, DateTime? originalCursor) =
                StaleCursorLookback.ResolveWindowStart(
                    lastRunData,
                    nowLocal,
                    TimeSpan.FromHours(fallbackLookbackHours),
                    TimeSpan.FromHours(maxLookbackHours));

            StaleCursorLookback.LogWindowStart(Logger, source, originalCursor, nowLocal, maxLookbackHours);

            // If this query fails, the run returns IncompletePreservingState with the previous
            // lastRunData instead of uploading a partial set.
            try
            {
                // Grab the incidents query
                const string Query =
                    @"SELECT
    inc.IncidentID AS 'SysId',
    inc.CadNumber AS 'Number',
    inc.CaseNumber AS 'CaseNumber',
    inc.IncidentType AS 'IncidentType',
    inc.CallerPhone AS 'CallerNumber',
    {0} AS 'CallerName',
    inc.Agency AS 'Agency',
    NULL AS 'AgencyType',
    inc.IncidentDateTime AS 'IncidentDate',
    inc.Disposition AS 'Disposition',
    inc.IncidentAddress1 AS 'Location',
    inc.Priority AS 'Priority',
    inc.Latitude AS 'Latitude',
    inc.Longitude AS 'Longitude',
    inc.CallTakerPosition AS 'CallPosition',
    {2} AS 'CallTakerId',
    inc.CallTaker AS 'CallTakerName',
    inc.CallSource AS 'CallSource',
    inc.DateTimeCallReceived AS 'CallReceivedTime',
    NULL AS 'CallPickupTime',
    NULL AS 'CallHangupTime',
    inc.DatTimeCallClosed AS 'ClosedAt',
    NULL AS 'DispatchQueueAt',

    -- Responders
    inc.UnitCallSign AS 'ResponderId',
    inc.UnitCallSign AS 'PersonnelId',
    unit.UnitName AS 'UnitName',
    {4} AS 'DispatchedBy',
    inc.DateTimeUnitNotifiedByDispatch AS 'DispatchedAt',
    inc.DateTimeUnitEnRoute AS 'EnrouteAt',
    inc.DateTimeUnitArrivedOnScene AS 'ArrivedAt',
    inc.DateTimeUnitBackInService AS 'ClearedAt'
FROM
    vCommCoach_IncidentUnits inc WITH (NOLOCK)
    LEFT OUTER JOIN vCommCoachUnits unit WITH (NOLOCK) ON inc.UnitID = unit.UnitID
    {3}
WHERE
    inc.DatTimeCallClosed IS NOT NULL
    AND inc.DatTimeCallClosed > @dateParam;";

                // Placeholders: {0} caller name, {2} call taker ID, {3} OUTER APPLY lookup or
                // empty, {4} DispatchedBy expression. The null argument sits at index {1}, which
                // the template does not reference.
                string query = string.Format(Query, callerNameString, null, calltakerIdString, dispatchedMemoLookupSql, responderDispatchedByExpression);

                Logger.Verbose("Executing incidents query: {query}", query);

                // Each row is one incident-unit pair. With splitOn "ResponderId", columns from
                // ResponderId onward map to CADIncidentResponder and earlier ones to
                // CADIncidentRecord. The returned list therefore counts rows, not incidents.
                List<CADIncidentRecord> data = sqlConnection.Query<
                    CADIncidentRecord,
                    CADIncidentResponder,
                    CADIncidentRecord>(query, (i, r) =>
                {
                    try
                    {
                        // The first row seen for an incident becomes its stored record, and later
                        // rows only contribute responders. Example: incident 42 with units A and B
                        // gives two rows, one record and two responders.
                        if (!incidentRecords.TryGetValue(i.SysId, out CADIncidentRecord? incidentRecord))
                        {
                            incidentRecord = i;

                            incidentRecords.Add(incidentRecord.SysId, incidentRecord);
                        }

                        // Rows with a null responder or a blank UnitCallSign add no responder, but
                        // they still register the incident.
                        if (r != null && !string.IsNullOrWhiteSpace(r.ResponderId))
                        {
                            // A responder is added only when no match exists, so at most one match
                            // can be present here. A repeated call sign keeps the first row's
                            // timestamps.
                            CADIncidentResponder? responder = incidentRecord.Responders.SingleOrDefault(x => x.ResponderId == r.ResponderId);

                            if (responder == null)
                            {
                                responder = r;

                                incidentRecord.Responders.Add(responder);
                            }
                        }

                        return incidentRecord;
                    }
                    catch (Exception e)
                    {
                        // The exception is logged and null is returned for this row. The incident
                        // may already be stored in the dictionary from an earlier row.
                        Logger.Error(e, "Error parsing results");
                    }

                    return null;

                }, new
                {
                    dateParam = windowStart,
                }, splitOn: "ResponderId").ToList();

                Logger.Information("Retrieved {QueryTotal} Enterpol incident rows ({IncidentCount} unique incidents)", data.Count, incidentRecords.Count);
            }
            catch (Exception e)
            {
                Logger.Error(e, "Error executing Enterpol incidents query");

                return ConnectorRunResults.IncompletePreservingState(lastRunData);
            }

            if (incidentRecords.Any())
            {
                try
                {
                    // Dapper expands this list into one parameter per ID for the IN clause, and
                    // the same expansion happens in both UNION branches.
                    List<string> incidentIds = incidentRecords.Keys.ToList();

                    // When the UNION ALL branch is appended, both branches must yield compatible
                    // types, so the memo columns are cast to nvarchar. The other branch's NoteId
                    // is a text value like 'IncidentDescription-<id>'.
                    string noteIdSelect = useIncidentDescription
                        ? "CAST(note.id AS nvarchar(100))"
                        : "note.id";
                    string noteByExpression = useIncidentDescription
                        ? $"CAST(note.{memoEnteredByColumn} AS nvarchar(100))"
                        : $"note.{memoEnteredByColumn}";
                    string noteDescriptionSelect = useIncidentDescription
                        ? "CAST(note.Description AS nvarchar(max))"
                        : "note.Description";
                    // NoteSource is 1 for memos and 0 for the initial description. Sorting by
                    // NoteSource before NoteAt therefore puts the description first: one at 10:00
                    // still precedes a memo at 09:59.
                    string noteSourceSelect = useIncidentDescription
                        ? ", 1 AS 'NoteSource'"
                        : string.Empty;
                    string initialDispatchCallCommentsUnionSql = BuildInitialDispatchCallCommentsUnionSql(callTakerIdColumn, useIncidentDescription);
                    // Without the UNION, no ORDER BY is added, and notes keep whatever order the
                    // server returns.
                    string noteOrderSql = useIncidentDescription
                        ? @"
                ORDER BY
                    IncidentId,
                    NoteSource,
                    NoteAt,
                    NoteId"
                        : string.Empty;

                    // Memo rows with a null or empty Description are excluded before the union.
                    string commentsQuery =
                        $@"SELECT
                    {noteIdSelect} as 'NoteId',
                    note.IncidentID AS 'IncidentId',
                    {noteByExpression} as 'NoteBy',
                    {noteDescriptionSelect} as 'Note',
                    note.DateTime as 'NoteAt'{noteSourceSelect}
                FROM
                    vCommCoach_IncidentUnitMemos note WITH (NOLOCK)
                WHERE
                    note.IncidentID IN @cadIncidentIds
                    AND note.Description IS NOT NULL
                    AND note.Description <> ''
                {initialDispatchCallCommentsUnionSql}{noteOrderSql};";

                    Logger.Verbose("Executing comments query: {query}", commentsQuery);

                    List<CADIncidentRecordNote> data = sqlConnection.Query<CADIncidentRecordNote>(
                        commentsQuery,
                        new
                        {
                            cadIncidentIds = incidentIds
                        }).ToList();

                    Logger.Information("Parsed {NotesCount} Enterpol CAD notes", data.Count);

                    // Notes with a null IncidentId are dropped. The rest come from the IN list of
                    // dictionary keys and are appended in query order.
                    data.Where(x => x.IncidentId != null).ToList().ForEach(
                        x => incidentRecords[x.IncidentId!].Notes.Add(x));
                }
                catch (Exception e)
                {
                    // Unlike an incident query failure, a notes failure is only logged, and the
                    // incidents are still uploaded without these notes.
                    Logger.Error(e, "Error executing Enterpol comments query");
                }
            }

            if (QuartzUtils.IsConnectorParameterTrue(context, "toggle.use_incident_log_memos") && incidentRecords.Any())
            {
                Logger.Information("Incident Log memos enabled; querying {View}", IncidentLogMemosView);

                try
                {
                    // Incident Log memos live outside Unit&Incident logging and are additive to
                    // the unit log notes above.
                    List<string> incidentLogMemoIds = incidentRecords.Keys.ToList();

                    string incidentLogMemosQuery = BuildIncidentLogMemosQuery();

                    Logger.Verbose("Executing incident log memos query: {query}", incidentLogMemosQuery);

                    List<CADIncidentRecordNote> incidentLogMemos = sqlConnection.Query<CADIncidentRecordNote>(
                        incidentLogMemosQuery,
                        new
                        {
                            cadIncidentIds = incidentLogMemoIds
                        }).ToList();

                    Logger.Information("Parsed {NotesCount} Enterpol incident log memos", incidentLogMemos.Count);

                    // Only incidents that actually gained a memo are tracked, so only those are
                    // re-sorted below.
                    HashSet<string> affectedIncidentIds = [];
                    int skippedDuplicateCount = 0;

                    foreach (CADIncidentRecordNote memo in incidentLogMemos)
                    {
                        // Memos whose IncidentId is not among the fetched incidents are silently
                        // ignored.
                        if (memo.IncidentId != null && incidentRecords.TryGetValue(memo.IncidentId, out CADIncidentRecord? incidentRecord))
                        {
                            // The memo tables have no shared key to the unit log notes, so only a
                            // content comparison is possible. Skip an incident log memo when its
                            // note text + timestamp already matches a unit-log note; otherwise keep
                            // it and let the chronological reorder below fold it into the log.
                            if (IsContentDuplicate(memo, incidentRecord.Notes))
                            {
                                skippedDuplicateCount++;
                                continue;
                            }

                            // Added memos join the list that later candidates are compared
                            // against. Two identical memos without ExpandedNotes therefore keep
                            // only the first.
                            incidentRecord.Notes.Add(memo);
                            affectedIncidentIds.Add(memo.IncidentId);
                        }
                    }

                    if (skippedDuplicateCount > 0)
                    {
                        Logger.Information("Incident log memo dedup: {DupCount} skipped as duplicates of unit-log notes", skippedDuplicateCount);
                    }

                    // Re-sort affected incidents chronologically: unit notes and incident log memos
                    // arrive from separate queries, so the combined NoteAt order would otherwise be wrong.
                    foreach (string incidentId in affectedIncidentIds)
                    {
                        // ordered is a new list built before Clear runs. Refilling the same list
                        // instance keeps the record's Notes reference unchanged.
                        List<CADIncidentRecordNote> notes = incidentRecords[incidentId].Notes;
                        List<CADIncidentRecordNote> ordered = OrderNotesChronologically(notes);

                        notes.Clear();
                        notes.AddRange(ordered);
                    }
                }
                catch (Exception e)
                {
                    // The run continues without incident log memos and proceeds to upload.
                    Logger.Error(e, "Error executing Enterpol incident log memos query; continuing without them. The view must exist as {View}", IncidentLogMemosView);
                }
            }

            Logger.Information("Prepared {IncidentCount} Enterpol incidents ({WithNotes} with notes, {TotalNotes} total notes)", incidentRecords.Count, incidentRecords.Values.Count(x => x.Notes.Count > 0), incidentRecords.Values.Sum(x => x.Notes.Count));

            // The upload's result becomes this run's result, with lastRunData passed through to
            // it.
            return await DoPlainUpload(incidentRecords.Values, lastRunData);
        }
        finally
        {
            if (sqlConnection != null)
            {
                await sqlConnection.DisposeAsync();
            }
        }
    }

    // Example: use_as_id on but EnteredByName missing gives "EnteredBy", which matches the warning
    // logged in DoWork.
    internal static string SelectMemoEnteredByColumn(bool usePersonnelNameAsPersonnelId, bool hasEnteredByNameColumn)
    {
        return usePersonnelNameAsPersonnelId && hasEnteredByNameColumn ? "EnteredByName" : "EnteredBy";
    }

    // The dispatchMemo alias exists only when BuildDispatchedMemoLookupSql gets the same flag, so
    // both calls must agree. If a unit has no 'Dispatched' memo, the OUTER APPLY yields null and
    // COALESCE falls back to CallTaker.
    internal static string BuildResponderDispatchedByExpression(bool hasTypeOfMemoColumn)
    {
        return hasTypeOfMemoColumn
            ? "COALESCE(dispatchMemo.DispatchedBy, CAST(inc.CallTaker AS nvarchar(100)))"
            : "CAST(inc.CallTaker AS nvarchar(100))";
    }

    // Picks the earliest 'Dispatched' memo per incident and unit, ordered by DateTime with id as
    // tie-break. It returns empty so placeholder {3} vanishes. The column name comes only from
    // SelectMemoEnteredByColumn's two fixed values.
    internal static string BuildDispatchedMemoLookupSql(string memoEnteredByColumn, bool hasTypeOfMemoColumn)
    {
        if (!hasTypeOfMemoColumn)
        {
            return string.Empty;
        }

        return $@"    OUTER APPLY (
        SELECT TOP 1
            CAST(memo.{memoEnteredByColumn} AS nvarchar(100)) AS 'DispatchedBy'
        FROM
            vCommCoach_IncidentUnitMemos memo WITH (NOLOCK)
        WHERE
            memo.IncidentID = inc.IncidentID
            AND memo.UnitID = inc.UnitID
            AND memo.TypeOfMemo = 'Dispatched'
        ORDER BY
            memo.DateTime,
            memo.id
    ) dispatchMemo";
    }

    // Every unit row of an incident repeats its description. ROW_NUMBER per IncidentID, ordered by
    // incident time (or received time) and then UnitID, keeps one row, giving one note per
    // incident. Descriptions that are blank after trimming are excluded. callTakerIdColumn is
    // concatenated in and is either "CallTaker" or "CallTakerPersonID".
    internal static string BuildInitialDispatchCallCommentsUnionSql(string callTakerIdColumn, bool hasIncidentDescriptionColumn)
    {
        if (!hasIncidentDescriptionColumn)
        {
            return string.Empty;
        }

        return @"
                UNION ALL
                SELECT
                    CONCAT('IncidentDescription-', initialComment.IncidentID) as 'NoteId',
                    initialComment.IncidentID AS 'IncidentId',
                    CAST(initialComment." + callTakerIdColumn + @" AS nvarchar(100)) as 'NoteBy',
                    CAST(initialComment.IncidentDescription AS nvarchar(max)) as 'Note',
                    COALESCE(initialComment.IncidentDateTime, initialComment.DateTimeCallReceived) as 'NoteAt',
                    0 AS 'NoteSource'
                FROM
                    (
                        SELECT
                            inc.*,
                            ROW_NUMBER() OVER (
                                PARTITION BY inc.IncidentID
                                ORDER BY
                                    COALESCE(inc.IncidentDateTime, inc.DateTimeCallReceived),
                                    inc.UnitID
                            ) AS InitialCommentRow
                        FROM
                            vCommCoach_IncidentUnits inc WITH (NOLOCK)
                        WHERE
                            inc.IncidentID IN @cadIncidentIds
                            AND inc.IncidentDescription IS NOT NULL
                            AND LTRIM(RTRIM(CAST(inc.IncidentDescription AS nvarchar(max)))) <> ''
                    ) initialComment
                WHERE
                    initialComment.InitialCommentRow = 1";
    }

    // The CHAR(13)+CHAR(10)+'--' divider built here must match ExpandedNotesSeparator for
    // IsContentDuplicate's Split to work. Example: Description "Ok" with ExpandedNotes "More"
    // gives "Ok\r\n--\r\nMore", while whitespace-only ExpandedNotes leaves "Ok". The
    // 'IncidentLog-' prefix keeps these NoteIds apart from unit memo IDs.
    internal static string BuildIncidentLogMemosQuery()
    {
        // ExpandedNotes is folded into Note with the CRLF "--" divider (ExpandedNotesSeparator)
        // when it is present.
        return @"SELECT
                    CONCAT('IncidentLog-', CAST(note.id AS nvarchar(100))) as 'NoteId',
                    CAST(note.IncidentID AS nvarchar(100)) as 'IncidentId',
                    CAST(note.enteredby AS nvarchar(100)) as 'NoteBy',
                    CASE
                        WHEN note.ExpandedNotes IS NOT NULL
                             AND LTRIM(RTRIM(CAST(note.ExpandedNotes AS nvarchar(max)))) <> ''
                        THEN CAST(note.Description AS nvarchar(max))
                             + CHAR(13) + CHAR(10) + '--' + CHAR(13) + CHAR(10)
                             + CAST(note.ExpandedNotes AS nvarchar(max))
                        ELSE CAST(note.Description AS nvarchar(max))
                    END as 'Note',
                    note.DateTime as 'NoteAt'
                FROM
                    vCommCoach_IncidentLogMemos note WITH (NOLOCK)
                WHERE
                    note.IncidentID IN @cadIncidentIds
                    AND note.Description IS NOT NULL
                    AND note.Description <> '';";
    }

    // A candidate with no timestamp or a blank note is never treated as a duplicate. Otherwise it
    // matches on exactly equal NoteAt plus trimmed, case-insensitive text. Example: "Unit on
    // scene\r\n--\r\nextra" at 10:05 matches an existing "unit on scene " at 10:05, but one second
    // later it is kept.
    internal static bool IsContentDuplicate(CADIncidentRecordNote candidate, IEnumerable<CADIncidentRecordNote> existing)
    {
        if (!candidate.NoteAt.HasValue || string.IsNullOrWhiteSpace(candidate.Note))
        {
            return false;
        }

        // Ignore any folded ExpandedNotes when comparing so a memo whose Description matches
        // a unit note, but whose payload differs, is still recognized as a duplicate.
        string candidateText = candidate.Note.Split(ExpandedNotesSeparator)[0].Trim();

        return existing.Any(n => n.NoteAt == candidate.NoteAt
            && string.Equals(n.Note?.Trim(), candidateText, StringComparison.OrdinalIgnoreCase));
    }

    // Notes without NoteAt sort last via DateTime.MaxValue, and ties fall back to ordinal NoteId.
    // For re-sorted incidents this replaces the SQL NoteSource ordering, so a memo at 09:59 now
    // precedes an initial description at 10:00.
    internal static List<CADIncidentRecordNote> OrderNotesChronologically(IEnumerable<CADIncidentRecordNote> notes)
    {
        return notes.OrderBy(note => note.NoteAt ?? DateTime.MaxValue)
            .ThenBy(note => note.NoteId, StringComparer.Ordinal)
            .ToList();
    }

    // INFORMATION_SCHEMA.COLUMNS lists view columns too, and only the three optional columns are
    // asked for. The result holds "table.column" keys compared case-insensitively. On failure the
    // set is empty, which switches every optional feature off.
    private HashSet<string> GetAvailableColumns(IDbConnection sqlConnection)
    {
        try
        {
            const string ColumnsQuery =
                @"SELECT
    TABLE_NAME AS TableName,
    COLUMN_NAME AS ColumnName
FROM INFORMATION_SCHEMA.COLUMNS
WHERE
    (TABLE_NAME = @incidentUnitsTable AND COLUMN_NAME = @incidentDescriptionColumn)
    OR (TABLE_NAME = @incidentUnitMemosTable AND COLUMN_NAME IN @memoColumns);";

            IEnumerable<SchemaColumn> columns = sqlConnection.Query<SchemaColumn>(ColumnsQuery, new
            {
                incidentUnitsTable = "vCommCoach_IncidentUnits",
                incidentDescriptionColumn = "IncidentDescription",
                incidentUnitMemosTable = "vCommCoach_IncidentUnitMemos",
                memoColumns = new[]
                {
                    "EnteredByName",
                    "TypeOfMemo"
                }
            });

            return columns.Select(column => ColumnKey(column.TableName, column.ColumnName))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception ex)
        {
            Logger.Warning(ex, "Could not verify Enterpol optional columns");
            return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }
    }

    // Relies on ColumnKey producing the same "table.column" format used when the set was built.
    private static bool HasColumn(ISet<string> availableColumns, string tableName, string columnName)
    {
        return availableColumns.Contains(ColumnKey(tableName, columnName));
    }

    private static string ColumnKey(string tableName, string columnName)
    {
        return $"{tableName}.{columnName}";
    }

    // Target for Dapper mapping of the TableName and ColumnName aliases in the schema query.
    private sealed class SchemaColumn
    {
        public string TableName { get; init; } = string.Empty;

        public string ColumnName { get; init; } = string.Empty;
    }
}
