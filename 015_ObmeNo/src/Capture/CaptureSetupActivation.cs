/*
 * Stores a single Capture-setup on/off flag as JSON at a configured path, caches it in memory, and
 * blocks setup controllers while it is off. Reads and writes share one lock. The filter reads the
 * flag through dependency injection, answers 409 when it is off, and lets actions marked with the
 * opt-out attribute through. The activation controller reads the flag and lets it be changed.
 */
using System.Text.Json;
using SolleVia.Capture.Setup;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.DependencyInjection;

namespace ObmeNo.Capture;

public sealed class CaptureSetupActivation(string path)
{
    private readonly object sync = new();
    /// <summary>
    /// A null value means the file has not been read yet. A read that fails returns false without
    /// caching it, so the next get tries again.
    /// </summary>
    private bool? enabled;

    public bool Enabled
    {
        get
        {
            lock (sync)
            {
                if (enabled is { } current)
                    return current;
                try
                {
                    // A missing file, or one whose Enabled is not true, yields false, and that
                    // false is cached.
                    enabled = File.Exists(path) &&
                        JsonSerializer.Deserialize<Settings>(File.ReadAllBytes(path))?.Enabled == true;
                }
                catch (Exception exception) when (exception is IOException or
                    UnauthorizedAccessException or JsonException)
                {
                    return false;
                }
                return enabled.Value;
            }
        }
    }

    public void Set(bool value)
    {
        lock (sync)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // The flag is written to a uniquely named temporary file and then moved over the
            // target, so the target is replaced in one move.
            var temporary = $"{path}.{Guid.NewGuid():N}.tmp";
            try
            {
                File.WriteAllBytes(temporary, JsonSerializer.SerializeToUtf8Bytes(new Settings(value)));
                File.Move(temporary, path, overwrite: true);
            }
            finally
            {
                // Removes the temporary file when the write or the move fails.
                if (File.Exists(temporary))
                    File.Delete(temporary);
            }
            // The cache is updated only after the move succeeds; an exception keeps the earlier
            // value.
            enabled = value;
        }
    }

    private sealed record Settings(bool Enabled);
}

[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
public sealed class AllowWhenCaptureSetupDisabledAttribute : Attribute;

[AttributeUsage(AttributeTargets.Class)]
public sealed class RequireCaptureSetupEnabledAttribute : Attribute, IActionFilter
{
    public void OnActionExecuting(ActionExecutingContext context)
    {
        // EndpointMetadata includes attributes on both the action and its controller, so either
        // can opt out.
        if (context.ActionDescriptor.EndpointMetadata.OfType<AllowWhenCaptureSetupDisabledAttribute>().Any())
            return;
        if (context.HttpContext.RequestServices.GetRequiredService<CaptureSetupActivation>().Enabled)
            return;
        // Setting Result short-circuits the action.
        context.Result = new ObjectResult(new
        {
            error = "capture_disabled",
            message = "Enable Capture on this page before using Capture setup."
        })
        { StatusCode = StatusCodes.Status409Conflict };
    }

    public void OnActionExecuted(ActionExecutedContext context)
    {
    }
}

[ApiController]
[Route("~/api/capture-setup/activation")]
[LocalSetupAccess]
[RequestSizeLimit(1024)]
public sealed class CaptureSetupActivationController(CaptureSetupActivation activation) : ControllerBase
{
    [HttpGet]
    public object Status() => new { enabled = activation.Enabled };

    [HttpPost]
    public object Set(ActivationRequest request)
    {
        activation.Set(request.Enabled);
        // Returns the cached value that Set just stored.
        return new { enabled = activation.Enabled };
    }

    public sealed record ActivationRequest(bool Enabled);
}

public sealed record GuidedSource(string Vendor, string SourceId, string ChannelId);
