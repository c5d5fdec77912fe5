using System.Security.Cryptography.X509Certificates;

namespace SolleVia.SipRec.Core.Server;

/// <summary>Static configuration for an independent mutual-TLS listener.</summary>
/// <remarks>Initializes an immutable TLS listener configuration.</remarks>
/// <param name="listenPort">Independent TCP TLS listen port, between 1 and 65535.</param>
/// <param name="certificate">Server certificate; include the private key for .NET schannel compatibility.</param>
/// <exception cref="ArgumentOutOfRangeException"><paramref name="listenPort"/> is invalid.</exception>
/// <exception cref="ArgumentNullException"><paramref name="certificate"/> is null.</exception>
public sealed class SipRecTlsListenerOptions(int listenPort, X509Certificate2 certificate)
{
    /// <summary>Gets the independent TCP TLS listen port.</summary>
    public int ListenPort { get; } = listenPort is > 0 and <= 65_535
            ? listenPort
            : throw new ArgumentOutOfRangeException(
                nameof(listenPort),
                "Ports must be between 1 and 65535.");

    /// <summary>Gets the server certificate supplied to the SIP TLS channel.</summary>
    public X509Certificate2 Certificate { get; } = certificate
            ?? throw new ArgumentNullException(nameof(certificate));
}
