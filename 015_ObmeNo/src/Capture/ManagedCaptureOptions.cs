/*
 * Managed capture settings: an enable flag, a connections base URL and per-connection bindings.
 * Each binding ties a connection to an agent, tenant, Capture instance, certificate reference,
 * enrollment code and local endpoint.
 */
using ObmeNo.Configuration;
namespace ObmeNo.Capture;
public sealed class ManagedCaptureOptions
{
    public bool Enabled { get; set; }
    /// <summary>
    /// Empty string by default, so unset configuration yields "" rather than null.
    /// </summary>
    public string ConnectionsBaseUrl { get; set; } = "";
    public List<ManagedCaptureBinding> Bindings { get; set; } = [];
}
public sealed class ManagedCaptureBinding
{
    public Guid ConnectionId { get; set; }
    public Guid AgentId { get; set; }
    public long TenantId { get; set; }
    public Guid CaptureInstanceId { get; set; }
    public string CertificateReference { get; set; } = "";
    /// <summary>
    /// Defaults to an empty string, like CertificateReference.
    /// </summary>
    public string EnrollmentCode { get; set; } = "";
    public CaptureEndpointOptions LocalEndpoint { get; set; } = new();
    /// <summary>Legacy connector binding; only read so the validator can refuse it.</summary>
    public string? ConnectorId { get; set; }
}
