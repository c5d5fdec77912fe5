namespace SolleVia.Sipy.Core.SipRec.Contracts;
/// <summary>
/// NENA identifiers present in PCapture SIPREC metadata.
/// </summary>
/// <param name="CallId">The NENA call identifier.</param>
/// <param name="IncidentId">The NENA incident identifier.</param>
public sealed record SipRecNenaIdentifiers
{
    /// <summary>
    /// Initializes a new instance of the <see cref="SipRecNenaIdentifiers"/> record.
    /// </summary>
    /// <param name="callId">The NENA call identifier.</param>
    /// <param name="incidentId">The NENA incident identifier.</param>
    /// <exception cref="ArgumentException">Thrown when neither identifier is supplied.</exception>
    public SipRecNenaIdentifiers(string? callId, string? incidentId)
    {
        CallId = ContractGuard.Optional(callId);
        IncidentId = ContractGuard.Optional(incidentId);
        // The check runs after trimming, so two whitespace-only arguments count as absent and
        // throw. One usable identifier is enough.
        if (CallId is null && IncidentId is null)
        {
            // No parameter name is given because the rule spans both arguments.
            throw new ArgumentException("At least one NENA identifier must be supplied.");
        }
    }

    /// <summary>
    /// Gets the NENA call identifier.
    /// </summary>
    public string? CallId { get; }
    /// <summary>
    /// Gets the NENA incident identifier.
    /// </summary>
    public string? IncidentId { get; }
}
