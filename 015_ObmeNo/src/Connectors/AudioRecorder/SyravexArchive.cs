/*
 * Pulls call recordings out of tar archives stored in hour folders and uploads each one with
 * metadata read from its companion XML. DoWork turns the job data map into a ConnectorConfig. It
 * then opens the directory as a share with credentials when the path starts with a backslash, or
 * reads it directly; both routes end in ProcessArchiveDirectory. That method picks a time window,
 * lists tar files under root/yyyy/MM/dd/HH, extracts each tar into a temp folder and pairs WAV and
 * XML files by base name. It then maps each XML to CFSAudioInfo, filters by position and uploads.
 * A failing tar or recording is logged and skipped, and a failure outside those loops ends the run
 * with whatever results were already collected.
 */
using ObmeNo.Core;
using ObmeNo.Core.Utils;
using ObmeNo.Core.Jobs;
using ObmeNo.Models.AppConnect.AudioRecording;
using ObmeNo.Models.Data;
using Quartz;
using System.Xml.Linq;
using MimeMapping;
using System.Net;
using System.Formats.Tar;

namespace ObmeNo.Connectors.AudioRecorder
{
    /// <summary>
    /// ValidateConfiguration reads these same keys from MergedJobDataMap. Only 'directory' is
    /// enforced there, and username and password become required only when the directory is a share
    /// path.
    /// </summary>
    [ConnectorVariable("directory", false, typeof(string), "Root Archive Directory / Share")]
    [ConnectorVariable("username", false, typeof(string), "Username")]
    [ConnectorVariable("password", true, typeof(string), "Password")]
    [ConnectorVariable("calltaker.positions", false, typeof(string), "Call Taker Positions", Scope = VariableScope.Both)]
    [ConnectorVariable("radio", false, typeof(bool), "Pull Radio Recordings", Scope = VariableScope.Both)]
    [ConnectorVariable("useagentid", false, typeof(bool), "Use Agent Id instead of Position", Scope = VariableScope.Both)]
    [ConnectorVariable("useagentname", false, typeof(bool), "Use Agent Name instead of Position", Scope = VariableScope.Both)]
    [ConnectorVariable("hours_back", false, typeof(string), "Hours back to process from current time (default: 12)", Scope = VariableScope.Both)]
    [ConnectorVariable("date_range_start", false, typeof(string), "Backfill Start Date (yyyy-MM-dd or yyyy-MM-dd HH:mm)", Scope = VariableScope.Both)]
    [ConnectorVariable("date_range_end", false, typeof(string), "Backfill End Date (yyyy-MM-dd or yyyy-MM-dd HH:mm)", Scope = VariableScope.Both)]
    [Connector("1.0.0", "SYRAVEX_ARCHIVE")]
    [DisallowConcurrentExecution()]
    public class SyravexArchive : AudioRecorderJob
    {
        #region Configuration Records

        /// <summary>
        /// Settings after parsing. Missing strings become empty, the two date range strings are
        /// null when unset, and HoursBack is always a positive number.
        /// </summary>
        private record ConnectorConfig(
            string Directory,
            string Username,
            string Password,
            string CallTakerPositions,
            bool PullRadioRecordings,
            bool UseAgentId,
            bool UseAgentName,
            int HoursBack,
            string? DateRangeStart,
            string? DateRangeEnd);

        #endregion

        #region Archive File Types

        /// <summary>
        /// One matched WAV/XML pair taken from a single tar. Timestamp is the CreationTime of the
        /// extracted WAV on disk, and SourceTarFile is kept for logging.
        /// </summary>
        private record ArchiveRecordingFile(
            string WavFilePath,
            string XmlFilePath,
            DateTime Timestamp,
            string SourceTarFile);

        #endregion

        #region Constants

        /// <summary>
        /// Used when hours_back is missing, is not an integer, or is zero or negative.
        /// </summary>
        private const int DefaultHoursBack = 12;
        /// <summary>
        /// A search pattern passed to Directory.GetFiles rather than a bare extension; the other
        /// constants are compared against Path.GetExtension output.
        /// </summary>
        private const string TarFileExtension = "*.tar";
        private const string WavExtension = ".wav";
        private const string XmlExtension = ".xml";
        private const string EneExtension = ".ene";

        #endregion

        public SyravexArchive(
            IHttpClientFactory httpClientFactory,
            Func<AppDBContext> dbContextFactory,
            AppConnectService appConnectService,
            Serilog.ILogger logger)
            : base(httpClientFactory, dbContextFactory, appConnectService, logger)
        {
        }

        #region Main Execution

