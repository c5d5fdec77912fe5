/*
 * Sends authenticated requests to an archive service under one fixed base path and turns each
 * reply into an ArchiveHttpResult. Every public call goes through SendAsync, which reads a fresh
 * key from the token source and bounds the call with the caller's token plus the configured
 * timeout. It reads at most 131072 bytes of the body and passes status and bytes to that
 * endpoint's parser. If the parser returns null, a shared status-code switch chooses the outcome,
 * using the body's JSON "code" when one is present.
 */
using System.Buffers;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ObmeNo.Capture;

/// <summary>
/// Bounded archive HTTP requests that share the transmission client, origin, and token source.
/// It never logs URIs and supplies only an abort timeout; caller-owned cancellation controls deadlines.
/// </summary>
internal sealed class ArchiveConnectionsClient
{
    /// <summary>
    /// Web defaults write camelCase names and read case-insensitively, and WhenWritingNull leaves
    /// null members out of serialized output.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };
    private const string BasePath = "/radio/capture/v1/archive/";
    /// <summary>
    /// This cap applies to every response this class reads, not only status replies, and
    /// ReadBoundedAsync returns null when a body exceeds it.
    /// </summary>
    private const int MaximumStatusBytes = 131072;
    private readonly IHttpClientFactory clients;
    private readonly Uri origin;
    private readonly Func<string> token;
    private readonly TimeSpan timeout;
    private readonly TimeProvider clock;

    public ArchiveConnectionsClient(IHttpClientFactory clients, Uri origin, Func<string> token, TimeSpan timeout, TimeProvider clock)
    {
        this.clients = clients;
        this.origin = origin;
        this.token = token;
        this.timeout = timeout;
        this.clock = clock;
    }

    public static bool TryCreateOrigin(string? connectionsBaseUrl, bool allowInsecureLoopback, out Uri? origin)
    {
        origin = null;
        if (!RadioTransmissionCloudSink.TryCreateTransmissionUri(connectionsBaseUrl, allowInsecureLoopback, out var parsed, 1))
            return false;
        origin = new Uri(parsed!.GetLeftPart(UriPartial.Authority) + "/");
        return true;
    }

    /// <summary>
    /// The body is built by concatenation so the bundle goes out in ArchiveContract's canonical
    /// form, and the manifest is sent as an unpadded base64url string. The roles map is sorted
    /// ordinally, which puts "original" before "processing". When processingSha256 is null, the
    /// processing entry is left out and processingLength is ignored. ParseCreate maps 201 to
    /// Created and 200 to Replay.
    /// </summary>
    public Task<ArchiveHttpResult> CreateOrResumeAsync(SolleVia.Capture.Delivery.Grpc.ArchiveBundleIdentityProto identity, byte[] manifest,
        string originalSha256, long originalLength, string? processingSha256, long processingLength, CancellationToken ct)
    {
        var roles = new SortedDictionary<string, object>(StringComparer.Ordinal) { ["original"] = new { length = originalLength, sha256 = originalSha256 } };
        if (processingSha256 != null) roles["processing"] = new { length = processingLength, sha256 = processingSha256 };
        var body = "{\"bundle\":" + ArchiveContract.CanonicalIdentityJson(identity) + ",\"manifest\":" +
                   JsonSerializer.Serialize(Base64Url(manifest)) + ",\"roles\":" + JsonSerializer.Serialize(roles, Json) + "}";
        var content = new StringContent(body, Encoding.UTF8, "application/json");
        return SendAsync(HttpMethod.Put, $"bundles/{identity.BundleId}", content, null, ParseCreate, ct);
    }

    /// <summary>
    /// The chunk is sent as raw bytes with an explicit length, and its offset is part of the path.
    /// Its hash goes in a header, added by the configure callback after the authorization header is
    /// set.
    /// </summary>
    public Task<ArchiveHttpResult> PutPartAsync(string bundleId, string role, long offset, ReadOnlyMemory<byte> data, string sha256, CancellationToken ct)
    {
        var content = new ReadOnlyMemoryContent(data);
        content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        content.Headers.ContentLength = data.Length;
        return SendAsync(HttpMethod.Put, $"bundles/{bundleId}/roles/{role}/parts/{offset}", content,
            request => request.Headers.TryAddWithoutValidation("X-Gwx-Part-Sha256", sha256), ParsePart, ct);
    }

