/*
 * Checks a flat key-value configuration for a direct SIPY deployment and returns failure codes, an
 * empty list when nothing is wrong. Each setting is read under a colon-separated key, then a
 * dotted alias, then a default. The resolved storage policy decides which storage limits are
 * checked, while the capture, provider, selector, metadata and position rules are always checked,
 * and the I3 and discard-list rules apply only when their flags are on. Failures accumulate
 * instead of stopping at the first.
 */
using System.Globalization;
using Microsoft.Extensions.Configuration;
using SolleVia.DataAgent.SipyStorage;

namespace ObmeNo.Core.ConnectorUpgrades;

internal static class SipyDirectConfigurationValidation
{
    internal static IReadOnlyList<string> Validate(
        IReadOnlyDictionary<string, string> values)
    {
        var failures = new List<string>();

        // A present primary key wins even when blank: a null value gives the fallback, but an
        // empty string stays empty and the alias is never consulted.
        string Value(
            string key,
            string? alias = null,
            string fallback = "")
        {
            return values.TryGetValue(key, out var value)
                ? value?.Trim() ?? fallback
                : alias is not null && values.TryGetValue(alias, out value)
                    ? value?.Trim() ?? fallback
                    : fallback;
        }
        bool Enabled(string key, string? alias = null) =>
            ConnectorVariableValue.IsTrue(Value(key, alias));
        // Only the two enable flags are answered for the storage policy, defaulting to temporary
        // on and retained off; every other key it asks for resolves to null.
        string? StorageValue(string key) => key switch
        {
            "Telephony:Buffer:TemporaryEnabled" =>
                Value(key, "storage.temporaryEnabled", "true"),
            "Telephony:Buffer:Enabled" =>
                Value(key, "storage.retainedEnabled", "false"),
            _ => null
        };

        var storagePolicy = SipyStoragePolicy.Resolve(StorageValue);
        if (storagePolicy.RetainedEnabled)
        {
            // Retention defaults to 24 hours, and the policy judges it against the current UTC
            // time.
            var retentionOk = int.TryParse(
                Value("Telephony:Buffer:RetentionHours", "storage.retentionHours", "24"),
                out var retentionHours)
                              && SipyStoragePolicy.IsRetentionSupported(
                                  retentionHours,
                                  DateTimeOffset.UtcNow);
            if (!retentionOk) failures.Add("direct_storage_retention_hours_invalid");
        }

        if (storagePolicy.CaptureEnabled)
        {
            var capture = int.TryParse(
                Value("Telephony:Buffer:CleanupIntervalMinutes", "storage.cleanupIntervalMinutes", "60"),
                out var value);
            // The interval must be 1 to 71582 minutes inclusive, so "0", "71583" or non-numeric
            // text fail.
            if (!capture || value is < 1 or > 71582) failures.Add("direct_storage_cleanup_interval_invalid");
        }

        if (storagePolicy.TemporaryEnabled)
        {
            var temporary = int.TryParse(
                Value("Telephony:Buffer:TemporaryQuotaMegabytes", "storage.temporaryQuotaMegabytes",
                    16384.ToString(CultureInfo.InvariantCulture)),
                out var quota);
            // The quota defaults to 16384 and the floor below to 2048, both written as
            // invariant-culture text and judged by the same budget check.
            if (!temporary || !SipyStoragePolicy.IsBudgetSupported(quota))
                failures.Add("direct_storage_temporary_quota_invalid");

            var floor = int.TryParse(
                Value("Telephony:Buffer:FreeSpaceFloorMegabytes", "storage.freeSpaceFloorMegabytes",
                    2048.ToString(CultureInfo.InvariantCulture)),
                out var floorValue);
            if (!floor || !SipyStoragePolicy.IsBudgetSupported(floorValue))
                failures.Add("direct_storage_free_space_floor_invalid");
        }

        // The capture source defaults to network, so in_process has to be set explicitly to pass.
        if (!Value("Sipy:Capture:Source", "capture.source", "network").Equals("in_process", StringComparison.OrdinalIgnoreCase))
            failures.Add("direct_capture_required");
        if (string.IsNullOrWhiteSpace(Value("provider.name"))) failures.Add("direct_provider_name_required");
        var strategy = Value("Sipy:InProcess:MatchStrategy", "inProcess.matchStrategy", "cidr");
        // A blank strategy fails outright, and any strategy other than "all" (case-insensitive)
        // also needs a non-blank filter.
        if (string.IsNullOrWhiteSpace(strategy) ||
            (!strategy.Equals("all", StringComparison.OrdinalIgnoreCase) &&
             string.IsNullOrWhiteSpace(Value("Sipy:InProcess:MatchFilter", "inProcess.matchFilter"))))
            failures.Add("direct_source_selector_required");
        if (!Value("Sipy:Metadata:Provider", "metadata.provider", "siprec_xml").Equals("siprec_xml", StringComparison.OrdinalIgnoreCase))
            failures.Add("direct_metadata_not_supported");
        var source = Value("Sipy:DirectSipRec:PositionIdentifierSource", "directSipRec.positionIdentifierSource", "SIP_USER");
        // Upper-casing makes the match case-insensitive, so "sip_user" is accepted.
        if (source.ToUpperInvariant() is not ("SIP_USER" or "SIPREC_AM_AGENT_NAME" or "SIPREC_AOR" or "SIPREC_CUSTOM"))
            failures.Add("direct_position_source_not_supported");
        // With the custom source, every colon-separated path segment must be non-blank: "a:b"
        // passes, while "a::b", "a:" and a missing path, which splits into one empty segment,
        // fail.
        if (source.Equals("SIPREC_CUSTOM", StringComparison.OrdinalIgnoreCase) &&
            Value("Sipy:DirectSipRec:PositionIdentifierPath", "directSipRec.positionIdentifierPath").Split(':').Any(string.IsNullOrWhiteSpace))
            failures.Add("direct_position_path_required");
        // Enabling I3 is accepted only together with a host-owned endpoint.
        if (Enabled("Sipy:I3:Enabled", "i3.enabled") &&
            !Enabled("Sipy:I3:HostOwnedEndpoint", "i3.hostOwnedEndpoint"))
            failures.Add("direct_host_endpoint_required");
        // The discard list and block assist are rejected together; these two keys have no dotted
        // aliases.
        if (Enabled("Sipy:Sip:EnableDiscardList") && Enabled("Sipy:Sip:DiscardBlockAssist"))
            failures.Add("direct_assist_discard_not_supported");
        return failures;
    }
}
