using System.IO.Pipes;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using ObmeNo.Core.ConnectorUpgrades;
using ObmeNo.Tests.Core;
using Xunit;

namespace ObmeNo.Tests.ConnectorUpgrades;

[Collection(nameof(AgentHost))]
public class ConnectorLabPipeTests
{
    /// <summary>The agent with the lab on; its Coach, platform and catalog origins are closed ports.</summary>
    private sealed class LabAgentHost : WebApplicationFactory<Program>
    {
        public string StateDirectory { get; } = Directory.CreateTempSubdirectory("obmeno-lab-").FullName;

        protected override IHost CreateHost(IHostBuilder builder)
        {
            builder.ConfigureHostConfiguration(config => config.AddInMemoryCollection(new Dictionary<string, string?>
            {
                ["state-dir"] = StateDirectory, ["coach-host"] = "https://127.0.0.1:5179", ["assist-host"] = "https://127.0.0.1:5179"
            }));
            return base.CreateHost(builder);
        }
    }

    private static async Task<string> SendAsync(string dataPath, string operation, string? requestId = null)
    {
        await using var pipe = new NamedPipeClientStream(".", ConnectorLabProtocol.PipeName(dataPath), PipeDirection.InOut, PipeOptions.Asynchronous);
        await pipe.ConnectAsync(5000);
        var command = new ConnectorLabCommand(operation, requestId, requestId is null ? null : "1.1.0", requestId is null ? null : new string('a', 64));
        await ConnectorLabProtocol.WriteAsync(pipe, JsonSerializer.SerializeToUtf8Bytes(command, ConnectorLabCatalogClient.Wire), CancellationToken.None);
        var answer = JsonSerializer.Deserialize<ConnectorLabStatus>(await ConnectorLabProtocol.ReadAsync(pipe, 32 * 1024, CancellationToken.None), ConnectorLabCatalogClient.Wire);
        return answer!.Outcome;
    }

    [Fact]
    public async Task TheLabAnswersOverItsPipeAndTakesEachRequestIdOnce()
    {
        Environment.SetEnvironmentVariable("ConnectorUpgrades__Lab__Enabled", "true");
        Environment.SetEnvironmentVariable("ConnectorUpgrades__Lab__CatalogOrigin", "https://127.0.0.1:5179/");
        try
        {
            using var host = new LabAgentHost();
            host.CreateClient();
            var data = Path.Combine(host.StateDirectory, "data");
            var id = Guid.NewGuid().ToString("N");

            Assert.Equal("idle", await SendAsync(data, "status"));
            Assert.Equal("invalid_operation", await SendAsync(data, "install"));
            Assert.Equal("invalid_request", await SendAsync(data, "validate", "not-a-guid"));
            Assert.Equal("execution_disabled", await SendAsync(data, "upgrade", id));
            // The Coach cannot be reached, so the first validate fails; its id is spent all the same.
            Assert.Equal("operation_failed", await SendAsync(data, "validate", id));
            Assert.Equal("duplicate_or_capacity", await SendAsync(data, "validate", id));
            Assert.Equal("operation_failed", await SendAsync(data, "status"));
        }
        finally
        {
            Environment.SetEnvironmentVariable("ConnectorUpgrades__Lab__Enabled", null);
            Environment.SetEnvironmentVariable("ConnectorUpgrades__Lab__CatalogOrigin", null);
        }
    }
}
