using System.Net;

namespace ObmeNo.Models.Realtime;

/// <summary>
/// Represents the result of a call ownership takeover attempt.
/// </summary>
public sealed record CallOwnershipTakeoverResult(HttpStatusCode StatusCode, bool IsSuccess, string? Code);
