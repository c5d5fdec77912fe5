using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using ObmeNo.Connectors.CAD.CentralSquareEnterprise;
using ObmeNo.Core;
using ObmeNo.Core.Connections;
using ObmeNo.Models.AppConnect;
using ObmeNo.Tests.Core;
using ObmeNo.Tests.CstWorker;
using Xunit;

namespace ObmeNo.Tests.Cad;

[Collection(nameof(AgentHost))]
public sealed class CadLocalApiTests
{
    [Fact]
    public async Task CadCallsNotFromTheHubAreRefusedAndAHubCreateReachesTheWriteConnectorsWorker()
    {
        await using var worker = new WorkerHostTests.Worker(Path.GetTempPath());
        using var host = new AgentHost().WithWebHostBuilder(b => b.ConfigureTestServices(s =>
            s.AddSingleton<ICstWorkerLauncher>(new Launcher(() => new WorkerHostTests.PipeProcess(worker)))));
        var client = host.CreateClient();
        var create = new { operationId = "op1", problemNatureName = "Fire", location = "1 Main St", referenceId = "r1" };

        var direct = await client.PostAsJsonAsync("/api/cad/incident/create", create);
        var directFetch = await client.PostAsJsonAsync("/api/cad/incident/fetch", new { });
        var directNarrative = await client.PostAsJsonAsync("/api/cad/narrative", new { operationId = "op2", cadIncidentId = "42", text = "t" });

        await host.Services.GetRequiredService<ConnectorManager>().UpdateConnectors(new AgentDto
        {
            Name = "cad", Version = 1, ProductVersion = "1",
            Connectors = [new() { Id = 1, Token = "t", Name = "cse", LogLevel = "Information", Type = "CENTRAL_SQUARE_ENTERPRISE", CronExpression = "", IsActive = true,
                Variables = [new() { ConnectorId = 1, AttributeKey = "cad_service_account", TypeName = "string", Caption = "", Value = "svc" }] }]
        });
        var key = host.Services.GetRequiredService<LocalApiCallerKey>();
        HttpResponseMessage hub;
        var waited = 0;
        do
        {
            await Task.Delay(100);
            using var request = new HttpRequestMessage(HttpMethod.Post, "/api/cad/incident/create") { Content = JsonContent.Create(create) };
            request.Headers.Add(LocalApiCallerKey.KeyHeader, key.Value);
            request.Headers.Add(LocalApiCallerKey.ConnectorHeader, "1");
            hub = await client.SendAsync(request);
        }
        while (hub.StatusCode == HttpStatusCode.ServiceUnavailable && (waited += 100) < 10_000);
        var created = await hub.Content.ReadFromJsonAsync<JsonElement>();

        Assert.Equal([HttpStatusCode.Forbidden, HttpStatusCode.Forbidden, HttpStatusCode.Forbidden],
            [direct.StatusCode, directFetch.StatusCode, directNarrative.StatusCode]);
        Assert.Equal(HttpStatusCode.OK, hub.StatusCode);
        Assert.Equal("42", created.GetProperty("cadIncidentId").GetString());
        Assert.Contains("create 1 Main St r1", worker.Session.Calls);
    }

    [Fact]
    public async Task TheConnectionsHubReachesTheLocalApiAndRecordsThroughEachConnectorsOwnConnection()
    {
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        var connections = new ConcurrentDictionary<string, string>();
        builder.Services.AddSignalR();
        builder.Services.AddSingleton(connections);
        await using var hub = builder.Build();
        hub.MapHub<ConnectionsHub>("/hubs/connections");
        await hub.StartAsync();

        Environment.SetEnvironmentVariable("ConnectionsHub__Url", hub.Urls.First() + "/hubs/connections");
        using var host = new AgentHost();
        host.UseKestrel(0);
        try
        {
            host.StartServer();
        }
        finally
        {
            Environment.SetEnvironmentVariable("ConnectionsHub__Url", null);
        }
        await host.Services.GetRequiredService<ConnectorManager>().UpdateConnectors(new AgentDto
        {
            Name = "cad", Version = 1, ProductVersion = "1",
            Connectors = [new() { Id = 4, Token = "arms-token", Name = "arms", LogLevel = "Information", Type = "ARMS_API", CronExpression = "0 0 0 1 1 ? 2099", IsActive = true, Variables = [] }]
        });
        for (var waited = 0; !connections.ContainsKey("arms-token") && waited < 10_000; waited += 100)
            await Task.Delay(100);
        var client = hub.Services.GetRequiredService<IHubContext<ConnectionsHub>>().Clients.Client(connections["arms-token"]);

        var write = await client.InvokeAsync<JsonElement>("InvokeLocalApi",
            new { method = "POST", path = "/api/cad/narrative", body = new { operationId = "op", cadIncidentId = "7", text = "t" } }, default);
        var record = await client.InvokeAsync<JsonElement>("FetchLocalRecord", new { kind = "incident" }, default);

        // ARMS reads incidents and writes none: the dispatcher answers for connector 4 that it cannot.
        Assert.Equal(501, write.GetProperty("statusCode").GetInt32());
        Assert.Contains("not_supported_by_vendor", write.GetProperty("body").GetString());
        Assert.Equal("not_supported_by_vendor", record.GetProperty("error").GetString());
    }

