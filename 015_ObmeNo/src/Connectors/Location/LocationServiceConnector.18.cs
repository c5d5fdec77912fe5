#nullable enable
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using ObmeNo.Core;
using ObmeNo.Core.ConnectorUpgrades;
using ObmeNo.Models.Realtime;
using SolleVia.Location.Core.Transport;
using SolleVia.DataAgent.ConnectorContracts;

namespace ObmeNo.Connectors.Location;

// The version string here is read with the connector type name. Changing it affects how stored
// settings for this connector are matched.
[Connector("1.3.0", "LOCATION")]

// === Group 1: Location parsing (advanced settings) ===
[ConnectorVariable("enable_location_parsing", false, typeof(bool), "Enable Location Parsing", DefaultValue = "true", Scope = VariableScope.Both)]
[ConnectorVariable("enable_cdr_parsing", false, typeof(bool), "Enable CDR Parsing",           DefaultValue = "false", Scope = VariableScope.Both)]
[ConnectorVariable("cdr_parser_type", false, typeof(string), "CDR Parser",
    Options = new[] { "vesta-9000|VESTA (TCP 9000)" },
    DefaultValue = "vesta-9000",
    Scope = VariableScope.Both)]
[VisibleIf("cdr_parser_type", "enable_cdr_parsing", "true")]
[ConnectorVariable("cdr_source_timezone", false, typeof(string), "CDR Source Time Zone",
    Options = new[] { "local|Agent system time zone" },
    DefaultValue = "local",
    Scope = VariableScope.Both)]
[VisibleIf("cdr_source_timezone", "enable_cdr_parsing", "true")]

[ConnectorVariable("transport_type", false, typeof(string), "Transport Type",
    Options = new[] { "serial|Serial Port", "tcp|TCP", "tcp-server|TCP Server", "file|File Watcher", "capture|Wire Capture (NIC/pcap)", "sipyi3|SIPY i3 (HELDresponse)", "sipyprr|SIPY Axon PRR (userLocations)", "mock|Mock (Generated)" },
    DefaultValue = "serial",
    Scope = VariableScope.Both)]

[ConnectorVariable("serial_port", false, typeof(ObmeNo.Models.Realtime.SerialPort), "Serial Port", Scope = VariableScope.Both)]
[VisibleIf("serial_port", "transport_type", "serial")]
[ConnectorVariable("serial_baud_rate", false, typeof(int), "Baud Rate",
    Options = new[] { "9600", "19200", "38400", "57600", "115200" },
    DefaultValue = "9600",
    Scope = VariableScope.Both)]
[VisibleIf("serial_baud_rate", "transport_type", "serial")]
[ConnectorVariable("serial_data_bits", false, typeof(int), "Data Bits",
    Options = new[] { "5", "6", "7", "8" },
    DefaultValue = "8",
    Scope = VariableScope.Both)]
[VisibleIf("serial_data_bits", "transport_type", "serial")]
[ConnectorVariable("serial_stop_bits", false, typeof(string), "Stop Bits",
    Options = new[] { "One|1", "OnePointFive|1.5", "Two|2" },
    DefaultValue = "One",
    Scope = VariableScope.Both)]
[VisibleIf("serial_stop_bits", "transport_type", "serial")]
[ConnectorVariable("serial_parity", false, typeof(string), "Parity",
    Options = new[] { "None|None", "Odd|Odd", "Even|Even", "Mark|Mark", "Space|Space" },
    DefaultValue = "None",
    Scope = VariableScope.Both)]
[VisibleIf("serial_parity", "transport_type", "serial")]
[ConnectorVariable("serial_flow_control", false, typeof(string), "Flow Control",
    Options = new[] { "None|None", "XOnXOff|XON/XOFF", "RequestToSend|RTS/CTS", "RequestToSendXOnXOff|RTS/CTS + XON/XOFF" },
    DefaultValue = "None",
    Scope = VariableScope.Both)]
[VisibleIf("serial_flow_control", "transport_type", "serial")]
[ConnectorVariable("serial_dtr_enable", false, typeof(bool), "Enable DTR",
    DefaultValue = "false",
    Scope = VariableScope.Both)]
[VisibleIf("serial_dtr_enable", "transport_type", "serial")]
[ConnectorVariable("serial_rts_enable", false, typeof(bool), "Enable RTS",
    DefaultValue = "false",
    Scope = VariableScope.Both)]
[VisibleIf("serial_rts_enable", "transport_type", "serial")]

