extern alias updater;
using System.Diagnostics;
using SolleVia.DataAgent.UpdaterPipe;
using updater::SolleVia.DataAgent.Updater.Lab;
using Xunit;

namespace ObmeNo.Tests.Updater;

public class UpdaterProgramTests
{
    [Fact]
    public void OffWindowsTheProgramRefusesEveryModeWithExitCodeOne()
    {
        var start = new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "GWAgentUpdater.dll"), "lab-rollback"])
        {
            RedirectStandardError = true,
        };
        using var process = Process.Start(start)!;
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();

        Assert.Equal(1, process.ExitCode);
        Assert.Contains("runs only on Windows", error);
    }

    [Fact]
    public async Task ALabUpgradeIsStagedSwappedAndKeptAndALabRollbackReturnsToTheVersionItReplaced()
    {
        using var rig = new UpdaterRig();
        var (payload, sha256) = rig.Payload();

        Assert.Equal(0, LabQueue.Run(["lab-upgrade", "--payload", payload, "--version", "2.0.0", "--sha256", sha256], rig.Layout, new Folders(), TextWriter.Null));
        await rig.Service.PassAsync(CancellationToken.None);

        Assert.Equal(rig.ImagePath("2.0.0"), rig.Services.ImagePath);
        Assert.True(File.Exists(rig.Executable("2.0.0")));
        Assert.Equal("migrated by 2.0.0", File.ReadAllText(rig.Database));
        Assert.Contains(" healthy version=2.0.0", rig.Reports);
        var state = rig.States.Read();
        Assert.Equal(("2.0.0", "1.0.0"), (state.Current!.Version, state.RollbackTarget!.Version));

        Assert.Equal(0, LabQueue.Run(["lab-rollback", "--version", "1.0.0"], rig.Layout, new Folders(), TextWriter.Null));
        await rig.Service.PassAsync(CancellationToken.None);

        Assert.Equal(rig.ImagePath("1.0.0"), rig.Services.ImagePath);
        Assert.EndsWith(" healthy version=1.0.0 reason=- forced=False liveMedia=\n", rig.Reports);
        Assert.Null(rig.States.Read().RollbackTarget);
        // Nothing a lab command does is reported to the cloud.
        Assert.Empty(rig.Agent.Reports);
    }

    [Fact]
    public async Task TheServiceLoopRunsTheAgentsCommandOnceAndHandsItsReportOnUntilTheCloudAcknowledgesIt()
    {
        using var rig = new UpdaterRig();
        rig.Agent.Command = new UpgradeCommand("cmd-1", "rollback");

        await rig.Service.PassAsync(CancellationToken.None);
        await rig.Service.PassAsync(CancellationToken.None);

        var report = Assert.Single(rig.Agent.Reports);
        Assert.Equal(("cmd-1", "failed", "no_previous_version"), (report.CommandId, report.Stage, report.Reason));

        rig.Agent.Acknowledgement = new UpgradeStatusAcknowledgement(report.CommandId, report.Stage, report.At);
        await rig.Service.PassAsync(CancellationToken.None);
        await rig.Service.PassAsync(CancellationToken.None);

        Assert.Single(rig.Agent.Reports);
        Assert.Empty(rig.Statuses.Unacknowledged());
    }
}
