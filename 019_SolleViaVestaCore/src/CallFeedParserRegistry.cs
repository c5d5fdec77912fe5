namespace SolleVia.Vesta.Core;

/// <summary>
/// Creates the call-feed decoder named by a connector's CDR parser id.
/// </summary>
public sealed class CallFeedParserRegistry
{
    /// <summary>
    /// Creates a decoder for <paramref name="id"/> (for example "vesta-9000"); an unknown id throws.
    /// </summary>
    public ICallFeedDecoder Create(string id, VestaDecoderOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        return id?.Trim().ToLowerInvariant() switch
        {
            "vesta-9000" => new VestaFeedDecoder(options),
            _ => throw new NotSupportedException($"Unknown call feed parser '{id}'."),
        };
    }
}
