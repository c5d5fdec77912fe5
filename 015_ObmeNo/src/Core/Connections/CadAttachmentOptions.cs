namespace ObmeNo.Core.Connections;

/// <summary>
/// Settings for downloading CAD attachment files from presigned URLs. Unless
/// <see cref="AllowedHosts"/> is filled in, downloads are only allowed from
/// <see cref="DefaultHost"/>, the host of the data center chosen with
/// <see cref="ForDataCenter"/>. These settings are read from the <c>CadAttachments</c>
/// configuration section.
/// </summary>
public sealed class CadAttachmentOptions
{
    /// <summary>CAD attachment host names the worker downloads from.</summary>
    /// <remarks>
    /// If this list is filled in, it is used as-is and the data center's host is not added.
    /// Leave it empty to download from the data center's host.
    /// </remarks>
    public List<string> AllowedHosts { get; set; } = [];

    /// <summary>
    /// Maximum time allowed to download one file. Keep this lower than the local
    /// endpoint timeout used for the attachment request, so the CAD's wait is never
    /// shorter than the agent's (<see cref="SdkHeadroom"/> allows for time spent reading it).
    /// </summary>
    public TimeSpan DownloadTimeout { get; set; } = TimeSpan.FromSeconds(10);

    /// <summary>Why attachment downloads cannot start, or <c>null</c> when they can.</summary>
    /// <remarks>
    /// Set at start-up when the configured settings cannot be read or used.
    /// </remarks>
    public string? DisabledReason { get; private set; }

    /// <summary>Whether the host can actually download attachment files.</summary>
    public bool Enabled => DisabledReason is null;

    /// <summary>Records why attachment downloads cannot start.</summary>
    public void Disable(string reason)
    {
        // A blank reason is refused, so a disabled instance always carries a readable reason.
        ArgumentException.ThrowIfNullOrWhiteSpace(reason);
        DisabledReason = reason;
    }

    /// <summary>
    /// Time kept free between <see cref="DownloadTimeout"/> and the local API timeout.
    /// </summary>
    /// <remarks>
    /// A download that ends right at <see cref="DownloadTimeout"/> still has this much time
    /// to be read and stored before <c>ConnectionsHub:LocalApiTimeoutSeconds</c> runs out.
    /// </remarks>
    public static readonly TimeSpan SdkHeadroom = TimeSpan.FromSeconds(5);

    /// <summary>Checks whether these settings can be used, or why they cannot.</summary>
    public string? Problem(TimeSpan localApiTimeout)
    {
        // With ConnectionsHub:LocalApiTimeoutSeconds at 30, the limit is 25 seconds. The 10-second
        // default therefore needs a local timeout of at least 15 seconds.
        var maximumDownloadTimeout = localApiTimeout - SdkHeadroom;

        if (DownloadTimeout <= TimeSpan.Zero || DownloadTimeout > maximumDownloadTimeout)
        {
            return $"{SectionName}:DownloadTimeout must be more than zero and at most {maximumDownloadTimeout.TotalSeconds:0.###} seconds, " +
                $"{SdkHeadroom.TotalSeconds:0} seconds less than ConnectionsHub:LocalApiTimeoutSeconds, " +
                "so the CAD has time to store the file.";
        }

        // CheckHostName returns Dns only for names, so IP literals, blanks and wildcard patterns
        // are rejected here. Allows compares entries by exact name, so a pattern could never match
        // anyway.
        if (AllowedHosts.Any(host => string.IsNullOrWhiteSpace(host)
             || Uri.CheckHostName(host) != UriHostNameType.Dns
             || host.Contains('*')))
        {
            return $"{SectionName}:AllowedHosts entries must be host names, such as 's3-fips.us-gov-west-1.amazonaws.com'.";
        }

        return null;
    }
    /// <summary>
    /// A null or unknown data center keeps the us-gov host. The same instance is returned, so the
    /// call can be chained after construction or binding.
    /// </summary>
    public CadAttachmentOptions ForDataCenter(string? dataCenter)
    {
        if (dataCenter is not null && Constants.DataCenters.TryGetValue(dataCenter, out var entry))
            _defaultHost = entry.Item5;
        return this;
    }
    private string _defaultHost = Constants.DataCenters["us-gov"].Item5;

    /// <summary>Host a presigned CAD URL is allowed to download from.</summary>
    public string DefaultHost => _defaultHost;

    /// <summary>
    /// Checks whether a URL is safe to download from — HTTPS, no user
    /// information, and a host on the allow-list.
    /// </summary>
    public bool Allows(Uri? url)
    {
        // A disabled instance refuses every URL. An explicit non-443 port and any IP-literal host
        // are refused even over HTTPS.
        if (!Enabled || url is null || !url.IsAbsoluteUri || url.Scheme != Uri.UriSchemeHttps
            || url.Port != 443 || !string.IsNullOrEmpty(url.UserInfo) || url.HostNameType != UriHostNameType.Dns)
            return false;

        // IdnHost gives the ASCII form of the name. The trailing dot is trimmed on both sides, so
        // "example.com." matches "example.com".
        var host = url.IdnHost.TrimEnd('.');
        // A non-empty AllowedHosts replaces the data center's host entirely rather than adding to
        // it.
        var allowed = AllowedHosts.Count > 0 ? AllowedHosts : [_defaultHost];
        return allowed.Any(a => string.Equals(a.TrimEnd('.'), host, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>The configuration section these settings are read from.</summary>
    public const string SectionName = "CadAttachments";
}
