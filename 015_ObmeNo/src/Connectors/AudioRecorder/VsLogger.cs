/*
 * Polls a VS Logger recording share for finished calls and uploads each one as a WAV. DoWork
 * builds the configuration and opens the directory connection. DoProcess then loads the
 * already-uploaded keys and walks the date and channel folders through CollectFilesFromDirectory.
 * There, ProcessDatFile reads each DAT XML sidecar into VsLoggerMetadata and decides whether its
 * matching VSL is ready. BatchUploadFiles converts each selected VSL to 16-bit PCM through
 * TryReadHeader and ConvertToWav, uploads it with the parsed call details and records a result per
 * call ID. Collection finishes before any upload starts, and each temp WAV is deleted after its
 * attempt.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Xml.Linq;
using ObmeNo.Core;
using ObmeNo.Core.Jobs;
using ObmeNo.Core.Utils;
using ObmeNo.Models.AppConnect.AudioRecording;
using ObmeNo.Models.Data;
using Microsoft.EntityFrameworkCore;
using NAudio.Codecs;
using NAudio.Wave;
using Quartz;
using Quartz.Util;
using Serilog;

namespace ObmeNo.Connectors.AudioRecorder
{
    /// <summary>
    /// Quartz job for the VS_LOGGER connector. DisallowConcurrentExecution keeps overlapping
    /// triggers of the same job from scanning and uploading the share in parallel.
    /// </summary>
    [Connector("1.0.0", "VS_LOGGER")]
    [ConnectorVariable("directory", false, typeof(string), "Root Directory / Share")]
    [ConnectorVariable("integrated_security", false, typeof(bool), "Use integrated security (gMSA)")]
    [ConnectorVariable("username", false, typeof(string), "Username (when not using integrated security)")]
    [ConnectorVariable("password", true, typeof(string), "Password (when not using integrated security)")]
    [ConnectorVariable("time_back", false, typeof(string), "Time: Time before now to query (d.hh:mm, default and maximum 2.00:00 = 2 days)")]
    [DisallowConcurrentExecution]
    public class VsLogger : AudioRecorderJob
    {
        /// <summary>
        /// Connector-level default: how far back we look for recordings when the
        /// job has no time_back of its own. Lookback is measured from the
        /// recording's call start (start_tm).
        /// </summary>
        private static readonly TimeSpan DefaultTimeBack = new(2, 0, 0, 0);

        /// <summary>
        /// Hard ceiling on how far back we look, regardless of the job's
        /// time_back.
        /// </summary>
        internal static readonly TimeSpan MaxTimeBack = TimeSpan.FromDays(2);

        /// <summary>
        /// Per-run settings assembled by BuildConfiguration. TimeBack has already passed through
        /// ClampTimeBack, so it is at most two days.
        /// </summary>
        private record ConnectorConfig(
            string Directory,
            string Username,
            string Password,
            TimeSpan TimeBack
        );

        /// <summary>
        /// Size of the fixed VSL ("VDL") header readvipsvr writes when it
        /// creates a recording file.
        /// </summary>
        internal const int HeaderLength = 408;

        // little-endian flash header layout:
        //  0-3 magic "VDL\0", 6-7 version, 8-11 channel
        //  20-27 start time (epoch ms), 28-35 end time (epoch ms)
        //  36-37 wFormatTag (7 = mu-law), 38-39 nChannels, 40-43 nSamplesPerSec
        //  50-51 wBitsPerSample
        private static readonly byte[] Magic = [(byte)'V', (byte)'D', (byte)'L', 0x00];
        /// <summary>
        /// Compared against the wFormatTag read from bytes 36-37; TryReadHeader rejects any other
        /// value.
        /// </summary>
        private const int WaveFormatMuLaw = 7;

        // DateTimeOffset.FromUnixTimeMilliseconds throws outside these bounds.
        private static readonly long MinEpochMs = DateTimeOffset.MinValue.ToUnixTimeMilliseconds();
        /// <summary>
        /// Together with MinEpochMs, this bounds what TryToUtc accepts, so an out-of-range start_tm
        /// or end_tm is logged and handled instead of throwing.
        /// </summary>
        private static readonly long MaxEpochMs = DateTimeOffset.MaxValue.ToUnixTimeMilliseconds();

        public VsLogger(
            IHttpClientFactory httpClientFactory,
            Func<AppDBContext> dbContextFactory,
            AppConnectService appConnectService,
            ILogger logger)
            : base(httpClientFactory, dbContextFactory, appConnectService, logger) { }

        /// <summary>
        /// Returns an empty result when required parameters are missing, so a misconfigured job
        /// finishes without touching the share.
        /// </summary>
        public override async Task<ConnectorRunResults> DoWork(IJobExecutionContext context, Dictionary<string, object>? lastRunData)
        {
            ConnectorRunResults results = new();
            if (!BuildConfiguration(context, out ConnectorConfig? connectorConfig))
            {
                return results;
            }

            // The returned connection is disposed only when DoWork returns, after DoProcess has
            // finished, so it spans both the directory scan and every upload.
            using var connection = DirectoryAuthenticationUtils.MaybeConnect(
                Logger,
                connectorConfig!.Directory,
                QuartzUtils.IsConnectorParameterTrue(context, "integrated_security"),
                connectorConfig.Username,
                connectorConfig.Password
            );

            await DoProcess(results, connectorConfig);
            return results;
        }

        /// <summary>
        /// Returns false with a null config only when CheckParams rejects the directory parameter.
        /// Username, password and time_back never cause a failure.
        /// </summary>
        private bool BuildConfiguration(IJobExecutionContext context, out ConnectorConfig? config)
        {
            // Validate required parameters
            if (!QuartzUtils.CheckParams(Logger, context, ["directory"]))
            {
                config = null;
                return false;
            }
            // The null-forgiving operator relies on CheckParams having confirmed the directory
            // parameter.
            var directory = context.MergedJobDataMap.GetString("directory")!;

            string? username = QuartzUtils.TrimmedParam(context, "username");
            string? password = QuartzUtils.TrimmedParam(context, "password");

            string? timeBackString = QuartzUtils.TrimmedParam(context, "time_back");
            TimeSpan timeBack = DefaultTimeBack;
            if (!string.IsNullOrEmpty(timeBackString))
            {
                // TimeSpan.TryParse reads the d.hh:mm form from the variable description, so
                // "1.12:00" is 36 hours. A value like "abc" fails and keeps the two-day default.
                if (TimeSpan.TryParse(timeBackString, out var parsedTimeBack))
                {
                    timeBack = parsedTimeBack;
                }
                else
                {
                    Logger.Warning("Failed to parse time_back value: {TimeBack}, using default {Default}",
                        timeBackString, DefaultTimeBack);
                }
            }
            // Clamping runs after parsing, so 3.00:00 becomes 2.00:00 while 12:00 stays 12 hours.
            timeBack = ClampTimeBack(timeBack, Logger);

            config = new ConnectorConfig(directory, username, password, timeBack);

            return true;
        }

        /// <summary>
        /// Throws instead of returning when the share is missing, so the run ends in an exception.
        /// A null Configuration instead ends quietly with nothing processed.
        /// </summary>
        private async Task DoProcess(ConnectorRunResults results, ConnectorConfig connectorConfig)
        {
            // readvipsvr holds .VSL/.DAT open with FILE_SHARE_READ|FILE_SHARE_DELETE,
            // so recordings can be copied while the system is still running.
            if (!Directory.Exists(connectorConfig.Directory))
            {
                Logger.Error("Directory not found: {Directory}", connectorConfig.Directory);
                throw new DirectoryNotFoundException($"VS Logger share not reachable: {connectorConfig.Directory}");
            }

            if (Configuration == null)
            {
                Logger.Warning("Invalid connector configuration");
                return;
            }

            // The window is [now minus TimeBack, now] in UTC. With the default, a run at 10:00 UTC
            // accepts recordings starting from 10:00 UTC two days earlier.
            DateTime timeEnd = DateTime.UtcNow;
            DateTime timeBegin = timeEnd - connectorConfig.TimeBack;

            Logger.Debug("Processing files from {TimeBegin} to {TimeEnd} (UTC)", timeBegin, timeEnd);

            // Get already processed files
            await using var dbContext = DbContextFactory();
            // Only item-log rows of this connector with UploadedAt set count as processed, so a
            // recording whose earlier upload never completed is picked up again while it stays
            // inside the window. The keys are matched against the VSL base name used as CallId.
            var processedIds = dbContext.ConnectorItemLogs
                .AsNoTracking()
                .Where(x => x.ConnectorId == Configuration.Id && x.UploadedAt != null)
                .Select(x => x.Key)
                .ToHashSet();

            // Find all files (directory traversal)
            var filesToProcess = CollectFilesFromDirectory(
                connectorConfig.Directory, timeBegin, timeEnd, processedIds);

            Logger.Information("Collected {Count} files to process", filesToProcess.Count);

            // Upload all collected files
            await BatchUploadFiles(results, connectorConfig, filesToProcess);
        }

        /// <summary>
        /// Collects every finished recording under <paramref name="rootDirectory"/>
        /// whose start time falls inside [timeBegin, timeEnd] and that hasn't
        /// already been recorded in the item log.
        /// </summary>
        private List<FileToProcess> CollectFilesFromDirectory(
            string rootDirectory,
            DateTime timeBegin,
            DateTime timeEnd,
            HashSet<string> processedIds)
        {
            var filesToProcess = new List<FileToProcess>();

            // Date directories are yyyy-MM-dd. Filter them by
            // name before listing so the recording tree is only walked where the
            // query window can possibly apply.
            var dateBegin = DateOnly.FromDateTime(timeBegin);
            // Dates come from the UTC window ends, so folder names are compared as UTC calendar
            // days. A two-day window from 22:00 to 22:00 touches three date folders.
            var dateEnd = DateOnly.FromDateTime(timeEnd);

            // Listing the root is not wrapped, so an I/O error here propagates out of the run. The
            // nested listings go through SafeGetDirectories and SafeGetFiles and skip failures
            // instead.
            foreach (var dateDirectory in Directory.GetDirectories(rootDirectory))
            {
                // A folder whose name does not parse exactly as yyyy-MM-dd, such as "archive", is
                // ignored, as is any date outside [dateBegin, dateEnd]. This is only a coarse
                // prefilter; ProcessDatFile applies the exact time check.
                if (!DateOnly.TryParseExact(
                        Path.GetFileName(dateDirectory),
                        "yyyy-MM-dd",
                        CultureInfo.InvariantCulture,
                        DateTimeStyles.None,
                        out var recordingDate) || recordingDate < dateBegin || recordingDate > dateEnd)
                {
                    continue;
                }

                foreach (var channelDirectory in SafeGetDirectories(dateDirectory))
                {
                    // Numeric directories are recording channels; non-numeric
                    // ones are skipped.
                    if (!int.TryParse(Path.GetFileName(channelDirectory), NumberStyles.None, CultureInfo.InvariantCulture, out _))
                    {
                        continue;
                    }

                    Logger.Verbose("Processing directory: {ChannelDir}", channelDirectory);

                    // Only .DAT sidecars drive discovery, so a VSL with no DAT beside it is never
                    // considered. The extension test ignores case, so .dat also matches.
                    var datFiles = SafeGetFiles(channelDirectory)
                        .Where(f => f.EndsWith(".DAT", StringComparison.OrdinalIgnoreCase));

                    foreach (var datFile in datFiles)
                    {
                        // Exceptions are caught per file, so one bad sidecar does not abort the
                        // rest of the channel folder.
                        try
                        {
                            var fileToProcess = ProcessDatFile(
                                datFile, channelDirectory, timeBegin, timeEnd, processedIds);

                            if (fileToProcess != null)
                            {
                                filesToProcess.Add(fileToProcess);
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.Error(ex, "Failed to inspect {DatFile}, skipping", datFile);
                        }
                    }
                }
            }

            return filesToProcess;
        }

        /// <summary>
        /// Only an explicit false counts as open. A missing or unparsable closed flag (null) is
        /// treated as closed.
        /// </summary>
        internal static bool IsClosed(VsLoggerMetadata metadata)
        {
            return metadata.Closed != false;
        }

        /// <summary>
        /// Clamps the operator-configured lookback to MaxTimeBack, because this
        /// connector keys deduplication off the item log.
        /// </summary>
        internal static TimeSpan ClampTimeBack(TimeSpan requested, ILogger logger)
        {
            // Values at or below two days pass through unchanged, including zero and negative
            // spans. A negative span puts timeBegin after timeEnd, so no recording matches.
            if (requested <= MaxTimeBack)
            {
                return requested;
            }

            logger.Warning("time_back {Requested} exceeds the {Max} item log retention window, clamping. " +
                "A longer lookback would re-upload recordings whose dedup row has been cleaned up",
                requested, MaxTimeBack);
            return MaxTimeBack;
        }

        /// <summary>
        /// The first whitespace delimited token of caller_id (ANI), or null
        /// for calls without a valid caller id. Blank values become null
        /// rather than an empty string.
        /// </summary>
        internal static string? ExtractAni(string? callerId)
        {
            // A null separator splits on any whitespace, so "12345 JOHN" gives "12345". A null or
            // all-blank caller_id gives null.
            var token = callerId?.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();

            // The token must contain at least one digit and no letters. "+1-555" is kept as is,
            // while "***" and "Anonymous" give null.
            if (token == null || !token.Any(char.IsDigit) || token.Any(char.IsLetter))
            {
                return null;
            }

            return token;
        }

        /// <summary>
        /// Any listing error, such as access denied or a folder removed mid-scan, is logged and
        /// treated as an empty folder.
        /// </summary>
        private string[] SafeGetDirectories(string path)
        {
            try
            {
                return Directory.GetDirectories(path);
            }
            catch (Exception ex)
            {
                Logger.Warning(ex, "Could not list directories under {Path}, skipping", path);
                return Array.Empty<string>();
            }
        }

        /// <summary>
        /// Same handling as SafeGetDirectories, for the files in one channel folder.
        /// </summary>
        private string[] SafeGetFiles(string path)
        {
            try
            {
                return Directory.GetFiles(path);
            }
            catch (Exception ex)
            {
                Logger.Warning(ex, "Could not list files in {Path}, skipping", path);
                return Array.Empty<string>();
            }
        }

        /// <summary>
        /// Returns a FileToProcess only when every check passes. The checks run in this order:
        /// parsable sidecar, non-zero start_tm, closed, representable start, VSL present, call ID
        /// not yet uploaded, start inside the window, and VSL size matching file_size. Any failure
        /// returns null, so the file is considered again on a later run.
        /// </summary>
        private FileToProcess? ProcessDatFile(
            string datFile,
            string channelDirectory,
            DateTime timeBegin,
            DateTime timeEnd,
            HashSet<string> processedIds)
        {
            Logger.Verbose("Processing DAT file: {DatFile}", datFile);

            VsLoggerMetadata metadata;
            try
            {
                // Shared read so a DAT the recorder still holds open can be read;
                // anything whose `closed` flag isn't TRUE yet is skipped below.
                using var datStream = File.Open(datFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                // XDocument.Load reads the whole sidecar. Malformed XML throws and is caught
                // below, which returns null.
                var document = XDocument.Load(datStream);
                metadata = VsLoggerMetadata.Parse(document);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Could not parse DAT file: {DatFile}", datFile);
                return null;
            }

            // A zero start_tm is rejected the same way as a missing one.
            if (metadata.StartTimeMs == null || metadata.StartTimeMs == 0)
            {
                Logger.Warning("Missing or invalid start_tm in DAT file: {DatFile}, skipping", datFile);
                return null;
            }

            if (!IsClosed(metadata))
            {
                Logger.Verbose("Recording in {DatFile} is still open, skipping until the recorder closes it", datFile);
                return null;
            }
            // This only logs. The modified flag does not stop selection, and a call ID already in
            // processedIds is still skipped further down.
            if (metadata.Modified == true)
            {
                Logger.Warning("Recording in {DatFile} is flagged modified; any prior upload will not be replaced", datFile);
            }

            // start_tm is written in UTC (readvipsvr's mvStartTimeMs) and the job
            // queries are UTC.
            if (!TryToUtc(metadata.StartTimeMs, out var startUtc))
            {
                Logger.Warning("start_tm {StartTm} in {DatFile} is not a representable time, skipping", metadata.StartTimeMs, datFile);
                return null;
            }

            DateTime? endUtc = null;
            // end_tm is optional: null, zero or negative leaves endUtc null. An unrepresentable
            // value, or one earlier than start, is logged and also leaves it null without
            // rejecting the recording.
            if (metadata.EndTimeMs is > 0)
            {
                if (!TryToUtc(metadata.EndTimeMs, out var endTime))
                {
                    Logger.Warning("end_tm {EndTm} in {DatFile} is not a representable time, leaving hangup time unset", metadata.EndTimeMs, datFile);
                }
                else if (endTime < startUtc)
                {
                    Logger.Warning("end_tm {End} precedes start_tm {Start} in {DatFile}, leaving hangup time unset", endTime, startUtc, datFile);
                }
                else
                {
                    endUtc = endTime;
                }
            }

            // file= can be a backslashed absolute path on V2.5 ("D:\VDL\...\x.VSL").
            var vslFileName = string.IsNullOrWhiteSpace(metadata.File)
                ? Path.GetFileNameWithoutExtension(datFile) + ".VSL"
                : Path.GetFileName(metadata.File.Replace('\\', '/'));
            // Only the last segment of file= is kept and joined to the channel folder where the
            // DAT was found, so "D:\VDL\...\x.VSL" resolves to channelDirectory/x.VSL. Replacing
            // backslashes lets Path.GetFileName split the path even where backslash is not a
            // separator. With no file= value, the DAT's base name plus .VSL is used.
            var vslPath = Path.Combine(channelDirectory, vslFileName);

            // Check VSL file exists
            if (!File.Exists(vslPath))
            {
                Logger.Warning("Matching VSL file not found for DAT: {DatFile}, expected: {VslFile}", datFile, vslPath);
                return null;
            }

            // The VSL base name becomes the call ID, the key used for deduplication and for the
            // processed record.
            var callId = Path.GetFileNameWithoutExtension(vslPath);

            // Check if already processed
            if (processedIds.Contains(callId))
            {
                Logger.Verbose("Recording {CallId} already processed, skipping", callId);
                return null;
            }

            // Check time window - start_tm is reliable, it is the header start
            // timestamp written at channel creation.
            if (startUtc < timeBegin || startUtc > timeEnd)
            {
                Logger.Verbose("Recording {CallId} at {StartTime} falls outside the query window, skipping", callId, startUtc);
                return null;
            }

            // A mismatch between the DAT's file_size and the VSL's on-disk size
            // means the VSL is still growing; hold it until it settles.
            var actualSize = new FileInfo(vslPath).Length;
            // A missing, zero or negative file_size skips this check. A declared 480408 against
            // 300000 bytes on disk holds the file for a later run.
            if (metadata.FileSize is > 0 && metadata.FileSize != actualSize)
            {
                Logger.Warning("VSL {VslFile} is {ActualSize} bytes but the sidecar declares {DeclaredSize}, skipping until it settles",
                    vslPath, actualSize, metadata.FileSize);
                return null;
            }

            return new FileToProcess(callId, metadata, datFile, vslPath, startUtc, endUtc);
        }

        /// <summary>
        /// The range check comes first because FromUnixTimeMilliseconds throws outside
        /// MinEpochMs..MaxEpochMs. A value of 1000 gives one second after the Unix epoch, as a
        /// DateTime with Unspecified kind holding the UTC clock time.
        /// </summary>
        internal static bool TryToUtc(long? epochMs, out DateTime value)
        {
            value = default;
            if (epochMs is null || epochMs < MinEpochMs || epochMs > MaxEpochMs)
            {
                return false;
            }
            value = DateTimeOffset.FromUnixTimeMilliseconds(epochMs.Value).DateTime;
            return true;
        }

        /// <summary>
        /// Parsed contents of a VSL ("flash") header.
        /// </summary>
        internal record VsLoggerHeader(
            int Version,
            int Channel,
            long StartTimeMs,
            long EndTimeMs,
            int FormatTag,
            int Channels,
            int SampleRate,
            int BitsPerSample
        );

        /// <summary>
        /// Converts one recording (VSL flash header + mu-law payload)
        /// into a 16-bit PCM WAV that ships in the existing audio pipeline.
        /// </summary>
        internal static bool ConvertToWav(string vslPath, string wavPath, ILogger logger)
        {
            // ReadWrite sharing lets the file be opened while another process holds it for
            // writing. Errors from opening or reading are not caught here and reach the caller.
            using var input = File.Open(vslPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);

            // The header is written once at channel creation; anything fewer
            // bytes than the fixed layout is not a VSL we can parse.
            var header = TryReadHeader(input, vslPath, logger);
            // TryReadHeader has consumed the first 408 bytes, so the copy loop below starts at the
            // first audio byte and the header is never decoded as sound.
            if (header == null)
            {
                return false;
            }

            // WaveFileWriter patches the 'data' chunk and 'RIFF' lengths on
            // dispose, so it has to be disposed before uploading.
            using var wav = new WaveFileWriter(wavPath, new WaveFormat(header.SampleRate, 16, header.Channels));

            // Mu-law in, 16-bit PCM straight to the WAV: the whole payload is
            // never buffered - recordings can be tens of MB.
            var input8 = new byte[8192];
            // Each mu-law byte expands to one 16-bit sample, so 8192 bytes in become 16384 bytes
            // out.
            var pcm16 = new byte[input8.Length * 2];

            int read;
            while ((read = input.Read(input8, 0, input8.Length)) > 0)
            {
                for (int i = 0; i < read; i++)
                {
                    var sample = MuLawDecoder.MuLawToLinearSample(input8[i]);
                    // Samples are stored little-endian at offset i*2, matching the WAV PCM layout.
                    // One minute of 8000 Hz mono is 480000 payload bytes and 960000 PCM bytes.
                    BinaryPrimitives.WriteInt16LittleEndian(pcm16.AsSpan(i * 2), sample);
                }
                // Only read*2 bytes are written, so a short final read does not carry stale
                // samples from the previous block.
                wav.Write(pcm16, 0, read * 2);
            }

            // The writer is disposed at method exit, which patches the WAV lengths before
            // BatchUploadFiles uploads the file.
            return true;
        }

        /// <summary>
        /// Reads and validates the fixed-size VSL header.
        /// </summary>
        internal static VsLoggerHeader? TryReadHeader(Stream input, string path, ILogger logger)
        {
            // ReadAtLeast keeps reading until all 408 bytes arrive or the stream ends, so a short
            // first read does not reject a valid file.
            var buffer = new byte[HeaderLength];
            if (input.ReadAtLeast(buffer, HeaderLength, throwOnEndOfStream: false) < HeaderLength)
            {
                logger.Warning("File is shorter than the {HeaderLength}-byte VSL header: {Path}", HeaderLength, path);
                return null;
            }

            // The first four bytes must be V, D, L and a zero byte.
            if (!buffer.AsSpan(0, Magic.Length).SequenceEqual(Magic))
            {
                logger.Warning("Not a VSL file, unexpected magic bytes: {Path}", path);
                return null;
            }

            var formatTag = BinaryPrimitives.ReadUInt16LittleEndian(buffer.AsSpan(36));
            var channels = BinaryPrimitives.ReadUInt16LittleEndian(buffer.AsSpan(38));
            // Fields are read little-endian at the offsets listed with Magic, and the unsigned
            // 32-bit sample rate is cast to int.
            var sampleRate = (int)BinaryPrimitives.ReadUInt32LittleEndian(buffer.AsSpan(40));
            var bitsPerSample = BinaryPrimitives.ReadUInt16LittleEndian(buffer.AsSpan(50));

            if (formatTag != WaveFormatMuLaw)
            {
                logger.Warning("Unsupported wFormatTag {FormatTag} (expected {Expected} mu-law): {Path}", formatTag, WaveFormatMuLaw, path);
                return null;
            }
            // A zero channel count or sample rate is rejected here, before ConvertToWav creates
            // any output file.
            if (channels == 0 || sampleRate == 0)
            {
                logger.Warning("Invalid WAVEFORMATEX ({Channels} ch, {SampleRate} Hz): {Path}", channels, sampleRate, path);
                return null;
            }
            // The converter hardcodes 16-bit PCM output, so a non-8-bit-mu-law
            // payload would be silently upconverted rather than faithfully
            // converted. Refuse it instead of shipping corrupt audio.
            if (bitsPerSample != 8)
            {
                logger.Warning("mu-law payload declares {Bits} bits per sample, expected 8: {Path}", bitsPerSample, path);
                return null;
            }
            // Other rates or channel counts only warn; ConvertToWav still writes a WAV with the
            // declared values.
            if (sampleRate != 8000 || channels != 1)
            {
                logger.Warning("Unexpected mu-law format {Channels} ch @ {SampleRate} Hz, converting as declared: {Path}", channels, sampleRate, path);
            }

            // StartTimeMs and EndTimeMs are read as signed 64-bit values; version and channel come
            // from their own offsets.
            return new VsLoggerHeader(
                Version: BinaryPrimitives.ReadUInt16LittleEndian(buffer.AsSpan(6)),
                Channel: (int)BinaryPrimitives.ReadUInt32LittleEndian(buffer.AsSpan(8)),
                StartTimeMs: BinaryPrimitives.ReadInt64LittleEndian(buffer.AsSpan(20)),
                EndTimeMs: BinaryPrimitives.ReadInt64LittleEndian(buffer.AsSpan(28)),
                FormatTag: formatTag,
                Channels: channels,
                SampleRate: sampleRate,
                BitsPerSample: bitsPerSample
            );
        }

        /// <summary>
        /// One selected recording: StartUtc is validated and inside the window, and EndUtc is null
        /// when end_tm was unusable.
        /// </summary>
        private record FileToProcess(
            string CallId,
            VsLoggerMetadata Metadata,
            string DatPath,
            string VslPath,
            DateTime StartUtc,
            DateTime? EndUtc
        );

        /// <summary>
        /// Uploads one file at a time in list order. Each file adds one ProcessedRecord, SUCCESS or
        /// FAILURE, and a failure does not stop later files.
        /// </summary>
        private async Task BatchUploadFiles(
            ConnectorRunResults results,
            ConnectorConfig connectorConfig,
            List<FileToProcess> filesToProcess)
        {
            foreach (var file in filesToProcess)
            {
                var (startUtc, endUtc) = (file.StartUtc, file.EndUtc);
                string? tempWavPath = null;

                try
                {
                    // A fresh GUID name in the temp folder keeps repeated or parallel conversions
                    // from overwriting each other.
                    tempWavPath = Path.Combine(Path.GetTempPath(), $"vslogger-{Guid.NewGuid():N}.wav");

                    // ConvertToWav returns false for a rejected header before any WAV is created.
                    // The finally block still checks for a leftover file.
                    if (!ConvertToWav(file.VslPath, tempWavPath, Logger))
                    {
                        results.ProcessedRecords.Add(new ConnectorProcessedRecord
                        {
                            Id = file.CallId,
                            ProcessedAt = DateTime.Now,
                            Status = ConnectorProcessedRecord.RecordStatus.FAILURE
                        });
                        continue;
                    }

                    // Receipt and pickup both use the start_tm time, and hangup uses end_tm or
                    // stays null. Position, extension and channel come straight from the sidecar.
                    var audioInfo = new CFSAudioInfo
                    {
                        CallId = file.CallId,
                        Position = file.Metadata.ChannelName,
                        CallReceivedAt = startUtc,
                        CallPickupTime = startUtc,
                        CallHangupTime = endUtc,
                        AniCallerNumber = ExtractAni(file.Metadata.CallerId),
                        Extension = file.Metadata.AgentId,
                        CallTakerChannelNum = file.Metadata.Channel
                    };

                    Logger.Debug("Uploading recording {CallId} from position {Position} at {StartTime}",
                        file.CallId, file.Metadata.ChannelName, startUtc);

                    // The MIME type matches the PCM WAV produced by ConvertToWav.
                    var success = await UploadAudioFile(audioInfo, tempWavPath, "audio/wav");
                    if (!success)
                    {
                        Logger.Error("Upload did not complete for recording {CallId}", file.CallId);
                        results.ProcessedRecords.Add(new ConnectorProcessedRecord
                        {
                            Id = file.CallId,
                            ProcessedAt = DateTime.Now,
                            Status = ConnectorProcessedRecord.RecordStatus.FAILURE
                        });
                        continue;
                    }

                    results.ProcessedRecords.Add(new ConnectorProcessedRecord
                    {
                        Id = file.CallId,
                        ProcessedAt = DateTime.Now,
                        Status = ConnectorProcessedRecord.RecordStatus.SUCCESS
                    });
                }
                catch (Exception ex)
                {
                    // Any exception, from conversion or upload, is recorded as FAILURE for this
                    // call ID only.
                    Logger.Error(ex, "Failed to upload recording {CallId}", file.CallId);
                    results.ProcessedRecords.Add(new ConnectorProcessedRecord
                    {
                        Id = file.CallId,
                        ProcessedAt = DateTime.Now,
                        Status = ConnectorProcessedRecord.RecordStatus.FAILURE
                    });
                }
                finally
                {
                    // finally runs after success, failure and continue alike, so the temp WAV is
                    // removed after every attempt. A failed delete only logs.
                    if (tempWavPath != null && File.Exists(tempWavPath))
                    {
                        try
                        {
                            File.Delete(tempWavPath);
                        }
                        catch (Exception ex)
                        {
                            Logger.Warning(ex, "Could not delete temp file: {TempFile}", tempWavPath);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Parsed contents of a DAT sidecar (XML metadata next to each VSL).
        /// </summary>
        internal record VsLoggerMetadata(
            string? File,
            int? Channel,
            string? ChannelName,
            long? StartTimeMs,
            long? EndTimeMs,
            string? CallerId,
            string? AgentId,
            bool? Closed,
            bool? Modified,
            long? FileSize
        )
        {
            /// <summary>
            /// Reads each field by name from the document root. Absent or blank values become null,
            /// and numbers or booleans that fail to parse also become null, so every decision about
            /// bad data is left to ProcessDatFile.
            /// </summary>
            public static VsLoggerMetadata Parse(XDocument document)
            {
                var root = document.Root;
                return new VsLoggerMetadata(
                    Value(root, "file"),
                    ParseInt(Value(root, "channel")),
                    Value(root, "ch_name")?.Trim(),
                    ParseLong(Value(root, "start_tm")),
                    ParseLong(Value(root, "end_tm")),
                    Value(root, "caller_id")?.Trim(),
                    Value(root, "agent_id")?.Trim(),
                    ParseBool(Value(root, "closed")),
                    ParseBool(Value(root, "modified")),
                    ParseLong(Value(root, "file_size"))
                );
            }

            private static string? Value(XElement? root, string name)
            {
                var value = XmlUtils.Value(root, [name]);
                // Whitespace-only text counts as missing, so callers never see an empty string.
                return string.IsNullOrWhiteSpace(value) ? null : value;
            }

            private static int? ParseInt(string? value)
            {
                // NumberStyles.Integer allows surrounding whitespace and a leading sign. "12a" or
                // an out-of-range value gives null.
                return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed)
                    ? parsed
                    : null;
            }

            private static long? ParseLong(string? value)
            {
                return long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed)
                    ? parsed
                    : null;
            }

            private static bool? ParseBool(string? value)
            {
                // bool.TryParse accepts True or False in any case, so "TRUE" is true, while "1" or
                // "yes" gives null.
                return bool.TryParse(value, out var parsed) ? parsed : null;
            }
        }
    }
}
