/*
 * Defines what upgrade code expects from whoever owns a packaged agent: preparing a desired agent
 * configuration, optionally holding a disposable guard while it is applied, and receiving
 * callbacks about the outcome. Most members have default bodies, so an implementer only has to
 * supply ownership, version, preparation, the applied callback and the running check.
 */
using ObmeNo.Models.AppConnect;

namespace ObmeNo.Core.ConnectorUpgrades;

public interface IPackagedSipyAgentOwner
{
    bool OwnsSipy { get; }
    string PackageVersion { get; }
    Task<AgentDto> PrepareConfigurationAsync(
        AgentDto desired,
        CancellationToken cancellationToken);
    /// <summary>
    /// By default no guard is taken and callers receive null instead of a disposable.
    /// </summary>
    Task<IDisposable?> AcquireConfigurationApplicationAsync(
        CancellationToken cancellationToken) => Task.FromResult<IDisposable?>(null);
    void ConfigurationApplied(bool endpointsValid);
    void ConfigurationApplicationCompleted(AgentDto desired)
    {
    }
    /// <summary>
    /// The default failure path reports the configuration as applied with invalid endpoints, so an
    /// owner that overrides only ConfigurationApplied still learns of failures.
    /// </summary>
    void ConfigurationApplicationFailed(string operation, string exceptionType)
    {
        ConfigurationApplied(false);
    }
    bool IsRunning(int connectorId);
    bool CanApplyLocationLifecycle => true;
    bool LocationConfigurationBlockedByRetirement => false;
    IReadOnlyList<int> TakeDeferredLocationRestarts() => Array.Empty<int>();
    void DeferLocationRestart(int instanceId)
    {
    }
    /// <summary>
    /// By default no active-work count is reported, whatever the timeout.
    /// </summary>
    Task<int?> ReadActiveWorkAsync(int connectorId, TimeSpan timeout) =>
        Task.FromResult<int?>(null);
    IReadOnlyList<LocationSipyProviderGeneration>? GetLocationActivationProviders() => null;
}

public sealed record LocationSipyProviderGeneration(
    string InstanceId,
    string Name,
    string GenerationId);

internal sealed class SipyPackagedAgentOptions
{
    public const string SectionName = "ConnectorUpgrades:SipyRuntime";
    public bool Enabled { get; set; }
}

internal sealed record SipyAgentInstance(
    ConnectorDto Connector,
    IReadOnlyDictionary<string, string> Configuration,
    ObmeNo.Core.ConnectorPlugins.ConnectorPlatformBinding Binding);
