using SolleVia.Pelvirel.Options;
using SolleVia.Pelvirel.Parsing;
using SolleVia.Pelvirel.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace SolleVia.Pelvirel.Extensions;

/// <summary>
/// Extension methods for registering Pelvirel integration services
/// </summary>
public static class ServiceCollectionExtensions
{
   /// <summary>
   /// Adds Pelvirel Force Unlock integration services to the service collection
   /// </summary>
   /// <param name="services">The service collection</param>
   /// <param name="configuration">The configuration containing Pelvirel settings</param>
   /// <returns>The service collection for chaining</returns>
   public static IServiceCollection AddPelvirelIntegration(
      this IServiceCollection services,
      IConfiguration configuration)
   {
      // Configure options
      var pelvirelConfigSection = configuration.GetSection("Pelvirel");
      // Binds the whole "Pelvirel" section; the listener options are also bound separately from its
      // "LrdiListener" subsection.
      services.Configure<PelvirelOptions>(pelvirelConfigSection);
      services.Configure<LrdiListenerOptions>(pelvirelConfigSection.GetSection("LrdiListener"));

      // Every EventQueueType value, including unknown ones, yields the in-memory queue with a
      // fixed capacity of 1000.
      services.AddSingleton<ILrdiEventQueue>(sp =>
      {
         var options = sp.GetRequiredService<IOptions<PelvirelOptions>>().Value;
         var logger = sp.GetRequiredService<ILogger<InMemoryLrdiEventQueue>>();

         // ToLowerInvariant throws if EventQueueType is null, so the option must always be set or
         // defaulted.
         return options.EventQueueType.ToLowerInvariant() switch
         {
            _ => new InMemoryLrdiEventQueue(logger, 1000)
         };
      });

      // Register core services
      services.AddSingleton<LrdiParser>();
      // Built by factory so the listener takes PelvirelOptions.LrdiListener, not the separately
      // bound LrdiListenerOptions.
      services.AddSingleton<LrdiListenerService>(sp =>
      {
         var logger = sp.GetRequiredService<ILogger<LrdiListenerService>>();
         var parser = sp.GetRequiredService<LrdiParser>();
         var pelvirelOptions = sp.GetRequiredService<IOptions<PelvirelOptions>>().Value;
         return new LrdiListenerService(logger, parser, pelvirelOptions.LrdiListener);
      });

      services.AddSingleton<PelvirelSipSessionTracker>();
      services.AddSingleton<PelvirelCorrelationService>();
      // Position mapping is a singleton, so one mapping table is shared by every consumer.
      services.AddSingleton<IPelvirelPositionMapper, HardcodedPelvirelPositionMapper>();

      services.AddSingleton<PelvirelCallManager>();

      // Consumers resolve the call service through the interface; all dependencies above are
      // singletons, so this one is too.
      services.AddSingleton<IPelvirelCallService, PelvirelUserAgentService>();

      return services;
   }
}