        /// <summary>
        /// Always returns a result object. An invalid configuration gives an empty one, and
        /// exceptions rethrown by the share or local processing stop here, so the records processed
        /// before the failure are still returned.
        /// </summary>
        public override async Task<ConnectorRunResults> DoWork(IJobExecutionContext context, Dictionary<string, object> lastRunData)
        {
            Logger.Information("Starting Syravex Archive connector execution");

            var result = new ConnectorRunResults();

            // The two processing helpers log and rethrow, so this try is where their failures
            // finally stop and the job still completes normally.
            try
            {
                // Validate configuration
                if (!ValidateConfiguration(context, out var config))
                {
                    // ValidateConfiguration has already logged why, so nothing further is reported
                    // here.
                    return result;
                }

                Logger.Debug("Configuration validated successfully. Directory: {Directory}, HoursBack: {HoursBack}, DateRangeStart: {DateRangeStart}, DateRangeEnd: {DateRangeEnd}",
                    config.Directory, config.HoursBack, config.DateRangeStart ?? "not set", config.DateRangeEnd ?? "not set");

                //decide if we connect to a shared folder or local directory
                if (IsNetworkShare(config.Directory))
                {
                    await ProcessNetworkShare(result, config);
                }
                else
                {
                    await ProcessLocalDirectory(result, config);
                }

                Logger.Information("Completed Syravex Archive connector execution. Processed {Count} records successfully",
                    result.ProcessedRecords.Count);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Unexpected error during Syravex Archive connector execution");
                // No ErroredRecords tracking at execution level since we don't know which specific calls failed
                // Individual call processing handles its own error tracking
            }

            return result;
        }
        #endregion

        #region Configuration Validation

        /// <summary>
        /// Returns false with a null config when 'directory' is missing, or when a share path lacks
        /// credentials. Callers must not read config in that case. Every other value falls back to
        /// a default instead of failing validation.
        /// </summary>
        private bool ValidateConfiguration(IJobExecutionContext context, out ConnectorConfig config)
        {
            Logger.Debug("Validating connector configuration");

            // Check required parameters using CheckParams method
            if (!QuartzUtils.CheckParams(Logger, context, "directory"))
            {
                // The null-forgiving null only satisfies the out parameter; the false return tells
                // the caller not to use it.
                config = null!;
                Logger.Error("Required parameter 'directory' is missing");
                return false;
            }

            // Parse required parameters
            string directory = context.MergedJobDataMap.GetString("directory")!;

            // Get optional network credentials
            context.MergedJobDataMap.TryGetString("username", out string? username);
            context.MergedJobDataMap.TryGetString("password", out string? password);
            context.MergedJobDataMap.TryGetString("calltaker.positions", out string? callTakerPositions);

            // Each boolean flag stays false unless a non-empty value is present, and only then is
            // it converted with Utils.ConvertToBool.
            bool pullRadioRecordings = false;
            context.MergedJobDataMap.TryGetString("radio", out string? radioValue);
            if (!string.IsNullOrEmpty(radioValue))
            {
                pullRadioRecordings = Utils.ConvertToBool(radioValue);
            }

            bool useAgentId = false;
            context.MergedJobDataMap.TryGetString("useagentid", out string? useAgentIdValue);
            if (!string.IsNullOrEmpty(useAgentIdValue))
            {
                useAgentId = Utils.ConvertToBool(useAgentIdValue);
            }

            bool useAgentName = false;
            context.MergedJobDataMap.TryGetString("useagentname", out string? useAgentNameValue);
            if (!string.IsNullOrEmpty(useAgentNameValue))
            {
                useAgentName = Utils.ConvertToBool(useAgentNameValue);
            }

            // Parse hours_back parameter with default value (fallback when no previous runs exist)
            int hoursBack = DefaultHoursBack;
            context.MergedJobDataMap.TryGetString("hours_back", out string? hoursBackParam);
            if (!string.IsNullOrEmpty(hoursBackParam))
            {
                // For example, "24" gives 24, while "0", "-5" or "abc" log a warning and keep 12.
                if (int.TryParse(hoursBackParam, out int parsedHoursBack) && parsedHoursBack > 0)
                {
                    hoursBack = parsedHoursBack;
                }
                else
                {
                    Logger.Warning("Invalid hours_back value '{HoursBackParam}', using default: {DefaultHours}",
                        hoursBackParam, DefaultHoursBack);
                }
            }

            // Optional explicit date range (inclusive, backfill). Either both, one, or none may be provided.
            context.MergedJobDataMap.TryGetString("date_range_start", out string? dateRangeStart);
            // The dates are kept as raw strings here. They are parsed in ProcessArchiveDirectory,
            // so a malformed date never fails validation and only causes a fallback to hours_back.
            context.MergedJobDataMap.TryGetString("date_range_end", out string? dateRangeEnd);

            // Validate credentials for network share
            if (IsNetworkShare(directory))
            {
                // Credentials are checked only for share paths; a local path with no credentials
                // gets empty strings.
                if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
                {
                    Logger.Error("Credentials must be set for network share: {Directory}", directory);
                    config = null!;
                    return false;
                }
            }

            // Empty date strings are turned into null so later checks and the "not set" debug
            // output treat blank and missing alike.
            config = new(directory, username ?? string.Empty, password ?? string.Empty,
                callTakerPositions ?? string.Empty, pullRadioRecordings, useAgentId, useAgentName, hoursBack,
                string.IsNullOrEmpty(dateRangeStart) ? null : dateRangeStart,
                string.IsNullOrEmpty(dateRangeEnd) ? null : dateRangeEnd);

            return true;
        }

