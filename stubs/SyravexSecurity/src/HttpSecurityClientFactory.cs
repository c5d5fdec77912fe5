// Stand-in for the recorder vendor's security client (HttpSecurityClientFactory and its handler),
// which the SYRAVEX_API connector names and which is not available here. It sends the user token
// as a plain bearer; the vendor's own sign-in is not rebuilt.
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Syravex.Platform.Security;

namespace Syravex.Platform;

/// <summary>
/// Holds the sign-in settings of an <see cref="IWfoAuthenticator"/> and builds HTTP clients that
/// send them with every request. BaseUrl, when set, becomes the client's base address.
/// </summary>
public class HttpSecurityClientFactory : IWfoAuthenticator
{
    public VwtHeaders Headers { get; set; } = new();
    public string Password { get; set; } = string.Empty;
    public IStoreLoader StoreLoader { get; set; } = null!;
    public int TenantId { get; set; }
    public string UserName { get; set; } = string.Empty;
    public string UserToken { get; set; } = string.Empty;
    public string? BaseUrl { get; set; }

    public HttpClient CreateClient()
    {
        var client = new HttpClient(new HttpSecurityClientHandler
        {
            StoreLoader = StoreLoader,
            TenantId = TenantId,
            Headers = Headers,
            UserToken = UserToken,
        });
        if (!string.IsNullOrEmpty(BaseUrl))
            client.BaseAddress = new Uri(BaseUrl);
        return client;
    }
}

/// <summary>
/// Client handler that carries the user token as a bearer token on every request it sends.
/// </summary>
public class HttpSecurityClientHandler : HttpClientHandler
{
    public IStoreLoader? StoreLoader { get; set; }
    public int TenantId { get; set; }
    public VwtHeaders? Headers { get; set; }
    public string? UserToken { get; set; }

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        if (!string.IsNullOrEmpty(UserToken))
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", UserToken);
        return base.SendAsync(request, cancellationToken);
    }
}
