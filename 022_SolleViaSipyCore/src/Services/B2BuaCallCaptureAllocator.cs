/*
 * Assigns each new SIP call, identified by its Call-ID and initial INVITE, a capture folder id,
 * and reuses the folder of a recent call when both carry the same token under the same header
 * name, so the legs of one bridged call are captured together. Allocate first extracts per-header
 * token sets from the INVITE. It then tries the custom header's values as another leg's Call-ID,
 * next scans live buckets for a shared token, and otherwise opens a new bucket under a fresh GUID.
 * Release drops the Call-ID mapping and decrements the bucket's leg count, and a bucket is
 * discarded only once it has no legs and has sat idle beyond the correlation window. Both shared
 * dictionaries are touched only under one lock, while capture handles are started outside it.
 */
using SolleVia.Sipy.Core.Models;
using SolleVia.Sipy.Core.Options;
using SolleVia.Sipy.Core.SIP;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System;
using System.Collections.Generic;
using System.Linq;
using SIPSorcery.SIP;

namespace SolleVia.Sipy.Core.Services;

/// <summary>
/// Provides a thread-safe implementation of <see cref="ICallCaptureAllocator"/> which correlates
/// multi-leg B2BUA calls into a single capture folder based on configurable SIP header values.
/// </summary>
public sealed class B2BuaCallCaptureAllocator : ICallCaptureAllocator
{
    private readonly ILogger<B2BuaCallCaptureAllocator> _logger;
    private readonly ICaptureService _captureService;
    private readonly B2BuaCorrelationOptions _options;
    /// <summary>
    /// A bucket counts as expired once more than this span has passed since both its creation and
    /// its last update. Expired buckets are skipped for matching, and are removed once they have no
    /// legs.
    /// </summary>
    private readonly TimeSpan _window;
    /// <summary>
    /// Header names read from each INVITE: trimmed, de-duplicated case-insensitively, with the
    /// custom header first when configured. It is empty when CustomHeaderOnly is set without a
    /// custom header; then no tokens are extracted and every call gets its own folder.
    /// </summary>
    private readonly IReadOnlyList<string> _headersToMatch;
    private readonly int _minPhoneNumberLength;
    private readonly string? _customHeaderName;
    private readonly object _sync = new();
    /// <summary>
    /// Buckets keyed by their GUID capture id.
    /// </summary>
    private readonly Dictionary<string, CorrelationBucket> _buckets = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Maps each allocated Call-ID to its bucket's capture id. Entries leave only through Release,
    /// and the custom-header lookup also reads this map by Call-ID.
    /// </summary>
    private readonly Dictionary<string, string> _callToBucket = new(StringComparer.Ordinal);

