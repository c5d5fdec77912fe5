/*
 * Serves HTTP endpoints under "connector" that list last-run records, save a connector's
 * variables, and start or stop a connector. Each write endpoint gets the agent DTO from
 * appConnectService, changes rows through a fresh database context from the factory, then writes
 * an agent DTO to the shared channel. Saving the "sipy_connectors" variable of a LOCATION
 * connector uses optimistic concurrency: the client sends the revision it last saw, and a mismatch
 * returns 409 with the current revision, all inside a transaction.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using ObmeNo.Models.Data;
using Microsoft.EntityFrameworkCore.Storage;
using ObmeNo.Core;
using ObmeNo.Models.AppConnect;
using System.Threading.Channels;
using Newtonsoft.Json;

namespace ObmeNo.Controllers
{
    [ApiController]
    [Route("connector")]
    public class ConnectorController : ControllerBase
    {
        private readonly AppConnectService appConnectService;
        private readonly Func<AppDBContext> dbContextFactory;
        /// <summary>
        /// Each successful change writes an agent DTO here; WriteAsync can wait if the channel is
        /// bounded and full.
        /// </summary>
        private readonly Channel<AgentDto> agentConfigurationChannel;

        public ConnectorController(AppConnectService appConnectService, Func<AppDBContext> dbContextFactory, Channel<AgentDto> agentConfigurationChannel)
        {
            this.appConnectService = appConnectService;
            this.dbContextFactory = dbContextFactory;
            this.agentConfigurationChannel = agentConfigurationChannel;
        }

        [HttpGet("lastrun")]
        [ProducesResponseType(200, Type = typeof(List<ConnectorLastRun>))]
        public ActionResult<List<ConnectorLastRun>> GetLastRunsAsync()
        {
            // Reads every row without change tracking, since the context is disposed right after.
            using var dbContext = dbContextFactory();
            var lastRuns = dbContext.ConnectorLastRun.AsNoTracking().ToList();
            return Ok(lastRuns);
        }

        [HttpPost("{connectorId}/variables")]
        [ProducesResponseType(200, Type = typeof(AgentDto))]
        public async Task<ActionResult<AgentDto>> OnPost(string connectorId, Dictionary<string, string> variables, [FromQuery] string? sipySelectionType = null, [FromQuery] string? sipySelectionRevision = null)
        {
            AgentDto? agentDto = await appConnectService.Info() ?? throw new InvalidOperationException("AgentInfo is null");
            // int.Parse throws on a non-numeric id; an unknown connector skips all saving and
            // returns the DTO unchanged.
            var connector = agentDto.Connectors.FirstOrDefault(c => c.Id == int.Parse(connectorId));
            if (connector != null)
            {
                // SIPY handling applies only when a LOCATION connector's body includes that key;
                // the selection query parameters are rejected otherwise.
                var savesSipy = connector.Type == "LOCATION"
                    && variables.ContainsKey("sipy_connectors");
                if (!savesSipy && (sipySelectionType != null || sipySelectionRevision != null))
                {
                    return BadRequest("Invalid SIPY selection format.");
                }

                await using var dbContext = dbContextFactory();
                // The transaction exists only on the SIPY path, so the revision check and the
                // write happen together; disposing it uncommitted on an early return rolls it
                // back.
                await using IDbContextTransaction? transaction = savesSipy ? await dbContext.Database.BeginTransactionAsync() : null;
                // Only variables that already have a row are updated; posted keys without a row
                // are ignored by the loop below.
                var dbVariables = await dbContext.ConnectorVariables.Where(x => x.ConnectorId == connector.Id).ToListAsync();
                if (savesSipy)
                {
                    var savedSipy = dbVariables.SingleOrDefault(variable => variable.AttributeKey == "sipy_connectors");
                    if (savedSipy == null)
                    {
                        return BadRequest("SIPY configuration is unavailable. Refresh before saving.");
                    }

                    SipySelectionRevision? expected;
                    try
                    {
                        // With no revision posted, expected stays null, which never equals the
                        // non-null current record, so the request ends in Conflict.
                        expected = sipySelectionRevision == null ? null : JsonConvert.DeserializeObject<SipySelectionRevision>(sipySelectionRevision);
                    }
                    catch (JsonException)
                    {
                        return BadRequest("Invalid SIPY selection revision.");
                    }

                    // Record equality compares all three fields, so a save by another client that
                    // bumped LastModifiedAt makes this differ and returns the current revision for
                    // the client to refresh.
                    var current = new SipySelectionRevision(savedSipy.TypeName, savedSipy.Value, savedSipy.LastModifiedAt);
                    if (expected != current)
                    {
                        return Conflict(current);
                    }

                    // The posted type must match the stored one, except that switching to
                    // SipyConnectorIdInfo is always allowed here.
                    if (sipySelectionType != savedSipy.TypeName && sipySelectionType != "SipyConnectorIdInfo")
                    {
                        return BadRequest("Invalid SIPY selection format.");
                    }

                    var posted = variables["sipy_connectors"];
                    // A repair may only change the type, never the value.
                    if (sipySelectionType == "SipyConnectorRepairInfo" && posted != savedSipy.Value)
                    {
                        return BadRequest("Repair the SIPY selection explicitly.");
                    }

                    if (sipySelectionType == "SipyConnectorIdInfo")
                    {
                        try
                        {
                            var ids = LocationSipySelection.ParseIds(posted);
                            // IDs already stored in the ID format stay acceptable even if no
                            // longer offered; for stored "3,7" and posted "7,9", 7 passes as
                            // retained and 9 must be a known connector that IsSipy accepts with Id
                            // 9.
                            var retained = savedSipy.TypeName == "SipyConnectorIdInfo"
                                ? savedSipy.Value?.Split(',') ?? []
                                : [];
                            var knownConnectors = agentDto.Connectors;
                            if (ids.Any(id => !retained.Contains(id)
                                && !knownConnectors.Any(provider => LocationSipySelection.IsSipy(provider)
                                    && provider.Id.ToString() == id)))
                            {
                                return BadRequest("Choose a configured SIPY connector.");
                            }
                        }
                        catch (InvalidOperationException)
                        {
                            return BadRequest("Invalid SIPY connector IDs.");
                        }
                    }
                }
                // One timestamp is shared by every variable changed in this request.
                var utcNow = DateTime.UtcNow;
                foreach (ConnectorVariable dbVariable in dbVariables)
                {
                    // Stored keys use dots where posted keys use underscores, so "a.b" matches the
                    // posted "a_b".
                    var webVariableKey = dbVariable.AttributeKey.Replace(".", "_");
                    if (variables.TryGetValue(webVariableKey, out var value))
                    {
                        var selectionType = webVariableKey == "sipy_connectors" ? sipySelectionType : null;
                        // Unchanged rows keep their LastModifiedAt, so a save that changes nothing
                        // leaves SIPY revisions held by clients valid.
                        if (dbVariable.Value != value || (selectionType != null && dbVariable.TypeName != selectionType))
                        {
                            dbVariable.Value = value;
                            if (selectionType != null) dbVariable.TypeName = selectionType;
                            dbVariable.LastModifiedAt = utcNow;
                        }
                    }
                }
                await dbContext.SaveChangesAsync();
                // Outside the SIPY path there is no explicit transaction and SaveChangesAsync
                // alone persists the changes.
                if (transaction is not null) await transaction.CommitAsync();
                // The DTO is fetched again with the true argument after saving; that result is
                // what gets published and returned, and if it is null nothing is published.
                agentDto = await appConnectService.Info(true);
                if (agentDto is not null) await agentConfigurationChannel.Writer.WriteAsync(agentDto);
            }
            return Ok(agentDto);
        }


        [HttpPost("{connectorId}/start")]
        [ProducesResponseType(200, Type = typeof(AgentDto))]
        public async Task<ActionResult<AgentDto>> OnPostStartAsync(string connectorId)
        {
            var agentDto = await appConnectService.Info() ?? throw new InvalidOperationException("AgentInfo is null");
            await using var dbContext = dbContextFactory();
            // The database row decides whether anything happens; the DTO entry is patched
            // separately below.
            var connector = dbContext.Connectors.SingleOrDefault(x => x.Id == int.Parse(connectorId));
            if (connector != null)
            {
                if (!connector.IsActive)
                {
                    connector.IsActive = true;
                    await dbContext.SaveChangesAsync();
                }
                var connectorConfig = agentDto.Connectors.FirstOrDefault(c => c.Id == int.Parse(connectorId));
                if (connectorConfig != null)
                {
                    connectorConfig.IsActive = true;
                }
                // The patched DTO is published whenever the connector exists, even if it was
                // already active.
                await agentConfigurationChannel.Writer.WriteAsync(agentDto);
            }
            return Ok(agentDto);
        }

        [HttpPost("{connectorId}/stop")]
        [ProducesResponseType(200, Type = typeof(AgentDto))]
        public async Task<ActionResult<AgentDto>> OnPostStopAsync(string connectorId)
        {
            var agentDto = await appConnectService.Info() ?? throw new InvalidOperationException("AgentInfo is null");
            await using var dbContext = dbContextFactory();
            var connector = dbContext.Connectors.SingleOrDefault(x => x.Id == int.Parse(connectorId));
            // Unlike start, nothing is saved or published when the connector is already inactive.
            if (connector != null && connector.IsActive)
            {
                connector.IsActive = false;
                await dbContext.SaveChangesAsync();
                var connectorConfig = agentDto.Connectors.FirstOrDefault(c => c.Id == int.Parse(connectorId));
                if (connectorConfig != null)
                {
                    connectorConfig.IsActive = false;
                }
                await agentConfigurationChannel.Writer.WriteAsync(agentDto);
            }
            return Ok(agentDto);
        }

        /// <summary>
        /// Used as the concurrency token: deserialized from the query string, compared by value,
        /// and returned as the 409 body.
        /// </summary>
        private sealed record SipySelectionRevision(string TypeName, string Value, DateTime? LastModifiedAt);
    }
}