        /// <summary>
        /// Any path whose first character is a backslash counts as a share, so both a UNC path and
        /// a root-relative path such as a single leading backslash take the credential route.
        /// </summary>
        private static bool IsNetworkShare(string path)
        {
            return path.StartsWith("\\");
        }

        #endregion

        #region Network and File Operations

        /// <summary>
        /// The share connection must be open before ProcessArchiveDirectory touches the path. Both
        /// catch blocks log and rethrow, so DoWork's catch ends the run.
        /// </summary>
        private async Task ProcessNetworkShare(ConnectorRunResults results, ConnectorConfig config)
        {
            try
            {
                var credentials = new NetworkCredential(config.Username, config.Password);

                Logger.Debug("Connecting to network share {Directory} as {Username}",
                    config.Directory, config.Username);

                // The using scope keeps the connection open for the whole scan, including
                // extraction and uploads, and disposes it even when processing throws.
                using (new ConnectToSharedFolder(config.Directory, credentials))
                {
                    Logger.Verbose("Successfully connected to network share {Directory}", config.Directory);
                    await ProcessArchiveDirectory(results, config);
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

        /// <summary>
        /// This only adds a log line around the shared scan; the rethrow hands the failure to
        /// DoWork like the share path does.
        /// </summary>
        private async Task ProcessLocalDirectory(ConnectorRunResults results, ConnectorConfig config)
        {
            try
            {
                await ProcessArchiveDirectory(results, config);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to process local archive directory {Directory}", config.Directory);
                throw;
            }
        }
        #endregion

        #region Archive Processing

        /// <summary>
        /// Chooses the window, collects tar paths, and processes each tar in sorted order. Each
        /// tar's pairs are uploaded before the next tar is extracted, and the whole temp folder is
        /// removed after the loop. If Configuration is null or the directory is missing, it returns
        /// with nothing done.
        /// </summary>
        private async Task ProcessArchiveDirectory(ConnectorRunResults results, ConnectorConfig config)
        {
            // Configuration.Name is needed below to build the temp folder path, so without it no
            // work is attempted.
            if (Configuration is null) return;

            // Check if directory exists
            if (!Directory.Exists(config.Directory))
            {
                Logger.Error("Archive directory not found: {Directory}", config.Directory);
                return;
            }

            Logger.Debug("Beginning archive scan in directory: {Directory}", config.Directory);

            DateTime startTime;
            DateTime endTime;
            // The start accepts a date with or without time; a date alone parses to midnight of
            // that day.
            string[] dateRangeFormats = { "yyyy-MM-dd", "yyyy-MM-dd HH:mm" };

            // Explicit date range (backfill). date_range_end should be inclusive for whole-day bounds;
            // when only a date is given (no time), we extend to end-of-day.
            bool hasValidRange = DateTime.TryParseExact((config.DateRangeStart ?? string.Empty).Trim(), dateRangeFormats,
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AssumeLocal,
                    out var rangeStart);

            DateTime rangeEnd;
            // The end is tried with an explicit time first so a given time is kept exactly; only
            // if that fails is a date-only form tried.
            bool hasExplicitEndTime = DateTime.TryParseExact((config.DateRangeEnd ?? string.Empty).Trim(), "yyyy-MM-dd HH:mm",
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AssumeLocal,
                    out rangeEnd);

            bool hasValidEnd;
            if (hasExplicitEndTime)
            {
                hasValidEnd = true;
            }
            else if (DateTime.TryParseExact((config.DateRangeEnd ?? string.Empty).Trim(), "yyyy-MM-dd",
                         System.Globalization.CultureInfo.InvariantCulture,
                         System.Globalization.DateTimeStyles.AssumeLocal,
                         out rangeEnd))
            {
                // Date-only end: extend to end of that day (inclusive)
                rangeEnd = rangeEnd.Date.AddDays(1).AddSeconds(-1);
                // For example, an end of day D alone becomes D at 23:59:59. Start D and end D
                // therefore cover that whole day, because midnight is before 23:59:59.
                hasValidEnd = true;
            }
            else
            {
                hasValidEnd = false;
            }

            // The explicit range wins only when both ends parse and start is strictly earlier.
            // Equal values, reversed values or a single bound all fall back to the hours_back
            // window.
            if (hasValidRange && hasValidEnd && rangeStart < rangeEnd)
            {
                startTime = rangeStart;
                endTime = rangeEnd;
                Logger.Information("Using configured date range {StartTime} to {EndTime}", startTime, endTime);
            }
            else
            {
                // Warnings are written only when a bound was actually supplied; with neither set
                // the fallback is silent.
                if (!string.IsNullOrEmpty(config.DateRangeStart) || !string.IsNullOrEmpty(config.DateRangeEnd))
                {
                    if (hasValidRange && hasValidEnd)
                    {
                        Logger.Warning("date_range_start must be before date_range_end ({RangeStart} >= {RangeEnd}) — falling back to hours_back",
                            rangeStart, rangeEnd);
                    }
                    else
                    {
                        Logger.Warning("date_range_start/date_range_end are set but invalid or incomplete — falling back to hours_back");
                    }
                }

                // Normal, lookback window based on hours_back
                endTime = DateTime.Now;
                startTime = endTime.AddHours(-config.HoursBack);
                Logger.Information("Processing archives from {StartTime} to {EndTime}", startTime, endTime);
            }

            // Get all tar files in the time range
            var tarFiles = GetTarFilesInTimeRange(config.Directory, startTime, endTime);

            // Only tar files in existing hour folders are counted. The files themselves are not
            // filtered by time, so a whole hour folder is taken even when the window covers only
            // part of it.
            Logger.Information("Found {Count} tar files to process", tarFiles.Count);

            // Create a temporary directory for extractions
            string tempDirectoryPath = Path.Combine(Environment.CurrentDirectory, Configuration.Name, "SyravexTemp");
            // The temp folder sits under the working directory and the configuration name, so each
            // configured connector gets its own folder. It is created once and reused for every
            // tar in this run.
            if (!Directory.Exists(tempDirectoryPath))
            {
                Directory.CreateDirectory(tempDirectoryPath);
            }
            // Tars run one at a time. A failure in extraction, grouping or processing is logged by
            // the catch below and the loop moves on to the next tar.
            foreach (string tarFile in tarFiles)
            {
                try
                {
                    Logger.Debug("Processing tar file: {TarFile}", tarFile);

                    // Extract tar file to temporary directory
                    var extractedFiles = await ExtractAndProcessTarFile(tarFile, tempDirectoryPath);

                    // When a tar yields no complete pairs, nothing is uploaded; its extracted
                    // files stay until the temp folder is removed.
                    if (extractedFiles.Any())
                    {
                        // Every pair from this tar is mapped and uploaded here before the next tar
                        // is extracted, which may reuse the same folder name.
                        await ProcessExtractedFiles(results!, extractedFiles, config);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "Failed to process tar file: {TarFile}", tarFile);
                    // Continue processing other tar files
                }
            }

            // Cleanup temporary directory
            CleanupTempDirectory(tempDirectoryPath);
        }

        /// <summary>
        /// Starts at the hour containing startTime, with minutes and seconds dropped, and steps one
        /// hour at a time while the hour is not after endTime. For example, 10:45 to 13:10 checks
        /// the 10, 11, 12 and 13 hour folders, four in all. Folders that do not exist are skipped.
        /// A scan error is logged and rethrown to the caller.
        /// </summary>
        private List<string> GetTarFilesInTimeRange(string rootDirectory, DateTime startTime, DateTime endTime)
        {
            var tarFiles = new List<string>();

            try
            {
                // Generate all hour subdirectories that might contain data
                var currentDateTime = new DateTime(startTime.Year, startTime.Month, startTime.Day, startTime.Hour, 0, 0);

                // The comparison is inclusive, so the folder for the hour that contains endTime is
                // scanned too.
                while (currentDateTime <= endTime)
                {
                    string archiveDirectory = ConstructArchivePath(rootDirectory, currentDateTime);

                    // Check if directory exists
                    if (Directory.Exists(archiveDirectory))
                    {
                        // Only the top level of each hour folder is searched; tar files in deeper
                        // subfolders are not found.
                        string[] tarFilesInDirectory = Directory.GetFiles(archiveDirectory, TarFileExtension);
                        tarFiles.AddRange(tarFilesInDirectory);

                        if (tarFilesInDirectory.Length > 0)
                        {
                            Logger.Debug("Found {Count} tar files in directory: {Directory}",
                                tarFilesInDirectory.Length, archiveDirectory);
                        }
                    }
                    else
                    {
                        Logger.Verbose("Directory does not exist: {Directory}", archiveDirectory);
                    }

                    // Move to next hour
                    currentDateTime = currentDateTime.AddHours(1);
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error scanning archive directories for tar files");
                throw;
            }

            // The zero-padded year/month/day/hour layout means that sorting by full path puts tars
            // from earlier hours first, then orders them by file name within each hour.
            return tarFiles.OrderBy(f => f).ToList();
        }

        /// <summary>
        /// Builds root/yyyy/MM/dd/HH with zero-padded parts and a 24-hour clock, so 9 o'clock on
        /// the 5th of March maps to root/&lt;year&gt;/03/05/09.
        /// </summary>
        private string ConstructArchivePath(string rootDirectory, DateTime dateTime)
        {
            var year = dateTime.ToString("yyyy");
            var month = dateTime.ToString("MM");
            var day = dateTime.ToString("dd");
            var hour = dateTime.ToString("HH");

            // Build hierarchical path: root/year/month/day/hour/
            return Path.Combine(rootDirectory, year, month, day, hour);
        }

        /// <summary>
        /// Extracts into a folder named after the tar file without its extension, then groups what
        /// was extracted into pairs. Two tars with the same name in different hour folders share
        /// that folder, which is why it is cleared first. Any failure is logged and rethrown to the
        /// tar loop.
        /// </summary>
        private async Task<List<ArchiveRecordingFile>> ExtractAndProcessTarFile(string tarFilePath, string extractPath)
        {
            var extractedGroups = new List<ArchiveRecordingFile>();

            // Generate unique extraction directory for this tar file
            string tarFileName = Path.GetFileNameWithoutExtension(tarFilePath);
            string extractDirectory = Path.Combine(extractPath, tarFileName);

            try
            {
                // Ensure extraction directory exists
                if (Directory.Exists(extractDirectory))
                {
                    // Clears leftovers from an earlier run or an earlier tar with the same name,
                    // so grouping sees only this tar's contents.
                    Directory.Delete(extractDirectory, true);
                }
                Directory.CreateDirectory(extractDirectory);

                Logger.Debug("Extracting tar file {TarFile} to {ExtractDirectory}", tarFilePath, extractDirectory);

                // Extract tar file using .NET's TarFile reader
                using (var fileStream = new FileStream(tarFilePath, FileMode.Open, FileAccess.Read))
                {
                    // overwriteFiles lets entries with the same path inside one archive replace
                    // each other instead of throwing.
                    await TarFile.ExtractToDirectoryAsync(fileStream, extractDirectory, overwriteFiles: true);
                }

                Logger.Debug("Successfully extracted tar file {TarFile}", tarFilePath);

                // Process extracted files to group them
                extractedGroups = GroupExtractedFiles(extractDirectory, tarFilePath);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to extract tar file: {TarFile}", tarFilePath);
                throw;
            }
            return extractedGroups;
        }
        /// <summary>
        /// Lists every file under the extraction folder recursively and groups files by file name
        /// without extension across all subfolders. Files with the same base name in different
        /// subfolders therefore land in one group, and the first WAV and first XML found are used.
        /// For example, 123.wav, 123.xml and 123.ene form one pair, while a lone 124.wav is logged
        /// as incomplete and dropped.
        /// </summary>
        private List<ArchiveRecordingFile> GroupExtractedFiles(string extractDirectory, string sourceTarFile)
        {
            var groups = new List<ArchiveRecordingFile>();

            try
            {
                // Get all files recursively
                var allFiles = Directory.GetFiles(extractDirectory, "*", SearchOption.AllDirectories);

                // Group by base name (extension removed)
                var fileGroups = allFiles.GroupBy(f => Path.GetFileNameWithoutExtension(f)).ToList();

                Logger.Debug("Found {GroupCount} file groups in extracted archive", fileGroups.Count);

                foreach (var group in fileGroups)
                {
                    var files = group.ToList();

                    // Find WAV and XML files in each group
                    var wavFile = files.FirstOrDefault(f => Path.GetExtension(f).Equals(WavExtension, StringComparison.OrdinalIgnoreCase));
                    var xmlFile = files.FirstOrDefault(f => Path.GetExtension(f).Equals(XmlExtension, StringComparison.OrdinalIgnoreCase));

                    // Only process groups that have both WAV and XML (required for complete recording)
                    if (wavFile != null && xmlFile != null)
                    {
                        var fileInfo = new FileInfo(wavFile);
                        // The pair's Timestamp is the extracted WAV's CreationTime on this disk.
                        groups.Add(new ArchiveRecordingFile(wavFile, xmlFile, fileInfo.CreationTime, sourceTarFile));

                        Logger.Verbose("Found recording pair - WAV: {WavFile}, XML: {XmlFile}",
                            Path.GetFileName(wavFile), Path.GetFileName(xmlFile));
                    }
                    else
                    {
                        Logger.Verbose("Incomplete recording pair for group {GroupKey} - WAV: {HasWav}, XML: {HasXml}",
                            group.Key, wavFile != null, xmlFile != null);
                    }
                }

                Logger.Debug("Created {RecordingCount} recording pairs from extracted files", groups.Count);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to group extracted files in directory: {ExtractDirectory}", extractDirectory);
                throw;
            }

            return groups;
        }

        /// <summary>
        /// Parses the position filter once per call, then maps, filters and uploads each pair. A
        /// configured value such as "A1, B2,," becomes [A1, B2], and an empty setting gives an
        /// empty list, which means no filter. Only successful uploads are added to
        /// ProcessedRecords.
        /// </summary>
        private async Task ProcessExtractedFiles(ConnectorRunResults results, List<ArchiveRecordingFile> files, ConnectorConfig config)
        {
            Logger.Information("Processing {FileCount} extracted recording files", files.Count);

            var callTakerPositionList = config.CallTakerPositions
                .Split(',')
                .Select(x => x.Trim())
                .Where(x => !string.IsNullOrEmpty(x))
                .ToList();

            Logger.Debug("Call taker positions filter: {Positions}",
                string.Join(", ", callTakerPositionList));

            foreach (var file in files)
            {
                try
                {
                    Logger.Verbose("Processing archive recording file: {WavFile}", file.WavFilePath);

                    // Parse archive XML for metadata - archive has its own format
                    var audioInfo = await MapFromArchiveXml(file, config.UseAgentId, config.UseAgentName, config.PullRadioRecordings);

                    // MapFromArchiveXml signals every skip case with an empty CFSAudioInfo: a
                    // missing root, no session element, or a radio call when radio is off. The
                    // missing CallId is how that skip is detected here.
                    if (string.IsNullOrEmpty(audioInfo.CallId))
                    {
                        // Normal case when PullRadioRecordings = false: radio calls are intentionally skipped
                        Logger.Verbose("No CallId found in XML, likely skipped due to it being radio for file: {XmlFile}", file.XmlFilePath);
                        continue;
                    }

                    // Check if position matches configured filter
                    if (ShouldProcessCallTakerPosition(audioInfo.Position, callTakerPositionList))
                    {
                        Logger.Verbose("Processing archive call recording for CallId: {CallId}, Position: {Position}",
                            audioInfo.CallId, audioInfo.Position);

                        // The MIME type is looked up from the WAV path's extension.
                        string callMimeType = MimeUtility.GetMimeMapping(file.WavFilePath);

                        // Upload the audio file with metadata
                        await UploadAudioFile(audioInfo, file.WavFilePath, callMimeType);

                        // Record successful processing
                        results.ProcessedRecords.Add(new ConnectorProcessedRecord
                        {
                            Id = audioInfo.CallId,
                            ProcessedAt = DateTime.Now,
                            Status = ConnectorProcessedRecord.RecordStatus.SUCCESS
                        });

                        Logger.Information("Successfully processed archive CallId: {CallId} from {SourceTar}",
                            audioInfo.CallId, Path.GetFileName(file.SourceTarFile));
                    }
                    else
                    {
                        Logger.Debug("Skipping archive CallId: {CallId}. Position {Position} does not match criteria",
                            audioInfo.CallId, audioInfo.Position);
                    }
                }
                catch (Exception ex)
                {
                    // Mapping errors come back as AudioRecordingException. They and upload
                    // failures are logged only and are not added to the results.
                    Logger.Error(ex, "Failed to process archive audio file: {WavFile}", file.WavFilePath);
                    // Continue processing other files
                }
            }
        }
        #endregion

        #region Data Mapping
        /// <summary>
        /// Wraps every failure in MapFromArchiveXml, keeping the original exception as the inner
        /// one, so the per-file catch in ProcessExtractedFiles logs a single exception type for any
        /// mapping error.
        /// </summary>
        public class AudioRecordingException : Exception
        {
            public AudioRecordingException(string message) : base(message) { }
            public AudioRecordingException(string message, Exception innerException) : base(message, innerException) { }
        }
        /// <summary>
        /// Reads the XML matching elements by local name, so namespaces are ignored. It prefers the
        /// first session whose ctiseen attribute is "true", otherwise it takes the first session.
        /// Field values come from direct child elements of that session, and the first segment in
        /// the document is a fallback only for start time and duration. For skip cases it returns
        /// an empty CFSAudioInfo; any exception is rethrown as AudioRecordingException.
        /// </summary>
        private async Task<CFSAudioInfo> MapFromArchiveXml(ArchiveRecordingFile recordingFile, bool useAgentId, bool useAgentName, bool pullRadioRecordings)
        {
            try
            {
                // Read and parse XML file contents - Archive uses its own schema
                var xmlContent = await File.ReadAllTextAsync(recordingFile.XmlFilePath);
                var xmlDoc = XDocument.Parse(xmlContent);
                var root = xmlDoc.Root;

                if (root is null)
                {
                    Logger.Warning("Invalid archive XML: Root element not found");
                    return new CFSAudioInfo();
                }

                // Find the session element - try to find the one with ctiseen="true" first, fallback to first session
                var sessionElement = root.Descendants().Where(x => x.Name.LocalName == "session")
                                             .FirstOrDefault(s => GetArchiveAttributeValue(s, "ctiseen") == "true");

                if (sessionElement == null)
                {
                    sessionElement = root.Descendants().Where(x => x.Name.LocalName == "session").FirstOrDefault();
                }

                if (sessionElement == null)
                {
                    Logger.Warning("No session element found in archive XML");
                    return new CFSAudioInfo();
                }

                // Get segment element - we'll use the first segment we find containing the session
                var segmentElement = root.Descendants().Where(x => x.Name.LocalName == "segment").FirstOrDefault();

                // Parse session data
                var agentId = ParseAgentId(GetSessionElementValue(sessionElement, "agent_id"));
                var employeeName = GetSessionElementValue(sessionElement, "employeename");
                var extension = GetSessionElementValue(sessionElement, "extension");
                var interactionType = GetSessionElementValue(sessionElement, "interactiontype");
                var ani = GetSessionElementValue(sessionElement, "ani");
                var dnis = GetSessionElementValue(sessionElement, "dnis");

                // The comparison ignores case. When radio pulling is on, radio calls continue and
                // are mapped like any other call.
                if (!pullRadioRecordings && string.Equals(interactionType, "RadioCall", StringComparison.OrdinalIgnoreCase))
                {
                    Logger.Verbose("Skipping RadioCall interaction type for file: {XmlFile}", recordingFile.XmlFilePath);
                    return new CFSAudioInfo();
                }

                // Parse satellitetag ALI data (look for ALI information)
                var aliSatellite = sessionElement.Descendants()
                    .Where(x => x.Name.LocalName == "satellitetag")
                    .FirstOrDefault(st => GetArchiveAttributeValue(st, "name") == "sessions_ali");

                // Extract timing from session first, fallback to segment if available
                var startTimeStr = GetSessionElementValue(sessionElement, "starttime") ??
                                 GetSessionElementValue(segmentElement, "starttime");
                // The fallback applies per field, so the start time and the duration may come from
                // different elements when the session has only one of them.
                var durationStr = GetSessionElementValue(sessionElement, "duration") ??
                                GetSessionElementValue(segmentElement, "duration");

                // Parse date/time into UTC format
                var startTime = ParseDateTime(startTimeStr);
                var duration = ParseDurationFromString(durationStr);

                // For example, with useAgentId on and agent_id "abc", the ID does not parse, so
                // the name is used if useAgentName is on, otherwise the extension.
                var position = DeterminePositionValue(useAgentId, useAgentName, agentId, employeeName, extension);
                // The channel number parsed from the extension is used for CallTakerChannelNum
                // below unless a parsed agent ID takes its place.
                var channelNum = ParseChannelNumber(extension);

                // Extract coordinates from satellitetag if available
                var latitude = aliSatellite?.Elements().FirstOrDefault(e => e.Name.LocalName == "latitude")?.Value;
                // Latitude and longitude are kept as raw strings on the result even when
                // ConstructCoordinates rejects them as a pair.
                var longitude = aliSatellite?.Elements().FirstOrDefault(e => e.Name.LocalName == "longitude")?.Value;

                // CallId is the XML base name, which equals the WAV base name because the pair was
                // grouped on it. Received and pickup times are both the start time, and hangup is
                // start plus duration. For example, 10:00:00 with "90" gives 10:01:30, and with no
                // duration the hangup equals the start.
                var audioInfo = new CFSAudioInfo
                {
                    CallId = Path.GetFileNameWithoutExtension(recordingFile.XmlFilePath),
                    Extension = extension,
                    Position = position,
                    CallReceivedAt = startTime,
                    CallPickupTime = startTime,
                    CallHangupTime = startTime?.AddSeconds(duration?.TotalSeconds ?? 0),
                    AniCallerNumber = ani,
                    AliAddress = aliSatellite?.Elements().FirstOrDefault(e => e.Name.LocalName == "street_address")?.Value,
                    AniCoords = ConstructCoordinates(latitude, longitude),
                    AniLatitude = latitude,
                    AniLongitude = longitude,
                    CallTakerChannelNum = useAgentId ? agentId ?? channelNum : channelNum
                };

                Logger.Verbose("Mapped archive XML values - CallId: {CallId}, Position: {Position}, Extension: {Extension}, InteractionType: {InteractionType}",
                    audioInfo.CallId, audioInfo.Position, audioInfo.Extension, interactionType);

                return audioInfo;
            }
            catch (System.Xml.XmlException ex)
            {
                // XDocument.Parse raises XmlException for malformed content. File read errors fall
                // to the general catch below.
                Logger.Error(ex, "Failed to parse archive XML file: {File}", recordingFile.XmlFilePath);
                throw new AudioRecordingException("Invalid archive XML format", ex);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Unexpected error while mapping archive XML content from file: {File}", recordingFile.XmlFilePath);
                throw new AudioRecordingException("Archive XML mapping failed", ex);
            }
        }

        /// <summary>
        /// Searches only direct children and returns the first match's Value, which is all of its
        /// text content. A null parent, such as a document with no segment, gives null, and an
        /// empty element gives an empty string.
        /// </summary>
        private static string? GetSessionElementValue(XElement? parent, string localName)
        {
            if (parent == null) return null;

            // Archive XML elements don't use namespace prefixes, so local name comparison is sufficient
            return parent.Elements()
                .FirstOrDefault(e => e.Name.LocalName == localName)
                ?.Value;
        }

        /// <summary>
        /// Prefers the attribute in whatever namespace the prefix x is bound to in scope at this
        /// element, then falls back to an attribute with no namespace. A null element gives null.
        /// </summary>
        private static string? GetArchiveAttributeValue(XElement? element, string attributeName)
        {
            if (element == null) return null;

            // Try x: namespace first
            XNamespace? xNamespace = element.GetNamespaceOfPrefix("x");
            if (xNamespace != null)
            {
                var x_attribute = element.Attribute(XName.Get(attributeName, xNamespace.NamespaceName))?.Value;
                if (x_attribute != null) return x_attribute;
            }

            // Fall back to no namespace
            return element.Attribute(attributeName)?.Value;
        }

        /// <summary>
        /// Priority order is a parsed agent ID when useAgentId is set, then a non-empty employee
        /// name when useAgentName is set, then the extension, which may itself be null. When both
        /// flags are set, the ID wins whenever it parsed.
        /// </summary>
        private string? DeterminePositionValue(bool useAgentId, bool useAgentName, int? agentId, string? employeeName, string? extension)
        {
            if (useAgentId && agentId.HasValue)
            {
                return agentId.Value.ToString();
            }

            if (useAgentName && !string.IsNullOrEmpty(employeeName))
            {
                return employeeName;
            }

            // Default fallback to extension
            return extension;
        }

        // Helper methods for data parsing
        private TimeSpan? ParseDurationFromString(string? durationStr)
        {
            // A plain integer means seconds, so "90" is 90 seconds. Other text goes through
            // TimeSpan.TryParse, where "01:30" means one hour thirty minutes rather than ninety
            // seconds. Text that fits neither form gives null.
            if (string.IsNullOrEmpty(durationStr))
                return null;

            // Handle both seconds format and HH:mm:ss format
            if (int.TryParse(durationStr, out int seconds))
                return TimeSpan.FromSeconds(seconds);

            if (TimeSpan.TryParse(durationStr, out TimeSpan timespan))
                return timespan;

            Logger.Verbose("Failed to parse duration string: {DurationStr}", durationStr);
            return null;
        }

        /// <summary>
        /// Uses DateTime.TryParse with the current culture. A string carrying an offset or Z is
        /// converted to local time, and one without gives an Unspecified kind. Empty or unparseable
        /// text gives null.
        /// </summary>
        private DateTime? ParseDateTime(string? dateTimeStr)
        {
            if (string.IsNullOrEmpty(dateTimeStr))
                return null;

            if (DateTime.TryParse(dateTimeStr, out DateTime result))
                return result;

            Logger.Verbose("Failed to parse datetime string: {DateTimeStr}", dateTimeStr);
            return null;
        }
        /// <summary>
        /// Requires both values to parse as doubles within latitude -90..90 and longitude
        /// -180..180, then joins the original strings unchanged. For example, "45.1" and "-93.2"
        /// give "45.1,-93.2", while "95" and "10" give null.
        /// </summary>
        private string? ConstructCoordinates(string? latitude, string? longitude)
        {
            if (string.IsNullOrEmpty(latitude) || string.IsNullOrEmpty(longitude))
                return null;

            try
            {
                // Validate coordinates are valid decimal numbers
                if (double.TryParse(latitude, out double lat) && double.TryParse(longitude, out double lon))
                {
                    // Basic coordinate validation
                    if (lat >= -90 && lat <= 90 && lon >= -180 && lon <= 180)
                    {
                        return $"{latitude},{longitude}";
                    }
                }

                Logger.Verbose("Invalid coordinate values: Latitude: {Latitude}, Longitude: {Longitude}", latitude, longitude);
                return null;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error constructing coordinates from Latitude: {Latitude}, Longitude: {Longitude}", latitude, longitude);
                return null;
            }
        }

        /// <summary>
        /// The extension becomes a channel only when the whole string is an integer, so "205" gives
        /// 205 and "205A" gives null.
        /// </summary>
        private int? ParseChannelNumber(string? extension)
        {
            if (string.IsNullOrEmpty(extension)) return null;

            // Try to parse extension as channel number
            if (int.TryParse(extension, out int channelNum))
                return channelNum;

            Logger.Debug("Failed to parse channel number from extension: {Extension}", extension);
            return null;
        }
        /// <summary>
        /// Same rule as the channel parse: "1042" gives 1042, while "A1042" or an empty value gives
        /// null.
        /// </summary>
        private int? ParseAgentId(string? agentId)
        {
            if (string.IsNullOrEmpty(agentId)) return null;

            // Try to parse agent ID as a number
            if (int.TryParse(agentId, out int agent))
                return agent;

            Logger.Debug("Failed to parse agent ID: {AgentId}", agentId);
            return null;
        }

        /// <summary>
        /// Matches when the position contains any configured entry as a substring, ignoring case.
        /// For example, the entry "10" accepts "10", "110" and "pos10". An empty position is
        /// rejected before the list is checked.
        /// </summary>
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

            return callTakerPositionList.Any(s => position.Contains(s, StringComparison.OrdinalIgnoreCase));
        }
        #endregion

        #region Cleanup Methods
        /// <summary>
        /// Removes the whole temp folder, including every extracted tar from this run. A failure
        /// here is only logged as a warning, so the run still returns its results, and leftover
        /// per-tar folders are cleared again before the next extraction with the same name.
        /// </summary>
        private void CleanupTempDirectory(string tempPath)
        {
            try
            {
                if (Directory.Exists(tempPath))
                {
                    Directory.Delete(tempPath, true);
                    Logger.Debug("Cleaned up temporary extraction directory: {TempPath}", tempPath);
                }
            }
            catch (Exception ex)
            {
                Logger.Warning(ex, "Failed to cleanup temporary directory: {TempPath}", tempPath);
            }
        }
        #endregion
    }
}
