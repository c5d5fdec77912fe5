/*
 * Exposes HTTP endpoints for a guided capture setup test, each keyed by a connection id, plus the
 * policy record that decides which inputs that setup may use. Every action first asks the binding
 * store for a guide binding and returns 404 when it has none; otherwise it hands the work to the
 * guide service. The policy gates each decision on expiry and on the validated state, which
 * overrides the raw state when it is set.
 */
using System.ComponentModel.DataAnnotations;
using SolleVia.Capture.Setup;
using Microsoft.AspNetCore.Mvc;

namespace ObmeNo.Capture;

[ApiController]
[Route("~/api/capture-setup/guide")]
[LocalSetupAccess][RequireCaptureSetupEnabled]
public sealed class CaptureSetupGuideController(CaptureSetupGuide guide, ManagedCaptureSetupStore bindings) : ControllerBase
{
    [HttpGet("{connectionId:guid}/sources")]
    public async Task<IActionResult> Sources(Guid connectionId, CancellationToken ct)
    {
        if (bindings.FindForGuide(connectionId) is null) return NotFound();
        return Ok(await guide.Sources(connectionId, ct));
    }
    [HttpGet("{connectionId:guid}/readiness")]
    public async Task<IActionResult> Readiness(Guid connectionId, [FromQuery] string? vendor, [FromQuery] string? sourceId, [FromQuery] string? channelId, CancellationToken ct)
    {
        if (bindings.FindForGuide(connectionId) is null) return NotFound();
        // The filter is null only when all three query values are absent; once any is present, the
        // missing ones become empty strings. For example, vendor=x alone gives ("x", "", "").
        return Ok(await guide.GetReadiness(connectionId,
            vendor is null && sourceId is null && channelId is null ? null : new(vendor ?? "", sourceId ?? "", channelId ?? ""), ct));
    }
    public sealed record StartRequest(string? Vendor = null, string? SourceId = null, string? ChannelId = null, string SelectionMode = "exact");
    [HttpPost("{connectionId:guid}/test")]
    public async Task<IActionResult> Start(Guid connectionId, StartRequest request, CancellationToken ct)
    {
        if (bindings.FindForGuide(connectionId) is null) return NotFound();
        // Any mode must not name a source, so supplying any of the three fields returns 400.
        if (request.SelectionMode == "any" && (request.Vendor is not null || request.SourceId is not null || request.ChannelId is not null)) return BadRequest();
        // Any mode sends a null source. Every other mode builds a source from the three fields as
        // given and passes the mode string through.
        return Ok(await guide.Start(connectionId, request.SelectionMode == "any" ? null : new(request.Vendor!, request.SourceId!, request.ChannelId!), ct, request.SelectionMode));
    }
    [HttpGet("{connectionId:guid}/test")]
    public async Task<IActionResult> Status(Guid connectionId, CancellationToken ct)
    {
        if (bindings.FindForGuide(connectionId) is null) return NotFound();
        return Ok(await guide.Status(connectionId, ct));
    }
}
public sealed record CaptureSetupSources(int SchemaVersion, Guid ConnectionId, long TenantId, Guid AgentId, Guid CaptureInstanceId, long ParentVersion, long? MetadataRevision, string SourceMode, GuidedSource[] ConfiguredInputs, GuidedSource[] ObservedInputs, bool AnyInputObservationAvailable, bool Truncated);
public sealed record CaptureSetupPolicy(string State, CaptureSetupSources? Sources, DateTimeOffset ExpiresAt, string? ValidatedState = null)
{
    /// <summary>
    /// The state must be available or legacy, and the policy must not have expired. ExpiresAt equal
    /// to now already counts as expired.
    /// </summary>
    public bool IsUsable(DateTimeOffset now) => ExpiresAt > now && (ValidatedState ?? State) is "available" or "legacy";
    public bool AllowsAny(DateTimeOffset now) => IsUsable(now) && Sources?.AnyInputObservationAvailable == true;
    /// <summary>
    /// A warning is returned only when the raw state is policy_unavailable but a validated state
    /// still makes the policy usable. For example, State policy_unavailable with ValidatedState
    /// available, not yet expired, returns "policy_unavailable".
    /// </summary>
    public string? RefreshWarning(DateTimeOffset now) => IsUsable(now) && State is "policy_unavailable" ? State : null;
    /// <summary>
    /// Only the vendor is checked for validity here; source and channel are empty. Legacy matches
    /// on the definition's mappings. Available accepts every vendor under all_supported, and
    /// otherwise needs a configured input with that vendor.
    /// </summary>
    public bool AllowsVendor(string vendor, ManagedCaptureDefinition definition, DateTimeOffset now)
        => IsUsable(now) && CaptureSetupPolicyClient.ValidSource(new(vendor, "", ""))
        && ((ValidatedState ?? State) == "legacy" ? definition.Mappings.Any(m => m.Vendor == vendor)
            : (ValidatedState ?? State) == "available" && Sources is { } s && (s.SourceMode == "all_supported" || s.ConfiguredInputs.Any(input => input.Vendor == vendor)));
    /// <summary>
    /// Like AllowsVendor, but it requires an exact vendor, source and channel match. Legacy matches
    /// against the mappings, and available looks the source up in the configured inputs.
    /// </summary>
    public bool Allows(GuidedSource source, ManagedCaptureDefinition definition, DateTimeOffset now)
        => CaptureSetupPolicyClient.ValidSource(source) && IsUsable(now)
        && ((ValidatedState ?? State) == "legacy" ? definition.Mappings.Any(m => m.Vendor == source.Vendor && m.SourceId == source.SourceId && m.ChannelId == source.ChannelId)
            : (ValidatedState ?? State) == "available" && Sources is { } s && (s.SourceMode == "all_supported" || s.ConfiguredInputs.Contains(source)));
}
