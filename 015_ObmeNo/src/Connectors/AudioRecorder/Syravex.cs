/*
 * Scheduled connector that finds recent WAV call recordings under a local folder or an
 * authenticated network share, pairs each one with an XML or DAT metadata file of the same base
 * name, maps that metadata into a CFSAudioInfo and uploads the audio. DoWork validates the job
 * parameters into a ConnectorConfig. ProcessDirectory then chooses the folders to scan: either
 * each channel subfolder of the root, or the most recent top-level folders when the newer layout
 * is enabled. GetRecentRecordings walks each folder and its highest-numbered subfolders, and
 * ProcessFiles maps, filters and uploads every recording it returns. Successful uploads are added
 * to the shared ConnectorRunResults, while a failure on one file is logged and does not stop the
 * rest.
 */
using ObmeNo.Core;
using ObmeNo.Core.Jobs;
using ObmeNo.Core.Utils;
using ObmeNo.Models.AppConnect.AudioRecording;
using Microsoft.Extensions.Logging;
using MimeMapping;
using Quartz;
using Quartz.Util;
using Serilog;
using System.Net;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using static ObmeNo.Core.Utils.DirectoryTraversalUtils;
namespace ObmeNo.Connectors.AudioRecorder;

// Quartz will not start a second run of this job while one is still executing, so two runs never
// scan and upload the same recordings at the same time.
[DisallowConcurrentExecution]
[Connector(version: "1.0.1", type: "SYRAVEX")]
[ConnectorVariable(name: "directory", isSensitive: false, type: typeof(string), caption: "Root Directory / Share")]
[ConnectorVariable(name: "username", isSensitive: false, type: typeof(string), caption: "Username")]
[ConnectorVariable(name: "password", isSensitive: true, type: typeof(string), caption: "Password")]
[ConnectorVariable(name: "calltaker.positions", isSensitive: false, type: typeof(string), caption: "Call Taker Positions", Scope = VariableScope.Both)]
[ConnectorVariable(name: "channel_numbers", isSensitive: false, type: typeof(string), caption: "Channel Numbers", Scope = VariableScope.Both)]
[ConnectorVariable(name: "useagentid", isSensitive: false, type: typeof(bool), caption: "Use Agent Id instead of Position", Scope = VariableScope.Both)]
[ConnectorVariable(name: "useagentname", isSensitive: false, type: typeof(bool), caption: "Use Agent Name instead of Position", Scope = VariableScope.Both)]
[ConnectorVariable(name: "position.useemployeename", isSensitive: false, type: typeof(bool), caption: "Use Employee Name instead of Position", Scope = VariableScope.Both)]
[ConnectorVariable(name: "usenewdirectorystructure", isSensitive: false, type: typeof(bool), caption: "Use New Version of Syravex XML Directory Structure", Scope = VariableScope.Both)]
[ConnectorVariable(name: "max_folders_to_process", isSensitive: false, type: typeof(int), caption: "Maximum number of recent folders to process (default: 10)", Scope = VariableScope.Both)]
public class Syravex : AudioRecorderJob
{
    #region File Processing Configuration

    /// <summary>
    /// Maximum age in hours for files to be considered for processing
    /// </summary>
    private const int MaxFileAgeHours = 12;

    /// <summary>
    /// File extension for audio WAV files (with asterisk wildcard)
    /// </summary>
    private const string FileExtensionWav = "*.wav";

    /// <summary>
    /// File extension for XML metadata files (with dot)
    /// </summary>
    private const string FileExtensionXml = ".xml";

    /// <summary>
    /// File extension for DAT metadata files (with dot)
    /// </summary>
    private const string FileExtensionDat = ".dat";

    /// <summary>
    /// Default maximum number of folders to process to prevent system overload
    /// </summary>
    private const int DefaultMaxFoldersToProcess = 10;

    #endregion

    // All dependencies are passed straight to AudioRecorderJob, which supplies Logger and
    // UploadAudioFile to the methods below.
    public Syravex(
        IHttpClientFactory httpClientFactory,
        Func<Models.Data.AppDBContext> dbContextFactory,
        AppConnectService appConnectService,
        Serilog.ILogger logger)
    : base(httpClientFactory, dbContextFactory, appConnectService, logger)
    {
    }

