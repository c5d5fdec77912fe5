/*
 * Settable credentials, tenant ID, user token, headers and key-store loader for an authenticator.
 */
namespace Syravex.Platform.Security;

public interface IWfoAuthenticator
{
    VwtHeaders Headers { get; set; }
    string Password { get; set; }
    IStoreLoader StoreLoader { get; set; }
    int TenantId { get; set; }
    string UserName { get; set; }
    string UserToken { get; set; }
}
