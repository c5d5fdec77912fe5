/*
 * Bridges normalized SIPREC recording events to a remote platform. OpenAsync resolves a position,
 * maps the recorded participants into a caller and a call taker, registers and starts the platform
 * call, then opens a media session. UpdateAsync refreshes that mapping, WriteMediaAsync forwards
 * RTP frames tagged with the mapped participant, and CloseAsync completes the media and posts the
 * terminal CDR. Per-call state sits in a concurrent dictionary keyed by route, tenant and platform
 * call id, and flags on that state record which finalization steps succeeded, so a repeated close
 * or DisposeAsync resumes only what is left. A lock-guarded open counter lets DisposeAsync refuse
 * new opens and wait for in-flight ones before it finalizes the remaining calls.
 */
using System.Collections.Concurrent;
using SolleVia.PlatformClient;
using SolleVia.Sipy.Core.SipRec.Contracts;
using SolleVia.Sipy.Runtime.Metadata;

namespace SolleVia.Sipy.Runtime;

/// <summary>
/// Maps normalized SIPREC lifecycle events into platform call, media, and CDR operations.
/// </summary>
public sealed class PlatformSipyCallSink : ISipyCallSink, IAsyncDisposable {
    /// <summary>
    /// Platform API for registration, call start and CDR updates. The request context built once
    /// per open is stored with the call and reused for every later request.
    /// </summary>
    private readonly ISolleViaPlatformClient _platformClient;
    private readonly IPlatformMediaSessionFactory _mediaSessionFactory;
    private readonly ISipyPositionResolver _positionResolver;
    /// <summary>
    /// Holds live calls and calls whose cleanup is still pending. An entry is added once the
    /// platform returns an identity, or when a failed open reserves one for cleanup. It is removed
    /// only after its finalization succeeds, and DisposeAsync re-adds entries whose cleanup failed.
    /// </summary>
    private readonly ConcurrentDictionary<PlatformCallKey, CallState> _calls;
    /// <summary>
    /// Guards _acceptingCalls, _activeOpenCount and _opensDrained together, so a disposal cannot
    /// miss an open that entered just before it.
    /// </summary>
    private readonly object _lifecycleGate = new();
    /// <summary>
    /// Serializes DisposeAsync runs so two disposals never finalize entries at the same time. A
    /// later run picks up entries that an earlier run retained after a failure.
    /// </summary>
    private readonly SemaphoreSlim _disposeGate = new(1, 1);
    private readonly PlatformSipyCallSinkOptions _options;
    /// <summary>
    /// Set to false by StopAcceptingCalls and never reset, so once disposal starts every later
    /// OpenAsync throws ObjectDisposedException.
    /// </summary>
    private bool _acceptingCalls = true;
    /// <summary>
    /// Number of OpenAsync calls currently between EnterOpen and ExitOpen.
    /// </summary>
    private int _activeOpenCount;
    /// <summary>
    /// Created only when disposal begins while opens are still in flight. The last ExitOpen
    /// completes it and clears it.
    /// </summary>
    private TaskCompletionSource? _opensDrained;

    /// <summary>Initializes a new instance of the <see cref="PlatformSipyCallSink"/> class.</summary>
    public PlatformSipyCallSink(
        ISolleViaPlatformClient platformClient,
        IPlatformMediaSessionFactory mediaSessionFactory,
        ISipyPositionResolver positionResolver,
        PlatformSipyCallSinkOptions? options = null) {
        _platformClient = platformClient
            ?? throw new ArgumentNullException(nameof(platformClient));
        _mediaSessionFactory = mediaSessionFactory
            ?? throw new ArgumentNullException(nameof(mediaSessionFactory));
        _positionResolver = positionResolver
            ?? throw new ArgumentNullException(nameof(positionResolver));
        _calls = new();
        // Null options fall back to defaults, and the instance returned by Validate is the one the
        // sink keeps.
        _options = (options ?? new PlatformSipyCallSinkOptions()).Validate();
    }

    /// <inheritdoc/>
    public async ValueTask<SipySinkCall> OpenAsync(
        SipyTenantRoute route,
        SipRecCallOpened opened,
        CancellationToken cancellationToken) {
        // Arguments are checked before EnterOpen, so a null argument never changes the open count.
        ArgumentNullException.ThrowIfNull(route);
        ArgumentNullException.ThrowIfNull(opened);

        // EnterOpen throws once disposal has begun. Pairing it with ExitOpen in finally keeps the
        // counter balanced on every exit path, which DisposeAsync relies on when it waits for
        // opens to drain.
        EnterOpen();
        try {
            return await OpenCoreAsync(route, opened, cancellationToken).ConfigureAwait(false);
        }
        finally {
            ExitOpen();
        }
    }

