using Serilog;

namespace ObmeNo.Core.Connections;

/// <summary>
/// Routes a read-only record request to the connector's on-demand record source and returns the
/// normalized record.
/// </summary>
public sealed class LocalRecordDispatcher
{
    private readonly ConnectorManager _connectors;
    private readonly ILogger _logger;

    public LocalRecordDispatcher(ConnectorManager connectors, ILogger logger)
    {
        _connectors = connectors;
        _logger = logger;
    }

    /// <summary>Serves a record read for <paramref name="connectorId"/>.</summary>
    /// <exception cref="OperationCanceledException">
    /// The caller's <paramref name="cancellationToken"/> was cancelled. Cancellation is surfaced,
    /// not mapped to <c>source_error</c> — the caller observes its own request ending.
    /// </exception>
    public async Task<LocalRecordResponse> ReadAsync(
        int connectorId, LocalRecordRequest request, CancellationToken cancellationToken)
    {
        // A null request is a caller bug and throws, whereas a blank kind is a request problem and
        // comes back as kind_required.
        ArgumentNullException.ThrowIfNull(request);

        if (string.IsNullOrWhiteSpace(request.Kind))
        {
            return new LocalRecordResponse(Found: false, Error: "kind_required");
        }

        // Every refusal before the read comes back as a response, so the caller can tell "not
        // supported" apart from "not found".
        var source = _connectors.GetOnDemandSource(connectorId);
        if (source is null)
        {
            _logger.Information(
                "Record read for '{Kind}' refused: connector {ConnectorId} has no on-demand source",
                LogSafe.Value(request.Kind), connectorId);
            return new LocalRecordResponse(Found: false,
                Error: "not_supported_by_vendor");
        }

        // The connector has a source, but this kind is outside it, so the caller gets the same
        // answer as when there is no source at all.
        if (!source.CanServe(request.Kind))
        {
            return new LocalRecordResponse(Found: false,
                Error: "not_supported_by_vendor");
        }

        try
        {
            var payload = await source.ReadRecordAsync(request, cancellationToken);
            _logger.Information(
                "Record read for '{Kind}' on connector {ConnectorId}: {Outcome}",
                LogSafe.Value(request.Kind), connectorId, payload is null ? "not found" : "found");
            // A null payload is a genuine miss and is reported as record_not_found, separate from
            // source_error.
            return payload is null
                ? new LocalRecordResponse(Found: false, Error: "record_not_found")
                : new LocalRecordResponse(Found: true, PayloadJson: payload);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is surfaced, not converted to source_error — the caller observes
            // its own request ending. No catch-log-throw either; the caller logs if useful.
            throw;
        }
        catch (Exception ex) when (ex is InvalidOperationException
                                    or TimeoutException
                                    or HttpRequestException)
        {
            // Only these three exception types are mapped to source_error; any other exception
            // propagates to the caller.
            _logger.Error(ex,
                "Record read for '{Kind}' on connector {ConnectorId} failed",
                LogSafe.Value(request.Kind), connectorId);
            return new LocalRecordResponse(Found: false, Error: "source_error");
        }
    }
}
