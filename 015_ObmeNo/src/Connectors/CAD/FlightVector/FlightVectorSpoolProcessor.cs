using ObmeNo.Models.AppConnect;
using Serilog;

namespace ObmeNo.Connectors.CAD.FlightVector;

/// <summary>
/// Replays durable webhook payloads from the spool root. Uploaded files stay under the
/// "uploaded" subtree only until age-based retention removes them; they are moved out of the
/// root scan first so we never re-upload after a later failure. Failed files are a manual
/// queue and are never auto-deleted.
/// </summary>
public sealed class FlightVectorSpoolProcessor
{
    private readonly FlightVectorSpoolStore _spoolStore;
    private readonly IFlightVectorCadUploader _uploader;
    private readonly Func<ConnectorDto?> _connectorProvider;
    private readonly ILogger _logger;

    public FlightVectorSpoolProcessor(
        FlightVectorSpoolStore spoolStore,
        IFlightVectorCadUploader uploader,
        Func<ConnectorDto?> connectorProvider,
        ILogger logger)
    {
        _spoolStore = spoolStore;
        _uploader = uploader;
        _connectorProvider = connectorProvider;
        _logger = logger;
    }

    /// <summary>
    /// One pass over pending files. Each file ends up uploaded, failed (unparseable) or still
    /// pending. A read error or an upload error never moves a file.
    /// </summary>
    public async Task<FlightVectorSpoolProcessResult> ProcessPendingAsync(CancellationToken cancellationToken = default)
    {
        var connector = _connectorProvider();
        // Without a connector nothing can be uploaded. The files stay pending, and the counts are
        // reported so the caller can still see the backlog.
        if (connector == null)
        {
            _logger.Warning("Cannot process FlightVector spool because connector configuration is missing");
            return new FlightVectorSpoolProcessResult(
                Uploaded: 0,
                SkippedAlreadyUploaded: 0,
                Failed: 0,
                RetainedForRetry: _spoolStore.GetPendingFiles().Count,
                RejectedAwaitingReview: _spoolStore.GetRejectedFiles().Count);
        }

        var uploaded = 0;
        var skipped = 0;
        var failed = 0;
        var retained = 0;

        foreach (var file in _spoolStore.GetPendingFiles())
        {
            // Cancellation is checked between files, so a file that has already been marked is
            // never left half-handled.
            cancellationToken.ThrowIfCancellationRequested();

            string payload;
            try
            {
                payload = await _spoolStore.ReadPayloadAsync(file, cancellationToken);
            }
            catch (Exception ex)
            {
                // A read failure may be a lock or a transient IO problem, so the file stays
                // pending and is retried on the next pass.
                _logger.Error(ex, "Failed to read FlightVector spool file {SpoolFile}", file.Path);
                retained++;
                continue;
            }

            var parseResult = FlightVectorRequestParser.Parse(payload);
            // A payload that cannot be parsed will never succeed on retry, so it goes to the
            // manual failed queue and does not block every pass.
            if (!parseResult.Success || parseResult.Incident == null)
            {
                _logger.Error(
                    "Moving invalid FlightVector spool file {SpoolFile} to failed: {Error}",
                    file.Path,
                    parseResult.Error);
                await _spoolStore.MarkFailedAsync(file);
                failed++;
                continue;
            }

            var uploadResult = await _uploader.UploadAsync(parseResult.Incident, connector, cancellationToken);
            if (uploadResult.Success)
            {
                // The file is moved out of pending before the counts are updated, so a later
                // failure in this pass cannot cause a re-upload. An already-uploaded result is
                // still moved, because the service already holds the incident.
                await _spoolStore.MarkUploadedAsync(file);
                if (uploadResult.AlreadyUploaded)
                {
                    skipped++;
                }
                else
                {
                    uploaded++;
                }

                continue;
            }

            // A transient platform outage must not park the payload under failed/: that folder is a
            // manual quarantine and nothing drains it. Keep the file pending so the next pass
            // (startup or periodic) retries against the still-present connector.
            _logger.Verbose(
                "Retaining FlightVector spool file {SpoolFile} for retry: {Error}",
                file.Path,
                uploadResult.Error);
            retained++;
        }

        return new FlightVectorSpoolProcessResult(
            Uploaded: uploaded,
            SkippedAlreadyUploaded: skipped,
            Failed: failed,
            RetainedForRetry: retained,
            RejectedAwaitingReview: _spoolStore.GetRejectedFiles().Count);
    }
}

public sealed record FlightVectorSpoolProcessResult(
    int Uploaded,
    int SkippedAlreadyUploaded,
    int Failed,
    int RetainedForRetry,
    int RejectedAwaitingReview);
