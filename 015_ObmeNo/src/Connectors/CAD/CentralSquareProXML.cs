/*
 * Reads incident XML files from a local directory or a network share, turns each completed
 * incident into a CAD incident record with its notes and responders, and uploads the batch through
 * the base job. It can then delete the uploaded files. DoWork first builds a ConnectorConfig from
 * the job data map, then takes the share path or the local path; both end in ProcessDirectory,
 * which filters files by age and passes each one to ProcessSingleXmlFile. Helper methods turn
 * element text into nulls, dates and notes. Each record carries its source file path in Metadata
 * so the file can be found for deletion after upload, and the latest ClosedAt is returned as run
 * data.
 */
using System.Globalization;
using System.Net;
using System.Text;
using System.Xml.Linq;
using ObmeNo.Core;
using ObmeNo.Core.Jobs;
using ObmeNo.Core.Utils;
using ObmeNo.Models;
using ObmeNo.Models.CAD;
using ObmeNo.Models.Data;
using Newtonsoft.Json;
using Quartz;
using Quartz.Util;
using Serilog;

namespace ObmeNo.Connectors.CAD;

/// <summary>
/// Quartz's DisallowConcurrentExecution keeps runs of the same job definition from overlapping, so
/// one run cannot be reading files while another run deletes them.
/// </summary>
[Connector("1.0.1", "CENTRAL_SQUARE_PRO_XML")]

[ConnectorVariable("directory", false, typeof(string), "UNC Share / Directory*")]
[ConnectorVariable("use_integrated_security", false, typeof(bool), "Use Integrated Security")]
[ConnectorVariable("username", false, typeof(string), "Username")]
[ConnectorVariable("password", true, typeof(string), "Password")]
[ConnectorVariable("delete_files", false, typeof(bool), "Delete files after being processed",
    Scope = VariableScope.Both)]
[ConnectorVariable("hours_back", false, typeof(string), "Hours back to look for files (default: 2)",
    Scope = VariableScope.Both)]
