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
/// switches setup on only with the antiforgery token, and the pairing and binding routes answer
/// with the DPAPI guard's code on this machine.
/// </summary>
public sealed class CaptureSetupApiJobTests
{
    [Fact]
    public async Task Activation_needs_the_token_and_pairing_answers_with_the_windows_guard()
    {
        var port = new Random().Next(20000, 40000);
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        builder.Services.AddControllers().AddApplicationPart(typeof(CaptureStartup).Assembly);
        builder.Services.AddCapture(builder.Configuration, Directory.CreateTempSubdirectory().FullName);
        await using var app = builder.Build();
        app.MapControllers();
        await app.StartAsync();
        using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}/api/capture-setup/") };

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
}
