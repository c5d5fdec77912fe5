using System.Net;
using System.Text;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Http;
using ObmeNo.Core;
using ObmeNo.Models.AppConnect;
using ObmeNo.Models.Data;

namespace ObmeNo.Tests.Cad;

/// <summary>
/// The agent as its start builds it, every HTTP client answered by <see cref="Cloud"/>: the cad-broker
/// temp URL and the PUT of the JSON lines; any other call gets 404.
/// </summary>
public sealed class CadAgentHost : WebApplicationFactory<Program>
{
    public string StateDirectory { get; } = Directory.CreateTempSubdirectory("obmeno-cad-").FullName;
    public CloudHandler Cloud { get; } = new();

    protected override IHost CreateHost(IHostBuilder builder)
    {
        builder.ConfigureHostConfiguration(config => config.AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["state-dir"] = StateDirectory,
            ["coach-host"] = "http://127.0.0.1:9",
            ["assist-host"] = "http://127.0.0.1:9"
        }));
        builder.ConfigureServices(services => services.ConfigureAll<HttpClientFactoryOptions>(options =>
            options.HttpMessageHandlerBuilderActions.Add(handler => handler.PrimaryHandler = Cloud)));
        return base.CreateHost(builder);
    }

    /// <summary>Hands the connector to ConnectorManager as a cloud definition would, which schedules and triggers it.</summary>
    public Task Start(params ConnectorDto[] connectors)
    {
        CreateClient();
        return Services.GetRequiredService<ConnectorManager>().UpdateConnectors(new AgentDto { Name = "cad", Connectors = [.. connectors] });
    }

    public static ConnectorDto Connector(int id, string type, Dictionary<string, string?> variables) => new()
    {
        Id = id, Token = $"token-{id}", Name = $"cad-{id}", LogLevel = "Verbose", Type = type,
        CronExpression = "0 0 0 1 1 ? 2099", IsActive = true,
        Variables = variables.Select(v => new ConnectorVariable
            { ConnectorId = id, AttributeKey = v.Key, TypeName = "String", Caption = v.Key, Value = v.Value }).ToList()
    };

    /// <summary>Waits for a run of the connector that ended after <paramref name="since"/>.</summary>
    public async Task<ConnectorLastRun> WaitForRun(int id, DateTime since)
    {
        for (var i = 0; i < 300; i++)
        {
            using var db = Services.GetRequiredService<AppDBContext>();
            var run = await db.ConnectorLastRun.AsNoTracking().FirstOrDefaultAsync(r => r.ConnectorId == id && r.LastRunEndAt > since);
            if (run != null) return run;
            await Task.Delay(100);
        }
        throw new TimeoutException($"connector {id} did not run");
    }

    public sealed class CloudHandler : HttpMessageHandler
    {
        public List<(string Token, string Body)> Uploads { get; } = [];
        public bool RefuseUploads { get; set; }
        private readonly Dictionary<string, string> _tokens = [];

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var path = request.RequestUri!.AbsolutePath;
            lock (Uploads)
            {
                if (request.Method == HttpMethod.Post && path == "/u/agent/cad-broker/temp")
                {
                    var key = Guid.NewGuid().ToString("N");
                    _tokens[key] = request.Headers.GetValues("X-GW-AUTHORIZATION").Single();
                    return Json($$"""{"url":"http://127.0.0.1:9/upload/{{key}}","objectKey":"{{key}}"}""");
                }
            }
            if (request.Method == HttpMethod.Put && path.StartsWith("/upload/"))
            {
                if (RefuseUploads) return new HttpResponseMessage(HttpStatusCode.ServiceUnavailable);
                var body = await request.Content!.ReadAsStringAsync(cancellationToken);
                lock (Uploads) Uploads.Add((_tokens[path["/upload/".Length..]], body));
                return new HttpResponseMessage(HttpStatusCode.OK);
            }
            return new HttpResponseMessage(HttpStatusCode.NotFound);
        }

        private static HttpResponseMessage Json(string json) =>
            new(HttpStatusCode.OK) { Content = new StringContent(json, Encoding.UTF8, "application/json") };

        // One handler serves every client the factory builds; their disposal must not end it.
        protected override void Dispose(bool disposing) { }
    }
}
