/*
 * Pulls incidents from a remote JSON interface service on a Quartz schedule, enriches each one
 * with responders, notes and an audit-derived call position, then hands the batch to the base
 * class's upload. DoWork stores connection settings and a per-run HTTP timeout in instance fields,
 * fetches the incident list, skips records whose connector item log shows an upload, and runs
 * ProcessIncident on each remaining record. Every remote call goes through FetchJson, which reads
 * _host, _user, _password and _requestConfig, so it only works after DoWork has set them. The
 * static helpers parse dates, timeouts and audit selections and use no instance state.
 */
using System.Security.Cryptography;
using System.Text;
using ObmeNo.Configuration;
using ObmeNo.Core;
using ObmeNo.Core.Jobs;
using ObmeNo.Core.Utils;
using ObmeNo.Models.CAD;
using ObmeNo.Models.Data;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json.Linq;
using Quartz;
using Serilog;
using Utils = ObmeNo.Core.Utils.Utils;

namespace ObmeNo.Connectors.CAD;

/// <summary>
/// Quartz will not start a second run of this job while one is still running, which matters because
/// each run overwrites the connection fields below.
/// </summary>
[Quartz.DisallowConcurrentExecution]
[Connector("1.1.4", "CENTRAL_SQUARE_PRO")]
[ConnectorVariable("host", false, typeof(string), "Host")]
[ConnectorVariable("username", false, typeof(string), "Username")]
[ConnectorVariable("password", true, typeof(string), "Password")]
[ConnectorVariable("solleviaincidents", false, typeof(string), "Incidents Interface (solleviaincidents)",
    Scope = VariableScope.Both)]
[ConnectorVariable("solleviaincidentresponders", false, typeof(string),
    "Incident Responders Interface (solleviaincidentresponders)", Scope = VariableScope.Both)]
[ConnectorVariable("solleviaincidentnotes", false, typeof(string), "Incident Notes Interface (solleviaincidentnotes)",
    Scope = VariableScope.Both)]
[ConnectorVariable("solleviaincidentaudit", false, typeof(string), "Incident Audit Interface (solleviaincidentaudit)",
    Scope = VariableScope.Both)]
[ConnectorVariable("usemostrecentaudit", false, typeof(bool), "Use Most Recent Record for Audit Interface",
    Scope = VariableScope.Both)]
[ConnectorVariable("noaudit", false, typeof(bool), "Disable audit log processing",
    Scope = VariableScope.Both)]
[ConnectorVariable("dispatcherworkstation", false, typeof(string),
    "Dispatcher Workstation PC Name(s) for audit-based dispatcher lookup (comma-separated)", Scope = VariableScope.Both)]
[ConnectorVariable("request_timeout_ms", false, typeof(int), "HTTP Request Timeout (ms)",
    DefaultValue = "120000", Scope = VariableScope.Both)]
public class CentralSquarePro : CADConnectorJob
{
    // One audit-interface row reduced to workstation, user and timestamp. Date is null when the
    // raw value is blank or unparseable, and every selection in this class drops such rows.
    public class Audit
    {
        public string? ComputerName { get; set; }
        public string? Username { get; set; }
        public DateTime? Date { get; set; }
    }

    private const string DateTimeFormat = "MM/dd/yy HH:mm:ss";
    private const string DateTimeFormatWithoutSeconds = "M/d/yy H:mm";
    private const string ShorterDateTimeFormat = "MM/dd/yy";
    private const string ShorterDateTimeFormatFourDigitYear = "MM/dd/yyyy";
    private const string IsoDateTimeFormat = "yyyy-MM-dd HH:mm:ss.ffffffK";
    // Accepted layouts for every timestamp the interfaces return, covering two-digit and
    // four-digit years, optional seconds and an ISO form with fractional seconds and an offset.
    internal static readonly string[] KnownDateFormats =
    [
        DateTimeFormat,
        DateTimeFormatWithoutSeconds,
        ShorterDateTimeFormat,
        ShorterDateTimeFormatFourDigitYear,
        IsoDateTimeFormat
    ];

