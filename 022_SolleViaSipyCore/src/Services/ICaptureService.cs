using SolleVia.Sipy.Core.Models;

namespace SolleVia.Sipy.Core.Services;

/// <summary>
/// Creates packet capture sessions.
/// </summary>
public interface ICaptureService
{
    /// <summary>
    /// Starts a packet capture session, optionally using a caller-provided capture id.
    /// </summary>
    /// <param name="captureId">Optional capture id to use for this session.</param>
    ICaptureHandle StartCapture(string? captureId = null);
    
}
