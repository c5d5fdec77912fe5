using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;

namespace ObmeNo.Tests.Sipy;

/// <summary>
/// The cloud as the SIPY connector meets it, on 127.0.0.1: it hands out one SIPY_AUDIO connector,
/// answers the call endpoints and records every request body and call-websocket text frame.
/// </summary>
public sealed class SipyTestCloud : IAsyncDisposable
{
    private readonly WebApplication _app;

    public ConcurrentQueue<(string Path, string Body)> Requests { get; } = new();
    public ConcurrentQueue<(string CallId, string Frame)> Frames { get; } = new();
    public string Url { get; }

    /// <param name="dropSocketAfter">When set, the first websocket of each call is closed after that many text frames.</param>
    public SipyTestCloud(JsonArray variables, int dropSocketAfter = 0)
    {
        var dropped = new ConcurrentDictionary<string, bool>();
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { ContentRootPath = Path.GetTempPath() });
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        _app = builder.Build();
        _app.UseWebSockets();
        var agent = new JsonObject
        {
            ["Name"] = "sipy-test", ["Version"] = 1,
            ["Connectors"] = new JsonArray(new JsonObject
            {
                ["Id"] = 11, ["Token"] = "sipy-conn", ["Name"] = "sipy-test", ["LogLevel"] = "Debug", ["Type"] = "SIPY_AUDIO",
                ["CronExpression"] = "0 0/5 * * * ?", ["active"] = true, ["Variables"] = variables,
            }),
        };
        _app.Use(async (context, next) =>
        {
            if (!context.WebSockets.IsWebSocketRequest)
                Requests.Enqueue((context.Request.Method + " " + context.Request.Path, await new StreamReader(context.Request.Body).ReadToEndAsync()));
            await next();
        });
        _app.MapPost("/u/agent/register", () => Results.Json(agent));
        _app.MapPost("/u/agent/info", () => Results.Json(agent));
        _app.MapPost("/u/agent/positions", () => Results.Json(new JsonArray(new JsonObject { ["Id"] = 1, ["Name"] = "Pos1", ["Identifier"] = "sipp" })));
        _app.MapPost("/u/agent/call", () => Results.Json(new JsonObject { ["Id"] = Guid.NewGuid().ToString(), ["PositionId"] = 1 }));
        _app.MapPost("/u/agent/call/{id}/reconnect", (string id) => id == "owned"
            ? Results.Json(new JsonObject { ["code"] = "CALL_OWNED_BY_OTHER_AGENT" }, statusCode: 409)
            : Results.Ok());
        _app.Map("/ws/agent/{id}", async (HttpContext context, string id) =>
        {
            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            var buffer = new byte[64 * 1024];
            while (socket.State == WebSocketState.Open)
            {
                var result = await socket.ReceiveAsync(buffer, CancellationToken.None);
                if (result.MessageType == WebSocketMessageType.Close)
                    await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
                else if (result.MessageType == WebSocketMessageType.Text)
                {
                    Frames.Enqueue((id, Encoding.UTF8.GetString(buffer, 0, result.Count)));
                    if (Frames.Count(f => f.CallId == id) == dropSocketAfter && dropped.TryAdd(id, true))
                        await socket.CloseOutputAsync(WebSocketCloseStatus.EndpointUnavailable, "dropped", CancellationToken.None);
                }
            }
        });
        _app.MapFallback(() => Results.Ok());
        _app.StartAsync().GetAwaiter().GetResult();
        Url = _app.Urls.First();
    }

    /// <summary>Bodies of the requests to a path, or under it when the path ends with '/'.</summary>
    public string[] Bodies(string path) => Requests
        .Where(r => path.EndsWith('/') ? r.Path.StartsWith(path) : r.Path == path).Select(r => r.Body).ToArray();

    public async Task WaitUntil(Func<bool> done, int seconds = 30)
    {
        for (var i = 0; i < seconds * 10 && !done(); i++)
            await Task.Delay(100);
    }

    public async ValueTask DisposeAsync() => await _app.DisposeAsync();
}

/// <summary>The agent as its start builds it, pointed at a <see cref="SipyTestCloud"/>.</summary>
public sealed class SipyAgentHost(SipyTestCloud cloud, params string[] props) : WebApplicationFactory<Program>
{
    public string StateDirectory { get; } = Directory.CreateTempSubdirectory("obmeno-sipy-").FullName;

    protected override IHost CreateHost(IHostBuilder builder)
    {
        var settings = new Dictionary<string, string?>
        {
            ["state-dir"] = StateDirectory, ["name"] = "sipy-test", ["token"] = "sipy-token",
            ["coach-host"] = cloud.Url, ["assist-host"] = cloud.Url,
        };
        if (props.Length > 0)
            settings["prop"] = props[0];
        builder.ConfigureHostConfiguration(config => config.AddInMemoryCollection(settings));
        return base.CreateHost(builder);
    }
}
