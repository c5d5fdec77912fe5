/*
 * Immutable record pairing a parser identifier with a display name.
 */
namespace SolleVia.Vesta.Core;

public sealed record CallFeedParserDescriptor(
    string Id,
    string DisplayName);
