namespace ObmeNo.Capture;

/// <summary>
/// Defines when two configured Capture addresses name the same physical authority. This is deliberately
/// narrower than URI string comparison: scheme, host spelling, and the implicit port cannot split trust.
/// Paths remain distinct because the API root is part of the configured resource identity.
/// </summary>
internal static class CaptureEndpointIdentity
{
    /// <summary>
    /// Rejects anything but absolute http or https without user info, query or fragment, so
    /// identity never carries credentials or per-request parts.
    /// </summary>
    public static bool TryCreate(string? endpoint, out Uri connectionUri, out string identity)
    {
        connectionUri = null!;
        identity = null!;
        if (!Uri.TryCreate(endpoint?.Trim(), UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) ||
            string.IsNullOrWhiteSpace(uri.Host) ||
            !string.IsNullOrEmpty(uri.UserInfo) ||
            !string.IsNullOrEmpty(uri.Query) ||
            !string.IsNullOrEmpty(uri.Fragment))
            return false;
        var scheme = uri.Scheme.ToLowerInvariant();
        var host = uri.Host.ToLowerInvariant();
        if (host.Contains(':') && !host.StartsWith("[", StringComparison.Ordinal)) host = $"[{host}]";
        var port = uri.IsDefaultPort ? scheme == Uri.UriSchemeHttps ? 443 : 80 : uri.Port;
        // Collapses repeated and trailing slashes: "/api//v1/" becomes "/api/v1", and an empty
        // path becomes "/".
        var path = NormalizePath(uri.AbsolutePath);
        identity = $"{scheme}://{host}:{port}{path}";
        // Connection URI always ends in "/" so relative paths resolve under the API root rather
        // than replacing its last segment.
        connectionUri = new Uri(identity.EndsWith('/') ? identity : identity + "/", UriKind.Absolute);
        return true;
    }

    /// <summary>
    /// Unparseable input still yields a key, the trimmed text or "unknown", so blank endpoints all
    /// contend for one slot.
    /// </summary>
    public static string GetIdentity(string? endpoint) =>
        TryCreate(endpoint, out _, out var identity) ? identity :
        string.IsNullOrWhiteSpace(endpoint) ? "unknown" : endpoint.Trim();

    private static string NormalizePath(string path)
    {
        var segments = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
        return segments.Length == 0 ? "/" : "/" + string.Join('/', segments);
    }
}
