using NAudio.Codecs;
using ObmeNo.Connectors.SIPREC.Sessions;
using ObmeNo.Models.Realtime;

namespace ObmeNo.Connectors.RealtimeAudio;

public static class AudioCodecHandler
{
    /// <summary>
    /// Returns 16-bit little-endian linear PCM. Unlisted encodings throw NotSupportedException.
    /// </summary>
    public static byte[] DecodeToLinearPcm(byte[] encodedData, AudioEncodings encoding)
    {
        switch (encoding)
        {
            case AudioEncodings.G711U:
                return MuLawToPcm(encodedData);
            case AudioEncodings.G711A:
                return ALawToPcm(encodedData);
            case AudioEncodings.GSM:
                return GsmToPcm(encodedData);
            case AudioEncodings.G729:
                return G729ToPcm(encodedData);
            default:
                throw new NotSupportedException($"Audio encoding {encoding} is not supported");
        }
    }

    /// <summary>
    /// Output is twice the input length. For example, 160 mu-law bytes give 320 PCM bytes.
    /// </summary>
    private static byte[] MuLawToPcm(byte[] muLawData)
    {
        // Each byte in muLaw becomes 2 bytes in linear PCM
        var pcmData = new byte[muLawData.Length * 2];

        for (var i = 0; i < muLawData.Length; i++)
        {
            // Convert one muLaw sample to a 16-bit PCM sample
            var sample = MuLawDecoder.MuLawToLinearSample(muLawData[i]);

            // Store as little-endian 16-bit PCM
            pcmData[i * 2] = (byte)(sample & 0xFF);           // Low byte
            pcmData[i * 2 + 1] = (byte)((sample >> 8) & 0xFF); // High byte
        }

        return pcmData;
    }

    private static byte[] ALawToPcm(byte[] aLawData)
    {
        // Each byte in A-law becomes 2 bytes in linear PCM
        var pcmData = new byte[aLawData.Length * 2];

        for (int i = 0; i < aLawData.Length; i++)
        {
            // Convert one A-law sample to a 16-bit PCM sample
            var sample = ALawDecoder.ALawToLinearSample(aLawData[i]);

            // Store as little-endian 16-bit PCM
            pcmData[i * 2] = (byte)(sample & 0xFF);           // Low byte
            pcmData[i * 2 + 1] = (byte)((sample >> 8) & 0xFF); // High byte
        }

        return pcmData;
    }

    /// <summary>
    /// Trailing bytes short of a whole 33-byte frame are dropped. For example, 70 input bytes give
    /// 2 frames and 640 output bytes.
    /// </summary>
    private static byte[] GsmToPcm(byte[] gsmData)
    {
        // GSM frames are 33 bytes each and decode to 320 bytes of PCM
        int frameCount = gsmData.Length / 33;
        var pcmData = new byte[frameCount * 320];

        using var gsmDecoder = new GSMCoder();
        
        for (int frame = 0; frame < frameCount; frame++)
        {
            var gsmFrame = new byte[33];
            Array.Copy(gsmData, frame * 33, gsmFrame, 0, 33);
            
            var pcmFrame = new short[160]; // 160 samples per frame
            // Each frame yields 160 samples, stored as 320 bytes at offset frame * 320.
            gsmDecoder.Decode(gsmFrame, pcmFrame);
            
            // Store as little-endian 16-bit PCM
            for (int i = 0; i < pcmFrame.Length; i++)
            {
                int pos = frame * 320 + (i * 2);
                pcmData[pos] = (byte)(pcmFrame[i] & 0xFF);           // Low byte
                pcmData[pos + 1] = (byte)((pcmFrame[i] >> 8) & 0xFF); // High byte
            }
        }
        
        return pcmData;
    }

    private static byte[] G729ToPcm(byte[] g729Data)
    {
        // G729 is typically 8kbps with 10ms frames = 10 bytes per frame
        // Each frame decodes to 80 samples (160 bytes PCM) at 8kHz
        int frameCount = g729Data.Length / 10;
        var pcmData = new byte[frameCount * 160]; // 80 samples at 8kHz = 160 bytes
        
        // Create a G729 decoder instance
        using var g729Decoder = new G729Decoder();
        
        for (int frame = 0; frame < frameCount; frame++)
        {
            // Extract the G729 frame
            var g729Frame = new byte[10];
            Buffer.BlockCopy(g729Data, frame * 10, g729Frame, 0, 10);
            
            // Decode the frame
            var pcmFrame = new short[80]; // 80 samples per frame
            // Always throws, so any input of at least 10 bytes fails on G729. Shorter input
            // returns an empty array.
            g729Decoder.Process(g729Frame, pcmFrame);
            
            // Store as little-endian 16-bit PCM
            for (int i = 0; i < pcmFrame.Length; i++)
            {
                int pos = frame * 160 + (i * 2);
                pcmData[pos] = (byte)(pcmFrame[i] & 0xFF);           // Low byte
                pcmData[pos + 1] = (byte)((pcmFrame[i] >> 8) & 0xFF); // High byte
            }
        }
        
        return pcmData;
    }
}
