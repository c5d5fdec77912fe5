/*
 * Core connector contracts: assist mode names, the configuration interface every connector
 * exposes, start and stop lifecycle and start-outcome interfaces, and snake_case codes for start
 * failures.
 */
using ObmeNo.Models.AppConnect;

namespace ObmeNo.Connectors;

public static class AssistModes
{
    public const string Sipy = "SIPY_AUDIO";
    public const string Pelvirel = "PELVIREL_AUDIO";
    public const string Location = "LOCATION";
    public const string Diagnostic = "DIAGNOSTIC";
}

public interface IConnector
{
    ConnectorDto Configuration { get; }

    void UpdateConfiguration(ConnectorDto configuration);
}

internal interface ILiveMediaActivitySource
{
    string MediaFamily { get; }

    LiveMediaActivity GetLiveMediaActivity();
}

internal interface IReportsStartOutcome
{
    /// <summary>
    /// Gives the outcome of the most recent start attempt as a property, not as a return value from
    /// Start.
    /// </summary>
    StartOutcome LatestStartOutcome { get; }
}

/// <summary>
/// Adds Start and Stop to IConnector, and instances must be disposed asynchronously.
/// </summary>
public interface IServiceConnector : IConnector, IAsyncDisposable
{
    Task Start();

    Task Stop();
}

/// <summary>
/// Reason codes are lowercase snake_case strings that compare as exact values, so editing one
/// changes every string built from it.
/// </summary>
internal static class StartFailureReasons
{
    public const string ConfigurationMissing = "configuration_missing";
    public const string InvalidConfiguration = "invalid_configuration";
    public const string TlsCertificateUnavailable = "tls_certificate_unavailable";
    public const string CaptureUnavailable = "capture_unavailable";
    public const string StartCanceled = "start_canceled";
    public const string StartFailed = "start_failed";
    public const string StartRetriesExhausted = "start_retries_exhausted";
    public const string UnknownConnectorType = "unknown_connector_type";
    public const string InstantiationFailed = "instantiation_failed";
    public const string ConnectorTypeMismatch = "connector_type_mismatch";
    public const string WorkerLoginFailed = "worker_login_failed";
    public const string WorkerConfigurationError = "worker_configuration_error";
    public const string WorkerFault = "worker_fault";
    public const string StopFailed = "stop_failed";
}
