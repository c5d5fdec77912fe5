using System.Buffers;
using System.ComponentModel;
using System.Text.Json;
using SolleVia.DataAgent.ConnectorContracts;
using SolleVia.Location.Core.Framing;
using SolleVia.Location.Core.Messages;
using SolleVia.Location.Core.Models;
using SolleVia.Location.Core.Parsers;
using SolleVia.Location.Core.Sipy;
using SolleVia.Location.Core.Transport;
using SolleVia.Location.Core.Transport.I3;
using SolleVia.Sipy;
using SolleVia.Vesta.Core;
using ObmeNo.Configuration;
using ObmeNo.Core;
using ObmeNo.Core.BackoffStrategy;
using ObmeNo.Core.ConnectorUpgrades;
using ObmeNo.Core.Logging;
using ObmeNo.Core.Services;
using ObmeNo.Models.Realtime;
using ObmeNo.Models.Shared;
using Microsoft.Extensions.Logging;
using Quartz;
using Polly;
using Polly.Retry;
using ObmeNo.Models.AppConnect;
using ObmeNo.Models.Data;
using ObmeNo.Models.Location;
using SharedConnectorVariableInputType = ObmeNo.Core.ConnectorVariableInputType;

namespace ObmeNo.Connectors.Location;

/// <summary>
/// Location Connector for receiving location messages.
/// Supports serial port, TCP client/server, file watching, network capture,
/// SIPY and mock transports.
/// </summary>
[Connector("1.3.0", "LOCATION")]
[ConnectorVariable("enable_location_parsing", false, typeof(bool), "Enable Location Parsing", DefaultValue = "true", Scope = VariableScope.Both)]
[ConnectorVariable("enable_cdr_parsing", false, typeof(bool), "Enable CDR Parsing", DefaultValue = "false", Scope = VariableScope.Both)]
[ConnectorVariable("cdr_parser_type", false, typeof(string), "CDR Parser",
    Options = ["vesta-9000|VESTA (TCP 9000)"],
    DefaultValue = "vesta-9000",
    Scope = VariableScope.Both)]
[VisibleIf("cdr_parser_type", "enable_cdr_parsing", "true")]
[ConnectorVariable("cdr_source_timezone", false, typeof(string), "CDR Source Time Zone",
    Options = ["local|Agent system time zone"],
    DefaultValue = "local",
    Scope = VariableScope.Both)]
[VisibleIf("cdr_source_timezone", "enable_cdr_parsing", "true")]
[ConnectorVariable("transport_type", false, typeof(string), "Transport Type",
    Options = ["serial|Serial Port", "tcp|TCP", "tcp-server|TCP Server", "file|File Watcher", "capture|Wire Capture (NIC/pcap)", "sipyi3|SIPY i3 (HELDresponse)", "sipyprr|SIPY Axon PRR (userLocations)", "mock|Mock (Generated)"],
    DefaultValue = "serial",
    Scope = VariableScope.Both)]
