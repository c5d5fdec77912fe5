/*
 * Resource filter that lets an action run only when LocalApiCallerKey maps the request to a hub
 * connector with a positive id. Otherwise it logs a warning and sets a 403 result carrying a
 * CadWriteError with code "caller_not_authorized".
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.DependencyInjection;
using ObmeNo.Core.Connections;
using Serilog;

namespace ObmeNo.Controllers;

/// <summary>
/// Refuses a local-API call that did not come up through this worker's own hub client
/// connection.
/// </summary>
[AttributeUsage(AttributeTargets.Method)]
public sealed class HubCallerOnlyAttribute : Attribute, IResourceFilter
{
    public void OnResourceExecuting(ResourceExecutingContext context)
    {
        var connections = context.HttpContext.RequestServices.GetRequiredService<LocalApiCallerKey>();
        // A connector that is found but has an id of zero or less is refused the same way as a
        // request with no connector at all.
        if (connections.TryGetHubConnector(context.HttpContext.Request, out var hubDataConnector) && hubDataConnector > 0)
            return;
        context.HttpContext.RequestServices.GetRequiredService<Serilog.ILogger>()
            .Warning("Refused CAD write that did not come from the hub");
        // Assigning Result here short-circuits the pipeline, so model binding and the action never
        // run.
        context.Result = new ObjectResult(
            new CadWriteError("caller_not_authorized", null))
        { StatusCode = StatusCodes.Status403Forbidden };
    }

    public void OnResourceExecuted(ResourceExecutedContext context) { }
}
