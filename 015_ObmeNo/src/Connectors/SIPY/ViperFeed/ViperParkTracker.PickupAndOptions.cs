using System.Threading.Channels;
using SolleVia.Sipy.Runtime;
using Quartz;
using Serilog;

namespace ObmeNo.Connectors.SIPY.ViperFeed;

/// <summary>One resolved pickup: the picked-up leg, its resumption, and its <see cref="ViperParkRecord"/>,
/// which may be null.</summary>
internal sealed record ViperParkPickup(
    ViperParkCallSnapshot Leg,
    ViperParkResumption Resumption,
    ViperParkRecord Park)
{
    /// <summary>No parked leg is known for this pickup.</summary>
    public bool FromUnknownLeg => Park?.ParkedLeg == null;
}

/// <summary>Lifecycle settings for park tracking.</summary>
internal sealed record ViperParkTrackerOptions(
    TimeSpan MaxParkDuration,       // park expiry
    TimeSpan EndedLegRetention,     // retained past End on the leg record
    TimeSpan PickupGrace,           // held ACTIVE after end before going PARKED
    TimeSpan EndedParkRetention,    // ENDED-tombstone retention
    int MaximumParks,
    int MaximumLegs,
    bool LinkLineHolds = false)     // whether line holds are linked as parks
{
    /// <summary>Production defaults for the given max park duration.</summary>
    public static ViperParkTrackerOptions For(TimeSpan maxParkDuration) => new(
        maxParkDuration,
        EndedLegRetention: TimeSpan.FromSeconds(5),
        PickupGrace: TimeSpan.FromSeconds(30),
        EndedParkRetention: TimeSpan.FromMinutes(2),
        MaximumParks: 1024,
        MaximumLegs: 4096);
}
