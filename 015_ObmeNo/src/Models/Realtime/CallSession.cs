using System.Collections.Concurrent;
using ObmeNo.Connectors.RealtimeAudio;
using ObmeNo.Core;
using Serilog;
using SharpPcap.LibPcap;

namespace ObmeNo.Models.Realtime;

/// <summary>
/// Holds one recorded call: its dialogs, its participants and their roles, and the call state that
/// is passed on to the audio file writer.
/// </summary>
public class CallSession : IAsyncDisposable, IDisposable
{
    private readonly ILogger _logger;
    private readonly CallWebSocketHandler _callWebSocketHandler;
    private readonly AudioStreamProcessor _audioStreamProcessor;
    private CallState _state = CallState.New;

    private bool _disposed;

    /// <summary>
    /// The WebSocket handler is initialized before the processor factory runs, so the factory sees
    /// a session whose handler is already wired.
    /// </summary>
    public CallSession(ILogger logger, Func<CallSession, AudioStreamProcessor> audioStreamProcessorFactory,
        CallWebSocketHandler callWebSocketHandler)
    {
        _logger = logger.ForContext<CallSession>();
        _callWebSocketHandler = callWebSocketHandler;
        _callWebSocketHandler.Initialize(this);
        _audioStreamProcessor = audioStreamProcessorFactory(this);
    }

    private ObservableConcurrentDictionary<string, Participant> Participants { get; } = new();
    private ObservableConcurrentDictionary<string, Dialog> Dialogs { get; } = new();

    private ConcurrentDictionary<string, string> DialogIdByDialogKeys { get; } = [];

    public string CallId { get; set; }
    public string AssistCallId { get; set; }
    public bool ServerInitError { get; set; }
    public DateTime? LastRtpActivity { get; set; }
    public DateTime? LastSipActivity { get; set; }

    /// <summary>
    /// Missing timestamps count as DateTime.MinValue, so a session with no RTP or SIP activity yet
    /// reports MinValue rather than null.
    /// </summary>
    public DateTime LastActivity => new[]
    {
        LastRtpActivity ?? DateTime.MinValue, LastSipActivity ?? DateTime.MinValue
    }.Max();

    public CallWebSocketHandler WebSocketHandler => _callWebSocketHandler;
    public AudioStreamProcessor AudioProcessor => _audioStreamProcessor;

    /// <summary>
    /// Min and Max throw on an empty sequence, so StartTime and EndTime must only be read once at
    /// least one dialog exists.
    /// </summary>
    public DateTime StartTime => Dialogs.Values.Min(d => d.FirstSeen);
    public DateTime EndTime => Dialogs.Values.Max(d => d.LastSeen);

    public CaptureFileWriterDevice? PcapWriter { get; set; }

    public CallState State
    {
        get => _state;
        // Assigning the current state again does nothing, so the audio writer hears only real
        // transitions.
        set
        {
            if (_state != value)
            {
                var previousState = _state;
                _state = value;
                OnCallStateChanged(previousState, value);
            }
        }
    }

    public enum CallState
    {
        New,
        Starting,
        Active,
        Ending,
        Ended,
        Cancelled
    }

    /// <summary>
    /// A known dialog id updates the tags, flags and LastSeen in place and leaves FirstSeen and the
    /// participant links as they were. A new id is stored, indexed by its key and linked to its
    /// participants.
    /// </summary>
    public void AddOrUpdateDialog(Dialog dialog)
    {
        if (Dialogs.TryGetValue(dialog.Id, out var existingDialog))
        {
            if (existingDialog == null)
            {
                _logger.Warning("Could not find dialog " + dialog.Id);
                return;
            }

            _logger.Debug("CallId: {CallId} - Updating existing dialog {DialogId}", CallId, dialog.Id);

            // The key index is moved only when the key changed, so it never keeps a stale key
            // pointing at this dialog.
            if (existingDialog.DialogKey != dialog.DialogKey)
            {
                DialogIdByDialogKeys.TryRemove(existingDialog.DialogKey, out _);
                DialogIdByDialogKeys[dialog.DialogKey] = dialog.Id;
            }

            existingDialog.FromTag = dialog.FromTag;
            existingDialog.ToTag = dialog.ToTag;
            existingDialog.IsActive = dialog.IsActive;
            existingDialog.IsOnHold = dialog.IsOnHold;
            existingDialog.LastSeen = dialog.LastSeen;
            return;
        }

        _logger.Debug("CallId: {CallId} - Adding new dialog {DialogId}", CallId, dialog.Id);
        Dialogs[dialog.Id] = dialog;

        DialogIdByDialogKeys[dialog.DialogKey] = dialog.Id;

        // Participants that are not yet registered get no link here, and a later update of the
        // same dialog does not add one.
        if (Participants.TryGetValue(dialog.FromParticipantId, out var from)) from?.DialogIds.Add(dialog.Id);
        if (Participants.TryGetValue(dialog.ToParticipantId, out var to)) to?.DialogIds.Add(dialog.Id);
    }

