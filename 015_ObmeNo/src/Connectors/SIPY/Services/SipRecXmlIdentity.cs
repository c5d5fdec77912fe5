/*
 * Forwards opaque participant id checks and AOR user extraction to the Sipy runtime metadata
 * helper of the same name.
 */
namespace ObmeNo.Connectors.SIPY.Services;

internal static class SipRecXmlIdentity
{
    internal static bool IsOpaqueParticipantId(string? value) =>
        SolleVia.Sipy.Runtime.Metadata.SipRecXmlIdentity.IsOpaqueParticipantId(value);

    internal static string? AorUser(string? value) =>
        SolleVia.Sipy.Runtime.Metadata.SipRecXmlIdentity.AorUser(value);
}
