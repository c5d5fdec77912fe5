/*
 * Turns the audio media lines of a parsed SDP into RtpSource entries on a Participant, one for
 * each audio line, each tagged with the dialog it came from. Each call first drops that
 * participant's sources for the dialog, so a new offer or answer replaces the earlier set instead
 * of adding to it. A source is skipped when its IP and port already appear on this participant in
 * the same dialog, or on any other participant in the session. The class holds no state besides
 * its logger. All data lives in the Participant and CallSession objects passed in.
 */
using ObmeNo.Models.Realtime;
using Serilog;
using SIPSorcery.Net;

namespace ObmeNo.Connectors.RealtimeAudio.Services;

/// <summary>
/// Manages RTP sources for call participants, handling assignment,
/// clearing, and lifecycle management of RTP stream sources.
/// </summary>
public class RtpSourceManager
{
    private readonly ILogger _logger;

    public RtpSourceManager(ILogger logger)
    {
        _logger = logger.ForContext<RtpSourceManager>();
    }

    /// <summary>
    /// Processes SDP media streams for a specific participant
    /// </summary>
    public void ProcessSdpMediaForParticipant(CallSession callSession, Participant participant, Dialog dialog, SDP sdp)
    {
        _logger.Debug("CallId: {CallId} - Processing SDP media for participant {ParticipantId} ({Role}) dialog {DialogId}", 
            callSession.CallId, participant.Id, participant.Role, dialog.Id);

        // Only this dialog's sources are removed; the participant's sources from other dialogs
        // stay.
        var existingDialogSources = participant.RtpSources.Where(rs => rs.DialogId == dialog.Id).ToList();
        if (existingDialogSources.Any())
        {
            _logger.Debug("CallId: {CallId} - Clearing {Count} existing RTP sources for dialog {DialogId}", 
                callSession.CallId, existingDialogSources.Count, dialog.Id);
            participant.RtpSources.RemoveAll(rs => rs.DialogId == dialog.Id);
        }

        // Media lines that are not audio, such as video, are ignored entirely.
        foreach (var media in sdp.Media)
        {
            if (media.Media == SDPMediaTypesEnum.audio)
            {
                var port = media.Port;
                var mediaIp = media.Connection?.ConnectionAddress;
                // The media-level connection address is used first. The session-level address from
                // the SDP is the fallback when the media line has no address or only a blank one.
                var naIp = string.IsNullOrWhiteSpace(mediaIp) ? sdp.Connection.ConnectionAddress : mediaIp;

                var rtpSource = new RtpSource
                {
                    DialogId = dialog.Id,
                    Ip = naIp!,
                    Port = port,
                    StartTime = DateTime.UtcNow,
                    Codec = ExtractCodecFromMediaAnnouncement(media)
                };

                ExtractSSRCFromMediaAttributes(media, rtpSource);

                // This dialog's sources were cleared above, so a match here can only come from an
                // earlier audio line in the same SDP with the same IP and port.
                if (HasExistingRtpSourceForDialog(participant, rtpSource, dialog.Id))
                {
                    _logger.Debug("CallId: {CallId} - RTP source {Ip}:{Port} already exists for participant {ParticipantId} ({Role}) in dialog {DialogId}, skipping", 
                        callSession.CallId, rtpSource.Ip, rtpSource.Port, participant.Id, participant.Role, dialog.Id);
                    continue;
                }

                // Checks every other participant in the session, across all dialogs. An IP and
                // port already claimed by one participant is not given to a second one, so the
                // first to claim it keeps it.
                if (HasDuplicateRtpSource(callSession, rtpSource.Ip, rtpSource.Port, participant.Id))
                {
                    _logger.Warning("CallId: {CallId} - RTP source {Ip}:{Port} already assigned to another participant, not assigning to participant {ParticipantId} ({Role})", 
                        callSession.CallId, rtpSource.Ip, rtpSource.Port, participant.Id, participant.Role);
                    continue;
                }

                AddRtpSource(participant, rtpSource);
                _logger.Information("CallId: {CallId} - Added RTP source {Ip}:{Port} to participant {ParticipantId} ({Role}) for dialog {DialogId}", 
                    callSession.CallId, rtpSource.Ip, rtpSource.Port, participant.Id, participant.Role, dialog.Id);
            }
        }

        _logger.Debug("CallId: {CallId} - Participant {ParticipantId} ({Role}) now has {Count} RTP sources", 
            callSession.CallId, participant.Id, participant.Role, participant.RtpSources.Count);
    }

