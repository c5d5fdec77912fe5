namespace SolleVia.Pelvirel.Services;

/// <summary>No-op session store that persists nothing.</summary>
public sealed class NullPelvirelSessionStore : IPelvirelSessionStore
{
    /// <summary>Shared singleton instance.</summary>
    public static readonly NullPelvirelSessionStore Instance = new();

    /// <summary>
    /// The private constructor keeps Instance as the only object of this type.
    /// </summary>
    private NullPelvirelSessionStore() { }

    /// <inheritdoc />
    public IReadOnlyList<PelvirelPersistedSession> LoadAll() => [];

    /// <inheritdoc />
    public void Upsert(PelvirelPersistedSession session) { }

    /// <inheritdoc />
    public void Remove(string sipCallId) { }
}
