/*
 * Collects recorded calls from a share laid out as year/month/day/hour folders and uploads each
 * call's audio with its metadata. Each call is a CSV sheet holding one metadata row, next to a WAV
 * file with the same base name. A Quartz run goes from DoWork to BuildConfiguration and then
 * DoProcess, which reads this connector's already uploaded call ids from the database. DoProcess
 * walks the folders inside the look-back window through CollectFilesFromDirectory and
 * ProcessCsvFile, then passes the surviving calls to BatchUploadFiles. Files can be deleted after
 * upload, optionally only once the WAV is over 24 hours old.
 */
using System.Globalization;

using CsvHelper;
using CsvHelper.Configuration;

using ObmeNo.Core;
using ObmeNo.Core.Jobs;
using ObmeNo.Core.Utils;
using ObmeNo.Models.AppConnect.AudioRecording;
using ObmeNo.Models.Data;

using Microsoft.EntityFrameworkCore;

using Quartz;

using Serilog;

namespace ObmeNo.Connectors.AudioRecorder;

/// <summary>
/// DisallowConcurrentExecution stops Quartz from starting a run of this job while an earlier run is
/// still going, so one scan cannot pick up files that another run is still uploading or deleting.
/// </summary>
[DisallowConcurrentExecution]
[Connector("1.0.1", "SOLLEVIA_STANDARD_VLR")]
[ConnectorVariable("directory", false, typeof(string), "Root Directory / Share")]
[ConnectorVariable("integrated_security", false, typeof(bool), "Use integrated security (gMSA)")]
[ConnectorVariable("username", false, typeof(string), "Username (when not using integrated security)")]
[ConnectorVariable("password", true, typeof(string), "Password (when not using integrated security)")]
[ConnectorVariable("positions_included", false, typeof(string), "Positions included (comma-separated. leave blank to include all)", Scope = VariableScope.Both)]
[ConnectorVariable("time_back", false, typeof(string), "Time: Time before now to query (d.hh:mm, default 2.00:00 = 2 days)", Scope = VariableScope.Both)]
[ConnectorVariable("delete_files", false, typeof(bool), "Delete files after being processed", Scope = VariableScope.Both)]
[ConnectorVariable("delete_files_24h", false, typeof(bool), "When deleting files, only delete files more than 24 hours old", Scope = VariableScope.Both)]
public class SolleViaStandardVlr : AudioRecorderJob
{
    /// <summary>
    /// Passes every dependency to the base job unchanged. The database factory and logger are used
    /// later through the base members DbContextFactory and Logger.
    /// </summary>
    public SolleViaStandardVlr(
        IHttpClientFactory httpClientFactory,
        Func<AppDBContext> dbContextFactory,
        AppConnectService appConnectService,
        ILogger logger)
        : base(httpClientFactory, dbContextFactory, appConnectService, logger)
    {
    }

    /// <summary>
    /// Returns an empty result, with no processed records, when the directory parameter is missing.
    /// Otherwise BatchUploadFiles adds one record per collected call.
    /// </summary>
    public override async Task<ConnectorRunResults> DoWork(IJobExecutionContext context, Dictionary<string, object> lastRunData)
    {
        ConnectorRunResults result = new();

        if (!BuildConfiguration(context, out ConnectorConfig? connectorConfig))
        {
            return result;
        }

        // integrated_security is read straight from the job context and is not stored in
        // ConnectorConfig. The returned connection may be null, and it is disposed in the finally
        // block only after scanning, uploading and deleting are done, so it covers every file
        // access in the run.
        var connection = DirectoryAuthenticationUtils.MaybeConnect(
            Logger,
            connectorConfig.Directory,
            QuartzUtils.IsConnectorParameterTrue(context, "integrated_security"),
            connectorConfig.Username,
            connectorConfig.Password
        );

        try
        {
            await DoProcess(result, connectorConfig);

            return result;
        }
        finally
        {
            connection?.Dispose();
        }
    }

    // 2 days
    private static readonly TimeSpan DefaultTimeBack = new(2, 0, 0, 0);