[DisallowConcurrentExecution]
public class CentralSquareProXML(
    IHttpClientFactory httpClientFactory,
    ILogger logger,
    AppConnectService appConnectService,
    Func<AppDBContext> dbContextFactory
) : CADConnectorJob(httpClientFactory, dbContextFactory, appConnectService, logger)
{
    /// <summary>
    /// Reading and parsing errors are caught and logged inside this method, so the upload step
    /// still runs with whatever records were collected. Because the directory methods add records
    /// only after ProcessDirectory returns, a directory-level error leaves the list empty. An
    /// invalid configuration returns early with empty results, before any run data is written.
    /// </summary>
    public override async Task<ConnectorRunResults> DoWork(IJobExecutionContext context,
        Dictionary<string, object?> lastRunData)
    {
        var connectorResults = new ConnectorRunResults();
        // Filled by the directory processing methods; each entry holds its source file path in
        // Metadata.
        List<CADIncidentRecord> incidentRecords = [];
        // Stays null when validation fails. The delete step below reads DeleteFiles through a
        // null-conditional, so that step is reached only when a config was built.
        ConnectorConfig? connectorConfig = null;

        try
        {
            Logger.Information("Running CentralSquareProXML connector");

            // Validate configuration
            if (!ValidateConfiguration(context, out connectorConfig))
            {
                return connectorResults;
            }

            Logger.Debug(
                "Configuration validated successfully. Directory: {Directory}, DeleteFiles: {DeleteFiles}, HoursBack: {HoursBack}, Agencies: {Agencies}, UseIntegratedSecurity: {UseIntegratedSecurity}",
                connectorConfig.Directory, connectorConfig.DeleteFiles, connectorConfig.HoursBack,
                string.Join(", ", connectorConfig.Agencies),
                connectorConfig.UseIntegratedSecurity);

            // Process directory based on whether it's a network share or local path
            if (IsNetworkShare(connectorConfig.Directory))
            {
                ProcessNetworkShare(incidentRecords, connectorConfig);
            }
            else
            {
                ProcessLocalDirectory(incidentRecords, connectorConfig);
            }

            Logger.Information("Completed CentralSquareProXML connector execution. Processed {Count} records successfully",
                connectorResults.ProcessedRecords.Count);
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Unexpected error during CentralSquareProXML connector execution");
        }

        Logger.Information("Processing {queryTotal} incidents", incidentRecords.Count);
        var success = false;
        // With no records, nothing is uploaded and Data gets no LastClosedTimeQueried entry, even
        // if lastRunData had one.
        if (incidentRecords.Count > 0)
        {
            // The whole batch goes up in one upload. That single result sets the status of every
            // record, and it decides whether files are deleted and whether the closed-time marker
            // moves.
            success = await UploadCADIncidentRecords(incidentRecords);
            // MinValue means that no closed time has been seen yet. It is replaced by the latest
            // non-null ClosedAt among the records.
            var maxClosedTime = DateTime.MinValue;
                foreach (var carRecord in incidentRecords)
                {
                    connectorResults.ProcessedRecords.Add(new ConnectorProcessedRecord()
                    {
                        Id = carRecord.SysId,
                        ProcessedAt = DateTime.Now,
                        Status = success ? ConnectorProcessedRecord.RecordStatus.Success : ConnectorProcessedRecord.RecordStatus.Failed,
                    });

                    if (carRecord.ClosedAt is not null && 
                        carRecord.ClosedAt > maxClosedTime)
                        maxClosedTime = carRecord.ClosedAt.Value;
                }

                // Deletion follows the upload and only happens when it succeeded. Files are kept
                // when the upload failed, even if DeleteFiles is set.
                if (success && (connectorConfig?.DeleteFiles ?? false))
                {
                    // The share connection made for reading was closed when reading ended, so a
                    // share with explicit credentials is connected again for the deletes.
                    ConnectToSharedFolder? deleteConnection = null;
                    try
                    {
                        // Only a share without integrated security needs a new connection. With
                        // integrated security, or with a local path, the process identity reaches
                        // the files directly.
                        if (IsNetworkShare(connectorConfig.Directory) && !connectorConfig.UseIntegratedSecurity)
                        {
                            deleteConnection = new ConnectToSharedFolder(connectorConfig.Directory, new NetworkCredential(connectorConfig.Username, connectorConfig.Password));
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failed connection is only logged. Deletion is still tried for each
                        // file, and each failure is logged on its own.
                        Logger.Warning(ex, "Could not connect to network share {Directory} to delete files", connectorConfig.Directory);
                    }

                    incidentRecords.ForEach(x =>
                    {
                        try
                        {
                            Logger.Verbose("Attempting to delete file {FileName}", x.Metadata);
                            if (!string.IsNullOrWhiteSpace(x.Metadata))
                            {
                                // Metadata holds the path returned by Directory.GetFiles, so the
                                // delete targets the same file that was read. Records with a blank
                                // Metadata are passed over.
                                File.Delete(x.Metadata);
                                Logger.Verbose("Successfully deleted file at path: {}", x.Metadata);
                            }
                        }
                        catch (Exception)
                        {
                            Logger.Warning("Could not delete {fileName}", x.Metadata);
                            //File may not have existed. Ignore
                        }
                    });

                    // Disposed only after the loop, so the connection stays open for every delete.
                    deleteConnection?.Dispose();
                }

                // Example: with records closed at times T1 and a later T2, a successful upload
                // stores T2. If the upload failed, or no record had a ClosedAt, the previous run's
                // value is copied forward unchanged. The marker therefore moves only after a
                // successful upload.
                if (success && maxClosedTime != DateTime.MinValue)
                {
                    connectorResults.Data[LastClosedTimeQueried] = maxClosedTime;
                }
                else if (lastRunData.ContainsKey(LastClosedTimeQueried))
                {
                    connectorResults.Data[LastClosedTimeQueried] = lastRunData[LastClosedTimeQueried];
                }
        }

        return connectorResults;
    }

    #region Configuration and Validation

    private static bool IsNetworkShare(string path)
    {
        // Any path that starts with a backslash counts as a share, for example \\server\share. A
        // drive path such as C:\data does not, and is handled as a local directory.
        return path.StartsWith("\\");
    }

    /// <summary>
    /// Fails, with config set to null, only when directory is missing, or when a share has neither
    /// integrated security nor both a username and a password. Every optional value falls back to a
    /// default instead of failing.
    /// </summary>
    private bool ValidateConfiguration(IJobExecutionContext context, out ConnectorConfig? config)
    {
        Logger.Debug("Validating connector configuration");

        if (!QuartzUtils.CheckParams(Logger, context, ["directory"]))
        {
            config = null;
            Logger.Error("Required parameter 'directory' is missing");
            return false;
        }

        var directory = context.MergedJobDataMap.GetString("directory");
        var useIntegratedSecurity = false;

        if (context.MergedJobDataMap.TryGetString("use_integrated_security", out var integratedSecurityParam))
        {
            // Read only when the key exists; when it is absent, explicit credentials are expected
            // for shares.
            useIntegratedSecurity = Utils.ConvertToBool(integratedSecurityParam);
        }

        context.MergedJobDataMap.TryGetString("username", out var username);
        context.MergedJobDataMap.TryGetString("password", out var password);

        // Optional parameters
        var deleteFiles = false;
        context.MergedJobDataMap.TryGetString("delete_files", out var deleteFilesParam);
        // A missing or empty value keeps files after processing.
        if (!string.IsNullOrEmpty(deleteFilesParam))
        {
            deleteFiles = Utils.ConvertToBool(deleteFilesParam);
        }

        var hoursBack = 2;
        context.MergedJobDataMap.TryGetString("hours_back", out var hoursBackParam);
        if (!string.IsNullOrEmpty(hoursBackParam))
        {
            // Example: "6" gives 6 hours. "0", "-3" and "abc" each log a warning and keep the
            // default of 2.
            if (int.TryParse(hoursBackParam, out var parsedHoursBack) && parsedHoursBack > 0)
            {
                hoursBack = parsedHoursBack;
            }
            else
            {
                Logger.Warning("Invalid hours_back value '{hoursBackParam}', using default of 2 hours", hoursBackParam);
            }
        }


        //Agencies
        context.MergedJobDataMap.TryGetString("agencies", out var agenciesStr);

        if (agenciesStr == null)
        {
            agenciesStr = string.Empty;
        }
        // Example: " A, B,,C " becomes [A, B, C]. A missing or empty value gives an empty list,
        // which turns off agency filtering in ProcessSingleXmlFile.
        List<string> agencies = agenciesStr.Split(",")
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Select(x => x.Trim()).ToList();

        // Validate credentials for network shares
        if (IsNetworkShare(directory))
        {
            // Local paths skip this check, so any username and password given for them are not
            // used for access.
            if (!useIntegratedSecurity)
            {
                // Explicit credentials required if integrated security isn't enabled
                if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
                {
                    Logger.Error(
                        "For network share {Directory}, either enable integrated security or provide both username and password",
                        directory);
                    config = null;
                    return false;
                }
            }
        }

        // All validations passed
        config = new ConnectorConfig(
            Directory: directory,
            UseIntegratedSecurity: useIntegratedSecurity,
            Username: username,
            Password: password,
            DeleteFiles: deleteFiles,
            HoursBack: hoursBack,
            Agencies: agencies
        );

        Logger.Information("Using {AuthType} for network share access",
            useIntegratedSecurity ? "integrated security (gMSA)" : "explicit credentials");

        return true;
    }

    #endregion

    #region Directory Processing

    /// <summary>
    /// Errors are logged together with the authentication method and then rethrown, so DoWork's
    /// handler ends the reading phase. Records are added only after ProcessDirectory returns in
    /// full.
    /// </summary>
    private void ProcessNetworkShare(
        List<CADIncidentRecord> incidents,
        ConnectorConfig config)
    {
        try
        {
            if (config.UseIntegratedSecurity)
            {
                // Using integrated security (e.g., gMSA)
                Logger.Debug(
                    "Connecting to network share {Directory} using integrated security (gMSA)",
                    config.Directory);

                // No need to create a network connection - just process the directory
                // The system will use the current Windows identity (the gMSA) to access the share
                var directoryIncidents = ProcessDirectory(config);
                incidents.AddRange(directoryIncidents);
            }
            else
            {
                // Using explicit credentials
                var networkCredential = new NetworkCredential(config.Username, config.Password);
                Logger.Debug(
                    "Connecting to network share {Directory} as {Username}",
                    config.Directory, config.Username);

                // Use the ConnectToSharedFolder class with the configured credentials
                using (new ConnectToSharedFolder(config.Directory, networkCredential))
                {
                    Logger.Verbose("Successfully connected to network share {Directory}", config.Directory);
                    var directoryIncidents = ProcessDirectory(config);
                    incidents.AddRange(directoryIncidents);
                }
            }
        }
        catch (UnauthorizedAccessException ex)
        {
            var authMethod = config.UseIntegratedSecurity ? "integrated security (gMSA)" : "explicit credentials";
            Logger.Error(ex, "Access denied to network share {Directory} using {AuthMethod}",
                config.Directory, authMethod);
            throw;
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Failed to connect to network share {Directory}", config.Directory);
            throw;
        }
    }

    /// <summary>
    /// Same contract as ProcessNetworkShare, without a connection step: log the error and rethrow
    /// it.
    /// </summary>
    private void ProcessLocalDirectory(
        List<CADIncidentRecord> incidents,
        ConnectorConfig config)
    {
        try
        {
            var directoryIncidents = ProcessDirectory(config);
            incidents.AddRange(directoryIncidents);
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Failed to process local directory {Directory}", config.Directory);
            throw;
        }
    }

    /// <summary>
    /// A directory that does not exist is logged and gives an empty list instead of an exception.
    /// Listing errors are rethrown. Errors in a single file never reach this method, because
    /// ProcessSingleXmlFile returns null for them.
    /// </summary>
    private List<CADIncidentRecord> ProcessDirectory(ConnectorConfig config)
    {
        var openIncidentRecords = new List<CADIncidentRecord>();

        // Validate directory exists
        if (!Directory.Exists(config.Directory))
        {
            Logger.Error("Directory not found: {Directory}", config.Directory);
            return openIncidentRecords;
        }

        // The cutoff uses local time. With HoursBack set to 2, only files last written in the two
        // hours before the run are read. Older files are neither uploaded nor deleted.
        try
        {
            // Calculate time cut-off
            var cutoffTime = DateTime.Now.AddHours(-config.HoursBack);

            // Get files modified since the cut-off
            var files = Directory.GetFiles(config.Directory, "*.xml", SearchOption.TopDirectoryOnly)
                .Where(file => File.GetLastWriteTime(file) >= cutoffTime)
                .ToList();

            // Sort by file name (descending)
            var fileNames = files
                .OrderByDescending(Path.GetFileName)
                .ToList();

            // Only top-level *.xml files are included. Their descending file-name order becomes
            // the order of records in the upload batch.
            Logger.Debug("Found {fileCount} XML files to process", fileNames.Count);

            foreach (var file in fileNames)
            {
                // Process XML file
                var incident = ProcessSingleXmlFile(file, config);
                // A null result means the file was skipped or failed to parse; that file is left
                // out of the batch.
                if (incident != null)
                {
                    openIncidentRecords.Add(incident);
                }
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine(@"Error accessing directory: " + ex.Message);
            throw;
        }

        return openIncidentRecords;
    }

    #endregion

    #region File Processing

    /// <summary>
    /// Returns null for skipped incidents and for any parse error, which is logged. An incident is
    /// skipped when it has no EventDetails, its agency does not match, it has no completion time,
    /// or it has no parsable start time. Only completed incidents with a start time become records.
    /// </summary>
    private CADIncidentRecord? ProcessSingleXmlFile(string? filePath, ConnectorConfig? config)
    {
        try
        {
            var xmlDoc = XDocument.Load(filePath);

            var root = xmlDoc.Root;
            if (root == null)
            {
                throw new InvalidOperationException("Invalid XML file structure");
            }

            var eventDetailsElement = root.Element("EventDetails");
            var eventUnitsElement = root.Element("EventUnits");

            if (eventDetailsElement == null)
            {
                Logger.Warning("No EventDetails section found in file: {filePath}", filePath);
                return null;
            }

            // Check if agency matches if agencies list is not empty
            var agency = GetElementValue(eventDetailsElement, "AgencyCode");
            // Agency filtering applies only when agencies are configured and the file has an
            // AgencyCode. A file with no AgencyCode is kept.
            if (config.Agencies.Any() && !string.IsNullOrEmpty(agency))
            {
                // This is a substring match: a configured "FD" accepts agency codes "FD01" and
                // "XFD" alike.
                bool agencyMatched = config.Agencies.Any(configAgency =>
                    agency.Contains(configAgency));

                if (!agencyMatched)
                {
                    Logger.Debug(
                        "Skipping incident {filePath} as it does not belong to any of the configured agencies", filePath);
                    return null;
                }
            }

            var eventCompletedTime = GetElementValue(eventDetailsElement, "EventCompletedTime");
            // Open incidents are skipped and, since they produce no record, their files are never
            // deleted in this run.
            if (string.IsNullOrEmpty(eventCompletedTime))
            {
                Logger.Verbose(
                    "Skipping incident {filePath} as it does not have an EventCompletedTime (incident not completed)", filePath);
                return null;
            }

            // The value must parse under the invariant culture. An unparsable start time skips the
            // record just as a missing one does.
            var eventStartTime = ParseDateTime(GetElementValue(eventDetailsElement, "EventStartTime"));
            if (eventStartTime == null)
            {
                Logger.Debug(
                    "Skipping incident {filePath} as it does not have an incident start time associated with it", filePath);
                return null;
            }

            // An empty string instead of null gives notes and responders a non-null call-taker
            // value.
            var callTakerId = GetElementValue(eventDetailsElement, "CallTakerUserId") ?? string.Empty;
            // SysId and Number both come from CadInciNumber. ClosedAt falls back to
            // LastUnitClearTime only when EventCompletedTime is present but unparsable, since an
            // empty value was already skipped above. CallReceivedTime falls back to the start
            // time.
            var incident = new CADIncidentRecord
            {
                SysId = GetElementValue(eventDetailsElement, "CadInciNumber"),
                Number = GetElementValue(eventDetailsElement, "CadInciNumber"),
                IncidentType = GetElementValue(eventDetailsElement, "NatureDescription"),
                CallerNumber = GetElementValue(eventDetailsElement, "CallerNumber"),
                CallerName = GetElementValue(eventDetailsElement, "CallerName"),
                CallSource = GetElementValue(eventDetailsElement, "CallSource"),
                Agency = agency,
                AgencyType = null, // Not provided in the sample XML
                IncidentDate = eventStartTime,
                Disposition = GetElementValue(eventDetailsElement, "EventDispositionCode"),
                Location = GetElementValue(eventDetailsElement, "FullAddress"),
                Priority = GetElementValue(eventDetailsElement, "EventPriorityCode"),
                Latitude = GetElementValue(eventDetailsElement, "EventLatitude"),
                Longitude = GetElementValue(eventDetailsElement, "EventLongitude"),
                CallPosition = GetElementValue(eventDetailsElement, "EventStation"),
                CallTakerId = callTakerId,
                CallTakerName = GetElementValue(eventDetailsElement, "CallTakerName"),
                CallReceivedTime = ParseDateTime(GetElementValue(eventDetailsElement, "E911CallReceived")) ??
                                   eventStartTime,
                CallPickupTime = null, // Not tracked per call, just for overall event
                CallHangupTime = null, // Not tracked per call, just for overall event
                ClosedAt = ParseDateTime(GetElementValue(eventDetailsElement, "EventCompletedTime")) ??
                           ParseDateTime(GetElementValue(eventDetailsElement, "LastUnitClearTime")),
                Metadata = filePath
            };

            // Process CAD notes
            var cadNotesXml = GetElementValue(eventDetailsElement, "CadNotes");
            // A value made of just two quote characters is treated as having no notes.
            if (!string.IsNullOrEmpty(cadNotesXml) && cadNotesXml != "\"\"")
            {
                var notes = ParseCadNotes(cadNotesXml, incident.Number, callTakerId);
                incident.Notes.AddRange(notes);
            }

            // Process units (responders)
            if (eventUnitsElement != null)
            {
                // Units without a UnitCode are skipped. Example: a unit with three Person entries
                // gives three responder records that share the unit's times. A unit with no
                // Personnel element, or with no Person in it, gives one record with an empty
                // PersonnelId.
                foreach (var unit in eventUnitsElement.Elements("Unit"))
                {
                    var unitCode = GetElementValue(unit, "UnitCode");
                    if (string.IsNullOrEmpty(unitCode)) continue;

                    // First create the unit responder record
                    var unitResponder = new CADIncidentResponder
                    {
                        IncidentId = incident.Number,
                        PersonnelId = string.Empty, // Will be set to the first person if available
                        UnitName = unitCode,
                        DispatchedBy = callTakerId ?? string.Empty,
                        DispatchedAt = ParseDateTime(GetElementValue(unit, "DispatchTime")),
                        EnrouteAt = ParseDateTime(GetElementValue(unit, "EnRouteTime")),
                        ArrivedAt = ParseDateTime(GetElementValue(unit, "ArriveTime")),
                        ClearedAt = ParseDateTime(GetElementValue(unit, "ClearTime"))
                    };

                    // Add personnel if present
                    var personnelElement = unit.Element("Personnel");
                    if (personnelElement != null)
                    {
                        var persons = personnelElement.Elements("Person").ToList();
                        if (persons.Any())
                        {
                            // Use the first person as the main responder
                            var firstPerson = persons.First(); 
                            // The first person keeps the unit record even when their EmployeeKey
                            // is missing; only later persons without a key are dropped.
                            unitResponder.PersonnelId = GetElementValue(firstPerson, "EmployeeKey") ?? string.Empty;
                            incident.Responders.Add(unitResponder);


                            // Also process additional personnel for more detailed tracking
                            foreach (var person in persons.Skip(1))
                            {
                                var empKey = GetElementValue(person, "EmployeeKey");
                                if (string.IsNullOrEmpty(empKey)) continue;

                                // Times are copied from the unit record, so every person on a unit
                                // shares the same dispatch, en-route, arrival and clear times.
                                var responder = new CADIncidentResponder()
                                {
                                    IncidentId = incident.Number,
                                    PersonnelId = empKey,
                                    UnitName = unitCode,
                                    DispatchedBy = callTakerId,
                                    DispatchedAt = unitResponder.DispatchedAt,
                                    EnrouteAt = unitResponder.EnrouteAt,
                                    ArrivedAt = unitResponder.ArrivedAt,
                                    ClearedAt = unitResponder.ClearedAt
                                };

                                incident.Responders.Add(responder);
                            }
                        }
                        else
                        {
                            incident.Responders.Add(unitResponder);
                        }
                    }
                    else
                    {
                        incident.Responders.Add(unitResponder);
                    }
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

    #endregion

    #region Data Mapping Helpers

    /// <summary>
    /// Returns null both for a null parent and for a missing child element, so callers can chain
    /// lookups without checking first.
    /// </summary>
    private static string? GetElementValue(XElement element, string elementName)
    {
        if (element == null) return null;
        var value = element.Element(elementName)?.Value;
        // Missing, whitespace-only or literal "&#x20;" values all become null. Callers rely on
        // this to tell that a field is absent.
        return string.IsNullOrWhiteSpace(value) || value == "&#x20;" ? null : value;
    }

    /// <summary>
    /// Accepts any format that DateTime.TryParse understands under the invariant culture. Blank or
    /// unparsable text gives null, which callers treat as absent.
    /// </summary>
    private static DateTime? ParseDateTime(string? dateStr)
    {
        if (string.IsNullOrWhiteSpace(dateStr)) return null;

        if (!DateTime.TryParse(dateStr, CultureInfo.InvariantCulture, DateTimeStyles.None, out var result))
            return null;

        return result;
    }

    /// <summary>
    /// The text is split at markers of the form "[MM/dd/yy HH:mm:ss user]", and each marker closes
    /// the text before it. Example: "A [ts1 U1] B [ts2 U2] C" gives note A by U1 at ts1, note B by
    /// U2 at ts2, and note C by "System" with no time. Blank text before a marker adds no note, but
    /// that marker still counts as a boundary.
    /// </summary>
    private static List<CADIncidentRecordNote> ParseCadNotes(string cadNotes, string incidentId, string callTakerId)
    {
        var notes = new List<CADIncidentRecordNote>();
        if (string.IsNullOrWhiteSpace(cadNotes)) return notes;

        // This pattern [date time userId] marks the end of each note's text
        var notePattern = @"\[(\d{2}\/\d{2}\/\d{2}\s\d{2}:\d{2}:\d{2})\s([^\]]+)\]";
        var matches = System.Text.RegularExpressions.Regex.Matches(cadNotes, notePattern);

        // The whole string becomes one note, with its surrounding quote characters removed. It is
        // credited to the call taker and has no timestamp.
        if (matches.Count == 0)
        {
            // No timestamp markers found, treat the whole thing as one note
            notes.Add(new CADIncidentRecordNote
            {
                IncidentId = incidentId,
                Note = cadNotes.Trim('\"'),
                NoteBy = callTakerId,
                NoteAt = null
            });
            return notes;
        }

        // Process notes with timestamps
        for (int i = 0; i < matches.Count; i++)
        {
            var match = matches[i];
            var dateTimeStr = match.Groups[1].Value;
            var userId = match.Groups[2].Value;

            // Get the text between the previous match (or the start of string) and this one
            int startIndex;
            if (i == 0)
            {
                // For the first match, start from the beginning of the string
                startIndex = 0;
            }
            else
            {
                var previousMatch = matches[i - 1];
                // Text starts right after the previous marker, so the marker itself never appears
                // in any note.
                startIndex = previousMatch.Index + previousMatch.Length;
            }

            var endIndex = match.Index;
            var noteText = cadNotes.Substring(startIndex, endIndex - startIndex).Trim();

            // Parse timestamp
            DateTime? noteTimestamp = null;
            // The regex checks only digit shapes. A value such as month 13 fails this exact parse,
            // and the note keeps its text with a null timestamp.
            if (DateTime.TryParseExact(dateTimeStr, "MM/dd/yy HH:mm:ss", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var dt))
            {
                noteTimestamp = dt;
            }

            // Add the note if there's text
            if (!string.IsNullOrWhiteSpace(noteText))
            {
                notes.Add(new CADIncidentRecordNote
                {
                    IncidentId = incidentId,
                    Note = noteText,
                    NoteBy = userId,
                    NoteAt = noteTimestamp
                });
            }
        }

        // Check if there's text after the last timestamp
        if (matches.Count > 0)
        {
            // Text after the last marker has no marker of its own, so it is credited to "System"
            // with no time.
            var lastMatch = matches[matches.Count - 1];
            var lastMatchEnd = lastMatch.Index + lastMatch.Length;
            if (lastMatchEnd < cadNotes.Length)
            {
                var remainingText = cadNotes.Substring(lastMatchEnd).Trim();
                if (!string.IsNullOrWhiteSpace(remainingText))
                {
                    notes.Add(new CADIncidentRecordNote
                    {
                        IncidentId = incidentId,
                        Note = remainingText,
                        NoteBy = "System",
                        NoteAt = null
                    });
                }
            }
        }

        return notes;
    }

    #endregion

    /// <summary>
    /// Immutable settings built once by ValidateConfiguration and read for the whole run, including
    /// the delete step after upload.
    /// </summary>
    private record ConnectorConfig(
        string Directory,
        bool UseIntegratedSecurity,
        string? Username,
        string? Password,
        bool DeleteFiles,
        int HoursBack,
        List<string> Agencies
    );
}
