using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using SolleVia.Capture.Pairing;
using Xunit;

namespace ObmeNo.Tests.Capture;

public sealed class PairingProtocolTests
{
    private static readonly Guid Capture = Guid.Parse("7b0a4a8e-3d1c-4f55-9f0e-2b6c1d5e8a10");
    private static readonly DateTimeOffset Now = DateTimeOffset.UtcNow;

    private static X509Certificate2 Issuer(Guid id, RSA key)
    {
        var request = new CertificateRequest($"CN=capture {id} issuer", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, true, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign, true));
        var san = new SubjectAlternativeNameBuilder();
        san.AddUri(new Uri(PairingProtocol.Identity("capture", id)));
        request.CertificateExtensions.Add(san.Build());
        return request.CreateSelfSigned(Now.AddMinutes(-5), Now.AddYears(1));
    }

    private static X509Certificate2 Leaf(X509Certificate2 issuer, Guid id, string ip)
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest($"CN=capture {id}", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], true));
        var san = new SubjectAlternativeNameBuilder();
        san.AddUri(new Uri(PairingProtocol.Identity("capture", id)));
        san.AddIpAddress(IPAddress.Parse(ip));
        request.CertificateExtensions.Add(san.Build());
        return request.Create(issuer, Now.AddMinutes(-5), Now.AddDays(90), [1, 2, 3, 4]);
    }

    private static PairingDocument Document(X509Certificate2 issuer) => new(1, "capture", Capture,
        PairingProtocol.Reference("capture", Capture), "https://127.0.0.1:50443", Convert.ToBase64String(issuer.RawData), PairingProtocol.Fingerprint(issuer));

    [Fact]
    public void Exported_document_validates_and_its_fingerprint_is_the_sha256_of_the_certificate()
    {
        using var key = RSA.Create(2048);
        using var issuer = Issuer(Capture, key);
        var document = Document(issuer);
        PairingProtocol.Validate(document, "capture", Now);
        Assert.Equal(Convert.ToHexString(SHA256.HashData(issuer.RawData)), document.Fingerprint.Replace(":", ""));
        Assert.Equal(95, document.Fingerprint.Length);
        Assert.True(PairingProtocol.MatchesReference(PairingProtocol.BindingReference("capture", Capture), "capture", Capture));
    }

    public static TheoryData<Func<PairingDocument, PairingDocument>> Tampered => new()
    {
        d => d with { Fingerprint = d.Fingerprint.Replace('A', 'B').Replace('1', '2') },
        d => d with { Application = "dataagent", Reference = PairingProtocol.Reference("dataagent", Capture), Endpoint = null },
        d => d with { InstanceId = Guid.NewGuid() },
        d => d with { Endpoint = "http://127.0.0.1:50443" },
        d => d with { Endpoint = "https://127.0.0.1/path" },
        d => d with { Version = 2 },
    };

    [Theory]
    [MemberData(nameof(Tampered))]
    public void Altered_document_is_refused(Func<PairingDocument, PairingDocument> alter)
    {
        using var key = RSA.Create(2048);
        using var issuer = Issuer(Capture, key);
        var error = Assert.Throws<PairingException>(() => PairingProtocol.Validate(alter(Document(issuer)), "capture", Now));
        Assert.Equal("invalid_pairing_file", error.Code);
    }

    [Fact]
    public void Leaf_is_accepted_only_from_the_approved_issuer_for_the_named_host()
    {
        using var key = RSA.Create(2048);
        using var issuer = Issuer(Capture, key);
        using var otherKey = RSA.Create(2048);
        using var other = Issuer(Capture, otherKey);
        using var leaf = Leaf(issuer, Capture, "127.0.0.1");
        using var foreign = Leaf(other, Capture, "127.0.0.1");
        var document = Document(issuer);
        Assert.True(PairingProtocol.ValidateLeaf(leaf, document, Now, "127.0.0.1"));
        Assert.False(PairingProtocol.ValidateLeaf(leaf, document, Now, "127.0.0.2"));
        Assert.False(PairingProtocol.ValidateLeaf(foreign, document, Now, "127.0.0.1"));
        Assert.False(PairingProtocol.ValidateLeaf(leaf, document, Now.AddDays(120), null));
    }
}
