using ObmeNo.Connectors.SIPY.Services;
using Xunit;
using Result = ObmeNo.Connectors.SIPY.Services.SipyCaptureDeviceHealthMonitor.CaptureDeviceHealthCheckResult;

namespace ObmeNo.Tests.Sipy;

/// <summary>
/// The live-capture preflight: a configured interface that does not exist is reported missing,
/// comes back as retryable once present, and results of a superseded start are stale.
/// </summary>
public sealed class SipyCaptureDeviceHealthMonitorTests
{
    [Fact]
    public async Task Preflight_MissingInterface_IsRetriedOnceItAppears()
    {
        var present = new List<string> { "lo" };
        var monitor = new SipyCaptureDeviceHealthMonitor(Serilog.Core.Logger.None, () => present.ToArray());
        var options = SipyCaptureDeviceHealthOptions.Default;

        var generation = monitor.BeginGeneration();
        Assert.Equal(Result.Missing, await monitor.CheckAsync(["lo", "nosuch0"], generation, options));
        monitor.RecordCaptureUnavailable(["nosuch0"], "missing", "capture_open_failed", true, 1, generation);
        monitor.RecordCaptureStarted(["lo"], generation);
        Assert.Empty(monitor.GetCaptureRecoverySnapshot(generation).RetryableDeviceNames);

        present.Add("nosuch0");
        Assert.Equal(Result.Healthy, await monitor.CheckAsync(["lo", "nosuch0"], generation, options));
        var snapshot = monitor.GetCaptureRecoverySnapshot(generation);
        Assert.Equal(["lo"], snapshot.ActiveDeviceNames);
        Assert.Equal(["nosuch0"], snapshot.RetryableDeviceNames);
        Assert.True(monitor.MarkCaptureRecoveryAttempted(snapshot.RetryableDeviceNames, generation));
        Assert.Empty(monitor.GetCaptureRecoverySnapshot(generation).RetryableDeviceNames);
    }

    [Fact]
    public async Task Preflight_OfRetiredGeneration_IsStaleAndRecordsNothing()
    {
        var monitor = new SipyCaptureDeviceHealthMonitor(Serilog.Core.Logger.None, () => ["lo"]);
        var generation = monitor.BeginGeneration();
        monitor.RetireGeneration(generation);

        Assert.Equal(Result.Stale, await monitor.CheckAsync(["lo"], generation, SipyCaptureDeviceHealthOptions.Default));
        monitor.RecordCaptureStarted(["lo"], generation);
        Assert.False(monitor.GetCaptureRecoverySnapshot(generation).GenerationMatched);
        Assert.False(monitor.MarkCaptureRecoveryAttempted(["lo"], generation));
    }
}
