extern alias updater;
using updater::SolleVia.DataAgent.Updater.Swap;
using Xunit;

namespace ObmeNo.Tests.Updater;

public class MaintenanceWindowTests
{
    [Theory]
    [InlineData("02:00-04:00", "02:00", true)]
    [InlineData("02:00-04:00", "03:59", true)]
    [InlineData("02:00-04:00", "04:00", false)]
    [InlineData("02:00-04:00", "01:59", false)]
    [InlineData("23:00-01:00", "23:30", true)]
    [InlineData("23:00-01:00", "00:30", true)]
    [InlineData("23:00 - 01:00", "12:00", false)]
    public void AWindowHoldsItsStartNotItsEndAndMayRunOverMidnight(string window, string time, bool inside)
    {
        Assert.Equal(inside, MaintenanceWindow.Parse(window)!.Contains(TimeOnly.Parse(time)));
    }

    [Theory]
    [InlineData("02:00")]
    [InlineData("2:00-04:00")]
    [InlineData("02:00-25:00")]
    [InlineData("02:00-03:00-04:00")]
    [InlineData("03:00-03:00")]
    public void ASettingThatIsNoWindowIsRefused(string window)
    {
        Assert.Throws<FormatException>(() => MaintenanceWindow.Parse(window));
    }

    [Fact]
    public async Task InsideTheWindowTheAgentIsNotWaitedOnAndAnUnreadableWindowIsIgnored()
    {
        using var rig = new UpdaterRig();
        rig.Clock.Now = new DateTimeOffset(2026, 1, 5, 2, 30, 0, TimeSpan.Zero);
        var busy = new BusyAgent(rig);

        var inside = await Waiter(rig, busy, "02:00-03:00").WaitAsync(force: false, CancellationToken.None);
        var unreadable = await Waiter(rig, busy, "two till three").WaitAsync(force: false, CancellationToken.None);

        Assert.Equal((true, null), (inside.State is not null, inside.FailureReason));
        Assert.Equal("idle_wait_exceeded", unreadable.FailureReason);
    }

    private static IdleWaiter Waiter(UpdaterRig rig, BusyAgent agent, string window)
    {
        rig.Options.MaintenanceWindow = window;
        return new IdleWaiter(new(agent, "1.0.0"), rig.Options, rig.Clock, rig.Pacer,
            Microsoft.Extensions.Logging.Abstractions.NullLogger<IdleWaiter>.Instance);
    }

    /// <summary>An agent that is never idle.</summary>
    private sealed class BusyAgent(UpdaterRig rig) : updater::SolleVia.DataAgent.Updater.Agent.IAgentPipeClient
    {
        public async Task<SolleVia.DataAgent.UpdaterPipe.UpdaterResponse> SendAsync(SolleVia.DataAgent.UpdaterPipe.UpdaterRequest request, CancellationToken cancellationToken)
        {
            var response = await rig.Agent.SendAsync(request, cancellationToken);
            return response with { State = response.State! with { Activity = new(false, []) } };
        }
    }
}
