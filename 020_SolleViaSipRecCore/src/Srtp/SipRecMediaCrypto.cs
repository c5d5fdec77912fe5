using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using Microsoft.Extensions.Logging;

namespace SolleVia.SipRec.Core.Srtp;

/// <summary>
/// SDES-keyed SRTP (RFC 4568, RFC 3711) for one inbound recorded media stream: picks the first
/// acceptable offered <c>a=crypto</c> line, answers it with a key of its own, and unprotects the
/// packets the recording client sends (AES counter mode with HMAC-SHA1 authentication).
/// </summary>
public sealed class SipRecMediaCrypto
{
    private const int SessionSaltLength = 14;
    private const int AuthKeyLength = 20;
    private const int MinimumRtpHeaderLength = 12;

    private readonly InboundContext _inbound;
    private readonly byte[] _answerKeySalt;

    private SipRecMediaCrypto(int tag, string suite, InboundContext inbound, byte[] answerKeySalt)
    {
        Tag = tag;
        Suite = suite;
        _inbound = inbound;
        _answerKeySalt = answerKeySalt;
        AnswerAttribute = $"a=crypto:{tag} {suite} inline:{Convert.ToBase64String(answerKeySalt)}";
    }

    /// <summary>The crypto suite as the offer named it.</summary>
    public string Suite { get; }

    /// <summary>The offer's tag, echoed in the answer.</summary>
    public int Tag { get; }

    /// <summary>The SDP answer line carrying the tag, the suite and this side's own key.</summary>
    public string AnswerAttribute { get; }

    /// <summary>The offered master key followed by its master salt, as decoded from inline:.</summary>
    public ReadOnlyMemory<byte> InboundMasterKeySalt => _inbound.MasterKeySalt;

    /// <summary>
    /// Suite names compared case-insensitively, with the "AES_CM_256" spelling some clients use
    /// mapped to the RFC 6188 name. Unknown names are returned upper-cased.
    /// </summary>
    public static string CanonicalSuiteName(string suite)
    {
        var upper = suite.Trim().ToUpperInvariant();
        return upper switch
        {
            "AES_CM_256_HMAC_SHA1_80" => "AES_256_CM_HMAC_SHA1_80",
            "AES_CM_256_HMAC_SHA1_32" => "AES_256_CM_HMAC_SHA1_32",
            _ => upper
        };
    }

    /// <summary>
    /// Takes the offered lines in order (the offerer's preference) and keys on the first one
    /// with a supported suite, a single inline key of the suite's length and no session parameter
    /// other than WSH. False when none qualifies.
    /// </summary>
    public static bool TryNegotiate(IReadOnlyList<string> cryptoLines, ILogger logger, [NotNullWhen(true)] out SipRecMediaCrypto? crypto)
    {
        foreach (var line in cryptoLines)
        {
            if (TryParse(line, out var tag, out var suite, out var parameters, out var masterKeySalt, out var mkiLength, out var reason))
            {
                var answer = RandomNumberGenerator.GetBytes(masterKeySalt.Length);
                crypto = new SipRecMediaCrypto(tag, suite, new InboundContext(parameters, masterKeySalt, mkiLength), answer);
                return true;
            }

            logger.LogDebug("Skipping SDES crypto attribute: {Reason}", reason);
        }

        logger.LogWarning("No acceptable SDES crypto attribute among {Count} offered", cryptoLines.Count);
        crypto = null;
        return false;
    }

    /// <summary>
    /// The same inbound keys and packet index state under a new answer tag and suite spelling,
    /// for a re-offer that keeps the key.
    /// </summary>
    public SipRecMediaCrypto WithAnswerTag(int tag, string suite) => new(tag, suite, _inbound, _answerKeySalt);

    /// <summary>
    /// Authenticates and decrypts one SRTP packet into <paramref name="destination"/> (at least as
    /// long as the packet), leaving the RTP header and the clear payload; <paramref name="length"/>
    /// is the RTP packet's length. False for a packet that is malformed or fails authentication.
    /// </summary>
    public bool TryUnprotect(ReadOnlySpan<byte> packet, Span<byte> destination, out int length)
        => _inbound.TryUnprotect(packet, destination, out length);

