using Microsoft.Extensions.Configuration;

namespace ObmeNo.Core.Utils;

/// <summary>
///     Utility class for handling verbose mode startup configuration.
///     Provides mechanisms to detect verbose mode activation through environment variables and configuration files.
/// </summary>
public static class VerboseUtils
{
    /// <summary>
    ///     Determines if verbose startup mode is enabled.
    ///     Checks for verbose mode activation via:
    ///     1. Environment variable: SOLLEVIA_VERBOSE=true (highest priority)
    ///     2. AppSettings configuration: "VerboseStartup": "true"
    /// </summary>
    /// <param name="config">The configuration object to check for verbose mode settings.</param>
    /// <returns>True if verbose mode is enabled; otherwise, false.</returns>
    public static bool IsVerboseStartup(IConfiguration config)
    {
        // The environment variable wins; only the exact text "true", case-insensitive, enables it,
        // so "1" or "yes" do not.
        var verboseEnv = Environment.GetEnvironmentVariable("SOLLEVIA_VERBOSE");
        if (!string.IsNullOrEmpty(verboseEnv) &&
            verboseEnv.ToLowerInvariant() == "true")
            return true;

        // Read only when the environment variable does not enable verbose mode.
        var verboseConfig = config["VerboseStartup"];
        if (!string.IsNullOrEmpty(verboseConfig) &&
            verboseConfig.ToLowerInvariant() == "true")
            return true;

        return false;
    }
}
