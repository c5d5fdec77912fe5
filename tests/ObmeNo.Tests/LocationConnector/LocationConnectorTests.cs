using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using ObmeNo.Connectors.Location;
using ObmeNo.Core;
using ObmeNo.Models.AppConnect;
using ObmeNo.Models.Data;
using ObmeNo.Models.Location;
using SolleVia.DataAgent.ConnectorContracts;
using Xunit;

namespace ObmeNo.Tests.LocationConnector;

public class LocationConnectorTests
{
    private static ConnectorDto Dto(params (string Key, string Value)[] variables) => new()
    {
        Id = 12,
        Token = "location-token",
        Name = "ali",
        LogLevel = "Information",
        Type = "LOCATION",
        CronExpression = "",
        IsActive = true,
        Variables = variables.Select(v => new ConnectorVariable
        {
            ConnectorId = 12,
            AttributeKey = v.Key,
            TypeName = v.Key == "sipy_connectors" ? LocationSipySelection.IdTypeName : "string",
            Caption = v.Key,
            Value = v.Value
        }).ToList()
    };

    private static LocationServiceConnector Connector(ILocationSipyCapabilitySource sipy) => new(
        new ServiceCollection().BuildServiceProvider().GetRequiredService<IServiceScopeFactory>(),
        NullLoggerFactory.Instance,
        new ConfigurationBuilder().Build(),
        sipy,
        Serilog.Core.Logger.None);

    private static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    // One fixed-width record: ANI at 3-15, ESRN at 22-26, station at 32-34, padded past min_record_length.
    private const string Record = "01(719)555-0142 ESRN 12345 STN P07 XXXXXXXXXXXXXXXXXXXXXXXXXX\n";
    private const string Mappings = "[{\"fieldType\":\"ANI\",\"startPosition\":3,\"endPosition\":15},{\"fieldType\":\"ESRN\",\"startPosition\":22,\"endPosition\":26},{\"fieldType\":\"Station\",\"startPosition\":32,\"endPosition\":34}]";

    [Theory]
    [InlineData("ani", "7195550142", null)]
    [InlineData("esrn", "12345", "esrn")]
    [InlineData("station_id", "P07", "station_id")]
    public async Task RecordFromTcpIsCorrelatedAndDeliveredThroughTheSipyProvider(string mode, string identifier, string? configMode)
    {
        var sipy = new FakeSipy();
        var port = FreePort();
        await using var connector = Connector(sipy);
        connector.UpdateConfiguration(Dto(
            ("transport_type", "tcp-server"), ("tcp_listen_address", "127.0.0.1"), ("tcp_listen_port", port.ToString()),
            ("framing_strategy", "LineBased"), ("parser_type", "fixed-width"), ("fixed_width_mappings", Mappings),
            ("enable_sipy_correlation", "true"), ("correlation_mode", mode), ("sipy_connectors", "")));
        await connector.Start();
        Assert.True(connector.IsRunning);

        using (var client = new TcpClient())
        {
            await client.ConnectAsync(IPAddress.Loopback, port);
            await client.GetStream().WriteAsync(Encoding.ASCII.GetBytes(Record));
            var delivered = await sipy.Delivered.Task.WaitAsync(TimeSpan.FromSeconds(10));
            Assert.Equal("call-1", delivered.SolleViaCallId);
            Assert.Equal("ALI", delivered.Source);
            Assert.Contains(identifier, sipy.Lookups);
            if (configMode is null) Assert.Null(delivered.LocationConfigJson);
            else Assert.Contains($"\"correlationMode\":\"{configMode}\"", delivered.LocationConfigJson);
        }

        await connector.Stop();
        Assert.False(connector.IsRunning);
    }

    [Fact]
    public async Task PrrLocationFromTheSipyFeedIsDeliveredForItsCall()
    {
        var sipy = new FakeSipy();
        await using var connector = Connector(sipy);
        connector.UpdateConfiguration(Dto(("transport_type", "sipyprr"), ("fixed_width_mappings", Mappings), ("sipy_connectors", "")));
        await connector.Start();
        Assert.NotNull(sipy.Prr);
        sipy.Prr(new PrrDelivery(sipy, new PrrCallCorrelationSnapshot(null, "ref-9", "cap-9", "call-9", "7195550142", null, 3, null, true),
            [new PrrLocationSnapshot(1710512525000, 38.2544, -104.6091, "1200 N Main St", null, "Pueblo", "CO", null, "{}")]));
        var delivered = await sipy.Delivered.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(("call-9", "PRR_LOCATION", 38.2544, "1200 N Main St", DateTimeOffset.FromUnixTimeMilliseconds(1710512525000)),
            (delivered.SolleViaCallId, delivered.Source, delivered.Latitude, delivered.Address, delivered.Timestamp));
    }

