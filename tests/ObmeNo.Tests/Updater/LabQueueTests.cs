extern alias updater;
using SolleVia.DataAgent.UpdaterPipe.Security;
using updater::SolleVia.DataAgent.Updater.Lab;
using Xunit;

namespace ObmeNo.Tests.Updater;

public class LabQueueTests
{
    private const string Hash = "ab12ab12ab12ab12ab12ab12ab12ab12ab12ab12ab12ab12ab12ab12ab12ab12";

    [Theory]
    [InlineData("lab-upgrade")]
    [InlineData("lab-upgrade", "--payload")]
    [InlineData("lab-upgrade", "--payload", "p.zip", "--version", "1.2", "--sha256", Hash)]
    [InlineData("lab-upgrade", "--payload", "p.zip", "--version", "01.2.3", "--sha256", Hash)]
    [InlineData("lab-upgrade", "--payload", "p.zip", "--version", "1.2.3", "--sha256", "ab12")]
    [InlineData("lab-upgrade", "--payload", "p.zip", "--version", "1.2.3", "--sha256", Hash, "--what")]
    [InlineData("lab-rollback", "--payload", "p.zip")]
    [InlineData("lab-rollback", "--version", "1.x.0")]
    public void MalformedArgumentsAreAUsageErrorAndQueueNothing(params string[] args)
    {
        using var rig = new UpdaterRig();

        Assert.Equal(2, LabQueue.Run(args, rig.Layout, new Folders(), TextWriter.Null));
        Assert.Null(new LabQueue(rig.Layout).TryTake());
    }

    [Fact]
    public void OneCommandIsQueuedAtATimeAndTakenOnce()
    {
        using var rig = new UpdaterRig();
        var (payload, sha256) = rig.Payload();
        var queue = new LabQueue(rig.Layout);

        Assert.Equal(0, LabQueue.Run(["lab-upgrade", "--payload", payload, "--version", "2.0.0", "--sha256", sha256.ToUpperInvariant(), "--force"], rig.Layout, new Folders(), TextWriter.Null));
        Assert.Equal(1, LabQueue.Run(["lab-rollback"], rig.Layout, new Folders(), TextWriter.Null));

        var command = queue.TryTake()!;
        Assert.Equal(("upgrade", "2.0.0", sha256, true), (command.Action, command.Version, command.Sha256, command.Force));
        Assert.Equal(File.ReadAllBytes(payload), File.ReadAllBytes(command.ArchivePath!));
        Assert.Null(queue.TryTake());
        Assert.Equal(0, LabQueue.Run(["lab-rollback"], rig.Layout, new Folders(), TextWriter.Null));
        var rollback = queue.TryTake()!;
        Assert.Equal("rollback", rollback.Action);
        Assert.Null(rollback.Version);
    }

    [Fact]
    public void APayloadThatDoesNotHashAsGivenOrAnUnsecuredStateFolderQueuesNothing()
    {
        using var rig = new UpdaterRig();
        var (payload, _) = rig.Payload();

        Assert.Equal(1, LabQueue.Run(["lab-upgrade", "--payload", payload, "--version", "2.0.0", "--sha256", Hash], rig.Layout, new Folders(), TextWriter.Null));
        Assert.Equal(1, LabQueue.Run(["lab-rollback"], rig.Layout, new Folders(new InsecureFolderException("open")), TextWriter.Null));

        Assert.Empty(Directory.GetFiles(rig.Layout.LabRoot));
    }
}
