/*
 * Wraps a shared Acquisition PacketCaptureSource and re-exposes its capture API using this
 * namespace's own result, failure and event-argument types. The constructor builds the source
 * options from optional filter and device settings, and it forwards every captured packet to
 * OnPacket as a RawCapture. Start and reopen results and device-stop notifications are translated
 * field by field. Each stop handler is wrapped in an adapter, and the pair is recorded so that the
 * later remove can find the adapter that was actually registered on the source. The internal
 * properties read and replace the source's device factories and hook actions directly.
 */
using System.Net.Sockets;
using SolleVia.Acquisition;
using SolleVia.Sipy.Core.Monitoring;
using SolleVia.Sipy.Core.Options;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using PacketDotNet;
using SharpPcap;

namespace SolleVia.Sipy.Core.Services;

/// <summary>
/// Compatibility facade over the shared Acquisition device capture source.
/// </summary>
public sealed class PacketCaptureService : IDisposable
{
    public delegate void PacketReceived(RawCapture capturedPacket);
    public event PacketReceived? OnPacket;

    /// <summary>
    /// Each delegate in a multicast value gets its own adapter, so the adapters can later be
    /// removed from the source one by one. Each adapter rebuilds the event arguments as the local
    /// type and sets this facade as the sender.
    /// </summary>
    public event EventHandler<CaptureDeviceStoppedEventArgs>? CaptureDeviceStopped
    {
        add
        {
            if (value is null) return;
            lock (_subscriptionsSync)
            {
                EventHandler<SolleVia.Acquisition.CaptureDeviceStoppedEventArgs>? handler = null;
                foreach (var consumerHandler in value.GetInvocationList())
                {
                    var consumer = (EventHandler<CaptureDeviceStoppedEventArgs>)consumerHandler;
                    EventHandler<SolleVia.Acquisition.CaptureDeviceStoppedEventArgs> adapter = (_, e) =>
                        consumer(this, new CaptureDeviceStoppedEventArgs(e.DeviceName, e.Status, e.Unexpected, e.RemainingActiveDevices));
                    _stopSubscriptions.Add((consumer, adapter));
                    handler += adapter;
                }
                _source.CaptureDeviceStopped += handler!;
            }
        }
        remove
        {
            if (value is null) return;
            var handlers = value.GetInvocationList();
            lock (_subscriptionsSync)
            {
                // This mirrors multicast delegate removal by finding the last contiguous run of
                // recorded handlers that equals value's invocation list. For example, with records
                // [A,B,A], removing A matches index 2, and removing A+B matches indexes 0 to 1. If
                // the list is longer than the records, start is negative and nothing is removed.
                // If no run matches, the call does nothing.
                for (var start = _stopSubscriptions.Count - handlers.Length; start >= 0; start--)
                {
                    if (!handlers.Select((handler, offset) => handler.Equals(_stopSubscriptions[start + offset].Handler)).All(matches => matches)) continue;
                    EventHandler<SolleVia.Acquisition.CaptureDeviceStoppedEventArgs>? adapter = null;
                    // The source receives the same adapter delegates that add registered, combined
                    // in the same order, so its own delegate removal finds them.
                    for (var offset = 0; offset < handlers.Length; offset++) adapter += _stopSubscriptions[start + offset].Adapter;
                    _source.CaptureDeviceStopped -= adapter!;
                    _stopSubscriptions.RemoveRange(start, handlers.Length);
                    break;
                }
            }
        }
    }
    private readonly SolleVia.Acquisition.PacketCaptureSource _source;
    private readonly object _subscriptionsSync = new();
    /// <summary>
    /// Pairs each consumer handler with the adapter registered on the source, in subscription
    /// order. Access is guarded by _subscriptionsSync.
    /// </summary>
    private readonly List<(EventHandler<CaptureDeviceStoppedEventArgs> Handler, EventHandler<SolleVia.Acquisition.CaptureDeviceStoppedEventArgs> Adapter)> _stopSubscriptions = new();
    public PacketCaptureService(
        ILogger<PacketCaptureService> logger,
        TelemetryHelper? telemetryHelper = null,
        IOptions<PacketCaptureFilterOptions>? filterOptions = null,
        IOptions<PacketCaptureDeviceOptions>? deviceOptions = null)
    {
        _source = new SolleVia.Acquisition.PacketCaptureSource(
            new ForwardLogger(logger),
            telemetryHelper is null ? null : new Diagnostics(telemetryHelper),
            new PacketCaptureSourceOptions
            {
                KernelBufferSizeBytes = deviceOptions?.Value.KernelBufferSizeBytes ?? 16 * 1024 * 1024,
                ApplyFilterToFiles = false,
                Filter = BuildFilter(filterOptions?.Value)
            });
        // OnPacket is read each time a packet arrives, so subscribers added after construction
        // still receive packets. Once Dispose clears it, packets are no longer forwarded.
        _source.OnPacket += packet => OnPacket?.Invoke(packet.ToNativeCapture());
    }

