/*
 * Builds the FlightVector connector settings from a connector's attribute variables, filling in
 * defaults and normalizing each value on the way. FromConfiguration reads every key through
 * GetString or GetInt and normalizes the endpoint address before ResolveTlsCertificateMode sees
 * it. It throws when managed TLS has no endpoint address. A missing spool directory is derived
 * from the agent data path, or the current directory, plus a sanitized connector name. Interval
 * settings become TimeSpans of at least one minute or one hour.
 */
using ObmeNo.Configuration;
using ObmeNo.Models.AppConnect;
using ObmeNo.Models.Data;
using System;
using System.IO;
using System.Linq;

namespace ObmeNo.Connectors.CAD.FlightVector;

public sealed record FlightVectorConnectorOptions(
    int ConnectorId,
    int ListenerPort,
    string ListenerPath,
    FlightVectorTlsCertificateMode TlsCertificateMode,
    string? TlsEndpointAddress,
    string? TlsCertificateThumbprint,
    string? WebhookUsername,
    string? WebhookPassword,
    string SpoolDirectory,
    TimeSpan RetryInterval,
    TimeSpan SpoolRetention,
    TimeSpan SpoolCleanupInterval)
{
    /// <summary>
    /// Both values must be non-blank, so a username without a password counts as no credentials at
    /// all.
    /// </summary>
    public bool HasWebhookCredentials =>
        !string.IsNullOrWhiteSpace(WebhookUsername) && !string.IsNullOrWhiteSpace(WebhookPassword);

    /// <summary>
    /// Null when no endpoint address is configured, so there is no URL to build in that case.
    /// </summary>
    public string? EndpointUrl =>
        string.IsNullOrWhiteSpace(TlsEndpointAddress)
            ? null
            : FlightVectorCertificateHelpers.BuildEndpointUrl(TlsEndpointAddress, ListenerPort, ListenerPath);

    public static FlightVectorConnectorOptions FromConfiguration(ConnectorDto connector, DataAgentConfiguration dataAgentConfiguration)
    {
        var listenerPort = GetInt(connector, "listener_port", FlightVectorConnectorDefaults.ListenerPort);
        // NormalizePath strips surrounding slashes, so " /api/fv/ " becomes "api/fv", and a value
        // made only of slashes falls back to "flightvector".
        var listenerPath = NormalizePath(GetString(connector, "listener_path", "flightvector") ?? "flightvector");
        var retryIntervalMinutes = GetInt(connector, "retry_interval_minutes", FlightVectorConnectorDefaults.RetryIntervalMinutes);
        var spoolRetentionHours = GetInt(connector, "spool_retention_hours", FlightVectorConnectorDefaults.SpoolRetentionHours);
        var spoolCleanupIntervalMinutes = GetInt(connector, "spool_cleanup_interval_minutes", FlightVectorConnectorDefaults.SpoolCleanupIntervalMinutes);
        var spoolDirectory = GetString(connector, "spool_directory");
        var tlsCertificateThumbprint = GetString(connector, "tls_certificate_thumbprint");
        var tlsEndpointAddress = GetString(connector, "tls_endpoint_address");
        // GetString already returns null for blank values, so only a real address reaches the
        // helper.
        if (!string.IsNullOrWhiteSpace(tlsEndpointAddress))
        {
            tlsEndpointAddress = FlightVectorCertificateHelpers.NormalizeEndpointAddress(tlsEndpointAddress);
        }

        // Must run after the address is normalized, because mode resolution and the managed check
        // below depend on whether an address is present.
        var tlsCertificateMode = ResolveTlsCertificateMode(connector, tlsCertificateThumbprint, tlsEndpointAddress);
        if (tlsCertificateMode == FlightVectorTlsCertificateMode.Managed &&
            string.IsNullOrWhiteSpace(tlsEndpointAddress))
        {
            throw new InvalidOperationException(
                "FlightVector managed HTTPS requires tls_endpoint_address. Enter the DataAgent DNS hostname or static IP address that the FlightVector server will call.");
        }

        if (string.IsNullOrWhiteSpace(spoolDirectory))
        {
            var baseDirectory = string.IsNullOrWhiteSpace(dataAgentConfiguration.DataPath)
                ? Environment.CurrentDirectory
                : dataAgentConfiguration.DataPath;
            spoolDirectory = Path.Combine(
                baseDirectory,
                "flightvector",
                SanitizePathPart(connector.Name)
            );
        }

        // GetInt already replaces zero or negative values with the defaults, and Math.Max
        // additionally holds each interval at one unit or more whatever the default is.
        return new FlightVectorConnectorOptions(
            connector.Id,
            listenerPort,
            listenerPath,
            tlsCertificateMode,
            tlsEndpointAddress,
            tlsCertificateThumbprint,
            GetString(connector, "webhook_username"),
            GetString(connector, "webhook_password"),
            spoolDirectory,
            TimeSpan.FromMinutes(Math.Max(1, retryIntervalMinutes)),
            TimeSpan.FromHours(Math.Max(1, spoolRetentionHours)),
            TimeSpan.FromMinutes(Math.Max(1, spoolCleanupIntervalMinutes))
        );
    }

    private static FlightVectorTlsCertificateMode ResolveTlsCertificateMode(
        ConnectorDto connector,
        string? tlsCertificateThumbprint,
        string? tlsEndpointAddress)
    {
        var modeVariable = connector.Variables.FirstOrDefault(v => v.AttributeKey == "tls_certificate_mode");
        // A thumbprint with no endpoint address forces Manual while the mode variable has never
        // been modified (LastModifiedAt is null), so a stored but untouched mode value cannot
        // switch such a connector to Managed.
        if (!string.IsNullOrWhiteSpace(tlsCertificateThumbprint) &&
            string.IsNullOrWhiteSpace(tlsEndpointAddress) &&
            modeVariable?.LastModifiedAt == null)
        {
            return FlightVectorTlsCertificateMode.Manual;
        }

        var mode = modeVariable?.Value?.Trim();
        // With no explicit mode, a thumbprint implies Manual and its absence implies Managed.
        if (string.IsNullOrWhiteSpace(mode))
        {
            return string.IsNullOrWhiteSpace(tlsCertificateThumbprint)
                ? FlightVectorTlsCertificateMode.Managed
                : FlightVectorTlsCertificateMode.Manual;
        }

        // Parsing ignores case, so "MANAGED" and "manual" both match; any other text throws below.
        if (Enum.TryParse<FlightVectorTlsCertificateMode>(mode, ignoreCase: true, out var parsed))
        {
            return parsed;
        }

        throw new InvalidOperationException(
            $"FlightVector tls_certificate_mode must be 'managed' or 'manual', not '{mode}'."
        );
    }

    private static string NormalizePath(string path)
    {
        var trimmed = path.Trim().Trim('/');
        return string.IsNullOrWhiteSpace(trimmed) ? "flightvector" : trimmed;
    }

    /// <summary>
    /// Each character invalid in a file name becomes '_', so "North/South" yields "North_South"; a
    /// name that ends up blank after trimming becomes "connector".
    /// </summary>
    private static string SanitizePathPart(string value)
    {
        var invalidChars = Path.GetInvalidFileNameChars();
        var sanitized = new string(value
            .Select(c => invalidChars.Contains(c) ? '_' : c)
            .ToArray())
            .Trim();
        return string.IsNullOrWhiteSpace(sanitized) ? "connector" : sanitized;
    }

    private static string? GetString(ConnectorDto connector, string key, string? fallback = null)
    {
        var value = connector.Variables.FirstOrDefault(v => v.AttributeKey == key)?.Value;
        // Values are trimmed, and blank or missing values return the fallback.
        return string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
    }

    private static int GetInt(ConnectorDto connector, string key, int fallback)
    {
        var value = connector.Variables.FirstOrDefault(v => v.AttributeKey == key)?.Value;
        // Unparseable, zero and negative values all return the fallback, so "0" or "abc" gives the
        // default while "15" gives 15.
        return int.TryParse(value, out var parsed) && parsed > 0 ? parsed : fallback;
    }
}
