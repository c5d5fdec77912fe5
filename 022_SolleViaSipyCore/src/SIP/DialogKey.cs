namespace SolleVia.Sipy.Core.SIP;

/// <summary>A dialog's identity (RFC 3261 12): Call-ID plus the From and To tags.</summary>
public readonly record struct DialogKey(string? CallId, string? FromTag, string? ToTag)
{
    public static DialogKey Create(string? callId, string? fromTag, string? toTag) =>
        new(callId.AsNormalized(), fromTag.AsNormalized(), toTag.AsNormalized());

    /// <summary>The same dialog seen from the other side (tags swapped).</summary>
    public DialogKey Reversed() => new(CallId, ToTag, FromTag);

    public override string ToString() => $"{CallId}|{FromTag}|{ToTag}";
}

internal static class DialogKeyText
{
    /// <summary>Trimmed text, or null when nothing is left.</summary>
    public static string? AsNormalized(this string? value)
    {
        var trimmed = value?.Trim();
        return string.IsNullOrEmpty(trimmed) ? null : trimmed;
    }
}