[ConnectorVariable("tcp_host", false, typeof(string), "TCP Host", Scope = VariableScope.Both)]
[VisibleIf("tcp_host", "transport_type", "tcp")]
[ConnectorVariable("tcp_port", false, typeof(int), "TCP Port", DefaultValue = "10001", Scope = VariableScope.Both)]
[VisibleIf("tcp_port", "transport_type", "tcp")]
[ConnectorVariable("tcp_listen_address", false, typeof(string), "Listen Address (IP)",
    DefaultValue = "0.0.0.0",
    Scope = VariableScope.Both)]
[VisibleIf("tcp_listen_address", "transport_type", "tcp-server")]
[ConnectorVariable("tcp_listen_port", false, typeof(int), "Listen Port",
    DefaultValue = "10001",
    Scope = VariableScope.Both)]
[VisibleIf("tcp_listen_port", "transport_type", "tcp-server")]
[ConnectorVariable("tcp_max_clients", false, typeof(int), "Max Concurrent Clients",
    DefaultValue = "4",
    Scope = VariableScope.Both)]
[VisibleIf("tcp_max_clients", "transport_type", "tcp-server")]

[ConnectorVariable("watch_directory", false, typeof(string), "Watch Directory", Scope = VariableScope.Both)]
[VisibleIf("watch_directory", "transport_type", "file")]
[ConnectorVariable("file_pattern", false, typeof(string), "File Pattern (default: *.txt)", DefaultValue = "*.txt", Scope = VariableScope.Both)]
[VisibleIf("file_pattern", "transport_type", "file")]

[ConnectorVariable("network_interface", false, typeof(ObmeNo.Models.Realtime.NetworkInterface), "Network Interface", Scope = VariableScope.Both)]
[VisibleIf("network_interface", "transport_type", "capture")]
[ConnectorVariable("capture_filter_ip", false, typeof(string), "Filter IP Addresses (comma-separated)", Scope = VariableScope.Both)]
[VisibleIf("capture_filter_ip", "transport_type", "capture")]
[ConnectorVariable("capture_filter_port", false, typeof(int), "Filter TCP Port (VESTA default: 9000; Location: 10001)", Scope = VariableScope.Both)]
[VisibleIf("capture_filter_port", "transport_type", "capture")]

[ConnectorVariable("mock_interval_seconds", false, typeof(int), "Interval (seconds)", DefaultValue = "20", Scope = VariableScope.ServerOnly)]
[VisibleIf("mock_interval_seconds", "enable_location_parsing", "true")]
[VisibleIf("mock_interval_seconds", "transport_type", "mock")]
[ConnectorVariable("mock_walk_config", false, typeof(string), "Walk Config (lat,lon,maxStepMeters,maxDriftMeters[,city,state,address]; empty = defaults)", Scope = VariableScope.ServerOnly)]
[VisibleIf("mock_walk_config", "enable_location_parsing", "true")]
[VisibleIf("mock_walk_config", "transport_type", "mock")]

// === Group 2: Parser settings ===
[ConnectorVariable("parser_type", false, typeof(string), "Parser Type",
    Options = new[] { "ali-tabular|ALI Tabular (NENA i2)", "mc-beta-55|MC Beta 55", "nena-cpn-display|NENA CPN Display", "fixed-width|Fixed Width (Configurable)" },
    DefaultValue = "fixed-width",
    Scope = VariableScope.Both)]
// Hidden while VESTA CDR parsing is enabled
[VisibleIf("parser_type", "enable_cdr_parsing", "false", Group = 1, GroupMatch = ConnectorVariableConditionMatch.Any)]
[VisibleIf("parser_type", "cdr_parser_type", "vesta-9000", Operator = ConnectorVariableConditionOperator.NotEquals, Group = 1, GroupMatch = ConnectorVariableConditionMatch.Any)]
[VisibleIf("parser_type", "enable_location_parsing",  "true")]
[ConnectorVariable("fixed_width_mappings", false, typeof(string), "Field Mappings (JSON)",
    DefaultValue = "[{\"fieldType\":\"ANI\",\"startPosition\":3,\"endPosition\":16}]",
    Scope = VariableScope.Both)]
