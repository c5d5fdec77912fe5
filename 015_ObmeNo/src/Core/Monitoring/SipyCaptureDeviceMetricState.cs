/*
 * Keeps the latest capture-availability state for each connector owner and device, and turns it
 * into gauge measurements that are 1 while a device is unavailable and 0 when it is healthy.
 * Update and RefreshConnectorMetadata replace a device's state under one lock. When a change
 * alters the canonical tag set of a series that Observe has already emitted, the old series is
 * kept as a retired entry that reports 0 until its lifetime passes. Observe snapshots current and
 * retired states under the lock, then builds the tagged measurements outside it. RemoveConnector
 * drops everything an owner holds without emitting retirements.
 */
using System.Diagnostics;
using System.Diagnostics.Metrics;

namespace ObmeNo.Core.Monitoring;

/// <summary>
/// Tracks the latest capture state observed for each SIPY device so the gauge reflects polls.
/// Each device also carries the connector-owner identity so stopping a connector can
/// deterministically retire only that connector's capture-device series.
/// </summary>
internal sealed class SipyCaptureDeviceMetricState
{
    /// <summary>
    /// Injectable clock, used only to stamp and check the expiry of retired series.
    /// </summary>
    private readonly Func<DateTimeOffset> _getUtcNow;
    private readonly object _sync = new();
    /// <summary>
    /// Current state per device. The comparer makes device names case-insensitive, so "Eth0" and
    /// "ETH0" share one entry and the latest spelling is stored.
    /// </summary>
    private readonly Dictionary<DeviceKey, DeviceState> _values = new(DeviceKeyComparer.Instance);
    /// <summary>
    /// Superseded series still reported as 0 until ExpiresAt. Keys include the owner, so two owners
    /// publishing the same tag set are tracked separately.
    /// </summary>
    private readonly Dictionary<OwnedMetricSeriesKey, RetiredDeviceState> _retiredValues = [];
    /// <summary>
    /// Series that Observe has emitted at least once. Only these are retired, since a series never
    /// emitted has nothing to reset in the backend.
    /// </summary>
    private readonly HashSet<OwnedMetricSeriesKey> _observedSeries = [];
    private readonly TimeSpan _retiredSeriesLifetime;
    private static readonly TimeSpan DefaultRetiredSeriesLifetime = TimeSpan.FromMinutes(10);

    internal SipyCaptureDeviceMetricState(
        Func<DateTimeOffset>? getUtcNow = null,
        TimeSpan? retiredSeriesLifetime = null)
    {
        _getUtcNow = getUtcNow ?? (() => DateTimeOffset.UtcNow);
        _retiredSeriesLifetime = retiredSeriesLifetime ?? DefaultRetiredSeriesLifetime;
        // A zero or negative lifetime would make a retired series expire by the next Observe, so
        // its 0 would never be reported.
        if (_retiredSeriesLifetime <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(
                nameof(retiredSeriesLifetime),
                "Retired metric series must remain observable for a positive interval");
        }
    }

    /// <summary>
    /// Records one poll result per call; repeating the same state only rewrites the entry.
    /// </summary>
    internal void Update(
        Guid ownerId,
        string connectorName,
        string connectorType,
        string connectorVersion,
        string tenantName,
        string deviceName,
        bool unavailable,
        string reason = "unknown",
        int remainingActiveDevices = 0,
        int usableCaptureDevices = 0,
        string deviceId = "unknown",
        string interfaceName = "unknown",
        string interfaceDescription = "unknown")
    {
        // Blank device names are ignored: no state is stored and nothing is retired.
        if (string.IsNullOrWhiteSpace(deviceName))
        {
            return;
        }

        var key = new DeviceKey(ownerId, deviceName);
        // Negative counts clamp to 0, here and for remaining devices below, so neither series keys
        // nor tags ever carry negatives.
        var auxiliaryCaptureDevices = Math.Max(0, usableCaptureDevices);
        // Connector fields are stored as given; only the device fields are normalized. Impact
        // example: unavailable with 0 usable gives "total", unavailable with 2 usable gives
        // "partial", and available gives "healthy" whatever the counts.
        var next = new DeviceState(
            connectorName,
            connectorType,
            connectorVersion,
            tenantName,
            deviceName,
            NormalizeDimension(deviceId),
            NormalizeDimension(interfaceName),
            NormalizeDimension(interfaceDescription),
            NormalizeDimension(reason),
            CaptureImpact: unavailable
                ? auxiliaryCaptureDevices == 0 ? "total" : "partial"
                : "healthy",
            Math.Max(0, remainingActiveDevices),
            auxiliaryCaptureDevices,
            unavailable ? 1 : 0);

        lock (_sync)
        {
            if (_values.TryGetValue(key, out var current))
            {
                // Retirement must happen before the overwrite, because the old state is needed to
                // build the old series key.
                RetireObservedSeries(key, current, next);
            }

            // If this owner is publishing a previously retired series again, its pending 0 is
            // cancelled.
            _retiredValues.Remove(CreateSeriesKey(key, next));
            _values[key] = next;
        }
    }

