/*
 * Reads a connector's variables through a ConnectorVariableResolver, checks them against each
 * other, and builds a LocationConnectorConfig only when every check passes.
 * TryBuildConfigurationSnapshot drives the process: it settles which parsers are on, then the
 * transport type, then the fields that transport needs. It hands serial, early-phase and mock
 * settings to helper Try methods, each of which logs its own error and returns false. Any false
 * result ends the build with the output left null, so callers must check the boolean before using
 * the config.
 */
using System.IO.Ports;
using SolleVia.Location.Core;
using SolleVia.Location.Core.Options;
using ObmeNo.Core;
using ObmeNo.Models.AppConnect;
using ObmeNo.Models.Realtime;
using Serilog;

namespace ObmeNo.Connectors.Location;

public partial class LocationServiceConnector : IServiceConnector, IVariableOptionsProvider
{
    /// <summary>
    /// Returns true and sets config when every setting is consistent; otherwise logs one error and
    /// returns false. Checks run in a fixed order, so only the first problem found is reported.
    /// </summary>
    private bool TryBuildConfigurationSnapshot(
        ConnectorDto configuration,
        out LocationConnectorConfig? config)
    {
        // Assigned first so that every early return below leaves config null.
        config = null;

        var resolver = new ConnectorVariableResolver(configuration, _logger);
        var enableLocationParsing = resolver.ResolveBool("enable_location_parsing", true);
        var enableCdrParsing = resolver.ResolveBool("enable_cdr_parsing", false);
        // An invalid CDR setup is fatal when location parsing is off or the capture transport is
        // chosen. Otherwise CDR parsing is switched off and the build goes on with location
        // parsing alone.
        if (!LocationCdrConfiguration.TryValidate(configuration, out var cdrConfigurationError))
        {
            // transport_type is read here, before its main read further down, because the
            // fatal-or-downgrade choice depends on it. A null value makes the comparison false.
            var latentCdrTransport = string.Equals(
                resolver.ResolveString("transport_type", TransportTypeSerial)?.Trim(),
                TransportTypeCapture,
                StringComparison.OrdinalIgnoreCase);
            if (!enableLocationParsing || latentCdrTransport)
            {
                _logger.Error(
                    "Invalid Location CDR configuration: {Reason}",
                    cdrConfigurationError);
                return false;
            }

            _logger.Error(
                "CDR parsing disabled: {Reason}. Continuing the configured Location transport",
                cdrConfigurationError);
            // The later CDR checks all see this downgraded flag, although the message above is
            // still logged at Error level.
            enableCdrParsing = false;
        }

        // Trimmed and lower-cased, with "vesta-9000" used when the value is missing; for example "
        // VESTA-9000 " becomes "vesta-9000".
        var cdrParserType = (resolver.ResolveString("cdr_parser_type", "vesta-9000")
            ?? "vesta-9000").Trim().ToLowerInvariant();
        var isVestaCdrFeed = IsVestaFeed(enableCdrParsing, cdrParserType);

        var cdrSourceTimeZoneId = resolver.ResolveString("cdr_source_timezone", "local") ?? "local";
        cdrSourceTimeZoneId = cdrSourceTimeZoneId.Trim();
        // A missing, blank or "local" value (any case, after trimming) becomes the machine's own
        // time zone id.
        if (string.IsNullOrWhiteSpace(cdrSourceTimeZoneId) ||
            string.Equals(cdrSourceTimeZoneId, "local", StringComparison.OrdinalIgnoreCase))
        {
            cdrSourceTimeZoneId = TimeZoneInfo.Local.Id;
        }

        // The downgrade above only runs when location parsing is on, so this error comes only from
        // a configuration that turns both parsers off.
        if (!enableLocationParsing && !enableCdrParsing)
        {
            _logger.Error("At least one of Location or CDR parsing must be enabled");
            return false;
        }

        var requestedTransportType = resolver.ResolveString("transport_type", TransportTypeSerial) ?? TransportTypeSerial;
        // The transport checks below compare with == against the type constants, so they depend on
        // this trimmed, lower-cased value.
        var transportType = requestedTransportType.Trim().ToLowerInvariant();
        if (!ValidTransportTypes.Contains(transportType))
        {
            _logger.Error(
                "transport_type must be one of [{ValidTypes}], got '{Actual}'",
                string.Join(", ", ValidTransportTypes),
                transportType);
            return false;
        }

        // CDR parsing is accepted only as a Vesta feed; any other parser type is rejected.
        if (enableCdrParsing && !isVestaCdrFeed)
        {
            _logger.Error("Unsupported CDR parser; only vesta-9000 is currently available");
            return false;
        }

        if (isVestaCdrFeed)
        {
            // A Vesta feed is accepted only over the capture transport.
            if (transportType != TransportTypeCapture)
            {
                _logger.Error("The vesta-9000 CDR parser requires Wire Capture");
                return false;
            }

            try
            {
                // The lookup result is discarded; it runs only to confirm the id resolves. The id
                // is checked only for a Vesta feed.
                TimeZoneInfo.FindSystemTimeZoneById(cdrSourceTimeZoneId);
            }
            catch (Exception ex) when (ex is TimeZoneNotFoundException or InvalidTimeZoneException or ArgumentException)
            {
                _logger.Error("CDR source time zone must be local or a valid time zone identifier");
                return false;
            }
        }

        // Settings for every transport are read and carried into the config, but only the selected
        // transport's fields are validated below. tcp_port falls back to the listen-port default.
        var serialPortName = resolver.ResolveString("serial_port", string.Empty);
        var tcpHost = resolver.ResolveString("tcp_host", string.Empty);
        var tcpPort = resolver.ResolveInt("tcp_port", DefaultTcpListenPort);
        var tcpListenAddress = resolver.ResolveString("tcp_listen_address", DefaultTcpListenAddress);
        var tcpListenPort = resolver.ResolveInt("tcp_listen_port", DefaultTcpListenPort);
        var tcpMaxClients = resolver.ResolveInt("tcp_max_clients", DefaultTcpMaxClients);
        var watchDirectory = resolver.ResolveString("watch_directory", string.Empty);

        if (transportType == TransportTypeSerial && string.IsNullOrWhiteSpace(serialPortName))
        {
            _logger.Error("serial_port is required when transport_type is '{TransportType}'", TransportTypeSerial);
            return false;
        }

        if (transportType == TransportTypeTcp && string.IsNullOrWhiteSpace(tcpHost))
        {
            _logger.Error("tcp_host is required when transport_type is '{TransportType}'", TransportTypeTcp);
            return false;
        }

        if (transportType == TransportTypeTcpServer)
        {
            // Accepts ports 1 through 65535; for example, 0 and 70000 are both rejected.
            if (tcpListenPort <= 0 || tcpListenPort > 65535)
            {
                _logger.Error("tcp_listen_port must be in 1..65535 when transport_type is '{TransportType}', got {Port}", TransportTypeTcpServer, tcpListenPort);
                return false;
            }
            if (tcpMaxClients <= 0)
            {
                _logger.Error("tcp_max_clients must be > 0 when transport_type is '{TransportType}', got {Max}", TransportTypeTcpServer, tcpMaxClients);
                return false;
            }
        }

        if (transportType == TransportTypeFile && string.IsNullOrWhiteSpace(watchDirectory))
        {
            _logger.Error("watch_directory is required when transport_type is '{TransportType}'", TransportTypeFile);
            return false;
        }

        var captureNetworkInterface = resolver.ResolveString("network_interface", string.Empty);
        var captureFilterIp = resolver.ResolveString("capture_filter_ip", string.Empty);
        // The default filter port depends on whether the feed is Vesta: 9000 for Vesta, 10001
        // otherwise.
        var captureFilterPort = resolver.ResolveInt("capture_filter_port", isVestaCdrFeed ? 9000 : 10001);
        // For Vesta, capture_filter_ip must parse as a comma-separated server list. The parsed
        // list is discarded here; only success matters.
        if (isVestaCdrFeed
            && (!TryParseVestaServers(captureFilterIp, out _)
                || captureFilterPort <= 0
                || captureFilterPort > 65535))
        {
            _logger.Error("VESTA requires comma-separated server IP addresses and a Filter TCP Port in 1..65535");
            return false;
        }

        // For non-serial transports this returns true with default serial values, which are still
        // stored in the config.
        if (!TryResolveSerialPortSettings(
                resolver,
                transportType,
                serialPortName,
                out var baudRate,
                out var dataBits,
                out var stopBits,
                out var parity,
                out var handshake,
                out var dtrEnable,
                out var rtsEnable))
        {
            return false;
        }

        var filePattern = resolver.ResolveString("file_pattern", DefaultFilePattern) ?? DefaultFilePattern;

        var parserType = resolver.ResolveString("parser_type", "fixed-width");
        var fixedWidthMappings = resolver.ResolveString("fixed_width_mappings", string.Empty) ?? string.Empty;
        // Mappings are required only when location parsing uses the fixed-width parser (matched
        // case-insensitively) and the feed is not Vesta.
        if (enableLocationParsing
            && !isVestaCdrFeed
            && string.Equals(parserType, "fixed-width", StringComparison.OrdinalIgnoreCase)
            && string.IsNullOrWhiteSpace(fixedWidthMappings))
        {
            _logger.Error("fixed_width_mappings is required when parser_type is '{ParserType}'", "fixed-width");
            return false;
        }

        var coordinateOrder = resolver.ResolveString("coordinate_order", "lat-lon")
            ?? "lat-lon";
        // Discovery mode stays off unless location parsing is on and the feed is not Vesta,
        // whatever the setting says.
        var discoveryModeEnabled = enableLocationParsing
            && !isVestaCdrFeed
            && resolver.ResolveBool("enable_discovery_mode", false);

        var framingStrategy = resolver.ResolveString("framing_strategy", FramingStrategy.StxEtx.ToString());
        // The default is the name of the StxEtx member, so an unset value yields that strategy.
        var parsedFramingStrategy = ParseFramingStrategy(framingStrategy ?? string.Empty);
        var idleTimeoutMs = resolver.ResolveInt("idle_timeout_ms", DefaultIdleTimeoutMs);

        // SIPY correlation requires location parsing; with it off, the setting is ignored.
        var enableSipyCorrelation = enableLocationParsing
            && resolver.ResolveBool("enable_sipy_correlation", false);
        var enableAgentFastMatch = resolver.ResolveBool("enable_agent_fast_match", true);
        var correlationWindowMs = resolver.ResolveInt("correlation_window_ms", DefaultCorrelationWindowMs);
        var correlationMode = resolver.ResolveString("correlation_mode", string.Empty) ?? string.Empty;
        var sipyConnectors = resolver.ResolveString("sipy_connectors", string.Empty) ?? string.Empty;
        // The ids are read straight from the configuration rather than through the resolver.
        var sipyConnectorIds = LocationSipySelection.ReadIds(configuration);
        var minRecordLength = resolver.ResolveInt("min_record_length", DefaultMinRecordLength);

        // This disabled placeholder is kept when location parsing is off; otherwise the helper
        // below replaces it.
        var earlyPhaseLocation = new EarlyPhaseLocationConfig(
            false,
            DefaultEarlyPhaseDelaySeconds,
            null,
            null,
            null,
            null,
            null);
        if (enableLocationParsing
            && !TryResolveEarlyPhaseLocationConfig(resolver, out earlyPhaseLocation))
        {
            return false;
        }

        try
        {
            // The selection is validated only when something will use SIPY: CDR parsing, or
            // whatever UsesSipy reports for the transport, correlation and early-phase flags. The
            // parse result is discarded.
            if (sipyConnectorIds != null
                && (enableCdrParsing || UsesSipy(transportType, enableSipyCorrelation, earlyPhaseLocation.Enabled)))
            {
                LocationSipySelection.ParseIds(sipyConnectorIds);
            }
        }
        catch (InvalidOperationException)
        {
            _logger.Error("Invalid SIPY connector ID selection; repair the configured selection");
            return false;
        }

        // Always produces a mock config; for non-mock transports it is a fixed default.
        if (!TryResolveMockLocationConfig(
                resolver,
                transportType,
                out var mockLocationConfig))
        {
            return false;
        }

        // The last fallbacks apply here. A blank listen address takes the default. Blank mappings
        // and SIPY connector names become null. A minRecordLength of 0 or less takes
        // DefaultMinRecordLength.
        config = new LocationConnectorConfig(
            transportType,
            enableLocationParsing,
            enableCdrParsing,
            cdrParserType,
            cdrSourceTimeZoneId,
            serialPortName,
            baudRate,
            dataBits,
            stopBits,
            parity,
            handshake,
            dtrEnable,
            rtsEnable,
            tcpHost,
            tcpPort,
            string.IsNullOrWhiteSpace(tcpListenAddress) ? DefaultTcpListenAddress : tcpListenAddress,
            tcpListenPort,
            tcpMaxClients,
            watchDirectory,
            filePattern ?? DefaultFilePattern,
            captureNetworkInterface,
            captureFilterIp,
            captureFilterPort,
            parserType ?? "fixed-width",
            string.IsNullOrWhiteSpace(fixedWidthMappings) ? null : fixedWidthMappings,
            coordinateOrder ?? "lat-lon",
            discoveryModeEnabled,
            parsedFramingStrategy,
            idleTimeoutMs,
            enableSipyCorrelation,
            correlationMode ?? string.Empty,
            enableAgentFastMatch,
            correlationWindowMs,
            string.IsNullOrWhiteSpace(sipyConnectors) ? null : sipyConnectors,
            sipyConnectorIds,
            minRecordLength > 0 ? minRecordLength : DefaultMinRecordLength,
            earlyPhaseLocation,
            mockLocationConfig);

        return true;
    }

