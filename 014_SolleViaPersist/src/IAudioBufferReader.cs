/*
 * Contract for opening a buffered call by its string call id.
 */
namespace SolleVia.Persist;

public interface IAudioBufferReader
{
    BufferedCall OpenCall(string callId);
}
