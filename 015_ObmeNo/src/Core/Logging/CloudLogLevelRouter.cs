using System.Collections.Concurrent;
using ObmeNo.Models.AppConnect;
using Serilog.Core;
using Serilog.Events;

namespace ObmeNo.Core.Logging;

/// <summary>
/// The level switches of one connector's logger: what the logger emits at all, and what of that
/// is shipped to the cloud.
/// </summary>
public sealed record CloudLogRouting(LoggingLevelSwitch EmissionLevelSwitch, LoggingLevelSwitch CloudLevelSwitch);

/// <summary>
/// Keeps each connector's cloud log level, from the LogLevel of its definition, in level switches
/// that the connector loggers read, so a changed level takes effect without rebuilding them. The
/// cloud level caps what is shipped; the logger itself still emits Debug and above so the local
/// files keep them.
/// </summary>
public class CloudLogLevelRouter
{
    private const LogEventLevel LocalLevel = LogEventLevel.Debug;

    private readonly ConcurrentDictionary<int, List<CloudLogRouting>> _routings = new();

    public CloudLogRouting RegisterServiceConnector(ConnectorDto connector)
    {
        var level = Parse(connector.LogLevel);
        var routings = _routings.GetOrAdd(connector.Id, _ => []);
        lock (routings)
        {
            if (routings.Count == 0)
            {
                routings.Add(new CloudLogRouting(new LoggingLevelSwitch(EmissionLevel(level)), new LoggingLevelSwitch(level)));
            }

            Apply(routings, level);
            return routings[0];
        }
    }

    /// <summary>
    /// A new pair of switches for one run of a scheduled connector, kept at the connector's level
    /// until the next definition changes it.
    /// </summary>
    public CloudLogRouting CreateScheduledRouting(ConnectorDto connector)
    {
        var level = GetEffectiveLevel(connector.Id, connector.LogLevel);
        var routing = new CloudLogRouting(new LoggingLevelSwitch(EmissionLevel(level)), new LoggingLevelSwitch(level));
        var routings = _routings.GetOrAdd(connector.Id, _ => []);
        lock (routings)
        {
            // Only the last run's switches are kept; earlier runs have ended.
            routings.Clear();
            routings.Add(routing);
        }

        return routing;
    }

    public LogEventLevel GetEffectiveLevel(int connectorId, string? logLevel)
    {
        if (_routings.TryGetValue(connectorId, out var routings))
        {
            lock (routings)
            {
                if (routings.Count > 0)
                {
                    return routings[^1].CloudLevelSwitch.MinimumLevel;
                }
            }
        }

        return Parse(logLevel);
    }

    public LogEventLevel UpdateConnector(ConnectorDto connector)
    {
        var level = Parse(connector.LogLevel);
        if (_routings.TryGetValue(connector.Id, out var routings))
        {
            lock (routings)
            {
                Apply(routings, level);
            }
        }

        return level;
    }

    /// <summary>
    /// Applies the levels of the connectors the cloud lists and forgets the others.
    /// </summary>
    public void Reconcile(List<ConnectorDto> connectors)
    {
        var listed = connectors.Select(c => c.Id).ToHashSet();
        foreach (var connector in connectors)
        {
            UpdateConnector(connector);
        }

        foreach (var id in _routings.Keys.Where(id => !listed.Contains(id)))
        {
            _routings.TryRemove(id, out _);
        }
    }

    private static void Apply(List<CloudLogRouting> routings, LogEventLevel level)
    {
        foreach (var routing in routings)
        {
            routing.CloudLevelSwitch.MinimumLevel = level;
            routing.EmissionLevelSwitch.MinimumLevel = EmissionLevel(level);
        }
    }

    private static LogEventLevel EmissionLevel(LogEventLevel cloudLevel) =>
        cloudLevel < LocalLevel ? cloudLevel : LocalLevel;

    /// <summary>
    /// Serilog's level names and the usual short forms; anything else is Information.
    /// </summary>
    internal static LogEventLevel Parse(string? logLevel)
    {
        switch (logLevel?.Trim().ToLowerInvariant())
        {
            case "trace":
                return LogEventLevel.Verbose;
            case "info":
                return LogEventLevel.Information;
            case "warn":
                return LogEventLevel.Warning;
            case "critical":
                return LogEventLevel.Fatal;
        }

        return Enum.TryParse<LogEventLevel>(logLevel, true, out var level) && Enum.IsDefined(level)
            ? level
            : LogEventLevel.Information;
    }
}