[VisibleIf("fixed_width_mappings", "enable_cdr_parsing", "false", Group = 1, GroupMatch = ConnectorVariableConditionMatch.Any)]
[VisibleIf("fixed_width_mappings", "cdr_parser_type", "vesta-9000", Operator = ConnectorVariableConditionOperator.NotEquals, Group = 1, GroupMatch = ConnectorVariableConditionMatch.Any)]
[VisibleIf("fixed_width_mappings", "enable_location_parsing",  "true")]
[VisibleIf("fixed_width_mappings", "parser_type", "fixed-width")]
[ConnectorVariable("coordinate_order", false, typeof(string), "Coordinate Order",
    Options = new[] { "lat-lon|Latitude first (default)", "lon-lat|Longitude first" },
    DefaultValue = "lat-lon",
    Scope = VariableScope.Both)]
[VisibleIf("coordinate_order", "enable_cdr_parsing", "false", Group = 1, GroupMatch = ConnectorVariableConditionMatch.Any)]
[VisibleIf("coordinate_order", "cdr_parser_type", "vesta-9000", Operator = ConnectorVariableConditionOperator.NotEquals, Group = 1, GroupMatch = ConnectorVariableConditionMatch.Any)]
[VisibleIf("coordinate_order", "enable_location_parsing",  "true")]
[VisibleIf("coordinate_order", "parser_type", "fixed-width")]
[ConnectorVariable("enable_discovery_mode", false, typeof(bool), "Enable Discovery Mode", DefaultValue = "false", Scope = VariableScope.Both)]
[VisibleIf("enable_discovery_mode", "enable_cdr_parsing", "false", Group = 1, GroupMatch = ConnectorVariableConditionMatch.Any)]
[VisibleIf("enable_discovery_mode", "cdr_parser_type", "vesta-9000", Operator = ConnectorVariableConditionOperator.NotEquals, Group = 1, GroupMatch = ConnectorVariableConditionMatch.Any)]
[VisibleIf("enable_discovery_mode", "enable_location_parsing",  "true")]
[VisibleIf("enable_discovery_mode", "parser_type", "fixed-width")]
[ConnectorVariable("framing_strategy", false, typeof(string), "Framing Strategy",
    Options = new[] { "LineBased|Line Based", "StxEtx|STX/ETX", "IdleTimeout|Idle Timeout", "EsnTerminated|ESN Terminated", "None|None" },
    DefaultValue = "StxEtx",
    Scope = VariableScope.Both)]
[VisibleIf("framing_strategy", "enable_cdr_parsing", "false", Group = 1, GroupMatch = ConnectorVariableConditionMatch.Any)]
[VisibleIf("framing_strategy", "cdr_parser_type", "vesta-9000", Operator = ConnectorVariableConditionOperator.NotEquals, Group = 1, GroupMatch = ConnectorVariableConditionMatch.Any)]
[ConnectorVariable("idle_timeout_ms", false, typeof(int), "Idle Timeout (ms)", DefaultValue = "1000", Scope = VariableScope.Both)]
[VisibleIf("idle_timeout_ms", "enable_cdr_parsing", "false", Group = 1, GroupMatch = ConnectorVariableConditionMatch.Any)]
[VisibleIf("idle_timeout_ms", "cdr_parser_type", "vesta-9000", Operator = ConnectorVariableConditionOperator.NotEquals, Group = 1, GroupMatch = ConnectorVariableConditionMatch.Any)]
[VisibleIf("idle_timeout_ms", "framing_strategy", "IdleTimeout")]
[ConnectorVariable("min_record_length", false, typeof(int), "Minimum Record Length (chars)",
    DefaultValue = "50",
    Scope = VariableScope.ServerOnly)]
[VisibleIf("min_record_length", "enable_cdr_parsing", "false", Group = 1, GroupMatch = ConnectorVariableConditionMatch.Any)]
[VisibleIf("min_record_length", "cdr_parser_type", "vesta-9000", Operator = ConnectorVariableConditionOperator.NotEquals, Group = 1, GroupMatch = ConnectorVariableConditionMatch.Any)]
[VisibleIf("min_record_length", "enable_location_parsing",  "true")]
// === Group 3: SIPy Correlation (advanced settings) ===
[ConnectorVariable("enable_sipy_correlation", false, typeof(bool), "Enable Correlation", Scope = VariableScope.ServerOnly)]
[VisibleIf("enable_sipy_correlation", "enable_location_parsing", "true")]
[ConnectorVariable("correlation_mode", false, typeof(string), "Correlation Mode",
    Options = new[] { "ani|ANI (Default)", "esrn|ESRN", "station_id|Station ID" },
    DefaultValue = "ani",
    Scope = VariableScope.ServerOnly)]
