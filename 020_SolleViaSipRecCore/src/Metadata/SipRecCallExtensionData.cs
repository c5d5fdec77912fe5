namespace SolleVia.SipRec.Core.Metadata;

/// <summary>Base SIPREC call metadata shared by the vendor extension data records.</summary>
public abstract record SipRecCallExtensionData(string? UserAgent, bool? CallingParty, string? CallId, string? NenaCallId,
    string? NenaIncidentId, string? To, string? From, string? PAssertedIdentity) : ISipRecExtensionData
{
    /// <inheritdoc />
    public abstract string Namespace { get; }
}
