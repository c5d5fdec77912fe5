using System.Net.Http.Json;
using Microsoft.AspNetCore.Mvc.Testing;
using Xunit;

namespace ObmeNo.Tests.Start;

// The start sets the process-wide Serilog logger, so it runs with the other agent hosts, not beside them.
[Collection(nameof(Core.AgentHost))]
public class StartTests
{
    [Fact]
    public async Task TheStartCreatesTheDatabaseAndServesTheControllersUnderApi()
    {
        using var factory = new WebApplicationFactory<Program>();
        var client = factory.CreateClient();

        var config = await client.GetFromJsonAsync<Dictionary<string, int>>("/api/config");

        Assert.NotNull(config);
        Assert.True(config!.ContainsKey("port"));
        // With no --state-dir the database lies beside the executable.
        Assert.True(File.Exists(Path.Combine(AppContext.BaseDirectory, "database.db")));
    }

    [Fact]
    public void VersionAndBadOptionsEndBeforeTheHostWithTheParsersExitCode()
    {
        Assert.Equal(0, Program.Main(["--version"]));
        Assert.NotEqual(0, Program.Main(["--data-center", "xx"]));
    }
}
