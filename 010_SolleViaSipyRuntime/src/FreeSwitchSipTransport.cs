/*
 * Declares an exception that wraps a call-open failure described as occurring before any side
 * effect, and a sink call record whose identifier is required and stored trimmed.
 */
namespace SolleVia.Sipy.Runtime;

public sealed class SipyRetryableCallOpenException : Exception
{
    public SipyRetryableCallOpenException(Exception failure)
        : base("SIPY call open failed before any external side effect began.", failure) =>
        Failure = failure ?? throw new ArgumentNullException(nameof(failure));
    public Exception Failure { get; }
}
public sealed record SipySinkCall
{
    public SipySinkCall(string id)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(id);
        Id = id.Trim();
    }
    public string Id { get; }
}