    // Returns the same results object that the processing methods fill. Exceptions are logged
    // rather than rethrown, so the caller still gets every record added before a failure.
    public override async Task<ConnectorRunResults> DoWork(IJobExecutionContext context,
        Dictionary<string, object> lastRunData)
    {
        Logger.Information("Starting Syravex connector execution");
        var result = new ConnectorRunResults();

        try
        {
            // An invalid configuration has already been logged by ValidateConfiguration, so the
            // run simply returns an empty result.
            if (!ValidateConfiguration(context, out ConnectorConfig config))
            {
                return result;
            }

            Logger.Debug("Configuration validated successfully. Directory: {Directory}, UseAgentId: {UseAgentId}, MaxFoldersToProcess: {MaxFoldersToProcess}",
                config.Directory, config.UseAgentId, config.MaxFoldersToProcess);

            // A leading backslash means a UNC share, which needs credentials and a connection
            // scope; any other path is read directly.
            if (IsNetworkShare(config.Directory))
            {
                await ProcessNetworkShare(result, config);
            }
            else
            {
                await ProcessLocalDirectory(result, config);
            }

            Logger.Information("Completed Syravex connector execution. Processed {Count} records successfully",
                result.ProcessedRecords.Count);
        }
        catch (Exception ex)
        {
            // Errors rethrown by ProcessNetworkShare and ProcessLocalDirectory end up here, which
            // ends the run while keeping any partial results.
            Logger.Error(ex, "Unexpected error during Syravex connector execution");
        }

        return result;
    }

    // Reads the job data map into an immutable ConnectorConfig and returns false, with config set
    // to null, on any rule violation. Only "directory" is required. Optional strings become empty
    // strings, boolean flags default to false, and the folder limit defaults to 10.
    private bool ValidateConfiguration(IJobExecutionContext context, out ConnectorConfig config)
    {
        Logger.Debug("Validating connector configuration");

        if (!QuartzUtils.CheckParams(Logger, context,
            ["directory"]))
        {
            config = null!;
            Logger.Error("Required parameter 'directory' is missing");
            return false;
        }

        // CheckParams has already confirmed that this key is present, which is why the
        // null-forgiving operator is used.
        var directory = context.MergedJobDataMap.GetString("directory")!;
        context.MergedJobDataMap.TryGetString("username", out var username);
        context.MergedJobDataMap.TryGetString("password", out var password);
        context.MergedJobDataMap.TryGetString("calltaker.positions", out var callTakerPositions);
        context.MergedJobDataMap.TryGetString("channel_numbers", out var channelNumbers);

        var useAgentId = false;

        context.MergedJobDataMap.TryGetString("useagentid", out var useAgentIdParam);

        if (!string.IsNullOrEmpty(useAgentIdParam))
        {
            useAgentId = Utils.ConvertToBool(useAgentIdParam);
        }

        var useAgentName = false;
        context.MergedJobDataMap.TryGetString("useagentname", out var useAgentNameParam);
        if (!string.IsNullOrEmpty(useAgentNameParam))
        {
            useAgentName = Utils.ConvertToBool(useAgentNameParam);
        }

        // Unlike the other two override flags, this one is read through a shared Quartz helper
        // instead of TryGetString plus ConvertToBool.
        var useEmployeeName = QuartzUtils.IsConnectorParameterTrue(context, "position.useemployeename");

        // Each of the three flags replaces Position with a different value in MapFromXml, so at
        // most one may be true. For example, useagentid=true together with useagentname=true gives
        // a count of 2 and fails validation.
        List<bool> overrideFlags = [useAgentId, useAgentName, useEmployeeName];
        if (overrideFlags.Count(boolean => boolean) > 1)
        {
            Logger.Error("Configuration parameters that override Position are mutually exclusive. Enable at most " +
                "one of \"Use Agent Id instead of Position\", \"Use Agent Name instead of Position\", and \"Use Employee Name instead of Position\".");
            config = null!;
            return false;
        }

        var useNewDirectoryStructure = false;
        context.MergedJobDataMap.TryGetString(key: "usenewdirectorystructure", out var useNewDirectoryStructureParam);
        if (!string.IsNullOrEmpty(useNewDirectoryStructureParam))
        {
            useNewDirectoryStructure = Utils.ConvertToBool(useNewDirectoryStructureParam);
        }

        // Only a positive integer replaces the default. For example, "25" gives 25, while "0",
        // "-3" or "abc" log a warning and keep 10. An absent or empty value keeps 10 without a
        // warning.
        var maxFoldersToProcess = DefaultMaxFoldersToProcess;
        context.MergedJobDataMap.TryGetString("max_folders_to_process", out var maxFoldersParam);
        if (!string.IsNullOrEmpty(maxFoldersParam) && int.TryParse(maxFoldersParam, out int maxFolders) && maxFolders > 0)
        {
            maxFoldersToProcess = maxFolders;
        }
        else if (!string.IsNullOrEmpty(maxFoldersParam))
        {
            Logger.Warning("Invalid max_folders_to_process value '{MaxFoldersParam}', using default: {DefaultMax}",
                maxFoldersParam, DefaultMaxFoldersToProcess);
        }

        // Validate network share credentials
        if (IsNetworkShare(directory))
        {
            // A share path with no username or password fails validation, because
            // ProcessNetworkShare always builds a NetworkCredential from these values.
            if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
            {
                Logger.Error("Credentials must be set for network share: {Directory}", directory);
                config = null!;
                return false;
            }
        }

        // Null optional strings become empty here, so later Split calls on CallTakerPositions and
        // ChannelNumbers never see null.
        config = new ConnectorConfig(
            directory,
            username ?? string.Empty,
            password ?? string.Empty,
            callTakerPositions ?? string.Empty,
            channelNumbers ?? string.Empty,
            useAgentId,
            useAgentName,
            useEmployeeName,
            useNewDirectoryStructure,
            maxFoldersToProcess);

        return true;
    }

