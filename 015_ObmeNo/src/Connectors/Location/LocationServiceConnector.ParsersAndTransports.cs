/*
 * Builds, from a LocationConnectorConfig, the parser that decodes incoming location records and
 * the transports that deliver raw data over serial, TCP client, TCP server, watched files or
 * packet capture. CreateParser sends the "fixed-width" type to a JSON-mapped parser and every
 * other name to a registration factory. CreateTransports switches on the transport type: capture
 * mode can yield several transports, and each other mode yields zero or one. Missing required
 * settings and bad mappings are logged and come back as a null parser or an empty transport list.
 * All methods share the connector's _logger, _loggerFactory and _configuration fields.
 */
using System.Runtime.InteropServices;
using SolleVia.Location.Core.Options;
using SolleVia.Location.Core.Parsers;
using SolleVia.Location.Core.Transport;
using SolleVia.Sipy.Core;
using ObmeNo.Core;
using ObmeNo.Models.Realtime;
using TransportNetworkInterface = ObmeNo.Models.Realtime.NetworkInterface;

namespace ObmeNo.Connectors.Location;

public partial class LocationServiceConnector : IServiceConnector
{
    /// <summary>
    /// Parses the framing strategy string into its enum value.
    /// Returns LineBased if the value is null or empty.
    /// </summary>
    private FramingStrategy ParseFramingStrategy(string value)
    {
        // Whitespace-only text also counts as unset, not just null or empty.
        if (string.IsNullOrWhiteSpace(value))
        {
            return FramingStrategy.LineBased;
        }

        // The match ignores case, so "linebased" gives LineBased; Enum.TryParse also accepts a
        // numeric string.
        if (Enum.TryParse<FramingStrategy>(value, ignoreCase: true, out var strategy))
        {
            return strategy;
        }

        // Unrecognised text is only a warning and falls back to line-based framing, so a misspelt
        // value does not stop the connector.
        _logger.Warning("Invalid framing_strategy value: '{Value}', using default {Default}",
            value, FramingStrategy.LineBased);
        return FramingStrategy.LineBased;
    }

    /// <summary>
    /// Creates the location parser based on the selected parser type.
    /// Supports standard parsers (mc-beta-55, ali-tabular, nena-cpn-display) and
    /// custom fixed-width parsing with configurable field mappings.
    /// </summary>
    private ILocationParser? CreateParser(LocationConnectorConfig config)
    {
        // Handle custom fixed-width parser with configurable mappings
        if (string.Equals(config.ParserType, "fixed-width", StringComparison.OrdinalIgnoreCase))
        {
            // The comparison ignores case, so "Fixed-Width" also takes this path and never reaches
            // the registration factory.
            return CreateFixedWidthParser(config);
        }

        // Use standard parser factory for named parser types
        var parserLogger = _loggerFactory.CreateLogger<LocationServiceConnector>();
        // The parser gets a logger under the connector's category, not one of its own.
        return LocationServiceRegistration.CreateParser(config.ParserType, parserLogger);
    }

    /// <summary>
    /// Creates a configurable fixed-width parser from JSON mappings.
    /// </summary>
    private ILocationParser? CreateFixedWidthParser(LocationConnectorConfig config)
    {
        // A null result is how the caller learns the fixed-width setup is unusable; no exception
        // is raised.
        if (string.IsNullOrWhiteSpace(config.FixedWidthMappings))
        {
            _logger.Error("fixed_width_mappings is required when parser_type is '{ParserType}'", "fixed-width");
            return null;
        }

        try
        {
            // The configured coordinate order is passed through unchanged to the parser built from
            // the mappings.
            var parser = ConfigurableFixedWidthParser.FromJson(
                config.FixedWidthMappings,
                coordinateOrder: config.CoordinateOrder);

            // The field count counts every '{' in the JSON text, so "[{...},{...}]" logs 2, and
            // nested objects or braces inside string values raise the figure.
            _logger.Information(
                "Created fixed-width parser with {FieldCount} field mappings, coordinate order={CoordinateOrder}",
                config.FixedWidthMappings.Count(c => c == '{'),
                config.CoordinateOrder);

            return parser;
        }
        catch (Exception ex)
        {
            // Any exception from building the parser is logged with the raw mapping text and
            // turned into a null parser.
            _logger.Error(ex, "Failed to parse fixed_width_mappings JSON: {Mappings}", config.FixedWidthMappings);
            return null;
        }
    }

