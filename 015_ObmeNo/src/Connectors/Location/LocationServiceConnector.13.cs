using SolleVia.Vesta.Core;
using SolleVia.Location.Core.Parser;
using SolleVia.Location.Core.Correlation;
using SolleVia.Location.Core.CPN;
using SolleVia.Location.Core.Options;
using SolleVia.Location.Core.Transport;
using SolleVia.Location.Core.Models;
using SolleVia.Sipy.Core.Managers;
using SolleVia.Sipy.Runtime;
using SolleVia.Sipy.Runtime.Providers;
using SolleVia.Sipy.Core;
using SolleVia.Sipy.Core.Models;
using SolleVia.Sipy.Core.Correlation;
using SolleVia.Sipy.Core.I3.Providers;
using SolleVia.Sipy.Core.I3;
using SolleVia.Sipy.Core.I3.Serialization;
using SolleVia.Sipy.Core.PRR.Correlation;
using SolleVia.Sipy.Core.PRR.Providers;
using SolleVia.Sipy.Core.PRR.Models;
using ObmeNo.Core;
using ObmeNo.Connectors.Location.Listeners;
using ObmeNo.Models.Realtime;
using Serilog;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using SolleVia.Location.Core;
using NewtonsoftFormatting = Newtonsoft.Json.Formatting;

namespace ObmeNo.Connectors.Location;

/// <summary>
/// Location/CDR service connector with integrated correlation.
/// Listens for location data (ALI, CPN) and correlates with SIPY i3/PRR, pushing results to platform.
/// </summary>
[Connector("1.3.0", "LOCATION")]
[ConnectorVariable("enable_location_parsing", false, typeof(bool), "Enable Location Parsing",
    DefaultValue = "true", Scope = VariableScope.Both)]
[ConnectorVariable("enable_cdr_parsing", false, typeof(bool), "Enable CDR Parsing",
    DefaultValue = "false", Scope = VariableScope.Both)]
[ConnectorVariable("cdr_parser_type", false, typeof(string), "CDR Parser",
    Options = ["vesta-9000|VESTA (TCP 9000)"],
    DefaultValue = "vesta-9000", Scope = VariableScope.Both)]
[VisibleIf("cdr_parser_type", "enable_cdr_parsing", "true")]
[ConnectorVariable("cdr_source_timezone", false, typeof(string), "CDR Source Time Zone",
    Options = ["local|Agent system time zone"],
    DefaultValue = "local", Scope = VariableScope.Both)]
[VisibleIf("cdr_source_timezone", "enable_cdr_parsing", "true")]
[ConnectorVariable("transport_type", false, typeof(string), "Transport Type",
    Options = ["serial|Serial Port", "tcp|TCP", "tcp-server|TCP Server", "file|File Watcher", "capture|Wire Capture (NIC/pcap)", "sipyi3|SIPY i3 (HELDresponse)", "sipyprr|SIPY Axon PRR (userLocations)", "mock|Mock (Generated)"],
    DefaultValue = "serial", Scope = VariableScope.Both)]
[ConnectorVariable("serial_port", false, typeof(SerialPort), "Serial Port", Scope = VariableScope.Both)]
[VisibleIf("serial_port", "transport_type", "serial")]
[ConnectorVariable("serial_baud_rate", false, typeof(int), "Baud Rate",
    Options = ["9600", "19200", "38400", "57600", "115200"],
    DefaultValue = "9600", Scope = VariableScope.Both)]
[VisibleIf("serial_baud_rate", "transport_type", "serial")]
[ConnectorVariable("serial_data_bits", false, typeof(int), "Data Bits",
    Options = ["5", "6", "7", "8"],
    DefaultValue = "8", Scope = VariableScope.Both)]
[VisibleIf("serial_data_bits", "transport_type", "serial")]
[ConnectorVariable("serial_stop_bits", false, typeof(string), "Stop Bits",
    Options = ["One|1", "OnePointFive|1.5", "Two|2"],
    DefaultValue = "One", Scope = VariableScope.Both)]
[VisibleIf("serial_stop_bits", "transport_type", "serial")]
[ConnectorVariable("serial_parity", false, typeof(string), "Parity",
    Options = ["None|None", "Odd|Odd", "Even|Even", "Mark|Mark", "Space|Space"],
    DefaultValue = "None", Scope = VariableScope.Both)]
