// Stand-in for the cloud service ObmeNo talks to: the Coach host (--coach-host), the Assist host
// (--assist-host) and the Connections host (Connections:BaseUrl, ConnectionsHub:Url). A plain
// ASP.NET Core program for 127.0.0.1 that serves the calls the agent makes, hands out the agent
// definition from a JSON file given at its start, stores every request body, upload and websocket
// frame under a folder (one file each, named by time and path) and logs one line per call. It
// decides nothing for the agent beyond what that file says.
//
//   dotnet run --project stubs/Cloud -- --definition agent.json --store <folder> --urls http://127.0.0.1:5090
//
// The definition file (re-read when it changes; a higher Version makes the agent sync):
//   { "Token": agent token, "Name", "Version", "Connectors": [ConnectorDto as AgentDto.cs declares it],
//     "Positions": [Position], "RadioTelephonyPositions": [Position], "Poll": agents/v1/poll reply,
//     "Upgrades": { "Authority": upgrade-authorization reply, "Catalog": catalog page, "NextCursor",
//                   "ReleaseSet": release-sets reply, "Bootstrap": bootstrap reply,
//                   "ArtifactFolder": folder served at /artifacts/{name} },
//     "Capture": { "EnrollmentCode", "Definition", "ConfigurationToken", "DeliveryToken",
//                  "LeaseSeconds", "Sources", "ReceiptKey" },
//     "RefusePostInfo": true to refuse POST /u/agent/info (the agent falls back to GET) }
// --drop-call-socket-after <n>: the first /ws/agent/{id} socket of each call is closed by the
// stand-in after n frames (a dropped call websocket; the agent's reconnect opens the next one).
// The ConnectionsHub (SignalR) is at /hubs/connections; connectors connect with their token.
// POST /connections/{connectorId}/InvokeLocalApi (or FetchLocalRecord) with a JSON body makes the
// hub call that method on the agent connected with that connector's token and answers its result.

using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.SignalR;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning).AddFilter("Microsoft.Hosting.Lifetime", LogLevel.Information);
builder.Services.AddSignalR();
var definitionFile = Path.GetFullPath(builder.Configuration["definition"]
    ?? throw new ArgumentException("--definition <file> is required"));
if (!File.Exists(definitionFile))
    throw new FileNotFoundException("The definition file does not exist", definitionFile);
var definition = new Definition(definitionFile);
var store = new Store(builder.Configuration["store"] ?? "cloud-store");
builder.Services.AddSingleton(definition).AddSingleton(store).AddSingleton<HubConnections>();
var app = builder.Build();
app.UseWebSockets();

app.Use(async (context, next) =>
{
    var request = context.Request;
    var path = request.Path.Value ?? "/";
    var file = await store.SaveBodyAsync(request, path);
    if (file is not null)
    {
        request.Body = File.OpenRead(file);
        context.Response.RegisterForDisposeAsync(request.Body);
    }
    var allowed = definition.TokensFor(path, out var header);
    var failed = false;
    try
    {
        if (allowed is not null && !(Definition.Bearer(request.Headers[header]) is { } token && allowed.Contains(token)))
            context.Response.StatusCode = StatusCodes.Status401Unauthorized;
        else
            await next();
    }
    catch
    {
        failed = true;
        throw;
    }
    finally
    {
        Log($"{request.Method} {path}{request.QueryString} -> {(failed ? 500 : context.Response.StatusCode)}"
            + (file is null ? "" : $" stored {Path.GetFileName(file)}"));
    }
});

// Coach host
app.MapPost("/u/agent/register", () => Results.Json(definition.AgentReply()));
// "RefusePostInfo": true in the file answers the POST with 405, as a server without it does.
app.MapMethods("/u/agent/info", ["GET", "POST"], (HttpRequest request) =>
    HttpMethods.IsPost(request.Method) && definition.Section("RefusePostInfo")?.GetValue<bool>() == true
        ? Results.StatusCode(StatusCodes.Status405MethodNotAllowed)
        : Results.Json(definition.AgentReply()));
app.MapPut("/u/agent/connector/variables", () => Results.Ok());
app.MapPost("/u/agent/temp", async (HttpRequest request) =>
    TempUpload(request, (await Body(request))?["Filename"]?.ToString()));
app.MapPost("/u/agent/cad-broker/temp", (HttpRequest request) => TempUpload(request, "cad-broker.jsonl"));
app.MapPost("/u/agent/diagnostic/temp", async (HttpRequest request) =>
    TempUpload(request, (await Body(request)) is { } body ? $"{body["Category"]}-{body["Filename"]}" : null));
