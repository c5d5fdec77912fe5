using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using ObmeNo.Core;
using ObmeNo.Models;
using ObmeNo.Models.Realtime;
using ObmeNo.Connectors.Location.CdrParsers.Vesta;
using ObmeNo.Connectors.Location.CdrParsers;
using Location = ObmeNo.Models.Location;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Quartz;

namespace ObmeNo.Connectors.Location;

/// <summary>
/// Location Service Connector.
///
/// Processes location data from serial, TCP, file, capture, SIPY or mock sources containing:
/// - Lat/Lon coordinates
/// - ESN (Electronic Serial Number)
/// - Address information
/// </summary>
[Connector("1.3.0", "LOCATION")]

// === Core Settings ===
[ConnectorVariable("enable_location_parsing", typeof(bool), "Enable Location Parsing", DefaultValue = "true", Scope = VariableScope.Both)]
[ConnectorVariable("enable_cdr_parsing", typeof(bool), "Enable CDR Parsing", DefaultValue = "false", Scope = VariableScope.Both)]

// === CDR Settings ===
[ConnectorVariable("cdr_parser_type", typeof(string), "CDR Parser", Options = new[] { "vesta-9000|VESTA (TCP 9000)" }, DefaultValue = "vesta-9000", Scope = VariableScope.Both)]
[VisibleIf("cdr_parser_type", "enable_cdr_parsing", "true")]
[ConnectorVariable("cdr_source_timezone", typeof(string), "CDR Source Time Zone", Options = new[] { "local|Agent system time zone" }, DefaultValue = "local", Scope = VariableScope.Both)]
[VisibleIf("cdr_source_timezone", "enable_cdr_parsing", "true")]

// === Transport Settings (Captured Mode) ===
[ConnectorVariable("transport_type", typeof(string), "Transport Type", Options = new[] { "serial|Serial Port", "tcp|TCP", "tcp-server|TCP Server", "file|File Watcher", "capture|Wire Capture (NIC/pcap)", "sipyi3|SIPY i3 (HELDresponse)", "sipyprr|SIPY Axon PRR (userLocations)", "mock|Mock (Generated)" }, DefaultValue = "serial", Scope = VariableScope.Both)]

// Serial settings
[ConnectorVariable("serial_port", typeof(SerialPort), "Serial Port", Scope = VariableScope.Both)]
[VisibleIf("serial_port", "transport_type", "serial")]
[ConnectorVariable("serial_baud_rate", typeof(int), "Baud Rate", Options = new[] { "9600", "19200", "38400", "57600", "115200" }, DefaultValue = "9600", Scope = VariableScope.Both)]
[VisibleIf("serial_baud_rate", "transport_type", "serial")]
[ConnectorVariable("serial_data_bits", typeof(int), "Data Bits", Options = new[] { "5", "6", "7", "8" }, DefaultValue = "8", Scope = VariableScope.Both)]
[VisibleIf("serial_data_bits", "transport_type", "serial")]
[ConnectorVariable("serial_stop_bits", typeof(string), "Stop Bits", Options = new[] { "One|1", "OnePointFive|1.5", "Two|2" }, DefaultValue = "One", Scope = VariableScope.Both)]
[VisibleIf("serial_stop_bits", "transport_type", "serial")]
[ConnectorVariable("serial_parity", typeof(string), "Parity", Options = new[] { "None|None", "Odd|Odd", "Even|Even", "Mark|Mark", "Space|Space" }, DefaultValue = "None", Scope = VariableScope.Both)]
[VisibleIf("serial_parity", "transport_type", "serial")]
[ConnectorVariable("serial_flow_control", typeof(string), "Flow Control", Options = new[] { "None|None", "XOnXOff|XON/XOFF", "RequestToSend|RTS/CTS", "RequestToSendXOnXOff|RTS/CTS + XON/XOFF" }, DefaultValue = "None", Scope = VariableScope.Both)]
[VisibleIf("serial_flow_control", "transport_type", "serial")]
[ConnectorVariable("serial_dtr_enable", typeof(bool), "Enable DTR", DefaultValue = "false", Scope = VariableScope.Both)]
[VisibleIf("serial_dtr_enable", "transport_type", "serial")]
[ConnectorVariable("serial_rts_enable", typeof(bool), "Enable RTS", DefaultValue = "false", Scope = VariableScope.Both)]
[VisibleIf("serial_rts_enable", "transport_type", "serial")]

