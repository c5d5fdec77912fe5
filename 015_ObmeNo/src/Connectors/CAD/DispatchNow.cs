/*
 * Reads Dispatch Now CAD incident XML files from a local folder or a UNC share, turns each
 * readable file that has a Response element into a CADIncidentRecord with notes and responder
 * timings, and uploads the batch through the base job. DoWork validates the job data into a
 * ConnectorConfig and picks ProcessNetworkShare or ProcessLocalDirectory by the path's leading
 * backslash. Both funnel into ProcessDirectory, which parses each recent file with
 * ProcessSingleXmlFile. Each record keeps its source file path in Metadata so files can be deleted
 * after a successful upload. The latest ClosedAt is kept under LastClosedTimeQueried in the run
 * data.
 */
using ObmeNo.Core;
using ObmeNo.Core.Jobs;
using ObmeNo.Core.Utils;
using ObmeNo.Models.CAD;
using Quartz;
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace ObmeNo.Connectors.CAD;

/// <summary>
/// Connector for processing Dispatch Now CAD (Computer Aided Dispatch) system XML incident files
/// </summary>
[DisallowConcurrentExecution]
[Connector("1.0.0", "DISPATCH_NOW")]
[ConnectorVariable("directory", false, typeof(string), "UNC Share / Directory")]
[ConnectorVariable("username", false, typeof(string), "Username")]
[ConnectorVariable("password", true, typeof(string), "Password")]
[ConnectorVariable("delete_files", true, typeof(bool), "Delete files after being processed")]
public class DispatchNow(IHttpClientFactory httpClientFactory, Serilog.ILogger logger, AppConnectService appConnectService, Func<Models.Data.AppDBContext> dbContextFactory) : CADConnectorJob(httpClientFactory, dbContextFactory, appConnectService, logger)
{
    /// <summary>
    /// Main execution method for the connector
    /// </summary>
    /// <param name="context">Quartz job execution context</param>
    /// <param name="lastRunData">Data from the previous run</param>
    /// <returns>Connector execution results</returns>
    public override async Task<ConnectorRunResults> DoWork(IJobExecutionContext context, Dictionary<string, object> lastRunData)
    {
        var connectorResults = new ConnectorRunResults();
        var incidentRecords = new List<CADIncidentRecord>();

        ConnectorConfig? connectorConfig = null;
        try
        {
            // On invalid configuration the run returns empty results with no upload;
            // ValidateConfiguration has already logged the reason.
            if (!ValidateConfiguration(context, out connectorConfig))
            {
                return connectorResults;
            }

            Logger.Debug("Configuration validated successfully. Directory: {Directory}, DeleteFiles: {DeleteFiles}",
                       connectorConfig.Directory, connectorConfig.DeleteFiles);

            if (IsNetworkShare(connectorConfig.Directory))
            {
                ProcessNetworkShare(incidentRecords, connectorConfig);
            }
            else
            {
                ProcessLocalDirectory(incidentRecords, connectorConfig);
            }

            Logger.Information("Completed Dispatch Now connector execution. Processed {Count} records successfully",
                       connectorResults.ProcessedRecords.Count);
        }
        catch (Exception ex)
        {
            // ProcessDirectory hands its list back only when it finishes, so an error rethrown
            // from either branch leaves incidentRecords empty and the upload below is skipped.
            Logger.Error(ex, "Unexpected error during Dispatch Now connector execution");
        }

        Logger.Information("Processing {queryTotal} incidents", incidentRecords.Count);

        bool uploadSuccessful = false;

        // With no records, nothing is uploaded and the returned Data stays empty.
        if (incidentRecords.Count > 0)
        {
            // The whole batch goes up in one call, so its single result marks every record Success
            // or Error together.
            var uploadResult = await UploadCADIncidentRecords(incidentRecords);
            uploadSuccessful = uploadResult;

            // MinValue acts as the "no closed time seen" marker tested after the loop.
            DateTime latestClosedAt = DateTime.MinValue;

            foreach (var incidentRecord in incidentRecords)
            {
                connectorResults.ProcessedRecords.Add(new ConnectorProcessedRecord
                {
                    Id = incidentRecord.SysId,
                    ProcessedAt = DateTime.Now,
                    Status = uploadSuccessful
                            ? ConnectorProcessedRecord.RecordStatus.Success
                            : ConnectorProcessedRecord.RecordStatus.Error
                });

                // Keeps the greatest ClosedAt; for records closed at 10:05 and 09:40,
                // latestClosedAt ends as 10:05.
                if (incidentRecord.ClosedAt != null)
                {
                    if (incidentRecord.ClosedAt > latestClosedAt)
                    {
                        latestClosedAt = (DateTime)incidentRecord.ClosedAt;
                    }
                }

                // Files are removed only after a successful upload with delete_files on; after a
                // failed upload they stay in place and a later run inside the two-hour window
                // reads them again.
                if (uploadSuccessful && connectorConfig?.DeleteFiles == true)
                {
                    // The share connection made for reading was closed when reading ended, so a
                    // share is connected again for the deletes.
                    ConnectToSharedFolder? deleteConnection = null;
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

                    // Metadata holds the full path set in ProcessSingleXmlFile; a failed delete is
                    // logged as a warning and the remaining files are still tried.
                    incidentRecords.ForEach(x =>
                    {
                        try
                        {
                            if (!string.IsNullOrWhiteSpace(x.Metadata))
                            {
                                File.Delete(x.Metadata);
                            }
                        }
                        catch (Exception)
                        {
                            Logger.Warning("Could not delete {fileName}", x.Metadata);
                        }
                    });

                    // Disposed only after the deletes so the share stays connected for all of
                    // them.
                    deleteConnection?.Dispose();
                }
            }

            // A new watermark is stored only when the upload succeeded and some record had
            // ClosedAt; otherwise the previous run's value is carried forward so it is not
            // dropped.
            if (uploadSuccessful && latestClosedAt != DateTime.MinValue)
            {
                connectorResults.Data[LastClosedTimeQueried] = latestClosedAt;
            }
            else if (lastRunData.ContainsKey(LastClosedTimeQueried))
            {
                connectorResults.Data[LastClosedTimeQueried] = lastRunData[LastClosedTimeQueried];
            }
        }

        return connectorResults;
    }

