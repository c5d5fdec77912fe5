/*
 * Sorts SIPREC participant ids into opaque tokens and party addresses. An id counts as an address
 * when it is a dial string, or when AorUser can pull a user part out of a tel:, sip: or sips: URI.
 * IsOpaqueParticipantId depends on AorUser returning null for anything else.
 */
using SIPSorcery.SIP;

namespace SolleVia.Sipy.Runtime.Metadata;

public static class SipRecXmlIdentity
{
    /// <summary>
    /// RFC 7865 participant ids are opaque tokens (base64 of a UUID). Some recorders put the
    /// party's AOR or number there instead; such an id is not opaque. A blank id carries nothing
    /// and counts as opaque.
    /// </summary>
    public static bool IsOpaqueParticipantId(string? value)
    {
        string? trimmed = value?.Trim();
        if (string.IsNullOrEmpty(trimmed))
        {
            return true;
        }

        // A dial string needs at least one digit and may hold only digits and dialing punctuation:
        // "+1(555)123-4567" passes, while "+1 555" fails on the space.
        bool dialString = trimmed.Any(char.IsAsciiDigit) && trimmed.All(character =>
            char.IsAsciiDigit(character) || character is '#' or '(' or ')' or '*' or '+' or '-' or '.');
        return !dialString && AorUser(trimmed) is null;
    }

    public static string? AorUser(string? value)
    {
        string? trimmed = value?.Trim();
        if (string.IsNullOrWhiteSpace(trimmed))
        {
            return null;
        }

        if (trimmed.StartsWith("tel:", StringComparison.OrdinalIgnoreCase))
        {
            const string Prefix = "tel:";
            string afterPrefix = trimmed[Prefix.Length..];
            // Drops tel: parameters after the first ';', so "tel:+15551234;ext=9" yields
            // "+15551234".
            string number = afterPrefix.Split(';', 2)[0].Trim();
            if (!number.Any(char.IsAsciiDigit) || !number.All(character =>
                char.IsAsciiDigit(character) || character is '#' or '(' or ')' or '*' or '+' or '-' or '.'))
            {
                return null;
            }

            return number;
        }

        if (!trimmed.StartsWith("sip:", StringComparison.OrdinalIgnoreCase) &&
            !trimmed.StartsWith("sips:", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        try
        {
            SIPURI aor = SIPURI.ParseSIPURI(trimmed);
            // Decodes percent-escapes in the user part, so "sip:%2B1555@host" yields "+1555". A
            // blank user gives null.
            string? user = aor.User is null ? null : Uri.UnescapeDataString(aor.User).Trim();
            return string.IsNullOrWhiteSpace(user) ? null : user;
        }
        catch (Exception)
        {
            // A parse failure means the value is not an address, which IsOpaqueParticipantId then
            // treats as opaque.
            return null;
        }
    }
}
