/*
 * Holds the outcome of one correlation index call: a disposition plus an optional call value and
 * PRR record, which the store copies field by field into its public result.
 */
namespace SolleVia.Location.Runtime;

/// <summary>Generic bounded correlation result for a caller-owned call type.</summary>
public readonly record struct PrrCorrelationIndexResult<TValue>(
    PrrCorrelationDisposition Disposition,
    TValue? Value,
    AxonPrrRecord? Record)
{
    /// <summary>
    /// Disposition alone; Value is default and Record null.
    /// </summary>
    public PrrCorrelationIndexResult(PrrCorrelationDisposition disposition)
        : this(disposition, default, null)
    {
    }

    /// <summary>
    /// Carries a call value with no record.
    /// </summary>
    public PrrCorrelationIndexResult(PrrCorrelationDisposition disposition, TValue? value)
        : this(disposition, value, null)
    {
    }

    /// <summary>
    /// Carries a record while Value stays default.
    /// </summary>
    public PrrCorrelationIndexResult(PrrCorrelationDisposition disposition, AxonPrrRecord? attachedRecord)
        : this(disposition, default, attachedRecord)
    {
    }
}
