using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using ObmeNo.Core;
using ObmeNo.Models.AppConnect;
using ObmeNo.Models.Data;
using Xunit;

namespace ObmeNo.Tests.Core;

/// <summary>
/// The cloud as the agent's HTTP clients meet it: register and info hand out <see cref="Agent"/>
/// (the POST refused when told), the diagnostic temp URL points at an upload, and every call is kept.
/// </summary>
public sealed class TestCloud : HttpMessageHandler
{
    public const string AgentToken = "agent-token";

    public AgentDto Agent { get; set; } = new() { Name = "agent", Version = 1 };

    public bool RefusePostInfo { get; set; }

    public ConcurrentQueue<(string Call, string Body)> Calls { get; } = new();

    public int Count(string call) => Calls.Count(c => c.Call == call);

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var call = $"{request.Method} {request.RequestUri!.AbsolutePath}";
        var body = request.Content == null ? [] : await request.Content.ReadAsByteArrayAsync(cancellationToken);
        // As a server does, a body longer or shorter than its declared length is refused.
        if (request.Content?.Headers.ContentLength is { } length && length != body.Length)
            return new HttpResponseMessage(HttpStatusCode.BadRequest);
        Calls.Enqueue((call, Encoding.UTF8.GetString(body)));
        object? reply = call switch
        {
            "POST /u/agent/info" when RefusePostInfo => null,
            "POST /u/agent/register" or "POST /u/agent/info" or "GET /u/agent/info" => Agent,
            "POST /u/agent/diagnostic/temp" => new { url = "http://127.0.0.1:9/upload/logs", objectKey = "logs" },
            _ => new { }
        };
        return reply == null
            ? new HttpResponseMessage(HttpStatusCode.MethodNotAllowed)
            : new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(JsonConvert.SerializeObject(reply), Encoding.UTF8, "application/json") };
    }
}

[Collection(nameof(AgentHost))]
public class AgentCloudJobsTests
{
    private static async Task Until(Func<bool> condition)
    {
        for (var i = 0; i < 200 && !condition(); i++)
            await Task.Delay(100);
        Assert.True(condition());
    }

    private static ConnectorDto Diagnostic(int id, params ConnectorVariable[] variables) => new()
    {
        Id = id, Token = $"diag-{id}", Name = $"diag {id}", LogLevel = "Information", Type = "DIAGNOSTIC",
        CronExpression = "0 0 * * * ?", IsActive = true, Variables = [.. variables]
    };

    private static ConnectorVariable Variable(int connectorId, string key, string value) => new()
    {
        ConnectorId = connectorId, AttributeKey = key, TypeName = "System.String", Caption = key, Value = value,
        LastModifiedAt = DateTime.UtcNow
    };

    private static ConnectorDto Windowed(int id, string logLevel, string window)
    {
        var connector = Diagnostic(id, Variable(id, "scheduled_windows", $"[{window}]"));
        connector.LogLevel = logLevel;
        return connector;
    }

    private static List<ConnectorHeartbeat> States(AgentHost host) =>
        host.Services.GetRequiredService<ConnectorManager>().GetRunningConnectorStates() ?? [];

    private static string AgentLog(AgentHost host, string files = "*") => string.Concat(
        Directory.GetFiles(Path.Combine(host.StateDirectory, "data", "logs"), files).Select(file =>
        {
            using var reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
            return reader.ReadToEnd();
        }));

    [Fact]
    public async Task TheFirstStartRegistersAndHeartbeatsAndTheNextReusesTheStoredRegistration()
    {
        var cloud = new TestCloud();
        string state;
        using (var first = new AgentHost(cloud))
        {
            first.CreateClient();
            await Until(() => cloud.Count("POST /u/agent/info") == 1);
            state = first.StateDirectory;
        }

        using var second = new AgentHost(cloud, state);
        var agent = await second.CreateClient().GetFromJsonAsync<JsonElement>("/api/agent");
        await Until(() => cloud.Count("POST /u/agent/info") >= 2);

        Assert.Equal(1, cloud.Count("POST /u/agent/register"));
        Assert.Equal("agent", agent.GetProperty("name").GetString());
    }

