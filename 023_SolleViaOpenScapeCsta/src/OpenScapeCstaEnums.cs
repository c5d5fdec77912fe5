namespace SolleVia.OpenScape.Csta;

/// <summary>What became of one decoded CSTA frame.</summary>
public enum OpenScapeCstaOutcome
{
    Decoded,
    Duplicate,
    Conflict,
    Expired,
    Ignored,
    Malformed,
    Unsupported,
    CapacityRejected,
}

/// <summary>Why the frame decoder gave up on a stream or a frame.</summary>
public enum OpenScapeCstaFrameError
{
    BufferLimit,
    InvalidLength,
    InvalidTransactionToken,
    RecordTooLarge,
    StreamIdleTimeout,
    UnexpectedStreamOffset,
}

/// <summary>The CSTA messages the parser understands.</summary>
public enum OpenScapeCstaMessageType
{
    ServiceInitiatedEvent,
    EstablishedEvent,
    ConnectionClearedEvent,
    HeldEvent,
    RetrievedEvent,
    ClearConnection,
    JoinCall,
    JoinCallResponse,
}
