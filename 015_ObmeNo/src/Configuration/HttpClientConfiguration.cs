using System.Security.Authentication;

namespace ObmeNo.Configuration;

/// <summary>
/// TLS and connection settings for the HTTP clients connectors build, bound from the
/// "HttpClient" section.
/// </summary>
public class HttpClientConfiguration
{
    public const string SectionName = "HttpClient";

    /// <summary>
    /// Comma-separated <see cref="SslProtocols"/> names.
    /// </summary>
    public string SslProtocols { get; set; } = "Tls12,Tls13";

    public bool SkipSslValidation { get; set; }

    public bool EnableHttp2 { get; set; } = true;

    public int ConnectTimeoutMs { get; set; } = 30000;

    public int PooledConnectionLifetimeMinutes { get; set; } = 15;

    public int PooledConnectionIdleTimeoutMinutes { get; set; } = 2;

    public int MaxConnectionsPerServer { get; set; } = 10;

    public int RequestTimeoutMs { get; set; } = 120000;

    public SslProtocols GetSslProtocols()
    {
        var protocols = System.Security.Authentication.SslProtocols.None;
        foreach (var name in SslProtocols.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            protocols |= Enum.Parse<SslProtocols>(name, ignoreCase: true);
        }

        return protocols;
    }

    public HttpClientConfiguration Clone() => (HttpClientConfiguration)MemberwiseClone();
}
