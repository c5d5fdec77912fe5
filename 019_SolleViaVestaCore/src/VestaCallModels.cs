namespace SolleVia.Vesta.Core;

public enum VestaDirection
{
    /// <summary>Server to console (northbound output): the stream that carries server data.</summary>
    Outbound,
    /// <summary>Console to server (southbound input).</summary>
    Inbound,
}

public enum VestaTimeQuality
{
    Missing,
    Valid,
    Invalid,
    Ambiguous,
    /// <summary>Time derived from another message rather than read.</summary>
    Inferred,
    /// <summary>Time known only relative to another event.</summary>
    Relative,
    /// <summary>Date fields present but not in any recognised layout.</summary>
    Unrecognized,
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
