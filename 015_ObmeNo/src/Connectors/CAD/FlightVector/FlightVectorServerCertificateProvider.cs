using System.Security.Cryptography.X509Certificates;

namespace ObmeNo.Connectors.CAD.FlightVector;

/// <summary>
/// Supplies the current server certificate for inbound TLS without interrupting established connections.
/// </summary>
public sealed class FlightVectorServerCertificateProvider : IDisposable
{
    private readonly object _sync = new();
    private readonly List<X509Certificate2> _retiredCertificates = [];
    private X509Certificate2 _currentCertificate;
    private bool _disposed;

    /// <summary>
    /// Takes ownership of the initial certificate; it is disposed with the provider or kept as
    /// retired after a replace.
    /// </summary>
    public FlightVectorServerCertificateProvider(X509Certificate2 initialCertificate)
    {
        _currentCertificate = initialCertificate;
    }

    /// <summary>Returns the certificate for new connections without disposing retired material while open connections may still reference it.</summary>
    public X509Certificate2 GetCurrentCertificate()
    {
        // The lock makes a read that races with Replace see either the old or the new certificate,
        // never a disposed one.
        lock (_sync)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            return _currentCertificate;
        }
    }

    /// <summary>Promotes a replacement certificate for new connections.</summary>
    public void Replace(X509Certificate2 certificate)
    {
        lock (_sync)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);

            // The same thumbprint means the same certificate, so the duplicate is disposed and the
            // current instance stays in place. The caller must not use the passed instance after
            // this call.
            if (string.Equals(
                certificate.Thumbprint,
                _currentCertificate.Thumbprint,
                StringComparison.OrdinalIgnoreCase))
            {
                certificate.Dispose();
                return;
            }

            // In-flight handshakes may still reference the old instance, so it is retired
            // rather than disposed until the provider itself is disposed.
            _retiredCertificates.Add(_currentCertificate);
            _currentCertificate = certificate;
        }
    }

    /// <summary>
    /// Idempotent. Every certificate the provider ever served, current and retired, is disposed
    /// here and only here.
    /// </summary>
    public void Dispose()
    {
        lock (_sync)
        {
            if (_disposed)
                return;

            _disposed = true;
            _currentCertificate.Dispose();
            foreach (var retired in _retiredCertificates)
                retired.Dispose();
            _retiredCertificates.Clear();
        }
    }
}
