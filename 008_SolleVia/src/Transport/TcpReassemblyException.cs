/*
 * IOException subtype thrown when TCP reassembly exceeds its configured limits.
 */
using System.IO;

namespace SolleVia.Transport;

internal sealed class TcpReassemblyException : IOException
{
    public TcpReassemblyException(string message) : base(message)
    {
    }
}