    /// <summary>
    /// Runs in two phases. The first resolves the position and maps the call, and any failure there
    /// is wrapped as retryable. The second talks to the platform, and a failure there triggers
    /// cleanup: the media session is disposed and a correction CDR is sent for the half-opened
    /// call.
    /// </summary>
    private async ValueTask<SipySinkCall> OpenCoreAsync(
        SipyTenantRoute route,
        SipRecCallOpened opened,
        CancellationToken cancellationToken) {
        // Route and tenant identify every platform request for this call. The context is stored in
        // CallState and reused by later updates, corrections and CDRs.
        var context = new PlatformRequestContext(route.RouteId, route.TenantId);
        // A local 32-hex-digit id (format "N") registers the call. It is replaced by the identity
        // that StartCallAsync returns, if that call succeeds.
        var platformCallId = Guid.NewGuid().ToString("N");
        // Starts true, so any failure once the platform phase begins is treated as a call the
        // platform may already know and gets a correction CDR. It is cleared only when another
        // entry already owns the key, so that entry's call is neither reserved nor corrected here.
        var positionRegistered = true;
        SipyPositionSelection? selection;
        MappedCall mapped;
        try {
            // The resolver may return null, which is accepted unless the provider requires a
            // position.
            selection = await _positionResolver.ResolveAsync(
                route,
                opened.Call,
                cancellationToken).ConfigureAwait(false);
            var provider = opened.Call.BusinessMetadata.GetValueOrDefault("sipy.metadata.provider");
            // For the prr and i3 providers a position is mandatory. Either a null selection or a
            // position that SipyPositionMatcher cannot match to the call aborts the open.
            if (provider is "prr" or "i3"
                && (selection is null || SipyPositionMatcher.Resolve(opened.Call, [selection.Position]) is null)) {
                throw new InvalidOperationException(
                    "The selected metadata position must match one telephony position.");
            }
            // The participant that matched the selected position, preferred when choosing caller
            // and call taker in this first mapping.
            var participantSourceId = selection?.MatchedParticipantId;
            // With no registered mapping yet, orientation comes from the snapshot's direction, and
            // the chosen source ids become the anchors for later remaps.
            mapped = MapCall(opened.Call, null, participantSourceId);
        }
        catch (Exception ex) when (ex is not SipyRetryableCallOpenException) {
            throw new SipyRetryableCallOpenException(ex);
        }

        // These three track how far the platform phase got, so the catch block knows whether a
        // dictionary entry exists and whether a media session must be disposed.
        CallState? state = null;
        var stateReserved = false;
        IPlatformMediaSession? mediaSession = null;
        try {
            // The start time prefers the i3 metadata timestamps and otherwise falls back to the
            // snapshot's StartedAt in UTC.
            await _platformClient.RegisterCallAsync(context, new PlatformCallRegistration {
                SolleViaCallId = platformCallId,
                ReferenceCallId = opened.Call.CallId,
                StartTime = ProviderTime(opened.Call,
                    "i3.cdr_start_time", "i3.start_time") ?? opened.Call.StartedAt.UtcDateTime,
                AniNumber = mapped.Caller.PhoneNumber,
            }, cancellationToken).ConfigureAwait(false);

            // The layout is SeparateParticipantChannels only when both the caller and the call
            // taker have at least one active, sending audio stream. The initial CDR has no end, so
            // BuildCdr marks it Active.
            var response = await _platformClient.StartCallAsync(
                context,
                new PlatformCallStartRequest {
                    SolleViaCallId = platformCallId,
                    PositionId = selection?.Position.Id,
                    MatchedIdentifier = selection?.MatchedIdentifier,
                    From = mapped.Caller.Uri,
                    To = mapped.CallTaker.Uri,
                    ReferenceCallId = opened.Call.CallId,
                    StartTime = ProviderTime(opened.Call,
                        "i3.cdr_start_time", "i3.start_time") ?? opened.Call.StartedAt.UtcDateTime,
                    RingTime = ProviderTime(opened.Call,
                        "i3.cdr_presented_time",
                        "i3.cdr_start_time",
                        "i3.start_time") ?? opened.Call.StartedAt.UtcDateTime,
                    Participants = mapped.Participants,
                    Dialogs = mapped.Dialogs,
                    MediaLayout = mapped.AudioChannelCount == 2
                        ? PlatformMediaLayout.SeparateParticipantChannels
                        : PlatformMediaLayout.SharedCallChannel,
                    Cdr = BuildCdr(
                        platformCallId,
                        opened.Call,
                        mapped,
                        null,
                        null,
                        null),
                }, cancellationToken).ConfigureAwait(false);
            // A null response, or a missing or whitespace id, is rejected, and after trimming the
            // id may not be "." or "..". Either rejection flows into the catch block as a failed
            // open.
            if (string.IsNullOrWhiteSpace(response?.Id))
                throw new InvalidDataException(
                    $"Platform call start returned no call identity for SIPREC call '{opened.Call.CallId}'.");
            var platformIdentity = response.Id.Trim();
            if (platformIdentity is "." or "..")
                throw new InvalidDataException(
                    $"Platform call start returned an invalid call identity for SIPREC call '{opened.Call.CallId}'.");
            // From here on the platform identity replaces the local GUID for the key, the media
            // session, any correction CDR and the returned SipySinkCall.
            platformCallId = platformIdentity;

            var key = PlatformCallKey.Create(route, platformCallId);
            state = new CallState(key, context, platformCallId, opened.Call, mapped);
            // A duplicate key means another entry already owns this call. Clearing
            // positionRegistered keeps the catch block from reserving that key or sending a
            // correction that would affect the other call.
            if (!_calls.TryAdd(key, state)) {
                positionRegistered = false;
                throw new InvalidOperationException(
                    $"Platform call '{platformCallId}' is already active for route '{route.RouteId}'.");
            }

            // Marked reserved before the media session opens, so a media failure is cleaned up
            // through this same state entry.
            stateReserved = true;
            mediaSession = await _mediaSessionFactory
                .OpenAsync(context, platformCallId, cancellationToken)
                .ConfigureAwait(false);
            // AttachMediaSession accepts only the first session, so a second attach would throw
            // and trigger cleanup.
            state.AttachMediaSession(mediaSession);
            return new SipySinkCall(platformCallId);
        }
        catch (Exception primary) {
            Exception? registrationCompletionFailure = null;
            // Example: StartCallAsync throws, so no state was added. The entry is rebuilt under
            // the current id, which is still the local GUID because no platform identity was
            // received.
            if (positionRegistered && !stateReserved) {
                // The call may already be visible in the platform even though sink construction
                // failed before the call state could be recorded. Reserve it so its open-failed
                // CDR correction can be retried.
                var key = PlatformCallKey.Create(route, platformCallId);
                var reconstructed = new CallState(key, context, platformCallId, opened.Call, mapped);
                // TryAdd fails only when the key is already taken, and that failure is recorded.
                if (_calls.TryAdd(key, reconstructed)) {
                    state = reconstructed;
                    stateReserved = true;
                }
                else {
                    registrationCompletionFailure = new InvalidOperationException(
                        $"Platform call '{platformCallId}' for route '{route.RouteId}' "
                        + "could not be reserved for cleanup.");
                }
            }

            Exception? mediaDisposeFailure = null;
            // MediaDisposed is set only on a reserved state, so DisposeAsync skips a second
            // dispose of the same session.
            if (mediaSession is not null) {
                try {
                    await mediaSession.DisposeAsync().ConfigureAwait(false);
                    if (stateReserved && state is not null) {
                        state.MediaDisposed = true;
                    }
                }
                catch (Exception ex) {
                    mediaDisposeFailure = ex;
                }
            }

            Exception? openCorrectionFailure = null;
            if (positionRegistered) {
                // The correction ends the call now with success false. BuildCdr therefore records
                // it as Abandoned with the given reason.
                var correction = BuildCdr(
                    platformCallId,
                    opened.Call,
                    mapped,
                    DateTimeOffset.UtcNow,
                    false,
                    "platform call open did not complete");
                try {
                    // With a reserved state the correction is stored as PendingOpenCorrection, so
                    // DisposeAsync can retry it if it fails now. Without one the correction gets a
                    // single attempt.
                    if (stateReserved && state is not null) {
                        state.PendingOpenCorrection = correction;
                        await CompleteOpenCorrectionAsync(state).ConfigureAwait(false);
                    }
                    else {
                        // The correction uses its own timeout instead of the caller's token, so a
                        // cancelled open still tries to correct the platform record.
                        using var correctionTimeout = new CancellationTokenSource(_options.OpenCorrectionTimeout);
                        await _platformClient.UpdateCdrAsync(
                            context,
                            platformCallId,
                            correction,
                            correctionTimeout.Token).ConfigureAwait(false);
                    }
                }
                catch (Exception ex) {
                    openCorrectionFailure = ex;
                }
            }

            // The pair-based TryRemove removes the entry only while it still maps to this exact
            // state object. A failed cleanup leaves the entry for DisposeAsync to retry.
            if (stateReserved && state is not null && mediaDisposeFailure is null && openCorrectionFailure is null)
                _calls.TryRemove(new KeyValuePair<PlatformCallKey, CallState>(state.Key, state));

            // The primary failure goes first in the aggregate, followed by the cleanup failures
            // that occurred.
            if (mediaDisposeFailure is not null || openCorrectionFailure is not null) {
                var failures = new List<Exception>(1 + (mediaDisposeFailure is null ? 0 : 1) + (openCorrectionFailure is null ? 0 : 1)) {
                    primary
                };
                if (mediaDisposeFailure is not null) {
                    failures.Add(mediaDisposeFailure);
                }

                if (openCorrectionFailure is not null) {
                    failures.Add(openCorrectionFailure);
                }

                if (registrationCompletionFailure is not null) {
                    failures.Add(registrationCompletionFailure);
                }

                throw new AggregateException(
                    "Platform call open failed and its cleanup did not complete.",
                    failures);
            }

            // Rethrows the original exception with its stack trace intact.
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(primary).Throw();
            throw;
        }
    }

