/*
 * Reads location records, and optionally VESTA call data, from a serial, TCP, file,
 * packet-capture, SIPY or generated source, and runs the connector's start and stop lifecycle.
 * Every public lifecycle entry waits on the single-slot _sipyRebindGate, so a configuration
 * update, start, stop, provider retry or SIPY rebind lease never overlaps another. Start builds a
 * configuration snapshot, a parser and transports, and creates a service scope only after they all
 * succeed; a non-null _scope is what marks a start as successful. It then dispatches on the
 * transport type to mock generation, SIPY i3 or PRR ingestion, or transport events that may feed a
 * VESTA decoder. StopCoreAsync reverses all of this and clears the shared state, so each start
 * begins from empty.
 */
using SolleVia.DataAgent.ConnectorContracts;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using SolleVia.Location.Core.Generation;
using SolleVia.Location.Core.Options;
using SolleVia.Location.Core.Parsers;
using SolleVia.Location.Core.Transport;
using ObmeNo.Core;
using ObmeNo.Core.ConnectorUpgrades;
using ObmeNo.Models.AppConnect;
using ObmeNo.Models.Realtime;
using SolleVia.Vesta.Core;
using System.IO.Ports;
using Serilog;
using System.Collections.Concurrent;

namespace ObmeNo.Connectors.Location
{
    // The connector variables declared below make up the dynamic form, and each VisibleIf ties a
    // field to the value of another field. The parser, mapping, coordinate, discovery and framing
    // fields carry a pair of group-1 conditions marked GroupMatch Any: one checks
    // enable_cdr_parsing against false, and the other checks with NotEquals that cdr_parser_type
    // is not vesta-9000.
    [Connector("1.3.0", "LOCATION")]

    // Feature toggle - surface level, always visible
    [ConnectorVariable("enable_location_parsing", false, typeof(bool), "Enable Location Parsing", DefaultValue = "true", Scope = VariableScope.Both)]

    // CDR parsing (VESTA calls) — separate from location parsing
    [ConnectorVariable("enable_cdr_parsing", false, typeof(bool), "Enable CDR Parsing", DefaultValue = "false", Scope = VariableScope.Both)]

    // Parser selection
    [ConnectorVariable("cdr_parser_type", false, typeof(string), "CDR Parser", Options = [
        "vesta-9000|VESTA (TCP 9000)"
    ], DefaultValue = "vesta-9000", Scope = VariableScope.Both)]
    [VisibleIf("cdr_parser_type", "enable_cdr_parsing", "true")]

    // CDR source time zone; only the agent's local zone is offered.
    [ConnectorVariable("cdr_source_timezone", false, typeof(string), "CDR Source Time Zone", Options = [
        "local|Agent system time zone"
    ], DefaultValue = "local", Scope = VariableScope.Both)]
    [VisibleIf("cdr_source_timezone", "enable_cdr_parsing", "true")]
    // Transport layer (serial, tcp, file watcher, or wire capture)
    [ConnectorVariable("transport_type", false, typeof(string), "Transport Type", Options = [
        "serial|Serial Port",
        "tcp|TCP",
        "tcp-server|TCP Server",
        "file|File Watcher",
        "capture|Wire Capture (NIC/pcap)",
        "sipyi3|SIPY i3 (HELDresponse)",
        "sipyprr|SIPY Axon PRR (userLocations)",
        "mock|Mock (Generated)"
    ], DefaultValue = "serial", Scope = VariableScope.Both)]

    // Serial transport
    [ConnectorVariable("serial_port", false, typeof(ObmeNo.Models.Realtime.SerialPort), "Serial Port", Scope = VariableScope.Both)]
    [VisibleIf("serial_port", "transport_type", "serial")]
    [ConnectorVariable("serial_baud_rate", false, typeof(int), "Baud Rate", Options = [
        "9600", "19200", "38400", "57600", "115200"
    ], DefaultValue = "9600", Scope = VariableScope.Both)]
    [VisibleIf("serial_baud_rate", "transport_type", "serial")]
    [ConnectorVariable("serial_data_bits", false, typeof(int), "Data Bits", Options = [
        "5", "6", "7", "8"
    ], DefaultValue = "8", Scope = VariableScope.Both)]
    [VisibleIf("serial_data_bits", "transport_type", "serial")]
    [ConnectorVariable("serial_stop_bits", false, typeof(string), "Stop Bits", Options = [
        "One|1", "OnePointFive|1.5", "Two|2"
    ], DefaultValue = "One", Scope = VariableScope.Both)]
    [VisibleIf("serial_stop_bits", "transport_type", "serial")]
    [ConnectorVariable("serial_parity", false, typeof(string), "Parity", Options = [
        "None|None", "Odd|Odd", "Even|Even", "Mark|Mark", "Space|Space"
    ], DefaultValue = "None", Scope = VariableScope.Both)]
    [VisibleIf("serial_parity", "transport_type", "serial")]
    [ConnectorVariable("serial_flow_control", false, typeof(string), "Flow Control", Options = [
        "None|None", "XOnXOff|XON/XOFF", "RequestToSend|RTS/CTS", "RequestToSendXOnXOff|RTS/CTS + XON/XOFF"
    ], DefaultValue = "None", Scope = VariableScope.Both)]
    [VisibleIf("serial_flow_control", "transport_type", "serial")]
    [ConnectorVariable("serial_dtr_enable", false, typeof(bool), "Enable DTR", DefaultValue = "false", Scope = VariableScope.Both)]
    [VisibleIf("serial_dtr_enable", "transport_type", "serial")]
    [ConnectorVariable("serial_rts_enable", false, typeof(bool), "Enable RTS", DefaultValue = "false", Scope = VariableScope.Both)]
    [VisibleIf("serial_rts_enable", "transport_type", "serial")]

    // TCP client transport
    [ConnectorVariable("tcp_host", false, typeof(string), "TCP Host", Scope = VariableScope.Both)]
    [VisibleIf("tcp_host", "transport_type", "tcp")]
    [ConnectorVariable("tcp_port", false, typeof(int), "TCP Port", DefaultValue = "10001", Scope = VariableScope.Both)]
    [VisibleIf("tcp_port", "transport_type", "tcp")]

