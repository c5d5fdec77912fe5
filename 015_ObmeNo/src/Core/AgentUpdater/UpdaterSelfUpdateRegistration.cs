/*
 * Reads the UpdaterSelfUpdate configuration section into options, registers those options and a
 * default AgentPaths, and adds the hosted service that installs or rolls back the updater.
 */
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace ObmeNo.Core.AgentUpdater;

internal static class UpdaterSelfUpdateRegistration
{
    public static IServiceCollection AddUpdaterSelfUpdate(this IServiceCollection services, IConfiguration configuration)
    {
        // A default instance is registered even when the section is absent.
        var options = new UpdaterSelfUpdateOptions();
        configuration.GetSection("UpdaterSelfUpdate").Bind(options);

        services.AddSingleton(options);
        // TryAdd keeps any AgentPaths registered earlier; this instance is used only when none
        // exists.
        services.TryAddSingleton(new AgentPaths());
        // The service's constructor also needs an UpdaterRelay and a TimeProvider, which this
        // method does not register.
        services.AddHostedService<UpdaterSelfUpdateService>();
        return services;
    }
}
