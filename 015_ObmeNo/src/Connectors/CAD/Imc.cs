/*
 * Pulls closed incidents from a CAD database over ODBC, enriches them with narratives, unit
 * responses, protocol fields and call parties, then uploads them as a Quartz job that never runs
 * twice at once. DoWork checks configuration and loads a 12-digit cursor from the last run's data,
 * falling back to hours_back before the run start. It reads modified DispatchDetail rows and
 * builds a personnel ID-to-name map used by every later step. Records are kept in one map keyed by
 * trimmed call number, and each later batch query uses an IN list of those keys to change the same
 * record objects, each inside its own try. The cursor moves to the run start only after an empty
 * run or an upload with at least one success; otherwise the previous cursor is carried forward.
 */
using System.Data.Odbc;
using Microsoft.EntityFrameworkCore;
using ObmeNo.Core;
using ObmeNo.Core.Utils;
using ObmeNo.Models.CAD;
using Quartz;
using Quartz.Util;
using CADIncident = ObmeNo.Models.CAD.CADIncidentRecord;

namespace ObmeNo.Connectors.CAD;

/// <summary>
/// IMC CAD connector: reads from the IMC Zen database and pushes incidents to the API endpoint.
/// </summary>
[DisallowConcurrentExecution]
[Connector("1.1.2", "IMC_CAD")]
[ConnectorVariable("db.dsn", false, typeof(string), "DSN")]
[ConnectorVariable("db.user", false, typeof(string), "UID")]
[ConnectorVariable("db.password", true, typeof(string), "Password")]
[ConnectorVariable("db.server", false, typeof(string), "Database Server")]
[ConnectorVariable("db.database", false, typeof(string), "Database Name")]
[ConnectorVariable("db.driver", false, typeof(string), "ODBC Driver (Default: Actian Zen ODBC Interface)")]
[ConnectorVariable("hours_back", false, typeof(string), "Hours Back on First Run", DefaultValue = "24", Scope = VariableScope.Both)]
public class Imc(
    System.Net.Http.IHttpClientFactory httpClientFactory,
    Serilog.ILogger logger,
    ObmeNo.Core.AppConnectService appConnectService,
    Func<ObmeNo.Models.Data.AppDBContext> dbContextFactory
    ) : ObmeNo.Core.Jobs.CADConnectorJob(httpClientFactory, dbContextFactory, appConnectService, logger)
{
    /// <summary>
    /// Key for the dispatch cursor in the run data dictionary; LoadImcCursor reads it and
    /// AdvanceCursors and PreserveDispatchCursor write it.
    /// </summary>
    private const string CursorDispatch = "IMC_DISPATCH_CURSOR";

    // Query timeout for loading the full personnel table.
    private const int PersonnelQueryTimeoutSeconds = 120;

    public override async Task<ObmeNo.Core.ConnectorRunResults> DoWork(
        IJobExecutionContext context,
        Dictionary<string, object> lastRunData)
    {
        Logger.Information("Running IMC connector");

        // When configuration fails, no query runs and the prior cursor is handed back, so the next
        // run resumes from the same point.
        if (!ImcUtils.CheckConfiguration(Logger, context))
        {
            return PreserveDispatchCursor(lastRunData);
        }

        // Falls back to 24 when hours_back is missing, non-numeric, zero or negative: "abc" and
        // "0" both give 24, while "6" gives 6.
        int hoursBack = int.TryParse(context.MergedJobDataMap.GetString("hours_back"), out int hb) && hb > 0 ? hb : 24;
        // The start time is taken on the local clock before any query, so rows modified while this
        // run is working fall inside the next run's window.
        var runStart = DateTime.Now;
        var defaultDispatchCursor = ImcUtils.FormatCursor(runStart.AddHours(-hoursBack));

        // Load cursor from the last run; without a valid cursor, start hours_back before this run.
        string previousDispatchCursor = LoadImcCursor(lastRunData, CursorDispatch, defaultDispatchCursor);

        // A single connection serves every query below and is disposed when DoWork returns.
        await using var connection = ImcUtils.OpenConnection(Logger, context);

        // Step 1: one row per incident from DispatchDetail modified since the cursor.
        // The cursor splits into date/time for the ModifiedDate/ModifiedTime comparison.
        var dispatchRows = new List<DispatchRow>();
        try
        {
            (string cursorDate, string cursorTime) = ImcUtils.SplitCursor(previousDispatchCursor);
            // The where clause uses >= on ModifiedTime, so rows stamped in the same minute as the
            // cursor are read again on the next run; re-reading them overwrites the same call
            // number in the map.
            var rows = await LoggedQuery<DispatchRow>(connection, DispatchSelectSql(BuildDispatchWhereClause(cursorDate, cursorTime)));
            dispatchRows.AddRange(rows);
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "IMC: error querying DispatchDetail");
            // A failed dispatch query ends the run as incomplete with the cursor unchanged, so the
            // same window is tried again next time.
            return PreserveDispatchCursor(lastRunData);
        }

        // Step 2: personnel lookup keyed by ID (trimmed). Personnel IDs resolve to
        // "First Last" names.
        var personnel = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // The personnel table is only loaded when there is at least one dispatch row to resolve
        // names for.
        if (dispatchRows.Count > 0)
        {
            try
            {
                // Loads the whole table with a longer timeout. If this query fails, the map stays
                // empty and ResolvePersonnel returns raw trimmed IDs instead of names.
                var personnelRows = await LoggedQuery<PersonnelRow>(connection, "SELECT RTRIM(ID) AS Id, FirstName, LastName FROM PersonnelFileInfo", commandTimeout: PersonnelQueryTimeoutSeconds);
                foreach (var p in personnelRows)
                {
                    if (string.IsNullOrWhiteSpace(p.Id))
                    {
                        continue;
                    }

                    // Joins the trimmed first and last names and skips blank parts, e.g. " Ann "
                    // and null give "Ann". When both are blank, nothing is stored for that ID.
                    string fullName = string.Join(" ", new[] { p.FirstName?.Trim(), p.LastName?.Trim() }
                        .Where(s => !string.IsNullOrWhiteSpace(s)));
                    if (fullName.Length > 0)
                    {
                        // Duplicate IDs that differ only in case or padding overwrite each other,
                        // and the last row read wins.
                        personnel[p.Id.Trim()] = fullName;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "IMC: error querying PersonnelFileInfo");
            }
        }

        // Build map of CallNum -> CADIncidentRecord from closed dispatch rows.
        var incidentMap = new Dictionary<string, CADIncident>(StringComparer.OrdinalIgnoreCase);
        // Rows with a blank CallNum are dropped. A later row with the same call number replaces an
        // earlier one.
        foreach (var row in dispatchRows.Where(r => !string.IsNullOrWhiteSpace(r.CallNum)))
        {
            var record = MapDispatchRow(row, personnel);
            // Only records whose close date parses are kept, so a row with a blank, all-zero or
            // malformed ClosedDate is dropped even though the query already filters on CompleteYN.
            if (record.ClosedAt.HasValue)
            {
                incidentMap[row.CallNum!.Trim()] = record;
            }
        }

        // Nothing to send: upload an empty batch and advance the cursor.
        if (!incidentMap.Any())
        {
            // Even with nothing found, an empty batch is uploaded, and the cursor advances to the
            // run start whatever that upload returns.
            Logger.Information("IMC: no incidents found in this run");
            var emptyResults = await DoPlainUpload(Array.Empty<CADIncident>(), lastRunData);
            return AdvanceCursors(emptyResults, lastRunData, ImcUtils.FormatCursor(runStart), uploadSucceeded: true);
        }

        // Steps 3 to 6 share this IN list. Each key is wrapped in single quotes and its own quotes
        // are doubled, so keys A1 and O'B give 'A1','O''B'. The map is non-empty here, so the list
        // is never empty.
        string inClause = string.Join(",", incidentMap.Keys.Select(k => $"'{k.Replace("'", "''")}'"));

        // Step 3: narratives — batch-fetch CallNarrative rows and append to each incident's Notes.
        // Best-effort: incidents retain their first-step record if this query fails.
        try
        {
            // RTRIM on the column matches the trimmed map keys. The query has no ORDER BY, so
            // notes are appended in whatever order the database returns.
            var narratives = await LoggedQuery<NarrativeRow>(connection, $@"SELECT RTRIM(CallNum) AS CallNum, CreateDate, CreateTime, CreateSec, CreateID,
    VarPortion1, UrgentYN
FROM CallNarrative
WHERE RTRIM(CallNum) IN ({inClause})");

            foreach (var n in narratives)
            {
                // Lookup is case-insensitive because the map was built with OrdinalIgnoreCase.
                if (string.IsNullOrWhiteSpace(n.CallNum) || !incidentMap.TryGetValue(n.CallNum.Trim(), out var inc))
                {
                    continue;
                }

                // Narratives whose text is blank after trimming add no note.
                string note = n.VarPortion1?.Trim() ?? "";
                if (string.IsNullOrEmpty(note))
                {
                    continue;
                }

                // An UrgentYN of "Y" or "y" turns the note "text" into "[URGENT] text".
                if (string.Equals(n.UrgentYN?.Trim(), "Y", StringComparison.OrdinalIgnoreCase))
                {
                    note = "[URGENT] " + note;
                }

                // MapDispatchRow never creates Notes, so this expects a new record to carry a list
                // already; a null here would land in the catch below and stop the remaining
                // narratives.
                inc.Notes!.Add(new()
                {
                    IncidentId = n.CallNum!.Trim(),
                    Note = note,
                    NoteAt = ParseImcDateTime(n.CreateDate, n.CreateTime, n.CreateSec),
                    NoteBy = n.CreateID?.Trim() is { Length: > 0 } s ? s : null
                });
            }
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "IMC: error querying CallNarrative");
        }

        // Step 4: responders — batch-fetch UnitsDispatched rows and attach to each incident.
        // DateDisptached is spelled as in the source schema.
        // Best-effort: incidents retain earlier fields if this query fails.
        try
        {
            // ORDER BY Seq decides which row survives the dedup below, because GroupBy keeps rows
            // in source order and First takes the earliest.
            var units = await LoggedQuery<UnitsRow>(connection, $@"SELECT RTRIM(CallNum) AS CallNum, Unit, UnitType, Officer1, Officer2,
    DateDisptached, Dispatched, DispatchedSec, DispatchedBy,
    Enroute, EnrouteSec, EnrouteBy,
    Arrived, ArrivedSec, ArrivedBy,
    DateCleared, Cleared, ClearedSec, ClearedBy,
    Shift
FROM UnitsDispatched
WHERE RTRIM(CallNum) IN ({inClause})
ORDER BY Seq");

            // The grouping key compares with the default string equality, so unit names that
            // differ only in case stay as separate responders.
            var responders = units
                .Where(u => !string.IsNullOrWhiteSpace(u.CallNum) && !string.IsNullOrWhiteSpace(u.Unit))
                .GroupBy(u => (CallNum: u.CallNum!.Trim(), Unit: u.Unit!.Trim()))
                .Select(g => g.First())  // dedup by (CallNum, Unit)
                .ToList();

            foreach (var u in responders)
            {
                if (!incidentMap.TryGetValue(u.CallNum.Trim(), out var inc))
                {
                    continue;
                }

                // Both officer IDs are joined into one field: "12" and "34" give "12,34", and no
                // officers give null.
                var personnelIds = (new[] { u.Officer1?.Trim(), u.Officer2?.Trim() })
                    .Where(s => !string.IsNullOrWhiteSpace(s))
                    .ToList();
                // ResponderId and UnitName both carry the trimmed unit. Enroute reuses the
                // dispatch date, so only the time column differs from DispatchedAt.
                inc.Responders!.Add(new()
                {
                    IncidentId = u.CallNum.Trim(),
                    ResponderId = u.Unit?.Trim(),
                    UnitName = u.Unit?.Trim(),
                    PersonnelId = personnelIds.Count > 0 ? string.Join(",", personnelIds) : null,
                    DispatchedBy = u.DispatchedBy?.Trim() is { Length: > 0 } db ? db : null,
                    DispatchedAt = ParseImcDateTime(u.DateDisptached, u.Dispatched, u.DispatchedSec),
                    EnrouteAt = ParseImcDateTime(u.DateDisptached, u.Enroute, u.EnrouteSec),
                    ArrivedAt = ResolveArrivedAt(u.DateDisptached, u.Arrived, u.ArrivedSec, u.DateCleared, u.Cleared, u.ClearedSec),
                    ClearedAt = ParseImcDateTime(u.DateCleared, u.Cleared, u.ClearedSec),
                });
            }

            // Step 4b: per-unit dispatch timeline note.
            foreach (var grp in responders.GroupBy(u => u.CallNum.Trim()))
            {
                // Groups the deduplicated responders per call so that each incident gets one
                // timeline note.
                if (!incidentMap.TryGetValue(grp.Key, out var inc))
                    continue;

                // Here the dispatcher, enroute, arrived and cleared IDs are resolved to names,
                // unlike DispatchedBy on the responder, which keeps the raw ID.
                string? noteText = BuildUnitDetailNote(grp.Select(u => (
                    Unit: u.Unit?.Trim(),
                    UnitType: u.UnitType?.Trim(),
                    Shift: u.Shift?.Trim(),
                    DispatchedBy: ResolvePersonnel(u.DispatchedBy, personnel),
                    EnrouteBy: ResolvePersonnel(u.EnrouteBy, personnel),
                    ArrivedBy: ResolvePersonnel(u.ArrivedBy, personnel),
                    ClearedBy: ResolvePersonnel(u.ClearedBy, personnel))));
                // BuildUnitDetailNote returns null only when no unit name is present, and in that
                // case no note is added.
                if (noteText is null)
                    continue;

                // The NoteId is built from the call number, e.g. "UnitDetail-" plus the key.
                // NoteAt is left unset because the note covers several units.
                inc.Notes!.Add(new()
                {
                    NoteId = "UnitDetail-" + grp.Key,
                    IncidentId = grp.Key,
                    Note = noteText,
                    NoteBy = "System"
                });
            }
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "IMC: error querying UnitsDispatched");
        }

        // Step 5: protocol — batch-fetch CallProt rows (EMD/chief complaint fields).
        // Fields go into AdditionalIncidentFields. Best-effort:
        // incidents retain earlier fields if this query fails.
        try
        {
            // The call number column is aliased to CallNum so the rows fill ProtRow.
            var prots = await LoggedQuery<ProtRow>(connection, $@"SELECT RTRIM(CallNumber) AS CallNum, EmdDeterminant, ChiefComplaint, ComplaintCode, Service,
    AbortedYN, AbortedReason
FROM CallProt
WHERE RTRIM(CallNumber) IN ({inClause})");

            foreach (var p in prots)
            {
                if (string.IsNullOrWhiteSpace(p.CallNum) || !incidentMap.TryGetValue(p.CallNum.Trim(), out var inc))
                {
                    continue;
                }

                // Creates the dictionary when MapDispatchRow attached none. Dictionaries that stay
                // empty are cleared to null before upload.
                inc.AdditionalIncidentFields ??= [];
                if (!string.IsNullOrWhiteSpace(p.EmdDeterminant))
                {
                    // TryAdd keeps the first value per key, so when several CallProt rows exist
                    // for one call, the first one returned wins and later values are ignored.
                    inc.AdditionalIncidentFields.TryAdd("EmdDeterminant", p.EmdDeterminant.Trim());
                }
                if (!string.IsNullOrWhiteSpace(p.ChiefComplaint))
                {
                    inc.AdditionalIncidentFields.TryAdd("ChiefComplaint", p.ChiefComplaint.Trim());
                }
                if (!string.IsNullOrWhiteSpace(p.ComplaintCode))
                {
                    inc.AdditionalIncidentFields.TryAdd("ComplaintCode", p.ComplaintCode.Trim());
                }
                if (!string.IsNullOrWhiteSpace(p.Service))
                {
                    inc.AdditionalIncidentFields.TryAdd("ProtocolService", p.Service.Trim());
                }
                if (!string.IsNullOrWhiteSpace(p.AbortedYN))
                {
                    inc.AdditionalIncidentFields.TryAdd("ProtocolAborted", p.AbortedYN.Trim());
                }
                if (!string.IsNullOrWhiteSpace(p.AbortedReason))
                {
                    inc.AdditionalIncidentFields.TryAdd("ProtocolAbortReason", p.AbortedReason.Trim());
                }
            }
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "IMC: error querying CallProt");
        }

        // Step 6: incident parties (callers) — batch-fetch CallParty rows and resolve the
        // reporting person. Best-effort: incidents retain earlier fields if this query fails.
        try
        {
            // Newest party first so the caller lookup picks the most recent report.
            var parties = await LoggedQuery<PartyRow>(connection, $@"SELECT RTRIM(CallNum) AS CallNum, LastName, FirstName, HomePhone, WorkPhone, PersonType
FROM CallParty
WHERE RTRIM(CallNum) IN ({inClause})
ORDER BY CreateDate DESC, CreateTime DESC, CreateSec DESC");

            // Grouping is case-insensitive on the trimmed call number and keeps the newest-first
            // order from the query inside each group.
            foreach (var grp in parties.GroupBy(p => p.CallNum?.Trim(), StringComparer.OrdinalIgnoreCase))
            {
                if (string.IsNullOrWhiteSpace(grp.Key) || !incidentMap.TryGetValue(grp.Key, out var inc))
                {
                    continue;
                }

                // Builds one line per party as name, home phone and person type, e.g. "Ann Lee,
                // 5551234, C". Work phone is left out of these lines, and all-blank lines are
                // dropped.
                var lines = grp.Select(p =>
                {
                    string person = string.Join(" ", new[] { p.FirstName?.Trim(), p.LastName?.Trim() }
                        .Where(s => !string.IsNullOrWhiteSpace(s)));
                    string? phone = p.HomePhone?.Trim();
                    string? type = p.PersonType?.Trim();
                    return string.Join(", ", new[] { person, phone, type }.Where(s => !string.IsNullOrWhiteSpace(s)));
                }).Where(l => !string.IsNullOrWhiteSpace(l));
                string partiesText = string.Join("\n", lines);
                if (!string.IsNullOrWhiteSpace(partiesText))
                {
                    // AdditionalContext is only set when at least one party line has content.
                    inc.AdditionalContext = partiesText;
                }

                // The ??= keeps any value already set. MapDispatchRow sets neither field, so in
                // practice the caller comes from this step.
                var (callerName, callerNumber) = SelectCaller(grp);
                inc.CallerName ??= callerName;
                inc.CallerNumber ??= callerNumber;
            }
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "IMC: error querying CallParty");
        }

        // Drop empty optional-field dictionaries left by protocol rows without any values.
        foreach (var inc in incidentMap.Values.Where(r => r.AdditionalIncidentFields?.Count == 0))
        {
            // Only dictionaries with zero entries are cleared; records that never got one stay
            // null already.
            inc.AdditionalIncidentFields = null;
        }

        var results = await DoPlainUpload(incidentMap.Values, lastRunData);
        // Counts the upload as good when at least one record reports SUCCESS. When none do, the
        // old cursor is kept and the whole window is retried next run.
        bool uploadOk = results.ProcessedRecords.Any(r => r.Status == ObmeNo.Core.ConnectorProcessedRecord.RecordStatus.SUCCESS);
        return AdvanceCursors(results, lastRunData, ImcUtils.FormatCursor(runStart), uploadSucceeded: uploadOk);
    }

    /// <summary>
    /// Tail-window dispatch query: CompleteYN &lt;&gt; 'N' together with
    /// ModifiedDate > date OR (= date AND ModifiedTime >= time).
    /// </summary>
    internal static string BuildDispatchWhereClause(string date, string time) =>
        $"WHERE CompleteYN <> 'N' AND (ModifiedDate > '{date}' OR (ModifiedDate = '{date}' AND ModifiedTime >= '{time}'))";

    internal static string DispatchSelectSql(string whereClause) => $@"SELECT
    RTRIM(CallNum)      AS CallNum,
    ReasonCode, ReasonText, Priority, ActionCode,
    CallDate, CallTime, ClosedDate, ClosedTime,
    CallTakerID, ComputerName,
    PoliceYN, FireYN, EMSYN,
    Location, StreetNum, StreetName, StreetSuf, StreetApt,
    StreetPreDir, StreetPostDir,
    IStreetNum, iStreetName, iStreetSuf, IStreetPreDir, IStreetPostDir,
    Jurisdiction, District, Latitude, Longitude,
    Source, ServiceArea, EMDPerformedYN,
    Zone, FoundedYN, HazardYN, ClosedByID,
    PrimaryOfficer, Officer1,
    HubOrgCallNum, CombinedToCallNum,
    ModifiedDate, ModifiedTime
FROM DispatchDetail
{whereClause}";

    // Writes the new cursor on upload success and carries the prior value forward otherwise.
    private ObmeNo.Core.ConnectorRunResults AdvanceCursors(
        ObmeNo.Core.ConnectorRunResults results,
        Dictionary<string, object> lastRunData,
        string newCursor,
        bool uploadSucceeded)
    {
        // On failure with no earlier cursor, no key is written, so the next run falls back to the
        // hours_back window again.
        if (uploadSucceeded)
        {
            results.Data[CursorDispatch] = newCursor;
        }
        else if (lastRunData.TryGetValue(CursorDispatch, out object? prev))
        {
            results.Data[CursorDispatch] = prev;
        }

        return results;
    }

    // Carries the last-good cursor forward and marks the run incomplete.
    private static ObmeNo.Core.ConnectorRunResults PreserveDispatchCursor(
        Dictionary<string, object> lastRunData)
    {
        // The result holds no records and is flagged incomplete, and only the earlier cursor, if
        // any, is copied over.
        var results = new ObmeNo.Core.ConnectorRunResults { RunIncomplete = true };
        if (lastRunData.TryGetValue(CursorDispatch, out object? prev))
        {
            results.Data[CursorDispatch] = prev;
        }
        return results;
    }

    // Returns the Imc cursor only when it matches the yyyyMMddHHmm shape, falling back to the
    // run-start cursor otherwise (missing key, wrong type, or wrong length).
    private static string LoadImcCursor(
        Dictionary<string, object> lastRunData,
        string key,
        string fallback)
    {
        // Accepts exactly 12 digits. A string of 11 characters, a string with any non-digit, or a
        // value stored as a number all give the fallback.
        if (!lastRunData.TryGetValue(key, out object? raw)
            || raw is not string s
            || s.Length != 12
            || !s.All(char.IsDigit))
        {
            return fallback;
        }
        return s;
    }

    /// <summary>Maps a dispatch row to a CADIncidentRecord. Narratives, responders, protocol fields
    /// and parties are populated in subsequent steps.</summary>
    private static ObmeNo.Models.CAD.CADIncidentRecord MapDispatchRow(
        DispatchRow row,
        IReadOnlyDictionary<string, string> personnel)
    {
        // An empty agency string becomes null on the record below.
        var agency = BuildAgencyType(row.PoliceYN, row.FireYN, row.EMSYN);
        // Prefers HubOrgCallNum and only uses CombinedToCallNum when the hub value is blank; with
        // both blank, the key is null.
        string? correlationKey = row.HubOrgCallNum?.Trim() is { Length: > 0 } hub
            ? hub
            : row.CombinedToCallNum?.Trim() is { Length: > 0 } combined ? combined : null;

        // SysId and Number hold the call number as the query returned it, right-trimmed by RTRIM.
        // The three call-time fields share one minute-precision value from the two-part parser.
        var record = new ObmeNo.Models.CAD.CADIncidentRecord
        {
            SysId = row.CallNum,
            Number = row.CallNum,
            IncidentType = row.ReasonCode?.Trim() is { Length: > 0 } rc ? rc : null,
            InitialIncidentType = row.ReasonText?.Trim() is { Length: > 0 } rt ? rt : null,
            Priority = row.Priority?.Trim() is { Length: > 0 } p ? p : null,
            Disposition = row.ActionCode?.Trim() is { Length: > 0 } a ? a : null,
            IncidentDate = ParseImcDateTime(row.CallDate, row.CallTime),
            CallReceivedTime = ParseImcDateTime(row.CallDate, row.CallTime),
            CallPickupTime = ParseImcDateTime(row.CallDate, row.CallTime),
            ClosedAt = ParseImcDateTime(row.ClosedDate, row.ClosedTime),
            CallTakerId = row.CallTakerID?.Trim() is { Length: > 0 } ctid ? ctid : null,
            CallTakerName = ResolvePersonnel(row.CallTakerID, personnel),
            CallPosition = row.ComputerName?.Trim() is { Length: > 0 } cn ? cn : null,
            AgencyType = agency.Length > 0 ? agency : null,
            ResponseArea = row.District?.Trim() is { Length: > 0 } d ? d : null,
            LocationName = row.Location?.Trim() is { Length: > 0 } l ? l : null,
            StreetNumber = row.StreetNum?.Trim() is { Length: > 0 } sn ? sn : null,
            StreetName = BuildStreetName(row.StreetName, row.StreetSuf, row.StreetPreDir, row.StreetPostDir),
            Apartment = row.StreetApt?.Trim() is { Length: > 0 } apt ? apt : null,
            Municipality = row.Jurisdiction?.Trim() is { Length: > 0 } j ? j : null,
            CrossStreet1 = BuildCrossStreet(row.IStreetNum, row.IStreetName, row.IStreetSuf, row.IStreetPreDir, row.IStreetPostDir),
            Latitude = row.Latitude?.Trim() is { Length: > 0 } lat ? lat : null,
            Longitude = row.Longitude?.Trim() is { Length: > 0 } lon ? lon : null,
            CallSource = row.Source?.Trim() is { Length: > 0 } src ? src : null,
            CorrelationKey = correlationKey,
        };

        // Optional fields go into a dictionary that is attached only when at least one field has a
        // value. ClosedBy holds the resolved name, or the raw ID when it is not in the map.
        var opt = new Dictionary<string, string>();
        if (row.ServiceArea?.Trim() is { Length: > 0 } sa) opt["ServiceArea"] = sa;
        if (row.EMDPerformedYN?.Trim() is { Length: > 0 } emd) opt["EMDPerformed"] = emd;
        if (row.Zone?.Trim() is { Length: > 0 } z) opt["Zone"] = z;
        if (row.FoundedYN?.Trim() is { Length: > 0 } fy) opt["FoundedYN"] = fy;
        if (row.HazardYN?.Trim() is { Length: > 0 } hz) opt["HazardYN"] = hz;
        if (row.ClosedByID?.Trim() is { Length: > 0 } cb)
            opt["ClosedBy"] = ResolvePersonnel(cb, personnel) ?? cb;
        if (opt.Any()) record.AdditionalIncidentFields = opt;

        // Personnel assigned to the incident itself, distinct from responding units and
        // dispatchers. Left null when neither officer is on the call.
        List<CADAdditionalPersonnel>? addl = null;
        // The primary officer comes first in the list, so the primary always precedes Officer1.
        if (row.PrimaryOfficer?.Trim() is { Length: > 0 } primary)
        {
            addl = [ new() { PersonnelId = primary, Name = ResolvePersonnel(primary, personnel), Type = "Primary Officer" } ];
        }
        // Officer1 is skipped when it equals the primary officer ignoring case, so primary "17"
        // and officer1 "17" give a single entry.
        if (row.Officer1?.Trim() is { Length: > 0 } officer1
            && !string.Equals(officer1, row.PrimaryOfficer?.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            (addl ??= []).Add(new() { PersonnelId = officer1, Name = ResolvePersonnel(officer1, personnel), Type = "Officer" });
        }
        record.AdditionalPersonnel = addl;

        return record;
    }

    /// <summary>
    /// Parses a yyyyMMdd date with an optional HHmm time. It returns null for a blank date, "0",
    /// the all-zero date or any date that does not parse exactly.
    /// </summary>
    internal static DateTime? ParseImcDateTime(string? date, string? time)
    {
        if (string.IsNullOrWhiteSpace(date))
        {
            return null;
        }

        string d = date.Trim();
        if (d == "00000000" || d == "0")
        {
            return null;
        }

        if (!DateTime.TryParseExact(d, "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out DateTime dt))
        {
            return null;
        }

        // Only append time when we have a valid HHmm (4 digits where hh < 24 and mm < 60).
        string? t = time?.Trim();
        // The time is added only when it is exactly four digits in range: "0930" adds 9h30m, while
        // "930" or "2460" leave the date at midnight.
        if (!string.IsNullOrEmpty(t) && t.Length == 4 &&
            int.TryParse(t[..2], out int hh) && int.TryParse(t[2..], out int mm) &&
            hh >= 0 && hh < 24 && mm >= 0 && mm < 60)
        {
            return dt.AddHours(hh).AddMinutes(mm);
        }

        return dt;
    }

    // Same as above, adding the seconds when the time is a valid HHmm and the seconds are 0-59.
    internal static DateTime? ParseImcDateTime(string? date, string? time, string? seconds)
    {
        DateTime? baseDate = ParseImcDateTime(date, time);
        if (baseDate is not { } dt)
        {
            return null;
        }

        string? sec = seconds?.Trim();
        string? t = time?.Trim();
        bool hasTime = !string.IsNullOrEmpty(t) && t.Length == 4 &&
                       int.TryParse(t[..2], out int hh) && int.TryParse(t[2..], out int mm) &&
                       hh >= 0 && hh < 24 && mm >= 0 && mm < 60;
        if (!hasTime || !int.TryParse(sec, out int ss) || ss is < 0 or > 59)
        {
            return dt;
        }

        return dt.AddSeconds(ss);
    }

    /// <summary>
    /// Returns the flagged agencies in a fixed order: flags Y, N, y give "Police,EMS". With no
    /// flags set, the result is an empty string.
    /// </summary>
    internal static string BuildAgencyType(string? policeYn, string? fireYn, string? emsYn)
    {
        var parts = new List<string>(3);
        if (policeYn?.Trim().Equals("Y", StringComparison.OrdinalIgnoreCase) == true) parts.Add("Police");
        if (fireYn?.Trim().Equals("Y", StringComparison.OrdinalIgnoreCase) == true) parts.Add("Fire");
        if (emsYn?.Trim().Equals("Y", StringComparison.OrdinalIgnoreCase) == true) parts.Add("EMS");
        return string.Join(",", parts);
    }

    /// <summary>
    /// Joins the parts in the order pre-direction, name, suffix, post-direction: "N", "Main", "St"
    /// and null give "N Main St". It returns null when every part is blank.
    /// </summary>
    internal static string? BuildStreetName(string? name, string? suf, string? preDir, string? postDir)
    {
        var parts = new[] { preDir?.Trim(), name?.Trim(), suf?.Trim(), postDir?.Trim() }
            .Where(p => !string.IsNullOrEmpty(p));
        var result = string.Join(" ", parts);
        return result.Length > 0 ? result : null;
    }

    /// <summary>
    /// Like BuildStreetName, but the intersection's street number leads, e.g. "100 N Oak Ave".
    /// </summary>
    internal static string? BuildCrossStreet(string? num, string? name, string? suf, string? preDir, string? postDir)
    {
        var parts = new[] { num?.Trim(), preDir?.Trim(), name?.Trim(), suf?.Trim(), postDir?.Trim() }
            .Where(p => !string.IsNullOrEmpty(p));
        var result = string.Join(" ", parts);
        return result.Length > 0 ? result : null;
    }

    /// <summary>
    /// Resolves a personnel ID to name form via the loaded personnel map.
    /// If the ID is not found in the personnel table, the trimmed ID is returned as-is.
    /// </summary>
    internal static string? ResolvePersonnel(string? id, IReadOnlyDictionary<string, string> personnel)
    {
        // Lookup uses the comparer of the dictionary passed in. A blank ID gives null rather than
        // an empty string.
        string? trimmed = id?.Trim();
        if (string.IsNullOrEmpty(trimmed))
        {
            return null;
        }

        return personnel.TryGetValue(trimmed, out string? name) ? name : trimmed;
    }

    /// <summary>
    /// Resolves the arrived time. When the row carries its own dispatch date it is used as given.
    /// Otherwise the cleared date is used, and the result is rolled back a day whenever it would
    /// fall after the cleared time.
    /// </summary>
    internal static DateTime? ResolveArrivedAt(
        string? dateDispatched, string? arrived, string? arrivedSec,
        string? dateCleared, string? cleared, string? clearedSec)
    {
        // A non-blank dispatch date is used even when it fails to parse, and then the result is
        // null with no fallback to the cleared date.
        if (!string.IsNullOrWhiteSpace(dateDispatched))
        {
            return ParseImcDateTime(dateDispatched, arrived, arrivedSec);
        }

        DateTime? arrivedAt = ParseImcDateTime(dateCleared, arrived, arrivedSec);
        if (arrivedAt is not { } at)
        {
            return null;
        }

        // Example: with no dispatch date, cleared date D, Arrived "2350" and Cleared "0010", the
        // arrival would be D 23:50, later than the clear at D 00:10, so it becomes 23:50 on the
        // day before D.
        DateTime? clearedAt = ParseImcDateTime(dateCleared, cleared, clearedSec);
        if (clearedAt is { } cl && at > cl)
        {
            at = at.AddDays(-1);
        }
        return at;
    }

    /// <summary>
    /// Picks the incident caller from a call's persons: prefer the caller-type person, fall back
    /// to the first person with any data, and prefer home phone over work for the caller number slot.
    /// </summary>
    internal static (string? CallerName, string? CallerNumber) SelectCaller(IEnumerable<PartyRow> parties)
    {
        // Materialises the sequence once, so the two FirstOrDefault passes below do not enumerate
        // it twice.
        var list = parties as IReadOnlyList<PartyRow> ?? parties.ToList();
        // Selection follows input order. DoWork passes parties newest first, so the newest
        // caller-type person with data wins, and otherwise the newest person with any data.
        var caller = list.FirstOrDefault(p => string.Equals(p.PersonType?.Trim(), "C", StringComparison.OrdinalIgnoreCase) && HasPartyData(p))
                  ?? list.FirstOrDefault(HasPartyData);
        if (caller is null)
        {
            return (null, null);
        }

        string name = string.Join(" ", new[] { caller.FirstName?.Trim(), caller.LastName?.Trim() }
            .Where(s => !string.IsNullOrWhiteSpace(s)));
        // Home phone is taken over work phone; when both are blank, the number is null even though
        // a name may exist.
        string? phone = caller.HomePhone?.Trim() is { Length: > 0 } home ? home
                      : caller.WorkPhone?.Trim() is { Length: > 0 } work ? work
                      : null;
        return (name.Length > 0 ? name : null, phone);
    }

    /// <summary>
    /// PersonType alone does not count as data, so a row with only a type is never chosen as the
    /// caller.
    /// </summary>
    private static bool HasPartyData(PartyRow p) =>
        !string.IsNullOrWhiteSpace(p.FirstName) || !string.IsNullOrWhiteSpace(p.LastName)
        || !string.IsNullOrWhiteSpace(p.HomePhone) || !string.IsNullOrWhiteSpace(p.WorkPhone);

    /// <summary>
    /// Formats per-unit timeline notes. Returns null when no unit has a name.
    /// </summary>
    internal static string? BuildUnitDetailNote(
        IEnumerable<(string? Unit, string? UnitType, string? Shift, string? DispatchedBy, string? EnrouteBy, string? ArrivedBy, string? ClearedBy)> units)
    {
        // Each named unit becomes one line, e.g. "E1 (Type: ENG, Shift: A) — dispatched by Ann
        // Lee". The lines are joined with newlines.
        var blocks = new List<string>();
        foreach (var u in units)
        {
            if (string.IsNullOrWhiteSpace(u.Unit))
            {
                continue;
            }

            // The meta and detail values are not trimmed here, so callers pass trimmed strings, as
            // DoWork does.
            var meta = new[] { u.UnitType is { Length: > 0 } ut ? $"Type: {ut}" : null,
                               u.Shift is { Length: > 0 } sh ? $"Shift: {sh}" : null };
            var detail = new[] { u.DispatchedBy is { Length: > 0 } db ? $"dispatched by {db}" : null,
                                 u.EnrouteBy is { Length: > 0 } eb ? $"enroute by {eb}" : null,
                                 u.ArrivedBy is { Length: > 0 } ab ? $"arrived by {ab}" : null,
                                 u.ClearedBy is { Length: > 0 } cb ? $"cleared by {cb}" : null };

            string header = u.Unit.Trim();
            string metaStr = string.Join(", ", meta.Where(s => !string.IsNullOrEmpty(s)));
            if (metaStr.Length > 0)
            {
                header += " (" + metaStr + ")";
            }

            string detailStr = string.Join(", ", detail.Where(s => !string.IsNullOrEmpty(s)));
            if (detailStr.Length > 0)
            {
                header += " — " + detailStr;
            }

            blocks.Add(header);
        }

        return blocks.Count > 0 ? string.Join("\n", blocks) : null;
    }

    // DB row type matching the select list of the dispatch query above.
    private class DispatchRow
    {
        /// <summary>
        /// Every column is held as a nullable string, including dates, times and coordinates, which
        /// MapDispatchRow trims and parses itself.
        /// </summary>
        public string? CallNum { get; set; }
        public string? ReasonCode { get; set; }
        public string? ReasonText { get; set; }
        public string? Priority { get; set; }
        public string? ActionCode { get; set; }
        public string? CallDate { get; set; }
        public string? CallTime { get; set; }
        public string? ClosedDate { get; set; }
        public string? ClosedTime { get; set; }
        public string? CallTakerID { get; set; }
        public string? ComputerName { get; set; }
        public string? PoliceYN { get; set; }
        public string? FireYN { get; set; }
        public string? EMSYN { get; set; }
        public string? Location { get; set; }
        public string? StreetNum { get; set; }
        public string? StreetName { get; set; }
        public string? StreetSuf { get; set; }
        public string? StreetApt { get; set; }
        public string? StreetPreDir { get; set; }
        public string? StreetPostDir { get; set; }
        public string? IStreetNum { get; set; }
        public string? IStreetName { get; set; }
        public string? IStreetSuf { get; set; }
        public string? IStreetPreDir { get; set; }
        public string? IStreetPostDir { get; set; }
        public string? Jurisdiction { get; set; }
        public string? District { get; set; }
        public string? Latitude { get; set; }
        public string? Longitude { get; set; }
        public string? Source { get; set; }
        public string? ServiceArea { get; set; }
        public string? EMDPerformedYN { get; set; }
        public string? Zone { get; set; }
        public string? FoundedYN { get; set; }
        public string? HazardYN { get; set; }
        public string? ClosedByID { get; set; }
        public string? PrimaryOfficer { get; set; }
        public string? Officer1 { get; set; }
        public string? HubOrgCallNum { get; set; }
        public string? CombinedToCallNum { get; set; }
        public string? ModifiedDate { get; set; }
        public string? ModifiedTime { get; set; }
    }

    // Personnel row shape for batch lookup (step 2).
    private class PersonnelRow
    {
        /// <summary>
        /// The Id arrives right-trimmed by the query and is fully trimmed again before it becomes a
        /// key.
        /// </summary>
        public string? Id { get; set; }
        public string? FirstName { get; set; }
        public string? LastName { get; set; }
    }

    // Narrative row shape for batch lookup (step 3).
    private class NarrativeRow
    {
        public string? CallNum { get; set; }
        /// <summary>
        /// These three fields feed the three-part ParseImcDateTime for the note time.
        /// </summary>
        public string? CreateDate { get; set; }
        public string? CreateTime { get; set; }
        public string? CreateSec { get; set; }
        public string? CreateID { get; set; }
        public string? VarPortion1 { get; set; }
        public string? UrgentYN { get; set; }
    }

    // Units-dispatched row shape for batch lookup (step 4).
    // Includes DateDisptached.
    private class UnitsRow
    {
        public string? CallNum { get; set; }
        public string? Unit { get; set; }
        public string? UnitType { get; set; }
        public string? Officer1 { get; set; }
        public string? Officer2 { get; set; }
        /// <summary>
        /// The dispatch date also dates the enroute and arrived times, and when it is blank,
        /// arrival falls back to DateCleared.
        /// </summary>
        public string? DateDisptached { get; set; }
        public string? Dispatched { get; set; }
        public string? DispatchedSec { get; set; }
        public string? DispatchedBy { get; set; }
        public string? Enroute { get; set; }
        public string? EnrouteSec { get; set; }
        public string? EnrouteBy { get; set; }
        public string? Arrived { get; set; }
        public string? ArrivedSec { get; set; }
        public string? ArrivedBy { get; set; }
        public string? DateCleared { get; set; }
        public string? Cleared { get; set; }
        public string? ClearedSec { get; set; }
        public string? ClearedBy { get; set; }
        public string? Shift { get; set; }
    }

    // Protocol row shape for batch lookup (step 5).
    private class ProtRow
    {
        /// <summary>
        /// Filled from the CallNumber column through the CallNum alias in the protocol query.
        /// </summary>
        public string? CallNum { get; set; }
        public string? EmdDeterminant { get; set; }
        public string? ChiefComplaint { get; set; }
        public string? ComplaintCode { get; set; }
        public string? Service { get; set; }
        public string? AbortedYN { get; set; }
        public string? AbortedReason { get; set; }
    }

    // Party row shape for batch lookup (step 6).
    internal class PartyRow
    {
        /// <summary>
        /// This type is internal rather than private because the internal SelectCaller takes it as
        /// a parameter.
        /// </summary>
        public string? CallNum { get; set; }
        public string? LastName { get; set; }
        public string? FirstName { get; set; }
        public string? HomePhone { get; set; }
        public string? WorkPhone { get; set; }
        public string? PersonType { get; set; }
    }
}
