using System.Net;

namespace SolleVia.PlatformClient;

/// <summary>
/// Outcome of a call ownership take-over request.
/// </summary>
/// <param name="StatusCode">HTTP status from the platform.</param>
/// <param name="IsSuccess">Whether the take-over succeeded.</param>
/// <param name="Code">Result code reported by the platform, if any.</param>
public sealed record PlatformCallOwnershipTakeoverResult(
    HttpStatusCode StatusCode,
    bool IsSuccess,
    string? Code);
