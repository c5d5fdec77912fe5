namespace SolleVia.Pelvirel.Models;

/// <summary>Result of SIP-to-LRDI session correlation.</summary>
public class CorrelationResult
{
    /// <summary>Whether correlation was successful.</summary>
    public required bool Success { get; init; }

    /// <summary>Matched session instance if successful.</summary>
    public PelvirelSIPSession? Session { get; init; }

    /// <summary>Method used for matching.</summary>
    public required CorrelationMethod Method { get; init; }

    /// <summary>Human-readable reason (for diagnostics).</summary>
    public string? Reason { get; init; }

    /// <summary>Creates successful correlation.</summary>
    public static CorrelationResult Successful(
        PelvirelSIPSession session,
        CorrelationMethod method,
        string? reason = null)
    {
        // When no reason is given, the method name stands in as the diagnostic, e.g. "Correlated
        // via " followed by the enum value's name.
        return new CorrelationResult
        {
            Success = true,
            Session = session,
            Method = method,
            Reason = reason ?? $"Correlated via {method}"
        };
    }

    /// <summary>Creates failed correlation.</summary>
    public static CorrelationResult Failed(string reason)
    {
        // A failure always carries Method None and no session, so callers can test Success or
        // Session alone.
        return new CorrelationResult
        {
            Success = false,
            Session = null,
            Method = CorrelationMethod.None,
            Reason = reason
        };
    }
}
