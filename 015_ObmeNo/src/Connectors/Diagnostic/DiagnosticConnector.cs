/*
 * Captures network packets from the configured interfaces into rotating pcap files under the agent
 * data path and uploads each file once it is closed. It also uploads pcap and log files for a time
 * range when asked by a server-side diagnostic_request or by a scheduled window. Configuration
 * arrives through UpdateConfiguration. Start then uploads leftover pcap files, optionally starts
 * continuous capture, handles any pending request and arms the window timers. Packets flow from
 * OnPacketArrival into the current writer, and a periodic timer or a size check queues
 * RotateFileAsync, which closes, uploads and replaces the file. Every upload makes the same three
 * calls: get a presigned target, stream the file, then finalize with a metadata dictionary.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ObmeNo.Configuration;
using ObmeNo.Core;
using ObmeNo.Core.Logging;
using ObmeNo.Models.AppConnect;
using ObmeNo.Models.Realtime;
using PacketDotNet;
using Serilog;
using SharpPcap;
using SharpPcap.LibPcap;

namespace ObmeNo.Connectors.Diagnostic
{
  /// <summary>
  /// These variables are read through ConnectorVariableResolver. The capture settings are resolved
  /// once per capture start in ResolveConfig. capture_enabled, scheduled_windows and
  /// diagnostic_request are resolved again on each configuration update. Numeric settings are
  /// declared as strings with string defaults and parsed with ResolveInt.
  /// </summary>
  [Connector("1.0.6", "DIAGNOSTIC")]
  [ConnectorVariable("network_interface", false, typeof(Models.Realtime.NetworkInterface), "Network Interface", Scope = VariableScope.Both)]
  [ConnectorVariable("rotation_interval_minutes", false, typeof(string), "Rotation Interval (minutes)", DefaultValue = "10", Scope = VariableScope.Both)]
  [ConnectorVariable("max_file_size_mb", false, typeof(string), "Max File Size (MB)", DefaultValue = "200", Scope = VariableScope.Both)]
  [ConnectorVariable("bpf_filter", false, typeof(string), "Packet Filter Expression", Scope = VariableScope.Both)]
  [ConnectorVariable("auto_delete_after_upload", false, typeof(string), "Delete Local Files After Upload",
    Options = new[] { "true|Yes", "false|No" }, DefaultValue = "true", Scope = VariableScope.Both)]
  [ConnectorVariable("max_total_capture_size_mb", false, typeof(string), "Max Total Capture Size (MB, 0 = no limit)",
    DefaultValue = "0", Scope = VariableScope.Both)]
  [ConnectorVariable("capture_enabled", false, typeof(string), "Continuous Capture",
    Options = new[] { "true|Enabled", "false|Disabled" }, DefaultValue = "false", Scope = VariableScope.ServerOnly)]
  [ConnectorVariable("scheduled_windows", false, typeof(string), "Scheduled Collection Windows", Scope = VariableScope.ServerOnly)]
  [ConnectorVariable("diagnostic_request", false, typeof(string), "Diagnostic Request", Scope = VariableScope.ServerOnly)]
  public class DiagnosticConnector : IServiceConnector, IReportsStartOutcome
  {
    // Shared by request, window and state-file parsing so JSON property names bind whatever their
    // casing. The state file is written with default options and read back with these.
    private static readonly JsonSerializerOptions CaseInsensitiveJson = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };

    private AppConnectService _appConnectService;
    private DataAgentConfiguration _dataAgentConfiguration;
    private StartupArgs _startupArgs;

    private readonly ILogger _logger;
    private readonly MonitoringConfiguration _monitoringConfiguration;
    // Cancelled by StopInternalAsync so OnPacketArrival drops packets during teardown. A cancelled
    // source cannot be reset, so StartCaptureAsync disposes it and creates a fresh one.
    private CancellationTokenSource _cancellationTokenSource;
    // Serialises device teardown. StartCaptureAsync takes _startLock and then calls
    // StopInternalAsync, so the two are only ever taken start-then-stop. StopInternalAsync never
    // takes _startLock.
    private readonly SemaphoreSlim _stopLock;
    private readonly SemaphoreSlim _startLock;
    private bool _disposed;
    private readonly StartOutcomeTracker _startOutcome;

    // Capture state
    private readonly List<ILiveDevice> _captureDevices;
    // Guards swapping and closing the writer together with its path, start time and packet-counter
    // reset. A packet write therefore never lands on a writer that is being closed.
    private readonly object _writerLock;
    // Taken with a zero timeout in RotateFileAsync, so an overlapping rotation returns at once
    // instead of waiting.
    private readonly SemaphoreSlim _rotationLock;
    private CaptureFileWriterDevice _currentWriter;
    private string _currentFilePath;
    private DateTime _captureStartTime;
    // Counts packets written to the current file. OpenNewWriter resets it, and it drives the size
    // check on every 1000th packet.
    private int _packetCount;
    private int _rotationScheduled;      // CAS guard: only one rotation task runs at a time
    private long _totalCapturedBytes;    // Running total of closed file sizes; reset to 0 on each StartCaptureAsync()
    private Timer _rotationTimer;
    // Stays null until the first StartCaptureAsync, which is why the other readers use ?. with
    // fallbacks.
    private ConnectorConfig _config;

    // Upload categories
    private const string PcapUploadCategory = "pcap";
    // Both category names also serve as subdirectory names under DataPath and as values of the
    // 'what' field.
    private const string LogUploadCategory = "logs";

    // Tracks the last diagnostic_request ID actioned by this connector
    private string _lastProcessedDiagnosticId;

    // CAS guard: ensures only one TryHandleDiagnosticRequestAsync run is active at a time
    private int _diagnosticRequestInProgress;

    // Per-window timers for scheduled collection windows
    private readonly List<(ScheduledWindow Window, Timer StartTimer, Timer EndTimer)> _scheduledWindowTimers;
    // Protects both _scheduledWindowTimers and _startedWindowIds. Timer callbacks run on pool
    // threads and touch both.
    private readonly object _windowTimersLock;
    // IDs of scheduled windows whose start action has already run; guarded by _windowTimersLock
    private readonly HashSet<string> _startedWindowIds;

    // Creates all locks and collections here so they exist before any Start or UpdateConfiguration
    // call. The other dependencies are stored as given.
    public DiagnosticConnector(AppConnectService appConnectService, DataAgentConfiguration dataAgentConfiguration,
      MonitoringConfiguration monitoringConfiguration, StartupArgs startupArgs, ILogger logger)
    {
      _appConnectService = appConnectService;
      _dataAgentConfiguration = dataAgentConfiguration;
      _startupArgs = startupArgs;
      _logger = logger.ForContext<DiagnosticConnector>() ?? throw new ArgumentNullException(nameof(logger));
      _monitoringConfiguration = monitoringConfiguration;
      _cancellationTokenSource = new CancellationTokenSource();
      _stopLock = new SemaphoreSlim(1, 1);
      _startLock = new SemaphoreSlim(1, 1);
      _startOutcome = new StartOutcomeTracker();
      _captureDevices = new List<ILiveDevice>();
      _writerLock = new object();
      _rotationLock = new SemaphoreSlim(1, 1);
      _scheduledWindowTimers = new List<(ScheduledWindow, Timer, Timer)>();
      _windowTimersLock = new object();
      _startedWindowIds = new HashSet<string>();
    }

    // Reports the tracker's latest outcome. Start sets it, and later capture restarts update it
    // while continuous capture is enabled.
    StartOutcome IReportsStartOutcome.LatestStartOutcome => _startOutcome.Latest;

    // Stays null until the first UpdateConfiguration. While it is null, Start records
    // configuration_missing and returns.
    public ConnectorDto Configuration { get; private set; }

    // Each update re-checks diagnostic_request in the background and rebuilds all window timers
    // from the new value. Capture is not restarted here, so changed capture settings take effect
    // on the next StartCaptureAsync.
    public void UpdateConfiguration(ConnectorDto configuration)
    {
      Configuration = configuration;
      // Run on a thread pool thread so the caller is not blocked by request handling.
      _ = Task.Run(TryHandleDiagnosticRequestAsync);
      // Runs synchronously on the caller's thread and first disposes every timer armed by an
      // earlier update.
      RearmScheduledWindows(configuration);
    }

    // The reported start outcome tracks capture only. It is Started when continuous capture is
    // disabled or opens at least one interface. It is Failed with capture_unavailable when
    // continuous capture cannot start.
    public async Task Start()
    {
      _startOutcome.Starting();
      if (_disposed)
        throw new ObjectDisposedException(nameof(DiagnosticConnector));

      if (Configuration == null)
      {
        _logger.Warning("Diagnostic Connector configuration is not set");
        _startOutcome.Failed("configuration_missing");
        return;
      }

      // Restore the last-actioned ID so a restart does not re-process a request already handled.
      _lastProcessedDiagnosticId = LoadLastProcessedDiagnosticId(Configuration.Token);

      // Snapshot orphaned PCAPs from previous runs before any upload triggers touch the
      // filesystem.
      var orphanedPcaps = SnapshotOrphanedPcapFiles();
      // The upload uses the token captured now and always deletes each file once finalize
      // succeeds, whatever auto_delete_after_upload says. The listing was taken before
      // StartCaptureAsync opens a new file, so the new file is not in it.
      _ = Task.Run(() => UploadOrphanedPcapFilesAsync(Configuration.Token, orphanedPcaps));

      // Defaults to true so a connector with capture disabled still reports Started.
      var captureDidStart = true;
      if (IsContinuousCaptureEnabled(Configuration))
      {
        captureDidStart = await StartCaptureAsync().ConfigureAwait(false);
      }
      else
      {
        _logger.Information("Diagnostic Connector started (continuous capture disabled)");
      }

      // UpdateConfiguration also fires this; the in-progress CAS prevents double-runs.
      _ = Task.Run(TryHandleDiagnosticRequestAsync);
      RearmScheduledWindows(Configuration);

      RecordCaptureOutcome(captureDidStart);
    }

    // Window transitions use this path. It records an outcome only when continuous capture is
    // enabled, so a failed window-only capture leaves the reported outcome unchanged.
    private async Task RestartCaptureAsync()
    {
      var started = await StartCaptureAsync().ConfigureAwait(false);
      if (IsContinuousCaptureEnabled(Configuration))
        RecordCaptureOutcome(started);
    }

    private void RecordCaptureOutcome(bool started)
    {
      if (started)
      {
        _startOutcome.Started();
        return;
      }

      _startOutcome.Failed("capture_unavailable");
    }

    // Clearing the started IDs means a window still in progress counts as not started on the next
    // RearmScheduledWindows, so it is resumed there.
    public async Task Stop()
    {
      _logger.Information("Stopping Diagnostic Connector");
      CancelAllWindowTimers();
      lock (_windowTimersLock)
        _startedWindowIds.Clear();
      await StopInternalAsync().ConfigureAwait(false);
    }

    // Reads diagnostic_request as JSON with id, what, from and to, and validates each field in
    // turn. It then persists the ID and collects pcap files, logs, or both for the range. A
    // trigger arriving while a run is active is dropped rather than queued. A request that changes
    // during a run is therefore only seen on a later trigger.
    private async Task TryHandleDiagnosticRequestAsync()
    {
      // Sets the flag from 0 to 1 atomically. Any other prior value means another run holds it.
      if (Interlocked.CompareExchange(ref _diagnosticRequestInProgress, 1, 0) != 0)
      {
        _logger.Debug("Diagnostic request handling already in progress, skipping concurrent trigger");
        return;
      }

      try
      {
        if (Configuration == null) return;

        var resolver = new ConnectorVariableResolver(Configuration, _logger);
        var rawRequest = resolver.ResolveString("diagnostic_request", null);
        if (string.IsNullOrWhiteSpace(rawRequest)) return;

        DiagnosticRequest request;
        try
        {
          request = JsonSerializer.Deserialize<DiagnosticRequest>(rawRequest, CaseInsensitiveJson);
        }
        catch (Exception ex)
        {
          _logger.Error(ex, "Failed to deserialize diagnostic_request variable");
          return;
        }

        if (request == null || string.IsNullOrWhiteSpace(request.Id))
        {
          _logger.Warning("diagnostic_request variable is present but has no id, skipping");
          return;
        }

        // The ID comes from memory or from the state file. For example, after request r1 is
        // handled, a configuration update carrying the same r1 stops here.
        if (request.Id == _lastProcessedDiagnosticId)
        {
          _logger.Debug("Skipping diagnostic_request {Id}, already processed", request.Id);
          return;
        }

        if (string.IsNullOrWhiteSpace(request.What))
        {
          _logger.Warning("diagnostic_request {Id} has no 'what' field, skipping", request.Id);
          return;
        }

        // With RoundtripKind, a trailing Z gives a Utc value and a string without a zone gives
        // Unspecified. Later comparisons with the UTC file times use ticks only and ignore Kind.
        if (!DateTime.TryParse(request.From, null, DateTimeStyles.RoundtripKind, out var from))
        {
          _logger.Warning("diagnostic_request {Id} has invalid or missing 'from' date: {Value}", request.Id, request.From);
          return;
        }

        if (!DateTime.TryParse(request.To, null, DateTimeStyles.RoundtripKind, out var to))
        {
          _logger.Warning("diagnostic_request {Id} has invalid or missing 'to' date: {Value}", request.Id, request.To);
          return;
        }

        // The token names the state file and authorises every upload, so nothing proceeds without
        // it.
        var token = Configuration.Token;
        if (string.IsNullOrWhiteSpace(token))
        {
          _logger.Warning("diagnostic_request {Id} cannot be processed, connector token is not available", request.Id);
          return;
        }

        // Mark processed before collection starts so an agent restart mid-run does not
        // re-process the request.
        _lastProcessedDiagnosticId = request.Id;
        // If this write fails, the in-memory ID still blocks repeats until the process restarts.
        PersistLastProcessedDiagnosticId(token, request.Id);

        _logger.Information("Processing diagnostic_request {Id}: what={What}, from={From}, to={To}",
          request.Id, request.What, from, to);

        var tasks = new List<Task>();
        // Lowercasing lets values such as PCAP or Both match the lowercase categories.
        var what = request.What.ToLowerInvariant();
        if (what == PcapUploadCategory || what == "both")
          tasks.Add(CollectPcapRangeAsync(token, from, to));
        if (what == LogUploadCategory || what == "both")
          tasks.Add(CollectLogsAsync(token, from, to));

        // The ID is already persisted at this point, so a request with an unknown 'what' is not
        // reconsidered later.
        if (tasks.Count == 0)
        {
          _logger.Warning("diagnostic_request {Id} has unrecognized 'what' value '{What}', expected pcap, logs, or both",
            request.Id, request.What);
          return;
        }

        try
        {
          // Pcap and log collection run concurrently for "both". Each collector catches its
          // per-file upload errors itself.
          await Task.WhenAll(tasks).ConfigureAwait(false);
          _logger.Information("Completed diagnostic_request {Id}", request.Id);
        }
        catch (Exception ex)
        {
          _logger.Error(ex, "diagnostic_request {Id} failed after ID was persisted, request will not be retried on next restart", request.Id);
        }
      }
      finally
      {
        // Cleared in finally so any early return or exception re-enables handling.
        Interlocked.Exchange(ref _diagnosticRequestInProgress, 0);
      }
    }

    // Rebuilds all window timers from scheduled_windows, a JSON array of id, what, startAt and
    // endAt. Windows already over are skipped. Each remaining window gets a one-shot end timer
    // and, if it has not begun, a one-shot start timer. Old timers are cancelled first, so bad
    // JSON leaves no windows armed.
    private void RearmScheduledWindows(ConnectorDto configuration)
    {
      CancelAllWindowTimers();

      var resolver = new ConnectorVariableResolver(configuration, _logger);
      var raw = resolver.ResolveString("scheduled_windows", null);
      if (string.IsNullOrWhiteSpace(raw)) return;

      List<ScheduledWindow> windows;
      try
      {
        windows = JsonSerializer.Deserialize<List<ScheduledWindow>>(raw, CaseInsensitiveJson);
      }
      catch (Exception ex)
      {
        _logger.Error(ex, "Failed to deserialize scheduled_windows");
        return;
      }

      // A null or empty list leaves no windows armed.
      if (windows is not { Count: > 0 }) return;

      var now = DateTime.UtcNow;
      foreach (var window in windows)
      {
        if (window.EndAt <= now)
        {
          _logger.Debug("Skipping elapsed scheduled window {WindowId}", window.Id);
          continue;
        }

        // Fire resume immediately if the window is already in progress and its start has not run yet
        bool alreadyStarted;
        // HashSet.Add returns false when the ID is already recorded. The first rearm inside a
        // running window adds the ID, so alreadyStarted is false and a resume fires. A later rearm
        // of the same window finds the ID, so no second resume fires.
        lock (_windowTimersLock)
          alreadyStarted = window.StartAt <= now && !_startedWindowIds.Add(window.Id);
        if (window.StartAt <= now && !alreadyStarted)
        {
          _logger.Information("Resuming active scheduled window {WindowId} (started {StartAt})", window.Id, window.StartAt);
          _ = Task.Run(() => OnWindowStart(window, isResume: true));
        }

        // A window that has begun gets no start timer, because its start was handled by the resume
        // above or by an earlier run. A window due in 90 seconds gets a 90000 ms delay.
        var startFireIn = window.StartAt <= now ? System.Threading.Timeout.InfiniteTimeSpan : window.StartAt - now;
        var endFireIn = window.EndAt - now;

        // A due time of -1 disables the timer, and a period of -1 makes it fire only once.
        var startTimer = new Timer(
          _ =>
          {
            // Recording the ID before starting stops a later rearm in the same window from firing
            // a resume.
            lock (_windowTimersLock)
              _startedWindowIds.Add(window.Id);
            _ = Task.Run(() => OnWindowStart(window, isResume: false));
          },
          null,
          startFireIn == System.Threading.Timeout.InfiniteTimeSpan ? -1L : (long)startFireIn.TotalMilliseconds,
          -1L);

        // This timer is always armed, because windows with EndAt at or before now were skipped
        // above.
        var endTimer = new Timer(
          _ => _ = Task.Run(() => OnWindowEnd(window)),
          null,
          (long)endFireIn.TotalMilliseconds,
          -1L);

        lock (_windowTimersLock)
          _scheduledWindowTimers.Add((window, startTimer, endTimer));

        _logger.Information("Armed scheduled window {WindowId}: {What} from {Start} to {End}",
          window.Id, window.What, window.StartAt, window.EndAt);
      }
    }

    // Only pcap and both windows start anything, and a logs-only window does its work at the end.
    // On resume, the pcap files written since the window began are uploaded first.
    // RestartCaptureAsync then stops any current capture, uploading its file, and opens a new one.
    private async Task OnWindowStart(ScheduledWindow window, bool isResume)
    {
      var what = window.What?.ToLowerInvariant();
      if (what is null)
      {
        _logger.Warning("Scheduled window {WindowId} has no 'what' field, skipping", window.Id);
        return;
      }

      if (what != PcapUploadCategory && what != "both")
      {
        _logger.Debug("Scheduled window {WindowId} start: no capture action for what={What}", window.Id, window.What);
        return;
      }

      _logger.Information("Scheduled window {WindowId} {Action}, starting PCAP capture", window.Id, isResume ? "resuming" : "starting");

      if (isResume)
      {
        // Agent restarted mid-window — upload files from the already-elapsed portion before restarting.
        var resumeToken = Configuration?.Token;
        if (!string.IsNullOrWhiteSpace(resumeToken))
        {
          try
          {
            // CollectPcapRangeAsync skips the file currently being written, which the following
            // restart closes and uploads.
            await CollectPcapRangeAsync(resumeToken, window.StartAt, DateTime.UtcNow).ConfigureAwait(false);
          }
          catch (Exception ex)
          {
            _logger.Error(ex, "Failed to upload partial PCAP files during resume for window {WindowId}", window.Id);
          }
        }
        else
        {
          _logger.Warning("Cannot upload partial PCAP files during resume for window {WindowId}, token not available", window.Id);
        }
      }

      try
      {
        // Capture starts with the interface settings of the current configuration, whether or not
        // capture_enabled is set.
        await RestartCaptureAsync().ConfigureAwait(false);
      }
      catch (Exception ex)
      {
        _logger.Error(ex, "Failed to start PCAP capture for window {WindowId}", window.Id);
      }
    }

    // At the end, pcap windows stop capture, which closes and uploads the current file, and
    // continuous capture is restarted if enabled. Logs from window start to end are uploaded
    // alongside. After both finish, the window's timers are disposed and its started ID is
    // forgotten.
    private async Task OnWindowEnd(ScheduledWindow window)
    {
      _logger.Information("Scheduled window {WindowId} ending, uploading: {What}", window.Id, window.What);

      var token = Configuration?.Token;
      if (string.IsNullOrWhiteSpace(token))
      {
        _logger.Warning("Cannot finalize window {WindowId}, connector token is not available", window.Id);
        return;
      }

      var what = window.What?.ToLowerInvariant();
      if (what is null)
      {
        _logger.Warning("Scheduled window {WindowId} has no 'what' field, skipping", window.Id);
        return;
      }

      // Run each upload category independently so that a failure in one (e.g. log upload)
      // does not silently skip the other (e.g. PCAP upload).
      var tasks = new List<Task>();

      // Files rotated during the window were already uploaded at rotation, so only the open file
      // is handled here.
      if (what == PcapUploadCategory || what == "both")
      {
        // Always stop/rotate/upload the current capture file — even if the window capture was
         // the continuous capture instance (window.What == "pcap" or "both").
         tasks.Add(Task.Run(async () =>
         {
           try { await StopInternalAsync().ConfigureAwait(false); }
          catch (Exception ex) { _logger.Error(ex, "Failed to stop PCAP capture for window {WindowId}", window.Id); }

          // Configuration is re-read at this point, so a capture_enabled change made during the
          // window is honoured.
          if (IsContinuousCaptureEnabled(Configuration))
          {
            _logger.Information("Scheduled window {WindowId} ended, restarting continuous capture", window.Id);
            try { await RestartCaptureAsync().ConfigureAwait(false); }
            catch (Exception ex) { _logger.Error(ex, "Failed to restart continuous capture after window {WindowId}", window.Id); }
          }
         }));
      }

      if (what == LogUploadCategory || what == "both")
        tasks.Add(CollectLogsAsync(token, window.StartAt, window.EndAt));

      // With no tasks, WhenAll completes at once and the timer cleanup below still runs.
      if (tasks.Count == 0)
      {
        _logger.Warning("Scheduled window {WindowId} has unrecognized 'what' value '{What}', expected pcap, logs, or both",
          window.Id, window.What);
      }

      await Task.WhenAll(tasks).ConfigureAwait(false);

      lock (_windowTimersLock)
      {
        var entry = _scheduledWindowTimers.FirstOrDefault(e => e.Window.Id == window.Id);
        // The tuple equals default when no entry matches, for example after a rearm or Stop
        // already cleared the list.
        if (entry != default)
        {
          entry.StartTimer.Dispose();
          entry.EndTimer.Dispose();
          _scheduledWindowTimers.Remove(entry);
        }
        _startedWindowIds.Remove(window.Id);
      }
    }

    // Disposes and forgets every armed timer but keeps _startedWindowIds. RearmScheduledWindows
    // relies on those IDs to avoid resuming a window twice.
    private void CancelAllWindowTimers()
    {
      lock (_windowTimersLock)
      {
        foreach (var (_, startTimer, endTimer) in _scheduledWindowTimers)
        {
          startTimer.Dispose();
          endTimer.Dispose();
        }
        _scheduledWindowTimers.Clear();
      }
    }

    // Picks pcap files whose write span overlaps the range: last written at or after from, and
    // created at or before to. For a 10:00–11:00 range, a file created at 09:55 and last written
    // at 10:05 qualifies, while one created at 11:05 does not. Files upload one at a time, oldest
    // first, with a packet count of 0. Deletion follows auto_delete_after_upload and is false
    // before any capture has started.
    private async Task CollectPcapRangeAsync(string token, DateTime from, DateTime to)
    {
      var diagDir = Path.Combine(_dataAgentConfiguration.DataPath, PcapUploadCategory);

      if (!Directory.Exists(diagDir))
      {
        _logger.Information("No PCAP directory found, continuous capture may not have been active during the requested range");
        return;
      }

      // The path is read once. The file being written is skipped so it is not uploaded while still
      // open.
      var activeFilePath = _currentFilePath;
      var pcapFiles = Directory.GetFiles(diagDir, "*.pcap")
        .Select(f => new FileInfo(f))
        .Where(f => f.LastWriteTimeUtc >= from && f.CreationTimeUtc <= to)
        .Where(f => !string.Equals(f.FullName, activeFilePath, StringComparison.OrdinalIgnoreCase))
        .OrderBy(f => f.CreationTimeUtc)
        .ToList();

      if (pcapFiles.Count == 0)
      {
        _logger.Information("No PCAP files found for range {From} to {To}", from, to);
        return;
      }

      foreach (var file in pcapFiles)
      {
        var fileMetadata = new PcapUploadMetadata(
          FileName: file.Name,
          StartedAt: file.CreationTimeUtc,
          FinishedAt: file.LastWriteTimeUtc,
          NetworkInterfaces: _config?.InterfaceNames.ToList() ?? new List<string>(),
          FileSizeBytes: file.Length,
          PacketCount: 0);

        try
        {
          // deleteAfterUpload mirrors auto_delete_after_upload.
          await UploadPcapFileAsync(token, file.FullName, fileMetadata, _config?.AutoDeleteAfterUpload ?? false).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
          _logger.Error(ex, "Failed to upload PCAP file {File} for on-demand collect", file.FullName);
        }
      }
    }

    // Lists every pcap file present at call time, oldest first. The list is empty when the
    // directory does not exist.
    private List<FileInfo> SnapshotOrphanedPcapFiles()
    {
      var diagDir = Path.Combine(_dataAgentConfiguration.DataPath, PcapUploadCategory);
      if (!Directory.Exists(diagDir))
        return new List<FileInfo>();

      return Directory.GetFiles(diagDir, "*.pcap")
        .Select(f => new FileInfo(f))
        .OrderBy(f => f.CreationTimeUtc)
        .ToList();
    }

    // A file that fails keeps its local copy and is picked up again by the next Start's snapshot.
    private async Task UploadOrphanedPcapFilesAsync(string token, List<FileInfo> files)
    {
      if (string.IsNullOrWhiteSpace(token) || files.Count == 0)
        return;

      _logger.Information("Found {Count} orphaned PCAP file(s) from previous run, uploading", files.Count);

      foreach (var file in files)
      {
        var fileMetadata = new PcapUploadMetadata(
          FileName: file.Name,
          StartedAt: file.CreationTimeUtc,
          FinishedAt: file.LastWriteTimeUtc,
          NetworkInterfaces: _config?.InterfaceNames.ToList() ?? new List<string>(),
          FileSizeBytes: file.Length,
          PacketCount: 0);

        try
        {
          await UploadPcapFileAsync(token, file.FullName, fileMetadata, deleteAfterUpload: true).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
          _logger.Warning(ex, "Failed to upload orphaned PCAP file {File}; will retry on next start", file.FullName);
        }
      }
    }

    // Does nothing when log uploads are disabled in monitoring settings. DiagnosticLogFileSelector
    // chooses files for the range, and each selected file is uploaded with the requested range as
    // its metadata, not its own timestamps. Log files are never deleted locally.
    private async Task CollectLogsAsync(string token, DateTime from, DateTime to)
    {
      if (_monitoringConfiguration.DisableLogUploads)
      {
        _logger.Information("Diagnostic log uploads are disabled by agent settings; skipping");
        return;
      }

      var logsPath = Path.Combine(_dataAgentConfiguration.DataPath, LogUploadCategory);
      if (!Directory.Exists(logsPath))
      {
        _logger.Warning("Log directory not found at {LogsPath}", logsPath);
        return;
      }

      var selectedLogs = DiagnosticLogFileSelector.SelectForRange(logsPath, from, to);
      if (selectedLogs.Count == 0)
      {
        _logger.Information("No log files found for range {From} to {To}", from, to);
        return;
      }

      foreach (var file in selectedLogs)
      {
        try
        {
          await UploadLogFileAsync(token, file.FullName, from, to).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
          _logger.Error(ex, "Failed to upload log file {File}", file.FullName);
        }
      }
    }

    // Makes three calls in order: presigned target, streamed upload, then finalize. A null target
    // returns without uploading. Exceptions from the first two calls reach the caller, which logs
    // them. Deletion happens only when requested and finalize succeeded.
    private async Task UploadPcapFileAsync(string token, string filePath, PcapUploadMetadata metadata, bool deleteAfterUpload = false)
    {
      // The local file name is sanitised before it is used in the object name.
      var tempUpload = await _appConnectService.GetDiagnosticTempUpload(
          token, PcapUploadCategory, Core.S3FileNameSanitizer.SanitizeForS3(Path.GetFileName(filePath)), "application/vnd.tcpdump.pcap")
        .ConfigureAwait(false);
      if (tempUpload == null)
      {
        _logger.Warning("Failed to obtain presigned upload URL for PCAP {FilePath}", filePath);
        return;
      }

      await _appConnectService.UploadFileToPresignedUrlByStream(tempUpload.URL, filePath, "application/vnd.tcpdump.pcap")
        .ConfigureAwait(false);

      var metadataDictionary = BuildPcapUploadMetadata(tempUpload.ObjectKey, metadata);
      try
      {
        await _appConnectService.FinalizeDiagnosticUploadAsync(token, PcapUploadCategory, tempUpload.ObjectKey, metadataDictionary).ConfigureAwait(false);
      }
      catch (Exception ex)
      {
        // The local file is only safe to delete after the server has recorded
        // the diagnostic object, otherwise an orphaned local file is the only
        // remaining evidence that an upload happened.
        _logger.Warning(ex, "PCAP finalize failed for {ObjectKey}; retaining local file {FilePath} for retry", tempUpload.ObjectKey, filePath);
        return;
      }

      if (deleteAfterUpload)
      {
        try { File.Delete(filePath); _logger.Information("Uploaded and deleted PCAP file {FilePath}", filePath); }
        catch (Exception ex) { _logger.Warning(ex, "Uploaded PCAP file {FilePath}, but failed to delete local file", filePath); }
      }
      else
      {
        _logger.Information("Uploaded PCAP file {FilePath}", filePath);
      }
    }

    // Follows the same three steps as the pcap upload. The file size is read before streaming and
    // reported in the finalize metadata.
    private async Task UploadLogFileAsync(string token, string filePath, DateTime from, DateTime to)
    {
      var tempUpload = await _appConnectService.GetDiagnosticTempUpload(
          token, LogUploadCategory, Core.S3FileNameSanitizer.SanitizeForS3(Path.GetFileName(filePath)), "text/plain")
        .ConfigureAwait(false);
      if (tempUpload == null)
      {
        _logger.Warning("Failed to obtain presigned upload URL for log file {FilePath}", filePath);
        return;
      }

      var metadata = BuildLogUploadMetadata(tempUpload.ObjectKey, Path.GetFileName(filePath), from, to, new FileInfo(filePath).Length);
      await _appConnectService.UploadFileToPresignedUrlByStream(tempUpload.URL, filePath, "text/plain").ConfigureAwait(false);
      try
      {
        await _appConnectService.FinalizeDiagnosticUploadAsync(token, LogUploadCategory, tempUpload.ObjectKey, metadata).ConfigureAwait(false);
      }
      catch (Exception ex)
      {
        _logger.Warning(ex, "Log finalize failed for {ObjectKey}", tempUpload.ObjectKey);
        return;
      }

      _logger.Information("Uploaded log file {FilePath}", filePath);
    }

    // The dictionary keys are the names sent with finalize. Values are stored unconverted, so the
    // DateTime and list objects go to the serializer as they are.
    internal static Dictionary<string, object> BuildPcapUploadMetadata(string objectKey, PcapUploadMetadata metadata)
    {
      return new Dictionary<string, object>
      {
        ["objectKey"] = objectKey,
        ["fileName"] = metadata.FileName,
        ["startedAt"] = metadata.StartedAt,
        ["finishedAt"] = metadata.FinishedAt,
        ["networkInterfaces"] = metadata.NetworkInterfaces,
        ["fileSizeBytes"] = metadata.FileSizeBytes,
        ["packetCount"] = metadata.PacketCount
      };
    }

    // Mirrors the pcap builder with the collected range in place of capture times and no packet
    // count.
    internal static Dictionary<string, object> BuildLogUploadMetadata(string objectKey, string fileName, DateTime collectedFrom, DateTime collectedTo, long fileSizeBytes)
    {
      return new Dictionary<string, object>
      {
        ["objectKey"] = objectKey,
        ["fileName"] = fileName,
        ["collectedFrom"] = collectedFrom,
        ["collectedTo"] = collectedTo,
        ["fileSizeBytes"] = fileSizeBytes
      };
    }

    // Returns false when no interfaces are configured, none could be opened, or any step throws.
    // It returns true once every opened device is capturing. The whole sequence holds _startLock,
    // so concurrent starts from windows and Start run one after another.
    private async Task<bool> StartCaptureAsync()
    {
      await _startLock.WaitAsync().ConfigureAwait(false);
      try
      {
        // Stop any existing capture
        await StopInternalAsync().ConfigureAwait(false);
        // StopInternalAsync has just cancelled the old source, so it is replaced here.
        _cancellationTokenSource.Dispose();
        _cancellationTokenSource = new CancellationTokenSource();
        // Resets the total so max_total_capture_size_mb counts only files closed in this capture
        // run.
        Interlocked.Exchange(ref _totalCapturedBytes, 0);

        // _config caches resolved settings so the rotation and packet arrival callbacks
        // do not re-read the variable resolver in the hot path.
        _config = ResolveConfig();

        if (_config.InterfaceNames.Length == 0)
        {
          _logger.Warning("Diagnostic Connector has no network interfaces configured");
          return false;
        }

        var outputPath = Path.Combine(_dataAgentConfiguration.DataPath, PcapUploadCategory);
        Directory.CreateDirectory(outputPath);

        // Only interfaces that opened successfully are added to _captureDevices.
        OpenDevices(_config);

        if (_captureDevices.Count == 0)
        {
          _logger.Warning("Diagnostic Connector could not open any configured network interfaces, capture not started");
          return false;
        }

        // The writer opens before StartCapture so the first packets already have a file to land
        // in.
        OpenNewWriter(outputPath);

        foreach (var device in _captureDevices)
          device.StartCapture();

        StartRotationTimer(_config.RotationIntervalMinutes);

        _logger.Information("PCAP capture started on {Interfaces} (filter: {Filter}, rotation: {RotationMin}m, maxFile: {MaxFileMb}MB, maxTotal: {MaxTotalMb}MB, autoDelete: {AutoDelete})",
          string.Join(", ", _config.InterfaceNames),
          string.IsNullOrWhiteSpace(_config.BpfFilter) ? "none" : _config.BpfFilter,
          _config.RotationIntervalMinutes, _config.MaxFileSizeMb, _config.MaxTotalCaptureSizeBytes == 0 ? "unlimited" : (_config.MaxTotalCaptureSizeBytes / 1024 / 1024).ToString(), _config.AutoDeleteAfterUpload);
        return true;
      }
      catch (Exception ex)
      {
        _logger.Error(ex, "Failed to start PCAP capture");
        // Closes any devices opened before the failure and uploads a writer if one was created.
        await StopInternalAsync().ConfigureAwait(false);
        return false;
      }
      finally
      {
        _startLock.Release();
      }
    }

    // Tears down in order: rotation timer, cancellation, then detaching, stopping, closing and
    // disposing each device under _stopLock. After that, outside the lock, the current file is
    // closed and uploaded. With nothing running it does no device work, and the file step finds no
    // path and returns.
    private async Task StopInternalAsync()
    {
      await _stopLock.WaitAsync().ConfigureAwait(false);
      try
      {
        // Stop rotation timer
        if (_rotationTimer != null)
        {
          // Changing the timer to Infinite stops further ticks before it is disposed.
          _rotationTimer.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
          await _rotationTimer.DisposeAsync().ConfigureAwait(false);
          _rotationTimer = null;
        }

        // Signal OnPacketArrival to stop observing new packets before the devices are closed.
        try { await _cancellationTokenSource.CancelAsync().ConfigureAwait(false); }
        catch (ObjectDisposedException) { /* disposed externally */ }

        // The list is copied and then cleared so a rotation that starts now sees zero devices and
        // returns early.
        var devices = _captureDevices.ToList();
        _captureDevices.Clear();

        foreach (var device in devices)
        {
          // The handler is detached before StopCapture so no further packets reach this instance
          // from the closed device.
          device.OnPacketArrival -= OnPacketArrival;
          try { device.StopCapture(); }
          catch (Exception ex) { _logger.Warning(ex, "Error stopping capture device {Device}", device.Name); }

          try { device.Close(); }
          catch (Exception ex) { _logger.Warning(ex, "Error closing capture device {Device}", device.Name); }

          try { device.Dispose(); }
          catch (Exception ex) { _logger.Warning(ex, "Error disposing capture device {Device}", device.Name); }
        }
      }
      finally
      {
        _stopLock.Release();
      }

      // The file upload runs after the stop lock is released, so network time does not block
      // another teardown.
      await CloseAndUploadCurrentFileAsync().ConfigureAwait(false);
    }

    // A second call returns at once. Stop performs the full shutdown, including the final file
    // upload, before the locks are disposed.
    public async ValueTask DisposeAsync()
    {
      if (_disposed) return;
      await Stop().ConfigureAwait(false);
      _cancellationTokenSource.Dispose();
      _rotationLock.Dispose();
      _stopLock.Dispose();
      _disposed = true;
    }

    // Matches each configured name against the available devices by name, ignoring case, or by MAC
    // address. Each match opens in promiscuous mode with a 1000 ms read timeout. A
    // permission-denied PcapException skips that interface. Other exceptions reach
    // StartCaptureAsync's catch. The filter is set only after a successful open.
    private void OpenDevices(ConnectorConfig config)
    {
      var availableDevices = CaptureDeviceList.New();
      foreach (var name in config.InterfaceNames)
      {
        var match = availableDevices.FirstOrDefault(d =>
          string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase) ||
          MacMatches(d.MacAddress, name));

        if (match == null)
        {
          _logger.Warning("Network interface {Interface} not found, skipping. Available: {Devices}",
            name, DescribeAvailableDevices(availableDevices));
          continue;
        }

        try
        {
          match.Open(DeviceModes.Promiscuous, 1000);
        }
        catch (PcapException ex) when (ex.Message.Contains("PermissionDenied"))
        {
          _logger.Warning("Cannot open {Interface} for PCAP capture: permission denied. " +
            "On Windows, install npcap and run as Administrator. " +
            "On Linux/macOS, run as root or grant cap_net_raw to the process.", name);
          continue;
        }

        if (!string.IsNullOrWhiteSpace(config.BpfFilter))
          match.Filter = config.BpfFilter;

        match.OnPacketArrival += OnPacketArrival;
        _captureDevices.Add(match);
      }
    }

    // MAC strings from .NET NetworkInformation (macOS) use colons (AA:BB:CC:DD:EE:FF);
    // SharpPcap's MacAddress.ToString() omits them. Normalise both sides before comparing.
    private static bool MacMatches(PhysicalAddress deviceMac, string candidate)
    {
      // A device without a MAC never matches. After normalising, a lowercase colon-separated form
      // and an uppercase form without separators compare equal.
      if (deviceMac == null) return false;
      return string.Equals(NormalizeMac(deviceMac.ToString()), NormalizeMac(candidate), StringComparison.Ordinal);
    }

    // Keeps only letters and digits, uppercased, so colons and dashes are dropped.
    private static string NormalizeMac(string mac)
    {
      var sb = new StringBuilder(mac.Length);
      foreach (var c in mac)
        if (char.IsLetterOrDigit(c)) sb.Append(char.ToUpperInvariant(c));
      return sb.ToString();
    }

    // Returns false for a null configuration and when the variable is absent.
    private bool IsContinuousCaptureEnabled(ConnectorDto configuration)
    {
      if (configuration == null) return false;
      var resolver = new ConnectorVariableResolver(configuration, _logger);
      return resolver.ResolveBool("capture_enabled", false);
    }

    // Persists the last actioned diagnostic_request.id in a local state file so a restart
    // does not re-trigger collection for a request we already uploaded.
    private string LoadLastProcessedDiagnosticId(string token)
    {
      // The state file is named per token, so each connector token keeps its own last ID. An empty
      // token, a missing file or unreadable JSON all mean nothing was processed.
      if (string.IsNullOrWhiteSpace(token)) return null;
      try
      {
        var statePath = Path.Combine(_dataAgentConfiguration.DataPath, $"diagnostic_state_{token}.json");
        if (!File.Exists(statePath)) return null;
        var json = File.ReadAllText(statePath);
        var state = JsonSerializer.Deserialize<DiagnosticState>(json, CaseInsensitiveJson);
        return state?.LastRequestId;
      }
      catch (Exception ex)
      {
        _logger.Warning(ex, "Failed to read diagnostic state file, treating as no prior state");
        return null;
      }
    }

    private void PersistLastProcessedDiagnosticId(string token, string requestId)
    {
      try
      {
        // A failure is only logged. The in-memory ID still prevents repeats during this run.
        var statePath = Path.Combine(_dataAgentConfiguration.DataPath, $"diagnostic_state_{token}.json");
        // Atomic write via temp+move so a hard restart mid-write does not leave a partial file.
        var tmpPath = $"{statePath}.tmp";
        // Written with default options, so the property is named LastRequestId. It is read back
        // case-insensitively.
        File.WriteAllText(tmpPath, JsonSerializer.Serialize(new DiagnosticState(requestId)));
        File.Move(tmpPath, statePath, overwrite: true);
      }
      catch (Exception ex)
      {
        _logger.Warning(ex, "Failed to write diagnostic state file, restart may re-process request {Id}", requestId);
      }
    }

    private static string DescribeAvailableDevices(IEnumerable<ICaptureDevice> devices)
    {
      // Surfaced in the warning above so the operator can see the correct value
      // to enter in the network_interface variable when they get it wrong.
      var sb = new StringBuilder();
      foreach (var d in devices)
      {
        if (sb.Length > 0) sb.Append("; ");
        sb.Append($"{d.Name} (MAC:{d.MacAddress?.ToString() ?? "N/A"})");
      }
      // An empty device list yields "none detected" rather than an empty string in the warning.
      return sb.Length > 0 ? sb.ToString() : "none detected";
    }

    // Runs on the capture threads of every opened device. Packets arriving after cancellation, or
    // while no writer is open between a close and the next open, are not written. The counter
    // increments outside the writer lock.
    private void OnPacketArrival(object sender, PacketCapture e)
    {
      if (_cancellationTokenSource.Token.IsCancellationRequested) return;

      lock (_writerLock)
      {
        _currentWriter?.Write(e.GetPacket());
      }

      var count = Interlocked.Increment(ref _packetCount);
      var filePath = _currentFilePath;

      // Size check on every 1000th packet; use the resolved max_file_size_mb cached at
      // StartCaptureAsync so the callback does not re-resolve variables in the hot path.
      // Guard against rotation race: if the file was deleted between read and
      // close, FileNotFoundException is expected and safe to swallow.
      if (count % 1000 == 0 && filePath != null && _config != null)
      {
        try
        {
          var fileSize = new FileInfo(filePath).Length;
          // The 1024L literal makes the multiplication long, so large MB values do not overflow
          // int.
          if (fileSize > _config.MaxFileSizeMb * 1024L * 1024)
            ScheduleRotation();
        }
        catch (FileNotFoundException) { /* file deleted by concurrent rotation, safe to ignore */ }
      }
    }

    // Zero or negative intervals are clamped to one minute. The timer is periodic, so 10 fires
    // every ten minutes from start.
    private void StartRotationTimer(int intervalMinutes)
    {
      var interval = TimeSpan.FromMinutes(Math.Max(1, intervalMinutes));
      _rotationTimer = new Timer(_ => ScheduleRotation(), null, interval, interval);
    }

    // Fire-and-forget rotation. _rotationScheduled ensures only one task is queued at a
    // time — a new call while one is already in flight is a no-op.
    private void ScheduleRotation()
    {
      // The flag is cleared in the task's finally, so a failed rotation does not block later ones.
      if (Interlocked.CompareExchange(ref _rotationScheduled, 1, 0) != 0)
        return;

      _ = Task.Run(async () =>
      {
        try { await RotateFileAsync().ConfigureAwait(false); }
        catch (Exception ex) { _logger.Error(ex, "Error rotating PCAP file"); }
        finally { Interlocked.Exchange(ref _rotationScheduled, 0); }
      });
    }

    // Returns at once when capture is stopped or another rotation holds the lock. Otherwise it
    // closes and uploads the current file, then checks the total limit. If the limit is reached,
    // for example 500 MB with 524288000 bytes now closed, capture stops in the background and no
    // new writer opens. If not, it opens the next file.
    private async Task RotateFileAsync()
    {
      if (_captureDevices.Count == 0) return;

      // Prevent concurrent rotation (timer-based and file-size-based can overlap)
      var lockAcquired = await _rotationLock.WaitAsync(0).ConfigureAwait(false);
      if (!lockAcquired) return;

      try
      {
        var outputPath = Path.Combine(_dataAgentConfiguration.DataPath, PcapUploadCategory);

        await CloseAndUploadCurrentFileAsync().ConfigureAwait(false);

        // A limit of 0 means unlimited and skips the check.
        if (_config?.MaxTotalCaptureSizeBytes > 0 &&
            Interlocked.Read(ref _totalCapturedBytes) >= _config.MaxTotalCaptureSizeBytes)
        {
          _logger.Information("Total capture size limit reached ({LimitMb} MB), stopping capture",
                              _config.MaxTotalCaptureSizeBytes / 1024 / 1024);
          _ = Task.Run(async () =>
          {
            try { await StopInternalAsync().ConfigureAwait(false); }
            catch (Exception ex) { _logger.Error(ex, "Error stopping capture after size limit reached"); }
          });
          return;
        }

        OpenNewWriter(outputPath);
      }
      finally
      {
        _rotationLock.Release();
      }
    }

    // Under the writer lock it snapshots path, start time and packet count, then closes the
    // writer. The size is read from the closed file. The size is added to the running total before
    // the token check, so it counts toward the limit even when the upload is skipped. Deletion
    // follows auto_delete_after_upload.
    private async Task CloseAndUploadCurrentFileAsync()
    {
      string fileToUpload;
      PcapUploadMetadata metadata;

      lock (_writerLock)
      {
        fileToUpload = _currentFilePath;
        var startTime = _captureStartTime;
        var packetCount = _packetCount;
        var networkInterfaces = _config?.InterfaceNames.ToList() ?? new List<string>();

        _currentWriter?.Close();
        _currentWriter?.Dispose();
        _currentWriter = null;
        _currentFilePath = null;

        metadata = new PcapUploadMetadata(
          FileName: fileToUpload != null ? Path.GetFileName(fileToUpload) : string.Empty,
          StartedAt: startTime,
          FinishedAt: DateTime.UtcNow,
          NetworkInterfaces: networkInterfaces,
          FileSizeBytes: fileToUpload != null ? new FileInfo(fileToUpload).Length : 0,
          PacketCount: packetCount);
      }

      // The path is null when no writer was open, for example on a stop with no capture running.
      if (fileToUpload == null || !File.Exists(fileToUpload)) return;

      // Track cumulative bytes
      Interlocked.Add(ref _totalCapturedBytes, metadata.FileSizeBytes);

      var token = Configuration?.Token;
      if (string.IsNullOrWhiteSpace(token))
      {
        _logger.Warning("Cannot upload PCAP file - connector token is not available");
        return;
      }

      try
      {
        await UploadPcapFileAsync(token, fileToUpload, metadata, _config?.AutoDeleteAfterUpload ?? false).ConfigureAwait(false);
      }
      catch (Exception ex)
      {
        _logger.Error(ex, "Failed to upload PCAP file {FilePath}", fileToUpload);
      }
    }

    // All file settings resolved eagerly in StartCaptureAsync — no variable lookups
    // in the rotation or packet arrival hot path.
    private ConnectorConfig ResolveConfig()
    {
      var resolver = new ConnectorVariableResolver(Configuration, _logger);
      var rawInterfaces = resolver.ResolveString("network_interface", string.Empty) ?? string.Empty;
      var names = rawInterfaces.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
      return new ConnectorConfig(
        names,
        resolver.ResolveInt("rotation_interval_minutes", 10),
        resolver.ResolveInt("max_file_size_mb", 200),
        resolver.ResolveString("bpf_filter", null),
        resolver.ResolveBool("auto_delete_after_upload", true),
        (long)resolver.ResolveInt("max_total_capture_size_mb", 0) * 1024 * 1024);
    }

    // Names the file pcap_<agent>_<UTC yyyyMMddHHmmss>.pcap. Invalid file-name characters and
    // spaces become underscores, so "edge box" gives edge_box, and an empty or blank result falls
    // back to agent. Opening the writer and resetting path, start time and count all happen under
    // _writerLock.
    private void OpenNewWriter(string outputPath)
    {
      var agentName = _startupArgs.Name ?? "agent";
      var invalidChars = Path.GetInvalidFileNameChars();
      var safeName = new string(agentName.Select(c => invalidChars.Contains(c) || c == ' ' ? '_' : c).ToArray());
      if (string.IsNullOrWhiteSpace(safeName)) safeName = "agent";

      var timestamp = DateTime.UtcNow.ToString("yyyyMMddHHmmss");
      var filePath = Path.Combine(outputPath, $"pcap_{safeName}_{timestamp}.pcap");

      lock (_writerLock)
      {
        _currentWriter = new CaptureFileWriterDevice(filePath, FileMode.OpenOrCreate);
        _currentWriter.Open(LinkLayers.Ethernet);
        _currentFilePath = filePath;
        _captureStartTime = DateTime.UtcNow;
        _packetCount = 0;
      }
    }

    // Holds the settings captured at capture start and read by the rotation and packet callbacks.
    private record ConnectorConfig(
      string[] InterfaceNames,
      int RotationIntervalMinutes,
      int MaxFileSizeMb,
      string BpfFilter,
      bool AutoDeleteAfterUpload,
      long MaxTotalCaptureSizeBytes);

    // The packet count is 0 for files not written by the current writer, where the count is
    // unknown.
    internal record PcapUploadMetadata(
      string FileName,
      DateTime StartedAt,
      DateTime FinishedAt,
      List<string> NetworkInterfaces,
      long FileSizeBytes,
      int PacketCount);

    // `What` uses the same string-parsing convention as the `what` field in diagnostic_request:
    // "pcap", "logs", or "both" (case-insensitive after ToLowerInvariant at the call site).
    private record ScheduledWindow(string Id, string What, DateTime StartAt, DateTime EndAt);

    // From and To stay strings so a malformed date reaches the TryParse checks instead of failing
    // deserialization of the whole request.
    private record DiagnosticRequest(string Id, string What, string From, string To);

    // This is the JSON shape of the per-token state file.
    private record DiagnosticState(string LastRequestId);
  }
}
