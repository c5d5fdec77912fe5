using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Http;
using ObmeNo.Configuration;
using ObmeNo.Core.Jobs;
using ObmeNo.Models.Data;
using Quartz;
using Xunit;

namespace ObmeNo.Tests.Core;

/// <summary>
/// The agent as its start builds it, with its state (database, data and logs) in a folder of its own.
/// Given a cloud, it starts with --token and every HTTP client it makes is answered by that cloud.
/// </summary>
public sealed class AgentHost(TestCloud? cloud = null, string? stateDirectory = null) : WebApplicationFactory<Program>
{
    public string StateDirectory { get; } = stateDirectory ?? Directory.CreateTempSubdirectory("obmeno-core-").FullName;

    protected override IHost CreateHost(IHostBuilder builder)
    {
        // Host settings reach Program.Main as "--key=value" arguments.
        var settings = new Dictionary<string, string?> { ["state-dir"] = StateDirectory };
        if (cloud != null)
        {
            settings["token"] = TestCloud.AgentToken;
            settings["coach-host"] = "http://127.0.0.1:9";
            builder.ConfigureServices(services => services.ConfigureAll<HttpClientFactoryOptions>(options =>
                options.HttpMessageHandlerBuilderActions.Add(handler => handler.PrimaryHandler = cloud)));
        }
        builder.ConfigureHostConfiguration(config => config.AddInMemoryCollection(settings));
        return base.CreateHost(builder);
    }
}

/// <summary>
/// The agent logs through the static Log.Logger, which each host's start replaces and its end
/// closes, so tests that watch a host's log run alone.
/// </summary>
[CollectionDefinition(nameof(AgentHost), DisableParallelization = true)]
public class AgentHostCollection;

[Collection(nameof(AgentHost))]
public class CoreJobsTests
{
    [Fact]
    public async Task AgentVariablesArePersistedAndReachTheSharedMonitoringConfiguration()
    {
        using var host = new AgentHost();
        var client = host.CreateClient();

        var post = await client.PostAsJsonAsync("/api/agent/variables", new Dictionary<string, string> { ["disable_log_uploads"] = "true" });
        var variables = await client.GetFromJsonAsync<JsonElement>("/api/agent/variables");

        Assert.Equal(HttpStatusCode.OK, post.StatusCode);
        Assert.Contains(variables.EnumerateArray(), v => v.GetProperty("attributeKey").GetString() == "disable_log_uploads"
                                                          && v.GetProperty("value").GetString() == "true");
        Assert.True(host.Services.GetRequiredService<MonitoringConfiguration>().DisableLogUploads);
        Assert.True(File.Exists(Path.Combine(host.StateDirectory, "database.db")));
    }

