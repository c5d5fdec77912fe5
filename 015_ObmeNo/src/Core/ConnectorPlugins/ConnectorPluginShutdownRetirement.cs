/*
 * Defines the records, tasks and exceptions that describe a connector plugin's retirement at
 * shutdown: a 30-second default drain wait, per-generation snapshots of capability leases still
 * held, a pair of tasks for provided and acquired lease draining, and exceptions that carry either
 * a retirement snapshot or a sanitized lifecycle failure. It also defines the platform binding,
 * whose constructor validates its inputs. A constructed binding therefore always holds a non-blank
 * token with no whitespace or control characters, and a bare HTTPS origin.
 */
using ObmeNo.Core.Capabilities;

namespace ObmeNo.Core.ConnectorPlugins;

internal static class ConnectorPluginShutdownDefaults
{
    public static readonly TimeSpan DrainAttemptTimeout = TimeSpan.FromSeconds(30);
}

internal sealed record ConnectorCapabilityDrainBlocker(
    ConnectorCapabilityLeaseDirection Direction,
    string Name,
    string Version,
    string ProviderPackageId,
    string ProviderInstanceId,
    int LeaseCount);

internal sealed record ConnectorCapabilityGenerationSnapshot(
    string ProviderGenerationId,
    bool AcceptingPublications,
    bool AcceptingAcquisitions,
    IReadOnlyList<ConnectorCapabilityDrainBlocker> Blockers)
{
    /// <summary>
    /// Sums the lease counts across blockers, so blockers holding 2 and 3 leases give 5; an empty
    /// blocker list gives 0.
    /// </summary>
    public int OutstandingLeaseCount => Blockers.Sum(blocker => blocker.LeaseCount);
}

internal sealed class ConnectorCapabilityGenerationDrain(Task providedLeases, Task acquiredLeases)
{
    public Task ProvidedLeases { get; } = providedLeases;

    public Task AcquiredLeases { get; } = acquiredLeases;

    /// <summary>
    /// Created once when the drain is constructed, so All completes only after both direction tasks
    /// finish, and it faults if either of them faults.
    /// </summary>
    public Task All { get; } = Task.WhenAll(providedLeases, acquiredLeases);
}

internal sealed record ConnectorPluginRetirementSnapshot(
    string PackageId,
    string PackageVersion,
    string InstanceId,
    string ProviderGenerationId,
    string? ActiveLifecycleOperation,
    bool StopStarted,
    bool StopCompleted,
    ConnectorCapabilityGenerationSnapshot Capabilities,
    IReadOnlyList<SipRecIngressSubscriberSnapshot> SipRecIngressSubscribers);

internal sealed class ConnectorPluginDrainTimeoutException(ConnectorPluginRetirementSnapshot retirement)
    : TimeoutException("A connector plugin previously owned by this worker did not release explicit capability leases before shutdown completed.")
{
    public ConnectorPluginRetirementSnapshot Retirement { get; } = retirement;
}

internal sealed class ConnectorPluginLifecycleException(
    string operation,
    string connectorExceptionType,
    Exception innerException)
    : InvalidOperationException(
        $"Connector plugin {operation} failed with a sanitized {connectorExceptionType} diagnostic.",
        innerException)
{
    public string Operation { get; } = operation;

    public string ConnectorExceptionType { get; } = connectorExceptionType;
}

internal sealed class ConnectorPlatformBinding
{
    public ConnectorPlatformBinding(Uri platformOrigin, string connectorToken, string connectorId, string tenantId, string? providerGenerationId = null)
    {
        ArgumentNullException.ThrowIfNull(platformOrigin);
        ArgumentException.ThrowIfNullOrWhiteSpace(connectorToken);
        ArgumentException.ThrowIfNullOrWhiteSpace(connectorId);
        ArgumentException.ThrowIfNullOrWhiteSpace(tenantId);
        // Runs after the null and blank check and also rejects inner spaces, because the token is
        // never trimmed.
        if (connectorToken.Any(char.IsControl) || connectorToken.Any(char.IsWhiteSpace))
        {
            throw new ArgumentException("The connector credential has an invalid shape.", nameof(connectorToken));
        }

        ValidateOrigin(platformOrigin);
        PlatformOrigin = platformOrigin;
        ConnectorToken = connectorToken;
        // Identifiers are trimmed but the token is stored exactly as given; the provider
        // generation id is neither checked nor trimmed and may be null.
        ConnectorId = connectorId.Trim();
        TenantId = tenantId.Trim();
        ProviderGenerationId = providerGenerationId;
    }

    public Uri PlatformOrigin { get; }
    internal string ConnectorToken { get; }
    internal string ConnectorId { get; }
    internal string TenantId { get; }
    internal string? ProviderGenerationId { get; }

    internal static void ValidateOrigin(Uri platformOrigin)
    {
        ArgumentNullException.ThrowIfNull(platformOrigin);
        if (!platformOrigin.IsAbsoluteUri ||
            platformOrigin.Scheme != Uri.UriSchemeHttps ||
            platformOrigin.UserInfo.Length != 0 ||
            platformOrigin.Query.Length != 0 ||
            platformOrigin.Fragment.Length != 0 ||
            platformOrigin.AbsolutePath != "/")
        {
            throw new ArgumentException("The platform origin must be an HTTPS origin without a path or credentials.", nameof(platformOrigin));
        }
    }
}
