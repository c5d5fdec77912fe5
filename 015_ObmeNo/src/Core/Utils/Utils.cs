using Serilog.Core;
using Serilog.Events;

namespace ObmeNo.Core.Utils;

public static class Utils
{
    /// <summary>
    /// Null yields false; any text the boolean parser rejects throws ArgumentException rather than
    /// defaulting.
    /// </summary>
    public static bool ConvertToBool(string? input)
    {
        if (input == null)
            return false;

        if (ConnectorVariableValue.TryParseBoolean(input, out var result))
            return result;

        throw new ArgumentException($"The value '{input}' cannot be converted to a boolean.");
    }

    /// <summary>
    ///     Writes a diagnostic dump to the logs folder under the current directory when the minimum level is Verbose;
    ///     otherwise deletes any dump left there from an earlier run.
    /// </summary>
    public static void LogFileForDebug(LoggingLevelSwitch loggingLevelSwitch, string fileName, string contents)
    {
        // Relative to the current directory, not the executable location; the logs folder must
        // already exist or WriteAllText throws.
        var traceLogFilePath = Path.Combine(Environment.CurrentDirectory, "logs", fileName);
        if (loggingLevelSwitch.MinimumLevel == LogEventLevel.Verbose)
        {
            File.WriteAllText(traceLogFilePath, contents);
            return;
        }

        // Removes a stale dump so diagnostic data does not persist after verbose logging is turned
        // off.
        if (File.Exists(traceLogFilePath))
        {
            File.Delete(traceLogFilePath);
        }
    }

    /// <summary>
    ///     Calculates a time interval based on provided parameters either using a fixed time interval or based on a time back
    ///     string.
    /// </summary>
    /// <param name="timeFixed">Indicates whether the time interval should be fixed.</param>
    /// <param name="timeBackString">The string representation of the time to move back from the current UTC time.</param>
    /// <param name="defaultTimeBack">The default amount of time to move back if timeBackString is not provided or malformed.</param>
    /// <param name="beginString">The string representation of the beginning time for the interval if timeFixed is true.</param>
    /// <param name="endString">The string representation of the end time for the interval if timeFixed is true.</param>
    /// <param name="log">Optional logger to log any errors encountered while processing time strings.</param>
    /// <returns>
    ///     A tuple containing the beginning and ending DateTime values of the calculated interval if successful; otherwise,
    ///     null.
    /// </returns>
    public static (DateTimeOffset, DateTimeOffset)? CalculateTimeInterval(
        bool timeFixed,
        string? timeBackString,
        TimeSpan defaultTimeBack,
        string? beginString,
        string? endString,
        Serilog.ILogger? log = null)
    {
        DateTimeOffset beginTime, endTime;
        if (timeFixed)
        {
            // Fixed mode ignores timeBackString; missing or malformed bounds return null instead
            // of falling back to a relative window.
            if (beginString == null || endString == null)
            {
                log?.Error("Specified fixed time interval, but beginning and/or end time is missing");
                return null;
            }

            var isBeginWellFormed = DateTimeOffset.TryParse(beginString, out var beginTimeTmp);
            var isEndWellFormed = DateTimeOffset.TryParse(endString, out var endTimeTmp);
            if (!isBeginWellFormed || !isEndWellFormed)
            {
                log?.Error(
                    "Specified fixed time interval, but beginning ({GivenBeginTime}) and/or end ({GivenEndTime}) time is malformed",
                    beginString, endString);
                return null;
            }

            // Both bounds are normalised to UTC; begin after end is not rejected.
            beginTime = beginTimeTmp.ToUniversalTime();
            endTime = endTimeTmp.ToUniversalTime();
        }
        else
        {
            // An unparsable time-back silently uses the default with no log entry.
            if (timeBackString == null || !TimeSpan.TryParse(timeBackString, out var timeBack))
                timeBack = defaultTimeBack;

            endTime = DateTimeOffset.UtcNow;
            beginTime = endTime.Subtract(timeBack);
        }

        return (beginTime, endTime);
    }

    /// <summary>
    /// Splits the range into consecutive chunks no longer than maxDuration; the last chunk holds
    /// the remainder. Example: 0h to 5h with 2h gives [0,2],[2,4],[4,5]. Equal bounds give one
    /// empty chunk; a zero or negative maxDuration never ends the loop.
    /// </summary>
    public static List<(DateTimeOffset start, DateTimeOffset end)> SplitTimeInterval(DateTimeOffset time1,
        DateTimeOffset time2, TimeSpan maxDuration)
    {
        // Swapped so reversed input still yields ascending chunks.
        if (time2 < time1)
        {
            var tmpTime = time1;
            time1 = time2;
            time2 = tmpTime;
        }

        var intervals = new List<(DateTimeOffset start, DateTimeOffset end)>();

        while (time2.Subtract(time1) > maxDuration)
        {
            var endTmp = time1.Add(maxDuration);
            intervals.Add((time1, endTmp));
            time1 = endTmp;
        }

        intervals.Add((time1, time2));

        return intervals;
    }
}
