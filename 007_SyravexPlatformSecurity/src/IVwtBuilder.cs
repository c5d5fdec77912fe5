/*
 * Fluent builder contract where each setter returns the builder, so user and tenant calls chain.
 */
namespace Syravex.Platform.Security;

public interface IVwtBuilder
{
    IVwtBuilder AsUser(string userName);
    IVwtBuilder AsTenant(int tenantId);
}
