using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using ObmeNo.Capture;
using Xunit;

namespace ObmeNo.Tests.Capture;

/// <summary>
/// The capture setup API as the start registers it (AddCapture), served on 127.0.0.1: activation
/// switches setup on only with the antiforgery token, the pairing and binding routes answer with
/// the DPAPI guard's code on this machine, and another computer is refused.
/// </summary>
public sealed class CaptureSetupApiJobTests
{
    private static async Task<(WebApplication, HttpClient)> Start(IPAddress? remote = null)
    {
        var port = new Random().Next(20000, 40000);
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        builder.Services.AddControllers().AddApplicationPart(typeof(CaptureStartup).Assembly);
        builder.Services.AddCapture(builder.Configuration, Directory.CreateTempSubdirectory().FullName);
        var app = builder.Build();
        // Stands for a request arriving from another computer.
        if (remote is not null) app.Use((context, next) => { context.Connection.RemoteIpAddress = remote; return next(); });
        app.MapControllers();
        await app.StartAsync();
        return (app, new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}/api/capture-setup/") });
    }

    [Fact]
    public async Task Activation_needs_the_token_and_pairing_answers_with_the_windows_guard()
    {
        var (app, http) = await Start();
        await using var _ = app;
        Assert.False((await http.GetFromJsonAsync<JsonObject>("activation"))!["enabled"]!.GetValue<bool>());
        var disabled = await http.GetAsync("");
        Assert.Equal(HttpStatusCode.Conflict, disabled.StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await http.PostAsJsonAsync("activation", new { enabled = true })).StatusCode);

        var token = (await http.GetFromJsonAsync<JsonObject>("authorization"))!["token"]!.GetValue<string>();
        http.DefaultRequestHeaders.Add("X-XSRF-TOKEN", token);
        var enabled = await http.PostAsJsonAsync("activation", new { enabled = true });
        Assert.True((await enabled.Content.ReadFromJsonAsync<JsonObject>())!["enabled"]!.GetValue<bool>());

        foreach (var call in new Func<Task<HttpResponseMessage>>[] { () => http.GetAsync(""), () => http.PostAsJsonAsync("prepare", new { revision = 0, lifetimeDays = 365 }), () => http.GetAsync("bindings") })
        {
            var response = await call();
            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
            Assert.Equal("windows_required", (await response.Content.ReadFromJsonAsync<JsonObject>())!["error"]!.GetValue<string>());
        }
        await app.StopAsync();
    }

    [Fact]
    public async Task Another_computer_is_refused()
    {
        var (app, http) = await Start(IPAddress.Parse("192.0.2.10"));
        await using var _ = app;
        foreach (var path in new[] { "activation", "authorization", "local", "guide/3f1c2b9e-1111-4a5b-9c7d-000000000001/sources" })
        {
            var response = await http.GetAsync(path);
            Assert.Equal(HttpStatusCode.Forbidden, response.StatusCode);
            Assert.Equal("local_access_only", (await response.Content.ReadFromJsonAsync<JsonObject>())!["error"]!.GetValue<string>());
        }
        await app.StopAsync();
    }
}