    // Set at the start of each run. _password holds the stored encrypted value, which FetchJson
    // decrypts on every call.
    internal string? _host;
    internal string? _user;
    internal string? _password;
    private readonly HttpClientConfiguration _httpClientConfig;

    // Rebuilt each run from _httpClientConfig.Clone() with that run's timeout applied. FetchJson
    // dereferences it with !, so it must be assigned before any fetch.
    private HttpClientConfiguration? _requestConfig;


    public CentralSquarePro(IHttpClientFactory httpClientFactory, HttpClientConfiguration httpClientConfig,
        ILogger logger, AppConnectService appConnectService,
        Func<AppDBContext> dbContextFactory
    ) : base(httpClientFactory, dbContextFactory, appConnectService, logger)
    {
        _httpClientConfig = httpClientConfig;
    }

    public override async Task<ConnectorRunResults> DoWork(IJobExecutionContext context,
        Dictionary<string, object?>? lastRunData)
    {
        var results = new ConnectorRunResults();
        // Without a connector configuration there is no Id to match item logs against, so the run
        // ends with empty results and makes no requests.
        if (Configuration == null)
        {
            return results;
        }

        // Missing required parameters end the run quietly with empty results rather than throwing.
        if (!QuartzUtils.CheckParams(Logger, context, ["host", "username", "password"]))
        {
            return results;
        }

        Logger.Information("Running CentralSquarePro connector");

        _host = context.MergedJobDataMap.GetString("host");
        _user = context.MergedJobDataMap.GetString("username");
        _password = context.MergedJobDataMap.GetString("password");

        // The injected default applies unless the job data holds a positive integer. For example,
        // "30000" overrides it, "0" or "abc" logs a warning and keeps the default, and a blank
        // value keeps it silently.
        var requestTimeoutMs = _httpClientConfig.RequestTimeoutMs;
        var requestTimeoutRaw = context.MergedJobDataMap["request_timeout_ms"]?.ToString();
        if (TryParseRequestTimeoutMs(requestTimeoutRaw, out var parsedTimeoutMs))
        {
            requestTimeoutMs = parsedTimeoutMs;
        }
        else if (!string.IsNullOrWhiteSpace(requestTimeoutRaw))
        {
            Logger.Warning("Ignoring invalid request_timeout_ms '{RequestTimeoutRaw}'; using {RequestTimeoutMs} ms",
                requestTimeoutRaw, requestTimeoutMs);
        }

        _requestConfig = _httpClientConfig.Clone();
        _requestConfig.RequestTimeoutMs = requestTimeoutMs;

        Logger.Information("CentralSquarePro using HTTP request timeout of {RequestTimeoutMs} ms", requestTimeoutMs);

        try
        {
            var cadIncidentRecords = new List<CADIncidentRecord>();
            // A blank interface name falls back to the default name, and a configured name is
            // trimmed before it goes into the URL.
            context.MergedJobDataMap.TryGetString("solleviaincidents", out var incidentsInterfaceName);
            incidentsInterfaceName = string.IsNullOrWhiteSpace(incidentsInterfaceName)
                ? "solleviaincidents"
                : incidentsInterfaceName.Trim();
            var resultJson = await FetchJson(incidentsInterfaceName);
            // FetchJson returns null on any failure, on a non-OK status and when the body has no
            // data property, so all of these end the run without uploading.
            if (resultJson == null)
            {
                Logger.Verbose("No incidents found");
                return results;
            }

            // A single context serves the duplicate lookups for the whole batch and is disposed
            // when the try block exits.
            await using var db = DbContextFactory();
            foreach (var incidentObject in resultJson)
            {
                // CFS_number supplies both SysId and Number. SysId is the key for the item log
                // lookup, so records without it are skipped.
                var cadIncidentRecord = new CADIncidentRecord
                {
                    SysId = (string?)incidentObject["CFS_number"],
                };

                if (string.IsNullOrWhiteSpace(cadIncidentRecord.SysId))
                {
                    Logger.Verbose("Skipping incident with empty SysId");
                    continue;
                }

                cadIncidentRecord.Number = (string?)incidentObject["CFS_number"];
                cadIncidentRecord.CallerName = (string?)incidentObject["Person_Business_Name"];
                cadIncidentRecord.CallerNumber = (string?)incidentObject["From_Phone"];
                // The same parsed timestamp also fills CallReceivedTime and CallPickupTime below.
                cadIncidentRecord.IncidentDate = ParseAndNormalizeDateTime((string?)incidentObject["CFS_Date_Time"], KnownDateFormats);
                cadIncidentRecord.IncidentType = (string?)incidentObject["Code_Description"];
                cadIncidentRecord.Disposition = (string?)incidentObject["Code_With_Description"];
                cadIncidentRecord.Priority = (string?)incidentObject["Priority"];
                cadIncidentRecord.CallTakerId = (string?)incidentObject["Username"];
                cadIncidentRecord.CallTakerName = (string?)incidentObject["Call_Taker_Name"];
                cadIncidentRecord.Location = (string?)incidentObject["Address"];
                cadIncidentRecord.ClosedAt = ParseAndNormalizeDateTime((string?)incidentObject["Completed_Date_Time"], KnownDateFormats);
                cadIncidentRecord.CallReceivedTime = cadIncidentRecord.IncidentDate;
                cadIncidentRecord.CallPickupTime = cadIncidentRecord.IncidentDate;
                cadIncidentRecord.CallSource = (string?)incidentObject["Source"];
                cadIncidentRecord.Agency = (string?)incidentObject["Agency"];

                // SingleOrDefault throws if two logs share this connector and key. That exception
                // reaches the outer catch and ends the run with empty results.
                var localItemLog = (from x in db.ConnectorItemLogs.AsNoTracking()
                    where x.ConnectorId == Configuration.Id &&
                          x.Key == cadIncidentRecord.SysId
                    select x).SingleOrDefault();
                // Only a log with an upload time counts as done. A log without one lets the
                // incident be processed and uploaded again.
                if (localItemLog is { UploadedAt: not null })
                {
                    Logger.Verbose("CAD Incident {SysId} has already been uploaded", cadIncidentRecord.SysId);
                    continue;
                }

                // Inserting at the front reverses the feed order. A feed of A, B, C becomes C, B,
                // A for both processing and upload.
                cadIncidentRecords.Insert(0, cadIncidentRecord);
            }

            foreach (var cadIncidentRecord in cadIncidentRecords)
            {
                // Incidents are enriched one at a time, with up to three further requests each.
                // ProcessIncident catches its own errors, so one failing incident does not stop
                // the batch.
                await ProcessIncident(context, cadIncidentRecord);
            }

            // The upload runs even when every incident was skipped, and its result becomes the
            // run's result.
            return await DoPlainUpload(cadIncidentRecords, lastRunData);
        }
        catch (Exception exc)
        {
            // Any failure, including one inside the upload, is logged, and the run reports empty
            // results.
            Logger.Error(exc, "Error while running CentralSquarePro");
        }

        return results;
    }