    private static bool TryParse(string line, out int tag, out string suite, out SuiteParameters parameters,
        out byte[] masterKeySalt, out int mkiLength, out string reason)
    {
        tag = 0;
        suite = "";
        parameters = default;
        masterKeySalt = [];
        mkiLength = 0;

        var value = line.Trim();
        if (value.StartsWith("a=", StringComparison.Ordinal))
            value = value[2..];
        if (value.StartsWith("crypto:", StringComparison.OrdinalIgnoreCase))
            value = value["crypto:".Length..];

        var fields = value.Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries);
        if (fields.Length < 3 || !int.TryParse(fields[0], out tag) || tag < 0 || tag > 999_999_999)
        {
            reason = $"malformed attribute '{line}'";
            return false;
        }

        suite = fields[1];
        if (!TryGetSuite(suite, out parameters))
        {
            reason = $"unsupported suite {suite}";
            return false;
        }

        if (fields.Skip(3).Any(p => !p.StartsWith("WSH=", StringComparison.Ordinal)))
        {
            reason = $"unsupported session parameters in '{line}'";
            return false;
        }

        // A single key only: several keys need MKIs to tell them apart and are not supported.
        var keyParams = fields[2];
        if (!keyParams.StartsWith("inline:", StringComparison.OrdinalIgnoreCase) || keyParams.Contains(';'))
        {
            reason = $"unsupported key parameters for tag {tag}";
            return false;
        }

        var parts = keyParams["inline:".Length..].Split('|');
        try
        {
            masterKeySalt = Convert.FromBase64String(parts[0]);
        }
        catch (FormatException)
        {
            reason = $"key for tag {tag} is not base64";
            return false;
        }

        if (masterKeySalt.Length != parameters.KeyLength + SessionSaltLength)
        {
            reason = $"key for tag {tag} has {masterKeySalt.Length} bytes, {suite} needs {parameters.KeyLength + SessionSaltLength}";
            return false;
        }

        // The optional lifetime is not enforced; an MKI ("value:length") is skipped in each packet.
        foreach (var part in parts.Skip(1))
        {
            var colon = part.IndexOf(':');
            if (colon >= 0 && (!int.TryParse(part[(colon + 1)..], out mkiLength) || mkiLength is < 1 or > 128))
            {
                reason = $"bad MKI for tag {tag}";
                return false;
            }
        }

