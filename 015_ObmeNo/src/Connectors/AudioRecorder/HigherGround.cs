/*
 * Finds today's date-named recording folders under a configured directory, decodes each recent
 * .wav file name into a start time and station code, and passes the audio and its call metadata to
 * UploadAudioFile. DoWork reads the job settings (directory, call-taker positions, flex switch,
 * minute and second offsets) and holds a directory connection open while DoProcess picks candidate
 * folders and Process handles each file. Process skips any file whose derived id already appears
 * as an uploaded ConnectorItemLogs key for this connector. In flex mode the position filter is not
 * applied; instead the position comes from a companion .txt file, and a .wav without one is
 * skipped.
 */
using Microsoft.EntityFrameworkCore;
using System.Globalization;
using System.Text.RegularExpressions;
using ObmeNo.Core;
using ObmeNo.Core.Jobs;
using ObmeNo.Core.Utils;
using ObmeNo.Models;
using ObmeNo.Models.AppConnect.AudioRecording;
using ObmeNo.Models.Data;
using MimeMapping;
using Quartz;

namespace ObmeNo.Connectors.AudioRecorder
{
    /// <summary>
    /// Quartz will not start a second run of this job definition while one is still executing, so
    /// two runs cannot upload the same file at once.
    /// </summary>
    [DisallowConcurrentExecution]
    [Core.Connector("1.0.2", "HIGHER_GROUND")]
    [Core.ConnectorVariable("directory", false, typeof(string), "Directory*")]
    [Core.ConnectorVariable("integratedsecurity", false, typeof(bool), "Use Integrated Security")]
    [Core.ConnectorVariable("username", false, typeof(string), "Username (if not integrated security)")]
    [Core.ConnectorVariable("password", true, typeof(string), "Password (if not integrated security)")]
    [Core.ConnectorVariable("calltaker.positions", false, typeof(string), "Call Taker Positions", Scope = Core.VariableScope.Both)]
    [Core.ConnectorVariable("timeoffset.minutes", false, typeof(string), "Voice Logger Time Offset (Minutes, can be positive or negative)", Scope = Core.VariableScope.Both)]
    [Core.ConnectorVariable("timeoffset.seconds", false, typeof(string), "Voice Logger Time Offset (Seconds, can be positive or negative)", Scope = Core.VariableScope.Both)]
    [Core.ConnectorVariable("hg.flex", false, typeof(bool), "HigherGround Flex Implementation", Scope = Core.VariableScope.Both)]
    public class HigherGround : AudioRecorderJob
    {
        public HigherGround(IHttpClientFactory httpClientFactory,
            Func<AppDBContext> dbContextFactory,
            AppConnectService appConnectService,
            Serilog.ILogger logger)
            : base(httpClientFactory, dbContextFactory, appConnectService, logger)
        {
        }

        /// <summary>
        /// Returns an empty result, without touching the file system, when the directory parameter
        /// check fails; otherwise the result collects one SUCCESS record per uploaded file.
        /// </summary>
        public override async Task<ConnectorRunResults> DoWork(IJobExecutionContext context,
            Dictionary<string, object> lastRunData)
        {
            Logger.Information("Running HigherGround connector");
            var result = new ConnectorRunResults();

            if (!Core.Utils.QuartzUtils.CheckParams(Logger, context, "directory")) return result;

            var directory = context.MergedJobDataMap.GetString("directory")!;
            context.MergedJobDataMap.TryGetString(
                "calltaker.positions", out var callTakerPositions);
            // With no positions configured, "".Split(',') yields a single empty string, and
            // StationCode.Contains("") is true for every code, so the non-flex filter then accepts
            // every station.
            callTakerPositions ??= string.Empty;
            var isFlexImplementation = false;
            var isFlexImplementationSwitch = context.MergedJobDataMap.GetString("hg.flex");
            if (!string.IsNullOrEmpty(isFlexImplementationSwitch))
            {
                // An empty or missing hg.flex value leaves the flag false.
                isFlexImplementation = Core.Utils.Utils.ConvertToBool(isFlexImplementationSwitch);
            }

            // Parse time offset from job data map with error handling
            var timeOffsetMinutesString = context.MergedJobDataMap.GetString("timeoffset.minutes");
            var timeOffsetSecondsString = context.MergedJobDataMap.GetString("timeoffset.seconds");

            int timeOffsetMinutes = 0;
            int timeOffsetSeconds = 0;

            if (!string.IsNullOrEmpty(timeOffsetMinutesString))
            {
                // A value that fails to parse is logged and counts as zero, so one bad setting
                // does not stop the run.
                if (!int.TryParse(timeOffsetMinutesString, out timeOffsetMinutes))
                {
                    Logger.Warning("Failed to parse time offset minutes value: {TimeOffsetMinutes}", timeOffsetMinutesString);
                    timeOffsetMinutes = 0;
                }
            }

            if (!string.IsNullOrEmpty(timeOffsetSecondsString))
            {
                if (!int.TryParse(timeOffsetSecondsString, out timeOffsetSeconds))
                {
                    Logger.Warning("Failed to parse time offset seconds value: {TimeOffsetSeconds}", timeOffsetSecondsString);
                    timeOffsetSeconds = 0;
                }
            }

            // Minutes and seconds are combined and normalised, e.g. minutes -1 and seconds 30 give
            // a total offset of -30 seconds.
            var timeOffset = new TimeSpan(0, timeOffsetMinutes, timeOffsetSeconds);

            Logger.Debug("Using time offset of {TimeOffset} ({Minutes} minutes, {Seconds} seconds)",
                timeOffset, timeOffsetMinutes, timeOffsetSeconds);

            // The using declaration keeps the connection until DoWork returns, so it stays open
            // for the whole awaited DoProcess call.
            using var _ = DirectoryAuthenticationUtils.MaybeConnect(
                Logger,
                directory,
                QuartzUtils.IsConnectorParameterTrue(context, "integratedsecurity"),
                context.MergedJobDataMap.GetString("username"),
                context.MergedJobDataMap.GetString("password"));

            await DoProcess(result, directory, callTakerPositions, isFlexImplementation, timeOffset);

            return await Task.FromResult(result);
        }

