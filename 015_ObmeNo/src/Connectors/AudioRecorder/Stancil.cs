/*
 * Scheduled connector job that finds dated archive folders of recorded audio, reads each folder's
 * index, and uploads the recordings whose channel matches the configured call-taker positions.
 * DoWork reads the job settings and, for a credentialed shared folder, keeps a
 * ConnectToSharedFolder connection open while DoProcess picks one folder per lookback day and
 * hands the folders to Process. Process loads the keys already marked uploaded for this connector,
 * then reads each folder's index from SQLite or XML into Recording rows for ProcessRecordings.
 * Recordings without a call group are uploaded one at a time, while a call group of exactly two is
 * first mixed into one mono temporary file. ProcessFile filters by position, uploads, and checks
 * the item log for success, and every outcome that is not a skip becomes an entry in the run
 * results.
 */
using System.Globalization;
using System.Net;
using System.Runtime.InteropServices;
using System.Xml.Linq;
using Dapper;
using ObmeNo.Core;
using ObmeNo.Core.Jobs;
using ObmeNo.Core.Utils;
using ObmeNo.Models.AppConnect.AudioRecording;
using ObmeNo.Models.Data;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using MimeMapping;
using Quartz;
using Quartz.Util;

namespace ObmeNo.Connectors.AudioRecorder;

/// <summary>
/// Quartz will not start a second run of this job while one is still running. The lookback_days
/// default of 2 declared below matches the fallback that DoWork uses when the value is missing or
/// invalid.
/// </summary>
[DisallowConcurrentExecution]
[Connector("1.0.2", "STANCIL")]
[ConnectorVariable("directory", false, typeof(string), "Directory*")]
[ConnectorVariable("integrated_security", false, typeof(bool), "Use integrated security", Scope = VariableScope.Both)]
[ConnectorVariable("username", false, typeof(string), "Username")]
[ConnectorVariable("password", true, typeof(string), "Password")]
[ConnectorVariable("calltaker.positions", false, typeof(string), "Call Taker Positions", Scope = VariableScope.Both)]
[ConnectorVariable("use_xml_index", true, typeof(bool), "Use XML Index Files Instead of SQLite", Scope = VariableScope.Both)]
[ConnectorVariable("lookback_days", false, typeof(int), "Lookback Days", DefaultValue = "2", Scope = VariableScope.Both)]
public class Stancil : AudioRecorderJob
{
    public Stancil(IHttpClientFactory httpClientFactory, Func<AppDBContext> dbContextFactory, AppConnectService appConnectService, Serilog.ILogger logger) : base(httpClientFactory, dbContextFactory, appConnectService, logger)
    {
    }

    /// <summary>
    /// One indexed recording. Dapper fills it from the SQLite query's column aliases, and
    /// ParseRecordingFromXml builds it from XML elements. StartDateTime holds the numeric form that
    /// DateTimeUtils.ConvertFromJulianDate turns back into a DateTime.
    /// </summary>
    public class Recording
    {
        public required string ChannelName { get; set; }
        public required double StartDateTime { get; set; }
        public required string RelativePath { get; set; }
        public required string FileName { get; set; }
        /// <summary>
        /// Recordings that share a non-blank CallGroup are handled together in ProcessRecordings.
        /// Recordings with a null or blank CallGroup are uploaded on their own.
        /// </summary>
        public string? CallGroup { get; set; }
    }

