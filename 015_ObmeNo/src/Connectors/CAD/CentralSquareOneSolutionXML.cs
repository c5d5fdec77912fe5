/*
 * Reads incident XML exports from a local folder or a UNC share, turns each recently written file
 * into a CAD incident record with notes and responders, uploads the batch, and can delete the
 * source files once the upload succeeds. DoWork first builds an immutable ConnectorConfig through
 * ValidateConfiguration, then takes the share or local path. Both paths end in ProcessDirectory,
 * which filters files by last-write time, parses each one through ProcessSingleXmlFile and keeps
 * one record per incident number. Each record carries its source file path in Metadata, and the
 * delete step uses that path after the upload. Quartz runs this job definition one instance at a
 * time.
 */
using ObmeNo.Core;
using ObmeNo.Core.Jobs;
using Microsoft.Extensions.Primitives;
using Quartz;
using Quartz.Util;
using System.Xml.Linq;

namespace ObmeNo.Connectors.CAD
{
    /// <summary>
    /// DisallowConcurrentExecution stops two runs of this job from overlapping, which matters
    /// because a run reads, uploads and may delete the same set of files. The ConnectorVariable
    /// entries describe the settings that ValidateConfiguration reads from the merged job data map.
    /// </summary>
    [DisallowConcurrentExecution]
    [Connector("1.0.2", "CENTRAL_SQUARE_ONE_SOLUTION_XML")]
    [ConnectorVariable("directory", false, typeof(string), "UNC Share / Directory*")]
    [ConnectorVariable("use_integrated_security", false, typeof(bool), "Use Integrated Security")]
    [ConnectorVariable("username", false, typeof(string), "Username")]
    [ConnectorVariable("password", true, typeof(string), "Password")]
    [ConnectorVariable("delete_files", false, typeof(bool), "Delete files after being processed", Scope = VariableScope.Both)]
    [ConnectorVariable("hours_back", false, typeof(string), "Hours back to look for files (default: 2)", Scope = VariableScope.Both)]
    public class CentralSquareOneSolutionXML(IHttpClientFactory httpClientFactory, Serilog.ILogger logger, AppConnectService appConnectService, Func<Models.Data.AppDBContext> dbContextFactory)
        : CADConnectorJob(httpClientFactory, dbContextFactory, appConnectService, logger)
    {
        /// <summary>
        /// The steps run in a fixed order: validate, collect records, upload, report, then delete
        /// if configured. A failed validation ends the run quietly with an empty result. Any
        /// exception while reading files is logged and rethrown, so the upload never runs for that
        /// pass.
        /// </summary>
        public override async Task<ConnectorRunResults> DoWork(IJobExecutionContext context, Dictionary<string, object> lastRunData)
        {
            var connectorResults = new ConnectorRunResults();
            // This one list is passed into ProcessNetworkShare or ProcessLocalDirectory, which
            // append to it. The upload and delete steps read it afterwards.
            var incidentRecords = new List<Models.CAD.CADIncidentRecord>();
            // This is declared outside the try so the delete step below can still read it. It is
            // only null when validation failed, and in that case the method has already returned.
            ConnectorConfig? connectorConfig = null;

            try
            {
                Logger.Information("Running CentralSquareOneSolutionXML connector");

                // Validate configuration
                if (!ValidateConfiguration(context, out connectorConfig))
                {
                    // Invalid configuration returns an empty result instead of throwing.
                    // ValidateConfiguration has already logged the reason.
                    return connectorResults;
                }

                // The null-forgiving operator holds because ValidateConfiguration always assigns a
                // config when it returns true. The password is left out of this log line.
                Logger.Debug("Configuration validated successfully. Directory: {Directory}, DeleteFiles: {DeleteFiles}, HoursBack: {HoursBack}, Agencies: {Agencies}, UseIntegratedSecurity: {UseIntegratedSecurity}",
                    connectorConfig!.Directory,
                    connectorConfig.DeleteFiles,
                    connectorConfig.HoursBack,
                    string.Join(", ", connectorConfig.Agencies),
                    connectorConfig.UseIntegratedSecurity);

                // Determine if it's a network share or local directory
                if (IsNetworkShare(connectorConfig.Directory))
                {
                    // Handle network share with authentication
                    ProcessNetworkShare(incidentRecords, connectorConfig);
                }
                else
                {
                    // Handle local directory
                    ProcessLocalDirectory(incidentRecords, connectorConfig);
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Unexpected error during CentralSquareOneSolutionXML connector execution");
                // A bare throw keeps the original stack trace. Records gathered before the failure
                // are discarded because the upload below is never reached.
                throw;
            }

            Logger.Information("Processing {queryTotal} incidents", incidentRecords.Count);

            // Upload records to the platform
            if (incidentRecords.Count > 0)
            {
                // The upload reports one success flag for the whole batch, so every record in the
                // loop below gets the same status.
                var uploadSuccess = await UploadCADIncidentRecords(incidentRecords);

                foreach (var incident in incidentRecords)
                {
                    // Id is the SysId, which is the CadInciNumber from the XML. ProcessedAt is
                    // taken in local time.
                    connectorResults.ProcessedRecords.Add(new ConnectorProcessedRecord
                    {
                        Id = incident.SysId,
                        ProcessedAt = DateTime.Now,
                        Status = uploadSuccess
                            ? ConnectorProcessedRecord.RecordStatus.Success
                            : ConnectorProcessedRecord.RecordStatus.Error
                    });
                }

                var shouldDeleteFiles = connectorConfig?.DeleteFiles ?? false;
                // Files are removed only when the whole batch uploaded successfully and
                // delete_files was enabled. A failed upload leaves every file in place for the
                // next run, as long as its write time still falls inside the hours_back window.
                if (uploadSuccess && shouldDeleteFiles)
                {
                    ConnectToSharedFolder? shareConnection = null;
                    try
                    {
                        // A share reached with explicit credentials has to be reconnected here,
                        // because the connection opened while reading was disposed at the end of
                        // ProcessNetworkShare. Local folders, and shares using integrated
                        // security, rely on the process identity instead.
                        if (connectorConfig != null && IsNetworkShare(connectorConfig.Directory) && !connectorConfig.UseIntegratedSecurity)
                        {
                            shareConnection = new ConnectToSharedFolder(connectorConfig.Directory, new System.Net.NetworkCredential(connectorConfig.Username, connectorConfig.Password));
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failed connection only logs a warning. The deletes below are still
                        // attempted and will then likely fail one by one.
                        Logger.Warning(ex, "Could not connect to network share {Directory} to delete files", connectorConfig?.Directory);
                    }

                    // Metadata holds the full path of the file each record came from. Only files
                    // that produced a kept record are deleted. Files skipped for agency, missing
                    // number or start time, and files whose record lost the per-incident merge in
                    // ProcessDirectory, stay on disk.
                    incidentRecords.ForEach(x =>
                    {
                        try
                        {
                            Logger.Verbose("Attempting to delete file {FileName}", x.Metadata);

                            if (!string.IsNullOrWhiteSpace(x.Metadata))
                            {
                                File.Delete(x.Metadata);
                                Logger.Verbose("Successfully deleted file at path: {}", x.Metadata);
                            }
                        }
                        catch (Exception)
                        {
                            // The exception itself is not logged. One failed delete does not stop
                            // the remaining files.
                            Logger.Warning("Could not delete {fileName}", x.Metadata);
                        }
                    });

                    // The share connection is released only after every delete has been attempted,
                    // so all of them run under the same connection.
                    shareConnection?.Dispose();
                }
            }

            // This count includes records whose upload failed, because every parsed record is
            // added to ProcessedRecords whatever its status.
            Logger.Information("CentralSquareOneSolutionXML connector run complete. Uploaded {Count} records.", connectorResults.ProcessedRecords.Count);
            return connectorResults;
        }

        /// <summary>
        /// Determines if the path is a network share (UNC path)
        /// </summary>
        private static bool IsNetworkShare(string path)
        {
            // The C# literal "\\" is a single backslash, so any path that begins with a backslash
            // counts as a share. For example, \\server\exports matches, while C:\exports does not.
            return path.StartsWith("\\");
        }

        /// <summary>
        /// Validates all required configuration parameters
        /// </summary>
        private bool ValidateConfiguration(IJobExecutionContext context, out ConnectorConfig? config)
        {
            // When this returns true, config is non-null with HoursBack above zero and a possibly
            // empty agency list. When it returns false, config is null and the reason has been
            // logged.
            Logger.Debug("Validating connector configuration");

            if (!Core.Utils.QuartzUtils.CheckParams(Logger, context, ["directory"]))
            {
                config = null;
                Logger.Error("Required parameter 'directory' is missing");
                return false;
            }

            var directory = context.MergedJobDataMap.GetString("directory")!;

            // Parse use_integrated_security - handle boolean or string
            var useIntegratedSecurity = false;
            // If the setting is absent, integrated security stays off, which means a share path
            // needs both a username and a password below.
            if (context.MergedJobDataMap.TryGetString("use_integrated_security", out var useIntegratedSecurityStr))
            {
                useIntegratedSecurity = Core.Utils.Utils.ConvertToBool(useIntegratedSecurityStr);
            }

            // For explicit credentials, username and password are optional (can be empty)
            context.MergedJobDataMap.TryGetString("username", out var username);
            // Either value may be null here. They are only required for a share path without
            // integrated security.
            context.MergedJobDataMap.TryGetString("password", out var password);

            // Parse delete_files parameter
            var deleteFiles = false;
            context.MergedJobDataMap.TryGetString("delete_files", out var deleteFilesParam);
            if (!string.IsNullOrEmpty(deleteFilesParam))
            {
                deleteFiles = Core.Utils.Utils.ConvertToBool(deleteFilesParam);
            }

            // Parse hours_back parameter
            var hoursBack = 2; // default value
            // A value that is not a whole number, or that is zero or negative, such as "abc", "0"
            // or "-3", falls back to 2 with a warning. A value of "6" makes ProcessDirectory look
            // back six hours.
            context.MergedJobDataMap.TryGetString("hours_back", out var hoursBackParam);
            if (!string.IsNullOrEmpty(hoursBackParam))
            {
                if (int.TryParse(hoursBackParam, out var parsedHoursBack) && parsedHoursBack > 0)
                {
                    hoursBack = parsedHoursBack;
                }
                else
                {
                    Logger.Warning("Invalid hours_back value '{hoursBackParam}', using default of 2 hours", hoursBackParam);
                }
            }

            // Parse agencies parameter
            context.MergedJobDataMap.TryGetString("agencies", out var agenciesParam);
            // When the setting is absent, the list ends up empty, and an empty list switches off
            // the agency filter in ProcessSingleXmlFile.
            agenciesParam ??= string.Empty;

            // For example, "A1, ,B2 ," splits into "A1", " ", "B2 " and "". The blank entries are
            // dropped and the rest trimmed, which leaves A1 and B2.
            var agencies = agenciesParam
                .Split(",")
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(x => x.Trim())
                .ToList();

            // Validate credentials when using explicit credentials
            if (IsNetworkShare(directory) && !useIntegratedSecurity)
            {
                // This check only applies to shares. A local directory is accepted without
                // credentials.
                if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
                {
                    Logger.Error("For network share {Directory}, either enable integrated security or provide both username and password", directory);
                    config = null;
                    return false;
                }
            }

            config = new ConnectorConfig(
                directory,
                useIntegratedSecurity,
                username,
                password,
                deleteFiles,
                hoursBack,
                agencies);

            if (IsNetworkShare(directory))
            {
                Logger.Information("Using {AuthType} for network share access",
                    useIntegratedSecurity ? "integrated security (gMSA)" : "explicit credentials");
            }

            return true;
        }

        /// <summary>
        /// Processes files from a network share with optional authentication
        /// </summary>
        private void ProcessNetworkShare(List<Models.CAD.CADIncidentRecord> incidents, ConnectorConfig config)
        {
            // Both auth modes end in the same ProcessDirectory call; they differ only in whether a
            // credentialed connection wraps it. Every exception is logged and rethrown so DoWork
            // fails the run.
            try
            {
                if (config.UseIntegratedSecurity)
                {
                    // Use integrated security (gMSA) - no credentials needed
                    Logger.Debug("Connecting to network share {Directory} using integrated security (gMSA)", config.Directory);

                    // Process files using the current security context (gMSA)
                    var directoryRecords = ProcessDirectory(config);
                    incidents.AddRange(directoryRecords);
                }
                else
                {
                    // Use explicit credentials
                    var networkCredential = new System.Net.NetworkCredential(config.Username, config.Password);

                    Logger.Debug("Connecting to network share {Directory} as {Username}", config.Directory, config.Username);

                    // Connect to the network share with authentication
                    using (new ConnectToSharedFolder(config.Directory, networkCredential))
                    {
                        // ProcessDirectory runs inside the using block, so every file read happens
                        // while the credentialed connection is open. The connection is disposed
                        // when the block ends.
                        Logger.Verbose("Successfully connected to network share {Directory}", config.Directory);

                        // Process files from the network share using efficient GetFiles filtering
                        var directoryRecords = ProcessDirectory(config);
                        incidents.AddRange(directoryRecords);
                    }
                }
            }
            catch (UnauthorizedAccessException ex)
            {
                // UnauthorizedAccessException is caught before the general handler so that the log
                // can name the auth method that was refused. It is still rethrown.
                var authMethod = config.UseIntegratedSecurity ? "integrated security (gMSA)" : "explicit credentials";
                Logger.Error(ex, "Access denied to network share {Directory} using {AuthMethod}", config.Directory, authMethod);
                throw;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to connect to network share {Directory}", config.Directory);
                throw;
            }
        }

        /// <summary>
        /// Processes files from a local directory
        /// </summary>
        private void ProcessLocalDirectory(List<Models.CAD.CADIncidentRecord> incidents, ConnectorConfig config)
        {
            try
            {
                // Process files from the local directory using AddRange
                var directoryRecords = ProcessDirectory(config);
                incidents.AddRange(directoryRecords);
            }
            catch (Exception ex)
            {
                // Errors are rethrown unchanged, so DoWork logs them a second time and fails the
                // run.
                Logger.Error(ex, "Failed to process local directory {Directory}", config.Directory);
                throw;
            }
        }

        /// <summary>
        /// Processes all XML files in the specified directory that have been modified within the configured HoursBack timeframe
        /// </summary>
        private List<Models.CAD.CADIncidentRecord> ProcessDirectory(ConnectorConfig config)
        {
            // This returns an empty list rather than throwing when the folder can't be seen.
            // Directory.Exists also returns false when the caller cannot reach or read the path,
            // so an unreachable share ends the run with no records and no error.
            var incidents = new List<Models.CAD.CADIncidentRecord>();

            if (!Directory.Exists(config.Directory))
            {
                Logger.Error("Directory not found: {Directory}", config.Directory);
                return incidents;
            }

            try
            {
                // The cutoff and GetLastWriteTime both use local time. For example, with HoursBack
                // 2 and a run at 14:00, files written at or after 12:00 are kept. Only *.xml files
                // directly in the folder are read, not files in subfolders.
                var cutoffTime = DateTime.Now.AddHours(-config.HoursBack);

                // More efficient: filter files by modification time during enumeration
                var filesToProcess = Directory
                    .GetFiles(config.Directory, "*.xml", SearchOption.TopDirectoryOnly)
                    .Where(file => File.GetLastWriteTime(file) >= cutoffTime)
                    .OrderByDescending(f => File.GetLastWriteTime(f))
                    .ToList();

                Logger.Debug("Found {fileCount} XML files to process", filesToProcess.Count);

                // Files are parsed newest first. A file that fails to parse or is skipped yields
                // null and is left out, without stopping the rest.
                foreach (var xmlFile in filesToProcess)
                {
                    var incident = ProcessSingleXmlFile(xmlFile, config);
                    if (incident != null)
                    {
                        incidents.Add(incident);
                    }
                }

                // check if any records are a closure record
                incidents = incidents.GroupBy(r => r.SysId).Select(g =>
                {
                    // First try to find a record with non-null ClosedAt
                    var recordWithClosedAt = g.FirstOrDefault(r => r.ClosedAt != null);
                    // GroupBy keeps the order in which items appear, so the fallback is the record
                    // from the newest file. A record with ClosedAt wins over newer open records.
                    // For example, if files for incident 123 were written at 13:50 (open), 13:30
                    // (closed) and 12:40 (open), the 13:30 record is kept.
                    return recordWithClosedAt ?? g.First(); // Fallback to first record if no non-null ClosedAt
                }).ToList();
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error accessing directory {Directory}", config.Directory);
                throw;
            }

            return incidents;
        }

        /// <summary>
        /// Processes a single XML file and extracts CAD incident record
        /// </summary>
        private Models.CAD.CADIncidentRecord? ProcessSingleXmlFile(string filePath, ConnectorConfig config)
        {
            // Returns null for files that are skipped on purpose. Any exception, including
            // malformed XML, an unreadable file or a missing root, is logged by the catch below
            // and also gives null, so one bad file never stops the batch.
            try
            {
                var doc = XDocument.Load(filePath);
                var root = doc.Root;

                if (root == null)
                {
                    throw new InvalidOperationException("Invalid XML file structure");
                }

                var eventDetails = root.Element("EventDetails");
                var eventUnits = root.Element("EventUnits");

                if (eventDetails == null)
                {
                    Logger.Warning("No EventDetails section found in file: {filePath}", filePath);
                    return null;
                }

                // check agency filter
                var agency = GetElementValue(eventDetails, "AgencyCode");
                // The filter only applies when agencies are configured and the file has an
                // AgencyCode. A file without AgencyCode is kept even when a filter is set.
                // Matching ignores case, so "a1" passes a filter of "A1".
                if (config.Agencies.Any() && !string.IsNullOrEmpty(agency) &&
                    !config.Agencies.Any(configAgency => agency.Equals(configAgency, StringComparison.OrdinalIgnoreCase)))
                {
                    Logger.Debug("Skipping incident {filePath} as it does not belong to any of the configured agencies", filePath);
                    return null;
                }

                // Extract incident data
                var cadIncidentNumber = GetElementValue(eventDetails, "CadInciNumber");
                if (string.IsNullOrEmpty(cadIncidentNumber))
                {
                    Logger.Warning("Skipping file {FilePath}: missing CadInciNumber", filePath);
                    return null;
                }

                // ParseDateTime gives null both when EventStartTime is missing and when it can't
                // be parsed. Either way the file is skipped, so every record returned has an
                // incident date.
                var callReceivedTime = ParseDateTime(GetElementValue(eventDetails, "EventStartTime"));
                if (callReceivedTime == null)
                {
                    Logger.Debug("Skipping incident {filePath} as it does not have an EventStartTime", filePath);
                    return null;
                }

                // EventCompletedTime is preferred, with LastUnitClearTime as the fallback. If both
                // are missing, ClosedAt stays null and the record counts as open in the
                // per-incident merge in ProcessDirectory.
                var closedAt = ParseDateTime(GetElementValue(eventDetails, "EventCompletedTime")) ??
                                       ParseDateTime(GetElementValue(eventDetails, "LastUnitClearTime"));

                // An absent call taker becomes an empty string rather than null. That empty string
                // is what responders and untagged notes get in DispatchedBy and NoteBy.
                var callTakerId = GetElementValue(eventDetails, "CallTakerUserId") ?? string.Empty;

                // SysId and Number both take the CadInciNumber, so several export files for the
                // same incident collapse into one record in ProcessDirectory. Metadata keeps the
                // file path that DoWork later deletes.
                var incident = new Models.CAD.CADIncidentRecord
                {
                    SysId = cadIncidentNumber,
                    Number = cadIncidentNumber,
                    IncidentType = GetElementValue(eventDetails, "NatureDescription"),
                    CallerNumber = GetElementValue(eventDetails, "CallerNumber"),
                    CallerName = GetElementValue(eventDetails, "CallerName"),
                    CallSource = GetElementValue(eventDetails, "CallSource"),
                    Agency = agency,
                    AgencyType = null, // can't find source for this data
                    IncidentDate = callReceivedTime,
                    Disposition = GetElementValue(eventDetails, "EventDispositionCode"),
                    Location = ComposeAddress(eventDetails),
                    Priority = GetElementValue(eventDetails, "EventPriorityCode"),
                    Latitude = GetElementValue(eventDetails, "EventLatitude"),
                    Longitude = GetElementValue(eventDetails, "EventLongitude"),
                    CallPosition = GetElementValue(eventDetails, "DispatcherUserId"),
                    CallTakerId = callTakerId,
                    CallTakerName = GetElementValue(eventDetails, "CallTakerName"),
                    CallReceivedTime = callReceivedTime,
                    CallPickupTime = null, // can't find source for this data
                    CallHangupTime = null, // can't find source for this data
                    ClosedAt = closedAt,
                    DispatchQueueAt = ParseDateTime(GetElementValue(eventDetails, "FirstDispatchTime")),
                    Metadata = filePath
                };

                // Parse incident notes (CadNotes field)
                var cadNotes = GetElementValue(eventDetails, "CadNotes");
                // A value made only of two double-quote characters is treated as having no notes.
                if (!string.IsNullOrEmpty(cadNotes) && cadNotes != "\"\"")
                {
                    var notes = ParseCadNotes(cadNotes, incident.Number, callTakerId);
                    incident.Notes.AddRange(notes);
                }

                // Extract unit response data
                if (eventUnits != null)
                {
                    // Units without a UnitCode are dropped. Every other unit adds at least one
                    // responder.
                    foreach (var unit in eventUnits.Elements("Unit"))
                    {
                        var unitCode = GetElementValue(unit, "UnitCode");

                        if (string.IsNullOrEmpty(unitCode))
                        {
                            continue;
                        }

                        // This object doubles as the template for any further people on the same
                        // unit. ResponderId is left unset until a Person element supplies it.
                        var responder = new Models.CAD.CADIncidentResponder
                        {
                            IncidentId = incident.Number,
                            PersonnelId = string.Empty,
                            UnitName = unitCode,
                            DispatchedBy = callTakerId ?? string.Empty,
                            DispatchedAt = ParseDateTime(GetElementValue(unit, "DispatchTime")),
                            EnrouteAt = ParseDateTime(GetElementValue(unit, "EnRouteTime")),
                            ArrivedAt = ParseDateTime(GetElementValue(unit, "ArriveTime")),
                            ClearedAt = ParseDateTime(GetElementValue(unit, "ClearTime")),
                            
                        };

                        // the personnel section of the unit element can have an array of personnel. extract them into responders
                        var personnelElement = unit.Element("Personnel");
                        // Each Person becomes its own responder row. For example, unit E1 with
                        // three Person elements gives three rows, all named E1 with identical
                        // dispatch, en-route, arrival and clear times, each carrying its own
                        // CadEmployeeDeptId and FullName. A unit with no Person, or no Personnel
                        // element at all, gives one row with an empty PersonnelId.
                        if (personnelElement != null)
                        {
                            // get hte list of people first
                            var people = personnelElement.Elements("Person").ToList();

                            // add the first person in the list onto the responder object
                            if (people.Any())
                            {
                                var driverElement = people.First();
                                responder.ResponderId = GetElementValue(driverElement, "CadEmployeeDeptId");
                                responder.PersonnelId = GetElementValue(driverElement, "FullName") ?? string.Empty;

                                // add the original each loop since the source data contains a single unit for every person
                                incident.Responders.Add(responder);

                                // the remaining can assigned their own record as a responder with the rest of the metadata copied from the first responder
                                foreach (var personElement in people.Skip(1).ToList())
                                {
                                    Models.CAD.CADIncidentResponder subResponder = new()
                                    {
                                        IncidentId = incident.Number,
                                        ResponderId = GetElementValue(personElement, "CadEmployeeDeptId"),
                                        PersonnelId = GetElementValue(personElement, "FullName") ?? string.Empty,
                                        UnitName = unitCode,
                                        DispatchedBy = callTakerId,
                                        DispatchedAt = responder.DispatchedAt,
                                        EnrouteAt = responder.EnrouteAt,
                                        ArrivedAt = responder.ArrivedAt,
                                        ClearedAt = responder.ClearedAt
                                    };
                                    incident.Responders.Add(subResponder);
                                }

                            }
                            else
                            {
                                // if there isn't any, add what we have from the unit row
                                incident.Responders.Add(responder);
                            }
                        }
                        else
                        {
                            // otherwise no personnel section, add what we have from the unit row
                            incident.Responders.Add(responder);
                        }
                    }
                }

                return incident;
            }
            catch (Exception ex)
            {
                // Logged with the exception. Returning null keeps the file out of the batch, which
                // also means it is never deleted.
                Logger.Error(ex, "Error processing XML file: {filePath}", filePath);
                return null;
            }
        }

        /// <summary>
        /// Compose an address string from XML element data
        /// </summary>
        internal static string? ComposeAddress(XElement eventDetails)
        {
            // Parts are joined with spaces after trimming, and missing parts are skipped. For
            // example, StreetNumber "0", StreetName "MAIN", StreetType "ST" and XStreetName "OAK
            // AVE" give "MAIN ST / OAK AVE". StreetNumber "120" gives "120 MAIN ST", and the cross
            // street is ignored. A cross street alone gives "OAK AVE", and no parts at all give
            // null.
            var streetNumber = GetElementValue(eventDetails, "StreetNumber");
            var streetDirection = GetElementValue(eventDetails, "StreetDirection");
            var streetName = GetElementValue(eventDetails, "StreetName");
            var streetType = GetElementValue(eventDetails, "StreetType");
            var streetPostDirection = GetElementValue(eventDetails, "StreetPostDirection");
            var apartmentSuite = GetElementValue(eventDetails, "ApartmentSuite");
            var xStreetName = GetElementValue(eventDetails, "XStreetName");

            // A house number of "0" is treated as no number, which also lets the cross-street form
            // below apply.
            var anyBadStreetValues = new List<string>() { "0" };
            if (anyBadStreetValues.Contains(streetNumber))
            {
                streetNumber = null;
            }

            var elementsToJoin = new[] { streetNumber, streetDirection, streetName, streetType, streetPostDirection, apartmentSuite }
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .Select(s => s!.Trim());

            var joined = string.Join(" ", elementsToJoin);

            // The cross street is only appended when there is no usable house number, that is, for
            // intersection-style locations.
            if (!string.IsNullOrWhiteSpace(xStreetName) && string.IsNullOrWhiteSpace(streetNumber))
            {
                return !string.IsNullOrWhiteSpace(joined)
                    ? $"{joined} / {xStreetName.Trim()}"
                    : xStreetName.Trim();
            }

            return !string.IsNullOrWhiteSpace(joined) ? joined : null;
        }

        /// <summary>
        /// Safely extracts text value from XML element
        /// </summary>
        private static string? GetElementValue(XElement element, string elementName)
        {
            // Returns the child's full text, which is all of its descendant text joined together.
            // A missing child, or one that is empty or whitespace, gives null, so callers only
            // need to handle null. Non-blank values come back untrimmed.
            if (element == null) return null;

            var childElement = element.Element(elementName);
            var value = childElement?.Value;

            // Return null for empty/whitespace values
            return string.IsNullOrWhiteSpace(value) ? null : value;
        }

        /// <summary>
        /// Parses datetime string from XML, returns null if parsing fails
        /// </summary>
        private static DateTime? ParseDateTime(string? dateStr)
        {
            // Uses the invariant culture, so "03/04/2024 10:15:00" reads as March 4. A string that
            // includes an offset or Z is turned into local time by DateTime.TryParse. Text that
            // can't be read gives null rather than an exception.
            if (string.IsNullOrWhiteSpace(dateStr))
                return null;

            // Handle common datetime formats found in CAD XML files
            if (DateTime.TryParse(dateStr, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var result))
            {
                return result;
            }

            return null;
        }


        // Compiled regex for parsing CAD notes with timestamps
        // Pattern: [MM/dd/yy HH:mm:ss UserId]
        private static readonly System.Text.RegularExpressions.Regex NotePattern = new(
            @"\[(\d{2}\/\d{2}\/\d{2,4}\s\d{2}:\d{2}:\d{2})\s([^\]]+)\]",
            System.Text.RegularExpressions.RegexOptions.Compiled);

        // Cached date format array for note parsing
        private static readonly string[] NoteDateFormats = ["MM/dd/yy HH:mm:ss", "MM/dd/yyyy HH:mm:ss"];


        /// <summary>
        /// Parse CAD notes field and extract individual notes with timestamps
        /// </summary>
        internal static List<Models.CAD.CADIncidentRecordNote> ParseCadNotes(string cadNotes, string incidentId, string? callTakerId)
        {
            // Each timestamp tag closes the note before it, so the text ahead of a tag belongs to
            // that tag's user and time. For example, "Smoke seen [03/04/24 10:15:02 D12] Units en
            // route [03/04/24 10:17:40 D7] see supp" gives "Smoke seen" by D12 at 10:15:02, "Units
            // en route" by D7 at 10:17:40, and "see supp" by the call taker with no time.
            var notes = new List<Models.CAD.CADIncidentRecordNote>();

            if (string.IsNullOrWhiteSpace(cadNotes))
            {
                return notes;
            }

            // Find all matches with their positions
            var matches = NotePattern.Matches(cadNotes);

            // Without any tags, the whole value becomes one note by the call taker with no time.
            // Only here are leading and trailing double quotes stripped.
            if (matches.Count == 0)
            {
                // No matches found, treat entire string as a single note
                notes.Add(new Models.CAD.CADIncidentRecordNote
                {
                    IncidentId = incidentId,
                    Note = cadNotes.Trim('"'),
                    NoteBy = callTakerId,
                    NoteAt = null
                });
                return notes;
            }

            // Process matches and their preceding text
            for (int i = 0; i < matches.Count; i++)
            {
                var match = matches[i];
                var dateString = match.Groups[1].Value;
                // Group 2 is everything up to the closing bracket, so a user id that contains
                // spaces is kept whole.
                var userId = match.Groups[2].Value;

                // Get text before this match
                int matchStart = match.Index;
                // Each note's text starts where the previous tag ended, or at the start of the
                // string for the first tag.
                int textStart = i == 0 ? 0 : matches[i - 1].Index + matches[i - 1].Length;
                int textLength = matchStart - textStart;

                var noteContent = cadNotes.Substring(textStart, textLength).Trim();

                // Parse the timestamp using cached formats
                DateTime? noteAt = null;

                foreach (var format in NoteDateFormats)
                {
                    // The two-digit-year format is tried first, then the four-digit one. A date
                    // that fits neither, such as one with a three-digit year that the pattern
                    // still matches, leaves NoteAt null but the note is still kept.
                    if (DateTime.TryParseExact(dateString, format,
                        System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.None, out DateTime parsedDate))
                    {
                        noteAt = parsedDate;
                        break;
                    }
                }

                // A tag with no text before it, such as two tags in a row, adds no note, so its
                // user and time are lost.
                if (!string.IsNullOrWhiteSpace(noteContent))
                {
                    notes.Add(new Models.CAD.CADIncidentRecordNote
                    {
                        IncidentId = incidentId,
                        Note = noteContent,
                        NoteBy = userId,
                        NoteAt = noteAt
                    });
                }
            }

            // Check for trailing text after the last match (standalone note)
            if (matches.Count > 0)
            {
                // Text after the last tag has no tag of its own, so it is credited to the call
                // taker with no time. It is kept only if it contains a letter or digit, which
                // drops leftovers such as a closing quote.
                var lastMatch = matches[matches.Count - 1];
                int endPosition = lastMatch.Index + lastMatch.Length;

                if (endPosition < cadNotes.Length)
                {
                    var trailingText = cadNotes.Substring(endPosition).Trim();
                    if (!string.IsNullOrWhiteSpace(trailingText) && trailingText.Any(char.IsLetterOrDigit))
                    {
                        notes.Add(new Models.CAD.CADIncidentRecordNote
                        {
                            IncidentId = incidentId,
                            Note = trailingText,
                            NoteBy = callTakerId,
                            NoteAt = null
                        });
                    }
                }
            }

            return notes;
        }

        /// <summary>
        /// The validated settings are bundled into one value passed to each stage. Username and
        /// Password may be null only for local folders or integrated security, HoursBack is always
        /// above zero, and an empty Agencies list means every agency is accepted.
        /// </summary>
        private record ConnectorConfig(
            string Directory,
            bool UseIntegratedSecurity,
            string? Username,
            string? Password,
            bool DeleteFiles,
            int HoursBack,
            List<string> Agencies);
    }
}