// The CFS audio record is handed back as the agent sent it.
app.MapPost("/u/agent/upload/cfsaudio/{objectKey}", async (HttpRequest request) =>
    Results.Text(await new StreamReader(request.Body).ReadToEndAsync(), "application/json"));
app.MapPost("/u/agent/upload/diagnostic", () => Results.Ok());
// The temp upload URLs handed out above point here; the body is stored by the middleware.
app.MapPut("/upload/{**objectKey}", () => Results.Ok());
app.MapGet("/health", () => Results.Text("Healthy"));

// Assist host
app.MapPost("/u/agent/call", async (HttpRequest request) => Results.Json(new JsonObject
{
    ["Id"] = Guid.NewGuid().ToString(),
    ["PositionId"] = (await Body(request))?["PositionId"]?.DeepClone() ?? 0,
}));
app.MapPost("/u/agent/call/register", () => Results.Ok());
app.MapPost("/u/agent/call/{id}/reconnect", () => Results.Ok());
app.MapMethods("/u/agent/call/{id}/cdr", ["PATCH"], () => Results.Ok());
app.MapPost("/u/agent/location/record", () => Results.Ok());
app.MapPost("/u/agent/language-line/transfer-attempt", () => Results.Ok());
app.MapPost("/u/agent/positions", () => Results.Json(definition.Section("Positions") ?? new JsonArray()));
app.MapPost("/u/agent/positions/radio-telephony", () =>
    Results.Json(definition.Section("RadioTelephonyPositions") ?? definition.Section("Positions") ?? new JsonArray()));
var dropCallSocketAfter = builder.Configuration.GetValue<int?>("drop-call-socket-after");
var droppedCallSockets = new ConcurrentDictionary<string, bool>();
app.Map("/ws/agent/{id}", async (HttpContext context, string id) =>
{
    if (!context.WebSockets.IsWebSocketRequest)
        return Results.BadRequest();
    using var socket = await context.WebSockets.AcceptWebSocketAsync();
    var frames = 0;
    var buffer = new byte[64 * 1024];
    using var message = new MemoryStream();
    try
    {
        while (socket.State == WebSocketState.Open)
        {
            var result = await socket.ReceiveAsync(buffer, context.RequestAborted);
            if (result.MessageType == WebSocketMessageType.Close)
            {
                await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
                break;
            }
            message.Write(buffer, 0, result.Count);
            if (!result.EndOfMessage)
                continue;
            var text = result.MessageType == WebSocketMessageType.Text;
            await File.WriteAllBytesAsync(store.NewPath("WS", $"/ws/agent/{id}", text ? ".json" : ".bin"), message.ToArray());
            message.SetLength(0);
            frames++;
            if (frames == dropCallSocketAfter && droppedCallSockets.TryAdd(id, true))
            {
                await socket.CloseOutputAsync(WebSocketCloseStatus.EndpointUnavailable, "dropped by the stand-in", CancellationToken.None);
                Log($"WS /ws/agent/{id} dropped after {frames} frames");
                break;
            }
        }
    }
    catch (Exception e) when (e is WebSocketException or OperationCanceledException)
    {
    }
    Log($"WS /ws/agent/{id} closed after {frames} frames");
    return Results.Empty;
});

// Connections host
// Connector upgrade catalog (the connector lab): the Coach's authority and the catalog's replies
// come from the definition's "Upgrades" section as they stand; a missing one answers 404.
app.MapGet("/u/agent/upgrade-authorization", () => Upgrades("Authority"));
app.MapPost("/upgrades/v1/catalog", (HttpResponse response) =>
{
    if (definition.Section("Upgrades")?["NextCursor"] is { } cursor)
        response.Headers["X-GW-Catalog-Next-Cursor"] = cursor.ToString();
    return Upgrades("Catalog");
});
app.MapPost("/upgrades/v1/release-sets", () => Upgrades("ReleaseSet"));
app.MapPost("/upgrades/v1/bootstrap", () => Upgrades("Bootstrap"));
app.MapGet("/artifacts/{name}", (string name) =>
    definition.Section("Upgrades")?["ArtifactFolder"]?.ToString() is { } folder && File.Exists(Path.Combine(folder, Path.GetFileName(name)))
        ? Results.File(Path.Combine(folder, Path.GetFileName(name)), "application/zip")
        : Results.NotFound());
IResult Upgrades(string name) => definition.Section("Upgrades")?[name] is { } reply ? Results.Json(reply) : Results.NotFound();

