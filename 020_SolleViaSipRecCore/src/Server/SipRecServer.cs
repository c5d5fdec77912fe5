/*
 * Runs a SIPREC recording server. SIP channels hand INVITE, BYE, ACK and OPTIONS requests to
 * handlers that build one ActiveSession per Call-ID, give each media stream an even/odd UDP port
 * pair and answer with a receive-only SDP. RTP arriving on each media channel is SRTP-decrypted
 * when keyed, parsed, and published to a bounded observer queue alongside call open, update and
 * end events; drops are counted. Initial INVITEs pass an optional admission policy whose decisions
 * are cached per transaction, with a separate load-shed cache answering 503 once that cache is
 * full. Start must precede traffic, and StopAsync or a periodic timer closes sessions, while
 * re-INVITE, BYE and close work runs under each session's own Gate lock.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using SolleVia.SipRec.Core.Metadata;
using SolleVia.SipRec.Core.Parsing;
using SolleVia.SipRec.Core.Srtp;
using SolleVia.SipRec.Core.SessionFlavors;
using Microsoft.Extensions.Logging;
using SIPSorcery.Net;
using SIPSorcery.Sys;
using SIPSorcery.SIP;

namespace SolleVia.SipRec.Core.Server;

/// <summary>Receives SIPREC INVITE/BYE sessions and accepted RTP packets from a generic SIP/SDP recorder.</summary>
public sealed class SipRecServer : IAsyncDisposable
{
    private readonly SipRecServerOptions _options;
    private readonly ISipRecServerObserver _observer;
    private readonly Action<SipRecRawSipMessage>? _sipMessageObserved;
    private readonly ISipRecCallAdmissionPolicy? _admissionPolicy;
    private readonly ILogger _logger;
    /// <summary>
    /// One allocator spans the configured RTP range for all sessions. Every pair it hands out must
    /// come back through ReleasePair when media closes; otherwise AllocatedPortCount keeps growing
    /// and the range eventually reports no free pair.
    /// </summary>
    private readonly RtpPortAllocator _portAllocator;
    /// <summary>
    /// The admission and load-shed capacities and the lifetime start at the constants below. Only
    /// the internal constructor replaces them, so they are initialized here rather than in the
    /// public constructor.
    /// </summary>
    private readonly int _initialInviteAdmissionCapacity = DefaultInitialInviteAdmissionCapacity;
    private readonly int _initialInviteLoadShedCapacity = DefaultInitialInviteLoadShedCapacity;
    private readonly long _initialInviteAdmissionLifetimeMilliseconds = DefaultInitialInviteAdmissionLifetimeMilliseconds;
    /// <summary>
    /// Millisecond ticks from the monotonic TickCount64 clock, so admission expiry is unaffected by
    /// wall-clock changes. The internal constructor can substitute another source.
    /// </summary>
    private readonly Func<long> _initialInviteAdmissionTickProvider = static () => Environment.TickCount64;
    /// <summary>
    /// Holds one live session per Call-ID. A session enters just before its 200 OK is sent and
    /// leaves on BYE, timeout, send failure or stop. Removal by key and value is used where a stale
    /// instance must not evict a newer one.
    /// </summary>
    private readonly ConcurrentDictionary<string, ActiveSession> _sessions = new(StringComparer.Ordinal);
    /// <summary>
    /// Admission decisions keyed by initial-INVITE transaction, paired with a FIFO queue of the
    /// same entries. Every entry gets the same lifetime, so queue order is expiry order and
    /// trimming only has to look at the head.
    /// </summary>
    private readonly ConcurrentDictionary<InitialInviteTransactionKey, InitialInviteAdmissionCacheEntry> _initialInviteAdmissionCache = new();
    private readonly ConcurrentQueue<InitialInviteAdmissionCacheItem> _initialInviteAdmissionOrder = new();
    /// <summary>
    /// Transactions that already received 503 because the admission cache was full are remembered
    /// here for the same lifetime. Their retransmissions therefore keep getting 503 even after
    /// capacity frees up.
    /// </summary>
    private readonly ConcurrentDictionary<InitialInviteTransactionKey, InitialInviteLoadShedCacheEntry> _initialInviteLoadShedCache = new();
    private readonly ConcurrentQueue<InitialInviteLoadShedCacheItem> _initialInviteLoadShedOrder = new();
    /// <summary>
    /// Serializes all reads and writes of the four admission collections and the untracked
    /// load-shed deadline. The concurrent collections alone would not keep each dictionary
    /// consistent with its order queue.
    /// </summary>
    private readonly object _initialInviteAdmissionGate = new();
    /// <summary>
    /// Guards Start, the field swaps in StopAsync and the final insertion of a new session, so a
    /// session cannot be added once StopAsync has begun sweeping.
    /// </summary>
    private readonly object _lifecycleGate = new();
    private SipRecObserverDispatcher? _observerDispatcher;
    private SipRecRawSipMessageDispatcher? _sipMessageDispatcher;
    private SIPTransport? _transport;
    private Timer? _cleanupTimer;
    /// <summary>
    /// Tick until which every admission cache miss is answered with 503. It is set when a
    /// transaction had to be rejected without being remembered individually; zero means no such
    /// window is open.
    /// </summary>
    private long _initialInviteUntrackedLoadShedUntil;
    /// <summary>
    /// The run, stop and dispose flags are 0/1 integers changed with Interlocked or Volatile.
    /// Request threads, RTP threads and the timer can then read them without taking a lock.
    /// </summary>
    private int _running;
    private int _stopping;
    private int _disposed;
    private long _droppedObservationCount;
    private long _droppedMediaObservationCount;
    /// <summary>
    /// Starts one interval in the past so the first dropped media frame logs immediately: with
    /// TickCount64 at zero or more, now minus -30000 is already at least 30000.
    /// </summary>
    private long _lastMediaDropLogTick = -MediaDropLogIntervalMilliseconds;
    private const long MediaDropLogIntervalMilliseconds = 30_000;
    private const long DefaultInitialInviteAdmissionLifetimeMilliseconds = 32_000;
    private const int DefaultInitialInviteAdmissionCapacity = 10_000;
    private const int DefaultInitialInviteLoadShedCapacity = 10_000;

    /// <summary>
    /// Entry point without an admission policy. With no policy, initial INVITEs never consult the
    /// admission cache and are never rejected for admission.
    /// </summary>
    public SipRecServer(
        SipRecServerOptions options,
        ISipRecServerObserver observer,
        ILogger logger,
        Action<SipRecRawSipMessage>? sipMessageObserved = null) : this(
        options,
        observer,
        logger,
        sipMessageObserved,
        null)
    {
    }

    /// <summary>
    /// Validates the required collaborators and builds the port allocator from the configured
    /// range; the admission limits keep their defaults.
    /// </summary>
    public SipRecServer(
        SipRecServerOptions options,
        ISipRecServerObserver observer,
        ILogger logger,
        Action<SipRecRawSipMessage>? sipMessageObserved,
        ISipRecCallAdmissionPolicy? admissionPolicy)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(observer);
        _options = options;
        _observer = observer;
        _sipMessageObserved = sipMessageObserved;
        _admissionPolicy = admissionPolicy;
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _portAllocator = new RtpPortAllocator(options.RtpPortRangeStart, options.RtpPortRangeEnd);
    }

    /// <summary>
    /// Tuning constructor for the admission caches. Each override is validated before use:
    /// capacities must be positive, and a lifetime must be at least one millisecond and fit in a
    /// long count of milliseconds.
    /// </summary>
    internal SipRecServer(
        SipRecServerOptions options,
        ISipRecServerObserver observer,
        ILogger logger,
        Action<SipRecRawSipMessage>? sipMessageObserved,
        ISipRecCallAdmissionPolicy? admissionPolicy,
        int initialInviteAdmissionCapacity,
        TimeSpan? initialInviteAdmissionLifetime = null,
        Func<long>? initialInviteAdmissionTickProvider = null,
        int? initialInviteLoadShedCapacity = null)
        : this(options, observer, logger, sipMessageObserved, admissionPolicy)
    {
        if (initialInviteAdmissionCapacity <= 0)
            throw new ArgumentOutOfRangeException(nameof(initialInviteAdmissionCapacity), "The initial INVITE admission capacity must be positive.");
        _initialInviteAdmissionCapacity = initialInviteAdmissionCapacity;
        // The pattern `is <= 0` only matches a non-null value, so a null load-shed capacity skips
        // the check and falls back to the default below.
        if (initialInviteLoadShedCapacity is <= 0)
            throw new ArgumentOutOfRangeException(nameof(initialInviteLoadShedCapacity), "The initial INVITE load-shed capacity must be positive.");
        _initialInviteLoadShedCapacity = initialInviteLoadShedCapacity ?? DefaultInitialInviteLoadShedCapacity;
        if (initialInviteAdmissionLifetime is not null)
        {
            // TotalMilliseconds is a double, so the upper bound is compared before the checked
            // cast. Fractions are truncated: a lifetime of 1.5 ms becomes 1 ms.
            if (initialInviteAdmissionLifetime.Value < TimeSpan.FromMilliseconds(1) || initialInviteAdmissionLifetime.Value.TotalMilliseconds > long.MaxValue)
                throw new ArgumentOutOfRangeException(nameof(initialInviteAdmissionLifetime), "The initial INVITE admission lifetime must be at least one millisecond.");
            _initialInviteAdmissionLifetimeMilliseconds = checked((long)initialInviteAdmissionLifetime.Value.TotalMilliseconds);
        }
        // Passing null keeps the TickCount64 delegate from the field initializer.
        _initialInviteAdmissionTickProvider = initialInviteAdmissionTickProvider ?? _initialInviteAdmissionTickProvider;
    }

    public bool IsRunning => Volatile.Read(ref _running) == 1;
    public int ActiveSessionCount => _sessions.Count;
    /// <summary>Gets the current number of RTP/RTCP port pairs allocated to active sessions.</summary>
    public int AllocatedPortCount => _portAllocator.AllocatedPortCount;
    /// <summary>Gets the number of observer events dropped because the bounded event queue was full.</summary>
    public long DroppedObservationCount => Interlocked.Read(ref _droppedObservationCount);
    /// <summary>Gets the number of SIP message diagnostics dropped by the bounded raw-message queue.</summary>
    public long DroppedSipMessageDiagnosticCount => Volatile.Read(ref _sipMessageDispatcher)?.DroppedCount ?? 0;

    /// <summary>
    /// Completes immediately when the server was never started, or when StopAsync has already
    /// released the observer dispatcher.
    /// </summary>
    public ValueTask DrainObservationsAsync(CancellationToken cancellationToken = default)
        => Volatile.Read(ref _observerDispatcher)?.DrainAsync(cancellationToken) ?? ValueTask.CompletedTask;

    /// <summary>
    /// Allowed only when no run or stop is in progress. Everything is first built into locals, so a
    /// failure part way leaves the fields null and rethrows, and a later retry is possible.
    /// </summary>
    public void Start()
    {
        ThrowIfDisposed();
        lock (_lifecycleGate)
        {
            if (Volatile.Read(ref _running) == 1)
                throw new InvalidOperationException("The SIPREC server is already running.");
            if (Volatile.Read(ref _stopping) == 1)
                throw new InvalidOperationException("The SIPREC server is still stopping.");

            SIPTransport? transport = null;
            SipRecObserverDispatcher? dispatcher = null;
            SipRecRawSipMessageDispatcher? sipMessageDispatcher = null;
            try
            {
                // Admission decisions from an earlier run are discarded, so a restart does not
                // reuse stale rejections or load-shed windows.
                ClearInitialInviteAdmissionCache();
                // The raw-message dispatcher is stored in the field before any channel exists,
                // because the channel wrappers installed by AddSipChannels read it for every
                // received message.
                sipMessageDispatcher = _sipMessageObserved is null ? null : new SipRecRawSipMessageDispatcher(_sipMessageObserved, 1024);
                _sipMessageDispatcher = sipMessageDispatcher;

                transport = new SIPTransport();
                AddSipChannels(transport);
                // Channels may already deliver requests here, but OnSipRequestAsync ignores them
                // until _running is set to 1 at the end of this block.
                transport.SIPTransportRequestReceived += OnSipRequestAsync;

                dispatcher = new SipRecObserverDispatcher(_observer, 1024);
                _transport = transport;
                _observerDispatcher = dispatcher;
                // The timer's first due time and its period are both the cleanup interval. The
                // static lambda receives the server through the state argument.
                _cleanupTimer = new Timer(
                    static state => ((SipRecServer)state!).CloseTimedOutSessions(),
                    this,
                    _options.SessionCleanupInterval,
                    _options.SessionCleanupInterval);
                // Written last, after every field is assigned, so request handlers and the timer
                // that test IsRunning never see a partly started server.
                Volatile.Write(ref _running, 1);
            }
            catch
            {
                // Unwinding mirrors construction: the transport is shut down and disposed, the
                // fields are cleared, and both dispatchers are disposed synchronously because
                // Start itself is synchronous.
                transport?.Shutdown();
                transport?.Dispose();
                _transport = null;
                _observerDispatcher = null;
                _sipMessageDispatcher = null;
                dispatcher?.DisposeAsync().AsTask().GetAwaiter().GetResult();
                sipMessageDispatcher?.DisposeAsync().AsTask().GetAwaiter().GetResult();
                throw;
            }
        }
    }

    /// <summary>
    /// Returns how many sessions this pass closed. It also trims expired admission entries, so the
    /// cleanup timer keeps the admission cache small too.
    /// </summary>
    public int CloseTimedOutSessions()
    {
        if (!IsRunning)
            return 0;
        TrimInitialInviteAdmissionCache(_initialInviteAdmissionTickProvider());

        var now = DateTimeOffset.UtcNow;
        var closed = 0;
        foreach (var item in _sessions)
        {
            var session = item.Value;

            // Before a confirmed RTP packet has been observed, ReceivedAt remains
            // the session age floor. An INVITE-only SIPREC session must not
            // receive an unbounded lifetime.
            var receivedWindowEndedAt = session.LastRtpAt ?? session.ReceivedAt;
            // Example: with a 60 s timeout, a session whose last RTP arrived 61 s ago is closed
            // with reason Timeout. A session whose INVITE came 61 s ago but which saw RTP 5 s ago
            // stays open.
            if (now - receivedWindowEndedAt <= _options.SessionTimeout)
                continue;
            // TryRemove lets only one of the timer, a BYE or StopAsync take the session; a thread
            // that loses the race just skips it.
            if (!_sessions.TryRemove(item.Key, out var active))
                continue;

            CloseSession(active, SipRecCallEndReason.Timeout, "Session timeout reached.");
            closed++;
        }

        return closed;
    }

    /// <summary>
    /// Only one stop runs at a time. A concurrent or repeated call returns at once, even before the
    /// first stop has finished.
    /// </summary>
    public async ValueTask StopAsync(CancellationToken cancellationToken = default)
    {
        if (Interlocked.CompareExchange(ref _stopping, 1, 0) != 0)
            return;

        // When the server was not running, the stopping flag is reset so Start can be called
        // again.
        if (Interlocked.Exchange(ref _running, 0) == 0)
        {
            Volatile.Write(ref _stopping, 0);
            return;
        }

        Timer? cleanupTimer;
        SIPTransport? transport;
        SipRecObserverDispatcher? observerDispatcher;
        SipRecRawSipMessageDispatcher? sipMessageDispatcher;
        // The timer, transport and raw-message dispatcher are detached here, but
        // _observerDispatcher is only read. It stays published so the CallEnded events raised
        // while sessions close below can still be queued before the dispatcher is stopped.
        lock (_lifecycleGate)
        {
            cleanupTimer = Interlocked.Exchange(ref _cleanupTimer, null);
            transport = Interlocked.Exchange(ref _transport, null);
            observerDispatcher = _observerDispatcher;
            sipMessageDispatcher = Interlocked.Exchange(ref _sipMessageDispatcher, null);
        }

        try
        {
            // Awaiting timer disposal waits for any cleanup callback already in progress before
            // sessions are swept.
            await DisposeTimerAsync(cleanupTimer).ConfigureAwait(false);

            if (transport is not null)
            {
                // The handler is removed and the transport shut down first, so new requests cannot
                // create sessions while the sweep below runs.
                transport.SIPTransportRequestReceived -= OnSipRequestAsync;
                transport.Shutdown();
            }

            // Every remaining session is closed with reason ServerStopping. TryRemove avoids
            // closing one that a concurrent BYE already took.
            foreach (var item in _sessions)
            {
                if (_sessions.TryRemove(item.Key, out var session))
                    CloseSession(session, SipRecCallEndReason.ServerStopping, "SIPREC server stopped.");
            }

            transport?.Dispose();

            // The observer dispatcher is stopped only after the sweep, using the caller's token,
            // so observers receive the end events produced above.
            if (observerDispatcher is not null)
                await observerDispatcher.StopAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            if (sipMessageDispatcher is not null)
                await sipMessageDispatcher.DisposeAsync().ConfigureAwait(false);

            // The field is cleared only if it still holds this run's dispatcher, so a dispatcher
            // installed by a later Start is not wiped.
            lock (_lifecycleGate)
            {
                if (ReferenceEquals(_observerDispatcher, observerDispatcher))
                    _observerDispatcher = null;
            }
            // Cleared last, so Start refuses to run until every resource of this run has been
            // released.
            Volatile.Write(ref _stopping, 0);
        }
    }

    /// <summary>
    /// The disposed flag is set only once, and later Start calls throw ObjectDisposedException;
    /// disposal itself is a stop.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;
        await StopAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Binds UDP and TCP on the SIP port for all IPv4 addresses and adds IPv6 counterparts when the
    /// OS reports support. When a TLS listener is configured, TLS channels are added on its port as
    /// well. IPv4 and IPv4 TLS failures propagate and make Start fail.
    /// </summary>
    private void AddSipChannels(SIPTransport transport)
    {
        var ipv4 = new IPEndPoint(IPAddress.Any, _options.SipListenPort);
        var ipv6 = new IPEndPoint(IPAddress.IPv6Any, _options.SipListenPort);

        AddSipChannel(transport, new SIPUDPChannel(ipv4, false));
        AddSipChannel(transport, new SIPTCPChannel(ipv4, false));

        // IPv6 can be disabled on the host. Keep IPv4 SIPREC operational in
        // that environment instead of failing endpoint construction.
        if (Socket.OSSupportsIPv6)
        {
            TryAddIpv6Channel(transport, () => new SIPUDPChannel(ipv6, false));
            TryAddIpv6Channel(transport, () => new SIPTCPChannel(ipv6, false));
        }

        var tls = _options.TlsListener;
        if (tls is null) return;
        AddSipChannel(transport, new SIPTLSChannel(
            tls.Certificate,
            new IPEndPoint(IPAddress.Any, tls.ListenPort),
            false,
            null,
            null));
        if (Socket.OSSupportsIPv6)
            TryAddIpv6Channel(transport, () => new SIPTLSChannel(
                tls.Certificate,
                new IPEndPoint(IPAddress.IPv6Any, tls.ListenPort),
                false,
                null,
                null));
    }

    /// <summary>
    /// Only SocketException is swallowed; any other failure while creating or adding an IPv6
    /// channel still aborts Start.
    /// </summary>
    private void TryAddIpv6Channel(SIPTransport transport, Func<SIPChannel> createChannel)
    {
        try
        {
            AddSipChannel(transport, createChannel());
        }
        catch (SocketException)
        {
            // Some container/CI hosts report IPv6 support but refuse the
            // IPEndPoint representation of [::]:port. IPv4 SIP transport is
            // authoritative for this server, so IPv6 remains optional.
        }
    }

    /// <summary>
    /// The sanitizer is installed after the channel is added. It replaces whatever
    /// SIPMessageReceived callback is set at that point and chains to it.
    /// </summary>
    private void AddSipChannel(SIPTransport transport, SIPChannel channel)
    {
        transport.AddSIPChannel(channel);
        WrapChannelWithSanitizer(channel);
    }

    /// <summary>
    /// Sanitize inbound SIP messages before SIPSorcery's parser sees them.
    ///
    /// Two defenses, applied at the SIPMessageReceived seam:
    ///
    /// <list type="number">
    /// <item><description>Strip the legacy RFC 4244 "History-Info" header. Some
    /// recapture producers (e.g. recapture v3.0.3)
    /// emit History-Info with characters SIPSorcery rejects, causing it to
    /// silently drop the entire INVITE. We don't use History-Info for
    /// routing, so dropping it on the first byte of every received message
    /// is safe.</description></item>
    ///
    /// <item><description>Combine multiple Call-Info headers. SIPSorcery's
    /// SIPCallInfoHeader stores a single value with no comma support (unlike
    /// SIPViaHeader, which has a Via list). Real-world clients (recapture v3.2.0,
    /// and the RFC 7904 vendor variant generically) emit one Call-Info per
    /// metadata item. The first occurrence is preserved; every additional
    /// occurrence is removed from the inbound wire and recorded for a
    /// SIPSorcery-bypass lookup later in the pipeline.</description></item>
    /// </list>
    /// </summary>
    private void WrapChannelWithSanitizer(SIPChannel channel)
    {
        // The callback already set on the channel is captured once, and the wrapper must call it
        // or the transport never sees the message.
        var original = channel.SIPMessageReceived;
        channel.SIPMessageReceived = (source, localEndPoint, remoteEndPoint, buffer) =>
        {
            var sanitized = SolleVia.SipRec.Core.Parsing.SipMessageSanitizer.StripHistoryInfoHeader(buffer);
            // Diagnostics receive the bytes after History-Info stripping but before Call-Info
            // combining, so observers see every Call-Info line as it arrived while SIPSorcery sees
            // the combined form.
            ReportSipMessage(sanitized, SipRecRawSipMessageDirection.Incoming);
            return original(source, localEndPoint, remoteEndPoint,
                SolleVia.SipRec.Core.Parsing.SipMessageSanitizer.CombineCallInfoHeaders(sanitized));
        };
    }

    /// <summary>
    /// Skipped when diagnostics are not configured or have been released by StopAsync, and for
    /// empty buffers. TryPublish may still drop the message when its bounded queue is full.
    /// </summary>
    private void ReportSipMessage(ReadOnlyMemory<byte> rawSipMessage, SipRecRawSipMessageDirection direction)
    {
        var dispatcher = Volatile.Read(ref _sipMessageDispatcher);
        if (dispatcher is null || rawSipMessage.IsEmpty)
            return;
        dispatcher.TryPublish(rawSipMessage, DateTimeOffset.UtcNow, direction);
    }

    /// <summary>
    /// Resolves a concrete local address for the request, then dispatches by method. Any exception
    /// is logged and, while the server still runs, answered with 500. In that case no raw signaling
    /// observation is published, because that step follows the handler inside the try.
    /// </summary>
    private async Task OnSipRequestAsync(SIPEndPoint localEndPoint, SIPEndPoint remoteEndPoint, SIPRequest request)
    {
        if (!IsRunning)
            return;

        try
        {
            // Resolved once and used both for handling and for the signaling observation, so both
            // report the same address even when the listener is a wildcard.
            var requestLocalEndPoint = ResolveRequestLocalEndPoint(request, localEndPoint, remoteEndPoint);

            switch (request.Method)
            {
                case SIPMethodsEnum.INVITE:
                    await HandleInviteAsync(requestLocalEndPoint, remoteEndPoint, request).ConfigureAwait(false);
                    break;
                case SIPMethodsEnum.BYE:
                    await HandleByeAsync(request).ConfigureAwait(false);
                    break;
                case SIPMethodsEnum.ACK:
                    HandleAck(request);
                    break;
                case SIPMethodsEnum.OPTIONS:
                    await HandleOptionsAndTrackInDialogCSeqAsync(request).ConfigureAwait(false);
                    break;
                default:
                    // Methods other than INVITE, BYE, ACK and OPTIONS get 405; ACK produces no
                    // response at all.
                    await SendResponseAsync(request, SIPResponseStatusCodesEnum.MethodNotAllowed).ConfigureAwait(false);
                    break;
            }

            // Published after handling, whatever response was sent, so observers also see rejected
            // INVITEs and BYEs for unknown dialogs.
            if (_options.EmitRawSignalingObservations && request.Method is SIPMethodsEnum.INVITE or SIPMethodsEnum.BYE)
                Publish(new SipRecSignalingReceived(request.Header.CallId, request.Method.ToString(), Encoding.UTF8.GetBytes(request.ToString()), CreateSignalingInfo(requestLocalEndPoint, remoteEndPoint, request), DateTimeOffset.UtcNow));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "SIPREC request processing failed; sending 500 when possible. CallId={CallId}, Method={Method}, CSeq={CSeq}", request.Header.CallId, request.Method, request.Header.CSeq);
            if (IsRunning)
                await SendResponseAsync(request, SIPResponseStatusCodesEnum.InternalServerError).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// An INVITE without a To-tag is an initial INVITE and carries an admission context and a
    /// transaction key. With a To-tag it can only be a re-INVITE for a known session. A new session
    /// goes through admission, parsing, the SRTP policy, port allocation, the answer SDP, insertion
    /// into _sessions and then 200 OK. Each failure undoes what the earlier steps allocated.
    /// </summary>
    private async Task HandleInviteAsync(SIPEndPoint localEndPoint, SIPEndPoint remoteEndPoint, SIPRequest request)
    {
        var callId = request.Header.CallId;
        SipRecCallAdmissionContext? admissionContext = null;
        if (string.IsNullOrWhiteSpace(request.Header.To.ToTag))
        {
            admissionContext = new SipRecCallAdmissionContext(callId, CreateSignalingInfo(localEndPoint, remoteEndPoint, request), DateTimeOffset.UtcNow);
        }
        var initialInviteTransactionKey = string.IsNullOrWhiteSpace(request.Header.To.ToTag) ? CreateInitialInviteTransactionKey(request, admissionContext!) : (InitialInviteTransactionKey?)null;
        // For a known Call-ID, a genuine retransmission of the original INVITE skips admission and
        // gets the stored answer. A different initial INVITE reusing the Call-ID still goes
        // through admission, so a policy rejection wins over the 481 it would otherwise get.
        if (_sessions.TryGetValue(callId, out var existingSession))
        {
            if (initialInviteTransactionKey is { } retransmissionKey
                && !existingSession.IsInitialInviteRetransmission(request.Header.CSeq, request.Header.From.FromTag, request.Header.To.ToTag, retransmissionKey)
                && _admissionPolicy is not null)
            {
                var cachedAdmission = GetOrEvaluateInitialInviteAdmission(retransmissionKey, admissionContext!);
                if (cachedAdmission.RejectionStatus is { } rejection)
                {
                    await SendResponseAsync(request, rejection).ConfigureAwait(false);
                    return;
                }
            }

            await HandleExistingInviteAsync(existingSession, localEndPoint, remoteEndPoint, request, initialInviteTransactionKey).ConfigureAwait(false);
            return;
        }

        // A To-tag with no matching session names no dialog this server knows, so 481 is returned.
        if (initialInviteTransactionKey is not { } cacheKey)
        {
            await SendResponseAsync(request, SIPResponseStatusCodesEnum.CallLegTransactionDoesNotExist).ConfigureAwait(false);
            return;
        }

        if (_admissionPolicy is not null)
        {
            var cachedAdmission = GetOrEvaluateInitialInviteAdmission(cacheKey, admissionContext!);
            if (cachedAdmission.RejectionStatus is { } rejection)
            {
                await SendResponseAsync(request, rejection).ConfigureAwait(false);
                return;
            }
        }

        var session = CreateSession(localEndPoint, remoteEndPoint, request, cacheKey);
        // Checked before any ports are allocated, so a 488 costs no sockets. Parsing has created
        // ActiveMedia objects, but none has a channel yet.
        if (!SatisfiesSrtpPolicy(session.MediaByKey.Values, request.Header.CallId))
        {
            await SendResponseAsync(request, SIPResponseStatusCodesEnum.NotAcceptableHere).ConfigureAwait(false);
            return;
        }

        try
        {
            // If allocation throws part way, streams that already received ports are released by
            // CloseSessionResources before the error reaches OnSipRequestAsync.
            AllocateAndStartNewMedia(session);
        }
        catch
        {
            CloseSessionResources(session);
            throw;
        }

        var responseSdp = CreateResponseSdp(session);
        // The answer and local endpoint are stored before the session becomes visible, so a
        // retransmitted INVITE arriving right after insertion gets the same SDP.
        session.SetInitialInviteResponse(responseSdp, localEndPoint);

        ActiveSession? existing = null;
        var added = false;
        lock (_lifecycleGate)
        {
            // Insertion happens under _lifecycleGate, and only while running and not stopping.
            // StopAsync sets _stopping before entering this gate, so either the session is in the
            // map before the stop sweep or it is never added.
            if (IsRunning && Volatile.Read(ref _stopping) == 0)
            {
                added = _sessions.TryAdd(callId, session);
                if (!added)
                {
                    _sessions.TryGetValue(callId, out existing);
                }
                else
                {
                    Publish(new SipRecCallOpened(session.Snapshot, DateTimeOffset.UtcNow));
                }
            }
        }

        // Lost the TryAdd race to a concurrent INVITE with the same Call-ID. This attempt's ports
        // are released, and the request is handled against the winning session, normally as a
        // retransmission.
        if (!added)
        {
            CloseSessionResources(session);
            if (existing is not null)
            {
                await HandleExistingInviteAsync(existing, localEndPoint, remoteEndPoint, request, initialInviteTransactionKey).ConfigureAwait(false);
                return;
            }

            // Not added because the server stopped; no response is sent, since SendResponseAsync
            // would skip it anyway.
            if (!IsRunning)
                return;
            throw new InvalidOperationException("A SIPREC session was added and removed concurrently for the same Call-ID.");
        }

        try
        {
            await SendOkAsync(request, session, responseSdp, localEndPoint).ConfigureAwait(false);
        }
        catch
        {
            // Removal by key and value only takes this exact instance. The session is then closed
            // with reason Error, so observers see an end event for the open event already
            // published.
            if (_sessions.TryRemove(new KeyValuePair<string, ActiveSession>(callId, session)))
                CloseSession(session, SipRecCallEndReason.Error, "Unable to initialize SIPREC media.");
            throw;
        }
    }

    /// <summary>
    /// Maps each policy rejection to its SIP status: BadRequest to 400, Forbidden to 403, NotFound
    /// to 404 and ServiceUnavailable to 503. An unknown value throws, which OnSipRequestAsync turns
    /// into a 500.
    /// </summary>
    private static SIPResponseStatusCodesEnum MapAdmissionRejection(SipRecCallAdmissionRejection rejection) => rejection switch
    {
        SipRecCallAdmissionRejection.BadRequest => SIPResponseStatusCodesEnum.BadRequest,
        SipRecCallAdmissionRejection.Forbidden => SIPResponseStatusCodesEnum.Forbidden,
        SipRecCallAdmissionRejection.NotFound => SIPResponseStatusCodesEnum.NotFound,
        SipRecCallAdmissionRejection.ServiceUnavailable => SIPResponseStatusCodesEnum.ServiceUnavailable,
        _ => throw new ArgumentOutOfRangeException(nameof(rejection), rejection, "Unknown SIPREC admission rejection.")
    };

    /// <summary>
    /// Looks up or creates the cached decision for one initial-INVITE transaction under
    /// _initialInviteAdmissionGate. The policy then runs outside the gate through the entry's Lazy,
    /// so a slow policy does not block other transactions and concurrent retransmissions share one
    /// evaluation. When no new entry can be cached, the result is Overloaded (503) and the policy
    /// is not called.
    /// </summary>
    private InitialInviteAdmissionResult GetOrEvaluateInitialInviteAdmission(InitialInviteTransactionKey key, SipRecCallAdmissionContext context)
    {
        InitialInviteAdmissionCacheEntry? cacheEntry = null;
        var loadShed = false;
        var boundedCapacityReached = false;
        var queueCapacityReached = false;
        var loadShedUntil = 0L;
        lock (_initialInviteAdmissionGate)
        {
            var now = _initialInviteAdmissionTickProvider();
            TrimInitialInviteAdmissionCacheCore(now);
            // An expired entry found here is removed and treated as a miss, so the transaction
            // does not reuse its old decision.
            if (_initialInviteAdmissionCache.TryGetValue(key, out var existing))
            {
                // One-second rounding may retain an entry for at most the
                // requested 999 ms, but must never use it after 1000 ms.
                if (!existing.IsExpired(now))
                {
                    cacheEntry = existing;
                }
                else
                {
                    RemoveInitialInviteAdmissionEntry(key, existing);
                }
            }

            if (cacheEntry is null)
            {
                // A prior eviction or queue-capacity rejection must cover its
                // exact retransmission window. Otherwise already-sent
                // transactions could bypass the advertised overload response.
                if (_initialInviteLoadShedCache.TryGetValue(key, out var existingLoadShed) && !existingLoadShed.IsExpired(now))
                {
                    loadShed = true;
                }
                else if (now < _initialInviteUntrackedLoadShedUntil)
                {
                    // The cache has previously evicted a live transaction.
                    // A cache miss is therefore not proof of absence, so the
                    // overload response remains authoritative until any
                    // transaction that may have lost its cache entry expires.
                    loadShed = true;
                    if (!TryCacheInitialInviteLoadShed(key, now))
                        _initialInviteUntrackedLoadShedUntil = now + _initialInviteAdmissionLifetimeMilliseconds;
                }
                else if (_initialInviteAdmissionCache.Count >= _initialInviteAdmissionCapacity)
                {
                    // All other transactions are still inside their advertised
                    // retransmission lifetime, so evicting one of their cached
                    // decisions could let it escape an earlier overload
                    // rejection before its first response has been sent.
                    loadShed = true;
                    // True only for the first overload while the load-shed cache is empty, so the
                    // capacity warning below is logged once per overload episode rather than for
                    // every INVITE.
                    queueCapacityReached = _initialInviteLoadShedCache.IsEmpty;
                    if (!TryCacheInitialInviteLoadShed(key, now))
                    {
                        boundedCapacityReached = true;
                        _initialInviteUntrackedLoadShedUntil = now + _initialInviteAdmissionLifetimeMilliseconds;
                        loadShedUntil = _initialInviteUntrackedLoadShedUntil;
                    }
                }
                else
                {
                    // The factory is stored but not run here; reading Result.Value after the lock
                    // runs it at most once per entry. Example: with the default 32,000 ms
                    // lifetime, an entry added at tick 1,000 expires at 33,000, and
                    // IsExpired(33,000) is already true.
                    cacheEntry = new InitialInviteAdmissionCacheEntry(
                        now + _initialInviteAdmissionLifetimeMilliseconds,
                        () => EvaluateInitialInviteAdmission(context));
                    // A live entry for this key would have been returned above under the same
                    // gate. The queue item carries the entry itself, so trimming later removes
                    // exactly this one.
                    _initialInviteAdmissionCache.TryAdd(key, cacheEntry);
                    _initialInviteAdmissionOrder.Enqueue(new(key, cacheEntry));
                }
            }
        }

        if (queueCapacityReached)
            _logger.LogWarning("SIPREC admission replay cache reached its {Capacity} transaction limit; rejecting uncached initial INVITEs with 503 for the retransmission window.", _initialInviteAdmissionCapacity);
        if (boundedCapacityReached)
            _logger.LogWarning("SIPREC admission load-shed replay cache reached its {Capacity} transaction limit; rejecting admission cache misses with 503 until tick {LoadShedUntil} because some transaction identities cannot be retained.", _initialInviteLoadShedCapacity, loadShedUntil);
        // Every load-shed path leaves cacheEntry null, so Overloaded is returned without touching
        // it.
        return loadShed ? InitialInviteAdmissionResult.Overloaded : cacheEntry!.Result.Value;
    }

    /// <summary>
    /// Runs the admission policy for one transaction. A throwing policy, or a decision that is
    /// neither accepted nor carries a rejection, becomes a cached 500 rather than an exception.
    /// Retransmissions of that transaction then also get 500 until the entry expires.
    /// </summary>
    private InitialInviteAdmissionResult EvaluateInitialInviteAdmission(SipRecCallAdmissionContext context)
    {
        SipRecCallAdmissionDecision decision;
        try
        {
            decision = _admissionPolicy!.Evaluate(context);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "SIPREC admission policy failed. CallId={CallId}, RequestUriHost={RequestUriHost}, SourceAddress={SourceAddress}", context.CallId, context.Signaling.RequestUriHost, context.Signaling.SourceAddress);
            return new InitialInviteAdmissionResult(SIPResponseStatusCodesEnum.InternalServerError);
        }

        if (decision.IsAccepted)
            return InitialInviteAdmissionResult.Accepted;

        if (decision.Rejection is not { } rejection)
        {
            _logger.LogError("SIPREC admission policy returned an invalid rejection. CallId={CallId}, RequestUriHost={RequestUriHost}, SourceAddress={SourceAddress}", context.CallId, context.Signaling.RequestUriHost, context.Signaling.SourceAddress);
            return new InitialInviteAdmissionResult(SIPResponseStatusCodesEnum.InternalServerError);
        }

        _logger.LogInformation("Rejecting new SIPREC dialog before allocation. CallId={CallId}, RequestUriHost={RequestUriHost}, SourceAddress={SourceAddress}, Rejection={Rejection}, Reason={Reason}", context.CallId, context.Signaling.RequestUriHost, context.Signaling.SourceAddress, rejection, decision.Reason);
        return new InitialInviteAdmissionResult(MapAdmissionRejection(rejection));
    }

    /// <summary>
    /// A null RejectionStatus means accepted; any value is the SIP status to send instead of
    /// creating a session.
    /// </summary>
    private readonly record struct InitialInviteAdmissionResult(SIPResponseStatusCodesEnum? RejectionStatus)
    {
        public static InitialInviteAdmissionResult Accepted { get; } = new(null);
        public static InitialInviteAdmissionResult Overloaded { get; } = new(SIPResponseStatusCodesEnum.ServiceUnavailable);
    }

    /// <summary>
    /// Identifies an initial-INVITE server transaction. Fields the chosen form does not use stay
    /// null or 0. PolicyInputs is always part of equality, so the same transaction identifiers
    /// arriving from a different source or destination do not share a cached decision.
    /// </summary>
    private readonly record struct InitialInviteTransactionKey(
        string? Branch,
        string? SentBy,
        string? RequestUri,
        string? FromTag,
        string? ToTag,
        string? CallId,
        int CSeq,
        string? LegacyVia,
        InitialInviteAdmissionPolicyInputs PolicyInputs);

    /// <summary>
    /// The signaling fields given to the admission policy, captured as plain values so two contexts
    /// with equal inputs compare equal inside the key.
    /// </summary>
    private readonly record struct InitialInviteAdmissionPolicyInputs(
        string CallId,
        string? RequestUriHost,
        IPAddress? SourceAddress,
        int SourcePort,
        IPAddress? DestinationAddress,
        int DestinationPort)
    {
        public static InitialInviteAdmissionPolicyInputs From(SipRecCallAdmissionContext context) =>
            new(context.CallId, context.Signaling.RequestUriHost, context.Signaling.SourceAddress, context.Signaling.SourcePort, context.Signaling.DestinationAddress, context.Signaling.DestinationPort);
    }

    /// <summary>
    /// A magic-cookie branch gives the branch form of the key: the branch plus the lowercased top
    /// Via text before its first semicolon. Any other branch gives a fallback key from the
    /// Request-URI, tags, Call-ID, CSeq number and the whole top Via text.
    /// </summary>
    private static InitialInviteTransactionKey CreateInitialInviteTransactionKey(SIPRequest request, SipRecCallAdmissionContext context)
    {
        var topVia = request.Header.Vias.TopViaHeader;
        var branch = topVia?.Branch?.Trim();
        var legacyVia = topVia?.ToString()?.Trim();
        var policyInputs = InitialInviteAdmissionPolicyInputs.From(context);

        // With the RFC 3261 magic cookie, the top Via branch together with
        // its sent-by value identifies the server transaction.
        if (!string.IsNullOrWhiteSpace(branch) && branch.StartsWith("z9hG4bK", StringComparison.OrdinalIgnoreCase))
        {
            var semicolonIndex = legacyVia?.IndexOf(';') ?? -1;
            // Example: if the top Via text is "SIP/2.0/UDP Host.example:5060;branch=z9hG4bK1", the
            // sent-by part becomes "sip/2.0/udp host.example:5060". The same branch from another
            // sender therefore forms a different key.
            var sentByValue = semicolonIndex >= 0 ? legacyVia![..semicolonIndex] : legacyVia;
            return new(branch, sentByValue?.ToLowerInvariant(), null, null, null, null, 0, null, policyInputs);
        }

        // An initial INVITE has no To-tag, so this form relies on From-tag, Call-ID, CSeq,
        // Request-URI and Via to tell transactions apart.
        return new(null, null, request.URI?.ToString(), request.Header.From.FromTag, request.Header.To.ToTag, request.Header.CallId, request.Header.CSeq, legacyVia, policyInputs);
    }

    /// <summary>
    /// Holds one cached decision and its absolute expiry tick. In ExecutionAndPublication mode the
    /// Lazy lets many threads read Result.Value while the policy runs once, and an exception from
    /// the factory is cached and rethrown to every reader.
    /// </summary>
    private sealed class InitialInviteAdmissionCacheEntry
    {
        public InitialInviteAdmissionCacheEntry(long expiresAt, Func<InitialInviteAdmissionResult> resultFactory)
        {
            ExpiresAt = expiresAt;
            Result = new Lazy<InitialInviteAdmissionResult>(resultFactory, LazyThreadSafetyMode.ExecutionAndPublication);
        }

        public long ExpiresAt { get; }
        public Lazy<InitialInviteAdmissionResult> Result { get; }

        /// <summary>
        /// Expiry is inclusive: at tick ExpiresAt the entry already counts as expired.
        /// </summary>
        public bool IsExpired(long now) => now >= ExpiresAt;
    }

    private readonly record struct InitialInviteAdmissionCacheItem(InitialInviteTransactionKey Key, InitialInviteAdmissionCacheEntry Entry);

    /// <summary>
    /// Only the expiry matters: a live entry means the transaction must keep receiving 503.
    /// </summary>
    private sealed class InitialInviteLoadShedCacheEntry
    {
        public InitialInviteLoadShedCacheEntry(long expiresAt) => ExpiresAt = expiresAt;
        public long ExpiresAt { get; }
        public bool IsExpired(long now) => now >= ExpiresAt;
    }

    private readonly record struct InitialInviteLoadShedCacheItem(InitialInviteTransactionKey Key, InitialInviteLoadShedCacheEntry Entry);

    /// <summary>
    /// Locking wrapper used by the cleanup timer; callers that already hold the gate use the Core
    /// variant.
    /// </summary>
    private void TrimInitialInviteAdmissionCache(long now)
    {
        lock (_initialInviteAdmissionGate)
            TrimInitialInviteAdmissionCacheCore(now);
    }

    /// <summary>
    /// Pops expired items from each queue head and stops at the first live one. Removal passes the
    /// queued entry as well as the key, so an item whose key has since been given a newer entry
    /// leaves that newer entry in place.
    /// </summary>
    private void TrimInitialInviteAdmissionCacheCore(long now)
    {
        while (_initialInviteAdmissionOrder.TryPeek(out var item)
            && item.Entry.IsExpired(now)
            && _initialInviteAdmissionOrder.TryDequeue(out item))
        {
            RemoveInitialInviteAdmissionEntry(item.Key, item.Entry);
        }
        while (_initialInviteLoadShedOrder.TryPeek(out var item) && item.Entry.IsExpired(now) && _initialInviteLoadShedOrder.TryDequeue(out item))
            RemoveInitialInviteLoadShedEntry(item.Key, item.Entry);
    }

    /// <summary>
    /// Returns false when the load-shed cache is full or already holds the key; callers then fall
    /// back to the untracked load-shed window.
    /// </summary>
    private bool TryCacheInitialInviteLoadShed(InitialInviteTransactionKey key, long now)
    {
        if (_initialInviteLoadShedCache.Count >= _initialInviteLoadShedCapacity)
            return false;

        var entry = new InitialInviteLoadShedCacheEntry(now + _initialInviteAdmissionLifetimeMilliseconds);
        if (!_initialInviteLoadShedCache.TryAdd(key, entry))
            return false;
        _initialInviteLoadShedOrder.Enqueue(new(key, entry));
        return true;
    }

    /// <summary>
    /// Called from Start under the lifecycle lock, before any channel exists.
    /// </summary>
    private void ClearInitialInviteAdmissionCache()
    {
        lock (_initialInviteAdmissionGate)
        {
            _initialInviteAdmissionCache.Clear();
            _initialInviteAdmissionOrder.Clear();
            _initialInviteLoadShedCache.Clear();
            _initialInviteLoadShedOrder.Clear();
            _initialInviteUntrackedLoadShedUntil = 0;
        }
    }

    private void RemoveInitialInviteAdmissionEntry(InitialInviteTransactionKey key, InitialInviteAdmissionCacheEntry entry)
        => _initialInviteAdmissionCache.TryRemove(new KeyValuePair<InitialInviteTransactionKey, InitialInviteAdmissionCacheEntry>(key, entry));

    private void RemoveInitialInviteLoadShedEntry(InitialInviteTransactionKey key, InitialInviteLoadShedCacheEntry entry)
        => _initialInviteLoadShedCache.TryRemove(new KeyValuePair<InitialInviteTransactionKey, InitialInviteLoadShedCacheEntry>(key, entry));

    /// <summary>
    /// Handles an INVITE for a Call-ID that already has a session. A closed session, or a request
    /// that fits neither the original INVITE transaction nor the dialog, gets 481. A retransmitted
    /// initial INVITE gets the stored 200 OK; anything else goes to re-INVITE processing.
    /// </summary>
    private async Task HandleExistingInviteAsync(ActiveSession session, SIPEndPoint localEndPoint, SIPEndPoint remoteEndPoint, SIPRequest request, InitialInviteTransactionKey? initialInviteTransactionKey = null)
    {
        if (session.IsClosed)
        {
            await SendResponseAsync(request, SIPResponseStatusCodesEnum.CallLegTransactionDoesNotExist).ConfigureAwait(false);
            return;
        }

        if (initialInviteTransactionKey is { } retransmissionKey)
        {
            if (!session.IsInitialInviteRetransmission(request.Header.CSeq, request.Header.From.FromTag, request.Header.To.ToTag, retransmissionKey))
            {
                await SendResponseAsync(request, SIPResponseStatusCodesEnum.CallLegTransactionDoesNotExist).ConfigureAwait(false);
                return;
            }
            // The stored SDP and local endpoint make the retransmitted 200 OK repeat the first
            // answer. CreateResponseSdp and the current endpoint are used only when nothing was
            // stored.
            await SendOkAsync(request, session, session.InitialInviteResponseSdp ?? CreateResponseSdp(session), session.InitialInviteLocalEndPoint ?? localEndPoint).ConfigureAwait(false);
            return;
        }

        if (!session.MatchesDialog(request.Header.From.FromTag, request.Header.To.ToTag))
        {
            await SendResponseAsync(request, SIPResponseStatusCodesEnum.CallLegTransactionDoesNotExist).ConfigureAwait(false);
            return;
        }

        await HandleReinviteAsync(session, localEndPoint, remoteEndPoint, request).ConfigureAwait(false);
    }

    /// <summary>
    /// Applies a re-INVITE under the session Gate. It first recognizes retransmissions of the last
    /// answered or rejected re-INVITE, then enforces CSeq order, then parses the offer against a
    /// saved copy of the session. Any rejection or exception restores the previous media, keys and
    /// snapshot. The response is chosen inside the lock and sent after it.
    /// </summary>
    private async Task HandleReinviteAsync(ActiveSession session, SIPEndPoint localEndPoint, SIPEndPoint remoteEndPoint, SIPRequest request)
    {
        string? responseSdp = null;
        SIPEndPoint? responseLocalEndPoint = null;
        SIPResponseStatusCodesEnum? rejectionStatus = null;
        lock (session.Gate)
        {
            // Re-checked under the Gate because a BYE, timeout or stop may have closed or replaced
            // the session since it was looked up. If any check fails, no branch runs and the
            // request gets 481.
            if (!session.IsClosed && _sessions.TryGetValue(session.CallId, out var activeSession) && ReferenceEquals(activeSession, session) && session.MatchesDialog(request.Header.From.FromTag, request.Header.To.ToTag))
            {
                if (session.IsReinviteRetransmission(request.Header.CSeq, request.Header.From.FromTag, request.Header.To.ToTag))
                {
                    responseSdp = session.LastReinviteResponseSdp;
                    responseLocalEndPoint = session.LastReinviteLocalEndPoint;
                }
                else if (session.TryGetCachedReinviteRejection(request.Header.CSeq, request.Header.From.FromTag, request.Header.To.ToTag, out var cachedRejection))
                {
                    rejectionStatus = cachedRejection;
                }
                else if (session.CheckAndAdvanceRemoteCSeq(request.Header.CSeq, request.Method) != DialogRequestCSeqStatus.Accepted)
                {
                    rejectionStatus = SIPResponseStatusCodesEnum.InternalServerError;
                }
                else
                {
                    // ParseSessionDescription mutates the existing ActiveMedia objects in place
                    // through WithDescription, so their state must be captured before parsing for
                    // Restore to work.
                    var priorState = session.CreateState();
                    var priorMedia = priorState.MediaByKey.Values.ToArray();
                    try
                    {
                        var parsed = ParseSessionDescription(localEndPoint, remoteEndPoint, request, session, DateTimeOffset.UtcNow);
                        if (!SatisfiesSrtpPolicy(parsed.Media.Values, session.CallId))
                        {
                            rejectionStatus = SIPResponseStatusCodesEnum.NotAcceptableHere;
                            session.Restore(priorState);
                            // The rejection is cached by CSeq and tags. A retransmitted copy then
                            // gets the same 488 without re-parsing, even though its CSeq would no
                            // longer pass the order check.
                            session.SetReinviteRejection(request.Header.CSeq, request.Header.From.FromTag, request.Header.To.ToTag, rejectionStatus.Value);
                        }
                        else
                        {
                            // Staged keys become active only after the SRTP policy passes;
                            // committing them also arms any retiring or upgrade grace window for
                            // packets still in flight.
                            foreach (var media in parsed.Media.Values)
                                media.CommitPendingCrypto();
                            // Keeps the previous address family when the request arrived over a
                            // different family but enabled media already own channels, because
                            // those sockets stay bound to the old family. Example: a session on
                            // IPv4 with open RTP channels that receives a re-INVITE over IPv6
                            // keeps answering with its IPv4 address.
                            var advertisedAddress = ResolveAdvertisedAddress(localEndPoint);
                            var effectiveLocalAddress = advertisedAddress.AddressFamily == session.EffectiveLocalAddress.AddressFamily
                                || !parsed.Media.Values.Any(media => !media.IsDisabled && media.RtpChannel is not null)
                                ? advertisedAddress
                                : session.EffectiveLocalAddress;
                            session.Update(parsed.Snapshot, parsed.Media, parsed.MediaOrder, remoteEndPoint, localEndPoint, effectiveLocalAddress);
                            // New streams are opened before omitted and disabled ones are closed.
                            // A throw here reaches the catch below, which closes only the channels
                            // this re-INVITE created.
                            AllocateAndStartNewMedia(session);
                            // An offer with no m= lines carries the old media over, so in that
                            // case nothing counts as omitted.
                            if (parsed.HasMediaDescription)
                                CloseOmittedMedia(priorMedia, session);
                            CloseDisabledMedia(session);
                            responseSdp = CreateResponseSdp(session);
                            responseLocalEndPoint = localEndPoint;
                            // The answer is remembered by CSeq and tags, so a retransmitted
                            // re-INVITE gets the same SDP from the retransmission branch above.
                            session.SetReinviteResponse(request.Header.CSeq, request.Header.From.FromTag, request.Header.To.ToTag, responseSdp, localEndPoint);
                            Publish(new SipRecCallUpdated(session.Snapshot, session.NextSequence(), DateTimeOffset.UtcNow, SipRecCallUpdateKind.Reinvite));
                        }
                    }
                    catch
                    {
                        // CloseCandidateMedia must run before Restore, while MediaByKey still
                        // holds the new dictionary containing the streams this attempt opened.
                        CloseCandidateMedia(session, priorState);
                        session.Restore(priorState);
                        throw;
                    }
                }
            }
        }

        // Responses are sent outside the session gate so a blocked socket
        // cannot stall a genuine teardown request.
        if (rejectionStatus is { } status)
            await SendResponseAsync(request, status).ConfigureAwait(false);
        else if (responseSdp is null || responseLocalEndPoint is null)
            await SendResponseAsync(request, SIPResponseStatusCodesEnum.CallLegTransactionDoesNotExist).ConfigureAwait(false);
        else await SendOkAsync(request, session, responseSdp, responseLocalEndPoint).ConfigureAwait(false);
    }

    /// <summary>
    /// Tears down a session on BYE. Only a BYE that matches the dialog tags and carries a higher
    /// CSeq than any seen removes the session. A BYE the CSeq check classes as a retransmission
    /// gets 200 without a second teardown, an out-of-order one gets 500, and anything else gets
    /// 481.
    /// </summary>
    private async Task HandleByeAsync(SIPRequest request)
    {
        if (!_sessions.TryGetValue(request.Header.CallId, out var session))
        {
            await SendResponseAsync(request, SIPResponseStatusCodesEnum.CallLegTransactionDoesNotExist).ConfigureAwait(false);
            return;
        }

        var removed = false;
        DialogRequestCSeqStatus? cSeqStatus = null;
        lock (session.Gate)
        {
            if (!session.IsClosed && session.MatchesDialog(request.Header.From.FromTag, request.Header.To.ToTag))
            {
                // Removal happens under the Gate in the same step as the CSeq advance, so a
                // concurrent re-INVITE on this session either finishes first or finds it missing
                // from _sessions.
                cSeqStatus = session.CheckAndAdvanceRemoteCSeq(request.Header.CSeq, request.Method);
                if (cSeqStatus == DialogRequestCSeqStatus.Accepted)
                    removed = _sessions.TryRemove(new KeyValuePair<string, ActiveSession>(session.CallId, session));
            }
        }

        if (cSeqStatus == DialogRequestCSeqStatus.Retransmission)
        {
            // RFC 3261 Section 12.2.1.1 permits retransmitting the final
            // response for a repeated BYE. Only the accepted request owns
            // teardown, so the retransmission is answered idempotently.
            await SendResponseAsync(request, SIPResponseStatusCodesEnum.OK).ConfigureAwait(false);
            return;
        }
        if (cSeqStatus == DialogRequestCSeqStatus.OutOfOrder)
        {
            await SendResponseAsync(request, SIPResponseStatusCodesEnum.InternalServerError).ConfigureAwait(false);
            return;
        }

        if (!removed)
        {
            await SendResponseAsync(request, SIPResponseStatusCodesEnum.CallLegTransactionDoesNotExist).ConfigureAwait(false);
            return;
        }

        // CloseSession publishes CallEnded and releases ports before the 200 OK is sent.
        CloseSession(session, SipRecCallEndReason.Bye, "Received BYE.");
        await SendResponseAsync(request, SIPResponseStatusCodesEnum.OK).ConfigureAwait(false);
    }

    /// <summary>
    /// Answers an OPTIONS request as a best-effort keepalive. An in-dialog
    /// OPTIONS additionally advances the tracked remote CSeq, so a later
    /// request that reuses a lower CSeq is rejected as out of order.
    /// </summary>
    private async Task HandleOptionsAndTrackInDialogCSeqAsync(SIPRequest request)
    {
        if (_sessions.TryGetValue(request.Header.CallId, out var session))
        {
            lock (session.Gate)
            {
                // The CSeq result is ignored, and OPTIONS gets 200 whether or not it matches a
                // session or arrives in order.
                if (!session.IsClosed && session.MatchesDialog(request.Header.From.FromTag, request.Header.To.ToTag))
                    session.CheckAndAdvanceRemoteCSeq(request.Header.CSeq, request.Method);
            }
        }

        await SendResponseAsync(request, SIPResponseStatusCodesEnum.OK).ConfigureAwait(false);
    }

    private void HandleAck(SIPRequest request)
    {
        if (_sessions.TryGetValue(request.Header.CallId, out var session))
            session.MarkConfirmed();
    }

    /// <summary>
    /// Parses the initial INVITE with no prior session and seeds the dialog. The local tag is the
    /// request's To-tag when that is non-null, otherwise a newly created tag, and the tracked
    /// remote CSeq starts at the INVITE's CSeq.
    /// </summary>
    private ActiveSession CreateSession(SIPEndPoint localEndPoint, SIPEndPoint remoteEndPoint, SIPRequest request, InitialInviteTransactionKey initialInviteTransactionKey)
    {
        var receivedAt = DateTimeOffset.UtcNow;
        var parsed = ParseSessionDescription(localEndPoint, remoteEndPoint, request, null, receivedAt);
        return new ActiveSession(
            request.Header.CallId,
            parsed.Snapshot,
            parsed.Media,
            parsed.MediaOrder,
            localEndPoint,
            remoteEndPoint,
            ResolveAdvertisedAddress(localEndPoint),
            parsed.Snapshot.StartedAt,
            receivedAt,
            request.Header.To.ToTag ?? CallProperties.CreateNewTag(),
            request.Header.CSeq,
            request.Header.From.FromTag,
            initialInviteTransactionKey);
    }

    /// <summary>
    /// Result of parsing one INVITE: the snapshot for observers, media keyed by stream id, the
    /// order of those keys as offered, and whether the body carried any m= line at all.
    /// </summary>
    private sealed record ParsedSessionDescription(
        SipRecCallSnapshot Snapshot,
        Dictionary<string, ActiveMedia> Media,
        IReadOnlyList<string> MediaOrder,
        bool HasMediaDescription);

    /// <summary>
    /// Turns an INVITE into a snapshot and a media set. For a re-INVITE (existing non-null),
    /// existing ActiveMedia objects are matched by stream id or label and updated. Fields the new
    /// request omits are carried forward: participants under partial metadata, media when no m=
    /// line is present, start time, direction, session id, recorded-media id, X-Call-ID and tenant
    /// id.
    /// </summary>
    private ParsedSessionDescription ParseSessionDescription(SIPEndPoint localEndPoint, SIPEndPoint remoteEndPoint, SIPRequest request, ActiveSession? existing, DateTimeOffset receivedAt)
    {
        var rawSip = request.ToString();
        var content = ParseContent(request, rawSip);
        // Auto-detection only refines a Generic or Ambiguous configured flavor; any other
        // configured flavor is used as is.
        var flavor = _options.AutoDetectSourceFlavor && _options.SourceFlavor is SipRecSessionFlavor.Generic or SipRecSessionFlavor.Ambiguous
            ? SipRecSessionFlavorDetector.Detect(rawSip)
            : _options.SourceFlavor;

        var existingMediaByKey = existing?.MediaByKey ?? new Dictionary<string, ActiveMedia>(StringComparer.Ordinal);
        // One policy object is shared by all streams of this request, so every stream negotiates
        // SRTP under the same configured mode.
        var cryptoPolicy = new CryptoPolicy(_options.SrtpMode, _logger);

        var media = new Dictionary<string, ActiveMedia>(StringComparer.Ordinal);
        var mediaOrder = new List<string>();
        var orderedMediaKeys = new HashSet<string>(StringComparer.Ordinal);
        var participants = BuildParticipants(content.Metadata);
        var recordedMedia = ExtractUnknownHeader(request, "Recorded-Media") ?? existing?.Snapshot.RecordedMediaId;
        // Only a DataMode of "complete" lets the new metadata replace previous participants and
        // media outright. Any other mode, or no metadata, is merged into the existing session.
        var metadataIsComplete = content.Metadata?.DataMode.Equals("complete", StringComparison.OrdinalIgnoreCase) == true;
        // Without RFC 7865 metadata, a Recorded-Media header still marks the
        // dialog as a recording; derive its participants from the SIP
        // From/To and Call-Info headers instead.
        if (content.Metadata is null && existing is null && recordedMedia is not null)
            participants = BuildHeaderParticipants(request);

        // RFC 7865 permits partial metadata updates. A partial dialog contains
        // only its own participant and may omit all RS-to-SRS media. Keep the
        // existing media/participant contribution instead of casting an empty
        // snapshot over the whole recording; a complete snapshot remains
        // authoritative and can remove omitted media.
        if (existing is not null && !metadataIsComplete)
        {
            foreach (var participant in existing.Snapshot.Participants)
            {
                if (participants.TryGetValue(participant.ParticipantId, out var updated))
                    participants[participant.ParticipantId] = MergePartialParticipant(participant, updated);
                else
                    participants.Add(participant.ParticipantId, participant);
            }
            // MergePartialParticipant provides the name fallback for
            // participants present in this update; absent participants retain
            // their existing name.
        }

        for (var index = 0; index < content.MediaStreams.Count; index++)
        {
            var sdpStream = content.MediaStreams[index];
            SipRecLabeledStream? metadataStream = null;
            var labeledStream = content.Metadata?.StreamsByLabel.TryGetValue(sdpStream.Label, out metadataStream) == true ? metadataStream : null;
            var stableStreamId = labeledStream?.StreamId;
            if (string.IsNullOrWhiteSpace(stableStreamId))
                stableStreamId = string.IsNullOrWhiteSpace(sdpStream.Label) ? $"stream-{index + 1}" : sdpStream.Label;
            if (!existingMediaByKey.TryGetValue(stableStreamId, out var existingMedia))
            {
                // Falls back to matching by SDP label, so a stream whose metadata id changed or
                // first appeared between requests keeps its existing ActiveMedia and channel.
                existingMedia = existingMediaByKey.Values.FirstOrDefault(candidate => string.Equals(candidate.Source.Label, sdpStream.Label, StringComparison.Ordinal));
            }

            if (existingMedia is not null)
            {
                // The existing object's own StreamId is the key, so the id given when the stream
                // first appeared stays stable even when this lookup matched by label.
                media[existingMedia.StreamId] = existingMedia.WithDescription(sdpStream, labeledStream, flavor, participants, !metadataIsComplete, cryptoPolicy);
                // If two m= lines resolve to the same stream, the later one overwrites the
                // dictionary entry, but the key keeps its first position in the order.
                AddInOfferOrderOnce(existingMedia.StreamId);
            }
            else
            {
                media[stableStreamId] = ActiveMedia.Create(sdpStream, labeledStream, stableStreamId, flavor, participants, cryptoPolicy);
                AddInOfferOrderOnce(stableStreamId);
            }
        }

        // A recorded-media SDP occasionally can omit all media even though the
        // metadata remains useful.
        if (content.MediaStreams.Count == 0)
        {
            // With no m= lines, every existing stream is kept in its previous dictionary order;
            // for a new session the media set stays empty.
            foreach (var item in existingMediaByKey)
            {
                media.TryAdd(item.Key, item.Value);
                AddInOfferOrderOnce(item.Key);
            }
        }

        // Built from mediaOrder, so the snapshot lists streams in the same order as the m= lines
        // of the answer SDP.
        var activeMedia = mediaOrder.Select(key => media[key]).ToArray();
        // Metadata start times are optional. Preserve the original recording
        // start time across re-INVITEs and fall back to the receive time.
        var startedAt = existing?.StartedAt ?? ToDateTimeOffset(content.Metadata?.SessionStartTime) ?? receivedAt;
        // A known direction is never overwritten; only Unknown is derived again from the
        // X-Direction header.
        var direction = existing?.Snapshot.Direction is { } existingDirection && existingDirection != SipRecCallDirection.Unknown
            ? existingDirection
            : ExtractCallDirection(request);
        // A partial update keeps the completeness of the existing snapshot.
        var metadataCompleteness = metadataIsComplete || existing is null
            ? ToCompleteness(content.Metadata)
            : existing.Snapshot.MetadataCompleteness;
        // The raw request is stored as UTF-8 bytes. Session id, X-Call-ID and tenant id fall back
        // to the existing snapshot's values when this request lacks them.
        return new ParsedSessionDescription(
            new SipRecCallSnapshot(
                request.Header.CallId,
                startedAt,
                metadataCompleteness,
                participants.Values,
                activeMedia.Select(item => item.Contract),
                content.Metadata?.SessionId ?? existing?.Snapshot.SessionId,
                recordedMedia,
                Encoding.UTF8.GetBytes(rawSip),
                CreateSignalingInfo(localEndPoint, remoteEndPoint, request),
                ExtractXCallId(request) ?? existing?.Snapshot.XCallId,
                ExtractTenantId(request) ?? existing?.Snapshot.TenantId) { Direction = direction },
            media,
            mediaOrder,
            content.MediaStreams.Count > 0);

        // mediaOrder drives both the snapshot's media list and the m= line order of the answer, so
        // each key may appear only once.
        void AddInOfferOrderOnce(string key)
        {
            if (orderedMediaKeys.Add(key))
                mediaOrder.Add(key);
        }
    }

    private static string? ExtractXCallId(SIPRequest request) => ExtractUnknownHeader(request, "X-Call-ID");

    private static string? ExtractTenantId(SIPRequest request) => ExtractUnknownHeader(request, "X-Tenant-ID");

    /// <summary>
    /// Matches "Inbound" or "Outbound" case-insensitively; any other value, or a missing header,
    /// gives Unknown.
    /// </summary>
    private static SipRecCallDirection ExtractCallDirection(SIPRequest request)
    {
        var value = ExtractUnknownHeader(request, "X-Direction");
        if (string.Equals(value, "Inbound", StringComparison.OrdinalIgnoreCase)) return SipRecCallDirection.Inbound;
        if (string.Equals(value, "Outbound", StringComparison.OrdinalIgnoreCase)) return SipRecCallDirection.Outbound;
        return SipRecCallDirection.Unknown;
    }

    /// <summary>
    /// Returns the trimmed value of the first header whose name matches case-insensitively and
    /// whose value is non-empty. Example: an entry "X-Tenant-ID :  t1 " yields "t1", while a
    /// matching entry with an empty value is skipped in favor of a later one.
    /// </summary>
    private static string? ExtractUnknownHeader(SIPRequest request, string headerName)
    {
        // SIPSorcery moves unfamiliar INVITE headers into UnknownHeaders rather
        // than exposing X-Tenant-ID naturally. Support optional SIP whitespace
        // around the header name and value.
        var headers = request.Header.UnknownHeaders;
        if (headers is null || headers.Count == 0) return null;

        foreach (var header in headers)
        {
            if (string.IsNullOrWhiteSpace(header)) continue;
            var separatorIndex = header.IndexOf(':');
            if (separatorIndex < 0) continue;

            var name = header[..separatorIndex].Trim();
            if (!name.Equals(headerName, StringComparison.OrdinalIgnoreCase)) continue;

            var value = header[(separatorIndex + 1)..].Trim();
            if (value.Length > 0) return value;
        }
        return null;
    }

    /// <summary>
    /// Local values are converted to UTC, and Unspecified values are taken as already being UTC.
    /// </summary>
    private static DateTimeOffset? ToDateTimeOffset(DateTime? timestamp)
        => timestamp switch
        {
            null => null,
            { Kind: DateTimeKind.Utc } value => new DateTimeOffset(value),
            { Kind: DateTimeKind.Local } value => new DateTimeOffset(value.ToUniversalTime()),
            var value => new DateTimeOffset(DateTime.SpecifyKind(value.Value, DateTimeKind.Utc))
        };

    /// <summary>
    /// Returns empty content, with no streams and no metadata, when body or content type is missing
    /// or parsing throws. The INVITE then still creates a session with no media. Metadata-level
    /// problems are reported as warnings through the diagnostic callback.
    /// </summary>
    private SipRecContent ParseContent(SIPRequest request, string rawSip)
    {
        // Optional metadata damage must not turn an otherwise valid recording
        // signal into a protocol error. Keep the recorder usable even when the
        // metadata is present but invalid.
        if (string.IsNullOrWhiteSpace(request.Body) || string.IsNullOrWhiteSpace(request.Header.ContentType))
        {
            return new SipRecContent(Array.Empty<SipRecSdpMediaStream>(), null);
        }

        try
        {
            // Pass the complete request body; the parser separates the SDP
            // media streams from the optional recording metadata.
            return SipRecContentParser.Parse(
                request.Header.ContentType!,
                request.Body!,
                diagnostic => _logger.LogWarning(diagnostic.Exception, "SIPREC optional metadata was ignored. {DiagnosticMessage} CallId={CallId}, Method={Method}, CSeq={CSeq}, Namespace={NamespaceUri}",
                    diagnostic.Message, request.Header.CallId, request.Method, request.Header.CSeq, diagnostic.NamespaceUri),
                rawSip);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Unable to parse optional SIPREC content; continuing without it. CallId={CallId}, Method={Method}, CSeq={CSeq}", request.Header.CallId, request.Method, request.Header.CSeq);
            return new SipRecContent(Array.Empty<SipRecSdpMediaStream>(), null);
        }
    }

    /// <summary>
    /// Builds participants keyed by metadata participant id. IsCallingParty true, false and unset
    /// map to Caller, CallTaker and Unknown; without metadata the dictionary is empty.
    /// </summary>
    private static Dictionary<string, SipRecCallParticipant> BuildParticipants(SipRecMetadata? metadata)
    {
        var result = new Dictionary<string, SipRecCallParticipant>(StringComparer.Ordinal);
        if (metadata is null) return result;

        // RFC 7865 metadata is authoritative. Do not restrict this to the
        // participant that currently sends media: a receive-only RS-to-SRS
        // participant must still disclose its AoR for call correlation.
        foreach (var participant in metadata.ParticipantsById.Values)
        {
            var role = participant.IsCallingParty switch
            {
                true => SipRecParticipantRole.Caller,
                false => SipRecParticipantRole.CallTaker,
                null => SipRecParticipantRole.Unknown
            };
            result[participant.ParticipantId] = new SipRecCallParticipant(
                participant.ParticipantId,
                role,
                participant.Aor,
                participant.NameId,
                FlattenExtensionData(participant));
        }
        return result;
    }

    /// <summary>
    /// Builds participants from the From and To headers, keyed and addressed by their URI text.
    /// Both share one metadata dictionary taken from X-Call-Info and Call-Info. Because of TryAdd,
    /// a To URI identical to the From URI adds no second participant.
    /// </summary>
    private static Dictionary<string, SipRecCallParticipant> BuildHeaderParticipants(SIPRequest request)
    {
        var participants = new Dictionary<string, SipRecCallParticipant>(StringComparer.Ordinal);
        var metadata = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        ParseCallInfoMetadata(ExtractUnknownHeader(request, "X-Call-Info"));
        ParseCallInfoMetadata(request.Header.CallInfo);

        void AddParticipant(string? aor, string? displayName, SipRecParticipantRole role)
        {
            if (!string.IsNullOrWhiteSpace(aor)) participants.TryAdd(aor, new(aor, role, aor, displayName, metadata));
        }

        void ParseCallInfoMetadata(string? callInfo)
        {
            if (string.IsNullOrWhiteSpace(callInfo)) return;
            // Example: the item '<urn:x:1>;purpose=nena-CallId' adds nena_call_id = urn:x:1. Items
            // without angle brackets, or with an unrecognized purpose, are ignored. X-Call-Info is
            // parsed first, so its values win over Call-Info.
            foreach (var item in callInfo.Split(','))
            {
                var start = item.IndexOf('<');
                var end = item.IndexOf('>');
                if (start < 0 || end <= start) continue;
                var uri = item[(start + 1)..end].Trim();
                if (uri.Length == 0) continue;
                foreach (var parameter in item[(end + 1)..].Split(';'))
                {
                    var pair = parameter.Split('=', 2, StringSplitOptions.TrimEntries);
                    if (pair.Length != 2 || !pair[0].Equals("purpose", StringComparison.OrdinalIgnoreCase)) continue;
                    var key = pair[1].Trim('"') switch { var value when value.Equals("nena-CallId", StringComparison.OrdinalIgnoreCase) => "nena_call_id", var value when value.Equals("nena-IncidentId", StringComparison.OrdinalIgnoreCase) => "nena_incident_id", _ => null };
                    if (key is not null) metadata.TryAdd(key, uri);
                }
            }
        }

        // From becomes the Caller and To the CallTaker; each is added only when its URI text is
        // non-blank.
        AddParticipant(request.Header.From?.FromURI?.ToString(), request.Header.From?.FromName, SipRecParticipantRole.Caller);
        AddParticipant(request.Header.To?.ToURI?.ToString(), request.Header.To?.ToName, SipRecParticipantRole.CallTaker);
        return participants;
    }

    /// <summary>
    /// Merges a partial update into an existing participant. Non-null fields of the update win, an
    /// Unknown role keeps the old role, and update metadata keys overwrite older ones while other
    /// keys are kept.
    /// </summary>
    private static SipRecCallParticipant MergePartialParticipant(SipRecCallParticipant existing, SipRecCallParticipant update)
    {
        var metadata = new Dictionary<string, string>(existing.Metadata, StringComparer.OrdinalIgnoreCase);
        foreach (var item in update.Metadata) metadata[item.Key] = item.Value;
        return new SipRecCallParticipant(
            update.ParticipantId,
            update.Role == SipRecParticipantRole.Unknown ? existing.Role : update.Role,
            update.Aor ?? existing.Aor,
            update.DisplayName ?? existing.DisplayName,
            metadata);
    }

    /// <summary>
    /// Flattens typed extension data into fixed keys, trimming values and skipping blank ones. When
    /// several extension blocks supply a key, the first wins, and XML metadata paths are added last
    /// so they never override those keys.
    /// </summary>
    private static IReadOnlyDictionary<string, string> FlattenExtensionData(SipRecParticipant participant)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (participant.ExtensionData is not null)
        {
            foreach (var data in participant.ExtensionData.Values.OfType<SipRecCallExtensionData>())
            {
                Add("user_agent", data.UserAgent);
                Add("call_id", data.CallId);
                Add("nena_call_id", data.NenaCallId);
                Add("nena_incident_id", data.NenaIncidentId);
                Add("to", data.To);
                Add("from", data.From);
                Add("p_asserted_identity", data.PAssertedIdentity);
                if (data.CallingParty is { } callingParty) Add("calling_party", callingParty.ToString());
            }
        }
        foreach (var item in participant.XmlMetadataPaths) result.TryAdd(item.Key, item.Value);
        return result;

        void Add(string key, string? value)
        {
            if (!string.IsNullOrWhiteSpace(value)) result.TryAdd(key, value.Trim());
        }
    }

    /// <summary>
    /// Trimmed and lowercased, so " Complete " maps to Complete; null metadata or any other mode
    /// gives Unknown.
    /// </summary>
    private static SipRecMetadataCompleteness ToCompleteness(SipRecMetadata? metadata) => metadata?.DataMode.Trim().ToLowerInvariant() switch
    {
        "complete" => SipRecMetadataCompleteness.Complete,
        "partial" => SipRecMetadataCompleteness.Partial,
        _ => SipRecMetadataCompleteness.Unknown
    };

    /// <summary>
    /// Opens a UDP RTP channel for every enabled stream that has none yet, using a port pair in the
    /// session's effective address family. Streams opened earlier in the loop stay open when a
    /// later one fails. Callers release them: CloseSessionResources for a new call,
    /// CloseCandidateMedia for a re-INVITE.
    /// </summary>
    private void AllocateAndStartNewMedia(ActiveSession session)
    {
        foreach (var media in session.MediaByKey.Values.Where(media => !media.IsDisabled && media.RtpChannel is null))
        {
            var ports = _portAllocator.AllocatePair(session.EffectiveLocalAddress.AddressFamily);

            if (ports is null)
            {
                // Running out of pairs throws, which OnSipRequestAsync turns into a 500 for the
                // INVITE.
                throw new InvalidOperationException("No RTP/RTCP port pair is available for a SIPREC media stream.");
            }

            try
            {
                media.AssignLocalPorts(ports.Value.RtpPort, ports.Value.RtcpPort);
                var listenAddress = session.EffectiveLocalAddress.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6
                    ? IPAddress.IPv6Any
                    : IPAddress.Any;
                // The channel listens on the wildcard address of the effective family, while the
                // SDP answer advertises the effective address itself.
                var channel = new RTPChannel(true, listenAddress, media.LocalRtpPort);
                // The delegate is kept on the media so Close can unsubscribe exactly this handler.
                Action<int, IPEndPoint, byte[]> packetReceiver = (localPort, remoteEndPoint, buffer) => OnRtpPacketReceived(session, media, localPort, remoteEndPoint, buffer);
                channel.OnRTPDataReceived += packetReceiver;
                channel.Start();
                media.AttachChannel(channel, packetReceiver);
            }
            catch
            {
                // On failure the media is closed and its pair returned here, so the caller's
                // cleanup only deals with streams that completed.
                media.Close();
                _portAllocator.ReleasePair(ports.Value.RtpPort, ports.Value.RtcpPort);
                throw;
            }
        }
    }

    /// <summary>
    /// Closes the channels of streams that became disabled, through port 0 or an unkeyable secure
    /// profile, and returns their ports. The ports are then zeroed so a later close does not
    /// release them again.
    /// </summary>
    private void CloseDisabledMedia(ActiveSession session)
    {
        foreach (var media in session.MediaByKey.Values.Where(media => media.IsDisabled))
        {
            media.Close();
            if (media.LocalRtpPort > 0 && media.LocalRtcpPort > 0)
            {
                _portAllocator.ReleasePair(media.LocalRtpPort, media.LocalRtcpPort);
                media.ClearLocalPorts();
            }
        }
    }

    /// <summary>
    /// Closes streams that existed before the re-INVITE but are absent from the new media set,
    /// comparing by object identity.
    /// </summary>
    private void CloseOmittedMedia(IEnumerable<ActiveMedia> previousMedia, ActiveSession session)
    {
        var activeMedia = session.MediaByKey.Values.ToHashSet();
        foreach (var media in previousMedia.Where(media => !activeMedia.Contains(media)))
        {
            media.Close();
            if (media.LocalRtpPort <= 0 || media.LocalRtcpPort <= 0)
                continue;
            _portAllocator.ReleasePair(media.LocalRtpPort, media.LocalRtcpPort);
            media.ClearLocalPorts();
        }
    }

    /// <summary>
    /// Undoes a failed re-INVITE. It closes streams that are new to the session, or that gained a
    /// channel during this attempt, and leaves channels that existed before untouched.
    /// </summary>
    private void CloseCandidateMedia(ActiveSession session, ActiveSession.State priorState)
    {
        foreach (var media in session.MediaByKey.Values)
        {
            if (!priorState.MediaStates.TryGetValue(media, out var prior)
                || ((prior is null || !prior.HasRtpChannel) && media.RtpChannel is not null))
            {
                media.Close();
                if (media.LocalRtpPort > 0 && media.LocalRtcpPort > 0)
                {
                    _portAllocator.ReleasePair(media.LocalRtpPort, media.LocalRtcpPort);
                    media.ClearLocalPorts();
                }
            }
        }
    }

    /// <summary>
    /// Called on the RTP channel's receive path for each datagram. Without active keys, a retiring
    /// window can still decrypt packets sent under keys that were just removed. With active keys,
    /// packets that fail are retried against retiring keys and, during a plaintext-to-SRTP upgrade,
    /// passed through as plaintext. Whatever remains is dropped and counted.
    /// </summary>
    private void OnRtpPacketReceived(ActiveSession session, ActiveMedia media, int localPort, IPEndPoint remoteEndPoint, byte[] buffer)
    {
        if (!IsRunning || session.IsClosed)
            return;

        var crypto = media.Crypto;
        if (crypto is null)
        {
            // Plaintext retirement is demand-driven. After its
            // bounded request budget elapses, discard abandoned key
            // material and return to the ordinary plaintext path.
            var retiringWindow = media.CurrentRetiringWindow;
            if (retiringWindow is not null)
            {
                if (retiringWindow.HasExpired)
                    media.DisarmRetiringWindowIfCurrent(retiringWindow);
                else
                {
                    // Rent may return a larger array, so only the length reported by TryUnprotect
                    // is published. clearArray wipes decrypted media before the buffer goes back
                    // to the pool.
                    var unprotected = ArrayPool<byte>.Shared.Rent(buffer.Length);
                    try
                    {
                        if (retiringWindow.Crypto.TryUnprotect(buffer, unprotected, out var length))
                        {
                            PublishRtp(session, media, localPort, remoteEndPoint, unprotected.AsSpan(0, length));
                            return;
                        }

                        // A packet that fails the old keys while budget remains is dropped rather
                        // than published as plaintext. Example: with a budget of 5, the first five
                        // such packets are dropped; the sixth finds it exhausted, disarms the
                        // window and falls through to the plaintext path.
                        if (retiringWindow.TryConsumeBudget())
                            return;

                        // A stream normally stops sending within an RTP
                        // interval. Bounding a failing request avoids both an
                        // unnecessary key lifetime and per-packet failed HMAC.
                        media.DisarmRetiringWindowIfCurrent(retiringWindow);
                    }
                    finally
                    {
                        ArrayPool<byte>.Shared.Return(unprotected, clearArray: true);
                    }
                }
            }

            // Reached for plain streams, after an expired or exhausted retiring window has been
            // disarmed, and when no window is armed.
            PublishRtp(session, media, localPort, remoteEndPoint, buffer);
            return;
        }

        var rented = ArrayPool<byte>.Shared.Rent(buffer.Length);
        try
        {
            if (!crypto.TryUnprotect(buffer, rented, out var length))
            {
                // A media re-INVITE commits keys before the UDP
                // packets arrive. Packets already encrypted by the client's old
                // state can therefore briefly fail against the new keys.
                // RTP is loss tolerant; the bounded grace window recovers those
                // packets while arbitrary post-window ciphertext remains
                // rejected.
                var retiringWindow = media.CurrentRetiringWindow;
                // Each failed packet spends one unit of budget before the old keys are tried,
                // whether or not they succeed; after a rekey the budget is 50.
                if (retiringWindow is not null)
                {
                    if (retiringWindow.HasExpired)
                        media.DisarmRetiringWindowIfCurrent(retiringWindow);
                    else if (retiringWindow.TryConsumeBudget())
                    {
                        if (retiringWindow.Crypto.TryUnprotect(buffer, rented, out var retiringLength))
                        {
                            PublishRtp(session, media, localPort, remoteEndPoint, rented.AsSpan(0, retiringLength));
                            return;
                        }
                    }
                    else
                    {
                        media.DisarmRetiringWindowIfCurrent(retiringWindow);
                    }
                }

                var upgradeGraceWindow = media.CurrentUpgradeGraceWindow;
                // Just after a plaintext stream gains SRTP keys, packets that fail decryption are
                // published unchanged as plaintext for up to five seconds.
                if (upgradeGraceWindow is not null)
                {
                    if (upgradeGraceWindow.HasExpired)
                        media.DisarmUpgradeGraceWindowIfCurrent(upgradeGraceWindow);
                    else
                    {
                        PublishRtp(session, media, localPort, remoteEndPoint, buffer);
                        return;
                    }
                }

                // Track the failure for per-call diagnostics and log at most
                // one summary line per session per interval. Multi-minute
                // keyless requests would otherwise flood the log with one
                // warning per packet.
                session.RecordSrtpFailure();
                // Example: a burst of failures logs once, then at most once every ten seconds per
                // session, each line showing the running failure total.
                if (session.ShouldLogSrtpFailure())
                    _logger.LogWarning(
                        "Dropped SRTP media that failed to decrypt for SIPREC call {CallId} stream {StreamId} (suite {Suite}); {FailureCount} failures so far on this call.",
                        session.CallId, media.StreamId, crypto.Suite, session.SrtpFailureCount);
                return;
            }

            // The first packet that decrypts under the new keys ends the upgrade grace window, so
            // plaintext is no longer accepted after that.
            var activeGraceWindow = media.CurrentUpgradeGraceWindow;
            if (activeGraceWindow is not null)
                media.DisarmUpgradeGraceWindowIfCurrent(activeGraceWindow);

            PublishRtp(session, media, localPort, remoteEndPoint, rented.AsSpan(0, length));
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(rented, clearArray: true);
        }
    }

    /// <summary>
    /// Buffers that are not valid RTP are dropped without renewing the session. A valid packet
    /// updates LastRtpAt, which CloseTimedOutSessions uses in place of the INVITE time.
    /// </summary>
    private void PublishRtp(ActiveSession session, ActiveMedia media, int localPort, IPEndPoint remoteEndPoint, ReadOnlySpan<byte> rtp)
    {
        if (!TryParseRtpPacket(rtp, out var packet))
            return;

        var receivedAt = DateTimeOffset.UtcNow;
        // Only a confirmed RTP packet renews the session lifetime.
        session.RecordRtp(receivedAt);

        // Both endpoint directions are Unknown. The local endpoint reports the session's effective
        // address with the port the packet arrived on.
        Publish(new SipRecMediaReceived(
            session.CallId,
            media.StreamId,
            new SipRecRtpPacket((byte)packet!.Header.PayloadType, packet.Header.SequenceNumber, packet.Header.Timestamp, packet.Header.SyncSource, packet.Header.MarkerBit == 1, packet.Payload),
            new SipRecMediaEndpoint(remoteEndPoint.Address, remoteEndPoint.Port, SipRecMediaDirection.Unknown),
            new SipRecMediaEndpoint(session.EffectiveLocalAddress, localPort, SipRecMediaDirection.Unknown),
            receivedAt,
            media.Contract.ParticipantId,
            media.Contract.ParticipantRole));
    }

    /// <summary>
    /// Only buffers of at least 12 bytes, the fixed RTP header, whose version bits equal 2 are
    /// parsed. Example: a first byte of 0x90 masks to 0x80 and is parsed, while 0x00 or 0x01 masks
    /// to 0x00 and is rejected without parsing.
    /// </summary>
    private static bool TryParseRtpPacket(ReadOnlySpan<byte> buffer, out RTPPacket? packet)
    {
        packet = null;
        int payloadOffset = 0;
        // A single UDP socket can see STUN, RTP, RTCP and legacy SRTP packets.
        // Reject non-RTP candidates before parsing so such traffic never
        // reaches the observer pipeline or creates RTPPacket payload state.
        // RTP version 2 packets have a first byte of 0x80..0xBF.
        if (buffer.Length >= 12
            && (buffer[0] & 0xC0) == 0x80
            && RTPPacket.TryParse(buffer, out packet, out payloadOffset))
        {
            var payloadType = packet!.Header.PayloadType;

            // RTP's payload type is seven bits. Keep any out-of-range value
            // out of the SIPREC media contract even if a non-compliant peer
            // sends such a packet.
            return payloadType is >= 0 and <= 127;
        }

        return false;
    }

    /// <summary>
    /// Records the remote endpoint as the source and the local endpoint as the destination, plus
    /// the Request-URI host.
    /// </summary>
    private static SipRecSignalingInfo CreateSignalingInfo(SIPEndPoint localEndPoint, SIPEndPoint remoteEndPoint, SIPRequest request)
        => new(remoteEndPoint.Address, remoteEndPoint.Port, localEndPoint.Address, localEndPoint.Port, request.URI?.HostAddress);

    /// <summary>
    /// Builds the 200 OK with the session's local tag as To-tag, the SDP content type, and a
    /// Contact for the endpoint this answer belongs to. Sending goes through the shared path, which
    /// also reports the raw response.
    /// </summary>
    private Task SendOkAsync(SIPRequest request, ActiveSession session, string responseSdp, SIPEndPoint responseLocalEndPoint)
    {
        var response = SIPResponse.GetResponse(request, SIPResponseStatusCodesEnum.OK, null);
        response.Header.To.ToTag = session.LocalTag;
        response.Header.ContentType = "application/sdp";
        response.Header.UserAgent = "SolleViaSIPREC";

        var header = response.Header;
        if (header.Contact is null)
        {
            header.Contact = new List<SIPContactHeader>();
        }
        var advertisedContactAddress = ResolveContactAddress(responseLocalEndPoint);
        response.Header.Contact.Add(BuildSrsContactHeader(responseLocalEndPoint, advertisedContactAddress));
        response.Body = responseSdp;
        return SendResponseAsync(response);
    }

    private Task SendResponseAsync(SIPRequest request, SIPResponseStatusCodesEnum status)
    {
        var response = SIPResponse.GetResponse(request, status, null);
        return SendResponseAsync(response);
    }

    /// <summary>
    /// Does nothing once the transport is gone or the server is not running, so responses attempted
    /// during or after StopAsync are dropped. The raw diagnostic is passed as a factory rather than
    /// as bytes, leaving serialization to the dispatcher.
    /// </summary>
    private async Task SendResponseAsync(SIPResponse response)
    {
        var transport = _transport;
        if (transport is null || !IsRunning)
            return;
        var dispatcher = Volatile.Read(ref _sipMessageDispatcher);
        if (dispatcher is not null)
        {
            dispatcher.TryPublishOwned(
                () => Encoding.UTF8.GetBytes(response.ToString()),
                DateTimeOffset.UtcNow,
                SipRecRawSipMessageDirection.Outgoing);
        }
        await transport.SendResponseAsync(response, false).ConfigureAwait(false);
    }

    /// <summary>
    /// Writes a receive-only answer with one m= line per stream in offer order, using the effective
    /// local address. Example: an enabled audio stream on port 20000 with no offered payload types
    /// and no rtpmap lines becomes "m=audio 20000 &lt;protocol&gt; 0 8" followed by PCMU and PCMA
    /// rtpmaps. A disabled stream gets port 0.
    /// </summary>
    private static string CreateResponseSdp(ActiveSession session)
    {
        var ip = session.EffectiveLocalAddress;
        var af = ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6 ? $"IP6 {ip}" : $"IP4 {ip}";
        var sb = new StringBuilder();
        // The current Unix time in seconds serves as both the origin session id and the version.
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        sb.AppendLine("v=0");
        sb.AppendLine($"o=SRC {now} {now} IN {af}");
        sb.AppendLine("s=SolleViaSIPREC");
        sb.AppendLine($"c=IN {af}");
        sb.AppendLine("t=0 0");
        var index = 1;
        foreach (var item in session.MediaInOfferOrder)
        {
            var media = item.Source;
            // When no payload types were offered, audio defaults to 0 and 8 and other media to 96.
            var payloadTypes = media.PayloadTypes.Count > 0 ? media.PayloadTypes : media.MediaType.Equals("audio", StringComparison.OrdinalIgnoreCase) ? [0, 8] : [96];
            var advertisedPort = item.IsDisabled ? 0 : item.LocalRtpPort;
            sb.AppendLine($"m={media.MediaType} {advertisedPort} {media.Protocol} {string.Join(' ', payloadTypes)}");
            foreach (var codec in item.Codecs)
            {
                sb.AppendLine($"a=rtpmap:{codec}");
            }
            // RFC 4568 SDES: answer with the single crypto attribute
            // negotiated for this m= line.
            if (item.Crypto is { } crypto)
                sb.AppendLine(crypto.AnswerAttribute);
            if (item.Codecs.Count == 0 && media.MediaType.Equals("audio", StringComparison.OrdinalIgnoreCase))
            {
                sb.AppendLine("a=rtpmap:0 PCMU/8000");
                sb.AppendLine("a=rtpmap:8 PCMA/8000");
            }
            sb.AppendLine("a=recvonly");
            // Unlabeled streams are labeled by their 1-based position in the answer.
            sb.AppendLine($"a=label:{(string.IsNullOrWhiteSpace(media.Label) ? index.ToString() : media.Label)}");
            index++;
        }
        return sb.ToString();
    }

    private sealed record CryptoPolicy(SipRecSrtpMode Mode, ILogger Logger);

    /// <summary>
    /// Applies only in Required mode: every stream with a non-zero remote port must have staged
    /// SDES keys. PendingCrypto is checked because re-INVITEs call this before CommitPendingCrypto.
    /// Newly created media have already committed and still hold the same keys there.
    /// </summary>
    private bool SatisfiesSrtpPolicy(IEnumerable<ActiveMedia> media, string callId)
    {
        if (_options.SrtpMode != SipRecSrtpMode.Required)
            return true;

        var rejectedStreams = media
            .Where(item => item.Source.RemotePort != 0 && item.PendingCrypto is null)
            .ToArray();
        if (rejectedStreams.Length == 0)
            return true;

        _logger.LogWarning(
            "Rejecting SIPREC call {CallId} with SIP 488: SrtpMode is Required but {StreamCount} media stream(s) offered no supported SDES keying ({StreamIds}).",
            callId,
            rejectedStreams.Length,
            string.Join(", ", rejectedStreams.Select(item => item.StreamId)));
        return false;
    }

    /// <summary>
    /// Builds the SRS Contact with the "+sip.srs" parameter. IPv6 hosts are bracketed, as in
    /// [2001:db8::1]:5060. TCP and TLS endpoints carry that transport in the URI, while UDP uses
    /// the default URI form.
    /// </summary>
    internal static SIPContactHeader BuildSrsContactHeader(SIPEndPoint localEndPoint, IPAddress? advertisedAddress = null)
    {
        var contactAddress = advertisedAddress ?? localEndPoint.Address;
        var host = contactAddress.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6
            ? $"[{contactAddress}]"
            : contactAddress.ToString();
        var uri = localEndPoint.Protocol is SIPProtocolsEnum.tcp or SIPProtocolsEnum.tls
            ? new SIPURI("SolleViaSRS", $"{host}:{localEndPoint.Port}", null, SIPSchemesEnum.sip, localEndPoint.Protocol)
            : new SIPURI("SolleViaSRS", $"{host}:{localEndPoint.Port}", null);
        return new SIPContactHeader(new SIPUserField("SolleVia SRS", uri, "+sip.srs"));
    }

    /// <summary>
    /// Gives the address written into SDP and used as the session's effective address: the
    /// configured address first, then a concrete local address. A wildcard with no configuration
    /// throws, failing the INVITE with 500.
    /// </summary>
    private IPAddress ResolveAdvertisedAddress(SIPEndPoint localEndPoint)
    {
        if (_options.AdvertisedAddress is { } configured)
            return configured;
        if (!IsWildcardAddress(localEndPoint.Address))
            return localEndPoint.Address;
        throw new InvalidOperationException("Unable to resolve a reachable local address for SIPREC. Configure an advertised address.");
    }

    /// <summary>
    /// Unlike ResolveAdvertisedAddress, this never throws and can return the local address
    /// unchanged, wildcard included.
    /// </summary>
    private IPAddress ResolveContactAddress(SIPEndPoint localEndPoint)
        => _options.AdvertisedAddress ?? localEndPoint.Address;

    /// <summary>
    /// Picks the first concrete address among the request's own local endpoint, the channel's
    /// endpoint, and the interface the OS routes toward the remote address. In that last case the
    /// channel's protocol and port are kept.
    /// </summary>
    private static SIPEndPoint ResolveRequestLocalEndPoint(SIPRequest request, SIPEndPoint localEndPoint, SIPEndPoint remoteEndPoint)
    {
        var requestLocalEndPoint = request.LocalSIPEndPoint;
        if (requestLocalEndPoint is not null && !IsWildcardAddress(requestLocalEndPoint.Address))
        {
            return requestLocalEndPoint;
        }

        if (!IsWildcardAddress(localEndPoint.Address))
        {
            return localEndPoint;
        }

        // SIPSorcery does not always populate LocalEndPoint for requests received
        // through a wildcard listener. Recover the route-selected interface so
        // generated SDP and Contact headers are reachable from the SIP client.
        var remoteAddress = NetServices.GetLocalAddressForRemote(remoteEndPoint.Address);
        if (!IsWildcardAddress(remoteAddress))
        {
            return new SIPEndPoint(localEndPoint.Protocol, remoteAddress, localEndPoint.Port);
        }

        throw new InvalidOperationException("Unable to resolve a reachable local address for SIPREC. Configure an advertised address.");
    }

    private static bool IsWildcardAddress(IPAddress address)
        => IPAddress.Any.Equals(address) || IPAddress.IPv6Any.Equals(address);

    /// <summary>
    /// Closes a session at most once. TryClose picks the single caller that publishes CallEnded and
    /// releases the media, all under the Gate so no re-INVITE interleaves with the teardown.
    /// </summary>
    private void CloseSession(ActiveSession session, SipRecCallEndReason reason, string detail)
    {
        lock (session.Gate)
        {
            if (!session.TryClose())
                return;
            Publish(new SipRecCallEnded(session.Snapshot, session.NextSequence(), DateTimeOffset.UtcNow, reason, detail));
            CloseSessionResources(session);
        }
    }

    /// <summary>
    /// Closes every stream and returns its ports without zeroing them on the media objects. Also
    /// used for sessions that were never inserted into _sessions.
    /// </summary>
    private void CloseSessionResources(ActiveSession session)
    {
        foreach (var media in session.MediaByKey.Values)
        {
            media.Close();
            if (media.LocalRtpPort > 0 && media.LocalRtcpPort > 0)
                _portAllocator.ReleasePair(media.LocalRtpPort, media.LocalRtcpPort);
        }
    }

    /// <summary>
    /// Counts every observation the dispatcher does not accept, including when no dispatcher
    /// exists. Media drops are logged at most once per 30 s across all calls; other kinds are
    /// logged on every drop.
    /// </summary>
    private void Publish(SipRecServerObservation observation)
    {
        var result = Volatile.Read(ref _observerDispatcher)?.TryPublish(observation) ?? SipRecObserverEnqueueResult.Stopped;
        if (result == SipRecObserverEnqueueResult.Accepted)
            return;

        Interlocked.Increment(ref _droppedObservationCount);
        if (observation is SipRecMediaReceived)
        {
            // RTP is high-volume. Preserve a rate-limited diagnostic without
            // allowing a stalled observer to flood the logging pipeline.
            var droppedMedia = Interlocked.Increment(ref _droppedMediaObservationCount);
            var now = Environment.TickCount64;
            var lastLog = Volatile.Read(ref _lastMediaDropLogTick);
            // The compare-exchange lets only one thread log per interval, even when many RTP
            // threads drop frames at once.
            if (now - lastLog >= MediaDropLogIntervalMilliseconds &&
                Interlocked.CompareExchange(ref _lastMediaDropLogTick, now, lastLog) == lastLog)
                _logger.LogWarning("SIPREC observer queue is rejecting media frames; {DroppedMediaCount} frame(s) have been dropped so far.", droppedMedia);
            return;
        }

        _logger.LogWarning("SIPREC observer queue rejected {ObservationKind} for CallId={CallId}: {EnqueueResult}", observation.Kind, GetObservationCallId(observation), result);
    }

    private static string? GetObservationCallId(SipRecServerObservation observation) => observation switch
    {
        SipRecCallOpened opened => opened.Call.CallId,
        SipRecCallUpdated updated => updated.Call.CallId,
        SipRecCallEnded ended => ended.Call.CallId,
        SipRecMediaReceived media => media.CallId,
        SipRecSignalingReceived signaling => signaling.CallId,
        _ => null
    };

    private static async ValueTask DisposeTimerAsync(Timer? timer)
    {
        if (timer is not null)
            await timer.DisposeAsync().ConfigureAwait(false);
    }

    private void ThrowIfDisposed()
        => ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) == 1, this);

    /// <summary>
    /// Outcome of comparing a request's CSeq with the last one accepted in the dialog.
    /// </summary>
    private enum DialogRequestCSeqStatus
    {
        Accepted = 0,
        Retransmission = 1,
        OutOfOrder = 2,
    }

    /// <summary>
    /// Per-dialog state. Re-INVITE, BYE and OPTIONS change dialog fields only under Gate. RTP
    /// timestamps, SRTP failure counters, the closed flag and the event sequence use Interlocked,
    /// so packet threads update them without the lock.
    /// </summary>
    private sealed class ActiveSession
    {
        private static readonly TimeSpan SrtpFailureLogInterval = TimeSpan.FromSeconds(10);
        private int _closed;
        /// <summary>
        /// Highest CSeq accepted from the remote side, starting at the initial INVITE's;
        /// _remoteCSeqMethod holds the method that used it.
        /// </summary>
        private int _remoteCSeq;
        private long _lastRtpUtcTicks;
        private long _srtpFailures;
        private long _nextSrtpFailureLogTicks;
        private SIPMethodsEnum _remoteCSeqMethod = SIPMethodsEnum.INVITE;
        /// <summary>
        /// Starts at 1 and NextSequence increments before returning, so the first update or end
        /// event carries 2.
        /// </summary>
        private long _sequence = 1;

        public ActiveSession(
            string callId,
            SipRecCallSnapshot snapshot,
            Dictionary<string, ActiveMedia> mediaByKey,
            IReadOnlyList<string> mediaOrder,
            SIPEndPoint localEndPoint,
            SIPEndPoint remoteEndPoint,
            IPAddress effectiveLocalAddress,
            DateTimeOffset startedAt,
            DateTimeOffset receivedAt,
            string localTag,
            int initialInviteCSeq,
            string? initialInviteFromTag,
            InitialInviteTransactionKey initialInviteTransactionKey)
        {
            CallId = callId;
            Snapshot = snapshot;
            MediaByKey = mediaByKey;
            MediaOrder = mediaOrder;
            LocalEndPoint = localEndPoint;
            RemoteEndPoint = remoteEndPoint;
            EffectiveLocalAddress = effectiveLocalAddress;
            StartedAt = startedAt;
            ReceivedAt = receivedAt;
            LocalTag = localTag;
            InitialInviteCSeq = initialInviteCSeq;
            InitialInviteFromTag = initialInviteFromTag;
            InitialInviteTransactionKey = initialInviteTransactionKey;
            _remoteCSeq = initialInviteCSeq;
        }

        public object Gate { get; } = new();
        public string CallId { get; }
        public SipRecCallSnapshot Snapshot { get; private set; }
        public Dictionary<string, ActiveMedia> MediaByKey { get; private set; }
        public IReadOnlyList<string> MediaOrder { get; private set; }
        public IEnumerable<ActiveMedia> MediaInOfferOrder => MediaOrder.Select(key => MediaByKey[key]);
        public SIPEndPoint LocalEndPoint { get; private set; }
        public SIPEndPoint RemoteEndPoint { get; private set; }
        public DateTimeOffset StartedAt { get; }
        public DateTimeOffset ReceivedAt { get; }

        /// <summary>
        /// Zero ticks means no RTP yet; RecordRtp stores UTC ticks.
        /// </summary>
        public DateTimeOffset? LastRtpAt
        {
            get
            {
                var ticks = Volatile.Read(ref _lastRtpUtcTicks);
                return ticks != 0 ? new DateTimeOffset(ticks, TimeSpan.Zero) : null;
            }
        }

        public string LocalTag { get; }
        public int InitialInviteCSeq { get; }
        public string? InitialInviteFromTag { get; }
        public InitialInviteTransactionKey InitialInviteTransactionKey { get; }
        public string? InitialInviteResponseSdp { get; private set; }
        public SIPEndPoint? InitialInviteLocalEndPoint { get; private set; }
        public int? LastReinviteCSeq { get; private set; }
        public string? LastReinviteFromTag { get; private set; }
        public string? LastReinviteToTag { get; private set; }
        public string? LastReinviteResponseSdp { get; private set; }
        public SIPEndPoint? LastReinviteLocalEndPoint { get; private set; }
        public int? LastReinviteRejectionCSeq { get; private set; }
        public string? LastReinviteRejectionFromTag { get; private set; }
        public string? LastReinviteRejectionToTag { get; private set; }
        public SIPResponseStatusCodesEnum? LastReinviteRejectionStatus { get; private set; }
        public bool IsClosed => Volatile.Read(ref _closed) != 0;
        public IPAddress EffectiveLocalAddress { get; private set; }

        public void Update(SipRecCallSnapshot snapshot, Dictionary<string, ActiveMedia> media, IReadOnlyList<string> mediaOrder, SIPEndPoint remoteEndPoint, SIPEndPoint localEndPoint, IPAddress effectiveLocalAddress)
        {
            Snapshot = snapshot;
            MediaByKey = media;
            MediaOrder = mediaOrder;
            RemoteEndPoint = remoteEndPoint;
            LocalEndPoint = localEndPoint;
            EffectiveLocalAddress = effectiveLocalAddress;
        }

        /// <summary>
        /// Copies references to the current snapshot, dictionary and order, plus one state per
        /// media object. Restore can then roll back even though WithDescription mutates the same
        /// ActiveMedia objects.
        /// </summary>
        public State CreateState() => new(
            Snapshot,
            MediaByKey,
            MediaOrder,
            RemoteEndPoint,
            LocalEndPoint,
            EffectiveLocalAddress,
            MediaByKey.Values.ToDictionary(media => media, media => media.CreateState()));

        public void Restore(State state)
        {
            foreach (var (media, mediaState) in state.MediaStates)
                media.Restore(mediaState);
            Snapshot = state.Snapshot;
            MediaByKey = state.MediaByKey;
            MediaOrder = state.MediaOrder;
            RemoteEndPoint = state.RemoteEndPoint;
            LocalEndPoint = state.LocalEndPoint;
            EffectiveLocalAddress = state.EffectiveLocalAddress;
        }

        public long NextSequence() => Interlocked.Increment(ref _sequence);

        /// <summary>
        /// Matches only the original INVITE transaction: the same transaction key, the same CSeq
        /// and From-tag, and still no To-tag.
        /// </summary>
        public bool IsInitialInviteRetransmission(int cSeq, string? fromTag, string? toTag, InitialInviteTransactionKey transactionKey)
            => transactionKey == InitialInviteTransactionKey
                && cSeq == InitialInviteCSeq
                && string.IsNullOrWhiteSpace(toTag)
                && string.Equals(fromTag, InitialInviteFromTag, StringComparison.Ordinal);

        /// <summary>
        /// Requires a non-empty original From-tag, a matching From-tag, and our local tag as the
        /// To-tag. An initial INVITE without a From-tag therefore never matches later in-dialog
        /// requests.
        /// </summary>
        public bool MatchesDialog(string? fromTag, string? toTag)
            => !string.IsNullOrWhiteSpace(InitialInviteFromTag)
                && string.Equals(fromTag, InitialInviteFromTag, StringComparison.Ordinal)
                && string.Equals(toTag, LocalTag, StringComparison.Ordinal);

        public void SetInitialInviteResponse(string responseSdp, SIPEndPoint localEndPoint)
        {
            InitialInviteResponseSdp = responseSdp;
            InitialInviteLocalEndPoint = localEndPoint;
        }

        public bool IsReinviteRetransmission(int cSeq, string? fromTag, string? toTag)
            => LastReinviteCSeq == cSeq
                && string.Equals(fromTag, LastReinviteFromTag, StringComparison.Ordinal)
                && string.Equals(toTag, LastReinviteToTag, StringComparison.Ordinal)
                && LastReinviteResponseSdp is not null
                && LastReinviteLocalEndPoint is not null;

        /// <summary>
        /// Example: after the initial INVITE with CSeq 1, an OPTIONS with CSeq 2 is Accepted and a
        /// second OPTIONS with CSeq 2 is a Retransmission. A BYE with CSeq 2 is then OutOfOrder
        /// because the method differs, and anything with CSeq 1 is OutOfOrder.
        /// </summary>
        public DialogRequestCSeqStatus CheckAndAdvanceRemoteCSeq(int cSeq, SIPMethodsEnum method)
        {
            if (cSeq < _remoteCSeq || (cSeq == _remoteCSeq && method != _remoteCSeqMethod))
                return DialogRequestCSeqStatus.OutOfOrder;
            if (cSeq == _remoteCSeq)
                return DialogRequestCSeqStatus.Retransmission;
            _remoteCSeq = cSeq;
            _remoteCSeqMethod = method;
            return DialogRequestCSeqStatus.Accepted;
        }

        public void SetReinviteResponse(int cSeq, string? fromTag, string? toTag, string responseSdp, SIPEndPoint localEndPoint)
        {
            LastReinviteCSeq = cSeq;
            LastReinviteFromTag = fromTag;
            LastReinviteToTag = toTag;
            LastReinviteResponseSdp = responseSdp;
            LastReinviteLocalEndPoint = localEndPoint;
        }

        public void SetReinviteRejection(int cSeq, string? fromTag, string? toTag, SIPResponseStatusCodesEnum status)
        {
            LastReinviteRejectionCSeq = cSeq;
            LastReinviteRejectionFromTag = fromTag;
            LastReinviteRejectionToTag = toTag;
            LastReinviteRejectionStatus = status;
        }

        public bool TryGetCachedReinviteRejection(int cSeq, string? fromTag, string? toTag, out SIPResponseStatusCodesEnum status)
        {
            if (LastReinviteRejectionCSeq == cSeq
                && string.Equals(fromTag, LastReinviteRejectionFromTag, StringComparison.Ordinal)
                && string.Equals(toTag, LastReinviteRejectionToTag, StringComparison.Ordinal)
                && LastReinviteRejectionStatus is { } cached)
            {
                status = cached;
                return true;
            }

            status = default;
            return false;
        }

        public void MarkConfirmed()
        {
        }

        public void RecordRtp(DateTimeOffset receivedAt)
            => Interlocked.Exchange(ref _lastRtpUtcTicks, receivedAt.UtcDateTime.Ticks);

        public bool TryClose() => Interlocked.Exchange(ref _closed, 1) == 0;

        public long SrtpFailureCount => Interlocked.Read(ref _srtpFailures);

        public void RecordSrtpFailure() => Interlocked.Increment(ref _srtpFailures);

        /// <summary>
        /// Returns true at most once per ten-second window, and the compare-exchange settles
        /// threads racing for the same window. The first call always logs because the next-log tick
        /// starts at zero.
        /// </summary>
        public bool ShouldLogSrtpFailure()
        {
            var now = Environment.TickCount64;
            var next = Interlocked.Read(ref _nextSrtpFailureLogTicks);
            if (now < next)
                return false;
            var following = now + (long)SrtpFailureLogInterval.TotalMilliseconds;
            return Interlocked.CompareExchange(ref _nextSrtpFailureLogTicks, following, next) == next;
        }

        /// <summary>
        /// Saved session fields used to roll back a failed or rejected re-INVITE.
        /// </summary>
        public sealed record State(
            SipRecCallSnapshot Snapshot,
            Dictionary<string, ActiveMedia> MediaByKey,
            IReadOnlyList<string> MediaOrder,
            SIPEndPoint RemoteEndPoint,
            SIPEndPoint LocalEndPoint,
            IPAddress EffectiveLocalAddress,
            IReadOnlyDictionary<ActiveMedia, ActiveMedia.State> MediaStates);
    }

    /// <summary>
    /// One recorded stream: its SDP description, observer contract, channel, ports and SRTP keys.
    /// Create and WithDescription stage new keys in the Pending properties, and CommitPendingCrypto
    /// activates them. The RTP path reads the active keys and windows through volatile fields while
    /// signaling replaces them.
    /// </summary>
    private sealed class ActiveMedia
    {
        private Action<int, IPEndPoint, byte[]>? _packetReceiver;
        private SipRecMediaCrypto? _crypto;
        private bool _isRejectedForUnkeyableSecureMedia;
        private RetiringWindow? _retiringWindow;
        private UpgradeGraceWindow? _upgradeGraceWindow;
        /// <summary>
        /// Retiring-window budgets: 5 failing packets after keys are removed, and 50 decryption
        /// attempts after a rekey.
        /// </summary>
        private const int RetiringCryptoPacketBudget = 5;
        private const int RekeyRetiringCryptoAttemptBudget = 50;

        // Retiring material is strictly time-bounded. The packet budget is
        // only an additional cost cap for a stream that stops sending.
        private static readonly long RetiringWindowMaxAgeMilliseconds =
            (long)TimeSpan.FromSeconds(5).TotalMilliseconds;

        /// <summary>
        /// Keeps old keys briefly after a change, with a budget shared by concurrent packet
        /// threads. TryConsumeBudget succeeds for the first budget calls and fails for every call
        /// after that.
        /// </summary>
        public sealed class RetiringWindow
        {
            private readonly long _armedAtTicks;
            private int _budget;

            public RetiringWindow(SipRecMediaCrypto crypto, int budget)
            {
                Crypto = crypto;
                _armedAtTicks = Environment.TickCount64;
                _budget = budget;
            }

            public SipRecMediaCrypto Crypto { get; }

            public bool TryConsumeBudget()
                => Interlocked.Decrement(ref _budget) >= 0;

            /// <summary>
            /// Example: a window armed at tick 10,000 has expired from tick 15,001 on, because the
            /// comparison is strict.
            /// </summary>
            public bool HasExpired
                => Environment.TickCount64 - _armedAtTicks > RetiringWindowMaxAgeMilliseconds;
        }

        /// <summary>
        /// Marks the five-second period after a plaintext stream with a channel gains SRTP keys. It
        /// has no budget, only the time limit.
        /// </summary>
        public sealed class UpgradeGraceWindow
        {
            private readonly long _armedAtTicks = Environment.TickCount64;
            public bool HasExpired
                => Environment.TickCount64 - _armedAtTicks > RetiringWindowMaxAgeMilliseconds;
        }

        private ActiveMedia(SipRecSdpMediaStream source, SipRecLabeledStream? labeledStream, string streamId, SipRecCallMediaStream contract)
        {
            Source = source;
            LabeledStream = labeledStream;
            StreamId = streamId;
            Contract = contract;
            Codecs = source.Codecs;
        }

        public SipRecSdpMediaStream Source { get; private set; }
        public SipRecLabeledStream? LabeledStream { get; private set; }
        public string StreamId { get; }
        public SipRecCallMediaStream Contract { get; private set; }
        public IReadOnlyList<string> Codecs { get; private set; }
        public int LocalRtpPort { get; private set; }
        public int LocalRtcpPort { get; private set; }
        public RTPChannel? RtpChannel { get; private set; }
        /// <summary>
        /// A stream is disabled when the offer sets port 0 or when a secure profile could not be
        /// keyed. Disabled streams get no channel and are answered with port 0.
        /// </summary>
        public bool IsDisabled => Source.RemotePort == 0 || IsRejectedForUnkeyableSecureMedia;
        public SipRecMediaCrypto? Crypto
        {
            get => Volatile.Read(ref _crypto);
            private set => Volatile.Write(ref _crypto, value);
        }

        public bool IsRejectedForUnkeyableSecureMedia
        {
            get => Volatile.Read(ref _isRejectedForUnkeyableSecureMedia);
            private set => Volatile.Write(ref _isRejectedForUnkeyableSecureMedia, value);
        }

        public RetiringWindow? CurrentRetiringWindow => Volatile.Read(ref _retiringWindow);

        private void ArmRetiringCrypto(SipRecMediaCrypto crypto, int budget) =>
            Volatile.Write(ref _retiringWindow, new RetiringWindow(crypto, budget));

        private void ClearRetiringWindow() => Volatile.Write(ref _retiringWindow, null);

        public void DisarmRetiringWindowIfCurrent(RetiringWindow window) =>
            Interlocked.CompareExchange(ref _retiringWindow, null, window);

        public UpgradeGraceWindow? CurrentUpgradeGraceWindow => Volatile.Read(ref _upgradeGraceWindow);
        private void ArmUpgradeGraceWindow() => Volatile.Write(ref _upgradeGraceWindow, new UpgradeGraceWindow());
        private void ClearUpgradeGraceWindow() => Volatile.Write(ref _upgradeGraceWindow, null);
        public void DisarmUpgradeGraceWindowIfCurrent(UpgradeGraceWindow window) =>
            Interlocked.CompareExchange(ref _upgradeGraceWindow, null, window);

        public SipRecMediaCrypto? PendingCrypto { get; private set; }
        public bool PendingIsRejectedForUnkeyableSecureMedia { get; private set; }
        public bool PendingCryptoRekeysAnExistingSecureStream { get; private set; }

        /// <summary>
        /// Creates a stream for a first-time m= line and commits its keys at once. It has no
        /// channel yet, so committing arms no window.
        /// </summary>
        public static ActiveMedia Create(SipRecSdpMediaStream source, SipRecLabeledStream? labeledStream, string streamId, SipRecSessionFlavor flavor, IReadOnlyDictionary<string, SipRecCallParticipant> participants, CryptoPolicy cryptoPolicy)
        {
            var negotiated = NegotiateCrypto(source, cryptoPolicy);
            var crypto = negotiated.Crypto;
            var rejected = negotiated.RejectedForUnkeyableSecureMedia;
            var media = new ActiveMedia(source, labeledStream, streamId, BuildContract(source, labeledStream, streamId, flavor, participants, rejected))
            {
                PendingCrypto = crypto,
                PendingIsRejectedForUnkeyableSecureMedia = rejected,
                PendingCryptoRekeysAnExistingSecureStream = false,
            };
            media.CommitPendingCrypto();
            return media;
        }

        /// <summary>
        /// Updates this stream in place for a re-INVITE and returns the same object. New keys are
        /// only staged. When the suite and inbound key match the active ones, the current keys are
        /// kept and only the answer tag and suite change; otherwise the new keys are marked as a
        /// rekey.
        /// </summary>
        public ActiveMedia WithDescription(SipRecSdpMediaStream source, SipRecLabeledStream? labeledStream, SipRecSessionFlavor flavor, IReadOnlyDictionary<string, SipRecCallParticipant> participants, bool preserveExistingParticipant, CryptoPolicy cryptoPolicy)
        {
            var negotiated = NegotiateCrypto(source, cryptoPolicy);
            var newCrypto = negotiated.Crypto;
            var rejected = negotiated.RejectedForUnkeyableSecureMedia;
            var compatibleAnswer =
                Crypto is not null &&
                newCrypto is not null &&
                string.Equals(
                    SipRecMediaCrypto.CanonicalSuiteName(newCrypto.Suite),
                    SipRecMediaCrypto.CanonicalSuiteName(Crypto.Suite),
                    StringComparison.Ordinal) &&
                newCrypto.InboundMasterKeySalt.Span.SequenceEqual(Crypto.InboundMasterKeySalt.Span);

            if (compatibleAnswer)
            {
                // RFC 4568 gives an offer and answer separate tags. Renegotiate
                // only the inactive suite and answer tag while retaining the
                // active packet protection keys. Keying material has no
                // signaled overlap lifetime, so changing it here could still
                // invalidate packets protected by the peer's committed keys.
                PendingCrypto = Crypto!.WithAnswerTag(newCrypto!.Tag, newCrypto.Suite);
                PendingIsRejectedForUnkeyableSecureMedia = IsRejectedForUnkeyableSecureMedia;
                PendingCryptoRekeysAnExistingSecureStream = false;
            }
            else
            {
                PendingCrypto = newCrypto;
                PendingIsRejectedForUnkeyableSecureMedia = rejected;
                PendingCryptoRekeysAnExistingSecureStream = Crypto is not null && newCrypto is not null;
            }
            Source = source;
            LabeledStream = labeledStream;
            var description = BuildContract(source, labeledStream, StreamId, flavor, participants, PendingIsRejectedForUnkeyableSecureMedia);
            // Under partial metadata, a stream whose metadata names no sender keeps its previously
            // known participant. Its role is refreshed from the current participants when that
            // role is known.
            if (preserveExistingParticipant && labeledStream?.SendingParticipant is null && Contract.ParticipantId is not null)
            {
                var previous = Contract;
                var role = previous.ParticipantId is not null && participants.TryGetValue(previous.ParticipantId, out var participant) && participant.Role != SipRecParticipantRole.Unknown
                    ? participant.Role
                    : previous.ParticipantRole;
                Contract = new SipRecCallMediaStream(StreamId, description.AdvertisedEndpoints, description.Codecs, description.SessionId ?? previous.SessionId, description.Label, previous.ParticipantId, role, description.MediaType, description.IsActive);
            }
            else Contract = description;

            Codecs = source.Codecs;
            return this;
        }

        /// <summary>
        /// Activates staged keys. Dropping from keys to none arms a 5-packet retiring window, and
        /// replacing keys arms a 50-attempt one. Gaining keys on a stream that already has a
        /// channel arms the upgrade grace window. Keeping the same keys under a new answer tag arms
        /// nothing.
        /// </summary>
        public void CommitPendingCrypto()
        {
            if (!ReferenceEquals(Crypto, PendingCrypto))
            {
                if (Crypto is not null && PendingCrypto is null && (Source.RemotePort == 0 || PendingIsRejectedForUnkeyableSecureMedia))
                {
                    ArmRetiringCrypto(Crypto, RetiringCryptoPacketBudget);
                    ClearUpgradeGraceWindow();
                }
                else if (Crypto is not null && PendingCrypto is null)
                {
                    ArmRetiringCrypto(Crypto, RetiringCryptoPacketBudget);
                    ClearUpgradeGraceWindow();
                }
                else if (PendingCryptoRekeysAnExistingSecureStream)
                {
                    ArmRetiringCrypto(Crypto!, RekeyRetiringCryptoAttemptBudget);
                    ClearUpgradeGraceWindow();
                }
                else if (Crypto is null && RtpChannel is not null)
                    ArmUpgradeGraceWindow();
            }
            Crypto = PendingCrypto;
            IsRejectedForUnkeyableSecureMedia = PendingIsRejectedForUnkeyableSecureMedia;
            PendingCryptoRekeysAnExistingSecureStream = false;
        }

        public void AssignLocalPorts(int rtpPort, int rtcpPort)
        {
            LocalRtpPort = rtpPort;
            LocalRtcpPort = rtcpPort;
        }

        public void AttachChannel(RTPChannel channel, Action<int, IPEndPoint, byte[]> packetReceiver)
        {
            RtpChannel = channel;
            _packetReceiver = packetReceiver;
        }

        public void ClearLocalPorts()
        {
            LocalRtpPort = 0;
            LocalRtcpPort = 0;
        }

        /// <summary>
        /// Records only whether a channel existed, not the channel itself; CloseCandidateMedia uses
        /// that flag.
        /// </summary>
        public State CreateState() => new(Source, LabeledStream, Contract, Codecs, RtpChannel is not null, Crypto, IsRejectedForUnkeyableSecureMedia, CurrentRetiringWindow, CurrentUpgradeGraceWindow);

        /// <summary>
        /// Rolls back to the committed values, discards any staged keys, and reinstates the windows
        /// that were armed when the state was captured.
        /// </summary>
        public void Restore(State state)
        {
            Source = state.Source;
            LabeledStream = state.LabeledStream;
            Contract = state.Contract;
            Codecs = state.Codecs;
            Crypto = state.Crypto;
            IsRejectedForUnkeyableSecureMedia = state.IsRejectedForUnkeyableSecureMedia;
            PendingCrypto = state.Crypto;
            PendingIsRejectedForUnkeyableSecureMedia = state.IsRejectedForUnkeyableSecureMedia;
            PendingCryptoRekeysAnExistingSecureStream = false;
            Volatile.Write(ref _retiringWindow, state.RetiringWindow);
            Volatile.Write(ref _upgradeGraceWindow, state.UpgradeGraceWindow);
        }

        /// <summary>
        /// Unsubscribes the receive handler before closing the channel, so late packets are not
        /// routed to this media, and drops any retiring or grace window. Ports are not released
        /// here; callers do that.
        /// </summary>
        public void Close()
        {
            var channel = RtpChannel;
            if (channel is not null)
            {
                if (_packetReceiver is not null)
                    channel.OnRTPDataReceived -= _packetReceiver;
                channel.Close("SIPREC session closed.");
            }
            _packetReceiver = null;
            RtpChannel = null;
            ClearRetiringWindow();
            ClearUpgradeGraceWindow();
        }

        /// <summary>
        /// Builds the observer-facing description. The participant comes only from the metadata's
        /// sending participant; without one, the role is CallTaker only when the flavor rules say
        /// so, and Unknown otherwise. Unkeyable and port-0 streams report no endpoints and are
        /// inactive.
        /// </summary>
        private static SipRecCallMediaStream BuildContract(SipRecSdpMediaStream source, SipRecLabeledStream? labeledStream, string streamId, SipRecSessionFlavor flavor, IReadOnlyDictionary<string, SipRecCallParticipant> participants, bool isRejectedForUnkeyableSecureMedia)
        {
            // Metadata for a receive-only RS-to-SRS leg often omits the media
            // SDP's send role. Do not synthesize a caller identity from that
            // omission. RFC 7865 records the sending participant; we may infer
            // a call taker only from explicit stream/metadata flavor
            // characteristics.
            var participantId = labeledStream?.SendingParticipant?.ParticipantId;
            var role = participantId is not null && participants.TryGetValue(participantId, out var participant)
                ? participant.Role
                : SipRecSessionFlavorRules.IsCallTaker(flavor, source) || (labeledStream is not null && SipRecSessionFlavorRules.IsCallTaker(flavor, labeledStream))
                    ? SipRecParticipantRole.CallTaker
                    : SipRecParticipantRole.Unknown;

            var advertisedEndpoints = !isRejectedForUnkeyableSecureMedia && source.ConnectionAddress is not null && source.RemotePort > 0
                ? new[] { new SipRecMediaEndpoint(source.ConnectionAddress, source.RemotePort, ToDirection(source.Direction)) }
                : Array.Empty<SipRecMediaEndpoint>();
            var codecs = ParseCodecs(source);
            return new SipRecCallMediaStream(
                streamId,
                advertisedEndpoints,
                codecs,
                labeledStream?.SessionId,
                source.Label,
                participantId,
                role,
                source.MediaType,
                source.RemotePort > 0 && !isRejectedForUnkeyableSecureMedia);
        }

        /// <summary>
        /// Turns payload types into codecs, skipping values outside 0..127. Example: rtpmap "111
        /// opus/48000/2" gives name opus, clock 48000 and 2 channels, while "8 PCMA/8000" gives no
        /// channel count. A payload type without an rtpmap keeps only its number.
        /// </summary>
        private static IReadOnlyList<SipRecCodec> ParseCodecs(SipRecSdpMediaStream source)
        {
            var codecs = new List<SipRecCodec>();
            foreach (var payloadType in source.PayloadTypes)
            {
                if (payloadType is < 0 or > 127)
                    continue;

                // The trailing space keeps payload type 8 from matching an rtpmap that starts with
                // "80 ".
                var rtpMap = source.Codecs.FirstOrDefault(codec => codec.StartsWith($"{payloadType} ", StringComparison.Ordinal));
                var mapped = rtpMap?.Split(new[] { ' ', '/' }, StringSplitOptions.RemoveEmptyEntries);
                var name = mapped is { Length: >= 2 } ? mapped[1] : null;
                int? clock = mapped is { Length: >= 3 } && int.TryParse(mapped[2], out var parsedClock) ? parsedClock : null;
                int? channels = mapped is { Length: >= 4 } && int.TryParse(mapped[3], out var parsedChannels) ? parsedChannels : null;
                codecs.Add(new SipRecCodec((byte)payloadType, name, clock, channels));
            }
            return codecs;
        }

        private static SipRecMediaDirection ToDirection(string? direction) => direction switch
        {
            "sendonly" => SipRecMediaDirection.SendOnly,
            "recvonly" => SipRecMediaDirection.ReceiveOnly,
            "sendrecv" => SipRecMediaDirection.SendReceive,
            _ => SipRecMediaDirection.Unknown
        };

        /// <summary>
        /// Plain and port-0 streams get no keys and are not rejected. A secure profile gets keys
        /// only when SRTP is not disabled, the profile supports SDES and an offered crypto
        /// attribute is accepted. Otherwise it is marked rejected, which disables the stream.
        /// </summary>
        private static (SipRecMediaCrypto? Crypto, bool RejectedForUnkeyableSecureMedia) NegotiateCrypto(SipRecSdpMediaStream source, CryptoPolicy policy)
        {
            if (!source.IsSecureProfile || source.RemotePort == 0)
            {
                // A secure stream disabled with port 0 never sends media.
                return (null, false);
            }

            // A secure profile that cannot be keyed (SRTP disabled, no
            // SDES-compatible profile or no acceptable crypto attribute) is
            // rejected rather than recorded as plaintext.
            SipRecMediaCrypto? negotiated = null;
            var keyed = policy.Mode != SipRecSrtpMode.Disabled
                && source.IsSdesCompatibleProfile
                && source.CryptoAttributes.Count > 0
                && SipRecMediaCrypto.TryNegotiate(source.CryptoAttributes, policy.Logger, out negotiated);
            var crypto = keyed ? negotiated : null;
            return (crypto, crypto is null);
        }

        public sealed record State(
            SipRecSdpMediaStream Source,
            SipRecLabeledStream? LabeledStream,
            SipRecCallMediaStream Contract,
            IReadOnlyList<string> Codecs,
            bool HasRtpChannel,
            SipRecMediaCrypto? Crypto,
            bool IsRejectedForUnkeyableSecureMedia,
            RetiringWindow? RetiringWindow,
            UpgradeGraceWindow? UpgradeGraceWindow);
    }

    /// <summary>
    /// Hands out even/odd RTP/RTCP pairs from the configured range under a lock. The start is
    /// rounded up to even, and the RTCP port may equal the end, so the end is inclusive. Example: a
    /// range of 10001 to 10009 yields 10002/10003 through 10008/10009.
    /// </summary>
    private sealed class RtpPortAllocator
    {
        private readonly int _start;
        private readonly int _end;
        private readonly HashSet<int> _allocated = [];
        private readonly object _gate = new();

        public RtpPortAllocator(int start, int end)
        {
            _start = start % 2 == 0 ? start : start + 1;
            _end = end;
        }

        public int AllocatedPortCount
        {
            get
            {
                lock (_gate)
                    return _allocated.Count;
            }
        }

        public (int RtpPort, int RtcpPort)? AllocatePair(System.Net.Sockets.AddressFamily addressFamily)
        {
            lock (_gate)
            {
                // A pair is skipped when either port is already tracked here or cannot be bound
                // right now, so ports used by other processes are passed over.
                for (var rtpPort = _start; rtpPort < _end; rtpPort += 2)
                {
                    var rtcpPort = rtpPort + 1;
                    if (rtcpPort > _end || _allocated.Contains(rtpPort) || _allocated.Contains(rtcpPort) || !IsAvailable(rtpPort, addressFamily) || !IsAvailable(rtcpPort, addressFamily))
                        continue;

                    _allocated.Add(rtpPort);
                    _allocated.Add(rtcpPort);
                    return (rtpPort, rtcpPort);
                }
            }
            return null;
        }

        public void ReleasePair(int rtpPort, int rtcpPort)
        {
            lock (_gate)
            {
                _allocated.Remove(rtpPort);
                _allocated.Remove(rtcpPort);
            }
        }

        /// <summary>
        /// Probes a port by binding a throwaway UDP socket on the family's wildcard address. The
        /// socket is released immediately, so the later RTPChannel bind is what holds the port, and
        /// that bind can still fail.
        /// </summary>
        private static bool IsAvailable(int port, System.Net.Sockets.AddressFamily addressFamily)
        {
            try
            {
                using var socket = new System.Net.Sockets.Socket(addressFamily, System.Net.Sockets.SocketType.Dgram, System.Net.Sockets.ProtocolType.Udp);
                var bindAddress = addressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any;
                socket.Bind(new IPEndPoint(bindAddress, port));
                return true;
            }
            catch (System.Net.Sockets.SocketException)
            {
                return false;
            }
        }
    }

}
