using System;
using System.Buffers;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Principal;
using System.Text.Json;
using SolleVia.Location.Core.Options;
using ObmeNo.Core;
using ObmeNo.Models;
using ObmeNo.Models.Realtime;
using ObmeNo.Services;
using ObmeNo.Services.Connectors;
using ObmeNo.Services.Realtime;
using ObmeNo.Services.Realtime.Cdr;
using ObmeNo.Services.SubPlugins;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using OpenTelemetry.Metrics;
using Protobuf = Google.Protobuf;
using System.IO.Ports;
using Grpc.Core;
namespace ObmeNo.Connectors.Location;

/// <summary>
/// Location connector implementation for SolleVia911 Location (coordinate extraction).
/// Supports multiple transport types (Serial, TCP, TCP Server, File, Wire Capture, SIPY, Mock).
/// </summary>
[ObmeNo.Core.Connector("1.3.0", "LOCATION")]
[ConnectorVariable("enable_location_parsing", false, typeof(bool), "Enable Location Parsing", DefaultValue = "true", Scope = VariableScope.Both)]
[ConnectorVariable("enable_cdr_parsing", false, typeof(bool), "Enable CDR Parsing", DefaultValue = "false", Scope = VariableScope.Both)]
[ConnectorVariable("cdr_parser_type", false, typeof(string), "CDR Parser", DefaultValue = "vesta-9000", Options = new[] { "vesta-9000|VESTA (TCP 9000)" }, Scope = VariableScope.Both)]
[VisibleIf("cdr_parser_type", "enable_cdr_parsing", "true")]
[ConnectorVariable("cdr_source_timezone", false, typeof(string), "CDR Source Time Zone", DefaultValue = "local", Options = new[] { "local|Agent system time zone" }, Scope = VariableScope.Both)]
[VisibleIf("cdr_source_timezone", "enable_cdr_parsing", "true")]
// Transport Configuration
[ConnectorVariable("transport_type", false, typeof(string), "Transport Type", DefaultValue = "serial", Options = new[] { "serial|Serial Port", "tcp|TCP", "tcp-server|TCP Server", "file|File Watcher", "capture|Wire Capture (NIC/pcap)", "sipyi3|SIPY i3 (HELDresponse)", "sipyprr|SIPY Axon PRR (userLocations)", "mock|Mock (Generated)" }, Scope = VariableScope.Both)]
[ConnectorVariable("serial_port", false, typeof(ObmeNo.Models.Realtime.SerialPort), "Serial Port", Scope = VariableScope.Both)]
[VisibleIf("serial_port", "transport_type", "serial")]
[ConnectorVariable("serial_baud_rate", false, typeof(int), "Baud Rate", DefaultValue = "9600", Options = new[] { "9600", "19200", "38400", "57600", "115200" }, Scope = VariableScope.Both)]
[VisibleIf("serial_baud_rate", "transport_type", "serial")]
[ConnectorVariable("serial_data_bits", false, typeof(int), "Data Bits", DefaultValue = "8", Options = new[] { "5", "6", "7", "8" }, Scope = VariableScope.Both)]
[VisibleIf("serial_data_bits", "transport_type", "serial")]
[ConnectorVariable("serial_stop_bits", false, typeof(string), "Stop Bits", DefaultValue = "One", Options = new[] { "One|1", "OnePointFive|1.5", "Two|2" }, Scope = VariableScope.Both)]
[VisibleIf("serial_stop_bits", "transport_type", "serial")]
[ConnectorVariable("serial_parity", false, typeof(string), "Parity", DefaultValue = "None", Options = new[] { "None|None", "Odd|Odd", "Even|Even", "Mark|Mark", "Space|Space" }, Scope = VariableScope.Both)]
[VisibleIf("serial_parity", "transport_type", "serial")]
[ConnectorVariable("serial_flow_control", false, typeof(string), "Flow Control", DefaultValue = "None", Options = new[] { "None|None", "XOnXOff|XON/XOFF", "RequestToSend|RTS/CTS", "RequestToSendXOnXOff|RTS/CTS + XON/XOFF" }, Scope = VariableScope.Both)]
[VisibleIf("serial_flow_control", "transport_type", "serial")]
[ConnectorVariable("serial_dtr_enable", false, typeof(bool), "Enable DTR", DefaultValue = "false", Scope = VariableScope.Both)]
[VisibleIf("serial_dtr_enable", "transport_type", "serial")]
[ConnectorVariable("serial_rts_enable", false, typeof(bool), "Enable RTS", DefaultValue = "false", Scope = VariableScope.Both)]
[VisibleIf("serial_rts_enable", "transport_type", "serial")]
[ConnectorVariable("tcp_host", false, typeof(string), "TCP Host", Scope = VariableScope.Both)]
[VisibleIf("tcp_host", "transport_type", "tcp")]
[ConnectorVariable("tcp_port", false, typeof(int), "TCP Port", DefaultValue = "10001", Scope = VariableScope.Both)]
[VisibleIf("tcp_port", "transport_type", "tcp")]
[ConnectorVariable("tcp_listen_address", false, typeof(string), "Listen Address (IP)", DefaultValue = "0.0.0.0", Scope = VariableScope.Both)]
[VisibleIf("tcp_listen_address", "transport_type", "tcp-server")]
[ConnectorVariable("tcp_listen_port", false, typeof(int), "Listen Port", DefaultValue = "10001", Scope = VariableScope.Both)]
[VisibleIf("tcp_listen_port", "transport_type", "tcp-server")]
[ConnectorVariable("tcp_max_clients", false, typeof(int), "Max Concurrent Clients", DefaultValue = "4", Scope = VariableScope.Both)]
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
// Mock Configuration
[ConnectorVariable("mock_interval_seconds", false, typeof(int), "Interval (seconds)", DefaultValue = "20", Scope = VariableScope.ServerOnly)]
[VisibleIf("mock_interval_seconds", "enable_location_parsing", "true")]
[VisibleIf("mock_interval_seconds", "transport_type", "mock")]
[ConnectorVariable("mock_walk_config", false, typeof(string), "Walk Config (lat,lon,maxStepMeters,maxDriftMeters[,city,state,address]; empty = defaults)", Scope = VariableScope.ServerOnly)]
[VisibleIf("mock_walk_config", "enable_location_parsing", "true")]
[VisibleIf("mock_walk_config", "transport_type", "mock")]
// Parser Configuration
[ConnectorVariable("parser_type", false, typeof(string), "Parser Type", DefaultValue = "fixed-width", Options = new[] { "ali-tabular|ALI Tabular (NENA i2)", "mc-beta-55|MC Beta 55", "nena-cpn-display|NENA CPN Display", "fixed-width|Fixed Width (Configurable)" }, Scope = VariableScope.Both)]
[VisibleIf("parser_type", "enable_cdr_parsing", "false", Group = 1, GroupMatch = ConnectorVariableConditionMatch.Any)]
[VisibleIf("parser_type", "cdr_parser_type", "vesta-9000", Operator = ConnectorVariableConditionOperator.NotEquals, Group = 1, GroupMatch = ConnectorVariableConditionMatch.Any)]
[VisibleIf("parser_type", "enable_location_parsing", "true")]
[ConnectorVariable("fixed_width_mappings", false, typeof(string), "Field Mappings (JSON)", DefaultValue = "[{\"fieldType\":\"ANI\",\"startPosition\":3,\"endPosition\":16}]", Scope = VariableScope.Both)]
[VisibleIf("fixed_width_mappings", "enable_cdr_parsing", "false", Group = 1, GroupMatch = ConnectorVariableConditionMatch.Any)]
[VisibleIf("fixed_width_mappings", "cdr_parser_type", "vesta-9000", Operator = ConnectorVariableConditionOperator.NotEquals, Group = 1, GroupMatch = ConnectorVariableConditionMatch.Any)]
[VisibleIf("fixed_width_mappings", "enable_location_parsing", "true")]
[VisibleIf("fixed_width_mappings", "parser_type", "fixed-width")]
[ConnectorVariable("coordinate_order", false, typeof(string), "Coordinate Order", DefaultValue = "lat-lon", Options = new[] { "lat-lon|Latitude first (default)", "lon-lat|Longitude first" }, Scope = VariableScope.Both)]
[VisibleIf("coordinate_order", "enable_cdr_parsing", "false", Group = 1, GroupMatch = ConnectorVariableConditionMatch.Any)]
[VisibleIf("coordinate_order", "cdr_parser_type", "vesta-9000", Operator = ConnectorVariableConditionOperator.NotEquals, Group = 1, GroupMatch = ConnectorVariableConditionMatch.Any)]
[VisibleIf("coordinate_order", "enable_location_parsing", "true")]
[VisibleIf("coordinate_order", "parser_type", "fixed-width")]
[ConnectorVariable("enable_discovery_mode", false, typeof(bool), "Enable Discovery Mode", DefaultValue = "false", Scope = VariableScope.Both)]
[VisibleIf("enable_discovery_mode", "enable_cdr_parsing", "false", Group = 1, GroupMatch = ConnectorVariableConditionMatch.Any)]
[VisibleIf("enable_discovery_mode", "cdr_parser_type", "vesta-9000", Operator = ConnectorVariableConditionOperator.NotEquals, Group = 1, GroupMatch = ConnectorVariableConditionMatch.Any)]
[VisibleIf("enable_discovery_mode", "enable_location_parsing", "true")]
[VisibleIf("enable_discovery_mode", "parser_type", "fixed-width")]
// Framing Configuration
[ConnectorVariable("framing_strategy", false, typeof(string), "Framing Strategy", DefaultValue = "StxEtx", Options = new[] { "LineBased|Line Based", "StxEtx|STX/ETX", "IdleTimeout|Idle Timeout", "EsnTerminated|ESN Terminated", "None|None" }, Scope = VariableScope.Both)]
[VisibleIf("framing_strategy", "enable_cdr_parsing", "false", Group = 1, GroupMatch = ConnectorVariableConditionMatch.Any)]
[VisibleIf("framing_strategy", "cdr_parser_type", "vesta-9000", Operator = ConnectorVariableConditionOperator.NotEquals, Group = 1, GroupMatch = ConnectorVariableConditionMatch.Any)]
[ConnectorVariable("idle_timeout_ms", false, typeof(int), "Idle Timeout (ms)", DefaultValue = "1000", Scope = VariableScope.Both)]
[VisibleIf("idle_timeout_ms", "enable_cdr_parsing", "false", Group = 1, GroupMatch = ConnectorVariableConditionMatch.Any)]
[VisibleIf("idle_timeout_ms", "cdr_parser_type", "vesta-9000", Operator = ConnectorVariableConditionOperator.NotEquals, Group = 1, GroupMatch = ConnectorVariableConditionMatch.Any)]
[VisibleIf("idle_timeout_ms", "framing_strategy", "IdleTimeout")]
// Validation
[ConnectorVariable("min_record_length", false, typeof(int), "Minimum Record Length (chars)", DefaultValue = "50", Scope = VariableScope.ServerOnly)]
[VisibleIf("min_record_length", "enable_cdr_parsing", "false", Group = 1, GroupMatch = ConnectorVariableConditionMatch.Any)]
[VisibleIf("min_record_length", "cdr_parser_type", "vesta-9000", Operator = ConnectorVariableConditionOperator.NotEquals, Group = 1, GroupMatch = ConnectorVariableConditionMatch.Any)]
[VisibleIf("min_record_length", "enable_location_parsing", "true")]
// SIPY Correlation
[ConnectorVariable("enable_sipy_correlation", false, typeof(bool), "Enable Correlation", Scope = VariableScope.ServerOnly)]
[VisibleIf("enable_sipy_correlation", "enable_location_parsing", "true")]
[ConnectorVariable("correlation_mode", false, typeof(string), "Correlation Mode", DefaultValue = "ani", Options = new[] { "ani|ANI (Default)", "esrn|ESRN", "station_id|Station ID" }, Scope = VariableScope.ServerOnly)]
[VisibleIf("correlation_mode", "enable_location_parsing", "true")]
[VisibleIf("correlation_mode", "enable_sipy_correlation", "true")]
[ConnectorVariable("sipy_connectors", false, typeof(SipyConnectorInfo), "SIPY Connectors", Scope = VariableScope.Both)]
[ConnectorVariable("enable_agent_fast_match", false, typeof(bool), "Enable Agent Fast Match (skip correlation window)", DefaultValue = "true", Scope = VariableScope.ServerOnly)]
[VisibleIf("enable_agent_fast_match", "enable_location_parsing", "true")]
[VisibleIf("enable_agent_fast_match", "enable_sipy_correlation", "true")]
[ConnectorVariable("correlation_window_ms", false, typeof(int), "Correlation Window (ms) - applies when Agent Fast Match is disabled", DefaultValue = "5000", Scope = VariableScope.ServerOnly)]
[VisibleIf("correlation_window_ms", "enable_location_parsing", "true")]
[VisibleIf("correlation_window_ms", "enable_sipy_correlation", "true")]
// Early Phase Location
[ConnectorVariable("enable_early_phase_location", false, typeof(bool), "Enable Early Phase Location", DefaultValue = "false", Scope = VariableScope.ServerOnly)]
[VisibleIf("enable_early_phase_location", "enable_location_parsing", "true")]
[ConnectorVariable("early_phase_delay_seconds", false, typeof(int), "Early Phase Delay (seconds)", DefaultValue = "5", Scope = VariableScope.ServerOnly)]
[VisibleIf("early_phase_delay_seconds", "enable_location_parsing", "true")]
[VisibleIf("early_phase_delay_seconds", "enable_early_phase_location", "true")]
[ConnectorVariable("early_phase_location", false, typeof(string), "Early Phase Location (lat,lon,city,state,address)", Scope = VariableScope.ServerOnly)]
[VisibleIf("early_phase_location", "enable_location_parsing", "true")]
[VisibleIf("early_phase_location", "enable_early_phase_location", "true")]
#pragma warning disable CA1001, CA1816
public partial class LocationServiceConnector : IServiceConnector, IConnector, IAsyncDisposable, IVariableOptionsProvider
{
    private partial record LocationConnectorConfig(
        string TransportType,
        bool EnableLocationParsing,
        bool EnableCdrParsing,
        string CdrParserType,
        string CdrSourceTimeZone,
        string SerialPort,
        int SerialBaudRate,
        int SerialDataBits,
        StopBits SerialStopBits,
        Parity SerialParity,
        Handshake SerialHandshake,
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
        MockLocationConfig MockLocation)
    {
        /// <summary>
        /// Computed on every read rather than stored, so a copy made with a "with" expression
        /// always reflects its own EnableCdrParsing and CdrParserType. Both values are passed
        /// because cdr_parser_type defaults to "vesta-9000" even while enable_cdr_parsing is false.
        /// The admin screen uses the same pair: the group-1 VisibleIf rules show parser_type,
        /// fixed_width_mappings, coordinate_order, enable_discovery_mode, framing_strategy,
        /// idle_timeout_ms and min_record_length only when CDR parsing is off or the CDR parser is
        /// not "vesta-9000". If the inputs used here change, update those attribute conditions as
        /// well, or the screen will show or hide settings that do not match what this property
        /// reports.
        /// </summary>
        public bool UsesVestaFeed => LocationServiceConnector.IsVestaFeed(EnableCdrParsing, CdrParserType);
    }
}