    public Task StartCaptureFrom(FileInfo file, CancellationToken token)
    {
        return _source.StartCaptureFrom(file, token);
    }

    public Task StartCaptureFrom(FileInfo file, CancellationToken token, bool enableRealtimeTiming, double speedMultiplier = 1.0)
    {
        return _source.StartCaptureFrom(file, token, enableRealtimeTiming, speedMultiplier);
    }

    public Task StartCaptureFromDevice(string deviceName, string macAddress, CancellationToken token)
    {
        return _source.StartCaptureFromDevice(deviceName, macAddress, token);
    }

    public Task StartCaptureFromDevices(string[] deviceNames, CancellationToken token)
    {
        // Any failure diagnostic is thrown synchronously from this call, before a task is
        // returned.
        return ResolveLegacyMultiDeviceStart(StartCaptureFromDevicesWithResult(deviceNames, token));
    }

    public CaptureDeviceStartResult StartCaptureFromDevicesWithResult(string[] deviceNames, CancellationToken token)
    {
        var result = _source.StartCaptureFromDevicesWithResult(deviceNames, token);
        return new CaptureDeviceStartResult(result.CompletionTask, result.ActiveDeviceNames, result.FailedDeviceNames, result.FailureDiagnostic)
        {
            DeviceFailures = result.DeviceFailures.Select(f => new CaptureDeviceStartFailure(f.DeviceName, (CaptureDeviceStartFailureStage)f.Stage)).ToArray()
        };
    }

    public CaptureDeviceReopenResult ReopenCaptureDevicesWithResult(string[] deviceNames, Task expectedCompletionTask)
    {
        var result = _source.ReopenCaptureDevicesWithResult(deviceNames, expectedCompletionTask);
        return new CaptureDeviceReopenResult(result.CompletionTask, result.GenerationMatched, result.ReopenedDeviceNames, result.AlreadyActiveDeviceNames, result.FailedDeviceNames)
        {
            DeviceFailures = result.DeviceFailures.Select(f => new CaptureDeviceStartFailure(f.DeviceName, (CaptureDeviceStartFailureStage)f.Stage)).ToArray()
        };
    }

    public IReadOnlyList<string> GetAvailableCaptureDeviceNames()
    {
        return _source.GetAvailableCaptureDeviceNames();
    }

    public void StopCapture()
    {
        _source.StopCapture();
    }

    public void Dispose()
    {
        _source.Dispose();
        OnPacket = null;
        // After the records are cleared, a later remove matches nothing and does nothing.
        lock (_subscriptionsSync) _stopSubscriptions.Clear();
    }


