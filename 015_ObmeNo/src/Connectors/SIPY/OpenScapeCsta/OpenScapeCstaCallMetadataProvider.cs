/*
 * Correlates passive wire SIP call sessions with OpenScape CSTA call observations, and writes the
 * resulting business metadata, participant identity and agent position attribution onto each
 * session through the session bridge. A session is prepared, then confirmed, and its SIP
 * observation is then fed to the correlator. CSTA events, sweeps and settlement checks go through
 * the same correlator under _publicationGate, which gives every update a rising publication
 * sequence. Updates are applied outside that lock, under the session's lifecycle lock and then
 * _initializationGate. Initialization waits a configured time for a correlation, then marks the
 * session ready and either publishes a position change or asks the bridge to start the platform
 * call. Bridge events for call end, backend call creation and start failure clear per-capture
 * state or drive one delayed retry.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using SolleVia.OpenScape.Csta;
using SolleVia.Sipy.Core.SipRec.Contracts;
using ObmeNo.Connectors.SIPY.Services;
using LoggerExtensions = ObmeNo.Connectors.SIPY.Services.LoggerExtensions;
using ObmeNo.Models.Realtime;

namespace ObmeNo.Connectors.SIPY.OpenScapeCsta;

/// <summary>
/// Two lock orders are used and kept: _publicationGate before _initializationGate, and a session's
/// LifecycleLock before _initializationGate. Updates are applied only after _publicationGate has
/// been released, because applying takes the lifecycle lock. Every per-capture dictionary is keyed
/// by capture id with ordinal comparison. A session instance is checked by reference against
/// _sessions and against the bridge's current session, so state from a replaced or ended session is
/// ignored.
/// </summary>
internal sealed class OpenScapeCstaCallMetadataProvider : ICallMetadataProvider, IWireCallMetadataProvider, IDisposable
{
    /// <summary>
    /// Returned by Name; the same text as SourceName.
    /// </summary>
    public const string ProviderName = "openscape_csta";

    /// <summary>
    /// Passed to ResolveExternalPosition as the source of the agent identity being looked up.
    /// </summary>
    private const string SourceName = "openscape_csta";
    /// <summary>
    /// State after TryPrepareSession. Moves to InitializationConfirmed in OnSessionConfirmed, or
    /// straight to InitiationInvoking in CompleteSessionWithoutMetadata.
    /// </summary>
    private const byte InitializationPrepared = 0;
    /// <summary>
    /// State after the first confirmation. Only CompleteInitialization moves it on, to
    /// InitiationInvoking.
    /// </summary>
    private const byte InitializationConfirmed = 1;
    /// <summary>
    /// Final state: the session has been marked ready and the start of the call has been handed on.
    /// Every change between states uses TryUpdate as a compare-and-swap, so when two paths race
    /// only one of them makes a given change.
    /// </summary>
    private const byte InitiationInvoking = 2;
    /// <summary>
    /// Wait before the single retry made after the first platform call start failure.
    /// </summary>
    private static readonly TimeSpan PlatformStartRetryDelay = TimeSpan.FromSeconds(1);

    /// <summary>
    /// Cancelled in Dispose. This ends pending initialization waits, late-correlation waits and
    /// retry delays.
    /// </summary>
    private readonly CancellationTokenSource _cancellation = new();
    /// <summary>
    /// Guards the per-capture dictionaries as one unit, together with the state changes and the
    /// checks that a session is still current.
    /// </summary>
    private readonly object _initializationGate = new();
    /// <summary>
    /// Keeps each correlator call and its sequence numbering together, so publication sequences
    /// follow the order in which the correlator produced the updates.
    /// </summary>
    private readonly object _publicationGate = new();
    /// <summary>
    /// The session currently tracked for each capture id.
    /// </summary>
    private readonly ConcurrentDictionary<string, SipyCallSession> _sessions = new(StringComparer.Ordinal);
    /// <summary>
    /// SIP observation handed to the correlator. Once it holds both device numbers it is kept
    /// unchanged (see RefreshSessionObservation).
    /// </summary>
    private readonly ConcurrentDictionary<string, OpenScapeSipCallObservation> _sipIdentities = new(StringComparer.Ordinal);
    /// <summary>
    /// Correlation resolution task returned by the correlator for each capture, awaited by
    /// WaitForInitializationAsync.
    /// </summary>
    private readonly ConcurrentDictionary<string, Task<OpenScapeCstaCorrelationResolution>> _resolutions = new(StringComparer.Ordinal);
    /// <summary>
    /// Completed when the first metadata application for a capture ends: true if it was applied or
    /// already superseded, false if it failed or its state was removed.
    /// </summary>
    private readonly ConcurrentDictionary<string, TaskCompletionSource<bool>> _initialMetadataApplications = new(StringComparer.Ordinal);
    /// <summary>
    /// Highest publication sequence applied per capture. ApplyUpdateCore uses it to skip updates
    /// that are older or repeated.
    /// </summary>
    private readonly ConcurrentDictionary<string, long> _lastAppliedPublicationSequences = new(StringComparer.Ordinal);
    /// <summary>
    /// Newest update seen while a platform call start was requested but not yet created. It is
    /// reapplied before the retry and dropped once the backend call exists.
    /// </summary>
    private readonly ConcurrentDictionary<string, OpenScapeCstaCorrelationUpdate> _deferredIdentityUpdates = new(StringComparer.Ordinal);
    /// <summary>
    /// Start failures per capture, capped at 255. A second failure ends the session instead of
    /// retrying.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _platformStartFailureCounts = new(StringComparer.Ordinal);
    /// <summary>
    /// Last position source recorded per capture, so the metric and debug log fire only when the
    /// source or session changes.
    /// </summary>
    private readonly ConcurrentDictionary<string, (SipyCallSession Session, string Source)> _positionSources = new(StringComparer.Ordinal);
    private readonly IAssistSessionBridge _sessionBridge;
    private readonly IPlatformCallStartFailureSource? _startFailureSource;
    private readonly OpenScapeCstaOptions _options;
    private readonly OpenScapeCstaCallCorrelator _correlator;
    private readonly Serilog.ILogger _logger;
    private readonly OpenScapeCstaMetricsContext _metricsContext;
    private readonly TimeProvider _timeProvider;
    private readonly string _participantDomain;
    private readonly ConcurrentDictionary<string, byte> _initializationStates = new(StringComparer.Ordinal);
    /// <summary>
    /// Incremented only in SequenceUpdates under _publicationGate. The first update gets 1, so a
    /// sequence of 0 means an update that was never sequenced, and the sequence checks skip it.
    /// </summary>
    private long _publicationSequence;
    /// <summary>
    /// Set from 0 to 1 by Interlocked.Exchange, so the application-failure warning is logged once
    /// for the provider's lifetime while the metric counts every failure.
    /// </summary>
    private int _applicationFailureLogged;
    /// <summary>
    /// 0 until Dispose writes 1. Read with Volatile.Read outside locks and rechecked under
    /// _initializationGate before state is changed.
    /// </summary>
    private int _disposed;

    /// <summary>
    /// Raised by PublishPositionChanged. A handler that sets InitiationHandled takes over starting
    /// the call, and this class then does not call TryInitiateCall.
    /// </summary>
    public event EventHandler<WireCallPositionChangedEventArgs>? PositionChanged;

    /// <summary>
    /// Subscribes to the bridge's lifecycle events; Dispose removes the same handlers. The
    /// participant domain is trimmed once and used in every SIP address built. A default metrics
    /// context is replaced by Unknown. The start-failure handler is attached only when the bridge
    /// also implements IPlatformCallStartFailureSource.
    /// </summary>
    public OpenScapeCstaCallMetadataProvider(
        IAssistSessionBridge sessionBridge,
        OpenScapeCstaOptions options,
        string participantDomain,
        Serilog.ILogger logger,
        OpenScapeCstaMetricsContext metricsContext = default,
        TimeProvider? timeProvider = null)
    {
        ArgumentNullException.ThrowIfNull(sessionBridge);
        ArgumentNullException.ThrowIfNull(options);
        ArgumentException.ThrowIfNullOrWhiteSpace(participantDomain);
        ArgumentNullException.ThrowIfNull(logger);
        _sessionBridge = sessionBridge;
        _options = options;
        _participantDomain = participantDomain.Trim();
        _logger = logger.ForContext<OpenScapeCstaCallMetadataProvider>();
        _metricsContext = metricsContext == default ? OpenScapeCstaMetricsContext.Unknown : metricsContext;
        _timeProvider = timeProvider ?? TimeProvider.System;
        _correlator = new OpenScapeCstaCallCorrelator(options, _timeProvider);
        _sessionBridge.BackendCallCreated += HandleBackendCallCreated;
        _startFailureSource = sessionBridge as IPlatformCallStartFailureSource;
        if (_startFailureSource is not null)
            _startFailureSource.PlatformCallStartFailed += HandlePlatformCallStartFailed;
        _sessionBridge.CallEnded += HandleCallEnded;
    }

    public string Name => ProviderName;

    /// <summary>
    /// Always returns Unavailable after the argument and cancellation checks. Metadata for wire
    /// calls is pushed onto sessions instead of being resolved here.
    /// </summary>
    public ValueTask<CallMetadataResult> ResolveAsync(
        CallMetadataContext context,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(context);
        cancellationToken.ThrowIfCancellationRequested();

        // OpenScape CSTA metadata applies only to passive wire SIP calls.
        return ValueTask.FromResult(CallMetadataResult.Unavailable(
            Name,
            "OpenScape CSTA metadata is available only for passive wire SIP calls."));
    }

    /// <summary>
    /// Initialization is cancelled only when the provider is disposed or the session has ended.
    /// Other rejections, such as a session that is no longer the bridge's current one, leave the
    /// session's initialization as it was.
    /// </summary>
    public void PrepareSession(SipyCallSession session)
    {
        if (!TryPrepareSession(session) &&
            (Volatile.Read(ref _disposed) != 0 || session.SessionEnded))
        {
            session.CancelMetadataInitialization();
        }
    }

    /// <summary>
    /// Prepares tracking for a session under _initializationGate. Preparing the same instance again
    /// returns true without change. Preparing a different instance for the same capture id first
    /// clears all of that capture's state and tells the correlator a new SIP generation has
    /// replaced the old one. It returns false if the session refuses to begin metadata
    /// initialization, and by then the old state has already been cleared.
    /// </summary>
    private bool TryPrepareSession(SipyCallSession session)
    {
        ArgumentNullException.ThrowIfNull(session);

        lock (_initializationGate)
        {
            if (Volatile.Read(ref _disposed) != 0 ||
                session.SessionEnded ||
                session.CallContext is not { } context ||
                _sessionBridge.GetSession(session.CaptureId) != session)
            {
                return false;
            }

            if (_initializationStates.ContainsKey(session.CaptureId) &&
                _sessions.TryGetValue(session.CaptureId, out var existing) &&
                ReferenceEquals(existing, session))
            {
                return true;
            }

            // This must be read before RemoveSessionStateLocked, which erases the session it
            // compares against.
            var hadAlternateSession =
                _sessions.TryGetValue(session.CaptureId, out var alternateSession) &&
                !ReferenceEquals(alternateSession, session);
            RemoveSessionStateLocked(session.CaptureId);
            if (hadAlternateSession)
                _correlator.ReplaceSipGeneration(session.CaptureId);
            if (!session.BeginMetadataInitialization())
                return false;

            // Continuations run asynchronously, so completing this source while locks are held
            // never runs an awaiting continuation inline under those locks.
            _initialMetadataApplications[session.CaptureId] = new TaskCompletionSource<bool>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            RefreshSessionObservation(session, context);
            // The state is written last, so the checks in ObserveSession and OnSessionConfirmed
            // only see Prepared once the session and observation are in place.
            _initializationStates[session.CaptureId] = InitializationPrepared;
            return true;
        }
    }

    /// <summary>
    /// Feeds the session's current SIP observation to the correlator. This is allowed only while
    /// the session is still current and is confirmed or invoking. The observation and the resulting
    /// resolution task are stored under both gates. Recording metrics and applying updates happen
    /// after both locks are released, because ApplyUpdateCore takes the session's lifecycle lock
    /// first. It returns false when any check fails.
    /// </summary>
    private bool ObserveSession(SipyCallSession session)
    {
        OpenScapeCstaCorrelationResult result;
        lock (_publicationGate)
        {
            lock (_initializationGate)
            {
                if (Volatile.Read(ref _disposed) != 0 ||
                    session.SessionEnded ||
                    session.CallContext is not { } context ||
                    !_sessions.TryGetValue(session.CaptureId, out var current) ||
                    !ReferenceEquals(current, session) ||
                    _sessionBridge.GetSession(session.CaptureId) != session ||
                    !_initializationStates.TryGetValue(session.CaptureId, out var state) ||
                    state is not (InitializationConfirmed or InitiationInvoking))
                {
                    return false;
                }

                RefreshSessionObservation(session, context);
                if (!_sipIdentities.TryGetValue(session.CaptureId, out var observation) || observation is null)
                    return false;
                result = SequenceUpdates(_correlator.ObserveSip(observation));
                if (result.Resolution is not null)
                    _resolutions[session.CaptureId] = result.Resolution;
            }
        }
        // Outside the locks: applying takes LifecycleLock, which must not be taken while
        // _initializationGate is held.
        Record(result);
        ApplyUpdates(result.Updates);
        return true;
    }

    /// <summary>
    /// The first confirmation moves the state from Prepared to Confirmed, observes the session and
    /// starts the initialization wait. A later confirmation observes again only when the stored
    /// observation lacks a complete device pair and the current context now supplies both users.
    /// For example, an earlier observation with a caller user but no call-taker user is refreshed
    /// once both are known, and no second wait is started.
    /// </summary>
    public void OnSessionConfirmed(SipyCallSession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        // After disposal, initialization is cancelled without touching tracked state.
        if (Volatile.Read(ref _disposed) != 0)
        {
            session.CancelMetadataInitialization();
            return;
        }

        if (!TryPrepareSession(session))
        {
            if (Volatile.Read(ref _disposed) != 0 || session.SessionEnded)
                session.CancelMetadataInitialization();
            return;
        }

        var beginInitialization = false;
        lock (_initializationGate)
        {
            // Rechecked under the gate because the session may have ended or been replaced after
            // TryPrepareSession released it.
            if (session.SessionEnded || _sessionBridge.GetSession(session.CaptureId) != session)
                return;
            beginInitialization = _initializationStates.TryUpdate(
                session.CaptureId, InitializationConfirmed, InitializationPrepared);
            if (!beginInitialization &&
                (!_initializationStates.TryGetValue(session.CaptureId, out var state) ||
                 state is not (InitializationConfirmed or InitiationInvoking) ||
                 session.CallContext is not { } snapshot ||
                 (_sipIdentities.TryGetValue(session.CaptureId, out var existingObservation) && HasCompleteDevicePair(existingObservation)) ||
                 !HasCompleteDevicePair(CreateObservation(session, snapshot))))
            {
                return;
            }
        }

        // If the first observation is rejected, the state just moved to Confirmed is removed, so
        // no wait is left running for a session that was never observed.
        if (!ObserveSession(session))
        {
            if (beginInitialization)
                AbortInitialization(session);
            return;
        }

        if (beginInitialization)
            _ = WaitForInitializationAsync(session);
    }

    /// <summary>
    /// Completes initialization without waiting for CSTA. It moves a Prepared session straight to
    /// InitiationInvoking, or accepts one that is already invoking, and returns the session's ready
    /// flag. A Confirmed session returns false, because its wait owns that change through
    /// CompleteInitialization.
    /// </summary>
    public bool CompleteSessionWithoutMetadata(SipyCallSession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        lock (session.LifecycleLock)
        {
            lock (_initializationGate)
            {
                if (Volatile.Read(ref _disposed) != 0 ||
                    session.SessionEnded ||
                    _sessionBridge.GetSession(session.CaptureId) != session ||
                    !_sessions.TryGetValue(session.CaptureId, out var current) ||
                    !ReferenceEquals(current, session))
                {
                    return false;
                }

                if (!_initializationStates.TryUpdate(
                        session.CaptureId,
                        InitiationInvoking,
                        InitializationPrepared) &&
                    (!_initializationStates.TryGetValue(session.CaptureId, out var state) ||
                     state != InitiationInvoking))
                {
                    return false;
                }

                session.CompleteMetadataInitialization();
                return session.MetadataInitializationReady;
            }
        }
    }

    /// <summary>
    /// Sequences the correlator's output for a CSTA call, then records it and applies its updates
    /// outside the lock.
    /// </summary>
    public void ObserveCstaCall(OpenScapeRecordingCallData call)
    {
        if (Volatile.Read(ref _disposed) != 0)
            return;

        OpenScapeCstaCorrelationResult result;
        lock (_publicationGate)
            result = SequenceUpdates(_correlator.ObserveCsta(call));
        Record(result);
        ApplyUpdates(result.Updates);
    }

    /// <summary>
    /// Drops expired correlation candidates in the correlator. Metrics are recorded only when
    /// something was counted, but any updates produced are applied either way.
    /// </summary>
    public void SweepExpired()
    {
        if (Volatile.Read(ref _disposed) != 0)
            return;

        OpenScapeCstaCorrelationResult result;
        lock (_publicationGate)
            result = SequenceUpdates(_correlator.SweepExpired());
        if (result.Count > 0)
            Record(result);
        ApplyUpdates(result.Updates);
    }

    /// <summary>
    /// Builds a non-complete patch from a CSTA call. Business keys are written only for values that
    /// are not whitespace, except agent_identity_ambiguous, which is always "true" or "false".
    /// Timestamps use the round-trip "O" format. Participant entries are added only when
    /// includeParticipantIdentity is set, keyed by each participant's SourceParticipantId.
    /// </summary>
    internal static CallMetadataPatch BuildPatch(
        OpenScapeRecordingCallData call,
        SipyCallContext context,
        string participantDomain,
        bool includeParticipantIdentity,
        SipRecCallDirection direction = SipRecCallDirection.Unknown)
    {
        ArgumentNullException.ThrowIfNull(call);
        ArgumentNullException.ThrowIfNull(context);
        ArgumentException.ThrowIfNullOrWhiteSpace(participantDomain);

        var metadata = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        Add(metadata, "openscape.provider_call_id", call.ProviderCallId);
        Add(metadata, "openscape.provider_recording_call_id", call.ProviderRecordingCallId);
        Add(metadata, "openscape.recording_source_number", call.RecordingSourceNumber);
        Add(metadata, "openscape.recording_destination_number", call.RecordingDestinationNumber);
        Add(metadata, "openscape.caller_number", call.CallerNumber);
        Add(metadata, "openscape.caller_name", call.CallerName);
        Add(metadata, "openscape.called_number", call.CalledNumber);
        Add(metadata, "openscape.queue_or_skill", call.QueueOrSkillName);
        Add(metadata, "openscape.called_display_number", call.CalledDisplayNumber);
        Add(metadata, "openscape.last_redirection_number", call.LastRedirectionNumber);
        Add(metadata, "openscape.last_redirection_name", call.LastRedirectionName);
        Add(metadata, "openscape.last_redirection_display_number", call.LastRedirectionDisplayNumber);
        Add(metadata, "openscape.network_called_number", call.NetworkCalledNumber);
        Add(metadata, "openscape.agent_extension", call.AgentExtension);
        Add(metadata, "openscape.agent_id", call.AgentId);
        metadata["openscape.agent_identity_ambiguous"] = call.AgentIdentityAmbiguous ? "true" : "false";
        Add(metadata, "openscape.local_connection_info", call.LocalConnectionInfo);
        Add(metadata, "openscape.direction", call.Direction);
        Add(metadata, "openscape.cause", call.Cause);
        Add(metadata, "openscape.first_observed_at", Format(call.FirstObservedAt));
        Add(metadata, "openscape.last_observed_at", Format(call.LastObservedAt));
        Add(metadata, "openscape.established_at", Format(call.EstablishedAt));
        Add(metadata, "openscape.completed_at", Format(call.CompletedAt));

        var participants = new Dictionary<string, CallMetadataParticipantPatch>(StringComparer.Ordinal);
        // For Outbound calls the received side is the call taker and the network side is the
        // caller. For Inbound or Unknown calls it is the other way round. For example, an inbound
        // call puts the CSTA caller number on context.Caller and the agent extension on
        // context.CallTaker.
        var receivedSide = direction == SipRecCallDirection.Outbound;
        var receivedParticipant = receivedSide ? context.CallTaker : context.Caller;
        var networkParticipant = receivedSide ? context.Caller : context.CallTaker;
        var callerNumber = Normalize(call.CallerNumber);
        var callerName = Normalize(call.CallerName);
        var calledNumber = Normalize(call.CalledNumber);
        var calledDisplayNumber = Normalize(call.CalledDisplayNumber);
        var networkCalledNumber = Normalize(call.NetworkCalledNumber);
        var agentExtension = Normalize(call.AgentExtension);

        if (includeParticipantIdentity && receivedParticipant is not null)
        {
            // Outbound: the user is the network called number, else the called number, and the
            // display name prefers the called display number. Inbound: the user is the caller
            // number, and the display name prefers the caller name. Each falls back to the user.
            var user = receivedSide
                ? networkCalledNumber ?? calledNumber
                : callerNumber;
            var displayName = receivedSide
                ? calledDisplayNumber ?? user
                : callerName ?? user;
            var receivedMetadata = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            Add(receivedMetadata, "openscape.caller_number", callerNumber);
            Add(receivedMetadata, "openscape.caller_name", callerName);
            Add(receivedMetadata, "openscape.called_number", calledNumber);
            Add(receivedMetadata, "openscape.network_called_number", networkCalledNumber);
            participants[receivedParticipant.SourceParticipantId] = new CallMetadataParticipantPatch(
                receivedParticipant.SourceParticipantId,
                user,
                displayName,
                null,
                receivedMetadata,
                BuildSipAddress(user, participantDomain));
        }

        if (includeParticipantIdentity && networkParticipant is not null)
        {
            // The network side uses the trimmed agent extension as both user and display name.
            var networkMetadata = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            Add(networkMetadata, "openscape.agent_extension", agentExtension);
            Add(networkMetadata, "openscape.agent_id", call.AgentId);
            Add(networkMetadata, "openscape.called_number", calledNumber);
            Add(networkMetadata, "openscape.network_called_number", networkCalledNumber);
            Add(networkMetadata, "openscape.queue_or_skill", call.QueueOrSkillName);
            Add(networkMetadata, "openscape.last_redirection_number", call.LastRedirectionNumber);
            Add(networkMetadata, "openscape.last_redirection_name", call.LastRedirectionName);
        participants[networkParticipant.SourceParticipantId] = new CallMetadataParticipantPatch(
            networkParticipant.SourceParticipantId,
            agentExtension,
            agentExtension,
            null,
            networkMetadata,
            BuildSipAddress(agentExtension, participantDomain));
        }

        return new CallMetadataPatch(
            IsComplete: false,
            BusinessMetadata: metadata,
            Participants: participants);
    }

    /// <summary>
    /// Idempotent: the disposed flag is checked and set under _initializationGate, so a second call
    /// returns at once. Initialization is cancelled on both tracked sessions and the bridge's
    /// active sessions, and pending application waiters are completed with false before the maps
    /// are cleared. Event handlers are removed and the token is cancelled only after the lock is
    /// released.
    /// </summary>
    public void Dispose()
    {
        lock (_initializationGate)
        {
            if (Volatile.Read(ref _disposed) != 0)
                return;

            Volatile.Write(ref _disposed, 1);
            // ToArray takes the list before _sessions is cleared below.
            var activeSessions = _sessions.Values.Concat(_sessionBridge.GetActiveSessions()).ToArray();
            foreach (var activeSession in activeSessions)
                activeSession.CancelMetadataInitialization();
            _sessions.Clear();
            _sipIdentities.Clear();
            _resolutions.Clear();
            foreach (var application in _initialMetadataApplications.Values)
                application.TrySetResult(false);
            _initialMetadataApplications.Clear();
            _lastAppliedPublicationSequences.Clear();
            _deferredIdentityUpdates.Clear();
            _platformStartFailureCounts.Clear();
            _initializationStates.Clear();
        }
        _sessionBridge.BackendCallCreated -= HandleBackendCallCreated;
        if (_startFailureSource is not null)
            _startFailureSource.PlatformCallStartFailed -= HandlePlatformCallStartFailed;
        _sessionBridge.CallEnded -= HandleCallEnded;
        _cancellation.Cancel();
        _correlator.Dispose();
        _cancellation.Dispose();
    }

    /// <summary>
    /// Applies each update on its own, so an exception in one does not stop later ones. On failure,
    /// the capture's initial-application waiter is completed with false, but when an expected
    /// session is given, only if that session is still the tracked one. Every failure is counted in
    /// metrics, and only the first is logged.
    /// </summary>
    private void ApplyUpdates(
        IReadOnlyList<OpenScapeCstaCorrelationUpdate> updates,
        bool resumeDeferredIdentity = false,
        SipyCallSession? expectedSession = null)
    {
        foreach (var update in updates)
        {
            try
            {
                ApplyUpdateCore(update, resumeDeferredIdentity, expectedSession);
            }
            catch (Exception exception)
            {
                if (expectedSession == null ||
                    (_sessions.TryGetValue(update.CaptureId, out var session) &&
                     ReferenceEquals(session, expectedSession)))
                {
                    if (_initialMetadataApplications.TryGetValue(update.CaptureId, out var application))
                        application.TrySetResult(false);
                }
                OpenScapeCstaMetrics.Record(_metricsContext, "ignored", "metadata_application_failed", "correlation");
                if (Interlocked.Exchange(ref _applicationFailureLogged, 1) == 0)
                {
                    _logger.Warning(
                        "OpenScape CSTA metadata application failed; continuing with later updates (ExceptionType={ExceptionType})",
                        exception.GetType().Name);
                }
            }
        }
    }

    private void ApplyUpdate(OpenScapeCstaCorrelationUpdate update)
    {
        ApplyUpdateCore(update);
    }

    /// <summary>
    /// Applies one correlation update to its session. A cheap check without locks is repeated under
    /// LifecycleLock and _initializationGate, because the session can end, be replaced or change
    /// generation in between. Changes to the session are rolled back from a snapshot when the
    /// bridge rejects the metadata or an exception is thrown. Position publication and call
    /// initiation happen after the lifecycle lock is released.
    /// </summary>
    private void ApplyUpdateCore(
        OpenScapeCstaCorrelationUpdate update,
        bool resumeDeferredIdentity = false,
        SipyCallSession? expectedSession = null)
    {
        if (!_sessions.TryGetValue(update.CaptureId, out var session) ||
            !MatchesUpdateGeneration(session, update) ||
            expectedSession != null && !ReferenceEquals(session, expectedSession))
        {
            return;
        }

        bool applied = false;
        bool complete = false;
        bool publishPosition = false;
        long? nextPositionId = null;
        lock (session.LifecycleLock)
        {
            SipyCallContext current;
            TaskCompletionSource<bool>? initialApplication;
            lock (_initializationGate)
            {
                if (Volatile.Read(ref _disposed) != 0 ||
                    session.SessionEnded ||
                    (expectedSession != null && !ReferenceEquals(session, expectedSession)) ||
                    !MatchesUpdateGeneration(session, update) ||
                    !_sessions.TryGetValue(update.CaptureId, out var currentSession) ||
                    !ReferenceEquals(currentSession, session) ||
                    _sessionBridge.GetSession(update.CaptureId) != session ||
                    session.CallContext is not { } context)
                {
                    return;
                }

                current = context;
                _initialMetadataApplications.TryGetValue(update.CaptureId, out initialApplication);
                // Skips an update older than the last one applied, and one equal to it unless it
                // is being resumed as a deferred identity. For example, with latest 7, update 7 is
                // skipped normally but reapplied on the retry path, while update 6 is always
                // skipped. A skip still completes the waiter with true, since newer metadata is
                // already on the session.
                if (update.PublicationSequence > 0 &&
                    _lastAppliedPublicationSequences.TryGetValue(update.CaptureId, out var latest) &&
                    (latest > update.PublicationSequence || (!resumeDeferredIdentity && latest == update.PublicationSequence)))
                {
                    initialApplication?.TrySetResult(true);
                    return;
                }
            }

            // Captured before any change so the catch block and a rejected update can restore the
            // session exactly.
            var previousSnapshot = CaptureSessionMetadata(session);
            var hadDeferredIdentity = _deferredIdentityUpdates.TryGetValue(update.CaptureId, out var priorDeferredIdentity);
            var publishedInfo = false;
            string? positionSource = null;
            try
            {
            // Start requested but platform call not created yet: the update is kept as deferred
            // identity for a possible retry, and the one with the higher sequence wins.
            publishedInfo = !session.PlatformCallCreated && session.StartRequested;
            if (publishedInfo)
                _deferredIdentityUpdates.AddOrUpdate(
                    update.CaptureId,
                    update,
                    (_, existing) => existing.PublicationSequence >= update.PublicationSequence
                        ? existing
                        : update);

            // Before any start request or routing position, participant identity, direction and
            // position attribution may still be changed.
            var preCallStart = !session.PlatformCallCreated && !session.StartRequested && session.RoutingPosition == null;
            var participantIdentityChanged = false;
            if (preCallStart && !session.UseCallContextParticipantIdentity)
            {
                session.UseCallContextParticipantIdentity = true;
                participantIdentityChanged = true;
            }

            // SIP direction wins, and CSTA direction is written back only before the call starts,
            // when SIP gave none.
            var callDirection = ResolveDirection(session.SipRecDirection, update.Call.Direction);
            var directionRefreshed =
                preCallStart &&
                session.SipRecDirection == SipRecCallDirection.Unknown &&
                callDirection != SipRecCallDirection.Unknown;
            if (preCallStart &&
                session.SipRecDirection == SipRecCallDirection.Unknown &&
                callDirection != SipRecCallDirection.Unknown)
            {
                session.SipRecDirection = callDirection;
            }
            if (participantIdentityChanged || directionRefreshed)
            {
                // Pre-start identity or direction changes refresh the position
                // attribution even when the position id is unchanged.
                session.CallerPosition = null;
                session.CallTakerPosition = null;
            }
            // Participant identities are only included before the call starts; after that only
            // business metadata is patched.
            var patch = BuildPatch(
                update.Call,
                current,
                _participantDomain,
                preCallStart,
                callDirection);
            // Retained on the session, so a later partial update keeps keys from earlier ones.
            var mergedPatch = MergePatches(session.RetainedMetadataPatch, patch);
            session.RetainedMetadataPatch = mergedPatch;

            // Agent id is used only when PositionIdentifier is "agent_id" in any letter case;
            // otherwise only the extension is looked up.
            var useAgentId = string.Equals(_options.PositionIdentifier, "agent_id", StringComparison.OrdinalIgnoreCase);
            var agentIdentity = useAgentId ? Normalize(update.Call.AgentId) : null;
            var fallbackIdentity = Normalize(update.Call.AgentExtension);
            if (preCallStart && (agentIdentity != null || fallbackIdentity != null))
            {
                // Clear the attribution on the side CSTA is about to update so a
                // stale position is not kept when the lookup does not resolve.
                if (callDirection == SipRecCallDirection.Outbound)
                    session.CallerPosition = null;
                else
                    session.CallTakerPosition = null;
                // Looks up the agent id first, then the extension. For example, with agent_id
                // configured, an unmapped agent id A1 and a mapped extension 4711, the position
                // comes from 4711 and the source is subscriber_fallback. The attribution goes to
                // the caller side on Outbound calls and to the call-taker side otherwise.
                var lookupIdentity = agentIdentity ?? fallbackIdentity!;
                var position = agentIdentity == null ? null : _sessionBridge.ResolveExternalPosition(
                    agentIdentity,
                    SourceName,
                    session.CallId);
                var fromAgentId = position is not null;
                if (position is null && fallbackIdentity is not null)
                {
                    lookupIdentity = fallbackIdentity;
                    position = _sessionBridge.ResolveExternalPosition(fallbackIdentity, SourceName, session.CallId);
                }
                positionSource = position is null ? "unmapped" : fromAgentId ? "agent_id" : "subscriber_fallback";
                if (position is not null)
                {
                    if (callDirection == SipRecCallDirection.Outbound)
                        session.SetCallerPositionAttribution(position, lookupIdentity);
                    else
                        session.SetCallTakerPositionAttribution(position, lookupIdentity);
                }
                else
                {
                    OpenScapeCstaMetrics.Record(_metricsContext, "ignored", "agent_position_unmapped", "correlation");
                }
            }

            // The context copy carries the new direction only when it was just taken from CSTA.
            var updateContext = directionRefreshed
                ? current with { Direction = callDirection }
                : current;
            var refreshed = updateContext.ApplyMetadata(mergedPatch, updateContext);
            // A null result from the bridge means the update was not accepted. The session is
            // restored, and the deferred entry is reset only when this update did not store one
            // for the pending start.
            applied = _sessionBridge.UpdateSessionMetadata(refreshed) is not null;
            if (!applied)
            {
                RestoreSessionMetadata(session, previousSnapshot);
                if (!publishedInfo)
                    RestoreDeferredIdentity(update.CaptureId, hadDeferredIdentity, priorDeferredIdentity);
            }
            // The position is published only after a successful pre-start application;
            // nextPositionId may be null when no preferred position is set.
            if (applied && preCallStart)
            {
                publishPosition = true;
                nextPositionId = session.PreferredAgentPosition?.Id;
            }

            // The metric and debug log fire only when the source differs from the last one
            // recorded for this capture, or the capture now belongs to a different session.
            if (applied && positionSource != null &&
                (!_positionSources.TryGetValue(update.CaptureId, out var lastSource) ||
                 !ReferenceEquals(lastSource.Session, session) ||
                 lastSource.Source != positionSource))
            {
                _positionSources[update.CaptureId] = (session, positionSource);
                OpenScapeCstaMetrics.RecordPositionSource(_metricsContext, positionSource);
                LoggerExtensions.CallDebug(_logger, session.CallId, "OpenScape position attribution used {PositionSource}", positionSource);
            }
            }
            catch
            {
                // The rollback runs before rethrowing, so ApplyUpdates sees the session as it was
                // before the update.
                RestoreSessionMetadata(session, previousSnapshot);
                if (!publishedInfo)
                    RestoreDeferredIdentity(update.CaptureId, hadDeferredIdentity, priorDeferredIdentity);
                throw;
            }
            finally
            {
                // The sequence is raised only on success and never lowered. The waiter gets false
                // when an exception left applied unset.
                if (applied && update.PublicationSequence > 0)
                {
                    _lastAppliedPublicationSequences.AddOrUpdate(
                        update.CaptureId,
                        update.PublicationSequence,
                        (_, existing) => Math.Max(existing, update.PublicationSequence));
                }
                initialApplication?.TrySetResult(applied);
            }
        }

        // Publish the position before starting the platform call.
        complete = publishPosition &&
                   PublishPositionChanged(session, nextPositionId);
        if (applied && session.MetadataInitializationReady && !complete)
            _sessionBridge.TryInitiateCall(session);
    }

    /// <summary>
    /// Waits up to InitializationWaitMilliseconds for a correlation, then always completes
    /// initialization, so the call starts with CSTA metadata or with the SIP fallback. Without a
    /// result it keeps waiting for the rest of the correlation lifetime. For example, a 10 s
    /// window, 500 ms settlement delay and 2000 ms initial wait give an 11 s lifetime and 9 s of
    /// late wait. Cancellation comes only from Dispose.
    /// </summary>
    private async Task WaitForInitializationAsync(SipyCallSession session)
    {
        var initializationCompleted = false;
        try
        {
            Task<OpenScapeCstaCorrelationResolution>? resolutionTask;
            _resolutions.TryGetValue(session.CaptureId, out resolutionTask);

            var initialWait = TimeSpan.FromMilliseconds(_options.InitializationWaitMilliseconds);
            var correlationLifetime = TimeSpan.FromSeconds(_options.CorrelationWindowSeconds) +
                                      _correlator.SettlementDelay + _correlator.SettlementDelay;
            var resolution = await WaitForResolutionWithSettlementAsync(
                session,
                resolutionTask,
                initialWait,
                _cancellation.Token).ConfigureAwait(false);
            if (resolution is null)
            {
                OpenScapeCstaMetrics.Record(_metricsContext, "ignored", "initialization_fallback", "correlation");
                LoggerExtensions.CallDebug(_logger, session.CallId, "OpenScape metadata was not available within the initialization wait; using SIP fallback");
            }
            else if (!resolution.Matched)
            {
                LoggerExtensions.CallDebug(_logger, session.CallId, "OpenScape metadata correlation did not match ({Reason}); using SIP fallback", resolution.Reason);
            }
            else if (resolution.Call is not null)
            {
                // For a matched call, waits until its first update is applied, failed or removed,
                // so the call starts with the metadata on it.
                await WaitForInitialMetadataApplicationAsync(session.CaptureId, _cancellation.Token).ConfigureAwait(false);
            }

            CompleteInitialization(session, attemptInitiation: true);
            initializationCompleted = true;

            // A correlation that finishes just after the initialization wait is
            // still applied; the call has already started with the fallback.
            if (resolution is null && resolutionTask is not null)
            {
                var remainingCorrelationLifetime = correlationLifetime - initialWait;
                if (remainingCorrelationLifetime > TimeSpan.Zero &&
                    Volatile.Read(ref _disposed) == 0 &&
                    !session.SessionEnded)
                {
                    await WaitForResolutionWithSettlementAsync(
                        session,
                        resolutionTask,
                        remainingCorrelationLifetime,
                        _cancellation.Token).ConfigureAwait(false);
                }
            }
        }
        catch (OperationCanceledException) when (_cancellation.IsCancellationRequested)
        {
            session.CancelMetadataInitialization();
        }
        catch (Exception exception)
        {
            LoggerExtensions.CallWarning(_logger, session.CallId, exception,
                initializationCompleted
                    ? "OpenScape late metadata correlation failed"
                    : "OpenScape metadata initialization failed; using SIP fallback");
            if (!initializationCompleted)
                CompleteInitialization(session, attemptInitiation: true);
        }
    }

    /// <summary>
    /// Moves the state from Confirmed to InitiationInvoking only while the session is still
    /// current. Only the caller that wins marks the session ready and notes its preferred position
    /// id. Publishing or initiation runs after the locks are released. Any failed check or lost
    /// race cancels the session's initialization instead.
    /// </summary>
    private void CompleteInitialization(SipyCallSession session, bool attemptInitiation)
    {
        var ready = false;
        long? positionId = null;
        lock (session.LifecycleLock)
        {
            lock (_initializationGate)
            {
                if (attemptInitiation &&
                    Volatile.Read(ref _disposed) == 0 &&
                    !session.SessionEnded &&
                    _sessions.TryGetValue(session.CaptureId, out var current) &&
                    ReferenceEquals(current, session) &&
                    _sessionBridge.GetSession(session.CaptureId) == session)
                {
                    ready = _initializationStates.TryUpdate(
                        session.CaptureId,
                        InitiationInvoking,
                        InitializationConfirmed);
                    if (ready)
                    {
                        session.CompleteMetadataInitialization();
                        positionId = session.PreferredAgentPosition?.Id;
                    }
                }
            }
        }

        if (ready)
        {
            if (!PublishPositionChanged(session, positionId))
                _sessionBridge.TryInitiateCall(session);
        }
        else
        {
            session.CancelMetadataInitialization();
        }
    }

    /// <summary>
    /// Removes the capture's state only when this session still owns it, so a newer session's state
    /// is kept. The session is always cancelled.
    /// </summary>
    private void AbortInitialization(SipyCallSession session)
    {
        lock (_initializationGate)
        {
            if (_sessions.TryGetValue(session.CaptureId, out var current) && ReferenceEquals(current, session))
                RemoveSessionStateLocked(session.CaptureId);
        }
        session.CancelMetadataInitialization();
    }

    /// <summary>
    /// Returns the resolution if it completes within the delay, otherwise null after the delay.
    /// Without a task it only waits. A non-positive delay with a pending task returns null at once.
    /// Awaiting the finished delay task rethrows cancellation.
    /// </summary>
    private async Task<OpenScapeCstaCorrelationResolution?> WaitForResolutionAsync(
        Task<OpenScapeCstaCorrelationResolution>? resolutionTask,
        TimeSpan delay,
        CancellationToken cancellationToken)
    {
        if (resolutionTask is null)
        {
            if (delay > TimeSpan.Zero)
                await Task.Delay(delay, _timeProvider, cancellationToken).ConfigureAwait(false);
            return null;
        }

        if (resolutionTask.IsCompleted)
            return await resolutionTask.ConfigureAwait(false);

        if (delay <= TimeSpan.Zero)
            return null;

        var delayTask = Task.Delay(delay, _timeProvider, cancellationToken);
        var completed = await Task.WhenAny(resolutionTask, delayTask).ConfigureAwait(false);
        if (ReferenceEquals(completed, resolutionTask))
            return await resolutionTask.ConfigureAwait(false);

        await delayTask.ConfigureAwait(false);
        return null;
    }

    /// <summary>
    /// Returns false when no waiter is registered, for example after the capture's state was
    /// removed.
    /// </summary>
    private async Task<bool> WaitForInitialMetadataApplicationAsync(string captureId, CancellationToken cancellationToken)
    {
        Task<bool>? application;
        lock (_initializationGate)
            application = _initialMetadataApplications.TryGetValue(captureId, out var source) ? source.Task : null;
        return application is not null && await application.WaitAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Each round waits up to the correlator's next evaluation delay, then asks the correlator to
    /// finalize the settled candidates for this capture and applies the resulting updates. It stops
    /// when a resolution is available or the deadline passes. The do-while makes at least one
    /// finalize pass, even with a zero or negative wait.
    /// </summary>
    private async Task<OpenScapeCstaCorrelationResolution?> WaitForResolutionWithSettlementAsync(
        SipyCallSession session,
        Task<OpenScapeCstaCorrelationResolution>? resolutionTask,
        TimeSpan totalWait,
        CancellationToken cancellationToken)
    {
        var deadline = _timeProvider.GetUtcNow() + totalWait;
        do
        {
            var remaining = deadline - _timeProvider.GetUtcNow();
            var evaluationDelay = _correlator.GetNextEvaluationDelay(session.CaptureId, remaining);
            var resolution = await WaitForResolutionAsync(
                resolutionTask,
                evaluationDelay,
                cancellationToken).ConfigureAwait(false);
            if (resolution is not null)
                return resolution;
            OpenScapeCstaCorrelationResult result;
            lock (_publicationGate)
                result = SequenceUpdates(_correlator.FinalizeSettled(session.CaptureId));
            Record(result);
            ApplyUpdates(result.Updates);
            if (resolutionTask?.IsCompleted == true)
                return await resolutionTask.ConfigureAwait(false);
        }
        while (_timeProvider.GetUtcNow() < deadline);

        return null;
    }

    /// <summary>
    /// Ignores the event when the tracked session has a different SolleVia or reference call id,
    /// which marks an older generation. Otherwise the capture's state is removed, and the
    /// correlator is told the SIP leg ended, even when no session was tracked. Cancelling
    /// initialization and applying updates happen after the locks are released.
    /// </summary>
    private void HandleCallEnded(object? sender, SipyCallLifecycleEventArgs args)
    {
        SipyCallSession? session;
        OpenScapeCstaCorrelationResult result;
        lock (_publicationGate)
        {
            lock (_initializationGate)
            {
                _sessions.TryGetValue(args.CaptureId, out session);
                if (session is not null &&
                    (!string.Equals(session.SolleViaCallId, args.SolleViaCallId, StringComparison.Ordinal) ||
                     !string.Equals(session.CallId, args.ReferenceCallId, StringComparison.Ordinal)))
                {
                    return;
                }

                _sipIdentities.TryGetValue(args.CaptureId, out var identity);
                RemoveSessionStateLocked(args.CaptureId);
                result = SequenceUpdates(_correlator.CompleteSip(args.CaptureId, identity));
            }
        }
        session?.CancelMetadataInitialization();
        Record(result);
        ApplyUpdates(result.Updates);
    }

    /// <summary>
    /// Applies only to the tracked session of the same generation.
    /// </summary>
    private void HandleBackendCallCreated(object? sender, SipyCallLifecycleEventArgs args)
    {
        lock (_initializationGate)
        {
            if (!_sessions.TryGetValue(args.CaptureId, out var session) ||
                !string.Equals(session.SolleViaCallId, args.SolleViaCallId, StringComparison.Ordinal) ||
                !string.Equals(session.CallId, args.ReferenceCallId, StringComparison.Ordinal))
            {
                return;
            }

            // Once the backend call exists, queued identity updates are no
            // longer published on it; drop them along with the retry state.
            _deferredIdentityUpdates.TryRemove(args.CaptureId, out _);
            _platformStartFailureCounts.TryRemove(args.CaptureId, out _);
        }
    }

    /// <summary>
    /// Clears retry state when the session is no longer current, and ignores events from another
    /// generation. The first failure takes the deferred update and schedules one retry. A later
    /// failure force-ends the session.
    /// </summary>
    private void HandlePlatformCallStartFailed(object? sender, SipyCallLifecycleEventArgs args)
    {
        if (Volatile.Read(ref _disposed) != 0)
            return;

        OpenScapeCstaCorrelationUpdate? deferred;
        SipyCallSession session;
        byte failureCount;
        lock (_initializationGate)
        {
            if (!_sessions.TryGetValue(args.CaptureId, out var current) ||
                current.SessionEnded ||
                _sessionBridge.GetSession(args.CaptureId) != current)
            {
                _deferredIdentityUpdates.TryRemove(args.CaptureId, out _);
                _platformStartFailureCounts.TryRemove(args.CaptureId, out _);
                return;
            }

            if (!string.Equals(current.SolleViaCallId, args.SolleViaCallId, StringComparison.Ordinal) ||
                !string.Equals(current.CallId, args.ReferenceCallId, StringComparison.Ordinal))
            {
                return;
            }

            session = current;
            _deferredIdentityUpdates.TryRemove(args.CaptureId, out deferred);
            // The count stays at 255 instead of wrapping to zero.
            failureCount = _platformStartFailureCounts.AddOrUpdate(
                args.CaptureId,
                1,
                (_, count) => count == byte.MaxValue ? count : (byte)(count + 1));
        }

        if (failureCount > 1)
        {
            LoggerExtensions.CallWarning(_logger, args.ReferenceCallId, "OpenScape platform call start failed after its retry; ending the session");
            _sessionBridge.ForceEndSessionAsync(args.CaptureId, "platform_call_start_failed_after_retry");
            return;
        }

        _ = RetryPlatformCallStartAsync(session, deferred);
    }

    /// <summary>
    /// After PlatformStartRetryDelay, reapplies the deferred update to this exact session and then
    /// starts the call again. This only happens while the session is still current, and the check
    /// and TryInitiateCall are done under its lifecycle lock. A non-cancellation failure ends the
    /// session, but only if it is still the current one.
    /// </summary>
    private async Task RetryPlatformCallStartAsync(SipyCallSession failedSession, OpenScapeCstaCorrelationUpdate? deferred)
    {
        var captureId = failedSession.CaptureId;
        try
        {
            await Task.Delay(PlatformStartRetryDelay, _timeProvider, _cancellation.Token).ConfigureAwait(false);
            if (Volatile.Read(ref _disposed) != 0)
                return;

            // Reapply the deferred snapshot for this session only; this retry
            // path does not publish a position change.
            if (deferred is not null)
                ApplyUpdates(new[] { deferred }, resumeDeferredIdentity: true, expectedSession: failedSession);

            lock (failedSession.LifecycleLock)
            {
                lock (_initializationGate)
                {
                    if (Volatile.Read(ref _disposed) != 0 ||
                        failedSession.SessionEnded ||
                        !_sessions.TryGetValue(captureId, out var current) ||
                        !ReferenceEquals(current, failedSession) ||
                        _sessionBridge.GetSession(captureId) != failedSession)
                    {
                        return;
                    }
                }

                _sessionBridge.TryInitiateCall(failedSession);
                return;
            }
        }
        catch (OperationCanceledException) when (_cancellation.IsCancellationRequested)
        {
            return;
        }
        catch (Exception exception)
        {
            LoggerExtensions.CallError(_logger, captureId, exception, "OpenScape platform call retry failed before a new start attempt could complete");
            var active = false;
            lock (_initializationGate)
            {
                active = _sessions.TryGetValue(captureId, out var current) &&
                    ReferenceEquals(current, failedSession) &&
                    _sessionBridge.GetSession(captureId) == failedSession;
            }
            // End the session only while it is still the current one.
            if (active)
                _sessionBridge.ForceEndSessionAsync(captureId, "platform_call_retry_failed");
        }
    }

    /// <summary>
    /// Counts read under the gate, so the four values are consistent with each other.
    /// </summary>
    internal (int Sessions, int Identities, int Resolutions, int InitializationStates) GetTrackedStateCounts()
    {
        lock (_initializationGate)
        {
            return (_sessions.Count, _sipIdentities.Count, _resolutions.Count, _initializationStates.Count);
        }
    }

    /// <summary>
    /// Skips empty results, pending outcomes and sweeps that expired nothing.
    /// </summary>
    private void Record(OpenScapeCstaCorrelationResult result)
    {
        if (result.Count <= 0 ||
            string.Equals(result.Outcome, "pending", StringComparison.Ordinal) ||
            string.Equals(result.Reason, "nothing_expired", StringComparison.Ordinal))
            return;

        OpenScapeCstaMetrics.Record(_metricsContext, result.Outcome, result.Reason, "correlation", result.Count);
    }

    /// <summary>
    /// Writes the value as given, untrimmed. A whitespace value writes nothing and leaves any
    /// existing entry for the key.
    /// </summary>
    private static void Add(IDictionary<string, string> target, string key, string? value)
    {
        if (!string.IsNullOrWhiteSpace(value))
            target[key] = value;
    }

    /// <summary>
    /// Trims the value and returns null for null, empty or whitespace.
    /// </summary>
    private static string? Normalize(string? value)
    {
        var normalized = value?.Trim();
        return string.IsNullOrWhiteSpace(normalized) ? null : normalized;
    }

    /// <summary>
    /// Newer values win per business key, and keys only in the older patch are kept. Participants
    /// are replaced whole by id. For example, existing {a:1,b:2} merged with {b:3} gives {a:1,b:3}.
    /// The result is always marked not complete.
    /// </summary>
    private static CallMetadataPatch MergePatches(CallMetadataPatch? existing, CallMetadataPatch update)
    {
        if (existing is null)
            return update;

        var metadata = new Dictionary<string, string>(existing.BusinessMetadata, StringComparer.OrdinalIgnoreCase);
        foreach (var (key, value) in update.BusinessMetadata)
            metadata[key] = value;

        var participants = new Dictionary<string, CallMetadataParticipantPatch>(existing.Participants, StringComparer.Ordinal);
        foreach (var (sourceParticipantId, participant) in update.Participants)
            participants[sourceParticipantId] = participant;

        return new CallMetadataPatch(false, metadata, participants);
    }

    private static string? BuildSipAddress(string? user, string participantDomain)
    {
        var normalized = user?.Trim();
        return string.IsNullOrWhiteSpace(normalized) ? null : $"sip:{normalized}@{participantDomain}";
    }

    /// <summary>
    /// ISO 8601 round-trip format with invariant culture.
    /// </summary>
    private static string Format(DateTimeOffset value) =>
        value.ToString("O", System.Globalization.CultureInfo.InvariantCulture);

    private static string? Format(DateTimeOffset? value) =>
        value?.ToString("O", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// True only when both recording numbers contain non-whitespace text.
    /// </summary>
    private static bool HasCompleteDevicePair(OpenScapeSipCallObservation observation) =>
        !string.IsNullOrWhiteSpace(observation.RecordingSourceNumber) &&
        !string.IsNullOrWhiteSpace(observation.RecordingDestinationNumber);

    /// <summary>
    /// Built from the capture and call ids and the caller and call-taker users of the given
    /// context, which may be null.
    /// </summary>
    private static OpenScapeSipCallObservation CreateObservation(
        SipyCallSession session,
        SipyCallContext context) =>
        new(
            session.CaptureId,
            session.SolleViaCallId,
            session.CallId,
            context.Caller?.User,
            context.CallTaker?.User,
            context.StartedAt);

    /// <summary>
    /// An update belongs to the session only when both the SolleVia call id and the SIP call id
    /// match exactly.
    /// </summary>
    private static bool MatchesUpdateGeneration(SipyCallSession session, OpenScapeCstaCorrelationUpdate update) =>
        string.Equals(session.SolleViaCallId, update.SolleViaCallId, StringComparison.Ordinal) &&
        string.Equals(session.CallId, update.SipCallId, StringComparison.Ordinal);

    /// <summary>
    /// Returns false when there are no subscribers; otherwise returns whether a handler took over
    /// initiation.
    /// </summary>
    private bool PublishPositionChanged(SipyCallSession session, long? positionId)
    {
        var handler = PositionChanged;
        if (handler is null)
            return false;

        var args = new WireCallPositionChangedEventArgs(session, positionId);
        handler(this, args);
        return args.InitiationHandled;
    }

    /// <summary>
    /// Also registers the session as current. An observation that already holds both device numbers
    /// is kept; one without them is rebuilt from the latest context.
    /// </summary>
    private void RefreshSessionObservation(SipyCallSession session, SipyCallContext context)
    {
        _sessions[session.CaptureId] = session;
        _sipIdentities.AddOrUpdate(
            session.CaptureId,
            _ => CreateObservation(session, context),
            (_, existing) => HasCompleteDevicePair(existing)
                ? existing
                : CreateObservation(session, context));
    }

    /// <summary>
    /// The caller must hold _initializationGate. Any pending application waiter is completed with
    /// false, so nothing waits on removed state.
    /// </summary>
    private void RemoveSessionStateLocked(string captureId)
    {
        _sessions.TryRemove(captureId, out _);
        _sipIdentities.TryRemove(captureId, out _);
        _resolutions.TryRemove(captureId, out _);
        if (_initialMetadataApplications.TryRemove(captureId, out var application))
            application.TrySetResult(false);
        _lastAppliedPublicationSequences.TryRemove(captureId, out _);
        _deferredIdentityUpdates.TryRemove(captureId, out _);
        _platformStartFailureCounts.TryRemove(captureId, out _);
        _positionSources.TryRemove(captureId, out _);
        _initializationStates.TryRemove(captureId, out _);
    }

    /// <summary>
    /// The caller must hold _publicationGate. It returns a copy with each update stamped from the
    /// shared counter. For example, with the counter at 4 and three updates, they get 5, 6 and 7.
    /// </summary>
    private OpenScapeCstaCorrelationResult SequenceUpdates(OpenScapeCstaCorrelationResult result)
    {
        if (result.Updates.Count == 0)
            return result;

        var updates = new OpenScapeCstaCorrelationUpdate[result.Updates.Count];
        for (var index = 0; index < result.Updates.Count; index++)
            updates[index] = result.Updates[index] with { PublicationSequence = ++_publicationSequence };
        return result with { Updates = updates };
    }

    /// <summary>
    /// CSTA text is trimmed and lower-cased, so " Incoming " gives Inbound; any other text gives
    /// Unknown.
    /// </summary>
    private static SipRecCallDirection ResolveDirection(SipRecCallDirection sipDirection, string? cstaDirection)
    {
        // A direction from SIP metadata takes precedence.
        if (sipDirection != SipRecCallDirection.Unknown)
            return sipDirection;

        // Otherwise fall back to the direction reported by CSTA.
        return cstaDirection?.Trim().ToLowerInvariant() switch
        {
            "inbound" or "incoming" => SipRecCallDirection.Inbound,
            "outbound" or "outgoing" => SipRecCallDirection.Outbound,
            _ => SipRecCallDirection.Unknown
        };
    }

    /// <summary>
    /// Every session value that ApplyUpdateCore may change, kept for rollback.
    /// </summary>
    private sealed record SessionMetadataSnapshot(
        SipyCallContext CallContext,
        bool UseCallContextParticipantIdentity,
        CallMetadataPatch? RetainedMetadataPatch,
        SipRecCallDirection SipRecDirection,
        (Position Position, string Source)? CallerAttribution,
        (Position Position, string Source)? CallTakerAttribution,
        string? CallerIdentifier,
        string? CallTakerIdentifier,
        IReadOnlyList<string> SupplementaryPaiIdentifiers,
        string? RecordedMediaId,
        string? NenaCallId,
        string? NenaIncidentId,
        string? XCallId);

    /// <summary>
    /// CallContext is taken as non-null because ApplyUpdateCore has just checked it under the gate.
    /// The keys of SupplementaryPaiIdentifiers are copied into an array, so later changes to the
    /// session do not alter the snapshot.
    /// </summary>
    private static SessionMetadataSnapshot CaptureSessionMetadata(SipyCallSession session) => new(
        session.CallContext!,
        session.UseCallContextParticipantIdentity,
        session.RetainedMetadataPatch,
        session.SipRecDirection,
        session.GetCallerAttributionSnapshot(),
        session.GetCallTakerAttributionSnapshot(),
        session.CallerIdentifier,
        session.CallTakerIdentifier,
        session.SupplementaryPaiIdentifiers.Keys.ToArray(),
        session.RecordedMediaId,
        session.NenaCallId,
        session.NenaIncidentId,
        session.XCallId);

    /// <summary>
    /// Positions are cleared before the attribution is set again. The supplementary identifier set
    /// is rebuilt from the snapshot, so identifiers added during the failed update are dropped.
    /// </summary>
    private static void RestoreSessionMetadata(SipyCallSession session, SessionMetadataSnapshot snapshot)
    {
        session.CallContext = snapshot.CallContext;
        session.UseCallContextParticipantIdentity = snapshot.UseCallContextParticipantIdentity;
        session.RetainedMetadataPatch = snapshot.RetainedMetadataPatch;
        session.SipRecDirection = snapshot.SipRecDirection;
        session.CallerIdentifier = snapshot.CallerIdentifier;
        session.CallTakerIdentifier = snapshot.CallTakerIdentifier;
        session.RecordedMediaId = snapshot.RecordedMediaId;
        session.NenaCallId = snapshot.NenaCallId;
        session.NenaIncidentId = snapshot.NenaIncidentId;
        session.XCallId = snapshot.XCallId;

        if (snapshot.CallerAttribution is { } caller)
        {
            session.CallerPosition = null;
            session.SetCallerPositionAttribution(caller.Position, caller.Source);
        }
        else
        {
            session.CallerPosition = null;
        }

        if (snapshot.CallTakerAttribution is { } callTaker)
        {
            session.CallTakerPosition = null;
            session.SetCallTakerPositionAttribution(callTaker.Position, callTaker.Source);
        }
        else
        {
            session.CallTakerPosition = null;
        }

        session.SupplementaryPaiIdentifiers.Clear();
        foreach (var identifier in snapshot.SupplementaryPaiIdentifiers)
            session.SupplementaryPaiIdentifiers.TryAdd(identifier, 0);
    }

    /// <summary>
    /// Puts back the deferred update that existed before, or removes the entry when there was none.
    /// </summary>
    private void RestoreDeferredIdentity(
        string captureId,
        bool hadDeferredIdentity,
        OpenScapeCstaCorrelationUpdate? priorDeferredIdentity)
    {
        if (hadDeferredIdentity && priorDeferredIdentity is not null)
            _deferredIdentityUpdates[captureId] = priorDeferredIdentity;
        else
            _deferredIdentityUpdates.TryRemove(captureId, out _);
    }
}
