/*
 * Runs archive delivery for one managed capture endpoint until the reconciler finishes or the
 * token is cancelled. It first resolves the connections origin and opens a gRPC channel. It then
 * assembles an ArchiveDeliveryReconciler from the delivery client, a connections client, a
 * spool-backed journal and byte cache, the binding identity and a health reporter. Finally it
 * hands control to that reconciler.
 */
using ObmeNo.Configuration;
using SolleVia.Capture.Delivery.Grpc;
using Grpc.Net.Client;
using Serilog;

namespace ObmeNo.Capture;

public sealed class ManagedCaptureArchiveFactory(
    IHttpClientFactory clients,
    ILogger logger,
    TimeProvider? clock = null) : IManagedCaptureArchiveFactory
{
    private readonly IHttpClientFactory _clients = clients;
    private readonly ILogger _logger = logger;
    /// <summary>
    /// When no clock is injected, system time is used. The same clock instance is shared by the
    /// connections client, health reporter and reconciler, so their timings stay consistent.
    /// </summary>
    private readonly TimeProvider _clock = clock ?? TimeProvider.System;

    public async Task RunAsync(
        CaptureEndpointOptions endpoint,
        CaptureIngestionOptions options,
        ManagedCaptureDeliveryCredential resolver,
        ManagedCaptureDefinition definition,
        string connectionsOrigin,
        ArchiveWakeSignal wake,
        Action<object> report,
        CancellationToken ct)
    {
        // Because of the short-circuit, the channel is never created when the origin is rejected.
        // Either failure makes RunAsync complete normally without running delivery, so callers
        // cannot tell this from a finished run.
        if (!ArchiveConnectionsClient.TryCreateOrigin(options.ConnectionsBaseUrl, options.AllowInsecureConnectionsLoopback, out var connectionsBase) ||
            !CaptureEndpointConsumer.TryCreateChannel(endpoint, options, _logger, out var channel))
            return;
        // The channel is disposed when RunAsync exits, whether the reconciler returns, throws or
        // is cancelled. The delivery client built on it must not be used past that point.
        using var _ = channel;
        var delivery = ArchiveDeliverySettings.From(options);
        // The delivery credential is resolved per request rather than
        // captured once when the connections client is created.
        var connections = new ArchiveConnectionsClient(
            _clients,
            connectionsBase!,
            () => resolver.Resolve(definition.Id),
            TimeSpan.FromSeconds(delivery.RpcTimeoutSeconds),
            _clock);
        // The journal and byte cache share the spool directory and are both keyed by the endpoint
        // address. The cache's disk use is bounded by delivery.DiskCacheBytes.
        var reconciler = new ArchiveDeliveryReconciler(
            new SolleVia.Capture.Delivery.Grpc.CaptureDelivery.CaptureDeliveryClient(channel!),
            connections,
            new FileArchiveDeliveryJournal(options.SpoolDirectory, endpoint.Endpoint),
            new ArchiveByteCache(options.SpoolDirectory, endpoint.Endpoint, delivery.DiskCacheBytes),
            delivery,
            new ArchiveBinding(definition.Id, definition.TenantId, definition.CaptureInstanceId, connectionsOrigin),
            new ArchiveDeliveryHealth(_clock, report),
            _logger,
            _clock,
            wake);
        await reconciler.RunAsync(ct).ConfigureAwait(false);
    }
}