    public Task<ArchiveHttpResult> GetStatusAsync(string bundleId, CancellationToken ct)
        => SendAsync(HttpMethod.Get, $"bundles/{bundleId}", null, null, ParseStatus, ct);

    public Task<ArchiveHttpResult> GetReceiptAsync(string bundleId, CancellationToken ct)
        => SendAsync(HttpMethod.Get, $"bundles/{bundleId}/receipt", null, null, ParseReceipt, ct);

    public Task<ArchiveHttpResult> GetTrustRegistryAsync(CancellationToken ct)
        => SendAsync(HttpMethod.Get, "trust-registry", null, null, ParseRegistry, ct);

    private async Task<ArchiveHttpResult> SendAsync(HttpMethod method, string path, HttpContent? content,
        Action<HttpRequestMessage>? configure, Func<int, byte[], ArchiveHttpResult?> parse, CancellationToken ct)
    {
        // The key is read once per request, so a changed token takes effect on the next call. A
        // blank key returns Retryable with status 0 before any network traffic.
        var key = token();
        if (string.IsNullOrWhiteSpace(key))
            return new ArchiveHttpResult(ArchiveHttpOutcome.Retryable, 0, "key_unavailable");
        // Disposing the request also disposes its content, so callers must not reuse the
        // HttpContent they pass in.
        using var request = new HttpRequestMessage(method, new Uri(origin, BasePath + path)) { Content = content };
        request.Headers.TryAddWithoutValidation("X-GW-AUTHORIZATION", "Bearer " + key);
        configure?.Invoke(request);
        // The linked source cancels on either the caller's token or the timeout, whichever comes
        // first. Cancellation and transport exceptions are not caught here and reach the caller.
        using var bounded = CancellationTokenSource.CreateLinkedTokenSource(ct);
        bounded.CancelAfter(timeout);
        using var client = clients.CreateClient("CaptureRadioTransmission");
        // With the client's own timeout disabled, the linked token is the only deadline this
        // method applies.
        client.Timeout = Timeout.InfiniteTimeSpan;
        // ResponseHeadersRead leaves the body unbuffered, so ReadBoundedAsync can enforce the size
        // cap itself.
        using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, bounded.Token).ConfigureAwait(false);
        var status = (int)response.StatusCode;
        var body = await ReadBoundedAsync(response, MaximumStatusBytes, bounded.Token).ConfigureAwait(false);
        if (body == null) return new ArchiveHttpResult(ArchiveHttpOutcome.Retryable, status, "response_too_large");
        // The error code is taken before parsing because the fallback switch needs it whenever the
        // parser returns null.
        var code = ErrorCode(body);
        var parsed = parse(status, body);
        if (parsed != null) return parsed;
        // Example: a 409 with code ARCHIVE_RANGE_CONFLICT becomes RangeConflict and carries any
        // status parsed from the body. A 422 with an unlisted code falls to the default arm and
        // becomes Malformed, because it is below 500. A 401 counts as Retryable, along with the
        // capped Retry-After time.
        return response.StatusCode switch
        {
            HttpStatusCode.Gone => new ArchiveHttpResult(ArchiveHttpOutcome.Expired, status, code ?? "ARCHIVE_EXPIRED"),
            HttpStatusCode.NotFound => new ArchiveHttpResult(ArchiveHttpOutcome.NotFound, status, code ?? "ARCHIVE_NOT_FOUND"),
            HttpStatusCode.Conflict when code == "ARCHIVE_STALE_GENERATION" => new ArchiveHttpResult(ArchiveHttpOutcome.StaleGeneration, status, code),
            HttpStatusCode.Conflict when code == "ARCHIVE_RANGE_CONFLICT" => new ArchiveHttpResult(ArchiveHttpOutcome.RangeConflict, status, code, TryStatus(body)),
            HttpStatusCode.Conflict => new ArchiveHttpResult(ArchiveHttpOutcome.Conflict, status, code ?? "ARCHIVE_IDENTITY_CONFLICT"),
            HttpStatusCode.UnprocessableEntity when code is "ARCHIVE_HASH_MISMATCH" or "ARCHIVE_LENGTH_MISMATCH" => new ArchiveHttpResult(ArchiveHttpOutcome.HashMismatch, status, code),
            HttpStatusCode.UnprocessableEntity when code == "ARCHIVE_PROCESSING_UNAVAILABLE" => new ArchiveHttpResult(ArchiveHttpOutcome.Retryable, status, code),
            HttpStatusCode.NotImplemented => new ArchiveHttpResult(ArchiveHttpOutcome.Unsupported, status, code ?? "ARCHIVE_UNSUPPORTED"),
            HttpStatusCode.Unauthorized or HttpStatusCode.RequestTimeout or HttpStatusCode.TooManyRequests or HttpStatusCode.ServiceUnavailable =>
                new ArchiveHttpResult(ArchiveHttpOutcome.Retryable, status, code ?? response.StatusCode.ToString(), RetryAfter: RetryAfter(response)),
            _ => status >= 500 ? new ArchiveHttpResult(ArchiveHttpOutcome.Retryable, status, code ?? response.StatusCode.ToString()) : new ArchiveHttpResult(ArchiveHttpOutcome.Malformed, status, code ?? response.StatusCode.ToString())
        };
    }

    /// <summary>
    /// Success codes whose body does not parse become a Retryable "response_malformed". Every other
    /// status returns null, leaving the outcome to SendAsync's switch.
    /// </summary>
    private static ArchiveHttpResult? ParseCreate(int status, byte[] body)
        => status switch
        {
            201 => TryStatus(body) is { } created ? new ArchiveHttpResult(ArchiveHttpOutcome.Created, status, null, created) : Malformed(status),
            200 => TryStatus(body) is { } replay ? new ArchiveHttpResult(ArchiveHttpOutcome.Replay, status, null, replay) : Malformed(status),
            _ => null
        };
    private static ArchiveHttpResult? ParseStatus(int status, byte[] body)
        => status != 200 ? null : TryStatus(body) is { } parsed ? new ArchiveHttpResult(ArchiveHttpOutcome.Accepted, status, null, parsed) : Malformed(status);

    /// <summary>
    /// A part is accepted only if its JSON has a non-empty Role and a ReceivedLength of zero or
    /// more. Broken JSON is treated as malformed, not thrown.
    /// </summary>
    private static ArchiveHttpResult? ParsePart(int status, byte[] body)
    {
        if (status != 200) return null;
        try
        {
            var part = JsonSerializer.Deserialize<ArchivePartResult>(body, Json);
            return part is { Role.Length: > 0, ReceivedLength: >= 0 }
                ? new ArchiveHttpResult(ArchiveHttpOutcome.Accepted, status, null, PartResult: part)
                : Malformed(status);
        }
        catch (JsonException) { return Malformed(status); }
    }

    /// <summary>
    /// A 202 reports Pending, with the server's code or "ARCHIVE_PENDING" and any status in the
    /// body. ASCII decoding turns non-ASCII bytes into '?', which then fails the JWS character
    /// check.
    /// </summary>
    private static ArchiveHttpResult? ParseReceipt(int status, byte[] body)
    {
        if (status == 202) return new ArchiveHttpResult(ArchiveHttpOutcome.Pending, status, ErrorCode(body) ?? "ARCHIVE_PENDING", TryStatus(body));
        if (status != 200) return null;
        var text = Encoding.ASCII.GetString(body);
        return ArchiveContract.IsCompactJws(text, ArchiveContract.MaxReceiptBytes)
            ? new ArchiveHttpResult(ArchiveHttpOutcome.ReceiptReady, status, null, ReceiptJws: text)
            : Malformed(status);
    }

    /// <summary>
    /// The signed registry is returned in the ReceiptJws field with an Accepted outcome.
    /// </summary>
    private static ArchiveHttpResult? ParseRegistry(int status, byte[] body)
    {
        if (status != 200) return null;
        var text = Encoding.ASCII.GetString(body);
        return ArchiveContract.IsCompactJws(text, ArchiveContract.MaxRegistryBytes)
            ? new ArchiveHttpResult(ArchiveHttpOutcome.Accepted, status, null, ReceiptJws: text)
            : Malformed(status);
    }

    /// <summary>
    /// Malformed replies are classed as Retryable, not as a separate outcome.
    /// </summary>
    private static ArchiveHttpResult Malformed(int status)
        => new(ArchiveHttpOutcome.Retryable, status, "response_malformed");

    /// <summary>
    /// The status object may sit at the root or be nested under "status". It needs both "roles" and
    /// "state" properties, a non-empty BundleId and non-null Roles; anything else, including bad
    /// JSON, gives null.
    /// </summary>
    private static ArchiveBundleStatus? TryStatus(byte[] body)
    {
        try
        {
            using var document = JsonDocument.Parse(body);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null;
            if (root.TryGetProperty("status", out var nested) && nested.ValueKind == JsonValueKind.Object) root = nested;
            if (!root.TryGetProperty("roles", out _) || !root.TryGetProperty("state", out _)) return null;
            return JsonSerializer.Deserialize<ArchiveBundleStatus>(root, Json) is { BundleId.Length: > 0, Roles: not null } status ? status : null;
        }
        catch (JsonException) { return null; }
    }

    private static string? ErrorCode(byte[] body)
    {
        // Checking the first byte skips parsing non-object bodies, but it also skips JSON that
        // begins with whitespace.
        if (body.Length == 0 || body[0] != (byte)'{') return null;
        try
        {
            using var document = JsonDocument.Parse(body);
            // Only a string code of 1 to 64 characters is used.
            return document.RootElement.TryGetProperty("code", out var code) && code.ValueKind == JsonValueKind.String
                && code.GetString() is { Length: > 0 and <= 64 } value
                    ? value
                    : null;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Both header forms are capped at one hour ahead. For example, "Retry-After: 7200" yields now
    /// plus 3600 seconds, and a date that has already passed is returned unchanged.
    /// </summary>
    private DateTimeOffset? RetryAfter(HttpResponseMessage response)
    {
        var value = response.Headers.RetryAfter;
        if (value?.Delta is { } delta)
            return clock.GetUtcNow() + TimeSpan.FromSeconds(Math.Min(delta.TotalSeconds, 3600));
        return value?.Date is { } date ? date > clock.GetUtcNow().AddHours(1) ? clock.GetUtcNow().AddHours(1) : date : null;
    }

    private static async Task<byte[]?> ReadBoundedAsync(HttpResponseMessage response, int limit, CancellationToken ct)
    {
        await using var stream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        // The buffer is one byte larger than the limit, so an oversized body shows up by filling
        // that spare byte. With a 131073-byte body, length reaches 131073, which exceeds 131072,
        // so the method returns null.
        var buffer = new byte[limit + 1];
        var length = 0;
        while (length < buffer.Length)
        {
            var count = await stream.ReadAsync(buffer.AsMemory(length), ct).ConfigureAwait(false);
            if (count == 0) break;
            length += count;
        }
        // The result is a copy trimmed to the bytes actually read. Reading stops once the buffer
        // is full, without draining the rest of the stream.
        return length > limit ? null : buffer[..length];
    }

    /// <summary>
    /// This gives the URL-safe alphabet without padding: bytes FB FF encode to "+/8=", which
    /// becomes "-_8".
    /// </summary>
    internal static string Base64Url(byte[] value)
        => Convert.ToBase64String(value).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
