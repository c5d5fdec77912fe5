using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Text.RegularExpressions;
using System.Threading.Channels;
using ObmeNo.Configuration;
using ObmeNo.Core.AgentUpdater;
using ObmeNo.Core.ConnectorUpgrades;
using ObmeNo.Core.Logging;
using ObmeNo.Models.AppConnect;
using ObmeNo.Models.AppConnect.Diagnostic;
using AudioRecording = ObmeNo.Models.AppConnect.AudioRecording;
using ObmeNo.Models.Data;
using ObmeNo.Models.Location;
using ObmeNo.Models.Realtime;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Polly;
using Polly.Retry;
using Serilog;
using ObmeNo.Core.Utils;
using ObmeNo.Connectors.PELVIREL.Services;
using ObmeNo.Controllers;

namespace ObmeNo.Core;

public class AppConnectService
{
    private readonly ILogger _logger;
    private readonly AsyncRetryPolicy<HttpResponseMessage> _retryPolicy;
    private readonly Func<AppDBContext> _dbContextFactory;
    private readonly StartupArgs _startupArgs;
    private readonly AppConnectConfiguration _appConnectConfiguration;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly Channel<AgentDto> _agentConfigurationChannel;
    private readonly DataAgentConfiguration _dataAgentConfiguration;
    private readonly Microsoft.Extensions.Configuration.IConfiguration? _configuration;
    private readonly CloudLogLevelRouter _cloudLogLevelRouter;
    private readonly NetworkInterfaceOptionsDiscovery _networkInterfaceOptionsDiscovery;
    private readonly AgentRuntimeStatus? _runtimeStatus;

    // Bounds the error body accepted for diagnostic parsing (16 KiB; far larger than
    // any realistic error envelope, defends against memory pressure if a misbehaving
    // server returns a huge payload).
    private const int MaxParseableErrorBodyLength = 16 * 1024;

    // After falling back to GET, retry POST every N heartbeats
    private int _postInfoFallbackCount;
    /// <summary>
    /// This is the number of heartbeats between POST retries while the fallback to GET is active.
    /// See the counter logic in Info.
    /// </summary>
    private const int PostInfoRetryInterval = 300;

    // Last sent connector states
    private List<ConnectorHeartbeat>? _lastSentConnectorStates;

    // Sends call data to the realtime host unless an explicit origin is given.
    internal Task SendCallDataAsync(
        string? origin,
        string token,
        string method,
        string path,
        Newtonsoft.Json.Linq.JObject body,
        CancellationToken ct)
    {
        // A null origin sends to RealtimeHost. The response body is discarded, and a null body is
        // not treated as an error.
        return MakeRequest<object>(
            origin ?? _startupArgs.RealtimeHost,
            token,
            path,
            new HttpMethod(method),
            body,
            ct,
            errorOnNullResponse: false);
    }

    private bool _serverSupportsPostInfo = true;

    // First heartbeat flag
    private bool _firstHeartbeat = true;

    public AppConnectService(
        Func<AppDBContext> dbContextFactory,
        StartupArgs startupArgs,
        DataAgentConfiguration dataAgentConfiguration,
        AppConnectConfiguration appConnectConfiguration,
        IHttpClientFactory httpClientFactory,
        Channel<AgentDto> agentConfigurationChannel,
        CloudLogLevelRouter cloudLogLevelRouter,
        ILogger logger,
        Microsoft.Extensions.Configuration.IConfiguration? configuration = null,
        AgentRuntimeStatus? runtimeStatus = null)
    {
        _dbContextFactory = dbContextFactory;
        _runtimeStatus = runtimeStatus;
        _startupArgs = startupArgs;
        _dataAgentConfiguration = dataAgentConfiguration;
        _configuration = configuration;
        _appConnectConfiguration = appConnectConfiguration;
        _httpClientFactory = httpClientFactory;
        _agentConfigurationChannel = agentConfigurationChannel;
        _cloudLogLevelRouter = cloudLogLevelRouter;
        _logger = logger.ForContext<AppConnectService>();
        _networkInterfaceOptionsDiscovery = new NetworkInterfaceOptionsDiscovery(_logger);
        // Retries cover HttpRequestException, any 5xx and 408. Other 4xx replies are returned at
        // once. A cancellation or a timeout surfaces as an OperationCanceledException, which is
        // not retried. The delay is min(BaseDelaySeconds^attempt, MaxDelaySeconds): with base 2
        // and max 30, the waits are 2, 4, 8, 16, 30, 30 s. After the last attempt, the final
        // response or exception is handed back to the caller.
        _retryPolicy = Policy
            .Handle<HttpRequestException>()
            .OrResult<HttpResponseMessage>(response =>
                (int)response.StatusCode >= 500 || response.StatusCode == HttpStatusCode.RequestTimeout)
            .WaitAndRetryAsync(
                _appConnectConfiguration.RetryPolicy.MaxRetryAttempts,
                retryAttempt => TimeSpan.FromSeconds(
                    Math.Min(
                        Math.Pow(_appConnectConfiguration.RetryPolicy.BaseDelaySeconds, retryAttempt),
                        _appConnectConfiguration.RetryPolicy.MaxDelaySeconds)),
                (outcome, timespan, retryAttempt, context) =>
                {
                    _logger.Warning(
                        "Request failed with {StatusCode}. Waiting {Timespan} before next retry. Retry attempt {RetryAttempt}",
                        outcome.Result?.StatusCode,
                        timespan,
                        retryAttempt);
                });
    }

    // Overload for callers that don't pass a CloudLogLevelRouter; a new
    // router is created for them.
    public AppConnectService(
        Func<AppDBContext> dbContextFactory,
        StartupArgs startupArgs,
        DataAgentConfiguration dataAgentConfiguration,
        AppConnectConfiguration appConnectConfiguration,
        IHttpClientFactory httpClientFactory,
        Channel<AgentDto> agentConfigurationChannel,
        ILogger logger)
        : this(dbContextFactory, startupArgs, dataAgentConfiguration, appConnectConfiguration,
               httpClientFactory, agentConfigurationChannel, new CloudLogLevelRouter(),
               logger, configuration: null)
    {
    }

    public async Task<AppConfig?> GetAgentConfiguration()
    {
        VerboseLog("Entering GetAgentConfiguration");
        await using var dbContext = _dbContextFactory();
        // Only the first row is read, without tracking. Null means the agent has not registered
        // yet.
        var result = await dbContext.AppConfigs.AsNoTracking().FirstOrDefaultAsync();
        VerboseLog("Exiting GetAgentConfiguration");
        return result;
    }

    private async Task<T> MakeRequest<T>(
        string token,
        string path,
        HttpMethod method,
        object? body = null,
        CancellationToken ct = default)
    {
        // This overload targets Host, not RealtimeHost, and keeps errorOnNullResponse true, so a
        // null body throws.
        return await MakeRequest<T>(_startupArgs.Host, token, path, method, body, ct);
    }

    private async Task<T> MakeRequest<T>(
        string host,
        string token,
        string path,
        HttpMethod method,
        object? body = null,
        CancellationToken ct = default,
        bool errorOnNullResponse = true)
    {
        // Tracks whether the detailed HTTP error log was already written, so the
        // outer catch can skip its duplicate.
        var httpErrorLogged = false;

        try
        {
            var client = _httpClientFactory.CreateClient();
            // Each call gets its own client from the factory, so setting Timeout here affects only
            // this request.
            client.Timeout = TimeSpan.FromMilliseconds(_appConnectConfiguration.Timeout.RequestTimeoutMs);

            var response = await _retryPolicy.ExecuteAsync(async cancellationToken =>
            {
                // The request message is built inside the retried delegate because an
                // HttpRequestMessage cannot be sent twice. Reusing one instance across retries
                // would throw on the second attempt.
                var request = new HttpRequestMessage(method, host + path);
                if (body is not null)
                {
                    var serialized = JsonConvert.SerializeObject(body);
                    request.Content = new StringContent(serialized, Encoding.UTF8, "application/json");
                }

                request.Headers.Add("Accept", "application/json");
                request.Headers.Add("X-GW-AUTHORIZATION", $"Bearer {token}");

                // Create a linked token source with timeout
                using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                // ConnectionTimeoutMs limits each attempt through the linked token, while
                // client.Timeout (RequestTimeoutMs) also bounds each SendAsync, so the shorter of
                // the two applies. Cancelling the caller's token ct also stops the attempt and the
                // retry loop.
                timeoutCts.CancelAfter(_appConnectConfiguration.Timeout.ConnectionTimeoutMs);

                return await client.SendAsync(request, timeoutCts.Token);
            }, ct);

            if (!response.IsSuccessStatusCode)
            {
                // Reduce the error body to a safe summary of allowlisted scalar fields
                // and redact the agent's bearer token in case the server echoes it.
                var rawBody = await ReadRawErrorBodyAsync(response.Content);
                // Order matters. The token is redacted before truncation, so a token that crosses
                // the 500-character cut cannot survive in part. Parsing happens first, so only
                // allowlisted fields ever reach the redactor.
                var errorSummary = TruncateErrorBody(
                    RedactToken(ExtractSafeErrorSummary(rawBody), token),
                    limit: 500);
                // Log before EnsureSuccessStatusCode so the diagnostic context is kept
                // while callers still see the HttpRequestException.
                _logger.Error(
                    "Request to {Host}{Path} returned {StatusCode}. Error: {Error}",
                    host,
                    path,
                    (int)response.StatusCode,
                    errorSummary);
                httpErrorLogged = true;
                // Throws HttpRequestException for the non-success status. The catch below rethrows
                // it unchanged, and httpErrorLogged stops it being logged a second time.
                response.EnsureSuccessStatusCode();
            }

            var responseString = await response.Content.ReadAsStringAsync(ct);
            // An empty body deserializes to null, so callers that pass errorOnNullResponse: false
            // get null (default T) back rather than an exception.
            var result = JsonConvert.DeserializeObject<T>(responseString);

            if (result is null && errorOnNullResponse)
                throw new NullReferenceException("Invalid null response received from server.");

            return result!;
        }
        catch (Exception e)
        {
            // Skip the generic log only when the detailed HTTP error log above was written.
            if (!httpErrorLogged)
                _logger.Error(e, "Error while making request to {Host}{Path}", host, path);
            throw;
        }
    }

