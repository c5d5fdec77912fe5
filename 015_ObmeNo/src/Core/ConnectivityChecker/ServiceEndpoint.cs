/*
 * Describes the network endpoints to be probed and holds the outcome of probing one of them.
 * ServiceEndpointsConfiguration builds the application and realtime endpoints from URLs and fills
 * the upload hosts from a data-center lookup. It also keeps fixed entries for installer downloads,
 * log shipping and certificate-revocation checks. GetRequiredEndpoints flattens these into one
 * probe list. ConnectivityResult carries one endpoint's reachability, certificate verdict, timing,
 * error text and free-form details.
 */
using System.Text.Json.Serialization;

namespace ObmeNo.Core.ConnectivityChecker;

/// <summary>
/// The defaults describe a TLS endpoint on port 443 with a 10-second timeout; every endpoint built
/// in this file lowers the timeout to 5000 ms. TestPath stays null unless an endpoint supplies one;
/// here only Coach and the two installer entries do.
/// </summary>
public class ServiceEndpoint
{
    public string Name { get; set; } = string.Empty;
    public string Host { get; set; } = string.Empty;
    public int Port { get; set; } = 443;
    public string Purpose { get; set; } = string.Empty;
    public string? TestPath { get; set; }
    public bool RequiresSSL { get; set; } = true;
    public int TimeoutMs { get; set; } = 10000;
    public Dictionary<string, string> Headers { get; set; } = new();
}


public class ConnectivityResult
{
    public string ServiceName { get; set; } = string.Empty;
    public string Host { get; set; } = string.Empty;
    public int Port { get; set; }
    public string Purpose { get; set; } = string.Empty;
    public bool IsAccessible { get; set; }

    /// <summary>
    /// The attribute fixes the JSON name as "sslValid" whatever the property's spelling. The
    /// nullable type lets a result carry no certificate verdict at all.
    /// </summary>
    [JsonPropertyName("sslValid")]
    public bool? SSLValid { get; set; }
    public long ResponseTimeMs { get; set; }
    public string? ErrorMessage { get; set; }
    public Dictionary<string, object?> Details { get; set; } = new();
    /// <summary>
    /// Stamped with the UTC time when the result object is constructed, not when the probe
    /// finishes, unless a caller overwrites it.
    /// </summary>
    public DateTime TestTimestamp { get; set; } = DateTime.UtcNow;
}

public class ServiceEndpointsConfiguration
{
    /// <summary>
    /// Chains to the URL-based constructor with fixed application and realtime URLs and the
    /// "us-gov" data-center key, so Coach and Realtime are populated here as well.
    /// </summary>
    public ServiceEndpointsConfiguration() : this("https://app.vendor.example", "https://realtime.vendor.example", "us-gov")
    {
        
    }

    /// <summary>
    /// Property initializers run before this body, so CADUploads and AudioUploads already exist and
    /// only their Host is filled from the entry selected by dataCenter. Connections stays null
    /// unless a URL is given, and GetRequiredEndpoints then leaves it out.
    /// </summary>
    public ServiceEndpointsConfiguration(string coachUrl, string realtimeUrl, string dataCenter, Uri? connectionsUrl = null)
    {
        Coach =        FromUrl("Coach (SolleVia App)", "Main application", coachUrl, "/health");
        Realtime =     FromUrl("Realtime Audio", "Real-time audio", realtimeUrl);
        CADUploads.Host = Constants.DataCenters[dataCenter].CadBucket;
        AudioUploads.Host = Constants.DataCenters[dataCenter].FtpBucket;
        Connections = connectionsUrl == null
            ? null
            : FromUrl("SolleVia Connections", "Remote agent upgrades", connectionsUrl.ToString());
    }
    private static ServiceEndpoint FromUrl(string name, string purpose, string url, string? testPath = null)
    {
        var uri = new Uri(url);
        return new ServiceEndpoint
        {
            Name = name,
            Purpose = purpose,
            Host = uri.Host,
            Port = uri.Port,
            TestPath = testPath,
            RequiresSSL = uri.Scheme == Uri.UriSchemeHttps,
            TimeoutMs = 5000
        };
    }

