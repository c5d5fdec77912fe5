/*
 * Declares shared enums for connector health, generation state, stop reasons, log levels and
 * location delivery outcomes, plus a call-record operation interface; these are contract shapes
 * only, with no behavior.
 */
namespace SolleVia.DataAgent.ConnectorContracts;

/// <summary>
/// Unknown has value 0, so a default-initialized status reads Unknown.
/// </summary>
public enum ConnectorHealthStatus
{
    Unknown,
    Starting,
    Healthy,
    Degraded,
    Draining,
    Stopped,
    Unhealthy
}

public enum ConnectorGenerationState
{
    Active,
    Draining
}

public enum ConnectorStopReason
{
    Shutdown,
    ConfigurationChanged,
    Upgrade,
    Rollback,
    Faulted,
    AgentShutdown,
    HostShutdown,
    Update,
    UpgradeCompleted,
    CutoverRollback,
    DependencyFailure,
    Remove,
    DrainDeadlineExceeded
}

/// <summary>
/// Values run from 0 to 5 in declaration order, so any numeric severity comparison depends on this
/// ordering.
/// </summary>
public enum ConnectorLogLevel
{
    Trace,
    Debug,
    Information,
    Warning,
    Error,
    Critical
}

public enum ConnectorLocationDeliveryOutcome
{
    Delivered,
    RetryableFailure,
    PermanentFailure
}

public interface IConnectorCallCdrOperation : IDisposable
{
    bool SourceOwned { get; }

    ValueTask RegisterSourceIdentityAsync(
        string aniNumber,
        CancellationToken cancellationToken = default);

    void ConfirmPlatformIdentity(string platformCallId);

    void UpdatePlatformMetadata(ConnectorCdrPlatformMetadata metadata);
}