        reason = "";
        return true;
    }

    private static bool TryGetSuite(string suite, out SuiteParameters parameters)
    {
        parameters = CanonicalSuiteName(suite) switch
        {
            "AES_CM_128_HMAC_SHA1_80" => new SuiteParameters(16, 10),
            "AES_CM_128_HMAC_SHA1_32" => new SuiteParameters(16, 4),
            "AES_256_CM_HMAC_SHA1_80" => new SuiteParameters(32, 10),
            "AES_256_CM_HMAC_SHA1_32" => new SuiteParameters(32, 4),
            _ => default
        };
        return parameters.KeyLength != 0;
    }

    private readonly record struct SuiteParameters(int KeyLength, int TagLength);

    /// <summary>
    /// Session keys derived once from the master key (key derivation rate 0), and the rollover
    /// counter and highest sequence number seen per SSRC. One lock serialises packets, since the
    /// cipher and HMAC objects are reused.
    /// </summary>
    private sealed class InboundContext
    {
        private readonly object _gate = new();
        private readonly Aes _cipher;
        private readonly byte[] _sessionSalt;
        private readonly IncrementalHash _hmac;
        private readonly int _tagLength;
        private readonly int _mkiLength;
        private readonly Dictionary<uint, (uint Roc, ushort HighestSequence)> _streams = [];

        public InboundContext(SuiteParameters parameters, byte[] masterKeySalt, int mkiLength)
        {
            MasterKeySalt = masterKeySalt;
            _tagLength = parameters.TagLength;
            _mkiLength = mkiLength;

            using var master = Aes.Create();
            master.Key = masterKeySalt[..parameters.KeyLength];
            var masterSalt = masterKeySalt.AsSpan(parameters.KeyLength, SessionSaltLength);

            _cipher = Aes.Create();
            _cipher.Key = Derive(master, masterSalt, 0x00, parameters.KeyLength);
            _hmac = IncrementalHash.CreateHMAC(HashAlgorithmName.SHA1, Derive(master, masterSalt, 0x01, AuthKeyLength));
            _sessionSalt = Derive(master, masterSalt, 0x02, SessionSaltLength);
        }

        public byte[] MasterKeySalt { get; }

        public bool TryUnprotect(ReadOnlySpan<byte> packet, Span<byte> destination, out int length)
        {
            length = 0;
            var authenticatedLength = packet.Length - _tagLength - _mkiLength;
            if (authenticatedLength < MinimumRtpHeaderLength || destination.Length < authenticatedLength || packet[0] >> 6 != 2)
                return false;

            var headerLength = MinimumRtpHeaderLength + 4 * (packet[0] & 0x0F);
            if ((packet[0] & 0x10) != 0)
            {
                if (authenticatedLength < headerLength + 4)
                    return false;
                headerLength += 4 + 4 * BinaryPrimitives.ReadUInt16BigEndian(packet[(headerLength + 2)..]);
            }

            if (authenticatedLength < headerLength)
                return false;

            var sequence = BinaryPrimitives.ReadUInt16BigEndian(packet[2..]);
            var ssrc = BinaryPrimitives.ReadUInt32BigEndian(packet[8..]);

            lock (_gate)
            {
                // RFC 3711 3.3.1: guess the rollover counter from the highest sequence seen.
                long roc = 0;
                var known = _streams.TryGetValue(ssrc, out var stream);
                if (known)
                {
                    roc = stream.HighestSequence < 32768
                        ? (sequence - stream.HighestSequence > 32768 ? (long)stream.Roc - 1 : stream.Roc)
                        : (stream.HighestSequence - 32768 > sequence ? (long)stream.Roc + 1 : stream.Roc);
                    if (roc is < 0 or > uint.MaxValue)
                        return false;
                }

                Span<byte> rocBytes = stackalloc byte[4];
                BinaryPrimitives.WriteUInt32BigEndian(rocBytes, (uint)roc);
                _hmac.AppendData(packet[..authenticatedLength]);
                _hmac.AppendData(rocBytes);
                Span<byte> mac = stackalloc byte[AuthKeyLength];
                _hmac.GetHashAndReset(mac);
                if (!CryptographicOperations.FixedTimeEquals(mac[.._tagLength], packet[(packet.Length - _tagLength)..]))
                    return false;

                packet[..authenticatedLength].CopyTo(destination);
                var index = ((ulong)roc << 16) | sequence;
                ApplyKeystream(ssrc, index, destination[headerLength..authenticatedLength]);

                if (!known)
                    _streams[ssrc] = ((uint)roc, sequence);
                else if (roc > stream.Roc)
                    _streams[ssrc] = ((uint)roc, sequence);
                else if (roc == stream.Roc && sequence > stream.HighestSequence)
                    _streams[ssrc] = (stream.Roc, sequence);
            }

            length = authenticatedLength;
            return true;
        }

        /// <summary>
        /// AES-CM (RFC 3711 4.1.1): IV = (session salt * 2^16) XOR (SSRC * 2^64) XOR (index * 2^16),
        /// with the block counter in the low 16 bits.
        /// </summary>
        private void ApplyKeystream(uint ssrc, ulong index, Span<byte> payload)
        {
            Span<byte> iv = stackalloc byte[16];
            _sessionSalt.CopyTo(iv);
            Span<byte> scratch = stackalloc byte[8];
            BinaryPrimitives.WriteUInt32BigEndian(scratch, ssrc);
            for (var i = 0; i < 4; i++)
                iv[4 + i] ^= scratch[i];
            BinaryPrimitives.WriteUInt64BigEndian(scratch, index);
            for (var i = 0; i < 6; i++)
                iv[8 + i] ^= scratch[2 + i];

            XorKeystream(_cipher, iv, payload);
        }

        /// <summary>
        /// The AES-CM PRF (RFC 3711 4.3.3): x = master salt XOR (label * 2^48), and the key is the
        /// keystream started at x * 2^16.
        /// </summary>
        private static byte[] Derive(Aes master, ReadOnlySpan<byte> masterSalt, byte label, int length)
        {
            Span<byte> iv = stackalloc byte[16];
            masterSalt.CopyTo(iv);
            iv[7] ^= label;
            var key = new byte[length];
            XorKeystream(master, iv, key);
            return key;
        }

        private static void XorKeystream(Aes aes, ReadOnlySpan<byte> iv, Span<byte> data)
        {
            var blocks = (data.Length + 15) / 16;
            var counters = new byte[blocks * 16];
            for (var block = 0; block < blocks; block++)
            {
                var counter = counters.AsSpan(block * 16, 16);
                iv.CopyTo(counter);
                BinaryPrimitives.WriteUInt16BigEndian(counter[14..], (ushort)(BinaryPrimitives.ReadUInt16BigEndian(iv[14..]) + block));
            }

            var keystream = aes.EncryptEcb(counters, PaddingMode.None);
            for (var i = 0; i < data.Length; i++)
                data[i] ^= keystream[i];
        }
    }
}
