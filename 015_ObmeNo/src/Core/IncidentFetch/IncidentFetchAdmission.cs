/*
 * Outcome of admitting an incident-fetch command: shared instances for accepted, invalid and
 * unsupported results with fixed reason codes, and Refused builds one with a caller-given reason.
 */
using System.Security.Cryptography;
namespace ObmeNo.Core.IncidentFetch;
public sealed record IncidentFetchAdmission(
    IncidentFetchAdmissionResult Result,
    string? Reason = null)
{
    public static readonly IncidentFetchAdmission Accepted = new(IncidentFetchAdmissionResult.Accepted);
    public static readonly IncidentFetchAdmission Invalid = new(
        IncidentFetchAdmissionResult.Invalid,
        "invalid_command");
    public static readonly IncidentFetchAdmission Unsupported = new(
        IncidentFetchAdmissionResult.Unsupported,
        "not_supported_by_vendor");
    public static IncidentFetchAdmission Refused(string reason) => new(
        IncidentFetchAdmissionResult.Refused,
        reason);
}
