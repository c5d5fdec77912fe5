/*
 * Serves GET /sipyconnectors by reading the connector manager's current configuration, keeping
 * connectors that LocationSipySelection.IsSipy accepts and whose Id is positive, and mapping each
 * to a compact inventory item.
 */
using ObmeNo.Core;
using ObmeNo.Models.AppConnect;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ObmeNo.Controllers;

/// <summary>
/// Sipy connector view. Returns only the connectors that are selected as Sipy connectors,
/// read from AppConnect's in-memory configuration.
/// </summary>
[ApiController]
[Route("sipyconnectors")]
public class SipyConnectorController : ControllerBase
{
    private readonly ConnectorManager _connectorManager;

    public SipyConnectorController(ConnectorManager connectorManager)
    {
        _connectorManager = connectorManager;
    }

    /// <summary>
    /// List the Sipy-matching connectors that AppConnect reports for the current location.
    /// </summary>
    [HttpGet]
    [ProducesResponseType(typeof(IEnumerable<SipyConnectorInventoryItem>), StatusCodes.Status200OK)]
    public ActionResult<List<SipyConnectorInventoryItem>> Get()
    {
        try
        {
            var config = _connectorManager.GetCurrentConfiguration();
            // A null configuration or null connector list falls back to an empty list, so the
            // endpoint returns 200 with [] instead of failing.
            var all = config?.Connectors ?? new List<ConnectorDto>();

            // Non-positive Ids are dropped after the Sipy check, and a null TenantName becomes an
            // empty string to fit the non-nullable record field.
            var sipy = all
                .Where(LocationSipySelection.IsSipy)
                .Where(connector => connector.Id > 0)
                .Select(connector => new SipyConnectorInventoryItem(
                    Id: connector.Id.ToString(CultureInfo.InvariantCulture),
                    Name: connector.Name,
                    TenantName: connector.TenantName ?? string.Empty,
                    IsActive: connector.IsActive))
                .ToList();

            return Ok(sipy);
        }
        catch (Exception ex)
        {
            // Any exception thrown while reading or filtering the configuration becomes a 500
            // problem response that carries the exception message.
            return Problem(ex.Message, statusCode: StatusCodes.Status500InternalServerError);
        }
    }
}
