using ObmeNo.Connectors;
using ObmeNo.Core.Monitoring;
using ObmeNo.Core.Utils;
using ObmeNo.Models;
using ObmeNo.Models.AppConnect;
using ObmeNo.Models.Data;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Quartz;
using Quartz.Util;
using Serilog;

namespace ObmeNo.Core.Jobs;

/// <summary>
/// Quartz never runs two instances of the same job key at once, so one connector's run-state row is
/// not written by overlapping runs.
/// </summary>
[DisallowConcurrentExecution]
public abstract class ConnectorJob : IJob, IConnector
{
    /// <summary>
    /// A factory rather than a context, so each execution owns and disposes its own context.
    /// </summary>
    protected readonly Func<AppDBContext> DbContextFactory;
    protected readonly ILogger Logger;

    /// <summary>
    /// Emergency reset switch: when this parameter is truthy the persisted
    /// run-state cursor is ignored for that run, forcing the existing fallback paths.
    /// </summary>
    internal const string DisableRunStateCursorKey = "disable_run_state_cursor";

    protected ConnectorJob(Func<AppDBContext> dbContextFactory, ILogger logger)
    {
        DbContextFactory = dbContextFactory;
        Logger = logger;
    }
        
    public ConnectorDto Configuration { get; private set; }
    protected JobDataMap CurrentJobDataMap { get; private set; }
    /// <summary>
    /// Empty by default, so the kill switch discards every persisted key unless a subclass names
    /// ones to carry over.
    /// </summary>
    protected virtual IReadOnlyCollection<string> RunStateKeysPreservedWhenCursorDisabled => Array.Empty<string>();
    public TelemetryHelper Telemetry { get; set; }

    public abstract Task<ConnectorRunResults> DoWork(IJobExecutionContext context, Dictionary<string, object> lastRunData);

    /// <summary>
    /// Round-trip kind keeps UTC or offset on stored cursor dates, and parsing dates as DateTime
    /// with doubles for floats makes reloaded values come back as the same CLR types across runs.
    /// </summary>
    internal static readonly JsonSerializerSettings RunDataJsonSettings = new JsonSerializerSettings
    {
        ContractResolver = new DefaultContractResolver(),
        DateTimeZoneHandling = DateTimeZoneHandling.RoundtripKind,
        DateParseHandling = DateParseHandling.DateTime,
        FloatParseHandling = FloatParseHandling.Double
    };

    internal static Dictionary<string, object> LoadRunData(string persisted)
    {
        // Case-insensitive keys, so a cursor written as "DelayTo" is still found when read as
        // "delayto".
        var runData = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        // A null or empty column yields an empty dictionary, which providers treat as a first run.
        if (string.IsNullOrEmpty(persisted))
            return runData;

        // A JSON "null" literal deserializes to null and also gives the empty dictionary;
        // malformed JSON throws and fails the whole run.
        var parsed = JsonConvert.DeserializeObject<Dictionary<string, object>>(persisted, RunDataJsonSettings);
        if (parsed != null)
        {
            // Copied into the case-insensitive dictionary because the deserializer builds a
            // case-sensitive one; on a case-only duplicate the later key wins.
            foreach (var kvp in parsed)
                runData[kvp.Key] = kvp.Value;
        }

        return runData;
    }

    internal static string SerializeRunData(IReadOnlyDictionary<string, object> data)
    {
        return JsonConvert.SerializeObject(data, RunDataJsonSettings);
    }

    /// <summary>
    /// Applies the emergency <see cref="DisableRunStateCursorKey"/> kill switch: when disabled, the
    /// dictionary is cleared so providers take their normal fallback paths, except for the named keys
    /// the connector needs to keep working. Those <paramref name="preservedKeys"/>
    /// are carried forward; everything else is discarded so a malformed cursor cannot survive the reset.
    /// </summary>
    internal static Dictionary<string, object> ApplyCursorKillSwitch(
        Dictionary<string, object> lastRunData,
        bool disabled,
        ILogger logger,
        IReadOnlyCollection<string> preservedKeys = null)
    {
        // An already empty dictionary skips the warning, so the switch only logs when it actually
        // discards something.
        if (disabled && lastRunData.Count > 0)
        {
            logger.Warning("{Key} is set; ignoring persisted run-state cursor and forcing fallback lookback",
                DisableRunStateCursorKey);

            // The preserved pairs are materialized before Clear, since a lazy query over the same
            // dictionary would see nothing afterwards.
            var preserved = preservedKeys == null
                ? new List<KeyValuePair<string, object>>()
                : lastRunData.Where(pair => preservedKeys.Contains(pair.Key, StringComparer.OrdinalIgnoreCase)).ToList();

            lastRunData.Clear();
            foreach (var (key, value) in preserved)
                lastRunData[key] = value;
        }

        return lastRunData;
    }

