using Serilog;
using Serilog.Events;

namespace ObmeNo.Connectors.SIPY.Services;

/// <summary>
/// Extension methods for ILogger to include call ID in log messages.
/// </summary>
internal static class LoggerExtensions
{
    private const string UnknownCallId = "unknown-call";

    /// <summary>
    /// Log a Verbose-level message with call ID.
    /// </summary>
    public static void CallVerbose(this ILogger logger, string callId, string messageTemplate, params object[] propertyValues)
    {
        LogWithCall(logger, callId, LogEventLevel.Verbose, null, messageTemplate, propertyValues);
    }

    /// <summary>
    /// Log a Verbose-level message with call ID and exception.
    /// </summary>
    public static void CallVerbose(this ILogger logger, string callId, Exception exception, string messageTemplate, params object[] propertyValues)
    {
        LogWithCall(logger, callId, LogEventLevel.Verbose, exception, messageTemplate, propertyValues);
    }

    /// <summary>
    /// Log a Debug-level message with call ID.
    /// </summary>
    public static void CallDebug(this ILogger logger, string callId, string messageTemplate, params object[] propertyValues)
    {
        LogWithCall(logger, callId, LogEventLevel.Debug, null, messageTemplate, propertyValues);
    }

    /// <summary>
    /// Log a Debug-level message with call ID and exception.
    /// </summary>
    public static void CallDebug(this ILogger logger, string callId, Exception exception, string messageTemplate, params object[] propertyValues)
    {
        LogWithCall(logger, callId, LogEventLevel.Debug, exception, messageTemplate, propertyValues);
    }

    /// <summary>
    /// Log an Information-level message with call ID.
    /// </summary>
    public static void CallInformation(this ILogger logger, string callId, string messageTemplate, params object[] propertyValues)
    {
        LogWithCall(logger, callId, LogEventLevel.Information, null, messageTemplate, propertyValues);
    }

    /// <summary>
    /// Log an Information-level message with call ID and exception.
    /// </summary>
    public static void CallInformation(this ILogger logger, string callId, Exception exception, string messageTemplate, params object[] propertyValues)
    {
        LogWithCall(logger, callId, LogEventLevel.Information, exception, messageTemplate, propertyValues);
    }

    /// <summary>
    /// Log a Warning-level message with call ID.
    /// </summary>
    public static void CallWarning(this ILogger logger, string callId, string messageTemplate, params object[] propertyValues)
    {
        LogWithCall(logger, callId, LogEventLevel.Warning, null, messageTemplate, propertyValues);
    }

    /// <summary>
    /// Log a Warning-level message with call ID and exception.
    /// </summary>
    public static void CallWarning(this ILogger logger, string callId, Exception exception, string messageTemplate, params object[] propertyValues)
    {
        LogWithCall(logger, callId, LogEventLevel.Warning, exception, messageTemplate, propertyValues);
    }

    /// <summary>
    /// Log an Error-level message with call ID.
    /// </summary>
    public static void CallError(this ILogger logger, string callId, string messageTemplate, params object[] propertyValues)
    {
        LogWithCall(logger, callId, LogEventLevel.Error, null, messageTemplate, propertyValues);
    }

    /// <summary>
    /// Log an Error-level message with call ID and exception.
    /// </summary>
    public static void CallError(this ILogger logger, string callId, Exception exception, string messageTemplate, params object[] propertyValues)
    {
        LogWithCall(logger, callId, LogEventLevel.Error, exception, messageTemplate, propertyValues);
    }

    /// <summary>
    /// Shared path for every level: normalizes the call ID, prefixes the template and forwards to
    /// Serilog, with or without the exception.
    /// </summary>
    private static void LogWithCall(ILogger logger, string callId, LogEventLevel level, Exception? exception, string messageTemplate, params object[] propertyValues)
    {
        var normalizedCallId = NormalizeCallId(callId);
        // The call ID is always the first template property, so positional values line up with the
        // caller's template shifted by one; a caller template that already names {CallId} would
        // get its own argument bound to a different slot.
        var messageWithCallId = "[{CallId}] " + messageTemplate;

        var arguments = BuildArguments(normalizedCallId, propertyValues);
        // Picks the Write overload so a missing exception is not passed as an argument.
        if (exception is null)
        {
            logger.Write(level, messageWithCallId, arguments);
            return;
        }

        logger.Write(level, exception, messageWithCallId, arguments);
    }

    /// <summary>
    /// Returns a new array with the call ID at index 0 followed by the caller's values in order,
    /// e.g. ("c1", ["a", 5]) gives ["c1", "a", 5]. The caller's array is never modified.
    /// </summary>
    private static object[] BuildArguments(string callId, object[] propertyValues)
    {
        // With no caller values the result is just the call ID, so the extra copy is skipped.
        if (propertyValues.Length == 0)
        {
            return [callId];
        }

        var arguments = new object[propertyValues.Length + 1];
        arguments[0] = callId;
        Array.Copy(propertyValues, 0, arguments, 1, propertyValues.Length);
        return arguments;
    }

    /// <summary>
    /// Null, empty or whitespace-only IDs all log as the same fallback, so entries without a real
    /// call can still be filtered together.
    /// </summary>
    private static string NormalizeCallId(string callId)
    {
        return string.IsNullOrWhiteSpace(callId) ? UnknownCallId : callId;
    }
}
