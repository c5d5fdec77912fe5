/*
 * Turns a storage directory and an initialization failure into log-friendly text: SafeDirectory
 * yields a full path or a placeholder, ErrorCategory maps the exception type to a label, and
 * ErrorCode formats its HResult as hex.
 */
using System.Globalization;

namespace SolleVia.DataAgent.SipyStorage;

internal static class SipyStorageDiagnostics
{
    internal static string SafeDirectory(string directory)
    {
        if (HasSensitiveSyntax(directory))
        {
            return "<redacted directory>";
        }

        var isUri = Uri.TryCreate(directory, UriKind.Absolute, out var uri);
        var separator = directory.IndexOf(':');
        // Requiring separator > 1 keeps a one-letter drive prefix, such as the C in C:\data, from
        // counting as a scheme.
        var hasSchemeSyntax = separator > 1 && Uri.CheckSchemeName(directory[..separator]);
        if (!isUri && (hasSchemeSyntax || directory.Contains("://", StringComparison.Ordinal)))
        {
            return "<non-filesystem directory>";
        }

        if (isUri && uri.Scheme.Length > 1)
        {
            if (!uri.IsFile || !string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Query))
            {
                return "<non-filesystem directory>";
            }

            directory = uri.LocalPath;
        }

        // Repeated because a file URI's LocalPath is unescaped, so an encoded '@', '?' or '#' only
        // shows up here.
        if (HasSensitiveSyntax(directory))
        {
            return "<redacted directory>";
        }

        try
        {
            return Path.GetFullPath(directory);
        }
        catch
        {
            return "<invalid directory>";
        }
    }

    private static bool HasSensitiveSyntax(string directory) =>
        directory.IndexOfAny(['@', '?', '#']) >= 0;

    /// <summary>
    /// ArgumentOutOfRangeException derives from ArgumentException, so it must be matched first.
    /// </summary>
    internal static string ErrorCategory(Exception exception) => exception switch
    {
        UnauthorizedAccessException => "permission_denied",
        ArgumentOutOfRangeException => "invalid_configuration",
        ArgumentException or NotSupportedException => "invalid_path",
        IOException => "io_error",
        _ => "initialization_error"
    };

    /// <summary>
    /// For example, HResult -2147024891 becomes 0x80070005.
    /// </summary>
    internal static string ErrorCode(Exception exception) =>
        string.Create(CultureInfo.InvariantCulture, $"0x{exception.HResult:X8}");
}