    [Fact]
    public async Task TheDatabaseCleanupJobRunsThroughTheJobFactoryWhenTriggeredAndDropsOldItemLogs()
    {
        using var host = new AgentHost();
        var client = host.CreateClient();
        using (var db = host.Services.GetRequiredService<AppDBContext>())
        {
            db.ConnectorItemLogs.AddRange(
                new ConnectorItemLog { ConnectorId = 1, Key = "old", CreatedAt = DateTime.UtcNow.AddDays(-3) },
                new ConnectorItemLog { ConnectorId = 1, Key = "new", CreatedAt = DateTime.UtcNow });
            await db.SaveChangesAsync();
        }
        var scheduler = host.Services.GetRequiredService<IScheduler>();
        await scheduler.ScheduleJob(
            JobBuilder.Create<DatabaseCleanupJob>().WithIdentity("DatabaseCleanup", "Agent").Build(),
            TriggerBuilder.Create().StartAt(DateTimeOffset.UtcNow.AddDays(1)).Build());

        var list = await client.GetStringAsync("/api/jobs/list");
        var trigger = await client.GetAsync("/api/jobs/trigger/Agent.DatabaseCleanup");

        Assert.Contains("DatabaseCleanup", list);
        Assert.Equal(HttpStatusCode.OK, trigger.StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/api/jobs/trigger/Agent.Missing")).StatusCode);
        string[] keys = [];
        for (var i = 0; i < 50 && keys.Length != 1; i++)
        {
            await Task.Delay(100);
            using var db = host.Services.GetRequiredService<AppDBContext>();
            keys = db.ConnectorItemLogs.Select(l => l.Key).ToArray();
        }
        Assert.Equal(["new"], keys);
    }

    [Fact]
    public async Task ConnectivityChecksReachALocalEndpointAndReportAClosedOne()
    {
        using var host = new AgentHost();
        var client = host.CreateClient();
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var open = ((IPEndPoint)listener.LocalEndpoint).Port;
        var closedListener = new TcpListener(IPAddress.Loopback, 0);
        closedListener.Start();
        var closed = ((IPEndPoint)closedListener.LocalEndpoint).Port;
        closedListener.Stop();

        async Task<JsonElement> Test(int port) => await (await client.PostAsJsonAsync("/api/connectivity/test-service",
            new { Name = "local", Host = "127.0.0.1", Port = port, RequiresSSL = false, TimeoutMs = 2000 })).Content.ReadFromJsonAsync<JsonElement>();
        var reached = await Test(open);
        var refused = await Test(closed);
        var dns = await client.GetFromJsonAsync<JsonElement>("/api/connectivity/test-dns/localhost");

        Assert.True(reached.GetProperty("isAccessible").GetBoolean());
        Assert.False(refused.GetProperty("isAccessible").GetBoolean());
        Assert.False(string.IsNullOrEmpty(refused.GetProperty("errorMessage").GetString()));
        Assert.True(dns.GetProperty("isResolved").GetBoolean());
        Assert.Equal("us-gov", await client.GetStringAsync("/api/connectivity/data-center"));
    }

    [Fact]
    public async Task SerialPortsListThePseudoTerminalsOfASocatPair()
    {
        using var host = new AgentHost();
        var link = Path.Combine(host.StateDirectory, "tty-a");
        using var socat = System.Diagnostics.Process.Start("socat", $"pty,raw,echo=0,link={link} pty,raw,echo=0");
        try
        {
            for (var i = 0; i < 50 && !File.Exists(link); i++)
                await Task.Delay(100);
            var pty = new FileInfo(link).LinkTarget;

            var ports = await host.CreateClient().GetFromJsonAsync<JsonElement>("/api/serialport");

            Assert.Contains(ports.EnumerateArray(), p => p.GetProperty("name").GetString() == pty);
        }
        finally
        {
            socat.Kill();
        }
    }

    [Fact]
    public async Task TheLogHubStreamsTheAgentsLogToItsListeners()
    {
        // A host that ended before closes the static logger when its Main returns; once that is done,
        // it cannot close the logger this host's start sets.
        SpinWait.SpinUntil(() => ReferenceEquals(Serilog.Log.Logger, Serilog.Core.Logger.None), TimeSpan.FromSeconds(10));
        using var host = new AgentHost();
        host.CreateClient();
        var received = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        await using var connection = new HubConnectionBuilder()
            .WithUrl(new Uri(host.Server.BaseAddress, "logHub"), options => options.HttpMessageHandlerFactory = _ => host.Server.CreateHandler())
            .Build();
        connection.On<JsonElement>("ReceiveLog", log =>
        {
            if (log.GetProperty("message").GetString()!.Contains("hub test line"))
                received.TrySetResult(log);
        });
        await connection.StartAsync();

        // The hub puts a connection into its listeners' group only after the handshake that ends
        // StartAsync, so the line is written again until it arrives.
        for (var waited = 0; !received.Task.IsCompleted && waited < 10_000; waited += 200)
        {
            Serilog.Log.Warning("hub test line {Number}", 42);
            await Task.WhenAny(received.Task, Task.Delay(200));
        }

        var log = await received.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal("Warning", log.GetProperty("level").GetString());
    }
}
