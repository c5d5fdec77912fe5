/*
 * Serves HTTP endpoints for a location connector's Index Discovery capture: reading captured
 * records and capture state, switching capture on or off, and receiving heartbeats from the plugin
 * UI. Each action looks the connector up by name through ConnectorManager. Any exception is logged
 * with the connector name and answered with a generic 500 problem that hides the exception detail.
 */
using ObmeNo.Connectors.Location;
using ObmeNo.Core;
using ObmeNo.Models.Location;
using Microsoft.AspNetCore.Mvc;
using Serilog;

namespace ObmeNo.Controllers;

[ApiController]
[Route("locationtool")]
public class LocationToolController : ControllerBase
{
    private readonly ConnectorManager _connectorManager;
    private readonly ILogger _logger;

    public LocationToolController(ConnectorManager connectorManager, ILogger logger)
    {
        _connectorManager = connectorManager;
        _logger = logger;
    }

    /// <summary>
    /// Returns whether capture is enabled for the connector and the
    /// captured Index Discovery records.
    /// </summary>
    [HttpGet("{name}/records")]
    [ProducesResponseType(typeof(LocationToolRecordsResponse), 200)]
    public ActionResult<LocationToolRecordsResponse> GetRecords(string name)
    {
        try
        {
            // Unlike the other actions, an unknown name is not a 404 here: it returns 200 with
            // both flags false and an empty record list.
            LocationServiceConnector? locationConnector = _connectorManager.GetLocationConnectorByName(name);
            if (locationConnector == null)
            {
                // Location connector not found - return empty list
                return Ok(new LocationToolRecordsResponse(false, false, new List<CapturedLocationRecordDto>()));
            }

            // Return captured records and capture state
            return Ok(new LocationToolRecordsResponse(
                true,
                locationConnector.IsIndexDiscoveryCaptureEnabled,
                locationConnector.GetCapturedIndexDiscoveryRecords()));
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Error getting Index Discovery records for connector {ConnectorName}", name);
            // Arguments are detail, instance (none), status 500 and title "Error", so the client
            // sees only the generic text.
            return Problem("An error occurred processing the request.", null, 500, "Error");
        }
    }

    /// <summary>
    /// Enables or disables Index Discovery record capture for the connector.
    /// </summary>
    [HttpPost("{name}/capture")]
    [ProducesResponseType(200)]
    [ProducesResponseType(404)]
    [ProducesResponseType(409)]
    public IActionResult SetCapture(string name, LocationCaptureRequest request)
    {
        try
        {
            LocationServiceConnector? locationConnector = _connectorManager.GetLocationConnectorByName(name);
            if (locationConnector == null)
            {
                return NotFound();
            }

            // The connector returns false when it refuses the change, and that refusal is reported
            // as 409 rather than 404 or 500.
            if (!locationConnector.SetIndexDiscoveryCapture(request.Enabled))
            {
                return Conflict("Index Discovery is disabled for this connector (enable_discovery_mode is off).");
            }

            return Ok();
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Error setting Index Discovery capture for connector {ConnectorName}", name);
            return Problem("An error occurred processing the request.", null, 500, "Error");
        }
    }

    /// <summary>
    /// Signals that the Index Discovery plugin UI is open.
    /// </summary>
    [HttpPost("{name}/heartbeat")]
    [ProducesResponseType(200)]
    [ProducesResponseType(404)]
    public IActionResult Heartbeat(string name)
    {
        try
        {
            LocationServiceConnector? locationConnector = _connectorManager.GetLocationConnectorByName(name);
            if (locationConnector == null)
            {
                return NotFound();
            }

            // The connector is told that the plugin UI is open; what it does with that signal
            // lives in the connector.
            locationConnector.IndexDiscoveryHeartbeat();
            return Ok();
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Error processing Index Discovery heartbeat for connector {ConnectorName}", name);
            return Problem("An error occurred processing the request.", null, 500, "Error");
        }
    }
}