    /// <summary>
    /// Adds an RTP source to a participant
    /// </summary>
    private void AddRtpSource(Participant participant, RtpSource rtpSource)
    {
        participant.RtpSources.Add(rtpSource);
    }

    /// <summary>
    /// Checks if an RTP source already exists on another participant
    /// </summary>
    private bool HasDuplicateRtpSource(CallSession callSession, string ip, int port, string excludeParticipantId)
    {
        // Matches on IP and port only. DialogId is not considered, and the participant being
        // processed is left out by its id.
        var participants = callSession.GetParticipants();
        var existing = participants
            .FirstOrDefault(p => p.Id != excludeParticipantId && 
                                p.RtpSources.Any(rs => rs.Ip == ip && rs.Port == port));
        
        if (existing != null)
        {
            _logger.Debug("Found duplicate RTP source {Ip}:{Port} on participant {ParticipantId} ({Role})", 
                ip, port, existing.Id, existing.Role);
        }
        
        return existing != null;
    }

    /// <summary>
    /// Clears all RTP sources for a specific dialog from a participant
    /// </summary>
    public void ClearRtpSourcesForDialog(Participant participant, string dialogId)
    {
        var sourcesToRemove = participant.RtpSources.Where(rs => rs.DialogId == dialogId).ToList();
        if (sourcesToRemove.Any())
        {
            _logger.Debug("Clearing {Count} RTP sources for dialog {DialogId} from participant {ParticipantId}", 
                sourcesToRemove.Count, dialogId, participant.Id);
            
            // Does the same removal that ProcessSdpMediaForParticipant does first, for callers
            // that need to drop a dialog's sources without new SDP.
            participant.RtpSources.RemoveAll(rs => rs.DialogId == dialogId);
        }
    }

    /// <summary>
    /// Gets RTP sources for a specific dialog from a participant
    /// </summary>
    public List<RtpSource> GetRtpSourcesForDialog(Participant participant, string dialogId)
    {
        // Returns a new list, so removing items from it does not change the participant.
        return participant.RtpSources.Where(rs => rs.DialogId == dialogId).ToList();
    }

    /// <summary>
    /// Checks if an RTP source already exists for a specific dialog
    /// </summary>
    private bool HasExistingRtpSourceForDialog(Participant participant, RtpSource rtpSource, string dialogId)
    {
        return participant.RtpSources.Any(rs => 
            rs.Ip == rtpSource.Ip && 
            rs.Port == rtpSource.Port && 
            rs.DialogId == dialogId);
    }

    /// <summary>
    /// Extracts SSRC from media attributes
    /// </summary>
    private static void ExtractSSRCFromMediaAttributes(SDPMediaAnnouncement media, RtpSource rtpSource)
    {
        // Only the first SSRC attribute is used. When there is none, SSRC keeps the value
        // RtpSource gives it by default.
        var ssrcAttribute = media.SsrcAttributes.FirstOrDefault();
        if (ssrcAttribute != null)
        {
            rtpSource.SSRC = ssrcAttribute.SSRC;
        }
    }

    /// <summary>
    /// Extracts primary codec name from media announcement
    /// </summary>
    private static string ExtractCodecFromMediaAnnouncement(SDPMediaAnnouncement media)
    {
        if (media.MediaFormats != null && media.MediaFormats.Any())
        {
            // Get the first (primary) media format and extract its name
            var primaryFormat = media.MediaFormats.First().Value;
            // "unknown" is returned both when there are no formats and when the first format's
            // name is null.
            return primaryFormat.Name() ?? "unknown";
        }
        return "unknown";
    }
}
