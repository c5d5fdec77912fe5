using System.Net.NetworkInformation;
using SharpPcap;

namespace ObmeNo.Connectors.SIPY.Services;

/// <summary>
/// Tracks which configured capture devices are open, which are unavailable, and whether an
/// unavailable one has come back. Every record carries the health generation of the capture it
/// belongs to; records from an older generation are ignored.
/// </summary>
internal sealed class SipyCaptureDeviceHealthMonitor
{
    internal enum CaptureDeviceHealthCheckResult
    {
        Healthy,
        Missing,
        MissingWithAvailableRetry,
        EnumerationFailed,
        Stale,
    }

    internal sealed record CaptureRecoverySnapshot(
        bool GenerationMatched,
        IReadOnlyList<string> ActiveDeviceNames,
        IReadOnlyList<string> RetryableDeviceNames);

    internal static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(30);

    private readonly ILogger _logger;
    private readonly Func<IReadOnlyCollection<string>> _presentDeviceNames;
    private readonly object _gate = new();
    private readonly HashSet<string> _active = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> _unavailable = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _recoveryAttempted = new(StringComparer.OrdinalIgnoreCase);
    private long _generation;

    public SipyCaptureDeviceHealthMonitor(ILogger logger, Func<IReadOnlyCollection<string>>? presentDeviceNames = null)
    {
        _logger = logger.ForContext<SipyCaptureDeviceHealthMonitor>();
        _presentDeviceNames = presentDeviceNames ?? GetPresentDeviceNames;
    }

    /// <summary>Starts a new capture generation with no device state.</summary>
    public long BeginGeneration()
    {
        lock (_gate)
        {
            _active.Clear();
            _unavailable.Clear();
            _recoveryAttempted.Clear();
            return ++_generation;
        }
    }

    /// <summary>Starts a generation for the time no capture is open; its device state is kept.</summary>
    public long BeginSuspendedGeneration()
    {
        lock (_gate)
        {
            _recoveryAttempted.Clear();
            return ++_generation;
        }
    }

    /// <summary>Ends the given generation if it is current, so its late results count as stale.</summary>
    public void RetireGeneration(long generation)
    {
        lock (_gate)
        {
            if (generation == _generation) _generation++;
        }
    }

    /// <summary>
    /// Checks the configured devices against the devices present now: all present is Healthy; some
    /// missing is Missing, or MissingWithAvailableRetry when a device recorded unavailable is back.
    /// </summary>
    public Task<CaptureDeviceHealthCheckResult> CheckAsync(
        IReadOnlyCollection<string> deviceNames,
        long generation,
        SipyCaptureDeviceHealthOptions options)
        => Task.Run(() =>
        {
            IReadOnlyCollection<string> present;
            try
            {
                present = _presentDeviceNames();
            }
            catch (Exception ex)
            {
                _logger.Warning(ex, "Capture device enumeration failed");
                return IsCurrent(generation) ? CaptureDeviceHealthCheckResult.EnumerationFailed : CaptureDeviceHealthCheckResult.Stale;
            }

            var presentSet = new HashSet<string>(present, StringComparer.OrdinalIgnoreCase);
            var missing = deviceNames.Where(name => !presentSet.Contains(name)).ToArray();
            lock (_gate)
            {
                if (generation != _generation) return CaptureDeviceHealthCheckResult.Stale;
                if (missing.Length == 0) return CaptureDeviceHealthCheckResult.Healthy;
                _logger.Warning("Configured capture devices not present: {Devices}", string.Join(", ", missing));
                return _unavailable.Keys.Any(presentSet.Contains)
                    ? CaptureDeviceHealthCheckResult.MissingWithAvailableRetry
                    : CaptureDeviceHealthCheckResult.Missing;
            }
        });

    public void RecordCaptureStarted(IReadOnlyCollection<string> deviceNames, long generation)
    {
        lock (_gate)
        {
            if (generation != _generation) return;
            foreach (var name in deviceNames)
            {
                _active.Add(name);
                _unavailable.Remove(name);
                _recoveryAttempted.Remove(name);
            }
        }
    }