app.MapPost("/agents/v1/poll", () => Results.Json(definition.Section("Poll") ?? new JsonObject()));
app.MapPost("/cad/v1/incident-fetches/{operationId}/result", () => Results.Ok());
app.MapPost("/cad/v1/incident-fetches/{operationId}/repair", () => Results.Json(new JsonObject()));
app.MapHub<ConnectionsHub>("/hubs/connections");
app.MapPost("/connections/{connectorId:int}/{method}", async (int connectorId, string method, HttpRequest request,
    IHubContext<ConnectionsHub> hub, HubConnections connections) =>
{
    if (method is not ("InvokeLocalApi" or "FetchLocalRecord"))
        return Results.NotFound();
    if (!connections.ByConnector.TryGetValue(connectorId, out var connectionId))
        return Results.NotFound(new { error = $"connector {connectorId} is not connected to the hub" });
    var argument = await JsonSerializer.DeserializeAsync<JsonElement>(request.Body);
    using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(2));
    var reply = await hub.Clients.Client(connectionId).InvokeAsync<JsonElement>(method, argument, timeout.Token);
    await File.WriteAllTextAsync(store.NewPath("HUB", $"/{method}/{connectorId}/result", ".json"), reply.GetRawText());
    return Results.Json(reply);
});

// Radio capture, on the Connections host
app.MapPost("/radio/capture/v1/enroll", async (HttpRequest request) =>
    definition.Section("Capture") is JsonObject capture
    && (await Body(request))?["enrollmentCode"]?.ToString() == capture["EnrollmentCode"]?.ToString()
        ? Results.Json(new JsonObject
        {
            ["definition"] = capture["Definition"]?.DeepClone(),
            ["configurationToken"] = capture["ConfigurationToken"]?.DeepClone(),
            ["deliveryToken"] = capture["DeliveryToken"]?.DeepClone(),
        })
        : Results.NotFound());
app.MapGet("/radio/capture/v1/configuration", () => Results.Json(new JsonObject
{
    ["definition"] = definition.Section("Capture")?["Definition"]?.DeepClone(),
    ["leaseSeconds"] = definition.Section("Capture")?["LeaseSeconds"]?.DeepClone() ?? 60,
}));
app.MapGet("/radio/capture/v1/setup/sources", () =>
    definition.Section("Capture")?["Sources"] is { } sources ? Results.Json(sources.DeepClone()) : Results.NotFound());
app.MapPost("/radio/capture/v1/status/session", () => Results.Json(new JsonObject
{
    ["sessionId"] = Guid.NewGuid(),
    ["issuedAt"] = DateTimeOffset.UtcNow,
    ["reportIntervalSeconds"] = 30,
}));
app.MapPost("/radio/capture/v1/status", () => Results.NoContent());
app.MapPost("/radio/capture/v1/transmissions", () => Results.Accepted());
var bundles = new ConcurrentDictionary<string, JsonObject>();
app.MapPut("/radio/capture/v1/archive/bundles/{bundleId}", async (string bundleId, HttpRequest request) =>
{
    var roles = new JsonObject();
    foreach (var (role, value) in (await Body(request))?["roles"] as JsonObject ?? new JsonObject())
        roles[role] = new JsonObject
        {
            ["length"] = value?["length"]?.DeepClone(), ["sha256"] = value?["sha256"]?.DeepClone(),
            ["receivedLength"] = 0L, ["complete"] = false,
        };
    var created = bundles.TryAdd(bundleId, new JsonObject
    {
        ["bundleId"] = bundleId, ["state"] = "receiving",
        ["archiveExpiresAt"] = DateTimeOffset.UtcNow.AddDays(7).ToUnixTimeSeconds(),
        ["commitRevision"] = null, ["roles"] = roles, ["receiptReady"] = false,
    });
    var status = bundles[bundleId];
    return Results.Json(status, statusCode: created ? 201 : 200);
});
app.MapPut("/radio/capture/v1/archive/bundles/{bundleId}/roles/{role}/parts/{offset:long}",
    (string bundleId, string role, long offset, HttpRequest request) =>
    {
        if (!bundles.TryGetValue(bundleId, out var status) || status["roles"]?[role] is not JsonObject entry)
            return Results.NotFound(new { code = "ARCHIVE_NOT_FOUND" });
        lock (status)
        {
            var received = Math.Max((long?)entry["receivedLength"] ?? 0, offset + (request.ContentLength ?? 0));
            entry["receivedLength"] = received;
            entry["complete"] = received >= ((long?)entry["length"] ?? long.MaxValue);
            return Results.Json(new JsonObject
            {
                ["role"] = role, ["receivedLength"] = received, ["complete"] = entry["complete"]!.DeepClone(),
            });
        }
    });
