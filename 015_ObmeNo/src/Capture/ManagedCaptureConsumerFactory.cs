/*
 * Starts the consumer loop for one managed capture endpoint. Each call builds a fresh cloud sink,
 * which shares the caller's credential resolver and health evidence with the
 * CaptureEndpointConsumer that drives it.
 */
using ObmeNo.Configuration;
using Grpc.Net.Client;
using Serilog;

namespace ObmeNo.Capture;

public sealed class ManagedCaptureConsumerFactory(
    IHttpClientFactory clients,
    ILogger logger,
    CaptureSetupGuide guide,
    RadioDeliveryActivity? radioDelivery = null) : IManagedCaptureConsumerFactory
{
    private readonly IHttpClientFactory _clients = clients;
    private readonly ILogger _logger = logger;
    private readonly CaptureSetupGuide _guide = guide;
    private readonly RadioDeliveryActivity? _radioDelivery = radioDelivery;

    public Task RunAsync(
        CaptureEndpointOptions endpoint,
        CaptureIngestionOptions options,
        ManagedCaptureDeliveryCredential resolver,
        CaptureHealthEvidence evidence,
        CancellationToken ct)
    {
        // A new sink per run, so no sink state carries over between runs. A NoOpLoggingCaptureSink
        // instance is handed in as an argument.
        var sink = new RadioTransmissionCloudSink(_clients, options, resolver, new NoOpLoggingCaptureSink(), _logger, evidence);
        // The consumer's task is returned without awaiting. The optional radio delivery activity
        // is passed through even when null.
        return new CaptureEndpointConsumer(endpoint, options, sink, _logger, resolver, evidence, _guide, radioDelivery: _radioDelivery).RunAsync(ct);
    }
}
