using SolleVia.DataAgent.ConnectorContracts;

namespace ObmeNo.Core;

/// <summary>
/// Marks a SIPY provider whose call CDRs the host CDR policy governs, so a Location connector's
/// VESTA feed may take over their call records.
/// </summary>
public interface IExternalCdrPolicyCapability : ILocationProviderCapability
{
}