    public void RecordCaptureUnavailable(
        IReadOnlyCollection<string> deviceNames,
        string state,
        string reason,
        bool startup,
        int remainingActiveDevices,
        long generation)
    {
        if (deviceNames.Count == 0) return;
        lock (_gate)
        {
            if (generation != _generation) return;
            foreach (var name in deviceNames)
            {
                _active.Remove(name);
                _unavailable[name] = reason;
                _recoveryAttempted.Remove(name);
            }
        }
        _logger.Warning(
            "Capture devices {Devices} {State} ({Reason}, startup={Startup}); {Remaining} device(s) still capturing",
            string.Join(", ", deviceNames), state, reason, startup, remainingActiveDevices);
    }

    public void RecordCaptureStopped(string deviceName, CaptureStoppedEventStatus status, int remainingActiveDevices, long generation)
        => RecordCaptureUnavailable([deviceName], "stopped", status.ToString(), false, remainingActiveDevices, generation);

    /// <summary>
    /// The open devices, and the unavailable ones that are present again and not yet retried in
    /// this generation.
    /// </summary>
    public CaptureRecoverySnapshot GetCaptureRecoverySnapshot(long generation)
    {
        IReadOnlyCollection<string> present;
        try { present = _presentDeviceNames(); }
        catch (Exception) { present = []; }
        var presentSet = new HashSet<string>(present, StringComparer.OrdinalIgnoreCase);
        lock (_gate)
        {
            return new CaptureRecoverySnapshot(
                generation == _generation,
                _active.ToArray(),
                _unavailable.Keys.Where(name => presentSet.Contains(name) && !_recoveryAttempted.Contains(name)).ToArray());
        }
    }

    public bool MarkCaptureRecoveryAttempted(IReadOnlyCollection<string> deviceNames, long generation)
    {
        lock (_gate)
        {
            if (generation != _generation) return false;
            _recoveryAttempted.UnionWith(deviceNames);
            return true;
        }
    }

    /// <summary>
    /// Polls the configured devices while the generation is current and asks for a capture restart
    /// when an unavailable device is back, a monitored link went down, or no traffic arrived
    /// within the configured timeout.
    /// </summary>
    public async Task MonitorAsync(
        string[] deviceNames,
        Action<string> restartRequested,
        CancellationToken cancellationToken,
        long generation,
        SipyCaptureDeviceHealthOptions options)
    {
        var lastBytes = new Dictionary<string, (long Bytes, DateTimeOffset ChangedAt)>(StringComparer.OrdinalIgnoreCase);
        using var timer = new PeriodicTimer(PollInterval);
        while (await timer.WaitForNextTickAsync(cancellationToken).ConfigureAwait(false))
        {
            if (!IsCurrent(generation)) return;

            if (GetCaptureRecoverySnapshot(generation).RetryableDeviceNames.Count > 0)
            {
                restartRequested("capture device available again");
                return;
            }

            var now = DateTimeOffset.UtcNow;
            foreach (var snapshot in SipyNetworkInterfaceHealthProvider.GetSnapshots(deviceNames))
            {
                if (options.MonitorLinkState && snapshot.LinkState == SipyNetworkLinkState.Down)
                {
                    restartRequested($"capture device {snapshot.DeviceName} link down");
                    return;
                }
                if (options.NoTrafficTimeout is not { } timeout || snapshot.BytesReceived is not { } bytes) continue;
                if (!lastBytes.TryGetValue(snapshot.DeviceName, out var last) || last.Bytes != bytes)
                {
                    lastBytes[snapshot.DeviceName] = (bytes, now);
                }
                else if (now - last.ChangedAt >= timeout)
                {
                    restartRequested($"capture device {snapshot.DeviceName} received no traffic for {timeout}");
                    return;
                }
            }
        }
    }

    private bool IsCurrent(long generation)
    {
        lock (_gate) return generation == _generation;
    }

    private static IReadOnlyCollection<string> GetPresentDeviceNames()
        => NetworkInterface.GetAllNetworkInterfaces()
            .SelectMany(networkInterface => new[]
            {
                networkInterface.Name,
                networkInterface.Id,
                // Npcap names a device \Device\NPF_ followed by the adapter id.
                $@"\Device\NPF_{networkInterface.Id}",
            })
            .ToArray();
}
