using System.Globalization;
using System.Net;
using ObmeNo.Connectors.SIPY.ViperFeed;
using ObmeNo.Core;

namespace ObmeNo.Connectors.SIPY.ConsoleFeed;

/// <summary>
/// Reads and validates the console event feed settings.
/// </summary>
internal static class ConsoleFeedConfiguration
{
    // ----------------------------------------------------------------- keys

    /// <summary>The feed type: <c>none</c> (disabled) or <c>viper</c>.</summary>
    public const string TypeKey = "Sipy:ConsoleFeed:Type";

    /// <summary>
    /// The feed server IP addresses, separated by commas, semicolons or new lines.
    /// </summary>
    public const string ServerIpAddressesKey = "Sipy:ConsoleFeed:ServerIpAddresses";

    /// <summary>The feed TCP port; blank for the feed's default port.</summary>
    public const string PortKey = "Sipy:ConsoleFeed:Port";

    /// <summary><c>Sipy:ConsoleFeed:Type</c> value for no feed.</summary>
    public const string NoneType = "none";

    /// <summary><c>Sipy:ConsoleFeed:Type</c> value for the Viper feed.</summary>
    public const string ViperType = "viper";

    /// <summary>
    /// Resolves the console feed settings, honouring the runtime's blank-override switch.
    /// Returns <c>false</c> with a user-facing <paramref name="error"/> naming the offending key
    /// when the settings cannot be used. Outside the wire capture source the feed does not
    /// apply and nothing is validated.
    /// </summary>
    public static bool TryResolve(ConnectorVariableResolver resolver, string captureSource,
                                  out ConsoleFeedOptions options, out string error)
    {
        options = ConsoleFeedOptions.Disabled;
        error = null;

        // Only the wire capture source uses the console feed, so every other source returns
        // success with the disabled options and never reads the feed keys.
        if (!string.Equals(captureSource.Trim(), "wire", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // A missing, blank or "none" type leaves the feed disabled. The comparison ignores case,
        // so "None" and "VIPER" are both accepted.
        string type = resolver.ResolveString(TypeKey, NoneType)?.Trim();
        if (string.IsNullOrEmpty(type) || string.Equals(type, NoneType, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        ConsoleFeedType chosen;
        ushort defaultPort;
        if (string.Equals(type, ViperType, StringComparison.OrdinalIgnoreCase))
        {
            chosen = ConsoleFeedType.Viper;
            // The Viper feed falls back to this port when the port key is blank.
            defaultPort = 1234;
        }
        else
        {
            error = TypeKey + " must be " + NoneType + " or " + ViperType + ".";
            return false;
        }

        // With an explicit blank override, the configured server list is ignored. That leads to
        // the "must list" error below, not to a silent fallback.
        string servers = resolver.HasExplicitBlankOverride(ServerIpAddressesKey)
            ? string.Empty
            : (resolver.ResolveString(ServerIpAddressesKey, null) ?? string.Empty);
        var addressTokens = servers.Split(new[] { ',', ';', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (addressTokens.Length == 0)
        {
            error = ServerIpAddressesKey + " must list the feed server IP addresses, separated by commas.";
            return false;
        }

        var addresses = new List<IPAddress>(addressTokens.Length);
        for (int i = 0; i < addressTokens.Length; i++)
        {
            if (!IPAddress.TryParse(addressTokens[i], out var address))
            {
                // The reported entry number is 1-based and counts only non-empty tokens, so it can
                // differ from the raw position in the setting.
                error = ServerIpAddressesKey + " entry " + (i + 1) + " is not an IP address.";
                return false;
            }
            // A repeated address is kept once, in first-seen order, so ServerAddresses never holds
            // duplicates.
            if (!addresses.Contains(address))
            {
                addresses.Add(address);
            }
        }

        ushort port = defaultPort;
        // An explicit blank override keeps the default port without parsing anything.
        if (!resolver.HasExplicitBlankOverride(PortKey))
        {
            string portText = resolver.ResolveString(PortKey, null);
            // NumberStyles.None rejects signs, thousands separators and inner spaces, and ushort
            // rejects anything above 65535. Zero parses but is refused, so the accepted range is 1
            // through 65535.
            if (!string.IsNullOrWhiteSpace(portText)
                && (!ushort.TryParse(portText.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out port) || port == 0))
            {
                error = PortKey + " must be blank or an integer from 1 through 65535.";
                return false;
            }
        }

        options = new ConsoleFeedOptions(chosen, addresses, port);
        return true;
    }

    /// <summary>
    /// With parked-call handling on and the Viper feed selected, checks that the captured SIP
    /// headers include every header the feed requires.
    /// </summary>
    /// <returns>
    /// <c>false</c> with a user-facing <paramref name="error"/> when the feed needs a header
    /// the capture list omits.
    /// </returns>
    public static bool TryValidateCapturedHeaders(ConsoleFeedOptions options,
                                                  ParkHandlingOptions parkHandling,
                                                  IEnumerable<string> capturedHeaders,
                                                  out string error)
    {
        error = null;
        // Only the Viper feed with parked-call handling on needs specific SIP headers. Any other
        // combination passes without checking.
        if (!parkHandling.Enabled || options.Type != ConsoleFeedType.Viper)
        {
            return true;
        }

        // Header names are trimmed and compared without regard to case, so " x-foo" in the capture
        // list satisfies a required "X-Foo".
        var captured = new HashSet<string>(
            (capturedHeaders ?? Array.Empty<string>()).Select(header => header.Trim()),
            StringComparer.OrdinalIgnoreCase);
        // Every missing header is gathered, not just the first, so one error message lists them
        // all in the order of ViperSipHeaders.Required.
        string[] missing = ViperSipHeaders.Required.Where(header => !captured.Contains(header)).ToArray();
        if (missing.Length == 0)
        {
            return true;
        }

        error = ParkHandlingConfiguration.EnabledKey + " is on with the "
            + ViperType + " feed, so Sipy:Sip:CaptureInviteHeaders must include "
            + string.Join(", ", missing) + ".";
        return false;
    }
}

/// <summary>
/// The resolved console feed settings; the feed runs only when <see cref="Enabled"/>.
/// </summary>
/// <param name="Type">The feed type, or <see cref="ConsoleFeedType.None"/> when none is configured.</param>
/// <param name="ServerAddresses">The feed server IP addresses, without duplicates.</param>
/// <param name="Port">The feed TCP port.</param>
internal sealed record ConsoleFeedOptions(
    ConsoleFeedType Type,
    IReadOnlyList<IPAddress> ServerAddresses,
    ushort Port)
{
    /// <summary>No console feed.</summary>
    public static ConsoleFeedOptions Disabled { get; } =
        new(ConsoleFeedType.None, Array.Empty<IPAddress>(), 0);

    /// <summary>True when <see cref="Type"/> selects a console feed.</summary>
    public bool Enabled => Type != ConsoleFeedType.None;
}
