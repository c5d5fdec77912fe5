/*
 * Thrown when metadata correlation capacity is exceeded, always with a fixed message.
 */
namespace SolleVia.Sipy.Runtime.Metadata;

public sealed class SipyMetadataCapacityException : InvalidOperationException
{
    public SipyMetadataCapacityException() : base("Metadata correlation capacity exceeded.")
    {
    }
}
