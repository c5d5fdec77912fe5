using System;
using System.Buffers.Binary;
using System.IO;
using System.Linq;
using System.Reflection.PortableExecutable;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;

namespace SolleVia.DataAgent.UpdaterPipe.Security;

/// <summary>
/// A named publisher quoted from a certificate.
/// </summary>
/// <param name="CommonName">The common name the certificate's subject carries.</param>
/// <param name="Organization">The organization the certificate's subject carries, when it has one.</param>
public sealed record AuthenticodePublisher(
    string CommonName,
    string Organization)
{
    /// <summary>
    /// Parses a publisher written as 'common name|organization'.
    /// </summary>
    /// <param name="value">The value written.</param>
    /// <returns>The publisher it names.</returns>
    public static AuthenticodePublisher Parse(string value)
    {
        // Exactly one '|' is allowed, so a name containing '|' cannot be parsed; both parts are
        // trimmed, so " A | B " gives "A" and "B".
        var parts = value.Split('|');
        if (parts.Length != 2
            || string.IsNullOrWhiteSpace(parts[0])
            || string.IsNullOrWhiteSpace(parts[1]))
        {
            throw new FormatException(
                "A trusted publisher must be written as 'common name|organization'.");
        }

        return new AuthenticodePublisher(parts[0].Trim(), parts[1].Trim());
    }

    /// <summary>
    /// Gets the publisher in the form the command line carries.
    /// </summary>
    /// <returns>The form written on a command line, as parsed back by <see cref="Parse"/>.</returns>
    public override string ToString()
    {
        // ToString is the inverse of Parse only while neither part contains '|' or surrounding
        // whitespace.
        return this.CommonName + "|" + this.Organization;
    }
}

/// <summary>
/// What is known about the Authenticode signature in a file.
/// </summary>
/// <param name="Publisher">The publisher the signing certificate names.</param>
/// <param name="HasTimestamp">Whether the signature carries a countersignature or an RFC 3161 timestamp.</param>
public sealed record AuthenticodeSignatureInfo(
    AuthenticodePublisher Publisher,
    bool HasTimestamp);

/// <summary>
/// Reads the Authenticode signature carried in a file.
/// </summary>
/// <remarks>
/// An Authenticode signature is appended to the file as a WIN_CERTIFICATE record in the
/// certificate table the file's header points at. It is read here by hand: a record of
/// revision 0x0200 and type PKCS #7 signed data.
/// </remarks>
public static class AuthenticodeSignature
{
    private const ushort WinCertificateRevision2 = 0x0200;
    private const ushort WinCertificateTypePkcsSignedData = 0x0002;
    private const int WinCertificateHeaderBytes = 8;

    private const string CounterSignatureOid = "1.2.840.113549.1.9.6";
    private const string Rfc3161TimestampOid = "1.3.6.1.4.1.311.3.3.1";
    private const string CommonNameOid = "2.5.4.3";
    private const string OrganizationOid = "2.5.4.10";

    /// <summary>
    /// Reads the signature carried in a file.
    /// </summary>
    /// <param name="path">The path to the file.</param>
    /// <returns>The signature that was found, or null when the file carries none.</returns>
    /// <remarks>
    /// Whether the signing certificate deserves the trust the caller places in the
    /// publisher it names is not decided here; that is the caller's decision.
    /// </remarks>
    public static AuthenticodeSignatureInfo? Read(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        using var image = new PEReader(stream, PEStreamOptions.LeaveOpen);

        // A file without an optional header gives a default entry of size zero, so it is reported
        // as unsigned rather than as malformed.
        var directory = image.PEHeaders.PEHeader?.CertificateTableDirectory ?? default(DirectoryEntry);
        if (directory.Size == 0)
        {
            return null;
        }

        // The certificate table is outside every section, so the address the directory
        // names is a file offset.
        if (directory.RelativeVirtualAddress <= 0
            || directory.Size < WinCertificateHeaderBytes
            || (long)directory.RelativeVirtualAddress + directory.Size > stream.Length)
        {
            throw new BadImageFormatException("The certificate table lies outside the file.");
        }

        var table = new byte[directory.Size];
        stream.Position = directory.RelativeVirtualAddress;
        stream.ReadExactly(table);

        // Only the first WIN_CERTIFICATE record is read; for example a table of 0x1000 bytes whose
        // first record's length is 0x800 yields 0x800 - 8 = 0x7F8 bytes of signed data.
        var length = BinaryPrimitives.ReadUInt32LittleEndian(table);
        var revision = BinaryPrimitives.ReadUInt16LittleEndian(table.AsSpan(4));
        var type = BinaryPrimitives.ReadUInt16LittleEndian(table.AsSpan(6));

        // The length must cover at least the 8-byte header and fit in the table, so the slice
        // below is always in range.
        if (length < WinCertificateHeaderBytes
            || length > table.Length
            || revision != WinCertificateRevision2
            || type != WinCertificateTypePkcsSignedData)
        {
            throw new BadImageFormatException("The certificate table does not hold an Authenticode signature.");
        }

        var signed = new SignedCms();
        try
        {
            // Decode only parses the structure; no signature or certificate chain is checked here.
            signed.Decode(table.AsSpan(WinCertificateHeaderBytes, (int)length - WinCertificateHeaderBytes));
        }
        catch (CryptographicException error)
        {
            throw new BadImageFormatException("The Authenticode signature cannot be decoded.", error);
        }

        if (signed.SignerInfos.Count == 0 || signed.SignerInfos[0].Certificate is null)
        {
            throw new BadImageFormatException("The Authenticode signature names no signing certificate.");
        }

        // The first signer's certificate names the publisher.
        var signer = signed.SignerInfos[0];

        // A countersignature or an RFC 3161 timestamp among the unsigned attributes marks
        // the signature as timestamped.
        var attributes = signer.UnsignedAttributes;
        var timestamped = Enumerable.Range(0, attributes.Count)
            .Select(index => attributes[index].Oid.Value)
            .Any(oid => oid == CounterSignatureOid || oid == Rfc3161TimestampOid);

        return new AuthenticodeSignatureInfo(PublisherOf(signer.Certificate!), timestamped);
    }

    /// <summary>
    /// Gets the publisher a certificate's subject names.
    /// </summary>
    /// <param name="certificate">The certificate.</param>
    /// <returns>The publisher named in its subject.</returns>
    public static AuthenticodePublisher PublisherOf(X509Certificate2 certificate)
    {
        string? commonName = null;
        string? organization = null;

        // The subject is enumerated in reverse, so when a name repeats, the one kept is the first
        // met in that order.
        foreach (var relativeName in certificate.SubjectName.EnumerateRelativeDistinguishedNames(reversed: true))
        {
            // Multi-valued relative names are skipped, since GetSingleElementType only works on a
            // name with one element.
            if (relativeName.HasMultipleElements)
            {
                continue;
            }

            switch (relativeName.GetSingleElementType().Value)
            {
                case CommonNameOid when commonName is null:
                    commonName = relativeName.GetSingleElementValue();
                    break;
                case OrganizationOid when organization is null:
                    organization = relativeName.GetSingleElementValue();
                    break;
            }
        }

        // A subject missing either name gives an empty string for it, which Parse would never
        // produce, so such a publisher cannot match a parsed one.
        return new AuthenticodePublisher(commonName ?? string.Empty, organization ?? string.Empty);
    }
}
