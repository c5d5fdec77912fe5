/*
 * In-memory model of one signalling dialog between two participants. It holds the call ID and
 * tags, each side's state, replacement links, activity and hold flags, and times from first
 * sighting through answer to termination.
 */
namespace ObmeNo.Models.Realtime;

public class Dialog
{
    public required string Id { get; set; }
    public required string CallId { get; set; }
    public required string FromTag { get; set; }
    public string? ToTag { get; set; }
    
    /// <summary>
    /// Joins the call ID and both tags, and a null ToTag becomes empty: call abc with from-tag f1
    /// and no to-tag gives abc|f1|.
    /// </summary>
    public string DialogKey => $"{CallId}|{FromTag ?? ""}|{ToTag ?? ""}";
    
    public required string FromParticipantId { get; set; }
    public ParticipantState FromParticipantState { get; set; }
    
    public required string ToParticipantId { get; set; }
    public ParticipantState ToParticipantState { get; set; }
    
    public string? ReplacesDialogId { get; set; }
    /// <summary>
    /// Starts empty so callers can append without a null check.
    /// </summary>
    public List<string> ReplacedByDialogs { get; set; } = new();
    public bool IsActive { get; set; }
    public bool IsOnHold { get; set; }
    public DialogState State { get; set; }
    /// <summary>
    /// True once any one signal shows activity: a recorded answer time, a Confirmed state, the
    /// IsActive flag, or either participant in ACTIVE.
    /// </summary>
    public bool WasEverActive => AnsweredTime.HasValue || State == DialogState.Confirmed || IsActive || 
                                FromParticipantState == ParticipantState.ACTIVE ||
                                ToParticipantState == ParticipantState.ACTIVE;
    public DateTime FirstSeen { get; set; }
    public DateTime LastSeen { get; set; }
    public DateTime? AnsweredTime { get; set; }
    public string? TerminationReason { get; set; }
}
