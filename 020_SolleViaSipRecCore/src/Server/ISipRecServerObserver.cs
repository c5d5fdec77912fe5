namespace SolleVia.SipRec.Core.Server;

using System.Security.Cryptography.X509Certificates;

/// <summary>
/// Receives model-level call updates from a SIPREC recording server.
/// </summary>
public interface ISipRecServerObserver
{
    /// <summary>
    /// Handles one observation event.
    /// </summary>
    /// <param name="observation">The observation to handle.</param>
    /// <param name="cancellationToken">A token used to stop the operation.</param>
    /// <returns>A task that completes when the observation has been handled.</returns>
    System.Threading.Tasks.ValueTask OnObservationAsync(
        SipRecServerObservation observation,
        System.Threading.CancellationToken cancellationToken);
}