    [Fact]
    public async Task TheHeartbeatFallsBackToGetWhenTheCloudRefusesPostAndStaysOnGet()
    {
        var cloud = new TestCloud { RefusePostInfo = true };
        using var host = new AgentHost(cloud);
        var client = host.CreateClient();
        await Until(() => cloud.Count("GET /u/agent/info") == 1);

        await client.GetAsync("/api/jobs/trigger/Agent.Info");
        await Until(() => cloud.Count("GET /u/agent/info") >= 2);

        Assert.Equal(1, cloud.Count("POST /u/agent/info"));
    }

    [Fact]
    public async Task ConnectorDefinitionsAreAddedChangedDeactivatedRemovedAndRestartedAsTheirVersionRises()
    {
        var cloud = new TestCloud();
        using var host = new AgentHost(cloud);
        var client = host.CreateClient();
        await Until(() => cloud.Count("POST /u/agent/info") == 1);

        async Task Define(long version, params ConnectorDto[] connectors)
        {
            cloud.Agent = new AgentDto { Name = "agent", Version = version, Connectors = [.. connectors] };
            await client.GetAsync("/api/jobs/trigger/Agent.Info");
        }

        await Define(2, Diagnostic(11), Diagnostic(12));
        await Until(() => States(host).Count(s => s.Running) == 2);
        await Define(3, Diagnostic(11, Variable(11, "rotation_interval_minutes", "5")), Diagnostic(12));
        await Until(() => AgentLog(host).Contains("Variable values changed for diag 11, restarting connector"));
        var inactive = Diagnostic(12);
        inactive.IsActive = false;
        await Define(4, Diagnostic(11), inactive);
        await Until(() => States(host).Any(s => s is { Id: 12, Active: false, Running: false }));
        await Define(5, Diagnostic(11));
        await Until(() => States(host).Select(s => s.Id).SequenceEqual([11]));
        var restart = Diagnostic(11);
        restart.PendingCommand = "restart";
        await Define(6, restart);
        await Until(() => AgentLog(host).Contains("Successfully restarted connector diag 11 via pending command"));

        Assert.True(States(host) is [{ Running: true }]);
    }

    [Fact]
    public async Task ADiagnosticLogsRequestUploadsTheAgentsLogThroughTheDiagnosticTempUrl()
    {
        var request = JsonConvert.SerializeObject(new
        {
            Id = "req-1", What = "logs", From = DateTime.UtcNow.AddHours(-1).ToString("o"), To = DateTime.UtcNow.AddHours(1).ToString("o")
        });
        var cloud = new TestCloud { Agent = new AgentDto { Name = "agent", Version = 1, Connectors = [Diagnostic(11, Variable(11, "diagnostic_request", request))] } };
        using var host = new AgentHost(cloud);
        host.CreateClient();

        // The agent's log and the connector's own.
        await Until(() => cloud.Count("POST /u/agent/upload/diagnostic") == 2);

        Assert.All(cloud.Calls.Where(c => c.Call == "POST /u/agent/diagnostic/temp"), c => Assert.Contains("\"Category\":\"logs\"", c.Body));
        Assert.Contains(cloud.Calls, c => c.Call == "PUT /upload/logs" && c.Body.Contains("Previous shutdown"));
    }

    [Fact]
    public async Task EachServiceConnectorLogsToItsOwnFileAtItsOwnLevelAndTheAgentsLinesStayInTheAgentLog()
    {
        ConnectorDto Elapsed(int id, string logLevel) =>
            Windowed(id, logLevel, $"{{\"Id\":\"w{id}\",\"What\":\"logs\",\"StartAt\":\"2020-01-01T00:00:00Z\",\"EndAt\":\"2020-01-01T01:00:00Z\"}}");
        var cloud = new TestCloud { Agent = new AgentDto { Name = "agent", Version = 1, Connectors = [Elapsed(11, "Debug"), Elapsed(12, "Warning")] } };
        using var host = new AgentHost(cloud);
        host.CreateClient();

        // A Debug line: below the agent's Information, within each connector's own level.
        await Until(() => AgentLog(host, "diag 11-*").Contains("Skipping elapsed scheduled window w11")
                          && AgentLog(host, "diag 12-*").Contains("Skipping elapsed scheduled window w12"));

        Assert.DoesNotContain("w12", AgentLog(host, "diag 11-*"));
        Assert.DoesNotContain("w11", AgentLog(host, "diag 12-*"));
        Assert.DoesNotContain("Skipping elapsed", AgentLog(host, "agent-*"));
        Assert.Contains("Configuring service connector diag 12", AgentLog(host, "agent-*"));
        Assert.DoesNotContain("Configuring service connector", AgentLog(host, "diag 1*"));
    }

