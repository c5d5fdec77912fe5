using ObmeNo.Connectors.SIPY.ViperFeed;
using ObmeNo.Models.Realtime;
using SolleVia.DataAgent.ConnectorContracts;

namespace ObmeNo.Connectors.SIPY.Services;

/// <summary>
/// Everything a resuming park leg needs from the parking-lot lookup: the call
/// that was parked, how it resumes, and which side stays the call's.
/// </summary>
internal sealed record SipyParkContinuation(
    ViperParkResumption Resumption,
    bool PositionOnFromSide,
    long? ParkId,
    string? ParkedFromCallId,
    SipyCallParticipantContext Caller,
    string CallerAni,
    Position CallerPosition,
    CallType CallType,
    string? UnparkedBy = null,
    DateTimeOffset? ParkedAt = null)
{
    /// <summary>Station credited with resuming the parked call.</summary>
    public string? UnparkedBy { get; init; } = UnparkedBy;
    /// <summary>
    /// When the call was placed into the parking lot.
    /// </summary>
    public DateTimeOffset? ParkedAt { get; init; } = ParkedAt;

    /// <summary>
    /// True when the parked leg carried no call id, so the caller is unknown.
    /// </summary>
    public bool FromUnknownLeg => ParkedFromCallId is null;

    /// <summary>
    /// The line type reported for the parked call.
    /// </summary>
    public ConnectorCallLineType LineType { get; init; }

    /// <summary>
    /// Builds the side-channel for a resuming park leg, taking everything from
    /// the same parking-lot lookup the classifier resolved the leg against.
    /// </summary>
    public static SipyParkContinuation From(
        ViperLegKind kind,
        bool positionOnFromSide,
        ViperParkLookupResult lookup,
        string? station = null)
    {
        // Precedence: explicit station, then the park row's UnparkedBy, then its ringback position
        // for ringback legs only.
        var parked = lookup.ParkedLeg;
        var unparkedBy = station ?? lookup.Park?.UnparkedBy
            ?? (kind == ViperLegKind.Ringback ? lookup.Park?.RingbackPosition : null);

        // Any leg kind other than Ringback or LineRetrieve resumes as Unpark.
        return new SipyParkContinuation(
            Resumption: kind switch
            {
                ViperLegKind.Ringback => ViperParkResumption.Ringback,
                ViperLegKind.LineRetrieve => ViperParkResumption.LineRetrieve,
                _ => ViperParkResumption.Unpark,
            },
            PositionOnFromSide: positionOnFromSide,
            ParkId: lookup.ParkId,
            ParkedFromCallId: parked?.SolleViaCallId,
            Caller: parked?.Caller,
            CallerAni: parked?.CallerAni,
            CallerPosition: parked?.CallerPosition,
            CallType: ResumedCallType(parked?.CallType),
            UnparkedBy: unparkedBy,
            ParkedAt: lookup.Park?.ParkedAt)
        {
            // LineType is an init property outside the constructor, so it is set here separately
            // from the positional values.
            LineType = parked?.LineType,
        };
    }

    /// <summary>
    /// Call types a resumed call cannot carry, such as OUTGOING, are clamped
    /// to INCOMING.
    /// </summary>
    private static CallType ResumedCallType(CallType? parked) =>
        parked is CallType.ADMIN or CallType.INCOMING or CallType.ALARM
            ? parked.Value
            : CallType.INCOMING;
}
