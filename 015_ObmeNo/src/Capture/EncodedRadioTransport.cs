/*
 * Decides whether a captured recording qualifies as encoded P25 radio audio and, if so, which
 * fixed profile describes it. It checks vendor, codec and JSON-encoded provenance and encryption
 * extensions, then reads the spool file and checks every framed PDU against the length and header
 * rules for the profile's rate. Any mismatch or parse error yields null rather than an exception.
 * Alongside this sit helpers for classifying HTTP delivery responses, bounding length-prefixed
 * spool records, enforcing provenance strictly, and building multipart content parts.
 */
using SolleVia.Capture.Delivery.Grpc;
using SolleVia.Persist.Recording;
using System.Buffers.Binary;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;

namespace ObmeNo.Capture;

/// <summary>Qualified immutable encoded-audio profile.</summary>
internal sealed record EncodedRadioProfile(
    string Vendor,
    string SourceCodec,
    string DeliveredCodec,
    string RepresentationId,
    string DecoderTarget,
    string SourceRadioMode,
    string QualificationEvidence);

/// <summary>Oversized metadata evidence.</summary>
internal sealed class EncodedMetadataTooLargeException : Exception
{
    public EncodedMetadataTooLargeException() : base("Encoded metadata exceeds 16 KiB.") { }
}

/// <summary>Exact qualified P25 PDU classification and bounded ETCDA transport.</summary>
internal static partial class EncodedRadioTransport
{
    /// <summary>
    /// Shared cap on frames or records per recording; both the frame scan and ValidateRecords
    /// reject once the count exceeds it.
    /// </summary>
    internal const int MaximumFrames = 20_000;
    /// <summary>
    /// Two MiB cap on the summed record payloads in ValidateRecords.
    /// </summary>
    internal const int MaximumAudioBytes = 2 * 1024 * 1024;
    private const string MotorolaCodec = "MOTOROLA-AIS-PDU-V1";
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Immutable profiles; callers compare against them by record value equality, so their field
    /// values identify the rate.
    /// </summary>
    private static readonly EncodedRadioProfile HarrisFull = new("l3harris-vnic", "L3HARRIS-P25-FULL-RATE", "L3HARRIS-P25-FULL-RATE", "l3harris-vnic-p25-full-pdu-v1", "P25-FULL-RATE", "p25-full-rate", "whole-pdu-clear-v1");
    private static readonly EncodedRadioProfile HarrisHalf = new("l3harris-vnic", "L3HARRIS-P25-HALF-RATE", "L3HARRIS-P25-HALF-RATE", "l3harris-vnic-p25-half-pdu-v1", "P25-HALF-RATE", "p25-half-rate", "whole-pdu-clear-v1");
    private static readonly EncodedRadioProfile MotorolaSingle = MotorolaProfile("imbe-single", false);
    private static readonly EncodedRadioProfile MotorolaTriple = MotorolaProfile("imbe-triple", false);
    private static readonly EncodedRadioProfile MotorolaPhase2 = MotorolaProfile("phase2", true);