    /// <summary>
    /// Creates the location transports(s) based on the selected transport type.
    /// </summary>
    private IReadOnlyList<ILocationTransport> CreateTransports(LocationConnectorConfig config)
    {
        // Capture is handled before the switch because it is the only mode that can return more
        // than one transport.
        if (config.TransportType == TransportTypeCapture)
        {
            return CreateCaptureTransports(config);
        }

        // The default arm goes through LogAndReturnNull so that it has the same nullable type as
        // the other arms.
        ILocationTransport? transport = config.TransportType switch
        {
            TransportTypeSerial => CreateSerialTransport(config),
            TransportTypeTcp => CreateTcpTransport(config),
            TransportTypeTcpServer => CreateTcpServerTransport(config),
            TransportTypeFile => CreateFileTransport(config),
            _ => LogAndReturnNull($"Unknown transport type: {config.TransportType}")
        };

        // A null transport becomes an empty list, so callers always get a list and never null;
        // otherwise the list holds exactly one transport.
        return transport is null ? Array.Empty<ILocationTransport>() : [transport];
    }

    /// <summary>
    /// Creates a serial port transport from configuration.
    /// </summary>
    private SerialPortTransport? CreateSerialTransport(LocationConnectorConfig config)
    {
        // Only the port name is checked; baud rate, data bits and the other serial settings are
        // passed through as configured.
        if (string.IsNullOrWhiteSpace(config.SerialPort))
        {
            _logger.Error("SerialPort is required for serial transport");
            return null;
        }

        // Reconnection is always turned on with the fixed default delay, whatever the
        // configuration says.
        var options = new SolleVia.Location.Core.Options.SerialPortOptions
        {
            PortName = config.SerialPort,
            BaudRate = config.SerialBaudRate,
            DataBits = config.SerialDataBits,
            StopBits = config.SerialStopBits,
            Parity = config.SerialParity,
            Handshake = config.SerialHandshake,
            DtrEnable = config.SerialDtrEnable,
            RtsEnable = config.SerialRtsEnable,
            FramingStrategy = config.FramingStrategy,
            IdleTimeoutMs = config.IdleTimeoutMs,
            AutoReconnect = true,
            ReconnectDelayMs = DefaultReconnectDelayMs
        };

        _logger.Information(
            "Creating serial transport on {PortName}: {BaudRate} baud, {DataBits} data bits, {StopBits} stop bits, {Parity} parity, {Handshake} flow control, DTR {DtrEnable}, RTS {RtsEnable}, {FramingStrategy} framing",
            options.PortName,
            options.BaudRate,
            options.DataBits,
            options.StopBits,
            options.Parity,
            options.Handshake,
            options.DtrEnable,
            options.RtsEnable,
            options.FramingStrategy);
        var transportLogger = _loggerFactory.CreateLogger<SerialPortTransport>();
        return new SerialPortTransport(options, transportLogger);
    }

    /// <summary>
    /// Creates a TCP client transport from configuration.
    /// </summary>
    private TcpTransport? CreateTcpTransport(LocationConnectorConfig config)
    {
        // Only the host is checked; the port is not validated here.
        if (string.IsNullOrWhiteSpace(config.TcpHost))
        {
            _logger.Error("TcpHost is required for TCP transport");
            return null;
        }

        var options = new SolleVia.Location.Core.Options.TcpOptions
        {
            Host = config.TcpHost,
            Port = config.TcpPort,
            FramingStrategy = config.FramingStrategy,
            IdleTimeoutMs = config.IdleTimeoutMs,
            AutoReconnect = true,
            ReconnectDelayMs = DefaultReconnectDelayMs
        };

        _logger.Information(
            "Creating TCP transport to {Host}:{Port} with {FramingStrategy} framing",
            options.Host,
            options.Port,
            options.FramingStrategy);
        var transportLogger = _loggerFactory.CreateLogger<TcpTransport>();
        return new TcpTransport(options, transportLogger);
    }

    private TcpServerTransport? CreateTcpServerTransport(LocationConnectorConfig config)
    {
        // No setting is checked here; the listen address, port and client limit go straight from
        // the configuration, and the shared idle timeout becomes a per-client timeout.
        var options = new SolleVia.Location.Core.Options.TcpServerOptions
        {
            ListenAddress = config.TcpListenAddress,
            ListenPort = config.TcpListenPort,
            FramingStrategy = config.FramingStrategy,
            ClientIdleTimeoutMs = config.IdleTimeoutMs,
            MaxConcurrentClients = config.TcpMaxClients
        };

        _logger.Information(
            "Creating TCP server transport on {Address}:{Port} (max clients: {MaxClients}) with {FramingStrategy} framing",
            options.ListenAddress,
            options.ListenPort,
            options.MaxConcurrentClients,
            options.FramingStrategy);
        var transportLogger = _loggerFactory.CreateLogger<TcpServerTransport>();
        // Unlike the other transports, this one also gets the logger factory along with its own
        // logger.
        return new TcpServerTransport(options, transportLogger, _loggerFactory);
    }

