/*
 * Logs one trace entry per received byte chunk, showing it as UTF-8 text and hex, with its source
 * and framing strategy.
 */
using System;
using System.Text;
using Microsoft.Extensions.Logging;
using SolleVia.Location.Core.Options;

namespace SolleVia.Location.Core.Transport;

internal static class RawDataLogging
{
    public static void Log(
        ILogger logger,
        ReadOnlySpan<byte> data,
        string sourceIdentifier,
        FramingStrategy framingStrategy)
    {
        // Empty chunks and disabled trace logging return early, which skips the UTF-8 decode and
        // hex conversion.
        if (data.Length == 0 || !logger.IsEnabled(LogLevel.Trace))
        {
            return;
        }

        logger.LogTrace(
            "Received raw data chunk ({ByteCount} bytes) from {Source} before {FramingStrategy} framing. RawData: {RawData}; RawHex: {RawHex}",
            data.Length,
            sourceIdentifier,
            framingStrategy,
            Encoding.UTF8.GetString(data),
            Convert.ToHexString(data));
    }
}