    /// <summary>
    /// Only directory is required, and the other text parameters come back trimmed.
    /// TimeSpan.TryParse reads time_back, so "2.00:00" is two days, "1.12:00" is 36 hours and
    /// "06:00" is six hours.
    /// </summary>
    private bool BuildConfiguration(IJobExecutionContext context, out ConnectorConfig? config)
    {
        if (!QuartzUtils.CheckParams(Logger, context, "directory"))
        {
            config = null;
            return false;
        }

        var directory = context.MergedJobDataMap.GetString("directory")!;
        var username = QuartzUtils.TrimmedParam(context, "username");
        var password = QuartzUtils.TrimmedParam(context, "password");
        var positionsIncluded = QuartzUtils.TrimmedParam(context, "positions_included");
        var timeBackStr = QuartzUtils.TrimmedParam(context, "time_back");

        // A missing or blank time_back keeps the default silently, while text that fails to parse
        // keeps it with a warning.
        TimeSpan timeBack = DefaultTimeBack;
        if (!string.IsNullOrEmpty(timeBackStr))
        {
            if (TimeSpan.TryParse(timeBackStr, out var parsedTimeBack))
            {
                timeBack = parsedTimeBack;
            }
            else
            {
                Logger.Warning("Failed to parse time_back value: {TimeBack}, using default {Default}",
                    timeBackStr, DefaultTimeBack);
            }
        }

        var deleteFiles = QuartzUtils.IsConnectorParameterTrue(context, "delete_files");
        var deleteFilesOnlyOlderThan24H = QuartzUtils.IsConnectorParameterTrue(context, "delete_files_24h");

        config = new ConnectorConfig(directory, username, password, positionsIncluded, timeBack, deleteFiles, deleteFilesOnlyOlderThan24H);
        return true;
    }

    /// <summary>
    /// Works out the time window and the skip list, collects candidate files, handles the
    /// delete-only retry case and then uploads.
    /// </summary>
    private async Task DoProcess(ConnectorRunResults result, ConnectorConfig connectorConfig)
    {
        if (!Directory.Exists(connectorConfig.Directory))
        {
            Logger.Error("Directory not found: {Directory}", connectorConfig.Directory);
            return;
        }

        // Configuration comes from the base class, and its Id is needed to filter the item log
        // query below, so a null value ends the run with no records.
        if (Configuration == null)
        {
            Logger.Warning("Invalid connector configuration");
            return;
        }

        // The window is in local time. With the default two days and a current time of 10:15,
        // timeBegin is 10:15 two days earlier.
        DateTime timeEnd = DateTime.Now;
        DateTime timeBegin = timeEnd - connectorConfig.TimeBack;

        Logger.Debug("Processing files from {TimeBegin} to {TimeEnd}", timeBegin, timeEnd);

        // "A, B,,C" becomes [A, B, C]. A blank setting gives an empty list, which turns the
        // position filter off.
        List<string> positionsIncludedList = string.IsNullOrWhiteSpace(connectorConfig.PositionsIncluded)
            ? []
            : [.. connectorConfig.PositionsIncluded.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)];

        await using var dbContext = DbContextFactory();
        // Log keys for this connector that have an upload time are treated as call ids already
        // sent. The query is materialised once, and later lookups use List.Contains.
        var processedIds = (
            dbContext.ConnectorItemLogs
                .AsNoTracking()
                .Where(x =>
                    x.ConnectorId == Configuration.Id
                    && x.UploadedAt.HasValue)
                .Select(x => x.Key)
        ).ToList();

        // Collect all files to process first
        bool retryDeletes = connectorConfig.DeleteFiles && connectorConfig.DeleteFilesOnlyOlderThan24H;
        // When both delete flags are set, an empty skip list is passed so that uploaded calls are
        // still collected and their files can be deleted once they are old enough. Otherwise
        // ProcessCsvFile drops those calls straight away.
        var filesToProcess = CollectFilesFromDirectory(connectorConfig.Directory, timeBegin, timeEnd,
            retryDeletes ? new List<string>() : processedIds, positionsIncludedList);
        if (retryDeletes)
        {
            // Calls already uploaded are not sent again; their files are deleted once old enough.
            foreach (var uploaded in filesToProcess.Where(f => processedIds.Contains(f.DataItem.CallId!)))
            {
                DeleteUploadedFileIfOld(uploaded);
            }
            // These calls are removed whether or not their files were deleted, so no call is
            // uploaded twice.
            filesToProcess.RemoveAll(f => processedIds.Contains(f.DataItem.CallId!));
        }

        Logger.Information("Collected {Count} files to process", filesToProcess.Count);

