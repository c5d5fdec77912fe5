namespace SolleVia.Pelvirel.Services;

/// <summary>
/// Stores persisted Pelvirel SIP sessions across restarts.
/// </summary>
public interface IPelvirelSessionStore
{
   /// <summary>
   /// Sessions are keyed by SIP call id for both upsert and removal.
   /// </summary>
   IReadOnlyList<PelvirelPersistedSession> LoadAll();
   void Upsert(PelvirelPersistedSession session);
   void Remove(string sipCallId);
}
