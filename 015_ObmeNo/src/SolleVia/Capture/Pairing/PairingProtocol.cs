using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace SolleVia.Capture.Pairing;

/// <summary>
/// The rules both sides of a pairing apply: certificate identities and references, fingerprints,
/// delivery addresses, and the checks on an imported pairing document and on a peer's leaf.
/// </summary>
public static class PairingProtocol
{
    private const string ServerAuth = "1.3.6.1.5.5.7.3.1";
    private const string ClientAuth = "1.3.6.1.5.5.7.3.2";

    public static JsonSerializerOptions Json { get; } = new(JsonSerializerDefaults.Web);

    /// <summary>The URI placed in the subject alternative name of every certificate of an installation.</summary>
    public static string Identity(string application, Guid id) => $"urn:sollevia:pairing:{application}:{id:D}";

    /// <summary>The reference carried in a pairing document.</summary>
    public static string Reference(string application, Guid id) => $"{application}:{id:D}";

    /// <summary>The normalized certificate reference a managed binding stores.</summary>
    public static string BindingReference(string application, Guid id) => $"{application}-{id:D}";

    public static bool MatchesReference(string? value, string application, Guid id)
        => string.Equals(value, Reference(application, id), StringComparison.OrdinalIgnoreCase)
            || string.Equals(value, BindingReference(application, id), StringComparison.OrdinalIgnoreCase);

    /// <summary>SHA-256 of the certificate's DER bytes, as colon-separated upper-case hex pairs.</summary>
    public static string Fingerprint(X509Certificate2 certificate)
        => string.Join(':', SHA256.HashData(certificate.RawData).Select(b => b.ToString("X2")));

    /// <summary>An absolute HTTPS address with an explicit port and no credentials, path, query or fragment.</summary>
    public static bool ValidEndpoint(string? endpoint)
        => endpoint is { Length: <= 2048 }
            && Uri.TryCreate(endpoint, UriKind.Absolute, out var uri)
            && uri.Scheme == Uri.UriSchemeHttps && uri.UserInfo.Length == 0
            && uri.AbsolutePath == "/" && uri.Query.Length == 0 && uri.Fragment.Length == 0
            && endpoint.TrimEnd('/').EndsWith(":" + uri.Port, StringComparison.Ordinal);

    /// <summary>Throws unless the document is a well-formed, currently valid pairing file of the expected application.</summary>
    public static void Validate(PairingDocument? document, string application, DateTimeOffset now)
    {
        if (document is null || document.Version != 1 || document.Application != application
            || document.InstanceId == Guid.Empty || document.Reference != Reference(application, document.InstanceId))
            throw Invalid($"This is not a {application} pairing file for a single installation.");
        if (application == "capture" ? !ValidEndpoint(document.Endpoint) : document.Endpoint is not null)
            throw Invalid("The pairing file's delivery address is not valid.");
        using var certificate = Parse(document);
        var constraints = certificate.Extensions.OfType<X509BasicConstraintsExtension>().FirstOrDefault();
        if (constraints is not { CertificateAuthority: true } || !HasIdentity(certificate, application, document.InstanceId))
            throw Invalid("The pairing file does not carry this installation's issuer certificate.");
        if (certificate.NotBefore.ToUniversalTime() > now.UtcDateTime || certificate.NotAfter.ToUniversalTime() <= now.UtcDateTime)
            throw Invalid("The pairing certificate is not valid at this time.");
        if (document.Fingerprint != Fingerprint(certificate))
            throw Invalid("The pairing file's fingerprint does not match its certificate.");
    }

    /// <summary>
    /// True when the leaf chains to the peer's approved issuer alone, is valid now, names the
    /// peer's identity, carries the usage of the peer's role and, when a host is given for a
    /// Capture peer, names that host.
    /// </summary>
    public static bool ValidateLeaf(X509Certificate2 leaf, PairingDocument peer, DateTimeOffset now, string? host)
    {
        try
        {
            using var issuer = Parse(peer);
            if (leaf.NotBefore.ToUniversalTime() > now.UtcDateTime || leaf.NotAfter.ToUniversalTime() <= now.UtcDateTime
                || !HasIdentity(leaf, peer.Application, peer.InstanceId))
                return false;
            var usage = leaf.Extensions.OfType<X509EnhancedKeyUsageExtension>().FirstOrDefault();
            var required = peer.Application == "capture" ? ServerAuth : ClientAuth;
            if (usage is null || !usage.EnhancedKeyUsages.Cast<System.Security.Cryptography.Oid>().Any(o => o.Value == required))
                return false;
            if (host is not null && peer.Application == "capture" && !NamesHost(leaf, host))
                return false;
            using var chain = new X509Chain();
            chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
            chain.ChainPolicy.CustomTrustStore.Add(issuer);
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            chain.ChainPolicy.VerificationTime = now.UtcDateTime;
            return chain.Build(leaf) && chain.ChainElements.Count == 2
                && chain.ChainElements[1].Certificate.RawData.AsSpan().SequenceEqual(issuer.RawData);
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException or PairingException)
        {
            return false;
        }
    }

    private static X509Certificate2 Parse(PairingDocument document)
    {
        if (document.Certificate is not { Length: > 0 and <= 16_000 })
            throw Invalid("The pairing file has no certificate.");
        try { return X509CertificateLoader.LoadCertificate(Convert.FromBase64String(document.Certificate)); }
        catch (Exception ex) when (ex is CryptographicException or FormatException)
        { throw Invalid("The pairing certificate cannot be read."); }
    }

    private static bool HasIdentity(X509Certificate2 certificate, string application, Guid id)
        => certificate.Extensions.OfType<X509SubjectAlternativeNameExtension>()
            .Any(san => SubjectUris(san).Contains(Identity(application, id), StringComparer.OrdinalIgnoreCase));

    private static bool NamesHost(X509Certificate2 certificate, string host)
    {
        var san = certificate.Extensions.OfType<X509SubjectAlternativeNameExtension>().FirstOrDefault();
        if (san is null) return false;
        return IPAddress.TryParse(host, out var address)
            ? san.EnumerateIPAddresses().Any(a => a.Equals(address))
            : san.EnumerateDnsNames().Any(name => string.Equals(name, host, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Reads the URI entries ([6] IA5String) of a subject alternative name.</summary>
    private static IEnumerable<string> SubjectUris(X509SubjectAlternativeNameExtension san)
    {
        var reader = new System.Formats.Asn1.AsnReader(san.RawData, System.Formats.Asn1.AsnEncodingRules.DER);
        var names = reader.ReadSequence();
        var uris = new List<string>();
        var uriTag = new System.Formats.Asn1.Asn1Tag(System.Formats.Asn1.TagClass.ContextSpecific, 6);
        while (names.HasData)
        {
            if (names.PeekTag() == uriTag) uris.Add(names.ReadCharacterString(System.Formats.Asn1.UniversalTagNumber.IA5String, uriTag));
            else names.ReadEncodedValue();
        }
        return uris;
    }

    private static PairingException Invalid(string message) => new("invalid_pairing_file", message);
}
