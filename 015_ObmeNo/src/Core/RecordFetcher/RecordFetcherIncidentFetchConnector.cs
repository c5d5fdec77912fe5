using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using ObmeNo.Connectors.CAD;
using ObmeNo.Core.IncidentFetch;
using Serilog;

namespace ObmeNo.Core.RecordFetcher;

/// <summary>
/// Incident fetch through the RecordFetcher (the clicker): a local service on this host that signs
/// in to the CAD's own client with the connector's native report settings and saves the incident's
/// report. The agent asks it by profile and incident only (POST /fetch), then reads the document it
/// reports from its evidence folder.
/// </summary>
public sealed class RecordFetcherIncidentFetchConnector : IIncidentFetchConnector
{
    public const string SectionName = "RecordFetcher";
    internal const string HostKeyHeader = "X-RecordFetcher-Key";
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(1);

    private static readonly IReadOnlySet<string> CadSourceTypes = typeof(CADSources)
        .GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)
        .Where(field => field.IsLiteral && field.FieldType == typeof(string))
        .Select(field => (string)field.GetRawConstantValue()!)
        .ToHashSet(StringComparer.Ordinal);

    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IRecordFetcherHostKey _hostKey;
    private readonly string? _baseUrl;
    private readonly ILogger _logger;

    public RecordFetcherIncidentFetchConnector(IHttpClientFactory httpClientFactory, IRecordFetcherHostKey hostKey, string? baseUrl, ILogger logger)
    {
        _httpClientFactory = httpClientFactory;
        _hostKey = hostKey;
        _baseUrl = baseUrl;
        _logger = logger.ForContext<RecordFetcherIncidentFetchConnector>();
    }

    public bool Serves(string connectorType) => CadSourceTypes.Contains(connectorType);

    public string? Refuse(IncidentFetchSettings settings, bool uploadGranted)
    {
        if (!string.Equals(settings.Get("native_report_fetch_enabled"), "true", StringComparison.OrdinalIgnoreCase))
            return "native_report_fetch_disabled";
        if (settings.Get("recordfetcher_profile") is null)
            return "recordfetcher_profile_missing";
        if (!uploadGranted)
            return "upload_not_granted";
        return null;
    }

    public async Task<IncidentFetchOutcome> FetchAsync(IncidentFetchRequest request, CancellationToken cancellationToken)
    {
        Uri baseUri;
        try
        {
            baseUri = LoopbackBase();
        }
        catch (RecordFetcherNotLoopbackException ex)
        {
            _logger.Error("CAD fetch {OperationId} refused: {Reason}", request.OperationId, ex.Message);
            return IncidentFetchOutcome.Failed("recordfetcher_not_loopback");
        }

        var parameters = new Dictionary<string, string>(StringComparer.Ordinal);
        if (request.Settings.Get("recordfetcher_username") is { } username)
            parameters["username"] = username;
        if (request.Settings.Get("recordfetcher_password") is { } password)
            parameters["password"] = password;

        var body = new RecordFetcherFetchRequest(request.OperationId, request.Settings.Get("recordfetcher_profile")!, request.CadIncidentId, parameters);
        var client = _httpClientFactory.CreateClient(SectionName);
        RecordFetcherResponse? response;
        try
        {
            response = await SendAsync(client, HttpMethod.Post, new Uri(baseUri, "fetch"), body, cancellationToken);
            while (response is { StatusCode: HttpStatusCode.OK or HttpStatusCode.Accepted, Job.State: "queued" or "running" })
            {
                await Task.Delay(PollInterval, cancellationToken);
                response = await SendAsync(client, HttpMethod.Get, new Uri(baseUri, "fetch/" + Uri.EscapeDataString(request.OperationId)), null, cancellationToken);
            }
        }
        catch (HttpRequestException ex)
        {
            _logger.Warning("CAD fetch {OperationId}: the RecordFetcher could not be reached ({ErrorType})", request.OperationId, ex.GetType().Name);
            return IncidentFetchOutcome.Failed("recordfetcher_unreachable");
        }

        if (response is null)
            return IncidentFetchOutcome.Failed("recordfetcher_invalid_response");

        var job = response.Job;
        _logger.Information("CAD fetch {OperationId}: RecordFetcher answered {StatusCode} with state {State}, verified {Verified}",
            request.OperationId, (int)response.StatusCode, job.State, job.Verified);
        if (response.StatusCode != HttpStatusCode.OK || job.State != "completed")
            return IncidentFetchOutcome.Failed(job.Error ?? job.State);
        if (!job.Verified || string.IsNullOrWhiteSpace(job.DocumentPath))
            return IncidentFetchOutcome.Failed(job.VerificationReason ?? "document_not_verified");

        return IncidentFetchOutcome.Completed(new IncidentFetchDocument(
            "report", job.DocumentPath, "application/pdf", job.DocumentSha256, job.EvidenceDir));
    }

    private async Task<RecordFetcherResponse?> SendAsync(HttpClient client, HttpMethod method, Uri uri, RecordFetcherFetchRequest? body, CancellationToken cancellationToken)
    {
        using var message = new HttpRequestMessage(method, uri);
        if (_hostKey.Value is { } key)
            message.Headers.Add(HostKeyHeader, key);
        if (body is not null)
            message.Content = JsonContent.Create(body);

        using var answer = await client.SendAsync(message, cancellationToken);
        var job = await answer.Content.ReadFromJsonAsync<RecordFetcherJob>(cancellationToken);
        return job is null ? null : new RecordFetcherResponse(answer.StatusCode, job);
    }

    private Uri LoopbackBase()
    {
        if (!Uri.TryCreate(_baseUrl, UriKind.Absolute, out var uri) || !uri.IsLoopback)
            throw new RecordFetcherNotLoopbackException();
        return uri.AbsoluteUri.EndsWith('/') ? uri : new Uri(uri.AbsoluteUri + "/");
    }
}