    private async Task ProcessIncident(IJobExecutionContext context, CADIncidentRecord cadIncidentRecord)
    {
        Logger.Verbose("Processing incident {SysId} from {IncidentDate}", cadIncidentRecord.SysId,
            cadIncidentRecord.IncidentDate);

        // Read once per incident. A missing or empty value means the earliest audit row is used.
        var useMostRecentForAudit = false;
        var rawUseMostRecent = context.MergedJobDataMap["usemostrecentaudit"]?.ToString();
        if (!String.IsNullOrEmpty(rawUseMostRecent))
        {
            useMostRecentForAudit = Utils.ConvertToBool(rawUseMostRecent);
        }

        string? dispatcherWorkstationsRaw = null;

        // responders
        try
        {
            context.MergedJobDataMap.TryGetString("solleviaincidentresponders", out var respondersInterfaceName);
            respondersInterfaceName = string.IsNullOrWhiteSpace(respondersInterfaceName)
                ? "solleviaincidentresponders"
                : respondersInterfaceName.Trim();
            // Each section has its own try block, so a failure in responders leaves notes and
            // audits to run.
            var result = await FetchJson(respondersInterfaceName, ["CFS_number=" + cadIncidentRecord.SysId]);
            if (result != null)
            {
                foreach (var responderObject in result)
                {
                    var responder = new CADIncidentResponder
                    {
                        UnitName = (string?)responderObject["Unit"],
                        DispatchedBy = (string?)responderObject["Username"],
                        DispatchedAt = ParseAndNormalizeDateTime((string?)responderObject["First_Assigned_Date_Time"], KnownDateFormats),
                        EnrouteAt = ParseAndNormalizeDateTime((string?)responderObject["First_Enroute_Date_Time"], KnownDateFormats),
                        ArrivedAt = ParseAndNormalizeDateTime((string?)responderObject["First_On_Scene_Date_Time"], KnownDateFormats),
                        ClearedAt = ParseAndNormalizeDateTime((string?)responderObject["Completed_Date_Time"], KnownDateFormats)
                    };
                    cadIncidentRecord.Responders.Add(responder);
                }
            }
            else
            {
                Logger.Verbose("No responders found for incident {sysId}", cadIncidentRecord.SysId);
            }
        }
        catch (Exception exc)
        {
            Logger.Error(exc, "Error while processing responders for incident {sysId}", cadIncidentRecord.SysId);
        }

        // notes
        try
        {
            context.MergedJobDataMap.TryGetString("solleviaincidentnotes", out var notesInterfaceName);
            notesInterfaceName = string.IsNullOrWhiteSpace(notesInterfaceName)
                ? "solleviaincidentnotes"
                : notesInterfaceName.Trim();
            var result = await FetchJson(notesInterfaceName, ["CFS_number=" + cadIncidentRecord.SysId]);
            if (result != null)
            {
                foreach (var noteObject in result)
                {
                    // Notes carry the incident's SysId as their IncidentId.
                    var note = new CADIncidentRecordNote
                    {
                        IncidentId = cadIncidentRecord.SysId,
                        NoteBy = (string?)noteObject["Last_First_Name"],
                        NoteAt = ParseAndNormalizeDateTime((string?)noteObject["Date_Time"], KnownDateFormats),
                        Note = (string?)noteObject["Command_Message"]
                    };
                    cadIncidentRecord.Notes.Add(note);
                }
            }
            else
            {
                Logger.Verbose("No notes found for incident {sysId}", cadIncidentRecord.SysId);
            }
        }
        catch (Exception exc)
        {
            Logger.Error(exc, "Error while processing notes for incident {sysId}", cadIncidentRecord.SysId);
        }

        // Audits
        if (QuartzUtils.IsConnectorParameterTrue(context, "noaudit"))
        {
            return;
        }

        context.MergedJobDataMap.TryGetString("dispatcherworkstation", out dispatcherWorkstationsRaw);
        // " WS1, ws2,," becomes {WS1, ws2}, matched case-insensitively. A value such as " , " is
        // not blank, so it yields an empty set, which still switches on workstation mode but can
        // never match a dispatcher.
        var dispatcherWorkstations = string.IsNullOrWhiteSpace(dispatcherWorkstationsRaw)
            ? null
            : dispatcherWorkstationsRaw
                .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

        try
        {
            var auditItems = new List<Audit>();

            JToken? result = null;
            context.MergedJobDataMap.TryGetString("solleviaincidentaudit", out var auditInterfaceName);
            auditInterfaceName = string.IsNullOrWhiteSpace(auditInterfaceName)
                ? "solleviaincidentaudit"
                : auditInterfaceName.Trim();
            // Most-recent mode queries by the call taker's username rather than the incident, so it
            // runs even when the incident number is absent from audit records.
            if (useMostRecentForAudit)
            {
                // Without a call taker username there is nothing to query by, and CallPosition stays
                // unset.
                if (cadIncidentRecord.CallTakerId != null)
                {
                    // The username is escaped because it is placed inside a query filter.
                    var escapedUsername = Uri.EscapeDataString(cadIncidentRecord.CallTakerId);
                    Logger.Verbose("Sending audit interface request with username: {unescapedUsername}, escaped version: {escapedUsername}", cadIncidentRecord.CallTakerId, escapedUsername);
                    result = await FetchJson(auditInterfaceName, ["Username=" + escapedUsername]);
                    Logger.Verbose("Audits interface returned {auditCount} records", result?.Count() ?? 0);
                }
                else
                {
                    Logger.Information("Skipped calling audit interface because the incident record does not have an associated call taker username.");
                }
            }
            else if (dispatcherWorkstations != null)
            {
                // Workstation mode queries by record only, because the dispatcher lookup needs
                // rows from users other than the call taker. The call-taker filter is then applied
                // in memory.
                result = await FetchJson(auditInterfaceName, ["Record_number=" + cadIncidentRecord.SysId]);
                Logger.Verbose("Audits interface returned {auditCount} records for {sysId}", result?.Count() ?? 0, cadIncidentRecord.SysId);
            }
            else
            {
                // When CallTakerId is null, the string concatenation sends "Username=" with an
                // empty value.
                result = await FetchJson(auditInterfaceName, ["Record_number=" + cadIncidentRecord.SysId, "Username=" + cadIncidentRecord.CallTakerId]);
                Logger.Verbose("Audits interface returned {auditCount} records for {sysId}", result?.Count() ?? 0, cadIncidentRecord.SysId);
            }
            if (result != null)
            {
                foreach (var responderObject in result)
                {
                    var rawAuditDate = (string?)responderObject["Date"];
                    Logger.Verbose("Raw audit date: {rawAuditDate}", rawAuditDate);
                    var auditItem = new Audit
                    {
                        ComputerName = (string?)responderObject["Computer_Name"],
                        Username = (string?)responderObject["Username"],
                        Date = ParseAndNormalizeDateTime(rawAuditDate, KnownDateFormats)
                    };
                    Logger.Verbose("Parsed audit item date: {auditDate}", auditItem.Date);

                    auditItems.Add(auditItem);
                }
            }
            else
            {
                Logger.Verbose("No audits found for incident {sysId}", cadIncidentRecord.SysId);
            }

            // In workstation mode without most-recent, only dated rows belonging to the call taker
            // count. In every other mode, any dated row counts, and the rows were already narrowed
            // by the query filters.
            var validAudits = dispatcherWorkstations != null && !useMostRecentForAudit
                ? FilterCallTakerAuditItems(auditItems, cadIncidentRecord.CallTakerId)
                : auditItems.Where(x => x.Date.HasValue).ToList();
            Logger.Verbose("Found {count} valid audit items.", validAudits.Count);
            // Given dated rows at 09:00 and 09:05, most-recent mode picks the 09:05 row and the
            // default picks the 09:00 row. That row's ComputerName becomes CallPosition.
            var selectedAudit = validAudits.Any()
                ? useMostRecentForAudit
                    ? validAudits.MaxBy(x => x.Date)
                    : validAudits.MinBy(x => x.Date)
                : null;
            if (selectedAudit != null)
            {
                cadIncidentRecord.CallPosition = selectedAudit.ComputerName;
            }
            else
            {
                Logger.Verbose("Could not find audit info for {sysId}", cadIncidentRecord.SysId);
            }

            // The dispatcher search uses all fetched rows, not validAudits, so it can find rows
            // from users other than the call taker.
            if (dispatcherWorkstations != null)
            {
                if (useMostRecentForAudit)
                {
                    Logger.Warning("dispatcherworkstation is configured but will not apply when usemostrecentaudit is enabled for incident {sysId}", cadIncidentRecord.SysId);
                }
                else
                {
                    ApplyDispatcherFromAudit(auditItems, dispatcherWorkstations, cadIncidentRecord);
                }
            }
        }
        catch (Exception exc)
        {
            Logger.Error(exc, "Error while processing audits for incident {sysId}", cadIncidentRecord.SysId);
        }
    }

