using System;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using ObmeNo.Configuration;
using Serilog;

namespace ObmeNo.Core.Utils;

/// <summary>
/// Factory for creating HttpClient and HttpMessageHandler with platform-safe TLS configuration.
/// Uses SocketsHttpHandler for cross-platform compatibility (Windows, Linux, macOS).
/// </summary>
public static class HttpClientBuilder
{
    /// <summary>
    /// Creates a configured SocketsHttpHandler with secure TLS defaults.
    /// Uses modern TLS 1.2/1.3 protocols and platform-safe certificate validation.
    /// </summary>
    /// <param name="config">HTTP client configuration.</param>
    /// <param name="logger">Optional logger for TLS configuration diagnostics.</param>
    /// <param name="allowSkipSslValidation">Whether the configured SSL validation skip may be honoured.</param>
    /// <returns>SocketsHttpHandler configured with security settings.</returns>
    public static SocketsHttpHandler CreateHandler(HttpClientConfiguration config, ILogger? logger = null, bool allowSkipSslValidation = true)
    {
        var sslProtocols = config.GetSslProtocols();
        // The caller's flag can veto the configured skip; both must be true for validation to be
        // disabled.
        var skipValidation = config.SkipSslValidation & allowSkipSslValidation;

        logger?.Debug(
            "Creating HttpClient handler with TLS protocols: {Protocols}, SSL validation: {SkipValidation}",
            sslProtocols,
            skipValidation ? "SKIPPED" : "ENABLED");

        var handler = new SocketsHttpHandler
        {
            SslOptions = new System.Net.Security.SslClientAuthenticationOptions
            {
                // Use configured TLS versions (default: TLS 1.2 and 1.3)
                EnabledSslProtocols = sslProtocols
            },

            // Connection pooling settings
            ConnectTimeout = TimeSpan.FromMilliseconds(config.ConnectTimeoutMs),
            PooledConnectionLifetime = TimeSpan.FromMinutes(config.PooledConnectionLifetimeMinutes),
            PooledConnectionIdleTimeout = TimeSpan.FromMinutes(config.PooledConnectionIdleTimeoutMinutes),
            MaxConnectionsPerServer = config.MaxConnectionsPerServer,

            // Enable HTTP/2 for better performance (falls back to HTTP/1.1 if not supported)
            EnableMultipleHttp2Connections = config.EnableHttp2
        };

        // Configure certificate validation if requested
        if (skipValidation)
        {
            // Log warning about insecure setting
            logger?.Warning("SSL certificate validation is DISABLED - this is insecure for production!");

            // Accepts any server certificate, including expired, self-signed or mismatched ones.
            handler.SslOptions.RemoteCertificateValidationCallback =
                (_, _, _, _) => true;
        }
        else if (config.SkipSslValidation)
        {
            // Reached only when the configuration asks to skip but the caller passed
            // allowSkipSslValidation false.
            logger?.Warning("SSL certificate validation override was ignored for this client");
        }

        return handler;
    }

    /// <summary>
    /// Creates a fully configured HttpClient with timeout and TLS settings.
    /// </summary>
    /// <param name="config">HTTP client configuration.</param>
    /// <param name="logger">Optional logger for TLS configuration diagnostics.</param>
    /// <returns>Configured HttpClient instance.</returns>
    public static HttpClient CreateClient(HttpClientConfiguration config, ILogger? logger = null)
    {
        // Passing true means the configured skip is always honoured for clients built here.
        var handler = CreateHandler(config, logger, true);

        // The client owns the handler; disposing the client also disposes the handler.
        var client = new HttpClient(handler)
        {
            Timeout = TimeSpan.FromMilliseconds(config.RequestTimeoutMs)
        };

        return client;
    }

    /// <summary>
    /// Creates a legacy HttpClientHandler for environments where SocketsHttpHandler is not compatible.
    /// </summary>
    /// <param name="config">HTTP client configuration.</param>
    /// <param name="logger">Optional logger for TLS configuration diagnostics.</param>
    /// <returns>HttpClientHandler configured with security settings.</returns>
    public static HttpClientHandler CreateLegacyHandler(HttpClientConfiguration config, ILogger? logger = null)
    {
        var sslProtocols = config.GetSslProtocols();

        logger?.Debug(
            "Creating legacy HttpClientHandler with TLS protocols: {Protocols}, SSL validation: {SkipValidation}",
            sslProtocols,
            config.SkipSslValidation ? "SKIPPED" : "ENABLED");

        var handler = new HttpClientHandler
        {
            SslProtocols = sslProtocols,
            MaxConnectionsPerServer = config.MaxConnectionsPerServer
        };

        if (config.SkipSslValidation)
        {
            logger?.Warning("SSL certificate validation is DISABLED - this is insecure for production!");
            handler.ServerCertificateCustomValidationCallback =
                (_, _, _, _) => true;
        }

        return handler;
    }
}
