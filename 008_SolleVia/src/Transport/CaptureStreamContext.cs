using System.Net;

namespace SolleVia.Transport;

/// <summary>
/// Immutable lifecycle token for one observed capture TCP stream or serial connection lifetime.
/// <see cref="GenerationId"/> never changes for the DeviceSource that owns the framer.
/// </summary>
public sealed record CaptureStreamContext(Guid GenerationId, IPEndPoint Source, IPEndPoint Destination, long Offset, bool StartedMidstream, Guid CaptureId = default)
{
    /// <summary>
    /// Reason associated with an observed stream transition. It is propagated with the typed stream
    /// end and, while preserving the same GenerationId, with the following midstream start.
    /// </summary>
    public CaptureStreamEndReason? EndReason
    {
        get;
        init;
    }

    /// <summary>
    /// True after a declared capture gap until a record reassembled after that gap is dispatched.
    /// This latches across uninterpretable bytes and is never cleared by a capture envelope.
    /// </summary>
    public bool HasPendingGap
    {
        get;
        init;
    }
}
