using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using Microsoft.AspNetCore.SignalR;
using Serilog.Core;
using Serilog.Events;

namespace ObmeNo.Core.Logging
{
    /// <summary>
    /// Represents a serializable version of a <see cref="LogEvent"/> for use in a SignalR connection.
    /// Contains only primitive or serializable data to simplify transmission.
    /// </summary>
    public class SerializableLogEvent
    {
        /// <summary>
        /// Gets or sets the timestamp of the log event.
        /// </summary>
        public DateTimeOffset Timestamp { get; set; }

        /// <summary>
        /// Gets or sets the log level of the log event.
        /// </summary>
        public string Level { get; set; }

        /// <summary>
        /// Gets or sets the message of the log event.
        /// </summary>
        public string Message { get; set; }

        /// <summary>
        /// Gets or sets the propoerties of the log event.
        /// </summary>
        public IDictionary<string, string> Properties { get; set; } = new Dictionary<string, string>();

        /// <summary>
        /// Gets or sets the exception of the log event.
        /// </summary>
        public string? Exception { get; set; }

        /// <summary>
        /// Converts a <see cref="LogEvent"/> into a serializable <see cref="SerializableLogEvent"/> for SignalR.
        /// Maps timestamp, level, rendered message, properties as strings, and exception as string.
        /// </summary>
        /// <param name="logEvent">The Serilog log event to convert.</param>
        /// <returns>A serializable log event suitable for transmitting via SignalR.</returns>
        public static SerializableLogEvent FromLogEvent(LogEvent logEvent)
        {
            return new SerializableLogEvent
            {
                Timestamp = logEvent.Timestamp,
                Level = logEvent.Level.ToString(),
                Message = logEvent.RenderMessage(),
                Properties = logEvent.Properties.ToDictionary(kvp => kvp.Key, kvp => kvp.Value.ToString()),
                Exception = logEvent.Exception?.ToString()
            };
        }
    }

    /// <summary>
    /// A Serilog sink that keeps log events in memory for a configurable time window.
    /// Older logs are automatically removed to limit memory usage.
    /// </summary>
    /// <remarks>
    /// Log events are stored in a thread-safe queue with timestamps.
    /// A background timer periodically purges logs that exceed the retention period.
    /// Use <see cref="GetRecentLogs"/> to retrieve all log events still within retention.
    /// </remarks>
    public class RollingMemorySink : ILogEventSink, IDisposable
    {
        private readonly ConcurrentQueue<(DateTimeOffset Timestamp, LogEvent Event)> _recentLogs = new();
        private readonly TimeSpan _retentionPeriod;
        private readonly Timer _cleanupTimer;
        private readonly IHubContext<LogHub> _hubContext;

        /// <summary>
        /// Initializes a new instance of the <see cref="RollingMemorySink"/> class.
        /// </summary>
        /// <param name="retentionPeriod">
        /// The time period to keep log events in memory. Logs older than this will be removed automatically.
        /// </param>
        public RollingMemorySink(TimeSpan retentionPeriod, IHubContext<LogHub> hubContext)
        {
            _retentionPeriod = retentionPeriod;
            _hubContext = hubContext;
            // A due time of zero runs the first cleanup immediately; it then repeats every minute
            // regardless of the retention length.
            _cleanupTimer = new Timer(CleanupOldLogs, null, TimeSpan.Zero, TimeSpan.FromMinutes(1));
        }

