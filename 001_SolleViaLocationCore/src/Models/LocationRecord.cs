namespace SolleVia.Location.Core.Models;

/// <summary>
/// Represents a location record from the SolleVia Location CAD service.
/// This is the primary DTO returned by query operations and used throughout the SDK.
/// </summary>
public class LocationRecord
{
    /// <summary>
    /// Gets the Automatic Number Identification (caller's phone number).
    /// May be null for 911 data-only packets that don't include a callback number.
    /// </summary>
    public string? Ani { get; set; }

    /// <summary>
    /// Gets the source timestamp from the location data, if available.
    /// Null if the source doesn't provide a timestamp.
    /// </summary>
    public DateTimeOffset? SourceTimestamp { get; set; }

    /// <summary>
    /// Gets the timestamp when this location was received by the SolleVia Location CAD service.
    /// A service may rely on a timestamp that it provides, based on whether the source of the message
    /// provides one or not. If the message provides a timestamp, that should be populated on the
    /// SourceTimestamp field.
    /// </summary>
    public required DateTimeOffset ReceivedAt { get; set; }

    /// <summary>
    /// Gets the geographic coordinates, if available.
    /// Null if coordinates are not provided or cannot be parsed.
    /// </summary>
    public LocationCoordinates? Coordinates { get; set; }

    /// <summary>
    /// Gets the house or building number.
    /// </summary>
    public string? HouseNumber { get; set; }

    /// <summary>
    /// Gets the street address.
    /// </summary>
    public string? Address { get; set; }

    /// <summary>
    /// Gets the city name.
    /// </summary>
    public string? City { get; set; }

    /// <summary>
    /// Gets the state or province.
    /// </summary>
    public string? State { get; set; }

    /// <summary>
    /// Gets the postal or ZIP code.
    /// </summary>
    public string? PostalCode { get; set; }

    /// <summary>
    /// Gets the country code (e.g., "USA").
    /// </summary>
    public string? Country { get; set; }

    /// <summary>
    /// Gets the Class of Service indicator.
    /// Examples: "2VPC00" (VoIP), "2VPC01" (Corporate VPC), "2VPC02" (Generic VPC)
    /// </summary>
    public string? ClassOfService { get; set; }

    /// <summary>
    /// Gets the Location Technology code indicating how the position was determined.
    /// Single-digit code defining the positioning method used.
    /// </summary>
    public string? LocationTechnology { get; set; }

    /// <summary>
    /// Gets the Position ID indicating the source of positioning information.
    /// </summary>
    public string? PositionId { get; set; }

    /// <summary>
    /// Gets the Station ID from the Automatic Location Identification packet.
    /// Used to retrieve customized information from the Automatic Location Database.
    /// </summary>
    public string? StationId { get; set; }

    /// <summary>
    /// Gets the Command Type indicator from the Automatic Number Identification packet.
    /// Optional field used with Station ID to make specific database requests.
    /// </summary>
    public char? CommandType { get; set; }

    /// <summary>
    /// Gets the Carrier or service provider identifier (SPID).
    /// Identifies the originating service provider.
    /// </summary>
    public string? Carrier { get; set; }

    /// <summary>
    /// Gets the Carrier phone number for the service provider.
    /// </summary>
    public string? CarrierPhone { get; set; }

    /// <summary>
    /// Gets the Callback telephone number for the caller.
    /// </summary>
    public string? CallbackNumber { get; set; }

    /// <summary>
    /// Gets the Public Safety Answering Point (PSAP) identifier.
    /// </summary>
    public string? PsapId { get; set; }

    /// <summary>
    /// Gets the Telco/Switch CLASS code for switch identification.
    /// </summary>
    public string? TelcoCode { get; set; }

    /// <summary>
    /// Gets the NG9-1-1 call type indicator.
    /// </summary>
    public string? CallType { get; set; }

    /// <summary>
    /// Gets the Sector/Cell site identifier.
    /// </summary>
    public string? Sector { get; set; }

    /// <summary>
    /// Gets the Emergency Services Routing Number (ESRN) assigned based on caller's location.
    /// </summary>
    public string? Esrn { get; set; }

    /// <summary>
    /// Gets the Emergency Services Query Key (ESRK) generated for NENA i3 network.
    /// </summary>
    public string? Esrk { get; set; }

    /// <summary>
    /// Gets the Emergency Services Number (ESN) for ESInet call control/media routing.
    /// </summary>
    public string? Esn { get; set; }

    /// <summary>
    /// Gets the raw XML data that was parsed to create this record.
    /// Useful for debugging and audit purposes.
    /// </summary>
    public string? RawData { get; set; }

    /// <summary>
    /// Gets the parser type that processed this record.
    /// </summary>
    public string? ParserType { get; set; }
}
