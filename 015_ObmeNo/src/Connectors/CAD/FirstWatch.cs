/*
 * Turns CAD incident XML files from a local folder or a network share into CADIncidentRecord
 * objects and uploads them as one batch. DoWork checks the settings with ValidateConfiguration,
 * then picks the share path (ProcessNetworkShare, which keeps a share connection open while
 * reading) or the local path. Both paths reach ProcessDirectory, which reads recently written
 * files through ProcessSingleXmlFile. After the upload, DoWork marks every record with the one
 * batch outcome and may delete the source files. It also records the latest ClosedAt for the next
 * run.
 */
using ObmeNo.Core.Jobs;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using ObmeNo.Core;
using System.Net;
using Serilog.Core;
using ObmeNo.Core.Utils;
using Quartz;
using Serilog;
using ObmeNo.Models.CAD;

namespace ObmeNo.Connectors.CAD
{
    /// <summary>
    /// Quartz will not run two instances of this job with the same job key at once, so two runs
    /// cannot read or delete the same files together.
    /// </summary>
    [DisallowConcurrentExecution]
    [Connector("1.0.0", "FIRSTWATCH")]
    [ConnectorVariable("directory", false, typeof(string), "UNC Share / Directory")]
    [ConnectorVariable("username", false, typeof(string), "Username")]
    [ConnectorVariable("password", true, typeof(string), "Password")]
    [ConnectorVariable("delete_files", true, typeof(bool), "Delete files after being processed")]
    [ConnectorVariable("agencies", false, typeof(string), "Agencies", Scope = VariableScope.Both)]
    public class FirstWatch : CADConnectorJob
    {
        /// <summary>
        /// All dependencies go straight to CADConnectorJob; this class adds no state of its own.
        /// </summary>
        public FirstWatch(
            IHttpClientFactory httpClientFactory,
            ILogger logger,
            AppConnectService appConnectService,
            Func<Models.Data.AppDBContext> dbContextFactory)
            : base(httpClientFactory, dbContextFactory, appConnectService, logger)
        {
        }

