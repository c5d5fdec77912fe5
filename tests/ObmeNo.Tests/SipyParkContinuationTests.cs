using ObmeNo.Connectors.SIPY.ViperFeed;
using ObmeNo.Models.Realtime;
using Xunit;

namespace ObmeNo.Tests;

public sealed class SipyParkContinuationTests
{
    private static readonly SipyCallParticipantContext Caller = new()
    {
        CallId = "9242224444-INCOMING-1737561600000",
        PhoneNumber = "9242224444",
        Position = "T1001",
        State = "active",
        DisplayName = "Test, Caller",
    };

    /// <summary>
    /// Builds a parked leg that varies only in call type and caller position, so each test isolates
    /// the mapping under test.
    /// </summary>
    private static ViperParkCallSnapshot LegWith(CallType parkedType, Position? position = null) =>
        new(
            SolleViaCallId: "9242224444-INCOMING-1737561600000",
            Caller: Caller,
            CallerAni: "9242224444",
            CallerPosition: position ?? Position.Undefined,
            CallType: parkedType,
            Dnis: "4444444444",
            AgeMs: null,
            Wait: 0,
            SegmentState: 0,
            TransferPending: false,
            LineType: ConnectorCallLineType.Ani);

    [Fact]
    public void From_CallerLine_MapsUnparkScenario()
    {
        var continuation = SipyParkContinuation.From(
            ViperLegKind.Caller,
            positionOnFromSide: false,
            new ViperParkLookupResult(8, "JUNE5", LegWith(CallType.INCOMING)));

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

    /// <summary>
    /// Ringback with a park row: UnparkedBy comes from the park row ("BLW720") rather than its
    /// ringback position, and ParkedAt is copied from it.
    /// </summary>
    [Fact]
    public void From_RingbackLeg_KeepsParkedCallerAndUnparkingStation()
    {
        var continuation = SipyParkContinuation.From(
            ViperLegKind.Ringback,
            positionOnFromSide: true,
            new ViperParkLookupResult(8, "UNPARKING1", LegWith(CallType.INCOMING), new ViperParkedCall(
                ParkId: 8,
                SolleViaParkId: 19802740,
                UnparkedBy: "BLW720",
                RingbackPosition: "T1002",
                SolleViaCallId: "9242224444-INCOMING-1737561600000",
                ParkedAt: new DateTimeOffset(2026, 5, 1, 12, 0, 0, TimeSpan.Zero),
                Caller: Caller,
                CallerAni: "9242224444",
                CallerPosition: null,
                CallType: CallType.INCOMING,
                Dnis: "4444444444",
                Wait: 0)));

        Assert.Equal(ViperParkResumption.Ringback, continuation.Resumption);
        Assert.True(continuation.PositionOnFromSide);
        Assert.Equal(8L, continuation.ParkId);
        Assert.Equal("9242224444-INCOMING-1737561600000", continuation.ParkedFromCallId);
        Assert.Equal("BLW720", continuation.UnparkedBy);
        Assert.Equal(new DateTimeOffset(2026, 5, 1, 12, 0, 0, TimeSpan.Zero), continuation.ParkedAt);
        Assert.False(continuation.FromUnknownLeg);
    }

    [Fact]
    public void From_LineRetrieveLeg_MapsLineRetrieveScenario()
    {
        var continuation = SipyParkContinuation.From(
            ViperLegKind.LineRetrieve,
            positionOnFromSide: false,
            new ViperParkLookupResult(8, "UNPARKING1", LegWith(CallType.ADMIN)));

        Assert.Equal(ViperParkResumption.LineRetrieve, continuation.Resumption);
        Assert.False(continuation.PositionOnFromSide);
        Assert.Equal(CallType.ADMIN, continuation.CallType);
    }

    /// <summary>
    /// OUTGOING is not a type a resumed call can carry, so line retrieve reports it as INCOMING.
    /// </summary>
    [Fact]
    public void From_LineRetrieveLeg_ClampsOutboundCallTypeToIncoming()
    {
        var continuation = SipyParkContinuation.From(
            ViperLegKind.LineRetrieve,
            positionOnFromSide: false,
            new ViperParkLookupResult(8, "UNPARKING1", LegWith(CallType.OUTGOING)));

        Assert.Equal(CallType.INCOMING, continuation.CallType);
    }

    /// <summary>
    /// A lookup with no line row gives an unknown leg; a null call id is what sets FromUnknownLeg.
    /// </summary>
    [Fact]
    public void From_NoLineRow_YieldsUnknownLegSnapshot()
    {
        var lookup = new ViperParkLookupResult(
            ParkId: 8,
            ParkingLotExten: "UNPARKING1",
            ParkedLeg: ViperParkCallSnapshot.UnknownLeg(CallType.INCOMING, ConnectorCallLineType.Ani));

        var continuation = SipyParkContinuation.From(
            ViperLegKind.Caller,
            positionOnFromSide: false,
            lookup);

        Assert.True(continuation.FromUnknownLeg);
        Assert.Null(continuation.ParkedFromCallId);
        Assert.Equal(SipyCallParticipantContext.Undefined, continuation.Caller);
        Assert.Equal(Position.Undefined, continuation.CallerPosition);
        Assert.Equal(CallType.INCOMING, continuation.CallType);
    }

    /// <summary>
    /// An explicit station outranks both the park row's UnparkedBy and its ringback position.
    /// </summary>
    [Fact]
    public void From_CurrentStationOverridesLookupRingbackPosition()
    {
        var continuation = SipyParkContinuation.From(
            ViperLegKind.Ringback,
            positionOnFromSide: true,
            new ViperParkLookupResult(8, "UNPARKING1", LegWith(CallType.INCOMING), new ViperParkedCall(
                ParkId: 8,
                SolleViaParkId: null,
                UnparkedBy: "BLW720",
                RingbackPosition: "T1002",
                SolleViaCallId: "9242224444-INCOMING-1737561600000",
                ParkedAt: null,
                Caller: Caller,
                CallerAni: "9242224444",
                CallerPosition: null,
                CallType: CallType.INCOMING,
                Dnis: "4444444444",
                Wait: 0)),
            station: "T1003");

        Assert.Equal("T1003", continuation.UnparkedBy);
    }
}
