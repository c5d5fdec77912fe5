using System;

namespace ObmeNo.Connectors.RealtimeAudio;

/// <summary>
/// This is a placeholder for actual G729 decoder implementation.
/// G729 is a proprietary codec and typically requires a licensed library.
/// For production use, you should use a commercial G729 decoder library.
/// </summary>
public class G729Decoder : IDisposable
{
    /// <summary>
    /// Processes a G729 frame and decodes it to PCM
    /// </summary>
    /// <param name="input">G729 encoded frame (10 bytes)</param>
    /// <param name="output">PCM output frame (80 samples at 8kHz)</param>
    public void Process(byte[] input, short[] output)
    {
        // Every call throws, whatever the input.
        throw new NotImplementedException("G729 decoding requires a licensed codec implementation");
    }
    
    public void Dispose()
    {
    }
}
