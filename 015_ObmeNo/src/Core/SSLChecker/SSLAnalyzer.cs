using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace ObmeNo.Core.SSLChecker;

/// <summary>
/// The outcome of one TLS handshake attempt with one protocol version.
/// </summary>
public class SSLProtocolResult
{
    public SslProtocols Protocol { get; set; }
    public bool Supported { get; set; }
    public string? CipherSuite { get; set; }
    public string? CertificateSubject { get; set; }
    public string? CertificateIssuer { get; set; }
    public DateTime? CertificateExpires { get; set; }
    public SslPolicyErrors PolicyErrors { get; set; }
    public string? Error { get; set; }
}

/// <summary>
/// Tries a TLS handshake with a host once per protocol version and reports which succeed, with
/// the certificate and cipher the server chose.
/// </summary>
public class SSLAnalyzer(string hostname, int port = 443, int timeoutMs = 10000)
{
    private static readonly SslProtocols[] Protocols = [SslProtocols.Tls12, SslProtocols.Tls13];

    public async Task<List<SSLProtocolResult>> AnalyzeSSLTLSAsync()
    {
        var results = new List<SSLProtocolResult>();
        foreach (var protocol in Protocols)
        {
            results.Add(await TryHandshakeAsync(protocol));
        }

        return results;
    }

    public string PrintAnalysisResults(List<SSLProtocolResult> results)
    {
        var text = new StringBuilder();
        text.AppendLine($"SSL/TLS analysis for {hostname}:{port}");
        foreach (var result in results)
        {
            text.AppendLine(result.Supported
                ? $"{result.Protocol}: supported, cipher {result.CipherSuite}, certificate {result.CertificateSubject} issued by {result.CertificateIssuer}, expires {result.CertificateExpires:u}, policy errors {result.PolicyErrors}"
                : $"{result.Protocol}: not supported ({result.Error})");
        }

        Console.Write(text);
        return text.ToString();
    }

    private async Task<SSLProtocolResult> TryHandshakeAsync(SslProtocols protocol)
    {
        var result = new SSLProtocolResult { Protocol = protocol };
        try
        {
            using var timeout = new CancellationTokenSource(timeoutMs);
            using var client = new TcpClient();
            await client.ConnectAsync(hostname, port, timeout.Token);
            await using var stream = new SslStream(client.GetStream(), false, (_, certificate, _, errors) =>
            {
                // The handshake goes on whatever the certificate, so its faults can be reported.
                result.PolicyErrors = errors;
                if (certificate is X509Certificate2 x509)
                {
                    result.CertificateSubject = x509.Subject;
                    result.CertificateIssuer = x509.Issuer;
                    result.CertificateExpires = x509.NotAfter;
                }

                return true;
            });
            await stream.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
            {
                TargetHost = hostname,
                EnabledSslProtocols = protocol
            }, timeout.Token);
            result.Supported = true;
            result.CipherSuite = stream.NegotiatedCipherSuite.ToString();
        }
        catch (Exception ex)
        {
            result.Error = ex.Message;
        }

        return result;
    }
}
