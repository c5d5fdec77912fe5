/*
 * Keeps two long-running background loops alive: one drains info requests from a channel and sends
 * them to a scoped AppConnectService along with the running connector states, and the other drains
 * agent configuration updates into ConnectorManager. Each loop runs inside RunTaskWithHeartbeat,
 * which restarts it in place with exponential backoff. Each outer Task is started through
 * CreateAndMonitorTask, so a faulted task gets a restart continuation. A watchdog polls the two
 * slots of _tasks every 30 seconds and replaces any finished task, and it shares
 * _taskRestartSemaphore with the fault handler so only one of them swaps a slot at a time.
 * SetCancellationToken must be called before StartCoreTasks, because every loop, delay and
 * Task.Run reads the stored token.
 */
using System.Diagnostics;
using System.Threading.Channels;
using ObmeNo.Models.Data;
using ObmeNo.Models.AppConnect;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace ObmeNo.Core;

public class TaskManager
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ConnectorManager _connectorManager;
    private readonly Channel<InfoRequest> _infoTaskChannel;
    private readonly Channel<AgentDto> _agentConfigurationChannel;

    /// <summary>
    /// Read live by every loop, but an await already started with the default value never sees a
    /// token set later, and the default token never cancels.
    /// </summary>
    private CancellationToken _cancellationToken;
    /// <summary>
    /// Shared by HandleTaskException and MonitorCoreTasks so a fault continuation and the watchdog
    /// never replace a slot of _tasks at the same time.
    /// </summary>
    private readonly SemaphoreSlim _taskRestartSemaphore = new(1, 1);
    private readonly ILogger _logger = Log.ForContext<TaskManager>();

    // Track task history to detect repeated failures
    private readonly Dictionary<string, TaskFailureStats> _taskFailureStats = new();
    /// <summary>
    /// The window is measured from LastReset, which moves only when a reset happens, not on every
    /// failure.
    /// </summary>
    private const int FAILURE_RESET_TIME_MS = 60000; // Reset failure count after 1 minute of stability
    private const int RESTART_DELAY_BASE_MS = 1000;
    private const int RESTART_DELAY_MAX_MS = 30000;

    /// <summary>
    /// Slot 0 always holds InfoTask and slot 1 UpdateConfigurationTask; the watchdog, fault handler
    /// and emergency path all rely on this mapping. Both stay null until StartCoreTasks runs.
    /// </summary>
    private readonly Task[] _tasks = new Task[2];
    private bool _coreTasksStarted;

    public TaskManager(IServiceScopeFactory scopeFactory,
        ConnectorManager connectorManager,
        Channel<InfoRequest> infoTaskChannel,
        Channel<AgentDto> agentConfigurationChannel)
    {
        _scopeFactory = scopeFactory;
        _connectorManager = connectorManager;
        _infoTaskChannel = infoTaskChannel;
        _agentConfigurationChannel = agentConfigurationChannel;

        // Seeding both names lets CalculateBackoffDelay find stats; a name absent here would get
        // the flat base delay every time.
        _taskFailureStats["InfoTask"] = new TaskFailureStats { LastReset = DateTime.UtcNow };
        _taskFailureStats["UpdateConfigurationTask"] = new TaskFailureStats { LastReset = DateTime.UtcNow };
    }

    public void SetCancellationToken(CancellationToken cancellationToken)
    {
        _cancellationToken = cancellationToken;
    }

    public void StartCoreTasks()
    {
        _logger.Information("Starting core agent tasks");

        // Each slot stores the outer Task.Run task, so the fault continuation and the watchdog
        // watch that wrapper rather than the inner loop.
        _tasks[0] = CreateAndMonitorTask(() => RunTaskWithHeartbeat("InfoTask", () => StartInfoTask(_infoTaskChannel.Reader)), "InfoTask");
        _tasks[1] = CreateAndMonitorTask(() => RunTaskWithHeartbeat("UpdateConfigurationTask", () => UpdateConfiguration(_agentConfigurationChannel.Reader)), "UpdateConfigurationTask");

        // Started only after both slots are assigned, because the watchdog reads their status; its
        // own Task is not stored.
        Task.Run(MonitorCoreTasks, _cancellationToken);

        _logger.Information("Core agent tasks started");
        // Set only after the watchdog has been launched, so CoreTasksStarted reports true only
        // once everything has been started.
        _coreTasksStarted = true;
    }

    /// <summary>
    /// Wraps a core task in a retry-on-crash loop so a single unhandled exception
    /// doesn't permanently kill the task. The loop:
    ///   - exits cleanly when cancellation is requested,
    ///   - logs an Error for unexpected exceptions and retries with bounded backoff
    ///     (1s → 2s → 4s → ... capped at 30s),
    ///   - resets backoff after 60s of stable running.
    /// </summary>
    private async Task RunTaskWithHeartbeat(string taskName, Func<Task> taskFunc)
    {
        while (!_cancellationToken.IsCancellationRequested)
        {
            try
            {
                // Exceptions from the inner loop surface here and are routed by the catch clauses
                // below.
                await taskFunc();
                // Core tasks are infinite loops; if they exit cleanly without
                // cancellation, something's off — treat that like a crash and
                // retry after a short delay so we don't sit silently.
                _logger.Warning("{TaskName} exited unexpectedly but without error; restarting", taskName);
                // If the token fires during this pause, the OperationCanceledException lands in
                // the filtered catch below and ends the loop.
                await Task.Delay(RESTART_DELAY_BASE_MS, _cancellationToken);
            }
            catch (OperationCanceledException) when (_cancellationToken.IsCancellationRequested)
            {
                _logger.Information("{TaskName} cancelled", taskName);
                break;
            }
            catch (Exception ex)
            {
                // An OperationCanceledException while the token is not cancelled also lands here
                // and counts as a failure with backoff.
                _logger.Error(ex, "Critical error in {TaskName}; restarting task after delay", taskName);
                var delayMs = CalculateBackoffDelay(taskName);
                try
                {
                    await Task.Delay(delayMs, _cancellationToken);
                }
                catch (TaskCanceledException)
                {
                    // Task.Delay throws TaskCanceledException when the token fires mid-wait, so
                    // shutdown ends the loop instead of retrying.
                    break;
                }
            }
        }
    }

    private int CalculateBackoffDelay(string taskName)
    {
        // Each call records one failure, so the counter grows only when a task actually crashes.
        if (_taskFailureStats.TryGetValue(taskName, out var stats))
        {
            // Reset failure count if task has been stable for longer than threshold
            if ((DateTime.UtcNow - stats.LastReset).TotalMilliseconds > FAILURE_RESET_TIME_MS)
            {
                // Because LastReset does not move on each failure, the count drops back only when
                // a failure comes more than 60 s after the previous reset, not 60 s after the
                // previous failure.
                stats.ConsecutiveFailures = 0;
                stats.LastReset = DateTime.UtcNow;
            }

            // Worked numbers: counts 1, 2 and 3 give delays of 1000, 2000 and 4000 ms, and count 6
            // would give 32000, which is capped to 30000. The exponent is held at 10 so Math.Pow
            // stays small however many failures pile up.
            stats.ConsecutiveFailures++;
            stats.LastFailure = DateTime.UtcNow;

            // Exponential backoff capped at RESTART_DELAY_MAX_MS
            var delay = (int)Math.Min(
                RESTART_DELAY_MAX_MS,
                RESTART_DELAY_BASE_MS * Math.Pow(2, Math.Min(stats.ConsecutiveFailures - 1, 10)));

            _logger.Warning("Task {TaskName} has failed {FailureCount} times. Applying backoff delay of {DelayMs}ms",
                taskName, stats.ConsecutiveFailures, delay);

            return delay;
        }

        // Reached only for a name that was never seeded in the constructor.
        return RESTART_DELAY_BASE_MS;
    }

    /// <summary>
    /// Waits until requests arrive, then drains every queued request, passing each one's ForceSync
    /// flag and the current connector states to AppConnectService.Info.
    /// </summary>
    private async Task StartInfoTask(ChannelReader<InfoRequest> infoChannelReader)
    {
        _logger.Information("Started Info task");

        while (!_cancellationToken.IsCancellationRequested)
        {
            try
            {
                // The scope and service are resolved before waiting and disposed after each
                // drained batch, so all requests in one batch share a service instance. A
                // resolution failure goes to the outer catch and is retried after 5 s.
                using var scope = _scopeFactory.CreateScope();
                var appConnectService = scope.ServiceProvider.GetService<AppConnectService>()
                    ?? throw new ApplicationException("AppConnectService could not be resolved.");

                // WaitToReadAsync throws when the token is cancelled, and the filtered catch turns
                // that into a clean exit.
                if (await infoChannelReader.WaitToReadAsync(_cancellationToken).ConfigureAwait(false))
                {
                    while (infoChannelReader.TryRead(out var request))
                    {
                        try
                        {
                            // A request read during reconfiguration is dropped, not put back;
                            // continue moves on to the next queued request.
                            if (_connectorManager.IsReconfiguring)
                            {
                                _logger.Debug("Skipping Info call as reconfiguration is in progress");
                                continue;
                            }

                            var heartbeats = _connectorManager.GetRunningConnectorStates();
                            await appConnectService.Info(request.ForceSync, heartbeats);
                        }
                        catch (Exception ex)
                        {
                            _logger.Error(ex, "Error in InfoTask while communicating with server");
                            // A failed request costs a 1 s pause and then the drain continues with
                            // the next request; if this delay is cancelled, the exception reaches
                            // the outer filtered catch.
                            await Task.Delay(RESTART_DELAY_BASE_MS, _cancellationToken);
                        }
                    }
                }
            }
            catch (OperationCanceledException) when (_cancellationToken.IsCancellationRequested)
            {
                // Cancellation requested, break out of loop
                break;
            }
            catch (Exception ex) when (!_cancellationToken.IsCancellationRequested)
            {
                _logger.Error(ex, "Unexpected error in InfoTask loop; continuing");
                // Add a small delay to prevent tight error loop
                try { await Task.Delay(5000, _cancellationToken); }
                catch (OperationCanceledException) { break; }
            }
        }

        // After this returns, RunTaskWithHeartbeat logs its unexpected-exit warning, and its
        // delay, whose token is already cancelled, throws and ends that loop too.
        _logger.Information("InfoTask shutting down normally");
    }

    /// <summary>
    /// Applies queued AgentDto updates to ConnectorManager one at a time in channel order; a
    /// failing update is logged and the next one still runs.
    /// </summary>
    private async Task UpdateConfiguration(ChannelReader<AgentDto> channelReader)
    {
        _logger.Information("Started UpdateConfiguration task");

        while (!_cancellationToken.IsCancellationRequested)
        {
            try
            {
                if (await channelReader.WaitToReadAsync(_cancellationToken).ConfigureAwait(false))
                {
                    using var scope = _scopeFactory.CreateScope();
                    while (channelReader.TryRead(out var update))
                    {
                        _logger.Debug("Configuration change detected");
                        try
                        {
                            // Awaited before the next read, so two updates never run against
                            // ConnectorManager at once.
                            await _connectorManager.UpdateConnectors(update);
                        }
                        catch (Exception ex)
                        {
                            _logger.Error(ex, "Error processing configuration update; continuing");
                        }
                    }
                }
            }
            catch (OperationCanceledException) when (_cancellationToken.IsCancellationRequested)
            {
                // Cancellation requested, break out of loop
                break;
            }
            catch (Exception ex) when (!_cancellationToken.IsCancellationRequested)
            {
                _logger.Error(ex, "Unexpected error in UpdateConfiguration loop; continuing");
                // Add a small delay to prevent tight error loop
                try { await Task.Delay(5000, _cancellationToken); }
                catch (OperationCanceledException) { break; }
            }
        }

        _logger.Information("UpdateConfiguration task shutting down normally");
    }

    private Task CreateAndMonitorTask(Func<Task> taskFunc, string taskName)
    {
        // With an already-cancelled token, Task.Run returns a Canceled task that never runs.
        // OnlyOnFaulted skips canceled and normally completed tasks, so only the watchdog picks
        // those up.
        var task = Task.Run(taskFunc, _cancellationToken);

        // Configure exception handling for the task
        task.ContinueWith(t => HandleTaskException(t, taskName),
            TaskContinuationOptions.OnlyOnFaulted);

        return task;
    }

    /// <summary>
    /// Runs as the fault continuation. Under the restart semaphore it logs context, then replaces
    /// the faulted task's slot only if that exact task is still stored there.
    /// </summary>
    private async Task HandleTaskException(Task task, string taskName)
    {
        try
        {
            // Waiting here serializes with the watchdog; if cancellation fires while waiting, the
            // outer catch sees a cancelled token and starts nothing.
            await _taskRestartSemaphore.WaitAsync(_cancellationToken);

            try
            {
                // Try to get app name for logging
                AppConfig appConfig = null;

                try
                {
                    // The configuration is fetched only to put the agent name in log lines; a
                    // failure is logged and the name falls back to empty.
                    using var scope = _scopeFactory.CreateScope();
                    var appConnectService = scope.ServiceProvider.GetService<AppConnectService>();
                    if (appConnectService == null)
                    {
                        _logger.Error("Could not resolve AppConnectService");
                        // Returning here leaves the faulted slot unreplaced while the finally
                        // still releases the semaphore, so the watchdog's next pass restarts it.
                        return;
                    }
                    appConfig = await appConnectService.GetAgentConfiguration();
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Error getting app configuration during task restart");
                }

                var appName = appConfig?.Name ?? string.Empty;
                _logger.Warning("{AgentName} - Critical task {TaskName} faulted and will be restarted", appName, taskName);

                // task.Exception is the AggregateException that wraps whatever escaped the task.
                if (task.Exception != null)
                {
                    _logger.Error(task.Exception, "Exception that caused {TaskName} to fail", taskName);
                }

                for (int i = 0; i < _tasks.Length; i++)
                {
                    _logger.Information("{AgentName} - Task {Index} status = {Status}", appName, i, _tasks[i].Status);
                }

                // Find which task failed and recreate it
                int taskIndex = Array.IndexOf(_tasks, task);
                // IndexOf compares references, so -1 means the watchdog has already put a new task
                // in this slot and nothing more is done.
                if (taskIndex != -1)
                {
                    if (taskIndex == 0)
                    {
                        _tasks[0] = CreateAndMonitorTask(() => RunTaskWithHeartbeat("InfoTask", () => StartInfoTask(_infoTaskChannel.Reader)),
                            taskName);
                    }
                    else
                    {
                        _tasks[1] = CreateAndMonitorTask(() => RunTaskWithHeartbeat("UpdateConfigurationTask", () => UpdateConfiguration(_agentConfigurationChannel.Reader)),
                            taskName);
                    }

                    _logger.Warning("{AgentName} - Task {TaskName} has been restarted", appName, taskName);
                }
            }
            finally
            {
                // Runs on every path out of the inner try, including the early return, so the
                // watchdog is never blocked.
                _taskRestartSemaphore.Release();
            }
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Critical error in task restart mechanism for {TaskName}", taskName);
            // If we can't restart the task gracefully, there's not much we can do at this point
            // The deadlock watchdog will eventually detect that tasks aren't running
            if (!_cancellationToken.IsCancellationRequested)
            {
                // Last-ditch effort: try to start a new task directly
                try
                {
                    // The emergency restart uses Task.Run directly, so the new task has no fault
                    // continuation and relies on the watchdog. Any name other than InfoTask goes
                    // into slot 1.
                    if (taskName == "InfoTask")
                    {
                        _tasks[0] = Task.Run(() => RunTaskWithHeartbeat("InfoTask", () => StartInfoTask(_infoTaskChannel.Reader)),
                            _cancellationToken);
                    }
                    else
                    {
                        _tasks[1] = Task.Run(() => RunTaskWithHeartbeat("UpdateConfigurationTask", () => UpdateConfiguration(_agentConfigurationChannel.Reader)),
                            _cancellationToken);
                    }

                    _logger.Warning("Emergency task recovery initiated for {TaskName}", taskName);
                }
                catch
                {
                    // If all else fails, just exit and let the system restart us
                    Environment.Exit(1);
                }
            }
        }
    }

    /// <summary>
    /// Reuses RESTART_DELAY_MAX_MS (30 s) as the poll interval and replaces any slot whose task has
    /// finished in any state.
    /// </summary>
    private async Task MonitorCoreTasks()
    {
        _logger.Information("Core task watchdog monitor started");

        while (!_cancellationToken.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(RESTART_DELAY_MAX_MS, _cancellationToken);

                // Check the status of core tasks
                for (int i = 0; i < _tasks.Length; i++)
                {
                    var task = _tasks[i];
                    // The name is derived from the index, mirroring the fixed slot mapping.
                    var taskName = i == 0 ? "InfoTask" : "UpdateConfigurationTask";

                    _logger.Verbose("Watchdog is evaluating {TaskName}", taskName);

                    // If a task is faulted, try to restart it
                    if (task.IsFaulted || task.IsCompleted || task.IsCanceled)
                    {
                        // IsCompleted is also true for faulted and canceled tasks, so a task that
                        // returned normally qualifies as well.
                        _logger.Warning("Watchdog detected core task {TaskName} in state {State}; attempting recovery", taskName, task.Status);

                        // After this wait, HandleTaskException may already have replaced the slot,
                        // which is why the state is checked again below.
                        await _taskRestartSemaphore.WaitAsync(_cancellationToken);
                        try
                        {
                            // Only restart if still in a non-running state
                            if (_tasks[i].IsFaulted || _tasks[i].IsCompleted || _tasks[i].IsCanceled)
                            {
                                // The for-loop variable is shared across iterations; copying it
                                // keeps the lambda's branch fixed even if Task.Run runs it after i
                                // has moved on.
                                var index = i;
                                _tasks[i] = CreateAndMonitorTask(() => index == 0
                                    ? RunTaskWithHeartbeat("InfoTask", () => StartInfoTask(_infoTaskChannel.Reader))
                                    : RunTaskWithHeartbeat("UpdateConfigurationTask", () => UpdateConfiguration(_agentConfigurationChannel.Reader)),
                                    taskName);

                                _logger.Warning("Watchdog restarted {TaskName}", taskName);
                            }
                        }
                        finally
                        {
                            _taskRestartSemaphore.Release();
                        }
                    }
                }
            }
            catch (OperationCanceledException) when (_cancellationToken.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error in task watchdog monitor; continuing");
                try
                {
                    // The pause keeps a repeating error from spinning the watchdog; cancellation
                    // during it ends the monitor.
                    await Task.Delay(5000, _cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }

        _logger.Information("Core task watchdog monitor shutting down");
    }

    /// <summary>
    /// Null slots fail the property pattern, so this returns false until StartCoreTasks has filled
    /// both slots. A task that finished normally also counts as not running.
    /// </summary>
    public bool AreAllTasksRunning()
    {
        return _tasks.All(t => t is { IsCompleted: false, IsCanceled: false, IsFaulted: false });
    }

    /// <summary>
    /// Reports only that StartCoreTasks ran to its end, not that the tasks are still alive.
    /// </summary>
    public bool CoreTasksStarted()
    {
        return _coreTasksStarted;
    }

    /// <summary>
    /// Mutable per-task backoff counters, stored in _taskFailureStats and updated in place by
    /// CalculateBackoffDelay.
    /// </summary>
    public class TaskFailureStats
    {
        public int ConsecutiveFailures { get; set; }
        public DateTime LastFailure { get; set; }
        public DateTime LastReset { get; set; }
    }
}
