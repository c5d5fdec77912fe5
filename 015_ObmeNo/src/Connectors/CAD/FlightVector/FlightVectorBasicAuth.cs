/*
 * Checks an HTTP Basic Authorization header against the configured username and password. The
 * header value is base64-decoded as UTF-8, split at the first colon, and each part compared in
 * fixed time. Blank configured credentials, a missing or non-Basic header, invalid base64 or a
 * missing colon all give false.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace ObmeNo.Connectors.CAD.FlightVector;

public static class FlightVectorBasicAuth
{
    public static bool IsAuthorized(string? authorizationHeader, string? username, string? password)
    {
        if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password))
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(authorizationHeader) || !authorizationHeader.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var encoded = authorizationHeader["Basic ".Length..].Trim();
        string decoded;
        try
        {
            decoded = Encoding.UTF8.GetString(Convert.FromBase64String(encoded));
        }
        catch (FormatException)
        {
            return false;
        }

        // The split is at the first colon, so "u:a:b" yields username "u" and password "a:b".
        var separator = decoded.IndexOf(':');
        if (separator < 0)
        {
            return false;
        }

        var providedUsername = decoded[..separator];
        var providedPassword = decoded[(separator + 1)..];

        return FixedTimeEquals(providedUsername, username) && FixedTimeEquals(providedPassword, password);
    }

    private static bool FixedTimeEquals(string left, string right)
    {
        var leftBytes = Encoding.UTF8.GetBytes(left);
        var rightBytes = Encoding.UTF8.GetBytes(right);
        // The lengths are compared first; only byte arrays of equal length reach the constant-time
        // comparison.
        return leftBytes.Length == rightBytes.Length && CryptographicOperations.FixedTimeEquals(leftBytes, rightBytes);
    }
}
