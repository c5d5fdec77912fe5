using System.IO.Ports;
using SolleVia.Location.Core.Options;

namespace ObmeNo.Connectors.Location;

#region ServiceConnector

public partial class LocationServiceConnector
{
    #region LocationConnectorConfig

    /// <summary>
    /// Represents the complete configuration for a Location connector.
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
        MockLocationConfig MockLocation);

    #endregion LocationConnectorConfig
}

#endregion ServiceConnector
