// Stand-in for the RecordFetcher ("the clicker"): the local service on the agent's host that signs
// in to the CAD's own client and saves an incident's report, which ObmeNo's
// RecordFetcherIncidentFetchConnector asks through POST /fetch and GET /fetch/{requestId}. A plain
// ASP.NET Core program for 127.0.0.1. It saves no real report: for each request it copies the file
// named by --report (or writes a one-page placeholder PDF) into {evidence}/{requestId}/ and answers
// the job as completed and verified. Profiles are file names in --profiles; an unknown profile
// fails the job. With --host-key set, requests must carry it in X-RecordFetcher-Key.
//
//   dotnet run --project stubs/RecordFetcher -- --evidence <folder> [--profiles <folder>] [--report <file>]
//       [--host-key <key>] --urls http://127.0.0.1:5095

using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning).AddFilter("Microsoft.Hosting.Lifetime", LogLevel.Information);
var evidence = Path.GetFullPath(builder.Configuration["evidence"] ?? "recordfetcher-evidence");
var profiles = builder.Configuration["profiles"] is { } p ? Path.GetFullPath(p) : null;
var report = builder.Configuration["report"];
var hostKey = builder.Configuration["host-key"];
var jobs = new ConcurrentDictionary<string, Job>(StringComparer.Ordinal);
var app = builder.Build();

app.Use(async (context, next) =>
{
    if (!string.IsNullOrEmpty(hostKey) && context.Request.Headers["X-RecordFetcher-Key"] != hostKey)
    {
        context.Response.StatusCode = StatusCodes.Status401Unauthorized;
        await context.Response.WriteAsJsonAsync(Job.Failed("", "", "HOST_KEY_REQUIRED"));
        return;
    }
    await next();
});

app.MapPost("/fetch", async (FetchRequest request) =>
{
    Console.WriteLine($"{DateTime.UtcNow:HH:mm:ss.fff} FETCH {request.RequestId} profile {request.Profile} incident {request.Incident}");
    if (jobs.Values.Any(j => j.State == "running"))
        return Results.Json(Job.Failed(request.RequestId, request.Incident, "ANOTHER_FETCH_RUNNING"), statusCode: StatusCodes.Status409Conflict);
    if (profiles is not null && !File.Exists(Path.Combine(profiles, Path.GetFileName(request.Profile))))
        return Results.Json(jobs[request.RequestId] = Job.Failed(request.RequestId, request.Incident, "PROFILE_NOT_FOUND"));

    var started = DateTime.UtcNow;
    var directory = Path.Combine(evidence, Path.GetFileName(request.RequestId));
    Directory.CreateDirectory(directory);
    var path = Path.Combine(directory, "report.pdf");
    var bytes = report is not null ? await File.ReadAllBytesAsync(report) : Placeholder(request.Incident);
    await File.WriteAllBytesAsync(path, bytes);
    var job = new Job(request.RequestId, "completed", request.Incident, path, Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant(),
        true, null, directory, null, started, DateTime.UtcNow, (long)(DateTime.UtcNow - started).TotalMilliseconds);
    return Results.Json(jobs[request.RequestId] = job);
});

app.MapGet("/fetch/{requestId}", (string requestId) =>
    jobs.TryGetValue(requestId, out var job) ? Results.Json(job) : Results.Json(Job.Failed(requestId, "", "NOT_FOUND"), statusCode: 404));

app.Run();

static byte[] Placeholder(string incident)
    => Encoding.ASCII.GetBytes($"%PDF-1.4\n1 0 obj<</Type/Catalog/Pages 2 0 R>>endobj\n2 0 obj<</Type/Pages/Kids[3 0 R]/Count 1>>endobj\n3 0 obj<</Type/Page/Parent 2 0 R/MediaBox[0 0 612 792]>>endobj\n% incident {incident}\ntrailer<</Root 1 0 R>>\n%%EOF\n");

record FetchRequest(string RequestId, string Profile, string Incident, Dictionary<string, string>? Parameters);

record Job(string RequestId, string State, string? Incident, string? DocumentPath, string? DocumentSha256, bool Verified,
    string? VerificationReason, string? EvidenceDir, string? Error, DateTime? StartedUtc, DateTime? CompletedUtc, long DurationMs)
{
    public static Job Failed(string requestId, string incident, string error)
        => new(requestId, "failed", incident, null, null, false, null, null, error, null, DateTime.UtcNow, 0);
}
