namespace SolleVia.Vesta.Core;

public enum VestaDirection
{
    ServerToConsole,
    ConsoleToServer,
}

public enum VestaTimeQuality
{
    Missing,
    Valid,
    Invalid,
    Ambiguous,
}

/// <summary>
/// Unknown is value zero, so an unset VestaEventKind reads as Unknown.
/// </summary>
public enum VestaEventKind
{
    Unknown,
    Created,
    Information,
    Queued,
    Dequeued,
    Answered,
    Connected,
    Released,
    Held,
    Resumed,
    OutboundDial,
    Transfer,
    ConsultStarted,
    ConsultCompleted,
    Monitoring,
    Ali,
}
