using System.Text;
using System.Text.Json;
using SolleVia.DataAgent.ConnectorContracts;
using SolleVia.Location.Core;
using SolleVia.Location.Core.Models;
using SolleVia.Location.Core.Parsers;
using SolleVia.Location.Core.Transport;
using Polly;
using Serilog;
using ObmeNo.Core;
using ObmeNo.Models.Realtime;

namespace ObmeNo.Connectors.Location;

public partial class LocationServiceConnector : IServiceConnector, IVariableOptionsProvider
{
    private void OnDataReceived(object? sender, LocationDataReceivedEventArgs e)
    {
        // Disposing this scope at method exit covers every early return below; a null scope means
        // background work is no longer accepted, so the record is dropped without touching any
        // state.
        using var acceptedWork = TryEnterBackgroundWorkProducer();
        if (acceptedWork is null)
        {
            return;
        }

        // This is stamped before any filtering, so short fragments, Vesta data and records that
        // fail to parse still count as recent activity.
        _lastDataReceivedAt = DateTime.UtcNow;
        try
        {
            // VESTA 9000 (enable_cdr_parsing) is a CDR-only feed: it bypasses the location parser/correlator.
            if (_vestaDecoder is not null)
            {
                ProcessVesta(e);
                return;
            }

            // UTF-8 decoding replaces invalid byte sequences, so rawText can differ from the
            // bytes; the hex log and discovery capture use the original span.
            var rawText = Encoding.UTF8.GetString(e.RawData.Span);

            // Drop short fragments before parsing — they fall below the configured floor and would otherwise
            // surface as a misleading parse failure.
            var normalized = rawText.Trim();
            // A missing configuration still gets the default floor here, even though parsing is
            // skipped further down in that case.
            var minRecordLength = _connectorConfig?.MinRecordLength ?? DefaultMinRecordLength;
            if (normalized.Length < minRecordLength)
            {
                _logger.Verbose("Ignoring short location data ({Length} chars, min {Min}): {RawData}",
                    normalized.Length, minRecordLength, rawText);
                return;
            }

            // PII: raw location data carries subscriber ANI, address, and coordinates. Log at Debug (off by default),
            // never elevated to Information.
            _logger.Debug("Received location data from {Source}: {Length} bytes\n{RawData}",
                e.SourceIdentifier, e.RawData.Length, rawText);
            
            // Hex framing preserves leading/trailing whitespace and embedded delimiters that sometimes carry protocol meaning.
            if (_logger.IsEnabled(Serilog.Events.LogEventLevel.Verbose))
            {
                // The guard avoids building the hex string when Verbose is off. The string is
                // twice the byte count, for example 512 characters for a 256-byte record.
                _logger.Verbose("Raw location hex from {Source}: {RawHex}",
                    e.SourceIdentifier, Convert.ToHexString(e.RawData.Span));
            }

            // Discovery-mode capture MUST run before any parser invocation that could throw on the sample —
            // otherwise the exact bytes that need analysis would be the ones we drop.
            CaptureForIndexDiscovery(e.RawData.Span, e.SourceIdentifier, e.ReceivedAt);
            
            // Parse the location data using the configured parser
            if (_parser is null || _connectorConfig is null)
            {
                _logger.Warning("Parser or configuration not initialized, skipping data");
                return;
            }
            
            // Use the timestamp from the event args (when data was received)
            var parseResult = _parser.Parse(rawText, e.ReceivedAt);
            
            if (!parseResult.Success)
            {
                _logger.Warning("Failed to parse location data: {Error}", parseResult.Error);
                return;
            }
            
            // This is checked separately from Success, so a parser that reports success without a
            // record cannot reach correlation.
            if (parseResult.Record is null)
            {
                _logger.Warning("Parser returned success but no record");
                return;
            }
            
            var record = parseResult.Record;
            // When SIPY correlation is off, the mode is always ANI, whatever mode the
            // configuration names.
            var correlationMode = _connectorConfig.EnableSipyCorrelation
                ? ResolveCorrelationMode(_connectorConfig)
                : CorrelationModeAni;
            // Any mode other than ESRN or station ID, including an unrecognised one, is checked
            // against ANI.
            var hasRequiredIdentifier = correlationMode switch
            {
                CorrelationModeEsrn => !string.IsNullOrWhiteSpace(record.Esrn),
                CorrelationModeStationId => !string.IsNullOrWhiteSpace(record.StationId),
                _ => !string.IsNullOrWhiteSpace(record.Ani)
            };

            if (!hasRequiredIdentifier)
            {
                _logger.Debug("Parsed record missing required identifier for mode={Mode}, skipping. RawData: {RawData}", correlationMode, rawText);
                return;
            }
            
            _logger.Information("Location record parsed: ANI={Ani}, HouseNumber={HouseNumber}, Address={Address}, City={City}, State={State}, PostalCode={PostalCode}, " +
                              "Lat={Lat}, Lon={Lon}, Accuracy={Accuracy}m, Carrier={Carrier}, ClassOfService={ClassOfService}, CallType={CallType}, TelcoCode={TelcoCode}, " +
                              "Sector={Sector}, CommandType={CommandType}, StationId={StationId}, PositionId={PositionId}, PsapId={PsapId}, " +
                              "CarrierPhone={CarrierPhone}, CallbackNumber={CallbackNumber}, Esrk={Esrk}, Esrn={Esrn}, Esn={Esn}, LocationTechnology={LocationTechnology}, " +
                              "SourceTimestamp={SourceTimestamp}, ReceivedAt={ReceivedAt}, ParserType={ParserType}",
                Redact(record.Ani), // PII: ANI (phone number)
                Redact(record.HouseNumber), // PII: Street address
                Redact(record.Address), // PII: Street address
                Redact(record.City), // PII: City
                record.State,
                record.PostalCode,
                RedactCoordinate(record.Coordinates?.Latitude), // PII: Latitude
                RedactCoordinate(record.Coordinates?.Longitude), // PII: Longitude
                record.Coordinates?.AccuracyMeters,
                record.Carrier,
                record.ClassOfService,
                record.CallType,
                record.TelcoCode,
                record.Sector,
                record.CommandType,
                record.StationId,
                record.PositionId,
                record.PsapId,
                Redact(record.CarrierPhone), // PII: Phone number
                Redact(record.CallbackNumber), // PII: Phone number
                record.Esrk,
                record.Esrn,
                record.Esn,
                record.LocationTechnology,
                record.SourceTimestamp,
                record.ReceivedAt,
                record.ParserType);

            foreach (var warning in parseResult.Warnings)
            {
                _logger.Warning("Parser warning: {Warning}, ANI={Ani}, ParserType={ParserType}", warning, Redact(record.Ani), record.ParserType); // PII: ANI (phone number)
            }

            // Only the start of the task is inside this try block; faults raised after
            // CorrelateAndPushAsync first awaits are not caught by the handler below and go to the
            // tracked task instead.
            TrackBackgroundTask(CorrelateAndPushAsync(record, rawText));
        }
        catch (Exception ex)
        {
            // Catching here keeps the exception from propagating out of the event handler into the
            // transport that raised the event.
            _logger.Error(ex, "Error processing received location data");
        }
    }
}
