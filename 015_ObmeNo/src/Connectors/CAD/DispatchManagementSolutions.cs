/*
 * Reads incident XML files from a local or network directory, turns each file written within a
 * recent time window into a CAD incident record, and uploads the batch. Afterwards it can delete
 * the files whose records uploaded successfully. DoWork checks the parameters, works out the
 * window from time_back and opens an optional authenticated connection to the share. It then scans
 * and parses the files with CadRecordFromXml, removes duplicates by SysId and calls DoPlainUpload.
 * The pathsById map built during the scan is what links upload results back to files for deletion.
 * Once the connection is opened, it is disposed in a finally block.
 */
using ObmeNo.Core;
using ObmeNo.Core.Jobs;
using ObmeNo.Core.Utils;
using ObmeNo.Models.CAD;
using ObmeNo.Models.Data;
using Quartz;
using Serilog;
using System.Globalization;
using System.Net.Http;
using System.Xml.Linq;

namespace ObmeNo.Connectors.CAD;

/// <summary>
/// Quartz will not start a second run of this job while one with the same job key is still running,
/// so two runs never scan, upload and delete the same files at the same time.
/// </summary>
[DisallowConcurrentExecution]
[Connector("1.1.1", "DISPATCH_MANAGEMENT_SOLUTIONS")]
[ConnectorVariable("directory", false, typeof(string), "Local/UNC Directory*")]
[ConnectorVariable("use_integrated_security", false, typeof(bool), "Use Integrated Security")]
[ConnectorVariable("username", false, typeof(string), "Username")]
[ConnectorVariable("password", true, typeof(string), "Password")]
[ConnectorVariable("time_back", false, typeof(string), "Time back to query ([days.]hh:mm) (default 01:00, 1 hour)", Scope = VariableScope.Both)]
[ConnectorVariable("delete_once_uploaded", false, typeof(bool), "Delete files after successfully uploading their data", Scope = VariableScope.Both)]
public class DispatchManagementSolutions(
    IHttpClientFactory httpClientFactory,
    ILogger logger,
    AppConnectService appConnectService,
    Func<AppDBContext> dbContextFactory
) : CADConnectorJob(httpClientFactory, dbContextFactory, appConnectService, logger)
{
    /// <summary>
    /// Used when time_back is missing or cannot be parsed, giving a one-hour window.
    /// </summary>
    private readonly TimeSpan DefaultTimeBack = new TimeSpan(1, 0, 0);

    public override async Task<ConnectorRunResults> DoWork(IJobExecutionContext context, Dictionary<string, object>? lastRunData)
    {
        Logger.Information("Running Dispatch Management Solutions CAD connector");

        // Without a directory the run ends at once with empty results and no files are touched.
        if (!QuartzUtils.CheckParams(Logger, context, [ "directory" ]))
            return new();

        // endTime is captured once, so the window is fixed for the whole scan. TimeSpan.TryParse
        // reads "02:00" as two hours, "1.02:30" as one day, two hours and thirty minutes, and a
        // bare "5" as five days.
        var endTime = DateTimeOffset.UtcNow;
        var timeBackStr = QuartzUtils.TrimmedParam(context, "time_back");
        TimeSpan timeBack = timeBackStr is not null && TimeSpan.TryParse(timeBackStr, out var parsedTimeBack)
            ? parsedTimeBack
            : DefaultTimeBack;
        // The null-forgiving operator relies on the CheckParams check above, which required
        // directory.
        var config = new Config
        {
            Directory = QuartzUtils.TrimmedParam(context, "directory")!,
            TimeBegin = endTime.Subtract(timeBack),
            TimeEnd = endTime
        };

        // Declared outside the try blocks so the finally block at the end can dispose it. It stays
        // null when no connection is made, which the ?. in cleanUp allows for.
        ConnectToSharedFolder? connection = null;
        async Task cleanUp()
        {
            connection?.Dispose();
        }

        try
        {
            connection = DirectoryAuthenticationUtils.MaybeConnect(Logger,
                config.Directory,
                QuartzUtils.IsConnectorParameterTrue(context, "use_integrated_security"),
                QuartzUtils.TrimmedParam(context, "username"),
                QuartzUtils.TrimmedParam(context, "password"));
        }
        catch (Exception e)
        {
            // If the share cannot be reached, the run reports empty results and does not scan.
            Logger.Error(e, "Failed to access directory");
            return new ConnectorRunResults();
        }

        try
        {
            var incidents = new List<CADIncidentRecord>();

            var pathsById = new Dictionary<string, string>();
            // Only files directly in the directory are scanned, not subdirectories.
            foreach (var file in Directory.EnumerateFiles(config.Directory, "*.xml"))
            {
                // GetLastWriteTime returns local time, and the DateTimeOffset built from it
                // carries the local offset, so the comparison with the UTC bounds is by instant.
                // Both ends are inclusive: with a window of 13:00 to 14:00 UTC, a file written at
                // 13:30 UTC is read.
                var lastWrite = new DateTimeOffset(File.GetLastWriteTime(file));
                if (config.TimeBegin <= lastWrite && lastWrite <= config.TimeEnd)
                {
                    // A file that cannot be opened or is not well-formed XML is logged and
                    // skipped, and it is never added to pathsById, so it is never deleted.
                    XDocument doc;
                    try
                    {
                        using FileStream fileStream = System.IO.File.OpenRead(file);
                        using StreamReader streamReader = new StreamReader(fileStream, detectEncodingFromByteOrderMarks: true);
                        // The reader honours a byte order mark if the file has one.
                        doc = XDocument.Load(streamReader);
                    }
                    catch (Exception e)
                    {
                        Logger.Warning(e, "Failed to load {File} as XML", file);
                        continue;
                    }
                    // A null result means there is no root, no IncidentID, or the status is OPEN.
                    // Such files are left in place and can be read again in a later run if they
                    // are rewritten inside that run's window.
                    var incident = CadRecordFromXml(Logger, doc, file);
                    if (incident is not null && incident.SysId is not null)
                    {
                        // The first file enumerated with a given SysId wins. Later files with the
                        // same SysId are not uploaded and, not being in pathsById, are not
                        // deleted.
                        if (pathsById.ContainsKey(incident.SysId))
                            // we can get duplicates from the data directory
                            Logger.Verbose("discarding duplicate incident with SysId {SysId}", incident.SysId);
                        else
                        {
                            pathsById.Add(incident.SysId, file);
                            incidents.Add(incident);
                        }
                    }
                }
            }
            // The scan only rejected null SysIds, so this also drops empty or whitespace ones.
            // DistinctBy keeps the first record for each SysId.
            incidents = incidents
                .Where(incident => !string.IsNullOrWhiteSpace(incident.SysId))
                .DistinctBy(incident => incident.SysId!)
                .ToList();

            // The returned results are both what the run reports and what decides which files get
            // deleted.
            var result = await DoPlainUpload(incidents, lastRunData, null, null);

            if (QuartzUtils.IsConnectorParameterTrue(context, "delete_once_uploaded"))
            {
                // Only records reported as SUCCESS whose Id matches a scanned SysId are mapped
                // back to their file. For example, if files A, B and C hold SysIds 1, 2 and 3 and
                // only 1 succeeds, only A is deleted.
                var pathsToDelete = result.ProcessedRecords
                    .Where(x => x.Status == ConnectorProcessedRecord.RecordStatus.SUCCESS && x.Id is not null && pathsById.ContainsKey(x.Id))
                    .Select(x => pathsById[x.Id!])
                    .ToList();
                Logger.Verbose("Deleting {Count} files whose data was successfully uploaded", pathsToDelete.Count);
                foreach (var pathToDelete in pathsToDelete)
                {
                    // A failed delete is logged and the loop goes on, and the upload results are
                    // still returned.
                    try
                    {
                        System.IO.File.Delete(pathToDelete);
                        Logger.Verbose("Deleted {File}", pathToDelete);
                    }
                    catch (Exception e)
                    {
                        Logger.Warning(e, "Failed to delete {File}", pathToDelete);
                    }
                }
            }

            return result;
        }
        catch (Exception e)
        {
            // Any exception from scanning or uploading ends the run with empty results instead of
            // failing the job.
            Logger.Error(e, "Error during connector run");
            return new ConnectorRunResults();
        }
        finally
        {
            await cleanUp();
        }
    }

    /// <summary>
    /// Holds the directory and the inclusive time window for a single run.
    /// </summary>
    private class Config
    {
        public required string Directory { get; set; }
        public required DateTimeOffset TimeBegin { get; set; }
        public required DateTimeOffset TimeEnd { get; set; }
    }

    /// <summary>
    /// Expects a root with an Incident child plus any number of Response and Note children. A null
    /// from XmlUtils.Value is treated as the field being absent. The logger may be null, in which
    /// case nothing is logged.
    /// </summary>
    internal static CADIncidentRecord? CadRecordFromXml(ILogger? logger, XDocument doc, string file)
    {
        var el = doc.Root;
        if (el is null)
        {
            logger?.Verbose("Skipping malformed XML in file {File}", file);
            return null;
        }

        string? sysId = XmlUtils.Value(el, "Incident", "IncidentID");
        if (sysId is null)
        {
            logger?.Verbose("Skipping file with no SysId: {File}", file);
            return null;
        }

        string? status = XmlUtils.Value(el, "Incident", "IncidentStatus");
        // Only the exact, case-sensitive value "OPEN" is skipped. Any other status, including a
        // missing one, is kept.
        if (status == "OPEN")
        {
            logger?.Verbose("Skipping open incident with SysId {SysId}", sysId);
            return null;
        }

        var callBackCaseNumber = XmlUtils.Value(el, "Incident", "IncidentNumber");
        var callerFirstName = XmlUtils.Value(el, "Incident", "CallerFirstName");
        var callerLastName = XmlUtils.Value(el, "Incident", "CallerName");
        // A first name "Ann" with no last name gives "Ann " trimmed to "Ann". If both parts are
        // null the name is null.
        var callerName = callerFirstName is not null || callerLastName is not null ? $"{callerFirstName} {callerLastName}".Trim() : null;
        var locationNumber = XmlUtils.Value(el, "Incident", "AddressNumber");
        var locationStreet = XmlUtils.Value(el, "Incident", "AddressStreet");
        var locationName = XmlUtils.Value(el, "Incident", "LocationName");
        // Null parts are left out, so number "12", street "Main St" and no location name give "12
        // Main St".
        var location = new[] { locationNumber, locationStreet, locationName }.Where(value => value is not null);
        var locationValue = location.Any() ? string.Join(" ", location) : null;
        var actualIncidentType = XmlUtils.Value(el, "Incident", "ActualNature");
        var actualIncidentTypeCodeDescription = XmlUtils.Value(el, "Incident", "ActualNatureCodeDescription");
        // IncidentType comes from the actual nature and InitialIncidentType from the nature first
        // recorded, each combined with its code description in the same way as the caller name.
        var internalIncidentType = actualIncidentType is not null || actualIncidentTypeCodeDescription is not null ? $"{actualIncidentType} {actualIncidentTypeCodeDescription}".Trim() : null;
        var initialIncidentType = XmlUtils.Value(el, "Incident", "IncidentNature");
        var initialIncidentTypeCodeDescription = XmlUtils.Value(el, "Incident", "IncidentNatureCodeDescription");
        var incidentType = initialIncidentType is not null || initialIncidentTypeCodeDescription is not null ? $"{initialIncidentType} {initialIncidentTypeCodeDescription}".Trim() : null;
        var dispatcher = XmlUtils.Value(el, "Incident", "Dispatcher");
        // Each distinct ServiceName across Response elements, joined with commas, so two responses
        // from "Fire" and one from "EMS" give "Fire, EMS".
        var agencies = el.Elements("Response").Select(response => XmlUtils.Value(response, "ServiceName")).OfType<string>().Distinct();
        var agency = agencies.Any() ? string.Join(", ", agencies) : null;
        logger?.Verbose("Resolved agency {Agency} for SysId {SysId}", agency, sysId);

        // IncidentNumber fills both CaseNumber and Number, CallTakerId falls back to the
        // incident's Dispatcher, and latitude and longitude are kept as the text found in the
        // file.
        var record = new CADIncidentRecord
        {
            SysId = sysId,
            CallPosition = null,
            CallReceivedTime = ParseDateTime(XmlUtils.Value(el, "Incident", "CallDate")),
            CallSource = XmlUtils.Value(el, "Incident", "CallOrigin"),
            CallerName = callerName,
            CallerNumber = XmlUtils.Value(el, "Incident", "CallBackNumber"),
            CaseNumber = callBackCaseNumber,
            ClosedAt = ParseDateTime(XmlUtils.Value(el, "Incident", "IncidentFiledOn")),
            IncidentDate = ParseDateTime(XmlUtils.Value(el, "Incident", "IncidentDate")),
            IncidentType = internalIncidentType,
            InitialIncidentType = incidentType,
            Latitude = XmlUtils.Value(el, "Incident", "AddressLat"),
            Location = locationValue,
            Longitude = XmlUtils.Value(el, "Incident", "AddressLong"),
            Number = callBackCaseNumber,
            RadioChannel = XmlUtils.Value(el, "Incident", "RadioChannelName"),
            AdditionalContext = null,
            Agency = agency,
            AgencyType = null,
            CallHangupTime = null,
            CallPickupTime = null,
            CallTakerId = XmlUtils.Value(el, "Incident", "CallTaker") ?? dispatcher,
            CallTakerName = null,
            DispatchQueueAt = null,
            Disposition = null,
            Metadata = null,
            Priority = null,
            RelatedSysId = null,
            ResponseArea = null
        };

        // One responder is added per Response element, and its unit ID doubles as personnel ID,
        // responder ID and unit name.
        foreach (var response in el.Elements("Response"))
        {
            var uId = XmlUtils.Value(response, "UnitID");
            record.Responders.Add(new CADIncidentResponder()
            {
                ArrivedAt = ParseDateTime(XmlUtils.Value(response, "Arrive")),
                ClearedAt = ParseDateTime(XmlUtils.Value(response, "Available")),
                DispatchedAt = ParseDateTime(XmlUtils.Value(response, "Dispatched")),
                EnrouteAt = ParseDateTime(XmlUtils.Value(response, "Enroute")),
                IncidentId = sysId,
                PersonnelId = uId,
                ResponderId = uId,
                UnitName = uId,
                DispatchedBy = dispatcher
            });
        }

        // NoteId is a fresh GUID on each parse, so the same note read twice gets two different
        // IDs.
        foreach (var note in el.Elements("Note"))
        {
            record.Notes.Add(new CADIncidentRecordNote
            {
                IncidentId = sysId,
                Note = XmlUtils.Value(note, "NoteText"),
                NoteAt = ParseDateTime(XmlUtils.Value(note, "NoteDate")),
                NoteBy = XmlUtils.Value(note, "NoteEnteredBy"),
                NoteId = Guid.NewGuid().ToString()
            });
        }

        return record;
    }

    /// <summary>
    /// Parses with the invariant culture. Because of AssumeLocal, a time with no zone is taken as
    /// the local time of the machine running the job, and a time with an offset is converted to
    /// local time. Blank or unparsable text gives null instead of throwing.
    /// </summary>
    private static DateTime? ParseDateTime(string? dateStr)
    {
        if (string.IsNullOrWhiteSpace(dateStr))
            return null;
        if (!DateTime.TryParse(dateStr, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var dateTimeValue))
        {
            return null;
        }
        return dateTimeValue;
    }
}
