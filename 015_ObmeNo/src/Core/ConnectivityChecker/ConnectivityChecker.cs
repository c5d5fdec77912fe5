using System.Diagnostics;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using ObmeNo.Configuration;
using ObmeNo.Core.Utils;

namespace ObmeNo.Core.ConnectivityChecker;

/// <summary>
/// Checks that the agent can reach the services it needs: the name resolves, a TCP connection
/// opens, the TLS certificate is valid where SSL is required, and the test path answers.
/// </summary>
public class ConnectivityChecker : IDisposable
{
    private readonly ILogger _logger;
    private readonly ServiceEndpointsConfiguration _endpoints;
    private readonly HttpClient _httpClient;

    public ConnectivityChecker(ILogger logger, HttpClientConfiguration httpClientConfig, ServiceEndpointsConfiguration endpoints)
    {
        _logger = logger;
        _endpoints = endpoints;
        // Certificate faults are reported by the TLS check, not hidden by the configuration.
        _httpClient = new HttpClient(HttpClientBuilder.CreateHandler(httpClientConfig, logger, allowSkipSslValidation: false));
    }

    public async Task<Dictionary<string, ConnectivityResult>> CheckAllServicesAsync()
    {
        var results = new Dictionary<string, ConnectivityResult>();
        foreach (var endpoint in _endpoints.GetRequiredEndpoints())
        {
            results[endpoint.Name] = await CheckServiceConnectivityAsync(endpoint);
        }

        return results;
    }

    public async Task<ConnectivityResult> CheckServiceConnectivityAsync(ServiceEndpoint endpoint)
    {
        var result = new ConnectivityResult
        {
            ServiceName = endpoint.Name,
            Host = endpoint.Host,
            Port = endpoint.Port,
            Purpose = endpoint.Purpose
        };
        var stopwatch = Stopwatch.StartNew();
        try
        {
            using var timeout = new CancellationTokenSource(endpoint.TimeoutMs);
            using var client = new TcpClient();
            await client.ConnectAsync(endpoint.Host, endpoint.Port, timeout.Token);
            result.IsAccessible = true;

            if (endpoint.RequiresSSL)
            {
                await using var ssl = new SslStream(client.GetStream(), false, (_, _, _, errors) =>
                {
                    result.SSLValid = errors == SslPolicyErrors.None;
                    result.Details["sslPolicyErrors"] = errors.ToString();
                    return true;
                });
                await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions { TargetHost = endpoint.Host }, timeout.Token);
                result.Details["tlsProtocol"] = ssl.SslProtocol.ToString();
            }

            if (!string.IsNullOrEmpty(endpoint.TestPath))
            {
                var scheme = endpoint.RequiresSSL ? Uri.UriSchemeHttps : Uri.UriSchemeHttp;
                using var request = new HttpRequestMessage(HttpMethod.Get, new UriBuilder(scheme, endpoint.Host, endpoint.Port, endpoint.TestPath).Uri);
                foreach (var header in endpoint.Headers)
                {
                    request.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }

                using var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
                result.Details["httpStatusCode"] = (int)response.StatusCode;
                result.IsAccessible = response.StatusCode < HttpStatusCode.InternalServerError;
            }
        }
        catch (Exception ex)
        {
            result.IsAccessible = false;
            result.ErrorMessage = ex is OperationCanceledException ? $"Timed out after {endpoint.TimeoutMs} ms" : ex.Message;
            _logger.Warning("Connectivity check of {ServiceName} ({Host}:{Port}) failed: {Error}",
                endpoint.Name, endpoint.Host, endpoint.Port, result.ErrorMessage);
        }

        result.ResponseTimeMs = stopwatch.ElapsedMilliseconds;
        return result;
    }

    public async Task<DnsTestResult> TestDnsResolutionAsync(string hostname)
    {
        var result = new DnsTestResult { Hostname = hostname };
        var stopwatch = Stopwatch.StartNew();
        try
        {
            var addresses = await Dns.GetHostAddressesAsync(hostname);
            result.IpAddresses = addresses.Select(a => a.ToString()).ToList();
            result.IsResolved = addresses.Length > 0;
        }
        catch (Exception ex)
        {
            result.ErrorMessage = ex.Message;
        }

        result.ResolutionTimeMs = stopwatch.ElapsedMilliseconds;
        return result;
    }

    public void Dispose()
    {
        _httpClient.Dispose();
    }
}
