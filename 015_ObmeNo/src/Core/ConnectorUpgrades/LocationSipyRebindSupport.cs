/*
 * Rebinds the built-in Location connectors to SIPY provider generations, finding each instance by
 * stable ID through the resolve delegate. Configurations can be snapshotted as clones.
 * Per-instance rebind leases are acquired in ascending ID order and combined into one lease.
 * Loaded plugin generations are mapped to provider records for that lease's Rebind, and Describe
 * reports each Location connector as a consumer binding.
 */
using System.Linq;
using SolleVia.DataAgent.UpgradeGraph;
using ObmeNo.Connectors.Location;
using ObmeNo.Core.ConnectorPlugins;
using ObmeNo.Models.AppConnect;
namespace ObmeNo.Core.ConnectorUpgrades;
internal sealed class BuiltInLocationSipyRebind(
    Func<int, LocationServiceConnector?> resolve)
{
    public IReadOnlyList<ConnectorDto> SnapshotConfigurations(
        IReadOnlyList<int> instanceIds) => instanceIds
        .Select(delegate(int id)
        {
            var configuration = resolve(id)?.Configuration;
            // Each resolved instance must still exist, report the same ID and have type LOCATION.
            // ToArray runs the check for every ID at once, so one missing instance fails the whole
            // snapshot.
            if (configuration is null || configuration.Id != id || !IsLocation(configuration))
                throw new InvalidOperationException(
                    "A deferred built-in Location instance is unavailable; restart is required.");
            return SipyPackagedAgentOwner.Clone(configuration);
        }).ToArray();
    public static bool IsLocation(ConnectorDto connector)
        => string.Equals(connector.Type, "LOCATION", StringComparison.OrdinalIgnoreCase);

    public static IReadOnlyList<ConnectorHostConsumerBinding> Describe(
        AgentDto agent,
        string providerVersion)
        => agent.Connectors.Where(IsLocation).OrderBy(item => item.Id).Select(item => new ConnectorHostConsumerBinding(
                SipyPackagedAgentOwner.Id(item), "location", ContractVersion,
                "sollevia.connector.sipy", providerVersion, item.IsActive)).ToArray();
    public async ValueTask<ILocationSipyRebindLease> AcquireAsync(
        IReadOnlyList<ConnectorDto> locations,
        IReadOnlyList<ConnectorDto> providers,
        CancellationToken token)
    {
        var leases = new List<ILocationSipyRebindLease>();
        try
        {
            // Checks before any lease is taken. For example, IDs 4, 7, 4 give 2 distinct values
            // against a count of 3 and are rejected.
            if (locations.Any(item => item.Id <= 0)
                || locations.Select(item => item.Id).Distinct().Count() != locations.Count)
                throw new InvalidOperationException(
                    "Location configuration has invalid or duplicate stable instance IDs.");
            foreach (var configured in locations.OrderBy(item => item.Id))
            {
                var connector = resolve(configured.Id)
                    ?? throw new InvalidOperationException(
                        "A configured built-in Location instance is unavailable for SIPY rebind.");
                leases.Add(await connector.AcquireSipyRebindAsync(configured, providers, token)
                    .ConfigureAwait(false));
            }
            return new FamilyLease(leases);
        }
        catch
        {
            // On any failure, including cancellation, the leases already taken are disposed newest
            // first before rethrowing, so no partial set stays held.
            for (var index = leases.Count - 1; index >= 0; index--) leases[index].Dispose();
            throw;
        }
    }

    internal static IReadOnlyList<LocationSipyProviderGeneration> Providers(
        IReadOnlyList<IConnectorRuntimeGeneration> generations,
        IReadOnlyList<ConnectorDto> configured) => generations.Select(generation =>
    {
        // Each generation must be a host-loaded plugin that matches exactly one configured
        // connector by owner ID. Single throws on none or several matches.
        if (generation is not LoadedConnectorPlugin plugin)
            throw new InvalidOperationException(
                "Location rebind requires a host-owned SIPY generation.");
        return new LocationSipyProviderGeneration(
            plugin.InstanceId,
            configured.Single(item => SipyPackagedAgentOwner.Id(item) == plugin.InstanceId).Name.Trim(),
            plugin.ProviderGenerationId);
    }).ToArray();

    private sealed class FamilyLease(IReadOnlyList<ILocationSipyRebindLease> leases)
        : ILocationSipyRebindLease
    {
        private int _disposed;

        public void Rebind(IReadOnlyList<LocationSipyProviderGeneration> providers)
        {
            ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
            foreach (var lease in leases) lease.Rebind(providers);
        }

        public void Dispose()
        {
            // Only the first Dispose releases the leases, in reverse acquisition order. Later
            // calls return at once, and Rebind then throws ObjectDisposedException.
            if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
            for (var index = leases.Count - 1; index >= 0; index--) leases[index].Dispose();
        }
    }

    internal const string ContractVersion = "1.0.0";

}
