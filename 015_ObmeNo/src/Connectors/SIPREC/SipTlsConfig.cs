namespace ObmeNo.Connectors.SIPREC;

/// <summary>
/// Configuration record for SIP-TLS transport on the SIPREC connector.
/// </summary>
public sealed record SipTlsConfig(
    bool   Enabled,
    int    ListenPort,
    string CertSource,     // "store" | "file"
    string CertThumbprint, // thumbprint hex (store source)
    string CertPath,       // PFX path (file source)
    string CertPassword);  // PFX password (file source)
