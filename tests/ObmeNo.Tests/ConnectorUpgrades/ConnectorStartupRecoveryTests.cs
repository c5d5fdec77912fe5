using Microsoft.Extensions.DependencyInjection;
using ObmeNo.Core.ConnectorUpgrades;
using ObmeNo.Tests.Core;
using Xunit;

namespace ObmeNo.Tests.ConnectorUpgrades;

[Collection(nameof(AgentHost))]
public class ConnectorStartupRecoveryTests
{
    [Fact]
    public async Task EveryStartRecoversThePackagesFolderAndKeepsTheKnownGoodOverAnUnfinishedUpgrade()
    {
        using (var empty = new AgentHost())
        {
            empty.CreateClient();
            var result = await empty.Services.GetRequiredService<ConnectorUpgradeStartupBarrier>().WaitAsync(CancellationToken.None);
            Assert.Empty(result.LoadedPackageIds);
            Assert.Empty(result.Diagnostics);
        }

        using var prepared = new AgentHost();
        var packages = Path.Combine(prepared.StateDirectory, "data", "connector-packages");
        Directory.CreateDirectory(Path.Combine(packages, "sipy", "1.0.0"));
        Directory.CreateDirectory(Path.Combine(packages, "sipy", "1.1.0"));
        var store = new ConnectorPackageSelectionStore(packages);
        await store.InitializeFamilyAsync("sollevia.connector.sipy",
            new ConnectorSelectedPackage { Version = "1.0.0", Sha256 = new string('a', 64), PackageDirectory = "sipy/1.0.0" }, CancellationToken.None);
        await store.BeginUpgradeAsync("sollevia.connector.sipy", new ConnectorSelectedPackage
        {
            Version = "1.1.0", Sha256 = new string('b', 64), PackageDirectory = "sipy/1.1.0",
            ReleaseSetId = "release-1", ConfigurationRevision = "revision-1", GraphHash = new string('c', 64),
        }, CancellationToken.None);

        prepared.CreateClient();
        var recovered = await prepared.Services.GetRequiredService<ConnectorUpgradeStartupBarrier>().WaitAsync(CancellationToken.None);

        // The candidate is dropped; the known-good package has no runtime while the packaged SIPY runtime is off.
        Assert.Equal(
            [ConnectorStartupRecoveryCondition.PendingCandidateRolledBack, ConnectorStartupRecoveryCondition.CurrentKnownGoodLoadFailed],
            recovered.Diagnostics.Select(d => d.Condition));
        Assert.Equal("1.0.0", (await store.LoadAsync(CancellationToken.None)).Packages.Single().CurrentKnownGood.Version);
    }
}