    // The C# literal "\\" is a single backslash. So "\\server\recordings" counts as a share, and
    // "D:\recordings" or a relative path does not.
    private static bool IsNetworkShare(string path)
    {
        return path.StartsWith("\\");
    }

    // Scanning happens inside the using block, so the share connection object is disposed only
    // after ProcessDirectory finishes or throws. Both catch blocks log the error and rethrow it to
    // DoWork.
    private async Task ProcessNetworkShare(ConnectorRunResults results, ConnectorConfig config)
    {
        try
        {
            var credentials = new NetworkCredential(config.Username, config.Password);
            Logger.Debug("Connecting to network share {Directory} as {Username}",
                config.Directory, config.Username);

            using (new ConnectToSharedFolder(config.Directory, credentials))
            {
                Logger.Verbose("Successfully connected to network share {Directory}", config.Directory);
                await ProcessDirectory(results, config);
            }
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

    // Local paths skip the connection step. Errors are logged with the directory and rethrown so
    // DoWork ends the run.
    private async Task ProcessLocalDirectory(ConnectorRunResults results, ConnectorConfig config)
    {
        try
        {
            await ProcessDirectory(results, config);
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Failed to process local directory {Directory}", config.Directory);
            throw;
        }
    }

    // A missing root is logged and treated as nothing to do, not as an error. Each selected folder
    // yields a list of recordings that goes to ProcessFiles separately, so one folder's batch is
    // uploaded before the next folder is scanned.
    private async Task ProcessDirectory(ConnectorRunResults results, ConnectorConfig config)
    {
        if (!Directory.Exists(config.Directory))
        {
            Logger.Error("Directory not found: {Directory}", config.Directory);
            return;
        }

        Logger.Debug("Beginning channel directories scan in directory: {Directory}",
            config.Directory);

        var rootDirectory = new DirectoryInfo(config.Directory);

        if (config.UseNewDirectoryStructure)
        {
            Logger.Debug("Using new directory structure to scan: {Directory}",
            config.Directory);

            // Get the most recent folders
            var recentFolders = GetRecentFolders(rootDirectory.FullName, config.MaxFoldersToProcess);

            foreach (var folder in recentFolders)
            {
                var recentFolder = new DirectoryInfo(folder);
                Logger.Debug("Processing top-level directory: {Directory}", recentFolder.Name);

                var recordings = GetRecentRecordings(recentFolder.FullName);
                Logger.Debug("Found {Count} recording files to process in {Directory}",
                    recordings.Count, recentFolder.Name);

                if (!recordings.Any())
                {
                    Logger.Debug("No files found in {Directory}, skipping to next directory", recentFolder.Name);
                    continue;
                }

                await ProcessFiles(results, recordings, config);
            }
        }
        else
        {
            // Builds an exact-match filter of channel folder names. For example, "1, 2,,3" becomes
            // ["1","2","3"]. An empty setting gives an empty list, which lets every channel folder
            // through.
            var channelNumbersFilter = config.ChannelNumbers
            .Split(",")
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Select(x => x.Trim())
            .ToList();

            foreach (var channelDirectory in rootDirectory.GetDirectories())
            {
                // The comparison is a case-sensitive match on the whole folder name, unlike the
                // substring match used for call-taker positions.
                if (channelNumbersFilter.Any() && !channelNumbersFilter.Contains(channelDirectory.Name))
                {
                    Logger.Debug("Skipping channel directory: {ChannelDirectory}",
                    channelDirectory.Name);
                    continue;
                }

                Logger.Debug("Processing channel directory: {ChannelDirectory}",
                    channelDirectory.Name);

                var recordings = GetRecentRecordings(channelDirectory.FullName);
                Logger.Debug("Found {Count} recording files to process", recordings.Count);

                if (!recordings.Any())
                {
                    Logger.Debug("No files found, skip processing");
                    continue;
                }

                await ProcessFiles(results, recordings, config);
            }
        }
    }

    // Returns full paths of up to maxFoldersToProcess folders under rootPath. If the primary
    // selection throws, the error is logged and FindTwoLatestDirectories is used instead, so the
    // fallback yields its own result regardless of the configured limit.
    private List<string> GetRecentFolders(string rootPath, int maxFoldersToProcess)
    {
        try
        {
            var selectedFolders = DirectoryTraversalUtils.FindLatestDirectories(rootPath, maxFoldersToProcess);
            Logger.Information("Selected {Count} most recent folders to process: {Folders}",
                selectedFolders.Count, string.Join(", ", selectedFolders.Select(f => Path.GetFileName(f))));
            return selectedFolders;
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Error determining folders to process in {RootPath}", rootPath);
            Logger.Warning("Falling back to original folder selection logic");
            var latestTwoFolders = FindTwoLatestDirectories(rootPath);
            return [.. latestTwoFolders];
        }
    }

    // The anchored pattern accepts names made only of digits, such as "7" or "2024", and rejects
    // names such as "7a" or an empty string.
    private static bool IsNumericDirectory(string name)
    {
        return Regex.IsMatch(name, @"^\d+$");
    }

    // Collects WAV files paired with metadata from basePath and the numeric subfolders below it,
    // then sorts the whole set by WAV creation time, newest first, across every level scanned.
    // Scan errors are logged and rethrown to the caller.
    public List<RecordingFile> GetRecentRecordings(string basePath)
    {
        var results = new List<RecordingFile>();
        Logger.Debug("Starting recursive directory scan from: {BasePath}", basePath);

        try
        {
            ScanDirectoryRecursively(Logger, basePath, results);
            var sortedResults = results.OrderByDescending(r => r.Timestamp).ToList();
            Logger.Debug("Found {Count} recording files", sortedResults.Count);
            return sortedResults;
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Error during directory scan: {BasePath}", basePath);
            throw;
        }
    }

    // Depth-first walk: the WAVs in the current folder are handled first, then the code recurses
    // into the numeric subfolders returned by GetNumericDirectoriesDescending, highest number
    // first. A false return from a child stops the loop over its older siblings.
    private bool ScanDirectoryRecursively(Serilog.ILogger logger,
        string currentPath, List<RecordingFile> results)
    {
        Logger.Verbose("Scanning directory: {CurrentPath}", currentPath);

        var currentDirHasFiles = ProcessCurrentDirectory(currentPath, results);

        if (!currentDirHasFiles)
        {
            Logger.Verbose("No recent files found in {CurrentPath}, stopping recursion for this branch",
                currentPath);
            return false;
        }

        var numericSubDirs = GetNumericDirectoriesDescending(logger, currentPath);
        foreach (var subDir in numericSubDirs)
        {
            if (!ScanDirectoryRecursively(logger, subDir, results))
            {
                Logger.Verbose("Subdirectory {SubDir} had no recent files, skipping remaining older directories", subDir);
                break;
            }
        }

        return true;
    }

    // Adds each qualifying WAV in this folder to results. Access and I/O errors are logged as
    // warnings and still return true, so one unreadable folder does not abort the scan.
    private bool ProcessCurrentDirectory(string directory, List<RecordingFile> results)
    {
        try
        {
            // The pattern only looks at this folder's own files; subfolders are handled by
            // ScanDirectoryRecursively.
            var files = Directory.GetFiles(directory, FileExtensionWav)
                .OrderByDescending(f => new FileInfo(f).CreationTime)
                .ToList();

            Logger.Verbose("Found {Count} WAV files in {Directory}", files.Count, directory);

            if (!files.Any())
            {
                // A folder with no WAVs, such as a year or month level that only holds subfolders,
                // still returns true, so the walk goes on into its children.
                return true;
            }

            // The cutoff uses local time and is compared with the local CreationTime. For example,
            // a run at 14:00 keeps files created at or after 02:00 the same day and skips older
            // ones.
            var cutoffTime = DateTime.Now.AddHours(-MaxFileAgeHours);

            foreach (var file in files)
            {
                var fileInfo = new FileInfo(file);

                if (fileInfo.CreationTime < cutoffTime)
                {
                    continue;
                }

                FileInfo? metadataFileInfo = null;
                // Both metadata candidates are checked. When both exist, the .dat check runs
                // second and overwrites the XML choice. For example, call1.wav next to call1.xml
                // and call1.dat is mapped from call1.dat.
                var xmlFile = Path.ChangeExtension(file, FileExtensionXml);
                if (File.Exists(xmlFile))
                {
                    metadataFileInfo = new FileInfo(xmlFile);
                }

                var datFile = Path.ChangeExtension(file, FileExtensionDat);
                if (File.Exists(datFile))
                {
                    metadataFileInfo = new FileInfo(datFile);
                }

                if (metadataFileInfo != null)
                {
                    Logger.Verbose("Found matching WAV/Metadata pair: {WavFile}", file);

                    // Timestamp copies the WAV creation time; GetRecentRecordings uses it to sort.
                    results.Add(new RecordingFile
                    {
                        WavFileInfo = fileInfo,
                        MetadataFileInfo = metadataFileInfo,
                        Timestamp = fileInfo.CreationTime
                    });
                }
                else
                {
                    Logger.Verbose("WAV file missing corresponding XML: {WavFile}", file);
                }
            }

            return true;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException ||
                                  ex is DirectoryNotFoundException ||
                                  ex is IOException)
        {
            Logger.Warning(ex, "Access error for directory: {Directory}", directory);
            return true;
        }
    }

    // Orders numeric subfolders by their integer value, not as text, and keeps only the top two.
    // For example, folders "2", "9" and "10" give "10" then "9"; a text sort would have put "9"
    // first. Folders that cannot be listed because of access or missing-path errors give an empty
    // sequence.
    private static IEnumerable<string> GetNumericDirectoriesDescending(Serilog.ILogger logger, string path)
    {
        try
        {
            return Directory.GetDirectories(path)
                .Where(d => IsNumericDirectory(Path.GetFileName(d)))
                .OrderByDescending(d => int.Parse(Path.GetFileName(d)))
                .Take(2);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException ||
                                  ex is DirectoryNotFoundException)
        {
            logger.Warning(ex, "Failed to access directory: {Path}", path);
            return Array.Empty<string>();
        }
    }

    // Uploads each recording that maps to a non-empty CallId and passes the position filter, and
    // adds a SUCCESS record for it. Each file runs inside its own try block, so a failure is
    // logged and the loop moves to the next file without adding a record.
    private async Task ProcessFiles(
      ConnectorRunResults results,
      List<RecordingFile> files,
      ConnectorConfig config)
    {
        Logger.Information("Processing {FileCount} files", files.Count);
        // Blank entries are dropped, so an empty setting produces an empty list, which
        // ShouldProcessCallTakerPosition treats as match all.
        var callTakerPositionList = config.CallTakerPositions
            .Split(',')
            .Select(x => x.Trim())
            .Where(x => !string.IsNullOrEmpty(x))
            .ToList();

        Logger.Debug("Call taker positions filter: {Positions}", string.Join(", ", callTakerPositionList));

        foreach (var file in files)
        {
            try
            {
                Logger.Verbose("Processing file: {WavFile}", file.WavFileInfo.FullName);

                CFSAudioInfo audioInfo;

                // The extension comparison ignores case, so "CALL.XML" is routed to the XML
                // mapper.
                if (file.MetadataFileInfo.Extension.ToLowerInvariant() == FileExtensionXml)
                {
                    audioInfo = await MapFromXml(file, config);
                }
                else if (file.MetadataFileInfo.Extension.ToLowerInvariant() == FileExtensionDat)
                {
                    audioInfo = await MapFromDat(file);
                }
                else
                {
                    Logger.Verbose("No XML or DAT file found for: {WavFile}", file.WavFileInfo.FullName);
                    continue;
                }

                // MapFromDat returns an info without CallId when its required keys are missing,
                // and MapFromXml does the same for malformed structure. This check skips those
                // files instead of uploading them.
                string callId = audioInfo.CallId!;
                if (string.IsNullOrEmpty(callId))
                {
                    Logger.Verbose("No CallId found in XML for file: {XmlFile}", file.MetadataFileInfo.FullName);
                    continue;
                }

                if (ShouldProcessCallTakerPosition(audioInfo.Position!, callTakerPositionList))
                {
                    Logger.Debug("Processing call recording for CallId: {CallId}, Position: {Position}",
                        callId, audioInfo.Position);

                    // The MIME type is worked out from the WAV file name before the upload.
                    var mimeType = MimeUtility.GetMimeMapping(file.WavFileInfo.FullName);
                    await UploadAudioFile(audioInfo, file.WavFileInfo.FullName, mimeType);

                    results.ProcessedRecords.Add(new ConnectorProcessedRecord
                    {
                        Id = callId,
                        ProcessedAt = DateTime.Now,
                        Status = ConnectorProcessedRecord.RecordStatus.SUCCESS
                    });

                    Logger.Information("Successfully processed CallId: {CallId}", callId);
                }
                else
                {
                    Logger.Debug("Skipping CallId: {CallId}. Position {Position} does not match criteria",
                        callId, audioInfo.Position);
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to process audio file: {WavFile}",
                    file.WavFileInfo.FullName);
            }
        }
    }

    // An empty or whitespace position is always rejected, even when no filter is configured.
    // Otherwise a position matches if it contains any filter entry, ignoring case. For example,
    // filter "pos1" matches "POS1" and "Pos12", and filter "1" also matches "21".
    private bool ShouldProcessCallTakerPosition(string position, List<string> callTakerPositionList)
    {
        if (string.IsNullOrWhiteSpace(position))
        {
            Logger.Debug("Position is empty or null");
            return false;
        }

        if (!callTakerPositionList.Any())
        {
            Logger.Debug("No call taker positions specified, processing all positions");
            return true;
        }

        return callTakerPositionList.Any(
            s => position.Contains(s, StringComparison.OrdinalIgnoreCase));
    }

    // Builds a CFSAudioInfo from the XML document. Element names are matched by local name only,
    // so namespaces on elements are ignored. Structural problems return an empty info that
    // ProcessFiles skips. Parse errors and all other exceptions are wrapped in
    // AudioRecordingException, which ProcessFiles catches and logs.
    private async Task<CFSAudioInfo> MapFromXml(RecordingFile recordingFile, ConnectorConfig config)
    {
        try
        {
            var xmlContent = await File.ReadAllTextAsync(recordingFile.MetadataFileInfo.FullName);
            var xDoc = XDocument.Parse(xmlContent);
            XElement recording = xDoc.Root!;

            if (recording == null)
            {
                Logger.Warning("Invalid XML: Root element not found");
                return new CFSAudioInfo();
            }

            // Prefers the first session whose ctiseen attribute, in the namespace bound to prefix
            // "x", equals "true". If no session has that attribute, the first session element in
            // the document is used.
            XElement? session = RecordingDescendants("session", recording)
                .FirstOrDefault(s => s.Attribute(XName.Get("ctiseen",
                    s.GetNamespaceOfPrefix("x")?.NamespaceName ?? string.Empty))?.Value == "true")
                ?? RecordingDescendants("session", recording).FirstOrDefault();

            if (session == null)
            {
                Logger.Warning("No session element found in XML");
                return new CFSAudioInfo();
            }

            // IPCapture tags are collected from the whole document, not just the chosen session,
            // and supply extension, audio start and end times and the caller number.
            var ipCaptureTags = RecordingDescendants("tag", recording)
                .Where(t => GetAttributeValue(t, "taggedbycomponent") == "IPCapture")
                .ToList();

            var aliSatelliteTag = SessionDescendants("satellitetag", session)
    .FirstOrDefault(st => GetAttributeValue(st, "name") == "sessions_ali");

            var satelliteTag = session.Descendants()
                .Where(x => x.Name.LocalName == "satellitetag")
                .FirstOrDefault(st => GetAttributeValue(st, "name") == "sessions_public_safety");

            var sessionTags = session.Descendants()
                .Where(x => x.Name.LocalName == "tag")
                .ToList();

            // A non-numeric agentid becomes null; see ParseAgentId.
            var agentId = ParseAgentId(GetTagValue(sessionTags, key: "agentid"));
            // The IPCapture extension tag wins over the session's extension element. For example,
            // tag value "204" and element "305" give "204".
            var extension = GetTagValue(ipCaptureTags, key: "extension")
                ?? GetSessionElementValue("extension", session);

            var channelNumber = ParseChannelNumber(extension);
            string? position;

            // Position follows the one override flag that validation allows. Each choice falls
            // back to the extension when its value is missing. For example, with UseAgentId,
            // agentid "77" gives position "77", and a missing agentid gives the extension.
            if (config.UseAgentId)
            {
                position = agentId?.ToString() ?? extension;
            }
            else if (config.UseAgentName)
            {
                position = GetTagValue(sessionTags, "agentname") ?? extension;
            }
            else if (config.UseEmployeeName)
            {
                position = GetSessionElementValue("employeename", session) ?? extension;
            }
            else
            {
                position = extension;
            }

            var latitude = aliSatelliteTag?.Element("latitude")?.Value;
            var longitude = aliSatelliteTag?.Element("longitude")?.Value;

            // CallId is the metadata file's full name including its extension, such as "123.xml".
            // When UseAgentId is set, CallTakerChannelNum takes the numeric agent id and falls
            // back to the channel number parsed from the extension.
            var audioInfo = new CFSAudioInfo
            {
                CallId = recordingFile.MetadataFileInfo.Name,
                Extension = extension,
                Position = position,
                CallReceivedAt = ParseDateTime(GetTagValue(ipCaptureTags, key: "audiostarttime")),
                CallPickupTime = ParseDateTime(GetSessionElementValue(
                    "starttime", session)),
                CallHangupTime = ParseDateTime(GetTagValue(ipCaptureTags, key: "endtime")),
                AniCallerNumber = GetTagValue(ipCaptureTags, key: "fromnumber")
                    ?? GetSessionElementValue("ani", session),
                AliAddress = aliSatelliteTag?.Element("street_address")?.Value,
                AniCoords = ConstructCoordinates(latitude, longitude),
                AniLatitude = latitude,
                AniLongitude = longitude,
                CallTakerChannelNum = !config.UseAgentId ? channelNumber : agentId ?? channelNumber
            };
            Logger.Debug("Mapped XML values - CallId: {CallId}, Position: {Position}, Extension: {Extension}",
                audioInfo.CallId, audioInfo.Position, audioInfo.Extension);
            return audioInfo;
        }
        catch (XmlException xmlEx)
        {
            Logger.Error(xmlEx, "Failed to parse XML file: {File}", recordingFile.MetadataFileInfo.FullName);
            throw new AudioRecordingException("Invalid XML format", xmlEx);
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Unexpected error while mapping XML content from file: {File}",
                recordingFile.MetadataFileInfo.FullName);
            throw new AudioRecordingException("XML mapping failed", ex);
        }
    }

    // Looks up the attribute in the namespace bound to prefix "x" when that prefix is in scope,
    // then without a namespace. A null element returns null.
    private static string? GetAttributeValue(XElement element, string attributeName)
    {
        if (element == null)
            return null;

        // Try with namespace first
        var namespaceUri = element.GetNamespaceOfPrefix("x");
        if (namespaceUri != null)
        {
            var namespacedValue = element.Attribute(XName.Get(attributeName, namespaceUri.NamespaceName))?.Value;
            if (namespacedValue != null)
                return namespacedValue;
        }

        // Fallback to non-namespaced
        return element.Attribute(attributeName)?.Value;
    }

    // Reads lines of the form "Key,Value". A line is accepted only when it contains a comma. For
    // example, "Duration, 00:03:15" gives key "Duration" and the TimeSpan 3 minutes 15 seconds.
    private async Task<CFSAudioInfo> MapFromDat(RecordingFile recordingFile)
    {
        try
        {
            var audioInfo = new CFSAudioInfo();
            var lines = await File.ReadAllLinesAsync(recordingFile.MetadataFileInfo.FullName);

            string? channelName = null;
            TimeSpan? duration = null;

            foreach (var line in lines)
            {
                // Splitting into at most two parts keeps any later commas inside the value, so
                // "ChannelName,Desk 3, North" gives the value "Desk 3, North".
                var parts = line.Split([','], 2);
                if (parts.Length != 2) continue;

                var key = parts[0].Trim();
                var value = parts[1].Trim();

                // Unknown keys are ignored, and a repeated key keeps its last value.
                switch (key)
                {
                    case "ChannelName":
                        channelName = value;
                        break;
                    case "Duration":
                        if (TimeSpan.TryParse(value, out var parsedDuration))
                        {
                            duration = parsedDuration;
                        }
                        break;
                }
            }

            // Both a channel name and a parsable duration are needed. Otherwise the empty info is
            // returned and ProcessFiles skips the file for having no CallId. The duration only
            // decides whether the file is used; it is not copied into the result.
            if (!string.IsNullOrEmpty(channelName) && duration.HasValue)
            {
                audioInfo.CallId = recordingFile.MetadataFileInfo.Name;
                audioInfo.Position = channelName;
                audioInfo.Extension = channelName;

                // Use WAV creation and last access times as defaults for timing info
                audioInfo.CallReceivedAt = recordingFile.WavFileInfo.CreationTime;
                audioInfo.CallPickupTime = recordingFile.WavFileInfo.CreationTime;
                audioInfo.CallHangupTime = recordingFile.WavFileInfo.LastAccessTime;
            }

            return audioInfo;
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Unexpected error while mapping DAT content");
            throw new AudioRecordingException("DAT mapping failed", ex);
        }
    }

    // DateTime.TryParse uses the current culture, so ambiguous forms such as "03/04/2024" depend
    // on the host's settings. Empty or unparsable input gives null.
    private DateTime? ParseDateTime(string? dateTimeStr)
    {
        if (string.IsNullOrEmpty(dateTimeStr))
            return null;

        if (DateTime.TryParse(dateTimeStr, out var result))
            return result;

        Logger.Verbose("Failed to parse datetime string: {DateTimeStr}", dateTimeStr);
        return null;
    }

    // Returns the original latitude and longitude strings joined by a comma, but only when both
    // parse as numbers within range. For example, "40.7" and "-74.0" give "40.7,-74.0", while "95"
    // and "10" give null because 95 is beyond 90.
    private string? ConstructCoordinates(string? latitude, string? longitude)
    {
        if (string.IsNullOrEmpty(latitude) || string.IsNullOrEmpty(longitude))
            return null;

        try
        {
            // Basic validation that these are valid coordinates
            if (double.TryParse(latitude, out double lat) &&
                double.TryParse(longitude, out double lon) &&
                lat >= -90 && lat <= 90 &&
                lon >= -180 && lon <= 180)
            {
                return $"{latitude},{longitude}";
            }

            Logger.Verbose("Invalid coordinate values: Latitude: {Latitude}, Longitude: {Longitude}",
                latitude, longitude);
            return null;
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Error constructing coordinates from Latitude: {Latitude}, Longitude: {Longitude}",
                latitude, longitude);
            return null;
        }
    }