    public List<Dialog> GetDialogs()
    {
        return Dialogs.Values.ToList();
    }

    public Dialog? GetDialog(string dialogId)
    {
        return Dialogs.TryGetValue(dialogId, out var value) ? value : null;
    }

    /// <summary>
    /// Looks up the key index first, then retries with the last two parts swapped, because a
    /// message can carry the tags in either order. Example: "c|t|i" also matches a stored "c|i|t".
    /// </summary>
    public Dialog? GetDialogByKey(string dialogKeyFromMessage)
    {
        // Attempt 1: Exact match with the provided key
        if (DialogIdByDialogKeys.TryGetValue(dialogKeyFromMessage, out var exactDialogId))
        {
            return Dialogs.TryGetValue(exactDialogId, out var dialog) ? dialog : null;
        }

        // Attempt 2: Try with swapped remote tags if exact match fails
        // dialogKeyFromMessage is expected to be in format: "callId|remoteTagFromMsg|remoteIdFromMsg"
        var tagsOrderedParts = dialogKeyFromMessage.Split('|');
        // Keys that do not split into exactly three parts skip the swapped retry.
        if (tagsOrderedParts.Length == 3)
        {
            var msgCallId = tagsOrderedParts[0];
            var msgRemoteTag = tagsOrderedParts[1];
            var msgRemoteId = tagsOrderedParts[2];

            // An empty tag or id would make the swapped key ambiguous, so the lookup stops here.
            if (string.IsNullOrEmpty(msgRemoteTag) || string.IsNullOrEmpty(msgRemoteId)) return null;
            // Build the key with the last two parts swapped: "callId|remoteIdFromMsg|remoteTagFromMsg"
            var canonicalKey = $"{msgCallId}|{msgRemoteId}|{msgRemoteTag}";

            if (DialogIdByDialogKeys.TryGetValue(canonicalKey, out var swappedDialogId))
            {
                _logger.Debug(
                    "CallId: {CallId} - Dialog found using swapped tags. Original key from message: {OriginalKey}, Matched canonical key: {MatchedKey}",
                    msgCallId, dialogKeyFromMessage, canonicalKey);
                return Dialogs.TryGetValue(swappedDialogId, out var dialog) ? dialog : null;
            }
        }

        _logger.Debug("CallId: {CallId} - Dialog not found for key {DialogKey} or its swapped version.",
            tagsOrderedParts.Length > 0 ? tagsOrderedParts[0] : "UNKNOWN_CALLID_IN_KEY", dialogKeyFromMessage);
        return null;
    }

    /// <summary>
    ///     Gets a dialog with the given Call-ID, preferring active dialogs
    /// </summary>
    public Dialog? GetDialogByCallId(string callId)
    {
        // The sort is stable, so among active dialogs the enumeration order of the dictionary
        // decides which one comes first.
        return Dialogs.Values
            .OrderByDescending(x => x.IsActive) // Active dialogs first
            .FirstOrDefault(d => d.CallId == callId);
    }

    /// <summary>
    ///     Gets the primary dialog (INVITE dialog) for this call session
    /// </summary>
    public Dialog? GetMainDialog()
    {
        return GetDialogByCallId(CallId);
    }

    /// <summary>
    ///     Updates the dialog key mapping when dialogs are updated with new tags
    /// </summary>
    public void UpdateDialogKey(string oldKey, string newKey)
    {
        // The new key is added only if the old one was present, and TryAdd leaves an existing
        // entry for newKey unchanged.
        if (!DialogIdByDialogKeys.TryRemove(oldKey, out var dialogId))
        {
            _logger.Debug("CallId: {CallId} - Failed to remove old dialog key {OldKey}", CallId, oldKey);
            return;
        }

        if (DialogIdByDialogKeys.TryAdd(newKey, dialogId))
        {
            _logger.Debug("CallId: {CallId} - Updated dialog key from {OldKey} to {NewKey}", CallId, oldKey, newKey);
        }
    }

    public List<Participant> GetParticipants()
    {
        // The order is descending by the Role string, ordinal to the string comparer, not by any
        // ranking of roles.
        return Participants.Values.OrderByDescending(x => x.Role).ToList();
    }

    public Participant? GetParticipant(string id)
    {
        return Participants.TryGetValue(id, out var value) ? value : null;
    }