// TCP Client settings
[ConnectorVariable("tcp_host", typeof(string), "TCP Host", Scope = VariableScope.Both)]
[VisibleIf("tcp_host", "transport_type", "tcp")]
[ConnectorVariable("tcp_port", typeof(int), "TCP Port", DefaultValue = "10001", Scope = VariableScope.Both)]
[VisibleIf("tcp_port", "transport_type", "tcp")]

// TCP Server settings
[ConnectorVariable("tcp_listen_address", typeof(string), "Listen Address (IP)", DefaultValue = "0.0.0.0", Scope = VariableScope.Both)]
[VisibleIf("tcp_listen_address", "transport_type", "tcp-server")]
[ConnectorVariable("tcp_listen_port", typeof(int), "Listen Port", DefaultValue = "10001", Scope = VariableScope.Both)]
[VisibleIf("tcp_listen_port", "transport_type", "tcp-server")]
[ConnectorVariable("tcp_max_clients", typeof(int), "Max Concurrent Clients", DefaultValue = "4", Scope = VariableScope.Both)]
[VisibleIf("tcp_max_clients", "transport_type", "tcp-server")]

// File watcher settings
[ConnectorVariable("watch_directory", typeof(string), "Watch Directory", Scope = VariableScope.Both)]
[VisibleIf("watch_directory", "transport_type", "file")]
[ConnectorVariable("file_pattern", typeof(string), "File Pattern (default: *.txt)", DefaultValue = "*.txt", Scope = VariableScope.Both)]
[VisibleIf("file_pattern", "transport_type", "file")]

// Capture settings
[ConnectorVariable("network_interface", typeof(NetworkInterface), "Network Interface", Scope = VariableScope.Both)]
[VisibleIf("network_interface", "transport_type", "capture")]
[ConnectorVariable("capture_filter_ip", typeof(string), "Filter IP Addresses (comma-separated)", Scope = VariableScope.Both)]
[VisibleIf("capture_filter_ip", "transport_type", "capture")]
[ConnectorVariable("capture_filter_port", typeof(int), "Filter TCP Port (VESTA default: 9000; Location: 10001)", Scope = VariableScope.Both)]
[VisibleIf("capture_filter_port", "transport_type", "capture")]

// Mock settings
[ConnectorVariable("mock_interval_seconds", typeof(int), "Interval (seconds)", DefaultValue = "20", Scope = VariableScope.ServerOnly)]
[VisibleIf("mock_interval_seconds", "enable_location_parsing", "true")]
[VisibleIf("mock_interval_seconds", "transport_type", "mock")]
[ConnectorVariable("mock_walk_config", typeof(string), "Walk Config (lat,lon,maxStepMeters,maxDriftMeters[,city,state,address]; empty = defaults)", Scope = VariableScope.ServerOnly)]
[VisibleIf("mock_walk_config", "enable_location_parsing", "true")]
[VisibleIf("mock_walk_config", "transport_type", "mock")]

// === Shared Settings (used by both serial and captured modes) ===
// parser_type needs its own rule for CDR-only mode; NotEquals adds CDR to the any-of group.
[ConnectorVariable("parser_type", typeof(string), "Parser Type",
    Options = new[] { "ali-tabular|ALI Tabular (NENA i2)", "mc-beta-55|MC Beta 55", "nena-cpn-display|NENA CPN Display", "fixed-width|Fixed Width (Configurable)" },
    DefaultValue = "fixed-width",
    Scope = VariableScope.Both)]
