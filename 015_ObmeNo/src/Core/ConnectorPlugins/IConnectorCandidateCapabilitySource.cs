using System.Threading;
using System.Threading.Tasks;
using SolleVia.DataAgent.ConnectorContracts;

namespace ObmeNo.Core.ConnectorPlugins;

/// <summary>
/// Resolves capabilities from a candidate whose leases remain private until activation.
/// </summary>
internal interface IConnectorCandidateCapabilitySource
{
    /// <summary>
    /// The returned lease stays private to the candidate until activation; the caller owns and
    /// releases it.
    /// </summary>
    ValueTask<IConnectorCapabilityLease<TCapability>> AcquireCandidateAsync<TCapability>(
        string providerGenerationId,
        ConnectorCapabilityRequest request,
        CancellationToken cancellationToken)
        where TCapability : class, IConnectorCapability;
}
