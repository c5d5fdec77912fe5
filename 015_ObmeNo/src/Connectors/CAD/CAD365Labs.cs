/*
 * Pulls one batch of incident messages from an Azure Service Bus topic subscription, turns
 * closed-response events into CAD incident records and hands them to the base class upload. DoWork
 * validates job settings into a ConnectorConfig, then ProcessAzureServiceBusMessages receives the
 * batch and passes each message to ProcessSingleMessage, which deserializes the JSON and maps it
 * through MapAzureIncidentToCADRecord and its parsing helpers. The ProcessResult returned decides
 * whether a message is completed or dead-lettered. Records accumulate in a list owned by DoWork,
 * so whatever was gathered before a failure is still passed to the upload.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using Azure.Messaging.ServiceBus;
using ObmeNo.Core;
using ObmeNo.Core.Jobs;
using ObmeNo.Core.Utils;
using ObmeNo.Models.CAD;
using ObmeNo.Models.Data;
using Quartz;
using Serilog;

namespace ObmeNo.Connectors.CAD;

/// <summary>
/// Quartz will not start a second run of this job while one is still executing, so two runs never
/// receive from the subscription at the same time.
/// </summary>
[DisallowConcurrentExecution]
[Connector("1.0.1", "CAD_365_LABS")]
[ConnectorVariable("azure.connectionstring", true, typeof(string), "Azure Service Bus Connection String")]
[ConnectorVariable("azure.topicname", false, typeof(string), "Topic Name")]
[ConnectorVariable("azure.subscriptionname", false, typeof(string), "Subscription Name")]
[ConnectorVariable("azure.maxconcurrentcalls", false, typeof(int), "Max Concurrent Calls",
    Scope = Core.VariableScope.Both)]
[ConnectorVariable("azure.maxwaittime", false, typeof(int), "Max Wait Time (seconds)",
    Scope = Core.VariableScope.Both)]
[ConnectorVariable("azure.maxmessagecount", false, typeof(int), "Max Message Count per batch (Default 15)",
    Scope = Core.VariableScope.Both)]
public class CAD365Labs : CADConnectorJob
{
    public CAD365Labs(IHttpClientFactory httpClientFactory, ILogger logger, AppConnectService appConnectService, Func<AppDBContext> dbContextFactory)
        : base(httpClientFactory, dbContextFactory, appConnectService, logger)
    {
    }

    /// <summary>
    /// Invalid configuration returns an empty result without uploading; any other exception is
    /// logged and swallowed, and the partially filled list still reaches DoPlainUpload.
    /// </summary>
    public override async Task<ConnectorRunResults> DoWork(IJobExecutionContext context,
        Dictionary<string, object?> lastRunData)
    {
        var result = new ConnectorRunResults();
        var incidentRecords = new List<CADIncidentRecord>();

        try
        {
            Logger.Information("Running CAD365Labs connector");

            if (!ValidateConfiguration(context, out var config)) return result;

            Logger.Debug(
                "Configuration validated successfully. Topic: {TopicName}, Subscription: {SubscriptionName}, MaxMessages: {MaxMessageCount}",
                config!.TopicName, config.SubscriptionName, config.MaxMessageCount);

            // Messages are completed or dead-lettered inside this call, before DoPlainUpload runs
            // on the collected records.
            await ProcessAzureServiceBusMessages(incidentRecords, config);

            Logger.Information("Completed CAD365Labs connector execution. Retrieved {Count} incident records",
                incidentRecords.Count);
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Unexpected error during CAD365Labs connector execution");
        }

        return await DoPlainUpload(incidentRecords, lastRunData);
    }

    /// <summary>
    /// Returns false with a null config when CheckParams reports a problem with the three Service
    /// Bus settings; otherwise builds the config from them plus three optional integers.
    /// </summary>
    private bool ValidateConfiguration(IJobExecutionContext context, out ConnectorConfig? config)
    {
        Logger.Debug("Validating CAD 365Labs connector configuration");

        if (!QuartzUtils.CheckParams(Logger, context,
                "azure.connectionstring", "azure.topicname", "azure.subscriptionname"))
        {
            config = null;
            Logger.Error("Required configuration parameter is missing. Stopping job.");
            return false;
        }

        var connectionString = context.MergedJobDataMap.GetString("azure.connectionstring")!;
        var topicName = context.MergedJobDataMap.GetString("azure.topicname")!;
        var subscriptionName = context.MergedJobDataMap.GetString("azure.subscriptionname")!;

        // Optional parameters with defaults
        var maxConcurrentCalls = 5;
        // A missing value or one that does not parse as an integer keeps the default: for example
        // "abc" leaves 5 in place, while "10" replaces it.
        if (context.MergedJobDataMap.TryGetString("azure.maxconcurrentcalls", out var concurrentStr) &&
            int.TryParse(concurrentStr, out var concurrentVal))
            maxConcurrentCalls = concurrentVal;

        var maxWaitTime = 30;
        if (context.MergedJobDataMap.TryGetString("azure.maxwaittime", out var waitTimeStr) &&
            int.TryParse(waitTimeStr, out var waitTimeVal))
            maxWaitTime = waitTimeVal;

        //Message count
        var maxMessageCount = 15;
        if (context.MergedJobDataMap.TryGetString("azure.maxmessagecount", out var maxMessageCountStr) &&
            int.TryParse(maxMessageCountStr, out var maxMesageCountVal))
            maxMessageCount = maxMesageCountVal;

        // MaxWaitTime is a number of seconds; it is converted with TimeSpan.FromSeconds when
        // receiving.
        config = new ConnectorConfig(connectionString, topicName, subscriptionName,
            maxConcurrentCalls, maxWaitTime, maxMessageCount);
        return true;
    }

    /// <summary>
    /// Receives at most one batch per run, so a backlog larger than MaxMessageCount is drained over
    /// several runs. Rethrows connection or receive failures to DoWork after logging, while a
    /// failure on a single message stays inside the loop.
    /// </summary>
    private async Task ProcessAzureServiceBusMessages(List<CADIncidentRecord> incidents,
        ConnectorConfig config)
    {
        ServiceBusClient? client = null;
        ServiceBusReceiver? receiver = null;

        try
        {
            Logger.Debug("Connecting to Azure Service Bus topic {TopicName}, subscription {SubscriptionName}",
                config.TopicName, config.SubscriptionName);

            // Create Service Bus client and receiver
            client = new ServiceBusClient(config.ConnectionString);
            // A receiver created with no explicit options works in peek-lock mode, so each message
            // must be completed or dead-lettered explicitly below.
            receiver = client.CreateReceiver(config.TopicName, config.SubscriptionName);

            Logger.Verbose("Successfully connected to Azure Service Bus");

            // Receive messages
            var messages = await receiver.ReceiveMessagesAsync(config.MaxMessageCount,
                TimeSpan.FromSeconds(config.MaxWaitTime));

            Logger.Debug("Retrieved {MessageCount} messages from Azure Service Bus", messages.Count);

            // Process each message
            foreach (var message in messages)
                try
                {
                    var processResult = ProcessSingleMessage(message);

                    // A result with ShouldProcess true and no Incident is the failure case; it
                    // falls through to the dead-letter branch.
                    if (processResult.ShouldProcess && processResult.Incident != null)
                    {
                        incidents.Add(processResult.Incident);
                        await receiver.CompleteMessageAsync(message);
                        Logger.Verbose("Successfully processed and completed message {MessageId}",
                            message.MessageId);
                    }
                    else if (!processResult.ShouldProcess)
                    {
                        await receiver.CompleteMessageAsync(message);
                        Logger.Verbose(
                            "Completed message {MessageId} - event type is not Call Closure, message processing skipped.",
                            message.MessageId);
                    }
                    else
                    {
                        // FailureReason becomes the dead-letter description, defaulting to
                        // "Unknown error" when none was given.
                        await receiver.DeadLetterMessageAsync(message, "ProcessingFailed",
                            processResult.FailureReason ?? "Unknown error");
                        Logger.Warning("Dead lettered message {MessageId} due to processing failure",
                            message.MessageId);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "Error processing message {MessageId}: {Error}",
                        message.MessageId, ex.Message);

                    // Dead-lettering is wrapped separately so that one bad message cannot stop the
                    // rest of the batch; a message that cannot be settled here stays locked until
                    // its lock expires.
                    try
                    {
                        await receiver.DeadLetterMessageAsync(message, "ProcessingException", ex.Message);
                    }
                    catch (Exception dlEx)
                    {
                        Logger.Error(dlEx, "Failed to dead letter message {MessageId}", message.MessageId);
                    }
                }
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Failed to process Azure Service Bus messages: {Error}", ex.Message);
            throw;
        }
        finally
        {
            // The receiver is disposed before the client that created it, and each is checked for
            // null because creation may have failed part way.
            if (receiver != null)
            {
                await receiver.DisposeAsync();
                Logger.Verbose("Disposed Azure Service Bus receiver");
            }

            if (client != null)
            {
                await client.DisposeAsync();
                Logger.Verbose("Disposed Azure Service Bus client");
            }
        }
    }

    /// <summary>
    /// Never throws: deserialization or mapping errors come back as a ProcessResult with
    /// ShouldProcess true, a null Incident and the exception message as FailureReason.
    /// </summary>
    private ProcessResult ProcessSingleMessage(ServiceBusReceivedMessage message)
    {
        try
        {
            var messageBody = message.Body.ToString();
            Logger.Verbose("Processing message {MessageId} with body length {BodyLength}",
                message.MessageId, messageBody.Length);

            // Deserialize the message body
            var azureIncident = JsonSerializer.Deserialize<Azure365LabsIncident>(messageBody, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });

            // Deserialize yields null for a body consisting only of the JSON literal null; that is
            // treated as a failure and dead-lettered.
            if (azureIncident == null)
            {
                Logger.Warning("Failed to deserialize message {MessageId} - null result", message.MessageId);
                return new ProcessResult(null, true, "Failed to deserialize JSON");
            }

            // Only process messages with EventType "ResponseClosed"
            if (!string.Equals(azureIncident.EventType, "ResponseClosed", StringComparison.OrdinalIgnoreCase))
            {
                Logger.Verbose(
                    "Ignoring message {MessageId} with EventType {EventType} - only processing ResponseClosed events",
                    message.MessageId, azureIncident.EventType);
                // ShouldProcess false marks the message as intentionally skipped rather than
                // failed.
                return new ProcessResult(null, false);
            }

            // Map Azure incident to CAD incident record
            var incident = MapAzureIncidentToCADRecord(azureIncident, message.MessageId);

            return new ProcessResult(incident, true);
        }
        catch (JsonException ex)
        {
            Logger.Error(ex, "JSON parsing error for message {MessageId}: {Error}",
                message.MessageId, ex.Message);
            return new ProcessResult(null, true, ex.Message);
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Unexpected error processing message {MessageId}: {Error}",
                message.MessageId, ex.Message);
            return new ProcessResult(null, true, ex.Message);
        }
    }

    /// <summary>
    /// Copies the top-level fields straight across and converts dates, priority, location and
    /// coordinates through the helpers below. Agency comes only from the first unit; notes and
    /// responders keep the order of the source lists.
    /// </summary>
    private CADIncidentRecord MapAzureIncidentToCADRecord(Azure365LabsIncident azureIncident, string messageId)
    {
        // Extract agency from units if available
        string? agency = null;
        if (azureIncident.Units?.Any() == true)
        {
            var firstUnit = azureIncident.Units.FirstOrDefault();
            agency = firstUnit?.Agency;
        }

        var incident = new CADIncidentRecord
        {
            SysId = azureIncident.Id,
            Number = azureIncident.IncidentNumber,
            IncidentType = azureIncident.IncidentType,
            CallerNumber = azureIncident.PhoneNumber,
            CallerName = azureIncident.Name,
            Agency = agency,
            IncidentDate = ParseDateTime(azureIncident.StartedAt),
            Priority = MapPriority(azureIncident.Priority),
            CallTakerId = azureIncident.CreatedBy?.BadgeNumber ?? azureIncident.CreatedBy?.Name,
            CallTakerName = azureIncident.CreatedBy?.Name,
            ClosedAt = ParseDateTime(azureIncident.EndedAt)
        };

        // Map location information
        if (azureIncident.Location != null)
        {
            // With both parts empty this gives an empty string, not null.
            incident.Location = BuildLocationString(azureIncident.Location);

            // Parse geolocation if available
            if (!string.IsNullOrEmpty(azureIncident.Location.Geolocation))
            {
                var coords = ExtractCoordinates(azureIncident.Location.Geolocation);
                if (coords.HasValue)
                {
                    incident.Longitude = coords.Value.longitude;
                    incident.Latitude = coords.Value.latitude;
                }
            }
        }

        // Map disposition/result
        if (azureIncident.Dispositions?.Any() == true)
            incident.Disposition = azureIncident.Dispositions.First().Reason;

        // Map comments to notes
        if (azureIncident.Comments?.Any() == true)
            for (var i = 0; i < azureIncident.Comments.Count; i++)
            {
                var comment = azureIncident.Comments[i];
                var note = new CADIncidentRecordNote
                {
                    IncidentId = incident.SysId,
                    Note = comment.Text,
                    NoteBy = comment.CreatedBy?.Name ?? comment.CreatedBy?.BadgeNumber,
                    NoteAt = ParseDateTime(comment.CreatedDate)
                };
                incident.Notes.Add(note);
            }

        // Map units to responders
        if (azureIncident.Units?.Any() == true)
            foreach (var unit in azureIncident.Units)
            {
                var responder = new CADIncidentResponder
                {
                    IncidentId = incident.SysId,
                    UnitName = unit.Name,
                    DispatchedBy = azureIncident.CreatedBy?.Id ?? azureIncident.CreatedBy?.Name,
                    DispatchedAt = ParseDateTime(unit.AssignedAt),
                    EnrouteAt = ParseDateTime(unit.EnRouteAt),
                    ArrivedAt = ParseDateTime(unit.OnSceneAt),
                    ClearedAt = ParseDateTime(unit.ClearedAt)
                };
                incident.Responders.Add(responder);
            }

        return incident;
    }

    /// <summary>
    /// Joins the non-empty parts with a space: Address "12 Main St" and ApartmentNumber "4B" give
    /// "12 Main St Apt 4B", and an apartment alone gives "Apt 4B".
    /// </summary>
    private static string? BuildLocationString(Azure365LabsLocation location)
    {
        var parts = new List<string>();

        if (!string.IsNullOrEmpty(location.Address)) parts.Add(location.Address);

        if (!string.IsNullOrEmpty(location.ApartmentNumber)) parts.Add($"Apt {location.ApartmentNumber}");

        return string.Join(" ", parts);
    }

    /// <summary>
    /// Returns null unless exactly one comma is left after stripping brackets. For example "[-73.9,
    /// 40.7]" becomes ("-73.9", "40.7"), with the first value treated as longitude. The values are
    /// only trimmed, never checked as numbers.
    /// </summary>
    private static (string? longitude, string? latitude)? ExtractCoordinates(string? geolocation)
    {
        try
        {
            // Remove brackets and parse coordinates
            var cleaned = geolocation!.Trim('[', ']');
            var parts = cleaned.Split(',');

            if (parts.Length == 2)
                return (parts[0].Trim(), parts[1].Trim());
        }
        catch (Exception)
        {
            // Ignore geolocation parsing errors
        }

        return null;
    }

    /// <summary>
    /// Null or empty becomes "Medium", and high, medium and low in any case become title case; any
    /// other value such as "P1" is returned unchanged.
    /// </summary>
    private static string? MapPriority(string? priority)
    {
        if (string.IsNullOrEmpty(priority)) return "Medium";

        return priority.ToLowerInvariant() switch
        {
            "high" => "High",
            "medium" => "Medium",
            "low" => "Low",
            _ => priority
        };
    }

    /// <summary>
    /// Returns null for blank or unparsable input instead of throwing, so one bad timestamp never
    /// fails a whole message.
    /// </summary>
    private static DateTime? ParseDateTime(string? dateStr)
    {
        if (string.IsNullOrWhiteSpace(dateStr))
            return null;

        // With DateTimeStyles.None a string carrying an offset or a trailing Z is converted to the
        // machine's local time. SpecifyKind then only relabels the value as Unspecified and does
        // not change its clock time.
        if (DateTime.TryParse(dateStr, CultureInfo.InvariantCulture, DateTimeStyles.None, out var result))
            return DateTime.SpecifyKind(result, DateTimeKind.Unspecified);

        return null;
    }

    private record ConnectorConfig(
        string ConnectionString,
        string TopicName,
        string SubscriptionName,
        int MaxConcurrentCalls,
        int MaxWaitTime,
        int MaxMessageCount);

    /// <summary>
    /// Three outcomes: Incident set with ShouldProcess true means complete and keep; ShouldProcess
    /// false means complete and skip; ShouldProcess true with a null Incident means dead-letter
    /// with FailureReason.
    /// </summary>
    private record ProcessResult(CADIncidentRecord? Incident, bool ShouldProcess, string? FailureReason = null);
}