    /// <summary>
    /// Idempotent: does nothing when no correction is pending or one already succeeded. The
    /// completed flag is set only after the update returns, so a failed attempt stays pending for a
    /// later retry.
    /// </summary>
    private async ValueTask CompleteOpenCorrectionAsync(CallState state) {
        if (state.PendingOpenCorrection is null || state.OpenCorrectionCompleted) {
            return;
        }

        // Bounded by the configured timeout rather than a caller token, because DisposeAsync calls
        // this without one.
        using var correctionTimeout = new CancellationTokenSource(_options.OpenCorrectionTimeout);
        await _platformClient.UpdateCdrAsync(
            state.Context,
            state.PlatformCallId,
            state.PendingOpenCorrection,
            correctionTimeout.Token).ConfigureAwait(false);
        state.OpenCorrectionCompleted = true;
    }

    /// <inheritdoc/>
    public ValueTask UpdateAsync(
        SipyTenantRoute route,
        SipySinkCall call,
        SipRecCallUpdated updated,
        CancellationToken cancellationToken) {
        // Throws if the call is not registered under this route and tenant.
        var state = GetCall(route, call);
        state.Snapshot = updated.Call;
        // The remap passes the earlier mapping, which keeps orientation, platform participant ids
        // and fallback names stable. Nothing is sent to the platform here; later media and CDR
        // calls read the new mapping.
        state.Mapping = MapCall(
            updated.Call,
            state.Mapping);
        return ValueTask.CompletedTask;
    }

    /// <inheritdoc/>
    public ValueTask WriteMediaAsync(
        SipyTenantRoute route,
        SipySinkCall call,
        SipRecMediaFrame media,
        CancellationToken cancellationToken) {
        var state = GetCall(route, call);
        // Frames whose participant cannot be resolved are dropped silently.
        var participantId = ResolveMediaParticipant(state, media);
        if (participantId is null) {
            return ValueTask.CompletedTask;
        }

        // Stream id is the SIPREC call id plus the frame's own role name, for example
        // "abc-caller". The role is taken before any outbound-orientation swap.
        var streamId = media.CallId + "-" + RoleName(media.ParticipantRole);
        // MediaSession throws if no session was attached.
        return state.MediaSession.SendAsync(new PlatformMediaFrame(
            participantId,
            streamId,
            CodecName(media.Codec),
            media.Packet.SequenceNumber,
            media.Packet.Timestamp,
            media.Packet.Payload), cancellationToken);
    }

