/*
 * Carries one parser outcome: Succeeded sets Record, and Failed sets Error and leaves Record null.
 * Both factories replace null warnings with an empty list, so callers can iterate Warnings without
 * a null check.
 */
using SolleVia.Location.Core.Models;

namespace SolleVia.Location.Core.Parsers;

/// <summary>
/// Result container returned by location parsers.
/// </summary>
public class LocationParseResult
{
    public LocationRecord? Record { get; init; }
    public bool Success { get; init; }
    public string? Error { get; init; }
    public List<string> Warnings { get; init; } = [];

    public static LocationParseResult Succeeded(LocationRecord record, List<string>? warnings = null) =>
        new() { Record = record, Success = true, Warnings = warnings ?? [] };

    public static LocationParseResult Failed(string error, List<string>? warnings = null) =>
        new() { Success = false, Error = error, Warnings = warnings ?? [] };
}
