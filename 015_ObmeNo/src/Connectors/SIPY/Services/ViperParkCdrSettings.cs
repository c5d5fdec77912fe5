using System;
using ObmeNo.Connectors.SIPY.ViperFeed;

namespace ObmeNo.Connectors.SIPY.Services;

/// <summary>Reassembly and drain bounds shared by VIPER CDR sinks in one connector instance.</summary>
internal sealed record ViperParkCdrSettings(
    TimeSpan RecentLegRetention,
    TimeSpan LateLinkWait,
    TimeSpan ParkedLegRetention,
    TimeSpan PendingFinalRetention,
    int MaximumLegs)
{
    /// <summary>Build settings that cover the longest protected park and three-way recovery drain.</summary>
    public static ViperParkCdrSettings For(ViperParkTrackerOptions tracker)
    {
        // Parked legs must outlive the longest park, its pickup grace and the ended-park hold,
        // plus one extra minute; a one-minute park with 30s grace and 2m hold keeps legs 4m30s.
        var parkedRetention = tracker.MaxParkDuration +
                              tracker.PickupGrace +
                              tracker.EndedParkRetention +
                              TimeSpan.FromMinutes(1);
        // Pending finals wait at least twice the recovery drain timeout, so a slow three-way
        // recovery drain cannot expire them early.
        var drainProtection = SipyWebSocketManager.RecoveryDrainTimeout * 2;
        return new ViperParkCdrSettings(
            tracker.EndedLegRetention + TimeSpan.FromSeconds(10),
            tracker.EndedParkRetention,
            parkedRetention,
            parkedRetention > drainProtection ? parkedRetention : drainProtection,
            tracker.MaximumLegs);
    }
}
