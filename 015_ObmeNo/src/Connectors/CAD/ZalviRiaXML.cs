/*
 * Builds CAD incident records from XML files in a directory and optionally deletes the files
 * behind them once the upload succeeds. DoWork reads the job parameters into a Config and opens
 * the share if credentials require it. It then maps each in-window file's incidents through
 * CadRecordsFromXml and CadRecordFromXml and keeps the first record seen for each SysId. A
 * path-by-SysId map built during the scan is the only link between upload results and files, so
 * deletion can reach only files that supplied a kept record. All timestamps go through
 * ParseDateTime, with GetDispatchQueueAtValue choosing which raw "Call Routed" text feeds
 * DispatchQueueAt.
 */
using System.Xml.Linq;
using ObmeNo.Core;
using ObmeNo.Core.Jobs;
using ObmeNo.Core.Utils;
using ObmeNo.Models.CAD;
using ObmeNo.Models.Data;
using Quartz;
using Serilog;

namespace ObmeNo.Connectors.CAD;
/// <summary>
/// Each cycle the connector walks the configured directory for *.xml
/// files and filters them by file LastWriteTime inside the configured
/// time window. Files in the window are parsed as XML documents and
/// their incidents are uploaded. Out-of-window files are skipped
/// without being deleted.
/// </summary>
[DisallowConcurrentExecution]
[Connector("1.0.4", "ZALVIRIA_XML")]
[ConnectorVariable("directory", false, typeof(string), "UNC Share / Directory*")]
[ConnectorVariable(
    "use_integrated_security",
    false,
    typeof(bool),
    "Use Integrated Security",
    Scope = VariableScope.Both
)]
[ConnectorVariable(
    "username",
    false,
    typeof(string),
    "Username (when not using integrated security)"
)]
[ConnectorVariable(
    "password",
    true,
    typeof(string),
    "Password (when not using integrated security)"
)]
[ConnectorVariable(
    "time_back",
    false,
    typeof(string),
    "Time back to query ([days.]hh:mm) (default 01:00, 1 hour)",
    Scope = VariableScope.Both
)]
[ConnectorVariable(
    "delete_once_uploaded",
    false,
    typeof(bool),
    "Delete files after successfully uploading data",
    Scope = VariableScope.Both
)]
public class ZalviRiaXML(
    IHttpClientFactory httpClientFactory,
    ILogger logger,
    AppConnectService appConnectService,
    Func<AppDBContext> dbContextFactory
) : CADConnectorJob(httpClientFactory, dbContextFactory, appConnectService, logger)
{
    /// <summary>
    /// Window length used when time_back is absent or fails TimeSpan.TryParse.
    /// </summary>
    private readonly TimeSpan DefaultTimeBack = TimeSpan.FromHours(1);

    /// <summary>
    /// Quartz entry point for one run; lastRunData is not read here and is only handed on to
    /// DoPlainUpload.
    /// </summary>
    public override async Task<ConnectorRunResults> DoWork(
        IJobExecutionContext context,
        Dictionary<string, object> lastRunData
    )
    {
        Logger.Information("Running Dranotra County MO XML CAD connector");
        // A missing directory parameter ends the run with empty results before any share access or
        // scan.
        if (!QuartzUtils.CheckParams(Logger, context, ["directory"]))
        {
            return new ConnectorRunResults();
        }
        // time_back is parsed by TimeSpan.TryParse, so "01:00" is one hour, "1.02:30" is one day
        // two and a half hours, and a bare "2" is two days. A negative value such as "-01:00" puts
        // TimeBegin after now, so no file can fall in the window.
        var timeBackStr = QuartzUtils.TrimmedParam(context, "time_back");
        var now = DateTimeOffset.UtcNow;
        TimeSpan parsedTimeBack;
        var config = new Config
        {
            Directory = QuartzUtils.TrimmedParam(context, "directory")!,
            TimeBegin = now.Subtract(
                timeBackStr != null && TimeSpan.TryParse(timeBackStr, out parsedTimeBack)
                    ? parsedTimeBack
                    : DefaultTimeBack
            ),
            TimeEnd = now,
            DeleteOnceUploaded = QuartzUtils.IsConnectorParameterTrue(
                context,
                "delete_once_uploaded"
            ),
        };
        // Read separately from Config because it is only needed to open the share and for the log
        // line below.
        var useIntegratedSecurity = QuartzUtils.IsConnectorParameterTrue(
            context,
            "use_integrated_security"
        );
        Logger.Information(
            "Config: Directory={Directory}, TimeBegin={TimeBegin:u}, TimeEnd={TimeEnd:u}, UseIntegratedSecurity={UseIntegratedSecurity}, DeleteOnceUploaded={DeleteOnceUploaded}",
            config.Directory,
            config.TimeBegin,
            config.TimeEnd,
            useIntegratedSecurity,
            config.DeleteOnceUploaded
        );

        ConnectToSharedFolder? connection;
        try
        {
            // MaybeConnect may return null, which the later null-conditional Dispose allows; any
            // exception it throws ends the run with empty results and nothing scanned.
            connection = DirectoryAuthenticationUtils.MaybeConnect(
                Logger,
                config.Directory,
                useIntegratedSecurity,
                QuartzUtils.TrimmedParam(context, "username"),
                QuartzUtils.TrimmedParam(context, "password")
            );
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Failed to access directory");
            return new ConnectorRunResults();
        }

        // Holds incident records despite its name; pathsById maps each kept SysId to the file it
        // came from and drives deletion after the upload.
        var files = new List<CADIncidentRecord>();
        var pathsById = new Dictionary<string, string>();
        int filesScanned = 0,
            filesInWindow = 0;
        // The enumeration is lazy and recursive into subdirectories; an exception raised while
        // walking the tree is not caught here and leaves DoWork.
        foreach (
            var @file in Directory.EnumerateFiles(
                config.Directory,
                "*.xml",
                SearchOption.AllDirectories
            )
        )
        {
            filesScanned++;
            // GetLastWriteTime returns local time, and wrapping it in a DateTimeOffset attaches
            // the local offset. DateTimeOffset comparison uses the UTC instant, so the check
            // against the UTC-based window is consistent.
            var lastModified = new DateTimeOffset(File.GetLastWriteTime(@file));
            // Both bounds are inclusive: a file written exactly at TimeBegin or TimeEnd is kept.
            if (config.TimeBegin > lastModified || lastModified > config.TimeEnd)
            {
                continue;
            }
            filesInWindow++;
            Logger.Verbose(
                "Including {File}: modified {LastModified:u}",
                @file,
                lastModified
            );
            XDocument doc;
            try
            {
                using var fs = File.OpenRead(@file);
                // A byte order mark, if present, selects the encoding; otherwise the reader's
                // default encoding is used.
                using var sr = new StreamReader(fs, detectEncodingFromByteOrderMarks: true);
                doc = XDocument.Load(sr);
            }
            catch (Exception ex)
            {
                // An unreadable or malformed file is skipped without stopping the scan, and since
                // it adds nothing to pathsById it is never deleted.
                Logger.Warning(ex, "Failed to load {File} as XML", @file);
                continue;
            }
            var recordsInFile = CadRecordsFromXml(doc, @file);
            foreach (var r in recordsInFile)
            {
                // Records without a SysId cannot be keyed in pathsById, so they are dropped rather
                // than uploaded.
                if (r.SysId is null)
                {
                    continue;
                }
                // The first record seen wins, in the order files are enumerated. A later file
                // repeating a SysId contributes nothing for it, and its path is not recorded under
                // that SysId.
                if (pathsById.ContainsKey(r.SysId))
                {
                    Logger.Verbose(
                        "discarding duplicate incident with SysId {SysId}",
                        r.SysId
                    );
                    continue;
                }
                pathsById.Add(r.SysId, @file);
                files.Add(r);
            }
        }
        Logger.Information(
            "Scanned {Scanned} XML files; {InWindow} within time window",
            filesScanned,
            filesInWindow
        );
        Logger.Information("After filtering, have {Count} incidents", files.Count);
        // The upload receives only the deduplicated records; the result is returned to the caller
        // as is.
        var res = await DoPlainUpload(files, lastRunData);
        if (config.DeleteOnceUploaded)
        {
            // Keeps only SUCCESS results whose Id maps to a scanned file. If a file holds
            // incidents 7 and 8 and only 7 succeeds, the file is still listed once; if both
            // succeed it is listed twice, and the second File.Delete finds nothing to remove.
            var processedToDelete = res
                .ProcessedRecords.Where(x =>
                    x.Status == ConnectorProcessedRecord.RecordStatus.SUCCESS
                    && x.Id != null
                    && pathsById.ContainsKey(x.Id)
                )
                .Select(x => pathsById[x.Id!])
                .ToList();
            Logger.Information(
                "Deleting {Count} successfully uploaded files",
                processedToDelete.Count
            );
            processedToDelete.ForEach(File.Delete);
        }
        // Disposed only after deletions so the share stays reachable while files are removed.
        connection?.Dispose();
        return res;
    }

    /// <summary>
    /// Walks a vendor XML document for &lt;incident&gt; elements under the
    /// root and converts each one to a CADIncidentRecord.
    /// </summary>
    private List<CADIncidentRecord> CadRecordsFromXml(XDocument doc, string file)
    {
        // Returns an empty list rather than null, so the caller can iterate without checks.
        var records = new List<CADIncidentRecord>();
        var root = doc.Root;
        if (root is null)
        {
            Logger.Warning("Skipping malformed XML: {File}", @file);
            return records;
        }
        // Only direct children of the root named "incident" with no XML namespace match; nested or
        // namespaced incident elements are not found.
        var incidents = root.Elements("incident").ToList();
        Logger.Verbose(
            "Parsing {File}: root=<{Root}>, {Count} incident element(s)",
            @file,
            root.Name.LocalName,
            incidents.Count
        );
        foreach (var incident in incidents)
        {
            // Null results are dropped, so the Parsed count in the following log can be lower than
            // the Total count.
            var cadRecord = CadRecordFromXml(incident, @file);
            if (cadRecord is not null)
            {
                records.Add(cadRecord);
            }
        }
        Logger.Verbose(
            "Parsed {Parsed} of {Total} incident(s) from {File}",
            records.Count,
            incidents.Count,
            @file
        );
        return records;
    }

    /// <summary>
    /// Maps one vendor &lt;incident&gt; element to a CADIncidentRecord.
    /// Returns null when the incident has no IncidentNumber — such
    /// records cannot be uploaded.
    /// </summary>
    private CADIncidentRecord? CadRecordFromXml(XElement incident, string file)
    {
        // The same IncidentNumber value also fills Number below, so SysId and Number always match.
        var sysId = XmlUtils.Value(incident, "IncidentNumber");
        if (sysId is null)
        {
            Logger.Verbose("Skipping XML incident with no IncidentNumber in {File}", @file);
            return null;
        }
        var cTFirstName = XmlUtils.Value(incident, "CT_FirstName");
        var cTLastName = XmlUtils.Value(incident, "CT_LastName");
        // Null parts interpolate as empty text: only a last name "Doe" gives "Doe, ", only a first
        // name "Jane" gives ", Jane", and neither gives null.
        var callTakerName =
            cTFirstName is not null || cTLastName is not null
                ? $"{cTLastName}, {cTFirstName}"
                : null;
        // Only CallHangupTime and CallPickupTime accept the "Not Tracked" text silently; every
        // other timestamp logs a warning when it cannot be parsed.
        var cadRecord = new CADIncidentRecord
        {
            SysId = sysId,
            Agency = XmlUtils.Value(incident, "Agency"),
            AgencyType = XmlUtils.Value(incident, "AgencyType"),
            CallHangupTime = ParseDateTimeOrNull(XmlUtils.Value(incident, "CallHangupTime")),
            CallPickupTime = ParseDateTimeOrNull(XmlUtils.Value(incident, "CallPickupTime")),
            CallPosition = XmlUtils.Value(incident, "CallPosition"),
            CallReceivedTime = ParseDateTime(XmlUtils.Value(incident, "CallReceivedTime")),
            CallSource = XmlUtils.Value(incident, "CallSource"),
            CallTakerId = XmlUtils.Value(incident, "CallTakerID"),
            CallTakerName = callTakerName,
            CallerName = XmlUtils.Value(incident, "CallerName"),
            CallerNumber = XmlUtils.Value(incident, "CallerNumber"),
            CaseNumber = XmlUtils.Value(incident, "case_id"),
            ClosedAt = ParseDateTime(XmlUtils.Value(incident, "ClosedAt")),
            DispatchQueueAt = ParseDateTime(GetDispatchQueueAtValue(incident)),
            Disposition = XmlUtils.Value(incident, "Disposition"),
            IncidentDate = ParseDateTime(XmlUtils.Value(incident, "IncidentDate")),
            IncidentType = XmlUtils.Value(incident, "IncidentType"),
            Latitude = XmlUtils.Value(incident, "Latitude"),
            Location = XmlUtils.Value(incident, "Location"),
            Longitude = XmlUtils.Value(incident, "Longitude"),
            Number = XmlUtils.Value(incident, "IncidentNumber"),
            Priority = XmlUtils.Value(incident, "Priority"),
            RadioChannel = XmlUtils.Value(incident, "RadioChannel"),
            ResponseArea = XmlUtils.Value(incident, "ResponseArea"),
            AdditionalContext = null,
            InitialIncidentType = null,
            Metadata = null,
        };
        // The record is still returned and uploaded; the missing value is only logged.
        if (!cadRecord.CallReceivedTime.HasValue)
        {
            Logger.Warning(
                "Incident {SysId} in {File} has no CallReceivedTime — recording match may fail",
                sysId,
                @file
            );
        }
        // Responders are only read from unit children of a units element; each one carries the
        // incident's sysId as IncidentId, and ResponderId comes from OfficerID.
        var units = XmlUtils.Element(incident, "units");
        if (units is not null)
        {
            foreach (var unit in units.Elements("unit"))
            {
                var unitName = XmlUtils.Value(unit, "UnitName");
                var personnelId = XmlUtils.Value(unit, "PersonnelID");
                cadRecord.Responders.Add(
                    new CADIncidentResponder
                    {
                        ArrivedAt = ParseDateTime(XmlUtils.Value(unit, "ArrivedAt")),
                        ClearedAt = ParseDateTime(XmlUtils.Value(unit, "ClearedAt")),
                        DispatchedAt = ParseDateTime(XmlUtils.Value(unit, "DispatchedAt")),
                        DispatchedBy = XmlUtils.Value(unit, "DispatchedBy"),
                        EnrouteAt = ParseDateTime(XmlUtils.Value(unit, "EnrouteAt")),
                        IncidentId = sysId,
                        PersonnelId = personnelId,
                        ResponderId = XmlUtils.Value(unit, "OfficerID"),
                        UnitName = unitName,
                    }
                );
            }
        }
        // At most one note is built per incident, stamped with the call received time and call
        // taker id, either of which may be null.
        var notes = XmlUtils.Value(incident, "Notes");
        var noteId = XmlUtils.Value(incident, "NoteID");
        if (!string.IsNullOrWhiteSpace(notes))
        {
            cadRecord.Notes.Add(
                new CADIncidentRecordNote
                {
                    IncidentId = sysId,
                    Note = notes,
                    NoteAt = cadRecord.CallReceivedTime,
                    NoteBy = cadRecord.CallTakerId,
                    NoteId = noteId ?? Guid.NewGuid().ToString(),
                }
            );
        }
        Logger.Verbose(
            "Incident {SysId}: Type={IncidentType}, Received={CallReceivedTime}, DispatchQueue={DispatchQueueAt}, Responders={ResponderCount}, Notes={NoteCount}",
            sysId,
            cadRecord.IncidentType,
            cadRecord.CallReceivedTime,
            cadRecord.DispatchQueueAt,
            cadRecord.Responders.Count,
            cadRecord.Notes.Count
        );
        return cadRecord;
    }

    /// <summary>
    /// Empty or whitespace input gives null quietly; unparseable text gives null with a warning, so
    /// callers never see an exception.
    /// </summary>
    private DateTime? ParseDateTime(string? dateStr)
    {
        if (string.IsNullOrWhiteSpace(dateStr))
        {
            return null;
        }
        // InvariantCulture fixes the accepted formats regardless of server locale, and AssumeLocal
        // makes text without an offset count as local time, while text with an offset is converted
        // to local.
        if (
            DateTime.TryParse(
                dateStr!,
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeLocal,
                out var parsed
            )
        )
        {
            return parsed;
        }
        Logger.Warning("Could not parse date value {Value}", dateStr);
        return null;
    }

    /// <summary>
    /// Same as ParseDateTime but also treats the vendor's literal
    /// "Not Tracked" value as null instead of logging a parse failure.
    /// </summary>
    private DateTime? ParseDateTimeOrNull(string? dateStr)
    {
        if (string.IsNullOrWhiteSpace(dateStr))
        {
            return null;
        }
        // The check ignores case, so "not tracked" is also treated as absent.
        if (dateStr!.Equals("Not Tracked", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        return ParseDateTime(dateStr);
    }

    /// <summary>
    /// Looks for the "Call Routed" timestamp under several element names
    /// (&lt;CallRouted&gt;, &lt;Call_x0020_Routed&gt;, &lt;Call_Routed&gt;).
    /// The unit-level values inside &lt;units&gt; are checked first and the
    /// earliest parsable one is used as DispatchQueueAt; otherwise the
    /// first incident-level value found is used.
    /// </summary>
    private string? GetDispatchQueueAtValue(XElement incident)
    {
        // Names are tried in this order, both per unit and at incident level, so CallRouted takes
        // precedence over the other spellings.
        string[] fieldNames = ["CallRouted", "Call_x0020_Routed", "Call_Routed"];
        DateTime? earliest = null;
        string? earliestRaw = null;
        var units = XmlUtils.Element(incident, "units");
        if (units is not null)
        {
            foreach (var unit in units.Elements("unit"))
            {
                // Within a unit, a missing or unparseable name falls through to the next name. The
                // break after the first parsable value means later names of that unit are ignored
                // even if they hold an earlier time.
                foreach (var name in fieldNames)
                {
                    var raw = XmlUtils.Value(unit, name);
                    if (raw is null)
                    {
                        continue;
                    }
                    var parsed = ParseDateTime(raw);
                    if (parsed is null)
                    {
                        continue;
                    }
                    // Strict less-than keeps the first unit on ties. For example, unit A with
                    // CallRouted "10:05" and unit B with Call_Routed "10:02" yield B's raw text.
                    if (earliest is null || parsed < earliest)
                    {
                        earliest = parsed;
                        earliestRaw = raw;
                    }
                    break;
                }
            }
        }
        // The raw string is returned, not the parsed value, so the caller parses it a second time
        // through ParseDateTime.
        if (earliestRaw is not null)
        {
            Logger.Verbose(
                "DispatchQueueAt mapped from earliest unit-level <CallRouted>: {Value}",
                earliestRaw
            );
            return earliestRaw;
        }
        // The incident-level fallback returns the first present value without parsing it; if that
        // text is unparseable the caller gets null and a warning.
        foreach (var name in fieldNames)
        {
            var incidentVal = XmlUtils.Value(incident, name);
            if (incidentVal is not null)
            {
                Logger.Verbose(
                    "DispatchQueueAt mapped from incident-level <{Field}>: {Value}",
                    name,
                    incidentVal
                );
                return incidentVal;
            }
        }
        Logger.Verbose(
            "DispatchQueueAt: no Call Routed field found (tried {Fields})",
            string.Join(", ", fieldNames)
        );
        return null;
    }

    /// <summary>
    /// Per-run settings built once in DoWork; required members must all be set when the object is
    /// created.
    /// </summary>
    private class Config
    {
        public required string Directory { get; set; }
        public required DateTimeOffset TimeBegin { get; set; }
        public required DateTimeOffset TimeEnd { get; set; }
        public required bool DeleteOnceUploaded { get; set; }
    }
}
