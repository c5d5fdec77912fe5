/*
 * Imports CAD incident XML files from a local folder or a network share, turns the files for
 * closed calls into incident records, uploads them, and can delete the source files afterwards.
 * DoWork turns the job data into a config record, and for a share with explicit credentials it
 * holds a share connection while ProcessDirectory reads every recent XML file twice. The first
 * pass collects call id, creation time, incident type and location per file; the second builds
 * full records for closed calls only. The first-pass results supply each record's earliest known
 * incident type and location, and later decide which files belong to an uploaded call. After the
 * upload, every record gets one batch-wide status, and the latest closing time is kept for the
 * next run.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Text;
using System.Xml.Linq;
using ObmeNo.Core;
using ObmeNo.Core.Jobs;
using ObmeNo.Core.Utils;
using ObmeNo.Models.CAD;
using ObmeNo.Models.Data;
using Microsoft.EntityFrameworkCore;
using Polly;
using Quartz;
using Serilog;

namespace ObmeNo.Connectors.CAD
{
    /// <summary>
    /// Job settings read by ValidateConfiguration; hours_back, the call-closed choices, the
    /// incident-type sources and initial_location are also marked with a scope of both. Boolean
    /// settings arrive as strings and are converted there.
    /// </summary>
    [ConnectorVariable("directory", false, typeof(string), "UNC Share / Directory*")]
    [ConnectorVariable("use_integrated_security", false, typeof(bool), "Use Integrated Security")]
    [ConnectorVariable("username", false, typeof(string), "Username")]
    [ConnectorVariable("password", true, typeof(string), "Password")]
    [ConnectorVariable("delete_files", true, typeof(bool), "Delete files after being processed")]
    [ConnectorVariable("hours_back", false, typeof(string), "Hours back to look for files (default: 2)", Scope = VariableScope.Both)]
    [ConnectorVariable("callclosed.disposition", false, typeof(bool), "Use disposition as call closed filter", Scope = VariableScope.Both)]
    [ConnectorVariable("callclosed.closedtime", false, typeof(bool), "Use closed time as call closed filter (overridden by above)", Scope = VariableScope.Both)]
    [ConnectorVariable("incident_type.fire", false, typeof(bool), "Pull call type from \"Fire\" context, if available", Scope = VariableScope.Both)]
    [ConnectorVariable("incident_type.agency_calltype", false, typeof(bool), "Use first agency context's call type as incident type, if available", Scope = VariableScope.Both)]
    [ConnectorVariable("initial_location", false, typeof(bool), "Include initial location, if any, in notes", Scope = VariableScope.Both)]
    [DisallowConcurrentExecution]
    [Connector("1.0.1", "TYLER_NEW_WORLD_CLOUD")]
    public class TylerNewWorldCloud : CADConnectorJob
    {
        public TylerNewWorldCloud(IHttpClientFactory httpClientFactory, ILogger logger, AppConnectService appConnectService, Func<AppDBContext> dbContextFactory)
            : base(httpClientFactory, dbContextFactory, appConnectService, logger)
        {
        }

        /// <summary>
        /// Chooses which value in a call's XML marks the call as closed; ProcessSingleXmlFile skips
        /// any file whose call fails the chosen test.
        /// </summary>
        private enum ClosedCallFilterKind
        {
            /// <summary>
            /// Default: the root ClosedFlag element must parse as a true boolean.
            /// </summary>
            ClosedFlag,
            /// <summary>
            /// The root CloseDateTime element must be present and not blank; its value is not
            /// parsed for this test.
            /// </summary>
            ClosedTime,
            /// <summary>
            /// The Dispositions list must hold a CallDisposition whose Description is "Call
            /// Completed", compared case-insensitively.
            /// </summary>
            Disposition
        }

        /// <summary>
        /// Built only by ValidateConfiguration after all checks pass, so HoursBack is always at
        /// least 1, and on a share without integrated security both Username and Password are
        /// non-empty.
        /// </summary>
        private record ConnectorConfig(
            string Directory,
            bool UseIntegratedSecurity,
            string? Username,
            string? Password,
            bool DeleteFiles,
            int HoursBack,
            ClosedCallFilterKind ClosedCallFilter,
            bool PullIncidentTypeFromFire,
            bool PullIncidentTypeFromAgencyCallType,
            bool IncludeInitialLocation);

        /// <summary>
        /// One entry per file that loaded in the first pass, whether or not its call is closed.
        /// Entries are grouped by CallId to find a call's earliest values and every file belonging
        /// to it.
        /// </summary>
        private record ParsedXmlInfo(
            string? CallId,
            string FilePath,
            string? IncidentType,
            DateTime? CreateDateTime,
            string? Location);

        /// <summary>
        /// Incident type and location taken from the earliest file of a call, as chosen by
        /// GetInitialValues.
        /// </summary>
        private class InitialValues
        {
            public string? IncidentType;
            public string? Location;
        }

        /// <summary>
        /// Runs once per trigger: validate settings, read the directory, upload the closed calls as
        /// one batch, mark each record, optionally delete its files, and record the latest closing
        /// time. A failure while reading is logged and leaves the record list empty, so nothing is
        /// uploaded.
        /// </summary>
        public override async Task<ConnectorRunResults> DoWork(IJobExecutionContext context, Dictionary<string, object> lastRunData)
        {
            ConnectorRunResults connectorResults = new();
            var incidentRecords = new List<CADIncidentRecord>();
            var allParsedXmls = new List<ParsedXmlInfo>();
            // Stays null when validation fails or throws, which is why later code reads it with
            // null-conditional access.
            ConnectorConfig? connectorConfig = null;

            try
            {
                Logger?.Information("Running Tyler New World Cloud CAD connector");

                // Validate configuration
                if (!ValidateConfiguration(context, out connectorConfig))
                {
                    // An invalid configuration ends the run with empty results, so no files are
                    // read or deleted.
                    return connectorResults;
                }

                Logger?.Debug("Configuration validated successfully. Directory: {Directory}, DeleteFiles: {DeleteFiles}, UseIntegratedSecurity: {UseIntegratedSecurity}, HoursBack: {HoursBack}, PullIncidentTypeFromFire: {PullIncidentTypeFromFire}, PullIncidentTypeFromAgencyCallType: {PullIncidentTypeFromAgencyCallType}",
                    connectorConfig.Directory, connectorConfig.DeleteFiles, connectorConfig.UseIntegratedSecurity, connectorConfig.HoursBack, connectorConfig.PullIncidentTypeFromFire, connectorConfig.PullIncidentTypeFromAgencyCallType);

                // Determine if this is a network share or local directory
                if (IsNetworkShare(connectorConfig.Directory))
                {
                    // Shares are read under a connection that ProcessNetworkShare opens and closes
                    // itself when explicit credentials are used.
                    ProcessNetworkShare(incidentRecords, allParsedXmls, connectorConfig);
                }
                else
                {
                    ProcessLocalDirectory(incidentRecords, allParsedXmls, connectorConfig);
                }


                Logger?.Information("Completed Tyler New World Cloud connector execution. Processed {Count} records successfully", connectorResults.ProcessedRecords.Count);
            }
            catch (Exception ex)
            {
                // Only catch unexpected errors that weren't handled by specific methods
                Logger?.Error(ex, "Unexpected error during Tyler New World Cloud connector execution");
            }

            // From here on the code runs even after an exception above, using whatever records
            // were collected.
            Logger?.Information("Processing {queryTotal} incidents", incidentRecords.Count);

            // With no records, neither processed records nor the last closing time are written to
            // the results.
            if (incidentRecords.Count > 0)
            {
                // Upload records within a transaction and get success status from the method return value
                bool uploadSuccess = await UploadCADIncidentRecords(incidentRecords);

                // Check if we should delete files based on configuration
                bool deleteFiles = connectorConfig?.DeleteFiles ?? false;

                // Track the maximum ClosedAt value from processed incidents
                DateTime maxClosedAt = DateTime.MinValue;
                // Call ids of records from a successful upload; blank SysIds are left out because
                // they cannot be matched to files.
                var successfulCallIds = new List<string>();
                foreach (var record in incidentRecords)
                {
                    // The upload reports one result for the whole batch, so every record is marked
                    // SENT, or every record FAILED, together.
                    var status = uploadSuccess
                        ? ConnectorProcessedRecord.RecordStatus.SENT
                        : ConnectorProcessedRecord.RecordStatus.FAILED;

                    connectorResults.ProcessedRecords.Add(new ConnectorProcessedRecord
                    {
                        Id = record.SysId,
                        ProcessedAt = DateTime.Now,
                        Status = status
                    });

                    if (uploadSuccess && !string.IsNullOrWhiteSpace(record.SysId))
                    {
                        successfulCallIds.Add(record.SysId);
                    }

                    // Track the maximum ClosedAt value
                    if (record.ClosedAt != null)
                    {
                        // Every record reaching this point has a ClosedAt, because
                        // ProcessSingleXmlFile drops calls without one. Example: records closed at
                        // 09:40 and 10:05 leave 10:05 here.
                        if (record.ClosedAt > maxClosedAt)
                        {
                            maxClosedAt = record.ClosedAt!.Value;
                        }
                    }
                }

                // Files are deleted only for calls in a successful upload; a failed upload leaves
                // every file in place so the next run can read it again.
                if (deleteFiles && successfulCallIds.Any())
                {
                    // The share connection made for reading was closed when reading ended, so a
                    // share with explicit credentials is connected again for the deletes.
                    ConnectToSharedFolder? deleteConnection = null;
                    try
                    {
                        // Integrated security and local folders need no extra connection; the
                        // process's own identity is used for the deletes.
                        if (IsNetworkShare(connectorConfig!.Directory) && !connectorConfig.UseIntegratedSecurity)
                        {
                            deleteConnection = new ConnectToSharedFolder(connectorConfig.Directory, new NetworkCredential(connectorConfig.Username, connectorConfig.Password));
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failed reconnect is only logged; the deletes below are still tried and
                        // will log their own failures.
                        Logger?.Warning(ex, "Could not connect to network share {Directory} to delete files", connectorConfig!.Directory);
                    }

                    // Get all files associated with successfully processed calls
                    var filesToDelete = successfulCallIds
                        .SelectMany(callId => GetAllFilesForCall(callId, allParsedXmls))
                        .Distinct()
                        .ToList();

                    // Delete all files associated with successfully processed calls
                    foreach (var file in filesToDelete)
                    {
                        // Each delete is tried on its own, so one locked or missing file does not
                        // stop the rest.
                        try
                        {
                            Logger?.Verbose("Attempting to delete file {FileName}", file);
                            System.IO.File.Delete(file);
                            Logger?.Verbose("Successfully deleted file at path: {FilePath}", file);
                        }
                        catch (Exception ex)
                        {
                            Logger?.Warning(ex, "Could not delete {fileName}", file);
                        }
                    }
                    // The count is of files attempted, including any whose delete failed and was
                    // only logged.
                    Logger?.Information("Deleted {Count} files after successful upload", filesToDelete.Count);
                    // Closes the reconnection made for deleting, if one was opened.
                    deleteConnection?.Dispose();
                }
                else if (deleteFiles && !uploadSuccess)
                {
                    Logger?.Warning("Upload failed - preserving {Count} source files for retry", incidentRecords.Count);
                }

                // Store the maximum ClosedAt value in connectorResults.Data for the next run
                if (uploadSuccess && maxClosedAt != DateTime.MinValue)
                {
                    // Only a successful upload moves the stored closing time forward. Example: a
                    // failed upload keeps the previous run's value, if any, so that value is not
                    // replaced by times from calls that were never sent.
                    connectorResults.Data[LastClosedTimeQueried] = maxClosedAt;
                }
                else if (lastRunData.ContainsKey(LastClosedTimeQueried))
                {
                    // If no new ClosedAt value, preserve the existing one
                    connectorResults.Data[LastClosedTimeQueried] = lastRunData[LastClosedTimeQueried];
                }
            }

            return connectorResults;
        }

        /// <summary>
        /// Any path whose first character is a backslash counts as a share, so both
        /// "\\server\share" and a rooted "\folder" take the share branch; "C:\data" does not.
        /// </summary>
        private static bool IsNetworkShare(string path)
        {
            // Check if this is a network path (starts with a backslash)
            return path.StartsWith("\\");
        }

        /// <summary>
        /// Reads each setting from the merged job data map, applies defaults, and checks share
        /// credentials. It returns false with a null config when "directory" is missing, or when a
        /// share without integrated security lacks a username or password.
        /// </summary>
        private bool ValidateConfiguration(IJobExecutionContext context, out ConnectorConfig? config)
        {
            Logger?.Debug("Validating connector configuration");

            // Check required parameters using QuartzUtils
            if (!QuartzUtils.CheckParams(Logger!, context, "directory"))
            {
                config = null;
                Logger?.Error("Required parameter 'directory' is missing");
                return false;
            }

            // Access parameters from the merged job data map
            string directory = context.MergedJobDataMap.GetString("directory")!;
            // Missing use_integrated_security means explicit credentials are expected for a share.
            bool useIntegratedSecurity = false;
            if (context.MergedJobDataMap.TryGetString("use_integrated_security", out string? integratedSecurityParam))
            {
                useIntegratedSecurity = Utils.ConvertToBool(integratedSecurityParam);
            }
            // Username and password stay null when absent; they are only required for a share
            // without integrated security.
            context.MergedJobDataMap.TryGetString("username", out string? username);
            context.MergedJobDataMap.TryGetString("password", out string? password);

            // Deleting is off unless delete_files is present and converts to true.
            bool deleteFiles = false;
            context.MergedJobDataMap.TryGetString("delete_files", out string? deleteFilesParam);
            if (!string.IsNullOrEmpty(deleteFilesParam))
            {
                deleteFiles = Utils.ConvertToBool(deleteFilesParam);
            }

            // Example: "6" gives 6 hours; "0", "-3" or "abc" log a warning and keep 2; an absent
            // or empty value keeps 2 silently.
            int hoursBack = 2; // default value
            context.MergedJobDataMap.TryGetString("hours_back", out string? hoursBackParam);
            if (!string.IsNullOrEmpty(hoursBackParam))
            {
                if (int.TryParse(hoursBackParam, out int parsedHoursBack) && parsedHoursBack > 0)
                {
                    hoursBack = parsedHoursBack;
                }
                else
                {
                    Logger?.Warning("Invalid hours_back value '{hoursBackParam}', using default of 2 hours", hoursBackParam);
                }
            }

            // When both call-closed settings are true, the disposition test wins, as the settings'
            // labels say.
            var closedCallFilter = ClosedCallFilterKind.ClosedFlag;
            if (QuartzUtils.IsConnectorParameterTrue(context, "callclosed.disposition"))
            {
                closedCallFilter = ClosedCallFilterKind.Disposition;
            }
            else if (QuartzUtils.IsConnectorParameterTrue(context, "callclosed.closedtime"))
            {
                closedCallFilter = ClosedCallFilterKind.ClosedTime;
            }

            // Validate network share specific requirements
            if (IsNetworkShare(directory) && !useIntegratedSecurity)
            {
                // Only this combination needs credentials; a local folder, or a share read with
                // the process identity, does not.
                if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
                {
                    Logger?.Error("For network share {Directory}, either enable integrated security or provide both username and password", directory);
                    config = null;
                    return false;
                }
            }
            // The three incident-type and location flags are read directly here and have no
            // default beyond false.
            config = new ConnectorConfig(
                directory,
                useIntegratedSecurity,
                username,
                password,
                deleteFiles,
                hoursBack,
                closedCallFilter,
                QuartzUtils.IsConnectorParameterTrue(context, "incident_type.fire"),
                QuartzUtils.IsConnectorParameterTrue(context, "incident_type.agency_calltype"),
                QuartzUtils.IsConnectorParameterTrue(context, "initial_location")
            );
            Logger?.Information("Using {AuthType} for network share access",
                useIntegratedSecurity ? "integrated security (gMSA)" : "explicit credentials");
            return true;
        }

        /// <summary>
        /// Reads a share either as the process identity or while a connection with the configured
        /// credentials is open. Results are added to the caller's lists only after the whole
        /// directory was read, and any failure is logged and rethrown to DoWork.
        /// </summary>
        private void ProcessNetworkShare(List<CADIncidentRecord> incidents, List<ParsedXmlInfo> allParsedXmls, ConnectorConfig config)
        {
            try
            {
                if (config.UseIntegratedSecurity)
                {
                    // Use gMSA for background service authentication
                    Logger?.Debug("Connecting to network share {Directory} using integrated security (gMSA)", config.Directory);

                    // For gMSA, we don't need explicit credentials
                    var (shareFiles, shareXmlInfos) = ProcessDirectory(config);
                    incidents.AddRange(shareFiles);
                    allParsedXmls.AddRange(shareXmlInfos);
                }
                else
                {
                    // Use explicit credentials
                    var credentials = new NetworkCredential(config.Username, config.Password);
                    Logger?.Debug("Connecting to network share {Directory} as {Username}", config.Directory, config.Username);

                    // The connection is disposed when reading ends, before any deletes, which is
                    // why DoWork reconnects for deleting.
                    using (var connectToShar = new ConnectToSharedFolder(config.Directory, credentials))
                    {
                        Logger?.Verbose("Successfully connected to network share {Directory}", config.Directory);

                        // Process the directory while connected
                        var (shareFiles, shareXmlInfos) = ProcessDirectory(config);
                        incidents.AddRange(shareFiles);
                        allParsedXmls.AddRange(shareXmlInfos);
                    }
                }
            }
            catch (UnauthorizedAccessException ex)
            {
                var authMethod = config.UseIntegratedSecurity ? "integrated security (gMSA)" : "explicit credentials";
                Logger?.Error(ex, "Access denied to network share {Directory} using {AuthMethod}",
                    config.Directory, authMethod);
                // Rethrowing lets DoWork's catch end the reading part of the run with no records.
                throw;
            }
            catch (Exception ex)
            {
                Logger?.Error(ex, "Failed to connect to network share {Directory}", config.Directory);
                throw;
            }
        }

        /// <summary>
        /// Same as the share path without any connection; errors are logged and rethrown to DoWork.
        /// </summary>
        private void ProcessLocalDirectory(List<CADIncidentRecord> incidents, List<ParsedXmlInfo> allParsedXmls, ConnectorConfig config)
        {
            try
            {
                // Process local directory without authentication
                var (localFiles, localXmlInfos) = ProcessDirectory(config);
                incidents.AddRange(localFiles);
                allParsedXmls.AddRange(localXmlInfos);
            }
            catch (Exception ex)
            {
                Logger?.Error(ex, "Failed to process local directory {Directory}", config.Directory);
                throw;
            }
        }

        /// <summary>
        /// Lists the directory's recent top-level XML files, parses them all once for per-file
        /// summaries, then builds records for closed calls and adds each record's earliest type and
        /// optional location note. A missing directory yields two empty lists instead of an error.
        /// </summary>
        private (List<CADIncidentRecord>, List<ParsedXmlInfo>) ProcessDirectory(ConnectorConfig config)
        {
            var incidents = new List<CADIncidentRecord>();
            var parsedXmls = new List<ParsedXmlInfo>();

            // Verify directory exists
            if (!Directory.Exists(config.Directory))
            {
                // A missing or unreachable directory is logged only, so the run ends with no
                // records rather than an exception.
                Logger?.Error("Directory not found: {Directory}", config.Directory);
                return (incidents, parsedXmls);
            }

            // The cutoff uses local time against each file's last write time. Example: with
            // HoursBack 2 at 14:00, a file written at 12:00 is read and one written at 11:59 is
            // not. Files are then ordered by name, descending, which also decides ties in
            // GetInitialValues.
            try
            {
                // Calculate cutoff time based on hoursBack parameter
                DateTime cutoffTime = DateTime.Now.AddHours(-config.HoursBack);

                // Get files that are less than the configured hours old, filtering by last write time
                var files = Directory.GetFiles(config.Directory, "*.xml", SearchOption.TopDirectoryOnly)
                                 .Where(file => File.GetLastWriteTime(file) >= cutoffTime)
                                 .OrderByDescending(file => Path.GetFileName(file))
                                 .ToList();

                Logger?.Debug("Found {fileCount} XML files to process", files.Count);

                // First pass: parse all XMLs to extract initial values
                foreach (var filePath in files)
                {
                    // The first pass must finish before the second, because every record looks up
                    // values from all files of its call, including files later in the list.
                    var parsed = ExtractParsedXmlInfo(filePath, config.PullIncidentTypeFromFire, config.PullIncidentTypeFromAgencyCallType);
                    if (parsed != null) parsedXmls.Add(parsed);
                }

                // Second pass: process records using initial values if needed
                foreach (var filePath in files)
                {
                    // Files that fail to load, fail the closed test or lack a closing time return
                    // null and are left out.
                    var incidentRecord = ProcessSingleXmlFile(filePath, config.ClosedCallFilter, config.PullIncidentTypeFromFire, config.PullIncidentTypeFromAgencyCallType);
                    if (incidentRecord != null)
                    {
                        // Get initial values for this incident
                        var initialValues = GetInitialValues(incidentRecord.SysId, parsedXmls);

                        // Store initial incident type in the record
                        incidentRecord.InitialIncidentType = initialValues?.IncidentType;

                        // Add initial location note if enabled
                        if (config.IncludeInitialLocation)
                        {
                            // Example: an initial location of "100 Main St" gives "Previously
                            // entered location: 100 Main St."; with no earliest file or no address
                            // the note says none was found.
                            var locationNote = initialValues?.Location != null ?
                                $"Previously entered location: {initialValues.Location}." :
                                "Found no previously entered location.";

                            // Unlike narrative notes, this note is keyed by the record's SysId and
                            // gets a fresh GUID as its NoteId.
                            incidentRecord.Notes.Add(new CADIncidentRecordNote
                            {
                                NoteId = Guid.NewGuid().ToString(),
                                IncidentId = incidentRecord.SysId,
                                Note = locationNote,
                                NoteBy = "SolleVia",
                                NoteAt = DateTime.Now
                            });
                        }

                        incidents.Add(incidentRecord);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger?.Error(ex, "Error accessing directory {Directory}", config.Directory);
                throw;
            }
            // Both lists go back to the caller; the summaries are kept for choosing files to
            // delete after the upload.
            return (incidents, parsedXmls);
        }

        /// <summary>
        /// Reads only the fields needed across files of a call: CallId, CreateDateTime, incident
        /// type and the location's FullAddress. Any load or parse error logs a warning and returns
        /// null, so that file has no summary and is never picked for deleting.
        /// </summary>
        private ParsedXmlInfo? ExtractParsedXmlInfo(string filePath, bool pullIncidentTypeFromFire, bool pullIncidentTypeFromAgencyCallType)
        {
            try
            {
                // Each file is loaded again in the second pass; nothing parsed here is reused
                // there except this summary.
                XDocument doc = XDocument.Load(filePath);
                XElement? root = doc.Root;
                // A document without a root gives no summary instead of an error.
                if (root == null) return null;

                // Every lookup uses the root's namespace, so a document in one default namespace
                // resolves its children either way.
                XElement? incidentsElement = root.Element(XName.Get("Incidents", root.Name.NamespaceName));
                XElement? incidentElement = incidentsElement?.Elements(XName.Get("Incident", root.Name.NamespaceName)).FirstOrDefault();
                XElement? agencyContexts = root.Element(XName.Get("AgencyContexts", root.Name.NamespaceName));

                // Incident type precedence: the Fire agency context's CallType, then the first
                // agency context's CallType, then the first Incident's Type, then the root
                // NatureOfCall. Each later source is tried only when the earlier ones gave
                // nothing, and the first two only when their flag is set.
                string? incidentType = null;
                if (pullIncidentTypeFromFire)
                {
                    var fireContext = agencyContexts?.Elements(XName.Get("AgencyContext", root.Name.NamespaceName))
                                                     .Where(x => GetElementValue(x, "AgencyType") == "Fire").FirstOrDefault();
                    incidentType = GetElementValue(fireContext, "CallType");
                }
                // GetElementValue already turns blank text into null, so these whitespace checks
                // act the same as the null checks in ProcessSingleXmlFile.
                if (string.IsNullOrWhiteSpace(incidentType) && pullIncidentTypeFromAgencyCallType)
                {
                    var firstContext = agencyContexts?.Elements(XName.Get("AgencyContext", root.Name.NamespaceName)).FirstOrDefault();
                    incidentType = GetElementValue(firstContext, "CallType");
                }
                if (string.IsNullOrWhiteSpace(incidentType))
                {
                    incidentType = GetElementValue(incidentElement, "Type");
                }
                if (string.IsNullOrWhiteSpace(incidentType))
                {
                    incidentType = GetElementValue(root, "NatureOfCall");
                }

                // Only the address is summarised; coordinates are read in the second pass.
                XElement? locationElement = root.Element(XName.Get("Location", root.Name.NamespaceName));

                // CreateDateTime stays null when missing or unparseable, and such a summary is
                // then ignored by GetInitialValues.
                return new ParsedXmlInfo(
                    CallId: GetElementValue(root, "CallId"),
                    FilePath: filePath,
                    IncidentType: incidentType,
                    CreateDateTime: ParseDateTime(GetElementValue(root, "CreateDateTime")),
                    Location: GetElementValue(locationElement, "FullAddress")
                );
            }
            catch (Exception ex)
            {
                // A warning rather than an error, because the second pass will try the same file
                // and log its own error.
                Logger?.Warning(ex, "Error extracting info from XML file: {filePath}", filePath);
                return null;
            }
        }

        /// <summary>
        /// Builds a full incident record from one file, or returns null when the file fails the
        /// chosen closed test, has no closing time, or cannot be read. Incident type uses the same
        /// precedence as ExtractParsedXmlInfo, so both passes agree for a given file.
        /// </summary>
        private CADIncidentRecord? ProcessSingleXmlFile(
            string filePath,
            ClosedCallFilterKind closedCallFilter,
            bool pullIncidentTypeFromFire,
            bool pullIncidentTypeFromAgencyCallType)
        {
            try
            {
                XDocument doc = XDocument.Load(filePath);
                // A missing root is turned into an exception so the catch below logs it as an
                // error and returns null.
                XElement root = doc.Root ?? throw new InvalidOperationException("Invalid XML file structure");

                // Looked up once and used both for the disposition test and as a fallback for the
                // disposition text and closing time.
                var closedDisposition = TryGetClosedDisposition(root);

                switch (closedCallFilter)
                {
                    // bool.TryParse accepts "true" in any letter case, ignoring surrounding
                    // spaces; a value such as "1" or "yes" fails and the call is skipped.
                    case ClosedCallFilterKind.ClosedFlag:
                        {
                            var closedFlag = GetElementValue(root, "ClosedFlag");
                            if (string.IsNullOrEmpty(closedFlag) || !bool.TryParse(closedFlag, out bool isClosed) || isClosed == false)
                            {
                                Logger?.Debug("Skipping incident {filePath} as ClosedFlag is not true", filePath);
                                return null;
                            }
                        }
                        break;
                    case ClosedCallFilterKind.ClosedTime:
                        {
                            // Only presence is checked here; an unparseable value leaves ClosedAt
                            // null and the call is then skipped unless the closed disposition has
                            // a DateTime.
                            var closedTime = GetElementValue(root, "CloseDateTime");
                            if (string.IsNullOrEmpty(closedTime))
                            {
                                Logger?.Debug("Skipping incident {File} as CloseDateTime tag isn't present", filePath);
                                return null;
                            }
                        }
                        break;
                    case ClosedCallFilterKind.Disposition:
                        {
                            if (closedDisposition == null)
                            {
                                Logger?.Debug("Skipping incident {File} as no closed disposition found", filePath);
                                return null;
                            }
                        }
                        break;
                    default:
                        // Every enum value is handled above, so this only guards against values
                        // added later without a case.
                        throw new UnreachableException();
                }

                // Extract primary information
                XElement? locationElement = root.Element(XName.Get("Location", root.Name.NamespaceName));
                // Only the first Incident element is used, for the number, type, jurisdiction and
                // agency type.
                XElement? incidentsElement = root.Element(XName.Get("Incidents", root.Name.NamespaceName));
                XElement? incidentElement = incidentsElement?.Elements(XName.Get("Incident", root.Name.NamespaceName)).FirstOrDefault();

                // Extract dispatcher (logged in user) from AgencyContext
                XElement[]? agencyContexts = root.Element(XName.Get("AgencyContexts", root.Name.NamespaceName))?.Elements(XName.Get("AgencyContext", root.Name.NamespaceName)).ToArray();
                // The first agency context that has a non-blank Dispatcher supplies it; the same
                // dispatcher is set on every responder of the call.
                string? dispatcher = agencyContexts?.Select(ctx => GetElementValue(ctx, "Dispatcher")).FirstOrDefault(dispatcher => dispatcher != null);


                string? incidentType = null;
                if (pullIncidentTypeFromFire)
                {
                    var fireContext = agencyContexts?.Where(x => GetElementValue(x, "AgencyType") == "Fire").FirstOrDefault();
                    incidentType = GetElementValue(fireContext, "CallType");
                }
                // Reuses the array built for the dispatcher, so the first agency context here
                // matches the one used in the first pass.
                if (incidentType == null && pullIncidentTypeFromAgencyCallType) incidentType = GetElementValue(agencyContexts?.FirstOrDefault(), "CallType");
                if (incidentType == null) incidentType = GetElementValue(incidentElement, "Type");
                if (incidentType == null) incidentType = GetElementValue(root, "NatureOfCall");

                // Agency falls back from the Incident's Jurisdiction to the Location's PoliceOri.
                // Disposition prefers the "Call Completed" disposition's Description, otherwise
                // the first disposition's Description. IncidentDate and CallReceivedTime both come
                // from CreateDateTime. Metadata keeps the source path.
                var incidentRecord = new CADIncidentRecord
                {
                    SysId = GetElementValue(root, "CallId"),
                    Number = GetElementValue(incidentElement, "Number"),
                    CallSource = GetElementValue(root, "CallSource"),
                    IncidentType = incidentType,
                    CallerNumber = GetElementValue(root, "CallerPhone"),
                    CallerName = GetElementValue(root, "CallerName"),
                    Agency = GetElementValue(incidentElement, "Jurisdiction") ?? GetElementValue(locationElement, "PoliceOri"), // Using Jurisdiction from Incident or PoliceOri from Location
                    AgencyType = GetElementValue(incidentElement, "AgencyType"),
                    IncidentDate = ParseDateTime(GetElementValue(root, "CreateDateTime")),
                    Disposition = GetElementValue(closedDisposition, "Description") ?? GetFirstDisposition(root),
                    Location = GetElementValue(locationElement, "FullAddress"),
                    Priority = GetPriorityFromAgencyContext(root),
                    Latitude = GetElementValue(locationElement, "LatitudeY"),
                    Longitude = GetElementValue(locationElement, "LongitudeX"),
                    CallPosition = null, // Not in actual XML
                    CallTakerId = GetElementValue(root, "CreatedBy"),
                    CallTakerName = null, // Not in actual XML
                    CallReceivedTime = ParseDateTime(GetElementValue(root, "CreateDateTime")),
                    CallPickupTime = null, // Not in actual XML
                    CallHangupTime = null, // Not in actual XML
                    ClosedAt = ParseDateTime(GetElementValue(root, "CloseDateTime")),
                    Metadata = filePath
                };

                // CloseDateTime wins; the closed disposition's DateTime is used only when
                // CloseDateTime is missing or unparseable.
                incidentRecord.ClosedAt ??= ParseDateTime(GetElementValue(closedDisposition, "DateTime"));
                // Applies under every filter, so even a call whose ClosedFlag is true is skipped
                // when no closing time can be found; DoWork's closing-time tracking relies on
                // this.
                if (incidentRecord.ClosedAt == null)
                {
                    Logger?.Debug("Skipping incident {filePath} as no ClosedAt found", filePath);
                    return null;
                }

                // Extract notes from Narratives section
                XElement? narratives = root.Element(XName.Get("Narratives", root.Name.NamespaceName));
                // A missing Narratives section leaves the note list as the record already had it.
                if (narratives != null)
                {
                    foreach (XElement narrative in narratives.Elements(XName.Get("Narrative", root.Name.NamespaceName)))
                    {
                        // Narrative notes carry the incident Number as IncidentId and no NoteId; a
                        // blank text, user or unparseable time becomes null.
                        var note = new CADIncidentRecordNote
                        {
                            IncidentId = incidentRecord.Number,
                            Note = GetElementValue(narrative, "Text"),
                            NoteBy = GetElementValue(narrative, "CreateUser"),
                            NoteAt = ParseDateTime(GetElementValue(narrative, "CreateDateTime"))
                        };
                        incidentRecord.Notes.Add(note);
                    }
                }

                // Extract responders from AssignedUnits section
                XElement? assignedUnits = root.Element(XName.Get("AssignedUnits", root.Name.NamespaceName));
                if (assignedUnits != null)
                {
                    // One responder per Unit element, in document order; a unit with no personnel
                    // or no primary officer gets a null PersonnelId.
                    foreach (XElement unit in assignedUnits.Elements(XName.Get("Unit", root.Name.NamespaceName)))
                    {
                        var responder = new CADIncidentResponder
                        {
                            IncidentId = incidentRecord.Number,
                            PersonnelId = GetPrimaryOfficerInfo(unit),
                            UnitName = GetElementValue(unit, "UnitNumber"),
                            DispatchedBy = dispatcher,
                            DispatchedAt = ParseDateTime(GetElementValue(unit, "DispatchDateTime")),
                            EnrouteAt = ParseDateTime(GetElementValue(unit, "EnrouteDateTime")),
                            ArrivedAt = ParseDateTime(GetElementValue(unit, "ArriveDateTime")),
                            ClearedAt = ParseDateTime(GetElementValue(unit, "ClearDateTime"))
                        };
                        incidentRecord.Responders.Add(responder);
                    }
                }

                // InitialIncidentType and the optional location note are added afterwards by
                // ProcessDirectory.
                return incidentRecord;
            }
            catch (Exception ex)
            {
                // Any failure drops only this file; the rest of the directory is still processed.
                Logger?.Error(ex, "Error processing XML file: {filePath}", filePath);
                return null;
            }
        }

        // Helper methods to extract values from XML
        private static string? GetElementValue(XElement? element, string elementName)
        {
            // Returns the text of a direct child in the parent's namespace, or null when the
            // parent or child is missing or the text is blank. Value joins the text of all nested
            // elements, so a child with sub-elements returns their text run together.
            if (element == null) return null;

            // Direct child element lookup (with proper namespace handling)
            XElement? child = element.Element(XName.Get(elementName, element.Name.NamespaceName));
            string? result = child?.Value;
            return string.IsNullOrWhiteSpace(result) ? null : result;
        }

        /// <summary>
        /// Fallback disposition text: the Description of the first CallDisposition in document
        /// order, whatever it says.
        /// </summary>
        private static string? GetFirstDisposition(XElement root)
        {
            XElement? dispositions = root.Element(XName.Get("Dispositions", root.Name.NamespaceName));
            XElement? firstDisposition = dispositions?.Elements(XName.Get("CallDisposition", root.Name.NamespaceName)).FirstOrDefault();
            return GetElementValue(firstDisposition, "Description");
        }

        /// <summary>
        /// Returns the first CallDisposition described as "Call Completed", in any letter case, or
        /// null when there is none or no Dispositions section.
        /// </summary>
        private static XElement? TryGetClosedDisposition(XElement root)
        {
            XElement? dispositions = root.Element(XName.Get("Dispositions", root.Name.NamespaceName));
            if (dispositions == null) return null;

            // Find dispositions where Description is "Call Completed"
            return dispositions
                .Elements(XName.Get("CallDisposition", root.Name.NamespaceName))
                .Where(element => string.Equals(GetElementValue(element, "Description"), "Call Completed", StringComparison.OrdinalIgnoreCase))
                .FirstOrDefault();
        }

        /// <summary>
        /// Priority comes only from the first AgencyContext, even when a Fire context was used for
        /// the incident type.
        /// </summary>
        private static string? GetPriorityFromAgencyContext(XElement root)
        {
            XElement? agencyContexts = root.Element(XName.Get("AgencyContexts", root.Name.NamespaceName));
            XElement? firstContext = agencyContexts?.Elements(XName.Get("AgencyContext", root.Name.NamespaceName)).FirstOrDefault();
            return GetElementValue(firstContext, "Priority");
        }

        /// <summary>
        /// Builds "first last (shield)" from the first personnel entry whose IsPrimaryOfficer is
        /// exactly "true"; "True" does not match.
        /// </summary>
        private static string? GetPrimaryOfficerInfo(XElement unitElement)
        {
            XElement? personnel = unitElement.Element(XName.Get("Personnel", unitElement.Name.NamespaceName));
            XElement? primaryOfficer = personnel?.Elements(XName.Get("UnitPersonnel", unitElement.Name.NamespaceName))
                                                 .FirstOrDefault(p => GetElementValue(p, "IsPrimaryOfficer") == "true");

            if (primaryOfficer != null)
            {
                string? firstName = GetElementValue(primaryOfficer, "FirstName");
                string? lastName = GetElementValue(primaryOfficer, "LastName");
                string? shieldNumber = GetElementValue(primaryOfficer, "ShieldNumber");

                // Trim removes only outer spaces. Example: a missing first name turns " last (12)"
                // into "last (12)", while a missing shield number still leaves "()" at the end.
                return $"{firstName} {lastName} ({shieldNumber})".Trim();
            }
            return null;
        }

        /// <summary>
        /// Parses with invariant culture, so a value like "2024-03-01T08:15:00" reads the same on
        /// any machine; blank or unparseable input gives null instead of throwing.
        /// </summary>
        private static DateTime? ParseDateTime(string? dateStr)
        {
            return string.IsNullOrWhiteSpace(dateStr) ? null :
                   DateTime.TryParse(dateStr, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime result) ? result : null;
        }

        /// <summary>
        /// Picks, among all summaries sharing the call id, the one with the earliest CreateDateTime
        /// and returns its incident type and location. The record's own file is included, so a call
        /// with a single file gets that file's values.
        /// </summary>
        private static InitialValues? GetInitialValues(string? callId, IEnumerable<ParsedXmlInfo> allParsedXmls)
        {
            // Records without a call id cannot be grouped, so they get no initial values and a "no
            // previously entered location" note.
            if (string.IsNullOrWhiteSpace(callId)) return null;

            // Look through all parsed XML info for other records with the same CallId
            var other = allParsedXmls
                .Where(x => x.CallId == callId && x.CreateDateTime.HasValue)
                .OrderBy(x => x.CreateDateTime)
                .FirstOrDefault();

            // Return the initial values if found, otherwise return null
            return other != null ?
                new InitialValues
                {
                    IncidentType = other.IncidentType,
                    Location = other.Location
                } : null;
        }

        /// <summary>
        /// Returns every summarised file with this call id, including older or not-yet-closed
        /// updates of the same call, so deleting a call removes all its files read this run. Files
        /// that failed the first pass are never listed.
        /// </summary>
        private static List<string> GetAllFilesForCall(string? callId, IEnumerable<ParsedXmlInfo> allParsedXmls)
        {
            if (string.IsNullOrWhiteSpace(callId))
            {
                return new List<string>();
            }

            // Matching is exact and case-sensitive; DoWork removes duplicate paths across calls
            // with Distinct.
            return allParsedXmls.Where(x => x.CallId == callId).Select(x => x.FilePath).ToList();
        }
    }
}
