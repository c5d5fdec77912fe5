namespace ObmeNo.Connectors.SIPY.ViperFeed;

/// <summary>
/// No-op sink that discards every park event.
/// </summary>
internal sealed class DiscardingViperParkEventSink : IViperParkEventSink
{
	public static DiscardingViperParkEventSink Instance { get; } = new();

	private DiscardingViperParkEventSink()
	{
	}

	public void Observe(SolleVia.Viper.ViperParkEvent parkEvent)
	{
	}
}