    internal void RefreshConnectorMetadata(
        Guid ownerId,
        string connectorName,
        string connectorType,
        string connectorVersion,
        string tenantName)
    {
        lock (_sync)
        {
            // ToArray copies the matching keys because the loop writes to _values.
            foreach (var key in _values.Keys.Where(key => key.OwnerId == ownerId).ToArray())
            {
                var current = _values[key];
                // Only the connector fields change. A new name, type, version or tenant still
                // yields a new series key, which is retired as in Update.
                var next = current with
                {
                    ConnectorName = connectorName,
                    ConnectorType = connectorType,
                    ConnectorVersion = connectorVersion,
                    TenantName = tenantName
                };
                RetireObservedSeries(key, current, next);
                _retiredValues.Remove(CreateSeriesKey(key, next));
                _values[key] = next;
            }
        }
    }

    internal void RemoveConnector(Guid ownerId)
    {
        lock (_sync)
        {
            // Removal happens without retirement, so the owner's series simply stop being
            // reported, with no trailing 0.
            foreach (var key in _values.Keys.Where(key => key.OwnerId == ownerId).ToArray())
            {
                _values.Remove(key);
            }

            // Retired and observed entries also go, so a later connector reusing this owner id
            // starts with no history.
            foreach (var key in _retiredValues.Keys.Where(key => key.OwnerId == ownerId).ToArray())
            {
                _retiredValues.Remove(key);
                _observedSeries.Remove(key);
            }

            // Also clears observed entries of devices that were active and so had no retired
            // entry.
            _observedSeries.RemoveWhere(key => key.OwnerId == ownerId);
        }
    }

