using System.Reflection;
using ObmeNo.Configuration;
using ObmeNo.Models.AppConnect;
using Serilog.Core;

namespace ObmeNo.Core.Logging;

public static class ConnectorLoggerExtensions
{
    /// <summary>
    /// A connector's own logger: its events carry the connector's tags, go to the agent's log and
    /// to a file of the connector's own under {DataPath}/logs, and, at the cloud level, to the
    /// in-memory sink that feeds the log stream and error uploads.
    /// </summary>
    public static ILogger CreateConnectorLogger(
        this Type connectorType,
        DataAgentConfiguration dataAgentConfiguration,
        MonitoringConfiguration monitoringConfiguration,
        StartupArgs startupArgs,
        AgentNameEnricher agentNameEnricher,
        RollingMemorySink? rollingMemorySink,
        PacketCounterEnricher packetCounterEnricher,
        LoggingLevelSwitch emissionLevelSwitch,
        LoggingLevelSwitch cloudLevelSwitch,
        string? tenantName,
        string connectorName,
        string? connectorVersion,
        string dataAgentMode)
    {
        var connectorTypeName = connectorType.GetCustomAttribute<ConnectorAttribute>()?.Type ?? connectorType.Name;
        var logsPath = Path.Combine(dataAgentConfiguration.DataPath, "logs");
        var fileName = string.Concat(connectorName.Split(Path.GetInvalidFileNameChars()));

        var configuration = new LoggerConfiguration()
            .MinimumLevel.ControlledBy(emissionLevelSwitch)
            .Enrich.With(agentNameEnricher)
            .Enrich.With(packetCounterEnricher)
            .Enrich.With(new ShortenedSourceContextEnricher())
            .Enrich.WithProperty(LogContextProperties.Environment, startupArgs.Environment ?? string.Empty)
            .Enrich.WithProperty(LogContextProperties.ConnectorName, connectorName)
            .Enrich.WithProperty(LogContextProperties.ConnectorType, connectorTypeName)
            .Enrich.WithProperty(LogContextProperties.ConnectorVersion, connectorVersion ?? string.Empty)
            .Enrich.WithProperty(LogContextProperties.Tenant, tenantName ?? string.Empty)
            .Enrich.WithProperty(LogContextProperties.DataAgentMode, dataAgentMode)
            .WriteTo.Logger(Log.Logger)
            .WriteTo.File(
                Path.Combine(logsPath, $"{fileName}-.log"),
                rollingInterval: RollingInterval.Day,
                fileSizeLimitBytes: LocalLogRetentionPolicy.FileSizeLimitBytes,
                rollOnFileSizeLimit: true,
                shared: true,
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {ShortSourceContext} {Message:lj}{NewLine}{Exception}");

        if (rollingMemorySink != null && !monitoringConfiguration.DisableLogShipping)
        {
            configuration.WriteTo.Sink(rollingMemorySink, levelSwitch: cloudLevelSwitch);
        }

        return configuration.CreateLogger().ForContext(Serilog.Core.Constants.SourceContextPropertyName, connectorType.FullName);
    }
}
