using Axon.Location.Models;
using SolleVia.Location.Core.Events;

namespace SolleVia.Location.Runtime;

/// <summary>Generic bounded correlation result for a caller-owned call type.</summary>
public readonly record struct PrrCorrelationIndexResult<TValue>(
    PrrCorrelationDisposition Disposition,
    TValue? Value,
    AxonPrrRecord? Record);
