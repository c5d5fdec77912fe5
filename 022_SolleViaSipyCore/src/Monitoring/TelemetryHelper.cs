/*
 * Publishes packet-pipeline metrics on one Meter, tagging every point with connector context.
 * Counters and the latency histogram are written immediately by the Record methods. Channel depth,
 * waiters and per-device capture statistics are only stored in concurrent dictionaries, and
 * observable gauges read them when metrics are collected. When metrics are disabled, every Record
 * method returns before touching instruments or dictionaries, so the gauges report nothing.
 * Instrument failures are logged as warnings rather than thrown to callers.
 */
using System.Diagnostics;
using System.Diagnostics.Metrics;
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;

namespace SolleVia.Sipy.Core.Monitoring;

public sealed class TelemetryHelper
{
    private readonly Meter _meter;
    private readonly Counter<long> _packetCaptureCounter;
    private readonly Counter<long> _packetParseErrorsCounter;

    private readonly Counter<long> _packetDropCounter;
    private readonly Histogram<double> _packetEnqueueLatencyHistogram;
    private readonly ObservableGauge<int> _packetChannelDepthGauge;
    private readonly ObservableGauge<int> _packetChannelWaitersGauge;
    private readonly ObservableGauge<long> _captureReceivedGauge;
    private readonly ObservableGauge<long> _captureDroppedGauge;
    private readonly ObservableGauge<long> _captureInterfaceDroppedGauge;
    private readonly Microsoft.Extensions.Logging.ILogger _logger;
    private readonly TelemetryConfiguration _configuration;
    private readonly TelemetryContextAccessor _contextAccessor;
    /// <summary>
    /// Each entry is keyed by channel name and overwritten by every record call, so the depth gauge
    /// reports only the most recent value per channel.
    /// </summary>
    private readonly ConcurrentDictionary<string, int> _channelDepths = new();
    private readonly ConcurrentDictionary<string, int> _channelWaiters = new();

    // Latest per-device capture counters, read on metric collection. Kept as "current value"
    // (not increments) so a capture that reports steadily — including steadily zero drops —
    // still emits a point every interval.
    private readonly ConcurrentDictionary<string, long> _captureReceived = new();
    private readonly ConcurrentDictionary<string, long> _captureDropped = new();
    private readonly ConcurrentDictionary<string, long> _captureInterfaceDropped = new();

    public TelemetryHelper(
        IMeterFactory meterFactory,
        TelemetryConfiguration configuration,
        TelemetryContextAccessor contextAccessor,
        ILogger<TelemetryHelper> logger)
    {
        _configuration = configuration;
        _contextAccessor = contextAccessor;
        _logger = logger;

        // The meter version falls back to "1.0.0" when the executing assembly has no version.
        _meter = meterFactory.Create(
            "SolleVia.Sipy",
            System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "1.0.0");

        _packetCaptureCounter = _meter.CreateCounter<long>(
            "gw.agent.realtime.packet.capture.rate",
            "items",
            "Number of packets captured");

        _packetParseErrorsCounter = _meter.CreateCounter<long>(
            "gw.agent.realtime.packet.parse.errors",
            "errors",
            "Number of packet parse errors");

        _packetDropCounter = _meter.CreateCounter<long>(
            "gw.agent.realtime.packet.drop.count",
            "packets",
            "Number of packets dropped");

        _packetEnqueueLatencyHistogram = _meter.CreateHistogram<double>(
            "gw.agent.realtime.packet.enqueue.latency",
            "ms",
            "Packet enqueue latency in milliseconds");

        // Observable gauges call their callbacks on each collection instead of being pushed to.
        // They enumerate the dictionaries while record calls may still be writing, which
        // ConcurrentDictionary allows.
        _packetChannelDepthGauge = _meter.CreateObservableGauge(
            "gw.agent.realtime.packet.channel.depth",
            ObserveChannelDepths,
            "items",
            "Current packet channel depth");

        _packetChannelWaitersGauge = _meter.CreateObservableGauge(
            "gw.agent.realtime.packet.channel.waiters",
            ObserveChannelWaiters,
            "items",
            "Number of packet channel waiters");

        _captureReceivedGauge = _meter.CreateObservableGauge(
            "gw.agent.realtime.capture.received.packets",
            () => ObserveCaptureStat(_captureReceived),
            "packets",
            "Cumulative packets received by the capture (pcap_stats ps_recv)");

        _captureDroppedGauge = _meter.CreateObservableGauge(
            "gw.agent.realtime.capture.dropped.packets",
            () => ObserveCaptureStat(_captureDropped),
            "packets",
            "Cumulative packets dropped by the capture buffer (pcap_stats ps_drop)");

        _captureInterfaceDroppedGauge = _meter.CreateObservableGauge(
            "gw.agent.realtime.capture.interface.dropped.packets",
            () => ObserveCaptureStat(_captureInterfaceDropped),
            "packets",
            "Cumulative packets dropped by the network interface/driver (pcap_stats ps_ifdrop)");
    }

