/*
 * Exercises SipyParkContinuation.From against park lookups built from one fixed caller, a
 * parked-leg builder and a park-row builder. The tests check how the leg kind picks the
 * resumption, how the resuming station is chosen, how the parked call type is clamped, and how a
 * leg without a call id becomes an unknown-leg continuation.
 */
using ObmeNo.Connectors.SIPY.Services;
using ObmeNo.Connectors.SIPY.ViperFeed;
using SolleVia.DataAgent.ConnectorContracts;
using ObmeNo.Models.Realtime;
using Xunit;

namespace ObmeNo.Tests;

public sealed class SipyParkContinuationTests
{
    /// <summary>
    /// One shared instance feeds both the parked leg and the expected value, so the Caller equality
    /// assert compares against what From reads from the lookup.
    /// </summary>
    private static readonly SipyCallParticipantContext Caller = new(
        SourceParticipantId: "9242224444-INCOMING-1737561600000",
        ParticipantId: "9242224444-INCOMING-1737561600000",
        Role: SipyCallParticipantRole.Caller,
        User: "9242224444",
        DisplayName: "Test, Caller",
        CanonicalAddress: "sip:9242224444@127.0.0.1",
        ContactHost: null,
        PAssertedIdentityUser: null,
        Metadata: new Dictionary<string, string>());

    /// <summary>
    /// Only the call type and the caller position vary between legs. CallerPosition defaults to
    /// null.
    /// </summary>
    private static ViperParkCallSnapshot LegWith(CallType parkedType, Position? position = null) =>
        new(
            CaptureId: "capture-1",
            CallId: "call-1",
            SolleViaCallId: "9242224444-INCOMING-1737561600000",
            Caller: Caller,
            CallerAni: "9242224444",
            CallerPosition: position,
            CallTakerPosition: null,
            CallType: parkedType)
        {
            LineType = new ConnectorCallLineType("ANI", "sip-header", "test"),
        };

    /// <summary>A park row of slot UNPARKING1 for the leg, resumed by the given station.</summary>
    private static ViperParkRecord ParkRow(ViperParkCallSnapshot leg, string? unparkedBy, string? ringbackPosition = null,
        DateTimeOffset? parkedAt = null) =>
        new(ParkId: 8, TrunkChannel: "SIP/trunk-1", UniqueCallId: "1737561600.1", NodeAddress: null, ParkSlot: "UNPARKING1",
            ParkedBy: "T1001", ParkedAt: parkedAt ?? DateTimeOffset.UnixEpoch, ParkedLeg: leg, Outcome: ViperParkOutcome.Pending,
            EndedAt: null, UnparkedBy: unparkedBy, Resumption: ViperParkResumption.Unpark, PickupLeg: null,
            RingbackPosition: ringbackPosition, TimedOut: false);

    [Fact]
    public void From_CallerLine_MapsUnparkScenario()
    {
        // ViperLegKind.Caller hits the default arm of the resumption switch, so Unpark is
        // expected. No station is passed, so UnparkedBy comes from the park row.
        var continuation = SipyParkContinuation.From(
            ViperLegKind.Caller,
            positionOnFromSide: false,
            ViperParkLookupResult.For(ParkRow(LegWith(CallType.INCOMING), "JUNE5")));

        Assert.Equal(ViperParkResumption.Unpark, continuation.Resumption);
        Assert.False(continuation.PositionOnFromSide);
        Assert.Equal(8L, continuation.ParkId);
        Assert.Equal("9242224444-INCOMING-1737561600000", continuation.ParkedFromCallId);
        Assert.Equal(Caller, continuation.Caller);
        Assert.Equal("9242224444", continuation.CallerAni);
        Assert.Equal(CallType.INCOMING, continuation.CallType);
        Assert.Equal("JUNE5", continuation.UnparkedBy);
        Assert.False(continuation.FromUnknownLeg);
    }

