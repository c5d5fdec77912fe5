/*
 * Declares the runtime's public contracts. These are call line type discovery settings, a sink for
 * each SIPREC call's open, update, media and close events, a position resolver for a call
 * snapshot, and processing outcome codes.
 */
using SolleVia.PlatformClient;
using SolleVia.Sipy.Core.SipRec.Contracts;

namespace SolleVia.Sipy.Runtime;

public enum CallLineTypeDiscoveryMethod
{
    Disabled = 0,
    Regex = 1,
}

public enum CallLineTypeInputField
{
    CalledNumber = 0,
    InviteHeader = 1,
}

public interface ICallLineTypeDiscovery
{
    PlatformCallLineType Discover(CallLineTypeInputs inputs, long revision = 0);
}

public interface ISipyCallSink
{
    /// <summary>
    /// The SipySinkCall returned here is the handle passed to the later update, media and close
    /// calls for the same call.
    /// </summary>
    ValueTask<SipySinkCall> OpenAsync(
        SipyTenantRoute route, SipRecCallOpened opened, CancellationToken cancellationToken);

    ValueTask UpdateAsync(
        SipyTenantRoute route, SipySinkCall call, SipRecCallUpdated updated, CancellationToken cancellationToken);

    ValueTask WriteMediaAsync(
        SipyTenantRoute route, SipySinkCall call, SipRecMediaFrame media, CancellationToken cancellationToken);

    ValueTask CloseAsync(
        SipyTenantRoute route, SipySinkCall call, SipRecCallEnded ended, CancellationToken cancellationToken);
}

public interface ISipyPositionResolver
{
    ValueTask<SipyPositionSelection> ResolveAsync(
        SipyTenantRoute route, SipRecCallSnapshot call, CancellationToken cancellationToken);
}

public enum SipyProcessingDisposition
{
    Processed = 0,
    Duplicate = 1,
    Stale = 2,
    MissingCall = 3,
    Draining = 4,
}