    /// <summary>
    /// Allowlist of error-envelope fields safe to emit to a log. Every field NOT
    /// in this set is dropped, even when its value is a scalar:
    /// this defends against payloads such as
    /// <c>{"password":"..."}</c> round-tripping into log output.
    /// Match is case-insensitive but otherwise strict — no substring search.
    /// </summary>
    private static readonly string[] SafeErrorFields =
        { "info", "message", "error", "detail", "title", "code" };

    /// <summary>
    /// Reduces a raw error response body to a safe human-readable summary suitable for
    /// embedding in a diagnostic log line:
    /// <list type="bullet">
    /// <item><description>
    /// Empty or whitespace body → "(no error body)".
    /// </description></item>
    /// <item><description>
    /// Body length &gt; <see cref="MaxParseableErrorBodyLength"/> → returns
    /// "(error body too large; suppressed)" without parsing it.
    /// </description></item>
    /// <item><description>
    /// Body that is not a JSON object → "(unrecognized error body suppressed)".
    /// </description></item>
    /// <item><description>
    /// JSON objects → the scalar values of the <see cref="SafeErrorFields"/>
    /// joined with "; " (e.g. "info=Invalid dispatch service id; message=Validation
    /// failed"). Object, array and null values are skipped.
    /// </description></item>
    /// </list>
    /// JSON bodies that contain none of these fields return
    /// "(no diagnostic fields; body suppressed)".
    /// </summary>
    internal static string ExtractSafeErrorSummary(string rawBody)
    {
        // Null, empty and whitespace-only bodies all return the same placeholder.
        if (string.IsNullOrWhiteSpace(rawBody))
            return "(no error body)";

        // Refuse to parse arbitrarily large bodies.
        if (rawBody.Length > MaxParseableErrorBodyLength)
            return "(error body too large; suppressed)";

        JObject parsed;
        try
        {
            // A top-level JSON array or scalar also fails here, because only an object is
            // accepted.
            parsed = JObject.Parse(rawBody);
        }
        catch
        {
            return "(unrecognized error body suppressed)";
        }

        var pieces = new List<string>();

        // Pieces follow the order of SafeErrorFields, not the order in the body. A body such as
        // {"message":"m","code":7} yields "message=m; code=7".
        foreach (var field in SafeErrorFields)
        {
            var jt = parsed.GetValue(field, StringComparison.OrdinalIgnoreCase);
            if (jt is null)
                continue;

            // Only scalar values are emitted; containers and nulls are skipped.
            switch (jt.Type)
            {
                case JTokenType.Object:
                case JTokenType.Array:
                case JTokenType.Null:
                    continue;
            }

            // Numbers and booleans are turned into their text form. Empty strings are left out of
            // the summary.
            var value = jt.ToString();
            if (!string.IsNullOrEmpty(value))
                pieces.Add($"{field}={value}");
        }

        return pieces.Count > 0
            ? string.Join("; ", pieces)
            : "(no diagnostic fields; body suppressed)";
    }

    internal static string TruncateErrorBody(string raw, int limit = 500)
    {
        // The result can be one character longer than the limit: 500 kept characters plus "…"
        // gives 501.
        return raw.Length <= limit ? raw : raw.Substring(0, limit) + "…";
    }

    /// <summary>
    /// Replaces any occurrence of <paramref name="token"/> inside <paramref name="body"/>
    /// with the literal "***" redaction placeholder.
    /// </summary>
    internal static string RedactToken(string body, string token)
    {
        // An empty token is skipped because string.Replace throws ArgumentException for an empty
        // search value.
        if (string.IsNullOrEmpty(token))
            return body;
        return body.Replace(token, "***");
    }

    /// <summary>
    /// Reads the response body as text, returning "(body unavailable)" when it
    /// cannot be read so the original HTTP error is not masked.
    /// </summary>
    internal static async Task<string> ReadRawErrorBodyAsync(HttpContent content)
    {
        try
        {
            // Read without a cancellation token, so the error body is still read after the
            // caller's token fires. Any read failure becomes the placeholder and does not mask the
            // HTTP error.
            return await content.ReadAsStringAsync(default);
        }
        catch
        {
            return "(body unavailable)";
        }
    }

    public async Task<AgentDto?> Info(bool forceSync = false, List<ConnectorHeartbeat>? connectorStates = null)
    {
        VerboseLog("Entering Info with forceSync={ForceSync}", forceSync);
        var agentConfiguration = await GetAgentConfiguration();

        if (agentConfiguration is null)
        {
            _logger.Information("Agent is not yet configured.");
            VerboseLog("Exiting Info: agentConfiguration is null");
            return null;
        }

        // Try POST /u/agent/info first; fall back to GET on failure.
        // After fallback, periodically retry POST every PostInfoRetryInterval iterations
        AgentDto? agentDto = null;

        // While POST is marked unsupported, the counter rises once per call and POST is tried
        // again only when it reaches PostInfoRetryInterval. With 300, after a failure the next 299
        // calls use GET only and the 300th tries POST again. The empty branch is deliberate: the
        // `else` binds to the `try` below, so skipping it leaves agentDto null and drops through
        // to the GET.
        if (!_serverSupportsPostInfo
            && ++_postInfoFallbackCount < PostInfoRetryInterval)
        {
            // POST unsupported: use GET until the retry interval elapses
        }
        else
        try
        {
            var request = new HeartbeatDto
            {
                AgentVersion = "1.1.9",
                ConfigVersion = agentConfiguration.Version,
                SupportsCloudLogRouting = true
            };

            // Include full connector state via POST
            if (connectorStates != null)
            {
                // StateChanged is forced true on the first heartbeat that carries connector
                // states. After that it reflects a change in Id, Running or Active compared with
                // the last states sent successfully.
                request.StateChanged = _firstHeartbeat || HasConnectorStateChanged(connectorStates);
                request.Connectors = connectorStates;
            }

            agentDto = await MakeRequest<AgentDto>(
                agentConfiguration.Token,
                "/u/agent/info",
                HttpMethod.Post,
                request);

            // Reset fallback counter on successful POST
            _serverSupportsPostInfo = true;
            _postInfoFallbackCount = 0;

            // Track last sent state for change detection
            if (connectorStates != null)
            {
                // The same list instance is stored, not a copy. It is stored only after a
                // successful POST, so a failed POST keeps the previous baseline and
                // _firstHeartbeat stays set.
                _lastSentConnectorStates = connectorStates;
                _firstHeartbeat = false;
            }
        }
        catch (Exception ex)
        {
            // POST failed; use GET until the next retry
            _logger.Warning(ex, "POST /u/agent/info failed, falling back to GET");
            // Any POST failure switches to GET, including non-2xx replies, null replies and
            // timeouts, and restarts the interval count from zero.
            _serverSupportsPostInfo = false;
            _postInfoFallbackCount = 0;
        }

        // Fallback to GET if POST was skipped, failed or returned null
        agentDto ??= await MakeRequest<AgentDto>(
            agentConfiguration.Token,
            "/u/agent/info",
            HttpMethod.Get);

        if (agentDto is null)
        {
            _logger.Information("Error requesting remote configuration.");
            VerboseLog("Exiting Info: agentDto is null");
            return null;
        }

        // A usable /u/agent/info reply counts as a successful cloud poll.
        _runtimeStatus?.RecordCloudPoll();

        agentDto.ProductVersion = "1.1.9";
        // ProductVersion is overwritten with the agent's own version before reconciliation, so
        // whatever the cloud sent in that field is discarded.
        _cloudLogLevelRouter.Reconcile(agentDto.Connectors);

        // A sync happens when forced or when the cloud version is newer. It writes the
        // configuration to the channel and pushes variables. Without it, only the database is
        // reconciled.
        var syncDataAgentConfiguration = forceSync || agentConfiguration.Version < agentDto.Version;

        SyncAgentData(agentDto, syncDataAgentConfiguration);

        // Push current connector variables to the Cloud when the configuration is synchronized.
        if (syncDataAgentConfiguration)
            await PushAllConnectorVariablesAsync(agentDto);

        VerboseLog("Exiting Info");
        return agentDto;
    }