    // Turns an integer-only extension into a channel number. For example, "204" gives 204, and
    // "SIP-204" or an empty value gives null.
    private int? ParseChannelNumber(string? extension)
    {
        if (string.IsNullOrEmpty(extension))
        {
            return null;
        }

        if (int.TryParse(extension, out int channelNumber))
        {
            return channelNumber;
        }

        Logger.Debug("Failed to parse channel number from extension: {Extension}", extension);
        return null;
    }

    // Parses the same way as ParseChannelNumber: "77" gives 77, and a missing or non-integer value
    // gives null.
    private int? ParseAgentId(string? agentId)
    {
        if (string.IsNullOrEmpty(agentId))
        {
            return null;
        }

        if (int.TryParse(agentId, out int value))
        {
            return value;
        }

        Logger.Debug("Failed to parse agent ID: {AgentId}", agentId);
        return null;
    }

    // Searches every level below the recording element, matching names while ignoring their
    // namespace.
    private static IEnumerable<XElement> RecordingDescendants(string localName, XElement recording)
        => recording.Descendants().Where(x => x.Name.LocalName == localName);

    // Looks through the direct children of each tag element for the first one whose key attribute
    // equals key, and returns its text. For example, a tag with child key="agentid" and text "77"
    // gives "77" for key "agentid". Null tags or no match return null.
    internal static string? GetTagValue(IEnumerable<XElement>? tags, string key)
        => tags?.SelectMany(t => t.Elements())
                .Where(a => GetAttributeValue(a, "key") == key)
                .Select(a => a.Value)
                .FirstOrDefault();

