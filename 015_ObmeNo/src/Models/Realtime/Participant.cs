/*
 * Model of one call participant: identity, role, SIP URIs, join and leave times, RTP sources,
 * dialog IDs and channel index.
 */
namespace ObmeNo.Models.Realtime;

public class Participant
{
    public required string Id { get; set; }
    public string? DisplayName { get; set; }
    public required string Role { get; set; }
    public DateTime? JoinTime { get; set; }
    public DateTime? LeaveTime { get; set; }
    public DateTime? LastUpdated { get; set; }
    
    public string? SIPUri { get; set; }

    public string? PAssertedIdentityUri { get; set; }
    /// <summary>
    /// These get-only lists start empty and are filled in place, since they cannot be reassigned.
    /// </summary>
    public List<RtpSource> RtpSources { get; } = new();
    public List<string> DialogIds { get; } = new();
    public int ChannelIndex { get; set; }
}