    /// <inheritdoc/>
    public async ValueTask CloseAsync(
        SipyTenantRoute route,
        SipySinkCall call,
        SipRecCallEnded ended,
        CancellationToken cancellationToken) {
        var state = GetCall(route, call);
        // PendingEnd is recorded before any step can fail, so DisposeAsync can still complete the
        // media and the terminal CDR for an interrupted close.
        if (!state.CdrCompleted) {
            // A normalized end supersedes an earlier checkpoint CDR, even if the
            // end is interrupted before its own platform finalization succeeds.
            state.PendingEnd = ended;
        }

        Exception? mediaFailure = null;
        // Each step is guarded by its flag, so a repeated close skips what already succeeded. The
        // CDR is attempted even when media completion failed.
        if (!state.MediaCompleted) {
            try {
                await state.MediaSession.CompleteAsync(cancellationToken).ConfigureAwait(false);
                state.MediaCompleted = true;
            }
            catch (Exception ex) {
                mediaFailure = ex;
            }
        }

        Exception? cdrFailure = null;
        if (!state.CdrCompleted) {
            try {
                await CompleteTerminalCdrAsync(state, ended, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) {
                cdrFailure = ex;
            }
        }

        // A single failure is rethrown as-is and two are aggregated. The entry stays in _calls in
        // both cases, so a later close or dispose can retry.
        if (mediaFailure is not null || cdrFailure is not null) {
            throw mediaFailure is not null && cdrFailure is not null
                ? new AggregateException("Platform call completion failed.", mediaFailure, cdrFailure)
                : mediaFailure ?? cdrFailure!;
        }

        // Dispose and removal happen only after both completion steps succeeded.
        await state.MediaSession.DisposeAsync().ConfigureAwait(false);
        _calls.TryRemove(new KeyValuePair<PlatformCallKey, CallState>(state.Key, state));
    }

    private async ValueTask CompleteTerminalCdrAsync(
        CallState state,
        SipRecCallEnded ended,
        CancellationToken cancellationToken) {
        // The ended snapshot and a remap replace the stored ones before the CDR is built, so the
        // final record reflects the last participant state.
        state.Snapshot = ended.Call;
        state.Mapping = MapCall(ended.Call, state.Mapping);
        // Maps the end reason to the success flag and failure reason that decide Completed versus
        // Abandoned in BuildCdr.
        var outcome = TerminalCdrOutcome.For(ended);
        await _platformClient.UpdateCdrAsync(
            state.Context,
            state.PlatformCallId,
            BuildCdr(
                state.PlatformCallId,
                ended.Call,
                state.Mapping,
                ended.OccurredAt,
                outcome.Success,
                outcome.FailureReason),
            cancellationToken).ConfigureAwait(false);
        // Set only after the platform accepts the CDR, so a failure leaves it eligible for retry.
        state.CdrCompleted = true;
    }

    /// <inheritdoc/>
    public async ValueTask DisposeAsync() {
        // Stops new opens before waiting on the gate, so opens are refused even while another
        // disposal is running.
        var opensDrained = StopAcceptingCalls();
        await _disposeGate.WaitAsync().ConfigureAwait(false);
        try {
            // Waits for in-flight opens, so every entry they add, or reserve in their catch
            // blocks, is present before iteration starts.
            await opensDrained.ConfigureAwait(false);
            List<Exception>? finalizationFailures = null;
            // Iterates a snapshot array. TryRemove(pair) claims an entry only while it still maps
            // to the same state, and entries that a concurrent close already removed are skipped.
            foreach (var pair in _calls.ToArray()) {
                // Dispose owns shutdown finalization. Retain only entries whose
                // cleanup failed, allowing a retried shutdown call to resume
                // idempotently.
                if (!_calls.TryRemove(pair)) {
                    continue;
                }

                List<Exception>? callFailures = null;
                // Entries reserved by a failed open carry a pending correction. They need only
                // that correction and a media dispose, with no media completion or terminal CDR.
                var failedOpen = pair.Value.PendingOpenCorrection is not null;
                if (failedOpen && !pair.Value.OpenCorrectionCompleted) {
                    try {
                        await CompleteOpenCorrectionAsync(pair.Value).ConfigureAwait(false);
                    }
                    catch (Exception ex) {
                        (callFailures ??= []).Add(ex);
                    }
                }

                var mediaCanBeDisposed = true;
                // Media is completed only for calls whose close had started. If completion fails,
                // the session is left undisposed so a retried disposal can complete it first.
                if (!failedOpen && !pair.Value.MediaCompleted && pair.Value.PendingEnd is not null) {
                    try {
                        await pair.Value.MediaSession
                            .CompleteAsync(CancellationToken.None)
                            .ConfigureAwait(false);
                        pair.Value.MediaCompleted = true;
                    }
                    catch (Exception ex) {
                        mediaCanBeDisposed = false;
                        (callFailures ??= []).Add(ex);
                    }
                }

                // Finishes the terminal CDR for a close that did not reach platform finalization,
                // using the end event recorded by CloseAsync.
                if (!failedOpen && !pair.Value.CdrCompleted && pair.Value.PendingEnd is { } interruptedEnd) {
                    try {
                        await CompleteTerminalCdrAsync(pair.Value, interruptedEnd, CancellationToken.None)
                            .ConfigureAwait(false);
                    }
                    catch (Exception ex) {
                        (callFailures ??= []).Add(ex);
                    }
                }

                // AttachedMediaSession is null for failed opens whose media never opened, and such
                // entries skip disposal.
                var mediaSession = pair.Value.AttachedMediaSession;
                if (mediaCanBeDisposed && mediaSession is not null && !pair.Value.MediaDisposed) {
                    try {
                        await mediaSession.DisposeAsync().ConfigureAwait(false);
                        pair.Value.MediaDisposed = true;
                    }
                    catch (Exception ex) {
                        (callFailures ??= []).Add(ex);
                    }
                }

                // Failed entries are re-added so a retried DisposeAsync can resume them. If the
                // key was taken in the meantime, the failures are wrapped in an exception that
                // names the call instead.
                if (callFailures is not null) {
                    finalizationFailures ??= [];
                    if (!_calls.TryAdd(pair.Key, pair.Value)) {
                        finalizationFailures.Add(new AggregateException(
                            $"Platform call '{pair.Value.PlatformCallId}' for route '{pair.Key.RouteId}' "
                            + "could not be retained after shutdown cleanup failed.",
                            callFailures));
                        continue;
                    }

                    finalizationFailures.AddRange(callFailures);
                }
            }

            if (finalizationFailures is not null) {
                throw new AggregateException(
                    "One or more platform calls could not be finalized during sink disposal.",
                    finalizationFailures);
            }
        }
        finally {
            _disposeGate.Release();
        }
    }

    /// <summary>
    /// Mutable per-call record shared by the sink's methods. Its flags mark which finalization
    /// steps already succeeded, and only the media session slot is set atomically.
    /// </summary>
    private sealed class CallState {
        private IPlatformMediaSession? _mediaSession;

        public CallState(
            PlatformCallKey key,
            PlatformRequestContext context,
            string platformCallId,
            SipRecCallSnapshot snapshot,
            MappedCall mapping) {
            Key = key;
            Context = context;
            PlatformCallId = platformCallId;
            Snapshot = snapshot;
            Mapping = mapping;
        }

        public PlatformCallKey Key { get; }
        public PlatformRequestContext Context { get; }
        public string PlatformCallId { get; }
        /// <summary>
        /// Nullable view for cleanup paths. MediaSession below throws instead, for paths that
        /// require an open session.
        /// </summary>
        public IPlatformMediaSession? AttachedMediaSession => _mediaSession;
        public IPlatformMediaSession MediaSession => _mediaSession
            ?? throw new InvalidOperationException(
                $"Platform call '{PlatformCallId}' has not opened its media session.");
        public SipRecCallSnapshot Snapshot { get; set; }
        public MappedCall Mapping { get; set; }
        /// <summary>
        /// Non-null only for entries reserved by a failed open, which DisposeAsync treats
        /// differently from live calls.
        /// </summary>
        public PlatformCallDetailRecord? PendingOpenCorrection { get; set; }
        public bool OpenCorrectionCompleted { get; set; }
        /// <summary>
        /// End event recorded by CloseAsync, which lets DisposeAsync finish an interrupted close.
        /// </summary>
        public SipRecCallEnded? PendingEnd { get; set; }
        public bool MediaCompleted { get; set; }
        public bool MediaDisposed { get; set; }
        public bool CdrCompleted { get; set; }

        public void AttachMediaSession(IPlatformMediaSession mediaSession) {
            ArgumentNullException.ThrowIfNull(mediaSession);
            // The first attach wins, and any later attach throws.
            var previous = Interlocked.CompareExchange(ref _mediaSession, mediaSession, null);
            if (previous is not null) {
                throw new InvalidOperationException(
                    $"Platform call '{PlatformCallId}' already has a media session.");
            }
        }
    }

    /// <summary>
    /// Route and tenant are part of the key, so the same platform id under another route or tenant
    /// never matches. GetCall therefore rejects a call presented on the wrong route.
    /// </summary>
    private readonly record struct PlatformCallKey(
        string RouteId,
        string TenantId,
        string PlatformCallId) {
        public static PlatformCallKey Create(SipyTenantRoute route, string platformCallId) =>
            new(route.RouteId, route.TenantId, platformCallId);
    }

    /// <summary>
    /// Platform-facing identity: the participant id, a SIP URI (normalized or synthetic) and a
    /// phone number taken from the URI user part or from provider metadata.
    /// </summary>
    private sealed record ParticipantIdentity(
        string Id,
        string Uri,
        string? PhoneNumber);

    /// <summary>
    /// Caller and CallTaker are stored after any outbound swap. The source participant ids let
    /// later snapshots select the same participants, and AudioChannelCount counts the sides with
    /// usable audio (0 to 2).
    /// </summary>
    private sealed record MappedCall(
        ParticipantIdentity Caller,
        ParticipantIdentity CallTaker,
        IReadOnlyList<PlatformParticipant> Participants,
        IReadOnlyList<PlatformDialog> Dialogs,
        bool UsesOutboundParticipantOrientation,
        SipRecCallDirection Direction,
        string? CallerSourceParticipantId,
        string? CallTakerSourceParticipantId,
        int AudioChannelCount);

    /// <summary>
    /// Returns a completed task when no opens are running; otherwise every caller shares one drain
    /// task. RunContinuationsAsynchronously keeps the awaiting disposal from resuming inline inside
    /// ExitOpen.
    /// </summary>
    private Task StopAcceptingCalls() {
        lock (_lifecycleGate) {
            _acceptingCalls = false;
            if (_activeOpenCount == 0) {
                return Task.CompletedTask;
            }

            _opensDrained ??= new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            return _opensDrained.Task;
        }
    }

    private void EnterOpen() {
        lock (_lifecycleGate) {
            if (!_acceptingCalls) {
                throw new ObjectDisposedException(nameof(PlatformSipyCallSink));
            }

            _activeOpenCount++;
        }
    }

    /// <summary>
    /// The drain task is completed outside the lock, so continuations never run while the lock is
    /// held.
    /// </summary>
    private void ExitOpen() {
        TaskCompletionSource? drained = null;
        lock (_lifecycleGate) {
            _activeOpenCount--;
            if (!_acceptingCalls && _activeOpenCount == 0) {
                drained = _opensDrained;
                _opensDrained = null;
            }
        }

        drained?.TrySetResult();
    }

    private CallState GetCall(SipyTenantRoute route, SipySinkCall call) {
        ArgumentNullException.ThrowIfNull(route);
        ArgumentNullException.ThrowIfNull(call);

        // Uses the route's id and tenant together with call.Id, matching the key that OpenAsync
        // stored.
        var key = PlatformCallKey.Create(route, call.Id);
        if (!_calls.TryGetValue(key, out var state)) {
            throw new InvalidOperationException(
                $"Platform call '{call.Id}' does not belong to route '{route.RouteId}'.");
        }

        return state;
    }

    /// <summary>
    /// Chooses source participants for both roles, assigns unique platform ids and URIs, swaps
    /// sides for outbound orientation, merges with the previous mapping, fills in the ANI and
    /// builds participants and one dialog. A registered mapping pins later remaps to the
    /// participants chosen at open.
    /// </summary>
    private MappedCall MapCall(
        SipRecCallSnapshot call,
        MappedCall? registeredMapping = null,
        string? matchedParticipantId = null) {
        // A normalized INVITE direction supplies participant orientation per call. Recordings
        // without that context retain the source's participant-label orientation.
        var outboundOrientation = registeredMapping?.UsesOutboundParticipantOrientation
            ?? call.Direction == SipRecCallDirection.Outbound;
        // A later snapshot with Unknown direction keeps the direction recorded earlier.
        var participantDirection = call.Direction == SipRecCallDirection.Unknown
            && registeredMapping is not null
            ? registeredMapping.Direction
            : call.Direction;
        // Registered ids are stored after the outbound swap. Under outbound orientation the source
        // caller's id sits in CallTakerSourceParticipantId, so these lines swap back to source
        // roles.
        var registeredCurrentCallerParticipantId = registeredMapping is null
            ? null
            : outboundOrientation
                ? registeredMapping.CallTakerSourceParticipantId
                : registeredMapping.CallerSourceParticipantId;
        var registeredCurrentCalltakerParticipantId = registeredMapping is null
            ? null
            : outboundOrientation
                ? registeredMapping.CallerSourceParticipantId
                : registeredMapping.CallTakerSourceParticipantId;
        // Enables ordered prr handling only when the option is on and the snapshot's provider is
        // exactly "prr".
        var currentCallerMapsToRegisteredCaller = _options.UseOrderedPrrParticipants
            && string.Equals(
                call.BusinessMetadata.GetValueOrDefault("sipy.metadata.provider"),
                "prr",
                StringComparison.Ordinal);
        var caller = SelectParticipant(
            call,
            SipRecParticipantRole.Caller,
            matchedParticipantId,
            registeredCurrentCallerParticipantId,
            registeredCurrentCalltakerParticipantId,
            registeredMapping is not null,
            currentCallerMapsToRegisteredCaller);
        var calltaker = SelectParticipant(
            call,
            SipRecParticipantRole.CallTaker,
            matchedParticipantId,
            registeredCurrentCalltakerParticipantId,
            registeredCurrentCallerParticipantId,
            registeredMapping is not null,
            currentCallerMapsToRegisteredCaller);
        // When every current participant is one of the two registered ids, the pair derived from
        // roles overrides the selection. Otherwise the earlier selection stays.
        if (currentCallerMapsToRegisteredCaller) {
            (caller, calltaker) = ExplicitPrrParties(
                call,
                registeredCurrentCallerParticipantId,
                registeredCurrentCalltakerParticipantId) ?? (caller, calltaker);
        }

        var callerRole = SipRecParticipantRole.Caller;
        var calltakerRole = SipRecParticipantRole.CallTaker;
        // All non-blank source ids, so that generated fallback ids never collide with a real
        // participant.
        var selectedParticipantIds = call.Participants
            .Select(participant => participant.ParticipantId)
            .Where(participantId => !string.IsNullOrWhiteSpace(participantId))
            .ToHashSet(StringComparer.Ordinal);
        // Ids already assigned in this mapping. If both roles picked the same participant, the
        // call taker gets a fallback id such as "unknown-calltaker-" plus the call id.
        var fallbackSelectedParticipantIds = new HashSet<string>(StringComparer.Ordinal);
        var callerIdentity = MapIdentity(
            caller,
            call.CallId,
            "caller",
            selectedParticipantIds,
            fallbackSelectedParticipantIds);
        var calltakerIdentity = MapIdentity(
            calltaker,
            call.CallId,
            "calltaker",
            selectedParticipantIds,
            fallbackSelectedParticipantIds);
        // In outbound orientation the source call taker becomes the platform caller, and roles
        // swap too so the audio streams follow the right side.
        if (outboundOrientation) {
            (callerIdentity, calltakerIdentity) = (calltakerIdentity, callerIdentity);
            (caller, calltaker) = (calltaker, caller);
            (callerRole, calltakerRole) = (calltakerRole, callerRole);
        }

        // The registered platform id always wins. The refreshed URI is kept only when the source
        // still offers a SIP URI; otherwise the whole registered identity is kept.
        if (registeredMapping is not null) {
            callerIdentity = MergeRegisteredIdentity(caller, callerIdentity, registeredMapping.Caller);
            calltakerIdentity = MergeRegisteredIdentity(
                calltaker,
                calltakerIdentity,
                registeredMapping.CallTaker);
        }

        // I3 and PRR supply the ANI in metadata, so preserve that form verbatim. A SIPREC XML
        // ANI path names an extension value that is canonicalized before entering the
        // Platform CDR model.
        var provider = call.BusinessMetadata.GetValueOrDefault("sipy.metadata.provider");
        // For prr and i3 the ANI comes verbatim from metadata and may be null, replacing the
        // URI-derived number.
        if (provider is "prr" or "i3") {
            callerIdentity = callerIdentity with {
                PhoneNumber = call.BusinessMetadata.GetValueOrDefault("sipy.metadata.ani"),
            };
        }
        else if (provider == "siprec_xml"
            && call.BusinessMetadata.TryGetValue("sipy.metadata.xml_ani_path", out var path)) {
            // Looks up the caller's extension metadata whose key equals the configured path,
            // ignoring case. A blank value or "." yields no ANI, and an empty result falls back to
            // the registered caller's number.
            var rawAni = caller?.ExtensionMetadata
                .FirstOrDefault(pair => string.Equals(pair.Key, path, StringComparison.OrdinalIgnoreCase))
                .Value;
            var aniUser = string.IsNullOrWhiteSpace(rawAni) || rawAni == "."
                ? null
                : SipyMetadataProjection.AniUser(rawAni);
            callerIdentity = callerIdentity with {
                PhoneNumber = !string.IsNullOrEmpty(aniUser)
                    ? aniUser
                    : registeredMapping?.Caller.PhoneNumber
            };
        }

        // Streams are split by the possibly swapped role, so each platform side gets audio from
        // its own source participant.
        var callerAudio = MappedAudioStreams(call, caller, callerRole);
        var calltakerAudio = MappedAudioStreams(call, calltaker, calltakerRole);
        // Channel index 0 is always CALLER and 1 is always CALLTAKER, regardless of orientation.
        var participants = new[] {
            MapParticipant(
                call,
                caller,
                callerIdentity,
                "CALLER",
                0,
                callerAudio,
                RegisteredDisplayName(registeredMapping, "CALLER")),
            MapParticipant(
                call,
                calltaker,
                calltakerIdentity,
                "CALLTAKER",
                1,
                calltakerAudio,
                RegisteredDisplayName(registeredMapping, "CALLTAKER")),
        };
        // A single synthetic dialog keyed by the SIPREC call id, connected and confirmed, with
        // empty tags. Every timestamp is the call start.
        var dialog = new PlatformDialog {
            Id = call.CallId,
            CallId = call.CallId,
            FromTag = string.Empty,
            ToTag = string.Empty,
            FromParticipantId = callerIdentity.Id,
            FromParticipantState = PlatformParticipantState.Connected,
            ToParticipantId = calltakerIdentity.Id,
            ToParticipantState = PlatformParticipantState.Connected,
            IsActive = true,
            State = PlatformDialogState.Confirmed,
            FirstSeen = call.StartedAt.UtcDateTime,
            LastSeen = call.StartedAt.UtcDateTime,
            AnsweredTime = call.StartedAt.UtcDateTime,
        };

        // Example: the caller has two usable streams and the call taker none, so the count is 1
        // and OpenCoreAsync picks SharedCallChannel. Source ids fall back to the registered ones
        // when no participant was selected.
        return new MappedCall(
            callerIdentity,
            calltakerIdentity,
            participants,
            [dialog],
            outboundOrientation,
            participantDirection,
            caller?.ParticipantId ?? registeredMapping?.CallerSourceParticipantId,
            calltaker?.ParticipantId ?? registeredMapping?.CallTakerSourceParticipantId,
            (callerAudio.Count > 0 ? 1 : 0) + (calltakerAudio.Count > 0 ? 1 : 0));
    }

    /// <summary>
    /// Applies only when both registered ids are known and distinct and every current participant
    /// is one of them; otherwise the result is null.
    /// </summary>
    private static (SipRecCallParticipant Caller, SipRecCallParticipant CallTaker)? ExplicitPrrParties(
        SipRecCallSnapshot call,
        string? registeredCallerSourceId,
        string? registeredCallTakerSourceId) {
        if (registeredCallerSourceId is null
            || registeredCallTakerSourceId is null
            || registeredCallerSourceId == registeredCallTakerSourceId
            || !call.Participants.All(participant => participant.ParticipantId == registeredCallerSourceId
                || participant.ParticipantId == registeredCallTakerSourceId)) {
            return null;
        }

        return ExplicitPrrParties(call);
    }

    private static (SipRecCallParticipant Caller, SipRecCallParticipant CallTaker)? ExplicitPrrParties(
        SipRecCallSnapshot call) {
        // Requires exactly two participants with distinct ids.
        if (call.Participants.Count != 2
            || call.Participants[0].ParticipantId == call.Participants[1].ParticipantId) {
            return null;
        }

        var first = call.Participants[0];
        var second = call.Participants[1];
        // Roles set the order, with Unknown filling whichever side is missing. Example: (Unknown,
        // Caller) makes the second participant the caller. Two Unknowns or matching roles yield
        // null.
        return (first.Role, second.Role) switch {
            (SipRecParticipantRole.Caller, SipRecParticipantRole.CallTaker)
                or (SipRecParticipantRole.Unknown, SipRecParticipantRole.CallTaker)
                or (SipRecParticipantRole.Caller, SipRecParticipantRole.Unknown) => (first, second),
            (SipRecParticipantRole.CallTaker, SipRecParticipantRole.Caller)
                or (SipRecParticipantRole.Unknown, SipRecParticipantRole.Caller)
                or (SipRecParticipantRole.CallTaker, SipRecParticipantRole.Unknown) => (second, first),
            _ => null,
        };
    }

    /// <summary>
    /// With a registered id, only that exact participant is returned, and its role must match or,
    /// in ordered prr mode, be Unknown. Otherwise the matched participant is preferred before
    /// registration, then the first one with the role, then the prr fallbacks.
    /// </summary>
    private static SipRecCallParticipant? SelectParticipant(
        SipRecCallSnapshot call,
        SipRecParticipantRole role,
        string? matchedParticipantId,
        string? registeredParticipantId,
        string? oppositeRegisteredParticipantId,
        bool hasRegisteredMapping,
        bool useOrderedPrrParticipants) {
        if (hasRegisteredMapping && registeredParticipantId is not null) {
            return call.Participants.FirstOrDefault(participant =>
                    (participant.Role == role
                        || (useOrderedPrrParticipants
                            && participant.Role == SipRecParticipantRole.Unknown))
                    && string.Equals(
                        participant.ParticipantId,
                        registeredParticipantId,
                        StringComparison.Ordinal));
        }

        // Only ordered prr mode excludes the participant registered for the opposite role, so one
        // participant cannot fill both sides.
        var excludedParticipantId = useOrderedPrrParticipants
            ? oppositeRegisteredParticipantId
            : null;

        // The matched-id preference applies only before a mapping exists. After that, a role
        // without a registered id falls through to the first participant carrying that role.
        var direct = call.Participants.FirstOrDefault(participant =>
            participant.Role == role
            && participant.ParticipantId != excludedParticipantId
            && !hasRegisteredMapping
            && string.Equals(
                participant.ParticipantId,
                matchedParticipantId,
                StringComparison.Ordinal))
            ?? call.Participants.FirstOrDefault(participant =>
                participant.Role == role && participant.ParticipantId != excludedParticipantId);
        // The prr fallbacks below run only for exactly two participants with distinct ids when no
        // direct pick was found.
        if (direct is not null
            || !useOrderedPrrParticipants
            || call.Participants.Count != 2
            || call.Participants[0].ParticipantId == call.Participants[1].ParticipantId) {
            return direct;
        }

        if (ExplicitPrrParties(call) is var (callerParticipant, callTakerParticipant)) {
            var selected = role == SipRecParticipantRole.Caller
                ? callerParticipant
                : callTakerParticipant;
            // A pair member that is the excluded participant yields null rather than taking both
            // sides.
            return selected.ParticipantId == excludedParticipantId ? null : selected;
        }

        // When roles are partly known but form no valid pair, no participant is guessed.
        if (call.Participants.Any(participant => participant.Role != SipRecParticipantRole.Unknown)) {
            return null;
        }

        // With all roles Unknown the list order decides: index 0 is the caller and 1 the call
        // taker. If that slot is the excluded id, the other participant is used.
        var orderedIndex = role == SipRecParticipantRole.Caller ? 0 : 1;
        return call.Participants[orderedIndex].ParticipantId == excludedParticipantId
            ? call.Participants[1 - orderedIndex]
            : call.Participants[orderedIndex];
    }

    private static string? RegisteredDisplayName(MappedCall? registeredMapping, string role) {
        // Keeps a display name from the previous mapping when the current source participant gives
        // none.
        return registeredMapping?.Participants.FirstOrDefault(participant => participant.Role == role)?.DisplayName;
    }

    private static PlatformParticipant MapParticipant(
        SipRecCallSnapshot call,
        SipRecCallParticipant? source,
        ParticipantIdentity identity,
        string role,
        int channelIndex,
        IReadOnlyList<SipRecCallMediaStream> audioStreams,
        string? registeredDisplayName) {
        // Each sending endpoint of each mapped stream becomes one RTP source, labelled with the
        // stream's first codec or "unknown" when the stream lists none.
        return new PlatformParticipant {
            Id = identity.Id,
            DisplayName = source?.DisplayName ?? registeredDisplayName,
            Role = role,
            SIPUri = identity.Uri,
            JoinTime = call.StartedAt.UtcDateTime,
            LastUpdated = call.StartedAt.UtcDateTime,
            ChannelIndex = channelIndex,
            DialogIds = [call.CallId],
            RtpSources = [.. audioStreams.SelectMany(stream => stream.AdvertisedEndpoints
                .Where(CanSendRtp)
                .Select(endpoint => new PlatformRtpSource {
                    DialogId = call.CallId,
                    Ip = endpoint.IpAddress,
                    Port = endpoint.Port,
                    Codec = stream.Codecs.FirstOrDefault() is { } codec
                        ? CodecName(codec)
                        : "unknown",
                    StartTime = call.StartedAt.UtcDateTime,
                }))],
        };
    }

    private static IReadOnlyList<SipRecCallMediaStream> MappedAudioStreams(
        SipRecCallSnapshot call,
        SipRecCallParticipant? participant,
        SipRecParticipantRole participantRole) {
        // A stream counts when it is active, is audio, has at least one sending endpoint and
        // belongs to the participant.
        return [.. call.MediaStreams.Where(stream =>
            stream.IsActive
            && stream.IsAudio
            && stream.AdvertisedEndpoints.Any(CanSendRtp)
            && StreamBelongsToParticipant(stream, participant, participantRole))];
    }

    private static bool CanSendRtp(SipRecMediaEndpoint endpoint) {
        // Every endpoint direction except ReceiveOnly counts as able to send RTP.
        return endpoint.Direction != SipRecMediaDirection.ReceiveOnly;
    }

    private static bool StreamBelongsToParticipant(
        SipRecCallMediaStream stream,
        SipRecCallParticipant? participant,
        SipRecParticipantRole participantRole) {
        // A stream that names a participant belongs only to that exact id, and a null participant
        // matches nothing. Only streams without an id fall back to matching by role.
        if (!string.IsNullOrWhiteSpace(stream.ParticipantId)) {
            return participant is not null
                && string.Equals(
                    stream.ParticipantId,
                    participant.ParticipantId,
                    StringComparison.Ordinal);
        }

        return stream.ParticipantRole == participantRole;
    }

    private static ParticipantIdentity MapIdentity(
        SipRecCallParticipant? participant,
        string callId,
        string role,
        IReadOnlySet<string> sourceParticipantIds,
        ISet<string> selectedParticipantIds) {
        var sourceId = participant?.ParticipantId;
        string id;
        if (!string.IsNullOrWhiteSpace(sourceId) && selectedParticipantIds.Add(sourceId)) {
            id = sourceId;
        }
        else {
            id = UniqueFallbackParticipantId(
                "unknown-" + role + "-" + callId,
                sourceParticipantIds,
                selectedParticipantIds);
            selectedParticipantIds.Add(id);
        }

        var uri = NormalizeSipUri(participant?.NameId)
            ?? NormalizeSipUri(participant?.ParticipantId)
            ?? "sip:" + Uri.EscapeDataString(id) + "@siprec.invalid";
        // The phone number is the user part of the chosen URI.
        return new ParticipantIdentity(id, uri, SipUser(uri));
    }

    private static ParticipantIdentity MergeRegisteredIdentity(
        SipRecCallParticipant? source,
        ParticipantIdentity refreshed,
        ParticipantIdentity registered) {
        // The refreshed identity is used only when the source still supplies a SIP URI. The
        // registered id is kept either way, so platform participant ids never change after open.
        return NormalizeSipUri(source?.NameId) is not null
            || NormalizeSipUri(source?.ParticipantId) is not null
            ? refreshed with { Id = registered.Id }
            : registered;
    }

    /// <summary>
    /// Example: if "unknown-caller-x" is taken by a source or already assigned, this tries
    /// "unknown-caller-x-2", then "-3", until one is free.
    /// </summary>
    private static string UniqueFallbackParticipantId(
        string fallback,
        IReadOnlySet<string> sourceParticipantIds,
        ISet<string> selectedParticipantIds) {
        if (!sourceParticipantIds.Contains(fallback)
            && !selectedParticipantIds.Contains(fallback)) {
            return fallback;
        }

        var suffix = 2;
        while (true) {
            var candidate = $"{fallback}-{suffix}";
            if (!sourceParticipantIds.Contains(candidate)
                && !selectedParticipantIds.Contains(candidate)) {
                return candidate;
            }

            suffix++;
        }
    }

    private static string? NormalizeSipUri(string? value) {
        if (string.IsNullOrWhiteSpace(value)) {
            return null;
        }

        // Strips whitespace and angle brackets, and accepts only sip: or sips: schemes in any
        // case. "<sip:100@host>" becomes "sip:100@host", while "tel:100" yields null.
        var normalized = value.Trim().Trim('<', '>');
        return normalized.StartsWith("sip:", StringComparison.OrdinalIgnoreCase)
            || normalized.StartsWith("sips:", StringComparison.OrdinalIgnoreCase)
            ? normalized
            : null;
    }

    private PlatformCallDetailRecord BuildCdr(
        string platformCallId,
        SipRecCallSnapshot call,
        MappedCall mapped,
        DateTimeOffset? endedAt,
        bool? success,
        string? failureReason) {
        // Start, answer and presented times prefer i3 metadata. Presented falls back to start, and
        // the others fall back to the snapshot's StartedAt.
        var start = ProviderTime(
                call,
                "i3.cdr_start_time",
                "i3.start_time")
            ?? call.StartedAt.UtcDateTime;
        var answered = ProviderTime(
                call,
                "i3.cdr_answered_time",
                "i3.answer_time")
            ?? call.StartedAt.UtcDateTime;
        var presented = ProviderTime(call, "i3.cdr_presented_time")
            ?? start;
        // An end time exists only when endedAt is passed. i3 metadata then overrides it, so
        // open-time CDRs stay open-ended.
        var ended = endedAt is { } providerEnded
            ? ProviderTime(
                call,
                "i3.cdr_end_time",
                "i3.end_time")
                ?? providerEnded.UtcDateTime
            : (DateTime?)null;
        return new PlatformCallDetailRecord {
            SolleViaCallId = platformCallId,
            CallId = call.CallId,
            AniNumber = mapped.Caller.PhoneNumber,
            Participants = [.. mapped.Participants.Select(participant => new PlatformCdrParticipant {
                PhoneNumber = call.BusinessMetadata.ContainsKey("sipy.metadata.provider")
                    ? participant.Role == "CALLER"
                        ? mapped.Caller.PhoneNumber
                        : mapped.CallTaker.PhoneNumber
                    : SipUser(participant.SIPUri),
                Role = participant.Role,
                DisplayName = participant.DisplayName,
                JoinedAt = participant.JoinTime,
                LeftAt = ended,
            })],
            CallStartedAt = start,
            CallAnsweredAt = answered,
            CallEndedAt = ended,
            CallDurationMs = ended is { } finiteEnded
                ? Math.Max(0, (long)(finiteEnded - start).TotalMilliseconds)
                : null,
            RingDurationMs = Math.Max(0, (long)(answered - presented).TotalMilliseconds),
            Success = success,
            FailureReason = failureReason,
            CallStatus = ended is null
                ? PlatformCallStatus.Active
                : success == false ? PlatformCallStatus.Abandoned : PlatformCallStatus.Completed,
            CallType = mapped.Direction == SipRecCallDirection.Outbound
                ? PlatformCallType.Outbound
                : PlatformCallType.Inbound,
            ConnectorName = _options.ConnectorName,
            CreatedAt = call.StartedAt.UtcDateTime,
            UpdatedAt = ended,
        };
    }

    /// <summary>
    /// Returns a time only for the i3 provider. Keys are tried in order and the first one that
    /// parses wins, with offset-less values read as UTC; otherwise the result is null.
    /// </summary>
    private static DateTime? ProviderTime(SipRecCallSnapshot call, params string[] keys) {
        if (call.BusinessMetadata.GetValueOrDefault(
                "sipy.metadata.provider") != "i3") {
            return null;
        }

        foreach (var key in keys) {
            if (DateTimeOffset.TryParse(
                    call.BusinessMetadata.GetValueOrDefault(key),
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AssumeUniversal,
                    out var value)) {
                return value.UtcDateTime;
            }
        }

        return null;
    }

    private string? ResolveMediaParticipant(CallState state, SipRecMediaFrame media) {
        // A frame carrying a participant id is matched by id only. An id that matches neither side
        // drops the frame, even when its role is known.
        if (!string.IsNullOrWhiteSpace(media.ParticipantId)) {
            // PRR orders its two participants, even if the provider serializes
            // both role attributes as Unknown.
            if (_options.UseOrderedPrrParticipants && state.Snapshot.BusinessMetadata.GetValueOrDefault(
                "sipy.metadata.provider") == "prr") {
                if (media.ParticipantId == state.Mapping.CallerSourceParticipantId) {
                    return state.Mapping.Caller.Id;
                }

                if (media.ParticipantId == state.Mapping.CallTakerSourceParticipantId) {
                    return state.Mapping.CallTaker.Id;
                }
            }

            // Otherwise the id may match either the platform id or the source id of a side.
            if (string.Equals(state.Mapping.Caller.Id, media.ParticipantId, StringComparison.Ordinal)
                || string.Equals(
                    state.Mapping.CallerSourceParticipantId,
                    media.ParticipantId,
                    StringComparison.Ordinal)) {
                return state.Mapping.Caller.Id;
            }

            if (string.Equals(state.Mapping.CallTaker.Id, media.ParticipantId, StringComparison.Ordinal)
                || string.Equals(
                    state.Mapping.CallTakerSourceParticipantId,
                    media.ParticipantId,
                    StringComparison.Ordinal)) {
                return state.Mapping.CallTaker.Id;
            }

            return null;
        }

        // Without an id the frame's role decides, swapped under outbound orientation. Example: a
        // source Caller frame in an outbound call goes to the platform CallTaker id.
        var sourceRole = media.ParticipantRole;
        if (state.Mapping.UsesOutboundParticipantOrientation) {
            sourceRole = sourceRole switch {
                SipRecParticipantRole.Caller => SipRecParticipantRole.CallTaker,
                SipRecParticipantRole.CallTaker => SipRecParticipantRole.Caller,
                _ => sourceRole,
            };
        }

        return sourceRole switch {
            SipRecParticipantRole.Caller => state.Mapping.Caller.Id,
            SipRecParticipantRole.CallTaker => state.Mapping.CallTaker.Id,
            _ => null,
        };
    }

    private static string CodecName(SipRecCodec codec) {
        // The static RTP payload types are recognized by number first, whatever the codec name
        // says.
        var standard = codec.PayloadType switch {
            0 => "G711U",
            3 => "GSM",
            8 => "G711A",
            9 => "G722",
            18 => "G729",
            _ => null,
        };
        if (standard is not null) {
            return standard;
        }

        // Next, the PCMU and PCMA names map to the same labels regardless of payload type.
        if (string.Equals(codec.Name, "PCMU", StringComparison.OrdinalIgnoreCase)) {
            return "G711U";
        }

        if (string.Equals(codec.Name, "PCMA", StringComparison.OrdinalIgnoreCase)) {
            return "G711A";
        }

        // Otherwise the codec name is kept. Without a name, payload types below 96 become
        // "unknown-N" and 96 or above become "dynamic-N".
        return string.IsNullOrWhiteSpace(codec.Name)
            ? codec.PayloadType < 96 ? $"unknown-{codec.PayloadType}" : $"dynamic-{codec.PayloadType}"
            : codec.Name;
    }

    private static string RoleName(SipRecParticipantRole role) =>
        role == SipRecParticipantRole.Caller
            ? "caller"
            : role == SipRecParticipantRole.CallTaker
                ? "calltaker"
                : "unknown";

    /// <summary>
    /// Returns the user part of a SIP URI. Example: "sip:100;user=phone@host" becomes
    /// "100;user=phone" after cutting the scheme and host, then "100" after cutting the parameters.
    /// With no "@", or "@" first, the whole remainder is kept.
    /// </summary>
    private static string? SipUser(string? uri) {
        if (string.IsNullOrWhiteSpace(uri)) {
            return null;
        }

        var value = uri.Trim().Trim('<', '>');
        if (value.StartsWith("sips:", StringComparison.OrdinalIgnoreCase)) {
            value = value[5..];
        }
        else if (value.StartsWith("sip:", StringComparison.OrdinalIgnoreCase)) {
            value = value[4..];
        }

        var at = value.IndexOf('@');
        var user = at > 0 ? value[..at] : value;
        var parameter = user.IndexOf(';');
        return (parameter >= 0 ? user[..parameter] : user).Trim();
    }

    /// <summary>
    /// The result feeds BuildCdr's success flag, failure reason and the Completed or Abandoned
    /// status.
    /// </summary>
    private readonly record struct TerminalCdrOutcome(
        bool Success,
        string? FailureReason) {
        /// <summary>
        /// A BYE and a connector shutdown count as successful calls. Any other reason records
        /// failure with the event detail.
        /// </summary>
        public static TerminalCdrOutcome For(SipRecCallEnded ended) => ended.Reason switch {
            // A session that ends with media or delegated termination already established a call.
            SipRecCallEndReason.Bye or SipRecCallEndReason.ConnectorShutdown => new(true, null),
            _ => new(false, ended.Detail),
        };
    }
}
