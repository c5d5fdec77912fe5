using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;

namespace SolleVia.DataAgent.Workers.CST.Core
{
    /// <summary>
    /// Reduces an exception to a fixed set of fields. Neither the message nor the full stack
    /// trace is carried: both may contain service URLs, credentials, or other secrets from the
    /// call that failed.
    /// </summary>
    public static class ExceptionSummary
    {
        /// <summary>
        /// Caps the trace at eight frames so one deep failure cannot produce an unbounded log
        /// field.
        /// </summary>
        const int MaxFrames = 8;

        public static Dictionary<string, string> Describe(Exception exception)
        {
            var fields = new Dictionary<string, string>
            {
                ["exception"] = exception.GetType().FullName,
                ["hresult"] = "0x" + exception.HResult.ToString("X8")
            };
            var file = FileName(exception);
            if (file != null) fields["file"] = file;
            var causes = new List<string>();
            // Only the first four inner exceptions are listed, by type name alone and outermost
            // first.
            for (var inner = exception.InnerException; inner != null && causes.Count < 4; inner = inner.InnerException)
                causes.Add(inner.GetType().FullName ?? inner.GetType().Name);
            if (causes.Count > 0) fields["inner"] = string.Join(" > ", causes);
            // Passing false skips file and line information, so only method names reach the log.
            var frames = new StackTrace(exception, false).GetFrames()
                ?.Select(frame => frame.GetMethod()).Where(method => method != null)
                .Take(MaxFrames)
                .Select(method => (method.DeclaringType?.FullName) + "." + method.Name)
                .ToArray();
            if (frames != null && frames.Length > 0) fields["frames"] = string.Join(" < ", frames);
            return fields;
        }

        /// <summary>
        /// The assembly a loader failure names or implies, without its message.
        /// A message may also contain the local path from which the assembly was loaded.
        /// </summary>
        public static string FileName(Exception exception)
        {
            switch (exception)
            {
                // Only the FileName property is returned, never the message, which may hold the
                // load path.
                case FileNotFoundException missing: return missing.FileName;
                case FileLoadException failed: return failed.FileName;
                case BadImageFormatException malformed: return malformed.FileName;
                default: return null;
            }
        }
    }
}