[VisibleIf("serial_parity", "transport_type", "serial")]
[ConnectorVariable("serial_flow_control", false, typeof(string), "Flow Control",
    Options = ["None|None", "XOnXOff|XON/XOFF", "RequestToSend|RTS/CTS", "RequestToSendXOnXOff|RTS/CTS + XON/XOFF"],
    DefaultValue = "None", Scope = VariableScope.Both)]
[VisibleIf("serial_flow_control", "transport_type", "serial")]
[ConnectorVariable("serial_dtr_enable", false, typeof(bool), "Enable DTR",
    DefaultValue = "false", Scope = VariableScope.Both)]
[VisibleIf("serial_dtr_enable", "transport_type", "serial")]
[ConnectorVariable("serial_rts_enable", false, typeof(bool), "Enable RTS",
    DefaultValue = "false", Scope = VariableScope.Both)]
[VisibleIf("serial_rts_enable", "transport_type", "serial")]
[ConnectorVariable("tcp_host", false, typeof(string), "TCP Host", Scope = VariableScope.Both)]
[VisibleIf("tcp_host", "transport_type", "tcp")]
[ConnectorVariable("tcp_port", false, typeof(int), "TCP Port",
    DefaultValue = "10001", Scope = VariableScope.Both)]
[VisibleIf("tcp_port", "transport_type", "tcp")]
[ConnectorVariable("tcp_listen_address", false, typeof(string), "Listen Address (IP)",
    DefaultValue = "0.0.0.0", Scope = VariableScope.Both)]
[VisibleIf("tcp_listen_address", "transport_type", "tcp-server")]
[ConnectorVariable("tcp_listen_port", false, typeof(int), "Listen Port",
    DefaultValue = "10001", Scope = VariableScope.Both)]
[VisibleIf("tcp_listen_port", "transport_type", "tcp-server")]
[ConnectorVariable("tcp_max_clients", false, typeof(int), "Max Concurrent Clients",
    DefaultValue = "4", Scope = VariableScope.Both)]
[VisibleIf("tcp_max_clients", "transport_type", "tcp-server")]
[ConnectorVariable("watch_directory", false, typeof(string), "Watch Directory", Scope = VariableScope.Both)]
[VisibleIf("watch_directory", "transport_type", "file")]
[ConnectorVariable("file_pattern", false, typeof(string), "File Pattern (default: *.txt)",
    DefaultValue = "*.txt", Scope = VariableScope.Both)]
[VisibleIf("file_pattern", "transport_type", "file")]
[ConnectorVariable("network_interface", false, typeof(NetworkInterface), "Network Interface",
    Scope = VariableScope.Both)]
[VisibleIf("network_interface", "transport_type", "capture")]
[ConnectorVariable("capture_filter_ip", false, typeof(string), "Filter IP Addresses (comma-separated)",
    Scope = VariableScope.Both)]
[VisibleIf("capture_filter_ip", "transport_type", "capture")]
[ConnectorVariable("capture_filter_port", false, typeof(int), "Filter TCP Port (VESTA default: 9000; Location: 10001)",
    Scope = VariableScope.Both)]
[VisibleIf("capture_filter_port", "transport_type", "capture")]
[ConnectorVariable("mock_interval_seconds", false, typeof(int), "Interval (seconds)",
    DefaultValue = "20", Scope = VariableScope.ServerOnly)]
[VisibleIf("mock_interval_seconds", "enable_location_parsing", "true")]
[VisibleIf("mock_interval_seconds", "transport_type", "mock")]
[ConnectorVariable("mock_walk_config", false, typeof(string),
    "Walk Config (lat,lon,maxStepMeters,maxDriftMeters[,city,state,address]; empty = defaults)",
    Scope = VariableScope.ServerOnly)]
[VisibleIf("mock_walk_config", "enable_location_parsing", "true")]
[VisibleIf("mock_walk_config", "transport_type", "mock")]
[ConnectorVariable("parser_type", false, typeof(string), "Parser Type",
    Options = ["ali-tabular|ALI Tabular (NENA i2)", "mc-beta-55|MC Beta 55", "nena-cpn-display|NENA CPN Display", "fixed-width|Fixed Width (Configurable)"],
    DefaultValue = "fixed-width", Scope = VariableScope.Both)]
