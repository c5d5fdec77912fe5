/*
 * Holds one participant's identity and address, plus optional extension data keyed by namespace
 * and fetched by type.
 */
using System.Collections.Concurrent;

using Serilog;

namespace ObmeNo.Connectors.SIPREC;

public record ParticipantInfo(
    string ParticipantId,
    string Aor,
    DateTime? AssociateTime,
    bool IsCallingParty = false,
    Dictionary<string, IExtensionData>? ExtensionData = null)
{
    public T? GetExtensionData<T>() where T : class, IExtensionData
    {
        if (ExtensionData == null) return null;
        // Builds a throwaway T only to read its namespace key, so T needs a public parameterless
        // constructor.
        string ns = Activator.CreateInstance<T>().Namespace;
        // Gives null when the key is missing or the stored value is not a T.
        return ExtensionData.TryGetValue(ns, out var data) ? data as T : null;
    }
}
