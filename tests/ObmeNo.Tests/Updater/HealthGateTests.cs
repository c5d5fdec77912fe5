extern alias updater;
using SolleVia.DataAgent.UpdaterPipe;
using updater::SolleVia.DataAgent.Updater.Swap;
using Xunit;

namespace ObmeNo.Tests.Updater;

public class HealthGateTests
{
    private static readonly DateTimeOffset At = new(2026, 1, 5, 12, 0, 0, TimeSpan.Zero);

    [Theory]
    [InlineData("as expected", true)]
    [InlineData("folders spelled otherwise", true)]
    [InlineData("another version", false)]
    [InlineData("another process", false)]
    [InlineData("another state folder", false)]
    [InlineData("never polled the cloud", false)]
    [InlineData("configuration not applied again", false)]
    [InlineData("a running connector is down", false)]
    [InlineData("a report left connectors out, agent unhealthy", false)]
    [InlineData("a report left connectors out, agent healthy", true)]
    public void AStatePassesOnlyWhenItIsThisCandidatesAndKeepsWhatRanBefore(string change, bool passes)
    {
        var target = new GateTarget("2.0.0", @"C:\Agent\versions\2.0.0", @"C:\Data", new GateBaseline(true, 0, [1, 2]), TimeSpan.Zero);
        var agent = new AgentIdentity("2.0.0", 7, @"C:\Agent\versions\2.0.0", @"C:\Data");
        var health = new AgentHealth(true, At, At, At, [new ConnectorHealth(1, "a", true, "started"), new ConnectorHealth(2, "b", true, "scheduled")]);
        (agent, health) = change switch
        {
            "folders spelled otherwise" => (agent with { InstallFolder = @"c:/agent/versions/2.0.0/", StateFolder = @"C:\DATA\" }, health),
            "another version" => (agent with { Version = "1.0.0" }, health),
            "another process" => (agent with { ProcessId = 8 }, health),
            "another state folder" => (agent with { StateFolder = @"C:\Other" }, health),
            "never polled the cloud" => (agent, health with { FirstCloudPollAt = null }),
            "configuration not applied again" => (agent, health with { ConfigurationAppliedAt = null }),
            "a running connector is down" => (agent, health with { Connectors = [health.Connectors[0], health.Connectors[1] with { State = "failed" }] }),
            "a report left connectors out, agent unhealthy" => (agent, health with { Connectors = [], ConnectorsOmitted = 2, Healthy = false }),
            "a report left connectors out, agent healthy" => (agent, health with { Connectors = [], ConnectorsOmitted = 2 }),
            _ => (agent, health),
        };

        Assert.Equal(passes, HealthGate.Passes(target, new AgentState(agent, health, new AgentActivity(true, [])), 7));
    }

    [Fact]
    public async Task ACandidateThatNeverAnswersFailsAtTheTimeout()
    {
        using var rig = new UpdaterRig();
        var gate = new HealthGate(rig.Services, new(new SilentAgent(), "1.0.0"), rig.Options, rig.Clock, rig.Pacer,
            Microsoft.Extensions.Logging.Abstractions.NullLogger<HealthGate>.Instance);
        var started = rig.Clock.Now;

        var reason = await gate.RunAsync(new GateTarget("1.0.0", rig.Root, rig.StateFolder, null, TimeSpan.Zero), CancellationToken.None);

        Assert.Equal("health_gate_timeout", reason);
        Assert.Equal(rig.Options.HealthGateTimeout, rig.Clock.Now - started);
    }

    private sealed class SilentAgent : updater::SolleVia.DataAgent.Updater.Agent.IAgentPipeClient
    {
        public Task<UpdaterResponse> SendAsync(UpdaterRequest request, CancellationToken cancellationToken) =>
            throw new TimeoutException();
    }
}
