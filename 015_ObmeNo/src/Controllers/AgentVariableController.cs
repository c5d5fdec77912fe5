using ObmeNo.Configuration;
using ObmeNo.Core;
using ObmeNo.Models.Data;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace ObmeNo.Controllers;

/// <summary>
/// A <see cref="AgentVariableDefinition"/> merged with its current stored value, as exchanged by
/// the <c>/agent/variables</c> endpoints.
/// </summary>
public class AgentVariableDto
{
	public string AttributeKey { get; set; } = "";
	public string Caption { get; set; } = "";
	public string TypeName { get; set; } = "";
	public string DefaultValue { get; set; } = "";
	public bool IsSensitive { get; set; }
	/// <summary>
	/// Null means no row is stored for the key, which is distinct from a stored empty string.
	/// </summary>
	public string? Value { get; set; }
}

/// <summary>
/// Reads and updates the agent variables (<c>AgentVariables</c>).
/// <see cref="Post"/> also reapplies the log-shipping / log-upload flags to the
/// <see cref="MonitoringConfiguration"/> instance.
/// </summary>
[ApiController]
[Route("agent/variables")]
public class AgentVariableController : ControllerBase
{
	private readonly Func<AppDBContext> _dbContextFactory;
	private readonly MonitoringConfiguration _monitoringConfiguration;

	public AgentVariableController(Func<AppDBContext> dbContextFactory, MonitoringConfiguration monitoringConfiguration)
	{
		_dbContextFactory = dbContextFactory;
		_monitoringConfiguration = monitoringConfiguration;
	}

	/// <summary>
	/// Get all known agent variables with their current values.
	/// </summary>
	[HttpGet]
	[ProducesResponseType(typeof(List<AgentVariableDto>), StatusCodes.Status200OK)]
	public ActionResult<List<AgentVariableDto>> Get()
	{
		using var db = _dbContextFactory();
		// ToDictionary throws if two stored rows share an AttributeKey.
		var stored = db.AgentVariables.ToDictionary(v => v.AttributeKey, v => v.Value);

		// Definitions decide membership and order; stored rows for undeclared keys are left out.
		var all = AgentVariableDefinitions.All
			.Select(def => new AgentVariableDto
			{
				AttributeKey = def.AttributeKey,
				Caption = def.Caption,
				TypeName = def.TypeName,
				DefaultValue = def.DefaultValue,
				IsSensitive = def.IsSensitive,
				Value = stored.TryGetValue(def.AttributeKey, out var value) ? value : null
			})
			.ToList();

		return Ok(all);
	}

	/// <summary>
	/// Update one or more agent variables. Unknown attribute keys are ignored. The in-memory
	/// <see cref="MonitoringConfiguration"/> is updated too, so the new values take effect without a
	/// restart.
	/// </summary>
	/// <param name="values">Attribute key to value.</param>
	[HttpPost]
	[ProducesResponseType(StatusCodes.Status200OK)]
	[ProducesResponseType(StatusCodes.Status409Conflict)]
	public async Task<IActionResult> Post([FromBody] Dictionary<string, string> values)
	{
		await using var db = _dbContextFactory();

		// One timestamp is shared by every row written in this request.
		var now = DateTime.UtcNow;

		foreach (var (key, value) in values)
		{
			// Skip keys that aren't declared agent variables.
			if (!AgentVariableDefinitions.All.Any(d => d.AttributeKey == key))
			{
				continue;
			}

			// Dictionary keys are unique, so a row added earlier in this loop is never looked up
			// again.
			var row = db.AgentVariables.FirstOrDefault(v => v.AttributeKey == key);
			if (row == null)
			{
				// First time this variable has been persisted: insert a row.
				var def = AgentVariableDefinitions.All.First(d => d.AttributeKey == key);
				row = new AgentVariable
				{
					AttributeKey = key,
					TypeName = def.TypeName,
					Caption = def.Caption,
					IsSensitive = def.IsSensitive,
				};
				db.AgentVariables.Add(row);
			}

			row.Value = value;
			row.LastModifiedAt = now;
		}

		try
		{
			// All inserts and updates from the loop are committed by this single save.
			await db.SaveChangesAsync();
		}
		catch (DbUpdateException)
		{
			// Return a retryable 409 instead of an unhandled exception.
			return Conflict();
		}

		// Refresh the in-memory config so the new values take effect immediately without a restart.
		var updatedValues = db.AgentVariables.ToDictionary(v => v.AttributeKey, v => v.Value);

		// All stored rows are read, so each flag reflects stored state even if this request did
		// not touch it; a missing key leaves the flag unchanged, and any value IsTrue rejects
		// clears it.
		if (updatedValues.TryGetValue("disable_log_shipping", out var disableLogShippingValue))
		{
			_monitoringConfiguration.DisableLogShipping = ConnectorVariableValue.IsTrue(disableLogShippingValue);
		}

		if (updatedValues.TryGetValue("disable_log_uploads", out var disableLogUploadsValue))
		{
			_monitoringConfiguration.DisableLogUploads = ConnectorVariableValue.IsTrue(disableLogUploadsValue);
		}

		return Ok();
	}
}
