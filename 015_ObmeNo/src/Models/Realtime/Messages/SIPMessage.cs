/*
 * Realtime message of type sip carrying raw SIP text and an optional CSeq.
 */
namespace ObmeNo.Models.Realtime.Messages;

public class SIPMessage : MessageBase
{
    public override string Type => "sip";
    public string Message { get; set; } = string.Empty;
    public int? CSeq { get; set; }
}
