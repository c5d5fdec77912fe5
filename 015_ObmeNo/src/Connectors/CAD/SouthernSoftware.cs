/*
 * Reads Southern Software call-for-service XML exports from a local directory or a
 * backslash-prefixed network share, turns them into CAD incident records and uploads them through
 * the base connector job. DoWork first validates the job parameters into a ConnectorConfig. It
 * then reads the files through ProcessNetworkShare or ProcessLocalDirectory, both of which
 * delegate to ProcessDirectory, and ParseXmlSnapshot maps each XML document. After the upload it
 * may delete the source files and stores the latest closed time in the run data. In merge mode
 * every parsed snapshot, open or closed, is handed to SouthernSoftwareSnapshotConsolidator instead
 * of keeping only closed files.
 */
using ObmeNo.Core;
using ObmeNo.Core.Jobs;
using ObmeNo.Core.Utils;
using ObmeNo.Models.CAD;
using Quartz;
using Serilog;
using System.Globalization;
using System.Net;
using System.Text;
using System.Xml.Linq;

namespace ObmeNo.Connectors.CAD;

/// <summary>
/// Quartz will not start a second run of this job while one is still executing, so two runs never
/// read or delete the same export files at the same time.
/// </summary>
[DisallowConcurrentExecution]
[Connector("1.2.1", "SOUTHERN_SOFTWARE")]
[ConnectorVariable("directory", false, typeof(string), "UNC Share / Directory")]
[ConnectorVariable("username", false, typeof(string), "Username")]
[ConnectorVariable("password", true, typeof(string), "Password")]
[ConnectorVariable("delete_files", true, typeof(bool), "Delete files after being processed")]
[ConnectorVariable("agencies", false, typeof(string), "Agencies", Scope = VariableScope.Both)]
[ConnectorVariable("include_initial_comment", false, typeof(bool), "Include Initial Statement Comment", Scope = VariableScope.Both)]
[ConnectorVariable("merge_notes_from_open_snapshots", false, typeof(bool), "Merge notes from open XML snapshots into the first closed upload", Scope = VariableScope.Both)]
public class SouthernSoftware(
    IHttpClientFactory httpClientFactory,
    ILogger logger,
    AppConnectService appConnectService,
    Func<Models.Data.AppDBContext> dbContextFactory) : CADConnectorJob(httpClientFactory, dbContextFactory, appConnectService, logger)
{
    /// <summary>
    /// Collects records first and uploads them only after the whole directory pass finishes. Each
    /// record is reported as Success or Failed according to that single upload result, so one
    /// failed upload marks every record in the batch as failed.
    /// </summary>
    public override async Task<ConnectorRunResults> DoWork(IJobExecutionContext context, Dictionary<string, object> lastRunData)
    {
        var connectorResults = new ConnectorRunResults();
        var incidentRecords = new List<CADIncidentRecord>();
        ConnectorConfig? connectorConfig = null;

        try
        {
            Logger.Information("Running Southern Software connector");

            // A failed validation returns empty results with no run data, and the reason has
            // already been logged.
            if (!this.ValidateConfiguration(context, out connectorConfig))
            {
                return connectorResults;
            }

            Logger.Debug("Configuration validated successfully. Directory: {Directory}, DeleteFiles: {DeleteFiles}, Agencies: {Agencies}",
                connectorConfig.Directory, connectorConfig.DeleteFiles, string.Join(", ", connectorConfig.Agencies));
            Logger.Debug("MergeNotesFromOpenSnapshots: {MergeNotesFromOpenSnapshots}", connectorConfig.MergeNotesFromOpenSnapshots);

            // The flag is read here rather than stored in ConnectorConfig, and it is passed down
            // separately to every parse.
            var noteIncludeInitialComment = QuartzUtils.IsConnectorParameterTrue(context, "include_initial_comment");

            // Only the share branch opens an authenticated connection; a drive or relative path is
            // read directly.
            if (IsNetworkShare(connectorConfig.Directory))
            {
                this.ProcessNetworkShare(incidentRecords, connectorConfig, noteIncludeInitialComment);
            }
            else
            {
                this.ProcessLocalDirectory(incidentRecords, connectorConfig, noteIncludeInitialComment);
            }

            Logger.Information("Completed Southern Software connector execution. Processed {Count} records successfully", connectorResults.ProcessedRecords.Count);
        }
        catch (Exception ex)
        {
            // Swallowed so the method still returns results. Both directory paths add records only
            // after ProcessDirectory returns, so a failure part-way through leaves incidentRecords
            // empty and nothing is uploaded.
            Logger.Error(ex, "Unexpected error during Southern Software connector execution");
        }

        Logger.Information("Processing {queryTotal} incidents", incidentRecords.Count);

        var uploadingSucceeded = false;
        if (incidentRecords.Count > 0)
        {
            uploadingSucceeded = await this.UploadCADIncidentRecords(incidentRecords);
            // MinValue acts as the "no closed time seen" sentinel. It is tested again before the
            // value is written into the run data.
            DateTime lastProcessedClosedTimeQueried = DateTime.MinValue;
            // Track results per incident and update last-processed times
            foreach (var incident in incidentRecords)
            {
                connectorResults.ProcessedRecords.Add(new ConnectorProcessedRecord()
                {
                    Id = incident.SysId,
                    ProcessedAt = DateTime.Now,
                    Status = uploadingSucceeded ? ConnectorProcessedRecord.RecordStatus.Success : ConnectorProcessedRecord.RecordStatus.Failed
                });

                // Track the latest processed time
                if (incident.ClosedAt is not null && incident.ClosedAt > lastProcessedClosedTimeQueried)
                {
                    lastProcessedClosedTimeQueried = incident.ClosedAt.Value;
                }
            }

            // Delete files if configured
            if (uploadingSucceeded && (connectorConfig?.DeleteFiles ?? false))
            {
                try
                {
                    // A using declaration accepts null, so local directories skip the connection.
                    // The share stays connected until the end of the try block, which covers every
                    // delete.
                    using var deleteConnection = IsNetworkShare(connectorConfig!.Directory)
                        ? new ConnectToSharedFolder(connectorConfig.Directory, new NetworkCredential(connectorConfig.Username, connectorConfig.Password))
                        : null;
                    this.DeleteProcessedFiles(incidentRecords);
                }
                catch (Exception ex)
                {
                    Logger.Warning(ex, "Could not connect to {Directory} to delete processed files", connectorConfig!.Directory);
                }
            }

            // On a failed upload, or when no record has a ClosedAt value, the previous watermark
            // is copied forward so it is not lost.
            if (uploadingSucceeded && lastProcessedClosedTimeQueried != DateTime.MinValue)
            {
                connectorResults.Data[LastClosedTimeQueried] = lastProcessedClosedTimeQueried;
            }
            else if (lastRunData.ContainsKey(LastClosedTimeQueried))
            {
                connectorResults.Data[LastClosedTimeQueried] = lastRunData[LastClosedTimeQueried];
            }
        }

        return connectorResults;
    }

    /// <summary>
    /// Determines whether the specified path represents a network share.
    /// </summary>
    /// <param name="path">The path to evaluate.</param>
    /// <returns><see langword="true"/> if the path represents a network share; otherwise, <see langword="false"/>.</returns>
    private static bool IsNetworkShare(string path) => path.StartsWith(@"\");

    /// <summary>
    /// Validates the configuration parameters from the Quartz job context.
    /// </summary>
    private bool ValidateConfiguration(IJobExecutionContext context, out ConnectorConfig? config)
    {
        // Returns false with config set to null on every failure path, and DoWork stops before
        // touching any files.
        Logger.Debug("Validating connector configuration");

        // Validate required parameters
        if (!QuartzUtils.CheckParams(Logger, context, "directory"))
        {
            config = null;
            Logger.Error("Required parameter 'directory' is missing");
            return false;
        }

        // Extract configuration parameters
        var directory = context.MergedJobDataMap.GetString("directory")!;
        // Username and password are optional for local paths and become empty strings in the
        // config.
        context.MergedJobDataMap.TryGetString("username", out var username);
        context.MergedJobDataMap.TryGetString("password", out var password);
        var deleteFiles = false;

        // Check for delete_files parameter
        context.MergedJobDataMap.TryGetString("delete_files", out var dfString);
        // A missing or empty delete_files value leaves deletion off.
        if (!string.IsNullOrEmpty(dfString))
        {
            deleteFiles = Utils.ConvertToBool(dfString);
        }

        // Check for agencies parameter
        context.MergedJobDataMap.TryGetString("agencies", out var agenciesString);
        agenciesString ??= string.Empty;
        // Blank entries are dropped before trimming. For example, " PD, ,EMS " yields ["PD",
        // "EMS"], and an empty list later disables agency filtering.
        var agencies = agenciesString.Split(",")
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Select(x => x.Trim()).ToList();

        // Check for merge-notes toggle
        var mergeNotesFromOpenSnapshots = QuartzUtils.IsConnectorParameterTrue(context, "merge_notes_from_open_snapshots");

        // Validate network share credentials
        if (IsNetworkShare(directory))
        {
            // Share credentials are checked here so that ProcessNetworkShare never tries to
            // connect with an empty username or password.
            if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
            {
                Logger.Error("Credentials must be set for network share: {Directory}", directory);
                config = null;
                return false;
            }
        }

        config = new ConnectorConfig(directory, username ?? string.Empty, password ?? string.Empty, deleteFiles, agencies, mergeNotesFromOpenSnapshots);
        return true;
    }

    /// <summary>
    /// Deletes the metadata files associated with the provided incident records.
    /// </summary>
    /// <param name="incidentRecords">The incident records whose source files should be deleted.</param>
    private void DeleteProcessedFiles(IEnumerable<CADIncidentRecord> incidentRecords)
    {
        // One record's Metadata can list several files separated by line breaks, as
        // GetMetadataFilePaths splits it. Distinct ignores case, so a path listed twice is deleted
        // only once.
        var metadataPaths = incidentRecords
            .SelectMany(GetMetadataFilePaths)
            .Distinct(StringComparer.OrdinalIgnoreCase);

        foreach (var xmlFilePath in metadataPaths)
        {
            try
            {
                // Each file is tried on its own: a locked or missing file is logged and the
                // remaining files are still deleted.
                File.Delete(xmlFilePath);
            }
            catch (Exception)
            {
                Logger.Warning("Could not delete {fileName}", xmlFilePath);
            }
        }
    }

    /// <summary>
    /// Processes files from a network share with proper authentication.
    /// </summary>
    /// <param name="incidents">The collection to add processed incident to</param>
    /// <param name="config">Configuration settings</param>
    /// <param name="noteIncludeInitialComment">Whether to include initial statement comments</param>
    private void ProcessNetworkShare(List<CADIncidentRecord> incidents, ConnectorConfig config, bool noteIncludeInitialComment)
    {
        try
        {
            var networkShareAccessCredentials = new NetworkCredential(config.Username, config.Password);
            Logger.Debug("Connecting to network share {Directory} as {Username}", config.Directory, config.Username);
            // The share connection is held only for the duration of reading. Later file deletion
            // opens its own connection.
            using var networkConnection = new ConnectToSharedFolder(config.Directory, networkShareAccessCredentials);
            Logger.Verbose("Successfully connected to network share {Directory}", config.Directory);
            // The connection is disposed only after ProcessDirectory has returned, so every file
            // read happens while the share is connected.
            var localIncidents = this.ProcessDirectory(config, noteIncludeInitialComment);
            incidents.AddRange(localIncidents);
        }
        catch (UnauthorizedAccessException authEx)
        {
            Logger.Error(authEx, "Access denied to network share {Directory}", config.Directory);
            // Rethrown after logging so the catch in DoWork ends the run without uploading
            // anything.
            throw;
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Failed to connect to network share {Directory}", config.Directory);
            throw;
        }
    }

    /// <summary>
    /// Processes files from a local directory.
    /// </summary>
    /// <remarks>The method iterates through all XML files in the specified directory, including
    /// subdirectories, and attempts to process each file. Any exceptions encountered during processing are logged and
    /// rethrown.</remarks>
    /// <param name="incidents">The collection to add processed incidents to.</param>
    /// <param name="config">Configuration settings for processing the files.</param>
    /// <param name="noteIncludeInitialComment">Whether to include the initial statement comment in processing.</param>
    private void ProcessLocalDirectory(List<CADIncidentRecord> incidents, ConnectorConfig config, bool noteIncludeInitialComment)
    {
        try
        {
            // Unlike the share path, this needs no connection. The rethrow makes a local failure
            // abort the run in the same way.
            var localIncidents = this.ProcessDirectory(config, noteIncludeInitialComment);
            incidents.AddRange(localIncidents);
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Failed to process local directory {Directory}", config.Directory);
            throw;
        }
    }

    /// <summary>
    /// Processes files from the specified directory.
    /// </summary>
    private List<CADIncidentRecord> ProcessDirectory(ConnectorConfig config, bool noteIncludeInitialComment)
    {
        var incidents = new List<CADIncidentRecord>();
        // A missing directory is logged and treated as an empty run, not as an exception.
        if (!Directory.Exists(config.Directory))
        {
            Logger.Error("Directory not found: {Directory}", config.Directory);
            return incidents;
        }

        // Try to enumerate XML files safely
        try
        {
            // Searches subdirectories too. Files are sorted by file name only, in descending
            // order, so files from different folders interleave; "b.xml" is processed before
            // "a.xml".
            var xmlFiles = Directory
                .GetFiles(config.Directory, "*.xml", SearchOption.AllDirectories)
                .OrderByDescending(Path.GetFileName)
                .ToList();

            Logger.Debug("Found {fileCount} XML files to process", xmlFiles.Count);

            // Merge mode keeps every parsed snapshot, including files with no closed time.
            // Consolidation decides which records come out.
            if (config.MergeNotesFromOpenSnapshots)
            {
                var parsedSnapshots = new List<SouthernSoftwareParsedIncidentSnapshot>();
                foreach (var xmlFile in xmlFiles)
                {
                    var parsedOpenSnapshot = this.ProcessSingleXmlSnapshot(xmlFile, config, noteIncludeInitialComment);
                    if (parsedOpenSnapshot is not null)
                    {
                        parsedSnapshots.Add(parsedOpenSnapshot);
                    }
                }

                incidents.AddRange(SouthernSoftwareSnapshotConsolidator.Consolidate(parsedSnapshots));
                return incidents;
            }

            foreach (var xmlFile in xmlFiles)
            {
                // Outside merge mode each file becomes at most one record, and open incidents are
                // dropped.
                var incident = this.ProcessSingleXmlFile(xmlFile, config, noteIncludeInitialComment);

                if (incident != null)
                {
                    incidents.Add(incident);
                }
            }
        }
        catch (Exception ex)
        {
            // Written to the console rather than the logger, then rethrown to the caller's
            // handler.
            Console.WriteLine("Error accessing directory: " + ex.Message);
            throw;
        }

        return incidents;
    }

    /// <summary>
    /// Processes a single XML file and converts it to a CADIncidentRecord.
    /// </summary>
    private CADIncidentRecord? ProcessSingleXmlFile(string filePath, ConnectorConfig config, bool noteIncludeInitialComment)
    {
        // Returns null both for a file skipped while parsing and for an incident that is still
        // open.
        var parsedSnapshot = this.ParseXmlSnapshot(filePath, config, noteIncludeInitialComment);
        if (parsedSnapshot is null)
        {
            return null;
        }

        if (!parsedSnapshot.Incident.ClosedAt.HasValue)
        {
            // The skipped file never reaches the record list and is never deleted, so it is read
            // again on the next run.
            Logger.Verbose("Skipping incident {filePath} as it does not have a ClosedOn/ClosedWhen value (event still open)", filePath);
            return null;
        }

        return parsedSnapshot.Incident;
    }

    /// <summary>
    /// Unlike ProcessSingleXmlFile, this applies no closed-time filter, so open snapshots are
    /// returned as well.
    /// </summary>
    private SouthernSoftwareParsedIncidentSnapshot? ProcessSingleXmlSnapshot(string filePath, ConnectorConfig config, bool noteIncludeInitialComment)
    {
        return this.ParseXmlSnapshot(filePath, config, noteIncludeInitialComment);
    }

    /// <summary>
    /// Parses one export into a record and pairs it with its path and a snapshot timestamp. It
    /// returns null for unreadable files and for files filtered out by agency.
    /// </summary>
    private SouthernSoftwareParsedIncidentSnapshot? ParseXmlSnapshot(string filePath, ConnectorConfig config, bool noteIncludeInitialComment)
    {
        // A malformed or unreadable file is logged and skipped so the rest of the directory pass
        // continues.
        XDocument xmlDoc;
        try
        {
            xmlDoc = XDocument.Load(filePath);
        }
        catch (Exception ex) when (ex is System.Xml.XmlException or IOException)
        {
            // Only XML and I/O errors are skipped. Other exceptions, such as access denied,
            // propagate and abort the whole directory pass.
            Logger.Warning(ex, "Skipping unreadable XML file {filePath}", filePath);
            return null;
        }
        var root = xmlDoc.Root;

        if (root == null)
        {
            // Thrown rather than skipped, so this ends the whole directory pass.
            throw new InvalidOperationException("Invalid XML file structure");
        }

        var lawAgency = GetElementValue(root, "ELTL");
        var fireAgency = GetElementValue(root, "ELTF");
        var emsAgency = GetElementValue(root, "ELTE");

        string[] temp = [lawAgency, fireAgency, emsAgency];
        // Null agencies join as empty text. For example, law "PD", fire null and EMS "EMS1" give
        // "PD,,EMS1".
        var eventAgencyName = string.Join(",", temp.AsSpan());

        if (config.Agencies.Count != 0)
        {
            // Check if any of the configured agencies match Law, Fire, or EMS agencies
            var hasMatchingAgency = config.Agencies.Any(configAgency =>
                (lawAgency?.Contains(configAgency) ?? false) ||
                (fireAgency?.Contains(configAgency) ?? false) ||
                (emsAgency?.Contains(configAgency) ?? false));

            if (!hasMatchingAgency)
            {
                Logger.Debug("Skipping incident {filePath} as it does not belong to any of the configured agencies", filePath);
                return null;
            }
        }

        // ClosedWhen is used only when the ClosedOn element is absent. An empty ClosedOn element
        // yields an empty string, which parses to null, so the incident counts as open.
        var closedAt = GetElementValue(root, "ClosedOn") ?? GetElementValue(root, "ClosedWhen");
        var solverListValues = root.Element("OCAList")?.Elements("OCA").Select(e => e.Value).ToList();
        // OCA values are joined with blanks removed. For example, ["123", "", "456"] becomes "123,
        // 456". An all-blank list gives an empty string, which is stored as a null CaseNumber.
        var solverList = solverListValues is { Count: > 0 }
            ? string.Join(", ", solverListValues.Where(s => !string.IsNullOrWhiteSpace(s)))
            : null;

        // SysId and Number both come from CFSNumber, and CallTakerId and CallTakerName both come
        // from CreateBy. Latitude is read from YCoor and Longitude from XCoor.
        var incidentRecord = new CADIncidentRecord()
        {
            Metadata = filePath,
            SysId = GetElementValue(root, "CFSNumber"),
            Number = GetElementValue(root, "CFSNumber"),
            CaseNumber = string.IsNullOrWhiteSpace(solverList) ? null : solverList,
            IncidentType = GetElementValue(root, "CallType"),
            CallerNumber = GetElementValue(root, "CallerPhone"),
            CallerName = GetElementValue(root, "CallerName"),

            Agency = eventAgencyName,
            AgencyType = null, // No data from this connector

            IncidentDate = ParseDateTime(GetElementValue(root, "CreateWhen")),
            Disposition = GetElementValue(root, "Disposition"),
            Location = BuildLocation(root),
            StreetNumber = IsIntersectionRecord(root) ? null : NullIfBlank(GetElementValue(root, "IncStreetNum")),
            StreetName = BuildStreetName(root),
            City = NullIfBlank(GetElementValue(root, "IncCommunity")),
            State = NullIfBlank(GetElementValue(root, "State")),
            CrossStreet1 = NullIfBlank(GetElementValue(root, "CrossLow")),
            CrossStreet2 = NullIfBlank(GetElementValue(root, "CrossHigh")),
            LocationName = NullIfBlank(GetElementValue(root, "IncLandName")),
            Priority = GetElementValue(root, "AlarmLevel"),
            Latitude = GetElementValue(root, "YCoor"),
            Longitude = GetElementValue(root, "XCoor"),
            CallPosition = GetElementValue(root, "PositionID"),
            CallTakerId = GetElementValue(root, "CreateBy"),
            CallTakerName = GetElementValue(root, "CreateBy"),
            CallSource = GetElementValue(root, "HowReceived"),
            CallReceivedTime = ParseDateTime(GetElementValue(root, "CFSStartWhen")),
            CallPickupTime = null, // No data from this connector
            CallHangupTime = null, // No data from this connector
            ClosedAt = ParseDateTime(closedAt),
            AdditionalContext = GetElementValue(root, "MedDispatchLevel")
        };

        // Initial comment
        if (noteIncludeInitialComment)
        {
            // The call's Comment element becomes a note attributed to the call taker and stamped
            // with the incident's creation time.
            var commentElement = root.Element("Comment");
            if (commentElement is not null)
            {
                // Note and responder ids are new GUIDs on every parse, so re-reading the same file
                // produces different ids.
                incidentRecord.Notes.Add(new CADIncidentRecordNote()
                {
                    NoteId = Guid.NewGuid().ToString(),
                    IncidentId = incidentRecord.Number,
                    Note = commentElement.Value,
                    NoteBy = incidentRecord.CallTakerId,
                    NoteAt = incidentRecord.IncidentDate
                });
            }
        }

        // Notes
        var notes = root.Element("CFSNotes")?.Elements("CFSNote");
        if (notes is not null)
        {
            foreach (var note in notes)
            {
                incidentRecord.Notes.Add(new CADIncidentRecordNote()
                {
                    NoteId = Guid.NewGuid().ToString(),
                    IncidentId = incidentRecord.Number,
                    Note = GetElementValue(note, "NoteText"),
                    NoteBy = GetElementValue(note, "CreateBy"),
                    NoteAt = ParseDateTime(GetElementValue(note, "CreateWhen"))
                });
            }
        }

        // Units
        var firstUnitDispatchedAt = ParseDateTime(GetElementValue(root, "FirstUnitDispatchWhen"));
        // The first unit dispatch time is read once and used as the fallback for any unit with no
        // Dispatch time of its own.
        var unitEvents = root.Element("UnitCFSEvents")?.Elements("Unit");
        if (unitEvents is not null)
        {
            foreach (var unit in unitEvents)
            {
                var dispatch = unit.Element("Dispatch");
                var arrive = unit.Element("Arrive");
                var clear = unit.Element("Clear");

                // Only the first PersonnelID of each unit is kept. The dispatcher is always the
                // incident's CreateBy value, not a unit-level field.
                var responder = new CADIncidentResponder()
                {
                    ResponderId = Guid.NewGuid().ToString(),
                    IncidentId = incidentRecord.Number,

                    PersonnelId = unit.Element("PersonnelIDList")?.Element("PersonnelID")?.Value,
                    UnitName = GetElementValue(unit, "UnitID"),
                    DispatchedBy = GetElementValue(root, "CreateBy"),
                    DispatchedAt = ParseDateTime(dispatch?.Element("When")?.Value) ?? firstUnitDispatchedAt,
                    EnrouteAt = null, // No data from this connector
                    ArrivedAt = ParseDateTime(arrive?.Element("When")?.Value),
                    ClearedAt = ParseDateTime(clear?.Element("When")?.Value)
                };
                incidentRecord.Responders.Add(responder);
            }
        }

        // The snapshot timestamp prefers LastUpdateWhen, then the closed time, then the creation
        // time, and it may still be null.
        var latestSnapshotTimestamp = ParseDateTime(GetElementValue(root, "LastUpdateWhen")) ?? incidentRecord.ClosedAt ?? incidentRecord.IncidentDate;
        return new SouthernSoftwareParsedIncidentSnapshot(filePath, latestSnapshotTimestamp, incidentRecord);
    }

    /// <summary>
    /// Joins the number, street name, community and state with blanks left out. For example, "123",
    /// "Main St", null and "NC" give "123 Main St NC". The result is empty rather than null when
    /// every part is blank, and intersection records are not treated differently here.
    /// </summary>
    internal static string BuildLocation(XElement root)
    {
        string[] components =
        [
            GetElementValue(root, "IncStreetNum"),
            GetElementValue(root, "IncStreetName"),
            GetElementValue(root, "IncCommunity"),
            GetElementValue(root, "State"),
        ];

        return string.Join(" ", components.Where(c => !string.IsNullOrWhiteSpace(c)));
    }

    /// <summary>
    /// Intersection records use the raw IncIntersection text. Otherwise IncStreetName is used, or,
    /// when it is blank, the base, type and post-direction are joined, and the pre-direction is put
    /// in front. For example, "N", "Main", "St" gives "N Main St".
    /// </summary>
    internal static string? BuildStreetName(XElement root)
    {
        if (IsIntersectionRecord(root))
        {
            return GetElementValue(root, "IncIntersection");
        }

        var incStreetName = GetElementValue(root, "IncStreetName");
        if (string.IsNullOrWhiteSpace(incStreetName))
        {
            incStreetName = string.Join(" ",
            new[]
            {
                GetElementValue(root, "IncStreetBase"),
                GetElementValue(root, "IncStreetType"),
                GetElementValue(root, "IncPostDir"),
            }.Where(c => !string.IsNullOrWhiteSpace(c)));
        }

        var streetName = string.Join(" ",
        new[]
        {
            GetElementValue(root, "IncPreDir"),
            incStreetName,
        }.Where(c => !string.IsNullOrWhiteSpace(c)));

        return string.IsNullOrWhiteSpace(streetName) ? null : streetName;
    }

    /// <summary>
    /// Returns null only when the child element is absent; an empty element returns an empty
    /// string.
    /// </summary>
    private static string? GetElementValue(XElement element, string elementName)
    {
        return element.Element(elementName)?.Value;
    }

    internal static bool IsIntersectionRecord(XElement root)
    {
        // A whitespace-only IncIntersection does not count, so such records keep their street
        // number and street name.
        return !string.IsNullOrWhiteSpace(GetElementValue(root, "IncIntersection"));
    }

    internal static string? NullIfBlank(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? null : value;
    }

    /// <summary>
    /// Empty metadata yields no paths. Blank lines and surrounding whitespace are removed from each
    /// path.
    /// </summary>
    private static IEnumerable<string> GetMetadataFilePaths(CADIncidentRecord incident)
    {
        if (string.IsNullOrWhiteSpace(incident.Metadata))
        {
            return Array.Empty<string>();
        }

        return incident.Metadata
            .Split(['\r', '\n'], StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
    }

    private static DateTime? ParseDateTime(string? dateStr)
    {
        if (string.IsNullOrWhiteSpace(dateStr))
            return null;

        // Parses with the invariant culture. Text that does not parse becomes null instead of
        // throwing, so a bad date leaves the field empty without rejecting the file.
        if (DateTime.TryParse(dateStr, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsedDate))
        {
            return parsedDate;
        }
        return null;
    }

    /// <summary>
    /// Immutable settings built once by ValidateConfiguration and passed unchanged through every
    /// processing step.
    /// </summary>
    private record ConnectorConfig(string Directory, string Username, string Password, bool DeleteFiles, List<string> Agencies, bool MergeNotesFromOpenSnapshots);
}
