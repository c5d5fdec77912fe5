/*
 * Certificate operations for pairing: load by thumbprint, create an issuer and a leaf tied to an
 * issuer, endpoint and lifetime in days, and delete owned ones.
 */
using System;
using System.Security.Cryptography.X509Certificates;

namespace SolleVia.Capture.Pairing;

public interface IPairingCertificates
{
    X509Certificate2 Load(string thumbprint);
    X509Certificate2 CreateIssuer(string application, Guid id, DateTimeOffset now);
    X509Certificate2 CreateLeaf(string application, Guid id, string endpoint, int days, X509Certificate2 issuer, DateTimeOffset now);
    void DeleteOwned(string thumbprint);
}
