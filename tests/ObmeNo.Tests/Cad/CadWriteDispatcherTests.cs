using ObmeNo.Core.Connections;
using Xunit;

namespace ObmeNo.Tests.Cad;

public sealed class CadWriteDispatcherTests
{
    [Theory]
    [InlineData(ConnectorCadWriteOutcome.Succeeded, "7", null, 200, null)]
    // A success naming no incident cannot be confirmed.
    [InlineData(ConnectorCadWriteOutcome.Succeeded, null, null, 502, "outcome_unknown")]
    [InlineData(ConnectorCadWriteOutcome.NotFound, null, null, 404, "incident_not_found")]
    [InlineData(ConnectorCadWriteOutcome.Rejected, null, "unknown_agency", 422, "unknown_agency")]
    // A vendor code that is the agent's own, or not a plain lowercase code, gives way to the fallback.
    [InlineData(ConnectorCadWriteOutcome.Rejected, null, "cad_unavailable", 422, "vendor_rejected")]
    [InlineData(ConnectorCadWriteOutcome.Rejected, null, "Bad Code", 422, "vendor_rejected")]
    [InlineData(ConnectorCadWriteOutcome.Unavailable, null, null, 503, "cad_unavailable")]
    [InlineData(ConnectorCadWriteOutcome.NotSupported, null, null, 501, "not_supported_by_vendor")]
    [InlineData(ConnectorCadWriteOutcome.Unknown, null, null, 502, "outcome_unknown")]
    public async Task VendorOutcomesMapToStatusAndErrorCode(ConnectorCadWriteOutcome outcome, string? id, string? code, int status, string? error)
    {
        var writer = new Writer(() => new() { Outcome = outcome, CadIncidentId = id, ErrorCode = code });
        var (dispatcher, _) = Dispatcher(writer);

        var response = await dispatcher.CreateIncidentAsync(1, Create("op"), default);

        Assert.Equal(status, response.StatusCode);
        Assert.Equal(error, (response.Body as CadWriteError)?.Error);
    }

    [Theory]
    [InlineData(true, 503, "cad_unavailable")]
    [InlineData(false, 501, "not_supported_by_vendor")]
    public async Task WithoutAnActiveWriterAConfiguredConnectorIsUnavailableAndAnotherUnsupported(bool configured, int status, string error)
    {
        var (dispatcher, _) = Dispatcher(null, configured);

        var response = await dispatcher.AddNarrativeAsync(1, new() { OperationId = "op", CadIncidentId = "7", Text = "t" }, default);

        Assert.Equal((status, error), (response.StatusCode, ((CadWriteError)response.Body!).Error));
    }

    [Fact]
    public async Task ASettledOperationIsAnsweredFromItsResultForADayAndThenWrittenAgain()
    {
        var writer = new Writer(() => new() { Outcome = ConnectorCadWriteOutcome.Succeeded, CadIncidentId = "7" });
        var (dispatcher, clock) = Dispatcher(writer);

        var first = await dispatcher.CreateIncidentAsync(1, Create("op"), default);
        var repeated = await dispatcher.CreateIncidentAsync(1, Create("op"), default);
        await dispatcher.CreateIncidentAsync(2, Create("op"), default);
        clock.Advance(CadWriteDispatcher.Retention + TimeSpan.FromSeconds(1));
        await dispatcher.CreateIncidentAsync(1, Create("op"), default);

        Assert.Same(first, repeated);
        // Once for connector 1, once for connector 2, once more for 1 after the retention.
        Assert.Equal(3, writer.Calls);
    }

    [Fact]
    public async Task AnUnavailableAnswerIsNotKeptButAFailingWriteIsKeptAsUnknown()
    {
        var outcomes = new Queue<Func<ConnectorCadCreateIncidentResult>>([
            () => new() { Outcome = ConnectorCadWriteOutcome.Unavailable },
            () => throw new IOException("pipe broke"),
            () => new() { Outcome = ConnectorCadWriteOutcome.Succeeded, CadIncidentId = "7" }]);
        var writer = new Writer(() => outcomes.Dequeue()());
        var (dispatcher, _) = Dispatcher(writer);

        var unavailable = await dispatcher.CreateIncidentAsync(1, Create("op"), default);
        var failed = await dispatcher.CreateIncidentAsync(1, Create("op"), default);
        var again = await dispatcher.CreateIncidentAsync(1, Create("op"), default);

        Assert.Equal([503, 502, 502], [unavailable.StatusCode, failed.StatusCode, again.StatusCode]);
        Assert.Equal(2, writer.Calls);
    }

    private static ConnectorCadCreateIncidentRequest Create(string operationId) =>
        new() { OperationId = operationId, ProblemNatureName = "Fire", Location = "1 Main St" };

    private static (CadWriteDispatcher, Clock) Dispatcher(ICadIncidentWriteCapability? writer, bool configured = true)
    {
        var clock = new Clock();
        return (new CadWriteDispatcher(new Directory(writer, configured), clock, Serilog.Core.Logger.None), clock);
    }

    private sealed class Directory(ICadIncidentWriteCapability? writer, bool configured) : ICadWriteConnectorDirectory
    {
        public bool IsConfigured(int connectorId) => configured;
        public ICadIncidentWriteCapability? FindActive(int connectorId) => writer;
    }

    private sealed class Writer(Func<ConnectorCadCreateIncidentResult> create) : ICadIncidentWriteCapability
    {
        public int Calls;
        public bool IsReadyForWrites => true;

        public ValueTask<ConnectorCadCreateIncidentResult> CreateIncidentAsync(ConnectorCadCreateIncidentRequest request, CancellationToken cancellationToken = default)
        {
            Calls++;
            return ValueTask.FromResult(create());
        }

        public ValueTask<ConnectorCadUpdateIncidentResult> UpdateIncidentAsync(ConnectorCadUpdateIncidentRequest request, CancellationToken cancellationToken = default) =>
            throw new NotSupportedException();

        public ValueTask<ConnectorCadNarrativeResult> AddNarrativeAsync(ConnectorCadNarrativeRequest request, CancellationToken cancellationToken = default) =>
            throw new NotSupportedException();
    }

    private sealed class Clock : TimeProvider
    {
        private long _ticks = 1;
        public override long TimestampFrequency => TimeSpan.TicksPerSecond;
        public override long GetTimestamp() => _ticks;
        public void Advance(TimeSpan by) => _ticks += by.Ticks;
    }
}
