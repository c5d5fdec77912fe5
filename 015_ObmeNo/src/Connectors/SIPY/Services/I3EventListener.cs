/*
 * Runs a Kestrel HTTP endpoint that takes POSTed i3 XML, parses it into log events, and hands each
 * event to subscribers. It answers 200 when dispatch reports acknowledgement and 503 otherwise, so
 * the sender can resend. For routed bodies with two or more events, per-event acceptance is
 * tracked under a SHA-256 key of path plus body. An identical resend then delivers only the events
 * not yet accepted. That retry state is shared across requests under a lock, capped in size and
 * expired after idling. StartAsync must run before requests are served, and DisposeAsync tears the
 * host down so it can be started again.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using SolleVia.Sipy.Runtime.Metadata;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Serilog;

namespace ObmeNo.Connectors.SIPY.Services;

/// <summary>
/// Listens for i3CDP XML events via HTTP POST.
/// </summary>
public sealed class I3EventListener : IAsyncDisposable
{
    private readonly ILogger _logger;
    private readonly bool _logEvents;
    /// <summary>
    /// When true, dispatch has no unrouted fallback: it refuses (503) if no routed handler is
    /// subscribed, or if a scope resolver exists but resolves nothing for the path.
    /// </summary>
    private readonly bool _requireRoutedHandler;
    /// <summary>
    /// Null means not running; StartCoreAsync refuses to start while it is set, and DisposeAsync
    /// clears it.
    /// </summary>
    private WebApplication? _app;
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Retry states with no active users that have been idle at least this long are purged at the
    /// start of the next bundled dispatch.
    /// </summary>
    private static readonly TimeSpan BundleRetryRetention = TimeSpan.FromMinutes(30);
    /// <summary>
    /// Guards the retry dictionary and each state's Users and LastTouchedAt values; per-event
    /// delivery is serialized separately by each state's Gate.
    /// </summary>
    private readonly object _bundleGate = new();
    /// <summary>
    /// Keys are uppercase hex SHA-256 digests of the path, a NUL character and the body.
    /// </summary>
    private readonly Dictionary<string, BundleRetryState> _bundleRetries = new(StringComparer.Ordinal);
    /// <summary>
    /// Once this many states exist, new bundles are refused before any delivery; existing entries
    /// are not evicted to make room.
    /// </summary>
    private const int MaxBundleRetryStates = 4096;
    /// <summary>
    /// 256 KiB; Kestrel rejects larger bodies before the endpoint handler runs.
    /// </summary>
    private const long MaxRequestBodySize = 262_144;

    /// <summary>
    /// Raised for each parsed event using the unrouted compatibility contract.
    /// </summary>
    public event Action<I3LogEvent>? OnEventReceived;

    /// <summary>
    /// Raised for each parsed event with the request path and the configuration
    /// scope that admitted it.
    /// </summary>
    internal event Func<string, string?, I3LogEvent, bool>? OnRoutedEventReceived;

    /// <summary>
    /// Resolves the configuration scope for an accepted request path.
    /// </summary>
    internal Func<string, string?>? ResolveBundleScope { get; set; }

    /// <summary>
    /// Keeps the compatibility mode, in which bodies are dispatched even when no routed handler is
    /// subscribed.
    /// </summary>
    public I3EventListener(ILogger logger, bool logEvents = false)
        : this(logger, logEvents, requireRoutedHandler: false)
    {
    }

    internal I3EventListener(ILogger logger, bool logEvents, bool requireRoutedHandler)
    {
        // Serilog's ForContext tags every entry from this listener with its source type.
        _logger = logger.ForContext<I3EventListener>();
        _logEvents = logEvents;
        _requireRoutedHandler = requireRoutedHandler;
    }

    /// <summary>
    /// Binds every interface and serves POST on any path.
    /// </summary>
    public async Task StartAsync(int port, bool useTls = false)
    {
        await StartAsync("0.0.0.0", port, useTls).ConfigureAwait(false);
    }

    /// <summary>
    /// Passes no accepted path, so every POST path is served.
    /// </summary>
    internal async Task StartAsync(
        string listenAddress,
        int port,
        bool useTls = false,
        CancellationToken cancellationToken = default)
    {
        await StartCoreAsync(listenAddress, port, useTls, acceptedPath: null, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Serves only acceptedPath, compared by PathMatches; other POST paths get 404.
    /// </summary>
    internal async Task StartAsync(
        string listenAddress,
        int port,
        bool useTls,
        string acceptedPath,
        CancellationToken cancellationToken = default)
    {
        await StartCoreAsync(listenAddress, port, useTls, acceptedPath, cancellationToken)
            .ConfigureAwait(false);
    }

    private async Task StartCoreAsync(
        string listenAddress,
        int port,
        bool useTls,
        string? acceptedPath,
        CancellationToken cancellationToken)
    {
        // A second start would otherwise replace _app and leave the first host running
        // unreachable.
        if (_app is not null)
        {
            throw new InvalidOperationException("i3 listener is already running. Stop it before starting again.");
        }

        // The listener's own token lets DisposeAsync cancel a startup in progress.
        _cts = new CancellationTokenSource();

        try
        {
            var builder = WebApplication.CreateSlimBuilder();

            builder.WebHost.ConfigureKestrel(options =>
            {
                options.Limits.MaxRequestBodySize = MaxRequestBodySize;
                // These wildcard spellings all mean every interface.
                if (listenAddress is "0.0.0.0" or "::" or "*" or "+")
                {
                    options.ListenAnyIP(port, listenOptions =>
                    {
                        if (useTls)
                        {
                            listenOptions.UseHttps();
                        }
                    });
                    return;
                }

                if (string.Equals(listenAddress, "localhost", StringComparison.OrdinalIgnoreCase))
                {
                    options.ListenLocalhost(port, listenOptions =>
                    {
                        if (useTls)
                        {
                            listenOptions.UseHttps();
                        }
                    });
                    return;
                }

                // Any other value must be an IP literal; if IPAddress.Parse throws, the catch
                // below disposes the partly built host and rethrows.
                options.Listen(IPAddress.Parse(listenAddress), port, listenOptions =>
                {
                    if (useTls)
                    {
                        listenOptions.UseHttps();
                    }
                });
            });
            // Removes the framework's default log providers; the listener reports through its
            // Serilog logger instead.
            builder.Logging.ClearProviders();

            _app = builder.Build();

            // A catch-all route leaves path filtering to PathMatches, which answers 404 for paths
            // that are not accepted.
            _app.MapPost("/{**catchAll}", async (HttpContext context) =>
            {
                try
                {
                    if (!PathMatches(acceptedPath, context.Request.Path.Value))
                    {
                        return Results.NotFound();
                    }

                    var requestPath = context.Request.Path.Value ?? "/";
                    // Scope is resolved before the body is read, so in required mode a path
                    // without a scope gets 503 without its body being consumed.
                    var admittedMapping = ResolveBundleScope?.Invoke(requestPath);
                    if (_requireRoutedHandler
                        && ResolveBundleScope is not null
                        && admittedMapping is null)
                    {
                        return Results.StatusCode(StatusCodes.Status503ServiceUnavailable);
                    }

                    // The body is decoded as UTF-8 whatever charset the request declares.
                    using var reader = new StreamReader(context.Request.Body, Encoding.UTF8);
                    var body = await reader.ReadToEndAsync();

                    if (_logEvents)
                    {
                        _logger.Information("[i3] Received request ({Length} chars)", body.Length);
                    }

                    // The scope resolved once here is passed along, so later re-checks can detect
                    // a mapping that changed while the request was being delivered.
                    var acknowledged = await DispatchEventsAsync(
                            requestPath,
                            body,
                            context.RequestAborted,
                            admittedMapping)
                        .ConfigureAwait(false);

                    return acknowledged
                        ? Results.Ok()
                        : Results.StatusCode(StatusCodes.Status503ServiceUnavailable);
                }
                catch (Exception ex)
                {
                    // Only the exception type is logged; the message and the request body are not
                    // written.
                    _logger.Error("[i3] Error processing incoming event. Exception type: {ExceptionType}", ex.GetType().FullName);
                    return Results.StatusCode(StatusCodes.Status500InternalServerError);
                }
            });

            // The health route is a GET and is not subject to the accepted-path filter.
            _app.MapGet("/health", () => Results.Ok("i3 listener running"));

            // Startup can be cancelled by either the caller's token or DisposeAsync.
            using var linkedCancellation = CancellationTokenSource.CreateLinkedTokenSource(
                _cts.Token,
                cancellationToken);
            await _app.StartAsync(linkedCancellation.Token);
            var scheme = useTls ? "https" : "http";
            _logger.Information(
                "[i3] Listener started on {Scheme}://{ListenAddress}:{Port}",
                scheme,
                listenAddress,
                port);
        }
        catch
        {
            // Disposal resets _app and _cts to null, so a later StartAsync is not blocked by a
            // failed start.
            await DisposeAsync();
            throw;
        }
    }

    /// <summary>
    /// Resolves the scope from the path at call time instead of taking one already admitted.
    /// </summary>
    internal Task<bool> DispatchEventsAsync(
        string path,
        string body,
        CancellationToken cancellationToken)
    {
        return DispatchEventsAsync(
            path,
            body,
            cancellationToken,
            ResolveBundleScope?.Invoke(path));
    }

    /// <summary>
    /// Compatibility mode without a routed handler parses and raises events, then always reports
    /// true. Required mode refuses when there is no routed handler or no admitted scope. Otherwise
    /// an incomplete parse or zero events returns false. A single event is dispatched directly. Two
    /// or more events go through the retry-tracked bundle path.
    /// </summary>
    internal async Task<bool> DispatchEventsAsync(
        string path,
        string body,
        CancellationToken cancellationToken,
        string? admittedMapping)
    {
        // Takes a snapshot, so handlers added or removed during this request do not change which
        // handlers it uses.
        var routedHandlers = OnRoutedEventReceived;
        if (!_requireRoutedHandler && routedHandlers is null)
        {
            // The parse-complete flag is ignored here, so an empty or malformed body is still
            // acknowledged with 200.
            var unchangedEvents = ParseLogEventsCore(body).Events;
            foreach (var unchangedEvent in unchangedEvents)
            {
                DispatchEvent(path, admittedMapping, unchangedEvent, routedHandlers);
            }
            return true;
        }

        if (_requireRoutedHandler && routedHandlers is null)
        {
            return false;
        }

        var scopeResolver = ResolveBundleScope;
        if (_requireRoutedHandler && scopeResolver is not null && admittedMapping is null)
        {
            return false;
        }

        var (events, parsed) = ParseLogEventsCore(body);
        // When the parser does not report complete LogEvent coverage, the whole request is
        // refused, and none of its events are delivered.
        if (!parsed || events.Count == 0)
        {
            return false;
        }
        var evaluatedEvents = events.ToArray();

        if (evaluatedEvents.Length < 2 || routedHandlers is null)
        {
            var acknowledged = true;
            foreach (var evaluatedEvent in evaluatedEvents)
            {
                // Scope is resolved again before each event. If the path now maps to a different
                // configuration than the one that admitted it, delivery stops and the request is
                // refused.
                if (scopeResolver is not null
                    && !string.Equals(
                        scopeResolver(path),
                        admittedMapping,
                        StringComparison.Ordinal))
                {
                    return false;
                }

                // The &= keeps delivering later events after one is refused, but the overall
                // result becomes false.
                acknowledged &= DispatchEvent(
                    path,
                    admittedMapping,
                    evaluatedEvent,
                    routedHandlers);
            }

            return acknowledged;
        }

        var mappingScope = admittedMapping;
        // The NUL keeps the path/body boundary in the key: without it, path "/x" with body "y<a/>"
        // and path "/xy" with body "<a/>" would hash the same bytes.
        var bundleBytes = Encoding.UTF8.GetBytes($"{path}\0{body}");
        var bundleKeyBytes = SHA256.HashData(bundleBytes);
        var key = Convert.ToHexString(bundleKeyBytes);

        BundleRetryState state;
        lock (_bundleGate)
        {
            var now = DateTimeOffset.UtcNow;
            // Only states with no request using them and idle for at least the retention time are
            // removed; this runs under the lock on every bundled dispatch.
            foreach (var expired in _bundleRetries
                         .Where(pair =>
                             pair.Value.Users == 0
                             && now - pair.Value.LastTouchedAt >= BundleRetryRetention)
                         .Select(pair => pair.Key)
                         .ToArray())
            {
                _bundleRetries.Remove(expired);
            }

            // A known bundle arriving under a different scope is refused, because its accepted
            // flags were earned under the old scope.
            if (_bundleRetries.TryGetValue(key, out var existing)
                && !string.Equals(
                    existing.MappingScope,
                    mappingScope,
                    StringComparison.Ordinal))
            {
                return false;
            }

            if (existing is null)
            {
                // Capacity is checked only for new keys, so a resend of a tracked bundle still
                // proceeds when the table is full.
                if (_bundleRetries.Count >= MaxBundleRetryStates)
                {
                    _logger.Error("[i3] Rejected bundled request before delivery; retry-state capacity is full");
                    return false;
                }

                existing = new BundleRetryState(evaluatedEvents.Length, mappingScope);
                _bundleRetries.Add(key, existing);
            }
            state = existing;
            // Users is raised inside the lock, so neither the expiry sweep nor another request's
            // cleanup removes this state while the request waits on Gate.
            state.Users++;
        }

        var entered = false;
        try
        {
            // Gate serializes concurrent identical bundles, so no event index is delivered twice
            // in parallel; if the wait is cancelled, entered stays false and nothing is released.
            await state.Gate.WaitAsync(cancellationToken).ConfigureAwait(false);
            entered = true;
            // Equal keys imply equal path and body, so the count is expected to match; the
            // exception is caught by the endpoint and answered with 500.
            if (state.Accepted.Length != evaluatedEvents.Length)
            {
                throw new InvalidOperationException(
                    "An i3 bundle retry changed its event count.");
            }

            for (var index = 0; index < evaluatedEvents.Length; index++)
            {
                // A scope change mid-bundle marks HadFailure, which stops the state from being
                // dropped as a clean success and keeps the accepted flags for a resend.
                if (scopeResolver is not null
                    && !string.Equals(
                        scopeResolver(path),
                        mappingScope,
                        StringComparison.Ordinal))
                {
                    state.HadFailure = true;
                    return false;
                }

                // Skips events accepted by an earlier attempt: if a three-event bundle ended with
                // flags [true, false, true], a resend delivers only index 1.
                if (!state.Accepted[index])
                {
                    state.Accepted[index] = DispatchEvent(
                        path,
                        mappingScope,
                        evaluatedEvents[index],
                        routedHandlers);
                }
            }

            // Checked once more after delivery, so a mapping change during the last event still
            // refuses the request.
            if (scopeResolver is not null
                && !string.Equals(
                    scopeResolver(path),
                    mappingScope,
                    StringComparison.Ordinal))
            {
                state.HadFailure = true;
                return false;
            }

            var acknowledged = state.Accepted.All(accepted => accepted);
            // HadFailure stays set once any attempt has refused an event, even if a later resend
            // completes the bundle.
            state.HadFailure |= !acknowledged;
            if (!acknowledged && state.Accepted.Any(accepted => accepted))
            {
                _logger.Warning(
                    "[i3] Bundled request was partially accepted ({AcceptedCount}/{EventCount}); an identical retry will skip accepted events",
                    state.Accepted.Count(accepted => accepted),
                    evaluatedEvents.Length);
            }

            return acknowledged;
        }
        finally
        {
            // Release only when WaitAsync completed; releasing an unentered semaphore would let
            // two requests in at once.
            if (entered)
            {
                state.Gate.Release();
            }

            lock (_bundleGate)
            {
                state.Users--;
                state.LastTouchedAt = DateTimeOffset.UtcNow;
                // The last user drops the state when nothing was accepted, so a resend starts
                // fresh, or when all events were accepted with no recorded failure. Partial
                // states, and full ones that had an earlier failure, stay until expiry. An
                // identical resend then delivers none of the events already accepted.
                if (state.Users == 0
                    && (!state.Accepted.Any(accepted => accepted)
                        || (!state.HadFailure && state.Accepted.All(accepted => accepted))))
                {
                    _bundleRetries.Remove(key);
                }
            }
        }
    }

    /// <summary>
    /// OnEventReceived is raised first. Routed handlers are then invoked one by one from the
    /// invocation list, because invoking a multicast Func directly returns only the last handler's
    /// result. Each handler's bool is ANDed into the acknowledgement.
    /// </summary>
    private bool DispatchEvent(
        string path,
        string? admittedMapping,
        I3LogEvent logEvent,
        Func<string, string?, I3LogEvent, bool>? routedHandlers)
    {
        var acknowledged = false;
        var subscriberFailed = false;
        try
        {
            // Raised for every event in every mode; if it throws, routed handlers are skipped for
            // this event.
            OnEventReceived?.Invoke(logEvent);
            if (routedHandlers is null)
            {
                acknowledged = true;
                return true;
            }
            acknowledged = true;
            // If one handler throws, the remaining handlers are not called for this event.
            foreach (var handler in routedHandlers.GetInvocationList().Cast<Func<string, string?, I3LogEvent, bool>>())
            {
                acknowledged &= handler(path, admittedMapping, logEvent);
            }
            return acknowledged;
        }
        catch (Exception ex)
        {
            subscriberFailed = true;
            _logger.Warning(
                "[i3] Event subscriber failed. Exception type: {ExceptionType}",
                ex.GetType().FullName);
            // A thrown subscriber still counts as acknowledged when nothing is routed; with routed
            // handlers it yields false and so a 503.
            acknowledged = routedHandlers is null;
            return acknowledged;
        }
        finally
        {
            // Runs on success and failure alike and logs a normalized event type and a keyed hash
            // of the call id, never the raw id.
            if (_logEvents)
            {
                _logger.Information(
                    "[i3] Parsed event {EventType}; CallKey={CallKey}; PayloadChars={PayloadChars}; Acknowledged={Acknowledged}; SubscriberFailed={SubscriberFailed}",
                    I3EventLogSummary.EventType(logEvent.EventType),
                    I3EventLogSummary.CallKey(logEvent.CallIdentifier),
                    logEvent.RawXml.Length,
                    acknowledged,
                    subscriberFailed);
            }
        }
    }

    /// <summary>
    /// An empty, whitespace or "/" configured path accepts everything. Otherwise trailing slashes
    /// are trimmed and case is ignored: configured "/events/" matches request "/Events". A null,
    /// empty or "/" request path becomes "/" and so does not match "/events".
    /// </summary>
    private static bool PathMatches(string? configuredPath, string? requestPath)
    {
        if (string.IsNullOrWhiteSpace(configuredPath) || configuredPath == "/")
        {
            return true;
        }

        var normalizedConfigured = configuredPath.TrimEnd('/');
        var normalizedRequest = string.IsNullOrEmpty(requestPath) || requestPath == "/"
            ? "/"
            : requestPath.TrimEnd('/');
        return string.Equals(normalizedConfigured, normalizedRequest, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Parses an i3 XML payload and extracts <c>&lt;LogEvent&gt;</c> elements regardless of namespace.
    /// </summary>
    /// <param name="xml">The i3 XML payload to parse.</param>
    /// <returns>Parsed event objects.</returns>
    internal IEnumerable<I3LogEvent> ParseLogEvents(string xml)
    {
        // Discards the parse-complete flag and returns only the events.
        return ParseLogEventsCore(xml).Events;
    }

    private (List<I3LogEvent> Events, bool Parsed) ParseLogEventsCore(string xml)
    {
        // The callback logs the name reported by the parser for each metadata parse failure.
        var result = new I3LogEventParser(name => _logger.Warning(
                "Failed parsing i3 metadata: {ExceptionType}",
                name))
            .ParseLogEventsCore(xml);
        // The parser's completeLogEventCoverage flag becomes Parsed, and each shared-runtime event
        // is converted to the local type.
        return (result.events.Select(ToLegacyEvent).ToList(), result.completeLogEventCoverage);
    }

    /// <summary>
    /// Extracts the raw <c>&lt;LogEvent&gt;</c> fragments from an i3 XML payload.
    /// </summary>
    internal List<string> ExtractLogEventFragments(string xml)
    {
        // No warning callback is passed, so failures during fragment extraction are not logged
        // here.
        return new I3LogEventParser(null).ExtractLogEventFragments(xml);
    }

    /// <summary>
    /// Copies each field positionally into the shared runtime type, so the argument order must
    /// match that constructor's parameter order; fields nulled by ToLegacyEvent stay null.
    /// </summary>
    internal static SolleVia.Sipy.Runtime.Metadata.I3LogEvent ToSharedEvent(I3LogEvent evt) => new(
        evt.Timestamp,
        evt.EventType,
        evt.CallIdentifier,
        evt.IncidentIdentifier,
        evt.Agent,
        evt.AgencyOrElement,
        evt.TenantGroup,
        evt.OperatorId,
        evt.Workstation,
        evt.AgentRole,
        evt.Uri,
        evt.MediaLabel,
        evt.TransferTarget,
        evt.TransferTargetName,
        evt.TransferMethod,
        evt.TransferReason,
        evt.Ani,
        evt.Dnis,
        evt.CallerName,
        evt.CallType,
        evt.SignallingType,
        evt.ResponseCode,
        evt.DisconnectReason,
        evt.RawXml,
        evt.HeldResponseXml,
        evt.RouteRule,
        evt.RouteRuleName,
        evt.RouteReason,
        evt.RouteAttempt,
        evt.RoutePriority,
        evt.RouteUri,
        evt.VoiceQos is null
            ? null
            : new SolleVia.Sipy.Runtime.Metadata.I3VoiceQos(
                evt.VoiceQos.MediaIpSourceAddr,
                evt.VoiceQos.MediaIpDestAddr,
                evt.VoiceQos.MediaUdpRtpSourcePort,
                evt.VoiceQos.MediaUdpRtpDestPort,
                evt.VoiceQos.MediaNumOfIpPktRxed,
                evt.VoiceQos.MediaNumOfIpPktTxed,
                evt.VoiceQos.MediaNumOfIpErroredPktRxed,
                evt.VoiceQos.MediaNumOfRtpPktRxed,
                evt.VoiceQos.MediaNumOfRtpPktTxed,
                evt.VoiceQos.MediaNumOfRtpPktLost,
                evt.VoiceQos.MediaNumOfRtpPktDiscarded,
                evt.VoiceQos.MediaRtpJitter,
                evt.VoiceQos.MediaRtpLatency,
                evt.VoiceQos.MediaNumOfRtcpPktRxed,
                evt.VoiceQos.MediaNumOfRtcpPktTxed,
                evt.VoiceQos.MediaFarEndPacketLostPercentage,
                evt.VoiceQos.MediaFarEndCumulativePacketLost,
                evt.VoiceQos.MediaFarEndInterarrivalJitter),
        evt.CdrStartTime,
        evt.CdrPresentedTime,
        evt.CdrAnsweredTime,
        evt.CdrEndTime,
        evt.CdrTransferTime,
        evt.CdrJobNumber,
        evt.CdrExternalTransferAttempts);

    /// <summary>
    /// Copies back positionally like ToSharedEvent, except Agent, TenantGroup, Workstation and
    /// AgentRole go through WithoutUnattributedPlaceholder: " . " becomes null, while "Desk 4" is
    /// kept.
    /// </summary>
    private static I3LogEvent ToLegacyEvent(SolleVia.Sipy.Runtime.Metadata.I3LogEvent evt) => new(
        evt.Timestamp,
        evt.EventType,
        evt.CallIdentifier,
        evt.IncidentIdentifier,
        WithoutUnattributedPlaceholder(evt.Agent),
        evt.AgencyOrElement,
        WithoutUnattributedPlaceholder(evt.TenantGroup),
        evt.OperatorId,
        WithoutUnattributedPlaceholder(evt.Workstation),
        WithoutUnattributedPlaceholder(evt.AgentRole),
        evt.Uri,
        evt.MediaLabel,
        evt.TransferTarget,
        evt.TransferTargetName,
        evt.TransferMethod,
        evt.TransferReason,
        evt.Ani,
        evt.Dnis,
        evt.CallerName,
        evt.CallType,
        evt.SignallingType,
        evt.ResponseCode,
        evt.DisconnectReason,
        evt.RawXml,
        evt.HeldResponseXml,
        evt.RouteRule,
        evt.RouteRuleName,
        evt.RouteReason,
        evt.RouteAttempt,
        evt.RoutePriority,
        evt.RouteUri,
        evt.VoiceQos is null
            ? null
            : new I3VoiceQos(
                evt.VoiceQos.MediaIpSourceAddr,
                evt.VoiceQos.MediaIpDestAddr,
                evt.VoiceQos.MediaUdpRtpSourcePort,
                evt.VoiceQos.MediaUdpRtpDestPort,
                evt.VoiceQos.MediaNumOfIpPktRxed,
                evt.VoiceQos.MediaNumOfIpPktTxed,
                evt.VoiceQos.MediaNumOfIpErroredPktRxed,
                evt.VoiceQos.MediaNumOfRtpPktRxed,
                evt.VoiceQos.MediaNumOfRtpPktTxed,
                evt.VoiceQos.MediaNumOfRtpPktLost,
                evt.VoiceQos.MediaNumOfRtpPktDiscarded,
                evt.VoiceQos.MediaRtpJitter,
                evt.VoiceQos.MediaRtpLatency,
                evt.VoiceQos.MediaNumOfRtcpPktRxed,
                evt.VoiceQos.MediaNumOfRtcpPktTxed,
                evt.VoiceQos.MediaFarEndPacketLostPercentage,
                evt.VoiceQos.MediaFarEndCumulativePacketLost,
                evt.VoiceQos.MediaFarEndInterarrivalJitter),
        evt.CdrStartTime,
        evt.CdrPresentedTime,
        evt.CdrAnsweredTime,
        evt.CdrEndTime,
        evt.CdrTransferTime,
        evt.CdrJobNumber,
        evt.CdrExternalTransferAttempts);

    private static string? WithoutUnattributedPlaceholder(string? value)
        => value?.Trim() == "." ? null : value;

    /// <summary>
    /// Cancels the listener token, then stops and disposes the host and clears both fields so
    /// StartAsync can run again; a repeat call only logs the stop message again.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_cts is not null)
        {
            await _cts.CancelAsync();
        }

        if (_app is not null)
        {
            try
            {
                await _app.StopAsync();
            }
            catch (OperationCanceledException)
            {
                // Listener is shutting down; ignore cancellation race.
            }

            await _app.DisposeAsync();
            _app = null;
        }

        _cts?.Dispose();
        _cts = null;

        _logger.Information("[i3] Listener stopped");
    }

    /// <summary>
    /// Per-bundle retry record, shared by every request with the same key.
    /// </summary>
    private sealed class BundleRetryState
    {
        public BundleRetryState(int eventCount, string? mappingScope)
        {
            // A single slot, so one request at a time delivers this bundle's events.
            Gate = new SemaphoreSlim(1, 1);
            // One flag per event index, all false until the matching event is acknowledged.
            Accepted = new bool[eventCount];
            MappingScope = mappingScope;
            LastTouchedAt = DateTimeOffset.UtcNow;
        }

        public SemaphoreSlim Gate { get; }

        public bool[] Accepted { get; }

        public string? MappingScope { get; }

        /// <summary>
        /// Refreshed whenever a request leaves; the expiry sweep measures idle time from it.
        /// </summary>
        public DateTimeOffset LastTouchedAt { get; set; }

        /// <summary>
        /// Number of requests currently holding this state; it is changed only under the listener's
        /// lock.
        /// </summary>
        public int Users { get; set; }

        /// <summary>
        /// Set when any attempt refused an event or saw the scope change.
        /// </summary>
        public bool HadFailure { get; set; }
    }
}

/// <summary>
/// Produces log-friendly summaries of event fields: a canonical event type and a keyed hash in
/// place of the call identifier.
/// </summary>
internal static class I3EventLogSummary
{
    /// <summary>
    /// Random per process, so call keys match within one run but differ after a restart and cannot
    /// be recomputed without this key.
    /// </summary>
    private static readonly byte[] CallKeySecret = RandomNumberGenerator.GetBytes(32);
    private static readonly string[] KnownEventTypes =
    [
        "StartCall",
        "Answer",
        "EndCall",
        "CDRtype1",
        "StartMedia",
        "EndMedia",
        "TransferCall",
        "Route",
        "HELDresponse"
    ];

    /// <summary>
    /// Case-insensitive lookup that returns the listed spelling ("endcall" gives "EndCall"); any
    /// other value is logged as "Other".
    /// </summary>
    internal static string EventType(string value)
    {
        foreach (var candidate in KnownEventTypes)
        {
            if (string.Equals(value, candidate, StringComparison.OrdinalIgnoreCase))
            {
                return candidate;
            }
        }

        return "Other";
    }

    /// <summary>
    /// Trims the identifier, computes HMAC-SHA256 and keeps the first 8 bytes as 16 hex characters,
    /// so " abc " and "abc" give the same key; null or blank gives null.
    /// </summary>
    internal static string? CallKey(string? callIdentifier)
    {
        if (string.IsNullOrWhiteSpace(callIdentifier))
        {
            return null;
        }

        var hash = HMACSHA256.HashData(CallKeySecret, Encoding.UTF8.GetBytes(callIdentifier.Trim()));
        return Convert.ToHexString(hash.AsSpan(0, 8));
    }
}