[VisibleIf("correlation_mode", "enable_location_parsing", "true")]
[VisibleIf("correlation_mode", "enable_sipy_correlation", "true")]
[ConnectorVariable("sipy_connectors", false, typeof(SipyConnectorInfo), "SIPY Connectors", Scope = VariableScope.Both)]
[ConnectorVariable("enable_agent_fast_match", false, typeof(bool), "Enable Agent Fast Match (skip correlation window)", DefaultValue = "true", Scope = VariableScope.ServerOnly)]
[VisibleIf("enable_agent_fast_match", "enable_location_parsing", "true")]
[VisibleIf("enable_agent_fast_match", "enable_sipy_correlation", "true")]
[ConnectorVariable("correlation_window_ms", false, typeof(int), "Correlation Window (ms) - applies when Agent Fast Match is disabled", DefaultValue = "5000", Scope = VariableScope.ServerOnly)]
[VisibleIf("correlation_window_ms", "enable_location_parsing", "true")]
[VisibleIf("correlation_window_ms", "enable_sipy_correlation", "true")]
// === Group 4: Early Phase Location (advanced settings) ===
[ConnectorVariable("enable_early_phase_location", false, typeof(bool), "Enable Early Phase Location", DefaultValue = "false", Scope = VariableScope.ServerOnly)]
[VisibleIf("enable_early_phase_location", "enable_location_parsing", "true")]
[ConnectorVariable("early_phase_delay_seconds", false, typeof(int), "Early Phase Delay (seconds)", DefaultValue = "5", Scope = VariableScope.ServerOnly)]
[VisibleIf("early_phase_delay_seconds", "enable_location_parsing", "true")]
[VisibleIf("early_phase_delay_seconds", "enable_early_phase_location", "true")]
[ConnectorVariable("early_phase_location", false, typeof(string), "Early Phase Location (lat,lon,city,state,address)", Scope = VariableScope.ServerOnly)]
[VisibleIf("early_phase_location", "enable_location_parsing", "true")]
[VisibleIf("early_phase_location", "enable_early_phase_location", "true")]
public partial class LocationServiceConnector : IServiceConnector, IVariableOptionsProvider
{
    private sealed partial record PendingEarlyPhaseFallback
    {
    }

    // Tracks one real location and the outcome of delivering it. Any number of concurrent delivery
    // attempts may join before the outcome is settled. The outcome is settled exactly once, as
    // true by CompleteDelivery or as false when the last attempt rolls back. The first
    // TrySetResult wins and later calls have no effect.
    private sealed class TrackedRealLocation
    {
        /// <summary>
        /// Starts at 1 because the code that creates the tracker counts as the first delivery
        /// attempt. Each successful TryAddDeliveryAttempt adds one, and each
        /// RollbackDeliveryAttempt removes one.
        /// </summary>
        private int _activeDeliveryAttempts = 1;

        /// <summary>
        /// ObservedAt is fixed at construction and never changes when attempts are added or rolled
        /// back.
        /// </summary>
        public TrackedRealLocation(DateTimeOffset observedAt)
        {
            ObservedAt = observedAt;
            // With RunContinuationsAsynchronously, code awaiting the outcome does not run inline
            // on the thread that calls TrySetResult. That thread may be in the middle of a
            // delivery or a rollback.
            DeliveryCompleted = new TaskCompletionSource<bool>(
                TaskCreationOptions.RunContinuationsAsynchronously);
        }

        public DateTimeOffset ObservedAt { get; }

        public TaskCompletionSource<bool> DeliveryCompleted { get; }

        /// <summary>
        /// True only after completion with true. While the task is still pending, both IsDelivered
        /// and IsFailed are false.
        /// </summary>
        public bool IsDelivered =>
            DeliveryCompleted.Task.IsCompletedSuccessfully &&
            DeliveryCompleted.Task.Result;

        /// <summary>
        /// True only when the last attempt was rolled back before any delivery succeeded.
        /// </summary>
        public bool IsFailed =>
            DeliveryCompleted.Task.IsCompletedSuccessfully &&
            !DeliveryCompleted.Task.Result;