        private async Task DoProcess(ConnectorRunResults result, string directory, string callTakerPositions, bool isFlexImplementation, TimeSpan timeOffset)
        {
            if (!Directory.Exists(directory))
            {
                Logger.Error("Root directory not found: {directory}", directory);
                return;
            }

            var enumerationOptions = new EnumerationOptions
            {
                RecurseSubdirectories = true
            };

            // Only folders named exactly with the local current date are matched, at any depth
            // below the root.
            var dateString = DateTime.Now.ToString("yyyyMMdd");

            var matchingDirectories = Directory.GetDirectories(directory, dateString, enumerationOptions);

            var twoDaysAgo = DateTime.Now.AddDays(-2);
            // Matched folders also need a last write time within the past two days.
            var filteredDirectories = matchingDirectories.Where(dir => Directory.GetLastWriteTime(dir) >= twoDaysAgo).ToArray();

            await Process(result, filteredDirectories, callTakerPositions, isFlexImplementation, timeOffset);
        }

        /// <summary>
        /// Upper bound shared by the warning in Process and the end-time check in BuildAudioInfo.
        /// </summary>
        internal static readonly TimeSpan MaxAudioDuration = TimeSpan.FromHours(5);

        private async Task Process(ConnectorRunResults results, string[] archivalDirectories,
            string callTakerPositions, bool isFlexImplementation, TimeSpan timeOffset)
        {
            // Passed to GetRecentFiles negated, as -30.
            const int lookbackMinutes = 30;

            if (Configuration == null)
            {
                Logger.Warning("Invalid connector configuration");
                return;
            }

            Logger.Verbose("Processing {archivalDirectories}", string.Join(",", archivalDirectories));

            var callTakerPositionList = callTakerPositions.Split(',')
                .Select(x => x.Trim()).ToList();

            await using var dbContext = DbContextFactory();
            {
                // All uploaded log rows for this connector are loaded once per run; their Key
                // values are compared against each file's derived id.
                var previousUploaded = dbContext.ConnectorItemLogs
                    .AsNoTracking()
                    .Where(x => x.ConnectorId == Configuration.Id &&
                                x.UploadedAt.HasValue)
                    .ToList();

                var processedIds = previousUploaded
                    .Select(x => x.Key)
                    .ToList();

                foreach (var archivalDirectory in archivalDirectories)
                {
                    var audioFiles = IOUtils.GetRecentFiles(archivalDirectory, "*.wav", -lookbackMinutes);

                    if (audioFiles.Any())
                    {
                        foreach (var audioFile in audioFiles)
                        {
                            Logger.Verbose("Processing .wav file: {audioFile}", audioFile);

                            DateTime containerDateTime;
                            RecordingInfo recordingInfo;
                            try
                            {
                                // The folder name must be an eight-character yyyyMMdd date; a
                                // parse failure here or in DecodeFilename (including non-hex
                                // characters) logs the error and skips only this file.
                                containerDateTime = ParseRecordingGroupName(Path.GetFileName(archivalDirectory));
                                recordingInfo = DecodeFilename(containerDateTime, audioFile.Name);
                            }
                            catch (Exception e)
                            {
                                Logger.Error(e, "Could not parse {FileName}", audioFile);
                                continue;
                            }
                            // The id is the folder date followed by the file name with every
                            // ".wav" removed, e.g. file 00A3(5)1F.wav in a folder gives the
                            // folder's yyyyMMdd plus 00A3(5)1F.
                            var audioFileId = containerDateTime.ToString("yyyyMMdd") + audioFile.Name.Replace(".wav", String.Empty);
                            // This id must match the Key stored for earlier uploads, otherwise the
                            // file would be sent again on each run while it stays within the
                            // lookback window.
                            if (processedIds.Contains(audioFileId))
                            {
                                Logger.Verbose("Skipping already processed file: {audioFile}", audioFile);
                                continue;
                            }

                            Logger.Verbose("{fileName}: {stationCode}", audioFile.Name, recordingInfo.StationCode);

                            if (string.IsNullOrWhiteSpace(recordingInfo.StationCode))
                            {
                                Logger.Verbose("Skipping file {audioFile} because it doesn't contain a StationCode", audioFile);
                                continue;
                            }
                            else if (!isFlexImplementation) // if not flex then filter by position.
                            {
                                // Matching is a case-insensitive substring test on the decimal
                                // station code, so a configured position "12" also matches codes
                                // such as "112" or "1234".
                                if (!callTakerPositionList.Any(s => recordingInfo.StationCode.Contains(s, StringComparison.OrdinalIgnoreCase)))
                                {
                                    continue;
                                }
                            }

                            try
                            {
                                Logger.Verbose("File matches CallPosition pattern.");

                                // The offset is added to the time decoded from the file name; a
                                // null time code would stay null.
                                DateTime? timeStamp = ApplyTimeOffset(recordingInfo.TimeCode, timeOffset);
                                var position = recordingInfo.StationCode;
                                TimeSpan? audioDuration;

                                // In flex mode the position defaults to the station code and is
                                // replaced by the trimmed fourth line of the .txt file when that
                                // file has at least four lines; a read error keeps the station
                                // code.
                                if(isFlexImplementation)
                                {
                                    // Look for an associated TXT file with the same name as the WAV file
                                    string txtFilePath = Path.ChangeExtension(audioFile.FullName, ".txt");

                                    if (File.Exists(txtFilePath))
                                    {
                                        Logger.Verbose("Found associated TXT file: {txtFilePath}", txtFilePath);
                                        
                                        try
                                        {
                                            // Read the contents of the TXT file
                                            string[] txtFileLines = await File.ReadAllLinesAsync(txtFilePath);

                                            // The fourth line of the TXT file holds the username
                                            if (txtFileLines.Length >= 4)
                                            {
                                                position = txtFileLines[3].Trim();
                                                Logger.Verbose("Using username from TXT file as Position: {position}", position);
                                            }
                                            else
                                            {
                                                Logger.Warning("TXT file {txtFilePath} doesn't contain expected format (four lines with username on fourth line)", txtFilePath);
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            Logger.Error(ex, "Error reading TXT file {txtFilePath}", txtFilePath);
                                        }
                                    }
                                    else
                                    {
                                        Logger.Warning("No matching TXT file found for WAV file: {audioFile}", audioFile);
                                        // Without a companion .txt file the recording is not
                                        // uploaded and no result record is added.
                                        continue;
                                    }
                                }

                                // A missing or out-of-range duration is only logged here;
                                // BuildAudioInfo repeats the check and drops the end time and
                                // duration in that case.
                                audioDuration = Core.Utils.WavUtils.TryGetDuration(audioFile.FullName);
                                if (!audioDuration.HasValue)
                                {
                                    Logger.Warning("Could not read WAV duration for {audioFile}; end time will be omitted", audioFile.FullName);
                                }
                                else if (audioDuration <= TimeSpan.Zero || audioDuration > MaxAudioDuration)
                                {
                                    Logger.Warning("Implausible WAV duration {duration} for {audioFile}; end time will be omitted", audioDuration, audioFile.FullName);
                                }

                                var audioInfo = BuildAudioInfo(audioFileId, position, timeStamp, audioDuration);

                                Logger.Verbose("AudioInfo: {audioInfo}", audioInfo);

                                // The content type is looked up from the file extension.
                                var contentType = MimeUtility.GetMimeMapping(audioFile.Extension);

                                await UploadAudioFile(audioInfo, audioFile.FullName, contentType);

                                // A record is added only after UploadAudioFile returns; any
                                // exception from the upload lands in the catch below, which logs
                                // it and adds no record.
                                results.ProcessedRecords.Add(new()
                                {
                                    Id = audioInfo.CallId,
                                    ProcessedAt = DateTime.Now,
                                    Status = ConnectorProcessedRecord.RecordStatus.SUCCESS
                                });
                            }
                            catch (Exception e)
                            {
                                Logger.Error(e, "Could not parse {FileName}", audioFile);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns null for a null input, otherwise the time shifted by the offset, which may be
        /// negative.
        /// </summary>
        private DateTime? ApplyTimeOffset(DateTime? dateTime, TimeSpan offset)
        {
            if (dateTime == null) return null;

            return dateTime.Value.Add(offset);
        }

        /// <summary>
        /// Received and pickup times both use the start time; hangup time and duration are filled
        /// only when a start time exists and the duration is above zero and at most five hours,
        /// e.g. 90 seconds gives hangup start+90s and CallDurationMs 90000.
        /// </summary>
        internal static CFSAudioInfo BuildAudioInfo(string callId, string position, DateTime? timeStamp, TimeSpan? audioDuration)
        {
            var hasValidDuration = timeStamp.HasValue
                                   && audioDuration.HasValue
                                   && audioDuration.Value > TimeSpan.Zero
                                   && audioDuration.Value <= MaxAudioDuration;

            return new CFSAudioInfo
            {
                CallId = callId,
                AniCallerNumber = null,
                Position = position,
                CallTakerChannelNum = null,
                CallReceivedAt = timeStamp,
                CallPickupTime = timeStamp,
                CallHangupTime = hasValidDuration ? timeStamp!.Value.Add(audioDuration!.Value) : null,
                CallDurationMs = hasValidDuration ? (long)audioDuration!.Value.TotalMilliseconds : null,
            };
        }

        /// <summary>
        /// Decodes names shaped as four word characters, an optional parenthesised value, a hex
        /// part, and an optional trailing H. Example 00A3(5)1FH: station 00A3, adjust 5, timestamp
        /// 1F; time code is folder midnight plus 0xA3*2 = 326 seconds (00:05:26), TimeCor 0.5,
        /// StationCode "31".
        /// </summary>
        private static RecordingInfo DecodeFilename(DateTime containerDateTime, string filename)
        {
            // Only the text before the first dot is decoded, so any further dots in the name are
            // ignored.
            var name = filename.Split('.')[0];

            // The lazy middle group lets the optional H at the end stay outside the hex part;
            // without it, 00A31F decodes the same as 00A3(5)1FH apart from the adjust value.
            var re = new Regex(@"^(\w{4})(?:\((\w+)\))?(.+?)(?:H)?$");
            var match = re.Match(name);

            if (!match.Success)
            {
                throw new ArgumentException("Filename does not match the expected format.");
            }

            // Default to "0" if optional second group is missing
            var station = match.Groups[1].Value;
            // A name without the parenthesised part gets adjust "0", so TimeCor becomes 0.
            var adjust = match.Groups[2].Success ? match.Groups[2].Value : "0";
            var timestamp = match.Groups[3].Value;

            // The four-character part is read as hex and doubled into seconds, so the largest
            // value FFFF adds 131070 seconds, about 36.4 hours past folder midnight.
            var offset = Convert.ToInt32(station, 16) * 2;
            var time = TimeSpan.FromSeconds(offset);
            var timeAdjust = containerDateTime.Add(time);

            var adjustValue = Convert.ToDouble(adjust) / 10.0;
            // The hex part becomes a 64-bit number whose decimal text is the station code used for
            // position matching.
            var stationValue = Convert.ToInt64(timestamp, 16);

            return new RecordingInfo
            {
                TimeCode = timeAdjust,
                TimeCor = adjustValue,
                StationCode = stationValue.ToString(),
            };
        }

        private static DateTime ParseRecordingGroupName(string dateString)
        {
            // Names of any other length are rejected before ParseExact; an eight-character
            // non-date still throws from ParseExact, and the caller catches either.
            if (dateString.Length != 8)
            {
                throw new ArgumentException("Date string must be in the format yyyyMMdd and be 8 characters long.");
            }

            const string parseFormat = "yyyyMMdd";
            return DateTime.ParseExact(dateString, parseFormat, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Holds one decoded file name: start time, the divided adjust value, and the decimal
        /// station code.
        /// </summary>
        private class RecordingInfo
        {
            public DateTime TimeCode { get; init; }
            public double TimeCor { get; set; }
            public string StationCode { get; init; } = null!;
        }
    }
}
