using ObmeNo.Models.AppConnect;
using ObmeNo.Models.AppConnect.AudioRecording;
using ObmeNo.Models.Data;
using Quartz;
using Serilog;

namespace ObmeNo.Core.Jobs;

/// <summary>
/// Abstract base class for jobs that upload audio files.
/// Provides a helper for uploading with deduplication tracking.
/// </summary>
[DisallowConcurrentExecution]
public abstract class AudioRecorderJob : ConnectorJob
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly AppConnectService AppConnectService;

    protected AudioRecorderJob(
        IHttpClientFactory httpClientFactory,
        Func<AppDBContext> dbContextFactory,
        AppConnectService appConnectService,
        ILogger logger)
        : base(dbContextFactory, logger)
    {
        _httpClientFactory = httpClientFactory;
        AppConnectService = appConnectService;
    }

    protected IHttpClientFactory HttpClientFactory => _httpClientFactory;

    /// <summary>
    /// Uploads a single audio file if it has not already been uploaded.
    /// Tracks upload status in <see cref="ConnectorItemLog"/> by call ID.
    /// </summary>
    /// <param name="cfsAudioInfo">The call's audio info.</param>
    /// <param name="path">Local path of the audio file.</param>
    /// <param name="contentType">MIME type to use if the API requires it.</param>
    /// <returns>True if the file was uploaded or already recorded as uploaded; false on failure or missing config.</returns>
    protected async Task<bool> UploadAudioFile(CFSAudioInfo cfsAudioInfo, string path, string contentType)
    {
        // Without a configuration there is no connector Id or token, so nothing is recorded and
        // false is returned.
        if (Configuration == null)
        {
            Logger.Error("Configuration is null, cannot upload file");
            return false;
        }

        await using var adb = DbContextFactory();

        // SingleOrDefault throws if more than one log row exists for this connector and call ID,
        // so the pair must stay unique.
        var call = adb.ConnectorItemLogs
            .SingleOrDefault(x => x.ConnectorId == Configuration.Id && x.Key == cfsAudioInfo.CallId);

        // Skip if the log entry shows the file was already uploaded
        if (call?.UploadedAt != null)
        {
            Logger.Verbose("File {Path} for call {CallId} has already been uploaded", path, cfsAudioInfo.CallId);
            return true;
        }

        var includedPositions = PositionInclusionFilter.FromJobData(CurrentJobDataMap);
        if (!PositionInclusionFilter.ShouldInclude(cfsAudioInfo.Position, includedPositions))
        {
            // A skipped call still gets a row with UploadedAt set, so later runs take the "already
            // uploaded" exit instead of checking the filter again.
            call ??= new ConnectorItemLog
            {
                ConnectorId = Configuration.Id,
                CreatedAt = DateTime.Now,
                Key = cfsAudioInfo.CallId,
            };

            // Id 0 means the row is not yet tracked in the database, so it must be added before
            // saving; an existing row is only updated.
            if (call.Id == 0)
            {
                adb.ConnectorItemLogs.Add(call);
            }

            call.UploadedAt = DateTime.Now;
            call.Status = "Skipped by position inclusion filter";
            await adb.SaveChangesAsync();

            Logger.Verbose(
                "Position inclusion filter skipped file {Path} for call {CallId} at position {Position}",
                path,
                cfsAudioInfo.CallId,
                cfsAudioInfo.Position);
            return true;
        }

        // If there is not a log entry, create one and write it
        if (call == null)
        {
            // The row is saved with UploadedAt null before any network work. If a later step
            // fails, the row stays unfinished and the next run reuses it and retries from Step 1.
            call = new ConnectorItemLog
            {
                ConnectorId = Configuration.Id,
                CreatedAt = DateTime.Now,
                Key = cfsAudioInfo.CallId,
                UploadedAt = null,
                Status = "Begin uploading",
            };

            adb.ConnectorItemLogs.Add(call);
            await adb.SaveChangesAsync();

            Logger.Verbose("Uploading {Path} for call {CallId}", path, cfsAudioInfo.CallId);
        }

        // Step 1: Get temp upload URL
        TempUploadUrlResponse? tempUploadUrlResponse;

        try
        {
            var sanitizedPath = S3FileNameSanitizer.SanitizeForS3(path);
            var tempUploadUrlRequest = new TempUploadUrlRequest()
            {
                Filename = Path.GetFileName(sanitizedPath), // just the file name, no path
                ContentType = contentType,
            };
            // Each attempt asks for a fresh temp URL, so a retry never reuses an address from an
            // earlier failed run.
            tempUploadUrlResponse = await AppConnectService.GetTempUpload(Configuration.Token, tempUploadUrlRequest);
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Failed to get temp upload URL for {Path} and call {CallId}", path, cfsAudioInfo.CallId);
            return false;
        }

        // A null response is handled like a thrown error: log it and return false, leaving the row
        // for a retry.
        if (tempUploadUrlResponse == null)
        {
            Logger.Error("Failed to get temp upload URL for {Path} and call {CallId}", path, cfsAudioInfo.CallId);
            return false;
        }

        // Step 2: Upload file directly to the URL provided by server
        try
        {
            // Errors here include a non-success HTTP status, which UploadFileToTempUrl raises as
            // an exception.
            await UploadFileToTempUrl(path, contentType, tempUploadUrlResponse.URL);
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Failed to upload file {Path} for call {CallId}", path, cfsAudioInfo.CallId);
            return false;
        }

        // Step 3: Finalize the upload
        try
        {
            // If finalizing fails after the file has been sent, the whole sequence repeats on the
            // next run, including a new upload.
            await AppConnectService.FinalizeCFSUpload(Configuration.Token, tempUploadUrlResponse.ObjectKey, cfsAudioInfo);
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Could not finalize upload for {Path}", path);
            return false;
        }

        // Save the time that the upload was completed
        call.UploadedAt = DateTime.Now;
        call.Status = "Uploaded";
        await adb.SaveChangesAsync();
        Logger.Verbose("Uploaded file {Path} for call {CallId}", path, cfsAudioInfo.CallId);

        return true;
    }

    /// <summary>
    /// Uploads a file directly to a temp upload URL using HTTP PUT.
    /// </summary>
    /// <param name="path">The path to the file to upload.</param>
    /// <param name="contentType">The content type of the file to upload.</param>
    /// <param name="url">The URL to upload the file to.</param>
    private async Task UploadFileToTempUrl(string path, string contentType, string url)
    {
        // Read file
        var fileInfo = new FileInfo(path);
        // The whole file is loaded into memory before sending.
        var fileBytes = await File.ReadAllBytesAsync(path);

        // Create HTTP client
        using var client = _httpClientFactory.CreateClient();

        // Upload file directly to URL using PUT with headers
        using var request = new HttpRequestMessage(HttpMethod.Put, url);
        request.Content = new ByteArrayContent(fileBytes);
        request.Headers.UserAgent.ParseAdd("Mozilla/5.0 (Windows NT 10.0; Win64; x64)");
        request.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(contentType);
        // The length comes from the file's metadata, not from the byte array read above.
        request.Content.Headers.ContentLength = fileInfo.Length;

        var response = await client.SendAsync(request);

        if (!response.IsSuccessStatusCode)
        {
            // This message ends up in the caller's log entry for the failed upload; the caller
            // then returns false.
            throw new Exception($"Upload failed with status code {response.StatusCode}");
        }
    }
}
