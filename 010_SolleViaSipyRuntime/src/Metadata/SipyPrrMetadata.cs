/*
 * Holds the PRR fields that Apply reads for ANI and position.
 */
namespace SolleVia.Sipy.Runtime.Metadata;

public sealed record SipyPrrMetadata(
    string XCallId,
    string? Ani,
    string? UserName,
    string? StationName,
    IReadOnlyDictionary<string, string> Metadata);
