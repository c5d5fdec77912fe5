using SolleVia.DataAgent.AgentPayload;
using Xunit;

namespace ObmeNo.Tests.Contracts;

public class ArchiveEntryRulesTests
{
    [Theory]
    [InlineData("Agent/../../ObmeNo.exe")]
    [InlineData("/opt/agent/ObmeNo.exe")]
    public void PathThatEscapesIsRejected(string path)
    {
        var error = Assert.Throws<ArchiveEntryException>(() => ArchiveEntryRules.NormalizePath(path, isDirectory: false));
        Assert.Equal(ArchiveEntryException.UnsafePath, error.Code);
    }

    [Fact]
    public void CaseOnlyCollisionIsRejected()
    {
        var registry = new ArchivePathRegistry();
        registry.Register(ArchiveEntryRules.NormalizePath("Agent/app.dll", false), false);

        var error = Assert.Throws<ArchiveEntryException>(() => registry.Register(ArchiveEntryRules.NormalizePath("agent/App.dll", false), false));
        Assert.Equal(ArchiveEntryException.PathCollision, error.Code);
    }
}
