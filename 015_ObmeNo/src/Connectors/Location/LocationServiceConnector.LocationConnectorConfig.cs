/*
 * Holds the connector's settings as one immutable value: transport choice, per-transport serial,
 * TCP client and server, file-watch and capture parameters, parsing, framing and correlation
 * options, plus nested early-phase and mock sub-configurations. Its single derived member decides
 * whether the feed counts as Vesta by passing two of these settings to a static helper on the
 * connector.
 */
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
#pragma warning disable CA1001, CA1816
public partial class LocationServiceConnector : IServiceConnector, IConnector, IAsyncDisposable, IVariableOptionsProvider
{
    /// <summary>
    /// A positional record, so each parameter becomes an init-only property and two instances with
    /// equal values compare equal; changed copies come from a with expression rather than mutation.
    /// </summary>
    private record LocationConnectorConfig(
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
        /// Computed on every read rather than stored, so a copy made with a different
        /// EnableCdrParsing or CdrParserType reports its own result.
        /// </summary>
        public bool UsesVestaFeed => LocationServiceConnector.IsVestaFeed(EnableCdrParsing, CdrParserType);
    }
}
