using Quartz;
using Quartz.Util;
using Serilog;
using System.Globalization;

namespace ObmeNo.Core.Utils;
public static class QuartzUtils
{
    /// <summary>
    /// With these styles an offset-less time is read as local and converted to UTC.
    /// </summary>
    public const DateTimeStyles DefaultDateTimeStyles = DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeLocal;

    public static bool CheckParams(ILogger logger, IJobExecutionContext context, params string[] names)
    {
        string cfgError = string.Empty;
        foreach (string name in names)
        {
            // Missing and whitespace-only values both fail; every failing name is collected before
            // a single error is logged.
            if (!context.MergedJobDataMap.Contains(name) || string.IsNullOrWhiteSpace(context.MergedJobDataMap.GetString(name)))
            {
                cfgError += $"Parameter {name} is not set. ";
            }
        }

        if (!string.IsNullOrWhiteSpace(cfgError))
        {
            logger.Error(cfgError);
            return false;
        }

        return true;
    }

    public static bool IsConnectorParameterTrue(IJobExecutionContext context, string key)
    {
        string? parameterValue = context.MergedJobDataMap[key]?.ToString();
        // A missing or blank value reads as false, without calling ConvertToBool.
        return !string.IsNullOrWhiteSpace(parameterValue) && Utils.ConvertToBool(parameterValue);
    }

    /// <summary>
    /// Returns the parameter's string value with surrounding whitespace removed, or null
    /// when the parameter is unset or blank.
    /// </summary>
    public static string? TrimmedParam(IJobExecutionContext context, string key)
        => context.MergedJobDataMap.TryGetString(key, out var value) && !string.IsNullOrWhiteSpace(value)
            ? value.Trim() : null;

    /// <summary>
    /// Reads the parameter and parses it as <typeparamref name="T"/> with the given provider (null
    /// means the current culture). Returns false, with <paramref name="value"/> left default, when
    /// the parameter is unset, blank or does not parse.
    /// </summary>
    public static bool TryParseParam<T>(IJobExecutionContext context, string key, IFormatProvider? provider, out T value)
        where T : IParsable<T>
    {
        if (TrimmedParam(context, key) is { } text && T.TryParse(text, provider, out var parsed))
        {
            value = parsed;
            return true;
        }

        value = default!;
        return false;
    }

    /// <summary>
    /// Returns the parameter as a <see cref="DateTimeOffset"/>, or null when the
    /// parameter is unset or unparseable. With no <paramref name="format"/> it is
    /// parsed with the culture's own rules; with one it must match that
    /// <see cref="DateTime.ParseExact(string, string, IFormatProvider)">precise format</see>.
    /// </summary>
    public static DateTimeOffset? TimeParam(IJobExecutionContext context, string key,
        string? format = null, DateTimeStyles styles = DefaultDateTimeStyles)
    {
        if (TrimmedParam(context, key) is not { } value)
            return null;

        // A null provider means the current culture's parsing rules apply.
        bool succeeded = format is null
            ? DateTimeOffset.TryParse(value, null, styles, out var parsed)
            : DateTimeOffset.TryParseExact(value, format, null, styles, out parsed);

        return succeeded ? parsed : null;
    }
}