    /// <summary>
    /// Initializes a new instance of the <see cref="B2BuaCallCaptureAllocator"/> class.
    /// </summary>
    /// <param name="logger">Destination logger.</param>
    /// <param name="captureService">Underlying capture service used to create capture handles.</param>
    /// <param name="optionsAccessor">Configured correlation options.</param>
    public B2BuaCallCaptureAllocator(
        ILogger<B2BuaCallCaptureAllocator> logger,
        ICaptureService captureService,
        IOptions<B2BuaCorrelationOptions> optionsAccessor)
    {
        _logger = logger;
        _captureService = captureService;
        _options = optionsAccessor.Value;
        // A non-positive configured window falls back to 500 ms. Likewise, a non-positive minimum
        // number length falls back to 7 digits on the next line.
        _window = TimeSpan.FromMilliseconds(_options.CorrelationWindowMilliseconds > 0
            ? _options.CorrelationWindowMilliseconds
            : 500);
        _minPhoneNumberLength = _options.MinPhoneNumberLength > 0 ? _options.MinPhoneNumberLength : 7;
        _customHeaderName = string.IsNullOrWhiteSpace(_options.CustomHeader) ? null : _options.CustomHeader.Trim();

        var headers = new List<string>(_options.Headers.Count + 1);
        if (_customHeaderName is not null)
        {
            headers.Add(_customHeaderName);
        }

        // When CustomHeaderOnly is off, blank configured names are dropped and From is appended if
        // absent, so the list always contains From in that case.
        if (!_options.CustomHeaderOnly)
        {
            headers.AddRange(_options.Headers.Where(h => !string.IsNullOrWhiteSpace(h)));
            if (!headers.Any(h => string.Equals(h, "From", StringComparison.OrdinalIgnoreCase)))
            {
                // Always include the From header so that callers identified by the outbound caller's number
                // continue to be correlated even when the user did not configure it.
                headers.Add("From");
            }
        }
        // Distinct keeps the first occurrence, so the custom header keeps its leading place even
        // if it is also listed in Headers.
        _headersToMatch = headers
            .Select(h => h.Trim())
            .Where(h => h.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        // Logs the raw configured window and digit count, not the defaults substituted above.
        _logger.LogInformation(
            "B2BUA correlation options: Enabled={Enabled}, WindowMs={Window}, MinDigits={MinDigits}, Headers={Headers}, CustomHeader={CustomHeader}, CustomHeaderOnly={CustomHeaderOnly}",
            _options.Enabled,
            _options.CorrelationWindowMilliseconds,
            _options.MinPhoneNumberLength,
            _headersToMatch.Count == 0 ? "none" : string.Join(",", _headersToMatch),
            _customHeaderName ?? "none",
            _options.CustomHeaderOnly);
    }

    /// <inheritdoc />
    public CaptureAllocation Allocate(string callId, SIPPacket initialInvite)
    {
        // With correlation off, every call gets a fresh folder and nothing is recorded in the
        // maps, which is why Release returns early in the same case.
        if (!_options.Enabled)
        {
            var freshCaptureId = Guid.NewGuid().ToString("N");
            _logger.LogTrace("B2BUA correlation disabled. Allocating new capture folder {captureId} for Call-ID {callId}.", freshCaptureId, callId);
            var disabledHandle = _captureService.StartCapture(freshCaptureId);
            return new CaptureAllocation(freshCaptureId, disabledHandle);
        }

        // A blank Call-ID cannot key the map that Release uses, so this call gets an unrecorded
        // folder of its own.
        if (string.IsNullOrWhiteSpace(callId))
        {
            var fallback = Guid.NewGuid().ToString("N");
            _logger.LogDebug("Call-ID missing when allocating capture. Using unique folder {captureId}.", fallback);
            var fallbackHandle = _captureService.StartCapture(fallback);
            return new CaptureAllocation(fallback, fallbackHandle);
        }

        // The packet's capture timestamp drives expiry checks here, whereas Release uses the
        // current UTC time.
        var timestamp = initialInvite.CaptureTimestamp;
        // Extraction reads only the request, so it runs before taking the lock.
        var values = ExtractCorrelationValues(initialInvite.Request);

        // Prefer custom header tokens ahead of other headers.
        string? customHeader = _customHeaderName;
        IReadOnlyCollection<string>? customHeaderTokens = null;
        if (customHeader is not null && values.TryGetValue(customHeader, out var customValues))
        {
            customHeaderTokens = customValues;
        }

        string captureId;
        string? matchedHeader = null;
        string? matchedValue = null;
        bool correlated = false;
        int activeCallsAfterAllocation;

        lock (_sync)
        {
            // Idle buckets with no legs are dropped before matching, judged against this INVITE's
            // timestamp.
            CleanupExpiredBuckets(timestamp);

            CorrelationBucket? bucket = null;

            // Each custom-header token is tried as the Call-ID of an already allocated leg. The
            // first whose bucket still exists and is not expired wins, ahead of any header-token
            // match.
            if (customHeader is not null && customHeaderTokens is not null)
            {
                foreach (var candidate in customHeaderTokens)
                {
                    if (TryGetActiveBucketForToken(candidate, timestamp, out var customBucket))
                    {
                        bucket = customBucket;
                        matchedHeader = customHeader;
                        matchedValue = candidate;
                        correlated = true;
                        break;
                    }
                }
            }
            if (!correlated || bucket is null)
            {
                (bucket, matchedHeader, matchedValue, correlated) = ResolveBucket(timestamp, values);
            }

            // The leg is counted and its tokens are merged, so later legs can match on tokens
            // first seen here. Merge also sets LastUpdated to this timestamp. A repeated Call-ID
            // overwrites its map entry while still adding a leg.
            bucket!.ActiveCalls += 1;
            bucket.Merge(values, timestamp);
            _callToBucket[callId] = bucket.CaptureId;

            captureId = bucket.CaptureId;
            activeCallsAfterAllocation = bucket.ActiveCalls;
        }

        if (correlated && matchedHeader is not null && matchedValue is not null)
        {
            _logger.LogDebug(
                "Correlating CallID {callId} to existing capture {captureId} using {header} token '{token}'",
                callId,
                captureId,
                matchedHeader,
                matchedValue);
        }

        _logger.LogTrace(
            "Allocating capture folder {captureId} for Call-ID {callId}. Active legs: {count}",
            captureId,
            callId,
            activeCallsAfterAllocation);

        // Several legs of one bucket call StartCapture with the same id. Keeping this call outside
        // the lock leaves the capture service's work out of the critical section.
        var handle = _captureService.StartCapture(captureId);
        return new CaptureAllocation(captureId, handle);
    }

    /// <summary>
    /// Treats a token as a Call-ID: it must map to a capture id whose bucket is still present and
    /// not expired.
    /// </summary>
    private bool TryGetActiveBucketForToken(string token, DateTimeOffset timestamp, out CorrelationBucket? bucket)
    {
        bucket = null;
        if (!_callToBucket.TryGetValue(token, out var candidateCaptureId))
        {
            return false;
        }
        if (!_buckets.TryGetValue(candidateCaptureId, out var correlatedBucket))
        {
            return false;
        }
        if (correlatedBucket.IsExpired(_window, timestamp))
        {
            return false;
        }

        bucket = correlatedBucket;
        return true;
    }

    /// <inheritdoc />
    public void Release(string callId)
    {
        if (!_options.Enabled)
        {
            return;
        }

        string? captureId;
        int activeCalls;
        // Wall-clock completion time, used as the expiry clock for this release.
        var completedAt = DateTimeOffset.UtcNow;

        lock (_sync)
        {
            // An unknown or already released Call-ID is ignored, so a second Release of the same
            // Call-ID does nothing.
            if (!_callToBucket.Remove(callId, out captureId))
            {
                return;
            }

            if (!_buckets.TryGetValue(captureId, out var bucket))
            {
                return;
            }

            // The leg count is clamped so it never drops below zero.
            bucket.ActiveCalls = Math.Max(0, bucket.ActiveCalls - 1);
            // Anchor cleanup off completion time so retained buckets remain reusable for later retries.
            var refreshedLastUpdated = completedAt > bucket.LastUpdated ? completedAt : bucket.LastUpdated;
            bucket.LastUpdated = refreshedLastUpdated;
            activeCalls = bucket.ActiveCalls;
            // Using the refreshed time as the clock means the bucket just released cannot expire
            // in this pass, since its LastUpdated equals that time. Other idle buckets are judged
            // against it.
            CleanupExpiredBuckets(refreshedLastUpdated);
        }

        if (!string.IsNullOrEmpty(captureId))
        {
            _logger.LogTrace("Released Call-ID {callId} from capture folder {captureId}. Remaining legs: {count}", callId, captureId, activeCalls);
        }
    }

    /// <summary>
    /// Linear scan over all buckets in dictionary enumeration order; the first non-expired one
    /// sharing any token under the same header name wins. Example: an INVITE whose From yields
    /// 5551234567 matches a bucket whose From set holds that token, but not one holding it only
    /// under Contact.
    /// </summary>
    private (CorrelationBucket Bucket, string? MatchedHeader, string? MatchedValue, bool Correlated) ResolveBucket(
        DateTimeOffset timestamp,
        Dictionary<string, HashSet<string>> values)
    {
        foreach (var candidate in _buckets.Values)
        {
            if (candidate.IsExpired(_window, timestamp))
            {
                continue;
            }
            if (candidate.TryMatch(values, out var header, out var token))
            {
                return (candidate, header, token, true);
            }
        }

        // The new bucket copies the token sets, and the caller's Merge then sets its LastUpdated
        // again.
        var newBucket = new CorrelationBucket(Guid.NewGuid().ToString("N"), timestamp, values);
        _buckets[newBucket.CaptureId] = newBucket;
        return (newBucket, null, null, false);
    }

    private void CleanupExpiredBuckets(DateTimeOffset timestamp)
    {
        // Keys are materialized with ToList before removal, because a Dictionary cannot be changed
        // while it is being enumerated. Expired buckets that still have legs stay, but matching
        // skips them.
        foreach (var key in _buckets
                     .Where(pair => pair.Value.ActiveCalls == 0 && pair.Value.IsExpired(_window, timestamp))
                     .Select(pair => pair.Key)
                     .ToList())
        {
            _logger.LogTrace("Garbage collecting inactive capture folder {captureId} from correlation cache.", key);
            _buckets.Remove(key);
        }
    }

    /// <summary>
    /// Builds a map from header name to token set; a header gets an entry only when at least one
    /// non-blank value is found. A null request yields an empty map, which matches no bucket.
    /// </summary>
    private Dictionary<string, HashSet<string>> ExtractCorrelationValues(SIPRequest request)
    {
        var result = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        if (request is null)
        {
            return result;
        }

        foreach (var header in _headersToMatch)
        {
            foreach (var value in EnumerateHeaderValues(request, header))
            {
                if (string.IsNullOrWhiteSpace(value))
                {
                    continue;
                }

                AddCorrelationValue(result, header, value);
            }
        }

        return result;
    }

    private void AddCorrelationValue(
        Dictionary<string, HashSet<string>> target,
        string header,
        string value)
    {
        if (!target.TryGetValue(header, out var existing))
        {
            existing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            target[header] = existing;
        }

        // Tokens are filed under the configured header name, so the values from all lines of that
        // header share one set.
        foreach (var token in ExpandCorrelationTokens(header, value, _minPhoneNumberLength))
        {
            if (!string.IsNullOrWhiteSpace(token))
            {
                existing.Add(token);
            }
        }
    }

    /// <summary>
    /// Yields the trimmed raw value first, so every header can match on exact text. Only From,
    /// P-Asserted-Identity, Diversion and Contact also add number variants.
    /// </summary>
    private static IEnumerable<string> ExpandCorrelationTokens(string header, string value, int minPhoneNumberLength)
    {
        var trimmed = value.Trim();
        if (trimmed.Length == 0)
        {
            yield break;
        }

        yield return trimmed;

        if (IsPhoneLikelyInHeader(header))
        {
            foreach (var phone in ExtractPhoneTokens(trimmed, minPhoneNumberLength))
            {
                if (!string.IsNullOrWhiteSpace(phone))
                {
                    yield return phone;
                }
            }
        }
    }

    private static bool IsPhoneLikelyInHeader(string header)
    {
        return string.Equals(header, "From", StringComparison.OrdinalIgnoreCase)
               || string.Equals(header, "P-Asserted-Identity", StringComparison.OrdinalIgnoreCase)
               || string.Equals(header, "Diversion", StringComparison.OrdinalIgnoreCase)
               || string.Equals(header, "Contact", StringComparison.OrdinalIgnoreCase);
    }

    private IEnumerable<string> EnumerateHeaderValues(SIPRequest request, string headerName)
    {
        // From contributes the URI user part without parameters, the canonical address and the
        // full header text, each only when non-empty.
        if (string.Equals(headerName, "From", StringComparison.OrdinalIgnoreCase))
        {
            var fromHeader = request.Header.From;
            var fromCandidate = fromHeader?.FromURI?.UserWithoutParameters;
            if (!string.IsNullOrEmpty(fromCandidate))
            {
                yield return fromCandidate;
            }

            var canonical = fromHeader?.FromURI?.CanonicalAddress;
            if (!string.IsNullOrWhiteSpace(canonical))
            {
                yield return canonical;
            }

            var headerText = fromHeader?.ToString();
            if (!string.IsNullOrWhiteSpace(headerText))
            {
                yield return headerText;
            }
            yield break;
        }

        if (string.Equals(headerName, "Contact", StringComparison.OrdinalIgnoreCase))
        {
            foreach (var value in EnumerateContactHeaderValues(request))
            {
                if (!string.IsNullOrWhiteSpace(value))
                {
                    yield return value;
                }
            }
            yield break;
        }

        // Any other header is searched in raw UnknownHeaders lines of the form name: value, and
        // every matching line contributes. The split is at the first colon, so values holding URIs
        // keep their own colons; lines with no colon or a leading colon are skipped.
        var unknown = request.Header.UnknownHeaders;
        if (unknown is null)
        {
            yield break;
        }

        foreach (var raw in unknown)
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                continue;
            }

            var separatorIndex = raw.IndexOf(':');
            if (separatorIndex <= 0)
            {
                continue;
            }

            var candidateHeader = raw[..separatorIndex].Trim();
            if (!string.Equals(candidateHeader, headerName, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var candidateValue = raw[(separatorIndex + 1)..].Trim();
            if (!string.IsNullOrWhiteSpace(candidateValue))
            {
                yield return candidateValue;
            }
        }
    }

    private static IEnumerable<string> EnumerateContactHeaderValues(SIPRequest request)
    {
        var contacts = request.Header.Contact;
        if (contacts is null)
        {
            yield break;
        }

        foreach (var contact in contacts)
        {
            foreach (var value in EnumerateSingleContact(contact))
            {
                yield return value;
            }
        }
    }

    /// <summary>
    /// A Contact contributes its full text, URI text, URI user part and canonical address, skipping
    /// blanks.
    /// </summary>
    private static IEnumerable<string> EnumerateSingleContact(SIPContactHeader? contact)
    {
        if (contact is null)
        {
            yield break;
        }

        var fullHeader = contact.ToString();
        if (!string.IsNullOrWhiteSpace(fullHeader))
        {
            yield return fullHeader;
        }

        var uri = contact.ContactURI;
        if (uri is null)
        {
            yield break;
        }

        var uriText = uri.ToString();
        if (!string.IsNullOrWhiteSpace(uriText))
        {
            yield return uriText;
        }

        if (!string.IsNullOrWhiteSpace(uri.UserWithoutParameters))
        {
            yield return uri.UserWithoutParameters;
        }

        var canonical = uri.CanonicalAddress;
        if (!string.IsNullOrWhiteSpace(canonical))
        {
            yield return canonical;
        }
    }

    /// <summary>
    /// Only the first &lt;...&gt; pair is examined on its own; the whole value is collected as
    /// well, and the set removes duplicate variants.
    /// </summary>
    private static IEnumerable<string> ExtractPhoneTokens(string value, int minPhoneNumberLength)
    {
        var tokens = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        var angleStart = value.IndexOf('<');
        if (angleStart >= 0)
        {
            var angleEnd = value.IndexOf('>', angleStart + 1);
            if (angleEnd > angleStart)
            {
                Collect(value.Substring(angleStart + 1, angleEnd - angleStart - 1));
            }
        }

        Collect(value);

        foreach (var token in tokens)
        {
            yield return token;
        }

        void Collect(string candidate)
        {
            foreach (var variant in ExpandNumberVariants(candidate, minPhoneNumberLength))
            {
                tokens.Add(variant);
            }
        }
    }

    /// <summary>
    /// Normalizes both the candidate and its user portion after sip:, sips: or tel:, merging the
    /// results without duplicates.
    /// </summary>
    private static IEnumerable<string> ExpandNumberVariants(string candidate, int minPhoneNumberLength)
    {
        if (string.IsNullOrWhiteSpace(candidate))
        {
            yield break;
        }

        var normalized = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var dial in NormalizeDialStrings(candidate, minPhoneNumberLength))
        {
            normalized.Add(dial);
        }
        foreach (var dial in NormalizeDialStrings(ExtractUserPortion(candidate), minPhoneNumberLength))
        {
            normalized.Add(dial);
        }

        foreach (var token in normalized)
        {
            yield return token;
        }
    }