    internal static Task ResolveLegacyMultiDeviceStart(CaptureDeviceStartResult result)
    {
        // A canceled start returns its canceled task even when a diagnostic is present. Otherwise
        // any diagnostic becomes an InvalidOperationException.
        if (!result.CompletionTask.IsCanceled && result.FailureDiagnostic is string diagnostic)
            throw new InvalidOperationException(diagnostic);
        return result.CompletionTask;
    }
    internal static bool IsTimestampTypeUnusable(PcapError error) => SolleVia.Acquisition.PacketCaptureSource.IsTimestampTypeUnusable(error);
    internal static IReadOnlyList<TimestampType> SelectTimestampTypes(IReadOnlyCollection<string> names) => SolleVia.Acquisition.PacketCaptureSource.SelectTimestampTypes(names);
    /// <summary>
    /// These settable pass-throughs let code inside the assembly swap how the source opens, lists,
    /// describes and locates devices, and insert actions at points in its start and teardown.
    /// </summary>
    internal Func<string, (ICaptureDevice Device, string MacAddress)> CaptureDeviceOpener { get => _source.CaptureDeviceOpener; set => _source.CaptureDeviceOpener = value; }
    internal Func<IReadOnlyCollection<string>> CaptureDeviceNameEnumerator { get => _source.CaptureDeviceNameEnumerator; set => _source.CaptureDeviceNameEnumerator = value; }
    internal Func<string> AvailableDeviceDescriber { get => _source.AvailableDeviceDescriber; set => _source.AvailableDeviceDescriber = value; }
    internal Func<string, string, ICaptureDevice> CaptureDeviceLocator { get => _source.CaptureDeviceLocator; set => _source.CaptureDeviceLocator = value; }
    internal Func<FileInfo, ICaptureDevice> CaptureFileDeviceFactory { get => _source.CaptureFileDeviceFactory; set => _source.CaptureFileDeviceFactory = value; }
    internal Action? BeforeCaptureStarts { get => _source.BeforeCaptureStarts; set => _source.BeforeCaptureStarts = value; }
    internal Action? BeforeMultiDeviceStartupSnapshot { get => _source.BeforeMultiDeviceStartupSnapshot; set => _source.BeforeMultiDeviceStartupSnapshot = value; }
    internal Action? AfterCaptureDeviceStopRegistered { get => _source.AfterCaptureDeviceStopRegistered; set => _source.AfterCaptureDeviceStopRegistered = value; }
    internal Action? BeforeCaptureTeardownLifecycleLock { get => _source.BeforeCaptureTeardownLifecycleLock; set => _source.BeforeCaptureTeardownLifecycleLock = value; }
    private static string? BuildFilter(PacketCaptureFilterOptions? options)
    {
        if (options is null) return null;
        var filter = new List<string>();
        if (options.HasIpFilters) filter.Add("(" + string.Join(" or ", options.ParsedIpAddresses.Select(ip => ip.AddressFamily == AddressFamily.InterNetworkV6 ? $"ip6 host {ip}" : $"host {ip}")) + ")");
        if (options.HasPortFilters) filter.Add("(" + string.Join(" or ", options.ParsedPortRanges.Select(p => p.Item1 == p.Item2 ? $"port {p.Item1}" : $"portrange {p.Item1}-{p.Item2}")) + ")");
        return filter.Count == 0 ? null : string.Join(" and ", filter);
    }
    /// <summary>
    /// Forwards every logging call to the service's logger, so the source's log entries appear
    /// under the service's logging category.
    /// </summary>
    private sealed class ForwardLogger(ILogger logger) : ILogger<SolleVia.Acquisition.PacketCaptureSource>
    {
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => logger.BeginScope(state);
        public bool IsEnabled(LogLevel level) => logger.IsEnabled(level);
        public void Log<TState>(LogLevel level, EventId id, TState state, Exception? error, Func<TState, Exception?, string> formatter) => logger.Log(level, id, state, error, formatter);
    }

    private sealed class Diagnostics(TelemetryHelper telemetry) : SolleVia.Acquisition.IPacketCaptureDiagnostics
    {
        public void RecordPacketCapture(int samples, double averageLatency) => telemetry.RecordPacketCapture(samples, averageLatency);
        public void RecordCaptureStatistics(string device, long received, long dropped, long interfaceDropped) => telemetry.RecordCaptureStatistics(device, received, dropped, interfaceDropped);
        public void RecordCaptureDrops(string device, long dropped, long interfaceDropped) => telemetry.RecordCaptureDrops(device, dropped, interfaceDropped);
        public void RemoveCaptureStatistics(string device) => telemetry.RemoveCaptureStatistics(device);
        /// <summary>
        /// Only the code reaches telemetry here, with dots turned into underscores (for example
        /// "a.b" becomes "a_b"). The device and count are not passed on.
        /// </summary>
        public void Report(string code, string device, long count) => telemetry.RecordPacketDrop(code.Replace('.', '_'));
    }
}
