using System.Collections.Generic;

namespace ObmeNo.Core.Capabilities;

/// <summary>
/// Admits one provider generation's fresh ingress only during its serving window.
/// </summary>
internal interface IConnectorIngressAdmissionGate
{
    /// <summary>
    /// Returns false once the generation is draining, completed or was never activated, so callers
    /// must check before taking new work.
    /// </summary>
    bool AcceptsFreshWork(string providerGenerationId);
}

/// <summary>
/// Allows connector-private ingress initialization to receive its admission gate.
/// </summary>
internal interface IConnectorIngressAdmissionGateConsumer
{
    /// <summary>
    /// Hands the gate to ingress setup before any fresh work is admitted.
    /// </summary>
    void SetAdmissionGate(IConnectorIngressAdmissionGate gate);
}

/// <summary>
/// Controls the runtime admission state for each connector provider generation.
/// </summary>
public interface IConnectorIngressGenerationControl
{
    /// <summary>
    /// Makes the generation eligible for new fresh-work admission.
    /// </summary>
    void ActivateGeneration(string providerGenerationId);
    /// <summary>
    /// Activates several generations together, so no one of them admits fresh work while the others
    /// are still inactive.
    /// </summary>
    void ActivateGenerations(IReadOnlyCollection<string> providerGenerationIds);

    /// <summary>
    /// Immediately rejects new fresh work while allowing existing work to drain.
    /// </summary>
    void BeginGenerationDrain(string providerGenerationId);

    /// <summary>
    /// Removes the generation from the admission registry after shutdown.
    /// </summary>
    void CompleteGeneration(string providerGenerationId);
}
