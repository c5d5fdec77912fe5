/*
 * Exposes HTTP endpoints that read and change managed capture bindings through
 * ManagedCaptureSetupStore. Every write carries the revision the client last saw, and every
 * response is the store's fresh status.
 */
using ObmeNo.Configuration;
using SolleVia.Capture.Setup;
using Microsoft.AspNetCore.Mvc;

namespace ObmeNo.Capture;

/// <summary>
/// The local managed-ingestion setup surface: local access only, size-limited
/// requests, revisioned writes. Available only when capture setup is enabled.
/// </summary>
[ApiController]
[Route("~/api/capture-setup/bindings")]
[LocalSetupAccess]
[RequireCaptureSetupEnabled]
[RequestSizeLimit(32 * 1024)]
public sealed class ManagedCaptureSetupController(
    ManagedCaptureSetupStore store,
    CaptureIngestionOptions defaults,
    CaptureSetupGuide guide) : ControllerBase
{
    private readonly ManagedCaptureSetupStore _store = store;
    private readonly CaptureIngestionOptions _defaults = defaults;
    private readonly CaptureSetupGuide _guide = guide;

    [HttpPost("enterprise")]
    public object Enterprise(EnterpriseRequest request)
    {
        // The request's confirm-identity and clear-password flags go to the store unchanged. Only
        // the store decides whether they permit the enterprise write.
        _store.SaveEnterprise(request.Revision, request.Value, request.ConfirmIdentity, request.ClearPfxPassword);
        return _store.Status();
    }

    [HttpGet]
    public object Status() => _store.Status();

    [HttpPost]
    public object Save(SaveRequest request)
    {
        _store.Save(request.Revision, request.Value);
        return _store.Status();
    }

    [HttpPost("{id:guid}/remove")]
    public object Remove(Guid id, RevisionRequest request)
    {
        // The store removal runs first. If it throws, the guide entry for this id is left in
        // place.
        _store.Remove(request.Revision, id);
        _guide.Remove(id);
        return _store.Status();
    }

    [HttpPost("{id:guid}/adopt")]
    public object Adopt(Guid id, RevisionRequest request)
    {
        // Adoption passes the host's default ingestion options to the store along with the
        // client's revision.
        _store.Adopt(request.Revision, id, _defaults);
        return _store.Status();
    }

    public sealed record SaveRequest(long Revision, CaptureSetupBinding Value);

    public sealed record RevisionRequest(long Revision);

    public sealed record EnterpriseRequest(
        long Revision,
        CaptureSetupBinding Value,
        bool ConfirmIdentity,
        bool ClearPfxPassword = false);
}