    public void UpdateConfiguration(ConnectorDto configuration)
    {
        Configuration = configuration;
    }
    
    /// <summary>
    /// Executes the job, resolving the connector from job data, calling <see cref="DoWork"/>,
    /// and persisting run-state metadata to the local database.
    /// </summary>
    /// <remarks>
    /// If the connector returns results where <c>RunIncomplete</c> is <see langword="true"/>,
    /// the <c>LastRunIncomplete</c> column is set on the <c>ConnectorLastRun</c> record, causing
    /// the next scheduled execution to resume from the stored cursor rather than starting over.
    /// </remarks>
    public async Task Execute(IJobExecutionContext context)
    {
        // Initialized before the try so the outer catch and finally can log and report even when
        // setup fails early.
        var agentName = "NOT_SET";
        var connectorIdentified = false;
        var runSucceeded = false;
        var startAt = DateTime.UtcNow;
        var successfulRecords = 0;
        var failedRecords = 0;
        try
        {
            if (!context.MergedJobDataMap.ContainsKey("CONNECTOR_KEY"))
            {
                Logger.Error(
                    "Configuration Job cannot execute without connector context set in the MergedJobDataMap");
                // Returning here leaves connectorIdentified false, so no telemetry is recorded for
                // a job without connector context.
                return;
            }

            Configuration = (ConnectorDto)context.MergedJobDataMap.Get("CONNECTOR_KEY");
            CurrentJobDataMap = context.MergedJobDataMap;
            agentName = Configuration.Name;
            connectorIdentified = true;
            // Reset after setup so the recorded duration and LastRunStartAt cover the run itself.
            startAt = DateTime.UtcNow;

            await using var dbContext = DbContextFactory();
            
            // Get the ConnectorLastRun record for the current connector
            var connectorLastRun = await dbContext.ConnectorLastRun
                .FirstOrDefaultAsync(cr => cr.ConnectorId == Configuration.Id);

            // If the ConnectorLastRun record doesn't exist, create a new one
            if (connectorLastRun == null)
            {
                connectorLastRun = new ConnectorLastRun
                {
                    ConnectorId = Configuration.Id
                };
                // Added now so the failure path's SaveChangesAsync also inserts a first-run
                // record.
                dbContext.ConnectorLastRun.Add(connectorLastRun);
            }

            var lastRunData = ApplyCursorKillSwitch(
                LoadRunData(connectorLastRun.Data),
                QuartzUtils.IsConnectorParameterTrue(context, DisableRunStateCursorKey),
                Logger,
                RunStateKeysPreservedWhenCursorDisabled);

            // Pipeline counts and the incomplete flag are cleared before the run, so a failed run
            // never shows the previous run's figures.
            connectorLastRun.LastRunStartAt = startAt;
            ClearPipelineCounts(connectorLastRun);

            ConnectorRunResults results;
            try
            {
                Logger.Information("Running {ConnectorClass} Configuration", GetType().Name);
                
                results = await DoWork(context, lastRunData);

                Logger.Information("Completed Running {ConnectorClass} Configuration", GetType().Name);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error while running {ConnectorClass} Configuration", GetType().Name);
                
                // Even if it fails, we still end
                connectorLastRun.LastRunEndAt = DateTime.UtcNow;
                // A failed run records zero counts, and Data keeps the previous cursor because it
                // is not assigned on this path.
                connectorLastRun.NumRecordsUploaded = 0;
                connectorLastRun.NumErrors = 0;
                await dbContext.SaveChangesAsync();
                
                // Rethrown so the outer catch logs it and runSucceeded stays false for telemetry.
                throw;
            }

            // If the run succeeded, proceed to update the postrun variables and complete the run metadata
            var endTime = DateTime.UtcNow;
            connectorLastRun.LastRunEndAt = endTime;

            // Calculate the number of records that were processed and errors that occurred
            if (results?.ProcessedRecords != null)
            {
                // Only SUCCESS and FAILURE are counted; records with any other status appear in
                // neither figure.
                successfulRecords = results.ProcessedRecords.Count(r => r.Status == ConnectorProcessedRecord.RecordStatus.SUCCESS);
                failedRecords = results.ProcessedRecords.Count(r => r.Status == ConnectorProcessedRecord.RecordStatus.FAILURE);

                connectorLastRun.NumRecordsUploaded = successfulRecords;
                connectorLastRun.NumErrors = failedRecords;

                Logger.Information(
                    "Processed {Records} records with {Errors} errors after running {ConnectorClass} Configuration",
                    connectorLastRun.NumRecordsUploaded,
                    connectorLastRun.NumErrors,
                    GetType().Name);
            }

            // If the connector reported an incomplete run (e.g. backlog exceeded batch limit),
            // flag the last run record so the next execution resumes from the saved cursor.
            if (results?.RunIncomplete == true)
            {
                // Only ever set to true here; a complete run leaves the null written by
                // ClearPipelineCounts.
                connectorLastRun.LastRunIncomplete = true;
            }
            
            // Write the pipeline count breakdown ("read N, uploaded M") if the connector
            // supplied it; otherwise these columns stay at their cleared null state.
            if (results?.PipelineCounts is { } pipelineCounts)
            {
                connectorLastRun.RecordsRead = pipelineCounts.RecordsRead;
                connectorLastRun.RecordsFilteredOut = pipelineCounts.RecordsFilteredOut;
                connectorLastRun.RecordsDeduped = pipelineCounts.RecordsDeduped;
                connectorLastRun.RecordsUploaded = pipelineCounts.RecordsUploaded;
                connectorLastRun.RecordsFailed = pipelineCounts.RecordsFailed;

                Logger.Information(
                    "Pipeline counts for {ConnectorClass}: read={Read}, filtered_out={FilteredOut}, deduped={Deduped}, uploaded={Uploaded}, failed={Failed}",
                    GetType().Name,
                    pipelineCounts.RecordsRead,
                    pipelineCounts.RecordsFilteredOut,
                    pipelineCounts.RecordsDeduped,
                    pipelineCounts.RecordsUploaded,
                    pipelineCounts.RecordsFailed);
            }

            // Write the cursor (DelayTo, lockouts, etc.) even when the connector completed
            // cleanly - otherwise successful runs would lose the cursor on the next execution.
            var dataString = string.Empty;

            if (results?.Data != null)
            {
                dataString = SerializeRunData(results.Data);
            }

            // Null results data writes an empty string, which LoadRunData reads back as an empty
            // cursor.
            connectorLastRun.Data = dataString;

            await dbContext.SaveChangesAsync();
            // Set only after the save, so a failed save counts as a failed run.
            runSucceeded = true;
        }
        catch (Exception exception)
        {
            Logger.Error(exception, "Error while executing connector: {ConnectorName} on agent: {AgentName}",
                Configuration?.Name ?? "Unknown", agentName);
        }
        finally
        {
            if (connectorIdentified && Configuration != null)
            {
                // Duration is measured here, so it includes saving and, on failure, the error
                // handling.
                Telemetry?.RecordConnectorExecution(
                    Configuration.Name,
                    Configuration.Type,
                    Configuration.Version ?? string.Empty,
                    Configuration.TenantName ?? string.Empty,
                    DateTime.UtcNow - startAt,
                    runSucceeded);

                if (runSucceeded)
                {
                    // Record counts are reported only for successful runs; a failed run reports
                    // its duration alone.
                    Telemetry?.RecordProcessedRecords(
                        Configuration.Name,
                        Configuration.Type,
                        Configuration.Version ?? string.Empty,
                        Configuration.TenantName ?? string.Empty,
                        successfulRecords,
                        failedRecords);
                }
            }
        }
    }

    private static void ClearPipelineCounts(ConnectorLastRun connectorLastRun)
    {
        connectorLastRun.LastRunIncomplete = null;
        connectorLastRun.RecordsRead = null;
        connectorLastRun.RecordsFilteredOut = null;
        connectorLastRun.RecordsDeduped = null;
        connectorLastRun.RecordsUploaded = null;
        connectorLastRun.RecordsFailed = null;
    }
}
