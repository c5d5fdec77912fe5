namespace SolleVia.PlatformClient;

/// <summary>
/// Represents the per-call resource for which a platform media connection must be authorized.
/// </summary>
public sealed class PlatformMediaSessionAuthorization
{
  /// <summary>
  /// Header names compare case-insensitively, so setting "Authorization" then "authorization" keeps
  /// one entry holding the later value.
  /// </summary>
  private readonly System.Collections.Generic.Dictionary<string, string> _headers = new(
      System.StringComparer.OrdinalIgnoreCase);

  internal PlatformMediaSessionAuthorization(System.Uri endpoint)
      => Endpoint = endpoint;

  /// <summary>Gets the call-specific WebSocket endpoint.</summary>
  public System.Uri Endpoint { get; }

  /// <summary>Adds an application-owned header to the upgrade request.</summary>
  public void SetHeader(string name, string value)
  {
    System.ArgumentException.ThrowIfNullOrWhiteSpace(name);
    System.ArgumentException.ThrowIfNullOrWhiteSpace(value);
    // Only the name is trimmed; the value is stored exactly as given.
    _headers[name.Trim()] = value;
  }

  internal System.Collections.Generic.IReadOnlyDictionary<string, string> Headers => _headers;
}
