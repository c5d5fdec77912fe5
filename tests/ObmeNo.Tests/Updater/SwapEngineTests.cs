extern alias updater;
using SolleVia.DataAgent.UpdaterPipe;
using SolleVia.DataAgent.UpdaterPipe.Service;
using updater::SolleVia.DataAgent.Updater.Swap;
using Xunit;

namespace ObmeNo.Tests.Updater;

public class SwapEngineTests
{
    [Fact]
    public async Task ASwapStopsSnapshotsSwitchesWatchesAndCommitsInThatOrder()
    {
        using var rig = new UpdaterRig();

        Assert.Null(await rig.Swap.RunAsync(await RequestAsync(rig), CancellationToken.None));

        Assert.Equal(["stop", "failure actions 0", "image " + rig.ImagePath("2.0.0"), "start", "failure actions 1", "start type Automatic"], rig.Services.Calls);
        var snapshot = Assert.Single(Directory.GetDirectories(rig.Layout.BackupsRoot));
        Assert.Equal("v1", File.ReadAllText(Path.Combine(snapshot, "database.db")));
        Assert.False(File.Exists(rig.Layout.JournalFile));
        Assert.Equal("healthy", rig.Statuses.Latest("cmd-1")!.Stage);
    }

    [Fact]
    public async Task ACandidateThatKeepsCrashingIsRevertedWithItsDatabase()
    {
        using var rig = new UpdaterRig();
        rig.Services.Crashing.Add("2.0.0");

        Assert.Equal("crash_loop", await rig.Swap.RunAsync(await RequestAsync(rig), CancellationToken.None));

        Assert.Equal(rig.ImagePath("1.0.0"), rig.Services.ImagePath);
        Assert.Equal("v1", File.ReadAllText(rig.Database));
        Assert.Equal(1, rig.Services.FailureActions.Actions[0].Type);
        var report = rig.Statuses.Latest("cmd-1")!;
        Assert.Equal(("rolled_back", "crash_loop"), (report.Stage, report.Reason));
        Assert.Null(rig.States.Read().Current);
    }

    [Theory]
    [InlineData("Stopping", false, "1.0.0", "rolled_back")]
    [InlineData("Switching", true, "1.0.0", "rolled_back")]
    [InlineData("HealthGate", true, "1.0.0", "rolled_back")]
    [InlineData("RevertingSwitch", false, "1.0.0", "rolled_back")]
    [InlineData("Committing", false, "2.0.0", "healthy")]
    public async Task AnInterruptedSwapIsUndoneOrFinishedFromItsJournal(string interruptedAt, bool restores, string runs, string stage)
    {
        using var rig = new UpdaterRig();
        var step = Enum.Parse<SwapStep>(interruptedAt);
        var journal = Journal(rig, step);
        DatabaseSnapshot.Take(rig.StateFolder, journal.SnapshotFolder, "database");
        File.WriteAllText(rig.Database, "migrated by 2.0.0");
        (rig.Services.ImagePath, rig.Services.State) = (step >= SwapStep.Switching ? journal.ToImagePath : journal.FromImagePath,
            step == SwapStep.Committing ? ServiceState.Running : ServiceState.Stopped);
        rig.Journals.Write(journal);

        await rig.Swap.RecoverAsync(CancellationToken.None);

        Assert.Equal(rig.ImagePath(runs), rig.Services.ImagePath);
        Assert.Equal(ServiceState.Running, rig.Services.State);
        Assert.Equal(restores ? "v1" : "migrated by 2.0.0", File.ReadAllText(rig.Database));
        var report = rig.Statuses.Latest("cmd-1")!;
        Assert.Equal((stage, stage == "healthy" ? null : "interrupted"), (report.Stage, report.Reason));
        Assert.False(File.Exists(rig.Layout.JournalFile));
        Assert.False(rig.Swap.IsHeld);
    }

    [Theory]
    [InlineData("spent")]
    [InlineData("torn")]
    [InlineData("newer")]
    public async Task AJournalTheUpdaterMayNotActOnIsKeptAndHoldsEveryNewSwap(string kind)
    {
        using var rig = new UpdaterRig();
        rig.Journals.Write(Journal(rig, SwapStep.HealthGate) with { Recoveries = 1 });
        if (kind == "torn")
            File.WriteAllText(rig.Layout.JournalFile, "{\"operationId\":");
        if (kind == "newer")
            File.WriteAllText(rig.Layout.JournalFile, "{\"schemaVersion\":2,\"commandId\":\"cmd-1\"}");

        await rig.Swap.RecoverAsync(CancellationToken.None);
        await rig.Service.PassAsync(CancellationToken.None);

        Assert.True(rig.Swap.IsHeld);
        Assert.True(File.Exists(rig.Layout.JournalFile));
        Assert.Empty(rig.Services.Calls);
        Assert.Equal(kind == "spent" ? "rollback_failed" : null, rig.Statuses.Latest("cmd-1")?.Reason);
    }

    private static async Task<SwapRequest> RequestAsync(UpdaterRig rig) =>
        new("cmd-1", Lab: false, SwapKind.Upgrade, "2.0.0", rig.Executable("2.0.0"), Forced: false,
            (await rig.Agent.SendAsync(new UpdaterRequest(1, "state", null, null, null), CancellationToken.None)).State);

    private static SwapJournal Journal(UpdaterRig rig, SwapStep step) =>
        new("op", "cmd-1", false, "1.0.0", "2.0.0", rig.ImagePath("1.0.0"), rig.ImagePath("2.0.0"), rig.StateFolder,
            ServiceStartType.Automatic, rig.Services.FailureActions, Path.Combine(rig.Layout.BackupsRoot, "op"),
            new GateBaseline(true, 0, [1]), false, [], step);
}
