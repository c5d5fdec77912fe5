namespace ObmeNo.Core.ConnectorUpgrades;

/// <summary>
/// Names the immutable coordinator substates for diagnostics and one-shot
/// executor admission.
/// </summary>
internal enum ConnectorUpgradeCoordinatorState
{
    /// <summary>Durable recovery has not reached a terminal startup outcome.</summary>
    Starting,

    /// <summary>Recovery completed and no replacement transaction is active.</summary>
    Ready,

    /// <summary>A replacement transaction or durable recovery decision is executing.</summary>
    Executing,

    /// <summary>
    /// A prepared undecided transaction remains unrecovered; every caller is rejected.
    /// </summary>
    RecoveryRequired,
}