    // TCP server transport
    [ConnectorVariable("tcp_listen_address", false, typeof(string), "Listen Address (IP)", DefaultValue = "0.0.0.0", Scope = VariableScope.Both)]
    [VisibleIf("tcp_listen_address", "transport_type", "tcp-server")]
    [ConnectorVariable("tcp_listen_port", false, typeof(int), "Listen Port", DefaultValue = "10001", Scope = VariableScope.Both)]
    [VisibleIf("tcp_listen_port", "transport_type", "tcp-server")]
    [ConnectorVariable("tcp_max_clients", false, typeof(int), "Max Concurrent Clients", DefaultValue = "4", Scope = VariableScope.Both)]
    [VisibleIf("tcp_max_clients", "transport_type", "tcp-server")]

    // File watcher transport
    [ConnectorVariable("watch_directory", false, typeof(string), "Watch Directory", Scope = VariableScope.Both)]
    [VisibleIf("watch_directory", "transport_type", "file")]
    [ConnectorVariable("file_pattern", false, typeof(string), "File Pattern (default: *.txt)", DefaultValue = "*.txt", Scope = VariableScope.Both)]
    [VisibleIf("file_pattern", "transport_type", "file")]

    // Wire capture transport (NIC/pcap)
    [ConnectorVariable("network_interface", false, typeof(NetworkInterface), "Network Interface", Scope = VariableScope.Both)]
    [VisibleIf("network_interface", "transport_type", "capture")]
    [ConnectorVariable("capture_filter_ip", false, typeof(string), "Filter IP Addresses (comma-separated)", Scope = VariableScope.Both)]
    [VisibleIf("capture_filter_ip", "transport_type", "capture")]
    [ConnectorVariable("capture_filter_port", false, typeof(int), "Filter TCP Port (VESTA default: 9000; Location: 10001)", Scope = VariableScope.Both)]
    [VisibleIf("capture_filter_port", "transport_type", "capture")]

    // Mock (generated) transport
    [ConnectorVariable("mock_interval_seconds", false, typeof(int), "Interval (seconds)", DefaultValue = "20", Scope = VariableScope.ServerOnly)]
    [VisibleIf("mock_interval_seconds", "enable_location_parsing", "true")]
    [VisibleIf("mock_interval_seconds", "transport_type", "mock")]
    [ConnectorVariable("mock_walk_config", false, typeof(string), "Walk Config (lat,lon,maxStepMeters,maxDriftMeters[,city,state,address]; empty = defaults)", Scope = VariableScope.ServerOnly)]
    [VisibleIf("mock_walk_config", "enable_location_parsing", "true")]
    [VisibleIf("mock_walk_config", "transport_type", "mock")]

    // Location parser variables
    [ConnectorVariable("parser_type", false, typeof(string), "Parser Type", Options = [
        "ali-tabular|ALI Tabular (NENA i2)",
        "mc-beta-55|MC Beta 55",
        "nena-cpn-display|NENA CPN Display",
        "fixed-width|Fixed Width (Configurable)"
    ], DefaultValue = "fixed-width", Scope = VariableScope.Both)]
    [VisibleIf("parser_type", "enable_cdr_parsing", "false", Group = 1, GroupMatch = ConnectorVariableConditionMatch.Any)]
    [VisibleIf("parser_type", "cdr_parser_type", "vesta-9000", Operator = ConnectorVariableConditionOperator.NotEquals, Group = 1, GroupMatch = ConnectorVariableConditionMatch.Any)]
    [VisibleIf("parser_type", "enable_location_parsing", "true")]
    [ConnectorVariable("fixed_width_mappings", false, typeof(string), "Field Mappings (JSON)", DefaultValue = "[{\"fieldType\":\"ANI\",\"startPosition\":3,\"endPosition\":16}]", Scope = VariableScope.Both)]
    [VisibleIf("fixed_width_mappings", "enable_cdr_parsing", "false", Group = 1, GroupMatch = ConnectorVariableConditionMatch.Any)]
    [VisibleIf("fixed_width_mappings", "cdr_parser_type", "vesta-9000", Operator = ConnectorVariableConditionOperator.NotEquals, Group = 1, GroupMatch = ConnectorVariableConditionMatch.Any)]
    [VisibleIf("fixed_width_mappings", "enable_location_parsing", "true")]
    [VisibleIf("fixed_width_mappings", "parser_type", "fixed-width")]
    [ConnectorVariable("coordinate_order", false, typeof(string), "Coordinate Order", Options = [
        "lat-lon|Latitude first (default)",
        "lon-lat|Longitude first"
    ], DefaultValue = "lat-lon", Scope = VariableScope.Both)]
    [VisibleIf("coordinate_order", "enable_cdr_parsing", "false", Group = 1, GroupMatch = ConnectorVariableConditionMatch.Any)]
    [VisibleIf("coordinate_order", "cdr_parser_type", "vesta-9000", Operator = ConnectorVariableConditionOperator.NotEquals, Group = 1, GroupMatch = ConnectorVariableConditionMatch.Any)]
    [VisibleIf("coordinate_order", "enable_location_parsing", "true")]
    [VisibleIf("coordinate_order", "parser_type", "fixed-width")]
    [ConnectorVariable("enable_discovery_mode", false, typeof(bool), "Enable Discovery Mode", DefaultValue = "false", Scope = VariableScope.Both)]
    [VisibleIf("enable_discovery_mode", "enable_cdr_parsing", "false", Group = 1, GroupMatch = ConnectorVariableConditionMatch.Any)]
    [VisibleIf("enable_discovery_mode", "cdr_parser_type", "vesta-9000", Operator = ConnectorVariableConditionOperator.NotEquals, Group = 1, GroupMatch = ConnectorVariableConditionMatch.Any)]
    [VisibleIf("enable_discovery_mode", "enable_location_parsing", "true")]
    [VisibleIf("enable_discovery_mode", "parser_type", "fixed-width")]
    // Framing strategy variables
    [ConnectorVariable("framing_strategy", false, typeof(string), "Framing Strategy", Options = [
        "LineBased|Line Based",
        "StxEtx|STX/ETX",
        "IdleTimeout|Idle Timeout",
        "EsnTerminated|ESN Terminated",
        "None|None"
    ], DefaultValue = "StxEtx", Scope = VariableScope.Both)]
    [VisibleIf("framing_strategy", "enable_cdr_parsing", "false", Group = 1, GroupMatch = ConnectorVariableConditionMatch.Any)]
    [VisibleIf("framing_strategy", "cdr_parser_type", "vesta-9000", Operator = ConnectorVariableConditionOperator.NotEquals, Group = 1, GroupMatch = ConnectorVariableConditionMatch.Any)]
    [ConnectorVariable("idle_timeout_ms", false, typeof(int), "Idle Timeout (ms)", DefaultValue = "1000", Scope = VariableScope.Both)]
    [VisibleIf("idle_timeout_ms", "enable_cdr_parsing", "false", Group = 1, GroupMatch = ConnectorVariableConditionMatch.Any)]
    [VisibleIf("idle_timeout_ms", "cdr_parser_type", "vesta-9000", Operator = ConnectorVariableConditionOperator.NotEquals, Group = 1, GroupMatch = ConnectorVariableConditionMatch.Any)]
    [VisibleIf("idle_timeout_ms", "framing_strategy", "IdleTimeout")]
    [ConnectorVariable("min_record_length", false, typeof(int), "Minimum Record Length (chars)", DefaultValue = "50", Scope = VariableScope.ServerOnly)]
    [VisibleIf("min_record_length", "enable_cdr_parsing", "false", Group = 1, GroupMatch = ConnectorVariableConditionMatch.Any)]
    [VisibleIf("min_record_length", "cdr_parser_type", "vesta-9000", Operator = ConnectorVariableConditionOperator.NotEquals, Group = 1, GroupMatch = ConnectorVariableConditionMatch.Any)]
    [VisibleIf("min_record_length", "enable_location_parsing", "true")]

