/*
 * Runs as a scheduled job that pulls recently closed calls from a remote CAD service over HTTP
 * using XML query envelopes, turns each returned call row into a CADIncidentRecord with
 * responders, notes, call-taker position and optional complainant data, and passes the collection
 * to DoPlainUpload. DoWork reads the connector settings and may load the personnel master. It then
 * sends the main call query and fetches comments with the same time and agency filters. Each row
 * is parsed in turn, with login-log lookups cached per call taker for the run. A final pass
 * rewrites DispatchedBy names to login IDs through a name-to-login map filled during the loop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Security.Authentication;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Xml.Linq;
using ObmeNo.Core;
using ObmeNo.Core.Utils;
using ObmeNo.Models.CAD;
using ObmeNo.Core.Jobs;
using Polly;
using Quartz;
using Quartz.Util;
using Serilog;

namespace ObmeNo.Connectors.CAD;

// Each ConnectorVariable declares a setting that the job reads by the same key from the Quartz job
// data map. DisallowConcurrentExecution is the Quartz attribute that keeps a second run of this
// job from starting while one is still executing.
[Core.Connector("1.2.0", "MOTOROLA_SPILLMAN")]
[Core.ConnectorVariable("spillman.host", false, typeof(string), "Host")]
[Core.ConnectorVariable("spillman.user", false, typeof(string), "Username")]
[Core.ConnectorVariable("spillman.password", true, typeof(string), "Password")]
[Core.ConnectorVariable("spillman.usepemain", false, typeof(bool), "Use personnel master table (pemain) for officer ID lookup", Scope = VariableScope.Both)]
[Core.ConnectorVariable("spillman.usemainradiolog", false, typeof(bool), "Use MainRadioLogTable instead of OfficerRadioLogTable for unit tracking", Scope = VariableScope.Both)]
[Core.ConnectorVariable("usecomplainantdata", false, typeof(bool), "Include complainant name and phone from MainNamesTable", Scope = VariableScope.Both)]
[Core.ConnectorVariable("addcontext.complainant", false, typeof(bool), "Append complainant name and phone (from MainNamesTable) to additional context", Scope = VariableScope.Both)]
[Core.ConnectorVariable("agency", false, typeof(string), "Include only this agency (e.g. POLICE). Leave blank for all agencies", Scope = VariableScope.Both)]
[Core.ConnectorVariable("agency.exclude", false, typeof(string), "Agencies to exclude (comma separated, e.g. FIRE,EMS). Cannot be used with 'agency'", Scope = VariableScope.Both)]
[Core.ConnectorVariable("timereported.hours", false, typeof(string), "Hours back to query for reported incidents (default: 24)", Scope = VariableScope.Both)]
[Core.ConnectorVariable("whencallwasclosed.hours", false, typeof(string), "Hours back to query for closed calls (default: 5)", Scope = VariableScope.Both)]
[Core.ConnectorVariable("loginlog.machinenames", false, typeof(string), "Login machine names for position matching (comma separated)", Scope = VariableScope.Both)]
[Core.ConnectorVariable("spillman.usefirezone", false, typeof(bool), "Map fire zone (ZoneOfCall) to Response Area", Scope = VariableScope.Both)]
[Core.ConnectorVariable("status.dispatch_codes", false, typeof(string), "Additional radio log codes meaning dispatched (comma separated, e.g. DSP); ASSGN, PAGED, D and DISP are built in", Scope = VariableScope.Both)]
[Core.ConnectorVariable("status.enroute_codes", false, typeof(string), "Additional radio log codes meaning en route (comma separated); ENRT, ENROUTE and ER are built in", Scope = VariableScope.Both)]
[Core.ConnectorVariable("status.arrived_codes", false, typeof(string), "Additional radio log codes meaning arrived/on scene (comma separated, e.g. 97); ARRVD, ARRIVED and A are built in", Scope = VariableScope.Both)]

[DisallowConcurrentExecution]
public class MotorolaSpillman : CADConnectorJob
{
    // Uses a 24-hour time first, then month/day/year. It formats the outgoing time filters and
    // parses every timestamp in responses exactly with the invariant culture. A value in any other
    // layout fails to parse and is treated as absent.
    private const string SpillmanDateTimeFormat = "HH:mm:ss MM/dd/yyyy";
    // Sets how far back each LoginLog query reaches. With 14, only login rows added in the last 14
    // days, measured from local DateTime.Now, are requested.
    internal const int LoginLogLookbackDays = 14;
    
    // Only forwards the injected services to CADConnectorJob, which supplies Logger, Configuration
    // and DoPlainUpload as used below.
    public MotorolaSpillman(IHttpClientFactory httpClientFactory, ILogger logger, AppConnectService appConnectService, Func<Models.Data.AppDBContext> dbContextFactory)
        : base(httpClientFactory, dbContextFactory, appConnectService, logger)
    {
    }
    
    // Returns an empty result without uploading when required settings are missing, both agency
    // settings are set, or the main query returns nothing. Every other path, including caught
    // exceptions, reaches the upload with whatever incidents were collected.
    public override async Task<ConnectorRunResults> DoWork(IJobExecutionContext context, Dictionary<string, object> lastRunData)
    {
        var result = new ConnectorRunResults();
        // Host, user and password are all needed by MakeRequest, so the run stops here before any
        // query is built if one is missing.
        if (!QuartzUtils.CheckParams(Logger, context, "spillman.host", "spillman.user", "spillman.password")) return result;

        // Keyed by the call's record number, so a record number repeated in the response cannot
        // produce two uploads.
        var incidents = new Dictionary<string, CADIncidentRecord>();
        
        bool usePemain = QuartzUtils.IsConnectorParameterTrue(context, "spillman.usepemain");
        bool useMainRadioLog = QuartzUtils.IsConnectorParameterTrue(context, "spillman.usemainradiolog");
        bool useComplainantData = QuartzUtils.IsConnectorParameterTrue(context, "usecomplainantdata");
        bool addContextComplainant = QuartzUtils.IsConnectorParameterTrue(context, "addcontext.complainant");
        bool useFireZone = QuartzUtils.IsConnectorParameterTrue(context, "spillman.usefirezone");
        // Falls back to 24 whenever TryParseParam reports failure, whether the setting is absent
        // or not a whole number. For example "48" gives 48 and "abc" gives 24. The next line does
        // the same with a default of 5.
        int timeReportedHours = QuartzUtils.TryParseParam<int>(context, "timereported.hours", null, out var trh) ? trh : 24;
        int whenCallWasClosedHours = QuartzUtils.TryParseParam<int>(context, "whencallwasclosed.hours", null, out var wcch) ? wcch : 5;
        // Merges the configured extra codes for each status into one classifier. Classify later
        // uses it to turn each radio log code into a responder event.
        var statusCodes = SpillmanStatusCodes.Create(
            QuartzUtils.TrimmedParam(context, "status.dispatch_codes"),
            QuartzUtils.TrimmedParam(context, "status.enroute_codes"),
            QuartzUtils.TrimmedParam(context, "status.arrived_codes"));
        // Configuration may be null here, so its Id is passed through the null-conditional
        // operator.
        statusCodes.WarnRemappedCodes(Logger, Configuration?.Id);

        // build agency filter from parameters
        var agencyParam = QuartzUtils.TrimmedParam(context, "agency");
        var agencyExcludeParam = QuartzUtils.TrimmedParam(context, "agency.exclude");
        // The comparer is case-insensitive, so an excluded "fire" also drops incidents whose
        // agency reads "FIRE".
        var agenciesOut = new HashSet<string>(StringComparer.OrdinalIgnoreCase); // exclude-filter agencies only
        string agencyResponsibleFilter = string.Empty;
        string agencyCodeFilter = string.Empty;
        
        var agencyFilterKind = AgencyFilterKind.None;

        // The tuple switch treats a null setting as unset. Include and exclude together are
        // rejected outright, and the run ends with an empty result rather than guessing which one
        // wins.
        switch (agencyParam, agencyExcludeParam)
        {
            case (not null, not null):
                Logger.Error("Configuration: Both 'agency' ({Agency}) and 'agency.exclude' ({AgencyExclude}) cannot be specified simultaneously", agencyParam, agencyExcludeParam);
                return result;
            case (not null, null):
                var includeAgency = agencyParam;
                agencyFilterKind = AgencyFilterKind.InclusiveOne;
                // The include filter is sent to the server inside the query: on the history table
                // as AgencyResponsible and in the radio log join as AgencyCode. The value is
                // inserted into the XML as given.
                agencyResponsibleFilter = $"<AgencyResponsible search_type=\"equal_to\">{includeAgency}</AgencyResponsible>";
                agencyCodeFilter = $"<AgencyCode search_type=\"equal_to\">{includeAgency}</AgencyCode>";
                Logger.Debug("Using agency: {agency}", includeAgency);
                break;
            case (null, not null):
                // Exclusion is applied locally per incident rather than in the query. Splitting
                // "FIRE, ,EMS" yields FIRE and EMS. A value such as " , " yields nothing, which
                // leaves filtering off.
                var excludes = agencyExcludeParam
                    .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                agenciesOut = excludes.ToHashSet(StringComparer.OrdinalIgnoreCase);
                if (agenciesOut.Count == 0)
                {
                    Logger.Warning("Configuration: 'agency.exclude' specified but contains no valid agencies");
                    agencyFilterKind = AgencyFilterKind.None;
                    break;
                }
                agencyFilterKind = AgencyFilterKind.ExclusiveMany;
                Logger.Debug("Excluding agencies: {agencies}", agenciesOut);
                break;
            default:
                agencyFilterKind = AgencyFilterKind.None;
                break;
        }
        
        // Logs the effective settings as a structured object at Verbose level. The exclude list is
        // shown comma-joined, or null when empty.
        Logger.Verbose("Built config with {@Config}", new
        {
            usePemain,
            useMainRadioLog,
            useComplainantData,
            addContextComplainant,
            useFireZone,
            timeReportedHours,
            whenCallWasClosedHours,
            agencyFilterKind,
            agencyParam,
            agencyExcludeValue = agenciesOut.Count > 0 ? string.Join(",", agenciesOut) : null,
        });
        if (useFireZone)
        {
            Logger.Debug("spillman.usefirezone enabled; ZoneOfCall will be mapped to ResponseArea");
        }
        if (useComplainantData && addContextComplainant)
        {
            Logger.Information("usecomplainantdata and addcontext.complainant are both enabled; complainant values will overwrite the caller fields and also be appended to additional context");
        }

        var personnelDictionary = new Dictionary<string, Personnel>();
        // The personnel master is only fetched when pemain lookup is on. ProcessPersonnel catches
        // its own errors and returns an empty dictionary, so a failure there leaves officer IDs
        // unresolved but does not stop the run.
        if (usePemain)
        {
            personnelDictionary = await ProcessPersonnel(context);
        }

        // Any exception escaping this block is logged. Control then falls through to the upload
        // with the incidents gathered so far, which may be none.
        try
        {
            // Windows are measured back from local time. With the default of 5, only calls closed
            // after now minus 5 hours match. The reported window works the same way with its
            // default of 24 hours.
            var whenCallWasClosedFrom = DateTime.Now.AddHours(-whenCallWasClosedHours);
            var formattedWhenCallWasClosedFrom = whenCallWasClosedFrom.ToString(SpillmanDateTimeFormat);
            var whenCallWasClosedFilter =
                $"<WhenCallWasClosed search_type=\"greater_than\">{formattedWhenCallWasClosedFrom}</WhenCallWasClosed>";
            
            Logger.Debug("Using WhenCallWasClosed: {filter}", formattedWhenCallWasClosedFrom);

            var incidentFrom = DateTime.Now.AddHours(-timeReportedHours);
            var formattedIncidentFrom = incidentFrom.ToString(SpillmanDateTimeFormat);
            var timeDateReportedFilter =
                $"<TimeDateReported search_type=\"greater_than\">{formattedIncidentFrom}</TimeDateReported>";
            
            Logger.Debug("Using TimeDateReported: {filter}", formattedIncidentFrom);
            
            string radioLogTables;
            // The two radio log layouts differ in table names. MainRadioLogTable reaches unit
            // agency through PatrolUnitsTable, while OfficerRadioLogTable carries AgencyCode
            // itself, so the include filter is placed differently in each.
            if (useMainRadioLog)
            {
                radioLogTables =
                    $"""
<MainRadioLogTable parentField="RecordNumber" childField="LongTermCallID">
    <PatrolUnitOfficerDetail parentField="UnitNumber" childField="UnitNumber"/>
    <PatrolUnitsTable parentField="UnitNumber" childField="UnitNumber">{agencyCodeFilter}</PatrolUnitsTable>
</MainRadioLogTable>
""";
            }
            else
            {
                radioLogTables =
                    $"""
<OfficerRadioLogTable parentField="RecordNumber" childField="LongTermCallID">
    {agencyCodeFilter}
    <OfficerNameCodeTable parentField="OfficerName" childField="Officer" />
</OfficerRadioLogTable>
""";
            }

            // Returns an empty string unless one complainant option is on, so the MainNamesTable
            // join is only requested when its data will be read.
            var complainantQuery = BuildComplainantQuery(useComplainantData, addContextComplainant);

            // CADCallHistoryTable and OfficerNameCodeTable are marked innerJoin. The closed-time
            // and agency filters sit inside the history join. ProcessRecordNotes reuses the same
            // three filter strings so that its comment rows cover the same set of calls.
            var requestString = $"""
                <?xml version="1.0" encoding="UTF-8"?>
                <PublicSafetyEnvelope version="1.0">
                    <MessageIdentification>1</MessageIdentification>
                    <From>SolleVia</From>
                    <To/>
                    <Creation/>
                    <PublicSafety id="">
                        <Query>
                            <CADMasterCallTable>
                                {timeDateReportedFilter}
                                <CADCallHistoryTable innerJoin="true" parentField="RecordNumber" childField="MasterTableKey">
                                    {whenCallWasClosedFilter}
                                    {agencyResponsibleFilter}
                                </CADCallHistoryTable>
                                <NatureOfCallTable parentField="CallNature" childField="NatureOfCall"/>
                                <GeobaseAddressIDMaintenance parentField="GeobaseAddressID" childField="IDNumberOfAddress"/>
                                <OfficerNameCodeTable innerJoin="true" parentField="CallTaker" childField="Officer"/>
                                {radioLogTables}
                                {complainantQuery}
                            </CADMasterCallTable>
                        </Query>
                    </PublicSafety>
                </PublicSafetyEnvelope>
                """;
            
            // Returns null on transport errors and non-200 replies. A malformed host URI throws
            // instead, which the outer catch logs.
            var response = await MakeRequest(context, requestString);

            if (string.IsNullOrEmpty(response))
            {
                Logger.Warning("No data returned from Spillman");
                return result;
            }

            // XDocument.Parse throws on malformed XML, which ends the run through the outer catch
            // with nothing collected.
            var responseDocument = XDocument.Parse(response);
            // Each child element of every Response element is one call row, with its joined tables
            // nested as child elements.
            var cadEvents = responseDocument.Descendants("Response").Elements().ToList();
            
            Logger.Verbose("Processing {CADEvents} CAD events", cadEvents.Count);

            // Reads the status code tag that matches the chosen radio log table (TenCode or
            // UnitStatus) so that codes with no responder event can be logged once per run.
            var unmappedCodes = statusCodes.CountUnmapped(cadEvents
                .SelectMany(i => i.Elements(useMainRadioLog ? "MainRadioLogTable" : "OfficerRadioLogTable"))
                .Select(r => r.Element(useMainRadioLog ? "TenCode" : "UnitStatus")?.Value));
            if (unmappedCodes.Count > 0)
            {
                Logger.Debug("Spillman radio log codes not mapped to a responder time: {UnmappedCodes}", unmappedCodes);
            }
            
            // Comments come from a separate query. The result is a dictionary from record number
            // to notes, and it is empty if that query failed.
            var recordNotes = await ProcessRecordNotes(context, timeDateReportedFilter, whenCallWasClosedFilter, agencyResponsibleFilter);
            // Maps a person's display name to their login ID. It is filled from call takers and
            // officer radio log entries across all calls and used after the loop to rewrite
            // DispatchedBy.
            var loginNameLookup = new Dictionary<string, string>();
            // Caches login log rows per call-taker ID for this run, so each call taker costs at
            // most one lookup even across many calls.
            var loginLogs = new Dictionary<string, List<LoginLog>>();
            int excludedByAgencyCount = 0;

            int itemIndex = 0;
            foreach (var item in cadEvents)
            {
                itemIndex++;
                // Some rows carry the record number as "number" instead of "RecordNumber". A row
                // with neither is skipped because it has no key.
                var recordNumberElement = item.Element("RecordNumber");
                if (recordNumberElement == null)
                {
                    recordNumberElement = item.Element("number");
                    if (recordNumberElement != null)
                    {
                        Logger.Verbose("Using 'number' field instead of 'RecordNumber' for item at index {ItemIndex}", itemIndex);
                    }
                }
                
                if (recordNumberElement == null)
                {
                    Logger.Warning("Missing RecordNumber/number element in item at index {ItemIndex}", itemIndex);
                    continue;
                }
                
                var sysId = recordNumberElement.Value;

                Logger.Verbose("Processing call: {sysId}", sysId);

                // Returns null when TimeDateReported is missing or not in the expected layout. The
                // login-log match below then finds no entry.
                var incidentDate = ParseSpillmanDateTime(item.Element("TimeDateReported")?.Value);
                
                // Any exception while filling the basic fields drops this row entirely, since the
                // catch continues to the next row.
                CADIncidentRecord incident = new CADIncidentRecord();
                try
                {
                    incident.SysId = sysId;
                    incident.Number = sysId;
                    incident.IncidentType = item.Element("NatureOfCallTable")?.Element("NatureOfCall")?.Value;
                    incident.CallerNumber = item.Element("PersonToContactPhone")?.Value;
                    incident.CallerName = item.Element("PersonToContact")?.Value;
                    incident.Agency = item.Element("CADCallHistoryTable")?.Element("AgencyResponsible")?.Value;
                    incident.AgencyType = item.Element("CallTypeLawFireEMS")?.Value;
                    incident.IncidentDate = incidentDate;
                    // DispatchQueueAt is set equal to the reported time. The queue moment is not
                    // read from a separate field.
                    incident.DispatchQueueAt = incidentDate;
                    incident.Disposition = item.Element("CADCallHistoryTable")?.Element("Disposition")?.Value;
                    if (useFireZone)
                        incident.ResponseArea = ResponseAreaFromFireZone(item);
                    incident.Location = item.Element("RespondToAddress")?.Value;
                    incident.Priority = item.Element("CallPriority")?.Value;
                    incident.Latitude = item.Element("GeobaseAddressIDMaintenance")?.Element("YCoordinate")?.Value;
                    incident.Longitude = item.Element("GeobaseAddressIDMaintenance")?.Element("XCoordinate")?.Value;
                    // CallPosition is filled from the login log block further down, once the call
                    // taker's login machines are known.
                    incident.CallPosition = null; // filled in later
                    incident.CallTakerId = item.Element("OfficerNameCodeTable")?.Element("UidLoginName")?.Value;
                    incident.CallTakerName = item.Element("CallTaker")?.Value;
                    incident.CallSource = item.Element("HowReceived")?.Value;
                    incident.CallReceivedTime  = ParseSpillmanDateTime(item.Element("TimeDateOccurredEarliest")?.Value);
                    incident.CallHangupTime = null;
                    
                    // Runs after the caller fields are set, so with usecomplainantdata on,
                    // non-blank complainant values replace them.
                    ApplyComplainantData(incident, item, useComplainantData, addContextComplainant);
                }
                catch (Exception e)
                {
                    Logger.Error(e, "Error while processing CADIncidentRecord");
                    continue;
                }

                // exclusion filter
                if (agencyFilterKind == AgencyFilterKind.ExclusiveMany)
                {
                    // Only applies to the exclude list. An incident with a blank agency is kept,
                    // and one whose agency is listed is counted and skipped.
                    if (string.IsNullOrWhiteSpace(incident.Agency))
                    {
                        // no agency value to match against - safer to include than drop it silently
                        Logger.Debug("Incident {SysId} has no agency value; including despite exclusion filter", incident.SysId);
                    }
                    else if (agenciesOut.Contains(incident.Agency))
                    {
                        Logger.Verbose("Skipping incident {SysId} from excluded agency {Agency}", incident.SysId, incident.Agency);
                        excludedByAgencyCount++;
                        continue;
                    }
                }

                // TryAdd keeps the first login ID seen for a call-taker name. A later call with
                // the same name but another ID does not replace it.
                if (!string.IsNullOrWhiteSpace(incident.CallTakerName) && !string.IsNullOrWhiteSpace(incident.CallTakerId))
                {
                    loginNameLookup.TryAdd(incident.CallTakerName, incident.CallTakerId);
                }

                // ClosedAt
                try
                {
                    // The history table's close time decides whether the call is kept. Without it
                    // the call counts as open and is skipped.
                    var closedTimeString = item.Element("CADCallHistoryTable")?.Element("WhenCallWasClosed")?.Value;
                    if (closedTimeString != null)
                    {
                        // An unparseable close time leaves ClosedAt unset, but the incident still
                        // goes on to the later steps and the upload.
                        if (DateTime.TryParseExact(
                                closedTimeString, 
                                SpillmanDateTimeFormat, 
                                System.Globalization.CultureInfo.InvariantCulture, 
                                System.Globalization.DateTimeStyles.None, 
                                out var closedTime))
                        {
                            incident.ClosedAt = closedTime;
                        }
                    }
                    else
                    {
                        Logger.Verbose("Skipping incident " + incident.SysId + " as it's still open");
                        continue;
                    }
                }
                catch (Exception e)
                {
                    Logger.Error(e, "Error while processing ClosedAt");
                }
                
                // Position
                try
                {
                    var callTakerId = incident.CallTakerId;
                    if (!string.IsNullOrWhiteSpace(callTakerId))
                    {
                        if (!loginLogs.ContainsKey(callTakerId))
                        {
                            // The second argument is only given for IDs longer than 15 characters,
                            // and it enables the LoginID fallback query. If ProcessLoginLog
                            // throws, the catch below logs it and the cache is not filled, so the
                            // next call with this ID queries again.
                            var loginLogItems = await ProcessLoginLog(context, callTakerId, callTakerId.Length > 15 ? callTakerId : null);
                            loginLogs.Add(callTakerId, loginLogItems);
                        }

                        // The cached list is sorted newest first, so this picks the latest login
                        // at or before the reported time. For logins at 08:00 and 13:00 and a call
                        // at 12:00, it picks the 08:00 machine. When incidentDate is null, the
                        // lifted comparison is false for every entry and no position is set.
                        var log = loginLogs[callTakerId]
                            .FirstOrDefault(x => x.LoginTime != null && x.LoginTime <= incidentDate);
                        
                        if (log == null)
                        {
                            Logger.Verbose("Could not find a LoginLog entry from {date} for user {user}", incidentDate, incident.CallTakerId);
                        }
                        else
                        {
                            Logger.Debug("Using log entry from {date} for user {user}-{computerName}", log.LoginTime, log.Username, log.ComputerName);
                            incident.CallPosition = log.ComputerName;
                        }
                    }
                }
                catch (Exception e)
                {
                    Logger.Error(e, "Error while processing Position");
                }
                
                // RadioLog
                try
                {
                    // Errors in either radio log path are caught below. The incident is still kept
                    // with whatever responders were filled before the failure.
                    if (useMainRadioLog)
                    {
                        ProcessMainRadioLog(item, incident, statusCodes);
                    }
                    else
                    {
                        ProcessOfficerRadioLog(item, incident, usePemain, personnelDictionary, loginNameLookup, statusCodes, Logger);
                    }
                }
                catch (Exception e)
                {
                    Logger.Error(e, "Error while processing RadioLog");
                }

                // CADCallCommentsTable
                if (recordNotes.ContainsKey(incident.SysId))
                {
                    incident.Notes.AddRange(recordNotes[sysId]);
                }

                // A repeated record number keeps the first incident collected for it.
                if (!incidents.TryAdd(incident.SysId, incident))
                    Logger.Warning("Duplicate record number {SysId} in response; keeping the first occurrence", incident.SysId);
            }

            // Counts incidents that ended up with at least one note, for comparison with the
            // comment query's totals.
            var notesCount = incidents.Values.Count(x => x.Notes.Count > 0);
            Logger.Information("Notes matched to {IncidentsWithNotes}/{Total} incidents", notesCount, incidents.Count);
            if (excludedByAgencyCount > 0)
            {
                Logger.Debug("Excluded {ExcludedCount} incidents from agencies in exclusion list", excludedByAgencyCount);
            }
            
            try
            {
                // Runs after the loop so that call takers and officers from every row are already
                // in loginNameLookup. For example, DispatchedBy "SMITH J" becomes "jsmith" when
                // that pair was recorded. Names with no entry stay as they are.
                foreach (var incident in incidents.Values)
                {
                    foreach (var responder in incident.Responders)
                    {
                        if (string.IsNullOrWhiteSpace(responder.DispatchedBy)) continue;
                        if (!loginNameLookup.TryGetValue(responder.DispatchedBy, out var dispatchedBy)) continue;
                        
                        responder.DispatchedBy = dispatchedBy;
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Error(e, "Error while processing DispatchedBy");
            }
        }
        catch (Exception e)
        {
            Logger.Error(e, "Error building result object");
        }
        
        // Upload
        return await DoPlainUpload(incidents.Values, lastRunData);
    }

    // Builds one responder per unit number from MainRadioLogTable rows and applies each row's
    // TenCode at TimeDateOfEntry. It sets PersonnelId from the patrol unit's officer detail.
    internal static void ProcessMainRadioLog(XElement item, CADIncidentRecord incident, SpillmanStatusCodes statusCodes)
    {
        var radioLogTable = item.Elements("MainRadioLogTable");
        foreach (var radioLog in radioLogTable)
        {
            // Rows without a UnitNumber element are ignored because a responder is keyed by unit
            // name.
            if (radioLog.Element("UnitNumber")?.Value is not { } vehicleUnitNumber) continue;
            
            // A responder is only added when no match exists, so within this method each unit name
            // appears at most once and SingleOrDefault finds it.
            var responder = incident.Responders.SingleOrDefault(x => x.UnitName == vehicleUnitNumber);
            if (responder == null)
            {
                responder = new CADIncidentResponder
                {
                    UnitName = vehicleUnitNumber,
                };
                incident.Responders.Add(responder);
            }

            var processedStatus = ApplyRadioLogStatus(radioLog, responder, "TimeDateOfEntry", "TenCode", statusCodes);
            // PersonnelId is only taken from rows whose status was applied, and only while still
            // blank. The first such row with an officer name wins.
            if (processedStatus && string.IsNullOrWhiteSpace(responder.PersonnelId))
            {
                var officerName = radioLog
                    .Element("PatrolUnitOfficerDetail")?
                    .Element("OfficerName")?.Value;
                if (!string.IsNullOrWhiteSpace(officerName))
                {
                    responder.PersonnelId = officerName;
                }
            }
        }
    }
    
    // Same unit grouping as ProcessMainRadioLog but for OfficerRadioLogTable, using UnitStatus at
    // TimeOfStatusChange. The officer is resolved through the personnel master or the joined login
    // code table. It also records who logged the entry as DispatchedBy.
    internal static void ProcessOfficerRadioLog(XElement item, CADIncidentRecord incident, bool usePemain, Dictionary<string, Personnel> personnelDictionary, Dictionary<string, string> loginNameLookup, SpillmanStatusCodes statusCodes, ILogger logger)
    {
        var radioLogTable = item.Elements("OfficerRadioLogTable");
        foreach (var radioLog in radioLogTable)
        {
            if (radioLog.Element("UnitNumber")?.Value is not { } vehicleUnitNumber) continue;
            
            var responder = incident.Responders.SingleOrDefault(x => x.UnitName == vehicleUnitNumber);
            if (responder == null)
            {
                responder = new CADIncidentResponder()
                {
                    UnitName = vehicleUnitNumber,
                };
                incident.Responders.Add(responder);
            }

            // Personnel and dispatcher details are only taken from rows whose status maps to a
            // tracked event and whose time parses.
            bool processedStatus = ApplyRadioLogStatus(radioLog, responder, "TimeOfStatusChange", "UnitStatus", statusCodes);

            if (processedStatus)
            {
                var personnelName = radioLog.Element("OfficerName")?.Value ?? null;
                if (!string.IsNullOrWhiteSpace(personnelName) && string.IsNullOrWhiteSpace(responder.PersonnelId))
                {
                    // Looks up by officer name first, then by a record whose badge number equals
                    // the unit number. SingleOrDefault throws when two records share that badge,
                    // and the caller's catch then logs the error for this incident.
                    if (usePemain)
                    {
                        var personnel = personnelDictionary.TryGetValue(personnelName, out var personnel_)
                            ? personnel_
                            : personnelDictionary.Values.SingleOrDefault(x => x.BadgeNumber == vehicleUnitNumber);
                        if (personnel != null)
                        {
                            // EmployeeId is preferred, with the badge number as fallback. If both
                            // are null, PersonnelId stays blank and a later row may fill it.
                            responder.PersonnelId = personnel.EmployeeId ?? personnel.BadgeNumber;
                        }
                        else
                        {
                            logger.Verbose("Could not find {PersonnelName} in the personnel master for CAD event {CADEventId}", personnelName, incident.Number);
                        }
                    }
                    else
                    {
                        var officerNameCodeTable = radioLog.Element("OfficerNameCodeTable");
                        if (officerNameCodeTable != null)
                        {
                            var login = officerNameCodeTable.Element("UidLoginName")?.Value;
                            // A blank login moves straight to the next radio log row, so
                            // DispatchedBy is not taken from this row.
                            if (string.IsNullOrWhiteSpace(login)) continue;

                            responder.PersonnelId = login;
                            // Records the officer's display name against the login, so a
                            // DispatchedBy holding that name can be rewritten after the main loop.
                            if (!loginNameLookup.ContainsKey(personnelName))
                                loginNameLookup.TryAdd(personnelName, login);
                        }
                    }
                }

                // Only the first non-empty UserWhoLoggedCall among applied rows is kept as
                // DispatchedBy. It holds a name until the final rewrite pass.
                if (radioLog.Element("UserWhoLoggedCall")?.Value is { } dispatchedBy &&
                    string.IsNullOrEmpty(responder.DispatchedBy))
                {
                    responder.DispatchedBy = dispatchedBy;
                }
            }
        }
    }
    
    // Fetches the whole personnel master with an empty MasterPersonnelTable query and keys it by
    // OfficerName. Any failure, including a null reply, gives an empty dictionary.
    private async Task<Dictionary<string, Personnel>> ProcessPersonnel(IJobExecutionContext context)
    {
        try
        {
            var requestString = $"""
                <?xml version="1.0" encoding="UTF-8"?>
                <PublicSafetyEnvelope version="1.0">
                    <MessageIdentification>1</MessageIdentification>
                    <From>SolleVia</From>
                    <To/>
                    <Creation/>
                    <PublicSafety id="">
                        <Query>
                            <MasterPersonnelTable>
                            </MasterPersonnelTable>
                        </Query>
                    </PublicSafety>
                </PublicSafetyEnvelope>
                """;
            
            var response = await MakeRequest(context, requestString);
            if (string.IsNullOrWhiteSpace(response))
            {
                Logger.Verbose("Could not fetch personnel");
                return new();
            }
            
            var responseDocument = XDocument.Parse(response);
            var personnel = responseDocument.Descendants("Response").Elements().ToList();
            Logger.Verbose("Found {PersonnelCount} personnel records", personnel.Count);
            
            var personnelItems = personnel.Select(x =>
            {
                var officerName = x.Element("OfficerName")?.Value;
                var employeeId = x.Element("EmployeeId")?.Value;
                var badgeNumber = x.Element("BadgeNumber")?.Value;
                    
                var firstName = x.Element("FirstName")?.Value;
                var middleName = x.Element("MiddleName")?.Value;
                var lastName = x.Element("LastName")?.Value;

                // Rows without OfficerName are dropped because the name is the dictionary key.
                if (officerName is null) return null;

                return new Personnel
                {
                    Name = officerName,
                    FirstName = firstName,
                    MiddleName = middleName,
                    LastName = lastName,
                    EmployeeId = employeeId,
                    BadgeNumber = badgeNumber,
                };
            });
            // Grouping by name and keeping the first record stops ToDictionary from throwing on
            // duplicate officer names. The key comparison is case-sensitive.
            return personnelItems
                .Where(x => x != null)
                .GroupBy(x => x!.Name)
                .Select(g => g.First())
                .ToDictionary(x => x!.Name, x => x!);
        }
        catch (Exception e)
        {
            Logger.Error(e, "Error while processing Personnel");
            return new();
        }
    }

    // Repeats the main query's reported, closed and agency filters with an inner join on
    // CADCallCommentsTable and returns the notes grouped by record number. A failure midway
    // returns whatever was parsed before it.
    private async Task<Dictionary<string, List<CADIncidentRecordNote>>> ProcessRecordNotes(IJobExecutionContext context, 
        string timeDateReportedFilter,
        string whenCallWasClosedFilter,
        string agencyResponsibleFilter)
    {
        var cadIncidentRecordNotes = new Dictionary<string, List<CADIncidentRecordNote>>();
        try
        {
            var requestString = $"""
                <?xml version="1.0" encoding="UTF-8"?>
                <PublicSafetyEnvelope version="1.0">
                    <MessageIdentification>1</MessageIdentification>
                    <From>SolleVia</From>
                    <To/>
                    <Creation/>
                    <PublicSafety id="">
                        <Query>
                            <CADMasterCallTable>
                                {timeDateReportedFilter}
                                <CADCallHistoryTable innerJoin="true" parentField="RecordNumber" childField="MasterTableKey">
                                    {whenCallWasClosedFilter}
                                    {agencyResponsibleFilter}
                                </CADCallHistoryTable>
                                <CADCallCommentsTable innerJoin="true" parentField="RecordNumber" childField="LongTermCallID" />
                            </CADMasterCallTable>
                        </Query>
                    </PublicSafety>
                </PublicSafetyEnvelope>
                """;
            
            var response = await MakeRequest(context, requestString);
            if (string.IsNullOrWhiteSpace(response))
            {
                Logger.Verbose("Could not fetch record notes");
                return new();
            }

            var responseDocument = XDocument.Parse(response);
            var recordNoteRecords = responseDocument.Descendants("Response").Elements().ToList();
            Logger.Information("CADCallCommentsTable query returned {Count} call records with comments", recordNoteRecords.Count);

            // An empty list can mean the account lacks access or that no call in the window has
            // comments. Both look the same here.
            if (recordNoteRecords.Count == 0)
            {
                Logger.Warning("CADCallCommentsTable returned no records - API user may lack permission or no calls have comments in the query window");
            }

            foreach (var recordNoteRecord in recordNoteRecords)
            {
                var incidentIdElement = recordNoteRecord.Element("RecordNumber");
                if (incidentIdElement == null)
                {
                    incidentIdElement = recordNoteRecord.Element("number");
                    if (incidentIdElement != null)
                    {
                        Logger.Verbose("Using 'number' field instead of 'RecordNumber' in ProcessRecordNotes");
                    }
                }
                
                // Holds the record number of the call these comments belong to. Rows with neither
                // RecordNumber nor number are skipped.
                var incidentRecordNoteRecords = incidentIdElement?.Value;
                if (incidentRecordNoteRecords != null)
                {
                    var notes = new List<CADIncidentRecordNote>();
                    var records = recordNoteRecord.Elements("CADCallCommentsTable");
                    // Each CADCallCommentsTable child becomes one note. Its timestamp is null when
                    // WhenEnteredByUser is missing or malformed.
                    foreach (var record in records)
                    {
                        var note = new CADIncidentRecordNote()
                        {
                            NoteId = record.Element("UniversalUniqueID")?.Value,
                            IncidentId = incidentRecordNoteRecords,
                            Note = record.Element("CommentText")?.Value,
                            NoteBy = record.Element("UserName")?.Value,
                            NoteAt = ParseSpillmanDateTime(record.Element("WhenEnteredByUser")?.Value),
                        };

                        notes.Add(note);
                    }

                    Logger.Verbose("Found {Count} comments for SysId {SysId}", notes.Count, incidentRecordNoteRecords);
                    // TryAdd keeps the first list if the same record number appears in more than
                    // one row.
                    cadIncidentRecordNotes.TryAdd(incidentRecordNoteRecords, notes);
                }
            }

            var totalNotes = cadIncidentRecordNotes.Values.Sum(x => x.Count);
            Logger.Information("Parsed {TotalNotes} total comment records across {IncidentCount} incidents", totalNotes, cadIncidentRecordNotes.Count);
        }
        catch (Exception e)
        {
            Logger.Error(e, "Error while processing CADIncidentRecordNotes");
        }
        return cadIncidentRecordNotes;
    }

    // Personnel master row as used for officer lookup. Name is the required key, and EmployeeId or
    // BadgeNumber supplies the responder ID.
    internal class Personnel
    {
        public required string Name { get; set; }
        public string? FirstName { get; set; }
        public string? MiddleName { get; set; }
        public string? LastName { get; set; }
        public string? EmployeeId { get; set; }
        public string? BadgeNumber { get; set; }
    }

    // One LoginLog row kept for a call taker. ComputerName becomes the call position, and
    // LoginTime picks which row applies.
    private class LoginLog
    {
        public string? ComputerName { get; set; }
        public string? ComputerHardwareID { get; set; }
        public string? IpAddress { get; set; }
        public string? Username { get; set; }
        public DateTime? LoginTime { get; set; }
    }

    // Queries LoginLog rows for a username over the lookback window and keeps rows whose computer
    // name matches a configured machine name. When nothing is kept and loginId is given, it
    // repeats the query by LoginID. The result is returned newest login first.
    private async Task<List<LoginLog>> ProcessLoginLog(
        IJobExecutionContext context,
        string username,
        string? loginId = null)
    {
        const string lookupKey = "loginlog.machinenames";
        
        // Local time minus 14 days, in the service's date layout.
        var formattedFromDate = DateTime.Now.AddDays(-LoginLogLookbackDays).ToString(SpillmanDateTimeFormat);

        var loginLogItems = new List<LoginLog>();
        
        var usernameRequest = $"""
            <?xml version="1.0" encoding="UTF-8"?>
            <PublicSafetyEnvelope version="1.0">
                <MessageIdentification>1</MessageIdentification>
                <From>SolleVia</From>
                <To/>
                <Creation/>
                <PublicSafety id="">
                    <Query>
                        <LoginLog>
                            <TimeDateAdded search_type="greater_than">{formattedFromDate}</TimeDateAdded>
                            <Username search_type="equal_to">{username}</Username>
                        </LoginLog>
                    </Query>
                </PublicSafety>
            </PublicSafetyEnvelope>
            """;
        
        var response = await MakeRequest(context, usernameRequest);
        
        // When the setting is absent, the empty string splits into one empty entry, and every
        // non-blank computer name contains "". So no machine filter applies in that case.
        context.MergedJobDataMap.TryGetString(lookupKey, out var machineNames);
        machineNames ??= string.Empty;
        var machineNamesList = machineNames.Split(',').Select(x => x.Trim()).ToList();
        
        // MakeRequest returns null on request failure. An empty body is instead caught by
        // TryParseResponseElements as invalid XML.
        if (response == null)
        {
            Logger.Verbose("Continuing without loginLog records");
            return new();
        }

        var responseRows = TryParseResponseElements(response);
        if (responseRows is null)
        {
            Logger.Verbose(
                "CP-1035 diag: LoginLog Username response was not valid XML for {Username} (length {UsernameLength}). Raw response: {RawResponse}",
                username,
                username.Length,
                TruncateForLog(response));
            return new();
        }

        Logger.Verbose("LoginLog username query returned {Count} records for {Username}", responseRows.Count, username);

        if (responseRows.Count == 0)
        {
            Logger.Verbose(
                "CP-1035 diag: LoginLog Username query returned no rows for {Username} (length {UsernameLength}) " +
                "since {FromDate} ({LookbackDays}d lookback). Raw response: {RawResponse}",
                username,
                username.Length,
                formattedFromDate,
                LoginLogLookbackDays,
                TruncateForLog(response));
        }

        foreach (var x in responseRows)
        {
            var computerName = x.Element("ComputerName")?.Value;
            if (string.IsNullOrWhiteSpace(computerName))
                continue;

            // Substring match, ignoring case. A configured "DISP" keeps a machine named
            // "CAD-DISP-03".
            var matchesMachineName = machineNamesList.Any(s => computerName.Contains(s, StringComparison.OrdinalIgnoreCase));
            if (matchesMachineName)
            {
                var item = new LoginLog
                {
                    ComputerName = computerName,
                    ComputerHardwareID = x.Element("ComputerHardwareID")?.Value,
                    IpAddress = x.Element("IpAddress")?.Value,
                    LoginTime = ParseSpillmanDateTime(x.Element("LoginTime")?.Value),
                    Username = x.Element("Username")?.Value
                };
                
                loginLogItems.Add(item);
            }
        }

        // The rows matched the query but none were kept - typically a
        // blank ComputerName or a machinenames filter mismatch - and
        // that case looks identical to Spillman returning nothing.
        if (responseRows.Count > 0 && loginLogItems.Count == 0)
        {
            Logger.Verbose(
                "CP-1035 diag: LoginLog Username query returned {RowsReturned} rows for {Username} but none were kept - blank ComputerName or machinenames mismatch (machinenames={MachineNames})",
                responseRows.Count,
                username,
                string.Join(",", machineNamesList));
        }
        
        // Only runs when the username query kept nothing and a login ID was passed, which DoWork
        // does only for IDs over 15 characters.
        if (loginLogItems.Count == 0 && !string.IsNullOrWhiteSpace(loginId))
        {
            var loginIdRequest = $"""
                <?xml version="1.0" encoding="UTF-8"?>
                <PublicSafetyEnvelope version="1.0">
                    <MessageIdentification>1</MessageIdentification>
                    <From>SolleVia</From>
                    <To/>
                    <Creation/>
                    <PublicSafety id="">
                        <Query>
                            <LoginLog>
                                <TimeDateAdded search_type="greater_than">{formattedFromDate}</TimeDateAdded>
                                <LoginID search_type="equal_to">{loginId}</LoginID>
                            </LoginLog>
                        </Query>
                    </PublicSafety>
                </PublicSafetyEnvelope>
                """;
            
            var loginIdResponse = await MakeRequest(context, loginIdRequest);

            if (loginIdResponse != null)
            {
                var loginIdResponseRows = TryParseResponseElements(loginIdResponse);
                if (loginIdResponseRows is null)
                {
                    Logger.Verbose(
                        "CP-1035 diag: LoginID fallback response was not valid XML for {Username} (length {UsernameLength}). Raw response: {RawResponse}",
                        username,
                        username.Length,
                        TruncateForLog(loginIdResponse));
                    // Returns early with an empty list. The list was already empty at this point,
                    // so no kept rows are lost.
                    return new();
                }

                Logger.Verbose(
                    "LoginID fallback found {Count} loginLog records for {Username}",
                    loginIdResponseRows.Count,
                    username);

                if (loginIdResponseRows.Count == 0)
                {
                    Logger.Verbose(
                        "CP-1035 diag: LoginID fallback returned no rows for {Username} (length {UsernameLength}) since {FromDate} ({LookbackDays}d lookback). Raw response: {RawResponse}",
                        username,
                        username.Length,
                        formattedFromDate,
                        LoginLogLookbackDays,
                        TruncateForLog(loginIdResponse));
                }

                foreach (var x in loginIdResponseRows)
                {
                    var computerName = x.Element("ComputerName")?.Value;

                    if (!string.IsNullOrWhiteSpace(computerName))
                    {
                        var matchesMachineName = machineNamesList.Any(s => computerName.Contains(s, StringComparison.OrdinalIgnoreCase));
                        if (matchesMachineName)
                        {
                            var item = new LoginLog
                            {
                                ComputerName = computerName,
                                ComputerHardwareID = x.Element("ComputerHardwareID")?.Value,
                                IpAddress = x.Element("IpAddress")?.Value,
                                LoginTime = ParseSpillmanDateTime(x.Element("LoginTime")?.Value),
                                Username = x.Element("Username")?.Value
                            };

                            loginLogItems.Add(item);
                        }
                    }
                }
            }
        }
        
        // Newest first is what DoWork relies on when it takes the first login at or before a call.
        // Null login times sort last under descending order.
        return loginLogItems
            .OrderByDescending(x => x.LoginTime)
            .ToList();
    }

    // Parses the PublicSafetyEnvelope response; null when the body is not
    // well-formed XML at all. A successful query with no matches still yields
    // a document and hence an empty list.
    internal static List<XElement>? TryParseResponseElements(string response)
    {
        try
        {
            return XDocument.Parse(response)
                .Descendants("Response")
                .Elements()
                .ToList();
        }
        catch (System.Xml.XmlException)
        {
            return null;
        }
    }

    // None sends no agency filter. InclusiveOne filters one agency inside the query. ExclusiveMany
    // keeps the query unfiltered and drops listed agencies per incident.
    private enum AgencyFilterKind
    {
        None,
        InclusiveOne,
        ExclusiveMany,
    }

    // Posts one XML envelope to the configured host with Basic authentication and returns the
    // body. It returns null for transport failures and non-200 replies, and rethrows a malformed
    // host URI.
    private async Task<string?> MakeRequest(IJobExecutionContext context, string requestString)
    {
        var host = context.MergedJobDataMap.GetString("spillman.host");
        var user = context.MergedJobDataMap.GetString("spillman.user");
        var password = context.MergedJobDataMap.GetString("spillman.password");

        Uri requestUri;
        try
        {
            // new Uri throws ArgumentNullException for a null host, which this catch does not
            // handle. Callers' own try blocks then log it.
            requestUri = new Uri(host);
        }
        catch (UriFormatException e)
        {
            Logger.Error(e, "Invalid uri provided: {Uri}", host);
            throw;
        }

        // A fresh handler and client are built for every request and disposed when the method
        // returns. The TLS handshake is limited to versions 1.2 and 1.3.
        using var handler = new SocketsHttpHandler
        {
            SslOptions = new SslClientAuthenticationOptions
            {
                EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
            }
        };

        using var client = new HttpClient(handler);
        
        // Basic credentials are the UTF-8 bytes of "user:password" in Base64.
        var authString = user + ":" + password;
        var authData = Convert.ToBase64String(Encoding.UTF8.GetBytes(authString));
        client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Basic", authData);

        HttpResponseMessage response;
        try
        {
            Logger.Verbose("Executing main query: {requestXML}", requestString);
            // The full request XML is logged at Verbose level before sending, and posted as UTF-8
            // text/xml.
            response = await client.PostAsync(requestUri, new StringContent(requestString, Encoding.UTF8, "text/xml"));
        }
        catch (Exception e)
        {
            Logger.Error(e, "Error performing request");
            return null;
        }
        
        // Only status 200 counts as success. Any other code, including other 2xx codes, logs the
        // body and returns null.
        if (response.StatusCode != System.Net.HttpStatusCode.OK)
        {
            var errorContent = await response.Content.ReadAsStringAsync();
            Logger.Error("HTTP {StatusCode}: {ErrorContent}", response.StatusCode, errorContent);
            return null;
        }
        return await response.Content.ReadAsStringAsync();
    }

    /// <summary>
    /// Maps Spillman's response zone of the call onto ResponseArea.
    /// </summary>
    internal static string? ResponseAreaFromFireZone(XElement item)
    {
        // ZoneOfCall is read from the history table join and trimmed. A blank or missing zone
        // gives null rather than an empty area.
        var zone = item.Element("CADCallHistoryTable")?.Element("ZoneOfCall")?.Value?.Trim();
        return string.IsNullOrWhiteSpace(zone) ? null : zone;
    }

    /// <summary>
    /// Truncates a raw service response for logging so a returned blob never
    /// runs unbounded through the diagnostic log.
    /// </summary>
    internal static string TruncateForLog(string? value, int maxLength = 1000)
    {
        // A null or empty value logs as an empty string. A 1500-character response logs as its
        // first 1000 characters followed by "...[truncated]".
        if (string.IsNullOrEmpty(value))
            return string.Empty;

        return value.Length > maxLength
            ? value[..maxLength] + "...[truncated]"
            : value;
    }

    // Returns null for blank input or any string not exactly in SpillmanDateTimeFormat. With
    // DateTimeStyles.None the parsed value has an unspecified Kind.
    private static DateTime? ParseSpillmanDateTime(string? dateTimeString)
    {
        if (string.IsNullOrWhiteSpace(dateTimeString))
            return null;
            
        if (DateTime.TryParseExact(dateTimeString, SpillmanDateTimeFormat, 
            System.Globalization.CultureInfo.InvariantCulture, 
            System.Globalization.DateTimeStyles.None, out var result))
            return result;
        
        return null;
    }

    /// <summary>
    /// Builds the MainNamesTable join portion of the query, or an empty string when no
    /// complainant data is needed by either option.
    /// </summary>
    internal static string BuildComplainantQuery(bool useComplainantData, bool addContextComplainant)
    {
        if (!useComplainantData && !addContextComplainant)
            return string.Empty;

        // Joins MainNamesTable on the call's ComplainantNameNumber, which ApplyComplainantData
        // reads for name and home phone.
        return """<MainNamesTable parentField="ComplainantNameNumber" childField="NameNumber" />""";
    }

    /// <summary>
    /// Populates caller fields / additional context from the joined MainNamesTable, when present.
    /// No-op when neither option is enabled or when the element is absent.
    /// </summary>
    internal static void ApplyComplainantData(CADIncidentRecord incident, XElement item, bool useComplainantData, bool addContextComplainant)
    {
        if (!useComplainantData && !addContextComplainant)
            return;

        // Blank name parts are skipped when joining. First and last name alone give "First Last",
        // and no parts gives an empty string.
        var first = item.Element("MainNamesTable")?.Element("FirstName")?.Value;
        var middle = item.Element("MainNamesTable")?.Element("MiddleName")?.Value;
        var last = item.Element("MainNamesTable")?.Element("LastName")?.Value;
        var fullName = string.Join(" ", new[] { first, middle, last }.Where(x => !string.IsNullOrWhiteSpace(x)));
        var phone = item.Element("MainNamesTable")?.Element("HomePhoneNumber")?.Value;

        // Only non-blank values replace the caller fields, so a complainant with no phone leaves
        // the call's own contact phone in place.
        if (useComplainantData)
        {
            // Overwrites whatever the caller fields already hold (CAD event caller data/phone).
            if (!string.IsNullOrWhiteSpace(fullName))
                incident.CallerName = fullName;
            if (!string.IsNullOrWhiteSpace(phone))
                incident.CallerNumber = phone;
        }

        if (addContextComplainant)
        {
            // Returns null when both name and phone are blank, and then the additional context is
            // left as it was.
            var entry = BuildComplainantEntry(fullName, phone);
            if (entry != null)
                incident.AdditionalContext = AppendToAdditionalContext(incident.AdditionalContext, entry);
        }
    }

    // Builds up to two lines, "Complainant: …" and "Complainant Phone: …", after collapsing
    // whitespace. It returns null when neither has content.
    internal static string? BuildComplainantEntry(string? fullName, string? phone)
    {
        var parts = new List<string>();
        var cleanName = CollapseWhitespace(fullName);
        var cleanPhone = CollapseWhitespace(phone);
        if (cleanName != null)
            parts.Add($"Complainant: {cleanName}");
        if (cleanPhone != null)
            parts.Add($"Complainant Phone: {cleanPhone}");
        return parts.Count > 0 ? string.Join("\n", parts) : null;
    }

    // Splitting with a null separator array splits on any whitespace character, so "  A \t  B "
    // becomes "A B". Blank or null input gives null.
    internal static string? CollapseWhitespace(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : string.Join(" ", value.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));

    // With existing text, the entry follows a blank line. With blank existing text, the entry
    // replaces it.
    internal static string AppendToAdditionalContext(string? existing, string entry)
        => string.IsNullOrWhiteSpace(existing) ? entry : existing + "\n\n" + entry;

    

    /// <summary>
    /// Updates the matching responder's dispatch/enroute/arrived/cleared timestamps from a single
    /// radio log entry, if its status code maps to a responder event. Returns true when applied.
    /// </summary>
    internal static bool ApplyRadioLogStatus(XElement radioLog, CADIncidentResponder responder, string statusTimeTag, string tenCodeTag, SpillmanStatusCodes statusCodes)
    {
        // The tag names differ between the two radio log tables, so callers pass them in. The
        // return value tells callers whether to take personnel and dispatcher details from this
        // row.
        var tenCode = radioLog.Element(tenCodeTag)?.Value;
        var statusString = radioLog.Element(statusTimeTag)?.Value;
        // A missing or malformed status time returns false even when the code maps to an event.
        if (DateTime.TryParseExact(
                statusString,
                SpillmanDateTimeFormat,
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None,
                out var statusDateTime))
        {
            var applied = true;
            switch (statusCodes.Classify(tenCode))
            {
                case SpillmanResponderStatus.Dispatched:
                    // Dispatched, en route and arrived keep the earliest time seen. Entries at
                    // 10:05 and then 10:02 leave 10:02.
                    if (responder.DispatchedAt is null || statusDateTime < responder.DispatchedAt)
                        responder.DispatchedAt = statusDateTime;
                    break;
                case SpillmanResponderStatus.Enroute:
                    if (responder.EnrouteAt is null || statusDateTime < responder.EnrouteAt)
                        responder.EnrouteAt = statusDateTime;
                    break;
                case SpillmanResponderStatus.Arrived:
                    if (responder.ArrivedAt is null || statusDateTime < responder.ArrivedAt)
                        responder.ArrivedAt = statusDateTime;
                    break;
                case SpillmanResponderStatus.Cleared:
                    // Cleared keeps the latest time instead. Entries at 11:10 and 11:40 leave
                    // 11:40.
                    if (responder.ClearedAt is null || statusDateTime > responder.ClearedAt)
                        responder.ClearedAt = statusDateTime;
                    break;
                default:
                    // status code not one we track - nothing to record
                    applied = false;
                    break;
            }
            return applied;
        }

        return false;
    }
}