    /// <summary>
    /// Returns an empty result when a required setting is missing or the shared-folder login fails.
    /// Otherwise DoProcess adds one processed record for each file it uploads or fails on.
    /// </summary>
    public override async Task<ConnectorRunResults> DoWork(IJobExecutionContext context, Dictionary<string, object> lastRunData)
    {
        var result = new ConnectorRunResults();

        // The directory is the only setting that is checked as required. The GetString result
        // below depends on this check.
        if (!QuartzUtils.CheckParams(Logger, context, new[] { "directory" }))
        {
            return result;
        }

        var directory = context.MergedJobDataMap.GetString("directory")!;
        var integratedSecurity = QuartzUtils.IsConnectorParameterTrue(context, "integrated_security");
        context.MergedJobDataMap.TryGetString("username", out string? userName);
        context.MergedJobDataMap.TryGetString("password", out string? password);
        context.MergedJobDataMap.TryGetString("calltaker.positions", out string? callTakerPositions);

        // An empty position string is still passed on. In Process, Split(',') turns it into a
        // single empty entry, and since every channel name contains the empty string, no position
        // filter means every channel matches.
        if (callTakerPositions == null)
        {
            callTakerPositions = string.Empty;
        }

        // XML indexing is used only when the setting is present, non-empty and converts to true.
        // Otherwise the SQLite index is read.
        bool useXmlIndex = false;
        if (context.MergedJobDataMap.TryGetString("use_xml_index", out string? useXmlIndexStr))
        {
            if (!string.IsNullOrEmpty(useXmlIndexStr))
            {
                useXmlIndex = Utils.ConvertToBool(useXmlIndexStr);
            }
        }

        int lookbackDays = 2;
        if (context.MergedJobDataMap.TryGetString("lookback_days", out string? lookbackDaysStr))
        {
            if (!string.IsNullOrEmpty(lookbackDaysStr) && int.TryParse(lookbackDaysStr, out int parsedLookbackDays))
            {
                // Values of zero, negative values and unparsable text keep the default of 2. For
                // example, "0" still gives two days.
                if (parsedLookbackDays >= 1)
                {
                    lookbackDays = parsedLookbackDays;
                }
            }
        }

        // A UNC path needs either integrated security or both credentials. Local paths ignore the
        // username and password entirely.
        if (directory.StartsWith(@"\\")) // shared folder
        {
            if (!integratedSecurity)
            {
                if (string.IsNullOrEmpty(userName) || string.IsNullOrEmpty(password))
                {
                    Logger.Error("For a shared folder source, either use integrated security or supply both username and password");
                    return result;
                }
            }

            if (integratedSecurity)
            {
                await DoProcess(result, directory, callTakerPositions, useXmlIndex, lookbackDays);
            }
            else
            {
                ConnectToSharedFolder connectToSharedFolder;
                try
                {
                    var credentials = new NetworkCredential(userName, password);
                    Logger.Verbose("Connecting to {directory} as {userName}", directory, userName);
                    // Creating the connection performs the login. A failure here is logged and
                    // ends the run before any folder is read.
                    connectToSharedFolder = new ConnectToSharedFolder(directory, credentials);
                    Logger.Verbose("Connected to {directory} as {userName}", directory, userName);
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "Error while authenticating to the shared folder source");
                    return result;
                }

                // The connection is disposed only after DoProcess finishes, so it stays open for
                // every file read and upload in the run.
                using (connectToSharedFolder)
                {
                    await DoProcess(result, directory, callTakerPositions!, useXmlIndex, lookbackDays);
                }
            }
        }
        else
        {
            await DoProcess(result, directory, callTakerPositions, useXmlIndex, lookbackDays);
        }

