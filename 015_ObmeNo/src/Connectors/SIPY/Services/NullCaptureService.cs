/*
 * Lets code that needs capture run without recording anything: each StartCapture call, whatever
 * its ID, returns one shared handle that is never active.
 */
using SolleVia.Sipy.Core.Models;
using SolleVia.Sipy.Core.Services;

namespace ObmeNo.Connectors.SIPY.Services;

/// <summary>
/// Null implementation of capture service - does nothing.
/// </summary>
internal sealed class NullCaptureService : ICaptureService
{
    public ICaptureHandle StartCapture(string captureId) => NullCaptureHandle.Instance;

    private sealed class NullCaptureHandle : ICaptureHandle
    {
        public static readonly NullCaptureHandle Instance = new();

        public bool IsActive => false;
        /// <summary>
        /// Stream.Null accepts writes and discards them, so file content is never stored.
        /// </summary>
        public Stream AddVoipFile(string name) => Stream.Null;
    }
}