    // SIPY correlation toggle — surface level, visible for location parsing
    [ConnectorVariable("enable_sipy_correlation", false, typeof(bool), "Enable Correlation", Scope = VariableScope.ServerOnly)]
    [VisibleIf("enable_sipy_correlation", "enable_location_parsing", "true")]

    // Correlation mode — determines how calls and locations are matched
    [ConnectorVariable("correlation_mode", false, typeof(string), "Correlation Mode", Options = [
        "ani|ANI (Default)",
        "esrn|ESRN",
        "station_id|Station ID"
    ], DefaultValue = "ani", Scope = VariableScope.ServerOnly)]
    [VisibleIf("correlation_mode", "enable_location_parsing", "true")]
    [VisibleIf("correlation_mode", "enable_sipy_correlation", "true")]

    // SIPY connector picker
    [ConnectorVariable("sipy_connectors", false, typeof(SipyConnectorInfo), "SIPY Connectors", Scope = VariableScope.Both)]

    // Agent fast match — skips the correlation window.
    [ConnectorVariable("enable_agent_fast_match", false, typeof(bool), "Enable Agent Fast Match (skip correlation window)", DefaultValue = "true", Scope = VariableScope.ServerOnly)]
    [VisibleIf("enable_agent_fast_match", "enable_location_parsing", "true")]
    [VisibleIf("enable_agent_fast_match", "enable_sipy_correlation", "true")]

    // Correlation window — applies only when fast match is disabled.
    [ConnectorVariable("correlation_window_ms", false, typeof(int), "Correlation Window (ms) - applies when Agent Fast Match is disabled", DefaultValue = "5000", Scope = VariableScope.ServerOnly)]
    [VisibleIf("correlation_window_ms", "enable_location_parsing", "true")]
    [VisibleIf("correlation_window_ms", "enable_sipy_correlation", "true")]

    // Early phase location
    [ConnectorVariable("enable_early_phase_location", false, typeof(bool), "Enable Early Phase Location", DefaultValue = "false", Scope = VariableScope.ServerOnly)]
    [VisibleIf("enable_early_phase_location", "enable_location_parsing", "true")]
    [ConnectorVariable("early_phase_delay_seconds", false, typeof(int), "Early Phase Delay (seconds)", DefaultValue = "5", Scope = VariableScope.ServerOnly)]
    [VisibleIf("early_phase_delay_seconds", "enable_location_parsing", "true")]
    [VisibleIf("early_phase_delay_seconds", "enable_early_phase_location", "true")]
    [ConnectorVariable("early_phase_location", false, typeof(string), "Early Phase Location (lat,lon,city,state,address)", Scope = VariableScope.ServerOnly)]
    [VisibleIf("early_phase_location", "enable_location_parsing", "true")]
    [VisibleIf("early_phase_location", "enable_early_phase_location", "true")]
    public partial class LocationServiceConnector : IServiceConnector, IConnector, IAsyncDisposable, IVariableOptionsProvider
    {
        /// <summary>
        /// Returns picker data for array column pickers in this connector's dynamic forms.
        /// Keyed by variable key, then column key, listing the options each picker should offer.
        /// </summary>
        public static Dictionary<string, Dictionary<string, List<string>>> GetArrayColumnOptions()
        {
            // A new dictionary is built on each call, so callers get their own lists. Only
            // fieldType offers choices, taken from the fixed-width parser's semantic field names;
            // the startPosition and endPosition lists are empty and offer no fixed values.
            return new Dictionary<string, Dictionary<string, List<string>>>
            {
                ["fixed_width_mappings"] = new Dictionary<string, List<string>>
                {
                    ["fieldType"] = ConfigurableFixedWidthParser.GetAvailableSemanticFields().ToList(),
                    ["startPosition"] = new List<string>(),
                    ["endPosition"] = new List<string>()
                }
            };
        }

