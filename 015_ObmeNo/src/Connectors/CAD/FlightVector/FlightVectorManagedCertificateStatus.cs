/*
 * Reports how far managed certificate setup has got, using three flags that the factories raise in
 * order: Unsupported clears all three, NotPrepared sets only Supported, NotReady adds Prepared,
 * and CreateReady sets all three. Only CreateReady fills the endpoint and leaf fields.
 */
namespace ObmeNo.Connectors.CAD.FlightVector;

public sealed record FlightVectorManagedCertificateStatus(
    bool Supported,
    bool Prepared,
    bool Ready,
    string? Message,
    string? EndpointAddress,
    string? LeafSubject,
    string? LeafFingerprint,
    DateTimeOffset? LeafNotBefore,
    DateTimeOffset? LeafNotAfter,
    bool RenewalDue,
    string? RootFingerprint,
    DateTimeOffset? RootNotAfter)
{
    public static FlightVectorManagedCertificateStatus Unsupported() =>
        new(false, false, false, "Managed FlightVector certificates are supported only on Windows.", null, null, null, null, null, false, null, null);

    public static FlightVectorManagedCertificateStatus NotPrepared(string message) =>
        new(true, false, false, message, null, null, null, null, null, false, null, null);

    /// <summary>
    /// Leaves every endpoint and leaf field null and RenewalDue false, and keeps only the root
    /// fingerprint and expiry that were passed in.
    /// </summary>
    public static FlightVectorManagedCertificateStatus NotReady(string message, string? rootFingerprint, DateTimeOffset? rootNotAfter) =>
        new(true, true, false, message, null, null, null, null, null, false, rootFingerprint, rootNotAfter);

    /// <summary>
    /// The renewalDue argument sets both the flag and the message. Thumbprints are passed through
    /// AbbreviateFingerprint, and all dates are converted with ToUniversalTime, so leaf and root
    /// times share one offset.
    /// </summary>
    public static FlightVectorManagedCertificateStatus CreateReady(
        System.Security.Cryptography.X509Certificates.X509Certificate2 leaf,
        System.Security.Cryptography.X509Certificates.X509Certificate2 root,
        string endpointAddress,
        bool renewalDue) =>
        new(
            true,
            true,
            true,
            renewalDue
                ? "The server certificate is ready and due for renewal."
                : "The managed certificate is ready.",
            endpointAddress,
            leaf.Subject,
            FlightVectorCertificateHelpers.AbbreviateFingerprint(leaf.Thumbprint),
            leaf.NotBefore.ToUniversalTime(),
            leaf.NotAfter.ToUniversalTime(),
            renewalDue,
            FlightVectorCertificateHelpers.AbbreviateFingerprint(root.Thumbprint),
            root.NotAfter.ToUniversalTime());
}
