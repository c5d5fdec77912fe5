using System.Reflection;
using SolleVia.DataAgent.ConnectorContracts;
using SolleVia.Location.Core.Parsers;
using ObmeNo.Core;
using ObmeNo.Core.Capabilities;
using ObmeNo.Core.ConnectorUpgrades;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace ObmeNo.Connectors.Location;

/// <summary>
/// Registration helpers for the Location Service implementation.
/// </summary>
public static class LocationServiceRegistration
{
    /// <summary>
    /// Registers the Location SIPY capability source and parser discovery.
    /// </summary>
    /// <param name="services">Service collection to configure.</param>
    /// <returns>Configured service collection.</returns>
    public static IServiceCollection AddLocationServices(this IServiceCollection services)
    {
        // Register the SIPY provider capability source used by Location.
        services.AddSingleton<ILocationSipyCapabilitySource, SipyLocationCapabilitySource>();

        // One CDR authority, shared by the VESTA feed and the SIPY connectors' CDR policies.
        services.AddSingleton<SourceCdrAuthority>();
        services.AddSingleton<SipyCallCdrPolicyFactory>();

        // Register parser discovery service.
        services.AddSingleton<LocationParserResolver>(provider =>
        {
            // The resolver is built through a factory, so its logger comes from the container when
            // the singleton is first resolved. GetRequiredService throws if logging was not
            // registered.
            ILogger<LocationParserResolver> logger = provider.GetRequiredService<ILogger<LocationParserResolver>>();
            return new LocationParserResolver(logger);
        });

        // Returns the same collection so calls can be chained.
        return services;
    }

    /// <summary>
    /// Create a parser instance by type.
    /// </summary>
    /// <param name="parserType">The parser type identifier</param>
    /// <param name="logger">Optional logger</param>
    /// <returns>Parser instance or null if not found</returns>
    internal static ILocationParser? CreateParser(string parserType, Microsoft.Extensions.Logging.ILogger? logger = null)
    {
        // Scan all types from the parser assembly that implement ILocationParser
        var assembly = typeof(ILocationParser).Assembly;
        // Only concrete classes assignable to ILocationParser in the contract's own assembly are
        // considered. Parsers defined in other assemblies are never found. GetTypes throws
        // ReflectionTypeLoadException if any type fails to load. That call sits outside the try
        // block, so the exception reaches the caller.
        var parserTypes = assembly.GetTypes()
            .Where(t => !t.IsAbstract && !t.IsInterface && typeof(ILocationParser).IsAssignableFrom(t));

        // Every candidate is instantiated in turn until one matches, so parser constructors run on
        // each lookup. Types checked before the match are created and then discarded. When two
        // parsers report the same ParserType, the first one in assembly type order wins.
        foreach (var type in parserTypes)
        {
            try
            {
                // Check if type has parameterless constructor
                if (type.GetConstructor(Type.EmptyTypes) == null)
                {
                    // Parsers that need constructor arguments cannot be created here and are
                    // silently skipped.
                    continue;
                }

                // Instantiate and check parser type
                var instance = Activator.CreateInstance(type) as ILocationParser;
                // as yields null only if CreateInstance returns null. The IsAssignableFrom filter
                // already ensures the type fits.
                if (instance == null)
                {
                    continue;
                }

                // Matching is case-insensitive and uses the instance's ParserType property, not
                // the class name. "FIXED-WIDTH" and "fixed-width" select the same parser.
                if (string.Equals(instance.ParserType, parserType, StringComparison.OrdinalIgnoreCase))
                {
                    logger?.LogDebug("Created parser instance: {ParserType}", instance.ParserType);
                    return instance;
                }
            }
            catch (Exception ex)
            {
                // A constructor that throws is logged and skipped, and the search continues with
                // the remaining types.
                logger?.LogWarning(ex, "Failed to instantiate parser {ParserType}", type.Name);
            }
        }

        // Reached when nothing matched, including when parserType is empty. Callers must handle
        // the null result.
        logger?.LogWarning("Parser type '{ParserType}' not found", parserType);
        return null;
    }
}
