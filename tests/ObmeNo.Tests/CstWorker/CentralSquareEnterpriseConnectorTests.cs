using ObmeNo.Connectors.CAD.CentralSquareEnterprise;
using ObmeNo.Core.Connections;
using ObmeNo.Models.AppConnect;
using Xunit;
using static ObmeNo.Tests.CstWorker.WorkerHostTests;

namespace ObmeNo.Tests.CstWorker;

public sealed class CentralSquareEnterpriseConnectorTests
{
    [Fact]
    public async Task AStartedConnectorLogsTheWorkerInAndWritesThroughIt()
    {
        await using var worker = new WorkerHostTests.Worker(Path.GetTempPath());
        await using var connector = Connector(new Launcher(() => new PipeProcess(worker)));
        await connector.Start();
        await Until(() => connector.IsReadyForWrites);

        var created = await connector.CreateIncidentAsync(new() { OperationId = "o1", ProblemNatureName = "Fire", Location = "1 Main St", ReferenceId = "r1" });
        var updated = await connector.UpdateIncidentAsync(new() { OperationId = "o2", CadIncidentId = "42", ProblemNatureName = "Medical" });
        var narrative = await connector.AddNarrativeAsync(new() { OperationId = "o3", CadIncidentId = "42", Text = "t" });

        Assert.Equal((ConnectorCadWriteOutcome.Succeeded, "42", "N42"), (created.Outcome, created.CadIncidentId, created.IncidentNumber));
        Assert.Equal([ConnectorCadWriteOutcome.Succeeded, ConnectorCadWriteOutcome.Succeeded], [updated.Outcome, narrative.Outcome]);
        Assert.Equal(["init svc", "create 1 Main St r1", "update 42 Medical", "narrative 42 t"], worker.Session.Calls);
    }

    [Fact]
    public async Task AWorkerThatKeepsExitingIsRestartedWithBackoffAndIsAFaultAfterThreeFailures()
    {
        var starts = new List<long>();
        await using var connector = Connector(new Launcher(() =>
        {
            starts.Add(Environment.TickCount64);
            return new ExitedProcess(1);
        }));
        await connector.Start();
        await Until(() => connector.HasWorkerFault);

        Assert.Equal(3, starts.Count);
        Assert.InRange(starts[1] - starts[0], 900, 1900);
        Assert.InRange(starts[2] - starts[1], 1900, 2900);
    }

    [Theory]
    // The real launcher refuses to start the Windows-only worker here.
    [InlineData("svc", false, "ConfigurationError")]
    [InlineData("bad", true, "LoginFailed")]
    public async Task AConfigurationErrorOrARefusedLoginIsAFaultAtOnce(string account, bool pipeWorker, string state)
    {
        await using var worker = new WorkerHostTests.Worker(Path.GetTempPath());
        await using var connector = pipeWorker
            ? Connector(new Launcher(() => new PipeProcess(worker)), account)
            : new CentralSquareEnterpriseConnector(Serilog.Core.Logger.None);
        connector.UpdateConfiguration(Configuration(account));
        await connector.Start();
        await Until(() => connector.HasWorkerFault);

        Assert.Equal(state, connector.State.ToString());
        Assert.False(connector.IsReadyForWrites);
    }

    private static CentralSquareEnterpriseConnector Connector(ICstWorkerLauncher launcher, string account = "svc")
    {
        var connector = new CentralSquareEnterpriseConnector(Serilog.Core.Logger.None, launcher, TimeProvider.System, CstConnectorTimings.Default);
        connector.UpdateConfiguration(Configuration(account));
        return connector;
    }

    private static ConnectorDto Configuration(string account) => new()
    {
        Id = 1, Token = "t", Name = "cad", LogLevel = "Information", Type = "CENTRAL_SQUARE_ENTERPRISE", CronExpression = "", IsActive = true,
        Variables = [new() { ConnectorId = 1, AttributeKey = "cad_service_account", TypeName = "string", Caption = "", Value = account }]
    };

    private static async Task Until(Func<bool> condition)
    {
        for (var waited = 0; !condition(); waited += 20)
        {
            Assert.True(waited < Wait.TotalMilliseconds, "condition not reached");
            await Task.Delay(20);
        }
    }

    private sealed class Launcher(Func<ICstWorkerProcess> start) : ICstWorkerLauncher
    {
        public ICstWorkerProcess Start(string cadInstallPath) => start();
    }

    /// <summary>A worker that ended as soon as it started.</summary>
    private sealed class ExitedProcess(int code) : ICstWorkerProcess
    {
        public Stream Input { get; } = Stream.Null;
        public Stream Output { get; } = new MemoryStream();
        public TextReader Log { get; } = new StringReader("");
        public Task<int> Exited => Task.FromResult(code);
        public int Id => 0;
        public void Kill() { }
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }
}
