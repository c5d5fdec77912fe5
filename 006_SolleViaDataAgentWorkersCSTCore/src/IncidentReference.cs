using System;
using System.Collections.Generic;
using System.Linq;

namespace SolleVia.DataAgent.Workers.CST.Core
{
    /// <summary>
    /// How to find an incident a previous delivery already created.
    /// </summary>
    /// <remarks>
    /// A repeated create-incident request cannot be recognized by the number CAD returns: it is
    /// recognized by the reference embedded in every incident this worker creates, found among
    /// the incidents created within a short window.
    /// </remarks>
    public static class IncidentReference
    {
        /// <summary>
        /// How far back a repeated request is licensed to look.
        /// </summary>
        /// <remarks>Twenty-four hours: a delivery is retried within minutes, and a month-old call
        /// reusing a source identifier is a different call, not a replay.</remarks>
        public static readonly TimeSpan Window = TimeSpan.FromHours(24);

        /// <summary>The one string an incident stores for this reference.</summary>
        /// <remarks>
        /// The comment is text a person reads, so the identifier is labeled for what it is. The
        /// marker search in <see cref="Find"/> finds it through the same text.
        /// </remarks>
        public static string Comment(string referenceId)
        {
            // The marker's wording must not change: Find searches for this exact text, so
            // incidents made under an old wording would no longer be found as duplicates.
            return "Incident created via connector (Ref: " + referenceId + ")";
        }

        /// <summary>
        /// Finds the incident whose comments mention the reference, among the created times in
        /// the recent window.
        /// </summary>
        /// <remarks>
        /// The newest candidate whose comments contain the marker wins.
        /// </remarks>
        public static int? Find(string referenceId, IEnumerable<(int Number, DateTime CreatedAt)> candidates,
            Func<int, IEnumerable<string>> comments, DateTime now)
        {
            var marker = Comment(referenceId);
            // The window is measured in the times CAD itself stamps, kept in its own time zone,
            // because the connection's server is the only place "now" means anything there.
            var since = now - Window;
            // Candidates created before the window are skipped, and the newest remaining one whose
            // comments contain the marker is returned.
            return candidates
                .Where(candidate => candidate.CreatedAt >= since)
                .OrderByDescending(candidate => candidate.CreatedAt)
                .Select(candidate => (int?)candidate.Number)
                .FirstOrDefault(incidentId => comments(incidentId.Value)
                    .Any(text => text?.Contains(marker) ?? false));
        }

        /// <summary>
        /// Finds an earlier incident for the same source reference in any agency the problem
        /// nature could belong to.
        /// </summary>
        /// <remarks>
        /// The agency is chosen by the request's own problem nature; a repeated request for
        /// the same reference might resolve to a different agency if the choice depends on
        /// something that may differ between deliveries. Looking in the requested agency first
        /// and then across every agency that owns the problem nature finds the earlier incident
        /// without guessing: the reference is the identifier the source assigned, and two
        /// different calls carrying the same one is not something a source does on retry, it is
        /// the case this whole search exists to catch.
        ///
        /// A blank reference denotes nothing, and the lookup is not attempted.
        /// </remarks>
        public static int? FindInAgencies<TProblemNature>(string referenceId, int agencyId,
            string problemNatureName, Func<IEnumerable<int>> agencyIds,
            Func<string, int, TProblemNature> problemNature, Func<int, int?> findInAgency)
            where TProblemNature : class
        {
            // A blank reference would match any incident's marker text, so it is never searched
            // for.
            if (string.IsNullOrWhiteSpace(referenceId)) return null;
            var match = findInAgency(agencyId);
            if (match.HasValue) return match.Value;
            foreach (var candidateAgencyId in agencyIds().Distinct())
            {
                // The requested agency was already searched above, so it is skipped here.
                if (candidateAgencyId == agencyId) continue;
                // Only agencies that have the same problem nature are searched.
                if (problemNature(problemNatureName, candidateAgencyId) == null) continue;
                match = findInAgency(candidateAgencyId);
                if (match.HasValue) return match.Value;
            }
            return null;
        }
    }
}