    // Keeps dated rows whose Username matches the call taker, ignoring case. A null callTakerId
    // matches only rows whose Username is also null.
    internal static List<Audit> FilterCallTakerAuditItems(List<Audit> auditItems, string? callTakerId)
    {
        return auditItems
            .Where(x => x.Date.HasValue && string.Equals(x.Username, callTakerId, StringComparison.OrdinalIgnoreCase))
            .ToList();
    }

    internal static void ApplyDispatcherFromAudit(
        List<Audit> auditItems,
        HashSet<string> dispatcherWorkstations,
        CADIncidentRecord record)
    {
        // Picks the earliest dated row logged on a listed workstation. A null ComputerName becomes
        // an empty string, which the caller's split never puts in the set.
        var dispatcherAudit = auditItems
            .Where(x => x.Date.HasValue && dispatcherWorkstations.Contains(x.ComputerName ?? string.Empty))
            .MinBy(x => x.Date);

        // With no matching row, or a row without a username, the record is left unchanged.
        if (dispatcherAudit?.Username == null)
        {
            return;
        }

        // The list is created only when needed, and the dispatcher is appended so existing
        // personnel are kept.
        record.AdditionalPersonnel ??= [];
        record.AdditionalPersonnel.Add(new CADAdditionalPersonnel
        {
            PersonnelId = dispatcherAudit.Username,
            Type = "DISPATCHER"
        });
    }