app.MapGet("/radio/capture/v1/archive/bundles/{bundleId}", (string bundleId) =>
    bundles.TryGetValue(bundleId, out var status) ? Results.Json(status) : Results.NotFound(new { code = "ARCHIVE_NOT_FOUND" }));
// Once every role is complete the receipt is a compact JWS over the bundle status, signed with
// HMAC-SHA256 under Capture.ReceiptKey from the file (a stand-in key, not the service's); until
// then it is pending. The stand-in keeps no trust registry.
app.MapGet("/radio/capture/v1/archive/bundles/{bundleId}/receipt", (string bundleId) =>
{
    if (!bundles.TryGetValue(bundleId, out var status))
        return Results.Json(new { code = "ARCHIVE_NOT_FOUND" }, statusCode: 404);
    lock (status)
    {
        if ((status["roles"] as JsonObject)!.Any(role => role.Value?["complete"]?.GetValue<bool>() != true))
            return Results.Json(new { code = "ARCHIVE_PENDING" }, statusCode: 202);
        status["state"] = "committed";
        status["receiptReady"] = true;
        static string B64(byte[] value) => Convert.ToBase64String(value).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        var signed = B64(JsonSerializer.SerializeToUtf8Bytes(new { alg = "HS256", typ = "JWT" })) + "." + B64(Encoding.UTF8.GetBytes(status.ToJsonString()));
        var key = Encoding.UTF8.GetBytes(definition.Section("Capture")?["ReceiptKey"]?.ToString() ?? "stand-in receipt key");
        return Results.Text(signed + "." + B64(HMACSHA256.HashData(key, Encoding.ASCII.GetBytes(signed))), "application/jose");
    }
});
app.MapGet("/radio/capture/v1/archive/trust-registry", () =>
    Results.Json(new { code = "ARCHIVE_UNSUPPORTED" }, statusCode: 501));

app.Run();

static async Task<JsonNode?> Body(HttpRequest request)
{
    try
    {
        return await JsonNode.ParseAsync(request.Body, new JsonNodeOptions { PropertyNameCaseInsensitive = true });
    }
    catch (JsonException)
    {
        return null;
    }
}

static IResult TempUpload(HttpRequest request, string? filename)
{
    var objectKey = Guid.NewGuid().ToString("N") + (filename is null ? "" : "-" + Store.Safe(filename));
    return Results.Json(new JsonObject
    {
        ["url"] = $"{request.Scheme}://{request.Host}/upload/{objectKey}",
        ["objectKey"] = objectKey,
    });
}

static void Log(string line) => Console.WriteLine($"{DateTime.UtcNow:HH:mm:ss.fff} {line}");

/// <summary>The agent definition file, read again whenever its write time changes.</summary>
sealed class Definition(string path)
{
    private readonly object _gate = new();
    private DateTime _stamp;
    private JsonObject _current = new();

    private JsonObject Current
    {
        get
        {
            lock (_gate)
            {
                var stamp = File.GetLastWriteTimeUtc(path);
                if (stamp == _stamp)
                    return _current;
                try
                {
                    _current = JsonNode.Parse(File.ReadAllText(path),
                        new JsonNodeOptions { PropertyNameCaseInsensitive = true })!.AsObject();
                    _stamp = stamp;
                    Console.WriteLine($"Definition {path}: agent {_current["Name"]}, version {_current["Version"]}, "
                        + $"{(_current["Connectors"] as JsonArray)?.Count ?? 0} connectors");
                }
                catch (Exception e) when (e is IOException or JsonException or InvalidOperationException)
                {
                    Console.WriteLine($"Definition {path} not read ({e.Message}); keeping the previous one");
                }
                return _current;
            }
        }
    }

    public JsonNode? Section(string name) => Current[name]?.DeepClone();

    /// <summary>AgentDto: Name, Version and Connectors, as the file gives them.</summary>
    public JsonObject AgentReply()
    {
        var current = Current;
        return new JsonObject
        {
            ["Name"] = current["Name"]?.DeepClone(),
            ["Version"] = current["Version"]?.DeepClone() ?? 0,
            ["Connectors"] = current["Connectors"]?.DeepClone() ?? new JsonArray(),
        };
    }

    public int? ConnectorFor(string? token) => (Current["Connectors"] as JsonArray ?? new JsonArray())
        .FirstOrDefault(c => token is not null && c?["Token"]?.ToString() == token)?["Id"]?.GetValue<int>();