[VisibleIf("parser_type", "enable_cdr_parsing", "false",
    Group = 1, GroupMatch = ConnectorVariableConditionMatch.Any)]
[VisibleIf("parser_type", "cdr_parser_type", "vesta-9000",
    Operator = ConnectorVariableConditionOperator.NotEquals,
    Group = 1, GroupMatch = ConnectorVariableConditionMatch.Any)]
[VisibleIf("parser_type", "enable_location_parsing", "true")]
[ConnectorVariable("fixed_width_mappings", false, typeof(string), "Field Mappings (JSON)",
    DefaultValue = "[{\"fieldType\":\"ANI\",\"startPosition\":3,\"endPosition\":16}]",
    Scope = VariableScope.Both)]
[VisibleIf("fixed_width_mappings", "enable_cdr_parsing", "false",
    Group = 1, GroupMatch = ConnectorVariableConditionMatch.Any)]
[VisibleIf("fixed_width_mappings", "cdr_parser_type", "vesta-9000",
    Operator = ConnectorVariableConditionOperator.NotEquals,
    Group = 1, GroupMatch = ConnectorVariableConditionMatch.Any)]
[VisibleIf("fixed_width_mappings", "enable_location_parsing", "true")]
[VisibleIf("fixed_width_mappings", "parser_type", "fixed-width")]
[ConnectorVariable("coordinate_order", false, typeof(string), "Coordinate Order",
    Options = ["lat-lon|Latitude first (default)", "lon-lat|Longitude first"],
    DefaultValue = "lat-lon", Scope = VariableScope.Both)]
[VisibleIf("coordinate_order", "enable_cdr_parsing", "false",
    Group = 1, GroupMatch = ConnectorVariableConditionMatch.Any)]
[VisibleIf("coordinate_order", "cdr_parser_type", "vesta-9000",
    Operator = ConnectorVariableConditionOperator.NotEquals,
    Group = 1, GroupMatch = ConnectorVariableConditionMatch.Any)]
[VisibleIf("coordinate_order", "enable_location_parsing", "true")]
[VisibleIf("coordinate_order", "parser_type", "fixed-width")]
[ConnectorVariable("enable_discovery_mode", false, typeof(bool), "Enable Discovery Mode",
    DefaultValue = "false",
    Scope = VariableScope.Both)]
[VisibleIf("enable_discovery_mode", "enable_cdr_parsing", "false",
    Group = 1, GroupMatch = ConnectorVariableConditionMatch.Any)]
[VisibleIf("enable_discovery_mode", "cdr_parser_type", "vesta-9000",
    Operator = ConnectorVariableConditionOperator.NotEquals,
    Group = 1, GroupMatch = ConnectorVariableConditionMatch.Any)]
[VisibleIf("enable_discovery_mode", "enable_location_parsing", "true")]
[VisibleIf("enable_discovery_mode", "parser_type", "fixed-width")]
[ConnectorVariable("framing_strategy", false, typeof(string), "Framing Strategy",
    Options = ["LineBased|Line Based", "StxEtx|STX/ETX", "IdleTimeout|Idle Timeout", "EsnTerminated|ESN Terminated", "None|None"],
    DefaultValue = "StxEtx", Scope = VariableScope.Both)]
[VisibleIf("framing_strategy", "enable_cdr_parsing", "false",
    Group = 1, GroupMatch = ConnectorVariableConditionMatch.Any)]
[VisibleIf("framing_strategy", "cdr_parser_type", "vesta-9000",
    Operator = ConnectorVariableConditionOperator.NotEquals,
    Group = 1, GroupMatch = ConnectorVariableConditionMatch.Any)]
[ConnectorVariable("idle_timeout_ms", false, typeof(int), "Idle Timeout (ms)",
    DefaultValue = "1000", Scope = VariableScope.Both)]
[VisibleIf("idle_timeout_ms", "enable_cdr_parsing", "false",
    Group = 1, GroupMatch = ConnectorVariableConditionMatch.Any)]
[VisibleIf("idle_timeout_ms", "cdr_parser_type", "vesta-9000",
    Operator = ConnectorVariableConditionOperator.NotEquals,
    Group = 1, GroupMatch = ConnectorVariableConditionMatch.Any)]
