using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace SolleVia.DataAgent.Workers.CST.Core.Protocol
{
    /// <summary>
    /// Frames on the worker pipes: a 4-byte big-endian length, then that many bytes of UTF-8 JSON.
    /// Both sides use this codec, so the prefix and the limit are stated once.
    /// </summary>
    public static class FrameCodec
    {
        /// <summary>
        /// The largest frame either side sends or accepts: room for the longest narrative text
        /// (100000 characters) even when every character is escaped.
        /// </summary>
        public const int MaxFrameLength = 1024 * 1024;

        private const int PrefixLength = 4;

        /// <summary>
        /// Reads one frame; null when the stream ends cleanly before a frame starts. A stream that
        /// ends inside a frame throws EndOfStreamException; a declared length over the limit
        /// throws FrameTooLargeException before any of the frame is read.
        /// </summary>
        public static async Task<byte[]> ReadFrameAsync(Stream input, CancellationToken cancellationToken)
        {
            var prefix = new byte[PrefixLength];
            var read = await ReadFullyAsync(input, prefix, cancellationToken).ConfigureAwait(false);
            if (read == 0) return null;
            if (read < PrefixLength) throw new EndOfStreamException("The stream ended inside a frame length.");
            var length = (prefix[0] << 24) | (prefix[1] << 16) | (prefix[2] << 8) | prefix[3];
            // A length with the top bit set reads as negative and is refused like any oversize one.
            if (length < 0 || length > MaxFrameLength) throw new FrameTooLargeException(length);
            var frame = new byte[length];
            if (await ReadFullyAsync(input, frame, cancellationToken).ConfigureAwait(false) < length)
                throw new EndOfStreamException("The stream ended inside a frame.");
            return frame;
        }

        /// <summary>
        /// Writes the prefix and the frame in one write and flushes it. A frame over the limit
        /// throws FrameTooLargeException and nothing is written.
        /// </summary>
        public static async Task WriteFrameAsync(Stream output, byte[] frame, CancellationToken cancellationToken)
        {
            if (frame.Length > MaxFrameLength) throw new FrameTooLargeException(frame.Length);
            var buffer = new byte[PrefixLength + frame.Length];
            buffer[0] = (byte)(frame.Length >> 24);
            buffer[1] = (byte)(frame.Length >> 16);
            buffer[2] = (byte)(frame.Length >> 8);
            buffer[3] = (byte)frame.Length;
            Buffer.BlockCopy(frame, 0, buffer, PrefixLength, frame.Length);
            await output.WriteAsync(buffer, 0, buffer.Length, cancellationToken).ConfigureAwait(false);
            await output.FlushAsync(cancellationToken).ConfigureAwait(false);
        }

        private static async Task<int> ReadFullyAsync(Stream input, byte[] buffer, CancellationToken cancellationToken)
        {
            var offset = 0;
            while (offset < buffer.Length)
            {
                var count = await input.ReadAsync(buffer, offset, buffer.Length - offset, cancellationToken).ConfigureAwait(false);
                if (count <= 0) break;
                offset += count;
            }
            return offset;
        }
    }

    /// <summary>A frame whose length is over FrameCodec.MaxFrameLength.</summary>
    public sealed class FrameTooLargeException : Exception
    {
        public FrameTooLargeException(int length)
            : base("The frame is " + length + " bytes; the limit is " + FrameCodec.MaxFrameLength + " bytes.")
        {
            Length = length;
        }

        /// <summary>The declared or actual length of the refused frame.</summary>
        public int Length { get; }
    }
}