        /// <summary>True when an enabled CDR capture runs the VESTA decoder.</summary>
        private static bool IsVestaFeed(bool enabled, string parser)
        {
            // The parser name is compared case-insensitively, so enabled with "VESTA-9000" returns
            // true. Disabled returns false whatever the parser, and a null parser also returns
            // false.
            return enabled && string.Equals(parser, "vesta-9000", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Returns the configured correlation mode when it is a known one, otherwise ANI.</summary>
        private string ResolveCorrelationMode(LocationConnectorConfig cfg)
        {
            // A null, empty or blank mode skips the warning below and falls through to ANI without
            // logging anything.
            if (!string.IsNullOrWhiteSpace(cfg.CorrelationMode))
            {
                // The value is trimmed and lower-cased before the lookup, so " ESRN " is treated
                // as "esrn".
                var mode = cfg.CorrelationMode.Trim().ToLowerInvariant();
                if (ValidCorrelationModes.Contains(mode))
                {
                    return mode;
                }

                // The raw configured value is logged, untrimmed, so the exact text the user
                // entered shows in the warning.
                _logger.Warning("Unrecognized correlation_mode '{Mode}', defaulting to {Default}", cfg.CorrelationMode, CorrelationModeAni);
            }

            return CorrelationModeAni;
        }

        // Volatile so readers see the newest reference without locking. VerifySipyRebind writes it
        // under _correlationTargetsLock when it puts a previous value back.
        private volatile ActiveCorrelationTargets? _correlationTargets;
        private readonly object _correlationTargetsLock = new();
        private const string CorrelationModeAni = "ani";
        private const string CorrelationModeEsrn = "esrn";
        private const string CorrelationModeStationId = "station_id";

        private const string ParserTypeFixedWidth = "fixed-width";
        private const string TransportTypeSerial = "serial";
        private const string TransportTypeTcp = "tcp";
        private const string TransportTypeTcpServer = "tcp-server";
        private const string TransportTypeFile = "file";
        private const string TransportTypeCapture = "capture";
        private const string TransportTypeSipyI3 = "sipyi3";
        private const string TransportTypeSipyPrr = "sipyprr";
        private const string TransportTypeMock = "mock";
        private const string DefaultTcpListenAddress = "0.0.0.0";
        private const int DefaultTcpListenPort = 10001;
        private const int DefaultTcpMaxClients = 4;
        private const int DefaultBaudRate = 9600;
        private const int DefaultSerialDataBits = 8;
        private const StopBits DefaultSerialStopBits = StopBits.One;
        private const Parity DefaultSerialParity = Parity.None;
        private const Handshake DefaultSerialHandshake = Handshake.None;
        private const string DefaultFilePattern = "*.txt";
        private const string DefaultParserType = ParserTypeFixedWidth;
        private const int DefaultCorrelationWindowMs = 5000;
        private const int DefaultEarlyPhaseDelaySeconds = 5;
        private const int DefaultReconnectDelayMs = 5000;
        private const int DefaultFileStabilityDelayMs = 500;
        private const FramingStrategy DefaultFramingStrategy = FramingStrategy.StxEtx;
        private const int DefaultIdleTimeoutMs = 500;
        private const int SerialDataSilenceThresholdMinutes = 10;
        private const int DefaultMinRecordLength = 50;
        private readonly IServiceScopeFactory _scopeFactory;
        private readonly Serilog.ILogger _logger;
        private readonly Microsoft.Extensions.Logging.ILoggerFactory _loggerFactory;
        private readonly IConfiguration _configuration;
        private readonly ILocationSipyCapabilitySource _locationCapabilities;
        private IDisposable? _sipyCapabilityChangeSubscription;
        private IServiceScope? _scope;
        private LocationConnectorConfig? _connectorConfig;
        private ILocationParser? _parser;
        private IReadOnlyList<ILocationTransport> _transports = [];
        private CancellationTokenSource _cancellationTokenSource = new();
        // Its keys serve as a concurrent set of in-flight tasks, and StopCoreAsync awaits them
        // once producers have stopped.
        private readonly ConcurrentDictionary<Task, byte> _backgroundTasks = new();
        private readonly object _backgroundWorkLifecycleGate = new();
        // Keyed case-insensitively, so two keys that differ only in letter case land on the same
        // entry.
        private readonly ConcurrentDictionary<string, PendingEarlyPhaseFallback> _pendingEarlyPhaseFallbacks = new(StringComparer.OrdinalIgnoreCase);
        private readonly ConcurrentDictionary<string, TrackedRealLocation> _callsWithRealLocation = new(StringComparer.OrdinalIgnoreCase);
        private readonly object _earlyPhaseLifecycleLock = new();
        private readonly Dictionary<string, IDisposable> _earlyPhaseSubscriptions = new(StringComparer.OrdinalIgnoreCase);
        private readonly object _indexDiscoveryLock = new();
        private readonly List<CapturedIndexDiscoveryRecord> _indexDiscoveryBuffer = [];
        private bool _acceptingBackgroundWorkProducers;
        private int _activeBackgroundWorkProducers;
        private TaskCompletionSource<bool>? _backgroundWorkProducersDrained;
        private bool _disposed;
        private Timer? _dataSilenceWatchdog;
        private DateTime _lastDataReceivedAt;
        private const string EarlyPhaseLocationSource = "EARLY_PHASE";
        private volatile int _earlyPhaseLifecycleSubscriptionCount;
        private bool _earlyPhaseSubscriptionsActive;
        // The index discovery buffer is capped at this many captured records.
        private const int IndexDiscoveryBufferCapacity = 10;
        private volatile bool _indexDiscoveryModeEnabled;
        private const string MockLocationSource = "MOCK";
        private MockLocationOptions _mockLocationOptions;
        private MockLocationConfig? _mockLocationConfig;
        private volatile bool _mockActive;
        private const string I3HeldLocationSource = "I3_HELD";
        private bool _sipyI3Active;
        private const string PrrLocationSource = "PRR_LOCATION";
        private Timer? _sipyPrrReadyRetryTimer;
        private PrrLocationDeliveryQueue? _sipyPrrDeliveryQueue;
        private int _sipyPrrCandidateCount;
        private bool _sipyPrrStopped;
        private readonly IPackagedSipyAgentOwner? _packagedSipyOwner;
        // Set to 1 when AcquireSipyRebindAsync hands out a lease. UpdateConfiguration reads it
        // only to pick the message of the exception it throws while the gate is busy.
        private int _rebindLeaseHeld;
        private int _running; // 0/1; set after a successful start
        private int _providerStartFailed; // set when a start fails after providers were published
        private bool _vestaSubscriptionsActive;
        // Allows one holder at a time. UpdateConfiguration, Start, Stop, RetryProviderStartAsync
        // and AcquireSipyRebindAsync all take it, and a rebind lease keeps it after
        // AcquireSipyRebindAsync returns.
        private readonly SemaphoreSlim _sipyRebindGate = new(1, 1);
        private readonly MockLocationTrackRegistry _mockRegistry = new();
        private readonly ConcurrentDictionary<string, CancellationTokenSource> _mockLoops = new(StringComparer.OrdinalIgnoreCase);
        private readonly object _mockSubscriptionLock = new();
        private readonly Dictionary<string, IDisposable> _mockSubscriptions = new(StringComparer.OrdinalIgnoreCase);
        private readonly HeldResponseParser _heldParser = new();
        private readonly object _sipyI3LifecycleLock = new();
        private readonly Dictionary<string, IDisposable> _sipyI3Subscriptions = new(StringComparer.OrdinalIgnoreCase);
        private readonly object _sipyPrrLifecycleLock = new();
        // Each entry keeps a provider generation id with its location subscription and an optional
        // lifecycle subscription.
        private readonly List<(string GenerationId, IDisposable LocationSubscription, IDisposable? LifecycleSubscription)> _sipyPrrSubscriptions = [];
        // ==================================================================
        // VESTA (TCP port 9000) CDR FEED
        // ==================================================================

        private ICallFeedDecoder? _vestaDecoder;
        // StartVerifiedAsync checks this field after a failed start to decide whether to stop
        // again when no SIPY providers are published.
        private SourceCdrAuthority? _sourceCdr;
        private string? _vestaOwner;
        private Timer? _vestaRetryTimer;
        private int _vestaFlushInProgress;
        private int _vestaFlushRequested;
        private VestaFeedHealth? _vestaHealth;
        private readonly object _vestaGate = new();
        private readonly object _vestaLifecycleGate = new();
        private readonly Dictionary<string, IDisposable> _vestaLifecycleSubscriptions = new(StringComparer.Ordinal);

        // The Serilog logger gets this class as its source context. Passing dispose: false means
        // the wrapping logger factory never disposes that logger.
        public LocationServiceConnector(
            IServiceScopeFactory scopeFactory,
            Microsoft.Extensions.Logging.ILoggerFactory loggerFactory,
            IConfiguration configuration,
            ILocationSipyCapabilitySource locationCapabilities,
            Serilog.ILogger logger,
            IPackagedSipyAgentOwner? packagedSipyOwner = null)
        {
            _scopeFactory = scopeFactory;
            _configuration = configuration;
            _locationCapabilities = locationCapabilities;
            _logger = logger.ForContext<LocationServiceConnector>();
            // The factory adapts _logger for components that expect Microsoft.Extensions.Logging
            // loggers.
            _loggerFactory = new Serilog.Extensions.Logging.SerilogLoggerFactory(_logger, dispose: false);
            _packagedSipyOwner = packagedSipyOwner;
        }

        // Written only while the rebind gate is held: by UpdateConfiguration,
        // RetryProviderStartAsync, and the failure path of StartVerifiedAsync.
        public ConnectorDto? Configuration { get; private set; }

        // Only stores the configuration. A running connector keeps its snapshot in
        // _connectorConfig until the next StartCoreAsync rebuilds it.
        public void UpdateConfiguration(ConnectorDto configuration)
        {
            // Wait(0) tries the gate without blocking, so an update never waits behind a start,
            // stop or held lease.
            if (!_sipyRebindGate.Wait(0))
            {
                // A busy gate still accepts an update whose fingerprint matches the current
                // configuration, and treats it as a no-op. Any real change throws, so the caller
                // has to retry.
                if (Configuration != null && ConfigurationFingerprint(Configuration) == ConfigurationFingerprint(configuration))
                {
                    return;
                }

                // While a lease is held, the exception says the configuration is frozen; otherwise
                // it reports a lifecycle transition and asks the caller to retry.
                throw new InvalidOperationException(Volatile.Read(ref _rebindLeaseHeld) != 0
                    ? "Location configuration is frozen during SIPY cutover."
                    : "Location lifecycle transition is in progress; retry configuration application.");
            }

            try
            {
                Configuration = configuration;
            }
            finally
            {
                _sipyRebindGate.Release();
            }
        }

        public async Task Start()
        {
            // Waits for the gate with no timeout or token, so Start queues behind any stop, retry
            // or held rebind lease.
            await _sipyRebindGate.WaitAsync().ConfigureAwait(false);
            try
            {
                await StartVerifiedAsync().ConfigureAwait(false);
            }
            finally
            {
                _sipyRebindGate.Release();
            }
        }

        /// <summary>Starts the connector while the caller holds the rebind gate; a start that leaves no scope is not marked running.</summary>
        private async Task StartVerifiedAsync()
        {
            try
            {
                // The selection is checked against the stored Configuration before anything
                // starts, so a selection naming unavailable providers throws while nothing is yet
                // acquired.
                VerifySipyActivation(false);
                await StartCoreAsync().ConfigureAwait(false);
                // The readiness check, which needs active capabilities, runs only when
                // StartCoreAsync got far enough to create a scope.
                if (_scope != null) VerifySipyActivation(true);
                // StartCoreAsync returns without throwing and without a scope when the
                // configuration, parser or transports are invalid. Start then completes normally,
                // but IsRunning stays false.
                Volatile.Write(ref _running, _scope != null ? 1 : 0);
                // A successful pass clears any failure flag left by an earlier provider start.
                Volatile.Write(ref _providerStartFailed, 0);
            }
            catch
            {
                // Without published providers, release what the failed start acquired.
                if (_packagedSipyOwner?.GetLocationActivationProviders() is null
                    && _sourceCdr != null)
                {
                    // With no published providers, a second stop runs only while _sourceCdr is
                    // still set.
                    await StopCoreAsync().ConfigureAwait(false);
                }
                // With providers published, tear down and leave the connector
                // inactive so a retry cannot reactivate it.
                if (_packagedSipyOwner?.GetLocationActivationProviders() != null)
                {
                    // The finally marks the failure and deactivates the configuration even when
                    // the stop itself throws.
                    try { await StopCoreAsync().ConfigureAwait(false); }
                    finally
                    {
                        Volatile.Write(ref _providerStartFailed, 1);
                        var current = Configuration;
                        if (current != null)
                        {
                            // IsActive is cleared on the value Clone returns, and that value
                            // replaces Configuration. A later plain Start then finds an inactive
                            // configuration.
                            var inactive = SipyPackagedAgentOwner.Clone(current);
                            inactive.IsActive = false;
                            Configuration = inactive;
                        }
                    }
                }
                // The caller sees the start failure after cleanup, unless the cleanup stop threw
                // first.
                throw;
            }
        }

        // Reflects _running, which is set only after a verified start and cleared first thing in
        // StopCoreAsync.
        public bool IsRunning => Volatile.Read(ref _running) != 0;

        /// <summary>True after a start failed once SIPY providers were published; ConnectorManager retries it.</summary>
        internal bool ShouldRetryProviderStart => Volatile.Read(ref _providerStartFailed) != 0;

        public async Task Stop()
        {
            await _sipyRebindGate.WaitAsync().ConfigureAwait(false);
            try
            {
                // StopCoreAsync runs under the gate, so it cannot interleave with a start or a
                // rebind.
                await StopCoreAsync().ConfigureAwait(false);
            }
            finally
            {
                _sipyRebindGate.Release();
            }
        }

        public async ValueTask DisposeAsync()
        {
            // A second call returns at once. The flag is set only after Stop finishes.
            if (_disposed)
            {
                return;
            }

            // Stop runs before the token source is disposed, because StopCoreAsync cancels that
            // source.
            await Stop().ConfigureAwait(false);
            _disposed = true;
            _cancellationTokenSource.Dispose();
        }

        /// <summary>Starts again, under the gate, a connector whose start failed after SIPY providers were published.</summary>
        internal async Task RetryProviderStartAsync(ConnectorDto configuration, CancellationToken cancellationToken)
        {
            // If the token is cancelled while waiting, WaitAsync throws before the try is entered,
            // so the gate is never released for a slot that was never taken.
            await _sipyRebindGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                // A start that succeeded while this call waited for the gate leaves nothing to retry.
                if (Volatile.Read(ref _providerStartFailed) == 0)
                {
                    // A start that succeeded while this call waited has already cleared the flag.
                    return;
                }

                // The failed start left an inactive clone; the retry runs with the expected configuration.
                Configuration = SipyPackagedAgentOwner.Clone(configuration);
                // A new failure here runs the same failure path again and sets the flag once more.
                await StartVerifiedAsync().ConfigureAwait(false);
            }
            finally
            {
                _sipyRebindGate.Release();
            }
        }

        /// <summary>
        /// Takes the rebind gate for a SIPY cutover and hands it to the returned lease, which
        /// releases it on Dispose. Configuration updates are refused while the lease is held.
        /// </summary>
        internal async ValueTask<ILocationSipyRebindLease> AcquireSipyRebindAsync(
            ConnectorDto configured,
            IReadOnlyList<ConnectorDto> providers,
            CancellationToken cancellationToken)
        {
            // On success the gate is not released here; the returned lease owns it until it is
            // disposed.
            await _sipyRebindGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                var current = Configuration;
                // The caller's expected configuration must match the current one exactly by
                // fingerprint. Any difference throws, and the catch below releases the gate.
                if (current is null || ConfigurationFingerprint(current) != ConfigurationFingerprint(configured))
                {
                    throw new InvalidOperationException("Location configuration changed before the SIPY rebind; retry the cutover.");
                }

                // Only a running connector is bound to providers; a stopped one has nothing to rebind.
                var config = IsRunning ? _connectorConfig : null;
                // A stopped connector skips the availability check and still receives a lease.
                if (config != null)
                {
                    // Only providers that IsSipy accepts take part, each paired with its id and
                    // its trimmed name.
                    LocationSipySelection.RequireAvailable(
                        config.SipyConnectorIds,
                        config.SipyConnectorNames,
                        providers.Where(LocationSipySelection.IsSipy)
                            .Select(provider => (SipyPackagedAgentOwner.Id(provider), provider.Name.Trim())));
                }

                // Set before the lease is returned, so UpdateConfiguration reports the frozen
                // state from this point on.
                Volatile.Write(ref _rebindLeaseHeld, 1);
                // config is null when the connector is not running. The ! only silences the
                // nullability warning, so the lease receives null in that case.
                return new SipyRebindLease(this, config!);
            }
            catch
            {
                // The gate is released only on a failure path; a successful path hands it to the
                // lease.
                _sipyRebindGate.Release();
                throw;
            }
        }