[VisibleIf("parser_type", "enable_cdr_parsing", "false", Group = 1, GroupMatch = ConnectorVariableConditionMatch.Any)]
[VisibleIf("parser_type", "cdr_parser_type", "vesta-9000", Operator = ConnectorVariableConditionOperator.NotEquals, Group = 1, GroupMatch = ConnectorVariableConditionMatch.Any)]
[VisibleIf("parser_type", "enable_location_parsing", "true")]
// fixed_width_mappings stays Group 0 (AND) — nested inside the parser_type condition.
[ConnectorVariable("fixed_width_mappings", typeof(string), "Field Mappings (JSON)", DefaultValue = "[{\"fieldType\":\"ANI\",\"startPosition\":3,\"endPosition\":16}]", Scope = VariableScope.Both)]
[VisibleIf("fixed_width_mappings", "enable_cdr_parsing", "false", Group = 1, GroupMatch = ConnectorVariableConditionMatch.Any)]
[VisibleIf("fixed_width_mappings", "cdr_parser_type", "vesta-9000", Operator = ConnectorVariableConditionOperator.NotEquals, Group = 1, GroupMatch = ConnectorVariableConditionMatch.Any)]
[VisibleIf("fixed_width_mappings", "enable_location_parsing", "true")]
[VisibleIf("fixed_width_mappings", "parser_type", "fixed-width")]
[ConnectorVariable("coordinate_order", typeof(string), "Coordinate Order", Options = new[] { "lat-lon|Latitude first (default)", "lon-lat|Longitude first" }, DefaultValue = "lat-lon", Scope = VariableScope.Both)]
[VisibleIf("coordinate_order", "enable_cdr_parsing", "false", Group = 1, GroupMatch = ConnectorVariableConditionMatch.Any)]
[VisibleIf("coordinate_order", "cdr_parser_type", "vesta-9000", Operator = ConnectorVariableConditionOperator.NotEquals, Group = 1, GroupMatch = ConnectorVariableConditionMatch.Any)]
[VisibleIf("coordinate_order", "enable_location_parsing", "true")]
[VisibleIf("coordinate_order", "parser_type", "fixed-width")]
[ConnectorVariable("enable_discovery_mode", typeof(bool), "Enable Discovery Mode", DefaultValue = "false", Scope = VariableScope.Both)]
[VisibleIf("enable_discovery_mode", "enable_cdr_parsing", "false", Group = 1, GroupMatch = ConnectorVariableConditionMatch.Any)]
[VisibleIf("enable_discovery_mode", "cdr_parser_type", "vesta-9000", Operator = ConnectorVariableConditionOperator.NotEquals, Group = 1, GroupMatch = ConnectorVariableConditionMatch.Any)]
[VisibleIf("enable_discovery_mode", "enable_location_parsing", "true")]
[VisibleIf("enable_discovery_mode", "parser_type", "fixed-width")]
[ConnectorVariable("framing_strategy", typeof(string), "Framing Strategy", Options = new[] { "LineBased|Line Based", "StxEtx|STX/ETX", "IdleTimeout|Idle Timeout", "EsnTerminated|ESN Terminated", "None|None" }, DefaultValue = "StxEtx", Scope = VariableScope.Both)]
[VisibleIf("framing_strategy", "enable_cdr_parsing", "false", Group = 1, GroupMatch = ConnectorVariableConditionMatch.Any)]
[VisibleIf("framing_strategy", "cdr_parser_type", "vesta-9000", Operator = ConnectorVariableConditionOperator.NotEquals, Group = 1, GroupMatch = ConnectorVariableConditionMatch.Any)]
// idle_timeout_ms shows only when the Idle Timeout strategy is selected.
[ConnectorVariable("idle_timeout_ms", typeof(int), "Idle Timeout (ms)", DefaultValue = "1000", Scope = VariableScope.Both)]
[VisibleIf("idle_timeout_ms", "enable_cdr_parsing", "false", Group = 1, GroupMatch = ConnectorVariableConditionMatch.Any)]
[VisibleIf("idle_timeout_ms", "cdr_parser_type", "vesta-9000", Operator = ConnectorVariableConditionOperator.NotEquals, Group = 1, GroupMatch = ConnectorVariableConditionMatch.Any)]
[VisibleIf("idle_timeout_ms", "framing_strategy", "IdleTimeout")]
[ConnectorVariable("min_record_length", typeof(int), "Minimum Record Length (chars)", DefaultValue = "50", Scope = VariableScope.ServerOnly)]
[VisibleIf("min_record_length", "enable_cdr_parsing", "false", Group = 1, GroupMatch = ConnectorVariableConditionMatch.Any)]
[VisibleIf("min_record_length", "cdr_parser_type", "vesta-9000", Operator = ConnectorVariableConditionOperator.NotEquals, Group = 1, GroupMatch = ConnectorVariableConditionMatch.Any)]
[VisibleIf("min_record_length", "enable_location_parsing", "true")]

