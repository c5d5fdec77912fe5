/*
 * Immutable record of four counts; WindowMissed defaults to zero when omitted.
 */
namespace ObmeNo.Core;

internal sealed record SourceCdrHealth(int Unresolved, int Pending, int Failed, int WindowMissed = 0);