    [Fact]
    public async Task MockLocationsFollowACallTheSipyProviderCreatedUntilItEnds()
    {
        var sipy = new FakeSipy();
        await using var connector = Connector(sipy);
        connector.UpdateConfiguration(Dto(("transport_type", "mock"), ("mock_interval_seconds", "1"), ("fixed_width_mappings", Mappings), ("sipy_connectors", "")));
        await connector.Start();
        Assert.NotNull(sipy.Lifecycle);
        sipy.Lifecycle(new TelephonyLifecycleEvent(TelephonyLifecycleEventKind.Created, "7", "7:1", "call-5", "ref-5", "cap-5", 7, "sipy", sipy, DateTimeOffset.UtcNow));
        var delivered = await sipy.Delivered.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(("call-5", "MOCK"), (delivered.SolleViaCallId, delivered.Source));
        Assert.InRange(delivered.Latitude ?? 0, 37.17, 37.20);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task EarlyPhaseLocationFollowsACreatedCallAfterTheDelayUnlessTheCallEndsFirst(bool endsFirst)
    {
        var sipy = new FakeSipy();
        await using var connector = Connector(sipy);
        connector.UpdateConfiguration(Dto(("transport_type", "tcp-server"), ("tcp_listen_port", FreePort().ToString()), ("fixed_width_mappings", Mappings),
            ("sipy_connectors", ""), ("enable_early_phase_location", "true"), ("early_phase_delay_seconds", "1"),
            ("early_phase_location", "38.2544,-104.6091,PUEBLO,CO,1200 N MAIN ST")));
        await connector.Start();
        Assert.NotNull(sipy.Lifecycle);
        var created = DateTimeOffset.UtcNow;
        foreach (var kind in endsFirst ? [TelephonyLifecycleEventKind.Created, TelephonyLifecycleEventKind.Ended] : new[] { TelephonyLifecycleEventKind.Created })
            sipy.Lifecycle(new TelephonyLifecycleEvent(kind, "7", "7:1", "call-6", "ref-6", "cap-6", 7, "sipy", sipy, DateTimeOffset.UtcNow));
        await Task.WhenAny(sipy.Delivered.Task, Task.Delay(endsFirst ? 3000 : 20000));
        Assert.Equal(!endsFirst, sipy.Delivered.Task.IsCompleted);
        if (endsFirst) return;
        var delivered = await sipy.Delivered.Task;
        Assert.Equal(("call-6", "EARLY_PHASE", 38.2544, -104.6091, "PUEBLO", "7"),
            (delivered.SolleViaCallId, delivered.Source, delivered.Latitude, delivered.Longitude, delivered.City, delivered.PositionId));
        Assert.True(DateTimeOffset.UtcNow - created >= TimeSpan.FromSeconds(0.9));
    }

    [Fact]
    public async Task HeldLocationFromTheSipyI3FeedIsMatchedByAniAndDelivered()
    {
        var sipy = new FakeSipy();
        await using var connector = Connector(sipy);
        connector.UpdateConfiguration(Dto(("transport_type", "sipyi3"), ("fixed_width_mappings", Mappings), ("sipy_connectors", "")));
        await connector.Start();
        Assert.NotNull(sipy.I3);
        sipy.I3(new I3Delivery(sipy, new I3LocationEvent("2024-03-15T14:22:05Z", "urn:nena:callid:x",
            "<locationResponse xmlns=\"urn:ietf:params:xml:ns:geopriv:held\"><presence xmlns=\"urn:ietf:params:xml:ns:pidf\"><tuple><status><geopriv><location-info>" +
            "<Point xmlns=\"http://www.opengis.net/gml\"><pos>38.2544 -104.6091</pos></Point></location-info></geopriv></status><contact>tel:+17195550142</contact></tuple></presence></locationResponse>")));
        var delivered = await sipy.Delivered.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(("call-1", "I3_HELD", 38.2544), (delivered.SolleViaCallId, delivered.Source, delivered.Latitude));
        Assert.Contains("7195550142", sipy.Lookups);
    }

    private sealed record I3Delivery(FakeSipy Sipy, I3LocationEvent Event) : ILocationI3Delivery
    {
        public string ProviderInstanceId => Sipy.ProviderInstanceId;
        public string ProviderGenerationId => Sipy.ProviderGenerationId;
        public string ProviderName => Sipy.ProviderName;
        public ILocationProviderDeliveryContext DeliveryContext => Sipy;
        public TelephonySessionSnapshot FindSessionByIdentifier(string identifier) => Sipy.FindSessionByIdentifier(identifier);
        public TelephonySessionSnapshot FindSessionByNenaCallId(string nenaCallId) => null!;
        public bool IsLocationBlocked(string callTakerIdentifier) => false;
    }

    private sealed record PrrDelivery(FakeSipy Sipy, PrrCallCorrelationSnapshot Context, IReadOnlyList<PrrLocationSnapshot> Locations) : ILocationPrrDelivery
    {
        public string ProviderInstanceId => Sipy.ProviderInstanceId;
        public string ProviderGenerationId => Sipy.ProviderGenerationId;
        public string ProviderName => Sipy.ProviderName;
        public ILocationProviderDeliveryContext DeliveryContext => Sipy;
        public bool IsLocationBlocked => false;
    }

    [Theory]
    [InlineData("parser_type", "no-such-parser")]
    [InlineData("transport_type", "carrier-pigeon")]
    public async Task InvalidSettingLeavesTheConnectorStopped(string key, string value)
    {
        await using var connector = Connector(new FakeSipy());
        var variables = new Dictionary<string, string>
        {
            ["transport_type"] = "tcp-server", ["tcp_listen_port"] = FreePort().ToString(), ["parser_type"] = "ali-tabular"
        };
        variables[key] = value;
        connector.UpdateConfiguration(Dto(variables.Select(v => (v.Key, v.Value)).ToArray()));
        await connector.Start();
        Assert.False(connector.IsRunning);
    }

    [Theory]
    [InlineData("serial", "10.0.0.5", "9000", "7", "The vesta-9000 CDR parser requires Wire Capture.")]
    [InlineData("capture", "", "9000", "7", "VESTA requires explicit server IP addresses and a TCP port in 1..65535.")]
    [InlineData("capture", "10.0.0.5", "70000", "7", "VESTA requires explicit server IP addresses and a TCP port in 1..65535.")]
    [InlineData("capture", "10.0.0.5", "9000", "", "Select SIPY connectors explicitly before enabling CDR parsing.")]
    [InlineData("capture", "10.0.0.5", "9000", "07", "Repair the SIPY connector selection before enabling CDR parsing.")]
    [InlineData("capture", "10.0.0.5,127.0.0.2", "9000", "7,9", null)]
    public void CdrConfigurationIsChecked(string transport, string servers, string port, string ids, string? error)
    {
        var dto = Dto(("enable_cdr_parsing", "true"), ("transport_type", transport), ("capture_filter_ip", servers),
            ("capture_filter_port", port), ("sipy_connectors", ids));
        Assert.Equal(error is null, LocationCdrConfiguration.TryValidate(dto, out var actual));
        Assert.Equal(error, actual);
    }

    private static void Items(PrrLocationDeliveryQueue queue, PrrLocationQueueKey key, ILocationProviderDeliveryContext context, params int[] seconds)
    {
        foreach (var s in seconds)
            queue.Enqueue(key, new LocationRecordRequest { Timestamp = DateTimeOffset.FromUnixTimeSeconds(s), Source = "PRR_LOCATION" }, context);
    }

    [Fact]
    public async Task PrrLocationIsRetriedUntilDeliveredAndDuplicatesAreIgnored()
    {
        var attempts = new ConcurrentQueue<long>();
        var delivered = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        await using var queue = new PrrLocationDeliveryQueue(Serilog.Core.Logger.None, (item, _) =>
        {
            attempts.Enqueue(item.Request.Timestamp.ToUnixTimeSeconds());
            if (attempts.Count < 3) return Task.FromResult(PrrLocationDeliveryOutcome.RetryableFailure);
            if (attempts.Count == 4) delivered.TrySetResult();
            return Task.FromResult(PrrLocationDeliveryOutcome.Delivered);
        }, TimeSpan.FromMinutes(1), TimeSpan.FromHours(24), TimeSpan.FromMilliseconds(20));
        var key = new PrrLocationQueueKey("gen-1", "capture-1");
        Items(queue, key, new FakeSipy(), 100, 100, 200);
        await delivered.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal([100L, 100L, 100L, 200L], attempts.ToArray());
    }

    [Fact]
    public async Task PrrLocationExpiresAfterItsCallsRetention()
    {
        var pushed = 0;
        await using var queue = new PrrLocationDeliveryQueue(Serilog.Core.Logger.None, (_, _) =>
        {
            Interlocked.Increment(ref pushed);
            return Task.FromResult(PrrLocationDeliveryOutcome.RetryableFailure);
        }, TimeSpan.FromMilliseconds(50), TimeSpan.FromMilliseconds(150), TimeSpan.FromMilliseconds(20));
        var ended = new PrrLocationQueueKey("gen-1", "ended");
        queue.MarkCompleted(ended, DateTimeOffset.UtcNow.AddMinutes(-1));
        Assert.False(queue.Enqueue(ended, new LocationRecordRequest { Timestamp = DateTimeOffset.UtcNow }, new FakeSipy()));

        // A call that never ends is retried only until the orphaned retention passes.
        Items(queue, new PrrLocationQueueKey("gen-1", "orphan"), new FakeSipy(), 1);
        await Task.Delay(400);
        var afterExpiry = Volatile.Read(ref pushed);
        await Task.Delay(200);
        Assert.InRange(afterExpiry, 2, 12);
        Assert.Equal(afterExpiry, Volatile.Read(ref pushed));
    }

    [Theory]
    [InlineData(11, true)]
    [InlineData(9, false)]
    public void SerialSilenceWatchdogWarnsAfterTenMinutesWithoutData(int minutesSinceData, bool warns)
    {
        var events = new ConcurrentQueue<Serilog.Events.LogEvent>();
        var logger = new Serilog.LoggerConfiguration().WriteTo.Sink(new Sink(events)).CreateLogger();
        var connector = new LocationServiceConnector(
            new ServiceCollection().BuildServiceProvider().GetRequiredService<IServiceScopeFactory>(),
            NullLoggerFactory.Instance, new ConfigurationBuilder().Build(), new FakeSipy(), logger);
        var flags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic;
        typeof(LocationServiceConnector).GetField("_lastDataReceivedAt", flags)!.SetValue(connector, DateTime.UtcNow.AddMinutes(-minutesSinceData));
        typeof(LocationServiceConnector).GetMethod("CheckSerialDataSilence", flags)!.Invoke(connector, ["/tmp/vport0"]);
        Assert.Equal(warns, events.Any(e => e.Level == Serilog.Events.LogEventLevel.Warning && e.RenderMessage().Contains("/tmp/vport0")));
    }

    private sealed class Sink(ConcurrentQueue<Serilog.Events.LogEvent> events) : Serilog.Core.ILogEventSink
    {
        public void Emit(Serilog.Events.LogEvent logEvent) => events.Enqueue(logEvent);
    }

    private sealed class FakeSipy : ILocationSipyCapabilitySource, ITelephonySessionsCapability, ISipyPositionsCapability,
        ILocationPrrFeedCapability, ILocationProviderDeliveryContext, ILocationProviderDeliveryLease, ITelephonyLifecycleCapability, ILocationI3FeedCapability
    {
        public Action<ILocationI3Delivery>? I3 { get; private set; }
        public IDisposable SubscribeI3Location(Action<ILocationI3Delivery> handler) { I3 = handler; return this; }
        public Action<TelephonyLifecycleEvent>? Lifecycle { get; private set; }
        public IDisposable SubscribeLifecycle(Action<TelephonyLifecycleEvent> handler) { Lifecycle = handler; return this; }
        public Action<ILocationPrrDelivery>? Prr { get; private set; }
        public bool IsPrrFeedReady => true;
        public IDisposable SubscribePrrLocation(Action<ILocationPrrDelivery> handler) { Prr = handler; return this; }
        private static readonly TelephonySessionSnapshot Session = new("call-1", "ref-1", 7, "taker", DateTimeOffset.UtcNow);
        public ConcurrentQueue<string> Lookups { get; } = new();
        public TaskCompletionSource<ConnectorLocationRecord> Delivered { get; } = new();
        public string ProviderInstanceId => "7";
        public string ProviderGenerationId => "7:1";
        public ConnectorGenerationState GenerationState => ConnectorGenerationState.Active;
        public string ProviderName => "sipy";
        public ILocationProviderDeliveryContext DeliveryContext => this;
        public IReadOnlyList<T> Resolve<T>(string names) where T : class, ILocationProviderCapability => this is T t ? [t] : [];
        public IDisposable SubscribeChanges(Action handler) => this;
        public TelephonySessionSnapshot FindSessionByIdentifier(string identifier) { Lookups.Enqueue(identifier); return Session; }
        public TelephonySessionSnapshot FindSessionByNenaCallId(string nenaCallId) => null!;
        public bool IsLocationBlocked(string callTakerIdentifier) => false;
        public TelephonySessionSnapshot FindSessionByPosition(long positionId) => positionId == 7 ? Session : null!;
        public TelephonyPositionSnapshot FindPositionByStationId(string stationId) { Lookups.Enqueue(stationId); return new(7, "P7", stationId); }
        public ILocationProviderDeliveryLease AcquireLease() => this;
        public ValueTask<ConnectorLocationDeliveryOutcome> DeliverLocationAsync(ConnectorLocationRecord record, CancellationToken cancellationToken)
        {
            Delivered.TrySetResult(record);
            return ValueTask.FromResult(ConnectorLocationDeliveryOutcome.Delivered);
        }
        public void Dispose() { }
    }
}