    /// <summary>
    /// The prefixes are tried in order, so sip: found anywhere in the text wins over sips: and
    /// tel:.
    /// </summary>
    private static string? ExtractUserPortion(string value)
    {
        return ExtractAfterPrefix(value, "sip:")
               ?? ExtractAfterPrefix(value, "sips:")
               ?? ExtractAfterPrefix(value, "tel:");
    }

    /// <summary>
    /// Returns the text after the first case-insensitive occurrence of the prefix, cut at the first
    /// @, ; or &gt;, or null when the prefix is absent. Example:
    /// &lt;sip:+15551234567@host;tag=a&gt; with sip: gives +15551234567.
    /// </summary>
    internal static string? ExtractAfterPrefix(string text, string prefix)
    {
        var index = text.IndexOf(prefix, StringComparison.OrdinalIgnoreCase);
        if (index < 0)
        {
            return null;
        }

        var trailing = text[(index + prefix.Length)..];
        var separator = trailing.IndexOfAny(new[] { '@', ';', '>' });
        if (separator < 0)
        {
            return trailing;
        }

        return trailing[..separator];
    }

    private static IEnumerable<string> NormalizeDialStrings(string? value, int minPhoneNumberLength)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            yield break;
        }

        // Surrounding whitespace is trimmed first, then double quotes, so a quoted display name
        // yields its bare text.
        var trimmed = value
            .Trim()
            .Trim('"');
        if (trimmed.Length == 0)
        {
            yield break;
        }

        yield return trimmed;

        // For each digit group at least minPhoneNumberLength long after dropping a leading +,
        // yields the digits plus variants with and without country code 1. Example: +15551234567
        // yields 15551234567, 5551234567 and +15551234567; 5551234567 yields itself and
        // +15551234567, so the two share tokens.
        foreach (var digits in ExtractDigitGroups(trimmed))
        {
            var digitsOnly = digits.TrimStart('+');
            if (digitsOnly.Length < minPhoneNumberLength)
            {
                continue;
            }

            yield return digitsOnly;

            if (digitsOnly.Length == 11 && digitsOnly.StartsWith("1", StringComparison.Ordinal))
            {
                var withoutCountry = digitsOnly[1..];
                yield return withoutCountry;
                yield return "+1" + withoutCountry;
            }
            else if (digitsOnly.Length == 10)
            {
                yield return "+1" + digitsOnly;
            }
            else
            {
                yield return "+" + digitsOnly;
            }
        }
    }

    /// <summary>
    /// Splits the input into runs of digits, each optionally led by a + that opens a group; any
    /// other character, including a later +, ends the run. Example: +1 (555) 123-4567 gives +1,
    /// 555, 123 and 4567, none reaching the default 7 digits, so no number tokens come from it.
    /// </summary>
    private static IEnumerable<string> ExtractDigitGroups(string input)
    {
        var builder = new System.Text.StringBuilder();
        foreach (var ch in input)
        {
            if (char.IsDigit(ch))
            {
                builder.Append(ch);
            }
            else if (ch == '+' && builder.Length == 0)
            {
                builder.Append(ch);
            }
            else if (builder.Length > 0)
            {
                yield return builder.ToString();
                builder.Clear();
            }
        }

        if (builder.Length > 0)
        {
            yield return builder.ToString();
        }
    }

    /// <summary>
    /// Holds one capture folder's accumulated tokens and its leg count; the allocator touches it
    /// only under its lock.
    /// </summary>
    private sealed class CorrelationBucket
    {
        private readonly Dictionary<string, HashSet<string>> _values;

        public CorrelationBucket(string captureId, DateTimeOffset createdAt, Dictionary<string, HashSet<string>> values)
        {
            CaptureId = captureId;
            CreatedAt = createdAt;
            LastUpdated = createdAt;
            _values = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
            // The sets are copied, so later changes to the caller's map do not reach the bucket.
            foreach (var (header, set) in values)
            {
                _values[header] = new HashSet<string>(set, StringComparer.OrdinalIgnoreCase);
            }
        }

        public string CaptureId { get; }

        private DateTimeOffset CreatedAt { get; }

        public DateTimeOffset LastUpdated { get; set; }

        public int ActiveCalls { get; set; }

        /// <summary>
        /// Compares only tokens filed under the same header name and returns the first shared one
        /// found.
        /// </summary>
        public bool TryMatch(Dictionary<string, HashSet<string>> values, out string? matchedHeader, out string? matchedValue)
        {
            matchedHeader = null;
            matchedValue = null;

            foreach (var (header, set) in values)
            {
                if (!_values.TryGetValue(header, out var candidateSet))
                {
                    continue;
                }

                foreach (var token in set)
                {
                    if (candidateSet.Contains(token))
                    {
                        matchedHeader = header;
                        matchedValue = token;
                        return true;
                    }
                }
            }

            return false;
        }

        public void Merge(Dictionary<string, HashSet<string>> values, DateTimeOffset timestamp)
        {
            foreach (var (header, set) in values)
            {
                if (!_values.TryGetValue(header, out var existing))
                {
                    existing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    _values[header] = existing;
                }

                foreach (var token in set)
                {
                    existing.Add(token);
                }
            }

            // LastUpdated takes the given timestamp unconditionally.
            LastUpdated = timestamp;
        }

        public bool IsExpired(TimeSpan window, DateTimeOffset timestamp)
        {
            // A bucket is expired only when more than the window has passed since both creation
            // and the last update. Example with 500 ms: created at 0, updated at 300, checked at
            // 700 gives 700 and 400, so it is not expired; at 801 both gaps exceed 500.
            return timestamp - CreatedAt > window && timestamp - LastUpdated > window;
        }
    }
}
