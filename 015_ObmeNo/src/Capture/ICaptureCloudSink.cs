/*
 * Contract for delivering a recording envelope asynchronously and reporting the delivery result.
 */
using SolleVia.Capture.Delivery.Grpc;

namespace ObmeNo.Capture;

public interface ICaptureCloudSink
{
    Task<CaptureDeliveryResult> DeliverAsync(CaptureRecordingEnvelope recording, CancellationToken cancellationToken);

    /// <summary>
    /// Default answer is true for every metadata value unless an implementation supplies its own.
    /// </summary>
    public bool RequiresRecordingData(RecordingMetadataProto metadata) => true;
}
