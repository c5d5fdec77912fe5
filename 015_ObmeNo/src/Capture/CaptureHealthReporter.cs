/*
 * Opens a status session for one capture instance, then posts health snapshots to the server until
 * it is cancelled or gives up. The session POST is retried after the retry delay until the server
 * returns a session; a rejected or malformed session ends the run. Each report carries a fence
 * number that rises whenever a body is accepted or discarded for age, and a body is resent
 * unchanged across transient failures. A 400 can trigger a one-time downgrade of the body with an
 * immediate resend, and five minutes of continuous transient failure stops reporting. Failures are
 * logged by exception type name only and are not rethrown.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using SolleVia.Capture.Pairing;
using ObmeNo.Configuration;

namespace ObmeNo.Capture;

/// <summary>Cross-platform best-effort reporter for durable local capture evidence.</summary>
internal sealed class CaptureHealthReporter(IHttpClientFactory clients, TimeProvider clock, Serilog.ILogger logger, CaptureIngestionOptions? settings = null, Action<int>? negotiatedInterval = null)
{
    private readonly IHttpClientFactory clients = clients;
    private readonly TimeProvider clock = clock;
    private readonly Serilog.ILogger logger = logger;
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reads; because nulls are
    /// omitted, nulled release fields vanish from the JSON rather than being sent as null.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };
    /// <summary>
    /// When no settings are given, the per-request deadline falls back to 10 seconds and the retry
    /// delay to 5 seconds.
    /// </summary>
    private readonly CaptureIngestionOptions? settings = settings;
    /// <summary>
    /// Receives the server-chosen report interval once, after a valid session is accepted.
    /// </summary>
    private readonly Action<int>? negotiatedInterval = negotiatedInterval;

    internal async Task RunAsync(Uri origin, string configurationToken, Guid captureInstanceId, CaptureHealthEvidence evidence, CancellationToken ct)
    {
        try
        {
            using var client = clients.CreateClient("CaptureRadioTransmission");
            // The client-level timeout is disabled because every request gets its own linked
            // deadline instead.
            client.Timeout = Timeout.InfiniteTimeSpan;
            CaptureHealthSession? session = null;
            while (!ct.IsCancellationRequested && session is null)
            {
                using (var sessionCancel = CancellationTokenSource.CreateLinkedTokenSource(ct))
                {
                    // A timeout from this deadline alone is not caught by the cancellation filter
                    // below; it falls to the general catch, is logged and retried, and only the
                    // caller's token ends the loop.
                    sessionCancel.CancelAfter(TimeSpan.FromSeconds(settings?.HealthTimeoutSeconds ?? 10));
                try
                {
                var sessionEnvelope = JsonSerializer.SerializeToUtf8Bytes(
                    new { schemaVersion = 1, captureInstanceId }, Json);
                using var response = await PostAsync(client, new Uri(origin, "/radio/capture/v1/status/session"), configurationToken, sessionEnvelope, sessionCancel.Token).ConfigureAwait(false);
                    // These statuses are treated as permanent: the loop exits with no session and
                    // the method returns without reporting.
                    if (response.StatusCode is HttpStatusCode.BadRequest or HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden or HttpStatusCode.NotFound or HttpStatusCode.Conflict)
                        break;
                    if (response.IsSuccessStatusCode)
                    {
                        // Buffering caps the session body at 4096 bytes, so a larger response
                        // fails here and is retried like any other exception.
                        await response.Content.LoadIntoBufferAsync(4096, sessionCancel.Token).ConfigureAwait(false);
                        session = await response.Content.ReadFromJsonAsync<CaptureHealthSession>(Json, sessionCancel.Token).ConfigureAwait(false);
                        // An accepted but unusable session stops the reporter with no retry; for
                        // example, an interval of 3 or 121 seconds returns immediately.
                        if (session is null || session.SessionId == Guid.Empty || session.ReportIntervalSeconds is < 5 or > 120)
                            return;
                    }
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
                catch (Exception exception) { logger.Warning("Capture status session unavailable ({FailureType})", exception.GetType().Name); }
                }
                // Any other non-success status, or an exception, leaves the session null and waits
                // before the next attempt.
                if (session is null)
                    await Task.Delay(TimeSpan.FromSeconds(settings?.HealthRetrySeconds ?? 5), clock, ct).ConfigureAwait(false);
            }
            if (session is null)
                return;
            // The fence starts at 1 and only increases, so each fresh snapshot carries a higher
            // fence than every body sent before it.
            long fence = 1;
            byte[]? body = null;
            CaptureHealthReport? report = null;
            // The two downgrade flags are sticky: once set, every later body in this run is
            // serialized in the reduced form.
            bool legacyErrorCount = false;
            bool legacyReleaseMetadata = false;
            // Timestamp of the first transient failure in the current streak; only a 204 clears
            // it.
            long? retryStarted = null;
            var bodyBuiltAt = default(DateTimeOffset);
            negotiatedInterval?.Invoke(session.ReportIntervalSeconds);
            var reportInterval = TimeSpan.FromSeconds(session.ReportIntervalSeconds);

            while (!ct.IsCancellationRequested)
            {
                // A body held through retries for more than four minutes after its snapshot time
                // is dropped and rebuilt under the next fence, so stale evidence is not resent.
                if (body is not null && clock.GetUtcNow() - bodyBuiltAt > TimeSpan.FromMinutes(4))
                {
                    body = null;
                    fence++;
                }
                if (body is null)
                {
                    report = evidence.Snapshot(session.SessionId, fence);
                    body = SerializeReport(report, legacyErrorCount, legacyReleaseMetadata);
                    bodyBuiltAt = report.EventAt;
                }
                using var reportCancel = CancellationTokenSource.CreateLinkedTokenSource(ct);
                reportCancel.CancelAfter(TimeSpan.FromSeconds(settings?.HealthTimeoutSeconds ?? 10));
                // After an accepted report the next one waits the negotiated interval.
                var delay = reportInterval;
                bool transientFailure = false;
                try
                {
                using var response = await PostAsync(client, new Uri(origin, "/radio/capture/v1/status"), configurationToken, body, reportCancel.Token).ConfigureAwait(false);
                    // Only 204 counts as accepted; any other status, including other 2xx codes,
                    // goes through the branches below.
                    if (response.StatusCode == HttpStatusCode.NoContent) { retryStarted = null; body = null; fence++; }
                    else
                    {
                        // A 400 leads to the first downgrade that has not been tried and would
                        // change the body, with an immediate resend; otherwise a 400, 401, 403,
                        // 404, 409 or 413 ends reporting, and other statuses retry after the retry
                        // delay. Example: ErrorCount 25,000 is resent as 10,000.
                        if (response.StatusCode == HttpStatusCode.BadRequest && !legacyErrorCount && report?.ErrorCount is > LegacyErrorCountLimit)
                        {
                            legacyErrorCount = true;
                            body = SerializeReport(report, legacyErrorCount, legacyReleaseMetadata);
                            delay = TimeSpan.Zero;
                        }
                        else if (response.StatusCode == HttpStatusCode.BadRequest && !legacyReleaseMetadata && report is not null and not { CaptureReleaseVersion: null, CaptureVersionObservedAt: null, DataAgentReleaseVersion: null })
                        {
                            // Applies only when at least one of the three release fields is set;
                            // they are nulled and so omitted from the resent body.
                            legacyReleaseMetadata = true;
                            body = SerializeReport(report, legacyErrorCount, legacyReleaseMetadata);
                            delay = TimeSpan.Zero;
                        }
                        else if (response.StatusCode is HttpStatusCode.BadRequest or HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden or HttpStatusCode.NotFound or HttpStatusCode.Conflict or HttpStatusCode.RequestEntityTooLarge)
                            break;
                        else { transientFailure = true; delay = TimeSpan.FromSeconds(settings?.HealthRetrySeconds ?? 5); }
                    }
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
                catch (Exception exception)
                {
                    // Exceptions, including a per-request timeout, keep the same body and fence
                    // for the retry.
                    transientFailure = true;
                    logger.Warning("Capture status report unavailable ({FailureType})", exception.GetType().Name);
                    delay = TimeSpan.FromSeconds(settings?.HealthRetrySeconds ?? 5);
                }
                if (transientFailure)
                {
                    retryStarted ??= clock.GetTimestamp();
                    // Measured from the first failure of the streak: with a 5-second retry delay,
                    // the first failure at 0 s and an attempt at 300 s or later stops the loop.
                    // Downgrade resends neither extend nor reset the streak.
                    if (clock.GetElapsedTime(retryStarted.Value) >= TimeSpan.FromMinutes(5))
                        break;
                }
                // A zero delay from a downgrade resends at once.
                await Task.Delay(delay, clock, ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        catch (Exception exception) { logger.Warning("Capture status reporter stopped ({FailureType})", exception.GetType().Name); }
    }

    /// <summary>
    /// Sends the token with a Bearer prefix in a custom header and returns once headers arrive, so
    /// the caller owns and disposes the response.
    /// </summary>
    private static async Task<HttpResponseMessage> PostAsync(HttpClient client, Uri uri, string token, byte[] body, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, uri) { Content = new ByteArrayContent(body) };
        request.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");
        request.Headers.TryAddWithoutValidation("X-CYDAREL-AUTHORIZATION", "Bearer " + token);
        return await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
    }


    /// <summary>
    /// Drops sources from the end one at a time until the JSON fits in 16 KiB; if it still does not
    /// fit with none left, it throws InvalidDataException.
    /// </summary>
    internal static byte[] SerializeBounded(CaptureHealthReport report)
    {
        var sources = report.Sources;
        while (true)
        {
            var attempt = report with { Sources = sources };
            var bytes = JsonSerializer.SerializeToUtf8Bytes(attempt, Json);

            if (bytes.Length <= MaximumBodyBytes)
                return bytes;

            if (sources.Length == 0)
                throw new InvalidDataException("Capture status report exceeds maximum body size.");

            sources = sources[..^1];
        }
    }

    /// <summary>
    /// 16 × 1024 = 16,384 bytes.
    /// </summary>
    private const int MaximumBodyBytes = 16 * 1024;
    private const long LegacyErrorCountLimit = 10_000;

    /// <summary>
    /// A null error count becomes 0, and larger counts are clamped, e.g. 12,345 becomes 10,000.
    /// </summary>
    private static CaptureHealthReport CapErrorCount(CaptureHealthReport report) => report with
    {
        ErrorCount = Math.Min(LegacyErrorCountLimit, report.ErrorCount ?? 0)
    };

    /// <summary>
    /// Applies the error-count cap first, then strips release metadata, and only then enforces the
    /// size bound.
    /// </summary>
    private static byte[] SerializeReport(CaptureHealthReport report, bool legacyErrorCount, bool legacyReleaseMetadata)
    {
        if (legacyErrorCount)
            report = CapErrorCount(report);
        if (legacyReleaseMetadata)
            report = report with { CaptureReleaseVersion = null, CaptureVersionObservedAt = null, DataAgentReleaseVersion = null };
        return SerializeBounded(report);
    }

}
