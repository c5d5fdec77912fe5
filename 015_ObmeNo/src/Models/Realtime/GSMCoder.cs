using System.Runtime.InteropServices;

namespace ObmeNo.Models.Realtime;

/// <summary>
/// Provides GSM 06.10 decoding via native libgsm library.
/// Decodes 33-byte GSM compressed frames to 160-sample (320-byte) PCM audio.
/// </summary>
public class GSMCoder : IDisposable
{
    /// <summary>
    /// Native decoder handle from gsm_create; IntPtr.Zero once destroyed.
    /// </summary>
    private IntPtr _gsmState;
    private bool _disposed;

    [DllImport("libgsm", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr gsm_create();

    [DllImport("libgsm", CallingConvention = CallingConvention.Cdecl)]
    private static extern void gsm_destroy(IntPtr state);

    [DllImport("libgsm", CallingConvention = CallingConvention.Cdecl)]
    private static extern int gsm_decode(
        IntPtr state,
        [In] byte[] gsmData,
        [Out] short[] samples);

    /// <summary>
    /// Initializes a new GSM decoder instance.
    /// </summary>
    /// <exception cref="InvalidOperationException">Thrown when native library initialization fails</exception>
    public GSMCoder()
    {
        // A zero handle means the native create failed, so the constructor throws rather than
        // leave an unusable decoder.
        _gsmState = gsm_create();
        if (_gsmState == IntPtr.Zero)
        {
            throw new InvalidOperationException("Failed to initialize GSM decoder");
        }
    }

    /// <summary>
    /// Decodes a 33-byte GSM frame to 160 PCM samples.
    /// </summary>
    /// <param name="gsmFrame">33-byte GSM compressed frame</param>
    /// <param name="pcmSamples">160-sample buffer to receive decoded PCM audio</param>
    /// <exception cref="ArgumentNullException">Thrown when parameters are null</exception>
    /// <exception cref="ArgumentException">Thrown when frame size is not 33 bytes</exception>
    /// <exception cref="ObjectDisposedException">Thrown when decoder has been disposed</exception>
    public void Decode(byte[] gsmFrame, short[] pcmSamples)
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(nameof(GSMCoder));
        }

        if (gsmFrame == null)
        {
            throw new ArgumentNullException(nameof(gsmFrame));
        }

        // GSM 06.10 frames are always exactly 33 bytes; the native decoder reads that many with no
        // length check of its own.
        if (gsmFrame.Length != 33)
        {
            throw new ArgumentException($"GSM frame must be {33} bytes", nameof(gsmFrame));
        }

        if (pcmSamples == null)
        {
            throw new ArgumentNullException(nameof(pcmSamples));
        }

        // The native call writes 160 samples, so a shorter buffer would be overrun; a longer one
        // keeps its extra samples untouched.
        if (pcmSamples.Length < 160)
        {
            throw new ArgumentException(
                $"PCM buffer must be at least {160} samples",
                nameof(pcmSamples));
        }

        // A negative result signals a bad frame; the decoder state stays usable for later frames.
        var result = gsm_decode(_gsmState, gsmFrame, pcmSamples);
        if (result < 0)
        {
            throw new InvalidOperationException("GSM decoding failed");
        }
    }

    /// <summary>
    /// Releases unmanaged resources used by the GSM decoder.
    /// </summary>
    /// <param name="disposing">True if called from Dispose(), false if called from finalizer</param>
    protected virtual void Dispose(bool disposing)
    {
        // Guarded so a second Dispose or the finalizer after Dispose never frees the native state
        // twice.
        if (!_disposed)
        {
            if (_gsmState != IntPtr.Zero)
            {
                gsm_destroy(_gsmState);
                _gsmState = IntPtr.Zero;
            }
            _disposed = true;
        }
    }

    /// <summary>
    /// Releases all resources used by the GSM decoder.
    /// </summary>
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Finalizer to ensure native resources are released.
    /// </summary>
    ~GSMCoder()
    {
        // Frees the native state when Dispose was never called; there is no managed state to
        // release here.
        Dispose(disposing: false);
    }
}
