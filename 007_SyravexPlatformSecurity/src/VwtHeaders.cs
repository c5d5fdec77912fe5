namespace Syravex.Platform.Security;

/// <summary>
/// The request headers that carry a VWT token and its tenant context, as set on an
/// <see cref="IWfoAuthenticator"/> and handed on to the HTTP security handler.
/// </summary>
public sealed class VwtHeaders
{
}