        // Batch upload all collected files
        await BatchUploadFiles(result, connectorConfig, filesToProcess);
    }

    /// <summary>
    /// Leaves both files alone while the WAV's local creation time is under 24 hours old. The WAV
    /// is deleted first, so if that throws, the CSV also stays and the pair is tried again on a
    /// later run within the window.
    /// </summary>
    private void DeleteUploadedFileIfOld(FileToProcess file)
    {
        try
        {
            if (File.GetCreationTime(file.WavPath) >= DateTime.Now.AddDays(-1))
            {
                return;
            }

            File.Delete(file.WavPath);
            File.Delete(file.CsvPath);
        }
        catch (Exception ex)
        {
            Logger.Warning(ex, "Could not delete files: {WavFile}, {CsvFile}", file.WavPath, file.CsvPath);
        }
    }

    /// <summary>
    /// Walks the folder tree level by level and keeps only folders whose names parse as integers in
    /// range. Years must fall between the window's start and end years, months in 1 to 12, days in
    /// 1 to 31 and hours in 0 to 23. A folder named "07" counts as 7, and non-numeric folders are
    /// ignored.
    /// </summary>
    private List<FileToProcess> CollectFilesFromDirectory(string rootDirectory, DateTime timeBegin, DateTime timeEnd,
        List<string> processedIds, List<string> positionsIncludedList)
    {
        var filesToProcess = new List<FileToProcess>();

        // SolleVia Standard Directory Structure: [directory]/[year]/[month]/[day]/[hour]/[csv files and wav files]
        var yearDirectories = Directory.GetDirectories(rootDirectory)
            .Where(dir => int.TryParse(Path.GetFileName(dir), out int year) && year >= timeBegin.Year && year <= timeEnd.Year)
            .ToArray();

        foreach (var yearDir in yearDirectories)
        {
            int year = int.Parse(Path.GetFileName(yearDir));

            var monthDirectories = Directory.GetDirectories(yearDir)
                .Where(dir => int.TryParse(Path.GetFileName(dir), out int month) && month >= 1 && month <= 12)
                .ToArray();

            foreach (var monthDir in monthDirectories)
            {
                int month = int.Parse(Path.GetFileName(monthDir));

                var dayDirectories = Directory.GetDirectories(monthDir)
                    .Where(dir => int.TryParse(Path.GetFileName(dir), out int day) && day >= 1 && day <= 31)
                    .ToArray();

                foreach (var dayDir in dayDirectories)
                {
                    int day = int.Parse(Path.GetFileName(dayDir));

                    var hourDirectories = Directory.GetDirectories(dayDir)
                        .Where(dir => int.TryParse(Path.GetFileName(dir), out int hour) && hour >= 0 && hour <= 23)
                        .ToArray();

                    foreach (var hourDir in hourDirectories)
                    {
                        int hour = int.Parse(Path.GetFileName(hourDir));

                        try
                        {
                            // An impossible date, such as day 31 in a 30-day month, throws here
                            // and goes to the catch below. Any exception from reading this hour's
                            // CSV files goes to the same catch and skips the hour's remaining
                            // files.
                            var hourDate = new DateTime(year, month, day, hour, 0, 0);
                            // Only the start of the hour is compared. With timeBegin at 10:30,
                            // folder 10 (start 10:00) is skipped entirely, while the current
                            // hour's folder is kept because its start lies before timeEnd.
                            if (hourDate < timeBegin || hourDate > timeEnd)
                            {
                                continue;
                            }

                            Logger.Verbose("Processing directory: {HourDir}", hourDir);

                            // Find all CSV files in the hour directory
                            var csvFiles = Directory.GetFiles(hourDir, "*.csv");
                            Logger.Debug("Found {Count} CSV files in {Directory}", csvFiles.Length, hourDir);

                            foreach (var csvFile in csvFiles)
                            {
                                // The per-file check returns null for every sheet that should not
                                // be uploaded, so only complete pairs reach the list.
                                var csvFileInfo = ProcessCsvFile(csvFile, hourDir, processedIds,
                                    positionsIncludedList);
                                if (csvFileInfo != null)
                                {
                                    filesToProcess.Add(csvFileInfo);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.Warning(ex, "Invalid date from directory structure: {Year}/{Month}/{Day}/{Hour}",
                                year, month, day, hour);
                        }
                    }
                }
            }
        }

        return filesToProcess;
    }

    /// <summary>
    /// One sheet row, bound to properties by CSV header name. Every property is nullable, so an
    /// absent column leaves null. BatchUploadFiles reads start_time_ms as Unix milliseconds and
    /// duration as seconds.
    /// </summary>
    public class SolleViaStandardDataItem
    {
        [CsvHelper.Configuration.Attributes.Name("call_id")]
        public string? CallId { get; set; }

        [CsvHelper.Configuration.Attributes.Name("channel_name")]
        public string? ChannelName { get; set; }

        [CsvHelper.Configuration.Attributes.Name("start_time_ms")]
        public long? StartTimeMs { get; set; }

        [CsvHelper.Configuration.Attributes.Name("duration")]
        public int? Duration { get; set; }

        [CsvHelper.Configuration.Attributes.Name("call_type")]
        public string? CallType { get; set; }

        [CsvHelper.Configuration.Attributes.Name("agent_id")]
        public string? AgentId { get; set; }

        [CsvHelper.Configuration.Attributes.Name("caller_number")]
        public string? CallerNumber { get; set; }
    }

    /// <summary>
    /// The job parameters read once per run by BuildConfiguration and passed down to processing and
    /// deletion.
    /// </summary>
    private record ConnectorConfig(
        string Directory,
        string? Username,
        string? Password,
        string? PositionsIncluded,
        TimeSpan TimeBack,
        bool DeleteFiles,
        bool DeleteFilesOnlyOlderThan24H);

    /// <summary>
    /// A parsed sheet together with the paths of its CSV and WAV, used both for upload and for
    /// deletion.
    /// </summary>
    private record FileToProcess(SolleViaStandardDataItem DataItem, string CsvPath, string WavPath);

    /// <summary>
    /// Checks run in order: parse, required fields, already uploaded, position filter, then
    /// presence of the WAV. The first check that fails logs its reason and returns null.
    /// </summary>
    private FileToProcess? ProcessCsvFile(string csvFile, string hourDirectory, List<string> processedIds,
        List<string> positionsIncludedList)
    {
        Logger.Verbose("Processing CSV file: {CsvFile}", csvFile);

        SolleViaStandardDataItem dataItem;
        // FileShare.ReadWrite lets the sheet be read even while another process still has it open
        // for writing.
        using (var fileStream = File.Open(csvFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        using (var reader = new StreamReader(fileStream))
        {
            try
            {
                // With HeaderValidated and MissingFieldFound set to null, CsvHelper skips header
                // checks and leaves absent columns null instead of throwing. A value that cannot
                // be converted, such as non-numeric start_time_ms, still throws and is caught
                // below.
                var csvConfig = new CsvConfiguration(CultureInfo.InvariantCulture)
                {
                    HeaderValidated = null,
                    MissingFieldFound = null
                };

                using var csv = new CsvReader(reader, csvConfig);
                var records = csv.GetRecords<SolleViaStandardDataItem>().ToList();

                if (records.Count == 0)
                {
                    Logger.Warning("No records found in CSV file: {CsvFile}", csvFile);
                    return null;
                }

                // Any rows after the first are ignored, including their call ids.
                if (records.Count > 1)
                {
                    Logger.Warning("Multiple records found in CSV file: {CsvFile}, processing first record only",
                        csvFile);
                }

                dataItem = records.First();
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Could not parse CSV file: {CsvFile}", csvFile);
                return null;
            }

            if (string.IsNullOrWhiteSpace(dataItem.CallId))
            {
                Logger.Warning("Missing call_id in CSV file: {CsvFile}, skipping", csvFile);
                return null;
            }

            if (string.IsNullOrWhiteSpace(dataItem.ChannelName))
            {
                Logger.Warning("Missing channel_name in CSV file: {CsvFile}, skipping", csvFile);
                return null;
            }

            // A zero start time is rejected the same way as a missing one, because the upload
            // treats this value as the call's start.
            if (!dataItem.StartTimeMs.HasValue || dataItem.StartTimeMs == 0)
            {
                Logger.Warning("Missing or invalid start_time_ms in CSV file: {CsvFile}, skipping", csvFile);
                return null;
            }

            // Check if already processed
            if (processedIds.Contains(dataItem.CallId))
            {
                Logger.Verbose("Call {CallId} already processed, skipping", dataItem.CallId);
                return null;
            }

            // Apply inclusive channel filter
            if (positionsIncludedList.Any())
            {
                // Matching is by case-insensitive substring, and any one entry is enough. The
                // filter "Pos1" accepts "POS1" and also "pos12".
                bool matchesFilter = positionsIncludedList.Any(included =>
                    dataItem.ChannelName!.Contains(included, StringComparison.OrdinalIgnoreCase));
                if (!matchesFilter)
                {
                    Logger.Verbose("Call {CallId} does not match inclusive position filter, skipping", dataItem.CallId);
                    return null;
                }
            }

            // Find matching WAV file
            var csvFileNameWithoutExt = Path.GetFileNameWithoutExtension(csvFile);
            // For hourDir/abc123.csv, the expected recording is hourDir/abc123.wav.
            var wavFile = Path.Combine(hourDirectory, csvFileNameWithoutExt + ".wav");

            if (!File.Exists(wavFile))
            {
                Logger.Warning("Matching WAV file not found for CSV: {CsvFile}, expected: {WavFile}",
                    csvFile, wavFile);
                return null;
            }

            return new FileToProcess(dataItem, csvFile, wavFile);
        }
    }

    /// <summary>
    /// Uploads one call at a time and adds exactly one success or failure record per call, keyed by
    /// call id. A failed call does not stop the ones after it.
    /// </summary>
    private async Task BatchUploadFiles(ConnectorRunResults result, ConnectorConfig connectorConfig, List<FileToProcess> filesToProcess)
    {
        foreach (var file in filesToProcess)
        {
            try
            {
                // FromUnixTimeMilliseconds gives a UTC offset and .DateTime drops it. The call
                // times are therefore UTC clock values with Kind Unspecified, unlike the local
                // times used for the scan window.
                var callStartTime = DateTimeOffset.FromUnixTimeMilliseconds(file.DataItem.StartTimeMs!.Value).DateTime;
                DateTime? callEndTime = null;

                // Duration counts seconds, so a duration of 90 puts the hangup 90 seconds after
                // the start. A missing or non-positive duration leaves the hangup time null.
                if (file.DataItem.Duration.HasValue && file.DataItem.Duration.Value > 0)
                {
                    callEndTime = callStartTime.AddSeconds(file.DataItem.Duration.Value);
                }

                // The sheet carries only one start time, so it is used for both the received time
                // and the pickup time.
                var info = new CFSAudioInfo
                {
                    CallId = file.DataItem.CallId!,
                    Position = file.DataItem.ChannelName!,
                    CallReceivedAt = callStartTime,
                    CallPickupTime = callStartTime,
                    CallHangupTime = callEndTime,
                    AniCallerNumber = file.DataItem.CallerNumber,
                    Extension = file.DataItem.AgentId
                };

                Logger.Debug("Uploading call {CallId} from position {Position} at {StartTime}",
                    file.DataItem.CallId, file.DataItem.ChannelName, callStartTime);

                // Upload
                string? mimeType = MimeMapping.MimeUtility.GetMimeMapping(file.WavPath);
                // If the upload throws, deletion is skipped and the call is recorded as a failure,
                // so both files stay on the share.
                await UploadAudioFile(info, file.WavPath, mimeType);

                // Handle file deletion if configured
                if (connectorConfig.DeleteFiles)
                {
                    // Deletion has its own try so that a deletion error is only logged and the
                    // upload still counts as a success.
                    try
                    {
                        bool shouldDelete = true;

                        if (connectorConfig.DeleteFilesOnlyOlderThan24H)
                        {
                            // Only the recording's creation time is checked, and the sheet is
                            // deleted or kept along with it. Files kept because they are too young
                            // are deleted on a later run while they stay inside the time window.
                            var fileCreationTime = File.GetCreationTime(file.WavPath);
                            shouldDelete = fileCreationTime < DateTime.Now.AddDays(-1);
                        }

                        if (shouldDelete)
                        {
                            // Each file is checked separately, so a missing WAV does not stop the
                            // CSV from being deleted, and the other way round.
                            if (File.Exists(file.WavPath))
                            {
                                File.Delete(file.WavPath);
                                Logger.Verbose("Deleted WAV file: {WavFile}", file.WavPath);
                            }

                            if (File.Exists(file.CsvPath))
                            {
                                File.Delete(file.CsvPath);
                                Logger.Verbose("Deleted CSV file: {CsvFile}", file.CsvPath);
                            }
                        }
                    }
                    catch (Exception deleteEx)
                    {
                        Logger.Warning(deleteEx, "Could not delete files: {WavFile}, {CsvFile}",
                            file.WavPath, file.CsvPath);
                    }
                }

                // Record success
                result.ProcessedRecords.Add(new ConnectorProcessedRecord
                {
                    Id = file.DataItem.CallId!,
                    ProcessedAt = DateTime.Now,
                    Status = ConnectorProcessedRecord.RecordStatus.SUCCESS,
                });
            }
            catch (Exception ex)
            {
                // The call id is recorded with failure status, so the run result shows it as not
                // uploaded.
                Logger.Error(ex, "Failed to upload call {CallId}", file.DataItem.CallId);

                // Record failure
                result.ProcessedRecords.Add(new ConnectorProcessedRecord
                {
                    Id = file.DataItem.CallId!,
                    ProcessedAt = DateTime.Now,
                    Status = ConnectorProcessedRecord.RecordStatus.FAILURE,
                });
            }
        }
    }
}
