using System.Net;
using System.Text;
using ObmeNo.Core.AgentUpdater;
using Xunit;

namespace ObmeNo.Tests.ConnectorUpgrades;

public class AgentUpgradePollClientTests
{
    private sealed class Reply(HttpStatusCode status, string body) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") });
    }

    public static TheoryData<HttpStatusCode, string, string> Replies => new()
    {
        { HttpStatusCode.OK, "", nameof(AgentPollOutcome.Polled) },
        { HttpStatusCode.OK, "null", nameof(AgentPollOutcome.InvalidResponse) },
        { HttpStatusCode.OK, "{\"nextPollSeconds\":\"soon\"}", nameof(AgentPollOutcome.InvalidResponse) },
        { HttpStatusCode.OK, "{\"nextPollSeconds\":5}" + new string(' ', AgentUpgradePollClient.MaximumResponseBytes), nameof(AgentPollOutcome.InvalidResponse) },
        { HttpStatusCode.Forbidden, "", nameof(AgentPollOutcome.Unauthorized) },
        { HttpStatusCode.NotFound, "", nameof(AgentPollOutcome.NotFound) },
        { HttpStatusCode.TooManyRequests, "", nameof(AgentPollOutcome.Refused) },
        { HttpStatusCode.BadGateway, new string('x', 200_000), nameof(AgentPollOutcome.ServerError) },
    };

    [Theory]
    [MemberData(nameof(Replies))]
    public async Task OnlyABoundedReadableAnswerCountsAsAPoll(HttpStatusCode status, string body, string outcome)
    {
        var client = new AgentUpgradePollClient(new HttpClient(new Reply(status, body)));

        var result = await client.PollAsync(new Uri("https://127.0.0.1/"), "token", new AgentPollRequest("1.1.9", null, []), CancellationToken.None);

        Assert.Equal(outcome, result.Outcome.ToString());
        Assert.Equal(outcome == nameof(AgentPollOutcome.Polled), result.Response is not null);
    }
}
