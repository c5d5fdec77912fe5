using System.Net;
using System.Net.Sockets;
using ObmeNo.Core.SchemaDiscovery;
using ObmeNo.Models.SchemaDiscovery;
using Serilog;
using Xunit;

namespace ObmeNo.Tests.Cad;

public class SchemaDiscoveryTests
{
    // A loopback port nobody listens on: the connection is refused at once.
    private static int ClosedPort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    [Theory]
    [InlineData(SchemaDiscoveryEngine.SqlServer)]
    [InlineData(SchemaDiscoveryEngine.Oracle)]
    public async Task AnUnreachableServerAnswersWithTheConnectionErrorInsteadOfThrowing(SchemaDiscoveryEngine engine)
    {
        var request = new SchemaDiscoveryRequest { Engine = engine, Host = "127.0.0.1", Port = ClosedPort(), Database = "cad", User = "u", Password = "p" };
        var logger = new LoggerConfiguration().CreateLogger();

        var test = engine == SchemaDiscoveryEngine.Oracle
            ? await new OracleSchemaDiscoveryRunner(logger).TestConnectionAsync(request, CancellationToken.None)
            : await new SchemaDiscoveryRunner(logger).TestConnectionAsync(request, CancellationToken.None);
        var run = engine == SchemaDiscoveryEngine.Oracle
            ? await new OracleSchemaDiscoveryRunner(logger).RunAsync(request, CancellationToken.None)
            : await new SchemaDiscoveryRunner(logger).RunAsync(request, CancellationToken.None);

        Assert.False(test.Success);
        Assert.False(string.IsNullOrWhiteSpace(test.ErrorMessage));
        Assert.DoesNotContain("p;", test.ErrorMessage);
        Assert.False(run.Success);
        Assert.Equal(test.ErrorMessage, run.ErrorMessage);
        Assert.Empty(run.SampleResults);
    }
}