// Serial Port
[ConnectorVariable("serial_port", false, typeof(SerialPort), "Serial Port", Scope = VariableScope.Both)]
[VisibleIf("serial_port", "transport_type", "serial")]
[ConnectorVariable("serial_baud_rate", false, typeof(int), "Baud Rate", Options = ["9600", "19200", "38400", "57600", "115200"], DefaultValue = "9600", Scope = VariableScope.Both)]
[VisibleIf("serial_baud_rate", "transport_type", "serial")]
[ConnectorVariable("serial_data_bits", false, typeof(int), "Data Bits", Options = ["5", "6", "7", "8"], DefaultValue = "8", Scope = VariableScope.Both)]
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
[ConnectorVariable("serial_dtr_enable", false, typeof(bool), "Enable DTR", DefaultValue = "false", Scope = VariableScope.Both)]
[VisibleIf("serial_dtr_enable", "transport_type", "serial")]
[ConnectorVariable("serial_rts_enable", false, typeof(bool), "Enable RTS", DefaultValue = "false", Scope = VariableScope.Both)]
[VisibleIf("serial_rts_enable", "transport_type", "serial")]
// TCP Client
[ConnectorVariable("tcp_host", false, typeof(string), "TCP Host", Scope = VariableScope.Both)]
[VisibleIf("tcp_host", "transport_type", "tcp")]
[ConnectorVariable("tcp_port", false, typeof(int), "TCP Port", DefaultValue = "10001", Scope = VariableScope.Both)]
[VisibleIf("tcp_port", "transport_type", "tcp")]
// TCP Server
[ConnectorVariable("tcp_listen_address", false, typeof(string), "Listen Address (IP)", DefaultValue = "0.0.0.0", Scope = VariableScope.Both)]
[VisibleIf("tcp_listen_address", "transport_type", "tcp-server")]
[ConnectorVariable("tcp_listen_port", false, typeof(int), "Listen Port", DefaultValue = "10001", Scope = VariableScope.Both)]
[VisibleIf("tcp_listen_port", "transport_type", "tcp-server")]
[ConnectorVariable("tcp_max_clients", false, typeof(int), "Max Concurrent Clients", DefaultValue = "4", Scope = VariableScope.Both)]
[VisibleIf("tcp_max_clients", "transport_type", "tcp-server")]
// File Watcher
[ConnectorVariable("watch_directory", false, typeof(string), "Watch Directory", Scope = VariableScope.Both)]
[VisibleIf("watch_directory", "transport_type", "file")]
[ConnectorVariable("file_pattern", false, typeof(string), "File Pattern (default: *.txt)", DefaultValue = "*.txt", Scope = VariableScope.Both)]
[VisibleIf("file_pattern", "transport_type", "file")]
// Wire Capture (libpcap)
[ConnectorVariable("network_interface", false, typeof(NetworkInterface), "Network Interface", Scope = VariableScope.Both)]
[VisibleIf("network_interface", "transport_type", "capture")]
[ConnectorVariable("capture_filter_ip", false, typeof(string), "Filter IP Addresses (comma-separated)", Scope = VariableScope.Both)]
[VisibleIf("capture_filter_ip", "transport_type", "capture")]
[ConnectorVariable("capture_filter_port", false, typeof(int), "Filter TCP Port (VESTA default: 9000; Location: 10001)", Scope = VariableScope.Both)]
[VisibleIf("capture_filter_port", "transport_type", "capture")]
// Mock (Generated) transport
[ConnectorVariable("mock_interval_seconds", false, typeof(int), "Interval (seconds)", DefaultValue = "20", Scope = VariableScope.ServerOnly)]
[VisibleIf("mock_interval_seconds", "enable_location_parsing", "true")]
[VisibleIf("mock_interval_seconds", "transport_type", "mock")]
[ConnectorVariable("mock_walk_config", false, typeof(string), "Walk Config (lat,lon,maxStepMeters,maxDriftMeters[,city,state,address]; empty = defaults)", Scope = VariableScope.ServerOnly)]
[VisibleIf("mock_walk_config", "enable_location_parsing", "true")]
[VisibleIf("mock_walk_config", "transport_type", "mock")]
// Parser
[ConnectorVariable("parser_type", false, typeof(string), "Parser Type",
    Options = ["ali-tabular|ALI Tabular (NENA i2)", "mc-beta-55|MC Beta 55", "nena-cpn-display|NENA CPN Display", "fixed-width|Fixed Width (Configurable)"],
    DefaultValue = "fixed-width",
    Scope = VariableScope.Both)]
[VisibleIf("parser_type", "enable_cdr_parsing", "false", Group = 1, GroupMatch = ConnectorVariableConditionMatch.Any)]
[VisibleIf("parser_type", "cdr_parser_type", "vesta-9000", Operator = ConnectorVariableConditionOperator.NotEquals, Group = 1, GroupMatch = ConnectorVariableConditionMatch.Any)]
[VisibleIf("parser_type", "enable_location_parsing", "true")]
[ConnectorVariable("fixed_width_mappings", false, typeof(string), "Field Mappings (JSON)", DefaultValue = "[{\"fieldType\":\"ANI\",\"startPosition\":3,\"endPosition\":16}]", Scope = VariableScope.Both)]
[VisibleIf("fixed_width_mappings", "enable_cdr_parsing", "false", Group = 1, GroupMatch = ConnectorVariableConditionMatch.Any)]
[VisibleIf("fixed_width_mappings", "cdr_parser_type", "vesta-9000", Operator = ConnectorVariableConditionOperator.NotEquals, Group = 1, GroupMatch = ConnectorVariableConditionMatch.Any)]
[VisibleIf("fixed_width_mappings", "enable_location_parsing", "true")]
[VisibleIf("fixed_width_mappings", "parser_type", "fixed-width")]
[ConnectorVariable("coordinate_order", false, typeof(string), "Coordinate Order",
    Options = ["lat-lon|Latitude first (default)", "lon-lat|Longitude first"],
    DefaultValue = "lat-lon",
    Scope = VariableScope.Both)]
