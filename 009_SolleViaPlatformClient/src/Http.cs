/*
 * Request and response shapes for calls to the platform, plus the executor interface that sends a
 * request within a request context.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;

namespace SolleVia.PlatformClient;

public sealed record PlatformRequest(
    HttpMethod Method,
    string Path,
    ReadOnlyMemory<byte> Body,
    string? ContentType,
    bool ExpectsResponseBody = true);

public sealed record PlatformResponse(HttpStatusCode StatusCode, ReadOnlyMemory<byte> Body)
{
    /// <summary>
    /// Only codes 200 through 299 count as success; for example, 204 is true and 304 is false.
    /// </summary>
    public bool IsSuccessStatusCode => (int)StatusCode is >= 200 and <= 299;
}

public interface IPlatformRequestExecutor
{
    ValueTask<PlatformResponse> SendAsync(
        PlatformRequestContext context,
        PlatformRequest request,
        CancellationToken cancellationToken);
}
