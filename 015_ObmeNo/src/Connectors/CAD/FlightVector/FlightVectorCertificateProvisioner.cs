/*
 * Builds and checks the TLS certificates for a FlightVector connector endpoint. The factory
 * creates a self-signed RSA root CA for a connector, then a server certificate issued by that root
 * for one endpoint address. The helpers normalize that address, put it into the certificate's
 * subject alternative name, build the HTTPS URL for it, and later check that an existing
 * certificate still covers it. The address should be passed through NormalizeEndpointAddress
 * first, so that the IP or DNS form stored in the certificate is the same one used for URLs and
 * matching.
 */
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace ObmeNo.Connectors.CAD.FlightVector;

internal static class FlightVectorCertificateFactory
{
    private const string ServerAuthenticationOid = "1.3.6.1.5.5.7.3.1";

    /// <summary>
    /// Creates a self-signed CA certificate whose subject carries the connector id. It may sign
    /// certificates (KeyCertSign, CrlSign) and has no path length limit, so it can act as the
    /// issuer passed to CreateServerCertificate.
    /// </summary>
    public static X509Certificate2 CreateRoot(
        int connectorId,
        RSA privateKey,
        DateTimeOffset notBefore,
        DateTimeOffset notAfter)
    {
        var request = new CertificateRequest(
            FlightVectorCertificateHelpers.RootSubject(connectorId),
            privateKey,
            HashAlgorithmName.SHA256,
            RSASignaturePadding.Pkcs1);

        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(
            certificateAuthority: true,
            hasPathLengthConstraint: false,
            pathLengthConstraint: 0,
            critical: true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign,
            critical: true));
        request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, critical: false));

        return request.CreateSelfSigned(notBefore, notAfter);
    }

    /// <summary>
    /// Issues an end-entity server certificate for one address, signed by issuer, and returns it
    /// with privateKey attached. The issuer must hold its own private key for request.Create to
    /// sign.
    /// </summary>
    public static X509Certificate2 CreateServerCertificate(
        string endpointAddress,
        RSA privateKey,
        X509Certificate2 issuer,
        DateTimeOffset notBefore,
        DateTimeOffset notAfter)
    {
        var request = new CertificateRequest(
            new X500DistinguishedName($"CN={endpointAddress}"),
            privateKey,
            HashAlgorithmName.SHA256,
            RSASignaturePadding.Pkcs1);

        // Marks the leaf as not a CA, so it cannot issue further certificates.
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(
            certificateAuthority: false,
            hasPathLengthConstraint: false,
            pathLengthConstraint: 0,
            critical: true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment,
            critical: true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
            new OidCollection { new Oid(ServerAuthenticationOid) },
            critical: false));
        request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, critical: false));

        var alternativeNames = new SubjectAlternativeNameBuilder();
        // An IP address goes into an IP entry and anything else into a DNS entry, which is the
        // split that MatchesEndpointAddress reads back.
        FlightVectorCertificateHelpers.AddSubjectAlternativeName(alternativeNames, endpointAddress);
        request.CertificateExtensions.Add(alternativeNames.Build(critical: false));

        var serialNumber = RandomNumberGenerator.GetBytes(16);
        // Clearing the top bit keeps the serial, read as a big-endian signed integer, positive.
        serialNumber[0] &= 0x7F;
        // A serial of all zeros is not allowed, so setting the last byte makes it 1 in the rare
        // all-zero draw.
        if (serialNumber.All(value => value == 0))
        {
            serialNumber[^1] = 0x01;
        }

        using var unsignedCertificate = request.Create(issuer, notBefore, notAfter, serialNumber);
        // The certificate returned by Create has no private key, so the leaf key is attached here.
        // The intermediate copy is disposed by the using.
        return unsignedCertificate.CopyWithPrivateKey(privateKey);
    }
}

internal static class FlightVectorCertificateHelpers
{
    public static string NormalizeEndpointAddress(string value)
    {
        // Surrounding spaces and trailing dots are dropped, so "Host.Example. " becomes
        // "Host.Example" and then "host.example" at the end of the method.
        var normalized = value.Trim().TrimEnd('.');
        if (string.IsNullOrWhiteSpace(normalized) ||
            normalized.Contains("://", StringComparison.Ordinal) ||
            normalized.Contains('/') ||
            normalized.Contains('\\') ||
            normalized.Any(char.IsWhiteSpace))
        {
            throw new InvalidOperationException("FlightVector TLS endpoint address must be a DNS hostname or static IP address without a scheme, port, or path.");
        }

        // IP addresses come back in their canonical text form, for example "2001:DB8:0:0:0:0:0:1"
        // becomes "2001:db8::1".
        if (IPAddress.TryParse(normalized, out var ipAddress))
        {
            return ipAddress.ToString();
        }

        if (Uri.CheckHostName(normalized) != UriHostNameType.Dns)
        {
            throw new InvalidOperationException($"FlightVector TLS endpoint address '{normalized}' is not a valid DNS hostname or IP address.");
        }

        return normalized.ToLowerInvariant();
    }

    public static string BuildEndpointUrl(string endpointAddress, int port, string path)
    {
        var host = IPAddress.TryParse(endpointAddress, out var ipAddress) &&
                   ipAddress.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6
            ? $"[{endpointAddress}]"
            : endpointAddress;
        return $"https://{host}:{port}/{path}";
    }

    public static void AddSubjectAlternativeName(SubjectAlternativeNameBuilder builder, string endpointAddress)
    {
        if (IPAddress.TryParse(endpointAddress, out var ipAddress))
        {
            builder.AddIpAddress(ipAddress);
            return;
        }

        builder.AddDnsName(endpointAddress);
    }

    /// <summary>
    /// Only the first SAN extension is read. IPs are compared by value, and DNS names are compared
    /// without case and without trailing dots, with no wildcard matching. A certificate with no SAN
    /// never matches.
    /// </summary>
    public static bool MatchesEndpointAddress(X509Certificate2 certificate, string endpointAddress)
    {
        var sanExtension = certificate.Extensions
            .OfType<X509SubjectAlternativeNameExtension>()
            .FirstOrDefault();
        if (sanExtension is null)
        {
            return false;
        }

        if (IPAddress.TryParse(endpointAddress, out var ipAddress))
        {
            return sanExtension.EnumerateIPAddresses()
                .Any(candidate => candidate.Equals(ipAddress));
        }

        return sanExtension.EnumerateDnsNames()
            .Any(candidate =>
                string.Equals(
                    candidate.TrimEnd('.'),
                    endpointAddress.TrimEnd('.'),
                    StringComparison.OrdinalIgnoreCase));
    }

    public static string RootSubject(int connectorId)
    {
        return $"CN=SolleVia DataAgent FlightVector Root {connectorId}";
    }

    public static string AbbreviateFingerprint(string? thumbprint)
    {
        var normalized = FlightVectorHttpsCertificateLoader.NormalizeThumbprint(thumbprint);
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return "unavailable";
        }

        // A 40-character thumbprint shows as "..." plus its last 12 characters. Values of 12
        // characters or fewer are shown whole.
        return normalized.Length <= 12
            ? normalized
            : $"...{normalized[^12..]}";
    }
}
