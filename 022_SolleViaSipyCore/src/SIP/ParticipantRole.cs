namespace SolleVia.Sipy.Core.SIP;

public enum ParticipantRole
{
    Caller,
    CallTaker,
}
