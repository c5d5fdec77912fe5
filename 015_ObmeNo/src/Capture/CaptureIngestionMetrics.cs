/*
 * Defines process-wide metrics for capture delivery on a single static meter: counters for final
 * live-delivery outcomes, queue saturation and opened discovery streams, and histograms for queue
 * depth and for queue wait, oldest item age and downstream duration in seconds. Each public method
 * records exactly one measurement and keeps no other state.
 */
using System.Diagnostics.Metrics;

namespace ObmeNo.Capture;

internal static class CaptureIngestionMetrics
{
    private static readonly Meter Meter = new("gw-agent");
    private static readonly Counter<long> LiveDeliveryTerminal = Meter.CreateCounter<long>("gw.agent.capture.live_delivery.terminal", "{recording}", "Final live radio delivery outcomes by disposition.");
    /// <summary>
    /// Each call adds 1 tagged with the disposition, so totals can be split by outcome.
    /// </summary>
    public static void RecordLiveDeliveryTerminal(string disposition) => LiveDeliveryTerminal.Add(1, new KeyValuePair<string, object?>("disposition", disposition));
    private static readonly Counter<long> Saturated = Meter.CreateCounter<long>("gw.agent.capture.queue.saturated");
    private static readonly Counter<long> Streams = Meter.CreateCounter<long>("gw.agent.capture.discovery.opened");
    private static readonly Histogram<int> Depth = Meter.CreateHistogram<int>("gw.agent.capture.queue.depth");
    /// <summary>
    /// Wait, age and downstream values are expected in seconds, matching the declared unit.
    /// </summary>
    private static readonly Histogram<double> Wait = Meter.CreateHistogram<double>("gw.agent.capture.queue.wait", unit: "s");
    private static readonly Histogram<double> Age = Meter.CreateHistogram<double>("gw.agent.capture.queue.oldest_age", unit: "s");
    private static readonly Histogram<double> Downstream = Meter.CreateHistogram<double>("gw.agent.capture.downstream.duration", unit: "s");
    public static void DownstreamLatency(double seconds) => Downstream.Record(seconds);
    public static void QueueSaturated() => Saturated.Add(1);
    public static void DiscoveryOpened() => Streams.Add(1);
    public static void QueueDepth(int count) => Depth.Record(count);
    public static void QueueWait(double seconds) => Wait.Record(seconds);
    public static void OldestAge(double seconds) => Age.Record(seconds);
}