    internal static EncodedRadioProfile? ResolveQualifiedProfile(CaptureRecordingEnvelope recording)
    {
        var metadata = recording.Metadata;
        // Motorola recordings return whatever the Motorola resolver gives, bypassing every Harris
        // check below.
        if (metadata.Source?.Vendor == "Motorola")
        {
            return ResolveMotorolaProfile(recording);
        }
        // A null Audio makes the IsRawAudio comparison true, so the recording needs Audio present
        // and marked non-raw to pass.
        if (recording.Undecryptable || !IsRadio(metadata) || metadata.Audio?.IsRawAudio != false
            || metadata.Source?.Vendor != "l3harris-vnic")
        {
            return null;
        }
        EncodedRadioProfile? profile = metadata.Audio.Codec switch
        {
            "L3HARRIS-P25-FULL-RATE" => HarrisFull,
            "L3HARRIS-P25-HALF-RATE" => HarrisHalf,
            _ => null,
        };
        // Absent provenance keys pass; present ones must be JSON strings equal to the profile's
        // values.
        if (profile is null || !ProvenanceMatches(metadata.Extensions, "sourceCodec", profile.SourceCodec)
            || !ProvenanceMatches(metadata.Extensions, "sourceRadioMode", profile.SourceRadioMode)
            || !ProvenanceMatches(metadata.Extensions, "deliveredCodec", profile.DeliveredCodec))
        {
            return null;
        }

        var encrypted = BooleanExtension(metadata.Extensions, "encrypted") ?? false;
        // A present "encrypted" value that is not a JSON boolean (including JSON null) rejects the
        // recording instead of defaulting to false.
        if (metadata.Extensions.ContainsKey("encrypted")
            && BooleanExtension(metadata.Extensions, "encrypted") is null)
        {
            return null;
        }
        var verified = BooleanExtension(metadata.Extensions, "egressDecryptionVerified") ?? false;
        // && binds tighter than ||: encrypted audio needs the full-rate profile plus verified
        // decryption, and clear audio must not claim verification.
        if (encrypted && (profile != HarrisFull || !verified) || !encrypted && verified)
        {
            return null;
        }

        try
        {
            // Only the three exception types in the filter below are turned into null; I/O
            // failures such as a missing spool file propagate to the caller.
            using var spool = new FileStream(recording.SpoolFilePath, FileMode.Open, FileAccess.Read, FileShare.Read);
            // Size cap checked before any header or frame parsing.
            if (spool.Length > 2_722_706L)
            {
                return null;
            }
            var header = RecordingFrameFormat.ValidateHeader(spool);
            if (header.Codec != profile.DeliveredCodec
                || header.FrameDurationMs != metadata.Audio.FrameDurationMs)
            {
                return null;
            }

            var observed = 0;
            var voice = 0;
            foreach (var frame in RecordingFrameFormat.ReadFrames(spool))
            {
                // The pre-increment makes the 20,001st frame fail; sequences must fit in 0 to
                // 65535.
                if (++observed > MaximumFrames || frame.Sequence is < 0 or > 65535
                    || !QualifiedHarrisPdu(frame.Payload.Span, profile == HarrisHalf, out var isVoice))
                {
                    return null;
                }
                if (isVoice)
                {
                    voice++;
                }
            }

            // The declared FrameCount must equal the frames read, and at least one must be a voice
            // PDU.
            return observed == metadata.Audio.FrameCount && voice > 0 ? profile : null;
        }
        catch (Exception exception) when (exception is InvalidDataException
            or ArgumentException or OverflowException)
        {
            return null;
        }
    }

    private static bool QualifiedHarrisPdu(ReadOnlySpan<byte> pdu, bool half, out bool voice)
    {
        voice = false;
        // The top three bits of the first octet must be zero; the low nibble is the message type.
        if (pdu.IsEmpty || (pdu[0] & 0b1110_0000) != 0)
        {
            return false;
        }

        var messageType = pdu[0] & 0x0F;
        if (messageType == 0)
        {
            return pdu.Length == 14; // terminator status payload header plus 13 octets
        }
        if (messageType == 7)
        {
            return pdu.Length == 1; // intentional zero-byte timeout PDU
        }

        // Set before validation, but it only matters when the method returns true.
        voice = true;
        // Full rate allows types 1-4 and 6 at 37 octets or type 5 at 46; half rate allows 8-12 at
        // 37 or 13 at 30. Any other type fails.
        var valid = half
            ? (messageType is >= 8 and <= 12 && pdu.Length == 37)
                || (messageType == 13 && pdu.Length == 30)
            : messageType is >= 1 and <= 4 or 6 && pdu.Length == 37
                || messageType == 5 && pdu.Length == 46;
        if (!valid)
        {
            return false;
        }

        // Blocks start at offset 1 and step by the stride: full rate checks offsets 1, 13 and 25;
        // half rate checks 1, 9, 17, 25, or just 1 and 9 for type 13.
        var stride = half ? 8 : 12;
        var blocks = half
            ? (messageType == 13 ? 2 : 4)
            : 3;
        for (var index = 0; index < blocks; index++)
        {
            // A block whose bits 2 and 3 are both set invalidates the whole PDU.
            if ((pdu[1 + index * stride] & 0b1100) == 0b1100)
            {
                return false;
            }
        }
        return true;
    }

