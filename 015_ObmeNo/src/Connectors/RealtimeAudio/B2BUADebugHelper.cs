/*
 * Writes diagnostic snapshots of a call session to the log and checks the session against the
 * expected B2BUA layout. LogCallSessionState prints the session fields, then passes the session to
 * three private helpers that read participants and dialogs through GetParticipants and GetDialogs
 * and log them section by section between header and footer lines. ValidateB2BUASetup gathers
 * every failed expectation into a list before logging, so all problems appear together as Error
 * entries, or as a single pass line when there are none. The two context methods each emit one
 * structured Information line from their arguments.
 */
using ObmeNo.Models.Realtime;
using Serilog;

namespace ObmeNo.Connectors.RealtimeAudio;

/// <summary>
/// Helper class for debugging B2BUA-related issues
/// </summary>
public class B2BUADebugHelper
{
    /// <summary>
    /// Tagged with this class as the source context so its output can be filtered apart from other
    /// log lines.
    /// </summary>
    private readonly ILogger _logger;
    
    public B2BUADebugHelper(ILogger logger)
    {
        _logger = logger.ForContext<B2BUADebugHelper>();
    }
    
    /// <summary>
    /// Logs detailed information about CallSession state
    /// </summary>
    public void LogCallSessionState(CallSession callSession)
    {
        _logger.Information("=== CallSession State Debug ===");
        _logger.Information("CallId: {CallId}", callSession.CallId);
        _logger.Information("State: {State}", callSession.State);
        _logger.Information("AssistCallId: {AssistCallId}", callSession.AssistCallId);
        _logger.Information("LastRtpActivity: {LastRtpActivity}", callSession.LastRtpActivity);
        _logger.Information("LastSipActivity: {LastSipActivity}", callSession.LastSipActivity);
        
        // Log participants
        LogParticipants(callSession);
        
        // Log dialogs
        LogDialogs(callSession);
        
        // Log RTP source distribution
        LogRtpSourceDistribution(callSession);
        
        _logger.Information("=== End CallSession State Debug ===");
    }
    
    /// <summary>
    /// Logs information about participants
    /// </summary>
    private void LogParticipants(CallSession callSession)
    {
        // Fetched here and again in LogRtpSourceDistribution, so each section logs whatever
        // GetParticipants returns at the moment that section runs.
        var participants = callSession.GetParticipants();
        _logger.Information("Participants ({Count}):", participants.Count);
        
        foreach (var participant in participants)
        {
            _logger.Information("  Participant {Id}:", participant.Id);
            _logger.Information("    Role: {Role}", participant.Role);
            _logger.Information("    SIPUri: {SIPUri}", participant.SIPUri);
            _logger.Information("    DisplayName: {DisplayName}", participant.DisplayName);
            _logger.Information("    JoinTime: {JoinTime}", participant.JoinTime);
            _logger.Information("    ChannelIndex: {ChannelIndex}", participant.ChannelIndex);
            // An empty DialogIds collection logs as [].
            _logger.Information("    DialogIds: [{DialogIds}]", string.Join(", ", participant.DialogIds));
            _logger.Information("    RtpSources: {Count}", participant.RtpSources.Count);
            
            // One line per RTP source, nested under its participant; a participant with none logs
            // RtpSources: 0 and nothing below it.
            foreach (var rtpSource in participant.RtpSources)
            {
                _logger.Information("      RtpSource: {Ip}:{Port} (Dialog={DialogId}, Codec={Codec}, SSRC={SSRC})", 
                    rtpSource.Ip, rtpSource.Port, rtpSource.DialogId, rtpSource.Codec, rtpSource.SSRC);
            }
        }
    }
    
    /// <summary>
    /// Logs information about dialogs
    /// </summary>
    private void LogDialogs(CallSession callSession)
    {
        var dialogs = callSession.GetDialogs();
        _logger.Information("Dialogs ({Count}):", dialogs.Count);
        
        foreach (var dialog in dialogs)
        {
            _logger.Information("  Dialog {Id}:", dialog.Id);
            _logger.Information("    CallId: {CallId}", dialog.CallId);
            _logger.Information("    FromParticipantId: {FromParticipantId}", dialog.FromParticipantId);
            _logger.Information("    ToParticipantId: {ToParticipantId}", dialog.ToParticipantId);
            _logger.Information("    FromTag: {FromTag}", dialog.FromTag);
            _logger.Information("    ToTag: {ToTag}", dialog.ToTag);
            _logger.Information("    FromParticipantState: {FromParticipantState}", dialog.FromParticipantState);
            _logger.Information("    ToParticipantState: {ToParticipantState}", dialog.ToParticipantState);
            _logger.Information("    IsActive: {IsActive}", dialog.IsActive);
            _logger.Information("    FirstSeen: {FirstSeen}", dialog.FirstSeen);
            _logger.Information("    LastSeen: {LastSeen}", dialog.LastSeen);
        }
    }
    
