using System.Globalization;
using ObmeNo.Connectors.SIPY.ViperFeed;
using ObmeNo.Core;
using Microsoft.Extensions.Logging;

namespace ObmeNo.Connectors.SIPY.ConsoleFeed;

/// <summary>
/// The parked-call handling settings.
/// </summary>
/// <param name="Enabled">Whether parked-call handling is on.</param>
/// <param name="Source">The park / unpark event source when <see cref="Enabled"/>.</param>
/// <param name="MaxParkDuration">How long a call is presumed parked.</param>
/// <param name="LinkLineHolds">Whether line holds are linked; off by default.</param>
internal sealed record ParkHandlingOptions(
    bool Enabled,
    ParkEventSource Source,
    TimeSpan MaxParkDuration,
    bool LinkLineHolds = false)
{
    /// <summary>The default <see cref="MaxParkDuration"/> (20 minutes).</summary>
    public static TimeSpan DefaultMaxParkDuration { get; } = TimeSpan.FromMinutes(20);

    /// <summary>Parked-call handling off.</summary>
    public static ParkHandlingOptions Disabled { get; } =
        new(false, ParkEventSource.ConsoleFeed, DefaultMaxParkDuration);
}

/// <summary>
/// Reads and validates the parked-call handling settings.
/// </summary>
internal static class ParkHandlingConfiguration
{
    /// <summary>Whether parked-call handling is on.</summary>
    public const string EnabledKey = "Sipy:Park:Enabled";

    /// <summary>
    /// The park / unpark event source; only <c>console_feed</c> is accepted.
    /// </summary>
    public const string SourceKey = "Sipy:Park:Source";

    /// <summary>
    /// How long, in minutes, a call is presumed parked; blank for the default.
    /// </summary>
    public const string MaxParkMinutesKey = "Sipy:Park:MaxParkMinutes";

    /// <summary>Whether line holds are linked; off by default.</summary>
    public const string LineHoldKey = "Sipy:Park:LineHold";

    /// <summary>
    /// The optional-services settings section; bound to
    /// <see cref="SipyServicesOptions"/>.
    /// </summary>
    public const string ServicesSection = "Sipy:Services";

    /// <summary>
    /// The optional CDR service toggle
    /// (<c>Sipy:Services:CdrService</c>).
    /// </summary>
    public const string CdrServiceKey = "Sipy:Services:CdrService";

    /// <summary>The maximum number of minutes accepted for <see cref="MaxParkMinutesKey"/>.</summary>
    public const int MaximumMaxParkMinutes = 240;

    /// <summary>The <see cref="SourceKey"/> value for the console event feed.</summary>
    public const string ConsoleFeedSource = "console_feed";

    /// <summary>
    /// Resolves and validates <see cref="EnabledKey"/>. A console-feed source needs a console
    /// event feed (<paramref name="consoleFeed"/>);
    /// parked-call handling needs the optional CDR service (
    /// <see cref="CdrServiceKey"/>). Returns false with a user-facing message in
    /// <paramref name="error"/> when the combination cannot be run.
    /// </summary>
    public static bool TryResolve(ConnectorVariableResolver resolver,
                                  ConsoleFeedOptions consoleFeed,
                                  out ParkHandlingOptions options,
                                  out string error)
    {
        options = ParkHandlingOptions.Disabled;
        error = null;
        // With handling off, no other park key is read or validated, so a bad source or duration
        // goes unreported.
        if (!resolver.ResolveBool(EnabledKey, false))
        {
            return true;
        }

        // A missing source defaults to console_feed. An explicitly blank source trims to empty and
        // fails this check.
        string source = resolver.ResolveString(SourceKey, ConsoleFeedSource)?.Trim();
        if (!string.Equals(source, ConsoleFeedSource, StringComparison.OrdinalIgnoreCase))
        {
            error = SourceKey + " must be " + ConsoleFeedSource + ".";
            return false;
        }

        // The order matters: this check assumes consoleFeed was resolved first with
        // ConsoleFeedConfiguration.TryResolve. A non-wire capture source gives Disabled and
        // therefore fails here.
        if (!consoleFeed.Enabled)
        {
            error = EnabledKey + " is on with source " + ConsoleFeedSource + ", so "
                + ConsoleFeedConfiguration.TypeKey + " must select a console event feed.";
            return false;
        }

        var services = resolver.ResolveOptions<SipyServicesOptions>(ServicesSection);
        // The CDR service must be on, because the parked leg's park fields and outcome travel with
        // its final CDR.
        if (!services.CdrService)
        {
            error = EnabledKey + " is on, so " + CdrServiceKey
                + " must be on to send the parked leg's park fields and outcome with its final CDR.";
            return false;
        }

        if (!TryResolveMaxParkDuration(resolver, out var maxParkDuration, out error))
        {
            return false;
        }

        // Only this path produces Enabled = true, and it always uses the console feed as its
        // source.
        options = new ParkHandlingOptions(
            true,
            ParkEventSource.ConsoleFeed,
            maxParkDuration,
            resolver.ResolveBool(LineHoldKey, false));
        return true;
    }

    /// <summary>
    /// Resolves <see cref="MaxParkMinutesKey"/>: blank for the default, or an integer
    /// from 1 through <see cref="MaximumMaxParkMinutes"/>.
    /// </summary>
    private static bool TryResolveMaxParkDuration(ConnectorVariableResolver resolver,
                                                  out TimeSpan maxParkDuration,
                                                  out string error)
    {
        maxParkDuration = ParkHandlingOptions.DefaultMaxParkDuration;
        error = null;
        // An explicit blank override keeps the 20-minute default.
        if (resolver.HasExplicitBlankOverride(MaxParkMinutesKey))
        {
            return true;
        }

        string raw = resolver.ResolveString(MaxParkMinutesKey, null);
        if (string.IsNullOrWhiteSpace(raw))
        {
            return true;
        }

        // Signs and spaces are rejected. For example, "45" gives 45 minutes, while "0", "241" and
        // "-5" are errors.
        if (!int.TryParse(raw.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out int minutes)
            || minutes < 1 || minutes > MaximumMaxParkMinutes)
        {
            error = MaxParkMinutesKey + " must be blank or an integer from 1 through "
                + MaximumMaxParkMinutes + ".";
            return false;
        }

        maxParkDuration = TimeSpan.FromMinutes(minutes);
        return true;
    }
}
