using System.Buffers.Binary;
using System.IO.Pipes;
using System.Text.Json;

namespace SolleVia.DataAgent.UpdaterPipe;

/// <summary>
/// The exchange between the updater and the agent on the agent's control pipe: one request,
/// one response, each a 4-byte little-endian length followed by that many bytes of JSON.
/// </summary>
public static class UpdaterPipeProtocol
{
    /// <summary>The pipe the agent serves.</summary>
    public const string PipeName = "SolleVia.DataAgent.Updater";

    /// <summary>The protocol version this side speaks.</summary>
    public const int ApiVersion = 1;

    /// <summary>No message may be larger; a length past it is refused before anything is allocated.</summary>
    public const int MaximumMessageBytes = 256 * 1024;

    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(5);

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Connects to the agent's pipe, checks who serves it, and sends one request.
    /// </summary>
    /// <param name="serverCheck">Whether the process serving the pipe is the one the caller expects.</param>
    /// <exception cref="TimeoutException">No server took the connection in time.</exception>
    /// <exception cref="UpdaterPipeException">The pipe is served by someone else, or closed without an answer.</exception>
    public static async Task<UpdaterResponse> SendAsync(
        UpdaterRequest request,
        Func<NamedPipeClientStream, bool> serverCheck,
        CancellationToken cancellationToken,
        string pipeName = PipeName)
    {
        await using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        await pipe.ConnectAsync(ConnectTimeout, cancellationToken).ConfigureAwait(false);

        // Nothing is written until the far end is known: the request may carry a report, and
        // the answer may carry a command the updater acts on.
        if (!serverCheck(pipe))
        {
            throw new UpdaterPipeException($"The pipe {pipeName} is not served by the expected process.");
        }

        await WriteAsync(pipe, request, cancellationToken).ConfigureAwait(false);
        return await ReadAsync<UpdaterResponse>(pipe, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidDataException("The agent answered with an empty response.");
    }

    /// <summary>Reads one message.</summary>
    public static async Task<T?> ReadAsync<T>(Stream stream, CancellationToken cancellationToken)
    {
        var prefix = new byte[4];
        try
        {
            await stream.ReadExactlyAsync(prefix, cancellationToken).ConfigureAwait(false);
        }
        catch (EndOfStreamException exception)
        {
            throw new UpdaterPipeException("The pipe closed before a message arrived.", exception);
        }

        var length = BinaryPrimitives.ReadInt32LittleEndian(prefix);
        if (length is < 1 or > MaximumMessageBytes)
        {
            throw new InvalidDataException($"A pipe message of {length} bytes is outside the allowed size.");
        }

        var bytes = new byte[length];
        await stream.ReadExactlyAsync(bytes, cancellationToken).ConfigureAwait(false);
        return JsonSerializer.Deserialize<T>(bytes, Json);
    }

    /// <summary>Writes one message.</summary>
    public static async Task WriteAsync<T>(Stream stream, T message, CancellationToken cancellationToken)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(message, Json);
        if (bytes.Length > MaximumMessageBytes)
        {
            throw new InvalidDataException("A pipe message exceeds the allowed size.");
        }

        var prefix = new byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(prefix, bytes.Length);
        await stream.WriteAsync(prefix, cancellationToken).ConfigureAwait(false);
        await stream.WriteAsync(bytes, cancellationToken).ConfigureAwait(false);
        await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
    }
}

/// <summary>The agent's pipe could not be used: served by another process, or closed early.</summary>
public sealed class UpdaterPipeException : Exception
{
    public UpdaterPipeException(string message, Exception? innerException = null)
        : base(message, innerException) { }
}