        public bool TryAddDeliveryAttempt()
        {
            // Once the outcome is settled, no new attempt may join. The caller then has to read
            // IsDelivered or IsFailed instead.
            if (DeliveryCompleted.Task.IsCompleted)
            {
                return false;
            }

            // The increment comes before the second completion check so that a delivery finishing
            // between the first check and the increment is caught. In that case the increment is
            // undone and false is returned. Without the recheck, an attempt could be counted
            // against an already settled result and never be rolled back.
            Interlocked.Increment(ref _activeDeliveryAttempts);
            if (DeliveryCompleted.Task.IsCompleted)
            {
                Interlocked.Decrement(ref _activeDeliveryAttempts);
                return false;
            }

            return true;
        }

        /// <summary>
        /// This wins even while other attempts are still counted. Their later rollbacks then return
        /// false at the IsDelivered check.
        /// </summary>
        public void CompleteDelivery()
        {
            DeliveryCompleted.TrySetResult(true);
        }

        public bool RollbackDeliveryAttempt()
        {
            // A delivered location stays delivered. A rollback after success neither changes the
            // counter nor reports failure.
            if (IsDelivered)
            {
                return false;
            }

            // Only the last outstanding attempt may fail the delivery. For example, with the
            // creator plus two added attempts the count is 3. Two rollbacks bring it to 1 and
            // return false. The third brings it to 0 and settles the result as false.
            if (Interlocked.Decrement(ref _activeDeliveryAttempts) > 0)
            {
                return false;
            }

            DeliveryCompleted.TrySetResult(false);
            return true;
        }
    }

    // One raw captured record kept for index discovery. It holds the bytes as hex, their count,
    // the time received and the source they came from.
    private sealed record CapturedIndexDiscoveryRecord(
        string Hex,
        int ByteLength,
        DateTimeOffset ReceivedAt,
        string Source);

    // Handle for one holder of the SIPY rebind gate. Disposing it clears the owner's held flag and
    // releases the gate one time.
    private sealed class SipyRebindLease : ILocationSipyRebindLease
    {
        private LocationServiceConnector? _owner;
        private LocationConnectorConfig? _config;
        private int _disposed;

        public SipyRebindLease(
            LocationServiceConnector owner,
            LocationConnectorConfig config)
        {
            _owner = owner;
            _config = config;
        }

        public void Rebind(
            IReadOnlyList<LocationSipyProviderGeneration> providers)
        {
            // Using a lease after Dispose throws, because the gate it stood for may already belong
            // to another holder.
            ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
            // Rebind does nothing when the lease was built without a config.
            if (_config != null)
            {
                // Every rebind through a lease checks readiness of the whole system. It does not
                // restore the previous providers on failure, so a failed verification is left for
                // the lease holder to handle.
                _owner!.VerifySipyRebind(
                    _config,
                    providers,
                    requireSystemReadiness: true,
                    restoreOnFailure: false);
            }
        }

        public void Dispose()
        {
            // Exchange makes Dispose idempotent. A second call would otherwise release the
            // semaphore twice and let two leases hold the gate at once.
            if (Interlocked.Exchange(ref _disposed, 1) != 0)
            {
                return;
            }

            // The held flag is cleared before the gate is released. The next holder, once it gets
            // the gate, must never see the flag still set from this lease.
            Volatile.Write(ref _owner!._rebindLeaseHeld, 0);
            _owner._sipyRebindGate.Release();
        }
    }

    // Wraps the capture transport logger and drops Trace output while forwarding every other level
    // to the inner logger unchanged.
    private sealed class VestaCaptureLogger
        : ILogger<PacketCaptureTransport>
    {
        private readonly ILogger<PacketCaptureTransport> _inner;

        public VestaCaptureLogger(ILogger<PacketCaptureTransport> inner)
        {
            _inner = inner;
        }

        /// <summary>
        /// The null-forgiving operator satisfies the non-nullable IDisposable return type. The
        /// inner logger may still return null here.
        /// </summary>
        public IDisposable BeginScope<TState>(TState state) =>
            _inner.BeginScope(state)!;

        /// <summary>
        /// Trace is reported as disabled even when the inner logger has it enabled. Callers that
        /// check IsEnabled therefore skip building trace messages.
        /// </summary>
        public bool IsEnabled(LogLevel level) =>
            level != LogLevel.Trace && _inner.IsEnabled(level);

        public void Log<TState>(
            LogLevel level,
            EventId eventId,
            TState state,
            Exception? exception,
            Func<TState, Exception?, string> formatter)
        {
            // Log repeats the level check, so callers that skip IsEnabled still cannot emit Trace
            // entries.
            if (IsEnabled(level))
            {
                _inner.Log(level, eventId, state, exception, formatter);
            }
        }
    }
}
