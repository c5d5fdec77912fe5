using ObmeNo.Core.ConnectorPlugins;
using SolleVia.DataAgent.ConnectorContracts;
using Xunit;

namespace ObmeNo.Tests.ConnectorPlugins;

public class ConnectorCapabilityRegistryTests
{
    [Fact]
    public async Task PublishedCapabilityIsLeasedByVersionRangeAndItsWithdrawalStopsFreshWork()
    {
        IConnectorCapabilityRegistry registry = new ConnectorCapabilityRegistry();
        var registryImpl = (ConnectorCapabilityRegistry)registry;
        var transport = new HostConnectorPlatformTransport(null!, null!);
        var registration = await registry.PublishAsync<IConnectorPlatformTransport>(
            new ConnectorCapabilityPublication("platform.transport", "2.1.0", "sollevia.connector.sipy", "gen-1"), transport, default);
        Assert.True(registryImpl.AcceptsFreshWork("gen-1"));

        await Assert.ThrowsAsync<InvalidOperationException>(async () => await registry.AcquireAsync<IConnectorPlatformTransport>(
            new ConnectorCapabilityRequest("platform.transport", new ConnectorVersionRange("3.0.0")), default));
        var lease = await registry.AcquireAsync<IConnectorPlatformTransport>(
            new ConnectorCapabilityRequest("PLATFORM.TRANSPORT", new ConnectorVersionRange("2.0.0", "3.0.0")), default);
        Assert.Same(transport, lease.Service);

        await registration.DisposeAsync();
        var snapshot = registryImpl.SnapshotGeneration("gen-1");
        Assert.False(registryImpl.AcceptsFreshWork("gen-1"));
        Assert.Equal(1, snapshot.OutstandingLeaseCount);
        await lease.DisposeAsync();
        Assert.Equal(0, registryImpl.SnapshotGeneration("gen-1").OutstandingLeaseCount);
    }
}