[VisibleIf("idle_timeout_ms", "framing_strategy", "IdleTimeout")]
[ConnectorVariable("min_record_length", false, typeof(int), "Minimum Record Length (chars)",
    DefaultValue = "50", Scope = VariableScope.ServerOnly)]
[VisibleIf("min_record_length", "enable_cdr_parsing", "false",
    Group = 1, GroupMatch = ConnectorVariableConditionMatch.Any)]
[VisibleIf("min_record_length", "cdr_parser_type", "vesta-9000",
    Operator = ConnectorVariableConditionOperator.NotEquals,
    Group = 1, GroupMatch = ConnectorVariableConditionMatch.Any)]
[VisibleIf("min_record_length", "enable_location_parsing", "true")]
[ConnectorVariable("enable_sipy_correlation", false, typeof(bool), "Enable Correlation",
    Scope = VariableScope.ServerOnly)]
[VisibleIf("enable_sipy_correlation", "enable_location_parsing", "true")]
[ConnectorVariable("correlation_mode", false, typeof(string), "Correlation Mode",
    Options = ["ani|ANI (Default)", "esrn|ESRN", "station_id|Station ID"],
    DefaultValue = "ani", Scope = VariableScope.ServerOnly)]
[VisibleIf("correlation_mode", "enable_location_parsing", "true")]
[VisibleIf("correlation_mode", "enable_sipy_correlation", "true")]
[ConnectorVariable("sipy_connectors", false, typeof(SipyConnectorInfo), "SIPY Connectors", Scope = VariableScope.Both)]
[ConnectorVariable("enable_agent_fast_match", false, typeof(bool), "Enable Agent Fast Match (skip correlation window)",
    DefaultValue = "true", Scope = VariableScope.ServerOnly)]
[VisibleIf("enable_agent_fast_match", "enable_location_parsing", "true")]
[VisibleIf("enable_agent_fast_match", "enable_sipy_correlation", "true")]
[ConnectorVariable("correlation_window_ms", false, typeof(int), "Correlation Window (ms) - applies when Agent Fast Match is disabled",
    DefaultValue = "5000", Scope = VariableScope.ServerOnly)]
[VisibleIf("correlation_window_ms", "enable_location_parsing", "true")]
[VisibleIf("correlation_window_ms", "enable_sipy_correlation", "true")]
[ConnectorVariable("enable_early_phase_location", false, typeof(bool), "Enable Early Phase Location",
    DefaultValue = "false", Scope = VariableScope.ServerOnly)]
[VisibleIf("enable_early_phase_location", "enable_location_parsing", "true")]
[ConnectorVariable("early_phase_delay_seconds", false, typeof(int), "Early Phase Delay (seconds)",
    DefaultValue = "5", Scope = VariableScope.ServerOnly)]
[VisibleIf("early_phase_delay_seconds", "enable_location_parsing", "true")]
[VisibleIf("early_phase_delay_seconds", "enable_early_phase_location", "true")]
[ConnectorVariable("early_phase_location", false, typeof(string), "Early Phase Location (lat,lon,city,state,address)",
    Scope = VariableScope.ServerOnly)]
[VisibleIf("early_phase_location", "enable_location_parsing", "true")]
[VisibleIf("early_phase_location", "enable_early_phase_location", "true")]
public partial class LocationServiceConnector : IServiceConnector, IConnector, IAsyncDisposable, IVariableOptionsProvider
{
    // These strings must match the option keys of the correlation_mode variable above.
    // HashSet<string> uses ordinal, case-sensitive comparison by default, so "ANI" is not a
    // member.
    private static readonly HashSet<string> ValidCorrelationModes = new()
    {
        "ani", "esrn", "station_id"
    };

    // These strings must match the option keys of the transport_type variable. Adding a transport
    // option means adding its key here too, or the value fails this check. The lookup is
    // case-sensitive.
    private static readonly HashSet<string> ValidTransportTypes = new()
    {
        "serial", "tcp", "tcp-server", "file", "capture", "sipyi3", "sipyprr", "mock"
    };

