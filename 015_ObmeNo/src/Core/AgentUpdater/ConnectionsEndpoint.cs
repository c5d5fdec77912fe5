using System.Diagnostics.CodeAnalysis;

namespace ObmeNo.Core.AgentUpdater;

/// <summary>
/// The one resolver: which Connections origin an agent reaches for the upgrade poll is decided here.
/// </summary>
/// <remarks>
/// A configured origin that is not an HTTPS origin with no path returns a failure and a disabled
/// endpoint — it does not fall back to the data-center map.
/// </remarks>
/// <param name="Origin">The resolved origin: scheme, host and optional port; no path, query, fragment or userinfo. Null when none is valid.</param>
public sealed record ConnectionsEndpoint(Uri? Origin)
{
    /// <summary>Named setting carrying an explicit Connections origin.</summary>
    public const string BaseUrlSetting = "Connections:BaseUrl";

    /// <summary>
    /// Resolve the origin for the upgrade poll. A configured <c>Connections:BaseUrl</c> wins;
    /// otherwise the data center's published Connections host is used; a disabled endpoint is the
    /// answer when neither holds to an acceptable origin.
    /// </summary>
    /// <param name="configured">The raw <c>Connections:BaseUrl</c> setting value, if any.</param>
    /// <param name="dataCenter">The startup data-center code.</param>
    /// <param name="coachHost">The startup Coach host. When this device has no configured origin, a host that is not the data center's registered Coach host leaves the endpoint disabled.</param>
    /// <param name="error">Set when a configured origin was rejected; the resolver never falls back from such a failure.</param>
    /// <returns>The origin, or an endpoint with a null <see cref="Origin"/> when none is valid.</returns>
    public static ConnectionsEndpoint Resolve(
        string? configured,
        string? dataCenter,
        string? coachHost,
        out string? error)
    {
        error = null;

        // An explicit setting, even a malformed one, decides the outcome. A rejected value reports
        // an error and disables the poll instead of falling through to the data-center map.
        if (!string.IsNullOrWhiteSpace(configured))
        {
            return TryCreateOrigin(configured, out Uri? origin)
                ? new ConnectionsEndpoint(origin)
                : Invalid(out error);
        }

        // The data-center host is only used when the startup Coach host matches the registered
        // one. A device pointed at another Coach host would otherwise poll the default region's
        // Connections service.
        String? mapped = dataCenter is not null
                         && !CoachHostOverridden(dataCenter, coachHost)
                         && Constants.ConnectionsHosts.TryGetValue(dataCenter!, out string? host)
                         && host is not null
                             ? host
                             : null;
        // A mapped host that fails the same origin checks leaves the endpoint disabled and sets no
        // error, because nothing configured was rejected.
        return mapped is not null && TryCreateOrigin(mapped, out Uri? resolved)
            ? new ConnectionsEndpoint(resolved)
            : new ConnectionsEndpoint((Uri?)null);
    }

    /// <summary>
    /// Whether the device's startup Coach host is not the data center's registered Coach host.
    /// </summary>
    public static bool CoachHostOverridden(string? dataCenter, string? coachHost) =>
        dataCenter is not null
        && coachHost is not null
        && Constants.DataCenters.TryGetValue(dataCenter, out var registered)
        && !string.Equals(
            coachHost.TrimEnd('/'),
            registered.Item1.TrimEnd('/'),
            StringComparison.OrdinalIgnoreCase);

    internal static bool TryCreateOrigin(string value, [NotNullWhen(true)] out Uri? origin)
    {
        origin = null;

        // The value is trimmed first, so stray whitespace from configuration does not make an
        // otherwise valid origin fail to parse.
        if (!Uri.TryCreate(value.Trim(), UriKind.Absolute, out Uri? uri))
        {
            return false;
        }

        // Plain http is accepted only on loopback. This allows a local test service without
        // sending the token in clear over a network.
        bool secure = uri.Scheme == Uri.UriSchemeHttps
                      || uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback;

        // HTTPS origin, no path/query/userinfo; plain http only on loopback.
        bool clean = secure
                     && uri.UserInfo.Length == 0
                     && uri.Query.Length == 0
                     && uri.Fragment.Length == 0
                     && uri.AbsolutePath == "/";

        if (!clean)
        {
            return false;
        }

        origin = new Uri(uri.GetLeftPart(UriPartial.Authority) + "/");
        return true;
    }

    #region Helpers

    private static ConnectionsEndpoint Invalid(out string? error)
    {
        // The message names only the setting and the rule, never the rejected value, so the log
        // does not repeat a URL that may hold credentials.
        error = $"{BaseUrlSetting} must be an HTTPS origin with no path, query or credentials; plain HTTP is allowed only on loopback.";
        return new ConnectionsEndpoint((Uri?)null);
    }

    #endregion
}
