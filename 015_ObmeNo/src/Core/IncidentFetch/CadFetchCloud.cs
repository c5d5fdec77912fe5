/*
 * Sends CAD incident-fetch traffic to the cloud. Uploads go to the app-connect service's
 * presigned-URL stream upload, while reports and repair requests are POSTed to the configured hub
 * host. Both POST paths go through SendAsync, which adds the Accept and bearer headers and
 * combines the caller's token with a per-call timeout. Resolve keeps only the hub's scheme and
 * authority before adding the path. ReportAsync returns only the status code, while
 * RequestRepairAsync also returns the response text.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using ObmeNo.Configuration;

namespace ObmeNo.Core.IncidentFetch;

/// <summary>Cloud HTTP result used by the CAD handler.</summary>
public sealed record CadFetchCloudResponse(int StatusCode, string? Body);

/// <summary>
/// Uploads CAD incident-fetch artifacts, reports result manifests and
/// requests repairs from the cloud.
/// </summary>
public sealed class CadFetchCloud : ICadFetchCloud
{
    public const string HttpClientName = "CadFetchCloud";

    /// <summary>
    /// Repair calls get 85 seconds, more than the 30-second RequestTimeout used for reports.
    /// </summary>
    internal static readonly TimeSpan RepairTimeout = TimeSpan.FromSeconds(85);
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Web defaults write camelCase property names and read them case-insensitively.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly IHttpClientFactory httpClientFactory;
    private readonly AppConnectService appConnectService;
    private readonly ConnectionsHubConfiguration hubConfiguration;

    public CadFetchCloud(
        IHttpClientFactory httpClientFactory,
        AppConnectService appConnectService,
        ConnectionsHubConfiguration hubConfiguration)
    {
        this.httpClientFactory = httpClientFactory;
        this.appConnectService = appConnectService;
        this.hubConfiguration = hubConfiguration;
    }

    public Task UploadAsync(
        string uploadUrl,
        string path,
        string? contentType,
        CancellationToken cancellationToken) => appConnectService.UploadFileToPresignedUrlByStream(
        uploadUrl,
        path,
        contentType,
        cancellationToken);

    public async Task<int> ReportAsync(
        string token,
        string resultPath,
        CadFetchResultManifest manifest,
        CancellationToken cancellationToken)
    {
        // If resultPath is absolute, it replaces the hub base, because combining a base Uri with
        // an absolute one keeps the absolute one.
        using var request = new HttpRequestMessage(HttpMethod.Post, Resolve(resultPath))
        {
            Content = new StringContent(
                JsonSerializer.Serialize(manifest, Json),
                Encoding.UTF8,
                "application/json")
        };

        using var response = await SendAsync(token, request, RequestTimeout, cancellationToken);
        // Non-success codes do not throw here and the body is never read, so the caller judges the
        // outcome from the code alone.
        return (int)response.StatusCode;
    }

    public async Task<CadFetchCloudResponse> RequestRepairAsync(
        string token,
        string operationId,
        byte[] body,
        CancellationToken cancellationToken)
    {
        // Escaping keeps any slash or reserved character in operationId inside a single path
        // segment.
        using var request = new HttpRequestMessage(
            HttpMethod.Post,
            Resolve($"/cad/v1/incident-fetches/{Uri.EscapeDataString(operationId)}/repair"))
        {
            Content = new ByteArrayContent(body)
        };
        // The frame bytes are sent unchanged, so the JSON content type has to be set by hand on
        // the raw byte content.
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        using var response = await SendAsync(token, request, RepairTimeout, cancellationToken);
        // The body read uses only the caller's token, so the 85-second limit does not cover it.
        // Missing content gives a null Body.
        var text = response.Content is null ? null : await response.Content.ReadAsStringAsync(cancellationToken);
        return new CadFetchCloudResponse((int)response.StatusCode, text);
    }

    private async Task<HttpResponseMessage> SendAsync(
        string token,
        HttpRequestMessage request,
        TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        // The headers go on the request, not on the shared client, so each call carries its own
        // token.
        request.Headers.Add("Accept", "application/json");
        request.Headers.Add("X-GW-AUTHORIZATION", $"Bearer {token}");

        // The call is cancelled when the caller cancels or when the timeout elapses, whichever
        // comes first.
        using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeoutSource.CancelAfter(timeout);
        // The named client picks up whatever handler setup is registered under HttpClientName.
        var client = httpClientFactory.CreateClient(HttpClientName);
        return await client.SendAsync(request, timeoutSource.Token);
    }

    /// <summary>
    /// Resolves a path against the scheme and authority of the
    /// ConnectionsHub:Url, ignoring any path of its own.
    /// </summary>
    private Uri Resolve(string path)
    {
        if (!Uri.TryCreate(hubConfiguration.Url, UriKind.Absolute, out var hubUri))
        {
            throw new InvalidOperationException("ConnectionsHub:Url is not an absolute URL.");
        }

        // A hub URL with the path /api/v2 keeps only scheme, host and port, so /cad/v1/x resolves
        // to that host's /cad/v1/x.
        return new Uri(new Uri(hubUri.GetLeftPart(UriPartial.Authority)), path);
    }
}
