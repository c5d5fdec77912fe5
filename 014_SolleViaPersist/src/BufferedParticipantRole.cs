/*
 * Byte-backed enum tagging a buffered participant as caller, call taker or unknown.
 */
namespace SolleVia.Persist;

public enum BufferedParticipantRole : byte
{
    Caller = 0,
    CallTaker = 1,
    Unknown = 2,
}