    // Maps a VESTA ALI payload to a LocationRecord tagged with the "vesta-9000" parser type. Ani
    // and CallbackNumber both come from the ALI callback number, Esrk comes from Pani, and
    // StationId comes from the message position rather than from the ALI block.
    internal static LocationRecord MapVestaAli(VestaMessage message)
    {
        // message.Ali is dereferenced without a check, so callers must only pass messages that
        // carry ALI data.
        var ali = message.Ali;
        // Coordinates are set only when latitude and longitude are both present. If either one is
        // missing, Coordinates is null, not a partial point. ReceivedAt is the capture time, while
        // SourceTimestamp is kept as the source sent it.
        return new LocationRecord
        {
            Ani = ali.CallbackNumber,
            CallbackNumber = ali.CallbackNumber,
            Esrk = ali.Pani,
            Esn = ali.Esn,
            HouseNumber = ali.HouseNumber,
            Address = ali.Address,
            City = ali.City,
            State = ali.State,
            Carrier = ali.Carrier,
            ClassOfService = ali.ClassOfService,
            StationId = message.Position,
            Coordinates = ali.Latitude is null || ali.Longitude is null
                ? null
                : LocationCoordinates.FromLatLong(
                    ali.Latitude.Value,
                    ali.Longitude.Value,
                    ali.AccuracyMeters),
            SourceTimestamp = ali.SourceTimestamp,
            ReceivedAt = message.CapturedAt,
            RawData = ali.RawText,
            ParserType = "vesta-9000"
        };
    }

    // Coalesces flush requests. Setting the request flag before trying to claim the in-progress
    // flag means a request is never lost: either this call starts the loop, or the loop that is
    // already running sees the flag when it checks again.
    private void ScheduleSourceCdrFlush(string owner)
    {
        // Latest-snapshot handoff: overlapping or retried scans publish the
        // latest complete retained ALI walk and never stack retry work.
        Volatile.Write(ref _vestaFlushRequested, 1);
        // Only the caller that moves the in-progress flag from 0 to 1 starts a flush task, so at
        // most one flush loop runs at a time. Any other caller has already set the request flag,
        // and the running loop picks that up.
        if (Interlocked.CompareExchange(ref _vestaFlushInProgress, 1, 0) == 0)
            TrackBackgroundTask(FlushSourceCdrAsync(owner));
    }

    // Runs flush passes until no new request has come in or shutdown has begun. Failures are
    // logged and not rethrown, so the tracked background task always completes, and the finally
    // block always releases the in-progress flag.
    private async Task FlushSourceCdrAsync(string owner)
    {
        try
        {
            do
            {
                // The request flag is cleared before the flush, not after. A request that arrives
                // while FlushAsync is running leaves the flag at 1, and the loop makes one more
                // pass. Several requests during one pass still cause only one extra pass.
                Interlocked.Exchange(ref _vestaFlushRequested, 0);
                await _sourceCdr!.FlushAsync(owner, _cancellationTokenSource!.Token)
                    .ConfigureAwait(false);
            } while (Volatile.Read(ref _vestaFlushRequested) != 0 &&
                     !_cancellationTokenSource!.IsCancellationRequested);
        }
        catch (OperationCanceledException) when (_cancellationTokenSource!.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            // Only the exception type name is logged. The request that triggered this pass was
            // already cleared, so another pass starts only when a later request sets the flag
            // again.
            _logger.Warning(
                "VESTA CDR retry remains pending; failure type {ExceptionType}",
                ex.GetType().Name);
        }
        finally
        {
            // The in-progress flag is released first and the request flag is read again
            // afterwards. A request that arrived after the loop's last check, but before this
            // release, failed its compare-exchange. Without this second read, that request would
            // wait until some later scan.
            Volatile.Write(ref _vestaFlushInProgress, 0);
            // The restart goes through ScheduleSourceCdrFlush rather than looping here. The
            // compare-exchange then decides again which caller owns the next loop, and no flush
            // starts once cancellation has been requested.
            if (!_cancellationTokenSource!.IsCancellationRequested &&
                Volatile.Read(ref _vestaFlushRequested) != 0)
                ScheduleSourceCdrFlush(owner);
        }
    }

