using System.Net.Http.Headers;

namespace ObmeNo;

/// <summary>
/// Cache-Control values for the static files of the embedded management UI.
/// </summary>
/// <remarks>The classification keys off the request path, not the file extension: only the
/// fingerprinted bundles under /assets/ are cached as immutable, everything else is
/// revalidated.</remarks>
public static class StaticAssetCache
{
    /// <summary>
    /// The fingerprinted bundles under /assets/, cached for a year.
    /// </summary>
    public const string ImmutableAssets = "public, max-age=31536000, immutable";

    /// <summary>
    /// Everything else: stored by the browser, but revalidated before use.
    /// </summary>
    public const string RevalidateShell = "no-cache";

    /// <summary>
    /// A null path gets no-cache. The prefix test ignores case, so "/Assets/app.js" is immutable,
    /// but "/assets" without the trailing slash is not.
    /// </summary>
    public static string CacheControlFor(string requestPath)
    {
        if (requestPath != null && requestPath.StartsWith("/assets/", StringComparison.OrdinalIgnoreCase))
        {
            // 31536000 seconds is 365 days.
            return ImmutableAssets;
        }

        return RevalidateShell;
    }
}