    /// <summary>
    /// The tokens a path accepts and the header that carries them; null where the real service
    /// checks none (presigned uploads, the call websocket, health) or the stand-in's own POST.
    /// </summary>
    public HashSet<string>? TokensFor(string path, out string header)
    {
        header = "X-GW-AUTHORIZATION";
        var current = Current;
        var agent = current["Token"]?.ToString();
        var capture = current["Capture"];
        HashSet<string> Of(params string?[] tokens) => tokens.Where(t => t is not null).ToHashSet()!;
        if (path is "/u/agent/register" or "/u/agent/info")
            return Of(agent);
        if (path.StartsWith("/u/") || path.StartsWith("/cad/") || path.StartsWith("/hubs/"))
            return Of([agent, .. (current["Connectors"] as JsonArray ?? new JsonArray()).Select(c => c?["Token"]?.ToString())]);
        if (path.StartsWith("/upgrades/"))
            return Of(agent);
        if (path == "/agents/v1/poll")
        {
            header = "X-CYDAREL-AUTHORIZATION";
            return Of(agent);
        }
        if (path.StartsWith("/radio/capture/v1/status"))
        {
            header = "X-CYDAREL-AUTHORIZATION";
            return Of(capture?["ConfigurationToken"]?.ToString());
        }
        if (path.StartsWith("/radio/capture/v1/archive/") || path == "/radio/capture/v1/transmissions")
            return Of(capture?["DeliveryToken"]?.ToString());
        if (path.StartsWith("/radio/capture/v1/") && path != "/radio/capture/v1/enroll")
            return Of(capture?["ConfigurationToken"]?.ToString());
        return null;
    }

    public static string? Bearer(string? value) =>
        value is not null && value.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? value[7..].Trim() : null;
}

/// <summary>The folder every request body, upload and websocket frame is written to.</summary>
sealed class Store
{
    private readonly string _folder;
    private long _sequence;

    public Store(string folder)
    {
        _folder = Path.GetFullPath(folder);
        Directory.CreateDirectory(_folder);
        Console.WriteLine($"Storing requests under {_folder}");
    }

    public string NewPath(string method, string path, string extension) => Path.Combine(_folder,
        $"{DateTime.UtcNow:yyyyMMdd-HHmmss.fff}-{Interlocked.Increment(ref _sequence):D5}-{method}{Safe(path)}{extension}");

    public static string Safe(string value)
    {
        var safe = new string(value.Select(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' ? c : '_').ToArray());
        return safe.Length > 120 ? safe[..120] : safe;
    }

    /// <summary>Writes the request body to its own file; null when the request has none.</summary>
    public async Task<string?> SaveBodyAsync(HttpRequest request, string path)
    {
        if (request.ContentLength is 0 || (request.ContentLength is null && !request.Headers.TransferEncoding.Any()))
            return null;
        var json = request.ContentType?.Contains("json", StringComparison.OrdinalIgnoreCase) == true;
        var file = NewPath(request.Method, path, json ? ".json" : ".bin");
        await using (var output = File.Create(file))
            await request.Body.CopyToAsync(output);
        if (new FileInfo(file).Length > 0)
            return file;
        File.Delete(file);
        return null;
    }
}

/// <summary>Which hub connection belongs to which connector, by the token it connected with.</summary>
sealed class HubConnections
{
    public ConcurrentDictionary<int, string> ByConnector { get; } = new();
}

/// <summary>The ConnectionsHub: connectors connect with their token and send Heartbeat.</summary>
sealed class ConnectionsHub(Definition definition, HubConnections connections) : Hub
{
    public override Task OnConnectedAsync()
    {
        var token = Definition.Bearer(Context.GetHttpContext()?.Request.Headers["X-GW-AUTHORIZATION"]);
        if (definition.ConnectorFor(token) is { } connectorId)
        {
            connections.ByConnector[connectorId] = Context.ConnectionId;
            Console.WriteLine($"{DateTime.UtcNow:HH:mm:ss.fff} HUB connector {connectorId} connected ({Context.ConnectionId})");
        }
        return Task.CompletedTask;
    }

    public override Task OnDisconnectedAsync(Exception? exception)
    {
        foreach (var pair in connections.ByConnector.Where(p => p.Value == Context.ConnectionId))
            connections.ByConnector.TryRemove(pair);
        Console.WriteLine($"{DateTime.UtcNow:HH:mm:ss.fff} HUB {Context.ConnectionId} disconnected");
        return Task.CompletedTask;
    }

    public void Heartbeat() => Console.WriteLine($"{DateTime.UtcNow:HH:mm:ss.fff} HUB Heartbeat from {Context.ConnectionId}");
}