    [Fact]
    public async Task TheConnectionsHubClientTriesAgainWhenItsFirstLinkDropsBeforeTheHandshake()
    {
        var connected = new TaskCompletionSource();
        await using var hub = await StartLinkHub(async (link, context, socket) =>
        {
            if (link == 1)
            {
                context.Abort();
                return;
            }
            await Receive(socket);
            await Send(socket, "{}");
            connected.TrySetResult();
            while (await Receive(socket) != null) { }
        });

        using var host = await StartAgentOn(hub);

        // The second attempt comes 10 seconds after the first.
        await connected.Task.WaitAsync(TimeSpan.FromSeconds(25));
    }

    [Fact]
    public async Task TheConnectionsHubClientHeartbeatsOnAfterTheLinkClosesUnderAHeartbeat()
    {
        var heartbeatOnSecondLink = new TaskCompletionSource();
        await using var hub = await StartLinkHub(async (link, context, socket) =>
        {
            await Receive(socket);
            await Send(socket, "{}");
            while (await Receive(socket) is { } message)
            {
                if (!message.Contains("\"Heartbeat\""))
                    continue;
                // The first link is closed normally while its heartbeat waits for an answer.
                if (link == 1)
                {
                    await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, default);
                    return;
                }
                var invocation = message.Split('\u001e').First(m => m.Contains("\"Heartbeat\""));
                var id = JsonDocument.Parse(invocation).RootElement.GetProperty("invocationId").GetString();
                await Send(socket, $$"""{"type":3,"invocationId":"{{id}}"}""");
                heartbeatOnSecondLink.TrySetResult();
            }
        });

        using var host = await StartAgentOn(hub, heartbeatSeconds: "5");

        await heartbeatOnSecondLink.Task.WaitAsync(TimeSpan.FromSeconds(25));
    }

    /// <summary>
    /// An endpoint at /hubs/connections that speaks the hub's JSON protocol over WebSockets itself, so a
    /// test can end a link where a restart or a proxy would; links are counted from 1.
    /// </summary>
    private static async Task<WebApplication> StartLinkHub(Func<int, HttpContext, WebSocket, Task> serve)
    {
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        var hub = builder.Build();
        hub.UseWebSockets();
        var links = 0;
        hub.MapPost("/hubs/connections/negotiate", () => Results.Text(
            """{"connectionId":"c","negotiateVersion":0,"availableTransports":[{"transport":"WebSockets","transferFormats":["Text"]}]}""",
            "application/json"));
        hub.Map("/hubs/connections", async context =>
            await serve(Interlocked.Increment(ref links), context, await context.WebSockets.AcceptWebSocketAsync()));
        await hub.StartAsync();
        return hub;
    }

    /// <summary>The agent with ConnectionsHub:Url at the hub and one active connector.</summary>
    private static async Task<AgentHost> StartAgentOn(WebApplication hub, string? heartbeatSeconds = null)
    {
        Environment.SetEnvironmentVariable("ConnectionsHub__Url", hub.Urls.First() + "/hubs/connections");
        Environment.SetEnvironmentVariable("ConnectionsHub__HeartbeatIntervalSeconds", heartbeatSeconds);
        var host = new AgentHost();
        host.UseKestrel(0);
        try
        {
            host.StartServer();
        }
        finally
        {
            Environment.SetEnvironmentVariable("ConnectionsHub__Url", null);
            Environment.SetEnvironmentVariable("ConnectionsHub__HeartbeatIntervalSeconds", null);
        }
        await host.Services.GetRequiredService<ConnectorManager>().UpdateConnectors(new AgentDto
        {
            Name = "cad", Version = 1, ProductVersion = "1",
            Connectors = [new() { Id = 4, Token = "arms-token", Name = "arms", LogLevel = "Information", Type = "ARMS_API", CronExpression = "0 0 0 1 1 ? 2099", IsActive = true, Variables = [] }]
        });
        return host;
    }

    /// <summary>One text message, or null once the link is closed.</summary>
    private static async Task<string?> Receive(WebSocket socket)
    {
        var buffer = new byte[4096];
        var text = new StringBuilder();
        WebSocketReceiveResult result;
        do
        {
            try
            {
                result = await socket.ReceiveAsync(buffer, default);
            }
            catch (WebSocketException)
            {
                return null;
            }
            if (result.MessageType == WebSocketMessageType.Close)
                return null;
            text.Append(Encoding.UTF8.GetString(buffer, 0, result.Count));
        }
        while (!result.EndOfMessage);
        return text.ToString();
    }

    private static Task Send(WebSocket socket, string message) =>
        socket.SendAsync(Encoding.UTF8.GetBytes(message + "\u001e"), WebSocketMessageType.Text, true, default);

    /// <summary>The hub, knowing each connection by the connector token it presented.</summary>
    private sealed class ConnectionsHub(ConcurrentDictionary<string, string> connections) : Hub
    {
        public override Task OnConnectedAsync()
        {
            var bearer = Context.GetHttpContext()!.Request.Headers["X-GW-AUTHORIZATION"].ToString();
            connections[bearer["Bearer ".Length..]] = Context.ConnectionId;
            return Task.CompletedTask;
        }

        public void Heartbeat() { }
    }

    private sealed class Launcher(Func<ICstWorkerProcess> start) : ICstWorkerLauncher
    {
        public ICstWorkerProcess Start(string cadInstallPath) => start();
    }
}