    // Only the session's direct children are checked, unlike SessionDescendants, which searches
    // every level below the session.
    private static string? GetSessionElementValue(string localName, XElement session)
        => session.Elements()
                  .FirstOrDefault(e => e.Name.LocalName == localName)?.Value;

    private static IEnumerable<XElement> SessionDescendants(string localName, XElement session)
        => session.Descendants().Where(x => x.Name.LocalName == localName);

    // Pairs a WAV file with the metadata file chosen for it. Timestamp holds the WAV creation time
    // and is used for newest-first ordering.
    public class RecordingFile
    {
        public required FileInfo WavFileInfo { get; set; }
        public required FileInfo MetadataFileInfo { get; set; }
        public required DateTime Timestamp { get; set; }

        public override string ToString()
        {
            return $"Recording WAV: {WavFileInfo.FullName}, Metadata: {MetadataFileInfo.FullName}, " +
                   $"Timestamp: {Timestamp:yyyy-MM-dd HH:mm:ss}]";
        }
    }

    // Built only by ValidateConfiguration after every check has passed. Optional strings are never
    // null, and MaxFoldersToProcess is always positive.
    private record ConnectorConfig(
        string Directory,
        string Username,
        string Password,
        string CallTakerPositions,
        string ChannelNumbers,
        bool UseAgentId,
        bool UseAgentName,
        bool UseEmployeeName,
        bool UseNewDirectoryStructure,
        int MaxFoldersToProcess);

    // Thrown by the metadata mappers with the original parse or I/O exception as the inner
    // exception, so the per-file handler in ProcessFiles logs the full cause.
    public class AudioRecordingException : Exception
    {
        public AudioRecordingException(string message) : base(message)
        {
        }

        public AudioRecordingException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