    /// <summary>
    /// Any path starting with a backslash, such as a UNC path "\\server\share", counts as a share;
    /// drive paths like "C:\data" do not.
    /// </summary>
    private static bool IsNetworkShare(string path)
    {
        return path.StartsWith(@"\");
    }

    /// <summary>
    /// Returns false with a null config when 'directory' is missing or a share path lacks
    /// credentials; for local paths missing username and password become empty strings.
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

        var directory = context.MergedJobDataMap.GetString("directory")!;
        context.MergedJobDataMap.TryGetString("username", out var username);
        context.MergedJobDataMap.TryGetString("password", out var password);

        // delete_files defaults to false when absent or empty; otherwise its text is converted by
        // Utils.ConvertToBool.
        bool deleteFiles = false;
        context.MergedJobDataMap.TryGetString("delete_files", out var delete);

        if (!string.IsNullOrEmpty(delete))
        {
            deleteFiles = Utils.ConvertToBool(delete);
        }

        // Credentials are demanded only for share paths, since only those open a
        // ConnectToSharedFolder connection.
        if (IsNetworkShare(directory))
        {
            if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
            {
                Logger.Error("Credentials must be set for network share: {Directory}", directory);
                config = null;
                return false;
            }
        }

        config = new ConnectorConfig(
            Directory: directory,
            Username: username ?? string.Empty,
            Password: password ?? string.Empty,
            DeleteFiles: deleteFiles
        );

        return true;
    }

