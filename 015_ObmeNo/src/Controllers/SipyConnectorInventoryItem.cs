namespace ObmeNo.Controllers;

/// <summary>
/// Wire shape for a single Sipy connector as AppConnect reports it. Compact subset
/// of AppConnect's ConnectorDto.
/// </summary>
public sealed record SipyConnectorInventoryItem(
    string Id,
    string Name,
    string TenantName,
    bool IsActive);
