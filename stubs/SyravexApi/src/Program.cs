// Stands in for the Syravex recorder's REST API, the two routes the SYRAVEX_API connector calls:
// POST /api/interactions/search answers every session of --data <dir>/sessions.json (the period
// and conditions are logged, not applied), and POST /api/interactions/{transactionId}/recording
// answers <dir>/<transactionId>.wav. Both want the connector's "Authorization: Bearer id:key".
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
var data = Path.GetFullPath(app.Configuration["data"] ?? throw new InvalidOperationException("--data <dir> is required"));
var token = app.Configuration["token"];

bool Authorized(HttpRequest request) =>
    token is null || request.Headers.Authorization.ToString() == "Bearer " + token;

app.MapPost("/api/interactions/search", async (HttpRequest request) =>
{
    if (!Authorized(request)) return Results.Unauthorized();
    var query = await new StreamReader(request.Body).ReadToEndAsync();
    Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff} search {query}");
    var sessions = JsonNode.Parse(await File.ReadAllTextAsync(Path.Combine(data, "sessions.json")));
    return Results.Json(new JsonObject { ["Sessions"] = sessions, ["QDI"] = new JsonArray() });
});

app.MapPost("/api/interactions/{transactionId}/recording", (HttpRequest request, string transactionId) =>
{
    if (!Authorized(request)) return Results.Unauthorized();
    var path = Path.Combine(data, Path.GetFileName(transactionId) + ".wav");
    Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff} recording {transactionId} -> {(File.Exists(path) ? "200" : "404")}");
    return File.Exists(path) ? Results.File(path, "audio/wav") : Results.NotFound();
});

app.Run();
