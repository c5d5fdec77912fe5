/*
 * Declares the certificate operations that pairing relies on: creating a self-signed issuer,
 * creating leaves signed by that issuer, loading a certificate by thumbprint and deleting one the
 * code owns. It also declares records for retired leaves and for pairing operation state.
 */
using System.Security.Cryptography.X509Certificates;

namespace SolleVia.Capture.Pairing;

public sealed record RetiredLeaf(string Thumbprint, DateTimeOffset ActivatedReplacementAt);

public interface IPairingCertificates
{
    void DeleteOwned(string thumbprint);
    X509Certificate2 Load(string thumbprint);
    X509Certificate2 CreateIssuer(string application, Guid id, DateTimeOffset now);

    X509Certificate2 CreateLeaf(string application, Guid id, string? endpoint, int days,
        X509Certificate2 issuer, DateTimeOffset now);
}

public sealed record PairingOperation(Guid Id, Guid PeerInstanceId, string Stage, string? Failure);