    /// <summary>
    /// Read on every call, so a change to the configuration object takes effect without recreating
    /// the helper.
    /// </summary>
    private bool IsEnabled => _configuration.EnableMetrics;

    /// <summary>
    /// Adds sampleCount to the capture counter and records the average latency as a single
    /// histogram sample for the whole batch. For example, 50 packets averaging 2.5 ms add 50 to the
    /// counter and one 2.5 value to the histogram.
    /// </summary>
    public void RecordPacketCapture(int sampleCount, double averageLatencyMs)
    {
        if (!IsEnabled || sampleCount <= 0)
            return;

        try
        {
            var tags = BuildTags(
                new KeyValuePair<string, string>("component", "packet_capture")
            );

            _packetCaptureCounter.Add(sampleCount, tags);

            // A zero or negative average is skipped so batches without a latency measurement do
            // not pull the distribution toward zero.
            if (averageLatencyMs > 0)
            {
                _packetEnqueueLatencyHistogram.Record(averageLatencyMs, tags);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to record packet capture metrics");
        }
    }

    public void RecordPacketChannelDepth(int depth, string channelName)
    {
        if (!IsEnabled)
            return;

        try
        {
            _channelDepths[channelName] = depth;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to record packet channel depth");
        }
    }

    public void RecordPacketChannelWaiters(int waiters, string channelName)
    {
        if (!IsEnabled)
            return;

        try
        {
            _channelWaiters[channelName] = waiters;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to record packet channel waiters");
        }
    }

    public void RecordPacketParseError(string reason)
    {
        if (!IsEnabled)
            return;

        try
        {
            var tags = BuildTags(
                new KeyValuePair<string, string>("component", "packet_parser"),
                new KeyValuePair<string, string>("reason", reason)
            );

            _packetParseErrorsCounter.Add(1, tags);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to record packet parse error");
        }
    }

    public void RecordPacketDrop(string reason)
    {
        if (!IsEnabled)
            return;

        try
        {
            var tags = BuildTags(
                new KeyValuePair<string, string>("component", "packet_pipeline"),
                new KeyValuePair<string, string>("reason", reason)
            );

            _packetDropCounter.Add(1, tags);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to record packet drop");
        }
    }

    /// <summary>
    /// Stores absolute cumulative values reported by the capture. Each collection emits the latest
    /// value per device, not a difference between calls.
    /// </summary>
    public void RecordCaptureStatistics(string deviceName, long received, long dropped, long interfaceDropped)
    {
        if (!IsEnabled || string.IsNullOrWhiteSpace(deviceName))
            return;

        try
        {
            _captureReceived[deviceName] = received;
            _captureDropped[deviceName] = dropped;
            _captureInterfaceDropped[deviceName] = interfaceDropped;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to record capture statistics");
        }
    }

    /// <summary>
    /// Increments the drop counter for packets a capture source lost before they could be captured.
    /// Reasons: "capture_buffer" (ps_drop) and "interface" (driver/NIC ps_ifdrop).
    /// </summary>
    public void RecordCaptureDrops(string deviceName, long bufferDrops, long interfaceDrops)
    {
        // Unlike RecordCaptureStatistics, the values are added to a counter, so callers must pass
        // increments since the last call; passing cumulative totals would count the same drops
        // again.
        if (!IsEnabled || string.IsNullOrWhiteSpace(deviceName))
            return;

        try
        {
            // Zero or negative values are skipped, which also avoids emitting points for devices
            // with no new drops.
            if (bufferDrops > 0)
            {
                var tags = BuildTags(
                    new KeyValuePair<string, string>("component", "packet_capture"),
                    new KeyValuePair<string, string>("reason", "capture_buffer"),
                    new KeyValuePair<string, string>("device", deviceName)
                );
                _packetDropCounter.Add(bufferDrops, tags);
            }

            if (interfaceDrops > 0)
            {
                var tags = BuildTags(
                    new KeyValuePair<string, string>("component", "packet_capture"),
                    new KeyValuePair<string, string>("reason", "interface"),
                    new KeyValuePair<string, string>("device", deviceName)
                );
                _packetDropCounter.Add(interfaceDrops, tags);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to record capture drops");
        }
    }

    /// <summary>
    /// Stops reporting capture-statistics gauges for a capture that has ended, so a finished
    /// capture does not keep emitting stale points.
    /// </summary>
    public void RemoveCaptureStatistics(string deviceName)
    {
        // Not gated by IsEnabled, so entries can still be cleared after metrics are turned off.
        if (string.IsNullOrWhiteSpace(deviceName))
            return;

        _captureReceived.TryRemove(deviceName, out _);
        _captureDropped.TryRemove(deviceName, out _);
        _captureInterfaceDropped.TryRemove(deviceName, out _);
    }

    /// <summary>
    /// Builds one measurement per device currently in the dictionary, tagged with the device name.
    /// A removed device simply stops appearing.
    /// </summary>
    private IEnumerable<Measurement<long>> ObserveCaptureStat(ConcurrentDictionary<string, long> values)
    {
        foreach (var (deviceName, value) in values)
        {
            var tags = BuildTags(
                new KeyValuePair<string, string>("component", "packet_capture"),
                new KeyValuePair<string, string>("device", deviceName)
            );

            yield return new Measurement<long>(value, tags);
        }
    }

    private IEnumerable<Measurement<int>> ObserveChannelDepths()
    {
        foreach (var (channelName, depth) in _channelDepths)
        {
            var tags = BuildTags(
                new KeyValuePair<string, string>("component", "packet_channel"),
                new KeyValuePair<string, string>("channel", channelName)
            );

            yield return new Measurement<int>(depth, tags);
        }
    }

    private IEnumerable<Measurement<int>> ObserveChannelWaiters()
    {
        foreach (var (channelName, waiters) in _channelWaiters)
        {
            var tags = BuildTags(
                new KeyValuePair<string, string>("component", "packet_channel"),
                new KeyValuePair<string, string>("channel", channelName)
            );

            yield return new Measurement<int>(waiters, tags);
        }
    }

    /// <summary>
    /// Starts with four connector tags, using fallback values for any null context field. Context
    /// tags are appended next, followed by the caller's extras, so all three groups end up in the
    /// same tag list.
    /// </summary>
    private TagList BuildTags(params KeyValuePair<string, string>[]? extras)
    {
        // With no current context, TelemetryContext.Empty is used and its null fields take the
        // fallback values below.
        var context = _contextAccessor.Current ?? TelemetryContext.Empty;
        var tagList = new TagList
        {
            { "connector_name", context.Name ?? "sipy" },
            { "connector_type", context.Type ?? "capture" },
            { "connector_version", context.Version ?? "1.0.0" },
            { "tenant_name", context.Tenant ?? "local" }
        };

        if (context.Tags != null)
        {
            foreach (var tag in context.Tags)
            {
                tagList.Add(tag.Key, tag.Value);
            }
        }

        if (extras != null && extras.Length > 0)
        {
            foreach (var tag in extras)
            {
                tagList.Add(tag.Key, tag.Value);
            }
        }

        return tagList;
    }
}
