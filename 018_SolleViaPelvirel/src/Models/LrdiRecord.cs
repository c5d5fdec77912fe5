namespace SolleVia.Pelvirel.Models;

/// <summary>
/// Represents a parsed 911 Logging & Data Interface (LRDI) record.
/// LRDI records describe emergency call events (START, STOP, UPDATE, CHANGE, etc.).
/// All string properties preserve raw LRDI field values with no AI interpretation.
/// </summary>
public record LrdiRecord
{
    // ========== Common Properties (All Record Types) ==========

    /// <summary>Timestamp when this record was received from the LRDI stream</summary>
    public DateTime ReceivedAt { get; init; }

    /// <summary>Event command type (START, STOP, UPDATE, CHANGE, etc.)</summary>
    public LrdiCommand Command { get; init; }

    /// <summary>Record type (Headset header, subscriber data, CAD data, etc.)</summary>
    public RecordType RecordType { get; init; }

    /// <summary>Original raw LRDI command line for debugging and audit</summary>
    public string? RawCommand { get; init; }

    // ========== Position/Call Identification ==========

    /// <summary>
    /// Confirmed W position identifier from W_POS_INFO command.
    /// Used to correlate this LRDI record to a specific console.
    /// Null if position not yet assigned; correlation occurs via SIP GUID instead.
    /// </summary>
    public string? PositionId { get; init; }

    /// <summary>
    /// Call direction: Inbound (911) or Outbound.
    /// Determines callback reconnection algorithm (cache BYE if inbound, insert announcement if outbound).
    /// </summary>
    public CallDirection CallDirection { get; init; }

    // ========== Call Routing/Identification ==========

    /// <summary>ACD call source trunk group number</summary>
    public string? SourceGroup { get; init; }

    /// <summary>ACD queue on the MX10 where the call was queued</summary>
    public string? Queue { get; init; }

    /// <summary>Called party DN (trunk machine receiving the call)</summary>
    public string? CalledParty { get; init; }

    /// <summary>ANI (Automatic Number Identification) - caller's phone number from telephone switch</summary>
    public string? Ani { get; init; }

    /// <summary>Secondary ANI identifiers (ANI2) - semicolon separated</summary>
    public string? Ani2 { get; init; }

    /// <summary>Caller's name from subscriber or MSAG data</summary>
    public string? CallerName { get; init; }

    /// <summary>ALI (Automatic Location Identification) address from database dipping</summary>
    public string? AliAddress { get; init; }

    // ========== Location Data ==========
    // Multiple sources: ALI, CAD, AVL, manual input, WPH terminal
    // Stored as raw string with type indicator - no conversion

    /// <summary>Latitude if available from location source</summary>
    public string? Latitude { get; init; }

    /// <summary>Longitude if available from location source</summary>
    public string? Longitude { get; init; }

    /// <summary>COS (Calling Party Category of Service) - hex value of type of location</summary>
    public string? Cos { get; init; }

    /// <summary>COF (Calling Party Originating Facility) - hex field</summary>
    public string? Cof { get; init; }

    /// <summary>ESN (MSAG code) - emergency service number from ALI, hex 00-FF</summary>
    public string? Esn { get; init; }

    // ========== SIP Integration ==========

    /// <summary>
    /// GUID sent by MX10 in INVITE codec string parameter (e.g., ",0=setup-1673008180472261700 ")
    /// Primary key for SIP-to-LRDI correlation when position ID not yet available
    /// </summary>
    public string? SipToLrdiId { get; init; }

    // ========== Optional Metadata ==========

    /// <summary>User name derived from call data</summary>
    public string? UserName { get; init; }

    /// <summary>Position name at time of event</summary>
    public string? PositionName { get; init; }

    /// <summary>Conference identifier (ConfID) for conference calls</summary>
    public string? ConfId { get; init; }

    /// <summary>Encoded message body from LRDI (raw format preservation)</summary>
    public string? MessageBody { get; init; }

    // ========== LATLONG, EXTNUM and TDDDATA Fields ==========

    /// <summary>Source of location data (0=ALI, 1=CAD, 2=AVL, 3=Manual, 4=WPH, 5=Tablet, 6=Direct, 7=Unknown)</summary>
    public LocationSource LocationSource { get; init; }

    /// <summary>Type of location (0=3-D, 1=2-D, 2=Circle, 3=Wedge, 4=Ellipse, 5=Ellipsoid, 6=Rectangle, 7=UTM)</summary>
    public LocationType LocationType { get; init; }

    /// <summary>Raw location coordinates or data (optional, source-dependent)</summary>
    public string? LocationData { get; init; }

    /// <summary>Source of calling party number (0=Unknown, 1=PRI, 2=Carrier, 3=Manual, 4=Workspace)</summary>
    public NumberSource NumberSource { get; init; }

    /// <summary>Callback number / extended number for public safety (optional)</summary>
    public string? CallbackNumber { get; init; }

    /// <summary>Full original LRDI message string for debugging</summary>
    public string? RawMessage { get; init; }

    /// <summary>
    /// Returns human-readable summary of this LRDI record
    /// </summary>
    public override string ToString() =>
        $"[{ReceivedAt:yyyy-MM-dd HH:mm:ss.fff}] {Command} - Position: {PositionId}, GUID: {SipToLrdiId}";
}
