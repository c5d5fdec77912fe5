using System.Text.Json.Serialization;
using ObmeNo.Capture;
using SolleVia.Capture.Pairing;

namespace ObmeNo.Configuration;

/// <summary>
/// Host settings for Capture delivery, bound from the "CaptureIngestion" section. The int
/// properties are the ones CaptureAdvancedSettings.Fields names; managed bindings override them
/// per connection. Enabled and Captures are the legacy, unmanaged settings and must stay empty.
/// </summary>
public sealed class CaptureIngestionOptions
{
    public bool Enabled { get; set; }
    public List<CaptureEndpointOptions> Captures { get; set; } = [];
    public string SpoolDirectory { get; set; } = Path.Combine(AppContext.BaseDirectory, "capture-spool");
    public int SpoolOrphanMaxAgeMinutes { get; set; } = 60;
    public string ConnectionsBaseUrl { get; set; } = "";
    public bool AllowInsecureConnectionsLoopback { get; set; }
    public int ConnectionsTimeoutSeconds { get; set; } = 30;
    public int LiveDeliveryDeadlineSeconds { get; set; } = 300;
    public int LiveDeliveryMaxAttempts { get; set; } = 3;
    public int LiveDeliveryResolveTimeoutSeconds { get; set; } = 10;
    public bool EnableLiveLoop { get; set; }
    public int LiveChannelCapacity { get; set; } = 256;
    public long MaxRecordingBytes { get; set; } = 256L * 1024 * 1024;

    public int PollIntervalSeconds { get; set; } = 5;
    public int PendingReconciliationSeconds { get; set; } = 300;
    public int MaxConcurrentFetches { get; set; } = 4;
    public int PendingQueueCapacity { get; set; } = 1024;
    public int CaptureInfoTimeoutSeconds { get; set; } = 10;
    public int BackoffBaseSeconds { get; set; } = 2;
    public int BackoffMaxSeconds { get; set; } = 300;
    public int DiagnosticsIntervalSeconds { get; set; } = 60;
    public int DiagnosticsTimeoutSeconds { get; set; } = 10;
    public int ConfigurationRefreshSeconds { get; set; } = 30;
    public int ConfigurationTimeoutSeconds { get; set; } = 10;
    public int KeepAliveIntervalSeconds { get; set; } = 60;
    public int KeepAliveTimeoutSeconds { get; set; } = 20;
    public int HealthTimeoutSeconds { get; set; } = 10;
    public int HealthRetrySeconds { get; set; } = 30;
    public int ArchiveParallelBundles { get; set; } = 2;
    public int ArchiveWorkPerSweep { get; set; } = 50;
    public int ArchiveRangeBytes { get; set; } = 512 * 1024;
    public int ArchiveListPageSize { get; set; } = 100;
    public int ArchiveBackoffBaseSeconds { get; set; } = 5;
    public int ArchiveBackoffMaxSeconds { get; set; } = 600;
    public int ArchiveSweepIntervalSeconds { get; set; } = 60;
    public int ArchiveDiskCacheMegabytes { get; set; } = 1024;
    public int ArchiveRpcTimeoutSeconds { get; set; } = 30;
    public int ArchiveTrustRefreshSeconds { get; set; } = 3600;

    /// <summary>Set per lease: stops admitting new work while the binding drains.</summary>
    [JsonIgnore] public CancellationToken AdmissionCancellation { get; set; }
    /// <summary>Set per lease: wakes the archive reconciler when a radio recording is seen.</summary>
    [JsonIgnore] public Action? ArchiveWakeup { get; set; }
}

/// <summary>
/// One local Capture service endpoint. Managed bindings fill the tenant, connection and expected
/// instance when their lease starts.
/// </summary>
public sealed class CaptureEndpointOptions
{
    public string Endpoint { get; set; } = "";
    public bool SkipTlsValidation { get; set; }
    public bool AllowInsecureLoopback { get; set; }
    public string? ClientCertThumbprint { get; set; }
    public string? ClientCertPfxPath { get; set; }
    public string? ClientCertPfxPassword { get; set; }
    public PairingDocument[]? ApprovedPairing { get; set; }
    public long? TenantId { get; set; }
    public Guid? ManagedConnectionId { get; set; }
    public Guid? ExpectedCaptureInstanceId { get; set; }
    [JsonIgnore] public CaptureTranscriptionRouting? TranscriptionRouting { get; set; }
}
