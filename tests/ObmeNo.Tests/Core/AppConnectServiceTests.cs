using System.Net;
using System.Threading.Channels;
using Microsoft.EntityFrameworkCore;
using ObmeNo.Configuration;
using ObmeNo.Core;
using ObmeNo.Models.AppConnect;
using ObmeNo.Models.Data;
using Xunit;

namespace ObmeNo.Tests.Core;

public class AppConnectServiceTests
{
    private const string Agent = """{"Name":"agent","Version":1,"Connectors":[]}""";

    private sealed class Cloud(Func<HttpRequestMessage, HttpStatusCode> status) : HttpMessageHandler, IHttpClientFactory
    {
        public List<string> Requests { get; } = [];

        public HttpClient CreateClient(string name) => new(this, disposeHandler: false);

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Requests.Add($"{request.Method} {request.RequestUri!.AbsolutePath}");
            var code = status(request);
            return Task.FromResult(new HttpResponseMessage(code) { Content = new StringContent(code == HttpStatusCode.OK ? Agent : "") });
        }
    }

    private static AppConnectService Service(Cloud cloud, bool registered = true)
    {
        var options = new DbContextOptionsBuilder<AppDBContext>()
            .UseSqlite($"Data Source={Path.Combine(Directory.CreateTempSubdirectory("obmeno-cloud-").FullName, "database.db")}")
            .Options;
        using (var db = new AppDBContext(options))
        {
            db.Database.EnsureCreated();
            if (registered)
                db.AppConfigs.Add(new AppConfig { Name = "agent", Token = "agent-token", Version = 1 });
            db.SaveChanges();
        }

        return new AppConnectService(() => new AppDBContext(options),
            new StartupArgs("agent", "", "prod", "http://127.0.0.1:9", "http://127.0.0.1:9"),
            new DataAgentConfiguration(), new AppConnectConfiguration { RetryPolicy = { BaseDelaySeconds = 0 } },
            cloud, Channel.CreateUnbounded<AgentDto>(), Serilog.Log.Logger);
    }

    [Theory]
    [InlineData(HttpStatusCode.ServiceUnavailable, 3)]
    [InlineData(HttpStatusCode.RequestTimeout, 3)]
    [InlineData(HttpStatusCode.BadRequest, 1)]
    public async Task ServerErrorsAndTimeoutsAreRetriedOtherRefusalsAreNot(HttpStatusCode failure, int posts)
    {
        var attempts = 0;
        var cloud = new Cloud(r => r.Method == HttpMethod.Post && ++attempts < 3 ? failure : HttpStatusCode.OK);

        var agent = await Service(cloud).Info();

        Assert.Equal("agent", agent!.Name);
        Assert.Equal(posts, cloud.Requests.Count(r => r == "POST /u/agent/info"));
    }

    [Fact]
    public async Task ARefusedPostFallsBackToGetAndKeepsToGet()
    {
        var cloud = new Cloud(r => r.Method == HttpMethod.Post ? HttpStatusCode.MethodNotAllowed : HttpStatusCode.OK);
        var service = Service(cloud);

        Assert.NotNull(await service.Info());
        Assert.NotNull(await service.Info());

        Assert.Equal(["POST /u/agent/info", "GET /u/agent/info", "GET /u/agent/info"], cloud.Requests);
    }

    [Fact]
    public async Task AnUnregisteredAgentAsksNothing()
    {
        var cloud = new Cloud(_ => HttpStatusCode.OK);

        Assert.Null(await Service(cloud, registered: false).Info());
        Assert.Empty(cloud.Requests);
    }
}
