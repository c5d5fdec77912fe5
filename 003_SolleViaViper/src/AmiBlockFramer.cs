/*
 * Cuts a byte stream into blocks that each end at the first blank line ("\n\n" or "\n\r\n"),
 * however the bytes are split across Append calls. Bytes collect in a buffer that grows up to the
 * block limit. A block that fills it without a terminator yields "block_too_large", and its
 * remaining input is skipped up to the next terminator.
 */
namespace SolleVia.Viper;

internal sealed partial class ViperAmiBlockFramer(int maximumBlockBytes)
{
    private const int InitialBufferBytes = 512;
    private const int TerminatorLookbehind = 2;

    private readonly int _maximumBlockBytes = maximumBlockBytes;
    private byte[] _buffer = new byte[Math.Min(InitialBufferBytes, maximumBlockBytes)];
    private int _count;
    /// <summary>
    /// Set from the Append call that delivered the block's first byte.
    /// </summary>
    private DateTimeOffset? _blockTimestamp;
    private bool _discarding;
    /// <summary>
    /// Tail bytes (0 to 2) of dropped input, stored at the start of _buffer while discarding.
    /// </summary>
    private int _discardTail;

    public bool HasPartialBlock => _count > 0 || _discarding;
    internal int AllocatedBufferBytes => _buffer.Length;

    public ViperAmiFrameBatch Append(ReadOnlySpan<byte> data, DateTimeOffset timestamp)
    {
        List<ViperAmiBlockBytes>? blocks = null;
        List<string>? errors = null;

        while (!data.IsEmpty)
        {
            if (_discarding)
            {
                data = SkipToTerminator(data);
                continue;
            }

            _blockTimestamp ??= timestamp;
            // _count advances only when no terminator completes, so the copied chunk needs no
            // rollback.
            var maximumAppend = Math.Min(_maximumBlockBytes - _count, data.Length);
            EnsureCapacity(_count + maximumAppend);
            data[..maximumAppend].CopyTo(_buffer.AsSpan(_count));
            // Starting two bytes back finds a terminator split across calls, e.g. stored "\n\r"
            // plus a new "\n".
            var terminatorEnd = FindTerminatorEnd(_buffer.AsSpan(0, _count + maximumAppend), Math.Max(0, _count - TerminatorLookbehind));
            if (terminatorEnd >= 0)
            {
                var block = _buffer.AsSpan(0, terminatorEnd).ToArray();
                // Blocks made only of CR and LF bytes, such as stray blank lines, are dropped.
                if (HasContent(block))
                    (blocks ??= []).Add(new ViperAmiBlockBytes(block, _blockTimestamp!.Value));

                // Consumes only the block's share of data; e.g. _count 5 and terminatorEnd 7 take
                // 2 bytes, and the rest starts the next block.
                data = data[(terminatorEnd - _count)..];
                ClearBlock();
                continue;
            }

            _count += maximumAppend;
            data = data[maximumAppend..];
            if (_count >= _maximumBlockBytes)
            {
                (errors ??= []).Add("block_too_large");
                BeginDiscarding();
            }
        }

        return new ViperAmiFrameBatch(blocks ?? [], errors ?? []);
    }

    public void Reset()
    {
        ClearBlock();
        _discarding = false;
        _discardTail = 0;
    }

    /// <summary>
    /// Returns the index just past the first "\n\n" or "\n\r\n" found from start, or -1; for "A:
    /// 1\r\n\r\n" it returns 8.
    /// </summary>
    internal static int FindTerminatorEnd(ReadOnlySpan<byte> data, int start)
    {
        var index = data[start..].IndexOf((byte)'\n');
        while (index >= 0)
        {
            var newlineIndex = start + index;
            if (newlineIndex + 1 < data.Length && data[newlineIndex + 1] == (byte)'\n')
                return newlineIndex + 2;
            if (newlineIndex + 2 < data.Length && data[newlineIndex + 1] == (byte)'\r' && data[newlineIndex + 2] == (byte)'\n')
                return newlineIndex + 3;

            start = newlineIndex + 1;
            index = data[start..].IndexOf((byte)'\n');
        }

        return -1;
    }

    private static bool HasContent(ReadOnlySpan<byte> block) => block.IndexOfAnyExcept((byte)'\r', (byte)'\n') >= 0;

    private void BeginDiscarding()
    {
        // Keeps up to two final bytes so SkipToTerminator can match a terminator that began in the
        // dropped data.
        _discardTail = Math.Min(TerminatorLookbehind, _count);
        _buffer.AsSpan(_count - _discardTail, _discardTail).CopyTo(_buffer);
        ClearBlock();
        _discarding = true;
    }

    /// <summary>
    /// Skips input of an abandoned block up to and including the next terminator, which may start
    /// in the kept tail bytes. Returns what follows the terminator, or nothing when none was found.
    /// </summary>
    private ReadOnlySpan<byte> SkipToTerminator(ReadOnlySpan<byte> data)
    {
        var scanned = new byte[_discardTail + data.Length];
        _buffer.AsSpan(0, _discardTail).CopyTo(scanned);
        data.CopyTo(scanned.AsSpan(_discardTail));
        var terminatorEnd = FindTerminatorEnd(scanned, 0);
        if (terminatorEnd >= 0)
        {
            // Subtracting the tail turns the position in scanned into a count of bytes taken from
            // data.
            var consumed = terminatorEnd - _discardTail;
            _discarding = false;
            _discardTail = 0;
            return data[consumed..];
        }

        _discardTail = Math.Min(TerminatorLookbehind, scanned.Length);
        scanned.AsSpan(scanned.Length - _discardTail).CopyTo(_buffer);
        return ReadOnlySpan<byte>.Empty;
    }

    private void ClearBlock()
    {
        _count = 0;
        _blockTimestamp = null;
    }

    private void EnsureCapacity(int required)
    {
        if (required <= _buffer.Length)
            return;

        // Doubles or jumps straight to required, capped at the limit; e.g. 512 bytes needing 700
        // become 1024.
        var capacity = Math.Min(_maximumBlockBytes, Math.Max(required, _buffer.Length * 2));
        Array.Resize(ref _buffer, capacity);
    }
}

internal sealed record ViperAmiFrameBatch(IReadOnlyList<ViperAmiBlockBytes> Blocks, IReadOnlyList<string> Errors);
internal sealed record ViperAmiBlockBytes(byte[] Bytes, DateTimeOffset CaptureTimestamp);