// === SIPY i3 Correlation (hybrid location control) ===
[ConnectorVariable("enable_sipy_correlation", typeof(bool), "Enable Correlation", Scope = VariableScope.ServerOnly)]
[VisibleIf("enable_sipy_correlation", "enable_location_parsing", "true")]
[ConnectorVariable("correlation_mode", typeof(string), "Correlation Mode", Options = new[] { "ani|ANI (Default)", "esrn|ESRN", "station_id|Station ID" }, DefaultValue = "ani", Scope = VariableScope.ServerOnly)]
[VisibleIf("correlation_mode", "enable_location_parsing", "true")]
[VisibleIf("correlation_mode", "enable_sipy_correlation", "true")]
[ConnectorVariable("sipy_connectors", typeof(SipyConnectorInfo), "SIPY Connectors", Scope = VariableScope.Both)]
[ConnectorVariable("enable_agent_fast_match", typeof(bool), "Enable Agent Fast Match (skip correlation window)", DefaultValue = "true", Scope = VariableScope.ServerOnly)]
[VisibleIf("enable_agent_fast_match", "enable_location_parsing", "true")]
[VisibleIf("enable_agent_fast_match", "enable_sipy_correlation", "true")]
[ConnectorVariable("correlation_window_ms", typeof(int), "Correlation Window (ms) - applies when Agent Fast Match is disabled", DefaultValue = "5000", Scope = VariableScope.ServerOnly)]
[VisibleIf("correlation_window_ms", "enable_location_parsing", "true")]
[VisibleIf("correlation_window_ms", "enable_sipy_correlation", "true")]

// === Early Phase Location (first-notice) ===
[ConnectorVariable("enable_early_phase_location", typeof(bool), "Enable Early Phase Location", DefaultValue = "false", Scope = VariableScope.ServerOnly)]
[VisibleIf("enable_early_phase_location", "enable_location_parsing", "true")]
[ConnectorVariable("early_phase_delay_seconds", typeof(int), "Early Phase Delay (seconds)", DefaultValue = "5", Scope = VariableScope.ServerOnly)]
[VisibleIf("early_phase_delay_seconds", "enable_location_parsing", "true")]
[VisibleIf("early_phase_delay_seconds", "enable_early_phase_location", "true")]
[ConnectorVariable("early_phase_location", typeof(string), "Early Phase Location (lat,lon,city,state,address)", Scope = VariableScope.ServerOnly)]
[VisibleIf("early_phase_location", "enable_location_parsing", "true")]
[VisibleIf("early_phase_location", "enable_early_phase_location", "true")]
public partial class LocationServiceConnector : IServiceConnector, IConnector, IAsyncDisposable, IVariableOptionsProvider
{
    // Holds the Early Phase Location settings: enable_early_phase_location (default false),
    // early_phase_delay_seconds (default 5) and early_phase_location. All three are server-only
    // and shown only while location parsing is enabled.
    private record EarlyPhaseLocationConfig(
        bool Enabled, int DelaySeconds,
        string Latitude, string Longitude, string Address, string City, string State);

    private partial record MockLocationConfig(
        int IntervalSeconds,
        double OriginLatitude,
        double OriginLongitude,
        double MaxStepMeters,
        double MaxDriftMeters,
        string City,
        string State,
        string Address);
}
