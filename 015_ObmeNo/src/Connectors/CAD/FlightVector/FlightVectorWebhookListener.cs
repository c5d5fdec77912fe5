/*
 * Runs a Kestrel HTTPS endpoint that receives webhook POSTs. It checks Basic credentials against
 * the options, parses the body, and stores closed requests in the spool's pending folder. Bodies
 * that fail to parse are kept in the rejected folder and answered with 400, while parsed requests
 * that are not closed are acknowledged with 200 and dropped. CleanupAsync stops and disposes the
 * app and resets state, so StartAsync can be called again afterwards. DisposeAsync also disposes
 * the certificate provider, which a failed start leaves intact.
 */
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Primitives;

namespace ObmeNo.Connectors.CAD.FlightVector;

public sealed class FlightVectorWebhookListener : IAsyncDisposable
{
    /// <summary>
    /// 10 * 1024 * 1024 = 10,485,760 bytes; Kestrel refuses request bodies larger than this.
    /// </summary>
    private const long MaxRequestBodySize = 10 * 1024 * 1024;

    private readonly FlightVectorConnectorOptions _options;
    private readonly FlightVectorSpoolStore _spoolStore;
    private readonly FlightVectorServerCertificateProvider _certificateProvider;
    private readonly Serilog.ILogger _logger;
    private WebApplication? _app;
    /// <summary>
    /// Linked to the caller's token, so either the caller or CleanupAsync can cancel startup.
    /// </summary>
    private CancellationTokenSource? _cts;

    public FlightVectorWebhookListener(
        FlightVectorConnectorOptions options,
        FlightVectorSpoolStore spoolStore,
        FlightVectorServerCertificateProvider certificateProvider,
        Serilog.ILogger logger)
    {
        _options = options;
        _spoolStore = spoolStore;
        _certificateProvider = certificateProvider;
        _logger = logger;
    }

    /// <summary>
    /// True from Build onward, including while StartAsync is still starting, until CleanupAsync
    /// clears it.
    /// </summary>
    public bool IsRunning => _app is not null;

    public async Task StartAsync(CancellationToken cancellationToken = default)
    {
        if (_app is not null)
        {
            throw new InvalidOperationException("FlightVector listener is already running.");
        }

        _cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

        try
        {
            var builder = WebApplication.CreateSlimBuilder();
            builder.WebHost.ConfigureKestrel(kestrelOptions =>
            {
                kestrelOptions.Limits.MaxRequestBodySize = MaxRequestBodySize;
                // Binds every interface on the configured port, with HTTPS only.
                kestrelOptions.ListenAnyIP(_options.ListenerPort, listenOptions =>
                {
                    listenOptions.UseHttps(httpsOptions =>
                    {
                        // The selector is asked during each TLS handshake, so a certificate
                        // replaced in the provider is served to new connections without a restart.
                        httpsOptions.ServerCertificateSelector = (_, _) => _certificateProvider.GetCurrentCertificate();
                    });
                });
            });

            // Removes ASP.NET Core's own log providers; this class reports through the Serilog
            // logger instead.
            builder.Logging.ClearProviders();

            _app = builder.Build();
            // A slash is prepended to ListenerPath, and the health check sits at the same path
            // plus /health.
            _app.MapPost("/" + _options.ListenerPath, (Delegate)HandlePostAsync);
            _app.MapGet("/" + _options.ListenerPath + "/health", () => Results.Ok("FlightVector listener running"));

            await _app.StartAsync(_cts.Token);
            _logger.Information("FlightVector HTTPS listener started on https://0.0.0.0:{Port}/{Path}. Restrict reachability to the FlightVector sender with host firewall rules.", _options.ListenerPort, _options.ListenerPath);
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Failed to start FlightVector HTTPS listener; reasonCode=listener_start_failed, port={Port}", _options.ListenerPort);

            try
            {
                // The certificate provider stays undisposed, so a later StartAsync can still use
                // it; the original exception is rethrown below.
                await CleanupAsync(disposeCertificateProvider: false);
            }
            catch (Exception disposeEx)
            {
                _logger.Error(disposeEx, "Failed to clean up FlightVector listener after startup failure");
            }

            throw;
        }
    }

