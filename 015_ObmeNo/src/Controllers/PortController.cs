using Microsoft.AspNetCore.Mvc;

namespace ObmeNo.Controllers;

/// <summary>
/// Port controller for worker service
/// Provides endpoint discovery for other processes
/// </summary>
[ApiController]
[Route("")]
public class PortController : ControllerBase
{
    /// <summary>
    /// Get port configuration
    /// GET /config
    /// </summary>
    [HttpGet("config")]
    public IActionResult GetConfig() => 
        Ok(new 
        { 
            Port = HttpContext.Connection.LocalPort
        });
}
