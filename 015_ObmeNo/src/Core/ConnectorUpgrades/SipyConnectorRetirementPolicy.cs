/*
 * Decides how a loaded connector generation should be stopped, holding back only removal requests.
 * While the generation stays resident, it polls the generation's retirement health and the ingress
 * router once per second until neither reports calls or queued messages. It also stops once a
 * force deadline has passed and the router agrees to close the generation after media has gone
 * idle. The first deadline chosen for a generation is kept in a weak table, so repeated calls for
 * the same generation share it and it disappears along with the generation. Requests for any other
 * reason pass through unchanged.
 */
using System.Runtime.CompilerServices;
using Serilog;
using ObmeNo.Core.Capabilities;
using ObmeNo.Core.ConnectorPlugins;
using SolleVia.DataAgent.ConnectorContracts;

namespace ObmeNo.Core.ConnectorUpgrades;

internal sealed class SipyConnectorRetirementPolicy
{
    internal static readonly TimeSpan MinimumDrain = TimeSpan.FromMinutes(30);
    private readonly SipRecIngressRouter router;
    private readonly ILogger logger;
    private readonly TimeProvider _timeProvider;
    internal static readonly TimeSpan MediaIdleWindow = TimeSpan.FromMinutes(1);
    /// <summary>
    /// Keyed weakly by generation object, so an entry lives only as long as that generation; the
    /// record wrapper exists because the table stores reference-type values.
    /// </summary>
    private readonly ConditionalWeakTable<LoadedConnectorPlugin, ForceDeadline>
        _forceDeadlines;

    public SipyConnectorRetirementPolicy(
        SipRecIngressRouter router,
        ILogger logger,
        TimeProvider? timeProvider = null)
    {
        this.router = router;
        this.logger = logger;
        // Injectable retirement clock; defaults to the system clock.
        _timeProvider = timeProvider ?? TimeProvider.System;
        _forceDeadlines = new();
    }

    /// <summary>
    /// Binds a replacement drain to the owned generation captured when the
    /// host selected retirement. A caller may keep active calls online for
    /// longer, but cannot force them sooner; each old generation retains its
    /// first selected deadline independently.
    /// </summary>
    public Task<ConnectorStopRequest> PrepareAsync(
        LoadedConnectorPlugin generation,
        ConnectorStopRequest request) => PrepareAsync(generation, request, () => { });

    public async Task<ConnectorStopRequest> PrepareAsync(
        LoadedConnectorPlugin generation,
        ConnectorStopRequest request,
        Action evidenceAvailable)
    {
        if (request.Reason != ConnectorStopReason.Remove)
        {
            return request;
        }

        // The deadline is created only the first time this generation is seen: a first call at
        // 10:00 fixes 10:30, and a second call at 10:20 still gets 10:30.
        var selected = _forceDeadlines.GetValue(
            generation,
            _ => new ForceDeadline(_timeProvider.GetUtcNow() + MinimumDrain)).At;
        // The later of the caller's deadline and the stored one wins, so a request can lengthen
        // the drain but never shorten it.
        var forceAt = request.DrainDeadline > selected
            ? request.DrainDeadline
            : selected;
        var reportedWaiting = false;
        var reportedMediaExtension = false;
        while (generation.IsResident)
        {
            var health = await generation.ReadRetirementHealthAsync(CancellationToken.None)
                .ConfigureAwait(false);
            // A missing or malformed health detail ends preparation with an exception rather than
            // a guess; NumberStyles.None also rejects signs and whitespace, so "-1" or " 3" fail.
            if (!health.Details.TryGetValue("mode", out var mode) ||
                mode != "direct" ||
                !health.Details.TryGetValue("runtimeActiveCallCount", out var active) ||
                !int.TryParse(active, System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out var activeCount))
            {
                throw new ConnectorRetirementEvidenceUnavailableException();
            }
            var work = router.SnapshotGenerationWork(generation.ProviderGenerationId);
            // Called on every poll once both evidence sources have been read, before any stop
            // decision is made.
            evidenceAvailable();
            if (activeCount == 0 &&
                work.ActiveCallRouteCount == 0 &&
                work.QueuedMessageCount == 0)
            {
                return CleanupRequest(ConnectorStopReason.Remove);
            }

            var now = _timeProvider.GetUtcNow();
            // Past the deadline, forcing still needs the router's agreement; it receives now minus
            // one minute as the idle cutoff, and if it declines the loop keeps polling.
            if (now >= forceAt &&
                router.TryCloseGenerationAfterMediaIdle(
                    generation.ProviderGenerationId,
                    now - MediaIdleWindow))
            {
                logger.Warning(
                    "Forcing stale SIPY retirement for generation {ProviderGenerationId}; active calls={ActiveCallCount}",
                    generation.ProviderGenerationId,
                    activeCount);
                return CleanupRequest(ConnectorStopReason.DrainDeadlineExceeded);
            }
            // The extension is logged once, on the first poll past the deadline where the router
            // declined to close.
            if (now >= forceAt && !reportedMediaExtension)
            {
                logger.Information(
                    "SIPY generation {ProviderGenerationId} retirement extended for recent RTP; last host acceptance={LastMediaAt}",
                    generation.ProviderGenerationId,
                    work.LastAcceptedMediaAt);
                reportedMediaExtension = true;
            }

            if (!reportedWaiting)
            {
                logger.Information(
                    "SIPY generation {ProviderGenerationId} is draining owned calls; active={ActiveCallCount}, queued={QueuedMessageCount}",
                    generation.ProviderGenerationId,
                    activeCount,
                    work.QueuedMessageCount);
                reportedWaiting = true;
            }
            // The delay runs on the injected TimeProvider, so one substituted clock drives both
            // the deadline checks and the polling pace.
            await Task.Delay(TimeSpan.FromSeconds(1), _timeProvider, CancellationToken.None)
                .ConfigureAwait(false);
        }

        // Reached when the generation stops being resident by itself, which counts as an ordinary
        // removal.
        return CleanupRequest(ConnectorStopReason.Remove);
    }

    /// <summary>
    /// The returned stop deadline is the current wall-clock UTC time plus the shared drain-attempt
    /// timeout.
    /// </summary>
    private static ConnectorStopRequest CleanupRequest(ConnectorStopReason reason) => new(
        reason,
        DateTimeOffset.UtcNow.Add(ConnectorPluginShutdownDefaults.DrainAttemptTimeout));

    private sealed record ForceDeadline(DateTimeOffset At);
}

internal sealed class ConnectorRetirementEvidenceUnavailableException
    : InvalidOperationException
{
    public ConnectorRetirementEvidenceUnavailableException()
        : base("Direct SIPY retirement evidence is unavailable.")
    {
    }
}