    [Fact]
    public async Task EachConnectorLineReachesTheLogStreamOnceAndOnlyAtItsConnectorsLevel()
    {
        // As in the log hub test: a host that ended before must have closed the static logger first.
        SpinWait.SpinUntil(() => ReferenceEquals(Serilog.Log.Logger, Serilog.Core.Logger.None), TimeSpan.FromSeconds(10));
        // A running window without 'what': an Information line on resume, then a Warning.
        ConnectorDto Active(int id, string logLevel) =>
            Windowed(id, logLevel, $"{{\"Id\":\"a{id}\",\"StartAt\":\"2020-01-01T00:00:00Z\",\"EndAt\":\"{DateTime.UtcNow.AddHours(1):O}\"}}");
        var cloud = new TestCloud { Agent = new AgentDto { Name = "agent", Version = 1, Connectors = [Active(11, "Debug"), Active(12, "Warning")] } };
        using var host = new AgentHost(cloud);
        host.CreateClient();
        var sink = host.Services.GetRequiredService<ObmeNo.Core.Logging.RollingMemorySink>();
        bool Streamed(string window, string level) => sink.GetRecentLogs().Any(l => l.Message.Contains(window) && l.Level == level);

        await Until(() => Streamed("a11", "Warning") && Streamed("a12", "Warning"));
        await Task.Delay(500);

        // The window is armed twice (configuration and start), so a line twice over is one event twice: same time.
        var logs = sink.GetRecentLogs().ToList();
        Assert.Empty(logs.GroupBy(l => (l.Timestamp, l.Message)).Where(same => same.Count() > 1));
        Assert.True(Streamed("a11", "Information"));
        Assert.False(Streamed("a12", "Information"));
        Assert.Contains(logs, l => l.Message.StartsWith("Configuring service connector") && l.Message.Contains("diag 12"));
    }

    [Fact]
    public async Task TheAgentAndConnectorControllersWorkOnTheRegisteredAgent()
    {
        var cloud = new TestCloud { Agent = new AgentDto { Name = "agent", Version = 1, Connectors = [Diagnostic(11)] } };
        using var host = new AgentHost(cloud);
        var client = host.CreateClient();
        await Until(() => States(host).Any(s => s.Running));

        var registered = await (await client.PostAsJsonAsync("/api/agent/register", "another-token")).Content.ReadFromJsonAsync<JsonElement>();
        var status = await client.GetFromJsonAsync<JsonElement>("/api/agent/i3-endpoint-status");
        Assert.Equal(TestCloud.AgentToken, registered.GetProperty("token").GetString());
        Assert.False(status.GetProperty("recoveryRequired").GetBoolean());
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/api/agent/checkssl")).StatusCode);
        Assert.Equal(HttpStatusCode.InternalServerError, (await client.GetAsync("/api/agent/raiseexception")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/api/connector/lastrun")).StatusCode);

        await client.PostAsync("/api/connector/11/stop", null);
        await Until(() => States(host) is [{ Active: false, Running: false }]);
        await client.PostAsync("/api/connector/11/start", null);
        await Until(() => States(host) is [{ Running: true }]);
        var changed = await client.PostAsJsonAsync("/api/connector/11/variables", new Dictionary<string, string> { ["max_file_size_mb"] = "100" });

        Assert.Equal(HttpStatusCode.OK, changed.StatusCode);
        Assert.Contains(cloud.Calls, c => c.Call == "PUT /u/agent/connector/variables" && c.Body.Contains("\"Value\":\"100\""));
        using var db = host.Services.GetRequiredService<AppDBContext>();
        Assert.Equal("100", db.ConnectorVariables.Single(v => v.ConnectorId == 11 && v.AttributeKey == "max_file_size_mb").Value);
    }
}
