/*
 * Holds the timing, caller, position and transfer details of one call as a flat set of nullable
 * fields, so any of them can be absent. Coordinates are strings, kept both combined in AniCoords
 * and split into latitude and longitude, and the two durations are whole-number longs.
 */
namespace ObmeNo.Models.AppConnect.AudioRecording;

// Cloud-facing callAudioInfo contract.
public class CFSAudioInfo
{
    public string? CallId { get; set; }
    public string? Extension { get; set; }
    public string? Position { get; set; }

    public DateTime? CallReceivedAt { get; set; }
    public DateTime? CallPickupTime { get; set; }
    public DateTime? CallHangupTime { get; set; }

    public string? AniCallerNumber { get; set; }
    public string? AliAddress { get; set; }
    public string? AniCoords { get; set; }
    public string? AniLatitude { get; set; }
    public string? AniLongitude { get; set; }

    public int? CallTakerChannelNum { get; set; }
    public string? PositionType { get; set; }
    public string? CallSource { get; set; }

    public long? RingToPickupMs { get; set; }
    public long? CallDurationMs { get; set; }

    public string? CallType { get; set; }
    public string? TransferredToCallId { get; set; }
    public string? TransferredFromCallId { get; set; }
}
