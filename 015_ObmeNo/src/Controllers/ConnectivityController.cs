/*
 * Exposes HTTP endpoints under the "connectivity" route for probing outbound reachability and for
 * reporting this worker's data center and default service endpoints. Each probing action builds a
 * new ConnectivityChecker from the injected logger, the HTTP client settings and an endpoint set
 * assembled from the startup arguments plus the connections origin. It awaits a single check and
 * lets `using` dispose the checker when the action returns. Any exception is logged and turned
 * into a 500 response carrying a short error label and the exception message, so callers get a
 * body rather than an unhandled failure.
 */
using ObmeNo.Configuration;
using ObmeNo.Core.AgentUpdater;
using ObmeNo.Core.ConnectivityChecker;
using ObmeNo.Models.AppConnect;
using Microsoft.AspNetCore.Mvc;

namespace ObmeNo.Controllers;

/// <summary>
/// Provides API endpoints for testing connectivity to various services
/// </summary>
[ApiController]
[Route("connectivity")]
public class ConnectivityController : ControllerBase
{
    private readonly Serilog.ILogger _logger;
    private readonly HttpClientConfiguration _httpClientConfig;
    private readonly StartupArgs _startupArgs;
    /// <summary>
    /// Supplies only the Origin value that Endpoints() passes alongside the startup host, realtime
    /// host and data center.
    /// </summary>
    private readonly ConnectionsEndpoint _connections;

    public ConnectivityController(
        Serilog.ILogger logger,
        HttpClientConfiguration httpClientConfig,
        StartupArgs startupArgs,
        ConnectionsEndpoint connections)
    {
        _logger = logger;
        _httpClientConfig = httpClientConfig;
        _startupArgs = startupArgs;
        _connections = connections;
    }

    /// <summary>
    /// Get default endpoint configuration derived from startup args
    /// </summary>
    private ServiceEndpointsConfiguration Endpoints() =>
        new(_startupArgs.Host, _startupArgs.RealtimeHost, _startupArgs.DataCenter, _connections.Origin);

    /// <summary>
    /// Gets the current data center
    /// </summary>
    [HttpGet("data-center")]
    public ActionResult<string> GetDataCenter() =>
        Ok(_startupArgs.DataCenter);

    /// <summary>
    /// Test connectivity to all configured services
    /// </summary>
    [HttpGet("test-all")]
    public async Task<ActionResult<Dictionary<string, ConnectivityResult>>> TestAllServices()
    {
        try
        {
            // The checker lives only for this request and is disposed at the end of the try block,
            // so no checker state carries over between calls.
            using var checker = new ConnectivityChecker(_logger, _httpClientConfig, Endpoints());
            var results = await checker.CheckAllServicesAsync();
            return Ok(results);
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Error testing connectivity to all services");
            // The client receives the raw exception message in Details, while the full exception
            // goes only to the log.
            return StatusCode(500, new { Error = "Failed to test connectivity", Details = ex.Message });
        }
    }

    /// <summary>
    /// Test connectivity to a specific service endpoint
    /// </summary>
    [HttpPost("test-service")]
    public async Task<ActionResult<ConnectivityResult>> TestService([FromBody] ServiceEndpoint endpoint)
    {
        try
        {
            using var checker = new ConnectivityChecker(_logger, _httpClientConfig, Endpoints());
            // The endpoint comes from the JSON request body and is checked against the same
            // default endpoint set used by test-all.
            var result = await checker.CheckServiceConnectivityAsync(endpoint);
            return Ok(result);
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Error testing connectivity to {ServiceName}", endpoint.Name);
            return StatusCode(500, new { Error = "Failed to test service connectivity", Details = ex.Message });
        }
    }

    /// <summary>
    /// Test DNS resolution for a specific hostname
    /// </summary>
    [HttpGet("test-dns/{hostname}")]
    public async Task<ActionResult<DnsTestResult>> TestDns(string hostname)
    {
        try
        {
            using var checker = new ConnectivityChecker(_logger, _httpClientConfig, Endpoints());
            // The hostname is taken as-is from the route segment and passed straight to the DNS
            // check.
            var result = await checker.TestDnsResolutionAsync(hostname);
            return Ok(result);
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Error testing DNS resolution for {Hostname}", hostname);
            return StatusCode(500, new { Error = "Failed to test DNS resolution", Details = ex.Message });
        }
    }

    /// <summary>
    /// Get default endpoint configuration
    /// </summary>
    [HttpGet("default-endpoints")]
    public ActionResult<ServiceEndpointsConfiguration> GetDefaultEndpoints()
    {
        try
        {
            // No probing happens here; the defaults come from Endpoints() and are returned
            // directly.
            var endpoints = Endpoints();
            return Ok(endpoints);
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Error getting default endpoints configuration");
            return StatusCode(500, new { Error = "Failed to get default endpoints", Details = ex.Message });
        }
    }
}