    // Blank input gives null. Text that looks offset-bearing is parsed as a DateTimeOffset and
    // converted to UTC, so "10:00+02:00" becomes 08:00 UTC. Everything else, including
    // offset-looking text that fits no format, goes to DateTimeUtils.ParseNullableDateTime.
    internal static DateTime? ParseAndNormalizeDateTime(string? dateString, string[] formats)
    {
        if (String.IsNullOrWhiteSpace(dateString)) return null;

        // In the ISO layout the date dashes sit at indexes 4 and 7. Only a negative offset such as
        // "-05:00" puts a dash past index 10, and any '+' also counts as an offset.
        var hasOffset = dateString.Contains('+') || (dateString.Contains('-') && dateString.LastIndexOf('-') > 10);
        if (hasOffset && DateTimeOffset.TryParseExact(dateString, formats, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var dateTimeOffset))
        {
            return dateTimeOffset.UtcDateTime;
        }

        return DateTimeUtils.ParseNullableDateTime(dateString, formats);
    }

    // Accepts only positive integers in invariant culture. "120000" gives true, while "0", "-5",
    // "1.5" and "abc" give false and leave timeoutMs at 0.
    internal static bool TryParseRequestTimeoutMs(string? raw, out int timeoutMs)
    {
        timeoutMs = 0;
        if (string.IsNullOrWhiteSpace(raw))
        {
            return false;
        }

        // The assignment inside the condition runs only after parsed > 0 has passed, so timeoutMs
        // is set only on success.
        return int.TryParse(raw, System.Globalization.NumberStyles.Integer,
                   System.Globalization.CultureInfo.InvariantCulture, out var parsed) &&
               parsed > 0 &&
               (timeoutMs = parsed) > 0;
    }

