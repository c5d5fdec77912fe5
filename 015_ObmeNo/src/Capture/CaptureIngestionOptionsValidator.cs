/*
 * Checks capture ingestion settings before delivery starts, and each check returns false with a
 * human-readable reason. ManagedConfigurationOnly rejects any remaining legacy configuration.
 * TryValidate runs its checks in a fixed order, stops at the first failure and sets reason to null
 * only when all of them pass.
 */
using SolleVia.Capture.Pairing;
using ObmeNo.Configuration;

namespace ObmeNo.Capture;

/// <summary>Observation-window guardrails plus limits implied by fixed Connections gRPC envelopes.</summary>
internal static class CaptureIngestionOptionsValidator
{
    /// <summary>
    /// Upper bound shared by the resolve and capture-info timeouts.
    /// </summary>
    private const int MaximumRpcTimeoutSeconds = 300;

    public static bool ManagedConfigurationOnly(CaptureIngestionOptions options, ManagedCaptureOptions managed, out string? reason)
    {
        // Any one of these three legacy signals is enough to reject the configuration.
        if (options.Enabled || options.Captures.Count > 0 || managed.Bindings.Any(binding => !string.IsNullOrWhiteSpace(binding.ConnectorId)))
        {
            reason = "Legacy Capture delivery is no longer supported. Remove CaptureIngestion:Enabled, CaptureIngestion:Captures and ConnectorId; enroll each source using ManagedCapture:Bindings before enabling delivery. Connector tokens cannot be used.";
            return false;
        }
        reason = null;
        return true;
    }

    public static bool TryValidate(CaptureIngestionOptions options, out string? reason)
    {
        try
        {
            // Resolve is called only for its validation; a PairingException supplies the reason,
            // while other exception types propagate to the caller.
            CaptureAdvancedSettings.Resolve(options);
        }
        catch (PairingException exception)
        {
            reason = exception.Message;
            return false;
        }

        // The built URI is discarded here; only whether it could be created matters.
        if (!RadioTransmissionCloudSink.TryCreateTransmissionUri(options.ConnectionsBaseUrl, options.AllowInsecureConnectionsLoopback, out _))
        {
            reason = "ConnectionsBaseUrl must use HTTPS, except for an explicitly allowed loopback HTTP endpoint.";
            return false;
        }
        if (options.ConnectionsTimeoutSeconds <= 0)
        {
            reason = "ConnectionsTimeoutSeconds must be greater than zero.";
            return false;
        }
        if (options.LiveDeliveryDeadlineSeconds <= 0)
        {
            reason = "LiveDeliveryDeadlineSeconds must be greater than zero.";
            return false;
        }
        // Example: a 30-second connection timeout with a 20-second live deadline fails, and equal
        // values pass.
        if (options.ConnectionsTimeoutSeconds > options.LiveDeliveryDeadlineSeconds)
        {
            reason = "ConnectionsTimeoutSeconds cannot exceed LiveDeliveryDeadlineSeconds.";
            return false;
        }
        if (options.LiveDeliveryMaxAttempts <= 0)
        {
            reason = "LiveDeliveryMaxAttempts must be greater than zero.";
            return false;
        }
        if (options.LiveDeliveryResolveTimeoutSeconds <= 0)
        {
            reason = "LiveDeliveryResolveTimeoutSeconds must be greater than zero.";
            return false;
        }
        if (options.LiveDeliveryResolveTimeoutSeconds > MaximumRpcTimeoutSeconds)
        {
            reason = $"LiveDeliveryResolveTimeoutSeconds cannot exceed {MaximumRpcTimeoutSeconds} seconds.";
            return false;
        }
        var infoTimeout = options.CaptureInfoTimeoutSeconds;
        // Accepts 1 to 300 seconds inclusive.
        if (infoTimeout <= 0 || infoTimeout > MaximumRpcTimeoutSeconds)
        {
            reason = $"CaptureInfoTimeoutSeconds must be between 1 and {MaximumRpcTimeoutSeconds} seconds.";
            return false;
        }
        if (options.BackoffBaseSeconds <= 0)
        {
            reason = "BackoffBaseSeconds must be greater than zero.";
            return false;
        }
        // Equal base and maximum are allowed, which gives a fixed backoff.
        if (options.BackoffMaxSeconds < options.BackoffBaseSeconds)
        {
            reason = "BackoffMaxSeconds cannot be less than BackoffBaseSeconds.";
            return false;
        }
        // A null capture list is treated as empty.
        var captures = options.Captures ?? [];
        // Identities are compared ordinally, so strings that differ only in case count as
        // distinct.
        var identities = new HashSet<string>(StringComparer.Ordinal);
        foreach (var capture in captures)
        {
            // Blank endpoints skip the identity checks but are still subject to the enrollment
            // check below.
            if (string.IsNullOrWhiteSpace(capture.Endpoint))
                continue;

            if (!CaptureEndpointIdentity.TryCreate(capture.Endpoint, out _, out var identity))
            {
                reason = "Capture endpoints must be absolute HTTP or HTTPS URIs without credentials, query, or fragment.";
                return false;
            }

            if (!identities.Add(identity!))
            {
                reason = "Capture endpoint identities must be unique.";
                return false;
            }
        }
        // Every capture, including one with a blank endpoint, needs a non-empty managed connection
        // id and a tenant id above zero; a missing tenant fails.
        if (captures.Any(capture => capture.ManagedConnectionId is not { } id || id == Guid.Empty || capture.TenantId is not > 0))
        {
            reason = "Each capture endpoint requires an enrolled managed connection and tenant.";
            return false;
        }
        reason = null;
        return true;
    }
}