        /// <summary>
        /// Stores the incoming log event in memory and timestamps it.
        /// Old logs are removed by the background cleanup timer.
        /// </summary>
        /// <param name="logEvent">The log event to store.</param>
        public async void Emit(LogEvent logEvent)
        {
            // Entries are stamped with the time the sink received them, not the event's own
            // Timestamp, so retention is measured from receipt.
            _recentLogs.Enqueue((DateTimeOffset.UtcNow, logEvent));
            try
            {
                var dto = SerializableLogEvent.FromLogEvent(logEvent); // Map to serializable DTO
                // Only connections in the "LogListeners" group receive the DTO. Storage above
                // happens before this send, so a failed send never loses the in-memory copy.
                await _hubContext.Clients.Group("LogListeners").SendAsync("ReceiveLog", dto);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Background callback to remove log events that exceed the retention period.
        /// </summary>
        private void CleanupOldLogs(object? state)
        {
            var cutoff = DateTimeOffset.UtcNow - _retentionPeriod;
            // The queue is in enqueue order and each entry carries its receipt time, so the oldest
            // entries sit at the head. Stopping at the first entry inside the window leaves every
            // later entry in place. Peek before dequeue means an entry is only removed after its
            // age has been checked.
            while (_recentLogs.TryPeek(out var entry) && entry.Timestamp < cutoff)
            {
                _recentLogs.TryDequeue(out _);
            }
        }

        /// <summary>
        /// Retrieves all log events currently stored in this sink that are still within the retention window.
        /// </summary>
        /// <remarks>
        /// This method allows external code, such as a web UI, to access recent logs
        /// for display or analysis without direct file access.
        /// </remarks>
        /// <returns>An enumerable collection of log events.</returns>
        public IEnumerable<SerializableLogEvent> GetRecentLogs()
        {
            var cutoff = DateTimeOffset.UtcNow - _retentionPeriod;
            // Cleanup runs only once a minute, so the queue can still hold entries up to about a
            // minute past retention. The window is filtered again here, and ToList returns a
            // snapshot taken at call time.
            return _recentLogs
                .Where(x => x.Timestamp >= cutoff)
                .Select(x => SerializableLogEvent.FromLogEvent(x.Event))
                .ToList();
        }

        /// <summary>
        /// Disposes resources used by this sink, including stopping the cleanup timer.
        /// </summary>
        public void Dispose()
        {
            _cleanupTimer?.Dispose();
        }
    }
    public class ShortenedSourceContextEnricher : ILogEventEnricher
    {
        public const string PropertyName = "ShortSourceContext";

        public void Enrich(LogEvent logEvent, ILogEventPropertyFactory propertyFactory)
        {
            if (!logEvent.Properties.TryGetValue("SourceContext", out var sourceContextValue))
                return;

            // A string property renders with surrounding quotes; they are trimmed so the shortened
            // name contains only the type path.
            var fullNamespace = sourceContextValue.ToString().Trim('"');
            var shortName = ShortenNamespace(fullNamespace);

            var shortProp = propertyFactory.CreateProperty(PropertyName, shortName);
            // If an event already carries ShortSourceContext, that value is kept and this one is
            // dropped.
            logEvent.AddPropertyIfAbsent(shortProp);
        }

        private static string ShortenNamespace(string fullName)
        {
            // e.g. ObmeNo.Core.Logging.LoggerConfig -> G.C.L.LoggerConfig
            var lastDot = fullName.LastIndexOf('.');
            // A name without any dot is returned unchanged, e.g. "Program" stays "Program".
            if (lastDot == -1) return fullName;

            var namespacePart = fullName.Substring(0, lastDot);
            var typeName = fullName.Substring(lastDot + 1);

            var sb = new StringBuilder();
            // Each namespace segment is reduced to its first character, e.g.
            // "ObmeNo.Core.Logging.LoggerConfig" becomes "C.C.L.LoggerConfig".
            foreach (var segment in namespacePart.Split('.'))
            {
                // Empty segments from doubled dots are skipped, so "A..B.C" becomes "A.B.C".
                if (!string.IsNullOrEmpty(segment))
                    sb.Append(segment[0]).Append('.');
            }

            return sb.ToString() + typeName;
        }
    }

    public class SignalRSink : ILogEventSink
    {
        private IHubContext<LogHub> _hubContext;

        public SignalRSink(IHubContext<LogHub> hubContext)
        {
            this._hubContext = hubContext;
        }

        public void Emit(LogEvent logEvent)
        {
            var message = logEvent.RenderMessage();
            // The rendered text goes to every connected client, not only the listener group, and
            // carries no level, properties or exception.
            _hubContext.Clients.All.SendAsync("ReceiveLog", message);
        }
    }

    public class TagsEnricher : ILogEventEnricher
    {
        private List<string> _tags;

        public TagsEnricher(List<string> tags)
        {
            _tags = tags;
        }
        public void Enrich(LogEvent logEvent, ILogEventPropertyFactory propertyFactory)
        {
            foreach (var tag in _tags)
            {
                // Splitting happens at every colon. The key is the text before the first colon and
                // the value is only the text up to the second, e.g. "env:prod:eu" gives env =
                // prod.
                var splitTag = tag.Split(":");
                if (splitTag.Length < 2) continue;
                var tagKey = splitTag[0];
                var tagValue = splitTag[1];
                // An existing property with the same key wins over the tag. When two tags share a
                // key, the first one listed is kept.
                logEvent.AddPropertyIfAbsent(propertyFactory.CreateProperty(tagKey, tagValue));
            }
        }
    }

}