    internal IEnumerable<Measurement<int>> Observe(
        string agentName,
        string agentVersion,
        Func<string, string, string> getConnectorMode)
    {
        ObservedDeviceState[] observed;
        lock (_sync)
        {
            // Expiry is checked only here, so a retired series lasts at least its lifetime and
            // until the next Observe after that.
            RemoveExpiredRetiredSeries();
            var observedStates =
                new List<ObservedDeviceState>(_values.Count + _retiredValues.Count);
            // Tracks series without their owner, so a retirement is dropped when any owner
            // currently publishes the same tag set.
            var activeMetricSeries = new HashSet<BackendMetricSeriesKey>();
            foreach (var (key, state) in _values)
            {
                var metricSeriesKey = CreateSeriesKey(key, state);
                activeMetricSeries.Add(metricSeriesKey.Series);
                // Recording the series here is what later lets RetireObservedSeries know it
                // reached the backend.
                _observedSeries.Add(metricSeriesKey);
                observedStates.Add(new ObservedDeviceState(state, state.Value));
            }

            // ToArray snapshots the entries because matching ones are removed inside the loop.
            foreach (var (key, retired) in _retiredValues.ToArray())
            {
                if (activeMetricSeries.Contains(key.Series))
                {
                    // The replacement publication owns this backend series and protects an older
                    // retirement against last-write-wins reordering.
                    _retiredValues.Remove(key);
                    continue;
                }

                // Retired series report 0 under their old tags.
                observedStates.Add(new ObservedDeviceState(retired.State, Value: 0));
            }

            // Copying to an array lets tag building and getConnectorMode run after the lock is
            // released; states are replaced with `with`, never mutated.
            observed = observedStates.ToArray();
        }

        return observed.Select(observed =>
        {
            var measurementValue = observed.Value;
            // Tags use the stored, uncanonicalized values. Agent fields and mode come from the
            // caller on each call, and the mode is looked up by the raw tenant and connector
            // names.
            TagList measurementTags = new()
            {
                { "agent_name", agentName },
                { "agent_version", agentVersion },
                { "connector_name", observed.State.ConnectorName },
                { "connector_type", observed.State.ConnectorType },
                { "connector_version", observed.State.ConnectorVersion },
                { "tenant_name", observed.State.TenantName },
                { "dataagent_mode", getConnectorMode(observed.State.TenantName, observed.State.ConnectorName) },
                { "device", observed.State.DeviceName },
                { "device_id", observed.State.DeviceId },
                { "interface_name", observed.State.InterfaceName },
                { "interface_description", observed.State.InterfaceDescription },
                { "capture_reason", observed.State.Reason },
                { "capture_impact", observed.State.CaptureImpact },
                {
                    "remaining_active_devices",
                    observed.State.RemainingActiveDevices.ToString(global::System.Globalization.CultureInfo.InvariantCulture)
                },
                {
                    "usable_capture_devices",
                    observed.State.UsableCaptureDevices.ToString(global::System.Globalization.CultureInfo.InvariantCulture)
                },
                { "capture_alert_context", "v1" }
            };
            return new Measurement<int>(measurementValue, measurementTags);
        }).ToArray();
    }

    private void RetireObservedSeries(DeviceKey key, DeviceState current, DeviceState next)
    {
        var currentSeriesKey = CreateSeriesKey(key, current);
        // The comparison ignores owner and Value. Value only changes together with CaptureImpact,
        // so any availability change still yields a different series.
        if (currentSeriesKey.Series == CreateSeriesKey(key, next).Series ||
            !_observedSeries.Contains(currentSeriesKey))
        {
            // The series was never exported (for example it was immediately replaced) or is identical.
            return;
        }

        // Overwriting an existing retirement of the same series restarts its lifetime.
        _retiredValues[currentSeriesKey] = new RetiredDeviceState(
            current,
            _getUtcNow().Add(_retiredSeriesLifetime));
    }

    /// <summary>
    /// Expired series also leave _observedSeries, so if they reappear they must be observed again
    /// before they can be retired.
    /// </summary>
    private void RemoveExpiredRetiredSeries()
    {
        var now = _getUtcNow();
        foreach (var (key, retired) in _retiredValues.ToArray())
        {
            // Because of <=, a retirement whose ExpiresAt equals now is already removed.
            if (retired.ExpiresAt <= now)
            {
                _retiredValues.Remove(key);
                _observedSeries.Remove(key);
            }
        }
    }

    /// <summary>
    /// Series identity is the owner plus every per-device tag, with strings canonicalized and Value
    /// excluded.
    /// </summary>
    private static OwnedMetricSeriesKey CreateSeriesKey(
        DeviceKey key,
        DeviceState state) =>
        new(
            key.OwnerId,
            new BackendMetricSeriesKey(
                CanonicalizeDimension(state.ConnectorName),
                CanonicalizeDimension(state.ConnectorType),
                CanonicalizeDimension(state.ConnectorVersion),
                CanonicalizeDimension(state.TenantName),
                CanonicalizeDimension(state.DeviceName),
                CanonicalizeDimension(state.DeviceId),
                CanonicalizeDimension(state.InterfaceName),
                CanonicalizeDimension(state.InterfaceDescription),
                CanonicalizeDimension(state.Reason),
                CanonicalizeDimension(state.CaptureImpact),
                state.RemainingActiveDevices,
                state.UsableCaptureDevices));

    /// <summary>
    /// Null, empty or whitespace becomes "unknown"; other values are only trimmed and keep their
    /// case.
    /// </summary>
    private static string NormalizeDimension(string? value) =>
        string.IsNullOrWhiteSpace(value) ? "unknown" : value.Trim();

