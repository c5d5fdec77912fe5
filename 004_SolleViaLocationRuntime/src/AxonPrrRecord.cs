/*
 * Immutable result of a successful parse, pairing the call identifiers and metadata with the
 * time-sorted locations.
 */
using System.Collections.Generic;
using SolleVia.Location.Core.Models;

namespace SolleVia.Location.Runtime;

public sealed record AxonPrrRecord(
    string RecordId,
    string CncId,
    string XCallId,
    string? Ani,
    string? CpeUserName,
    string? CpeStationName,
    IReadOnlyDictionary<string, string> Metadata,
    IReadOnlyList<LocationRecord> Locations
);
