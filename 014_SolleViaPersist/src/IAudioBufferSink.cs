/*
 * Contract for feeding buffered call audio keyed by call id: begin with metadata, write frames,
 * end with a reason, and update assist id or codec.
 */
namespace SolleVia.Persist;

public interface IAudioBufferSink : IAsyncDisposable
{
    void BeginCall(string callId, CallBufferMetadata meta);

    void WriteFrame(string callId, BufferedFrame frame);

    void EndCall(string callId, string endReason);

    void SetAssistCallId(string localCallId, string assistCallId);

    void SetCodec(string callId, string codec);
}
