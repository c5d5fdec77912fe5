namespace SolleVia.Persist;

/// <summary>
/// A single buffered audio frame as stored in the per-call <c>.frames</c> file.
/// </summary>
public sealed record BufferedFrame(
    BufferedParticipantRole Role,
    string Encoding,
    ushort Sequence,
    uint RtpTimestamp,
    byte[] Payload);
