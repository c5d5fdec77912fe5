/*
 * Contract exposing a KeyStore through a read-only Store property.
 */
namespace Syravex.Platform.Security;

public interface IStoreLoader
{
    KeyStore Store { get; }
}
