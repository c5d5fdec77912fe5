namespace SolleVia.Location.Core.Options;

/// <summary>
/// How a transport cuts its byte stream into records.
/// </summary>
public enum FramingStrategy
{
    /// <summary>Each CR, LF or CRLF terminated line is a record.</summary>
    LineBased,

    /// <summary>Records are enclosed in STX/ETX bytes or the text markers "[2]"/"[3]".</summary>
    StxEtx,

    /// <summary>Bytes are collected until the line goes quiet for the idle timeout.</summary>
    IdleTimeout,

    /// <summary>Lines are collected until one matches the ESN terminator pattern.</summary>
    EsnTerminated,

    /// <summary>Each read is a record.</summary>
    None,
}
