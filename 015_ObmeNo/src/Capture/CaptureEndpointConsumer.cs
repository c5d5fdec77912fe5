/*
 * Consumes one capture service endpoint over gRPC. RunAsync builds a channel that passes the
 * transport checks, then runs a durable loop, an optional best-effort live-frame loop and an
 * optional diagnostics loop side by side until cancellation. The durable loop streams
 * pending-recording metadata into a bounded queue that a fixed pool of workers drains through
 * FetchAndDeliverAsync, while schedulers re-admit due retries and report stored terminal
 * live-delivery outcomes back to the server. Per-recording live-delivery state (generation,
 * deadline, retry time, attempt counts, terminal disposition) lives in a file-backed store, and
 * the in-memory _processed and admitted maps keep a recording from being worked twice. The
 * resolution schedulers do nothing until EnsureCaptureInfoAsync has completed its handshake.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Threading.Channels;
using Google.Protobuf;
using Grpc.Core;
using Grpc.Net.Client;
using SolleVia.Capture.Delivery.Grpc;
using ObmeNo.Configuration;

namespace ObmeNo.Capture
{
    /// <summary>
    /// Consumes one Capture endpoint: discovers pending recordings, fetches and delivers them,
    /// and resolves their live-delivery outcome. Reconnects with capped exponential backoff and
    /// keeps an idempotency set across reconnects. One endpoint's failure never affects another.
    /// </summary>
    public sealed partial class CaptureEndpointConsumer
    {
        /// <summary>
        /// Sent as the consumer id in discovery, readiness reports and resolution requests, so the
        /// server can tie all three to one consumer.
        /// </summary>
        private const string LiveDeliveryConsumerId = "live-radio-assist";
        /// <summary>
        /// Caps how many due items one scheduler tick pulls from the state store; the retry
        /// scheduler also clamps it to PendingQueueCapacity.
        /// </summary>
        private const int MaxTerminalResolutionsPerIteration = 64;
        /// <summary>
        /// Width of the semaphore in ResolveDueLiveTerminalIntentsAsync: at most four resolve calls
        /// run at once in a tick.
        /// </summary>
        private const int MaxConcurrentTerminalResolutions = 4;

        /// <summary>
        /// Endpoint and ingestion settings, assigned by the constructor and read by every loop
        /// below.
        /// </summary>
        private CaptureEndpointOptions _endpoint;
        private CaptureIngestionOptions _options;
        private ICaptureCloudSink _sink;
        /// <summary>
        /// Optional; when null, PrepareLiveDeliveryAsync skips the missing-credential check
        /// entirely.
        /// </summary>
        private ManagedCaptureDeliveryCredential? _credential;
        /// <summary>
        /// Optional; when null, RunAsync starts no diagnostics loop and discovery takes no
        /// readiness snapshot.
        /// </summary>
        private CaptureHealthEvidence? _health;
        private CaptureSetupGuide? _guide;
        /// <summary>
        /// Optional; when present, RunAsync holds its TrackEndpoint handle for the lifetime of the
        /// run.
        /// </summary>
        private RadioDeliveryActivity? _radioDelivery;
        /// <summary>
        /// Drives timers, delays and timestamps so that tests can control time; defaults to the
        /// system clock.
        /// </summary>
        private readonly TimeProvider _timeProvider;

        /// <summary>
        /// Tracks chunk order in one recording stream: data is accepted until a trailer arrives,
        /// and exactly one trailer is accepted, only when its undecryptable flag equals the
        /// header's. Example: with header false, the sequence data, data, trailer(false) gives true
        /// three times; any data or second trailer after that gives false; a trailer(true) gives
        /// false and leaves the trailer slot open.
        /// </summary>
        internal sealed class CaptureStreamState
        {
            public CaptureStreamState(bool headerUndecryptable) => _headerUndecryptable = headerUndecryptable;
            /// <summary>
            /// The when clause is evaluated left to right, so MarkTrailer, which always returns
            /// true, runs only after both checks pass; a mismatched trailer is refused without
            /// consuming the slot.
            /// </summary>
            internal bool Accept(RecordingChunk.KindOneofCase kind, bool trailerUndecryptable) => kind switch
            {
                RecordingChunk.KindOneofCase.Data => !_hasTrailer,
                // Validate redaction equality before consuming the trailer slot.
                RecordingChunk.KindOneofCase.Trailer when !_hasTrailer
                    && trailerUndecryptable == _headerUndecryptable
                    && MarkTrailer() => true,
                _ => false,
            };

            private bool MarkTrailer()
            {
                _hasTrailer = true;
                return true;
            }

            /// <summary>
            /// The header flag is fixed at construction; _hasTrailer flips to true once and is
            /// never reset.
            /// </summary>
            private bool _headerUndecryptable, _hasTrailer;
        }

        /// <summary>
        /// Identity string used in log messages in place of the raw configured address.
        /// </summary>
        private readonly string _endpointIdentity;

        private readonly Serilog.ILogger _logger;
        // Live-tail counters.
        private long _liveFramesReceived;
        /// <summary>
        /// Both counters are incremented with Interlocked by the gRPC reader and read with
        /// Interlocked by the frame consumer; dropped counts frames refused because the live
        /// channel was full.
        /// </summary>
        private long _liveFramesDropped;
        /// <summary>
        /// RunContinuationsAsynchronously keeps code awaiting Started from running inline on the
        /// thread that sets the result. Every path uses TrySetResult, so whichever outcome comes
        /// first wins and later calls are ignored.
        /// </summary>
        private readonly TaskCompletionSource<bool> _started =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// Keys are recordingId:generation (see WorkKey), mapped to the time the work was resolved;
        /// the retry scheduler prunes entries older than the live deadline plus two reconciliation
        /// windows.
        /// </summary>
        private readonly ConcurrentDictionary<string, DateTimeOffset> _processed = new();
        /// <summary>
        /// Recording ids whose retry scheduling could not be persisted; PrepareLiveDeliveryAsync
        /// replays them before anything else. Only the keys matter, since every value added is 0.
        /// </summary>
        private readonly ConcurrentDictionary<string, byte> _retryPersistencePending = new();
        /// <summary>
        /// File-backed per-recording live-delivery state, placed under the spool directory and
        /// keyed by endpoint identity; the internal constructor swaps in a supplied store.
        /// </summary>
        private readonly FileLiveDeliveryStateStore _liveDeliveryState;
        /// <summary>
        /// Stays "unknown" until EnsureCaptureInfoAsync succeeds.
        /// </summary>
        private string _captureInstanceId = "unknown";
        /// <summary>
        /// Set after the first successful handshake; after that, later discovery reconnects skip
        /// the handshake, and the resolution schedulers start working.
        /// </summary>
        private bool _captureInfoObtained;
        /// <summary>
        /// A random id for this consumer instance, sent with discovery and readiness reports, so a
        /// restarted process presents a new session.
        /// </summary>
        private readonly string _sessionId = Guid.NewGuid().ToString("N");

        /// <summary>
        /// Scopes the logger with the endpoint identity so that every message from this consumer
        /// carries it.
        /// </summary>
        public CaptureEndpointConsumer(
            CaptureEndpointOptions endpoint,
            CaptureIngestionOptions options,
            ICaptureCloudSink sink,
            Serilog.ILogger logger,
            ManagedCaptureDeliveryCredential? credential = null,
            CaptureHealthEvidence? health = null,
            CaptureSetupGuide? guide = null,
            TimeProvider? timeProvider = null,
            RadioDeliveryActivity? radioDelivery = null)
        {
            _endpoint = endpoint;
            _options = options;
            _sink = sink;
            _credential = credential;
            _health = health;
            _guide = guide;
            _radioDelivery = radioDelivery;
            _timeProvider = timeProvider ?? TimeProvider.System;
            _endpointIdentity = CaptureEndpointIdentity.GetIdentity(_endpoint.Endpoint);
            _logger = logger.ForContext<CaptureEndpointConsumer>()
                .ForContext("capture_endpoint", CaptureEndpointIdentity.GetIdentity(_endpoint.Endpoint));
            // Passes the caller's timeProvider argument, which may be null, rather than the
            // defaulted _timeProvider field.
            _liveDeliveryState = new FileLiveDeliveryStateStore(
                _options.SpoolDirectory,
                CaptureEndpointIdentity.GetIdentity(_endpoint.Endpoint),
                timeProvider: timeProvider);
        }

        /// <summary>
        /// Idempotency key: the same recording redriven under a new generation, for example "r1:0"
        /// versus "r1:1", counts as new work.
        /// </summary>
        private static string WorkKey(RecordingMetadataProto meta) => $"{meta.RecordingId}:{meta.RedriveGeneration}";

        /// <summary>Resolves once the subscription handshake has succeeded or after a terminal failure.</summary>
        public Task<bool> Started => _started.Task;

        /// <summary>
        /// Chains to the public constructor with no health or guide, then replaces the state store
        /// that constructor created with the one supplied.
        /// </summary>
        internal CaptureEndpointConsumer(
            CaptureEndpointOptions endpoint,
            CaptureIngestionOptions options,
            ICaptureCloudSink sink,
            Serilog.ILogger logger,
            ManagedCaptureDeliveryCredential? credential,
            FileLiveDeliveryStateStore liveDeliveryState,
            TimeProvider? timeProvider = null,
            RadioDeliveryActivity? radioDelivery = null)
            : this(endpoint, options, sink, logger, credential, null, null, timeProvider, radioDelivery) =>
            _liveDeliveryState = liveDeliveryState;

        /// <summary>Runs until the token is cancelled. Handles reconnection with capped exponential backoff.</summary>
        public async Task RunAsync(CancellationToken stoppingToken)
        {
            try
            {
                // Channel creation failures (bad address, missing TLS or client certificate) end
                // this consumer at once with Started resolved to false; no retry follows.
                if (!TryCreateChannel(out var channel)) {
                    _health?.LinkUnavailable();
                    _started.TrySetResult(false); return;
                }
                // Started becomes true as soon as a channel object exists, before any RPC has
                // succeeded.
                _started.TrySetResult(true);
                // The using declarations are disposed in reverse order on exit: the channel first,
                // then the tracking handle.
                using var activeLifetime = _radioDelivery?.TrackEndpoint();
                using var _ = channel;
                var client = new CaptureDelivery.CaptureDeliveryClient(channel);
                // The durable loop runs independently of the live and diagnostics loops.
                var durableLoop = RunDurableLoopAsync(client, stoppingToken);
                // The live and diagnostics loops stop on either shutdown or the ingestion-wide
                // admission token; the durable loop links the same pair itself.
                using var admission = CancellationTokenSource.CreateLinkedTokenSource(
                    stoppingToken, _options.AdmissionCancellation);
                var live = _options.EnableLiveLoop ? RunLiveLoopAsync(client, admission.Token) : Task.CompletedTask;
                var diagnostics = _health is null ? Task.CompletedTask : RunDiagnosticsLoopAsync(client, admission.Token);
                // WhenAll waits for all three loops, so an exception from one is observed only
                // after the other two have also finished.
                await Task.WhenAll(durableLoop, live, diagnostics).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { _started.TrySetResult(false); }
            catch (Exception ex)
            {
                // Any other exception ends this endpoint only: health reports link-unavailable and
                // the error is logged but not rethrown, so other endpoints keep running.
                _health?.LinkUnavailable();
                _started.TrySetResult(false);
                _logger.Error(ex, "Capture endpoint consumer terminated unexpectedly for {Endpoint}", _endpointIdentity);
            }
        }

        /// <summary>
        /// Polls capture info and then source diagnostics on a fixed interval; the do-while runs
        /// the first poll immediately, before any tick.
        /// </summary>
        internal async Task RunDiagnosticsLoopAsync(CaptureDelivery.CaptureDeliveryClient client, CancellationToken ct)
        {
            // The PeriodicTimer runs on the injected TimeProvider, so tests can advance
            // diagnostics polling.
            using var timer = new PeriodicTimer(TimeSpan.FromSeconds(_options.DiagnosticsIntervalSeconds), _timeProvider);
            do {
                // A fresh linked source for each poll, so both RPCs of one poll share a single
                // timeout budget, which the gRPC deadlines mirror.
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                timeout.CancelAfter(TimeSpan.FromSeconds(_options.DiagnosticsTimeoutSeconds));
                try {
                    var info = await client.GetCaptureInfoAsync(
                        new GetCaptureInfoRequest(), deadline: DateTime.UtcNow.AddSeconds(_options.DiagnosticsTimeoutSeconds),
                        cancellationToken: timeout.Token)
                        .ConfigureAwait(false);
                    // Fail closed on an instance mismatch before recording observation state.
                    ResolveCaptureInstanceId(info.CaptureInstanceId, _endpoint.ExpectedCaptureInstanceId);
                    // _health is non-null here because RunAsync starts this loop only when health
                    // evidence exists.
                    _health!.ObserveCaptureInfo(info);
                    _health.LinkConnected();
                    try {
                        var sources = await client.GetSourceDiagnosticsAsync(
                            new GetSourceDiagnosticsRequest(), deadline: DateTime.UtcNow.AddSeconds(_options.DiagnosticsTimeoutSeconds),
                            cancellationToken: timeout.Token)
                            .ConfigureAwait(false);
                        _health.ApplyDiagnostics(sources);
                    } catch (RpcException ex) when (ex.StatusCode == StatusCode.Unimplemented) {
                        // Unimplemented marks a capture too old to report source diagnostics, as
                        // distinct from a transient failure.
                        _health.SourcesUnavailable("old_capture");
                    } catch (Exception) when (!ct.IsCancellationRequested) {
                        // The link stays reported as connected; only the source data is marked
                        // unavailable.
                        _health.SourcesUnavailable("source_unavailable");
                    }
                } catch (OperationCanceledException) when (ct.IsCancellationRequested) { return; }
                catch (Exception) { _health!.LinkUnavailable(); }
            } while (await SafeWaitForTickAsync(timer, ct).ConfigureAwait(false));
        }

        /// <summary>
        /// Instance form of the static overload, using this consumer's endpoint, options and
        /// logger.
        /// </summary>
        internal bool TryCreateChannel(out GrpcChannel? channel) => TryCreateChannel(_endpoint, _options, _logger, out channel);

        internal static bool TryCreateChannel(CaptureEndpointOptions endpoint, CaptureIngestionOptions options,
            Serilog.ILogger log, out GrpcChannel? channel)
        {
            var endpointName = CaptureEndpointIdentity.GetIdentity(endpoint.Endpoint);
            channel = null;
            // Only the endpoint identity is logged; the failure detail from TryCreate is not
            // included.
            if (!CaptureEndpointIdentity.TryCreate(endpoint.Endpoint, out var uri, out var failure))
            {
                log.Error("Capture endpoint {Endpoint}: address must be an absolute HTTP or HTTPS URI without credentials, query, or fragment; refusing to connect", endpointName);
                return false;
            }
            var address = uri.ToString();
            // loopback is true only when the flag is set and the URI host is loopback, so the flag
            // alone relaxes nothing for remote hosts.
            bool tlsEndpoint = uri.Scheme == Uri.UriSchemeHttps;
            bool loopback = endpoint.AllowInsecureLoopback && uri.IsLoopback;
            if (!tlsEndpoint && !loopback)
            {
                log.Error("Capture endpoint {Endpoint}: address is not https and AllowInsecureLoopback (with a loopback host) is not set; refusing to connect without transport security", endpointName);
                return false;
            }

            System.Security.Cryptography.X509Certificates.X509Certificate2? clientCert = null;
            if (tlsEndpoint)
            {
                // A false result means a load failure and is refused outright; a true result with
                // a null certificate falls to the next check.
                if (!CaptureClientCertificateLoader.TryLoad(endpoint, log, out clientCert))
                {
                    // Load failed while one is configured -- never silently proceed cert-less.
                    log.Error("Capture endpoint {Endpoint}: a client certificate is configured but failed to load; refusing to connect. Fix ClientCertThumbprint/ClientCertPfxPath (see prior warning for the specific failure), or clear them to run without a client certificate on loopback via AllowInsecureLoopback.", endpointName);
                    return false;
                }
                if (clientCert is null && !loopback)
                {
                    log.Error("Capture endpoint {Endpoint}: no client certificate configured and AllowInsecureLoopback (with a loopback host) is not set; refusing to connect without mTLS", endpointName);
                    return false;
                }
                if (endpoint.SkipTlsValidation && !loopback)
                {
                    log.Error("Capture endpoint {Endpoint}: SkipTlsValidation is set but AllowInsecureLoopback (with a loopback host) is not set; refusing to disable certificate validation", endpointName);
                    return false;
                }
            }

            // MaxReceiveMessageSize is deliberately left at the gRPC default.
            var handler = new SocketsHttpHandler
            {
                EnableMultipleHttp2Connections = true,
                AllowAutoRedirect = false,
                PooledConnectionIdleTimeout = Timeout.InfiniteTimeSpan,
                KeepAlivePingDelay = TimeSpan.FromSeconds(options.KeepAliveIntervalSeconds),
                KeepAlivePingTimeout = TimeSpan.FromSeconds(options.KeepAliveTimeoutSeconds),
            };
            if (tlsEndpoint)
            {
                if (clientCert is not null)
                {
                    // The loaded certificate is offered for mutual TLS on every connection this
                    // handler opens.
                    handler.SslOptions.ClientCertificates = [clientCert];
                    log.Information("Capture endpoint {Endpoint}: using client certificate {Thumbprint}", endpointName,
                        clientCert.Thumbprint);
                }
                else
                {
                    log.Warning("Capture endpoint {Endpoint}: no client certificate; proceeding without mTLS (AllowInsecureLoopback, loopback host)", endpointName);
                }

                // When pairings are configured, default server validation is replaced by a pin
                // check against the approved peers.
                var approved = endpoint.ApprovedPairing;
                if (approved is not null)
                {
                    // Approved pairings pin the server leaf; they cannot be combined with
                    // disabled validation or insecure loopback.
                    if (endpoint.SkipTlsValidation || endpoint.AllowInsecureLoopback
                        || approved.Length == 0)
                    {
                        // The handler is disposed here because it will never be handed to a
                        // channel.
                        handler.Dispose();
                        return false;
                    }
                    // The server is accepted only if its leaf certificate validates against at
                    // least one approved pairing at the current time and for the host of the
                    // configured address; an empty list was already refused above.
                    handler.SslOptions.RemoteCertificateValidationCallback =
                        (_, certificate, _, _) => certificate is X509Certificate2 leaf
                            && approved.Any(peer => SolleVia.Capture.Pairing.PairingProtocol.ValidateLeaf(
                                leaf, peer, DateTimeOffset.UtcNow,
                                new Uri(endpoint.Endpoint).DnsSafeHost));
                }

                // A configured pairing has already refused SkipTlsValidation above, so this
                // accept-all callback never overwrites a pin.
                if (endpoint.SkipTlsValidation)
                {
                    log.Warning("Capture endpoint {Endpoint}: TLS server-certificate validation DISABLED (AllowInsecureLoopback, loopback host)", endpointName);
                    handler.SslOptions.RemoteCertificateValidationCallback = (_, _, _, _) => true;
                }
            }
            else
            {
                log.Warning("Capture endpoint {Endpoint}: connecting without TLS (AllowInsecureLoopback, loopback host)", endpointName);
            }

            try
            {
                // ForAddress may throw for an unusable address; the error is logged and the method
                // reports failure instead of throwing.
                channel = GrpcChannel.ForAddress(address, new GrpcChannelOptions { HttpHandler = handler });
                return true;
            }
            catch (Exception ex)
            {
                log.Error(ex, "Capture endpoint {Endpoint}: failed to create gRPC channel; refusing to connect", endpointName);
                channel = null;
                return false;
            }
        }

        /// <summary>
        /// True only for an absolute URI whose host is loopback; relative or malformed strings give
        /// false.
        /// </summary>
        internal static bool IsLoopbackAddress(string address)
            => Uri.TryCreate(address, UriKind.Absolute, out var uri) && uri.IsLoopback;

        /// <summary>
        /// Runs five loops (discovery, retry scheduler, terminal scheduler, readiness reporting and
        /// state cleanup) over a shared bounded queue and admitted map, with MaxConcurrentFetches
        /// workers draining the queue. When the loops end, admission is cancelled, the queue is
        /// completed and the workers are awaited, so no worker outlives this method.
        /// </summary>
        internal async Task RunDurableLoopAsync(CaptureDelivery.CaptureDeliveryClient client, CancellationToken ct)
        {
            // token stops discovery, scheduling and queue reads, while only ct reaches
            // FetchAndDeliverAsync, so an admission cancel stops new work without cancelling a
            // delivery already running.
            using var admission = CancellationTokenSource.CreateLinkedTokenSource(ct, _options.AdmissionCancellation);
            var token = admission.Token;
            // Several writers (discovery and the retry scheduler) and several workers share the
            // queue. Wait mode matters only for WriteAsync; TryAdmit uses TryWrite, which fails at
            // once when the queue is full.
            var queue = Channel.CreateBounded<RecordingMetadataProto>(new BoundedChannelOptions(
                _options.PendingQueueCapacity) { SingleWriter = false, SingleReader = false,
                FullMode = BoundedChannelFullMode.Wait });

            // Process-local single-flight: a recording stays admitted until its worker releases it.
            var admitted = new ConcurrentDictionary<string, DateTimeOffset>(StringComparer.Ordinal);
            // Admits only when not cancelled, the sink needs the recording's data, its work key is
            // not processed and its id is not already admitted. If the queue is full, the
            // reservation is undone and saturation is counted, so a later discovery or retry pass
            // can try again. Admission is keyed by id alone, so a new generation of the same id is
            // refused while an older one is still admitted.
            bool TryAdmit(RecordingMetadataProto meta)
            {
                if (token.IsCancellationRequested || !_sink.RequiresRecordingData(meta)
                    || _processed.ContainsKey(WorkKey(meta))
                    || !admitted.TryAdd(meta.RecordingId, _timeProvider.GetUtcNow())) return false;
                if (queue.Writer.TryWrite(meta)) return true;
                admitted.TryRemove(meta.RecordingId, out _);
                CaptureIngestionMetrics.QueueSaturated();
                return false;
            }
            // Each worker re-checks _processed after dequeue, because a terminal resolution may
            // have marked the work done while it sat in the queue.
            async Task Worker()
            {
                try
                {
                    await foreach (var meta in queue.Reader.ReadAllAsync(token).ConfigureAwait(false))
                    {
                        if (token.IsCancellationRequested) break;
                        try
                        {
                            if (_processed.ContainsKey(WorkKey(meta))) continue;
                            // The queue-wait metric is the time from TryAdmit's reservation to
                            // dequeue.
                            if (admitted.TryGetValue(meta.RecordingId, out var admittedAt))
                                CaptureIngestionMetrics.QueueWait((_timeProvider.GetUtcNow() - admittedAt).TotalSeconds);
                            // Deliveries get ct rather than token, so an admission cancel lets the
                            // current delivery finish.
                            await FetchAndDeliverAsync(client, meta, ct).ConfigureAwait(false);
                        }
                        catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
                        catch (Exception ex)
                        {
                            // The worker keeps running after a failure, and the finally below
                            // releases the admission so the recording can be admitted again.
                            _logger.Warning(ex, "Capture delivery worker failed; durable work remains eligible");
                        }
                        finally { admitted.TryRemove(meta.RecordingId, out _); }
                    }
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested) { }
            }
            // Workers start before the loops, so queued work drains as soon as discovery admits
            // it.
            var durableWorkers = Enumerable.Range(0, _options.MaxConcurrentFetches)
                .Select(_ => Worker()).ToArray();

            try
            {
                await Task.WhenAll(DiscoveryLoopAsync(), ResolutionSchedulerAsync(false), ResolutionSchedulerAsync(true),
                    ReadinessReportLoopAsync(), RecoveryCleanupAsync()).ConfigureAwait(false);
            }
            finally
            {
                // Cancelling admission stops the workers' reads, and completing the writer also
                // ends ReadAllAsync for any worker not yet stopped.
                admission.Cancel();
                queue.Writer.TryComplete();
                await Task.WhenAll(durableWorkers).ConfigureAwait(false);
            }

            // Repeatedly opens a server stream of pending recordings, each attempt bounded by
            // PendingReconciliationSeconds. Reaching that deadline is the normal end of a
            // generation and opens a new stream at once; an early close or any error backs off.
            // Example with base 2 and max 30: successive failures wait 2, 4, 8, 16, 30 and 30
            // seconds, and any received item resets the wait to 2.
            async Task DiscoveryLoopAsync()
            {
                var backoff = _options.BackoffBaseSeconds;
                while (!token.IsCancellationRequested)
                {
                    try
                    {
                        // Runs the handshake until it first succeeds; an instance-id mismatch
                        // throws here and takes the backoff path on every attempt.
                        await EnsureCaptureInfoAsync(client, token).ConfigureAwait(false);
                        // Built on the injected TimeProvider, so tests control when a discovery
                        // generation ends.
                        using var pendingDeadline = new CancellationTokenSource(TimeSpan.FromSeconds(_options.PendingReconciliationSeconds), _timeProvider);
                        // The deadline bounds the complete paging generation.
                        using var pendingAttempt = CancellationTokenSource.CreateLinkedTokenSource(
                            token, pendingDeadline.Token);
                        // The call is disposed at the end of each generation, which also cancels
                        // the server stream.
                        using var call = client.ListPendingRecordings(new ListPendingRecordingsRequest
                        {
                            ConsumerId = LiveDeliveryConsumerId, SessionId = _sessionId
                        }, cancellationToken: pendingAttempt.Token);
                        CaptureIngestionMetrics.DiscoveryOpened();
                        using var discoveryCancellation = CancellationTokenSource
                            .CreateLinkedTokenSource(pendingAttempt.Token);
                        // A readiness snapshot exists only when health evidence is present; it
                        // observes each id seen in this generation.
                        var snapshot = _health is null ? null : new CapturePendingSnapshot(_health, _timeProvider);
                        // The readiness snapshot runs alongside the stream so it cannot delay the first batch.
                        var readiness = snapshot?.RunAsync(discoveryCancellation.Token) ?? Task.CompletedTask;
                        Exception? failure = null;
                        try {
                            while (await call.ResponseStream.MoveNext(pendingAttempt.Token).ConfigureAwait(false))
                            {
                                snapshot?.Observe(call.ResponseStream.Current.RecordingId);
                                // A clone goes into the queue, so the queued item is a separate
                                // object from the stream's Current message.
                                TryAdmit(call.ResponseStream.Current.Clone());
                                // A radio recording triggers the archive hook, if one is
                                // configured, even when TryAdmit refused it.
                                if (IsRadio(call.ResponseStream.Current))
                                    _options.ArchiveWakeup?.Invoke();
                                // Any received item resets the backoff ladder.
                                backoff = _options.BackoffBaseSeconds;
                            }
                            // A stream that ends before the attempt deadline is an abnormal closure.
                            if (!pendingAttempt.IsCancellationRequested)
                                throw new IOException("Capture discovery stream closed unexpectedly.");
                        } catch (OperationCanceledException) when (pendingDeadline.IsCancellationRequested
                            && !token.IsCancellationRequested) { }
                        catch (RpcException ex) when (ex.StatusCode == StatusCode.Cancelled
                            && pendingDeadline.IsCancellationRequested && !token.IsCancellationRequested) { }
                        catch (Exception ex) { failure = ex; }
                        // The snapshot is stopped and awaited before any rethrow, so its task is
                        // always observed, even when the stream failed.
                        discoveryCancellation.Cancel();
                        // The readiness task must not outlive this discovery generation.
                        await readiness.ConfigureAwait(false);
                        // Rethrown outside the inner try so that the outer handlers apply the
                        // backoff path, with the snapshot already finished.
                        if (failure is not null) throw failure;
                        backoff = _options.BackoffBaseSeconds;
                    }
                    catch (OperationCanceledException) when (token.IsCancellationRequested) { break; }
                    catch (RpcException ex) when (token.IsCancellationRequested && ex.StatusCode == StatusCode.Cancelled)
                    { break; }
                    catch (Exception ex)
                    {
                        // Clears the pending snapshot in health, so stale readiness is not
                        // reported while disconnected.
                        _health?.PendingSnapshot(null);
                        _logger.Warning(ex, "Capture discovery disconnected; retrying in {Backoff}s", backoff);
                        // The delay uses the injected TimeProvider, and cancellation during the
                        // wait ends the loop.
                        try { await Task.Delay(TimeSpan.FromSeconds(backoff), _timeProvider, token).ConfigureAwait(false); }
                        catch (OperationCanceledException) when (token.IsCancellationRequested) { break; }
                        backoff = NextBackoffSeconds(backoff, _options.BackoffMaxSeconds);
                    }
                }
            }

            // Two instances run. With terminal false, it re-admits recordings whose retry time is
            // due, prunes old _processed entries and reports queue metrics. With terminal true, it
            // resolves stored terminal outcomes with the server, reserving each id in admitted so
            // that no worker handles it meanwhile.
            async Task ResolutionSchedulerAsync(bool terminal)
            {
                using var timer = new PeriodicTimer(TimeSpan.FromSeconds(_options.PollIntervalSeconds), _timeProvider);
                try
                {
                    do
                    {
                        try
                        {
                            // continue inside a do-while jumps to the loop condition, so nothing
                            // happens until the next tick while the handshake is still
                            // outstanding.
                            if (!_captureInfoObtained) continue;
                            if (terminal)
                                await ResolveDueLiveTerminalIntentsAsync(client, token,
                                    id => admitted.TryAdd(id, _timeProvider.GetUtcNow()),
                                    id => admitted.TryRemove(id, out _)).ConfigureAwait(false);
                            else
                            {
                                // Pulls at most min(PendingQueueCapacity, 64) due recordings; for
                                // example, capacity 10 gives 10 and capacity 500 gives 64.
                                var due = await _liveDeliveryState.GetDueRecordingsAsync(_timeProvider.GetUtcNow(),
                                    Math.Min(_options.PendingQueueCapacity, MaxTerminalResolutionsPerIteration), token).ConfigureAwait(false);
                                foreach (var meta in due) TryAdmit(meta);
                                // Keeps _processed entries for the live deadline (at least 1
                                // second) plus two reconciliation windows. Example: a 300-second
                                // deadline and 60-second reconciliation drop entries older than
                                // 420 seconds, after which a re-notified work key can be admitted
                                // again.
                                var oldest = _timeProvider.GetUtcNow().AddSeconds(
                                    -Math.Max(1, _options.LiveDeliveryDeadlineSeconds) - 2L * _options.PendingReconciliationSeconds);
                                // ConcurrentDictionary allows removal during enumeration; the
                                // enumeration is not a snapshot, so concurrent additions may or
                                // may not be seen.
                                foreach (var pair in _processed.Where(x => x.Value < oldest)) _processed.TryRemove(pair.Key, out _);
                                CaptureIngestionMetrics.QueueDepth(queue.Reader.Count);
                                // Copies the admission times once so that Min runs on a stable
                                // array; the oldest-age metric is skipped when nothing is
                                // admitted.
                                var snapshot = admitted.Values.ToArray();
                                if (snapshot.Length > 0) CaptureIngestionMetrics.OldestAge((_timeProvider.GetUtcNow()
                                    - snapshot.Min()).TotalSeconds);
                            }
                        }
                        catch (OperationCanceledException) when (token.IsCancellationRequested) { return; }
                        catch (Exception ex) { _logger.Warning(ex, "Capture retry scheduler failed; durable state retained"); }
                    } while (await timer.WaitForNextTickAsync(token).ConfigureAwait(false));
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested) { }
            }

            // Reports this session's readiness to the server every 30 seconds with an increasing
            // sequence number, sending the first report immediately on entry.
            async Task ReadinessReportLoopAsync()
            {
                using var timer = new PeriodicTimer(TimeSpan.FromSeconds(30), _timeProvider);
                long sequence = 0;
                bool unsupported = false;
                try
                {
                    do
                    {
                        try
                        {
                            var ready = false;
                            // Readiness is checked only when a fetch slot is free; with
                            // MaxConcurrentFetches or more ids admitted, it reports not ready
                            // without checking.
                            if (admitted.Count < _options.MaxConcurrentFetches)
                                ready = await CheckRecoveryReadinessAsync(token).ConfigureAwait(false);
                            // BindingId is an empty string, not null, when no managed connection
                            // id is set, because protobuf string fields reject null; a 5-second
                            // deadline bounds each report.
                            var response = await client.ReportLiveDeliveryConsumerStateAsync(
                                new ReportLiveDeliveryConsumerStateRequest
                                {
                                    ConsumerId = LiveDeliveryConsumerId,
                                    SessionId = _sessionId,
                                    BindingId = _endpoint.ManagedConnectionId?.ToString("D") ?? string.Empty,
                                    ProtocolVersion = 1,
                                    Ready = ready,
                                    Reason = ready ? "ready" : "readiness_unavailable",
                                    EffectiveDeadlineSeconds = _options.LiveDeliveryDeadlineSeconds,
                                    Sequence = ++sequence,
                                }, deadline: DateTime.UtcNow.AddSeconds(5), cancellationToken: token).ConfigureAwait(false);
                            // Warns once when the server first answers unsupported; repeated
                            // rejections stay silent until a supported answer resets the flag.
                            if (!response.Supported && !unsupported)
                                _logger.Warning("Capture rejected recovery readiness evidence; recovery remains paused and reporting will retry");
                            unsupported = !response.Supported;
                        }
                        catch (OperationCanceledException) when (token.IsCancellationRequested) { return; }
                        catch (Exception ex) { _logger.Debug(ex, "Capture recovery readiness is unavailable"); }
                    } while (await timer.WaitForNextTickAsync(token).ConfigureAwait(false));
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested) { }
            }

            // Once a minute prunes acknowledged entries from the state store, passing the current
            // time and a snapshot of the admitted ids.
            async Task RecoveryCleanupAsync()
            {
                using var timer = new PeriodicTimer(TimeSpan.FromMinutes(1), _timeProvider);
                try
                {
                    do
                    {
                        try
                        {
                            await _liveDeliveryState.PruneAcknowledgedAsync(
                                _timeProvider.GetUtcNow(), admitted.Keys.ToHashSet(StringComparer.Ordinal), token)
                                .ConfigureAwait(false);
                        }
                        catch (Exception ex) when (!token.IsCancellationRequested)
                        { _logger.Warning(ex, "Capture recovery state cleanup failed; state retained"); }
                    } while (await timer.WaitForNextTickAsync(token).ConfigureAwait(false));
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested) { }
            }
        }

        /// <summary>
        /// Ready only for a radio transmission sink with a managed connection id; it filters stored
        /// recovery states to this connection and asks the sink. Store or sink failures give false
        /// unless cancellation was requested, in which case they propagate.
        /// </summary>
        internal async Task<bool> CheckRecoveryReadinessAsync(CancellationToken ct)
        {
            if (_sink is not RadioTransmissionCloudSink radio
                || _endpoint.ManagedConnectionId is null) return false;
            try
            {
                var states = (await _liveDeliveryState.RecoveryStatesAsync(ct).ConfigureAwait(false))
                    .Where(state => state.ManagedConnectionId == _endpoint.ManagedConnectionId).ToArray();
                return await radio.CheckReadinessAsync(_endpoint.ManagedConnectionId, states, ct).ConfigureAwait(false);
            }
            catch (Exception) when (!ct.IsCancellationRequested) { return false; }
        }

        /// <summary>
        /// With no expected id, returns the reported id, using "unknown" for null or empty. With an
        /// expected id, the reported value must parse as a GUID equal to it, and the result is
        /// normalised to the D form: a braced or uppercase GUID comes back lowercase and
        /// hyphenated, while any mismatch throws.
        /// </summary>
        internal static string ResolveCaptureInstanceId(string reported, Guid? expected)
        {
            if (expected is null) return string.IsNullOrEmpty(reported) ? "unknown" : reported;
            if (!Guid.TryParse(reported, out var actual) || actual != expected)
                throw new InvalidOperationException("Capture instance does not match the enrolled connection.");
            return actual.ToString("D");
        }

        /// <summary>
        /// Runs the handshake until it first succeeds; the flag is set only after both the instance
        /// check and the health update succeed, so a throw from either leaves the handshake for the
        /// next discovery attempt.
        /// </summary>
        private async Task EnsureCaptureInfoAsync(CaptureDelivery.CaptureDeliveryClient client, CancellationToken ct)
        {
            if (_captureInfoObtained) return;
            var handshakeTimeout = TimeSpan.FromSeconds(_options.CaptureInfoTimeoutSeconds);
            // Bounded by a local cancellation timer and by a gRPC deadline of the same length.
            var info = await InvokeWithBoundedTimeoutAsync(async handshakeCt =>
                await client.GetCaptureInfoAsync(new GetCaptureInfoRequest(),
                    deadline: DateTime.UtcNow.Add(handshakeTimeout),
                    cancellationToken: handshakeCt).ConfigureAwait(false),
                ct, handshakeTimeout).ConfigureAwait(false);
            _captureInstanceId = ResolveCaptureInstanceId(info.CaptureInstanceId, _endpoint.ExpectedCaptureInstanceId);
            _health?.ObserveCaptureInfo(info);
            _captureInfoObtained = true;
            _logger.Information("Connected to capture {CaptureInstanceId} v{Version} (decryptionAvailable={DecryptionAvailable}) at {Endpoint}",
                _captureInstanceId, info.Version, info.DecryptionAvailable, _endpointIdentity);
        }

        /// <summary>
        /// Decides whether an exception came from the local live-delivery deadline rather than from
        /// shutdown. DeadlineExceeded counts if the local source fired or the RPC deadline is
        /// within one second; for example, with an RPC deadline of 12:00:10 and a current time of
        /// 12:00:09.5, it counts as expiry even though the timer has not fired.
        /// </summary>
        private static bool IsLiveDeadlineExpiry(
            Exception ex, CancellationToken shutdown, CancellationTokenSource? liveDeadline,
            DateTime? rpcDeadline)
        {
            return !shutdown.IsCancellationRequested && liveDeadline is not null && ex switch
            {
                // Tolerate a timer that fires slightly early while the gRPC call is still in flight.
                RpcException { StatusCode: StatusCode.DeadlineExceeded } =>
                    liveDeadline.IsCancellationRequested
                    || (rpcDeadline is { } deadline
                        && DateTime.UtcNow >= deadline - DeadlineTimerSlack),
                // Interruption of an in-flight RPC by the local deadline surfaces as Cancelled.
                RpcException { StatusCode: StatusCode.Cancelled } => liveDeadline.IsCancellationRequested,
                OperationCanceledException => liveDeadline.IsCancellationRequested,
                _ => false,
                };
        }

        /// <summary>
        /// The one-second tolerance used in the DeadlineExceeded check above.
        /// </summary>
        private static readonly TimeSpan DeadlineTimerSlack = TimeSpan.FromSeconds(1);

        /// <summary>
        /// Outcomes of the live-delivery gate: Deliver and Fetch proceed, Wait leaves state
        /// unchanged for a later pass, and ResolveTerminal carries a recorded disposition.
        /// </summary>
        internal enum LiveDeliveryAttemptDecisionKind { Deliver, Fetch, Wait, ResolveTerminal }
        /// <summary>
        /// Only Fetch carries a deadline, and only ResolveTerminal carries a disposition and
        /// reason; the factories leave the other fields null.
        /// </summary>
        internal readonly record struct LiveDeliveryAttemptDecision(
            LiveDeliveryAttemptDecisionKind Kind, string? Disposition, string? Reason, DateTimeOffset? Deadline)
        {
            public static LiveDeliveryAttemptDecision Deliver
                => new(LiveDeliveryAttemptDecisionKind.Deliver, null, null, null);
            public static LiveDeliveryAttemptDecision Fetch(DateTimeOffset deadline)
                => new(LiveDeliveryAttemptDecisionKind.Fetch, null, null, deadline);
            public static LiveDeliveryAttemptDecision Wait => new(LiveDeliveryAttemptDecisionKind.Wait, null, null, null);
            public static LiveDeliveryAttemptDecision ResolveTerminal(string disposition, string? reason)
                => new(LiveDeliveryAttemptDecisionKind.ResolveTerminal, disposition, reason, null);
        }

        /// <summary>
        /// A JSON string such as a quoted archiveonly matches case-insensitively. The bare word
        /// ArchiveOnly is invalid JSON and matches through the fallback. A valid JSON number,
        /// object or unquoted true is never archive-only.
        /// </summary>
        private static bool IsArchiveOnly(string purpose)
        {
            try
            {
                using var document = JsonDocument.Parse(purpose);
                return document.RootElement.ValueKind == JsonValueKind.String
                    && string.Equals(document.RootElement.GetString(), "ArchiveOnly", StringComparison.OrdinalIgnoreCase);
            }
            catch (JsonException) { return string.Equals(purpose, "ArchiveOnly", StringComparison.OrdinalIgnoreCase); }
        }

        /// <summary>
        /// Gate run before fetching. Archive-only gives Rejected; a stored generation that differs
        /// from the metadata's gives Wait; an already terminal state, an attempt in flight or a
        /// retry time not yet reached gives Wait; a passed deadline gives Expired; a radio
        /// recording whose configured credential source resolves blank gets a retry scheduled and
        /// Wait. Otherwise it returns Fetch with the deadline, which is the stored one or the
        /// recording end plus LiveDeliveryDeadlineSeconds (an end of 10:00:00 with 300 seconds
        /// gives 10:05:00).
        /// </summary>
        internal async Task<LiveDeliveryAttemptDecision> PrepareLiveDeliveryAsync(
            string recordingId, RecordingMetadataProto meta, CancellationToken ct)
        {
            if (meta.Extensions.TryGetValue("recordingPurpose", out var purpose) && IsArchiveOnly(purpose))
                return await SetTerminalAsync(recordingId, "Rejected",
                    "archive-only recording is not eligible for live delivery", ct).ConfigureAwait(false);
            DateTimeOffset deadline;
            LiveDeliveryState current;
            try
            {
                var state = await _liveDeliveryState.GetAsync(recordingId, ct).ConfigureAwait(false);
                if (state.Generation != meta.RedriveGeneration) return LiveDeliveryAttemptDecision.Wait;
                // A millisecond value or sum outside the DateTimeOffset range throws
                // ArgumentOutOfRangeException, which the catch below turns into a rejection.
                deadline = state.DeadlineUtc ?? DateTimeOffset.FromUnixTimeMilliseconds(meta.EndUtcUnixMs)
                    .AddSeconds(_options.LiveDeliveryDeadlineSeconds);
            }
            catch (ArgumentOutOfRangeException)
            {
                return await SetTerminalAsync(recordingId, "Rejected",
                    "recording has an invalid end timestamp", ct).ConfigureAwait(false);
            }

            // Persist a retry that previously failed to persist before anything else.
            if (IsRadio(meta) && _retryPersistencePending.ContainsKey(recordingId))
            {
                // A retry whose earlier persistence failed is written again first; if it fails
                // again the recording waits, so a store outage is never turned into a rejection.
                try {
                    await RegisterRetryAsync(recordingId, true, ct).ConfigureAwait(false);
                    _retryPersistencePending.TryRemove(recordingId, out _);
                } catch (OperationCanceledException) when (ct.IsCancellationRequested) {
                    throw;
                } catch {
                    // Retain the pending retry and keep queue state unchanged; never Rejected.
                    return LiveDeliveryAttemptDecision.Wait;
                }
            }
            // The state is read again because the retry write above may have moved NextAttemptUtc.
            current = await _liveDeliveryState.GetAsync(recordingId, ct).ConfigureAwait(false);
            var now = _timeProvider.GetUtcNow();
            if (current.TerminalDisposition is not null) return LiveDeliveryAttemptDecision.Wait;
            if (current.HttpAttemptInFlight) return LiveDeliveryAttemptDecision.Wait;
            // Terminal state and in-flight attempts are checked before the deadline, so a resolved
            // recording is never re-marked Expired.
            if (deadline <= now)
                return await SetTerminalAsync(recordingId, "Expired", "live-delivery deadline elapsed", ct).ConfigureAwait(false);
            if (current.NextAttemptUtc > now) return LiveDeliveryAttemptDecision.Wait;
            // A missing managed delivery credential is retried, never rejected.
            if (IsRadio(meta)
                && _credential is not null
                && string.IsNullOrWhiteSpace(_credential.Resolve(_endpoint.ManagedConnectionId)))
            {
                // Health hears about the missing key on every such pass, but the warning is logged
                // only while RetryFailures, read before this retry was registered, is still zero.
                _health?.Failed(CaptureLocalFailureReason.KeyUnavailable);
                // If persisting this retry throws, the id has already been recorded as pending,
                // and the exception leaves this method.
                await RegisterRetryAsync(recordingId, true, ct).ConfigureAwait(false);
                if (current.RetryFailures == 0)
                    _logger.Warning("Radio recording {RecordingId} is waiting for a managed delivery credential for connection {ConnectionId}",
                        recordingId, _endpoint.ManagedConnectionId);
                return LiveDeliveryAttemptDecision.Wait;
            }
            return LiveDeliveryAttemptDecision.Fetch(deadline);
        }

        /// <summary>
        /// Re-runs the gate just before an HTTP delivery, using the deadline from Fetch, and adds
        /// the attempt budget: when no capacity remains, the recording is marked Expired.
        /// </summary>
        private async Task<LiveDeliveryAttemptDecision> CheckHttpAttemptAsync(
            string recordingId, DateTimeOffset deadline, CancellationToken ct)
        {
            var current = await _liveDeliveryState.GetAsync(recordingId, ct).ConfigureAwait(false);
            if (current.TerminalDisposition is not null) return LiveDeliveryAttemptDecision.Wait;
            if (current.HttpAttemptInFlight) return LiveDeliveryAttemptDecision.Wait;
            var now = _timeProvider.GetUtcNow();
            if (deadline <= now)
                return await SetTerminalAsync(recordingId, "Expired", "live-delivery deadline elapsed", ct).ConfigureAwait(false);
            if (current.NextAttemptUtc > now) return LiveDeliveryAttemptDecision.Wait;
            if (!HasHttpAttemptCapacity(current, _options.LiveDeliveryMaxAttempts))
                return await SetTerminalAsync(recordingId, "Expired", "live-delivery attempt budget exhausted", ct).ConfigureAwait(false);
            return LiveDeliveryAttemptDecision.Deliver;
        }

        /// <summary>
        /// Asks the state store to reserve one HTTP attempt within the deadline and the
        /// LiveDeliveryMaxAttempts budget.
        /// </summary>
        private async Task<bool> TryReserveHttpAttemptAsync(
            string recordingId, DateTimeOffset deadline, CancellationToken ct)
        {
            return await _liveDeliveryState.TryReserveHttpAttemptAsync(
                recordingId, deadline, _options.LiveDeliveryMaxAttempts, ct).ConfigureAwait(false);
        }

        /// <summary>
        /// Gives the operation a token that either the parent or the timeout can cancel; the
        /// timeout source is disposed once the operation completes, so the operation must not use
        /// the token after returning.
        /// </summary>
        internal static async Task<T> InvokeWithBoundedTimeoutAsync<T>(
            Func<CancellationToken, Task<T>> operation, CancellationToken parentCancellationToken,
            TimeSpan timeout)
        {
            using var timeoutCancellation = CancellationTokenSource.CreateLinkedTokenSource(parentCancellationToken);
            timeoutCancellation.CancelAfter(timeout);
            return await operation(timeoutCancellation.Token).ConfigureAwait(false);
        }

        /// <summary>
        /// Returns the routing profile the store selects; an ownership conflict marks the recording
        /// Rejected and returns Selected=false instead of retrying.
        /// </summary>
        internal async Task<(bool Selected, string? ProfileId)> SelectLiveRoutingAsync(
            string recordingId, string requestedProfileId, CancellationToken ct)
        {
            try
            {
                var profileId = await _liveDeliveryState.SelectRoutingAsync(
                    recordingId, null, requestedProfileId, ct,
                    _endpoint.TenantId, _endpoint.ManagedConnectionId, _options.ConnectionsBaseUrl).ConfigureAwait(false);
                return (true, profileId);
            }
            catch (LiveDeliveryOwnershipException)
            {
                _logger.Error("Recording {RecordingId}: pending delivery is owned by another connector or connection (likely an undrained legacy Capture checkpoint); rejecting instead of retrying", recordingId);
                await SetTerminalAsync(recordingId, "Rejected",
                    "delivery checkpoint is owned by another connector or connection",
                    ct).ConfigureAwait(false);
                return (false, null);
            }
        }

        /// <summary>
        /// Schedules the next attempt, for radio recordings only. The delay doubles per failure
        /// from BackoffBaseSeconds, capped at BackoffMaxSeconds and at 64 times the base; for
        /// example, base 5 with max 600 gives 5, 10, 20 and 40 seconds for 0 to 3 failures, and 320
        /// seconds from 6 failures on. A retry-after later than the computed time replaces it.
        /// </summary>
        internal async Task RegisterRetryAsync(
            string recordingId, bool isRadio, CancellationToken ct, DateTimeOffset? retryAfterUtc = default)
        {
            if (!isRadio) return;
            // Never lose this signal: if the store cannot persist it, remember it as pending and rethrow.
            try {
                await _liveDeliveryState.ScheduleRetryAsync(recordingId, current =>
                {
                    // An explicit retry-after later than the capped ladder wins.
                    var index = Math.Min(Math.Max(current.RetryFailures, 0), 6);
                    // long arithmetic prevents int overflow when the base times 64 is large.
                    var seconds = Math.Min(Math.Max(1, _options.BackoffBaseSeconds) * (1L << index), Math.Max(1, _options.BackoffMaxSeconds));
                    var local = _timeProvider.GetUtcNow().AddSeconds(seconds);
                    return retryAfterUtc is { } deadline && deadline > local ? deadline : local;
                }, ct).ConfigureAwait(false);
                _retryPersistencePending.TryRemove(recordingId, out _);
            } catch (Exception) when (!ct.IsCancellationRequested) {
                // Recorded as pending before rethrowing, so the next PrepareLiveDeliveryAsync pass
                // persists it first; cancellation is not recorded.
                _retryPersistencePending.TryAdd(recordingId, 0);
                throw;
            }
        }

        /// <summary>
        /// The first terminal disposition wins: an existing one is returned unchanged and the new
        /// one is discarded. Otherwise the disposition is saved with the retry wait and the attempt
        /// ownership cleared.
        /// </summary>
        private async Task<LiveDeliveryAttemptDecision> SetTerminalAsync(string recordingId, string disposition, string? reason, CancellationToken ct)
        {
            var state = await _liveDeliveryState.GetAsync(recordingId, ct).ConfigureAwait(false);
            if (state.TerminalDisposition is not null)
                return LiveDeliveryAttemptDecision.ResolveTerminal(state.TerminalDisposition, state.TerminalReason);
            // Clear any pending retry wait and in-flight attempt so resolution is not delayed.
            await _liveDeliveryState.SaveAsync(recordingId, state with
            {
                TerminalDisposition = disposition, TerminalReason = reason,
                NextAttemptUtc = DateTimeOffset.MinValue, HttpAttemptInFlight = false,
                HttpAttemptRecoveryPending = false, HttpAttemptOwnerId = null
            }, ct).ConfigureAwait(false);
            return LiveDeliveryAttemptDecision.ResolveTerminal(disposition, reason);
        }

        /// <summary>
        /// Records the terminal outcome in the local store through SetTerminalAsync.
        /// </summary>
        private async Task ResolveTerminalLiveDeliveryAsync(
            CaptureDelivery.CaptureDeliveryClient client, string recordingId,
            string disposition, string? reason, CancellationToken ct)
        {
            await SetTerminalAsync(recordingId, disposition, reason, ct).ConfigureAwait(false);
        }

        /// <summary>
        /// Reports a terminal disposition to the server for the stored generation, then marks the
        /// state acknowledged. The server must echo both the disposition and the generation; any
        /// mismatch is handled as a failure and schedules a retry.
        /// </summary>
        private async Task ResolveLiveDeliveryAsync(
            CaptureDelivery.CaptureDeliveryClient client, string recordingId, string disposition,
            string? reason, CancellationToken ct)
        {
            LiveDeliveryState? state = null;
            try
            {
                state = await _liveDeliveryState.GetAsync(recordingId, ct).ConfigureAwait(false);
                // Absent owner and provenance are sent as empty strings, because protobuf string
                // fields reject null.
                var request = new ResolveLiveDeliveryRequest
                {
                    RecordingId = recordingId, ConsumerId = LiveDeliveryConsumerId, Disposition = disposition,
                    Reason = reason ?? string.Empty, RedriveGeneration = state.Generation,
                    RecoveryOwner = _endpoint.ManagedConnectionId?.ToString("D") ?? string.Empty,
                    RecoveryProvenance = state.ProvenanceId ?? string.Empty,
                };
                var response = await InvokeWithBoundedTimeoutAsync(async resolveCt =>
                {
                    using var call = client.ResolveLiveDeliveryAsync(request,
                        deadline: DateTime.UtcNow.AddSeconds(_options.LiveDeliveryResolveTimeoutSeconds),
                        cancellationToken: resolveCt);
                    return await call.ResponseAsync.ConfigureAwait(false);
                }, ct, TimeSpan.FromSeconds(_options.LiveDeliveryResolveTimeoutSeconds)).ConfigureAwait(false);
                // This RpcException has no stale-generation trailer, so it falls to the generic
                // catch below and schedules a retry.
                if (!string.Equals(response.Disposition, disposition, StringComparison.Ordinal))
                    throw new RpcException(new Status(StatusCode.InvalidArgument,
                        $"Capture returned '{response.Disposition}' for requested '{disposition}'."));
                // InvalidDataException also falls to the generic catch and schedules a retry.
                if (response.RedriveGeneration != state.Generation) throw new InvalidDataException(
                    "Resolution generation mismatch.");
                // Mark the generation processed before persisting the acknowledgement so a
                // re-notification after a crash is not delivered again.
                _processed.TryAdd($"{recordingId}:{state.Generation}", _timeProvider.GetUtcNow());
                await _liveDeliveryState.SaveAsync(recordingId, state with { Acknowledged = true }, ct).ConfigureAwait(false);
                CaptureIngestionMetrics.RecordLiveDeliveryTerminal(disposition);
                if (string.Equals(disposition, "Expired", StringComparison.Ordinal))
                    _logger.Error("Recording {RecordingId}: live delivery expired ({Reason}); it will not be replayed into Assist", recordingId, reason);
                else _logger.Information("Recording {RecordingId}: live delivery resolved as {Disposition}", recordingId, disposition);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (RpcException ex) when (state is not null
                && ex.StatusCode == StatusCode.InvalidArgument
                && ex.Trailers.Any(entry => entry.Key == "capture-resolution-error"
                    && entry.Value == "stale-generation"))
            {
                // A newer redrive owns this recording; retire the stale intent.
                await _liveDeliveryState.SaveAsync(recordingId, state with { Acknowledged = true }, ct).ConfigureAwait(false);
                _logger.Information("Recording {RecordingId}: retired stale terminal intent for generation {Generation}",
                    recordingId, state.Generation);
            }
            catch (Exception ex)
            {
                _logger.Warning(ex, "Recording {RecordingId}: could not persist live delivery outcome {Disposition}; it remains eligible for retry",
                    recordingId, disposition);
                // Any failure here, including a failed acknowledgement save, goes to the retry
                // ladder as a radio recording; if scheduling itself fails, that exception
                // propagates from this catch.
                await RegisterRetryAsync(recordingId, true, ct).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Fetches up to 64 due intents and resolves them with at most four in flight. An intent is
        /// skipped if its id is already admitted, and again if, under the generation guard, the
        /// stored generation has moved on; for example, an intent for generation 2 does nothing
        /// while the store holds 3.
        /// </summary>
        internal async Task ResolveDueLiveTerminalIntentsAsync(
            CaptureDelivery.CaptureDeliveryClient client, CancellationToken ct,
            Func<string, bool>? tryAdmit = null, Action<string>? release = null)
        {
            // Bounded per iteration and in concurrency.
            var due = await _liveDeliveryState.GetDueTerminalIntentsAsync(_timeProvider.GetUtcNow(), ct,
                MaxTerminalResolutionsPerIteration).ConfigureAwait(false);
            using var limit = new SemaphoreSlim(MaxConcurrentTerminalResolutions);
            await Task.WhenAll(due.Select(async intent =>
            {
                // The acquire sits outside the try, so a cancelled WaitAsync throws without
                // reaching the Release in the finally.
                await limit.WaitAsync(ct).ConfigureAwait(false);
                try {
                    if (tryAdmit is not null && !tryAdmit(intent.RecordingId)) return;
                    try {
                        // Scoped guard from the store for the intent's generation, disposed when
                        // this intent finishes.
                        using var generationGuard = _liveDeliveryState.ExpectGeneration(intent.Generation);
                        // Never resolve a newer redrive from an older intent.
                        var current = await _liveDeliveryState.GetAsync(intent.RecordingId, ct).ConfigureAwait(false);
                        if (current.Generation != intent.Generation) return;
                        await ResolveLiveDeliveryAsync(client, intent.RecordingId,
                            intent.Disposition, intent.Reason, ct).ConfigureAwait(false);
                    } finally {
                        // Always release the admission reservation.
                        release?.Invoke(intent.RecordingId);
                    }
                } finally { limit.Release(); }
            })).ConfigureAwait(false);
        }

        private static bool IsRadio(RecordingMetadataProto metadata)
            => string.Equals(metadata.MediaType, "Radio", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Accepted stays Accepted and Failed becomes Rejected; any other outcome has no terminal
        /// disposition and maps to null.
        /// </summary>
        internal static string? ToLiveTerminalDisposition(CaptureDeliveryOutcome outcome) => outcome switch
        {
            CaptureDeliveryOutcome.Accepted => "Accepted",
            CaptureDeliveryOutcome.Failed => "Rejected",
            _ => null
        };

        /// <summary>
        /// A non-positive budget means no capacity. Otherwise an attempt is allowed below the
        /// budget, or regardless of count when a prior attempt awaits recovery; for example, max 3
        /// with 3 attempts used gives false unless recovery is pending.
        /// </summary>
        internal static bool HasHttpAttemptCapacity(LiveDeliveryState state, int maxAttempts)
            => maxAttempts > 0 && (state.HttpAttemptRecoveryPending || state.HttpAttempts < maxAttempts);

        /// <summary>
        /// Deletion failures are logged and swallowed, so cleanup cannot fail a delivery.
        /// </summary>
        private void TryDeleteSpoolFile(string path)
        {
            try { File.Delete(path); }
            catch (Exception ex) { _logger.Warning(ex, "Failed to delete capture spool file {Path}", path); }
        }

        // ── Live tail ────────────────────────────────────
        //
        // A separate wiretap alongside durable ingestion. It is best-effort by design: a
        // stalled consumer must never stall draining. Frames are handed off the gRPC reader
        // into a bounded channel; when the channel is full the frame is dropped (counted)
        // rather than awaited.
        private async Task RunLiveLoopAsync(CaptureDelivery.CaptureDeliveryClient client, CancellationToken ct)
        {
            // Capacity is at least 1 even when configured as 0 or negative. The reader loop writes
            // with TryWrite, so a full channel drops the frame instead of waiting despite the Wait
            // mode.
            var channel = Channel.CreateBounded<LiveFrame>(new BoundedChannelOptions(Math.Max(1, _options.LiveChannelCapacity))
            {
                SingleReader = true,
                SingleWriter = true,
                FullMode = BoundedChannelFullMode.Wait,
            });

            // Completing the channel finishes the consumer; cancellation stops it promptly.
            var consumer = Task.Run(() => ConsumeLiveFramesAsync(channel.Reader, ct), ct);

            // Subscribe with reconnect loop: a gRPC subscription failure must not end live tail.
            var backoffSeconds = _options.BackoffBaseSeconds;
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    // Each subscription is disposed when its iteration ends, which cancels the
                    // server stream before any re-subscribe.
                    using var call = client.SubscribeLive(new SubscribeLiveRequest(), cancellationToken: ct);

                    while (await call.ResponseStream.MoveNext(ct).ConfigureAwait(false))
                    {
                        var frame = call.ResponseStream.Current;
                        // Received counts every frame, including those that are then dropped.
                        Interlocked.Increment(ref _liveFramesReceived);
                        if (!channel.Writer.TryWrite(frame))
                            Interlocked.Increment(ref _liveFramesDropped);
                    }

                    // Clean stream end (server closed): reset backoff and re-subscribe.
                    backoffSeconds = _options.BackoffBaseSeconds;
                    // A clean server close re-subscribes immediately, with no delay.
                    continue;
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    break;
                }
                catch (Exception ex)
                {
                    _logger.Warning(ex, "Live capture loop error for {Endpoint}; re-subscribing in {Backoff}s", _endpointIdentity, backoffSeconds);
                    // SafeDelayAsync runs on the system clock rather than the injected
                    // TimeProvider; a cancelled wait ends the loop.
                    if (!await SafeDelayAsync(backoffSeconds, ct).ConfigureAwait(false)) break;
                    backoffSeconds = NextBackoffSeconds(backoffSeconds, _options.BackoffMaxSeconds);
                }
            }

            // Completing the writer lets the consumer drain the buffered frames and finish, unless
            // ct has already stopped it.
            channel.Writer.TryComplete();
            try { await consumer.ConfigureAwait(false); } catch { /* consumer errors logged inside */ }
        }

        /// <summary>
        /// Drains live frames: each frame is logged at verbose level and otherwise discarded,
        /// with a periodic counter snapshot. The bounded channel is the backpressure.
        /// </summary>
        private async Task ConsumeLiveFramesAsync(ChannelReader<LiveFrame> reader, CancellationToken ct)
        {
            // Count of frames handled in this run, starting from zero each time the live loop
            // starts; every hundredth frame triggers the summary below.
            long processed = 0;
            try
            {
                await foreach (var frame in reader.ReadAllAsync(ct).ConfigureAwait(false))
                {
                    processed++;
                    _logger.Verbose("Live frame from {CaptureInstanceId}: recording={RecordingId} call={CallId} seq={Sequence} codec={Codec} bytes={Bytes}",
                        frame.CaptureInstanceId, frame.RecordingId, frame.CallId, frame.Sequence, frame.Codec, frame.Payload.Length);

                    // Periodic counter snapshot (every 100 processed frames) so an operator can
                    // see whether the best-effort tail is actually keeping up.
                    if (processed % 100 == 0)
                        _logger.Information("Live tail: {Received} received, {Dropped} dropped (best-effort)",
                            Interlocked.Read(ref _liveFramesReceived), Interlocked.Read(ref _liveFramesDropped));
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
            catch (Exception ex)
            {
                _logger.Warning(ex, "Live frame consumer error for {Endpoint}", _endpointIdentity);
            }
        }

        /// <summary>
        /// Any cancellation, including one from a linked source, ends the diagnostics loop by
        /// returning false rather than throwing.
        /// </summary>
        private static async Task<bool> SafeWaitForTickAsync(PeriodicTimer timer, CancellationToken ct)
        {
            try { return await timer.WaitForNextTickAsync(ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { return false; }
        }

        /// <summary>
        /// Cancellable delay that returns false when cancelled rather than throwing, for use as a
        /// reconnect/backoff wait.
        /// </summary>
        private static async Task<bool> SafeDelayAsync(int seconds, CancellationToken ct)
        {
            // Returns true after the full wait and false on cancellation, so callers can break out
            // of a reconnect loop without a try block.
            try { await Task.Delay(TimeSpan.FromSeconds(seconds), ct).ConfigureAwait(false); return true; }
            catch (OperationCanceledException) { return false; }
        }

        /// <summary>Computes the next reconnect backoff in seconds, doubling up to the configured maximum.</summary>
        private static int NextBackoffSeconds(int currentSeconds, int maximumSeconds)
            => (int)Math.Min((long)currentSeconds * 2, maximumSeconds);
    }
}
