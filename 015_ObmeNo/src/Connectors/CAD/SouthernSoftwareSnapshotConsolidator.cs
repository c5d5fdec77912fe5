using ObmeNo.Models.CAD;

namespace ObmeNo.Connectors.CAD;

/// <summary>One parsed XML export of an incident, open or closed.</summary>
internal sealed record SouthernSoftwareParsedIncidentSnapshot(string FilePath, DateTime? LatestSnapshotTimestamp, CADIncidentRecord Incident);

/// <summary>
/// Merge mode: the snapshots of one CFS number are joined into its closed upload. The latest closed
/// snapshot gives the record, the notes of every snapshot are merged into it, and its Metadata lists
/// every snapshot's file so all of them are deleted together. An incident with no closed snapshot
/// yet yields nothing and its files stay until a closed export appears.
/// </summary>
internal static class SouthernSoftwareSnapshotConsolidator
{
    public static List<CADIncidentRecord> Consolidate(IEnumerable<SouthernSoftwareParsedIncidentSnapshot> snapshots)
    {
        var incidents = new List<CADIncidentRecord>();

        foreach (var group in snapshots.GroupBy(s => s.Incident.Number ?? s.FilePath, StringComparer.OrdinalIgnoreCase))
        {
            var ordered = group.OrderBy(s => s.LatestSnapshotTimestamp ?? DateTime.MinValue).ToList();
            var closed = ordered.LastOrDefault(s => s.Incident.ClosedAt.HasValue);
            if (closed is null)
                continue;

            var incident = closed.Incident;
            var seen = new HashSet<(string?, string?, DateTime?)>(incident.Notes.Select(n => (n.Note, n.NoteBy, n.NoteAt)));
            foreach (var snapshot in ordered.Where(s => !ReferenceEquals(s, closed)))
            {
                foreach (var note in snapshot.Incident.Notes)
                {
                    if (seen.Add((note.Note, note.NoteBy, note.NoteAt)))
                        incident.Notes.Add(note);
                }
            }

            var notes = incident.Notes.OrderBy(n => n.NoteAt ?? DateTime.MinValue).ToList();
            incident.Notes.Clear();
            incident.Notes.AddRange(notes);
            incident.Metadata = string.Join("\n", ordered.Select(s => s.FilePath));
            incidents.Add(incident);
        }

        return incidents;
    }
}