        /// <summary>
        /// Checks the connector against the SIPY providers the packaged owner has published. Before
        /// the start (started false) only the selection is checked; after it the providers must
        /// also be serving capabilities.
        /// </summary>
        private void VerifySipyActivation(bool started)
        {
            // A null result means no providers are published, and then no check is made.
            var providers = _packagedSipyOwner?.GetLocationActivationProviders();
            if (providers is null)
            {
                return;
            }

            // After the start, the running snapshot is used. Before it, a snapshot is built from
            // Configuration, and a build that fails returns silently, leaving StartCoreAsync to
            // refuse the start.
            var config = started ? _connectorConfig : null;
            if (config is null
                && (Configuration is null || !TryBuildConfigurationSnapshot(Configuration, out config) || config is null))
            {
                return;
            }

            // The pre-start call checks only the selection, the post-start call also needs
            // readiness, and neither call restores the cache on failure.
            VerifySipyRebind(config, providers, requireSystemReadiness: started, restoreOnFailure: false);
        }

        /// <summary>
        /// Binds the configuration to the given provider generations: an explicit selection must
        /// name available providers, and with requireSystemReadiness every selected provider must
        /// have an active capability of that generation. The correlation cache is rebuilt from the
        /// new providers; restoreOnFailure puts the previous cache back when the check fails.
        /// </summary>
        private void VerifySipyRebind(
            LocationConnectorConfig config,
            IReadOnlyList<LocationSipyProviderGeneration> providers,
            bool requireSystemReadiness,
            bool restoreOnFailure)
        {
            // With transport "tcp", correlation off, early phase off and CDR parsing off, nothing
            // uses SIPY, so the method returns without any check.
            if (!config.EnableCdrParsing
                && !UsesSipy(config.TransportType, config.EnableSipyCorrelation, config.EarlyPhaseLocation.Enabled))
            {
                return;
            }

            // Saved so that a failed check can put the old cache back when restoreOnFailure is
            // set.
            var previousTargets = _correlationTargets;
            try
            {
                // Throws when the configured ids or names refer to providers that are not in the
                // given list.
                LocationSipySelection.RequireAvailable(
                    config.SipyConnectorIds,
                    config.SipyConnectorNames,
                    providers.Select(provider => (provider.InstanceId, provider.Name)));
                // The cache is dropped only after the selection check passes; a failed selection
                // leaves it untouched.
                InvalidateCorrelationTargets();
                if (!requireSystemReadiness)
                {
                    return;
                }

                // Collects the ProviderGenerationId of every capability whose state is Active,
                // compared ordinally.
                var activeGenerations = _locationCapabilities.Resolve<ILocationProviderCapability>(string.Empty)
                    .Where(capability => capability.GenerationState == ConnectorGenerationState.Active)
                    .Select(capability => capability.ProviderGenerationId)
                    .ToHashSet(StringComparer.Ordinal);
                // Only selected providers are checked. For example, if provider A at generation g2
                // is selected and the active set is {g1}, this throws.
                foreach (var provider in providers.Where(provider => LocationSipySelection.Matches(
                             config.SipyConnectorIds, config.SipyConnectorNames, provider.InstanceId, provider.Name)))
                {
                    if (!activeGenerations.Contains(provider.GenerationId))
                    {
                        throw new InvalidOperationException(
                            $"SIPY provider '{provider.Name}' generation '{provider.GenerationId}' is not serving Location capabilities.");
                    }
                }
            }
            catch
            {
                // Restored under the same lock that guards other writes to the targets.
                if (restoreOnFailure)
                {
                    lock (_correlationTargetsLock)
                    {
                        _correlationTargets = previousTargets;
                    }
                }
                throw;
            }
        }