    /// <summary>
    /// Responses in check order: 401 for bad credentials, 400 for an empty or unparseable body, 200
    /// for parsed non-closed updates, and 202 once a closed request is spooled.
    /// </summary>
    internal async Task<IResult> HandlePostAsync(HttpContext context)
    {
        if (!FlightVectorBasicAuth.IsAuthorized(
                context.Request.Headers.Authorization.ToString(),
                _options.WebhookUsername,
                _options.WebhookPassword))
        {
            context.Response.Headers.WWWAuthenticate = "Basic";

            _logger.Warning("Rejected FlightVector webhook request from {RemoteIp}: invalid Basic Auth",
                context.Connection.RemoteIpAddress);

            return Results.Unauthorized();
        }

        string body;
        using (var reader = new StreamReader(context.Request.Body, Encoding.UTF8))
        {
            // Reading is cancelled if the client aborts the request.
            body = await reader.ReadToEndAsync(context.RequestAborted);
        }

        if (string.IsNullOrWhiteSpace(body))
        {
            _logger.Warning("Rejected FlightVector webhook request from {RemoteIp}: empty body",
                context.Connection.RemoteIpAddress);
            return Results.BadRequest("Request body is required.");
        }

        var parseResult = FlightVectorRequestParser.Parse(body);
        if (!parseResult.Success)
        {
            _logger.Warning("Rejected FlightVector webhook payload: {Error}", parseResult.Error);
            // Persisting is best effort: a failure is logged, and the client still gets the 400
            // with the parse error.
            try
            {
                await _spoolStore.PersistRejectedAsync(body, parseResult.Error!, context.RequestAborted);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Failed to persist rejected FlightVector payload for manual recovery");
            }
            return Results.BadRequest(parseResult.Error);
        }

        if (parseResult.Warnings.Count > 0)
        {
            _logger.Warning("Parsed FlightVector request with {WarningCount} degraded field(s): {Warnings}", parseResult.Warnings.Count, string.Join("; ", parseResult.Warnings));
        }

        // Only closed requests that carry an incident are spooled; all others still get 200.
        if (!parseResult.IsClosed || parseResult.Incident is null)
        {
            _logger.Verbose("Ignored non-closed FlightVector request update");
            return Results.Ok();
        }

        // The whole raw body, not the parsed incident, is spooled; the sysId only shapes the file
        // name.
        await _spoolStore.EnqueueAsync(parseResult.Incident.SysId, body, context.RequestAborted);

        _logger.Verbose("Spooled closed FlightVector request {SysId} for upload retry processing",
            parseResult.Incident.SysId);

        return Results.Accepted();
    }

    public async ValueTask DisposeAsync()
    {
        await CleanupAsync(disposeCertificateProvider: true);
    }

    private async ValueTask CleanupAsync(bool disposeCertificateProvider)
    {
        try
        {
            if (_cts is not null)
            {
                await _cts.CancelAsync();
            }

            if (_app is not null)
            {
                try
                {
                    // An OperationCanceledException during stop is ignored, so disposal of the app
                    // still runs.
                    await _app.StopAsync();
                }
                catch (OperationCanceledException)
                {
                }

                await _app.DisposeAsync();
                // Clearing _app makes IsRunning false and lets StartAsync run again.
                _app = null;
                _logger.Information("FlightVector HTTPS listener stopped");
            }
        }
        finally
        {
            // Runs even if stopping throws, so the token source is released on every path.
            _cts?.Dispose();
            _cts = null;
            if (disposeCertificateProvider)
            {
                _certificateProvider.Dispose();
            }
        }
    }
}
