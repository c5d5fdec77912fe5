using System.IO.Pipes;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Http;
using ObmeNo.Core.ConnectorUpgrades;
using ObmeNo.Tests.Core;
using Xunit;

namespace ObmeNo.Tests.ConnectorUpgrades;

[Collection(nameof(AgentHost))]
public class ConnectorLabPipeTests
{
    /// <summary>The agent with the lab on; its Coach, platform and catalog origins are closed ports, or answered by
    /// <paramref name="cloud"/> (the lab's catalog client and every client of the HTTP client factory).</summary>
    internal sealed class LabAgentHost(HttpMessageHandler? cloud = null, string? stateDirectory = null) : WebApplicationFactory<Program>
    {
        public string StateDirectory { get; } = stateDirectory ?? Directory.CreateTempSubdirectory("obmeno-lab-").FullName;

        protected override IHost CreateHost(IHostBuilder builder)
        {
            builder.ConfigureHostConfiguration(config => config.AddInMemoryCollection(new Dictionary<string, string?>
            {
                ["state-dir"] = StateDirectory, ["coach-host"] = "https://127.0.0.1:5179", ["assist-host"] = "https://127.0.0.1:5179",
                ["token"] = cloud is null ? null : "lab-token"
            }));
            if (cloud is not null)
                builder.ConfigureServices(services => services
                    .AddSingleton(new ConnectorLabCatalogClient(new HttpClient(cloud, false), new Uri("https://127.0.0.1:5179/"), new Uri("https://127.0.0.1:5179/")))
                    .ConfigureAll<HttpClientFactoryOptions>(options => options.HttpMessageHandlerBuilderActions.Add(handler => handler.PrimaryHandler = cloud)));
            return base.CreateHost(builder);
        }
    }

    private static async Task<string> SendAsync(string dataPath, string operation, string? requestId = null) =>
        (await SendAsync(dataPath, new ConnectorLabCommand(operation, requestId, requestId is null ? null : "1.1.0", requestId is null ? null : new string('a', 64)))).Outcome;

    internal static async Task<ConnectorLabStatus> SendAsync(string dataPath, ConnectorLabCommand command)
    {
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                await using var pipe = new NamedPipeClientStream(".", ConnectorLabProtocol.PipeName(dataPath), PipeDirection.InOut, PipeOptions.Asynchronous);
                await pipe.ConnectAsync(5000);
                await ConnectorLabProtocol.WriteAsync(pipe, JsonSerializer.SerializeToUtf8Bytes(command, ConnectorLabCatalogClient.Wire), CancellationToken.None);
                return JsonSerializer.Deserialize<ConnectorLabStatus>(await ConnectorLabProtocol.ReadAsync(pipe, 32 * 1024, CancellationToken.None), ConnectorLabCatalogClient.Wire)!;
            }
            // On Unix a pipe is a socket whose listener closes when its last server instance is disposed; a client
            // that connected just before is reset before the server accepted it, so it sends the command again.
            catch (IOException ex) when (attempt < 3 && ex.InnerException is SocketException { SocketErrorCode: SocketError.ConnectionReset }) { }
        }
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