        /// <summary>Hash of everything an update can change, so equal configurations compare equal.</summary>
        internal static string ConfigurationFingerprint(ConnectorDto configuration)
        {
            // Only these fields and the variables' key, type name and value feed the hash, so any
            // other property can change without altering the fingerprint.
            var json = Newtonsoft.Json.JsonConvert.SerializeObject(new
            {
                configuration.Id,
                configuration.Type,
                configuration.Name,
                configuration.Token,
                configuration.TenantId,
                configuration.LogLevel,
                configuration.IsActive,
                Variables = configuration.Variables
                    .OrderBy(variable => variable.AttributeKey, StringComparer.Ordinal)
                    .Select(variable => new { variable.AttributeKey, variable.TypeName, variable.Value })
            });
            // SHA-256 of the UTF-8 JSON, written as 64 upper-case hex characters.
            return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(json)));
        }

        /// <summary>True when the transport or a feature takes SIPY capabilities.</summary>
        internal static bool UsesSipy(string transportType, bool sipyCorrelation, bool earlyPhase) =>
            sipyCorrelation
            || earlyPhase
            || string.Equals(transportType, TransportTypeMock, StringComparison.OrdinalIgnoreCase)
            || string.Equals(transportType, TransportTypeSipyI3, StringComparison.OrdinalIgnoreCase)
            || string.Equals(transportType, TransportTypeSipyPrr, StringComparison.OrdinalIgnoreCase);

        /// <summary>Station-ID correlation config sent with a record, like the ESRN one.</summary>
        private static Dictionary<string, object>? CreateStationIdConfiguration(string? stationId)
        {
            // correlationMode is always present. stationId is added, trimmed, only when it is not
            // blank, so " 12 " is sent as "12".
            var configuration = new Dictionary<string, object> { ["correlationMode"] = CorrelationModeStationId };
            if (!string.IsNullOrWhiteSpace(stationId))
            {
                configuration["stationId"] = stationId.Trim();
            }

            return configuration;
        }

        /// <summary>
        /// Builds the configuration snapshot, parser and transports and starts the selected
        /// ingestion. An invalid configuration leaves no scope, so the connector is not running.
        /// </summary>
        private async Task StartCoreAsync()
        {
            // A start replaces whatever an earlier run left.
            await StopCoreAsync().ConfigureAwait(false);

            // The stored configuration is read once, so a later change cannot alter this start
            // halfway through.
            var configuration = Configuration;
            if (configuration is null)
            {
                // Returning here leaves _scope null, so StartVerifiedAsync marks the connector not
                // running without an exception.
                _logger.Error("Location connector has no configuration");
                return;
            }

            // A failed snapshot build returns quietly; any reporting happens inside
            // TryBuildConfigurationSnapshot.
            if (!TryBuildConfigurationSnapshot(configuration, out var config) || config is null)
            {
                return;
            }

            // The mock, sipyi3 and sipyprr sources have no byte transport. "tcp" or "capture"
            // gives true, and "mock" gives false.
            var usesTransport = config.TransportType is not (TransportTypeMock or TransportTypeSipyI3 or TransportTypeSipyPrr);
            ILocationParser? parser = null;
            // A location parser is built only for a byte transport that is not feeding the VESTA
            // decoder.
            if (usesTransport && !config.UsesVestaFeed)
            {
                parser = CreateParser(config);
                if (parser is null)
                {
                    _logger.Error("Location parser '{ParserType}' could not be created; connector not started", config.ParserType);
                    return;
                }
            }

            IReadOnlyList<ILocationTransport> transports = [];
            if (usesTransport)
            {
                // A transport type that yields an empty list stops the start before any scope or
                // state is touched.
                transports = CreateTransports(config);
                if (transports.Count == 0)
                {
                    _logger.Error("No {TransportType} transport could be created; connector not started", config.TransportType);
                    return;
                }
            }

            // StopCoreAsync cancels the source, so a cancelled one is replaced; otherwise new
            // transports would start with a token that is already cancelled.
            if (_cancellationTokenSource.IsCancellationRequested)
            {
                _cancellationTokenSource.Dispose();
                _cancellationTokenSource = new CancellationTokenSource();
            }

            // Shared state is published only after every check has passed, so each early return
            // above leaves the connector fully stopped.
            _scope = _scopeFactory.CreateScope();
            _connectorConfig = config;
            _parser = parser;
            _transports = transports;
            try
            {
                // Opens the producer gate before any source can deliver data.
                StartAcceptingBackgroundWorkProducers();
                // Discovery mode is applied from the snapshot, and StopCoreAsync turns it off
                // again.
                ApplyIndexDiscoveryConfiguration(config.EnableDiscoveryMode);
                switch (config.TransportType)
                {
                    case TransportTypeMock:
                        StartMockGeneration(config);
                        break;
                    case TransportTypeSipyI3:
                        await StartSipyI3Ingestion().ConfigureAwait(false);
                        break;
                    case TransportTypeSipyPrr:
                        await StartSipyPrrIngestion().ConfigureAwait(false);
                        break;
                    default:
                        // The decoder must exist before the first capture chunk arrives.
                        if (config.UsesVestaFeed)
                        {
                            // Decoder state is created before the transports are started.
                            StartVesta(config);
                        }

                        foreach (var transport in transports)
                        {
                            // Handlers are attached to every transport before any of them starts,
                            // so no early data arrives without a handler.
                            transport.DataReceived += OnDataReceived;
                            transport.TransportError += OnTransportError;
                            // VESTA needs the stream ends to account for gaps in the capture.
                            if (config.UsesVestaFeed && transport is PacketCaptureTransport capture)
                            {
                                // Stream-end notices go to the same data handler only for capture
                                // transports feeding VESTA.
                                capture.CaptureStreamEnded += OnDataReceived;
                            }
                        }

                        foreach (var transport in transports)
                        {
                            // Transports start one at a time in list order; a throw here leaves
                            // the later ones unstarted, and the catch below stops everything.
                            await transport.StartAsync(_cancellationTokenSource.Token).ConfigureAwait(false);
                        }
                        break;
                }

                // These subscriptions and the watchdog come after ingestion has started and use
                // the same snapshot.
                SubscribeEarlyPhaseLifecycleEvents(config);
                SubscribeSipyCapabilityChanges(config);
                StartDataSilenceWatchdog(config);
                _logger.Information(
                    "Location Service Connector started ({TransportType}, parser {ParserType}, CDR {CdrParsing})",
                    config.TransportType,
                    config.UsesVestaFeed ? config.CdrParserType : config.ParserType,
                    config.EnableCdrParsing);
            }
            catch
            {
                // Any failure after the scope exists tears the whole start down before the
                // exception propagates.
                await StopCoreAsync().ConfigureAwait(false);
                throw;
            }
        }

        /// <summary>Undoes StartCoreAsync; safe to call when nothing is running.</summary>
        private async Task StopCoreAsync()
        {
            // Captured before cleanup, so the stopped message is logged only when a start had
            // created a scope.
            var wasStarted = _scope != null;
            // Cleared first, so IsRunning reports false for the whole teardown.
            Volatile.Write(ref _running, 0);
            // Event sources are unhooked before the transports stop, so no new work arrives from
            // them during teardown.
            UnsubscribeSipyCapabilityChanges();
            UnsubscribeEarlyPhaseLifecycleEvents();
            StopMockGeneration();
            UnsubscribeSipyI3Events();
            UnsubscribeSipyPrrEvents();
            _dataSilenceWatchdog?.Dispose();
            _dataSilenceWatchdog = null;

            // The field is emptied before the loop, so a later stop sees no transports.
            var transports = _transports;
            _transports = [];
            foreach (var transport in transports)
            {
                // The handlers are detached before StopAsync, so a stopping transport cannot raise
                // events into this connector.
                transport.DataReceived -= OnDataReceived;
                transport.TransportError -= OnTransportError;
                if (transport is PacketCaptureTransport capture)
                {
                    capture.CaptureStreamEnded -= OnDataReceived;
                }

                // A transport that fails to stop or dispose is logged, and the loop moves on to
                // the next one.
                try
                {
                    await transport.StopAsync(CancellationToken.None).ConfigureAwait(false);
                    await transport.DisposeAsync().ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    _logger.Warning(ex, "Error stopping {TransportType} transport", transport.TransportType);
                }
            }

            // Handlers already inside finish before the token is cancelled and the work awaited.
            await StopAcceptingBackgroundWorkProducers().ConfigureAwait(false);
            // Cancellation comes only after producers have drained, so work already accepted sees
            // the cancellation instead of being cut off before it is registered.
            _cancellationTokenSource.Cancel();
            // Pending early-phase fallbacks are cancelled with a reason before the background
            // tasks are awaited.
            CancelAllEarlyPhaseFallbacks("connector stopped");
            await AwaitBackgroundTasksAsync().ConfigureAwait(false);
            // The VESTA and PRR delivery state is torn down only after the background work that
            // may feed it has finished.
            await StopVestaAsync().ConfigureAwait(false);
            await StopSipyPrrDeliveryQueueAsync().ConfigureAwait(false);
            // Discovery mode is switched off so the next start applies its own setting.
            ApplyIndexDiscoveryConfiguration(false);

            _parser = null;
            _connectorConfig = null;
            // The scope goes last, after every consumer of its services has stopped.
            _scope?.Dispose();
            _scope = null;
            if (wasStarted)
            {
                _logger.Information("Location Service Connector stopped");
            }
        }
    }
}
