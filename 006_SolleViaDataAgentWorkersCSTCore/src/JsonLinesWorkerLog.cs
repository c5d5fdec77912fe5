using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using Newtonsoft.Json;

namespace SolleVia.DataAgent.Workers.CST.Core
{
    /// <summary>
    /// Writes each event as one JSON object per line, on a background thread, so a blocked
    /// writer (standard error read by nobody) never stalls the worker.
    /// </summary>
    public sealed class JsonLinesWorkerLog : IWorkerLog
    {
        private readonly TextWriter _writer;
        private readonly BlockingCollection<string> _lines = new BlockingCollection<string>();
        private readonly object _sync = new object();
        private int _pending;

        public JsonLinesWorkerLog(TextWriter writer)
        {
            _writer = writer;
            var thread = new Thread(Run) { IsBackground = true, Name = "cst-log" };
            thread.Start();
        }

        public void Write(string level, string evt, Dictionary<string, string> fields)
        {
            var text = new StringWriter(CultureInfo.InvariantCulture);
            using (var json = new JsonTextWriter(text))
            {
                json.WriteStartObject();
                json.WritePropertyName("time");
                json.WriteValue(DateTimeOffset.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture));
                json.WritePropertyName("level");
                json.WriteValue(level);
                json.WritePropertyName("event");
                json.WriteValue(evt);
                if (fields != null)
                {
                    foreach (var pair in fields)
                    {
                        // The fixed names stay as written; a field of the same name is skipped.
                        if (pair.Key == "time" || pair.Key == "level" || pair.Key == "event") continue;
                        json.WritePropertyName(pair.Key);
                        json.WriteValue(pair.Value);
                    }
                }
                json.WriteEndObject();
            }

            lock (_sync)
            {
                _pending++;
            }
            _lines.Add(text.ToString());
        }

        /// <summary>
        /// Waits until every line written so far has reached the writer, or the timeout passes;
        /// false when lines are still pending.
        /// </summary>
        public bool Flush(TimeSpan timeout)
        {
            var deadline = DateTime.UtcNow + timeout;
            lock (_sync)
            {
                while (_pending > 0)
                {
                    var left = deadline - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero || !Monitor.Wait(_sync, left)) return _pending == 0;
                }
            }
            return true;
        }

        private void Run()
        {
            foreach (var line in _lines.GetConsumingEnumerable())
            {
                try
                {
                    _writer.WriteLine(line);
                    _writer.Flush();
                }
                catch (IOException)
                {
                    // A closed standard error loses the line; the worker carries on.
                }
                catch (ObjectDisposedException)
                {
                }

                lock (_sync)
                {
                    _pending--;
                    Monitor.PulseAll(_sync);
                }
            }
        }
    }
}
