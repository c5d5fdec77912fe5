using ObmeNo.Core.Logging;
using ObmeNo.Models.AppConnect;
using Serilog.Events;
using Xunit;

namespace ObmeNo.Tests.Core;

public class CloudLogLevelRouterTests
{
    private static ConnectorDto Connector(int id, string logLevel) => new()
    {
        Id = id, Token = "t", Name = $"c{id}", LogLevel = logLevel, Type = "DIAGNOSTIC", CronExpression = "", Variables = []
    };

    [Theory]
    [InlineData("Warning", LogEventLevel.Warning)]
    [InlineData("warn", LogEventLevel.Warning)]
    [InlineData("trace", LogEventLevel.Verbose)]
    [InlineData("DEBUG", LogEventLevel.Debug)]
    [InlineData("", LogEventLevel.Information)]
    [InlineData("noisy", LogEventLevel.Information)]
    public void TheConnectorsLogLevelNamesTheCloudLevel(string logLevel, LogEventLevel expected)
    {
        Assert.Equal(expected, new CloudLogLevelRouter().GetEffectiveLevel(1, logLevel));
    }

    [Fact]
    public void ARegisteredConnectorKeepsDebugLocallyAndFollowsLaterDefinitions()
    {
        var router = new CloudLogLevelRouter();
        var routing = router.RegisterServiceConnector(Connector(7, "Error"));
        Assert.Equal((LogEventLevel.Debug, LogEventLevel.Error),
            (routing.EmissionLevelSwitch.MinimumLevel, routing.CloudLevelSwitch.MinimumLevel));

        Assert.Equal(LogEventLevel.Verbose, router.UpdateConnector(Connector(7, "Verbose")));
        Assert.Equal((LogEventLevel.Verbose, LogEventLevel.Verbose),
            (routing.EmissionLevelSwitch.MinimumLevel, routing.CloudLevelSwitch.MinimumLevel));

        router.Reconcile([Connector(8, "Warning")]);
        Assert.Equal(LogEventLevel.Fatal, router.GetEffectiveLevel(7, "Fatal"));
    }
}
