using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Serilog;

namespace ObmeNo.Core.Connections;

/// <summary>A call of the agent's own local API that the ConnectionsHub asks a connector to make.</summary>
public sealed record LocalApiRequest
{
    public string Method { get; init; } = "GET";

    /// <summary>The path under the agent, for example "/api/cad/narrative".</summary>
    public string Path { get; init; } = string.Empty;

    public JsonElement? Body { get; init; }
}

/// <summary>The local API's answer, handed back to the hub.</summary>
public sealed record LocalApiResponse(int StatusCode, string? Body);

/// <summary>A record read the ConnectionsHub asks for (FetchLocalRecord).</summary>
public sealed record LocalRecordRequest
{
    public string Kind { get; init; } = string.Empty;
}

/// <summary>
/// The per-process key that marks a local-API call as made by this agent's own hub client on
/// behalf of a connector. The key never leaves the process, so a direct caller cannot present it.
/// </summary>
public sealed class LocalApiCallerKey
{
    internal const string KeyHeader = "X-GW-Hub-Key";
    internal const string ConnectorHeader = "X-GW-Hub-Connector";

    private readonly byte[] _key = RandomNumberGenerator.GetBytes(32);

    internal string Value => Convert.ToBase64String(_key);

    /// <summary>True when the request carries this process's key; the connector is the one the hub named.</summary>
    public bool TryGetHubConnector(HttpRequest request, out int connectorId)
    {
        connectorId = 0;
        if (!request.Headers.TryGetValue(KeyHeader, out var presented) || presented.Count != 1)
            return false;

        if (!CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(presented[0] ?? string.Empty), Encoding.ASCII.GetBytes(Value)))
            return false;

        return int.TryParse(request.Headers[ConnectorHeader], System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture, out connectorId);
    }
}

/// <summary>
/// Makes a hub-requested call of the agent's local API over loopback, with the caller key and the
/// connector the hub connection belongs to.
/// </summary>
public sealed class LocalApiInvoker
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IServer _server;
    private readonly LocalApiCallerKey _key;
    private readonly TimeSpan _timeout;
    private readonly ILogger _logger;

    public LocalApiInvoker(IHttpClientFactory httpClientFactory, IServer server, LocalApiCallerKey key,
        ObmeNo.Configuration.ConnectionsHubConfiguration config, ILogger logger)
    {
        _httpClientFactory = httpClientFactory;
        _server = server;
        _key = key;
        _timeout = TimeSpan.FromSeconds(Math.Max(1, config.LocalApiTimeoutSeconds));
        _logger = logger;
    }

    public async Task<LocalApiResponse> InvokeAsync(int connectorId, LocalApiRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (!request.Path.StartsWith('/') || request.Path.StartsWith("//", StringComparison.Ordinal))
            return new LocalApiResponse(StatusCodes.Status400BadRequest, null);

        var baseAddress = LocalAddress();
        if (baseAddress is null)
        {
            _logger.Warning("Local API call for connector {ConnectorId} refused: the agent has no local address", connectorId);
            return new LocalApiResponse(StatusCodes.Status503ServiceUnavailable, null);
        }

        using var message = new HttpRequestMessage(new HttpMethod(request.Method), new Uri(baseAddress, request.Path));
        message.Headers.Add(LocalApiCallerKey.KeyHeader, _key.Value);
        message.Headers.Add(LocalApiCallerKey.ConnectorHeader, connectorId.ToString(System.Globalization.CultureInfo.InvariantCulture));
        if (request.Body is { ValueKind: not JsonValueKind.Undefined and not JsonValueKind.Null } body)
            message.Content = new StringContent(body.GetRawText(), Encoding.UTF8, "application/json");

        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeout.CancelAfter(_timeout);
        try
        {
            using var response = await _httpClientFactory.CreateClient("LocalApi").SendAsync(message, timeout.Token);
            var text = await response.Content.ReadAsStringAsync(timeout.Token);
            _logger.Information("Local API {Method} for connector {ConnectorId}: {StatusCode}",
                request.Method, connectorId, (int)response.StatusCode);
            return new LocalApiResponse((int)response.StatusCode, text);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            _logger.Warning("Local API {Method} for connector {ConnectorId} timed out", request.Method, connectorId);
            return new LocalApiResponse(StatusCodes.Status504GatewayTimeout, null);
        }
    }

    private Uri? LocalAddress()
    {
        var address = _server.Features.Get<IServerAddressesFeature>()?.Addresses.FirstOrDefault();
        if (address is null)
            return null;

        // A wildcard listen address is reached over loopback.
        var uri = new UriBuilder(address.Replace("://+", "://127.0.0.1").Replace("://*", "://127.0.0.1")
            .Replace("://0.0.0.0", "://127.0.0.1").Replace("://[::]", "://127.0.0.1"));
        return uri.Uri;
    }
}
