/*
 * Frames lab pipe messages as a 4-byte little-endian length followed by the payload, and derives
 * the pipe name from the data directory. ConnectorLabCommand carries the request fields.
 */
using System.Buffers.Binary;
using System.IO.Pipes;
using System.Text;

namespace ObmeNo.Core.ConnectorUpgrades;

internal static class ConnectorLabProtocol
{
    /// <summary>
    /// Normalizes to a full path without a trailing separator, uppercased on Windows so case
    /// variants share a name. It appends the first 24 hex characters of the path's SHA-256.
    /// </summary>
    public static string PipeName(string dataDirectory)
    {
        var path = Path.TrimEndingDirectorySeparator(Path.GetFullPath(dataDirectory));
        if (OperatingSystem.IsWindows())
            path = path.ToUpperInvariant();
        return "sollevia-connector-lab-" +
            Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(path)))[..24];
    }
    /// <summary>
    /// ReadExactlyAsync throws EndOfStreamException if the stream ends early; lengths outside
    /// 1..maximum, zero and negative included, are rejected before any buffer is allocated.
    /// </summary>
    public static async Task<byte[]> ReadAsync(Stream pipe, int maximum, CancellationToken token)
    {
        var prefix = new byte[4];
        await pipe.ReadExactlyAsync(prefix, token).ConfigureAwait(false);
        var length = BinaryPrimitives.ReadInt32LittleEndian(prefix);
        if (length is < 1 || length > maximum)
            throw new InvalidDataException("Lab message exceeds its bound.");
        var bytes = new byte[length];
        await pipe.ReadExactlyAsync(bytes, token).ConfigureAwait(false);
        return bytes;
    }

    public static async Task WriteAsync(Stream pipe, byte[] bytes, CancellationToken token)
    {
        // Payloads are capped at 32768 bytes; the length prefix, payload and flush are written in
        // that order.
        if (bytes.Length > 32 * 1024)
            throw new InvalidDataException("Lab response exceeds its bound.");
        var prefix = new byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(prefix, bytes.Length);
        await pipe.WriteAsync(prefix, token).ConfigureAwait(false);
        await pipe.WriteAsync(bytes, token).ConfigureAwait(false);
        await pipe.FlushAsync(token).ConfigureAwait(false);
    }
}

/// <summary>
/// Only Operation is required; the other fields default to null.
/// </summary>
internal sealed record ConnectorLabCommand(
    string Operation,
    string? RequestId = null,
    string? Version = null,
    string? InventoryRevision = null,
    string? BeforeVersion = null);
