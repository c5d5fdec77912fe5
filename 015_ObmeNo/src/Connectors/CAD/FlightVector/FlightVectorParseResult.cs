/*
 * Holds the outcome of parsing one FlightVector message: an ignored open update, a parsed
 * incident, or a failure with an error.
 */
using System.Net.Security;
using System.Net.WebSockets;
using System.Security.Authentication;
using ObmeNo.Models.CAD;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace ObmeNo.Connectors.CAD.FlightVector;

public sealed record FlightVectorParseResult(
    bool Success,
    bool IsClosed,
    CADIncidentRecord? Incident,
    string? Error,
    IReadOnlyList<string> Warnings)
{
    /// <summary>
    /// Success is true while Incident is null, so callers must not read Success alone as an
    /// incident being present.
    /// </summary>
    public static FlightVectorParseResult IgnoredOpenUpdate() =>
        new(true, false, null, null, []);

    /// <summary>
    /// Always marks the result as closed.
    /// </summary>
    public static FlightVectorParseResult Parsed(CADIncidentRecord incident, IReadOnlyList<string> warnings) =>
        new(true, true, incident, null, warnings);

    public static FlightVectorParseResult Failed(string error) =>
        new(false, false, null, error, []);
}