        return result;
    }

    private async Task DoProcess(ConnectorRunResults result, string directory, string callTakerPositions, bool useXmlIndex, int lookbackDays)
    {
        if (this.Configuration == null)
        {
            Logger.Warning("Invalid connector configuration");
            return;
        }

        // Only an error is logged here. Processing still continues to the folder search below.
        if (!Directory.Exists(directory))
        {
            Logger.Error("Root directory not found: {directory}", directory);
        }

        var enumerationOptions = new EnumerationOptions() { RecurseSubdirectories = false };

        // Each offset from 0 to lookbackDays-1 becomes a local date name used as an exact search
        // pattern in the top level only. With lookbackDays=2, the search covers today's and
        // yesterday's folders, so up to two folders are returned.
        var dir = Enumerable.Range(0, lookbackDays)
                .Select(offset => DateTime.Now.AddDays(-offset).ToString("yyyy-MM-dd"))
                .SelectMany(pattern => Directory.GetDirectories(directory, pattern, enumerationOptions))
                .ToArray();

        await Process(result, dir, callTakerPositions, useXmlIndex);
    }

    private async Task Process(ConnectorRunResults results, string[] archivalDirectories, string callTakerPositions, bool useXmlIndex)
    {
        if (this.Configuration == null)
        {
            Logger.Warning("Invalid connector configuration");
            return;
        }

        Logger.Verbose("Processing {archivalDirectories}", string.Join(",", archivalDirectories));

        // A separate context is used here. It is disposed when Process returns.
        await using var dbContext = this.DbContextFactory();

        // The list is loaded once per run and is not refreshed. Files uploaded during this run are
        // instead checked one at a time by WasFileUploaded. The keys are compared against
        // Recording.FileName.
        var uploadedItems = dbContext.ConnectorItemLogs.AsNoTracking().Where(x => x.ConnectorId == this.Configuration.Id && x.UploadedAt != null).Select(x => x.Key).ToList();

        // Entries are trimmed, so "A, B" gives the filters "A" and "B". ProcessFile matches them
        // as case-insensitive substrings of the channel name.
        var callTakerPositionList = callTakerPositions.Split(',').Select(x => x.Trim()).ToList();

        foreach (var archivalDirectory in archivalDirectories)
        {
            var info = new DirectoryInfo(archivalDirectory);

            // Parse date from directory name (yyyy-MM-dd format)
            if (!DateTime.TryParseExact(info.Name, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
            {
                Logger.Error("Could not parse the archival folder name {archivalDirectory}", archivalDirectory);
                continue;
            }

            List<Recording> recordingList;
            if (useXmlIndex)
            {
                recordingList = await ProcessXmlIndex(archivalDirectory);
            }
            else
            {
                // SQLite errors are caught here because ProcessSqliteIndex does no handling of its
                // own. ProcessXmlIndex already turns its own failures into an empty list.
                try
                {
                    recordingList = await ProcessSqliteIndex(archivalDirectory);
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "Error processing SQLite index file in {archivalDirectory}", archivalDirectory);
                    recordingList = new List<Recording>();
                }
            }

            // An empty list covers a missing or unreadable index as well as a folder with no
            // recordings.
            if (recordingList.Count == 0)
            {
                Logger.Warning("No recordings found in {archivalDirectory}", archivalDirectory);
            }
            else
            {
                await ProcessRecordings(results, recordingList, archivalDirectory, callTakerPositionList, uploadedItems);
            }
        }
    }

    /// <summary>
    /// Reads INDEX.SQX read-only with a shared cache. Because there is no error handling here, any
    /// exception, for example when the file cannot be opened, is caught by Process, which then
    /// treats the folder as having no recordings.
    /// </summary>
    private static async Task<List<Recording>> ProcessSqliteIndex(string archivalDirectory)
    {
        var indexDbPath = Path.Combine(archivalDirectory, "INDEX.SQX");

        var connectionStringBuilder = new SqliteConnectionStringBuilder
        {
            DataSource = indexDbPath,
            Mode = SqliteOpenMode.ReadOnly,
            Cache = SqliteCacheMode.Shared
        };

        await using var connection = new SqliteConnection(connectionStringBuilder.ConnectionString);

        // Only Recordings rows that have a RecordingAttribute named 'channelname' with the same Id
        // are returned, and that attribute's value becomes ChannelName. The column aliases must
        // match the Recording property names for Dapper to map them.
        return connection.Query<Recording>(
                    "SELECT ra.AttributeValue AS 'ChannelName', r.StartDateTime, r.RelativePath, r.FileName, r.CallGroup FROM Recordings r LEFT OUTER JOIN RecordingAttribute ra ON ra.Id = r.Id WHERE ra.AttributeName = 'channelname';")
            .ToList();
    }

    /// <summary>
    /// Errors are never thrown from here. A missing file, a missing root or a load failure each
    /// give an empty list, and a bad element is skipped while the others are kept.
    /// </summary>
    private async Task<List<Recording>> ProcessXmlIndex(string archivalDirectory)
    {
        var xmlPath = Path.Combine(archivalDirectory, "INDEX.IDX");

        if (!File.Exists(xmlPath))
        {
            Logger.Warning("XML index file not found: {xmlPath}", xmlPath);
            return new List<Recording>();
        }

        try
        {
            // XDocument.Load is synchronous, so it runs on the thread pool to keep the async
            // caller from blocking.
            var doc = await Task.Run(() => XDocument.Load(xmlPath));
            var root = doc.Root;

            if (root == null)
            {
                Logger.Error("Invalid XML structure in {xmlPath}", xmlPath);
                return new List<Recording>();
            }

            var recordings = new List<Recording>();

            // Only direct children of the root named recordingdetails are read. Each one becomes
            // at most one Recording.
            foreach (var recordingElement in root.Elements("recordingdetails"))
            {
                try
                {
                    var recording = ParseRecordingFromXml(recordingElement);
                    if (recording != null)
                    {
                        recordings.Add(recording);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Warning(ex, "Error parsing recording element in {xmlPath}", xmlPath);
                    continue;
                }
            }

            return recordings;
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Error processing XML index file: {xmlPath}", xmlPath);
            return new List<Recording>();
        }
    }

    /// <summary>
    /// Returns null when the starttime attribute or the channelname field is missing, or when the
    /// time cannot be parsed. A missing relativepath or filename becomes an empty string, and a
    /// missing callgroup stays null, which means the recording is handled on its own.
    /// </summary>
    private Recording? ParseRecordingFromXml(XElement recordingElement)
    {
        try
        {
            // Find fields by name attribute
            var channelNameField = recordingElement.Elements("field").FirstOrDefault(f => f.Attribute("name")?.Value == "channelname");
            var relativePathField = recordingElement.Elements("field").FirstOrDefault(f => f.Attribute("name")?.Value == "relativepath");
            var fileNameField = recordingElement.Elements("field").FirstOrDefault(f => f.Attribute("name")?.Value == "filename");
            var callGroupField = recordingElement.Elements("field").FirstOrDefault(f => f.Attribute("name")?.Value == "callgroup");

            // Get StartDateTime from attribute
            string? startTimeStr = recordingElement.Attribute("starttime")?.Value;

            if (string.IsNullOrEmpty(startTimeStr) || channelNameField == null)
            {
                return null;
            }

            // Parse Stancil DateTime format (e.g., "2025-12-31T22:18:16.000" or "2025-12-31T22:18:16")
            DateTime? startDateTime = ParseStancilDateTime(startTimeStr);

            if (startDateTime == null)
            {
                Logger.Warning("Could not parse starttime: {startTime}", startTimeStr);
                return null;
            }

            // Convert to Julian date for consistency
            var startDateTimeJulian = DateTimeUtils.ConvertToJulianDate(startDateTime.Value);

            return new Recording
            {
                ChannelName = channelNameField.Value,
                StartDateTime = startDateTimeJulian,
                RelativePath = relativePathField?.Value ?? string.Empty,
                FileName = fileNameField?.Value ?? string.Empty,
                CallGroup = callGroupField?.Value
            };
        }
        catch (Exception ex)
        {
            Logger.Warning(ex, "Error parsing individual recording XML element");
            return null;
        }
    }

    /// <summary>
    /// Tries four exact invariant-culture formats in order, then falls back to a general invariant
    /// parse. Returns null for blank or unparsable input.
    /// </summary>
    private static DateTime? ParseStancilDateTime(string dateTimeStr)
    {
        if (string.IsNullOrWhiteSpace(dateTimeStr))
        {
            return null;
        }

        try
        {
            // Format: "2025-12-31T22:18:16:000" -> "2025-12-31T22:18:16.000"
            // Replace last colon-separated part (milliseconds) with dot notation
            var lastColonIndex = dateTimeStr.LastIndexOf(':');
            // In "yyyy-MM-ddTHH:mm:ss:fff" the last colon is at index 19, so it becomes a dot and
            // the ".fff" format matches. In "yyyy-MM-ddTHH:mm:ss" the last colon is at index 16,
            // so the string is left unchanged.
            if (lastColonIndex > 16) // Make sure this isn't the colon before the seconds
            {
                dateTimeStr = dateTimeStr.Substring(0, lastColonIndex) + "." + dateTimeStr.Substring(lastColonIndex + 1);
            }

            // Try different parsing formats
            var formats = new[]
            {
                "yyyy-MM-ddTHH:mm:ss.fff",
                "yyyy-MM-ddTHH:mm:ss",
                "yyyy-MM-dd HH:mm:ss.fff",
                "yyyy-MM-dd HH:mm:ss"
            };

            foreach (var format in formats)
            {
                if (DateTime.TryParseExact(dateTimeStr, format, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed))
                {
                    return parsed;
                }
            }

            // Fallback: try standard DateTime.Parse
            if (DateTime.TryParse(dateTimeStr, CultureInfo.InvariantCulture, DateTimeStyles.None, out var result))
            {
                return result;
            }

            return null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Handles ungrouped recordings first and call groups second. Each upload, failure or failed
    /// mix adds a processed record, while skipped items add nothing.
    /// </summary>
    private async Task ProcessRecordings(ConnectorRunResults results, List<Recording> recordingList, string archivalDirectory, List<string> callTakerPositionList, List<string> uploadedItems)
    {
        var individualRecordings = recordingList.Where(x => string.IsNullOrWhiteSpace(x.CallGroup) && !uploadedItems.Contains(x.FileName)).ToList();

        foreach (var individualFile in individualRecordings)
        {
            if (uploadedItems.Contains(individualFile.FileName))
            {
                Logger.Verbose("Skipping file because it has already been uploaded.");
                continue;
            }

            // The first 11 characters of RelativePath are dropped before it is joined between the
            // archival folder and the file name.
            var fileName = Path.Combine(archivalDirectory, individualFile.RelativePath[11..], individualFile.FileName);
            var dateTime = DateTimeUtils.ConvertFromJulianDate(individualFile.StartDateTime);

            var result = await ProcessFile(fileName, individualFile.FileName, dateTime, individualFile.ChannelName, callTakerPositionList, false);

            if (result != null)
            {
                results.ProcessedRecords.Add(new()
                {
                    Id = individualFile.FileName,
                    ProcessedAt = DateTime.Now,
                    Status = result.Value
                });
            }
        }

        // Grouping uses the exact CallGroup text. Only groups with one or two members lead to an
        // upload.
        var groupedRecordings = recordingList.Where(x => !string.IsNullOrWhiteSpace(x.CallGroup)).GroupBy(x => x.CallGroup).ToList();

        foreach (var channelGroup in groupedRecordings)
        {
            string? filePath = null;
            Recording? individualFile = null;
            bool deleteFile = false;

            Logger.Verbose("Processing {channelGroup}", channelGroup.Key);
            // A group with one member is uploaded directly from its own path, the same way as an
            // ungrouped recording.
            if (channelGroup.Count() == 1)
            {
                individualFile = channelGroup.First();

                filePath = Path.Combine(
                    archivalDirectory,
                    individualFile.RelativePath[11..],
                    individualFile.FileName
                );

                if (uploadedItems.Contains(individualFile.FileName))
                {
                    Logger.Verbose("Skipping file because it has already been uploaded.");
                    continue;
                }
            }
            else if (channelGroup.Count() == 2)
            {
                Logger.Verbose("Multiple recordings found for call group {callGroup}", channelGroup.Key);
                // Sorting by start time makes the earlier recording rec1. Its FileName becomes
                // both the mixed file's name and the upload key, and its start time becomes the
                // call time.
                var recordings = channelGroup.OrderBy(x => x.StartDateTime).ToList();
                var rec1 = recordings[0];
                var file1DateTime = DateTimeUtils.ConvertFromJulianDate(rec1.StartDateTime);
                var file1Path = Path.Combine(
                    archivalDirectory,
                    rec1.RelativePath[11..],
                    rec1.FileName
                );

                var rec2 = recordings[1];
                var file2DateTime = DateTimeUtils.ConvertFromJulianDate(rec2.StartDateTime);
                var file2Path = Path.Combine(
                    archivalDirectory,
                    rec2.RelativePath[11..],
                    rec2.FileName
                );

                // The mixed file is written under a temp folder in the process working directory.
                // It is removed only after ProcessFile confirms the upload.
                var mixdFilePath = Path.Combine(Environment.CurrentDirectory, "temp", rec1.FileName);
                individualFile = rec1;

                if (uploadedItems.Contains(individualFile.FileName))
                {
                    Logger.Verbose("Skipping file because it has already been uploaded.");
                    continue;
                }

                // When either file is missing, the group is skipped without a record, so a later
                // run can try again if both files appear.
                if (File.Exists(file1Path) && File.Exists(file2Path))
                {
                    try
                    {
                        WavUtils.MixAudioFiles(file1Path, file2Path, mixdFilePath, file1DateTime, file2DateTime, WavUtils.MixingType.MixToMono);
                        filePath = mixdFilePath;
                        deleteFile = true;
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex, "Error while processing call group {callGroup}. File1: {file1Path}. File2: {file2Path}", channelGroup.Key, file1Path, file2Path);
                        // A failed mix is recorded as a failure under the earlier recording's
                        // FileName, and no upload is attempted.
                        results.ProcessedRecords.Add(new()
                        {
                            Id = individualFile.FileName,
                            ProcessedAt = DateTime.Now,
                            Status = ConnectorProcessedRecord.RecordStatus.FAILURE
                        });
                        continue;
                    }
                }
                else
                {
                    Logger.Verbose("Skipping, could not find both files for call group {callGroup}. File1: {file1Path}. File2: {file2Path}", channelGroup.Key, file1Path, file2Path);
                    continue;
                }
            }
            else
            {
                // Groups of three or more leave individualFile and filePath null, so the check
                // below skips them without adding a record.
                Logger.Verbose("Could not process call group {callGroup}", channelGroup.Key);
            }

            if (individualFile == null || filePath == null)
            {
                Logger.Debug("Skipping");
                continue;
            }

            var dateTime = DateTimeUtils.ConvertFromJulianDate(individualFile.StartDateTime);
            var processedResult = await ProcessFile(filePath, individualFile.FileName, dateTime, individualFile.ChannelName, callTakerPositionList, deleteFile);

            if (processedResult != null)
            {
                results.ProcessedRecords.Add(new()
                {
                    Id = individualFile.FileName,
                    ProcessedAt = DateTime.Now,
                    Status = processedResult.Value
                });
            }
        }
    }

    /// <summary>
    /// Returns null for a skip, meaning an empty channel or no position match, so the caller adds
    /// no record. Returns FAILURE when the file is missing, the upload cannot be confirmed or an
    /// exception occurs, and SUCCESS only after confirmation.
    /// </summary>
    private async Task<ConnectorProcessedRecord.RecordStatus?> ProcessFile(string fileName, string id, DateTime dateTime, string channelName, List<string> callTakerPositionList, bool deleteFile)
    {
        Logger.Verbose("{fileName}: {channelName}", fileName, channelName);

        if (string.IsNullOrWhiteSpace(channelName))
        {
            Logger.Verbose("Channel name is empty. Skipping file.");
            return null;
        }

        // The position filter runs before the file-existence check, so recordings on unmatched
        // channels are never reported as failures.
        if (!callTakerPositionList.Any(s => channelName.Contains(s, StringComparison.OrdinalIgnoreCase)))
        {
            Logger.Verbose("Channel {channelName} does not match any position filter. Skipping file.", channelName);
            return null;
        }

        if (!Path.Exists(fileName))
        {
            Logger.Warning("Filename {fileName} does not exist.", fileName);
            return ConnectorProcessedRecord.RecordStatus.FAILURE;
        }

        try
        {
            Logger.Verbose("File matches CallPosition pattern.");

            // Both the received time and the pickup time are set from the single recording start
            // time.
            var audioInfo = new CFSAudioInfo()
            {
                CallId = id,
                AniCallerNumber = null,
                Position = channelName,
                CallTakerChannelNum = null,
                CallReceivedAt = dateTime,
                CallPickupTime = dateTime
            };

            var mimeType = MimeUtility.GetMimeMapping(fileName);

            await UploadAudioFile(audioInfo, fileName, mimeType);

            // Success is decided by the item log table, not by the awaited upload call.
            var uploadedSuccessfully = await WasFileUploaded(id);
            if (!uploadedSuccessfully)
            {
                return ConnectorProcessedRecord.RecordStatus.FAILURE;
            }

            // Deletion happens only after a confirmed upload, so a mixed temporary file is kept
            // when the upload fails. A failed delete is only logged and does not change the
            // SUCCESS result.
            if (deleteFile)
            {
                try
                {
                    File.Delete(fileName);
                }
                catch (Exception ex)
                {
                    Logger.Warning(ex, "Uploaded file {fileName}, but failed to delete temporary file", fileName);
                }
            }

            return ConnectorProcessedRecord.RecordStatus.SUCCESS;
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Error processing file {fileName}", fileName);
            return ConnectorProcessedRecord.RecordStatus.FAILURE;
        }
    }

    /// <summary>
    /// Uses a new context so it sees log rows written during this run. It returns false when there
    /// is no configuration, which ProcessFile reports as a failure.
    /// </summary>
    private async Task<bool> WasFileUploaded(string id)
    {
        if (this.Configuration == null) 
        {
            return false;
        }
        
        await using var dbContext = this.DbContextFactory();

        return await dbContext.ConnectorItemLogs.AsNoTracking().AnyAsync(x => x.ConnectorId == this.Configuration.Id && x.Key == id && x.UploadedAt != null);
    }
}
