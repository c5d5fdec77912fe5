/*
 * Reduces a SIP address or caller-ID string to a bare lowercase user part, returning null when
 * nothing remains.
 */
using System.Linq;

namespace ObmeNo.Connectors.SIPY.OpenScapeCsta;

/// <summary>
/// Normalizes SIP addresses and caller IDs into a canonical, case-insensitive device key.
/// </summary>
internal sealed class OpenScapeCstaDeviceNormalizer {
    public string? Normalize(string? candidate) {
        if (candidate is null) {
            return null;
        }

        // Whitespace is removed everywhere, not just at the ends, so a display name and its URI
        // run together before parsing.
        var value = new string(candidate.Where(character => !char.IsWhiteSpace(character)).ToArray());
        if (value.Length == 0) {
            return null;
        }

        var angleStart = value.IndexOf('<', StringComparison.Ordinal);
        var angleEnd = value.LastIndexOf('>');
        // Keeps only the text between the first '<' and the last '>'; for example, "Bob"
        // <sip:+100@pbx;tag=1> ends up as 100.
        if (angleStart >= 0 && angleEnd > angleStart) {
            value = value[(angleStart + 1)..angleEnd];
        }

        if (value.StartsWith("sips:", StringComparison.OrdinalIgnoreCase)) {
            value = value[5..];
        } else if (value.StartsWith("sip:", StringComparison.OrdinalIgnoreCase)) {
            value = value[4..];
        }

        // Host, parameters and headers are cut off at the first '@', ';' or '?'.
        var endIndex = value.IndexOfAny(new[] { '@', ';', '?' });
        if (endIndex >= 0) {
            value = value[..endIndex];
        }

        value = value.Trim('"', '\'').TrimStart('+').ToLowerInvariant();
        return value.Length == 0 ? null : value;
    }
}
