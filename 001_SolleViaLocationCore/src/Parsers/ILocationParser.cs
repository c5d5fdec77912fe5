using SolleVia.Location.Core.Models;

namespace SolleVia.Location.Core.Parsers;

/// <summary>
/// Defines the contract for parsing location data from various sources.
/// </summary>
public interface ILocationParser
{
    /// <summary>
    /// Gets the type of parser (e.g., "NG911", "E2", "PIDF-LO").
    /// </summary>
    string ParserType { get; }

    /// <summary>
    /// Parses raw data into structured location information.
    /// Returns a failure result if the data is malformed, unrecognized, or fails validation.
    /// </summary>
    /// <param name="rawData">The raw data to parse</param>
    /// <param name="receivedAt">Timestamp when the data was received</param>
    /// <returns>A LocationParseResult containing the parsed location data or failure details</returns>
    LocationParseResult Parse(string rawData, DateTimeOffset receivedAt);

    /// <summary>
    /// Determines if this parser can handle the given raw data format.
    /// </summary>
    /// <param name="rawData">The raw data to evaluate</param>
    /// <returns>True if this parser can handle the data format; otherwise, false</returns>
    bool CanParse(string rawData);
}