    /// <summary>
    ///     Adds a participant to the call session
    /// </summary>
    private void AddParticipant(Participant participant)
    {
        _logger.Debug("CallId: {CallId} - Adding participant: {participant} - {role} - {channelIndex}", CallId,
            participant.SIPUri, participant.Role, participant.ChannelIndex);
        // Channel indexes follow insertion order from 0. The log line above still shows the value
        // from before this assignment.
        participant.ChannelIndex = Participants.Count;
        Participants.TryAdd(participant.Id, participant);
    }

    /// <summary>
    ///     Finds a participant by role AND SIP URI (more specific than role alone)
    /// </summary>
    private Participant? FindParticipantByRoleAndSipUri(string role, string sipUri)
    {
        return Participants.Values.FirstOrDefault(p =>
            p.Role.Equals(role, StringComparison.OrdinalIgnoreCase) &&
            p.SIPUri.Equals(sipUri, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    ///     Gets or creates a participant, but only matches participants with the EXACT same role AND SIP URI.
    ///     This prevents incorrect merging when different participants share the same SIP URI.
    /// </summary>
    public Participant GetOrCreateParticipant(string role, string sipUri, string? displayName = null)
    {
        // First try to find participant with EXACT match on role AND SIP URI
        var exactMatch = FindParticipantByRoleAndSipUri(role, sipUri);
        if (exactMatch != null)
        {
            _logger.Debug("CallId: {CallId} - Found existing {Role} participant {ParticipantId} for SIP URI {SipUri}",
                CallId, role, exactMatch.Id, sipUri);
            return exactMatch;
        }

        // If no exact match found, check if there's a participant with same SIP URI but different role
        // This is important for B2BUA scenarios where we should NOT merge different roles
        var sipUriMatch = Participants.Values.FirstOrDefault(p =>
            p.SIPUri.Equals(sipUri, StringComparison.OrdinalIgnoreCase) &&
            !p.Role.Equals(role, StringComparison.OrdinalIgnoreCase));

        if (sipUriMatch != null)
        {
            _logger.Debug(
                "CallId: {CallId} - Found participant {ParticipantId} with same SIP URI {SipUri} but different role {ExistingRole}, creating new {RequestedRole} participant",
                CallId, sipUriMatch.Id, sipUri, sipUriMatch.Role, role);
        }

        // Create new participant
        var newParticipant = new Participant
        {
            Id = Guid.NewGuid().ToString(),
            SIPUri = sipUri,
            DisplayName = displayName,
            Role = role,
            JoinTime = DateTime.UtcNow
        };

        AddParticipant(newParticipant);
        _logger.Debug("CallId: {CallId} - Created new {Role} participant {ParticipantId} for SIP URI {SipUri}",
            CallId, role, newParticipant.Id, sipUri);
        return newParticipant;
    }

    /// <summary>
    ///     Reclassifies a participant's role (for example from CALLTAKER to B2BUA in B2BUA scenarios)
    /// </summary>
    public bool ReclassifyParticipant(string participantId, string newRole)
    {
        if (Participants.TryGetValue(participantId, out var participant))
        {
            if (participant == null)
            {
                _logger.Warning("CallId: {CallId} - Failed to reclassify participant {ParticipantId} - not found",
                    CallId, participantId);
                return false;
            }

            var oldRole = participant.Role;
            participant.Role = newRole;
            _logger.Information(
                "CallId: {CallId} - Reclassified participant {ParticipantId} from {OldRole} to {NewRole} (SIP: {SipUri})",
                CallId, participantId, oldRole, newRole, participant.SIPUri);
            return true;
        }

        _logger.Warning("CallId: {CallId} - Failed to reclassify participant {ParticipantId} - not found",
            CallId, participantId);
        return false;
    }

    /// <summary>
    ///     Attempts to identify B2BUA participants by looking for patterns in SIP URIs
    ///     that might indicate a B2BUA intermediate call path
    /// </summary>
    public Participant? FindParticipantForB2BUAReclassification(string b2buaFromUri)
    {
        try
        {
            var b2buaUri = SIPSorcery.SIP.SIPURI.ParseSIPURI(b2buaFromUri);
            if (b2buaUri == null)
            {
                _logger.Warning("CallId: {CallId} - Could not parse B2BUA From URI: {FromUri}", CallId, b2buaFromUri);
                return null;
            }

            // Look for participants that match the B2BUA's host domain
            // This handles cases where the same B2BUA handles multiple calls
            var matchingParticipant = Participants.Values.FirstOrDefault(p =>
            {
                // Only consider CALLTAKER participants for reclassification
                if (p.Role != "CALLTAKER") return false;

                // A participant URI that does not parse is skipped instead of ending the search.
                try
                {
                    var participantUri = SIPSorcery.SIP.SIPURI.ParseSIPURI(p.SIPUri);
                    return participantUri != null &&
                           participantUri.Host.Equals(b2buaUri.Host, StringComparison.OrdinalIgnoreCase);
                }
                catch
                {
                    return false;
                }
            });

            if (matchingParticipant != null)
            {
                _logger.Debug(
                    "CallId: {CallId} - Found CALLTAKER participant {ParticipantId} ({SipUri}) that matches B2BUA domain and should be reclassified",
                    CallId, matchingParticipant.Id, matchingParticipant.SIPUri);
            }

            return matchingParticipant;
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "CallId: {CallId} - Error finding participant for B2BUA reclassification", CallId);
            return null;
        }
    }

    /// <summary>
    ///     Gets all participants with a specific role
    /// </summary>
    public List<Participant> GetParticipantsByRole(string role)
    {
        return Participants.Values.Where(p => p.Role.Equals(role, StringComparison.OrdinalIgnoreCase)).ToList();
    }

    /// <summary>
    ///     Checks if a participant is the sender (FromParticipant) in any active dialog
    /// </summary>
    /// <param name="participant">The participant to check</param>
    /// <returns>True if the participant is the sender (FromParticipant) in at least one active dialog</returns>
    public bool IsParticipantSenderInActiveDialog(Participant participant)
    {
        var isSenderInActiveDialog = GetDialogs()
            .Where(dialog => dialog.IsActive)
            .Any(dialog => participant.Id.Equals(dialog.FromParticipantId));

        return isSenderInActiveDialog;
    }

    /// <summary>
    ///     Checks if this call session represents a B2BUA scenario
    /// </summary>
    private bool IsB2BUAScenario()
    {
        return Participants.Values.Any(p => p.Role.Equals("B2BUA", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    ///     Validates that the number of participants in this session matches the expected count for the scenario
    /// </summary>
    /// <returns>True if counts match, false otherwise</returns>
    public bool ValidateParticipantCount()
    {
        // Calculate expected participants based on scenario type
        var isB2BUA = IsB2BUAScenario();
        var expectedCount = isB2BUA ? 3 : 2;

        // Get the actual participants held by this session
        var actualCount = Participants.Count;

        if (actualCount != expectedCount)
        {
            _logger.Warning(
                "CallId: {CallId} - Participant count mismatch. Expected: {Expected}, Actual: {Actual}, B2BUA: {IsB2BUA}",
                CallId, expectedCount, actualCount, isB2BUA);
            return false;
        }

        return true;
    }

    /// <summary>
    ///     Handles a change of the call state
    /// </summary>
    private void OnCallStateChanged(CallState previousState, CallState newState)
    {
        _logger.Debug("CallId: {CallId} - Call state changed from {PreviousState} to {NewState}", CallId, previousState,
            newState);

        // Notify the audio file writer about the state change
        var stateChangeEvent = new CallStateChangeEvent
        {
            NewState = newState, Reason = $"State transition: {previousState} -> {newState}"
        };

        AudioProcessor.AudioFileWriter.OnCallStateChanged(stateChangeEvent);
    }

    /// <summary>
    ///     Triggers a dialog state change event that can be handled by SRS segmentation
    /// </summary>
    /// <param name="dialogId">The dialog ID that changed</param>
    /// <param name="newState">The new dialog state</param>
    /// <param name="reason">Optional reason for the state change</param>
    public void NotifyDialogStateChanged(string dialogId, DialogState newState, string? reason = null)
    {
        _logger.Debug("CallId: {CallId} - Dialog {DialogId} state changed to {NewState}: {Reason}",
            CallId, dialogId, newState, reason ?? "N/A");

        // Directly notify the audio file writer instead of using events
        AudioProcessor.AudioFileWriter.OnDialogStateChanged(dialogId, newState, reason);
    }

    /// <summary>
    /// The WebSocket handler is disposed first, then the audio processor, then the pcap writer. The
    /// flag makes repeated calls harmless.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (!_disposed)
        {
            _logger.Debug("CallId: {CallId} - Disposing CallSession resources", CallId);

            // Dispose in order of dependencies - most dependent objects first
            await _callWebSocketHandler.DisposeAsync().ConfigureAwait(false);
            await AudioProcessor.DisposeAsync().ConfigureAwait(false);
            PcapWriter?.Dispose();

            _disposed = true;
        }

        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Blocks on the async disposal. Exceptions are logged and not rethrown.
    /// </summary>
    public void Dispose()
    {
        try
        {
            // For synchronous disposal, we'll block on the async Task
            // This is not ideal but necessary for IDisposable compatibility
            DisposeAsync().AsTask().GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "CallId: {CallId} - Error during synchronous disposal", CallId);
        }
    }
}
