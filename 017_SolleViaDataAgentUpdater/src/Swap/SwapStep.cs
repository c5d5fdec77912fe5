using System.Text.Json.Serialization;

namespace SolleVia.DataAgent.Updater.Swap;

/// <summary>
/// Steps are stored by name, so renaming a member breaks manifests already written, while
/// reordering does not.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<SwapStep>))]
internal enum SwapStep
{
    /// <summary>The agent is being stopped.</summary>
    Stopping,

    /// <summary>The outgoing version is being snapshotted.</summary>
    Snapshotting,

    /// <summary>The agent is being switched to the target version.</summary>
    Switching,

    /// <summary>The agent runs the target; the health gate is checking it.</summary>
    HealthGate,

    /// <summary>The gate passed and the target is being recorded as committed.</summary>
    Committing,

    /// <summary>Reverting: the agent is being stopped again.</summary>
    RevertingStop,

    /// <summary>Reverting: the outgoing snapshot is being restored.</summary>
    RevertingRestore,

    /// <summary>Reverting: switching back to the outgoing version.</summary>
    RevertingSwitch,

    /// <summary>Reverting: the agent runs the outgoing version and is being checked.</summary>
    RevertingCheck,
}