    /// <summary>
    /// The outs are set to defaults first, so every path, including failures and non-serial
    /// transports, returns defined values. SerialPortOptions is built only to run its Validate
    /// check and is not returned.
    /// </summary>
    private bool TryResolveSerialPortSettings(
        ConnectorVariableResolver resolver,
        string transportType,
        string portName,
        out int baudRate,
        out int dataBits,
        out StopBits stopBits,
        out Parity parity,
        out Handshake handshake,
        out bool dtrEnable,
        out bool rtsEnable)
    {
        baudRate = DefaultBaudRate;
        dataBits = DefaultSerialDataBits;
        stopBits = StopBits.One;
        parity = Parity.None;
        handshake = Handshake.None;
        dtrEnable = false;
        rtsEnable = false;

        if (!string.Equals(transportType, TransportTypeSerial, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        baudRate = resolver.ResolveInt("serial_baud_rate", DefaultBaudRate);
        dataBits = resolver.ResolveInt("serial_data_bits", DefaultSerialDataBits);
        dtrEnable = resolver.ResolveBool("serial_dtr_enable", false);
        rtsEnable = resolver.ResolveBool("serial_rts_enable", false);

        var stopBitsValue = resolver.ResolveString("serial_stop_bits", StopBits.One.ToString());
        var parityValue = resolver.ResolveString("serial_parity", Parity.None.ToString());
        var flowControlValue = resolver.ResolveString("serial_flow_control", Handshake.None.ToString());

        // Short-circuit evaluation stops at the first bad enum, so only that setting is logged.
        if (!TryParseSerialEnum("serial_stop_bits", stopBitsValue, out stopBits) ||
            !TryParseSerialEnum("serial_parity", parityValue, out parity) ||
            !TryParseSerialEnum("serial_flow_control", flowControlValue, out handshake))
        {
            return false;
        }

        var serialPortOptions = new SerialPortOptions
        {
            PortName = portName,
            BaudRate = baudRate,
            DataBits = dataBits,
            StopBits = stopBits,
            Parity = parity,
            Handshake = handshake,
            DtrEnable = dtrEnable,
            RtsEnable = rtsEnable
        };

        // An ArgumentException from Validate becomes a logged error and a false result.
        try
        {
            serialPortOptions.Validate();
            return true;
        }
        catch (ArgumentException ex)
        {
            _logger.Error("Invalid serial port configuration: {Error}", ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Enum.TryParse also accepts numeric strings. For example, "two" parses to StopBits.Two, while
    /// "99" parses but fails IsDefined and is rejected.
    /// </summary>
    private bool TryParseSerialEnum<TEnum>(
        string settingName,
        string value,
        out TEnum result)
        where TEnum : struct, Enum
    {
        if (Enum.TryParse<TEnum>(value, ignoreCase: true, out result) && Enum.IsDefined(result))
        {
            return true;
        }

        _logger.Error("Invalid {SettingName} value: {Value}", settingName, value);
        return false;
    }

    /// <summary>
    /// When the feature is off, this returns true with a disabled config. When it is on, it needs a
    /// positive delay and a parseable early_phase_location. Failures still set a disabled config,
    /// because the out parameter must be assigned.
    /// </summary>
    private bool TryResolveEarlyPhaseLocationConfig(
        ConnectorVariableResolver resolver,
        out EarlyPhaseLocationConfig config)
    {
        var enabled = resolver.ResolveBool("enable_early_phase_location", false);
        var delaySeconds = resolver.ResolveInt("early_phase_delay_seconds", DefaultEarlyPhaseDelaySeconds);
        if (!enabled)
        {
            config = CreateDisabledEarlyPhaseLocationConfig(delaySeconds);
            return true;
        }

        if (delaySeconds <= 0)
        {
            _logger.Error(
                "early_phase_delay_seconds must be greater than 0 when Early Phase Location is enabled, got {DelaySeconds}",
                delaySeconds);
            config = CreateDisabledEarlyPhaseLocationConfig(delaySeconds);
            return false;
        }

        var rawLocation = resolver.ResolveString("early_phase_location", string.Empty);
        if (!TryParseEarlyPhaseLocation(
                rawLocation,
                out var latitude,
                out var longitude,
                out var city,
                out var state,
                out var address))
        {
            config = CreateDisabledEarlyPhaseLocationConfig(delaySeconds);
            return false;
        }

        config = new EarlyPhaseLocationConfig(
            true,
            delaySeconds,
            latitude,
            longitude,
            address,
            city,
            state);
        return true;
    }

    /// <summary>
    /// Non-positive delays are replaced. For example, -5 becomes DefaultEarlyPhaseDelaySeconds,
    /// while 30 is kept.
    /// </summary>
    private static EarlyPhaseLocationConfig CreateDisabledEarlyPhaseLocationConfig(int delaySeconds)
    {
        return new EarlyPhaseLocationConfig(
            false,
            delaySeconds > 0 ? delaySeconds : DefaultEarlyPhaseDelaySeconds,
            null,
            null,
            null,
            null,
            null);
    }

    /// <summary>
    /// Non-mock transports get fixed default walk values and true. For the mock transport, the
    /// interval must be positive and mock_walk_config must parse; a failure returns false with a
    /// null config.
    /// </summary>
    private bool TryResolveMockLocationConfig(
        ConnectorVariableResolver resolver,
        string transportType,
        out MockLocationConfig? config)
    {
        var isMockTransport = string.Equals(transportType, TransportTypeMock, StringComparison.OrdinalIgnoreCase);
        if (!isMockTransport)
        {
            config = new MockLocationConfig(
                20,
                37.1826,
                -104.5011,
                55d,
                220d,
                null,
                null,
                null);
            return true;
        }

        // Only the mock transport reaches this point, so its own interval and walk settings are
        // read and checked here.
        var mockIntervalSeconds = resolver.ResolveInt(
            "mock_interval_seconds",
            20);
        if (isMockTransport && mockIntervalSeconds <= 0)
        {
            _logger.Error(
                "mock_interval_seconds must be > 0, got {Value}",
                mockIntervalSeconds);
            config = null;
            return false;
        }

        var rawWalkConfig = resolver.ResolveString("mock_walk_config", string.Empty);
        // The parsed walk values feed the config directly; a parse failure leaves config null.
        if (!TryParseMockWalkConfig(
                rawWalkConfig,
                isMockTransport,
                out var latitude,
                out var longitude,
                out var maxStepMeters,
                out var maxDriftMeters,
                out var city,
                out var state,
                out var address))
        {
            config = null;
            return false;
        }

        config = new MockLocationConfig(
            mockIntervalSeconds,
            latitude,
            longitude,
            maxStepMeters,
            maxDriftMeters,
            city,
            state,
            address);
        return true;
    }

}