    /// <summary>
    /// Creates a file watcher transport from configuration.
    /// </summary>
    private FileWatcherTransport? CreateFileTransport(LocationConnectorConfig config)
    {
        // Only the directory is checked before the watcher options are built.
        if (string.IsNullOrWhiteSpace(config.WatchDirectory))
        {
            _logger.Error("WatchDirectory is required for file transport");
            return null;
        }

        // The pattern falls back only when it is null, so an empty string is kept. Existing files
        // are read at start, and with ProcessedAction None the files stay where they are after
        // reading.
        var options = new SolleVia.Location.Core.Options.FileWatcherOptions
        {
            WatchDirectory = config.WatchDirectory,
            FilePattern = config.FilePattern ?? DefaultFilePattern,
            ProcessExistingFiles = true,
            FramingStrategy = config.FramingStrategy,
            ProcessedAction = SolleVia.Location.Core.Options.FileProcessedAction.None,
            FileStabilityDelayMs = DefaultFileStabilityDelayMs
        };

        _logger.Information(
            "Creating file watcher transport on {Directory} with pattern {Pattern} and {FramingStrategy} framing",
            options.WatchDirectory,
            options.FilePattern,
            options.FramingStrategy);
        var transportLogger = _loggerFactory.CreateLogger<FileWatcherTransport>();
        return new FileWatcherTransport(options, transportLogger);
    }

    private IReadOnlyList<ILocationTransport> CreateCaptureTransports(LocationConnectorConfig config)
    {
        // The PCAP file path and replay speed come from the "Location:Capture" configuration
        // section, not from the connector config object.
        var captureConfig = _configuration.GetSection("Location:Capture");
        var pcapFile = captureConfig.GetValue<string>("PcapFile");

        // Empty = a single capture on an auto-selected adapter; otherwise one capture per listed adapter.
        var interfaces = string.IsNullOrWhiteSpace(config.CaptureInterfaces)
            ? new List<string?> { null }
            : config.CaptureInterfaces.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Select(name => (string?)name)
                .ToList();

        // The list can be empty when the setting holds only separators, such as " , ": trimming
        // and dropping empty entries leaves nothing, so one auto-select entry is added.
        if (interfaces.Count == 0)
        {
            interfaces.Add(null);
        }

        // PCAP file mode uses a single reader regardless of the interface list.
        if (!string.IsNullOrWhiteSpace(pcapFile))
        {
            interfaces = [null];
        }

        // Each interface entry gets its own transport. Distinct ignores case, so "eth0,ETH0" gives
        // one transport, and PCAP mode always gives exactly one.
        var transports = new List<ILocationTransport>(interfaces.Count);
        foreach (var iface in interfaces)
        {
            // All options except InterfaceName are the same for every interface, and promiscuous
            // mode is always on.
            var options = new SolleVia.Location.Core.Options.PacketCaptureOptions
            {
                InterfaceName = iface,
                FilterIp = string.IsNullOrWhiteSpace(config.CaptureFilterIp) ? null : config.CaptureFilterIp,
                FilterPort = config.CaptureFilterPort,
                PromiscuousMode = true,
                FramingStrategy = config.UsesVestaFeed ? FramingStrategy.None : config.FramingStrategy,
                PendingGapTimeoutMs = config.UsesVestaFeed ? 5000 : 0,
                IdleTimeoutMs = config.IdleTimeoutMs,
                PcapFile = string.IsNullOrWhiteSpace(pcapFile) ? null : pcapFile,
                ReplaySpeed = captureConfig.GetValue<double?>("ReplaySpeed") ?? 1.0
            };

            // PcapFile is set only when the section gives a non-blank path, and in that case the
            // loop runs once, so this is logged a single time.
            if (options.PcapFile is not null)
            {
                _logger.Information("PCAP file replay configured: {PcapFile} at {ReplaySpeed}x speed",
                    options.PcapFile, options.ReplaySpeed);
            }

            _logger.Information(
                "Creating wire capture transport on {Interface} filtering {FilterIp}:{FilterPort} with {FramingStrategy} framing",
                options.InterfaceName ?? "(auto-select)",
                options.FilterIp ?? "*",
                options.FilterPort,
                options.FramingStrategy);
            // For the Vesta feed, the transport's logger is wrapped in a VestaCaptureLogger;
            // otherwise it gets the plain category logger.
            var transportLogger = config.UsesVestaFeed
                ? new VestaCaptureLogger(_loggerFactory.CreateLogger<PacketCaptureTransport>())
                : _loggerFactory.CreateLogger<PacketCaptureTransport>();
            transports.Add(new PacketCaptureTransport(options, transportLogger));
        }

        // The list is never empty, because the interface list always has at least one entry by
        // this point.
        return transports;
    }

    /// <summary>
    /// Logs an error and returns null (helper for switch expression).
    /// </summary>
    private ILocationTransport? LogAndReturnNull(string message)
    {
        // The message arrives already formatted and is logged at error level; the null return
        // marks the failure for CreateTransports.
        _logger.Error(message);
        return null;
    }
}