    /// <summary>
    /// The using declaration keeps the share connected while ProcessDirectory reads files and
    /// disposes it on return or throw; errors are logged and rethrown so DoWork handles them.
    /// </summary>
    private void ProcessNetworkShare(List<CADIncidentRecord> incidents, ConnectorConfig config)
    {
        try
        {
            var credentials = new NetworkCredential(config.Username, config.Password);
            Logger.Debug("Connecting to network share {Directory} as {Username}",
                       config.Directory, config.Username);

            using var share = new ConnectToSharedFolder(config.Directory, credentials);
            Logger.Verbose("Successfully connected to network share {Directory}", config.Directory);

            var newIncidents = ProcessDirectory(config);
            incidents.AddRange(newIncidents);
        }
        catch (UnauthorizedAccessException ex)
        {
            Logger.Error(ex, "Access denied to network share {Directory}", config.Directory);
            throw;
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Failed to connect to network share {Directory}", config.Directory);
            throw;
        }
    }

    /// <summary>
    /// Local paths are read directly with no connection; errors are logged and rethrown to DoWork.
    /// </summary>
    private void ProcessLocalDirectory(List<CADIncidentRecord> incidents, ConnectorConfig config)
    {
        try
        {
            var newIncidents = ProcessDirectory(config);
            incidents.AddRange(newIncidents);
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Failed to process local directory {Directory}", config.Directory);
            throw;
        }
    }

