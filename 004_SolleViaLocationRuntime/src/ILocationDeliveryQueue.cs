/*
 * Holds the limits and timings for a location delivery queue, plus a record describing a failed
 * delivery. The options are init-only with defaults, and Validate rejects values the queue could
 * not work with.
 */
using System;
using SolleVia.Location.Core.Models;

namespace SolleVia.Location.Runtime;

public sealed class LocationDeliveryQueueOptions
{
    public int MaximumCalls { get; init; } = 10_000;
    public int MaximumLocationsPerCall { get; init; } = 256;
    public int MaximumConcurrentDeliveries { get; init; } = 8;
    public int MaximumAttempts { get; init; } = 5;
    public TimeSpan InitialRetryDelay { get; init; } = TimeSpan.FromSeconds(1);
    public TimeSpan MaximumRetryDelay { get; init; } = TimeSpan.FromMinutes(1);
    public TimeSpan CompletedCallRetention { get; init; } = TimeSpan.FromMinutes(1);
    public TimeSpan ActiveCallRetention { get; init; } = TimeSpan.FromHours(24);
    public TimeSpan AcceptedLocationRetention { get; init; } = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Throws ArgumentOutOfRangeException when any count or duration is zero or negative, or when
    /// MaximumRetryDelay is below InitialRetryDelay.
    /// </summary>
    internal void Validate()
    {
        if (MaximumCalls <= 0 || MaximumLocationsPerCall <= 0 ||
            MaximumConcurrentDeliveries <= 0 || MaximumAttempts <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(MaximumCalls), "Queue limits must be greater than zero.");
        }
        // Equal retry delays pass, so both set to 1 second is valid.
        if (InitialRetryDelay <= TimeSpan.Zero || MaximumRetryDelay < InitialRetryDelay ||
            CompletedCallRetention <= TimeSpan.Zero || ActiveCallRetention <= TimeSpan.Zero ||
            AcceptedLocationRetention <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(InitialRetryDelay), "Queue durations are invalid.");
        }
    }
}

/// <summary>
/// Pairs the call and location with the final outcome and the number of attempts made.
/// </summary>
public sealed record LocationDeliveryFailure(
    LocationCallContext Call,
    LocationRecord Location,
    LocationDeliveryOutcome Outcome,
    int AttemptCount
);
