// Models/Realtime/AudioCodecHandler.cs
using NAudio.Codecs;

namespace ObmeNo.Models.Realtime;

public static class AudioCodecHandler
{
    /// <summary>
    /// Dispatches on the encoding and returns 16-bit linear PCM bytes; an encoding not listed in
    /// the switch throws NotSupportedException rather than passing the data through.
    /// </summary>
    public static byte[] DecodeToLinearPcm(byte[] encodedData, AudioEncodings encoding)
    {
        return encoding switch
        {
            AudioEncodings.G711U => MuLawToPcm(encodedData),
            AudioEncodings.G711A => ALawToPcm(encodedData),
            AudioEncodings.GSM => GsmToPcm(encodedData),
            AudioEncodings.G729 => G729ToPcm(encodedData),
            _ => throw new NotSupportedException($"Audio encoding {encoding} is not supported")
        };
    }
    
    private static byte[] MuLawToPcm(byte[] muLawData)
    {
        // Each one-byte mu-law sample expands to one 16-bit sample, so the output is twice the
        // input length; an empty input yields an empty array.
        var pcmData = new byte[muLawData.Length * 2];
        
        for (int i = 0; i < muLawData.Length; i++)
        {
            short sample = MuLawDecoder.MuLawToLinearSample(muLawData[i]);
            // Low byte goes first, then high byte, so samples are written little-endian; for
            // sample -2 (0xFFFE), 0xFE is written first and then 0xFF, because the right shift
            // keeps the sign.
            pcmData[i * 2] = (byte)(sample & 0xFF);
            pcmData[i * 2 + 1] = (byte)(sample >> 8);
        }
        
        return pcmData;
    }
    
    private static byte[] ALawToPcm(byte[] aLawData)
    {
        // Uses the same two-bytes-per-input-byte, little-endian layout as the mu-law path.
        var pcmData = new byte[aLawData.Length * 2];
        
        for (int i = 0; i < aLawData.Length; i++)
        {
            short sample = ALawDecoder.ALawToLinearSample(aLawData[i]);
            pcmData[i * 2] = (byte)(sample & 0xFF);
            pcmData[i * 2 + 1] = (byte)(sample >> 8);
        }
        
        return pcmData;
    }
    
    private static byte[] GsmToPcm(byte[] gsmData)
    {
        // GSM decoder processes 33-byte frames
        int frameCount = gsmData.Length / 33;
        // frameCount uses integer division, so trailing bytes short of a full 33-byte frame are
        // dropped; for example, 100 input bytes give 3 frames and 960 output bytes, with 1 byte
        // ignored.
        var pcmData = new byte[frameCount * 320]; // GSM outputs 160 samples per frame
        
        // One coder instance decodes every frame in order and is disposed when the method returns.
        using var gsmCoder = new GSMCoder();
        
        for (int i = 0; i < frameCount; i++)
        {
            byte[] frame = new byte[33];
            Array.Copy(gsmData, i * 33, frame, 0, 33);
            
            short[] samples = new short[160];
            gsmCoder.Decode(frame, samples);
            
            for (int j = 0; j < samples.Length; j++)
            {
                // Each frame owns a 320-byte block, and sample j of frame i lands at i*320 + j*2;
                // for frame 2, sample 5 starts at byte 650.
                int offset = i * 320 + j * 2;
                pcmData[offset] = (byte)(samples[j] & 0xFF);
                pcmData[offset + 1] = (byte)(samples[j] >> 8);
            }
        }
        
        return pcmData;
    }
    
    private static byte[] G729ToPcm(byte[] g729Data)
    {
        // G729 requires proprietary codec - stub implementation
        int frameCount = g729Data.Length / 10; // G729 frame is 10 bytes
        var pcmData = new byte[frameCount * 160]; // G729 outputs 80 samples per frame
        
        using var g729Decoder = new G729Decoder();
        
        for (int i = 0; i < frameCount; i++)
        {
            byte[] frame = new byte[10];
            Array.Copy(g729Data, i * 10, frame, 0, 10);
            
            short[] samples = new short[80];
            g729Decoder.Process(frame, samples);
            
            for (int j = 0; j < samples.Length; j++)
            {
                int offset = i * 160 + j * 2;
                pcmData[offset] = (byte)(samples[j] & 0xFF);
                pcmData[offset + 1] = (byte)(samples[j] >> 8);
            }
        }
        
        return pcmData;
    }
}

public class G729Decoder : IDisposable
{
    public void Process(byte[] input, short[] output)
    {
        // Stub implementation - requires proprietary G729 codec
        throw new NotImplementedException("G729 decoding requires a licensed codec implementation");
    }
    
    public void Dispose()
    {
    }
}
