/*
 * Keeps one listener registration per connector id in a concurrent dictionary shared across
 * threads. Register replaces any earlier entry for the id, and later calls look the entry up to
 * check the listener or swap its certificate.
 */
using System.Collections.Concurrent;

namespace ObmeNo.Connectors.CAD.FlightVector;

/// <summary>
/// Runtime ownership registry for active FlightVector webhook listeners.
/// </summary>
public sealed class FlightVectorRuntimeRegistry
{
    private readonly ConcurrentDictionary<int, FlightVectorRuntimeRegistration> _registrations = new();

    public void Register(
        int connectorId,
        FlightVectorConnectorOptions options,
        FlightVectorWebhookListener listener,
        FlightVectorServerCertificateProvider certificateProvider)
    {
        _registrations[connectorId] = new FlightVectorRuntimeRegistration(options, listener, certificateProvider);
    }

    /// <summary>
    /// Removes the entry only if it still holds this exact provider instance, so a caller with an
    /// older provider cannot remove a newer registration for the same id. A null provider does
    /// nothing.
    /// </summary>
    public void Unregister(int connectorId, FlightVectorServerCertificateProvider certificateProvider)
    {
        if (certificateProvider == null)
        {
            return;
        }

        if (_registrations.TryGetValue(connectorId, out var existing) &&
            ReferenceEquals(existing.CertificateProvider, certificateProvider))
        {
            _registrations.TryRemove(connectorId, out _);
        }
    }

    public bool IsListenerRunning(int connectorId) =>
        _registrations.TryGetValue(connectorId, out var registration) &&
        registration.Listener.IsRunning;

    /// <summary>
    /// Returns false when no registration exists or the provider throws ObjectDisposedException;
    /// any other exception from Replace propagates.
    /// </summary>
    public bool TryReplaceServerCertificate(int connectorId, System.Security.Cryptography.X509Certificates.X509Certificate2 certificate)
    {
        if (!_registrations.TryGetValue(connectorId, out var registration))
        {
            return false;
        }

        try
        {
            registration.CertificateProvider.Replace(certificate);
            return true;
        }
        catch (ObjectDisposedException)
        {
            return false;
        }
    }

    internal bool TryGet(int connectorId, out FlightVectorRuntimeRegistration registration)
        => _registrations.TryGetValue(connectorId, out registration!);
}
