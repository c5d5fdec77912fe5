using System.Net;
using Microsoft.AspNetCore.Antiforgery;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.DependencyInjection;
using SolleVia.Capture.Pairing;

namespace SolleVia.Capture.Setup;

/// <summary>
/// Capture setup is served to this computer only: requests from any other address get 403.
/// Every state-changing request must carry the antiforgery token from GET authorization in
/// X-XSRF-TOKEN. A refused pairing step answers 400 with its code and message.
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
public sealed class LocalSetupAccessAttribute : Attribute, IAsyncAuthorizationFilter, IExceptionFilter
{
    public async Task OnAuthorizationAsync(AuthorizationFilterContext context)
    {
        var http = context.HttpContext;
        if (http.Connection.RemoteIpAddress is not { } remote || !IPAddress.IsLoopback(remote))
        {
            context.Result = new ObjectResult(new { error = "local_access_only", message = "Capture setup is available only on this computer." })
            { StatusCode = StatusCodes.Status403Forbidden };
            return;
        }
        if (HttpMethods.IsGet(http.Request.Method) || HttpMethods.IsHead(http.Request.Method))
            return;
        try
        {
            await http.RequestServices.GetRequiredService<IAntiforgery>().ValidateRequestAsync(http);
        }
        catch (AntiforgeryValidationException)
        {
            context.Result = new ObjectResult(new { error = "authorization_required", message = "Refresh setup and try again." })
            { StatusCode = StatusCodes.Status400BadRequest };
        }
    }

    public void OnException(ExceptionContext context)
    {
        if (context.Exception is not PairingException pairing) return;
        context.Result = new ObjectResult(new { error = pairing.Code, message = pairing.Message })
        { StatusCode = StatusCodes.Status400BadRequest };
        context.ExceptionHandled = true;
    }
}