    private static bool IsRadio(RecordingMetadataProto metadata)
        => string.Equals(metadata.MediaType, "Radio", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A JSON null or non-string value never matches, since null differs from the expected text and
    /// a non-string throws.
    /// </summary>
    private static bool ProvenanceMatches(IReadOnlyDictionary<string, string> extensions, string name, string expected)
    {
        if (!extensions.TryGetValue(name, out var raw))
        {
            return true; // absence remains Fact: Unknown and is not contradictory
        }
        try
        {
            return JsonSerializer.Deserialize<string>(raw) == expected;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Absent keys, JSON null and malformed or non-boolean values all come back as null, so callers
    /// cannot tell them apart without checking the key.
    /// </summary>
    private static bool? BooleanExtension(IReadOnlyDictionary<string, string> extensions, string name)
    {
        if (!extensions.TryGetValue(name, out var raw))
        {
            return null;
        }
        try { return JsonSerializer.Deserialize<bool?>(raw); }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Case-insensitive substring test, so a name like "apiKeyId" counts.
    /// </summary>
    private static bool ForbiddenExtension(string name) =>
        name.Contains("key", StringComparison.OrdinalIgnoreCase)
        || name.Contains("secret", StringComparison.OrdinalIgnoreCase)
        || name.Contains("credential", StringComparison.OrdinalIgnoreCase);

    internal static CaptureDeliveryResult ClassifyResponse(HttpStatusCode status)
    {
        // Only 202 counts as accepted; 400, 413, 415 and 422 are final failures; every other code,
        // 200 included, is retryable.
        return status switch
        {
            HttpStatusCode.Accepted => CaptureDeliveryResult.Accepted(status.ToString(), true),
            HttpStatusCode.BadRequest or HttpStatusCode.RequestEntityTooLarge or HttpStatusCode.UnsupportedMediaType
                or HttpStatusCode.UnprocessableEntity => CaptureDeliveryResult.Failed(status.ToString(), true),
            _ => CaptureDeliveryResult.Retryable($"HTTP {(int)status}", true)
        };
    }

    /// <summary>
    /// Walks length-prefixed records without reading payloads and returns their count, restoring
    /// the starting position so the caller can read from the same point.
    /// </summary>
    private static int ValidateRecords(Stream spool)
    {
        var start = spool.Position;
        var count = 0;
        long payload = 0;
        Span<byte> length = stackalloc byte[4];
        while (spool.Position < spool.Length)
        {
            // Fewer than four bytes left means a truncated length prefix.
            if (spool.Length - spool.Position < 4 || ++count > MaximumFrames)
            {
                throw new InvalidDataException("Encoded spool has incomplete or excessive records.");
            }
            spool.ReadExactly(length);
            var size = BinaryPrimitives.ReadUInt32LittleEndian(length);
            // The || short-circuit keeps size - 24 from underflowing. Each record contributes size
            // minus 24 payload bytes, so the smallest record, 25, adds one, and the upper bound
            // equals MaximumAudioBytes plus 24.
            if (size < 25 || size > 2_097_176 || spool.Length - spool.Position < size
                || (payload += size - 24) > MaximumAudioBytes)
            {
                throw new InvalidDataException("Encoded spool record length is invalid.");
            }
            spool.Seek(size, SeekOrigin.Current);
        }
        spool.Position = start;
        return count;
    }

    /// <summary>
    /// Strict counterpart of ProvenanceMatches: absence passes, but a mismatch or malformed JSON
    /// throws instead of returning false.
    /// </summary>
    private static void CheckProvenance(CaptureRecordingEnvelope recording, string key, string expected)
    {
        if (!recording.Metadata.Extensions.TryGetValue(key, out var raw))
        {
            return;
        }
        try
        {
            if (JsonSerializer.Deserialize<string>(raw) == expected)
            {
                return;
            }
        }
        catch (JsonException)
        {
        }
        throw new InvalidDataException("Encoded source provenance is contradictory.");
    }

    /// <summary>
    /// The round-trip check rejects uppercase hex, since the "D" format prints lowercase.
    /// </summary>
    private static bool CanonicalUuid(string value)
        => Guid.TryParseExact(value, "D", out var guid) && guid.ToString("D") == value;

    /// <summary>
    /// Rejects null, empty or whitespace-only text and anything longer than the limit.
    /// </summary>
    private static bool Text(string value, int limit)
        => !string.IsNullOrWhiteSpace(value) && value.Length <= limit;

    private static ByteArrayContent Part(byte[] bytes, string mediaType)
    {
        var content = new ByteArrayContent(bytes);
        content.Headers.ContentType = new MediaTypeHeaderValue(mediaType);
        return content;
    }

    /// <summary>
    /// For example, "phase2" with half set yields representation "motorola-ais-phase2-pdu-v1",
    /// decoder target P25-HALF-RATE and mode p25-half-rate.
    /// </summary>
    private static EncodedRadioProfile MotorolaProfile(string format, bool half)
    {
        return new EncodedRadioProfile(
            "Motorola", MotorolaCodec, MotorolaCodec,
            "motorola-ais-" + format + "-pdu-v1",
            half ? "P25-HALF-RATE" : "P25-FULL-RATE",
            half ? "p25-half-rate" : "p25-full-rate",
            "whole-pdu-clear-v1");
    }
}
