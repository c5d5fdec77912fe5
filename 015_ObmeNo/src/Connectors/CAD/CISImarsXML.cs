/*
 * Scans one directory, local or a UNC share, for IMARS XML files, turns each recent file's Event
 * element into a CAD incident record, uploads the batch, and can delete the uploaded files
 * afterwards. DoWork reads the job parameters into a Config and opens any needed share connection.
 * It then checks each *.xml file's chosen filesystem timestamp against a lookback window before
 * loading it. CadRecordFromXml maps the event's fields, and PopulateResponders and PopulateNotes
 * add units and log entries. Records are keyed by SysId so only the newest file per incident is
 * kept, ScanDiagnostics counts why files were dropped, and log messages name files by a hash token
 * rather than a path.
 */
using ObmeNo.Core;
using ObmeNo.Core.Jobs;
using ObmeNo.Core.Utils;
using ObmeNo.Models.CAD;
using ObmeNo.Models.Data;
using Quartz;
using Serilog;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace ObmeNo.Connectors.CAD;

/// <summary>
/// Quartz will not start another execution of this job while one is still running, so two scans
/// never upload or delete the same files at the same time.
/// </summary>
[DisallowConcurrentExecution]
[Connector("1.0.5", "CIS_IMARS_XML")]
[ConnectorVariable("directory", false, typeof(string), "UNC Share / Directory*", Scope = VariableScope.Both)]
[ConnectorVariable("use_integrated_security", false, typeof(bool), "Use Integrated Security", Scope = VariableScope.Both)]
[ConnectorVariable("username", false, typeof(string), "Username (when not using integrated security)")]
[ConnectorVariable("password", true, typeof(string), "Password (when not using integrated security)", Scope = VariableScope.ClientOnly)]
[ConnectorVariable("time_back", false, typeof(string), "Time back to query ([days.]hh:mm) (default 01:00, 1 hour)", Scope = VariableScope.Both)]
[ConnectorVariable("file_timestamp_mode", false, typeof(string), "File Timestamp Mode", Options = new[] { "last_write|Last modified time (default)", "creation|File creation time", "newest|Newest of creation or modified time" }, DefaultValue = "last_write", Scope = VariableScope.Both)]
[ConnectorVariable("delete_once_uploaded", false, typeof(bool), "Delete files after successfully uploading their data", Scope = VariableScope.Both)]
/// <summary>
///   Reads IMARS XML files from a shared drive
/// </summary>
public class CISImarsXML(
    IHttpClientFactory httpClientFactory,
    ILogger logger,
    AppConnectService appConnectService,
    Func<AppDBContext> dbContextFactory) : CADConnectorJob(httpClientFactory, dbContextFactory, appConnectService, logger)
{
    // Returns empty results without reading any file when the directory parameter is missing or
    // the directory cannot be reached; otherwise returns whatever the upload reports.
    public override async Task<ConnectorRunResults> DoWork(IJobExecutionContext context, Dictionary<string, object> lastRunData)
    {
        Logger.Information("Running CIS IMARS XML CAD connector");

        if (!QuartzUtils.CheckParams(Logger, context, "directory"))
        {
            return new();
        }

        var timeBack = QuartzUtils.TrimmedParam(context, "time_back");
        // The window end is fixed once at the start of the run, so a file written while the scan
        // is in progress falls outside this run's window.
        var timeEnd = DateTimeOffset.UtcNow;
        // An absent, unparsable or non-positive time_back gives one hour; for example "1.12:00" at
        // 12:00 UTC makes the window begin 36 hours earlier.
        var timeBackDuration = ParseTimeBack(timeBack, Logger);
        var fileTimestampModeText = QuartzUtils.TrimmedParam(context, "file_timestamp_mode");
        // Unrecognised mode text logs a warning and falls back to the last-write time.
        var fileTimestampMode = ParseFileTimestampMode(fileTimestampModeText, Logger);

        var config = new Config
        {
            Directory = QuartzUtils.TrimmedParam(context, "directory"),
            TimeBegin = timeEnd.Subtract(timeBackDuration),
            TimeEnd = timeEnd,
            FileTimestampMode = fileTimestampMode,
        };

        // The mode depends on the path shape: only a path starting with \\ uses credentials or
        // integrated security, and the integrated-security flag has no effect on a local path.
        var directoryAccessMode = GetDirectoryAccessMode(
            config.Directory,
            QuartzUtils.IsConnectorParameterTrue(context, "use_integrated_security"));
        Logger.Information(
            "Accessing configured IMARS directory using {DirectoryAccessMode}",
            directoryAccessMode);

        // Declared nullable; a using block over a null value simply skips disposal.
        ConnectToSharedFolder? dirConnection;
        try
        {
            // The integrated-security argument is true only in RemoteIntegratedSecurity mode,
            // while username and password are passed in every mode; the connection is given the
            // separate DirectoryConnectionLogger rather than Logger.
            dirConnection = DirectoryAuthenticationUtils.MaybeConnect(
                DirectoryConnectionLogger,
                config.Directory,
                directoryAccessMode == DirectoryAccessMode.RemoteIntegratedSecurity,
                QuartzUtils.TrimmedParam(context, "username"),
                QuartzUtils.TrimmedParam(context, "password"));
        }
        catch (Exception ex)
        {
            // Only the exception type is logged, not its message; returning here means nothing is
            // read, uploaded or deleted this run.
            Logger.Error(
                "Failed to access configured IMARS directory using {DirectoryAccessMode} ({ExceptionType})",
                directoryAccessMode,
                ex.GetType().Name);
            return new ConnectorRunResults();
        }

        using (dirConnection)
        {
            // Keyed by SysId; the path and timestamp are kept with each record so duplicates can
            // be compared and the uploaded file can be found again for deletion.
            var incidentDictionaryById = new Dictionary<string, (string Path, DateTimeOffset Timestamp, CADIncidentRecord Incident)>();
            var diagnostics = new ScanDiagnostics();
            // Lists only the top level of the directory, not subfolders, and lazily as the loop
            // advances.
            var allMatchingFiles = Directory.EnumerateFiles(config.Directory, "*.xml");
            foreach (var file in allMatchingFiles)
            {
                // Every listed file is counted here; after that it adds to at most one other
                // counter, or is stored as the first file seen for its SysId.
                diagnostics.RecordDiscovered();
                // The timestamp check comes before loading, so files outside the window are never
                // opened or parsed.
                if (!TryGetFileTimestamp(file, config.FileTimestampMode, out var fileTimestampUtc))
                {
                    diagnostics.RecordMetadataFailure();
                    Logger.Warning(
                        "Skipping IMARS XML file {FileToken}: filesystem timestamp unavailable",
                        GetFileLogToken(file));
                    continue;
                }

                // Both ends of the window are inclusive.
                if (!IsWithinLookback(fileTimestampUtc, config.TimeBegin, config.TimeEnd))
                {
                    diagnostics.RecordLookbackExcluded();
                    continue;
                }

                XDocument xdoc;
                try
                {
                    // Malformed XML or an I/O error only skips this file; the remaining files are
                    // still processed.
                    xdoc = XDocument.Load(file);
                }
                catch (Exception ex)
                {
                    diagnostics.RecordXmlLoadFailure();
                    Logger.Warning(
                        "Failed to load IMARS XML file {FileToken} ({ExceptionType})",
                        GetFileLogToken(file),
                        ex.GetType().Name);
                    continue;
                }
                // The Event element is looked up beneath the document root, not taken as the root
                // itself.
                var eventElement = XmlUtils.Element(xdoc.Root, "Event");
                if (eventElement is null)
                {
                    diagnostics.RecordMissingEvent();
                    Logger.Warning("Skipping IMARS XML file {FileToken}: no Event element found", GetFileLogToken(file));
                    continue;
                }

                CADIncidentRecord? incidentRecord;
                try
                {
                    // A thrown exception is counted apart from a null return, which is a
                    // deliberate skip.
                    incidentRecord = CadRecordFromXml(eventElement, file);
                }
                catch (Exception ex)
                {
                    diagnostics.RecordIncidentParseFailure();
                    Logger.Error(
                        "Failed to parse an IMARS incident from file {FileToken} ({ExceptionType}); skipping this file",
                        GetFileLogToken(file),
                        ex.GetType().Name);
                    continue;
                }
                if (incidentRecord is null)
                {
                    // CadRecordFromXml already logged the reason for skipping
                    if (string.Equals(Attr(eventElement, "processType"), "D", StringComparison.OrdinalIgnoreCase))
                    {
                        diagnostics.RecordNonActionable();
                    }
                    else if (string.IsNullOrWhiteSpace(XmlUtils.Value(eventElement, "INCIDENT_NUMBER")))
                    {
                        diagnostics.RecordMissingIncidentNumber();
                    }
                    else
                    {
                        diagnostics.RecordNonActionable();
                    }
                    continue;
                }
                if (string.IsNullOrWhiteSpace(incidentRecord.SysId))
                {
                    diagnostics.RecordMissingSysId();
                    Logger.Warning("Skipping IMARS XML file {FileToken}: incident identifier unavailable", GetFileLogToken(file));
                    continue;
                }
                // The first file for a SysId is stored without touching any duplicate counter.
                if (!incidentDictionaryById.TryGetValue(incidentRecord.SysId, out var existing))
                {
                    incidentDictionaryById[incidentRecord.SysId] = (file, fileTimestampUtc, incidentRecord);
                    continue;
                }

                // Only a strictly newer timestamp replaces the stored file; on a tie the file
                // listed first stays, and listing order is whatever the filesystem returns.
                if (ShouldReplaceDuplicate(fileTimestampUtc, existing.Timestamp))
                {
                    diagnostics.RecordDuplicateReplacement();
                    incidentDictionaryById[incidentRecord.SysId] = (file, fileTimestampUtc, incidentRecord);
                }
                else
                {
                    diagnostics.RecordDuplicateDiscarded();
                    Logger.Verbose("Discarding older duplicate IMARS XML file {FileToken}", GetFileLogToken(file));
                }
            }

            // Only the surviving entries are uploaded, one record per SysId.
            var incidentRecords = incidentDictionaryById.Values.Select(kv => kv.Incident).ToList();
            // Built from the kept entries only, so deletion later removes just the file whose
            // record was uploaded; replaced and discarded duplicates stay on disk.
            var pathsById = incidentDictionaryById.ToDictionary(kv => kv.Key, kv => kv.Value.Path);
            diagnostics.RecordFinalSelection(incidentRecords.Count);
            Logger.Information(
                "CIS IMARS XML scan complete: discovered {FilesDiscovered}, lookbackExcluded {FilesLookbackExcluded}, metadataFailures {MetadataFailures}, xmlLoadFailures {XmlLoadFailures}, missingEvents {MissingEvents}, incidentParseFailures {IncidentParseFailures}, nonActionable {NonActionable}, missingIncidentNumbers {MissingIncidentNumbers}, missingSysIds {MissingSysIds}, duplicateReplacements {DuplicateReplacements}, duplicateDiscarded {DuplicateDiscarded}, finalSelection {FinalSelection}, timestampMode {TimestampMode}",
                diagnostics.FilesDiscovered,
                diagnostics.FilesLookbackExcluded,
                diagnostics.MetadataFailures,
                diagnostics.XmlLoadFailures,
                diagnostics.MissingEvents,
                diagnostics.IncidentParseFailures,
                diagnostics.NonActionable,
                diagnostics.MissingIncidentNumbers,
                diagnostics.MissingSysIds,
                diagnostics.DuplicateReplacements,
                diagnostics.DuplicateDiscarded,
                diagnostics.FinalSelection,
                config.FileTimestampMode);
            // The base class performs the upload, given the previous run's data.
            var connectorRunResults = await DoPlainUpload(incidentRecords, lastRunData);

            if (QuartzUtils.IsConnectorParameterTrue(context, "delete_once_uploaded"))
            {
                // Only records reported as SUCCESS whose Id matches a kept SysId are mapped back
                // to paths; other statuses, null Ids and unknown Ids leave their files in place.
                var filesToDelete = connectorRunResults.ProcessedRecords
                    .Where(x => x.Status == ConnectorProcessedRecord.RecordStatus.SUCCESS)
                    .Where(x => x.Id is not null && pathsById.ContainsKey(x.Id))
                    .Select(x => pathsById[x.Id!]);
                foreach (var path in filesToDelete)
                {
                    try
                    {
                        // A failed delete is logged and the loop goes on, so one locked file does
                        // not stop the others from being removed.
                        File.Delete(path);
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(
                            "Failed to delete IMARS XML file {FileToken} after successful upload; will retry next run ({ExceptionType})",
                            GetFileLogToken(path),
                            ex.GetType().Name);
                    }
                }
            }

            return connectorRunResults;
        }
    }

    /// <summary>
    ///   Maps one parsed IMARS XML Event element to a <see cref="CADIncidentRecord"/>, or returns null when the
    ///   event is skipped.
    /// </summary>
    internal CADIncidentRecord? CadRecordFromXml(XElement eventElement, string filePath)
    {
        // Compared case-insensitively, so "d" is skipped as well as "D".
        var processType = Attr(eventElement, "processType");
        if (string.Equals(processType, "D", StringComparison.OrdinalIgnoreCase))
        {
            Logger.Verbose("Skipping IMARS XML file {FileToken}: processType D is non-actionable", GetFileLogToken(filePath));
            return null;
        }

        // The agency is the code attribute of SUBAGENCY, and stays null when that element or
        // attribute is absent or blank.
        var agencyCode = Attr(XmlUtils.Element(eventElement, "SUBAGENCY"), "code");
        var incidentNumber = XmlUtils.Value(eventElement, "INCIDENT_NUMBER");
        if (string.IsNullOrWhiteSpace(incidentNumber))
        {
            Logger.Warning("Skipping IMARS XML file {FileToken}: no incident number", GetFileLogToken(filePath));
            return null;
        }

        String? recordId = XmlUtils.Value(eventElement, "RECORD_ID");

        string? sysId = null;
        // RECORD_ID wins when present; otherwise agency "PD" with number "12345" gives "PD-12345",
        // and no agency gives "12345". Because the incident number was checked above, the result
        // is never blank.
        if (!string.IsNullOrWhiteSpace(recordId))
        {
            sysId = recordId;
        }
        else
        {
            sysId = string.IsNullOrWhiteSpace(agencyCode)
                        ? incidentNumber
                        : $"{agencyCode}-{incidentNumber}";
            Logger.Verbose("No RECORD_ID in IMARS XML file {FileToken}; using a composite incident identifier", GetFileLogToken(filePath));
        }

        var priority = XmlUtils.Element(eventElement, "PRIORITY");
        var serviceType = XmlUtils.Element(eventElement, "SERVICE_TYPE");

        var priorityCode = Attr(priority, "code");
        var serviceTypeCode = Attr(serviceType, "code");

        // For Dispositions and Activities the child marked primary="true" is used, otherwise the
        // first child.
        var dispositions = Children(XmlUtils.Element(eventElement, "Dispositions"), "Disposition");
        var disposition = PrimaryOrFirst(dispositions);
        var dispositionCode = Attr(disposition, "code");

        var activities = Children(XmlUtils.Element(eventElement, "Activities"), "Activity");
        var activity = PrimaryOrFirst(activities);
        var activityCode = Attr(activity, "code");

        var callTaker = XmlUtils.Element(eventElement, "CALL_TAKER");

        // The caller is the Persons/Person element with role="COMPLAINANT".
        var persons = Children(XmlUtils.Element(eventElement, "Persons"), "Person");
        // The role is compared case-insensitively and the first matching Person wins.
        var complainant = persons.FirstOrDefault(p =>
            string.Equals(Attr(p, "role"), "COMPLAINANT", StringComparison.OrdinalIgnoreCase));
        // "JANE" and "DOE" give "JANE DOE"; with only one part present, that part alone is used.
        var callerName = JoinNonEmpty(" ",
            XmlUtils.Value(complainant, "FNAME"),
            XmlUtils.Value(complainant, "LNAME"));
        var callerPhoneElement = XmlUtils.Element(complainant, "Locations", "Location", "Phones", "Phone");
        // The three pieces are joined with no separator, e.g. "555", "010" and "1234" give
        // "5550101234"; no Phone element gives null.
        String? callerPhone = callerPhoneElement is null ? null :
            JoinNonEmpty("", XmlUtils.Value(callerPhoneElement, "AREA_CODE"), XmlUtils.Value(callerPhoneElement, "PREFIX"), XmlUtils.Value(callerPhoneElement, "SUFFIX"));

        var location = XmlUtils.Element(eventElement, "Location");
        var address = XmlUtils.Element(location, "Address");
        // Each Reference becomes "agency:case", e.g. "SO" and "77" give "SO:77"; a case with no
        // agency gives "77", and one with neither is dropped. The results are later joined with
        // ";".
        var referenceCaseNumbers = Children(XmlUtils.Element(eventElement, "ReferenceCaseNumbers"), "Reference")
            .Select(r => JoinNonEmpty(":", Attr(r, "agency"), Attr(r, "case")))
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .ToList();

        // Values are only added when non-blank, and AdditionalIncidentFields is set to null rather
        // than an empty dictionary when nothing was added.
        var fields = new Dictionary<string, string>();
        AddField(fields, "priorityCode", priorityCode);
        AddField(fields, "serviceTypeCode", serviceTypeCode);
        AddField(fields, "dispositionCode", dispositionCode);
        AddField(fields, "activityCode", activityCode);
        // activityType is the Activity element's text, while activityCode above is its code
        // attribute.
        AddField(fields, "activityType", XmlUtils.Value(activity));
        AddField(fields, "blotter", XmlUtils.Value(eventElement, "BLOTTER"));
        AddField(fields, "beat", Attr(XmlUtils.Element(location, "BEAT"), "code"));
        AddField(fields, "zone", Attr(XmlUtils.Element(location, "ZONE"), "code"));
        AddField(fields, "route", Attr(XmlUtils.Element(location, "ROUTE"), "code"));
        if (referenceCaseNumbers.Count > 0)
        {
            AddField(fields, "referenceCaseNumbers", string.Join(";", referenceCaseNumbers));
        }

        // IncidentDate and CallReceivedTime both come from REPORT_DATE, IncidentType repeats the
        // activity code, and Metadata carries the source file path.
        var incidentRecord = new CADIncidentRecord
        {
            SysId = sysId,
            Number = incidentNumber,
            CaseNumber = XmlUtils.Value(eventElement, "CASE_NUMBER"),
            Agency = agencyCode,
            AgencyType = XmlUtils.Value(serviceType),

            IncidentType = Attr(activity, "code"),
            Priority = XmlUtils.Value(priority),
            Disposition = XmlUtils.Value(disposition),

            IncidentDate = ParseImarsDateTime(XmlUtils.Value(eventElement, "REPORT_DATE")),
            CallReceivedTime = ParseImarsDateTime(XmlUtils.Value(eventElement, "REPORT_DATE")),
            ClosedAt = ParseImarsDateTime(XmlUtils.Value(eventElement, "COMPLETED_DATE")),

            CallTakerId = PersonIdentifier(callTaker),
            CallTakerName = XmlUtils.Value(callTaker),
            CallSource = XmlUtils.Value(eventElement, "INTAKE_METHOD"),
            CallerName = callerName,
            CallerNumber = callerPhone,

            Location = ComposeLegacyLocation(address),
            LocationName = XmlUtils.Value(location, "COMMON_PLACE_NAME"),
            StreetNumber = XmlUtils.Value(address, "STREET_NUMBER"),
            StreetName = ComposeStreetName(address),
            Apartment = XmlUtils.Value(address, "SUB_NUMBER"),
            City = XmlUtils.Value(address, "CITY"),
            State = Attr(XmlUtils.Element(address, "STATE"), "code"),
            Zip = XmlUtils.Value(address, "ZIP"),
            County = XmlUtils.Value(address, "COUNTY"),

            AdditionalIncidentFields = fields.Count > 0 ? fields : null,
            Metadata = filePath,
        };

        // Responders and notes are appended to the record's own lists, so the record must exist
        // before these calls.
        PopulateResponders(incidentRecord, eventElement);
        PopulateNotes(incidentRecord, eventElement);
        return incidentRecord;
    }

    /// <summary>
    ///   Assembles one CADIncidentResponder per unit found in UnitStatusHistory and applies each status change's
    ///   timestamp to the matching responder time.
    /// </summary>
    private static void PopulateResponders(CADIncidentRecord incident, XElement eventElement)
    {
        var statusChanges = Children(XmlUtils.Element(eventElement, "UnitStatusHistory"), "StatusChange");
        foreach (var sc in statusChanges)
        {
            var unitElement = XmlUtils.Element(sc, "UNIT");
            var unitCode = Attr(unitElement, "code");
            // A status change without a unit code is ignored.
            if (unitCode is null)
            {
                continue;
            }

            // Units are matched by exact code, and the first StatusChange for a unit creates its
            // responder, so the personnel id comes from that first change's officers only.
            var responder = incident.Responders.FirstOrDefault(r => r.ResponderId == unitCode);
            if (responder is null)
            {
                var officers = Children(XmlUtils.Element(sc, "Officers"), "Officer");
                var officer = PrimaryOrFirst(officers);
                responder = new CADIncidentResponder
                {
                    ResponderId = unitCode,
                    UnitName = unitCode,
                    PersonnelId = PersonIdentifier(officer),
                };
                incident.Responders.Add(responder);
            }

            var statusCode = Attr(XmlUtils.Element(sc, "STATUS"), "code");
            var statusDate = ParseImarsDateTime(XmlUtils.Value(sc, "STATUS_DATE"));
            // Codes match exactly and case-sensitively, and other codes are ignored; a repeated
            // status for one unit overwrites the earlier time, so the last one in document order
            // wins.
            switch (statusCode)
            {
                case "W": //Waiting, our dispatched status
                    responder.DispatchedAt = statusDate;
                    responder.DispatchedBy = Attr(XmlUtils.Element(sc, "CHANGED_BY"), "code");
                    break;
                case "2": //EnRoute
                    responder.EnrouteAt = statusDate;
                    break;
                case "3": //OnScene, our arrived status
                    responder.ArrivedAt = statusDate;
                    break;
                case "1": //Available
                    responder.ClearedAt = statusDate;
                    break;
            }
        }
    }


    /// <summary>
    ///   Returns the identifier for a personnel element: the `code` attribute when present, otherwise the `badgeNbr`
    ///   attribute, treating the sentinel `"n/a"` (case-insensitive) as no identifier.
    /// </summary>
    private static string? PersonIdentifier(XElement? element)
    {
        var code = Attr(element, "code");
        if (code is not null)
        {
            return code;
        }

        var badge = Attr(element, "badgeNbr");
        // Attr has already trimmed the value and turned blank into null, so a badgeNbr of " N/A "
        // is read as "N/A" and gives null.
        return string.Equals(badge, "n/a", StringComparison.OrdinalIgnoreCase) ? null : badge;
    }

    // Child names are resolved in the parent's namespace, so documents with a default namespace
    // still match. A null parent yields nothing, and the sequence is evaluated afresh each time it
    // is enumerated.
    private static IEnumerable<XElement> Children(XElement? parent, string childName)
    {
        if (parent is null)
        {
            yield break;
        }

        foreach (var child in parent.Elements(parent.Name.Namespace + childName))
        {
            yield return child;
        }
    }

    // A primary value of "TRUE" also counts. The input is materialised once so a lazy Children
    // sequence is not walked twice, and an empty input gives null.
    private static XElement? PrimaryOrFirst(IEnumerable<XElement> elements)
    {
        var list = elements as IList<XElement> ?? elements.ToList();
        return list.FirstOrDefault(e => string.Equals(Attr(e, "primary"), "true", StringComparison.OrdinalIgnoreCase))
               ?? list.FirstOrDefault();
    }
    // Blank values are skipped, so such keys are absent rather than empty; a repeated key
    // overwrites the earlier value.
    private static void AddField(IDictionary<string, string> fields, string key, string? value)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            fields[key] = value;
        }
    }

    // Null and whitespace parts are dropped but kept parts are not trimmed; ", " with (null,
    // "SPRINGFIELD", "IL") gives "SPRINGFIELD, IL", and no parts give null rather than "".
    private static string? JoinNonEmpty(string separator, params string?[] parts)
    {
        var joined = string.Join(separator, parts.Where(p => !string.IsNullOrWhiteSpace(p)));
        return string.IsNullOrWhiteSpace(joined) ? null : joined;
    }

    // Parsed with the invariant culture and accepted only when positive: "01:00" is one hour and
    // "1.12:00" is 36 hours, while "00:00" and "-01:00" fail. A bare integer such as "2" parses as
    // two days. On failure, timeBack is still set to the default.
    internal static bool TryParseTimeBack(string? value, out TimeSpan timeBack)
    {
        if (value is not null
            && TimeSpan.TryParse(value, CultureInfo.InvariantCulture, out var parsed)
            && parsed > TimeSpan.Zero)
        {
            timeBack = parsed;
            return true;
        }

        timeBack = DefaultTimeBack;
        return false;
    }
    // The value is trimmed and lower-cased; null or blank is a valid choice of LastWrite, so no
    // warning follows, while unknown text returns false with LastWrite.
    internal static bool TryParseFileTimestampMode(string? value, out FileTimestampMode mode)
    {
        switch (value?.Trim().ToLowerInvariant())
        {
            case null:
            case "":
            case "last_write":
                mode = FileTimestampMode.LastWrite;
                return true;

            case "creation":
                mode = FileTimestampMode.Creation;
                return true;

            case "newest":
                mode = FileTimestampMode.Newest;
                return true;

            default:
                mode = FileTimestampMode.LastWrite;
                return false;
        }
    }
    // Both inputs are converted to UTC first and only the value the mode needs is read, so the
    // other may be default. Newest with last write 10:00 and creation 10:05 gives 10:05, and equal
    // times give the last-write value.
    internal static DateTimeOffset SelectFileTimestamp(
        FileTimestampMode mode,
        DateTimeOffset lastWriteUtc,
        DateTimeOffset creationUtc)
    {
        var lastWrite = lastWriteUtc.ToUniversalTime();
        var creation = creationUtc.ToUniversalTime();

        return mode switch
        {
            FileTimestampMode.Creation => creation,
            FileTimestampMode.Newest => lastWrite >= creation ? lastWrite : creation,
            _ => lastWrite
        };
    }
    // Compared in UTC with both ends inclusive: for a window of 11:00 to 12:00, files at 11:00 and
    // at 12:00 are in, and one at 12:00:01 is out.
    internal static bool IsWithinLookback(DateTimeOffset fileTimestampUtc, DateTimeOffset timeBeginUtc, DateTimeOffset timeEndUtc)
    {
        var timestamp = fileTimestampUtc.ToUniversalTime();
        return timeBeginUtc.ToUniversalTime() <= timestamp && timestamp <= timeEndUtc.ToUniversalTime();
    }
    // Equal timestamps return false, so the stored entry is kept.
    internal static bool ShouldReplaceDuplicate(DateTimeOffset candidateTimestampUtc, DateTimeOffset existingTimestampUtc)
    {
        return candidateTimestampUtc.ToUniversalTime() > existingTimestampUtc.ToUniversalTime();
    }

    // A null value quietly gives the default; any other invalid value logs a warning that leaves
    // out the value itself.
    internal static TimeSpan ParseTimeBack(string? value, ILogger logger)
    {
        if (value is null)
        {
            return DefaultTimeBack;
        }

        if (TryParseTimeBack(value, out var timeBack))
        {
            return timeBack;
        }

        logger.Warning("Invalid time_back value; expected a positive invariant [days.]hh:mm duration. Using the one-hour default");
        return DefaultTimeBack;
    }

    // Warns only for unrecognised text, since blank input already counts as LastWrite.
    internal static FileTimestampMode ParseFileTimestampMode(string? value, ILogger logger)
    {
        if (TryParseFileTimestampMode(value, out var mode))
        {
            return mode;
        }

        logger.Warning("Invalid file_timestamp_mode value; using last_write");
        return FileTimestampMode.LastWrite;
    }

    // Only a leading \\ counts as remote; every other path, including a drive-letter path, is
    // LocalDirectory.
    internal static DirectoryAccessMode GetDirectoryAccessMode(string directory, bool useIntegratedSecurity)
    {
        if (!directory.StartsWith(@"\\"))
        {
            return DirectoryAccessMode.LocalDirectory;
        }

        return useIntegratedSecurity
            ? DirectoryAccessMode.RemoteIntegratedSecurity
            : DirectoryAccessMode.RemoteExplicitCredentials;
    }
    /// <summary>
    ///   Parses an IMARS date string to a DateTime; an empty or unparseable value gives null rather than a throw.
    /// </summary>
    private static DateTime? ParseImarsDateTime(string? dateStr)
    {
        if (string.IsNullOrWhiteSpace(dateStr))
        {
            return null;
        }

        // Uses the invariant culture; with AssumeLocal, a string without an offset is taken as the
        // host's local time.
        return DateTime.TryParse(dateStr, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var parsed)
               ? parsed
               : null;
    }
    /// <summary>
    ///   Trimmed attribute value, or null when absent/empty.
    /// </summary>
    private static string? Attr(XElement? element, string name)
    {
        var value = element?.Attribute(name)?.Value?.Trim();
        return string.IsNullOrWhiteSpace(value) ? null : value;
    }
    // The prefix code, street name and type code are joined with spaces, e.g. "N", "MAIN" and "ST"
    // give "N MAIN ST"; missing parts are dropped.
    private static string? ComposeStreetName(XElement? addressElement)
    {
        var prefix = Attr(XmlUtils.Element(addressElement, "STREET_PREFIX_DIR"), "code");
        var streetName = XmlUtils.Value(addressElement, "STREET_NAME");
        var streetType = Attr(XmlUtils.Element(addressElement, "STREET_TYPE"), "code");

        return JoinNonEmpty(" ", prefix, streetName, streetType);
    }

    // Builds a one-line address: "100", "N MAIN ST", "SPRINGFIELD", "IL" and "62701" give "100 N
    // MAIN ST, SPRINGFIELD, IL, 62701".
    private static string? ComposeLegacyLocation(XElement? addressElement)
    {
        if (addressElement is null)
        {
            return null;
        }

        var streetNumber = XmlUtils.Value(addressElement, "STREET_NUMBER");
        var streetName = ComposeStreetName(addressElement);

        var streetLine = JoinNonEmpty(" ", streetNumber, streetName);
        var city = XmlUtils.Value(addressElement, "CITY");
        var state = Attr(XmlUtils.Element(addressElement, "STATE"), "code");
        var zip = XmlUtils.Value(addressElement, "ZIP");

        return JoinNonEmpty(", ", streetLine, city, state, zip);
    }
    // Adds one note per LogEntry in document order. NoteId joins the raw ENTRY_DATE text and the
    // ENTRY_BY code with "|", and is null only when both are missing, so an entry with just the
    // code J12 gets "|J12".
    private static void PopulateNotes(CADIncidentRecord incident, XElement eventElement)
    {
        var logEntries = Children(XmlUtils.Element(eventElement, "IncidentLog"), "LogEntry");
        foreach (var entry in logEntries)
        {
            var entryBy = Attr(XmlUtils.Element(entry, "ENTRY_BY"), "code");
            var entryDate = XmlUtils.Value(entry, "ENTRY_DATE");

            incident.Notes.Add(new()
            {
                Note = XmlUtils.Value(entry, "ENTRY_TEXT"),
                NoteBy = entryBy,
                NoteAt = ParseImarsDateTime(entryDate),
                NoteId = (entryDate is null && entryBy is null)
                         ? null : $"{entryDate}|{entryBy}",
            });
        }
    }
    // Reads only the timestamps the mode needs and passes default for the other. A missing path
    // comes back as a placeholder time long before the Unix epoch, so the epoch check rejects it,
    // and any exception also gives false.
    private static bool TryGetFileTimestamp(
        string path,
        FileTimestampMode mode,
        out DateTimeOffset fileTimestampUtc)
    {
        try
        {
            fileTimestampUtc = mode switch
            {
                FileTimestampMode.Creation => SelectFileTimestamp(
                    mode,
                    default,
                    new DateTimeOffset(File.GetCreationTimeUtc(path))),

                FileTimestampMode.Newest => SelectFileTimestamp(
                    mode,
                    new DateTimeOffset(File.GetLastWriteTimeUtc(path)),
                    new DateTimeOffset(File.GetCreationTimeUtc(path))),

                _ => SelectFileTimestamp(
                    FileTimestampMode.LastWrite,
                    new DateTimeOffset(File.GetLastWriteTimeUtc(path)),
                    default)
            };

            return fileTimestampUtc >= DateTimeOffset.UnixEpoch;
        }
        catch (Exception)
        {
            fileTimestampUtc = default;
            return false;
        }
    }
    // Hashes the UTF-8 path with SHA-256 and keeps the first 8 bytes as 16 uppercase hex
    // characters; the same path always gives the same token, so log lines about one file can be
    // matched without showing the path.
    private static string GetFileLogToken(string path)
    {
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(path));
        return Convert.ToHexString(hash[..8]);
    }
    // Holds per-run settings built once in DoWork; TimeBegin and TimeEnd bound the lookback
    // window.
    private class Config
    {
        public required string Directory { get; set; }
        public required DateTimeOffset TimeBegin { get; set; }
        public required DateTimeOffset TimeEnd { get; set; }
        public required FileTimestampMode FileTimestampMode { get; set; }
    }
    // Holds counters for a single run, reported in one summary log line. FinalSelection is set
    // once to the number of kept records, while the others are incremented.
    internal sealed class ScanDiagnostics
    {
        internal int FilesDiscovered { get; private set; }
        internal int FilesLookbackExcluded { get; private set; }
        internal int MetadataFailures { get; private set; }
        internal int XmlLoadFailures { get; private set; }
        internal int MissingEvents { get; private set; }
        internal int IncidentParseFailures { get; private set; }
        internal int NonActionable { get; private set; }
        internal int MissingIncidentNumbers { get; private set; }
        internal int MissingSysIds { get; private set; }
        internal int DuplicateReplacements { get; private set; }
        internal int DuplicateDiscarded { get; private set; }
        internal int FinalSelection { get; private set; }
        internal void RecordDiscovered()
        {
            FilesDiscovered++;
        }
        internal void RecordLookbackExcluded()
        {
            FilesLookbackExcluded++;
        }
        internal void RecordMetadataFailure()
        {
            MetadataFailures++;
        }
        internal void RecordXmlLoadFailure()
        {
            XmlLoadFailures++;
        }
        internal void RecordMissingEvent()
        {
            MissingEvents++;
        }
        internal void RecordIncidentParseFailure()
        {
            IncidentParseFailures++;
        }
        internal void RecordNonActionable()
        {
            NonActionable++;
        }
        internal void RecordMissingIncidentNumber()
        {
            MissingIncidentNumbers++;
        }
        internal void RecordMissingSysId()
        {
            MissingSysIds++;
        }
        internal void RecordDuplicateReplacement()
        {
            DuplicateReplacements++;
        }
        internal void RecordDuplicateDiscarded()
        {
            DuplicateDiscarded++;
        }
        internal void RecordFinalSelection(int count)
        {
            FinalSelection = count;
        }
    }
    // Logged for each run; only RemoteIntegratedSecurity changes the integrated-security argument
    // passed to MaybeConnect.
    internal enum DirectoryAccessMode
    {
        LocalDirectory,
        RemoteIntegratedSecurity,
        RemoteExplicitCredentials
    }
    // Chooses which filesystem time is tested against the lookback window and compared between
    // duplicate files.
    public enum FileTimestampMode
    {
        LastWrite,
        Creation,
        Newest
    }
    // Used when time_back is absent, unparsable or not positive.
    private static readonly TimeSpan DefaultTimeBack = TimeSpan.FromHours(1);
    // Created with no sinks configured, so anything written to it is discarded; this is the logger
    // handed to MaybeConnect.
    private static readonly ILogger DirectoryConnectionLogger =
        new LoggerConfiguration().CreateLogger();
}
