/*
 * Identifies a connector by its name and tenant name.
 */
namespace ObmeNo.Models.Realtime;

public class SipyConnectorInfo
{
    public required string Name { get; set; }
    public required string TenantName { get; set; }
}
