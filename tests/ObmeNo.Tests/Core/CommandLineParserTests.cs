using Xunit;

namespace ObmeNo.Tests.Core;

public class CommandLineParserTests
{
    [Fact]
    public void OptionsFillTheStartupArgsAndTheHostOptionsOverruleTheDataCenter()
    {
        var result = CommandLineParser.Parse([
            "--name", "lab", "--token", "t-1", "--data-center", "ca", "--coach-host", "http://127.0.0.1:5000/",
            "--state-dir", "/tmp/state", "--prop", "CAD/host=a=b", "--prop", "x=1"]);

        Assert.False(result.ShouldExit);
        Assert.Equal(("lab", "t-1", "ca", "/tmp/state"), (result.Args.Name, result.Args.Token, result.Args.DataCenter, result.Args.StateDirectory));
        Assert.Equal("http://127.0.0.1:5000", result.Args.Host);
        Assert.Equal(Constants.DataCenters["ca"].Assist, result.Args.RealtimeHost);
        Assert.Equal("a=b", result.Args.Properties["CAD/host"]);
        Assert.Equal("1", result.Args.Properties["x"]);
    }

    [Theory]
    [InlineData(0, "--help")]
    [InlineData(0, "--version")]
    [InlineData(1, "--prop", "novalue")]
    [InlineData(1, "--data-center", "eu")]
    [InlineData(1, "--no-such-option")]
    public void HelpVersionAndBadInputEndTheStart(int exitCode, params string[] args)
    {
        var result = CommandLineParser.Parse(args);

        Assert.True(result.ShouldExit);
        Assert.Equal(exitCode, result.ExitCode);
    }
}
