using System.Net;
using System.Text;
using ObmeNo.Core.AgentUpdater;
using Xunit;

namespace ObmeNo.Tests.ConnectorUpgrades;

public class AgentUpgradePollServiceTests
{
    private sealed class Reply(string json) : HttpMessageHandler
    {
        public HttpRequestMessage? Seen;
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            Seen = request;
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new StringContent(json, Encoding.UTF8, "application/json"),
            });
        }
    }

    [Fact]
    public async Task Poll_hands_the_returned_command_to_the_updater_relay()
    {
        var handler = new Reply("""{"upgradeCommand":{"commandId":"cmd-1","action":"upgrade","targetVersion":"2.0.0"},"nextPollSeconds":5}""");
        var relay = new UpdaterRelay();
        var service = new AgentUpgradePollService(new AgentUpgradePollOptions(), new ConnectionsEndpoint(new Uri("https://127.0.0.1/")),
            relay, _ => Task.FromResult<string?>("token"), new AgentUpgradePollClient(new HttpClient(handler)), "1.1.9", TimeProvider.System);

        TimeSpan wait = await service.PollOnceAsync(new Uri("https://127.0.0.1/"), CancellationToken.None);

        Assert.Equal("/agents/v1/poll", handler.Seen!.RequestUri!.AbsolutePath);
        Assert.Equal(TimeSpan.FromSeconds(5), wait);
        Assert.Equal("cmd-1", relay.PendingCommand?.CommandId);
    }
}
