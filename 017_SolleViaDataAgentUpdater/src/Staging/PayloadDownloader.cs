using System.Buffers;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;

namespace SolleVia.DataAgent.Updater.Staging;

// Downloads a payload to staging, resuming in place where the server allows ranges,
// retrying within the attempt budget and after pauses the server asks for, and
// checking the size and SHA-256 the command gives.
internal sealed class PayloadDownloader
{
    private const int BufferSize = 81920;

    private readonly HttpClient _httpClient;
    private readonly UpdaterOptions _options;
    private readonly TimeProvider _time;
    private readonly Swap.Pacer _pacer;
    private readonly ILogger<PayloadDownloader> _logger;

    public PayloadDownloader(
        HttpClient httpClient,
        UpdaterOptions options,
        TimeProvider time,
        Swap.Pacer pacer,
        ILogger<PayloadDownloader> logger)
    {
        _httpClient = httpClient;
        _options = options;
        _time = time;
        _pacer = pacer;
        _logger = logger;
        RetryDelay = TimeSpan.FromSeconds(10);
    }

    internal TimeSpan RetryDelay { get; init; }

    public async Task DownloadAsync(
        Uri url, string destination, long expectedSize, string expectedSha256, CancellationToken cancellationToken)
    {
        // User information is refused because credentials must not travel in the URL.
        if (url.Scheme != Uri.UriSchemeHttps || url.UserInfo.Length != 0)
            throw new StagingException("invalid_command", "The download URL must be HTTPS without user information.");

        var deadline = _time.GetUtcNow() + _options.DownloadTimeout;
        // The timeout is run by the TimeProvider, so tests can move its clock forward.
        using var timeout = new CancellationTokenSource(_options.DownloadTimeout, _time);
        using var overall = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeout.Token);

        // FileMode.Create truncates the file, so every call starts from an empty staging file and
        // never resumes an earlier run.
        await using var file = new FileStream(destination, FileMode.Create, FileAccess.Write,
            FileShare.None, BufferSize, FileOptions.SequentialScan | FileOptions.Asynchronous);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var progress = new Progress();

        try
        {
            var attempt = 1;
            while (true)
            {
                try
                {
                    await ReceiveAsync(url, file, hash, progress, expectedSize, overall.Token);
                    // The loop is left only when the byte count matches. The SHA-256 check after
                    // it is still needed.
                    if (progress.Received == expectedSize)
                        break;
                    // The connection closed early and left nothing to retransmit.
                    throw new IOException("The connection closed before the whole payload arrived.");
                }
                catch (Exception exception) when (!overall.IsCancellationRequested && IsRetryable(exception))
                {
                    // A pause asked for by the server is not use of the budget.
                    if (exception is not ServerBusyException && attempt >= Math.Max(1, _options.DownloadAttempts))
                        throw new StagingException(
                            "download_failed",
                            $"The payload download failed after {attempt} attempts ({exception.GetType().Name}).");
                    // Without a clean resume point, the file, the hash and the count go back to
                    // zero together so that they stay in step.
                    if (!progress.Resumable)
                        Restart(file, hash, progress);

                    TimeSpan wait;
                    if (exception is ServerBusyException busy)
                    {
                        // Busy waits are never shorter than RetryDelay. A wait that would run past
                        // the overall deadline fails now instead of sleeping in vain.
                        wait = busy.RetryAfter > RetryDelay ? busy.RetryAfter : RetryDelay;
                        if (_time.GetUtcNow() + wait >= deadline)
                            throw DidNotFinish();
                        _logger.LogInformation(
                            "Payload server is busy after {Received} of {Expected} bytes; retrying in {Delay} as it asked",
                            progress.Received, expectedSize, wait);
                    }
                    else
                    {
                        _logger.LogWarning(
                            "Payload download attempt {Attempt} failed ({ExceptionType}) after {Received} of {Expected} bytes; retrying",
                            attempt, exception.GetType().Name, progress.Received, expectedSize);
                        attempt++;
                        wait = RetryDelay;
                    }
                    // The pause is cancelled by either token, and the catch below turns a timeout
                    // during the pause into DidNotFinish.
                    await _pacer.DelayAsync(wait, overall.Token);
                }
            }
        }
        catch (OperationCanceledException) when (timeout.IsCancellationRequested && !cancellationToken.IsCancellationRequested)
        {
            throw DidNotFinish();
        }

        await file.FlushAsync(cancellationToken);
        // Flush(true) writes through to the disk, so the staged payload survives a power loss
        // before it is used.
        file.Flush(true);

