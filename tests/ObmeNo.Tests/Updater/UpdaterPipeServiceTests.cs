extern alias updater;
using System.Net;
using System.Text;
using ObmeNo.Core.AgentUpdater;
using SolleVia.DataAgent.UpdaterPipe;
using updater::SolleVia.DataAgent.Updater.Agent;
using Xunit;

namespace ObmeNo.Tests.Updater;

public class UpdaterPipeServiceTests
{
    private sealed class Reply(string json) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(json, Encoding.UTF8, "application/json") });
    }

    private sealed class NoConnectors : IUpdaterConnectorStateSource
    {
        public DateTimeOffset? ConfigurationAppliedAt => null;
        public IReadOnlyList<ConnectorHealth> GetConnectorHealth() => [new(7, "SIPY_AUDIO", true, "failed")];
        public AgentActivity GetLiveMediaActivity() => new(true, []);
    }

    private sealed class PipeClient(string name) : IAgentPipeClient
    {
        public Task<UpdaterResponse> SendAsync(UpdaterRequest request, CancellationToken ct) =>
            UpdaterPipeProtocol.SendAsync(request, _ => true, ct, name);
    }

    [Fact]
    public async Task The_updater_reads_the_polled_command_over_the_pipe_and_its_report_clears_it()
    {
        var relay = new UpdaterRelay();
        var poll = new AgentUpgradePollService(new AgentUpgradePollOptions(), new ConnectionsEndpoint(new Uri("https://127.0.0.1/")), relay,
            _ => Task.FromResult<string?>("token"),
            new AgentUpgradePollClient(new HttpClient(new Reply("""{"upgradeCommand":{"commandId":"cmd-1","action":"upgrade","targetVersion":"2.0.0"}}"""))),
            "1.1.9", TimeProvider.System);
        await poll.PollOnceAsync(new Uri("https://127.0.0.1/"), CancellationToken.None);
        var name = "updater-pipe-" + Guid.NewGuid().ToString("N")[..8];
        var server = new UpdaterPipeService(relay, new AgentRuntimeStatus(), new NoConnectors(), null, new AgentPaths(), "/state", "1.1.9", Serilog.Log.Logger, name);
        await server.StartAsync(CancellationToken.None);
        var channel = new AgentChannel(new PipeClient(name), "1.0.0") { Ready = true };

        var state = await channel.GetStateAsync(CancellationToken.None);
        var status = await channel.SendStatusAsync(new UpgradeStatusReport("cmd-1", "downloading", DateTimeOffset.UtcNow), CancellationToken.None);
        await server.StopAsync(CancellationToken.None);

        Assert.Equal("cmd-1", state.Command?.CommandId);
        Assert.Equal(("1.1.9", false), (state.State!.Agent.Version, state.State.Health.Healthy));
        Assert.Equal(("1.0.0", true), (relay.LastUpdaterContact?.Version, relay.LastUpdaterContact?.Ready));
        Assert.Equal("accepted", status.Outcome);
        Assert.Null(relay.PendingCommand);
    }
}
