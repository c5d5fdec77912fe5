/*
 * Park-tracking contracts for the Viper feed. They cover a sink for park events, lookups by leg
 * and by parked leg, and a lookup result whose factory methods pick the status from what the park
 * record holds.
 */
using SolleVia.Viper;

namespace ObmeNo.Connectors.SIPY.ViperFeed;

internal interface IViperParkEventSink
{
    void Observe(ViperParkEvent parkEvent);
}

internal interface IViperParkLookup
{
    ViperParkLookupResult FindParkedCall(ViperLegKind kind, string trunkChannel, string uniqueCallId, string station);
}

internal interface IViperParkedLegLookup
{
    ViperParkRecord FindParkOfLeg(string solleViaCallId);
}

/// <summary>
/// Unpark, Ringback and LineRetrieve share names with ViperParkResumption members but are separate
/// types with different numbers: 2, 3 and 4 here against 1, 2 and 3 there.
/// </summary>
internal enum ViperLegKind
{
    None,
    Original,
    Unpark,
    Ringback,
    LineRetrieve,
    Other,
    NotParkable,
    NotViper,
    ParkService,
    ParkTimeout,
    Caller,
}

internal enum ViperParkLookupStatus
{
    NotAPickup,
    Found,
    UnknownParkedLeg,
    AwaitingParkedLeg,
    NotYetKnown,
}

/// <summary>
/// What a parked-call lookup found for a leg: the status, the park row (when one is known) and the
/// parked leg it resumes (null when the parked origin is unknown).
/// </summary>
internal sealed record ViperParkLookupResult(
    ViperParkLookupStatus Status,
    long? ParkId = null,
    ViperParkRecord? Park = null,
    ViperParkCallSnapshot? ParkedLeg = null)
{
    /// <summary>
    /// These shared instances are created once, because the results carry only a status.
    /// </summary>
    public static ViperParkLookupResult NotAPickup { get; } = new(ViperParkLookupStatus.NotAPickup);

    public static ViperParkLookupResult NotYetKnown { get; } = new(ViperParkLookupStatus.NotYetKnown);

    /// <summary>
    /// Returns Found only when the park record already has its parked leg; otherwise it returns
    /// UnknownParkedLeg, still carrying the park id and record.
    /// </summary>
    public static ViperParkLookupResult For(ViperParkRecord park)
        => park.ParkedLeg is null
            ? Unknown(park.ParkId, park)
            : new(ViperParkLookupStatus.Found, park.ParkId, park, park.ParkedLeg);

    public static ViperParkLookupResult Unknown(long? parkId = null, ViperParkRecord? park = null)
        => new(ViperParkLookupStatus.UnknownParkedLeg, parkId, park);

    /// <summary>
    /// Keeps the park record but leaves ParkedLeg null, whereas For reports UnknownParkedLeg for a
    /// record without a leg.
    /// </summary>
    public static ViperParkLookupResult AwaitingParkedLeg(ViperParkRecord park)
        => new(ViperParkLookupStatus.AwaitingParkedLeg, park.ParkId, park);
}

internal enum ViperParkOutcome
{
    Pending,
    Unparked,
    Abandoned,
    Expired,
}

internal enum ViperParkResumption
{
    None,
    Unpark,
    Ringback,
    LineRetrieve,
    FeedOnly,
}