    public async Task<AgentDto?> Register(string token)
    {
        VerboseLog("Entering Register");
        AgentDto? agentDto = null;
        try
        {
            // Send connector data with register request (include ProductVersion; no ConfigVersion on first call)
            var registrationRequest = new HeartbeatDto
            {
                AgentVersion = "1.1.9",
                SupportsCloudLogRouting = true,
                // Connector data is transmitted with updated configuration in Info endpoint
                Connectors = [] // Empty list for register - no running state yet
            };

            agentDto = await MakeRequest<AgentDto>(token, "/u/agent/register", HttpMethod.Post, registrationRequest);
        }
        catch (HttpRequestException e)
        {
            _logger.Error(e, "Error registering agent");
        }

        if (agentDto is null)
        {
            VerboseLog("Exiting Register");
        }
        else
        {
            var dbContext = _dbContextFactory();
            try
            {
                dbContext.AppConfigs.Add(new AppConfig
                {
                    Name = agentDto.Name,
                    Version = agentDto.Version,
                    Token = token
                });

                // Loaded once before the loop, so lookups see only rows already in the database
                // and never the ones added during this call. SingleOrDefault throws if two stored
                // rows share a connector id and attribute key.
                var existingConnectorVariables = dbContext.ConnectorVariables.ToList();

                var connectorTypes = ReflectionUtils.GetConnectorTypesDictionary();
                foreach (var connectorConfiguration in agentDto.Connectors)
                {
                    try
                    {
                        var connector = new Connector { Id = connectorConfiguration.Id, IsActive = connectorConfiguration.IsActive };
                        dbContext.Connectors.Add(connector);

                        // Connectors whose type is not in the reflection dictionary still get a
                        // Connector row, but their cloud-sent Variables are left untouched and no
                        // variable rows are written.
                        if (connectorTypes.TryGetValue(connectorConfiguration.Type, out var connectorType))
                        {
                            // A connector type without ConnectorAttribute aborts the whole
                            // registration through the rethrow below.
                            var attr = connectorType.GetCustomAttribute<ConnectorAttribute>()
                                ?? throw new InvalidOperationException($"The type {connectorType.FullName} does not have a ConnectorAttribute.");

                            // The version reported for the connector comes from the compiled
                            // attribute, not from the cloud.
                            connectorConfiguration.Version = attr.Version;

                            // Clear cloud-sent variables - the typed ConnectorVariableAttributes from the
                            // connector class are the source of truth.
                            // Cloud values are captured by attribute key
                            // before clearing so they can be reconciled by scope below.
                            PelvirelLegacyConfiguration.PreserveHeader(dbContext, connectorConfiguration);
                            var cloudValues = ExtractCloudVariableValues(connectorConfiguration.Variables);
                            // The cloud values were captured above, so clearing the list here
                            // loses nothing. It is rebuilt from the definitions below.
                            connectorConfiguration.Variables.Clear();

                            var variableDefinitions = GlobalConnectorVariables.WithGlobals(
                                (connectorType.GetCustomAttributes(typeof(ConnectorVariableAttribute), false)
                                    as ConnectorVariableAttribute[]) ?? [],
                                connectorType);
                            var visibilityByAttributeKey = ConnectorVariableVisibilityDefinitions.Build(
                                connectorType,
                                variableDefinitions);
                            var optionSetsByAttributeKey = ConnectorVariableOptionDefinitions.Build(
                                connectorType,
                                variableDefinitions);

                            foreach (var connectorVariableAttribute in variableDefinitions)
                            {
                                var variable = existingConnectorVariables.SingleOrDefault(x =>
                                    x.ConnectorId == connector.Id &&
                                    x.AttributeKey == connectorVariableAttribute.Name);

                                if (variable is null)
                                {
                                    // Startup properties keyed "<connector name>/.../<variable name>"
                                    // provide an initial value for new variables.
                                    string? propertyValue = null;
                                    if (_startupArgs.Properties.Count != 0)
                                    {
                                        // Startup property keys are split on "/". The first
                                        // segment must equal the connector name and the last must
                                        // equal the variable name, both case-sensitively. For
                                        // example, "Gateway/net/Port" feeds variable "Port" of
                                        // connector "Gateway". If several keys match, the last one
                                        // in enumeration order wins.
                                        var connectorProperties = _startupArgs.Properties
                                            .Where(x => x.Key.Split("/").First() == connectorConfiguration.Name)
                                            .ToList();
                                        foreach (var property in connectorProperties)
                                        {
                                            if (property.Key.Split("/").LastOrDefault() == connectorVariableAttribute.Name)
                                                propertyValue = property.Value;
                                        }
                                    }

                                    // New variable - a startup property wins; otherwise for ServerOnly/Both with a
                                    // cloud value the cloud is authoritative (value and timestamp). ClientOnly
                                    // variables and those not present in the cloud payload use the
                                    // compiled-in DefaultValue.
                                    cloudValues.TryGetValue(connectorVariableAttribute.Name, out var cloudData);
                                    string? storedValue;
                                    DateTime? storedTimestamp = null;
                                    // A startup property wins only when it is non-empty. The one
                                    // exception is sipy_connectors, where an empty string is a
                                    // value in its own right and is stored as given.
                                    if (propertyValue is not null
                                        && (connectorVariableAttribute.Name == "sipy_connectors"
                                            || !string.IsNullOrEmpty(propertyValue)))
                                    {
                                        storedValue = propertyValue;
                                    }
                                    else if (connectorVariableAttribute.Scope != VariableScope.ClientOnly
                                        && cloudData is not null)
                                    {
                                        // A cloud entry whose value is null still supplies its
                                        // timestamp, but the stored value falls back to the
                                        // compiled-in default.
                                        storedValue = cloudData.Value ?? connectorVariableAttribute.DefaultValue;
                                        storedTimestamp = cloudData.LastModifiedAt;
                                    }
                                    else
                                    {
                                        storedValue = connectorVariableAttribute.DefaultValue;
                                    }
                                    variable = new ConnectorVariable
                                    {
                                        ConnectorId = connector.Id,
                                        AttributeKey = connectorVariableAttribute.Name,
                                        TypeName = LocationSipySelection.RefreshTypeName(
                                            connectorVariableAttribute.Name,
                                            connectorVariableAttribute.Type.Name,
                                            propertyValue is not null ? null : cloudData?.TypeName),
                                        Caption = connectorVariableAttribute.Caption,
                                        IsSensitive = connectorVariableAttribute.IsSensitive,
                                        DefaultValue = connectorVariableAttribute.IsSensitive ? null : ResolveVisibilityDefault(connectorVariableAttribute, _configuration),
                                        Visibility = visibilityByAttributeKey.GetValueOrDefault(connectorVariableAttribute.Name),
                                        Options = ParseOptions(connectorVariableAttribute.Options),
                                        OptionSets = optionSetsByAttributeKey.GetValueOrDefault(connectorVariableAttribute.Name),
                                        Scope = connectorVariableAttribute.Scope,
                                        Value = storedValue,
                                        LastModifiedAt = storedTimestamp,
                                    };
                                    dbContext.ConnectorVariables.Add(variable);
                                }
                                else
                                {
                                    // Scope-based overwrite:
                                    //   ServerOnly       — always overwrite from cloud
                                    //   ClientOnly  — keep existing local value
                                    //   Both         — the later modification timestamp wins
                                    if (cloudValues.TryGetValue(connectorVariableAttribute.Name, out var cloudData))
                                    {
                                        // ServerOnly takes the cloud value and timestamp
                                        // unconditionally, including a null value.
                                        if (connectorVariableAttribute.Scope == VariableScope.ServerOnly)
                                        {
                                            // The Location selection's type is taken along with its value.
                                            if (variable.AttributeKey == "sipy_connectors")
                                                variable.TypeName = LocationSipySelection.CloudTypeName(variable, cloudData.Value, cloudData.TypeName);
                                            variable.Value = cloudData.Value;
                                            variable.LastModifiedAt = cloudData.LastModifiedAt;
                                        }
                                        else if (connectorVariableAttribute.Scope == VariableScope.Both)
                                        {
                                            // A missing timestamp counts as MinValue, so any
                                            // timestamped cloud value is at least as new as an
                                            // unset local one.
                                            var localModified = variable.LastModifiedAt ?? DateTime.MinValue;
                                            var cloudModified = cloudData.LastModifiedAt ?? DateTime.MinValue;

                                            // Equal timestamps favour the cloud (>=). A cloud
                                            // entry with no timestamp never wins here, because
                                            // HasValue is required even though a missing value
                                            // maps to MinValue. For the Location sipy_connectors
                                            // variable, LocationSipySelection must also accept the
                                            // cloud selection.
                                            if (cloudModified >= localModified && cloudData.LastModifiedAt.HasValue
                                                && (connectorConfiguration.Type != "LOCATION"
                                                    || variable.AttributeKey != "sipy_connectors"
                                                    || LocationSipySelection.AcceptCloudSelection(
                                                        variable,
                                                        cloudData.TypeName,
                                                        cloudData.LastModifiedAt)))
                                            {
                                                // Cloud wins when it carries a timestamp at least
                                                // as new as the local one.
                                                if (variable.AttributeKey == "sipy_connectors")
                                                    variable.TypeName = LocationSipySelection.CloudTypeName(variable, cloudData.Value, cloudData.TypeName);
                                                variable.Value = cloudData.Value;
                                                variable.LastModifiedAt = cloudData.LastModifiedAt;
                                            }
                                            else if (variable.LastModifiedAt is null
                                                && cloudData.Value is not null
                                                && (connectorConfiguration.Type != "LOCATION"
                                                    || variable.AttributeKey != "sipy_connectors"
                                                    || LocationSipySelection.AcceptCloudSelection(
                                                        variable,
                                                        cloudData.TypeName,
                                                        cloudData.LastModifiedAt)))
                                            {
                                                // A variable that was never set locally has no
                                                // local authority: the cloud value wins without
                                                // needing a timestamp.
                                                _logger.Debug(
                                                    "Variable {AttributeKey} on connector {ConnectorId}: local never explicitly set, cloud value applied without timestamp (TEC-3539)",
                                                    connectorVariableAttribute.Name,
                                                    connector.Id);
                                                if (variable.AttributeKey == "sipy_connectors")
                                                    variable.TypeName = LocationSipySelection.CloudTypeName(variable, cloudData.Value, cloudData.TypeName);
                                                variable.Value = cloudData.Value;
                                            }
                                            // else: keep local value (local is newer or identical)
                                        }
                                        // ClientOnly: cloud value is ignored — local value stands
                                    }

                                    // Refresh mutable definition fields independently of value sync
                                    // so server-side definition changes are reflected on reconnect.
                                    variable.TypeName = LocationSipySelection.RefreshTypeName(
                                        connectorVariableAttribute.Name,
                                        connectorVariableAttribute.Type.Name,
                                        variable.TypeName);
                                    variable.Caption = connectorVariableAttribute.Caption;
                                    variable.IsSensitive = connectorVariableAttribute.IsSensitive;
                                    variable.DefaultValue = connectorVariableAttribute.IsSensitive ? null : ResolveVisibilityDefault(connectorVariableAttribute, _configuration);
                                    variable.Visibility = visibilityByAttributeKey.GetValueOrDefault(connectorVariableAttribute.Name);
                                    variable.Options = ParseOptions(connectorVariableAttribute.Options);
                                    variable.OptionSets = optionSetsByAttributeKey.GetValueOrDefault(connectorVariableAttribute.Name);
                                    variable.Scope = connectorVariableAttribute.Scope;
                                }

                                // Variables is rebuilt from the type's definitions alone, so
                                // cloud-sent keys the connector type does not declare drop out of
                                // the DTO.
                                connectorConfiguration.Variables.Add(variable);
                            }

                            // Order matters here. The migration runs on the rebuilt variable list,
                            // and PopulateDynamicOptions runs after it so a selection just marked
                            // "SipyConnectorRepairInfo" still gets its drop-down.
                            MigrateLocationSelection(connectorConfiguration, agentDto.Connectors);
                            LocationCdrTimeZoneOptions.Populate(connectorConfiguration);
                            ApplyRuntimeVariableOptions(connectorType, connectorConfiguration.Variables);
                            PopulateDynamicOptions(connectorConfiguration.Variables, variableDefinitions, agentDto.Connectors);
                        }
                    }
                    catch (Exception e)
                    {
                        _logger.Error(e, "connectorConfiguration");
                        _logger.Error(BuildRedactedConnectorConfigurationLog(connectorConfiguration));
                        throw;
                    }
                }

                // Only one SaveChangesAsync runs, after every connector has been processed. An
                // exception for any connector is rethrown before this point, so nothing from this
                // registration is persisted. Variables are pushed only after a successful save.
                await dbContext.SaveChangesAsync();
                await PushAllConnectorVariablesAsync(agentDto);
            }
            finally
            {
                await dbContext.DisposeAsync();
            }

            VerboseLog("Exiting Register");
        }

        if (agentDto is not null)
            agentDto.ProductVersion = "1.1.9";
        return agentDto;
    }