    internal async Task<JToken?> FetchJson(string interfaceName, string[]? filters = null)
    {
        try
        {
            // A missing password is reported like any other failure, so callers simply see no
            // data.
            if (_password == null)
            {
                Logger.Error("Password cannot be null");
                return null;
            }

            // The stored password is decrypted on every call rather than once per run.
            var password = PasswordUtils.Decrypt(_password);

            filters ??= [];
            // The credentials go in front of the caller's filters. The URL is the host value, a
            // slash, the interface name and ".json".
            var finalFilters = (new[] { "username=" + _user, "password=" + password }).Concat(filters).ToArray();
            var response = await HttpUtils.GetRequestSecure(_requestConfig!, _host + "/" + interfaceName + ".json", Logger, finalFilters,
                new[] { password });
            // Any status other than 200 is logged and gives null without reading the body.
            if (response.StatusCode != System.Net.HttpStatusCode.OK)
            {
                Logger.Error(response.StatusCode.ToString());
                return null;
            }

            var responseData = await response.Content.ReadAsStringAsync();
            var json = JToken.Parse(responseData);
            // Callers enumerate the data property as a sequence of row objects. Parse errors are
            // caught below and also give null.
            return json["data"];
        }
        catch (Exception exc)
        {
            Logger.Error(exc, "Error while fetching {interfaceName}", interfaceName);
            return null;
        }
    }
}
