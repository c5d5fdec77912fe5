using SolleVia.Pelvirel.Models;
using Microsoft.Extensions.Logging;

namespace SolleVia.Pelvirel.Services;

/// <summary>
/// Maps SIP position identifiers to LRDI Position IDs.
/// </summary>
public class HardcodedPelvirelPositionMapper : IPelvirelPositionMapper
{
    private readonly Microsoft.Extensions.Logging.ILogger<HardcodedPelvirelPositionMapper> _logger;
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, string> _mappings;

    public HardcodedPelvirelPositionMapper(Microsoft.Extensions.Logging.ILogger<HardcodedPelvirelPositionMapper> logger)
    {
        _logger = logger;
        
        // Hardcoded mapping: SIP position identifier → LRDI Position ID
        _mappings = new System.Collections.Concurrent.ConcurrentDictionary<string, string>
        {
            ["pelvirel_1001"] = "101",
            ["pelvirel_1002"] = "102",
            ["pelvirel_1003"] = "103",
            ["pelvirel_1004"] = "104",
            ["pelvirel_1005"] = "105",
            ["pelvirel_1006"] = "106"
        };
        
        _logger.LogInformation("Initialized HardcodedPelvirelPositionMapper with {Count} mappings", _mappings.Count);
    }

    public bool TryMapPosition(string sipPosition, out string lrdiPosition)
    {
        if (string.IsNullOrWhiteSpace(sipPosition))
        {
            // On failure the out value is null despite the non-nullable type, so callers must
            // check the return value first.
            lrdiPosition = null!;
            return false;
        }

        // Lookup is exact and case-sensitive, so "Pelvirel_1001" or surrounding spaces do not match.
        if (_mappings.TryGetValue(sipPosition, out var mappedPosition))
        {
            lrdiPosition = mappedPosition;
            _logger.LogDebug("Successfully mapped SIP position '{SipPosition}' to LRDI position '{LrdiPosition}'",
                sipPosition, lrdiPosition);
            return true;
        }

        _logger.LogDebug("No mapping found for SIP position '{SipPosition}'", sipPosition);
        lrdiPosition = null!;
        return false;
    }

    public bool TryMapPositionReverse(string lrdiPosition, out string sipPosition)
    {
        if (string.IsNullOrWhiteSpace(lrdiPosition))
        {
            sipPosition = null!;
            return false;
        }

        // The reverse lookup scans every entry; if two keys ever shared a value, which one is
        // returned would depend on dictionary enumeration order.
        var reverseMatch = _mappings.FirstOrDefault(x => x.Value == lrdiPosition);
        // A default KeyValuePair has a null key, which is how a missed match is detected here.
        if (reverseMatch.Key != null)
        {
            sipPosition = reverseMatch.Key;
            _logger.LogDebug("Successfully reverse-mapped LRDI position '{LrdiPosition}' to SIP position '{SipPosition}'",
                lrdiPosition, sipPosition);
            return true;
        }

        _logger.LogDebug("No reverse mapping found for LRDI position '{LrdiPosition}'", lrdiPosition);
        sipPosition = null!;
        return false;
    }
}

/// <summary>
/// In-memory implementation of ILrdiEventQueue using System.Threading.Channels for thread-safe concurrent access.
/// </summary>
public class InMemoryLrdiEventQueue : ILrdiEventQueue
{
    private readonly System.Threading.Channels.Channel<LrdiRecord> _channel;
    private readonly Microsoft.Extensions.Logging.ILogger<InMemoryLrdiEventQueue> _logger;
    private readonly System.Threading.Lock _clearLock = new();

    public InMemoryLrdiEventQueue(Microsoft.Extensions.Logging.ILogger<InMemoryLrdiEventQueue> logger, int capacity = 1000)
    {
        _logger = logger;
        var options = new System.Threading.Channels.BoundedChannelOptions(capacity)
        {
            FullMode = System.Threading.Channels.BoundedChannelFullMode.Wait,
            SingleReader = false,
            SingleWriter = false
        };
        _channel = System.Threading.Channels.Channel.CreateBounded<LrdiRecord>(options);
    }

    public async System.Threading.Tasks.Task EnqueueAsync(
        LrdiRecord record,
        System.Threading.CancellationToken cancellationToken = default)
    {
        try
        {
            // A cancelled wait for space is rethrown to the caller, unlike dequeue, which swallows
            // it.
            await _channel.Writer.WriteAsync(record, cancellationToken);
            _logger.LogDebug("Enqueued LRDI record: {Command} for Position={PositionId} SipToLrdiId={SipToLrdiId}",
                record.Command, record.PositionId, record.SipToLrdiId);
        }
        catch (System.OperationCanceledException)
        {
            _logger.LogDebug("Enqueue operation cancelled");
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error enqueueing LRDI record");
            throw;
        }
    }

    public async System.Threading.Tasks.Task<LrdiRecord?> DequeueAsync(
        System.Threading.CancellationToken cancellationToken = default)
    {
        try
        {
            var record = await _channel.Reader.ReadAsync(cancellationToken);
            _logger.LogDebug("Dequeued LRDI record: {Command} for Position={PositionId} SipToLrdiId={SipToLrdiId}",
                record.Command, record.PositionId, record.SipToLrdiId);
            return record;
        }
        catch (System.OperationCanceledException)
        {
            _logger.LogDebug("Dequeue operation cancelled");
            // Cancellation is reported as null rather than an exception, so a null result means
            // the wait was cancelled, not an empty record.
            return null;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error dequeuing LRDI record");
            throw;
        }
    }

    /// <summary>
    /// Counts only records in the current channel, so it drops to zero right after Clear.
    /// </summary>
    public int Count => _channel.Reader.Count;

    public void Clear()
    {
        // The lock serializes only concurrent Clear calls; enqueue and dequeue read the field
        // without it.
        lock (_clearLock)
        {
            // Clearing drains the current channel in place, so a reader or writer already waiting
            // keeps using the same channel and sees later records.
            while (_channel.Reader.TryRead(out _)) { }
            _logger.LogInformation("Cleared LRDI event queue");
        }
    }
}

/// <summary>
/// Persists Pelvirel call state independent of SIPSorcery's session.
/// </summary>
public class PelvirelPersistedSession
{
    /// <summary>SIP Call-ID header value</summary>
    public required string SipCallId { get; set; }
    
    /// <summary>Pelvirel SIP-to-LRDI correlation identifier</summary>
    public string? SipToLrdiId { get; set; }
    
    /// <summary>LRDI Position ID</summary>
    public string? PositionId { get; set; }
    
    public RtpEndpointInfo? FromEndpoint { get; set; }
    
    public RtpEndpointInfo? ToEndpoint { get; set; }
    
    /// <summary>When the SIP session was established</summary>
    public DateTime SessionStarted { get; set; }
    
    /// <summary>Last time call state was updated</summary>
    public DateTime LastActiveCallUpdate { get; set; }

    /// <summary>Last call status known for this session; <see cref="PelvirelCallStatusPolicy.Provisional"/> rows are not restored</summary>
    public string? LastKnownCallStatus { get; set; }
}

/// <summary>
/// Call status values the session store compares persisted sessions against.
/// </summary>
public static class PelvirelCallStatusPolicy
{
    public const string Provisional = "Provisional";
}
