/*
 * Holds the archive protocol constants and stateless helpers used by the HTTP client: capability
 * and error-code checks, bundle-id derivation, canonical identity JSON, hashing, and format
 * checks. BundleId and CanonicalIdentityJson both write fields in ordinal key order and escape
 * strings through CanonicalString. BundleId leaves out the bundleId field and hashes the JSON
 * text, so the id depends on the other seven identity fields only.
 */
using System.Security.Cryptography;
using System.Text;
using SolleVia.Capture.Delivery.Grpc;
using Grpc.Core;

namespace ObmeNo.Capture;

/// <summary>
/// Archive-intake constants plus canonical bundle identity, hashing, and compact JWS format checks.
/// </summary>
internal static class ArchiveContract
{
    public const string Capability = "archive.receipts.v1";
    public const int ProtocolVersion = 1;
    public const string ErrorTrailer = "gwx-archive-error";
    public const string RoleOriginal = "original";
    public const string RoleProcessing = "processing";
    public const string RoleManifest = "manifest";
    public const string RoleCanonicalWav = "canonical-wav";
    public const int MaxManifestBytes = 65536;
    public const int MaxReceiptBytes = 16384;
    public const int MaxRegistryBytes = 65536;
    public const long MaxOriginalBytes = 2L * 1024 * 1024 * 1024;
    public const string ConsumerId = "dataagent-archive";
    public const string ProcessingReadConsumerId = "archive-processing";
    public const int UploadPartBytes = 8 * 1024 * 1024;

    /// <summary>
    /// Both conditions must hold: protocol version at least 1 and the capability string listed.
    /// </summary>
    public static bool Supports(CaptureInfo info)
        => info.ArchiveProtocolVersion >= ProtocolVersion && info.Capabilities.Contains(Capability);

    /// <summary>
    /// Three codes count as source unavailable, one of them in lower case.
    /// </summary>
    public static bool IsSourceUnavailable(string? code)
        => code == "ARCHIVE_SOURCE_NOT_INSTALLED" || code == "ARCHIVE_SOURCE_UNAVAILABLE" || code == "source_not_installed";

    /// <summary>
    /// Returns the first trailer with that key, or null when none is present.
    /// </summary>
    public static string? ErrorCode(RpcException error)
        => error.Trailers.FirstOrDefault(entry => entry.Key == ErrorTrailer)?.Value;

    /// <summary>
    /// Keys appear in ordinal order and the output is 64 lowercase hex characters, so it passes
    /// IsHex64. Changing the field order or the escaping would change every derived id.
    /// </summary>
    public static string BundleId(ArchiveBundleIdentityProto identity)
    {
        var identical = new StringBuilder("{");
        identical.Append("\"archiveGeneration\":").Append(identity.ArchiveGeneration);
        identical.Append(",\"captureInstanceId\":");
        CanonicalString(identical, identity.CaptureInstanceId);
        identical.Append(",\"environment\":");
        CanonicalString(identical, identity.Environment);
        identical.Append(",\"identityVersion\":").Append(identity.IdentityVersion);
        identical.Append(",\"recordingId\":");
        CanonicalString(identical, identity.RecordingId);
        identical.Append(",\"recordingRevision\":").Append(identity.RecordingRevision);
        identical.Append(",\"sourceInstallationId\":");
        CanonicalString(identical, identity.SourceInstallationId);
        identical.Append(",\"tenantId\":");
        CanonicalString(identical, identity.TenantId);
        identical.Append('}');
        return Sha256Hex(Encoding.UTF8.GetBytes(identical.ToString()));
    }

    /// <summary>
    /// The same layout as BundleId, with bundleId added where it falls in sorted key order.
    /// </summary>
    public static string CanonicalIdentityJson(ArchiveBundleIdentityProto identity)
    {
        var output = new StringBuilder("{");
        output.Append("\"archiveGeneration\":").Append(identity.ArchiveGeneration);
        output.Append(",\"bundleId\":");
        CanonicalString(output, identity.BundleId);
        output.Append(",\"captureInstanceId\":");
        CanonicalString(output, identity.CaptureInstanceId);
        output.Append(",\"environment\":");
        CanonicalString(output, identity.Environment);
        output.Append(",\"identityVersion\":").Append(identity.IdentityVersion);
        output.Append(",\"recordingId\":");
        CanonicalString(output, identity.RecordingId);
        output.Append(",\"recordingRevision\":").Append(identity.RecordingRevision);
        output.Append(",\"sourceInstallationId\":");
        CanonicalString(output, identity.SourceInstallationId);
        output.Append(",\"tenantId\":");
        CanonicalString(output, identity.TenantId);
        return output.Append('}').ToString();
    }

    private static void CanonicalString(StringBuilder output, string value)
    {
        output.Append('"');
        foreach (var character in value)
        {
            switch (character)
            {
                case '"': output.Append("\\\""); break;
                case '\\': output.Append("\\\\"); break;
                case '\b': output.Append("\\b"); break;
                case '\f': output.Append("\\f"); break;
                case '\n': output.Append("\\n"); break;
                case '\r': output.Append("\\r"); break;
                case '\t': output.Append("\\t"); break;
                default:
                    if (character < ' ') output.Append("\\u").Append(((int)character).ToString("x4"));
                    else output.Append(character);
                    break;
            }
        }
        output.Append('"');
    }

    public static string Sha256Hex(ReadOnlySpan<byte> data) => Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();

    /// <summary>
    /// Uppercase hex is rejected, which matches the output of Sha256Hex.
    /// </summary>
    public static bool IsHex64(string? value) => value is { Length: 64 } && value.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');

    /// <summary>
    /// Only the shape is checked: three non-empty base64url segments, with no signature check. The
    /// length limit counts characters, which equals bytes for any string that passes the ASCII-only
    /// character test.
    /// </summary>
    public static bool IsCompactJws(string value, int maxBytes)
    {
        if (value.Length == 0 || value.Length > maxBytes) return false;
        var parts = value.Split('.');
        return parts.Length == 3 && parts.All(segment => segment.Length > 0 && segment.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_'));
    }
}
