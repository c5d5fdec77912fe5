using ObmeNo.Core;
using ObmeNo.Core.Capabilities;
using ObmeNo.Core.SSLChecker;
using ObmeNo.Models.AppConnect;
using ObmeNo.Models.Data;
using Microsoft.AspNetCore.Mvc;
using Serilog;
using System.Security.Authentication;
using System.Threading.Channels;

namespace ObmeNo.Controllers
{
	[ApiController]
	[Route("agent")]
	public class AgentController : ControllerBase
	{
		private readonly AppConnectService _appConnectService;
		private readonly Channel<AgentDto> _agentConfigurationChannel;
		private readonly ConnectorManager _connectorManager;
		private readonly StartupArgs _startupArgs;
		private readonly ILogger _logger;

		public AgentController(
			AppConnectService appConnectService,
			Channel<AgentDto> agentConfigurationChannel,
			ConnectorManager connectorManager,
			StartupArgs startupArgs,
			ILogger logger)
		{
			_appConnectService = appConnectService;
			_agentConfigurationChannel = agentConfigurationChannel;
			_connectorManager = connectorManager;
			_startupArgs = startupArgs;
			_logger = logger;
		}

		/// <summary>
		/// Get current agent configuration
		/// </summary>
		/// <returns>Agent configuration</returns>
		[HttpGet]
		[ProducesResponseType(typeof(AgentDto), StatusCodes.Status200OK)]
		public async Task<ActionResult<AgentDto>> GetAsync()
		{
			// Live connector configuration wins; the app service is queried only when it is null,
			// and 404 is returned only when both are null.
			var configuration = _connectorManager.GetCurrentConfiguration();

			configuration ??= await _appConnectService.Info();

			if (configuration == null)
			{
				return NotFound("Agent not configured");
			}

			return Ok(configuration);
		}

		[HttpGet("i3-endpoint-status")]
		[ProducesResponseType(typeof(I3EndpointReconciliationStatus), StatusCodes.Status200OK)]
		public ActionResult<I3EndpointReconciliationStatus> GetI3EndpointStatus()
		{
			return Ok(_connectorManager.GetI3EndpointStatus());
		}

		/// <summary>
		/// Register the agent with the SolleVia app service using a token
		/// </summary>
		/// <param name="token">The registration token from the SolleVia app service</param>
		/// <returns>Configured agent information</returns>
		[HttpPost("register")]
		[ProducesResponseType(typeof(AgentDto), StatusCodes.Status200OK)]
		[ProducesResponseType(StatusCodes.Status400BadRequest)]
		public async Task<ActionResult<AgentDto>> Register([FromBody] string token)
		{
			if (string.IsNullOrEmpty(token))
			{
				return BadRequest("Token is required");
			}

			// Check if already configured
			var configuration = await _appConnectService.GetAgentConfiguration();
			// An existing configuration is returned as is and the token is not used, so repeated
			// calls never re-register.
			if (configuration != null)
			{
				return Ok(configuration);
			}

			var result = await _appConnectService.Register(token);

			// A null result is the only failure signal here; the 400 message names the configured
			// data center.
			if (result != null)
			{
				// Push the freshly registered agent into the configuration channel so connectors
				// are attached from this response.
				await _agentConfigurationChannel.Writer.WriteAsync(result);
				return Ok(result);
			}

			return BadRequest($"Registration failed. Check the token, and that the data center chosen at install ({_startupArgs.DataCenter}) matches your SolleVia account.");
		}

		/// <summary>
		/// Check SSL/TLS configuration for SolleVia Agent service analyis and debugging
		/// </summary>
		/// <returns>Status message</returns>
		[HttpGet("checkssl")]
		[ProducesResponseType(typeof(AgentDto), StatusCodes.Status200OK)]
		public async Task<ActionResult<object>> CheckSSL()
		{
			string result = string.Empty;
			try
			{
				// Uri throws on a relative or malformed Host; the catch below turns that into a
				// 200 with an empty result.
				string hostname = new Uri(_startupArgs.Host).Host;

				SSLAnalyzer analyzer = new SSLAnalyzer(hostname);
				var results = await analyzer.AnalyzeSSLTLSAsync();
				result = analyzer.PrintAnalysisResults(results);
			}
			catch (Exception ex)
			{
				Console.WriteLine($"Error: {ex.Message}");
				if (ex.InnerException != null)
				{
					_logger.Error(ex, "Error checking SSL configuration");
				}
			}
			Console.WriteLine("\nPress any key to exit...");
			// Always 200; an empty string means the analysis did not complete.
			return Ok(result);
		}

		[HttpGet("raiseexception")]
		[ProducesResponseType(StatusCodes.Status500InternalServerError)]
		public IActionResult RaiseException()
		{
			// Always throws; the 500 response comes from the pipeline's exception handling.
			throw new InvalidOperationException("RaiseException endpoint triggered a test crash.");
		}

		/// <summary>
		/// Force the active SIPY connector to crash so the supervisor restart path can be verified.
		/// </summary>
		/// <returns>Action result for the forced crash request.</returns>
		[HttpGet("sipy/forcecrash")]
		[ProducesResponseType(StatusCodes.Status200OK)]
		[ProducesResponseType(StatusCodes.Status404NotFound)]
		public IActionResult ForceSipyCrash()
		{
			// A false return and a null connector are both reported as 404.
			if (!_connectorManager.TryGetSipyConnector(out var sipyConnector) || sipyConnector == null)
			{
				return NotFound("SIPY connector was not found or is not running.");
			}

			// Only InvalidOperationException maps to 400; any other exception from ForceCrash
			// propagates.
			try
			{
				sipyConnector.ForceCrash("API request via AgentController");
			}
			catch (InvalidOperationException)
			{
				return BadRequest("Unable to force crash SIPY connector because it is not running.");
			}

			return Ok(new { Message = "Forced crash triggered for SIPY connector. Check logs to ensure automatic restart occurs." });
		}
	}
}