[VisibleIf("coordinate_order", "enable_cdr_parsing", "false", Group = 1, GroupMatch = ConnectorVariableConditionMatch.Any)]
[VisibleIf("coordinate_order", "cdr_parser_type", "vesta-9000", Operator = ConnectorVariableConditionOperator.NotEquals, Group = 1, GroupMatch = ConnectorVariableConditionMatch.Any)]
[VisibleIf("coordinate_order", "enable_location_parsing", "true")]
[VisibleIf("coordinate_order", "parser_type", "fixed-width")]
[ConnectorVariable("enable_discovery_mode", false, typeof(bool), "Enable Discovery Mode", DefaultValue = "false", Scope = VariableScope.Both)]
[VisibleIf("enable_discovery_mode", "enable_cdr_parsing", "false", Group = 1, GroupMatch = ConnectorVariableConditionMatch.Any)]
[VisibleIf("enable_discovery_mode", "cdr_parser_type", "vesta-9000", Operator = ConnectorVariableConditionOperator.NotEquals, Group = 1, GroupMatch = ConnectorVariableConditionMatch.Any)]
[VisibleIf("enable_discovery_mode", "enable_location_parsing", "true")]
[VisibleIf("enable_discovery_mode", "parser_type", "fixed-width")]
// Framing
[ConnectorVariable("framing_strategy", false, typeof(string), "Framing Strategy",
    Options = ["LineBased|Line Based", "StxEtx|STX/ETX", "IdleTimeout|Idle Timeout", "EsnTerminated|ESN Terminated", "None|None"],
    DefaultValue = "StxEtx",
    Scope = VariableScope.Both)]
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
// SIPY Correlation
[ConnectorVariable("enable_sipy_correlation", false, typeof(bool), "Enable Correlation",
    Scope = VariableScope.ServerOnly)]
[VisibleIf("enable_sipy_correlation", "enable_location_parsing", "true")]
[ConnectorVariable("correlation_mode", false, typeof(string), "Correlation Mode",
    Options = ["ani|ANI (Default)", "esrn|ESRN", "station_id|Station ID"],
    DefaultValue = "ani",
    Scope = VariableScope.ServerOnly)]
[VisibleIf("correlation_mode", "enable_location_parsing", "true")]
[VisibleIf("correlation_mode", "enable_sipy_correlation", "true")]
[ConnectorVariable("sipy_connectors", false, typeof(SipyConnectorInfo), "SIPY Connectors", Scope = VariableScope.Both)]
[ConnectorVariable("enable_agent_fast_match", false, typeof(bool), "Enable Agent Fast Match (skip correlation window)",
    DefaultValue = "true",
    Scope = VariableScope.ServerOnly)]
[VisibleIf("enable_agent_fast_match", "enable_location_parsing", "true")]
[VisibleIf("enable_agent_fast_match", "enable_sipy_correlation", "true")]
[ConnectorVariable("correlation_window_ms", false, typeof(int), "Correlation Window (ms) - applies when Agent Fast Match is disabled",
    DefaultValue = "5000",
    Scope = VariableScope.ServerOnly)]
[VisibleIf("correlation_window_ms", "enable_location_parsing", "true")]
[VisibleIf("correlation_window_ms", "enable_sipy_correlation", "true")]
[ConnectorVariable("enable_early_phase_location", false, typeof(bool), "Enable Early Phase Location",
    DefaultValue = "false",
    Scope = VariableScope.ServerOnly)]
[VisibleIf("enable_early_phase_location", "enable_location_parsing", "true")]
[ConnectorVariable("early_phase_delay_seconds", false, typeof(int), "Early Phase Delay (seconds)",
    DefaultValue = "5",
    Scope = VariableScope.ServerOnly)]
[VisibleIf("early_phase_delay_seconds", "enable_location_parsing", "true")]
[VisibleIf("early_phase_delay_seconds", "enable_early_phase_location", "true")]
[ConnectorVariable("early_phase_location", false, typeof(string), "Early Phase Location (lat,lon,city,state,address)",
    Scope = VariableScope.ServerOnly)]
[VisibleIf("early_phase_location", "enable_location_parsing", "true")]
[VisibleIf("early_phase_location", "enable_early_phase_location", "true")]
public partial class LocationServiceConnector : IServiceConnector, IAsyncDisposable, IVariableOptionsProvider
{
}

internal readonly record struct PrrLocationQueueKey(string SourceProviderGenerationId, string CaptureId)
{
    /// <summary>
    /// Overload that takes a numeric connector id and stores it as its decimal string in
    /// SourceProviderGenerationId. A key built from connector id 42 is therefore equal to one built
    /// from the string "42" with the same capture id. ToString uses the current culture, but a
    /// plain int renders without separators.
    /// </summary>
    internal PrrLocationQueueKey(int sourceConnectorId, string captureId)
        : this(sourceConnectorId.ToString(), captureId)
    {
    }
}
