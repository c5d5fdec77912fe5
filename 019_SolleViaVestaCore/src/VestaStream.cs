namespace SolleVia.Vesta.Core;

/// <summary>Identifies a stream by its generation, flow and direction.</summary>
public sealed record VestaStream(Guid GenerationId, string FlowId, VestaDirection Direction);
