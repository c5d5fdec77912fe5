using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using Serilog;
using ObmeNo.Configuration;
using ObmeNo.Core.IncidentFetch;

namespace ObmeNo.Controllers;

/// <summary>
/// The body of a CAD incident fetch command.  ResultPath names where the caller
/// wants the result written; Upload is an optional upload grant for the result.
/// </summary>
public sealed record CadFetchBody(
    string? OperationId,
    string? Attempt,
    long TenantId,
    string ConnectorType,
    string ConnectorProfileVersion,
    string CadIncidentId,
    DateTimeOffset? Deadline,
    string? ResultPath,
    CadFetchUploadGrant? Upload = null);
