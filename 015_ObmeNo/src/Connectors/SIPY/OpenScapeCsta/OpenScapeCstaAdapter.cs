/*
 * Taps reassembled TCP application streams from a shared packet buffer, keeps only those whose
 * endpoints match the configured CSTA or agent-feed servers, and feeds each message to the
 * processor. Start opens one main subscription plus zero or more agent-feed subscriptions, each
 * drained by its own consumer task. The main consumer also runs expiry sweeps on a timer. Every
 * processor call and queue-count update happens under _processingGate, and the resulting batches
 * go into one bounded channel. A single publisher task reads that channel, invokes the call-data
 * and cleanup callbacks and records metrics. DisposeAsync stops the consumers first, then
 * completes the channel so queued batches still drain.
 */
using System.Net;
using System.Threading.Channels;
using SolleVia.OpenScape.Csta;
using SolleVia.Sipy.Core.Buffers;
using SolleVia.Sipy.Core.TCP;
using Serilog;

namespace ObmeNo.Connectors.SIPY.OpenScapeCsta;

internal sealed class OpenScapeCstaAdapter : IAsyncDisposable
{
    /// <summary>
    /// A batch to publish; when Cleanup is true the cleanup callback runs after the batch is
    /// recorded, so it follows every earlier call update in channel order.
    /// </summary>
    private readonly record struct Publication(OpenScapeCstaProcessingBatch Batch, bool Cleanup);

    private readonly PacketBuffer _packetBuffer;
    private readonly OpenScapeCstaOptions _options;
    private readonly OpenScapeCstaProcessor _processor;
    /// <summary>
    /// An empty address set means any address is accepted on that side; the same holds for the
    /// client and agent-feed sets below.
    /// </summary>
    private readonly HashSet<IPAddress> _serverAddresses;
    private readonly HashSet<IPAddress> _clientAddresses;
    private readonly HashSet<IPAddress> _agentFeedServerAddresses;
    private readonly ILogger _logger;
    private readonly OpenScapeCstaMetricsContext _metricsContext;
    private readonly TimeProvider _timeProvider;
    private readonly Action<Exception>? _onConsumerFault;
    private readonly Action<OpenScapeRecordingCallData>? _onCallData;
    private readonly Action? _onCleanup;
    private readonly object _diagnosticsGate = new();
    /// <summary>
    /// Serializes all processor calls across the consumer tasks and guards _queuedPublications,
    /// which the publisher also decrements under this lock.
    /// </summary>
    private readonly object _processingGate = new();
    private readonly HashSet<string> _diagnosticsLogged = new(StringComparer.Ordinal);
    private CancellationTokenSource? _cancellation;
    private TcpApplicationStreamSubscription? _subscription;
    private readonly List<TcpApplicationStreamSubscription> _agentFeedSubscriptions = [];
    private readonly List<Task> _agentFeedConsumerTasks = [];
    private Task? _consumerTask;
    private Channel<Publication>? _publications;
    private Task? _publicationTask;
    /// <summary>
    /// Publications written but not yet taken by the publisher, capped by QueuePublicationLocked;
    /// only touched while holding _processingGate.
    /// </summary>
    private int _queuedPublications;
    private int _publicationCapacity;
    /// <summary>
    /// Drop counters that consumers increment atomically and the publisher swaps back to zero after
    /// each publication, so drops surface only when a later publication is processed.
    /// </summary>
    private long _droppedAgentFeedPublications;
    private long _droppedCstaPublications;
    private int _started;
    private int _disposed;

    public OpenScapeCstaAdapter(
        PacketBuffer packetBuffer,
        OpenScapeCstaOptions options,
        OpenScapeCstaProcessor processor,
        ILogger logger,
        OpenScapeCstaMetricsContext metricsContext = default,
        TimeProvider? timeProvider = null,
        Action<Exception>? onConsumerFault = null,
        Action<OpenScapeRecordingCallData>? onCallData = null,
        Action? onCleanup = null)
    {
        _packetBuffer = packetBuffer;
        _options = options;
        _processor = processor;
        // IPAddress.Parse throws FormatException on a malformed non-blank entry, so bad
        // configuration fails construction rather than Start.
        _serverAddresses = ParseAddresses(options.ServerIpAddresses);
        _clientAddresses = ParseAddresses(options.ClientIpAddresses);
        _agentFeedServerAddresses = options.UsesAgentFeed
            ? ParseAddresses(options.AgentFeedServerIpAddresses)
            : [];
        _logger = logger.ForContext<OpenScapeCstaAdapter>();
        _metricsContext = metricsContext == default
            ? OpenScapeCstaMetricsContext.Unknown
            : metricsContext;
        _timeProvider = timeProvider ?? TimeProvider.System;
        _onConsumerFault = onConsumerFault;
        _onCallData = onCallData;
        _onCleanup = onCleanup;
    }

