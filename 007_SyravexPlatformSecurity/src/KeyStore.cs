namespace Syravex.Platform.Security;

/// <summary>
/// The signing keys an <see cref="IStoreLoader"/> provides for building VWT tokens. It is handed
/// on, unopened, from the authenticator settings to the HTTP security handler.
/// </summary>
public sealed class KeyStore
{
}
