using SolleVia.Capture.Delivery.Grpc;

namespace ObmeNo.Capture;

/// <summary>
/// Stand-in cloud sink that logs the fully-assembled <see cref="CaptureRecordingEnvelope"/> it WOULD deliver, then ignores it
/// (so the recording stays <c>Pending</c> locally — nothing is acknowledged). It exercises the whole receive/spool/(decrypt)/assemble
/// pipeline end to end without any cloud destination. Swap in a real sink by registering a different <see cref="ICaptureCloudSink"/>.
/// </summary>
public sealed class NoOpLoggingCaptureSink : ICaptureCloudSink
{
    private readonly ILogger _logger = Serilog.Log.ForContext<NoOpLoggingCaptureSink>();

    /// <summary>
    /// Returning false means the pipeline never needs the payload bytes for this sink, so it can
    /// assemble envelopes without loading recording data.
    /// </summary>
    public bool RequiresRecordingData(RecordingMetadataProto metadata)
    {
        return false;
    }

    public Task<CaptureDeliveryResult> DeliverAsync(CaptureRecordingEnvelope recording, CancellationToken cancellationToken)
    {
        _logger.Information("Capture cloud sink (no-op): would deliver recording {RecordingId} from {CaptureInstanceId} — spooled at {SpoolFilePath} ({Bytes} bytes), undecryptable={Undecryptable}. Cloud delivery not implemented; leaving recording Pending (no ack).",
            recording.RecordingId, recording.CaptureInstanceId, recording.SpoolFilePath, recording.PayloadLength, recording.Undecryptable);
        // Ignored rather than a success result, so nothing is acknowledged and the recording stays
        // Pending to be offered again.
        return Task.FromResult(CaptureDeliveryResult.Ignored("cloud delivery not implemented"));
    }
}