    /// <summary>
    /// Throws once disposed; a second call returns without doing anything because _started is
    /// swapped to 1 atomically.
    /// </summary>
    public void Start(CancellationToken connectorCancellation)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        if (Interlocked.Exchange(ref _started, 1) != 0) return;

        _cancellation = CancellationTokenSource.CreateLinkedTokenSource(connectorCancellation);
        // Floors the publication queue at four entries; e.g. a configured capacity of 2 still
        // yields 4, so the quarter reserved from agent-feed batches is at least one slot.
        _publicationCapacity = Math.Max(4, _options.SubscriptionCapacity);
        _publications = Channel.CreateBounded<Publication>(
            new BoundedChannelOptions(_publicationCapacity)
            {
                SingleReader = true,
                SingleWriter = false,
                FullMode = BoundedChannelFullMode.Wait
            });
        // Port 0 subscribes to every stream and leaves endpoint selection to
        // MatchesConfiguredEndpoints; the checked cast throws OverflowException for ports outside
        // 0..65535.
        var filter = _options.Port == 0
            ? TcpApplicationStreamFilter.All()
            : TcpApplicationStreamFilter.ForPort(checked((ushort)_options.Port));
        var options = new TcpApplicationStreamSubscriptionOptions(
            "openscape-csta",
            filter,
            OnSubscriptionOverload,
            _options.SubscriptionCapacity);
        _subscription = _packetBuffer.SubscribeToTcpApplicationStreams(options);
        var agentFeedSubscriptions =
            new List<(TcpApplicationStreamSubscription Subscription, IPAddress? Server)>();
        if (_options.UsesAgentFeed)
        {
            // With no agent-feed servers configured, one port-filtered subscription is opened.
            // Otherwise one subscription per server, in ordinal address order so the numbered
            // subscription names stay stable. Each includes reverse-direction traffic, and a zero
            // port leaves the port open.
            IEnumerable<(TcpApplicationStreamFilter Filter, IPAddress? Server)> agentFeedFilters =
                _agentFeedServerAddresses.Count == 0
                    ? [(TcpApplicationStreamFilter.ForPort(checked((ushort)_options.AgentFeedPort)),
                        null)]
                    : _agentFeedServerAddresses.OrderBy(address => address.ToString(),
                            StringComparer.Ordinal)
                        .Select(address => (new TcpApplicationStreamFilter
                        {
                            SourceAddress = address,
                            SourcePort = _options.AgentFeedPort == 0
                                ? null
                                : checked((ushort)_options.AgentFeedPort),
                            IncludeReverseDirection = true
                        }, (IPAddress?)address))
                        .ToArray();
            var index = 0;
            foreach (var (agentFeedFilter, server) in agentFeedFilters)
            {
                var subscription = _packetBuffer.SubscribeToTcpApplicationStreams(
                    new TcpApplicationStreamSubscriptionOptions(
                        $"openscape-agent-feed-{++index}",
                        agentFeedFilter,
                        OnAgentFeedSubscriptionOverload,
                        _options.SubscriptionCapacity));
                _agentFeedSubscriptions.Add(subscription);
                agentFeedSubscriptions.Add((subscription, server));
            }
        }
        else if (string.Equals(_options.PositionIdentifier, "agent_id",
                     StringComparison.OrdinalIgnoreCase))
        {
            _logger.Warning(
                "OpenScape Agent ID matching has no binary-feed endpoint filter; subscriber-number fallback will be used");
        }

