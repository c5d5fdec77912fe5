/*
 * Keeps one call session per capture identifier, builds its SIP call context from a dialog and
 * refreshes that context on later packets, then starts the platform call and CDR once the dialog
 * is established and no park continuation is pending. A call's terminal completion needs two
 * pieces of evidence: the source capture reporting completion for a matching source lifetime, and
 * a successful teardown. Each side is recorded in _terminalCompletions under
 * _terminalCompletionGate, and whichever arrives second raises TerminalCallCompleted after the
 * lock is released. Initialize must run before GetOrCreateSession will create sessions. When a
 * context is rebuilt, a retained metadata patch is rebased by participant role onto the new
 * context's participant IDs.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using SolleVia.DataAgent.ConnectorContracts;
using SolleVia.DataAgent.SipyLineTypes;
using SolleVia.Sipy.Core.SIP;
using SolleVia.Sipy.Runtime;
using ObmeNo.Connectors.SIPY.ViperFeed;
using ObmeNo.Core;
using ObmeNo.Core.Monitoring;
using ObmeNo.Core.Utils;
using ObmeNo.Models.AppConnect;
using ObmeNo.Models.Realtime;
using DialogState = SolleVia.Sipy.Core.SIP.DialogState;

namespace ObmeNo.Connectors.SIPY.Services;

public partial class AssistSessionBridge : IAssistSessionBridge, IDisposable, IAssistTerminalCallLifecycle, IAssistExternalPositionSource, IPlatformCallStartFailureSource, IAssistLineTypeRefinementSource
{
    private PositionMapper _positionMapper;
    private SipyWebSocketManager _webSocketManager;
    private readonly string _siprecParticipantDomain;
    private readonly Regex? _aniRegex;
    private readonly string _aniSource;
    private readonly string _directSipRecAniSource;
    private readonly string? _directSipRecAniPath;
    private LocalAudioRecorder? _localAudioRecorder;
    private readonly bool _directXmlMetadata;
    private readonly string _captureOrigin;
    private readonly bool _logI3EventData;
    private readonly Serilog.ILogger _logger;
    private readonly AppConnectService _appConnectService;
    private readonly CancellationTokenSource _platformOperations = new();
    private readonly IConnectorCallCdrPolicy _cdrPolicy;
    private readonly TelemetryHelper _telemetryHelper;
    private readonly ConnectorMetricsContext _metricsContext;
    // Optional CDR persistence service (null when feature disabled via configuration)
    private readonly ICdrCollectionService? _cdrCollectionService;

    private I3CorrelationService? _i3CorrelationService;
    private IViperParkLookup? _parkLookup;

    internal const string UnknownParkedCaller = "unknown";

    private XCallIdCorrelationService? _xCallIdCorrelationService;

    /// <summary>
    /// Keyed by capture ID, ignoring case, so packets for one capture resolve to a single session.
    /// </summary>
    private readonly ConcurrentDictionary<string, SipyCallSession> _sessions;
    private int _liveSessions;
    /// <summary>
    /// Guards _terminalCompletions and the SourceObserved and Teardown fields of its entries;
    /// neither dictionary is thread-safe.
    /// </summary>
    private readonly object _terminalCompletionGate = new();
    /// <summary>
    /// Capture ID (case-insensitive), then SolleVia call ID (ordinal), then the pending completion
    /// state; an entry is removed once it is published or abandoned.
    /// </summary>
    private readonly Dictionary<string, Dictionary<string, TerminalCompletion>> _terminalCompletions =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Gives each SIPCall one token object that lives as long as the SIPCall, so a source lifetime
    /// compares equal by that token rather than by the SIPCall itself.
    /// </summary>
    private readonly ConditionalWeakTable<SIPCall, object> _wireSourceLifetimes = new();

    private readonly ConcurrentDictionary<string, Lazy<Task>> _wsStartByCaptureId = new(StringComparer.OrdinalIgnoreCase);
    private readonly SipyLineTypePolicy _lineTypePolicy;
    private ConnectorDto? _connector;

    // Captured during Initialize(); immutable for the ConnectorDto's lifetime. Reading Metadata
    // on a callsite would deserialize JSON per packet.
    private bool _b2BuaCorrelationEnabled;
    private bool _disposed;

    private readonly object _parkCdrGate;
    private readonly Dictionary<string, ParkedLegCdrState> _parkCdrLegs;
    private readonly Dictionary<string, PendingParkSnapshot> _parkSnapshots;
    private ViperParkCdrSettings? _parkCdrSettings;
    private IViperParkedLegLookup? _parkedLegLookup;

    public AssistSessionBridge(
        Serilog.ILogger logger,
        AppConnectService appConnectService,
        PositionMapper positionMapper,
        SipyWebSocketManager webSocketManager,
        TelemetryHelper telemetryHelper,
        ConnectorMetricsContext metricsContext,
        ICdrCollectionService cdrCollectionService,
        LocalAudioRecorder? localAudioRecorder = null,
        string siprecParticipantDomain = "siprec.local",
        string? aniPattern = null,
        string aniSource = "FromTo",
        string captureOrigin = "wire",
        bool logI3EventData = false,
        string directSipRecAniSource = "auto",
        string? directSipRecAniPath = null,
        string? directSipRecMetadataProvider = null,
        IConnectorCallCdrPolicy? cdrPolicy = null,
        ICallLineTypeDiscovery? lineTypeDiscovery = null)
    {
        _positionMapper = positionMapper;
        _webSocketManager = webSocketManager;
        _localAudioRecorder = localAudioRecorder;
        _siprecParticipantDomain = siprecParticipantDomain;
        // No pattern gives a null regex; with directSipRecAniSource "siprec_custom" matching times
        // out after 250 ms, and with any other source it has no timeout.
        _aniRegex = !string.IsNullOrWhiteSpace(aniPattern)
            ? new Regex(
                aniPattern,
                RegexOptions.Compiled,
                directSipRecAniSource.Trim().Equals("siprec_custom", StringComparison.OrdinalIgnoreCase)
                    ? TimeSpan.FromMilliseconds(250)
                    : Regex.InfiniteMatchTimeout
            )
            : null;
        // Stored trimmed and upper-cased, so " fromto " becomes "FROMTO"; the SIPREC source below
        // is lower-cased the same way.
        _aniSource = aniSource.Trim().ToUpperInvariant();
        _directSipRecAniSource = directSipRecAniSource.Trim().ToLowerInvariant();
        _directSipRecAniPath = PositionMapper.NormalizeMetadataPath(directSipRecAniPath);
        // True only when the trimmed provider equals "siprec_xml" ignoring case; a null provider
        // gives false.
        _directXmlMetadata = string.Equals(directSipRecMetadataProvider?.Trim(), "siprec_xml", StringComparison.OrdinalIgnoreCase);
        _captureOrigin = captureOrigin;
        _logI3EventData = logI3EventData;
        _logger = logger.ForContext<AssistSessionBridge>();
        _appConnectService = appConnectService;
        // Without a supplied policy, the generated CDR policy is used.
        _cdrPolicy = cdrPolicy ?? ConnectorCallCdrPolicies.Generated;
        _telemetryHelper = telemetryHelper;
        _metricsContext = metricsContext;
        _cdrCollectionService = cdrCollectionService;
        // Both clocks default to system time; their internal setters allow another TimeProvider to
        // be substituted.
        ParkContinuationClock = TimeProvider.System;
        _sessions = new ConcurrentDictionary<string, SipyCallSession>(StringComparer.OrdinalIgnoreCase);
        _lineTypePolicy = new SipyLineTypePolicy(lineTypeDiscovery, null);
        _parkCdrGate = new object();
        _parkCdrLegs = new(StringComparer.Ordinal);
        _parkSnapshots = new(StringComparer.Ordinal);
        ParkCdrClock = TimeProvider.System;
    }

    internal TimeProvider ParkContinuationClock { get; set; }

    private event EventHandler<AssistExternalPositionResolvedEventArgs>? ExternalPositionResolved;

    /// <summary>
    /// Explicit interface event that forwards subscriptions to the private ExternalPositionResolved
    /// event.
    /// </summary>
    event EventHandler<AssistExternalPositionResolvedEventArgs>? IAssistExternalPositionSource.ExternalPositionResolved
    {
        add => ExternalPositionResolved += value;
        remove => ExternalPositionResolved -= value;
    }

    public event EventHandler<SipyCallLifecycleEventArgs>? BackendCallCreated;

    public event EventHandler<SipyCallLifecycleEventArgs>? PlatformCallStartFailed;

    public event EventHandler<SipyCallLifecycleEventArgs>? CallEnded;

    /// <summary>Fired when both the source capture and WebSocket teardown evidence are durable.</summary>
    public event EventHandler<SipyCallLifecycleEventArgs>? TerminalCallCompleted;

    /// <summary>
    /// Records source-side completion for every pending call of the capture with the same lifetime,
    /// and publishes those whose teardown has already succeeded.
    /// </summary>
    void IAssistTerminalCallLifecycle.MarkSourceTerminalCompletion(string captureId, object sourceLifetime)
    {
        // Events are gathered here and raised after the lock is released, so handlers never run
        // while holding _terminalCompletionGate.
        var publish = new List<SipyCallLifecycleEventArgs>();
        lock (_terminalCompletionGate)
        {
            // After disposal, source completion is ignored.
            if (_disposed)
            {
                return;
            }
            // A SIPCall is swapped for its weak-table token so it can equal the value
            // SourceLifetime returns for the session.
            var normalizedLifetime = sourceLifetime is SIPCall call
                ? _wireSourceLifetimes.GetValue(call, _ => new object())
                : sourceLifetime;
            if (_sessions.TryGetValue(captureId, out var currentSession))
            {
                var currentLifetime = SourceLifetime(currentSession);
                // A null lifetime falls back to the current session's own lifetime.
                normalizedLifetime ??= currentLifetime;
                // Creates the record now so that source evidence arriving before teardown is kept,
                // unless the source was already declared unable to complete.
                if (Equals(normalizedLifetime, currentLifetime) && !currentSession.SourceCompletionUnavailable)
                {
                    GetTerminalCompletion(currentSession);
                }
            }
            // Without a lifetime or any records for the capture there is nothing to mark.
            if (normalizedLifetime is null || !_terminalCompletions.TryGetValue(captureId, out var records))
            {
                return;
            }

            // Iterates a copy because entries are removed from records inside the loop.
            foreach (var (callId, state) in records.ToArray())
            {
                if (!Equals(normalizedLifetime, state.SourceLifetime))
                {
                    continue;
                }
                state.SourceObserved = true;
                if (state.Teardown is { } args)
                {
                    records.Remove(callId);
                    // The stored teardown args are published with the time of this source
                    // completion.
                    publish.Add(args with { OccurredAtUtc = DateTime.UtcNow });
                }
            }
            // An empty inner dictionary is dropped, so PendingTerminalCompletionCount counts only
            // live records.
            if (records.Count == 0)
            {
                _terminalCompletions.Remove(captureId);
            }
        }
        foreach (var args in publish)
        {
            RaiseLifecycleEvent(TerminalCallCompleted, nameof(TerminalCallCompleted), args);
        }
    }

    /// <summary>
    /// Called when the source will not complete: flags the current session so no new record is
    /// created for it, and drops unobserved records with this lifetime.
    /// </summary>
    void IAssistTerminalCallLifecycle.ForgetSourceCompletion(string captureId, object sourceLifetime)
    {
        lock (_terminalCompletionGate)
        {
            var normalizedLifetime = sourceLifetime is SIPCall call
                ? _wireSourceLifetimes.GetValue(call, _ => new object())
                : sourceLifetime;
            _terminalCompletions.TryGetValue(captureId, out var records);
            // The session is flagged only if its lifetime matches and its record has not already
            // seen source completion.
            if (_sessions.TryGetValue(captureId, out var currentSession)
                && Equals(normalizedLifetime, SourceLifetime(currentSession))
                && records?.GetValueOrDefault(currentSession.SolleViaCallId)?.SourceObserved != true)
            {
                currentSession.SourceCompletionUnavailable = true;
            }
            if (records is null)
            {
                return;
            }
            foreach (var (callId, state) in records.ToArray())
            {
                // Records already marked SourceObserved stay, still waiting for their teardown.
                if (Equals(normalizedLifetime, state.SourceLifetime) && !state.SourceObserved)
                {
                    records.Remove(callId);
                }
            }
            if (records.Count == 0)
            {
                _terminalCompletions.Remove(captureId);
            }
        }
    }

    /// <summary>
    /// Total of pending records across all captures, read under the gate.
    /// </summary>
    internal int PendingTerminalCompletionCount
    {
        get
        {
            lock (_terminalCompletionGate)
            {
                return _terminalCompletions.Values.Sum(records => records.Count);
            }
        }
    }

    /// <summary>
    /// A SIPCall yields its weak-table token; without one, the context's StartedAt or else
    /// CreatedAt is used, and those DateTimeOffset values compare by time.
    /// </summary>
    private object SourceLifetime(SipyCallSession session) =>
        session.SipCall is { } sipCall
            ? _wireSourceLifetimes.GetValue(sipCall, _ => new object())
            : session.CallContext?.StartedAt ?? new DateTimeOffset(session.CreatedAt);

    /// <summary>
    /// Returns the record for the session, creating the capture map and the call entry on first
    /// use; callers hold _terminalCompletionGate.
    /// </summary>
    private TerminalCompletion GetTerminalCompletion(SipyCallSession session)
    {
        if (!_terminalCompletions.TryGetValue(session.CaptureId, out var records))
        {
            _terminalCompletions.Add(session.CaptureId, records = new(StringComparer.Ordinal));
        }
        if (!records.TryGetValue(session.SolleViaCallId, out var state))
        {
            records.Add(session.SolleViaCallId, state = new(SourceLifetime(session)));
        }
        return state;
    }

    /// <summary>
    /// Applies the teardown result to a record obtained earlier; a null state means no record was
    /// being tracked for this session.
    /// </summary>
    private void CompleteTerminalTeardown(SipyCallSession session, TerminalCompletion? state, bool successful)
    {
        if (state is null)
        {
            return;
        }
        // Event args are built before taking the lock to keep the locked section short.
        var args = successful ? CreateLifecycleEventArgs(session) : null;
        SipyCallLifecycleEventArgs? publish = null;
        lock (_terminalCompletionGate)
        {
            // If the record was removed or replaced since state was obtained, this teardown no
            // longer applies and is ignored.
            if (!_terminalCompletions.TryGetValue(session.CaptureId, out var records)
                || !records.TryGetValue(session.SolleViaCallId, out var current)
                || !ReferenceEquals(state, current))
            {
                return;
            }
            if (successful)
            {
                state.Teardown = args;
                // Publish now only if the source side already completed; otherwise the teardown
                // args wait for MarkSourceTerminalCompletion.
                if (state.SourceObserved)
                {
                    publish = state.Teardown;
                }
            }
            // A failed teardown discards the record, so that call never raises
            // TerminalCallCompleted; a published one is removed because it is finished.
            if (!successful || publish is not null)
            {
                records.Remove(session.SolleViaCallId);
            }
            if (records.Count == 0)
            {
                _terminalCompletions.Remove(session.CaptureId);
            }
        }
        if (publish is not null)
        {
            RaiseLifecycleEvent(TerminalCallCompleted, nameof(TerminalCallCompleted), publish);
        }
    }

    /// <summary>
    /// Stores the connector; GetOrCreateSession returns null until this has run.
    /// </summary>
    public void Initialize(ConnectorDto connector)
    {
        _connector = connector;

        // Parse B2BUA opt-in once at Initialize — Metadata is an immutable per-deployment JSON blob.
        // Parsing per packet would be a JSON deserialize on a hot path.
        _b2BuaCorrelationEnabled = IsB2BuaCorrelationEnabled(connector);

        _logger.Information(
            "AssistSessionBridge initialized for connector {Name} (B2BUA correlation {B2BuaState}, CDR service {CdrState})",
            connector.Name,
            _b2BuaCorrelationEnabled ? "enabled" : "disabled",
            _cdrCollectionService != null ? "enabled" : "disabled"
        );
    }

    /// <summary>
    /// Returns null when disposed, uninitialized, given a blank capture ID, or when a new session
    /// would have no dialog; otherwise returns the session admitted for the capture.
    /// </summary>
    public SipyCallSession? GetOrCreateSession(
        string captureId, SIPCall sipCall, string callId, SIPDialog? dialogHint = null, DateTime? packetTimestamp = null)
    {
        if (_disposed || _connector == null)
        {
            _logger.CallWarning(callId, "Cannot create session - manager disposed or not initialized");
            return null;
        }
        if (string.IsNullOrWhiteSpace(captureId))
        {
            _logger.CallWarning(callId, "Cannot create session without capture identifier");
            return null;
        }

        // Fast path: a session already exists, so its context is refreshed from the latest dialog.
        if (_sessions.TryGetValue(captureId, out var existing))
        {
            var shouldInitiate = false;
            // The dialog hint wins over the call's first dialog; with no dialog the existing
            // session is returned unchanged.
            var dialog = dialogHint ?? sipCall.Dialogs.Values.FirstOrDefault();
            if (dialog is not null)
            {
                lock (existing.LifecycleLock)
                {
                    // An ended session, or one no longer registered for this capture, is returned
                    // without updating it.
                    if (existing.SessionEnded || !ReferenceEquals(GetSession(captureId), existing))
                    {
                        return existing;
                    }
                    var existingContext = existing.CallContext;
                    // Context timestamp preference: packet time, then the dialog's early
                    // timestamp, then the session's creation time; RetainInviteHeaders carries
                    // headers over from the previous context.
                    existing.CallContext = SipyCallContext.FromSip(
                        captureId,
                        sipCall,
                        callId,
                        dialog,
                        ToDateTimeOffset(packetTimestamp ?? dialog.EarlyTimestamp ?? existing.CreatedAt))
                        .RetainInviteHeaders(existingContext);
                    _logger.CallVerbose(existing.CallId, "Session fast-path update: CaptureId={CaptureId}, PlatformCreated={PlatformCreated}, DialogCallId={DialogCallId}", captureId, existing.PlatformCallCreated, dialog.CallId);

                    UpdateSessionFromDialog(existing, sipCall, dialog);
                    // Rebuilding the context drops previously applied metadata, so the retained
                    // patch is replayed onto it.
                    ReplayRetainedMetadata(existing, existingContext);
                    if (dialog.CurrentState == DialogState.Established)
                    {
                        SourceCdrAuthority.ObserveVestaDialog(
                            _cdrPolicy,
                            new ConnectorCdrCall(existing.SolleViaCallId, existing.CallId, Recording: false),
                            dialog.CallId);
                    }
                    // Decided under the lock, but TryInitiateCall runs after it is released;
                    // transfer candidates and sessions with a platform call already created are
                    // skipped.
                    shouldInitiate = existing is not null
                                     && existing.CurrentDialogState == DialogState.Established
                                     && !existing.PlatformCallCreated
                                     && !sipCall.IsTransferCandidate;
                }
            }

            if (shouldInitiate)
            {
                TryInitiateCall(existing);
            }

            return existing;
        }

        var seedDialog = dialogHint ?? sipCall.Dialogs.Values.FirstOrDefault();
        if (seedDialog is null)
        {
            _logger.CallWarning(callId, "Cannot create session - SIP call contains no dialogs");
            return null;
        }

        // A new session gets a freshly generated SolleVia call ID alongside the SIP call ID.
        var session = new SipyCallSession
        {
            CallId = callId,
            SolleViaCallId = AssistIds.NewCallId(),
            CaptureId = captureId,
            SipCall = sipCall,
            CallContext = SipyCallContext.FromSip(
                captureId,
                sipCall,
                callId,
                seedDialog,
                ToDateTimeOffset(packetTimestamp ?? seedDialog.EarlyTimestamp ?? DateTime.UtcNow))
        };

        session.CreatedAt = DateTime.UtcNow;
        session.EarlyStateTime = packetTimestamp ?? DateTime.UtcNow;
        session.PlatformCallCreated = false;

        var newSession = session;

        UpdateSessionFromDialog(newSession, sipCall, seedDialog);

        // On successful admission, the session is correlated by NENA call identifier and by
        // recorded media ID when either is present.
        if (TryAdmitSession(captureId, newSession))
        {
            if (newSession.NenaCallId is { } nenaCallId)
                _i3CorrelationService?.TryCorrelate(nenaCallId, newSession, keyIsCallIdentifier: true);
            if (newSession.RecordedMediaId is { } recordedMediaId)
                _i3CorrelationService?.TryCorrelate(recordedMediaId, newSession, keyIsCallIdentifier: false);
            if (newSession.PendingParkContinuation is not null)
            {
                // A park continuation still pending after admission is checked again, without a final decision.
                ResolvePendingParkContinuation(newSession, final: false);
            }
            _logger.CallInformation(callId, "Created session - CallerPos: {CallerPos}, CallTakerPos: {CallTakerPos}",
                newSession.CallerPosition?.Id.ToString() ?? "none",
                newSession.CallTakerPosition?.Id.ToString() ?? "none");

            // The CDR start is deferred while a park continuation is pending; the flag is set
            // under the lifecycle lock so it agrees with that check.
            bool startsCdrImmediately;
            lock (newSession.LifecycleLock)
            {
                startsCdrImmediately = newSession.PendingParkContinuation is null;
                newSession.StartCdrAwaitingPark = !startsCdrImmediately;
            }
            if (startsCdrImmediately)
            {
                RecordCallStart(newSession);
            }
            return newSession;
        }

        // Admission failed, so the registered session is returned after taking over this
        // candidate's headers.
        if (_sessions.TryGetValue(captureId, out var raceWin))
        {
            // Another caller admitted a session for this capture first; carry over the
            // candidate's INVITE headers into the winning session.
            AdoptRaceLoserHeaders(raceWin, newSession.CallContext);
            return raceWin;
        }

        _logger.CallWarning(callId, "Failed to create capture-scoped session; no cached entry found after add failure");
        return null;
    }

    /// <summary>
    /// Adopts the candidate's INVITE headers and rechecks park continuation with the candidate only
    /// when a new Viper leg was adopted; line type is read from any non-null candidate.
    /// </summary>
    internal void AdoptRaceLoserHeaders(SipyCallSession session, SipyCallContext? candidate)
    {
        var adoptedHeaders = AdoptInviteHeaders(session, candidate);
        DetectParkContinuation(session, adoptedHeaders ? candidate : null);
        if (candidate is not null)
        {
            ReadLineType(session, candidate);
        }
    }

    /// <summary>
    /// Returns true only when the merged headers parse as a Viper leg with a trunk channel and
    /// differ from the session's previous headers; a candidate without headers, or an ended session
    /// or one without a context, returns false.
    /// </summary>
    internal static bool AdoptInviteHeaders(SipyCallSession session, SipyCallContext? candidate)
    {
        if (candidate?.InviteHeaders is not { Count: > 0 })
        {
            return false;
        }
        lock (session.LifecycleLock)
        {
            if (session.SessionEnded || session.CallContext is not { } current)
            {
                return false;
            }
            var adopted = candidate.RetainInviteHeaders(current).InviteHeaders;
            // The context is replaced only when merging produced a different header collection.
            if (!ReferenceEquals(adopted, current.InviteHeaders))
            {
                session.CallContext = current with { InviteHeaders = adopted };
            }
            var candidateHeaders = ObmeNo.Connectors.SIPY.ViperFeed.ViperSipHeaders.Parse(adopted);
            var previousHeaders = ObmeNo.Connectors.SIPY.ViperFeed.ViperSipHeaders.Parse(current.InviteHeaders);
            var adoptedViperLeg = candidateHeaders.Kind != ViperLegKind.NotViper &&
                                  candidateHeaders.TrunkChannel is not null &&
                                  candidateHeaders != previousHeaders;
            if (adoptedViperLeg)
            {
                // The station is taken from the caller when the leg is position-originated,
                // otherwise from the call taker, trimmed, and set only once.
                var adoptedParticipant = candidateHeaders.PositionOriginated
                    ? candidate.Caller
                    : candidate.CallTaker;
                if (session.AdoptedViperStation is null)
                {
                    session.AdoptedViperStation = string.IsNullOrWhiteSpace(adoptedParticipant?.User)
                        ? null
                        : adoptedParticipant.User.Trim();
                }
                // The dialed user is taken from the call taker only when the leg newly becomes
                // position-originated, and kept if already set.
                if (candidateHeaders.PositionOriginated && !previousHeaders.PositionOriginated)
                {
                    session.AdoptedViperDialedUser ??= candidate.CallTaker?.User;
                }
            }
            return adoptedViperLeg;
        }
    }

    /// <summary>
    /// Rebases the retained patch onto the current context's participants, stores the rebased
    /// patch, and applies it to the session.
    /// </summary>
    private void ReplayRetainedMetadata(SipyCallSession session, SipyCallContext? previousContext)
    {
        lock (session.LifecycleLock)
        {
            if (session.SessionEnded
                || session.RetainedMetadataPatch is not { } patch
                || session.CallContext is not { } currentContext)
            {
                return;
            }

            var replay = RebindMetadataPatch(patch, previousContext, currentContext);
            session.RetainedMetadataPatch = replay;
            var updatedContext = currentContext.ApplyMetadata(replay, currentContext);
            session.CallContext = updatedContext;
            UpdateSessionFromCallContext(session, updatedContext, sessionIsRegistered: true);
        }
    }

    /// <summary>
    /// Maps each patched participant from its old source ID to the current participant with the
    /// same role; for example, old "A" with role Caller and current Caller "B" gives an entry keyed
    /// "B" with SourceParticipantId "B".
    /// </summary>
    internal static CallMetadataPatch RebindMetadataPatch(
        CallMetadataPatch patch,
        SipyCallContext? previousContext,
        SipyCallContext currentContext)
    {
        ArgumentNullException.ThrowIfNull(patch);
        ArgumentNullException.ThrowIfNull(currentContext);

        // With no participant entries or no previous context, the patch is returned as is.
        if (patch.Participants.Count == 0 || previousContext is null)
        {
            return patch;
        }

        // Only the first participant per role, or per source ID, is kept when duplicates exist.
        var currentByRole = currentContext.Participants
            .GroupBy(participant => participant.Role)
            .ToDictionary(group => group.Key, group => group.First());
        var previousByGenesys = previousContext.Participants
            .GroupBy(participant => participant.SourceParticipantId, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.Ordinal);
        var rebased = new Dictionary<string, CallMetadataParticipantPatch>(StringComparer.Ordinal);
        foreach (var (oldGenesysId, participantPatch) in patch.Participants)
        {
            if (!previousByGenesys.TryGetValue(oldGenesysId, out var previous) ||
                !currentByRole.TryGetValue(previous.Role, out var current))
            {
                // Do not replay an authority-less or regenerated alias by separate
                // enumeration order. The retained current registration keeps its own
                // Genesys ID, and the source-owned patch may arrive again later.
                continue;
            }
            // Entries whose old ID or role cannot be matched are left out, so the rebased patch
            // may hold fewer participants than the original.
            rebased[current.SourceParticipantId] = participantPatch with
            {
                SourceParticipantId = current.SourceParticipantId
            };
        }
        return patch with { Participants = rebased };
    }
}