        var digest = Convert.ToHexStringLower(hash.GetHashAndReset());
        if (!string.Equals(digest, expectedSha256, StringComparison.OrdinalIgnoreCase))
            throw new StagingException("hash_mismatch", "The downloaded payload's SHA-256 does not match the command.");
    }

    // One connection, resuming at the bytes already received when the server allows it.
    private async Task ReceiveAsync(
        Uri url, FileStream file, IncrementalHash hash, Progress progress, long expectedSize, CancellationToken cancellationToken)
    {
        // Resumable starts from what the server last allowed, and is updated again once the
        // headers arrive.
        progress.Resumable = progress.AcceptsRanges;
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        // Range is sent only after the server has advertised byte ranges. A first attempt always
        // asks for the whole payload.
        var resuming = progress.Received > 0 && progress.AcceptsRanges;
        if (resuming)
            request.Headers.Range = new RangeHeaderValue(progress.Received, null);

        using var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);

        if (response.RequestMessage?.RequestUri is not { Scheme: var requestScheme, UserInfo: var requestUser }
                                                    || requestScheme != Uri.UriSchemeHttps || requestUser.Length != 0)
            throw new StagingException("download_failed", "The payload download was redirected away from HTTPS.");

        // HttpClient follows redirects itself and never re-checks the URL, so where
        // it ended up is checked above, before anything is read.

        if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden or HttpStatusCode.NotFound
            or HttpStatusCode.Gone)
            throw new StagingException(
                "download_url_expired", $"The payload download was refused with HTTP {(int)response.StatusCode}; the link may have expired.");

        if ((int)response.StatusCode >= 500 || response.StatusCode == HttpStatusCode.RequestTimeout)
        {
            var detail = $"The payload server answered HTTP {(int)response.StatusCode}.";
            // A 503 without a usable Retry-After is an ordinary failure and uses up an attempt.
            throw response.StatusCode is HttpStatusCode.ServiceUnavailable && RequestedWait(response) is { } wait
                ? new ServerBusyException(detail, wait)
                : new HttpRequestException(detail);
        }

        // A server that ignored the request sends the whole payload with 200, and
        // restarting from the first byte is the only requirement.
        var appended = resuming
                       && response.StatusCode == HttpStatusCode.PartialContent
                       && response.Content.Headers.ContentRange is { From: { } start, HasRange: true }
                       && start == progress.Received;

        if (!appended)
        {
            // A non-OK status here includes a 206 that cannot be used, which is not retried.
            if (response.StatusCode != HttpStatusCode.OK)
                throw new StagingException("download_failed", $"The payload download failed with HTTP {(int)response.StatusCode}.");
            Restart(file, hash, progress);
            // A missing Content-Length is allowed. The per-read check below still limits the size.
            if (response.Content.Headers.ContentLength is { } length && length != expectedSize)
                throw new StagingException("size_mismatch", "The payload's size does not match the command.");
        }

        // A 206 that was honoured shows that ranges work, even if Accept-Ranges was not sent
        // again.
        progress.AcceptsRanges = appended || response.Headers.AcceptRanges.Contains("bytes");
        progress.Resumable = progress.AcceptsRanges;

        // The declared length above is not what is copied. A server that declares a
        // short length and sends more must not grow the staging disk past what was
        // checked, so every read is checked against the expected size.
        await using var source = await response.Content.ReadAsStreamAsync(cancellationToken);
        var buffer = ArrayPool<byte>.Shared.Rent(BufferSize);
        try
        {
            while (true)
            {
                var read = await source.ReadAsync(buffer.AsMemory(0, BufferSize), cancellationToken);
                if (read == 0)
                    break;
                if (progress.Received + read > expectedSize)
                    throw new StagingException("size_mismatch", "The payload is larger than the command says.");
                // A failure while a chunk is half taken in leaves the hash and the
                // file ahead of the count, so that attempt cannot be resumed.
                progress.Resumable = false;
                hash.AppendData(buffer, 0, read);
                await file.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                progress.Received += read;
                progress.Resumable = progress.AcceptsRanges;
            }
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buffer);
        }
    }

    // Retry-After may be a date as well as a number of seconds.
    // Without the header there is no wait the server asked for.
    private TimeSpan? RequestedWait(HttpResponseMessage response) =>
        response.Headers.RetryAfter is { } retryAfter
            ? retryAfter.Delta ?? retryAfter.Date - (response.Headers.Date ?? _time.GetUtcNow())
            : null;

    private StagingException DidNotFinish() =>
        new("download_failed", $"The payload download did not finish within {_options.DownloadTimeout}.");

    private static void Restart(FileStream file, IncrementalHash hash, Progress progress)
    {
        file.SetLength(0);
        file.Position = 0;
        // Getting the hash also resets the incremental state. The value it returns is thrown away.
        hash.GetHashAndReset();
        progress.Received = 0;
    }

    private static bool IsRetryable(Exception exception) =>
        // HttpRequestException covers the dropped connection a resume exists for.
        exception is HttpRequestException or IOException
        || (exception is TaskCanceledException && exception.InnerException is TimeoutException);

    // A 503 with Retry-After is the server asking for a pause, not a transport
    // failure, so it is carried apart from one rather than guessed at.
    private sealed class ServerBusyException(string message, TimeSpan retryAfter) : HttpRequestException(message)
    {
        public TimeSpan RetryAfter { get; } = retryAfter;
    }

    private sealed class Progress
    {
        public long Received { get; set; }

        public bool AcceptsRanges { get; set; }

        public bool Resumable { get; set; }
    }
}