    // Shutdown order matters. Lifecycle events are unsubscribed and the retry timer is disposed
    // first, so neither can schedule new VESTA work while the source is being removed and the
    // decoder is disposed below.
    private async Task StopVestaAsync()
    {
        UnsubscribeVestaLifecycleEvents();
        // The timer's disposal is awaited before the reference is dropped.
        if (_vestaRetryTimer != null)
            await _vestaRetryTimer.DisposeAsync().ConfigureAwait(false);
        _vestaRetryTimer = null;

        // Source removal, decoder disposal and clearing of the fields happen together under
        // _vestaGate. Code that takes the same gate sees either the full VESTA state or none of
        // it.
        lock (_vestaGate)
        {
            // RemoveSource needs the owner key, so it must run before _vestaOwner is cleared.
            if (_vestaOwner != null)
                _sourceCdr?.RemoveSource(_vestaOwner);
            _vestaOwner = null;
            _vestaDecoder?.Dispose();
            _vestaDecoder = null;
            // After this, _sourceCdr is null until VESTA is set up again.
            _sourceCdr = null;
        }
    }

    // The active flag is cleared under the same lock that guards the subscription map. Code that
    // reads it under _vestaLifecycleGate cannot add a subscription after this point. Clearing the
    // map afterwards makes a second call a no-op.
    private void UnsubscribeVestaLifecycleEvents()
    {
        lock (_vestaLifecycleGate)
        {
            _vestaSubscriptionsActive = false;
            foreach (var subscription in _vestaLifecycleSubscriptions.Values)
                subscription.Dispose();
            _vestaLifecycleSubscriptions.Clear();
        }
    }

    /// <summary>Internal record type for location connector config.</summary>
    private partial record LocationConnectorConfig(
        string TransportType,
        bool EnableLocationParsing,
        bool EnableCdrParsing,
        string CdrParserType,
        string CdrSourceTimeZone,
        string SerialPort,
        int SerialBaudRate,
        int SerialDataBits,
        System.IO.Ports.StopBits SerialStopBits,
        System.IO.Ports.Parity SerialParity,
        System.IO.Ports.Handshake SerialHandshake,
        bool SerialDtrEnable,
        bool SerialRtsEnable,
        string TcpHost,
        int TcpPort,
        string TcpListenAddress,
        int TcpListenPort,
        int TcpMaxClients,
        string WatchDirectory,
        string FilePattern,
        string CaptureInterfaces,
        string CaptureFilterIp,
        int CaptureFilterPort,
        string ParserType,
        string FixedWidthMappings,
        string CoordinateOrder,
        bool EnableDiscoveryMode,
        FramingStrategy FramingStrategy,
        int IdleTimeoutMs,
        bool EnableSipyCorrelation,
        string CorrelationMode,
        bool EnableAgentFastMatch,
        int CorrelationWindowMs,
        string SipyConnectorNames,
        string SipyConnectorIds,
        int MinRecordLength,
        EarlyPhaseLocationConfig EarlyPhaseLocation,
        MockLocationConfig MockLocation);

    // Two hours of tracking for real (non-generated) locations.
    private static readonly TimeSpan RealLocationTrackingTtl = TimeSpan.FromHours(2);

    // Waits at most five seconds for delivery of a real location.
    private static readonly TimeSpan RealLocationDeliveryWaitTimeout = TimeSpan.FromSeconds(5);
    // These are the bounds accepted by DateTimeOffset.FromUnixTimeMilliseconds, which throws
    // outside them. MinValue gives -62135596800000 and MaxValue gives 253402300799999.
    private static readonly long MinValidUnixMs = DateTimeOffset.MinValue.ToUnixTimeMilliseconds();
    private static readonly long MaxValidUnixMs = DateTimeOffset.MaxValue.ToUnixTimeMilliseconds();
    // PRR readiness is retried every 30 seconds.
    private static readonly TimeSpan SipyPrrReadyRetryInterval = TimeSpan.FromSeconds(30);
    // PRR calls are kept for one minute after they complete. Calls with no completion are kept for
    // up to 24 hours, and PRR delivery is retried every 5 seconds.
    private static readonly TimeSpan SipyPrrCompletedCallRetention = TimeSpan.FromMinutes(1);
    private static readonly TimeSpan SipyPrrOrphanedCallRetention = TimeSpan.FromHours(24);
    private static readonly TimeSpan SipyPrrDeliveryRetryInterval = TimeSpan.FromSeconds(5);
}