    // Series keys compare free-form device/interface data in a canonical form so that
    // equivalent values map to the same backend series.
    private static string CanonicalizeDimension(string? value)
    {
        // Example: "Eth 0 (LAN)" becomes "eth 0 (lan)" and then "eth_0_lan". Each run of other
        // characters becomes one '_', and the trailing '_' from ')' is removed.
        var normalized = NormalizeDimension(value).ToLowerInvariant();
        var builder = new System.Text.StringBuilder(normalized.Length);
        var previousSeparator = false;
        // Iterates runes rather than chars, so a surrogate pair is tested and appended as one code
        // point.
        foreach (var character in normalized.EnumerateRunes())
        {
            // Letters and digits of any script are kept, together with _ - . / and :.
            var safe = character.Value == '_' ||
                       System.Text.Rune.IsLetterOrDigit(character) ||
                       character.Value is '-' or '.' or '/' or ':';
            if (safe)
            {
                builder.Append(character);
                // A literal '_' resets the flag, so "a_ b" gives "a__b".
                previousSeparator = false;
            }
            else if (!previousSeparator)
            {
                builder.Append('_');
                previousSeparator = true;
            }
        }

        // Only a trailing separator is trimmed. A leading one stays, and input made only of
        // separators, such as "()", ends up empty.
        if (builder.Length > 0 && builder[^1] == '_')
        {
            builder.Length--;
        }

        return builder.ToString();
    }

    /// <summary>
    /// In _values this is compared with DeviceKeyComparer, not the record's default equality.
    /// </summary>
    private readonly record struct DeviceKey(Guid OwnerId, string DeviceName);

    /// <summary>
    /// Owner-scoped series identity, used by _retiredValues and _observedSeries.
    /// </summary>
    private readonly record struct OwnedMetricSeriesKey(Guid OwnerId, BackendMetricSeriesKey Series);

    /// <summary>
    /// Series identity as the backend sees it, regardless of which owner published it.
    /// </summary>
    private readonly record struct BackendMetricSeriesKey(
        string ConnectorName,
        string ConnectorType,
        string ConnectorVersion,
        string TenantName,
        string DeviceName,
        string DeviceId,
        string InterfaceName,
        string InterfaceDescription,
        string Reason,
        string CaptureImpact,
        int RemainingActiveDevices,
        int UsableCaptureDevices);

    /// <summary>
    /// Value is 1 when the device was reported unavailable, otherwise 0.
    /// </summary>
    private sealed record DeviceState(
        string ConnectorName,
        string ConnectorType,
        string ConnectorVersion,
        string TenantName,
        string DeviceName,
        string DeviceId,
        string InterfaceName,
        string InterfaceDescription,
        string Reason,
        string CaptureImpact,
        int RemainingActiveDevices,
        int UsableCaptureDevices,
        int Value);
    private sealed record RetiredDeviceState(DeviceState State, DateTimeOffset ExpiresAt);
    /// <summary>
    /// Value is the number emitted: the state's own value for current devices, and 0 for retired
    /// ones.
    /// </summary>
    private sealed record ObservedDeviceState(DeviceState State, int Value);

    private sealed class DeviceKeyComparer : IEqualityComparer<DeviceKey>
    {
        internal static DeviceKeyComparer Instance { get; } = new();

        /// <summary>
        /// Ordinal ignore-case comparison, so culture never affects matching.
        /// </summary>
        public bool Equals(DeviceKey left, DeviceKey right) =>
            left.OwnerId == right.OwnerId &&
            StringComparer.OrdinalIgnoreCase.Equals(left.DeviceName, right.DeviceName);

        public int GetHashCode(DeviceKey key)
        {
            var hash = new HashCode();
            hash.Add(key.OwnerId);
            // Hashing uses the same ignore-case comparer as Equals, so equal keys get equal
            // hashes.
            hash.Add(key.DeviceName, StringComparer.OrdinalIgnoreCase);
            return hash.ToHashCode();
        }
    }
}
