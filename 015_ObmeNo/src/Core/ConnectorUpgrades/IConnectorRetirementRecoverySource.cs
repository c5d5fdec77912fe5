using System.Collections.Generic;

namespace ObmeNo.Core.ConnectorUpgrades;

/// <summary>
/// Makes this worker's private bounded-retirement ledger available to
/// generation-free agent recovery reporting.
/// </summary>
internal interface IConnectorRetirementRecoverySource
{
    /// <summary>
    /// Returns a copy of the ledger, so later changes do not appear in it.
    /// </summary>
    IReadOnlyList<ConnectorRetirementRecoverySnapshot> SnapshotRetirementRecovery();
}