    /// <summary>
    /// Host is left empty here and is assigned by the constructor from the data-center lookup; the
    /// same holds for AudioUploads.
    /// </summary>
    public ServiceEndpoint CADUploads { get; set; } = new()
    {
        Name = "CAD Uploads",
        Port = 443,
        Purpose = "CAD Uploads",
        RequiresSSL = true,
        TimeoutMs = 5000
    };
    public ServiceEndpoint AudioUploads { get; set; } = new()
    {
        Name = "Audio Uploads",
        Port = 443,
        Purpose = "Audio Uploads",
        RequiresSSL = true,
        TimeoutMs = 5000
    };
    public ServiceEndpoint DataAgentInstaller { get; set; } = new()
    {
        Name = "Data Agent Installer",
        Host = "download.vendor.example",
        Port = 443,
        Purpose = "Data Agent Installer",
        TestPath = "/PriteZo.exe",
        RequiresSSL = true,
        TimeoutMs = 5000
    };
    public ServiceEndpoint DataAgentInstallerFallback { get; set; } = new()
    {
        Name = "Data Agent Installer (S3 fallback)",
        Host = "installer-mirror.vendor.example",
        Port = 443,
        Purpose = "Data Agent Installer (alternate)",
        TestPath = "/PriteZo.exe",
        RequiresSSL = true,
        TimeoutMs = 5000
    };
    public ServiceEndpoint AgentLogs { get; set; } = new()
    {
        Name = "Agent Logs",
        Host = "otlp.us5.datadoghq.com",
        Port = 443,
        Purpose = "Agent Logs",
        RequiresSSL = true,
        TimeoutMs = 5000
    };

    // SSL connectivity check endpoints. Port 80 plaintext — validation does not
    // involve the cert being probed.
    public ServiceEndpoint OCSPR2M01 { get; set; } = new()
    {
        Name = "SSL Cert Check — OCSP R2M01",
        Host = "ocsp.r2m01.amazontrust.com",
        Port = 80,
        Purpose = "SSL Cert Check — OCSP R2M01",
        RequiresSSL = false,
        TimeoutMs = 5000
    };
    public ServiceEndpoint CRLCertCheck { get; set; } = new()
    {
        Name = "SSL Cert Check — CRL",
        Host = "crl.r2m01.amazontrust.com",
        Port = 80,
        Purpose = "SSL Cert Check — CRL",
        RequiresSSL = false,
        TimeoutMs = 5000
    };
    public ServiceEndpoint CAIssuersCheck { get; set; } = new()
    {
        Name = "SSL Cert Check — CA Issuers",
        Host = "crt.r2m01.amazontrust.com",
        Port = 80,
        Purpose = "SSL Cert Check — CA Issuers",
        RequiresSSL = false,
        TimeoutMs = 5000
    };
    public ServiceEndpoint OCSPRootCA1 { get; set; } = new()
    {
        Name = "SSL Cert Check — OCSP RootCA1",
        Host = "ocsp.rootca1.amazontrust.com",
        Port = 80,
        Purpose = "SSL Cert Check — OCSP RootCA1",
        RequiresSSL = false,
        TimeoutMs = 5000
    };
    public ServiceEndpoint OCSPRootG2 { get; set; } = new()
    {
        Name = "SSL Cert Check — OCSP RootG2",
        Host = "ocsp.rootg2.amazontrust.com",
        Port = 80,
        Purpose = "SSL Cert Check — OCSP RootG2",
        RequiresSSL = false,
        TimeoutMs = 5000
    };

    /// <summary>
    /// Declared non-null with null! because both constructors assign Coach and Realtime through
    /// FromUrl before the object is returned.
    /// </summary>
    public ServiceEndpoint Coach { get; set; } = null!;
    public ServiceEndpoint Realtime { get; set; } = null!;
    public ServiceEndpoint? Connections { get; set; }


    /// <summary>
    /// Builds a new list on each call, but its entries are the same objects the properties hold, so
    /// changing an entry changes this configuration. The order is fixed: six core endpoints, then
    /// Connections if present, then five certificate-check endpoints, giving 11 or 12 entries.
    /// </summary>
    public List<ServiceEndpoint> GetRequiredEndpoints()
    {
        var endpoints = new List<ServiceEndpoint>
        {
            Coach,
            Realtime,
            CADUploads,
            AudioUploads,
            DataAgentInstaller,
            AgentLogs
        };

        if (Connections is not null)
            endpoints.Add(Connections);

        // SSL connectivity check endpoints
        endpoints.AddRange([
            OCSPR2M01,
            CRLCertCheck,
            CAIssuersCheck,
            OCSPRootCA1,
            OCSPRootG2,
        ]);

        return endpoints;
    }
}