    private void SyncAgentData(AgentDto cloudConfiguration, bool triggerUpdateConfiguration)
    {
        VerboseLog("Entering SyncAgentData with triggerUpdateConfiguration={TriggerUpdateConfiguration}", triggerUpdateConfiguration);
        ApplyEffectiveConfiguration(cloudConfiguration, persist: true);

        if (triggerUpdateConfiguration && !_agentConfigurationChannel.Writer.TryWrite(cloudConfiguration))
            _logger.Error("Could not write configuration change into configuration channel");
        VerboseLog("Exiting SyncAgentData");
    }

    /// <summary>
    /// Builds the effective configuration without writing to the database. The connectors are
    /// passed through Clone into a new list, which is then reconciled in memory only.
    /// </summary>
    internal AgentDto ProjectEffectiveConfiguration(AgentDto cloudConfiguration)
    {
        var projected = new AgentDto
        {
            Name = cloudConfiguration.Name,
            Version = cloudConfiguration.Version,
            ProductVersion = cloudConfiguration.ProductVersion,
            Connectors = cloudConfiguration.Connectors
                .Select(SipyPackagedAgentOwner.Clone)
                .ToList(),
        };

        ApplyEffectiveConfiguration(projected, persist: false);
        return projected;
    }

    /// <summary>
    /// Reconciles the database with the cloud connector list. With persist false, entities are
    /// still loaded and modified in memory, but nothing is added, removed or saved, and the tracked
    /// changes are discarded when the context is disposed. The PELVIREL header preservation and the
    /// runtime and dynamic options steps are also skipped.
    /// </summary>
    private void ApplyEffectiveConfiguration(AgentDto cloudConfiguration, bool persist)
    {
        using var dbContext = _dbContextFactory();
        var existingConnectors = dbContext.Connectors.ToList();
        var existingConnectorVariables = dbContext.ConnectorVariables.ToList();
        var connectorTypes = ReflectionUtils.GetConnectorTypesDictionary();

        // Connectors missing from the cloud list are deleted together with their variables. An
        // empty cloud list therefore removes every connector.
        var cloudConnectorIds = new HashSet<int>(cloudConfiguration.Connectors.Select(c => c.Id));
        var connectorsToRemove = existingConnectors.Where(c => !cloudConnectorIds.Contains(c.Id)).ToList();

        foreach (var connectorToRemove in connectorsToRemove)
        {
            if (persist)
                dbContext.Connectors.Remove(connectorToRemove);
            var variablesToRemove = existingConnectorVariables.Where(cv => cv.ConnectorId == connectorToRemove.Id).ToList();
            if (persist)
                dbContext.ConnectorVariables.RemoveRange(variablesToRemove);
        }

        foreach (var connectorConfiguration in cloudConfiguration.Connectors)
        {
            try
            {
                var connector = existingConnectors.SingleOrDefault(x => x.Id == connectorConfiguration.Id);

                if (connector is null)
                {
                    connector = new Connector { Id = connectorConfiguration.Id, IsActive = connectorConfiguration.IsActive };
                    if (persist)
                        dbContext.Connectors.Add(connector);
                }
                else
                {
                    // The stored active flag always follows the cloud, even when the connector
                    // type is unknown.
                    connector.IsActive = connectorConfiguration.IsActive;
                }

                if (connectorTypes.TryGetValue(connectorConfiguration.Type, out var connectorType))
                {
                    var attr = connectorType.GetCustomAttribute<ConnectorAttribute>()
                        ?? throw new InvalidOperationException($"The type {connectorType.FullName} does not have a ConnectorAttribute.");

                    connectorConfiguration.Version = attr.Version;

                    // Clear cloud-sent variables - the typed ConnectorVariableAttributes from the
                    // connector class are the source of truth.
                    // Cloud values are captured by attribute key
                    // before clearing so they can be reconciled by scope below.
                    if (persist)
                        PelvirelLegacyConfiguration.PreserveHeader(dbContext, connectorConfiguration);
                    // Captured before clearing, so scope reconciliation below can still see what
                    // the cloud sent.
                    var cloudValues = ExtractCloudVariableValues(connectorConfiguration.Variables);
                    connectorConfiguration.Variables.Clear();

                    var variableDefinitions = GlobalConnectorVariables.WithGlobals(
                        (connectorType.GetCustomAttributes(typeof(ConnectorVariableAttribute), false)
                            as ConnectorVariableAttribute[]) ?? [],
                        connectorType);
                    var visibilityByAttributeKey = ConnectorVariableVisibilityDefinitions.Build(
                        connectorType,
                        variableDefinitions);
                    var optionSetsByAttributeKey = ConnectorVariableOptionDefinitions.Build(
                        connectorType,
                        variableDefinitions);
                    var typeVariableKeys = new HashSet<string>(
                        variableDefinitions.Select(cva => cva.Name),
                        StringComparer.Ordinal);
                    // PELVIREL_AUDIO keeps this key even though it is not a declared variable, so
                    // orphan removal does not delete it.
                    if (connectorConfiguration.Type == "PELVIREL_AUDIO")
                        typeVariableKeys.Add("Pelvirel:SipToLrdiHeaderName");
                    // Variables of a known connector type that no longer match a declared key are
                    // removed. Connectors of an unknown type keep all their rows.
                    var orphaned = existingConnectorVariables
                        .Where(cv => cv.ConnectorId == connector.Id
                            && !typeVariableKeys.Contains(cv.AttributeKey))
                        .ToList();
                    if (persist)
                        dbContext.ConnectorVariables.RemoveRange(orphaned);

                    foreach (var connectorVariableAttribute in variableDefinitions)
                    {
                        var variable = existingConnectorVariables.SingleOrDefault(x =>
                            x.ConnectorId == connector.Id &&
                            x.AttributeKey == connectorVariableAttribute.Name);

                        if (variable is null)
                        {
                            // New variable - for ServerOnly/Both with a cloud value the cloud is authoritative
                            // (value and timestamp). ClientOnly variables and those not present in the
                            // cloud payload use the compiled-in DefaultValue.
                            cloudValues.TryGetValue(connectorVariableAttribute.Name, out var cloudData);
                            string? storedValue;
                            DateTime? storedTimestamp = null;
                            if (connectorVariableAttribute.Scope != VariableScope.ClientOnly
                                && cloudData is not null)
                            {
                                storedValue = cloudData.Value ?? connectorVariableAttribute.DefaultValue;
                                storedTimestamp = cloudData.LastModifiedAt;
                            }
                            else
                            {
                                storedValue = connectorVariableAttribute.DefaultValue;
                            }
                            variable = new ConnectorVariable
                            {
                                ConnectorId = connector.Id,
                                AttributeKey = connectorVariableAttribute.Name,
                                TypeName = LocationSipySelection.RefreshTypeName(
                                    connectorVariableAttribute.Name,
                                    connectorVariableAttribute.Type.Name,
                                    cloudValues.GetValueOrDefault(connectorVariableAttribute.Name)?.TypeName),
                                Caption = connectorVariableAttribute.Caption,
                                IsSensitive = connectorVariableAttribute.IsSensitive,
                                DefaultValue = connectorVariableAttribute.IsSensitive ? null : ResolveVisibilityDefault(connectorVariableAttribute, _configuration),
                                Visibility = visibilityByAttributeKey.GetValueOrDefault(connectorVariableAttribute.Name),
                                Options = ParseOptions(connectorVariableAttribute.Options),
                                OptionSets = optionSetsByAttributeKey.GetValueOrDefault(connectorVariableAttribute.Name),
                                Scope = connectorVariableAttribute.Scope,
                                Value = storedValue,
                                LastModifiedAt = storedTimestamp,
                            };
                            if (persist)
                                dbContext.ConnectorVariables.Add(variable);
                        }
                        else
                        {
                            if (cloudValues.TryGetValue(connectorVariableAttribute.Name, out var cloudData))
                            {
                                if (connectorVariableAttribute.Scope == VariableScope.ServerOnly)
                                {
                                    // The Location selection's type is taken along with its value.
                                    if (variable.AttributeKey == "sipy_connectors")
                                        variable.TypeName = LocationSipySelection.CloudTypeName(variable, cloudData.Value, cloudData.TypeName);
                                    variable.Value = cloudData.Value;
                                    variable.LastModifiedAt = cloudData.LastModifiedAt;
                                }
                                else if (connectorVariableAttribute.Scope == VariableScope.Both)
                                {
                                    var localModified = variable.LastModifiedAt ?? DateTime.MinValue;
                                    var cloudModified = cloudData.LastModifiedAt ?? DateTime.MinValue;

                                    if (cloudModified >= localModified && cloudData.LastModifiedAt.HasValue
                                        && (connectorConfiguration.Type != "LOCATION"
                                            || variable.AttributeKey != "sipy_connectors"
                                            || LocationSipySelection.AcceptCloudSelection(
                                                variable,
                                                cloudData.TypeName,
                                                cloudData.LastModifiedAt)))
                                    {
                                        // Cloud wins when it carries a timestamp at least
                                        // as new as the local one.
                                        if (variable.AttributeKey == "sipy_connectors")
                                            variable.TypeName = LocationSipySelection.CloudTypeName(variable, cloudData.Value, cloudData.TypeName);
                                        variable.Value = cloudData.Value;
                                        variable.LastModifiedAt = cloudData.LastModifiedAt;
                                    }
                                    else if (connectorConfiguration.Type == "LOCATION"
                                        && variable.AttributeKey == "sipy_connectors"
                                        && variable.LastModifiedAt is null
                                        && cloudData.Value is not null
                                        && LocationSipySelection.AcceptCloudSelection(
                                            variable,
                                            cloudData.TypeName,
                                            cloudData.LastModifiedAt))
                                    {
                                        // A Location selection that was never set locally
                                        // has no local authority: the cloud selection wins
                                        // without needing a timestamp.
                                        if (variable.AttributeKey == "sipy_connectors")
                                            variable.TypeName = LocationSipySelection.CloudTypeName(variable, cloudData.Value, cloudData.TypeName);
                                        variable.Value = cloudData.Value;
                                    }
                                    // else: keep local value (local is newer or identical)
                                }
                                // ClientOnly: cloud value is ignored — local value stands
                            }

                            // Refresh mutable definition fields independently of value sync
                            // so server-side definition changes are reflected on reconnect.
                            variable.TypeName = LocationSipySelection.RefreshTypeName(
                                connectorVariableAttribute.Name,
                                connectorVariableAttribute.Type.Name,
                                variable.TypeName);
                            variable.Caption = connectorVariableAttribute.Caption;
                            variable.IsSensitive = connectorVariableAttribute.IsSensitive;
                            variable.DefaultValue = connectorVariableAttribute.IsSensitive ? null : ResolveVisibilityDefault(connectorVariableAttribute, _configuration);
                            variable.Visibility = visibilityByAttributeKey.GetValueOrDefault(connectorVariableAttribute.Name);
                            variable.Options = ParseOptions(connectorVariableAttribute.Options);
                            variable.OptionSets = optionSetsByAttributeKey.GetValueOrDefault(connectorVariableAttribute.Name);
                            variable.Scope = connectorVariableAttribute.Scope;
                        }

                        connectorConfiguration.Variables.Add(variable);
                    }

                    // Only the persisting path logs migration errors. The projection marks the
                    // variable for repair without warning.
                    MigrateLocationSelection(connectorConfiguration, cloudConfiguration.Connectors, reportError: persist);
                    LocationCdrTimeZoneOptions.Populate(connectorConfiguration);
                    if (persist)
                    {
                        ApplyRuntimeVariableOptions(connectorType, connectorConfiguration.Variables);
                        PopulateDynamicOptions(connectorConfiguration.Variables, variableDefinitions, cloudConfiguration.Connectors);
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Error(e, "Error processing connectorConfiguration");
                _logger.Error(BuildRedactedConnectorConfigurationLog(connectorConfiguration));
                throw;
            }
        }

        if (!persist)
            return;

        // First() throws when no AppConfig row exists. Info returns before reaching this point
        // when the agent is not configured.
        var existingConfig = dbContext.AppConfigs.First();
        // Name and Version are assigned only when one of them differs, so an unchanged
        // configuration adds no AppConfig update.
        if (existingConfig.Name != cloudConfiguration.Name || existingConfig.Version != cloudConfiguration.Version)
        {
            existingConfig.Name = cloudConfiguration.Name;
            existingConfig.Version = cloudConfiguration.Version;
        }

        // Connector removals, additions, variable changes and the AppConfig update are all saved
        // in this single SaveChanges.
        dbContext.SaveChanges();
    }

    public async Task<TempUploadUrlResponse> GetTempUpload(string token, TempUploadUrlRequest upload, CancellationToken ct = default)
    {
        VerboseLog("Entering GetTempUpload");
        var result = await MakeRequest<TempUploadUrlResponse>(token, "/u/agent/temp", HttpMethod.Post, upload, ct);
        VerboseLog("Exiting GetTempUpload");
        return result;
    }

    public async Task<TempUploadUrlResponse> GetCadBrokerTempUpload(string token, string contentType = "application/json", CancellationToken ct = default)
    {
        VerboseLog("Entering GetCadBrokerTempUpload with contentType={ContentType}", contentType);
        var result = await MakeRequest<TempUploadUrlResponse>(token, $"/u/agent/cad-broker/temp?contentType={contentType}", HttpMethod.Post, null, ct);
        VerboseLog("Exiting GetCadBrokerTempUpload");
        return result;
    }

    public async Task<AudioRecording.CFSAudioInfo> FinalizeCFSUpload(string token, string objectKey, AudioRecording.CFSAudioInfo cfs, CancellationToken ct = default)
    {
        VerboseLog("Entering FinalizeCFSUpload with objectKey={ObjectKey}", objectKey);
        _logger.Debug("FinalizingCFSUpload {CallId}", cfs.CallId);
        var result = await MakeRequest<AudioRecording.CFSAudioInfo>(token, $"/u/agent/upload/cfsaudio/{objectKey}", HttpMethod.Post, cfs, ct);
        VerboseLog("Exiting FinalizeCFSUpload");
        return result;
    }

    public async Task<RealtimeCall> StartCallAsync(string token, StartRealtimeCall agentStartCall, CancellationToken ct = default)
    {
        VerboseLog("Entering StartCallAsync");
        // Returns null when the reply has no body, so callers must handle a null RealtimeCall.
        var result = await MakeRequest<RealtimeCall>(
            _startupArgs.RealtimeHost, token,
            "/u/agent/call", HttpMethod.Post, agentStartCall, ct,
            errorOnNullResponse: false);

        // errorOnNullResponse:false — a response without a body yields null
        // instead of an exception.
        VerboseLog("Exiting StartCallAsync");
        return result;
    }

    /// <summary>
    /// Unlike MakeRequest, this call has no retry policy and a non-success status does not throw.
    /// The status and the body's "code" are returned to the caller. Timeouts and transport errors
    /// still propagate.
    /// </summary>
    public async Task<CallOwnershipTakeoverResult> RequestCallOwnershipTakeoverAsync(string token, string solleViaCallId, CancellationToken ct = default)
    {
        // Kept distinct from /u/agent/call/register: this only asks the Cloud to
        // hand over ownership of an existing call.
        var path = $"/u/agent/call/{Uri.EscapeDataString(solleViaCallId)}/reconnect";
        var client = _httpClientFactory.CreateClient();
        client.Timeout = TimeSpan.FromMilliseconds(_appConnectConfiguration.Timeout.RequestTimeoutMs);

        using var request = new HttpRequestMessage(
            HttpMethod.Post,
            _startupArgs.RealtimeHost + path);
        request.Headers.Add("Accept", "application/json");
        request.Headers.Add("X-GW-AUTHORIZATION", $"Bearer {token}");

        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeoutCts.CancelAfter(_appConnectConfiguration.Timeout.ConnectionTimeoutMs);

        using var response = await client.SendAsync(request, timeoutCts.Token);
        // The body is read without the timeout token, so an error body can still be parsed after
        // the send has completed.
        var responseString = await response.Content.ReadAsStringAsync(CancellationToken.None);
        if (response.IsSuccessStatusCode)
            return new CallOwnershipTakeoverResult(response.StatusCode, true, Code: null);

        var code = ParseCallOwnershipTakeoverErrorCode(responseString);
        _logger.Warning(
            "Call ownership takeover returned {StatusCode} with code {Code}",
            (int)response.StatusCode,
            code ?? "UNKNOWN");
        return new CallOwnershipTakeoverResult(response.StatusCode, false, code);
    }

    internal static string? ParseCallOwnershipTakeoverErrorCode(string responseBody)
    {
        if (string.IsNullOrWhiteSpace(responseBody))
            return null;

        try
        {
            var response = JObject.Parse(responseBody);
            // Looks up "code" case-insensitively. A body that is not a JSON object makes
            // JObject.Parse throw a JsonException, which yields null.
            return response.GetValue("code", StringComparison.OrdinalIgnoreCase)?.Value<string>();
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Pushes a single location record to the cloud via POST /u/agent/location/record.
    /// Uses the standard HTTP retry policy.
    /// </summary>
    public async Task PushLocationRecordAsync(string token, LocationRecordRequest record, CancellationToken ct = default)
    {
        VerboseLog("Entering PushLocationRecordAsync");
        await MakeRequest<object>(
            _startupArgs.RealtimeHost, token,
            "/u/agent/location/record", HttpMethod.Post, record, ct,
            errorOnNullResponse: false);
        VerboseLog("Exiting PushLocationRecordAsync");
    }

    public async Task RegisterCallAsync(string token, RegisterRealtimeCall registerCall, CancellationToken ct = default)
    {
        VerboseLog("Entering RegisterCallAsync with SolleViaCallId={SolleViaCallId}, ReferenceCallId={ReferenceCallId}", registerCall.SolleViaCallId, registerCall.ReferenceCallId);
        await MakeRequest<object>(
            _startupArgs.RealtimeHost, token,
            "/u/agent/call/register", HttpMethod.Post, registerCall, ct,
            errorOnNullResponse: false);
        VerboseLog("Exiting RegisterCallAsync");
    }

    public async Task NotifyLanguageLineTransferAttemptAsync(string token, LanguageLineTransferAttemptNotification notification, CancellationToken ct = default)
    {
        await MakeRequest<object>(
            _startupArgs.RealtimeHost, token,
            "/u/agent/language-line/transfer-attempt", HttpMethod.Post, notification, ct,
            errorOnNullResponse: false);
    }

    public async Task UpdateCdrAsync(string token, string solleViaCallId, CallDetailRecordDto cdr, CancellationToken ct = default)
    {
        VerboseLog("Entering UpdateCdrAsync with SolleViaCallId={SolleViaCallId}", solleViaCallId);
        var path = $"/u/agent/call/{Uri.EscapeDataString(solleViaCallId)}/cdr";
        await MakeRequest<object>(
            _startupArgs.RealtimeHost, token,
            path, HttpMethod.Patch, cdr, ct,
            errorOnNullResponse: false);
        VerboseLog("Exiting UpdateCdrAsync");
    }

    public async Task UpdateCdrFieldsAsync(string token, string solleViaCallId, JObject fields, CancellationToken ct = default)
    {
        VerboseLog("Entering UpdateCdrFieldsAsync with SolleViaCallId={SolleViaCallId}", solleViaCallId);
        var path = $"/u/agent/call/{Uri.EscapeDataString(solleViaCallId)}/cdr";
        await MakeRequest<object>(
            _startupArgs.RealtimeHost, token,
            path, HttpMethod.Patch, fields, ct,
            errorOnNullResponse: false);
        VerboseLog("Exiting UpdateCdrFieldsAsync");
    }

    public async Task UploadFileToPresignedUrl(string url, string filePath, string contentType)
    {
        // Read file content into byte array for upload
        var fileContent = await File.ReadAllBytesAsync(filePath);
        var fileInfo = new FileInfo(filePath);

        using var client = _httpClientFactory.CreateClient();

        // The whole file is held in memory. The streaming variant avoids that for large files.
        client.Timeout = TimeSpan.FromSeconds(120);

        // Create PUT request to presigned URL
        using var request = new HttpRequestMessage(HttpMethod.Put, url);
        request.Content = new ByteArrayContent(fileContent);
        request.Headers.UserAgent.ParseAdd("Mozilla/5.0 (Windows NT 10.0; Win64; x64)");

        // Set content type and length - critical for S3 presigned URL compatibility
        request.Content.Headers.ContentType = new MediaTypeHeaderValue(contentType);
        // The length is taken from FileInfo rather than the byte array read above. The explicit
        // Content-Type and Content-Length are needed for the presigned PUT to match.
        request.Content.Headers.ContentLength = fileInfo.Length;

        using var response = await client.SendAsync(request);
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException($"Upload failed with status code {response.StatusCode}");
    }

    /// <summary>
    /// Uploads raw bytes to a presigned URL via PUT without a disk round-trip.
    /// </summary>
    public async Task UploadBytesToPresignedUrl(string url, byte[] content, string contentType, CancellationToken ct = default)
    {
        using var client = _httpClientFactory.CreateClient();

        client.Timeout = TimeSpan.FromSeconds(120);

        using var request = new HttpRequestMessage(HttpMethod.Put, url);
        request.Content = new ByteArrayContent(content);
        request.Headers.UserAgent.ParseAdd("Mozilla/5.0 (Windows NT 10.0; Win64; x64)");

        request.Content.Headers.ContentType = new MediaTypeHeaderValue(contentType);
        // LongLength is used, so the declared length matches the array even beyond int range.
        request.Content.Headers.ContentLength = content.LongLength;

        using var response = await client.SendAsync(request, ct);
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException($"Upload failed with status code {response.StatusCode}");
    }

    /// <summary>
    /// Uploads a file to a presigned URL using streaming instead of loading into memory.
    /// This avoids holding large files in memory.
    /// </summary>
    public async Task UploadFileToPresignedUrlByStream(string url, string filePath, string contentType, CancellationToken ct = default)
    {
        using var client = _httpClientFactory.CreateClient();

        // The 60-minute client timeout allows large streamed files. The in-memory uploads use 120
        // s. None of the upload methods retry.
        client.Timeout = TimeSpan.FromMinutes(60);

        // Open file stream as read-only for streaming upload
        await using var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);

        // Create PUT request to presigned URL
        using var request = new HttpRequestMessage(HttpMethod.Put, url);

        request.Content = new StreamContent(fileStream);
        request.Headers.UserAgent.ParseAdd("Mozilla/5.0 (Windows NT 10.0; Win64; x64)");

        // Set content type and length of the file
        request.Content.Headers.ContentType = new MediaTypeHeaderValue(contentType);
        // With an explicit length, StreamContent sends a fixed-length body rather than chunked
        // transfer encoding.
        request.Content.Headers.ContentLength = fileStream.Length;

        using var response = await client.SendAsync(request, ct);
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException($"Upload failed with status code {response.StatusCode}");
    }

    /// <summary>
    /// Gets a temporary upload URL from the cloud API for diagnostic file uploads.
    /// </summary>
    /// <param name="token">Agent authentication token.</param>
    /// <param name="category">Diagnostic category (e.g., "diagnostics", "screenshot", "uploads").</param>
    /// <param name="filename">Original filename.</param>
    /// <param name="contentType">MIME type of the file.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>Temporary upload URL response with object key.</returns>
    public async Task<TempUploadUrlResponse> GetDiagnosticTempUpload(string token, string category, string filename, string contentType, CancellationToken ct = default)
    {
        VerboseLog("Entering GetDiagnosticTempUpload with category={Category}, filename={Filename}", category, filename);
        var request = new DiagnosticTempUploadRequest
        {
            Category = category,
            Filename = filename,
            ContentType = contentType
        };
        var result = await MakeRequest<TempUploadUrlResponse>(token, "/u/agent/diagnostic/temp", HttpMethod.Post, request, ct);
        VerboseLog("Exiting GetDiagnosticTempUpload");
        return result;
    }

    /// <summary>
    /// Finalizes a diagnostic file upload with metadata.
    /// </summary>
    public async Task FinalizeDiagnosticUploadAsync(string token, string category, string objectKey, Dictionary<string, object?> metadata, CancellationToken ct = default)
    {
        VerboseLog("Entering FinalizeDiagnosticUploadAsync with category={Category}, objectKey={ObjectKey}", category, objectKey);
        var request = new DiagnosticUploadMetadataRequest
        {
            Category = category,
            ObjectKey = objectKey,
            Metadata = metadata
        };
        await MakeRequest<object>(_startupArgs.Host, token, "/u/agent/upload/diagnostic", HttpMethod.Post, request, ct, errorOnNullResponse: false);
        VerboseLog("Exiting FinalizeDiagnosticUploadAsync");
    }

    public async Task<List<Position>> ListPositions(string token, CancellationToken ct = default)
    {
        VerboseLog("Entering ListPositions");
        // Sent as a POST with no body. The positional true is errorOnNullResponse, so an empty
        // reply throws.
        var result = await MakeRequest<List<Position>>(
            _startupArgs.RealtimeHost, token,
            "/u/agent/positions", HttpMethod.Post, null, ct, true);
        VerboseLog("Exiting ListPositions");
        return result;
    }

    public async Task<List<Position>> ListRadioAndTelephonyPositions(string token, CancellationToken ct = default)
    {
        VerboseLog("Entering ListRadioAndTelephonyPositions");
        var result = await MakeRequest<List<Position>>(
            _startupArgs.RealtimeHost, token,
            "/u/agent/positions/radio-telephony", HttpMethod.Post, null, ct, true);
        VerboseLog("Exiting ListRadioAndTelephonyPositions");
        return result;
    }

    /// <summary>
    /// Compares current vs last sent connector states by Id, Running and Active.
    /// Returns true if count differs, any Id differs, or any Running/Active differs
    /// </summary>
    private bool HasConnectorStateChanged(List<ConnectorHeartbeat> currentStates)
    {
        // If we have no stored state, state has changed (first heartbeat)
        if (_lastSentConnectorStates == null)
        {
            // No baseline exists before the first successful POST with states, so the state always
            // counts as changed until then.
            return true;
        }

        // Count mismatch indicates change
        if (_lastSentConnectorStates.Count != currentStates.Count)
        {
            // An added or removed connector changes the count and counts as a change without any
            // per-Id comparison.
            return true;
        }

        // Build dictionary of last sent states for efficient lookup
        var lastStatesById = _lastSentConnectorStates.ToDictionary(
            c => c.Id,
            c => (c.Running, c.Active));

        // Compare each current connector against last sent state
        foreach (var current in currentStates)
        {
            if (!lastStatesById.TryGetValue(current.Id, out var last))
            {
                // Current connector not in last states (new connector)
                return true;
            }

            if (last.Running != current.Running || last.Active != current.Active)
            {
                // Running/Active differs
                return true;
            }
        }

        // No changes detected
        return false;
    }
    /// <summary>
    /// Writes at Information level, and only when VerboseStartup is set.
    /// </summary>
    private void VerboseLog(string message, params object?[] args)
    {
        if (_dataAgentConfiguration.VerboseStartup)
            _logger.Information(message, args);
    }

    /// <summary>
    /// Pushes all connector variables to the Cloud API so that
    /// values held in the agent's DB are reflected in the Cloud connector model.
    /// </summary>
    private async Task PushAllConnectorVariablesAsync(AgentDto agentDto)
    {
        var connectorTypes = ReflectionUtils.GetConnectorTypesDictionary();

        foreach (var connector in agentDto.Connectors)
        {
            // Connectors without variables send no PUT at all, so an empty list is never pushed.
            if (connector.Variables.Count == 0)
                continue;

            try
            {
                // Build lookup of compiled-in DefaultValue per attribute key
                var declaredDefaults = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                if (connectorTypes.TryGetValue(connector.Type, out var connectorTypeDef))
                {
                    var attrs = GlobalConnectorVariables.WithGlobals(
                        connectorTypeDef.GetCustomAttributes(typeof(ConnectorVariableAttribute), false)
                            .Cast<ConnectorVariableAttribute>()
                            .ToArray(),
                        connectorTypeDef);
                    foreach (var cva in attrs)
                        declaredDefaults[cva.Name] = cva.DefaultValue;
                }

                var cloudVariables = connector.Variables.Select(variable =>
                    CreateCloudVariableProjection(
                        variable,
                        declaredDefaults.GetValueOrDefault(variable.AttributeKey))
                ).ToList();

                // The connector variables API is authenticated with the connector's own token.
                await MakeRequest<object>(
                    _startupArgs.Host, connector.Token,
                    "/u/agent/connector/variables", HttpMethod.Put, cloudVariables, errorOnNullResponse: false);
            }
            catch (Exception e)
            {
                // Logged by connector name. The exception is not rethrown.
                _logger.Error(e, "Failed to push variables for connector {ConnectorName}", connector.Name);
            }
        }
    }

    internal static ConnectorVariable CreateCloudVariableProjection(
        ConnectorVariable variable,
        string? declaredDefaultValue)
    {
        // ClientOnly variables are sent without value or timestamp, so the cloud never sees or
        // overrides local-only values. Sensitive variables are sent without a default.
        return new ConnectorVariable
        {
            Id = variable.Id,
            ConnectorId = variable.ConnectorId,
            AttributeKey = variable.AttributeKey,
            TypeName = variable.TypeName,
            Caption = variable.Caption,
            IsSensitive = variable.IsSensitive,
            DefaultValue = variable.IsSensitive ? null : declaredDefaultValue,
            Visibility = variable.Visibility,
            Options = variable.Options,
            OptionSets = variable.OptionSets,
            ArrayColumnOptions = variable.ArrayColumnOptions,
            Scope = variable.Scope,
            Value = variable.Scope == VariableScope.ClientOnly ? null : variable.Value,
            LastModifiedAt = variable.Scope == VariableScope.ClientOnly ? null : variable.LastModifiedAt,
        };
    }

    /// <summary>
    /// Produces a log-safe JSON of the connector: values of sensitive variables become
    /// "[REDACTED]", and the rest are written as they are.
    /// </summary>
    internal static string BuildRedactedConnectorConfigurationLog(ConnectorDto connectorConfiguration)
    {
        return JsonConvert.SerializeObject(new
        {
            connectorConfiguration.Id,
            connectorConfiguration.Name,
            connectorConfiguration.Type,
            Variables = connectorConfiguration.Variables?.Select(v => v.IsSensitive
                ? new { v.AttributeKey, Value = (string?)"[REDACTED]" }
                : new { v.AttributeKey, v.Value })
        });
    }

    private record CloudVariableData(string? Value, DateTime? LastModifiedAt, string? TypeName);

    /// <summary>
    /// Extracts the variable values sent by the cloud, keyed by AttributeKey.
    /// Used to reconcile values based on VariableScope (ServerOnly, ClientOnly, Both).
    /// </summary>
    private static Dictionary<string, CloudVariableData> ExtractCloudVariableValues(List<ConnectorVariable> variables)
    {
        // Keys are compared ordinally and case-sensitively. A duplicate key keeps its last
        // occurrence, and entries with an empty key are dropped.
        var cloudValues = new Dictionary<string, CloudVariableData>();
        foreach (var variable in variables)
        {
            if (!string.IsNullOrEmpty(variable.AttributeKey))
                cloudValues[variable.AttributeKey] = new CloudVariableData(variable.Value, variable.LastModifiedAt, variable.TypeName);
        }
        return cloudValues;
    }

    /// <summary>
    /// Parses a connector variable's "value|label" option strings into
    /// <see cref="SelectOption"/> models. Options without a label use the
    /// value as label.
    /// </summary>
    private static List<SelectOption>? ParseOptions(string[]? options)
    {
        // Null or empty input gives null rather than an empty list, which PopulateDynamicOptions
        // later treats as "no options yet".
        if (options is null || options.Length == 0)
            return null;

        return options.Select(opt =>
        {
            // Splits on the first '|' only. "a|b|c" becomes value "a" with label "b|c", and "x"
            // becomes value "x" with label "x".
            var parts = opt.Split('|', 2);
            return new SelectOption
            {
                Value = parts[0],
                Label = parts.Length > 1 ? parts[1] : parts[0],
            };
        }).ToList();
    }

    /// <summary>
    /// Migrates a Location connector's persisted Sipy selection. When the
    /// migration reports an error, the selection variable is marked as needing repair.
    /// </summary>
    private void MigrateLocationSelection(
        ConnectorDto connector,
        IReadOnlyList<ConnectorDto> inventory,
        bool reportError = true)
    {
        // The connector type is compared case-insensitively here.
        if (!string.Equals(connector.Type, "LOCATION", StringComparison.OrdinalIgnoreCase))
            return;

        LocationSipySelection.TryMigrate(connector, inventory, out var migrationError);
        if (migrationError is not null)
        {
            // Single throws if a LOCATION connector has no sipy_connectors variable or has more
            // than one. The variable list has been rebuilt from the definitions before this is
            // called.
            var variable = connector.Variables.Single(static v => v.AttributeKey == "sipy_connectors");
            // Warn only when reporting is requested and the row is not already
            // marked for repair, so the warning does not repeat on every synchronization.
            if (reportError && variable.TypeName != "SipyConnectorRepairInfo")
            {
                _logger.Warning(
                    "Location connector {ConnectorId}: {MigrationError}",
                    connector.Id,
                    migrationError);
            }

            // Set even when the warning is suppressed, so the repair marker persists across
            // synchronizations.
            variable.TypeName = "SipyConnectorRepairInfo";
        }
    }

    /// <summary>
    /// Populates runtime options for variables that have none: serial ports,
    /// network interfaces and the Location connector's Sipy selection, so the
    /// portals render a dropdown rather than a free-text field.
    /// </summary>
    private void PopulateDynamicOptions(
        List<ConnectorVariable> variables,
        IEnumerable<ConnectorVariableAttribute> variableDefinitions,
        List<ConnectorDto>? agentConnectors = null)
    {
        var defaultsByKey = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Defaults are resolved through configuration first, so network-interface discovery sees
        // the same defaults that are stored on the variables.
        foreach (var definition in variableDefinitions)
            defaultsByKey[definition.Name] = ResolveVisibilityDefault(definition, _configuration);

        foreach (var variable in variables)
        {
            // Variables whose options are already set, such as from the attribute's Options, keep
            // them, and runtime discovery is skipped.
            if (variable.Options is { Count: > 0 })
                continue;

            switch (variable.TypeName)
            {
                case nameof(SerialPort):
                    try
                    {
                        var ports = SerialPortController.EnumeratePorts();
                        variable.Options = ports.Select(p => new SelectOption
                        {
                            Value = p.Name,
                            Label = !string.IsNullOrEmpty(p.Description)
                                ? $"{p.Name} ({p.Description})"
                                : p.Name
                        }).ToList();
                    }
                    catch (Exception ex)
                    {
                        _logger.Warning(ex, "Failed to enumerate serial ports for variable {Key}", variable.AttributeKey);
                    }
                    break;

                case "NetworkInterface":
                    // Discovery receives the full variable list and the resolved defaults, not
                    // just this one variable.
                    _networkInterfaceOptionsDiscovery.Populate(variable, variables, defaultsByKey);
                    break;

                // Both Sipy selection types derive their options from the full connector
                // inventory, and they are skipped when no inventory is supplied.
                case nameof(SipyConnectorInfo):
                case LocationSipySelection.IdTypeName:
                    if (agentConnectors is not null)
                        variable.Options = LocationSipySelection.Options(variable, agentConnectors);
                    break;

                case "SipyConnectorRepairInfo":
                    // A selection that needs repair still gets a drop-down
                    // rather than a free-text field.
                    if (agentConnectors is not null)
                        variable.Options = LocationSipySelection.Options(variable, agentConnectors);
                    break;
            }
        }
    }

    /// <summary>
    /// Resolves the default for one ConnectorVariable: a configuration value keyed by
    /// the variable's name, normalized for the variable's type, or else the
    /// attribute's <see cref="ConnectorVariableAttribute.DefaultValue"/>.
    /// </summary>
    internal static string? ResolveVisibilityDefault(
        ConnectorVariableAttribute definition,
        Microsoft.Extensions.Configuration.IConfiguration? configuration)
    {
        // Configuration is read by the bare variable name. A value that does not normalize for the
        // variable's type is ignored in favour of the attribute's DefaultValue.
        var rawInstallerValue = configuration?[definition.Name];
        if (ConnectorVariableValue.TryNormalizeForType(
            definition.Type.Name,
            rawInstallerValue,
            out var normalized))
        {
            return normalized;
        }

        return definition.DefaultValue;
    }

    private static void ApplyRuntimeVariableOptions(
        Type connectorType,
        List<ConnectorVariable> variables)
    {
        if (!connectorType.GetInterfaces().Contains(typeof(IVariableOptionsProvider)))
            return;

        // Looks up a public static method by name through reflection. A missing method or a return
        // value of any other shape silently leaves ArrayColumnOptions unchanged.
        var provider = connectorType.GetMethod(nameof(IVariableOptionsProvider.GetArrayColumnOptions), BindingFlags.Public | BindingFlags.Static);
        if (provider is null)
            return;

        if (provider.Invoke(null, null) is not Dictionary<string, Dictionary<string, List<string>>> optionsByAttributeKey)
            return;

        foreach (var variable in variables)
        {
            // Matching is exact on AttributeKey. Variables without an entry keep whatever
            // ArrayColumnOptions they already had.
            if (optionsByAttributeKey.TryGetValue(variable.AttributeKey, out var columns))
                variable.ArrayColumnOptions = columns;
        }
    }

}
