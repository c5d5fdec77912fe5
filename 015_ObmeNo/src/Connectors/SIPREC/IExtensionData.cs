/*
 * Declares a contract whose implementers expose only a read-only Namespace string.
 */
namespace ObmeNo.Connectors.SIPREC
{
    public interface IExtensionData
    {
        string Namespace { get; }
    }
}
