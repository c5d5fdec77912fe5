using System.Collections.Generic;
using System.Threading.Tasks;

namespace ObmeNo.Core.ConnectorUpgrades;

/// <summary>
/// The selective upgrade workflow's result.
/// </summary>
/// <param name="Status">The outcome of the operation, including whether the candidate was committed (possibly with a deferred retirement tail being monitored in the background).</param>
/// <param name="CandidateGenerationIds">The candidate generation ids that this operation evaluated.</param>
/// <param name="RetirementResults">Retirement outcomes for the previous generations.</param>
/// <param name="Diagnostics">Structured diagnostics recorded during the operation.</param>
/// <param name="DeferredRetirementCompletion">
/// For <see cref="ConnectorFamilyUpgradeStatus.CommittedWithDeferredRetirement"/>: a task that completes in the background with the eventual
/// outcome of the deferred retirement tail. May be <c>null</c>.
/// </param>
internal sealed record ConnectorFamilyUpgradeResult(
    ConnectorFamilyUpgradeStatus Status,
    IReadOnlyList<string> CandidateGenerationIds,
    IReadOnlyList<ConnectorGenerationRetirementResult> RetirementResults,
    IReadOnlyList<ConnectorFamilyUpgradeDiagnostic> Diagnostics,
    Task<bool>? DeferredRetirementCompletion = null)
{
    /// <summary>
    /// Whether new processes are allowed to run with the candidate generations. True for <see cref="ConnectorFamilyUpgradeStatus.Committed"/> and
    /// <see cref="ConnectorFamilyUpgradeStatus.CommittedWithDeferredRetirement"/>.
    /// </summary>
    public bool IsCommitted => Status is ConnectorFamilyUpgradeStatus.Committed
        or ConnectorFamilyUpgradeStatus.CommittedWithDeferredRetirement;
}
