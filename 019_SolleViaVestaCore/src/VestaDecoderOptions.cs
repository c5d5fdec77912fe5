/*
 * Holds decoder settings: source identity and time zone, size and count limits, retention windows,
 * server addresses and a clock. Validate throws when a required value is missing or a limit is out
 * of range.
 */
using System.Net;

namespace SolleVia.Vesta.Core;

public sealed class VestaDecoderOptions
{
    public required string SourceId { get; init; }

    public required TimeZoneInfo SourceTimeZone { get; init; }

    /// <summary>
    /// The default is the largest value Validate accepts, and the value must be at least 7.
    /// </summary>
    public int MaximumFrameBytes { get; init; } = 65538;

    /// <summary>
    /// Validate requires this to be no smaller than MaximumFrameBytes; the default is 1 MiB.
    /// </summary>
    public int MaximumMessageBytes { get; init; } = 1048576;

    public int MaximumFlows { get; init; } = 256;

    public int MaximumCalls { get; init; } = 2048;

    public int MaximumLegsPerCall { get; init; } = 128;

    public int MaximumLocationsPerCall { get; init; } = 128;

    public int MaximumDeduplicationEntries { get; init; } = 8192;

    public TimeSpan FlowRetention { get; init; } = TimeSpan.FromMinutes(5);

    public TimeSpan CallRetention { get; init; } = TimeSpan.FromHours(2);

    public TimeSpan DeduplicationRetention { get; init; } = TimeSpan.FromMinutes(5);

    public TimeSpan CoverageRecoveryWindow { get; init; } = TimeSpan.FromSeconds(10);

    public required IReadOnlyCollection<IPAddress> ServerAddresses { get; init; }

    /// <summary>
    /// Time source for the decoder, which is the system clock by default.
    /// </summary>
    public TimeProvider TimeProvider { get; init; } = TimeProvider.System;

    /// <summary>
    /// The null checks run first so that the combined check below can read ServerAddresses.Count
    /// without a null dereference.
    /// </summary>
    internal void Validate()
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(SourceId);
        ArgumentNullException.ThrowIfNull(SourceTimeZone);
        ArgumentNullException.ThrowIfNull(ServerAddresses);
        ArgumentNullException.ThrowIfNull(TimeProvider);

        // Count limits must be positive, TimeSpans strictly positive, and the address list
        // non-empty with no null entries; for example, MaximumFrameBytes of 6 or 70000 fails.
        if (ServerAddresses.Count == 0 ||
            ServerAddresses.Any(a => a is null) ||
            MaximumFrameBytes is < 7 or > 65538 ||
            MaximumMessageBytes < MaximumFrameBytes ||
            MaximumFlows <= 0 ||
            MaximumCalls <= 0 ||
            MaximumLegsPerCall <= 0 ||
            MaximumLocationsPerCall <= 0 ||
            MaximumDeduplicationEntries <= 0 ||
            FlowRetention <= TimeSpan.Zero ||
            CoverageRecoveryWindow <= TimeSpan.Zero ||
            CallRetention <= TimeSpan.Zero ||
            DeduplicationRetention <= TimeSpan.Zero)
        {
            // One message covers every range failure, so the exception does not say which limit
            // failed.
            throw new ArgumentException("Decoder limits must be positive and server endpoints explicit.");
        }
    }
}
