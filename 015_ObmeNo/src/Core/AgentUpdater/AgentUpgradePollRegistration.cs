using ObmeNo.Models.AppConnect;
using ObmeNo.Models.Data;

namespace ObmeNo.Core.AgentUpdater;

/// <summary>
/// Composition wiring for the pull channel: registrations colocated with
/// <see cref="AgentUpgradePollService"/>.
/// </summary>
internal static class AgentUpgradePollRegistration
{
    /// <summary>
    /// Registers the upgrade-poll channel: the options, the resolved <see cref="ConnectionsEndpoint"/>,
    /// the poll client and the hosted service. The poll needs the agent's Connections token, exposed by
    /// <see cref="AppConnectService.GetAgentConfiguration"/>; composition adapts that read into the host's
    /// token delegate. The host reads <see cref="UpdaterRelay"/>, so this must run after the updater pipe
    /// is registered.
    /// </summary>
    public static IServiceCollection AddAgentUpgradePoll(
        this IServiceCollection services,
        IConfiguration configuration,
        StartupArgs startupArgs)
    {
        AgentUpgradePollOptions options = new();
        configuration.GetSection(AgentUpgradePollOptions.SectionName).Bind(options);

        string? configuredBaseUrl = configuration[ConnectionsEndpoint.BaseUrlSetting];
        string? endpointError;
        // Resolved once at startup. Changing the setting later has no effect until the host
        // restarts.
        ConnectionsEndpoint endpoint = ConnectionsEndpoint.Resolve(
            configuredBaseUrl,
            startupArgs.DataCenter,
            startupArgs.Host,
            out endpointError);
        // A rejected explicit origin is logged as an error. The service is still registered, but
        // with a null origin.
        if (endpointError is not null)
        {
            Serilog.Log.Error("Agent upgrade poll disabled: {Reason}", endpointError);
        }
        else if (string.IsNullOrWhiteSpace(configuredBaseUrl)
                 && ConnectionsEndpoint.CoachHostOverridden(startupArgs.DataCenter, startupArgs.Host))
        {
            Serilog.Log.Information(
                "Coach host {CoachHost} is not the data center's, so set {Setting} for this agent to poll for upgrade commands",
                startupArgs.Host, ConnectionsEndpoint.BaseUrlSetting);
        }

        // The instances bound here are the same ones passed to the hosted service below, so the
        // options and endpoint resolved above are shared.
        services.AddSingleton(options);
        services.AddSingleton(endpoint);
        services.AddSingleton(_ => new AgentUpgradePollClient(AgentUpgradePollClient.CreateHttpClient()));
        services.AddHostedService(provider =>
        {
            // Resolved when the hosted service is created, which requires AppConnectService and
            // UpdaterRelay to be registered before the host starts.
            AppConnectService appConnect = provider.GetRequiredService<AppConnectService>();
            return new AgentUpgradePollService(
                options,
                endpoint,
                provider.GetRequiredService<UpdaterRelay>(),
                async _ =>
                {
                    // The token is read again on every poll, so a refreshed agent configuration
                    // takes effect without a restart. A missing configuration gives a null token.
                    AppConfig? config = await appConnect.GetAgentConfiguration().ConfigureAwait(false);
                    return config?.Token;
                },
                provider.GetRequiredService<AgentUpgradePollClient>(),
                "1.1.9",
                provider.GetRequiredService<TimeProvider>());
        });

        return services;
    }
}
