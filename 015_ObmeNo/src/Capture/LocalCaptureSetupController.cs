/*
 * Local pairing endpoints that talk to Capture over LocalPairingPipe. GET only asks for
 * capabilities. POST runs pairing as a tracked local operation: prepare material, send it, check
 * the returned identity, approve it, then send complete. Any failure marks the operation
 * needs_attention and rethrows.
 */
using SolleVia.Capture.Pairing;
using SolleVia.Capture.Setup;
using Microsoft.AspNetCore.Mvc;
namespace ObmeNo.Capture;
[ApiController, Route("~/api/capture-setup/local"), LocalSetupAccess, RequireCaptureSetupEnabled]
public sealed class LocalCaptureSetupController(PairingManager pairing) : ControllerBase
{
    [HttpGet]
    public Task<LocalPairingResponse> Discover(CancellationToken ct) => LocalPairingPipe.Send(new(1, "capabilities", Guid.Empty, null, null), ct);

    [HttpPost]
    public async Task<object> Pair(PairRequest request, CancellationToken ct)
    {
        var status = pairing.Status();
        // A stale revision is rejected before any operation starts, so nothing needs cleaning up.
        if (status.Revision != request.Revision) throw new PairingException("revision_conflict", "Refresh setup before pairing.");
        var operation = pairing.BeginLocalOperation(request.ExpectedInstanceId);
        try
        {
            // Status is read again after the operation begins, so Prepare and Approve get the
            // current revision.
            status = pairing.Status();
            // Local material is only prepared when no leaf exists yet.
            if (status.Leaf is null) pairing.Prepare(status.Revision, null, status.LifetimeDays);
            pairing.UpdateLocalOperation(operation.Id, "waiting_for_capture");
            var prepared = await LocalPairingPipe.Send(new(1, "pair", request.ExpectedInstanceId, pairing.Export(false), operation.Id), ct);
            // A different instance answering, or no document coming back, stops the pairing before
            // anything is approved.
            if (prepared.InstanceId != request.ExpectedInstanceId || prepared.Document is null) throw new PairingException("identity_changed", "Local Capture identity changed. Discover it again before pairing.");
            status = pairing.Status();
            pairing.Approve(status.Revision, prepared.Document, prepared.Document.Fingerprint, false);
            await LocalPairingPipe.Send(new(1, "complete", request.ExpectedInstanceId, null, operation.Id), ct);
            pairing.UpdateLocalOperation(operation.Id, "complete");
        }
        catch (Exception error) { pairing.UpdateLocalOperation(operation.Id, "needs_attention", error is PairingException e ? e.Code : "local_pairing_incomplete"); throw; }
        return new { status = pairing.Status(), message = "Both certificates are approved. Review delivery listener activation in Capture, then enroll the connection below." };
    }

    public sealed record PairRequest(Guid ExpectedInstanceId, long Revision);
}
