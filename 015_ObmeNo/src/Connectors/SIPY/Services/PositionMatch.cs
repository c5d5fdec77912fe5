/*
 * Immutable record pairing a Position with a MatchedIdentifier string, compared by value.
 */
using ObmeNo.Models.Realtime;

namespace ObmeNo.Connectors.SIPY.Services;

internal sealed record PositionMatch(Position Position, string MatchedIdentifier);
