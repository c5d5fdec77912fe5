using System.Net.Http.Headers;
using System.Text;
using Dapper;
using ObmeNo.Core;
using ObmeNo.Core.Jobs;
using ObmeNo.Core.Utils;
using ObmeNo.Models.AppConnect.AudioRecording;
using ObmeNo.Models.Data;
using MimeMapping;
using Microsoft.EntityFrameworkCore;
using Npgsql;
using Polly;
using Quartz;
using Serilog;
// ReSharper disable IdentifierTypo
// ReSharper disable StringLiteralTypo

namespace ObmeNo.Connectors.AudioRecorder;

/// <summary>
///     Handles retrieval and processing of audio recordings from an Eventide system.
/// </summary>
[DisallowConcurrentExecution]
[Connector(version: "1.1.1", type: "EVENTIDE")]
[ConnectorVariable("host", false, typeof(string), "Recorder IP")]
[ConnectorVariable("user", false, typeof(string), "User")]
[ConnectorVariable("password", true, typeof(string), "Password")]
[ConnectorVariable("calltaker.positions", false, typeof(string),
    "Dispatch Call Taker positions (comma-separated filter, leave blank to include all)", Scope = VariableScope.Both)]
[ConnectorVariable("usehttps", false, typeof(bool), "Use HTTPS endpoint")]
[ConnectorVariable("db.usessl", false, typeof(bool), "Use SSL for database connection")]
[ConnectorVariable("override.position", false, typeof(string), "Position override", Scope = VariableScope.Both)]
[ConnectorVariable("timeoffset.minutes", false, typeof(string), "Voice Logger Time Offset (Minutes, can be positive or negative)", Scope = VariableScope.Both)]
[ConnectorVariable("timeoffset.seconds", false, typeof(string), "Voice Logger Time Offset (Seconds, can be positive or negative)", Scope = VariableScope.Both)]
public class Eventide(
    IHttpClientFactory httpClientFactory,
    ILogger logger,
    AppConnectService appConnectService,
    Func<AppDBContext> dbContextFactory) : AudioRecorderJob(httpClientFactory, dbContextFactory, appConnectService, logger)
{
    private string _tempDirectory;

    /// <summary>
    ///     Semaphore to limit concurrent downloads to 3 at a time.
    /// </summary>
    private static readonly SemaphoreSlim DownloadSemaphore = new(initialCount: 3);

    public override async Task<ConnectorRunResults> DoWork(IJobExecutionContext context,
        Dictionary<string, object> lastRunData)
    {
        // Returning this empty result ends the run with no records when configuration or required
        // parameters are missing.
        var result = new ConnectorRunResults();

        if (Configuration is null)
        {
            Logger.Warning("Connector configuration not set");
            return result;
        }

        if (!QuartzUtils.CheckParams(Logger, context, "host", "user", "password"))
        {
            return result;
        }

        var host = context.MergedJobDataMap.GetString("host")!;
        var user = context.MergedJobDataMap.GetString("user")!;
        var password = context.MergedJobDataMap.GetString("password")!;
        var useHttps = false;
        context.MergedJobDataMap.TryGetString("usehttps", out var useHttpsStr);
        context.MergedJobDataMap.TryGetString("db.usessl", out var useSslStr);
        var useSsl = ConnectorVariableValue.IsTrue(useSslStr);

        // HTTPS stays off unless usehttps holds a true value.
        if (!string.IsNullOrWhiteSpace(useHttpsStr))
        {
            useHttps = ConnectorVariableValue.IsTrue(useHttpsStr);
        }

        context.MergedJobDataMap.TryGetString("calltaker.positions", out var positions);
        positions ??= string.Empty;
        context.MergedJobDataMap.TryGetString("override.position", out var positionField);

        // A blank or missing override falls back to the channelname column. The value is inserted
        // directly into the query text.
        if (string.IsNullOrWhiteSpace(positionField))
        {
            positionField = "channelname";
        }

        // Time offset parameters: all values support negative values for negative shifts
        var timeOffsetMinutesStr = context.MergedJobDataMap.GetString("timeoffset.minutes");
        var timeOffsetSecondsStr = context.MergedJobDataMap.GetString("timeoffset.seconds");

        var timeOffsetMinutes = 0;
        var timeOffsetSeconds = 0;

        // An empty value means no offset, and an unparseable one is logged and treated as zero.
        // The TimeSpan below normalises mixed signs: minutes 2 and seconds -90 give 00:00:30.
        if (!string.IsNullOrEmpty(timeOffsetMinutesStr) && !int.TryParse(timeOffsetMinutesStr, out timeOffsetMinutes))
        {
            Logger.Warning("Failed to parse time offset minutes value: {TimeOffsetMinutes}", timeOffsetMinutesStr);
            timeOffsetMinutes = 0;
        }

        if (!string.IsNullOrEmpty(timeOffsetSecondsStr) && !int.TryParse(timeOffsetSecondsStr, out timeOffsetSeconds))
        {
            Logger.Warning("Failed to parse time offset seconds value: {TimeOffsetSeconds}", timeOffsetSecondsStr);
            timeOffsetSeconds = 0;
        }

        // Use TimeSpan for easier offset operations - this supports negative values
        var timeOffset = new TimeSpan(hours: 0, timeOffsetMinutes, timeOffsetSeconds);

        Logger.Debug("Using time offset of {TimeOffset} ({Minutes} minutes, {Seconds} seconds)", 
            timeOffset, timeOffsetMinutes, timeOffsetSeconds);

        // Temp files go under the working directory, in a folder per connector name. This field is
        // set on every run before RetrieveMedia uses it. Files are named by call GUID, so a
        // leftover file for the same GUID is overwritten.
        _tempDirectory = Path.Combine(Environment.CurrentDirectory, Configuration.Name, "temp");

        if (!Directory.Exists(_tempDirectory))
        {
            Directory.CreateDirectory(_tempDirectory);
        }

        // Retrieve data

        Logger.Verbose("Obtaining recordings");
        // Each run looks back two hours from now, in UTC epoch seconds, so consecutive runs
        // overlap. The processedIds filter below is what stops an overlapping call from being
        // uploaded twice. The time offset is not applied to this window, only to the reported
        // pickup and hangup times.
        var hoursBackToRetrieveUnixTimeSeconds =
            new DateTimeOffset(DateTime.UtcNow.AddHours(value: -2)).ToUnixTimeSeconds();
        var currentTimeUnixTimeSeconds = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var eventideRecords = await RetrieveRecordings(hoursBackToRetrieveUnixTimeSeconds,
            currentTimeUnixTimeSeconds, positions, host, user, password, database: "lj", positionField, useSsl);

        // filter out media GUIDs that have already been processed
        List<string> processedIds;
        // The context is disposed before any download starts, so no database connection is held
        // during the loop. Every uploaded key for this connector is loaded, not only those inside
        // the window.
        await using (var dbContext = DbContextFactory())
        {
            var processedItems = dbContext.ConnectorItemLogs.AsNoTracking()
                .Where(x => x.ConnectorId == Configuration.Id && x.UploadedAt != null)
                .ToList();
            // Keys are compared with CallGuid by exact, case-sensitive equality. The query trims
            // CallGuid, so a stored key only matches if it is trimmed the same way.
            processedIds =
                processedItems
                    .Select(x => x.Key)
                    .ToList();
        }
        // Records with a blank CallGuid are dropped, since it serves as both the download key and
        // the processed-record id.
        eventideRecords =
            eventideRecords
                .Where(x => !string.IsNullOrWhiteSpace(x.CallGuid) && !processedIds.Contains(x.CallGuid))
                .ToList();

        // retrieve mp3 media files

        foreach (var eventideRecord in eventideRecords)
        {
            try
            {
                if (eventideRecord.CallGuid == null)
                {
                    Logger.Warning("CallGuid is null for record {eventideRecord}", eventideRecord);
                    continue;
                }
                
                // A null file name adds nothing to ProcessedRecords, so this call is reported
                // neither as a success nor as a failure in this run.
                var fileName = await RetrieveMedia(eventideRecord.CallGuid, host, user, password, useHttps);

                if (fileName != null)
                {
                    // ChannelName comes from the column chosen by override.position. That setting
                    // therefore changes both the query filter and the position sent with the
                    // upload.
                    var audioInfo = new CFSAudioInfo
                    {
                        CallId = eventideRecord.CallGuid,
                        Position = eventideRecord.ChannelName, // use channel name as position
                        CallPickupTime = ApplyTimeOffset(eventideRecord.StartTimeTimestamp, timeOffset),
                        CallHangupTime = ApplyTimeOffset(eventideRecord.StopTimeTimestamp, timeOffset),
                        Extension = eventideRecord.Extension.HasValue ? eventideRecord.Extension.Value.ToString() : null
                    };

                    var contentType = MimeUtility.GetMimeMapping(fileName);
                    try
                    {
                        await UploadAudioFile(audioInfo, fileName, contentType);
                        result.ProcessedRecords
                            .Add(new ConnectorProcessedRecord
                            {
                                Id = eventideRecord.CallGuid,
                                ProcessedAt = DateTime.UtcNow,
                                Status = ConnectorProcessedRecord.RecordStatus.SUCCESS
                            });
                    }
                    catch (Exception uploadEx)
                    {
                        Logger.Error(uploadEx, "Error while uploading media: {mediaGuid}", eventideRecord.CallGuid);
                        result.ProcessedRecords
                            .Add(new ConnectorProcessedRecord
                            {
                                Id = eventideRecord.CallGuid,
                                ProcessedAt = DateTime.UtcNow,
                                Status = ConnectorProcessedRecord.RecordStatus.FAILURE
                            });
                    }
                    finally
                    {
                        // The temp file is deleted whether the upload succeeded or threw.
                        File.Delete(fileName);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error while processing media: {mediaGuid}", eventideRecord.CallGuid);
                
                result.ProcessedRecords
                    .Add(new ConnectorProcessedRecord
                    {
                        Id = eventideRecord.CallGuid,
                        ProcessedAt = DateTime.UtcNow,
                        Status = ConnectorProcessedRecord.RecordStatus.FAILURE
                    });
            }
        }

        return result;
    }

    /// <summary>
    /// Applies the time offset to a DateTime value using TimeSpan arithmetic.
    /// Supports both positive and negative offsets. All offset components (minutes, seconds) 
    /// are treated as the same unit and can be negative or positive. The total offset is calculated
    /// as: TimeSpan(hours=0, minutes, seconds) and added to the original datetime.
    /// Examples:
    /// - offset {0, 30, 0} = spring forward 30 minutes
    /// - offset {0, -30, 0} = fall back 30 minutes
    /// - offset {0, 15, -5} = spring forward 14 minutes 55 seconds
    /// - offset {0, -15, 5} = fall back 14 minutes 55 seconds
    /// </summary>
    /// <param name="dateTime">The original datetime</param>
    /// <param name="offset">The time offset to apply</param>
    /// <returns>The datetime adjusted with the offset</returns>
    private DateTime ApplyTimeOffset(DateTime dateTime, TimeSpan offset)
    {
        // DateTime.Add keeps the Kind of the input. With an offset of (0, 1, -75), 10:00:00
        // becomes 09:59:45.
        return dateTime.Add(offset);
    }

    /// <summary>
    ///     Retrieves the media file from the specified URL and saves it to the local filesystem.
    /// </summary>
    /// <param name="mediaGuid">The GUID of the media file to retrieve.</param>
    /// <param name="host">The hostname of the server hosting the media file.</param>
    /// <param name="userName">The username for authentication.</param>
    /// <param name="password">The password for authentication.</param>
    /// <param name="useHttps">Whether to use HTTPS (true) or HTTP (false) for the connection.</param>
    /// <returns>
    ///     The full path to the downloaded media file if the retrieval is successful;
    ///     otherwise, null.
    /// </returns>
    private async Task<string?> RetrieveMedia(string mediaGuid, string host, string userName, string password,
        bool useHttps = false)
    {
        Logger.Verbose("Host: {host}", host);

        // Generate the file name for the media
        var fileName = Path.Combine(_tempDirectory, $"{mediaGuid}.wav");

        var scheme = useHttps ? "https" : "http";
        var url = $"{scheme}://{host}/agent/retrieveMedia.py?v={mediaGuid}";

        // The semaphore is static, so the limit of three is shared by every Eventide instance in
        // the process. A slot stays held through all retry attempts and their backoff delays, and
        // the finally block releases it on every path once WaitAsync has returned.
        try
        {
            // Wait for available download slot
            await DownloadSemaphore.WaitAsync();

            // Create Basic Auth header manually since Eventide server returns charset=utf8 which breaks .NET's auth parsing
            // Eventide server returns "WWW-Authenticate: Basic realm="lj", charset=utf8" which causes .NET's HttpClient
            // to throw FormatException when trying to parse it during authentication
            var credentials = Convert.ToBase64String(Encoding.ASCII.GetBytes($"{userName}:{password}"));

            using var client = HttpClientFactory.CreateClient("BypassSSL");
            // Set authorization header manually instead of using Credentials property
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", credentials);
            
            // Ensure User-Agent header is set
            client.DefaultRequestHeaders.UserAgent.Clear();
            // Each call builds its own client, so these header and timeout changes affect only
            // this download. They must all happen before the first GetAsync, because HttpClient
            // rejects a Timeout change once a request has been sent.
            client.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0 (Windows NT 10.0; Win64; x64)");
            
            Logger.Verbose("User-Agent header: {UserAgent}", client.DefaultRequestHeaders.UserAgent.ToString());
            
            // For large file downloads, increase the timeout to 5 minutes
            client.Timeout = TimeSpan.FromMinutes(value: 5);

            // The policy below makes up to four attempts: the first, then three retries after 2, 4
            // and 8 seconds. It retries HttpRequestException, which EnsureSuccessStatusCode throws
            // for non-success replies, and TaskCanceledException, which a timeout raises. Any
            // other exception, such as an IOException while writing the file, goes straight to the
            // outer catch.
            Logger.Verbose("Attempting to download media file {mediaGuid} from URL: {url}", mediaGuid, url);

            // Define a retry policy with exponential backoff
            var retryPolicy = Policy
                .Handle<HttpRequestException>()
                .Or<TaskCanceledException>()
                .WaitAndRetryAsync(retryCount: 3, retryAttempt => TimeSpan.FromSeconds(Math.Pow(x: 2, retryAttempt)),
                    (exception, timeSpan, retryCount, _) =>
                    {
                        Logger.Warning(exception,
                            "Attempt {RetryCount} to download media file {MediaGuid} failed. Retrying in {TimeSpan} seconds.",
                            retryCount, mediaGuid, timeSpan.TotalSeconds);
                    });

            // Execute the download within the retry policy
            var result = await retryPolicy.ExecuteAsync(async () =>
            {
                // ResponseHeadersRead returns as soon as the headers arrive. The body is then
                // streamed to disk in 80 KB chunks instead of being buffered in memory.
                using var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
                response.EnsureSuccessStatusCode();

                // FileMode.Create truncates the file. Each retry attempt therefore starts a fresh
                // file instead of appending to bytes left by a failed attempt.
                Directory.CreateDirectory(Path.GetDirectoryName(fileName)!);
                await using var fileStream =
                    new FileStream(fileName, FileMode.Create, FileAccess.Write, FileShare.None);
                await using var downloadStream = await response.Content.ReadAsStreamAsync();

                // Monitor download progress for large files
                var buffer = new byte[81920]; // 80KB buffer
                long totalBytesRead = 0;
                int read;
                while ((read = await downloadStream.ReadAsync(buffer)) > 0)
                {
                    await fileStream.WriteAsync(buffer.AsMemory(0, read));
                    totalBytesRead += read;

                    // Log progress for large files (every 1MB)
                    if (totalBytesRead % (1024 * 1024) == 0)
                    {
                        Logger.Verbose("Downloaded {TotalMB}MB for {MediaGuid}", totalBytesRead / (1024 * 1024), mediaGuid);
                    }
                }

                Logger.Verbose("Successfully downloaded media file {MediaGuid}, total size: {TotalMB}MB", 
                    mediaGuid, totalBytesRead / (1024 * 1024));

                return fileName; // Return file path on success
            });

            return result;
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Error while downloading media file {MediaGuid}. Attempted URL: {URL}", mediaGuid, url);

            // Clean up partial download on failure
            if (File.Exists(fileName))
            {
                try { File.Delete(fileName); } 
                catch (Exception deleteEx)
                {
                    Logger.Warning(deleteEx, "Failed to delete partial download file {FileName}", fileName);
                }
            }

            // Null means the file could not be fetched, either after all retries or because of a
            // non-retried error. Any partial file has already been removed by this point.
            return null; // Handle null downstream
        }
        finally
        {
            DownloadSemaphore.Release();
        }
    }

    /// <summary>
    ///     Retrieves a list of EventideRecord objects from a PostgreSQL database.
    /// </summary>
    /// <param name="startTime">The start time in Unix epoch seconds.</param>
    /// <param name="stopTime">The stop time in Unix epoch seconds.</param>
    /// <param name="positions">A string of positions to use for filtering.</param>
    /// <param name="host">The host address of the PostgreSQL database.</param>
    /// <param name="user">The username for database access.</param>
    /// <param name="password">The password for database access.</param>
    /// <param name="useSsl">Whether to use SSL to connect to the PostgreSQL database.</param>
    /// <returns>A list of EventideRecord objects representing the retrieved data.</returns>
    private async Task<List<EventideRecord>> RetrieveRecordings(long startTime, long stopTime, string positions,
        string host, string user, string password, string database, string positionField, bool? useSsl = null)
    {
        try
        {
            string? excludedPositions = null;
            string[]? positionList = null;

            if (!string.IsNullOrEmpty(positions))
            {
                positionList = positions.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                // A value made only of commas or spaces leaves no entries, so no filter is added
                // and every position is included.
                if (positionList.Length > 0)
                {
                    // This clause keeps only the rows whose trimmed position is in the list,
                    // whatever the variable name suggests. The values are passed as an array
                    // parameter and matched with ANY.
                    excludedPositions = $" AND TRIM({positionField}) = ANY(@Positions)";
                }
                else
                {
                    positionList = null;
                }
            }

            // The window bounds are put into the query text as epoch numbers. to_timestamp gives a
            // timestamptz, and the ::timestamp cast converts it in the session time zone. BETWEEN
            // includes both ends.
            await using var connection = PostgreSQLUtils.OpenPostgreSQLConnection(Logger, host, user, password, database, useSsl);
            // Note that we don't need an FK join here because v_record view already pre-joins to cc_call as part of its SQL code.
            // Using SELECT without quotes forces PostgreSQL to return lowercase column names, which is what Dapper
            // needs to map them correctly to the EventideRecord properties. Quoted aliases retain their exact case,
            // which would cause a mismatch. Using the SELECT command with quotes would return mixed case columns names (e.g. "callGuid")
            // and break the DAPPER parsing.
            var query = $"""

                                SELECT
                                    TRIM(callguid) AS CallGuid,
                                    starttime_timestamp AS StartTimeTimestamp,
                                    stoptime_timestamp AS StopTimeTimestamp,
                                    TRIM({positionField}) AS ChannelName,
                                    extension AS Extension
                                FROM
                                    v_record
                                WHERE
                                    datastatus = 'c'
                                    AND starttime_timestamp BETWEEN to_timestamp({startTime})::timestamp AND to_timestamp({stopTime})::timestamp
                                    {excludedPositions}
                                ORDER BY stoptime_timestamp;
                """;

            Logger.Verbose("Executing incidents query: {query}", query);

            // When there is no filter, Dapper gets no parameter object, because the query then has
            // no @Positions. Rows with a blank position are dropped here even when no filter is
            // set.
            return (await connection.QueryAsync<EventideRecord>(query,
                    positionList is null ? null : new { Positions = positionList }))
                .Where(r => !string.IsNullOrWhiteSpace(r.ChannelName))
                .ToList();
        }
        catch (Exception e)
        {
            Logger.Error(e, "Error while retrieving recordings");
            // On any query failure the run carries on with an empty list. DoWork then uploads
            // nothing and reports no records instead of failing.
            return [];
        }
    }

    /// <summary>
    /// Property names match the query's column aliases, and Dapper maps columns to properties by
    /// name. Renaming either side leaves the property at its default. Extension is nullable so that
    /// a NULL column maps to null.
    /// </summary>
    public class EventideRecord
    {
        public string? CallGuid { get; set; }
        public DateTime StartTimeTimestamp { get; set; }
        public DateTime StopTimeTimestamp { get; set; }
        public string? ChannelName { get; set; }
        public int? Extension { get; set; }
    }
}
