using ObmeNo.Core.AgentUpdater;
using SolleVia.DataAgent.UpdaterPipe;
using Xunit;

namespace ObmeNo.Tests.Updater;

public class UpdaterLabRollbackTests
{
    [Fact]
    public void TheStartQueuesAnUpdaterRollbackOnlyWhereTheAgentHasReplacedTheUpdater()
    {
        var layout = UpdaterSwapLayout.Resolve(AppContext.BaseDirectory);
        Assert.Equal(1, Program.Main([UpdaterLabRollback.Verb]));
        Assert.False(File.Exists(layout.LabRequestFile));

        Directory.CreateDirectory(Path.GetDirectoryName(layout.RecordFile)!);
        File.WriteAllText(layout.RecordFile, "{}");
        try
        {
            Assert.Equal(0, Program.Main([UpdaterLabRollback.Verb]));
            Assert.StartsWith(UpdaterLabRollback.CommandIdPrefix, DurableFile.ReadJson<UpdaterLabRollbackRequest>(layout.LabRequestFile)!.CommandId);
        }
        finally
        {
            Directory.Delete(Path.Combine(layout.InstallRoot, "Updater"), recursive: true);
        }
    }
}