    /// <summary>
    /// A missing directory yields an empty list rather than an exception, so DoWork sees zero
    /// records.
    /// </summary>
    private List<CADIncidentRecord> ProcessDirectory(ConnectorConfig config)
    {
        var incidents = new List<CADIncidentRecord>();

        if (!Directory.Exists(config.Directory))
        {
            Logger.Error("Directory not found: {Directory}", config.Directory);
            return incidents;
        }

        try
        {
            // Only files last written within the past two hours of local time are read, searching
            // subfolders too; a run at 14:00 takes files modified at 12:00 or later.
            var cutoffTime = DateTime.Now.AddHours(-2);
            // Order is by file name alone, descending, not by full path or write time.
            var xmlFiles = Directory.GetFiles(config.Directory, "*.xml", SearchOption.AllDirectories)
                                  .Where(file => File.GetLastWriteTime(file) >= cutoffTime)
                                  .OrderByDescending(Path.GetFileName)
                                  .ToList();

            Logger.Debug("Found {fileCount} XML files to process", xmlFiles.Count);

            foreach (var xmlFile in xmlFiles)
            {
                // Files that fail to read, parse or lack a Response come back null and are
                // skipped.
                var incidentRecord = ProcessSingleXmlFile(xmlFile);
                if (incidentRecord != null)
                {
                    incidents.Add(incidentRecord);
                }
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error accessing directory: {ex.Message}");
            throw;
        }

        return incidents;
    }

    /// <summary>
    /// Only IOException is caught on read, so other read errors propagate to ProcessDirectory;
    /// parse failures, a missing root and a missing Response each return null after logging.
    /// </summary>
    private CADIncidentRecord? ProcessSingleXmlFile(string filePath)
        {
        Logger.Debug("Processing XML file: {FilePath}", filePath);

        string text;
        try
        {
            text = File.ReadAllText(filePath);
        }
        catch (IOException ex)
        {
            Logger.Error(ex, "Failed to read XML file: {FilePath}", filePath);
            return null;
        }
        // Trimming before cleanup removes surrounding whitespace so the leading-character trim in
        // RemoveInvalidXmlCharacters sees the first real character.
        text = text.Trim();

        var xmlContent = RemoveInvalidXmlCharacters(text);

        XDocument document;
        try
        {
            document = XDocument.Parse(xmlContent);
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Failed to load XML file: {FilePath}", filePath);
            return null;
        }

        var root = document.Root;
        if (root == null)
        {
            Logger.Error("Invalid XML file structure: {filePath}", filePath);
            return null;
        }

        // GetElement matches by local name at any depth, so namespaces are ignored and the first
        // match wins; a missing NewObjects passes null through and ends in the Response check
        // below.
        var newObjectsElement = GetElement(root, "NewObjects");
        var responseElement = GetElement(newObjectsElement, "Response");

        if (responseElement == null)
        {
            Logger.Error("No Response element found in file: {filePath}", filePath);
            return null;
        }

        // A missing child element yields null, and every field read from it stays null.
        var callElement = GetElement(responseElement, "Call");
        var locationElement = GetElement(responseElement, "Location");
        var agencyElement = GetElement(responseElement, "Agency");
        var dispositionElement = GetElement(responseElement, "DispositionCode");
        var callItemElement = GetElement(responseElement, "CallItem");
        var processTimesElement = GetElement(responseElement, "ProcessTimes");

        // SysId and Number both come from the SequenceNumber attribute; CallTakerName is "Last,
        // First", with a missing part joined as empty text, e.g. "Smith, " when the first name is
        // absent.
        var incident = new CADIncidentRecord
        {
            Metadata = filePath,
            SysId = GetElementAttributeValue(responseElement, "SequenceNumber"),
            Number = GetElementAttributeValue(responseElement, "SequenceNumber"),
            IncidentType = GetElementAttributeValue(responseElement, "Type"),
            CallerNumber = GetElementAttributeValue(callElement, "PhoneNumber"),
            CallerName = GetElementAttributeValue(callElement, "CallerName"),
            Agency = GetElementAttributeValue(agencyElement, "Name"),
            AgencyType = GetElementAttributeValue(agencyElement, "Type"),
            IncidentDate = ParseDateTime(GetElementValue(responseElement, "IncidentCreationTime")),
            Disposition = GetElementValue(dispositionElement, "Code"),
            Location = GetElementValue(locationElement, "FreeFormatAddress"),
            Priority = GetElementAttributeValue(responseElement, "Priority"),
            Latitude = GetElementValue(locationElement, "YCoordinate"),
            Longitude = GetElementValue(locationElement, "XCoordinate"),
            CallPosition = GetElementValue(callItemElement, "WorkStationName"),
            CallTakerName = string.Join(", ", GetElementValue(callItemElement, "AgentLastName"),
                                       GetElementValue(callItemElement, "AgentFirstName")),
            CallTakerId = GetElementValue(callItemElement, "AgentDisplayName"),
            CallSource = GetElementValue(callItemElement, "Origin"),
            CallReceivedTime = ParseDateTime(GetElementValue(callElement, "CreationTime")),
            CallPickupTime = null,
            CallHangupTime = null,
            ClosedAt = ParseDateTime(GetElementValue(processTimesElement, "Completion"))
        };

        // Every IncidentNote anywhere under Response becomes a note; NoteId is a fresh GUID, so
        // the same file yields different note ids on each run.
        var incidentNoteElements = responseElement.Descendants()
                                                    .Where(x => x.Name.LocalName == "IncidentNote")
                                                    .ToList();

        if (incidentNoteElements.Any())
        {
            foreach (var noteElement in incidentNoteElements)
            {
                var incidentNote = new CADIncidentRecordNote
                {
                    NoteId = Guid.NewGuid().ToString(),
                    IncidentId = incident.Number,
                    Note = GetElementValue(noteElement, "Info"),
                    NoteBy = GetElementValue(noteElement, "AgentName"),
                    NoteAt = ParseDateTime(GetElementValue(noteElement, "TimeStamp1"))
                };

                incident.Notes.Add(incidentNote);
            }
        }

        // Activities are grouped by their first ResourceName descendant; activities without one
        // all share a null name and form one responder with a null UnitName.
        var resourceActivityElements = responseElement.Descendants()
                                                        .Where(x => x.Name.LocalName == "ResourceActivity")
                                                        .ToList();

        var responders = resourceActivityElements.Select(x =>
            x.Descendants().FirstOrDefault(y => y.Name.LocalName == "ResourceName")?.Value)
                                                    .Distinct()
                                                    .ToList();

        if (responders.Any())
        {
            foreach (var unit in responders)
            {
                var responder = new CADIncidentResponder
                {
                    UnitName = unit
                };

                var responderStatuses = resourceActivityElements
                    .Where(x => x.Descendants().FirstOrDefault(y => y.Name.LocalName == "ResourceName")?.Value == unit)
                    .ToList();

                // A later activity with the same status overwrites an earlier one, so the last in
                // document order wins; statuses other than the four exact-case strings are
                // ignored.
                foreach (var status in responderStatuses)
                {
                    var statusType = GetElementValue(status, "Status");

                    switch (statusType)
                    {
                        case "Dispatched":
                            responder.DispatchedAt = ParseDateTime(GetElementValue(status, "TimeStamp"));
                            responder.DispatchedBy = GetElementValue(status, "AgentName");
                            break;
                        case "Enroute":
                            responder.EnrouteAt = ParseDateTime(GetElementValue(status, "TimeStamp"));
                            break;
                        case "On Scene":
                            responder.ArrivedAt = ParseDateTime(GetElementValue(status, "TimeStamp"));
                            break;
                        case "Cleared":
                            responder.ClearedAt = ParseDateTime(GetElementValue(status, "TimeStamp"));
                            // PersonnelId takes the agent named on the Cleared entry, not the
                            // dispatcher.
                            responder.PersonnelId = GetElementValue(status, "AgentName");
                            break;
                    }
                }

                incident.Responders.Add(responder);
            }
        }

        return incident;
    }

    /// <summary>
    /// Trims a fixed set of characters from both ends only, then applies the two regex passes to
    /// the whole text.
    /// </summary>
    private static string RemoveInvalidXmlCharacters(string input)
    {
        input = input.Trim('\uFEFF', '\0', '\uFFFE', 'ÿ', 'þ', 'ï', '»', '¿');

        // Removes single-hex-digit numeric character references to control characters that XML 1.0
        // rejects, e.g. "&#x1;" or "&#8;". Multi-digit references such as "&#x1F;" are not matched
        // by this pattern.
        input = Regex.Replace(input, @"&#x[0-8BCEFcef];|&#[0-8BCEFcef];", "", RegexOptions.IgnoreCase);

        // Deletes every character that falls outside the ranges listed in the pattern.
        input = Regex.Replace(input, @"[^\x09\x0A\x0D\x20-\uD7FF\uE000-\uFFFD\u10000-\u10FFFF]", "");

        return input;
    }

    /// <summary>
    /// Accepting null lets callers chain lookups without checks at each step.
    /// </summary>
    private static XElement? GetElement(XElement? element, string elementName)
    {
        if (element == null)
        {
            return null;
        }

        return element.Descendants().FirstOrDefault(x => x.Name.LocalName == elementName);
    }

    /// <summary>
    /// Value returns the concatenated text of the matched element and all its descendants.
    /// </summary>
    private static string? GetElementValue(XElement? element, string elementName)
    {
        if (element == null)
        {
            return null;
        }

        return element.Descendants().FirstOrDefault(x => x.Name.LocalName == elementName)?.Value;
    }

    private static string? GetElementAttributeValue(XElement? element, string attributeName)
    {
        return element?.Attribute(attributeName)?.Value;
    }

    /// <summary>
    /// Blank or unparseable text gives null; with invariant culture and DateTimeStyles.None, a
    /// string with an offset is converted to local time and one without stays Unspecified.
    /// </summary>
    private static DateTime? ParseDateTime(string? dateStr)
    {
        if (string.IsNullOrWhiteSpace(dateStr))
        {
            return null;
        }

        if (DateTime.TryParse(dateStr, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsedDate))
        {
            return parsedDate;
        }

        return null;
    }

    /// <summary>
    /// Username and Password are empty strings for local directories, set by ValidateConfiguration.
    /// </summary>
    private record ConnectorConfig(
        string Directory,
        string Username,
        string Password,
        bool DeleteFiles
    );
}