    /// <summary>
    /// Logs RTP source distribution across participants
    /// </summary>
    private void LogRtpSourceDistribution(CallSession callSession)
    {
        _logger.Information("RTP Source Distribution:");
        
        var participants = callSession.GetParticipants();
        foreach (var participant in participants)
        {
            _logger.Information("  {Role} ({ParticipantId}): {RtpSourceCount} RTP sources", 
                participant.Role, participant.Id, participant.RtpSources.Count);
        }
        
        // Sum of the per-participant counts logged above, e.g. CALLER 2, CALLTAKER 1 and B2BUA 0
        // give 3; with no participants it is 0.
        var totalRtpSources = participants.Sum(p => p.RtpSources.Count);
        _logger.Information("  Total RTP sources: {TotalRtpSources}", totalRtpSources);
    }
    
    /// <summary>
    /// Validates B2BUA setup and participant identification
    /// </summary>
    public void ValidateB2BUASetup(CallSession callSession)
    {
        _logger.Information("=== B2BUA Setup Validation ===");
        
        var participants = callSession.GetParticipants();
        var dialogs = callSession.GetDialogs();
        
        // Each failed check appends a message here instead of returning early, so one run reports
        // every problem at once.
        var issues = new List<string>();
        
        // Exact counts are required, so a fourth participant or a third dialog is reported just
        // like a missing one.
        if (participants.Count != 3)
        {
            issues.Add($"Expected 3 participants in B2BUA scenario, found {participants.Count}");
        }
        
        if (dialogs.Count != 2)
        {
            issues.Add($"Expected 2 dialogs in B2BUA scenario, found {dialogs.Count}");
        }
        
        // Check for B2BUA participant
        var b2buaParticipant = participants.FirstOrDefault(p => p.Role == "B2BUA");
        // Roles are matched as exact, case-sensitive strings; if two participants share a role,
        // only the first one is checked.
        if (b2buaParticipant == null)
        {
            issues.Add("No B2BUA participant found");
        }
        
        // Check for CALLER and CALLTAKER participants
        var callerParticipant = participants.FirstOrDefault(p => p.Role == "CALLER");
        var calltakerParticipant = participants.FirstOrDefault(p => p.Role == "CALLTAKER");
        
        if (callerParticipant == null)
        {
            issues.Add("No CALLER participant found");
        }
        
        if (calltakerParticipant == null)
        {
            issues.Add("No CALLTAKER participant found");
        }
        
        // Check RTP source distribution
        if (callerParticipant != null && callerParticipant.RtpSources.Count == 0)
        {
            // The RTP checks run only for participants that were found, so a missing CALLER
            // produces one issue, not two.
            issues.Add("CALLER participant has no RTP sources");
        }
        
        if (calltakerParticipant != null && calltakerParticipant.RtpSources.Count == 0)
        {
            issues.Add("CALLTAKER participant has no RTP sources");
        }
        
        // RTP sources on the B2BUA are logged at Information level only and are not added to
        // issues, so they never make validation fail.
        if (b2buaParticipant != null && b2buaParticipant.RtpSources.Count > 0)
        {
            _logger.Information("WARNING: B2BUA participant has {Count} RTP sources (may be expected for terminating B2BUA)", b2buaParticipant.RtpSources.Count);
        }
        
        // Log issues
        if (issues.Any())
        {
            // Worked case: 2 participants (CALLER and CALLTAKER, both with RTP sources) and 1
            // dialog give three issues, namely the participant count, the dialog count and no
            // B2BUA, each on its own Error line after this one.
            _logger.Error("B2BUA Setup Issues Found:");
            foreach (var issue in issues)
            {
                _logger.Error("  - {Issue}", issue);
            }
        }
        else
        {
            _logger.Information("B2BUA setup validation passed");
        }
        
        _logger.Information("=== End B2BUA Setup Validation ===");
    }
    
    /// <summary>
    /// Logs SIP message context for debugging
    /// </summary>
    public void LogSipMessageContext(string callId, string messageType, string method, 
        string participantId, string dialogId)
    {
        // The arguments pass through unchanged as structured properties; nothing is checked or
        // looked up in a session.
        _logger.Information("SIP Message Context - CallId: {CallId}, Type: {MessageType}, Method: {Method}, ParticipantId: {ParticipantId}, DialogId: {DialogId}",
            callId, messageType, method, participantId, dialogId);
    }
    
    /// <summary>
    /// Logs RTP packet context for debugging
    /// </summary>
    public void LogRtpPacketContext(string callId, string participantId, string dialogId, 
        string role, string sourceEndpoint)
    {
        _logger.Information("RTP Packet Context - CallId: {CallId}, ParticipantId: {ParticipantId}, DialogId: {DialogId}, Role: {Role}, Source: {SourceEndpoint}",
            callId, participantId, dialogId, role, sourceEndpoint);
    }
} 
