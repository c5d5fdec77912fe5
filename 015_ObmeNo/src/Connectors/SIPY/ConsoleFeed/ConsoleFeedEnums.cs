/*
 * Console feed kinds and park event sources; None is the default feed type.
 */
namespace ObmeNo.Connectors.SIPY.ConsoleFeed;

internal enum ConsoleFeedType
{
    None,
    Viper,
}

internal enum ParkEventSource
{
    ConsoleFeed,
}
