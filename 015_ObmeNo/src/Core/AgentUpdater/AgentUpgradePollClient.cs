using System.Net.Http.Json;
using System.Text.Json;

namespace ObmeNo.Core.AgentUpdater;

/// <summary>
/// POST {origin}/agents/v1/poll — the agent's upgrade poll.
/// Bearer auth is the raw tunnel token in the dedicated X-CYDAREL-AUTHORIZATION header.
/// Failures are reported as an outcome, never thrown, so the caller can keep polling.
/// </summary>
internal sealed class AgentUpgradePollClient : IDisposable
{
    /// <summary>Path relative to the tunnel base URI.</summary>
    internal const string PollPath = "agents/v1/poll";
    internal const string AuthorizationHeader = "X-CYDAREL-AUTHORIZATION";

    /// <summary>Hard cap on the response body the agent buffers.</summary>
    internal const int MaximumResponseBytes = 64 * 1024;

    private readonly HttpClient _http;

    /// <summary>
    /// The client is owned from here on: Dispose disposes it, so a DI-shared instance must not be
    /// passed in unless it may be disposed with this object.
    /// </summary>
    public AgentUpgradePollClient(HttpClient http) => _http = http;

    /// <summary>
    /// The shared client used when no DI instance is supplied. The handler bans redirects (the
    /// POST must never be replayed to another host) and cookies, so one client may serve any
    /// number of base URIs with no state bleeding between tunnels.
    /// </summary>
    internal static HttpClient CreateHttpClient() => new(new HttpClientHandler
    {
        AllowAutoRedirect = false,
        UseCookies = false,
        UseDefaultCredentials = false,
    })
    {
        // This timeout covers sending and receiving headers only; the body read is bounded
        // separately by BodyTimeout.
        Timeout = TimeSpan.FromSeconds(30),
    };

    /// <summary>
    /// Ceiling on reading the response body. The request is sent with ResponseHeadersRead, so
    /// without this cap a peer that sends the headers and then stalls the body would hold the
    /// poll open; the cap turns such a body into AgentPollOutcome.Unreachable.
    /// </summary>
    internal TimeSpan BodyTimeout { get; init; } = TimeSpan.FromSeconds(30);

    public void Dispose() => _http.Dispose();

    /// <summary>
    /// One poll. AgentPollOutcome.Polled carries the parsed response on a 2xx; non-2xx is reported as the
    /// matching outcome with Response null. A 2xx whose body is not the expected JSON or is too large is
    /// AgentPollOutcome.InvalidResponse with the status preserved.
    /// </summary>
    public async Task<AgentPollResult> PollAsync(Uri origin, string token, AgentPollRequest request, CancellationToken ct)
    {
        // The poll path has no leading slash, so it resolves relative to the origin's last path
        // segment; an origin without a trailing slash would drop its final segment.
        using var message = new HttpRequestMessage(HttpMethod.Post, new Uri(origin, PollPath))
        {
            Content = JsonContent.Create(request, options: AgentPollWire.Json),
        };
        // Header value bytes are never logged by this client; it does no logging at all.
        message.Headers.Add(AuthorizationHeader, $"Bearer {token}");

        // Declared outside the try so the response can be disposed by the using block below on
        // every path after headers arrive.
        HttpResponseMessage response;
        try
        {
            // Headers only: the body is read below under a hard cap instead of being buffered.
            response = await _http
                .SendAsync(message, HttpCompletionOption.ResponseHeadersRead, ct)
                .ConfigureAwait(false);
        }
        catch (HttpRequestException)
        {
            return new AgentPollResult(AgentPollOutcome.Unreachable, null, null);
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            // Only an internal timeout reaches here; caller cancellation propagates
            // out of PollAsync.
            return new AgentPollResult(AgentPollOutcome.Unreachable, null, null);
        }

        using (response)
        {
            var status = (int)response.StatusCode;
            // Non-2xx bodies are never read, so error payloads cannot exceed the cap or stall the
            // poll.
            if (!response.IsSuccessStatusCode)
            {
                return new AgentPollResult(Classify(status), null, status);
            }

            byte[]? body;
            try
            {
                // Linked to the caller's token so caller cancellation still propagates, while the
                // timer alone yields Unreachable through the filter below.
                using var bodyTimeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                bodyTimeout.CancelAfter(BodyTimeout);
                body = await ReadBoundedAsync(response.Content, bodyTimeout.Token).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is HttpRequestException or IOException
                                       || ex is OperationCanceledException && !ct.IsCancellationRequested)
            {
                // The status is kept because headers did arrive; only the body failed, for example
                // a stalled stream cancelled after 30 seconds.
                return new AgentPollResult(AgentPollOutcome.Unreachable, null, status);
            }

            // Null means the body exceeded MaximumResponseBytes, either announced or while
            // streaming.
            if (body is null)
            {
                return new AgentPollResult(AgentPollOutcome.InvalidResponse, null, status);
            }

            // An empty body is a valid poll round trip with no instruction.
            if (body.Length == 0)
            {
                return new AgentPollResult(
                    AgentPollOutcome.Polled,
                    new AgentPollResponse(
                        UpgradeCommand: null,
                        UpgradeAcknowledgements: null,
                        NextPollSeconds: null),
                    status);
            }

            try
            {
                var parsed = JsonSerializer.Deserialize<AgentPollResponse>(body, AgentPollWire.Json);
                // A literal JSON null body deserializes to null and is treated as invalid, not as
                // an empty instruction.
                return parsed is null
                    ? new AgentPollResult(AgentPollOutcome.InvalidResponse, null, status)
                    : new AgentPollResult(AgentPollOutcome.Polled, parsed, status);
            }
            catch (JsonException)
            {
                return new AgentPollResult(AgentPollOutcome.InvalidResponse, null, status);
            }
        }
    }

    /// <summary>
    /// Only called for non-2xx statuses; 1xx and 3xx fall to the default Refused, and 3xx can
    /// arrive because redirects are not followed.
    /// </summary>
    private static AgentPollOutcome Classify(int status) => status switch
    {
        401 or 403 => AgentPollOutcome.Unauthorized,
        404 => AgentPollOutcome.NotFound,
        402 or 408 or 429 => AgentPollOutcome.Refused,
        >= 500 => AgentPollOutcome.ServerError,
        _ => AgentPollOutcome.Refused,
    };

    /// <summary>
    /// Buffer the response body, bounded: past MaximumResponseBytes (whether announced by
    /// Content-Length or streamed) this returns null instead of growing memory, and the caller
    /// treats a null body as an invalid response.
    /// </summary>
    private static async Task<byte[]?> ReadBoundedAsync(HttpContent content, CancellationToken ct)
    {
        // A declared oversize length is rejected before any byte is read; a missing length falls
        // through to the streaming check.
        if (content.Headers.ContentLength is > MaximumResponseBytes)
        {
            return null;
        }

        await using var stream = await content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        using var buffer = new MemoryStream();
        var chunk = new byte[8192];
        int read;
        while ((read = await stream.ReadAsync(chunk, ct).ConfigureAwait(false)) > 0)
        {
            // Checked before writing, so the buffer never holds more than 64 KiB; a body of
            // exactly 65536 bytes passes, and one more byte returns null.
            if (buffer.Length + read > MaximumResponseBytes)
            {
                return null;
            }

            buffer.Write(chunk, 0, read);
        }

        return buffer.ToArray();
    }
}
