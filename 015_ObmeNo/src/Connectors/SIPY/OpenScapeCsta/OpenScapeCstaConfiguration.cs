/*
 * Turns connector variables into the generic Sipy TCP stream options and the OpenScape CSTA
 * options, and reports whether the result can be used. TryResolve binds both option sections,
 * applies explicit blank overrides, and validates the TCP options whether or not CSTA is on.
 * CSTA-specific checks run only when wire capture and the openscape_csta metadata provider are
 * both selected. Each check returns at the first failure with a message naming the key. The
 * private helpers read values as strings through the resolver, so a setting is checked in its
 * configured text form and not only as a bound number.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using SolleVia.Sipy.Core.TCP;
using ObmeNo.Connectors.SIPY.Services;
using ObmeNo.Core;

namespace ObmeNo.Connectors.SIPY.OpenScapeCsta;

/// <summary>Resolved OpenScape CSTA options plus generic Sipy stream options.</summary>
internal static class OpenScapeCstaConfiguration
{
    /// <summary>Largest millisecond value accepted by .NET periodic timers.</summary>
    internal const int MaximumPeriodicTimerSeconds = 4294967;

    /// <summary>
    /// Returns false with a message naming the first bad key. On success error is null. The out
    /// options are bound even when it returns false.
    /// </summary>
    public static bool TryResolve(
        ConnectorVariableResolver resolver,
        string captureSource,
        out TcpStreamOptions tcpStreamOptions,
        out OpenScapeCstaOptions cstaOptions,
        out string? error)
    {
        tcpStreamOptions = resolver.ResolveOptions<TcpStreamOptions>("Sipy:Tcp");
        cstaOptions = resolver.ResolveOptions<OpenScapeCstaOptions>("Sipy:OpenScapeCsta");
        // This runs before the address checks. A list cleared here is empty, so
        // TryValidateAddresses passes it.
        ApplyExplicitWildcardOverrides(resolver, cstaOptions);

        // Checks the text configured for the key, with the bound value as the default. A value of
        // "0", "-3" or "abc" fails here, before the object-level checks below.
        if (!TryReadInt(resolver, "Sipy:Tcp:MaximumStreams", tcpStreamOptions.MaximumStreams, 1, int.MaxValue, out var tcpMaximumStreams))
        {
            error = "Sipy:Tcp:MaximumStreams must be a positive integer.";
            return false;
        }
        if (!ValidateCoreTcpOptions(tcpStreamOptions, out error))
        {
            return false;
        }

        // When no provider is configured, "sip_user" is used, so CSTA stays off unless
        // openscape_csta is named explicitly.
        var metadataProvider = CallMetadataProviderFactory.NormalizeProviderName(
            resolver.ResolveString("Sipy:Wire:MetadataProvider", "sip_user"));
        var providerIsExplicitlyConfigured = string.Equals(
            metadataProvider,
            "openscape_csta",
            StringComparison.OrdinalIgnoreCase);
        // The capture source is trimmed and compared without regard to case, so " Wire " counts as
        // wire capture.
        var isWireCapture = string.Equals(captureSource.Trim(), "wire", StringComparison.OrdinalIgnoreCase);
        cstaOptions.Enabled = isWireCapture && providerIsExplicitlyConfigured;

        // When CSTA is off, none of the CSTA keys below are validated, and the call succeeds once
        // the TCP options pass.
        if (!cstaOptions.Enabled)
        {
            error = null;
            return true;
        }

        if (!TryValidateAddresses(
                cstaOptions.ServerIpAddresses,
                "Sipy:OpenScapeCsta:ServerIpAddresses",
                out error))
        {
            return false;
        }
        if (!TryValidateAddresses(
                cstaOptions.ClientIpAddresses,
                "Sipy:OpenScapeCsta:ClientIpAddresses",
                out error))
        {
            return false;
        }
        // Uses the overload bound to the Sipy:OpenScapeCsta:Port key. A blank value or a bound
        // port of zero means no port filter.
        if (!TryReadOptionalPort(resolver, cstaOptions.Port))
        {
            error = "Sipy:OpenScapeCsta:Port must be blank or an integer from 1 through 65535.";
            return false;
        }

        // The comparison ignores case. PositionIdentifier is trimmed when set, and null becomes
        // empty, so a blank value fails here.
        if (!string.Equals(
                cstaOptions.PositionIdentifier,
                OpenScapeCstaOptions.AgentIdPositionIdentifier,
                StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(
                cstaOptions.PositionIdentifier,
                OpenScapeCstaOptions.SubscriberNumberPositionIdentifier,
                StringComparison.OrdinalIgnoreCase))
        {
            error = "Sipy:OpenScapeCsta:PositionIdentifier must be agent_id or subscriber_number.";
            return false;
        }

        var usesAgentId = string.Equals(
            cstaOptions.PositionIdentifier,
            OpenScapeCstaOptions.AgentIdPositionIdentifier,
            StringComparison.OrdinalIgnoreCase);
        // The agent feed addresses and port are validated only for agent_id. With
        // subscriber_number they are ignored.
        if (usesAgentId &&
            !TryValidateAddresses(
                cstaOptions.AgentFeedServerIpAddresses,
                "Sipy:OpenScapeCsta:AgentFeedServerIpAddresses",
                out error))
        {
            return false;
        }
        if (usesAgentId && !TryReadOptionalPort(
                resolver,
                "Sipy:OpenScapeCsta:AgentFeedPort",
                cstaOptions.AgentFeedPort))
        {
            error = "Sipy:OpenScapeCsta:AgentFeedPort must be blank or an integer from 1 through 65535.";
            return false;
        }

        // Each tuple holds the key, the bound value used as the default text, and inclusive
        // bounds. For example, MaximumCalls set to "100" fails with "must be an integer from 250
        // through 2147483647".
        var intBounds = new[]
        {
            ("Sipy:OpenScapeCsta:MaximumRecordBytes", cstaOptions.MaximumRecordBytes, 9, int.MaxValue),
            ("Sipy:OpenScapeCsta:MaximumBufferedBytesPerStream", cstaOptions.MaximumBufferedBytesPerStream, 9, int.MaxValue),
            ("Sipy:OpenScapeCsta:MaximumXmlDepth", cstaOptions.MaximumXmlDepth, 1, 1024),
            ("Sipy:OpenScapeCsta:StreamIdleTimeoutSeconds", cstaOptions.StreamIdleTimeoutSeconds, 1, int.MaxValue),
            ("Sipy:OpenScapeCsta:CallStateTtlSeconds", cstaOptions.CallStateTtlSeconds, 1, int.MaxValue),
            ("Sipy:OpenScapeCsta:CompletedCallStateTtlSeconds", cstaOptions.CompletedCallStateTtlSeconds, 1, int.MaxValue),
            ("Sipy:OpenScapeCsta:PendingTransactionTtlSeconds", cstaOptions.PendingTransactionTtlSeconds, 1, int.MaxValue),
            ("Sipy:OpenScapeCsta:MaximumCalls", cstaOptions.MaximumCalls, 250, int.MaxValue),
            ("Sipy:OpenScapeCsta:MaximumPendingTransactions", cstaOptions.MaximumPendingTransactions, 250, int.MaxValue),
            ("Sipy:OpenScapeCsta:SubscriptionCapacity", cstaOptions.SubscriptionCapacity, 1, int.MaxValue),
            ("Sipy:OpenScapeCsta:CleanupIntervalSeconds", cstaOptions.CleanupIntervalSeconds, 1, MaximumPeriodicTimerSeconds),
        };
        // Only the range is checked here. The parsed number is discarded, and the options object
        // keeps its bound values.
        foreach (var (key, fallback, minimum, maximum) in intBounds)
        {
            if (!TryReadInt(resolver, key, fallback, minimum, maximum, out _))
            {
                error = $"{key} must be an integer from {minimum} through {maximum}.";
                return false;
            }
        }

        // With the defaults, 2,097,152 buffered bytes is at least 1,048,576 record bytes, so the
        // check passes.
        if (cstaOptions.MaximumBufferedBytesPerStream < cstaOptions.MaximumRecordBytes)
        {
            error = "Sipy:OpenScapeCsta:MaximumBufferedBytesPerStream must be greater than or equal to MaximumRecordBytes.";
            return false;
        }

        error = null;
        return true;
    }

    private static bool TryReadOptionalPort(ConnectorVariableResolver resolver, int fallback)
        => TryReadOptionalPort(resolver, "Sipy:OpenScapeCsta:Port", fallback);

    /// <summary>
    /// Returns true when the key is explicitly blank, when it resolves to blank, or when it parses
    /// to a value from 1 through 65535.
    /// </summary>
    private static bool TryReadOptionalPort(ConnectorVariableResolver resolver, string key, int fallback)
    {
        if (resolver.HasExplicitBlankOverride(key))
        {
            return true;
        }

        // A fallback of zero is passed as a null default, so an unset key with no bound port
        // counts as blank and valid.
        var value = resolver.ResolveString(key, fallback == 0 ? null : fallback.ToString(CultureInfo.InvariantCulture));
        return string.IsNullOrWhiteSpace(value) ||
               (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var port) &&
                port is >= 1 and <= 65535);
    }

    /// <summary>
    /// An explicitly blank key resets its filter to empty or zero, which the options treat as
    /// matching any address or port.
    /// </summary>
    private static void ApplyExplicitWildcardOverrides(
        ConnectorVariableResolver resolver,
        OpenScapeCstaOptions options)
    {
        if (resolver.HasExplicitBlankOverride("Sipy:OpenScapeCsta:ServerIpAddresses"))
        {
            options.ServerIpAddresses.Clear();
        }

        if (resolver.HasExplicitBlankOverride("Sipy:OpenScapeCsta:ClientIpAddresses"))
        {
            options.ClientIpAddresses.Clear();
        }

        if (resolver.HasExplicitBlankOverride("Sipy:OpenScapeCsta:Port"))
        {
            options.ClearPortFilter();
        }

        if (resolver.HasExplicitBlankOverride("Sipy:OpenScapeCsta:AgentFeedServerIpAddresses"))
        {
            options.AgentFeedServerIpAddresses.Clear();
        }

        if (resolver.HasExplicitBlankOverride("Sipy:OpenScapeCsta:AgentFeedPort"))
        {
            options.ClearAgentFeedPortFilter();
        }
    }

    /// <summary>
    /// Blank entries are skipped and the others are trimmed before parsing. An empty list passes,
    /// and one unparseable entry fails the whole key.
    /// </summary>
    private static bool TryValidateAddresses(
        IEnumerable<string> candidates,
        string key,
        out string? error)
    {
        foreach (var value in candidates)
        {
            if (!string.IsNullOrWhiteSpace(value) &&
                !IPAddress.TryParse(value.Trim(), out _))
            {
                error = $"{key} must contain only valid IP addresses.";
                return false;
            }
        }

        error = null;
        return true;
    }

    /// <summary>
    /// Every capacity must be at least 1 and every timeout strictly greater than zero. A single
    /// failing field produces one shared message.
    /// </summary>
    private static bool ValidateCoreTcpOptions(TcpStreamOptions options, out string? error)
    {
        if (options.MaximumStreams < 1 ||
            options.MaximumPendingSegmentsPerStream < 1 ||
            options.MaximumPendingBytesPerStream < 1 ||
            options.MaximumTerminalTombstones < 1 ||
            options.GapTimeout <= TimeSpan.Zero ||
            options.IdleTimeout <= TimeSpan.Zero ||
            options.CleanupInterval <= TimeSpan.Zero ||
            options.TerminalTombstoneTimeout <= TimeSpan.Zero)
        {
            error = "Sipy TCP stream options must have positive capacities and timeouts.";
            return false;
        }

        error = null;
        return true;
    }

    /// <summary>
    /// The fallback is formatted with the invariant culture and used as the resolver default.
    /// NumberStyles.Integer allows surrounding whitespace and a sign but not thousands separators,
    /// so "1,000" fails. Both bounds are inclusive.
    /// </summary>
    private static bool TryReadInt(
        ConnectorVariableResolver resolver,
        string key,
        int fallback,
        int minimum,
        int maximum,
        out int value)
    {
        var defaultText = fallback.ToString(CultureInfo.InvariantCulture);
        var text = resolver.ResolveString(key, defaultText);
        return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value) &&
               value >= minimum &&
               value <= maximum;
    }
}