        // The publisher starts before any consumer so the channel is being drained as soon as
        // batches arrive. It takes no cancellation token and ends only when DisposeAsync completes
        // the writer.
        _publicationTask = Task.Run(() => PublishAsync(_publications.Reader), CancellationToken.None);
        _consumerTask = Task.Run(() => ConsumeAsync(_subscription, _cancellation.Token),
            CancellationToken.None);
        foreach (var (subscription, server) in agentFeedSubscriptions)
        {
            _agentFeedConsumerTasks.Add(Task.Run(
                () => ConsumeAgentFeedAsync(subscription, server, _cancellation.Token),
                CancellationToken.None));
        }
    }

    /// <summary>
    /// Agent-feed messages are processed and queued like CSTA ones but under the lower agent-feed
    /// limit. Any ending of this loop is only logged and counted, never reported through the
    /// consumer-fault callback, so the connector keeps running on subscriber-number matching.
    /// </summary>
    private async Task ConsumeAgentFeedAsync(
        TcpApplicationStreamSubscription subscription,
        IPAddress? subscriptionServer,
        CancellationToken cancellationToken)
    {
        try
        {
            await foreach (var message in subscription.ReadAllAsync(cancellationToken))
            {
                // The ownership check keeps a connection between two configured servers from being
                // processed by both per-server subscriptions.
                if (!MatchesAgentFeedEndpoints(message.Connection) ||
                    !OwnsAgentFeedConnection(message.Connection, subscriptionServer)) continue;
                bool queued;
                lock (_processingGate)
                {
                    queued = QueuePublicationLocked(
                        new Publication(_processor.ProcessAgentFeed(message), false),
                        isAgentFeed: true);
                }
                if (!queued) Interlocked.Increment(ref _droppedAgentFeedPublications);
            }

            // The enumeration ended without cancellation, meaning the subscription closed on its
            // own.
            if (!cancellationToken.IsCancellationRequested)
                ReportAgentFeedFault("subscription_completed");
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
        }
        catch (ObjectDisposedException) when (cancellationToken.IsCancellationRequested)
        {
        }
        catch (TcpApplicationStreamSubscriberOverloadedException exception)
        {
            ReportAgentFeedFault("subscriber_overload", exception);
        }
        catch (Exception exception)
        {
            ReportAgentFeedFault("consumer_fault", exception);
        }
    }

    /// <summary>
    /// Passes the same read token to ReadAllAsync and the enumerator, so cancelling it in
    /// StopReadingAsync ends a pending read.
    /// </summary>
    private Task ConsumeAsync(
        TcpApplicationStreamSubscription subscription,
        CancellationToken cancellationToken) =>
        ConsumeAsync(
            readCancellation => subscription.ReadAllAsync(readCancellation)
                .GetAsyncEnumerator(readCancellation),
            cancellationToken);

    /// <summary>
    /// Reads use their own token rather than the connector token, so the pending read is always
    /// cancelled and awaited in the finally block before the enumerator is disposed. Connector
    /// cancellation reaches this loop through the cleanup timer wait, which then throws
    /// OperationCanceledException.
    /// </summary>
    internal async Task ConsumeAsync(
        Func<CancellationToken, IAsyncEnumerator<TcpApplicationStreamMessage>> openReader,
        CancellationToken cancellationToken)
    {
        try
        {
            using var readCancellation = new CancellationTokenSource();
            var enumerator = openReader(readCancellation.Token);
            Task<bool>? readTask = null;
            try
            {
                using var cleanupTimer = new PeriodicTimer(
                    TimeSpan.FromSeconds(_options.CleanupIntervalSeconds),
                    _timeProvider);
                // Exactly one MoveNextAsync is outstanding at a time; a new one is started only
                // after the previous result has been consumed.
                readTask = enumerator.MoveNextAsync().AsTask();
                var cleanupTask = cleanupTimer.WaitForNextTickAsync(cancellationToken).AsTask();
                while (true)
                {
                    // The synchronous pick covers the case where both tasks are already complete;
                    // Task.WhenAny is only awaited when neither is ready.
                    var completed = SelectReadyConsumerTask(readTask, cleanupTask) ??
                                    await Task.WhenAny(readTask, cleanupTask).ConfigureAwait(false);
                    if (ReferenceEquals(completed, readTask))
                    {
                        // False means the subscription finished; breaking leads to the
                        // unexpected-completion fault below unless cancellation was requested.
                        if (!await readTask.ConfigureAwait(false)) break;
                        var message = enumerator.Current;
                        if (MatchesConfiguredEndpoints(message.Connection))
                        {
                            bool queued;
                            lock (_processingGate)
                            {
                                queued = QueuePublicationLocked(
                                    new Publication(_processor.Process(message), false),
                                    isAgentFeed: false);
                            }
                            if (!queued) Interlocked.Increment(ref _droppedCstaPublications);
                        }

                        readTask = enumerator.MoveNextAsync().AsTask();
                        continue;
                    }

                    // WaitForNextTickAsync returns false once the timer is disposed, which ends
                    // the loop.
                    if (!await cleanupTask.ConfigureAwait(false)) break;
                    bool cleanupQueued;
                    lock (_processingGate)
                    {
                        // A cleanup publication is queued even when the sweep found nothing,
                        // because its Cleanup flag bypasses the empty-batch shortcut and the
                        // cleanup callback must still run.
                        cleanupQueued = QueuePublicationLocked(
                            new Publication(_processor.SweepExpired(), true),
                            isAgentFeed: false);
                    }
                    if (!cleanupQueued) Interlocked.Increment(ref _droppedCstaPublications);

                    cleanupTask = cleanupTimer.WaitForNextTickAsync(cancellationToken).AsTask();
                }
            }
            finally
            {
                await StopReadingAsync(enumerator, readTask, readCancellation)
                    .ConfigureAwait(false);
            }

            // Reached when the loop exits without an exception; on shutdown this is skipped
            // because the token is already cancelled.
            if (!cancellationToken.IsCancellationRequested)
                ReportConsumerFault(new InvalidOperationException(
                    "OpenScape CSTA TCP subscription completed unexpectedly."));
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
        }
        catch (TcpApplicationStreamSubscriberOverloadedException exception)
        {
            LogOnce("subscriber_overload",
                "OpenScape CSTA processing stopped because its bounded TCP subscriber queue overflowed");
            ReportConsumerFault(exception);
        }
        catch (ObjectDisposedException) when (cancellationToken.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            // Any other exception, including one thrown by the processor, is counted under the
            // malformed outcome with reason consumer_fault before the fault is reported.
            OpenScapeCstaMetrics.Record(
                _metricsContext,
                "malformed",
                "consumer_fault");
            ReportConsumerFault(exception);
        }
    }

    /// <summary>
    /// Cancels the read, waits for it to settle while ignoring its outcome, and only then disposes
    /// the enumerator, since disposing it while MoveNextAsync is pending is not permitted.
    /// pendingRead is null when setup failed before the first read started.
    /// </summary>
    private static async Task StopReadingAsync(
        IAsyncEnumerator<TcpApplicationStreamMessage> enumerator,
        Task<bool>? pendingRead,
        CancellationTokenSource readCancellation)
    {
        await readCancellation.CancelAsync().ConfigureAwait(false);
        if (pendingRead is not null)
        {
            try
            {
                await pendingRead.ConfigureAwait(false);
            }
            catch (Exception)
            {
                // The subscription can fault between checks; disposal remains bounded.
            }
        }

        await enumerator.DisposeAsync().ConfigureAwait(false);
    }

    internal static Task? SelectReadyConsumerTask(Task readTask, Task cleanupTask)
    {
        // Checks the cleanup tick first, so a steady stream of ready reads cannot postpone expiry
        // sweeps; Task.WhenAny would favour the read task listed first.
        if (cleanupTask.IsCompleted) return cleanupTask;
        return readTask.IsCompleted ? readTask : null;
    }

    /// <summary>
    /// Must be called under _processingGate. Returns true for an empty non-cleanup batch without
    /// queueing anything, so it is not counted as a drop.
    /// </summary>
    private bool QueuePublicationLocked(Publication publication, bool isAgentFeed)
    {
        if (!publication.Cleanup && publication.Batch.Calls.Count == 0 && publication.Batch.Diagnostics.Count == 0)
            return true;
        // Agent-feed batches leave a quarter of the capacity, at least one slot, free for CSTA and
        // cleanup batches. For example, capacity 20 gives an agent-feed limit of 15 and capacity 4
        // gives 3.
        var normalLimit = isAgentFeed
            ? _publicationCapacity - Math.Max(1, _publicationCapacity / 4)
            : _publicationCapacity;
        if (_queuedPublications >= normalLimit) return false;

        // The count is raised before writing and rolled back if TryWrite fails, so it never falls
        // below the number of items in the channel.
        _queuedPublications++;
        if (_publications!.Writer.TryWrite(publication)) return true;
        _queuedPublications--;
        return false;
    }

    private async Task PublishAsync(ChannelReader<Publication> reader)
    {
        await foreach (var publication in reader.ReadAllAsync())
        {
            // A slot is released as soon as a publication is dequeued, before its callbacks run.
            lock (_processingGate) _queuedPublications--;
            try
            {
                RecordBatch(publication.Batch);
                if (publication.Cleanup)
                    InvokeCleanupSafely();
            }
            catch (Exception exception)
            {
                OpenScapeCstaMetrics.Record(_metricsContext, "ignored", "publication_callback_failed");
                LogOnce("publication_callback_failed",
                    "OpenScape metadata publication failed; continuing with later updates (ExceptionType={ExceptionType})",
                    exception.GetType().Name);
            }

            ReportPublicationDrops();
        }
    }

    private void ReportPublicationDrops()
    {
        ReportPublicationDrops(ref _droppedAgentFeedPublications, "agent_feed");
        ReportPublicationDrops(ref _droppedCstaPublications, "csta");
    }

    /// <summary>
    /// Exchange reads and resets the counter in one step, so drops counted concurrently are kept
    /// for the next report. The metric records every nonzero batch, but the warning is logged only
    /// once per source.
    /// </summary>
    private void ReportPublicationDrops(ref long counter, string source)
    {
        var dropped = Interlocked.Exchange(ref counter, 0);
        if (dropped == 0) return;
        OpenScapeCstaMetrics.Record(
            _metricsContext,
            "capacity_rejected",
            source + "_publication_overload",
            count: dropped);
        LogOnce(source + "_publication_overload",
            "OpenScape metadata publication queue was full (Source={Source}, Dropped={Dropped}); SIPY remains running",
            source, dropped);
    }

    private bool MatchesConfiguredEndpoints(TcpApplicationStreamConnection connection)
    {
        var sourceIsServer = MatchesDirection(
            connection.SourceAddress,
            connection.SourcePort,
            connection.DestinationAddress);
        var destinationIsServer = MatchesDirection(
            connection.DestinationAddress,
            connection.DestinationPort,
            connection.SourceAddress);
        return sourceIsServer || destinationIsServer;
    }

    private bool MatchesAgentFeedEndpoints(TcpApplicationStreamConnection connection)
    {
        var sourceIsServer = MatchesAgentFeedDirection(
            connection.SourceAddress,
            connection.SourcePort);
        var destinationIsServer = MatchesAgentFeedDirection(
            connection.DestinationAddress,
            connection.DestinationPort);
        return sourceIsServer || destinationIsServer;
    }

    private bool OwnsAgentFeedConnection(
        TcpApplicationStreamConnection connection,
        IPAddress? subscriptionServer)
    {
        if (subscriptionServer is null) return true;
        var sourceIsServer = MatchesAgentFeedDirection(
            connection.SourceAddress,
            connection.SourcePort);
        var destinationIsServer = MatchesAgentFeedDirection(
            connection.DestinationAddress,
            connection.DestinationPort);
        var server = sourceIsServer && destinationIsServer
            ? string.CompareOrdinal(
                connection.SourceAddress.ToString(),
                connection.DestinationAddress.ToString()) <= 0
                ? connection.SourceAddress
                : connection.DestinationAddress
            : sourceIsServer
                ? connection.SourceAddress
                : connection.DestinationAddress;
        return subscriptionServer.Equals(server);
    }

    /// <summary>
    /// Port 0 accepts any port and an empty set accepts any address; unlike MatchesDirection, the
    /// client address is not checked.
    /// </summary>
    private bool MatchesAgentFeedDirection(IPAddress serverAddress, ushort serverPort) =>
        (_options.AgentFeedPort == 0 || serverPort == _options.AgentFeedPort) &&
        (_agentFeedServerAddresses.Count == 0 || _agentFeedServerAddresses.Contains(serverAddress));

    private bool MatchesDirection(
        IPAddress serverAddress,
        ushort serverPort,
        IPAddress clientAddress)
    {
        // Each configured restriction must hold: port, then server address, then client address,
        // with an empty set or zero port meaning no restriction.
        if (_options.Port != 0 && serverPort != _options.Port) return false;
        if (_serverAddresses.Count > 0 && !_serverAddresses.Contains(serverAddress))
            return false;
        return _clientAddresses.Count == 0 || _clientAddresses.Contains(clientAddress);
    }

    /// <summary>
    /// Blank entries are skipped and entries are trimmed before parsing; duplicate addresses
    /// collapse into one set entry.
    /// </summary>
    private static HashSet<IPAddress> ParseAddresses(IEnumerable<string> candidates) =>
        candidates.Where(candidate => !string.IsNullOrWhiteSpace(candidate))
            .Select(candidate => IPAddress.Parse(candidate.Trim()))
            .ToHashSet();

    /// <summary>
    /// Call data is delivered before any diagnostics are recorded. Each diagnostic is added to
    /// metrics with its own count, but only rejection-type outcomes are logged, once per outcome,
    /// reason and event type combination.
    /// </summary>
    private void RecordBatch(OpenScapeCstaProcessingBatch batch)
    {
        foreach (var call in batch.Calls)
        {
            InvokeCallDataSafely(call);
        }
        foreach (var diagnostic in batch.Diagnostics)
        {
            var outcome = ToMetricOutcome(diagnostic.Outcome);
            OpenScapeCstaMetrics.Record(
                _metricsContext,
                outcome,
                diagnostic.Reason,
                diagnostic.EventType,
                diagnostic.Count);

            var mustLog = diagnostic.Outcome is OpenScapeCstaOutcome.Unsupported
                or OpenScapeCstaOutcome.Malformed or OpenScapeCstaOutcome.Conflict
                or OpenScapeCstaOutcome.CapacityRejected;
            if (mustLog)
            {
                LogOnce(
                    $"{outcome}:{diagnostic.Reason}:{diagnostic.EventType}",
                    "OpenScape CSTA data was not applied (Outcome={Outcome}, Reason={Reason}, EventType={EventType})",
                    outcome,
                    diagnostic.Reason,
                    diagnostic.EventType);
            }
        }
    }

    /// <summary>
    /// Failures are caught per call, so one failing record does not stop the rest of the batch.
    /// </summary>
    private void InvokeCallDataSafely(OpenScapeRecordingCallData call)
    {
        if (_onCallData is null) return;
        try
        {
            _onCallData(call);
        }
        catch (Exception exception)
        {
            OpenScapeCstaMetrics.Record(_metricsContext, "ignored", "call_callback_failed", "application");
            LogOnce("call_callback_failed",
                "OpenScape CSTA call application failed; continuing with later records (ExceptionType={ExceptionType})",
                exception.GetType().Name);
        }
    }

    private void InvokeCleanupSafely()
    {
        if (_onCleanup is null) return;
        try
        {
            _onCleanup();
        }
        catch (Exception exception)
        {
            OpenScapeCstaMetrics.Record(_metricsContext, "ignored", "cleanup_callback_failed", "cleanup");
            LogOnce("cleanup_callback_failed",
                "OpenScape CSTA correlation cleanup failed; continuing consumption (ExceptionType={ExceptionType})",
                exception.GetType().Name);
        }
    }

    /// <summary>
    /// Invoked by the packet buffer when this subscriber's queue overflows; logged at error level
    /// every time, whereas the consumer's overload catch logs only once.
    /// </summary>
    private void OnSubscriptionOverload(TcpApplicationStreamSubscriberOverload overload)
    {
        OpenScapeCstaMetrics.Record(_metricsContext, "capacity_rejected", "subscriber_overload");
        _logger.Error(
            "OpenScape CSTA TCP subscription overloaded (QueueDepth={QueueDepth}, Capacity={Capacity})",
            overload.QueueDepth,
            overload.Capacity);
    }

    /// <summary>
    /// Agent-feed overload is only a warning with no metric, since the CSTA stream continues
    /// regardless.
    /// </summary>
    private void OnAgentFeedSubscriptionOverload(TcpApplicationStreamSubscriberOverload overload) =>
        _logger.Warning(
            "OpenScape agent-feed TCP subscription overloaded (QueueDepth={QueueDepth}, Capacity={Capacity}); subscriber-number fallback remains available",
            overload.QueueDepth,
            overload.Capacity);

    /// <summary>
    /// Overload is counted as capacity_rejected and every other reason as ignored. The log key is
    /// shared by all agent-feed subscriptions, so each reason is logged once in total.
    /// </summary>
    private void ReportAgentFeedFault(string reason, Exception? exception = null)
    {
        OpenScapeCstaMetrics.Record(
            _metricsContext,
            reason == "subscriber_overload" ? "capacity_rejected" : "ignored",
            "agent_feed_" + reason);
        LogOnce("agent_feed_" + reason,
            "OpenScape agent-feed processing stopped (Reason={Reason}, ExceptionType={ExceptionType}); continuing with subscriber-number fallback",
            reason, exception?.GetType().Name ?? "none");
    }

    /// <summary>
    /// Errors from the fault callback are logged and swallowed so they cannot escape the consumer's
    /// catch blocks.
    /// </summary>
    private void ReportConsumerFault(Exception exception)
    {
        _logger.Error(exception,
            "OpenScape CSTA subscription failed; requesting connector restart");
        try
        {
            _onConsumerFault?.Invoke(exception);
        }
        catch (Exception reportingException)
        {
            _logger.Error(reportingException, "OpenScape CSTA consumer-fault callback failed");
        }
    }

    /// <summary>
    /// Each key is logged at warning level only the first time it appears in this adapter's
    /// lifetime; the lock keeps two threads reporting the same key from both logging.
    /// </summary>
    private void LogOnce(string key, string template, params object[] values)
    {
        lock (_diagnosticsGate)
        {
            if (!_diagnosticsLogged.Add(key)) return;
            _logger.Warning(template, values);
        }
    }

    /// <summary>
    /// Any outcome not listed maps to ignored.
    /// </summary>
    private static string ToMetricOutcome(OpenScapeCstaOutcome outcome) => outcome switch
    {
        OpenScapeCstaOutcome.Decoded => "decoded",
        OpenScapeCstaOutcome.Unsupported => "unsupported",
        OpenScapeCstaOutcome.Malformed => "malformed",
        OpenScapeCstaOutcome.Duplicate => "duplicate",
        OpenScapeCstaOutcome.Ignored => "ignored",
        OpenScapeCstaOutcome.Conflict => "conflict",
        OpenScapeCstaOutcome.CapacityRejected => "capacity_rejected",
        OpenScapeCstaOutcome.Expired => "expired",
        _ => "ignored"
    };

    /// <summary>
    /// Runs at most once. Cancelling first means the completion, cancellation and
    /// ObjectDisposedException that subscription disposal causes in the consumers are treated as
    /// shutdown rather than faults. The writer is completed only after every consumer has finished,
    /// so nothing is written after completion, and awaiting the publisher drains every batch
    /// already queued.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        if (_cancellation is not null) await _cancellation.CancelAsync().ConfigureAwait(false);
        if (_subscription is not null) await _subscription.DisposeAsync().ConfigureAwait(false);
        foreach (var subscription in _agentFeedSubscriptions)
            await subscription.DisposeAsync().ConfigureAwait(false);
        if (_consumerTask is not null)
        {
            try { await _consumerTask.ConfigureAwait(false); }
            catch (OperationCanceledException) { }
        }
        foreach (var consumer in _agentFeedConsumerTasks)
        {
            try { await consumer.ConfigureAwait(false); }
            catch (OperationCanceledException) { }
        }
        _publications?.Writer.TryComplete();
        if (_publicationTask is not null) await _publicationTask.ConfigureAwait(false);
        _cancellation?.Dispose();
        _cancellation = null;
        _subscription = null;
        _agentFeedSubscriptions.Clear();
        _consumerTask = null;
        _agentFeedConsumerTasks.Clear();
        _publications = null;
        _publicationTask = null;
    }
}
