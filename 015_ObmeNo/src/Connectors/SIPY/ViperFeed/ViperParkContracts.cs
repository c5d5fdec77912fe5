using SolleVia.Viper;

namespace ObmeNo.Connectors.SIPY.ViperFeed;

internal interface IViperParkEventSink
{
    void Observe(ViperParkEvent parkEvent);
}

/// <summary>
/// The status in the result tells callers whether a parked leg was found or is still pending.
/// </summary>
internal interface IViperParkLookup
{
    ViperParkLookupResult FindParkedCall(ViperLegKind kind, string trunkChannel, string uniqueCallId, string station);
}

internal interface IViperParkedLegLookup
{
    ViperParkRecord FindParkOfLeg(string solleViaCallId);
}

/// <summary>
/// None is the default value; Other covers legs that fit no named kind.
/// </summary>
internal enum ViperLegKind
{
    None,
    Original,
    Unpark,
    Ringback,
    LineRetrieve,
    Other,
}

internal enum ViperParkLookupStatus
{
    NotAPickup,
    Found,
    UnknownParkedLeg,
    AwaitingParkedLeg,
    NotYetKnown,
}

internal enum ViperParkOutcome
{
    Pending,
    Unparked,
    Abandoned,
    Expired,
}

/// <summary>
/// How a parked call resumed. None means it has not resumed.
/// </summary>
internal enum ViperParkResumption
{
    None,
    Unpark,
    Ringback,
    LineRetrieve,
    FeedOnly,
}