    [Fact]
    public void From_RingbackLeg_KeepsParkedCallerAndUnparkingStation()
    {
        // The row sets both UnparkedBy and a ringback position. From only consults
        // RingbackPosition when UnparkedBy is null, so the row's UnparkedBy is expected.
        var continuation = SipyParkContinuation.From(
            ViperLegKind.Ringback,
            positionOnFromSide: true,
            ViperParkLookupResult.For(ParkRow(LegWith(CallType.INCOMING), "BLW720", "T1002",
                new DateTimeOffset(2026, 5, 1, 12, 0, 0, TimeSpan.Zero))));

        Assert.Equal(ViperParkResumption.Ringback, continuation.Resumption);
        Assert.True(continuation.PositionOnFromSide);
        Assert.Equal(8L, continuation.ParkId);
        Assert.Equal("9242224444-INCOMING-1737561600000", continuation.ParkedFromCallId);
        Assert.Equal("BLW720", continuation.UnparkedBy);
        // ParkedAt is read from the park row rather than the leg, so the time given to ParkRow
        // must come back unchanged.
        Assert.Equal(new DateTimeOffset(2026, 5, 1, 12, 0, 0, TimeSpan.Zero), continuation.ParkedAt);
        Assert.False(continuation.FromUnknownLeg);
    }

    [Fact]
    public void From_LineRetrieveLeg_MapsLineRetrieveScenario()
    {
        // ADMIN is among the types ResumedCallType keeps, along with INCOMING and ALARM, so it
        // passes through.
        var continuation = SipyParkContinuation.From(
            ViperLegKind.LineRetrieve,
            positionOnFromSide: false,
            ViperParkLookupResult.For(ParkRow(LegWith(CallType.ADMIN), null)));

        Assert.Equal(ViperParkResumption.LineRetrieve, continuation.Resumption);
        Assert.False(continuation.PositionOnFromSide);
        Assert.Equal(CallType.ADMIN, continuation.CallType);
    }

    [Fact]
    public void From_LineRetrieveLeg_ClampsOutboundCallTypeToIncoming()
    {
        // OUTGOING is outside the kept set, so it is replaced with INCOMING.
        var continuation = SipyParkContinuation.From(
            ViperLegKind.LineRetrieve,
            positionOnFromSide: false,
            ViperParkLookupResult.For(ParkRow(LegWith(CallType.OUTGOING), null)));

        Assert.Equal(CallType.INCOMING, continuation.CallType);
    }

    [Fact]
    public void From_NoLineRow_YieldsUnknownLegSnapshot()
    {
        // The with-expression clears the call id and caller on the leg only, so From still finds a
        // parked leg but gets no call id from it.
        var lookup = ViperParkLookupResult.For(ParkRow(LegWith(CallType.INCOMING) with { SolleViaCallId = null, Caller = null }, null));

        var continuation = SipyParkContinuation.From(
            ViperLegKind.Caller,
            positionOnFromSide: false,
            lookup);

        // FromUnknownLeg depends only on ParkedFromCallId being null. CallerPosition is null
        // because LegWith got no position.
        Assert.True(continuation.FromUnknownLeg);
        Assert.Null(continuation.ParkedFromCallId);
        Assert.Null(continuation.Caller);
        Assert.Null(continuation.CallerPosition);
        Assert.Equal(CallType.INCOMING, continuation.CallType);
    }

    [Fact]
    public void From_CurrentStationOverridesLookupRingbackPosition()
    {
        // An explicit station is tried first in From's fallback chain, so it beats both the row's
        // UnparkedBy and its ringback position.
        var continuation = SipyParkContinuation.From(
            ViperLegKind.Ringback,
            positionOnFromSide: true,
            ViperParkLookupResult.For(ParkRow(LegWith(CallType.INCOMING), "BLW720", "T1002")),
            station: "T1003");

        Assert.Equal("T1003", continuation.UnparkedBy);
    }
}