        /// <summary>
        /// Errors in reading are logged and swallowed by the outer catch, so the upload and result
        /// steps below still run with whatever records were collected. A failed configuration check
        /// returns empty results before any of that.
        /// </summary>
        public override async Task<ConnectorRunResults> DoWork(IJobExecutionContext context, Dictionary<string, object> lastRunData)
        {
            var connectorResults = new ConnectorRunResults();
            var incidentRecords = new List<CADIncidentRecord>();
            // Stays null when validation fails or throws, which is why the delete step uses a
            // null-conditional check.
            ConnectorConfig? connectorConfig = null;

            try
            {
                Logger.Information("Running FirstWatch connector");

                if (!ValidateConfiguration(context, out connectorConfig))
                {
                    return connectorResults;
                }

                Logger.Debug("Configuration validated successfully. Directory: {Directory}, DeleteFiles: {DeleteFiles}, Agencies: {Agencies}",
                    connectorConfig!.Directory, connectorConfig.DeleteFiles, string.Join(", ", connectorConfig.Agencies));

                // Handle network share vs local directory
                if (IsNetworkShare(connectorConfig.Directory))
                {
                    ProcessNetworkShare(incidentRecords, connectorConfig);
                }
                else
                {
                    ProcessLocalDirectory(incidentRecords, connectorConfig);
                }

                Logger.Information("Completed FirstWatch connector execution. Processed {Count} records successfully",
                    connectorResults.ProcessedRecords.Count);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Unexpected error during FirstWatch connector execution");
            }

            Logger.Information("Processing {queryTotal} incidents", incidentRecords.Count);

            // A single upload call decides the status of every record, so one failure marks the
            // whole batch Failed.
            bool success = false;

            if (incidentRecords.Count > 0)
            {
                success = await UploadCADIncidentRecords(incidentRecords);

                // Holds the greatest non-null ClosedAt in the batch. For example, ClosedAt values
                // of 10:00, null and 12:30 leave 12:30; if every ClosedAt is null it stays at
                // MinValue.
                var propertiesForLastClosedTimeQueried = DateTime.MinValue;

                foreach (var incidentRecord in incidentRecords)
                {
                    connectorResults.ProcessedRecords.Add(new ConnectorProcessedRecord
                    {
                        Id = incidentRecord.SysId,
                        ProcessedAt = DateTime.Now,
                        Status = success ? ConnectorProcessedRecord.RecordStatus.Success : ConnectorProcessedRecord.RecordStatus.Failed,
                    });

                    if (incidentRecord.ClosedAt is not null &&
                        incidentRecord.ClosedAt > propertiesForLastClosedTimeQueried)
                    {
                        propertiesForLastClosedTimeQueried = incidentRecord.ClosedAt.Value;
                    }
                }

                // Deletion runs only when the upload succeeded, so with delete_files on,
                // files from a failed upload are kept. Metadata holds each record's
                // source file path, set in ProcessSingleXmlFile.
                if (success && connectorConfig?.DeleteFiles == true)
                {
                    // The share connection made for reading was closed when reading ended, so a
                    // share is connected again for the deletes.
                    ConnectToSharedFolder? deleteConnection = null;
                    // A failed reconnect is only a warning; the deletes below are still tried and
                    // may then fail one by one.
                    try
                    {
                        if (IsNetworkShare(connectorConfig.Directory))
                        {
                            deleteConnection = new ConnectToSharedFolder(connectorConfig.Directory, new NetworkCredential(connectorConfig.Username, connectorConfig.Password));
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Warning(ex, "Could not connect to network share {Directory} to delete files", connectorConfig.Directory);
                    }

                    // Each delete has its own try, so one locked or missing file does not stop the
                    // rest. Records with no file path are skipped.
                    incidentRecords.ForEach(x =>
                    {
                        try
                        {
                            Logger.Verbose("Attempting to delete file {FileName}", x.Metadata);
                            
                            // Skip deletion if metadata is empty
                            if (!string.IsNullOrWhiteSpace(x.Metadata))
                            {
                                File.Delete(x.Metadata);
                                Logger.Verbose("Successfully deleted file at path: {}", x.Metadata);
                            }
                        }
                        catch (Exception)
                        {
                            Logger.Warning("Could not delete {fileName}", x.Metadata);
                        }
                    });

                    // Closed only after every delete has been tried.
                    deleteConnection?.Dispose();
                }

                // The new high-water mark is saved only after a successful upload that saw at
                // least one ClosedAt. Otherwise the previous run's value is carried forward. When
                // no records were read at all, this whole block is skipped and Data gets no entry
                // for the key.
                if (success && propertiesForLastClosedTimeQueried != DateTime.MinValue)
                {
                    connectorResults.Data[LastClosedTimeQueried] = propertiesForLastClosedTimeQueried;

                }
                else if (lastRunData.ContainsKey(LastClosedTimeQueried))
                {
                    connectorResults.Data[LastClosedTimeQueried] = lastRunData[LastClosedTimeQueried];
                }
            }

            return connectorResults;
        }

        /// <summary>
        /// The check is for one leading backslash. A UNC path such as \\server\share counts as a
        /// share; a drive path such as C:\data does not.
        /// </summary>
        private static bool IsNetworkShare(string path) => path.StartsWith("\\");

        /// <summary>
        /// Returns false, with config set to null, when directory is missing or when a share has no
        /// username or password. Optional values fall back to defaults: no deletion, no agency
        /// filter, and empty credentials for local folders.
        /// </summary>
        private bool ValidateConfiguration(IJobExecutionContext context, out ConnectorConfig? config)
        {
            Logger.Debug("Validating connector configuration");

            if (!QuartzUtils.CheckParams(Logger, context, new[] { "directory" }))
            {
                config = null;
                Logger.Error("Required parameter 'directory' is missing");
                return false;
            }

            var directory = context.MergedJobDataMap.GetString("directory")!;
            context.MergedJobDataMap.TryGetString("username", out var username);
            context.MergedJobDataMap.TryGetString("password", out var password);

            var deleteFiles = false;

            // An absent or empty delete_files leaves deletion off; any other text is passed to
            // Utils.ConvertToBool.
            context.MergedJobDataMap.TryGetString("delete_files", out var deleteFilesStr);
            if (!string.IsNullOrEmpty(deleteFilesStr))
            {
                deleteFiles = Utils.ConvertToBool(deleteFilesStr);
            }

            context.MergedJobDataMap.TryGetString("agencies", out var agenciesStr);
            agenciesStr ??= string.Empty;

            // Blank entries are dropped before trimming. For example, " Fire, ,EMS" becomes
            // ["Fire", "EMS"]. An empty list later means every agency passes.
            var agencies = agenciesStr.Split(",")
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(x => x.Trim())
                .ToList();

            // Validate network share credentials
            if (IsNetworkShare(directory))
            {
                // Credentials are required only for shares; local folders are read with the
                // process's own identity.
                if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
                {
                    Logger.Error("Credentials must be set for network share: {Directory}", directory);
                    config = null;
                    return false;
                }
            }

            config = new ConnectorConfig(directory, username ?? string.Empty, password ?? string.Empty, deleteFiles, agencies);
            return true;
        }

        /// <summary>
        /// The share connection lives only for this try block. It is disposed once ProcessDirectory
        /// has returned, which is why DoWork has to reconnect to delete files.
        /// </summary>
        private void ProcessNetworkShare(List<CADIncidentRecord> incidents, ConnectorConfig config)
        {
            try
            {
                var networkCredentials = new NetworkCredential(config.Username, config.Password);

                Logger.Debug("Connecting to network share {Directory} as {Username}",
                    config.Directory, config.Username);

                using var connectToSharedFolder = new ConnectToSharedFolder(config.Directory, networkCredentials);

                Logger.Verbose("Successfully connected to network share {Directory}", config.Directory);

                // Incidents are added only after the whole directory has been read. If
                // ProcessDirectory throws, nothing from this share is added.
                var networkIncidents = ProcessDirectory(config);
                incidents.AddRange(networkIncidents);
            }
            catch (UnauthorizedAccessException ex)
            {
                Logger.Error(ex, "Access denied to network share {Directory}", config.Directory);
                throw;
            }
            catch (Exception ex)
            {
                // Both catches rethrow, so DoWork's outer catch sees the failure and the run goes
                // on with no records.
                Logger.Error(ex, "Failed to connect to network share {Directory}", config.Directory);
                throw;
            }
        }

        /// <summary>
        /// Same as the share path but with no connection step; the rethrow leaves the list
        /// unchanged.
        /// </summary>
        private void ProcessLocalDirectory(List<CADIncidentRecord> incidents, ConnectorConfig config)
        {
            try
            {
                var localIncidents = ProcessDirectory(config);
                incidents.AddRange(localIncidents);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to process local directory {Directory}", config.Directory);
                throw;
            }
        }

        /// <summary>
        /// A missing directory is logged and gives an empty list rather than an exception. Errors
        /// while listing files are rethrown to the caller.
        /// </summary>
        private List<CADIncidentRecord> ProcessDirectory(ConnectorConfig config)
        {
            var incidentRecords = new List<CADIncidentRecord>();

            if (!Directory.Exists(config.Directory))
            {
                Logger.Error("Directory not found: {Directory}", config.Directory);
                return incidentRecords;
            }

            try
            {
                // Filter files by last modified time (2 hours)
                var cutoffTime = DateTime.Now.AddHours(-2);

                // The search includes subfolders. Files are sorted by file name alone, in
                // descending order, so files with the same name in different subfolders sort next
                // to each other.
                var xmlFiles = Directory.GetFiles(config.Directory, "*.xml", SearchOption.AllDirectories)
                    .Where(file => File.GetLastWriteTime(file) >= cutoffTime)
                    .OrderByDescending(Path.GetFileName)
                    .ToList();

                Logger.Debug("Found {fileCount} XML files to process", xmlFiles.Count);

                // Process each XML file
                foreach (var filePath in xmlFiles)
                {
                    // A null result means the file was filtered out or could not be parsed; that
                    // file is skipped and the loop goes on.
                    var incidentRecord = ProcessSingleXmlFile(filePath, config);
                    if (incidentRecord != null)
                    {
                        incidentRecords.Add(incidentRecord);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error accessing directory: {ex.Message}");
                throw;
            }

            return incidentRecords;
        }

        /// <summary>
        /// Returns null for files whose agency fails the filter and for any load or parse error,
        /// which is logged here. That keeps one bad file from stopping the directory loop. Metadata
        /// holds the file path so DoWork can delete the file later.
        /// </summary>
        private CADIncidentRecord? ProcessSingleXmlFile(string filePath, ConnectorConfig config)
        {
            try
            {
                var doc = XDocument.Load(filePath);
                var root = doc.Root;
                if (root == null)
                {
                    // A document without a root element is sent to the catch below and becomes a
                    // null result.
                    throw new InvalidOperationException("Invalid XML file structure");
                }

                // Check if this file should be filtered out
                var agency = GetElementValue(root, "Agency");
                // The agency filter is checked before the record is built, so skipped files cost
                // only the load and two lookups.
                var agencyType = GetAgencyTypeValue(root);
                if (!MatchesAgencyFilter(agency, agencyType, config.Agencies))
                {
                    Logger.Debug("Skipping incident {filePath} because Agency {Agency} and AgencyType {AgencyType} do not match configured filters {Agencies}",
                        filePath, agency, agencyType, string.Join(", ", config.Agencies));
                    return null;
                }

                // Create new incident record
                var incident = new CADIncidentRecord
                {
                    // Primary Identifiers
                    SysId = GetElementValue(root, "SysId"),
                    Number = GetElementValue(root, "Number"),

                    // Categorization
                    IncidentType = GetElementValue(root, "IncidentType"),

                    // Caller Information
                    CallerNumber = GetElementValue(root, "CallerNumber"),
                    CallerName = GetElementValue(root, "CallerName"),

                    // Agency Information
                    Agency = agency,
                    AgencyType = agencyType,

                    // Temporal
                    IncidentDate = ParseDateTime(GetElementValue(root, "IncidentDate")),

                    // Call Status
                    Disposition = GetElementValue(root, "Disposition"),

                    // Location
                    Location = GetElementValue(root, "Location"),

                    // Priority
                    Priority = GetElementValue(root, "Priority"),


                    // Additional service-specific fields
                    Latitude = GetElementValue(root, "Latitude"),
                    Longitude = GetElementValue(root, "Longitude"),
                    CallPosition = GetElementValue(root, "CallPosition"),
                    CallTakerId = GetElementValue(root, "CallTakerId"),
                    CallTakerName = GetElementValue(root, "CallTakerName"),
                    CallReceivedTime = ParseDateTime(GetElementValue(root, "CallReceivedTime")),
                    CallPickupTime = ParseDateTime(GetElementValue(root, "CallPickupTime")),
                    CallHangupTime = ParseDateTime(GetElementValue(root, "CallHangupTime")),
                    ClosedAt = ParseDateTime(GetElementValue(root, "ClosedAt")),

                    Metadata = filePath
                };

                // Parse notes
                var notesElement = root.Element("Notes");
                if (notesElement != null)
                {
                    // Only direct children with this exact element name are read. A missing NoteID
                    // gets a fresh GUID, so that note's id changes on every run. Each note is tied
                    // to the incident's Number, not its SysId.
                    foreach (var noteElement in notesElement.Elements("CADIncidentRecordNote")) // Keep original element name from XML
                    {
                        var note = new CADIncidentRecordNote
                        {
                            NoteId = GetElementValue(noteElement, "NoteID") ?? Guid.NewGuid().ToString(),
                            IncidentId = incident.Number,
                            Note = GetElementValue(noteElement, "Note"),
                            NoteBy = GetElementValue(noteElement, "NoteBy"),
                            NoteAt = ParseDateTime(GetElementValue(noteElement, "NoteAt"))
                        };
                        incident.Notes.Add(note);
                    }
                }

                // Parse responders
                var respondersElement = root.Element("Responders");
                if (respondersElement != null)
                {
                    // Responder ids are always new GUIDs. The same file read twice therefore gives
                    // responders with different ids.
                    foreach (var responderElement in respondersElement.Elements("CADIncidentResponder")) // Keep original element name
                    {
                        var responder = new CADIncidentResponder
                        {
                            ResponderId = Guid.NewGuid().ToString(),
                            IncidentId = incident.Number,
                            PersonnelId = GetElementValue(responderElement, "PersonnelId"),
                            UnitName = GetElementValue(responderElement, "UnitName"),
                            DispatchedBy = GetElementValue(responderElement, "DispatchedBy"),
                            DispatchedAt = ParseDateTime(GetElementValue(responderElement, "DispatchedAt")),
                            EnrouteAt = ParseDateTime(GetElementValue(responderElement, "EnrouteAt")),
                            ArrivedAt = ParseDateTime(GetElementValue(responderElement, "ArrivedAt")),
                            ClearedAt = ParseDateTime(GetElementValue(responderElement, "ClearedAt"))
                        };
                        incident.Responders.Add(responder);
                    }
                }

                return incident;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error processing XML file: {filePath}", filePath);
                return null;
            }
        }

        /// <summary>
        /// Looks only at a direct child with this unqualified name. XElement.Value joins the text
        /// of all descendants. Non-blank values are returned untrimmed.
        /// </summary>
        private static string? GetElementValue(XElement element, string elementName)
        {
            var value = element.Element(elementName)?.Value;
            // Blank values and the literal text "&#x20;" are both treated as absent and returned
            // as null, so callers never see whitespace-only strings.
            return string.IsNullOrWhiteSpace(value) || value == "&#x20;" ? null : value;
        }

        /// <summary>
        /// The first spelling with a non-blank value wins, in the order shown.
        /// </summary>
        private static string? GetAgencyTypeValue(XElement element)
        {
            return GetElementValue(element, "AgencyType")
                ?? GetElementValue(element, "Agency_type")
                ?? GetElementValue(element, "agency_type");
        }

        /// <summary>
        /// The agency text matches by case-insensitive substring, while the agency type must equal
        /// the filter ignoring case. With filter "fire", the agency "Metro Fire Dept" matches, and
        /// so does the type "FIRE", but the type "Fire Rescue" does not match by type. If both
        /// values are blank, the record fails any non-empty filter.
        /// </summary>
        private static bool MatchesAgencyFilter(string? agency, string? agencyType, List<string> configuredFilters)
        {
            if (!configuredFilters.Any())
            {
                return true;
            }

            return configuredFilters.Any(configuredFilter =>
                (!string.IsNullOrWhiteSpace(agency) && agency.Contains(configuredFilter, StringComparison.OrdinalIgnoreCase)) ||
                (!string.IsNullOrWhiteSpace(agencyType) && agencyType.Equals(configuredFilter, StringComparison.OrdinalIgnoreCase)));
        }


        /// <summary>
        /// Uses invariant-culture parsing with no style flags, so a time with no offset gives Kind
        /// Unspecified. Text that does not parse, such as "n/a", gives null instead of an
        /// exception, so one bad time never drops a whole file.
        /// </summary>
        private static DateTime? ParseDateTime(string? dateStr)
        {
            if (string.IsNullOrWhiteSpace(dateStr))
            {
                return null;
            }

            return DateTime.TryParse(dateStr, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var result) ? result : null;
        }

        /// <summary>
        /// Built only by ValidateConfiguration. Username and Password are never null here, though
        /// they may be empty for local folders.
        /// </summary>
        private record ConnectorConfig(
           string Directory,
           string Username,
           string Password,
           bool DeleteFiles,
           List<string> Agencies);
    }
}
