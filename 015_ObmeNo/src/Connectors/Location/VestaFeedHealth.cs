using System.Net;
using ObmeNo.Core;
using SolleVia.Vesta.Core;

namespace ObmeNo.Connectors.Location;

/// <summary>
/// Watches what the VESTA decoder sees on the capture: whether the configured servers send data,
/// chunks whose direction matches no configured server, decoder diagnostics, and the CDR source's
/// backlog. Warning reports a condition once, when it first appears or changes.
/// </summary>
internal sealed class VestaFeedHealth
{
    // With no server data for this long the capture is probably not seeing the feed.
    private static readonly TimeSpan SilenceThreshold = TimeSpan.FromMinutes(10);
    private readonly TimeProvider _timeProvider;
    private readonly IPAddress[] _servers;
    private readonly object _gate = new();
    private readonly DateTimeOffset _startedAt;
    private readonly Dictionary<string, int> _diagnostics = new(StringComparer.Ordinal);
    private DateTimeOffset? _lastServerData;
    private IPAddress? _unconfiguredSource;
    private string? _lastWarning;

    public VestaFeedHealth(TimeProvider? timeProvider, IPAddress[] servers)
    {
        _timeProvider = timeProvider ?? TimeProvider.System;
        _servers = servers;
        _startedAt = _timeProvider.GetUtcNow();
    }

    public void Observe(VestaDecodeResult result, IPAddress? source)
    {
        lock (_gate)
        {
            if (result.ServerDataObserved || (source != null && _servers.Contains(source)))
            {
                _lastServerData = _timeProvider.GetUtcNow();
            }

            foreach (var diagnostic in result.Diagnostics)
            {
                if (diagnostic.Code == "unconfigured-direction" && source != null)
                {
                    _unconfiguredSource = source;
                }
                _diagnostics[diagnostic.Code] = _diagnostics.GetValueOrDefault(diagnostic.Code) + 1;
            }
        }
    }

    /// <summary>Returns the current problem, or null when there is none or it was already reported.</summary>
    public string? Warning(SourceCdrHealth? source)
    {
        lock (_gate)
        {
            var problems = new List<string>();
            var now = _timeProvider.GetUtcNow();
            if (now - (_lastServerData ?? _startedAt) >= SilenceThreshold)
            {
                problems.Add($"no data from VESTA servers {string.Join(",", _servers.Select(server => server.ToString()))} for {SilenceThreshold.TotalMinutes:F0} min");
            }
            if (_unconfiguredSource != null)
            {
                problems.Add($"traffic from {_unconfiguredSource} matches no configured server direction");
            }
            foreach (var (code, count) in _diagnostics.Where(item => item.Key != "unconfigured-direction").OrderBy(item => item.Key, StringComparer.Ordinal))
            {
                problems.Add($"{count} {code}");
            }
            if (source is { } health && (health.Unresolved > 0 || health.Failed > 0 || health.WindowMissed > 0))
            {
                problems.Add($"CDR source unresolved={health.Unresolved} pending={health.Pending} failed={health.Failed} windowMissed={health.WindowMissed}");
            }

            _diagnostics.Clear();
            _unconfiguredSource = null;
            var warning = problems.Count == 0 ? null : string.Join("; ", problems);
            if (warning == _lastWarning)
            {
                return null;
            }

            _lastWarning = warning;
            return warning;
        }
    }
}
