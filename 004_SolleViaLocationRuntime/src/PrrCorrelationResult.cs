
namespace SolleVia.Location.Runtime;

/// <summary>Type-erased correlation result used by the public route service boundary.</summary>
public readonly record struct PrrCorrelationResult(
    PrrCorrelationDisposition Disposition,
    LocationCallContext? Call,
    AxonPrrRecord? Record);
