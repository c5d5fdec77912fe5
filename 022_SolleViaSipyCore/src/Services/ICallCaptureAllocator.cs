using SolleVia.Sipy.Core.Models;
using SolleVia.Sipy.Core.SIP;

namespace SolleVia.Sipy.Core.Services;

/// <summary>
/// Defines deployment-specific capture file naming and sink selection for
/// synthesized SIPREC calls.
/// </summary>
public interface ICallCaptureAllocator
{
    /// <summary>
    /// Allocates deterministic capture names and a write target for one logical call.
    /// </summary>
    CaptureAllocation Allocate(string callId, SIPPacket initialInvite);
    
    /// <summary>
    /// Releases an allocation if the selected sink was temporary or otherwise owns cleanup work.
    /// Implementations may perform cleanup synchronously or schedule the equivalent asynchronous
    /// cleanup work such as a background disk write or network send.
    /// </summary>
    void Release(string callId);
}
