using System.Buffers.Binary;
using System.Security.Cryptography;
using Microsoft.Extensions.Logging.Abstractions;
using SolleVia.SipRec.Core.Srtp;
using Xunit;

namespace ObmeNo.Tests.SipRec;

public class SipRecMediaCryptoTests
{
    // RFC 3711 appendix B.3: master key and salt, and the session keys derived from them.
    private static readonly byte[] MasterKeySalt = Convert.FromHexString("E1F97A0D3E018BE0D64FA32C06DE4139" + "0EC675AD498AFEEBB6960B3AABE6");
    private static readonly byte[] CipherKey = Convert.FromHexString("C61E7A93744F39EE10734AFE3FF7A087");
    private static readonly byte[] CipherSalt = Convert.FromHexString("30CBBC08863D8C85D49DB34A9AE1");
    private static readonly byte[] AuthKey = Convert.FromHexString("CEBE321F6FF7716B6FD4AB49AF256A156D38BAA4");

    [Fact]
    public void AStreamKeyedByAnOfferedCryptoLineIsUnprotectedAcrossTheSequenceRollover()
    {
        string[] offer =
        [
            "a=crypto:1 F8_128_HMAC_SHA1_80 inline:" + Convert.ToBase64String(MasterKeySalt),
            "a=crypto:2 AES_CM_128_HMAC_SHA1_80 inline:" + Convert.ToBase64String(MasterKeySalt) + "|2^31",
        ];
        Assert.True(SipRecMediaCrypto.TryNegotiate(offer, NullLogger.Instance, out var crypto));
        Assert.Equal(2, crypto!.Tag);
        Assert.StartsWith("a=crypto:2 AES_CM_128_HMAC_SHA1_80 inline:", crypto.AnswerAttribute);
        Assert.NotEqual(Convert.ToBase64String(MasterKeySalt), crypto.AnswerAttribute.Split("inline:")[1]);

        foreach (var (sequence, roc) in new (ushort, uint)[] { (65535, 0), (0, 1) })
        {
            var payload = Enumerable.Range(0, 40).Select(i => (byte)(i + sequence)).ToArray();
            var packet = Protect(sequence, roc, payload);
            var output = new byte[packet.Length];

            Assert.True(crypto.TryUnprotect(packet, output, out var length));
            Assert.Equal(payload, output.AsSpan(12, length - 12).ToArray());

            packet[20] ^= 1;
            Assert.False(crypto.TryUnprotect(packet, output, out _));
        }
    }

    private static byte[] Protect(ushort sequence, uint roc, byte[] payload)
    {
        const uint ssrc = 0xDEADBEEF;
        var packet = new byte[12 + payload.Length + 10];
        packet[0] = 0x80;
        BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2), sequence);
        BinaryPrimitives.WriteUInt32BigEndian(packet.AsSpan(8), ssrc);

        // AES-CM: IV = salt * 2^16 XOR SSRC * 2^64 XOR index * 2^16, block counter in the low 16 bits.
        var iv = new byte[16];
        BinaryPrimitives.WriteUInt64BigEndian(iv.AsSpan(6), ((ulong)roc << 16) | sequence);
        BinaryPrimitives.WriteUInt32BigEndian(iv.AsSpan(4), ssrc);
        for (var k = 0; k < CipherSalt.Length; k++) iv[k] ^= CipherSalt[k];
        using var aes = Aes.Create();
        aes.Key = CipherKey;
        var keystream = new List<byte>();
        for (byte block = 0; keystream.Count < payload.Length; block++)
            keystream.AddRange(aes.EncryptEcb(iv[..15].Append(block).ToArray(), PaddingMode.None));
        for (var i = 0; i < payload.Length; i++)
            packet[12 + i] = (byte)(payload[i] ^ keystream[i]);

        var rocBytes = new byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(rocBytes, roc);
        HMACSHA1.HashData(AuthKey, packet.AsSpan(0, 12 + payload.Length).ToArray().Concat(rocBytes).ToArray()).AsSpan(0, 10).CopyTo(packet.AsSpan(12 + payload.Length));
        return packet;
    }
}
