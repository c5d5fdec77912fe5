/*
 * Picks the agency and problem nature a new incident is stored under, through caller-supplied
 * lookups where a null problem nature means "none in that agency". An agency named in the command
 * is used as is. Otherwise every agency is tried, and a single match wins. Among several matches
 * the command's default agency wins, if it is one of them. Any other case ends in a
 * CstSdkException.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace SolleVia.DataAgent.Workers.CST.Core
{
    public static class IncidentAgency
    {
        /// <summary>
        /// Resolves the problem nature an incident is stored under, naming the agency whose
        /// problem nature it is.
        /// </summary>
        /// <remarks>
        /// The choice of agency is made per command, here: a named agency, the single agency
        /// that has the problem nature, or the default agency.
        /// </remarks>
        public static (int AgencyId, TProblemNature ProblemNature)
            Resolve<TProblemNature>(CreateIncidentCommand command,
                Func<string, int> agencyIdByName, Func<IEnumerable<int>> agencyIds,
                Func<string, int, TProblemNature> problemNature, IWorkerLog log) where TProblemNature : class
        {
            var name = command.ProblemNatureName;

            if (!string.IsNullOrWhiteSpace(command.AgencyName))
            {
                var agencyId = agencyIdByName(command.AgencyName);
                // A zero ID from the name lookup is read as "no such agency", so a problem nature
                // is never looked up under agency 0.
                if (agencyId == 0)
                    throw new CstSdkException("not_found",
                        "CAD has no agency with that name.", command.AgencyName);
                var resolved = problemNature(name, agencyId);
                if (resolved == null)
                    throw new CstSdkException("not_found",
                        "CAD has no problem nature with that name for the agency.", name);
                return (agencyId, resolved);
            }

            var matches = new List<(int AgencyId, TProblemNature ProblemNature)>();
            // Distinct keeps an agency listed twice from producing two matches and a false
            // ambiguity.
            foreach (var agencyId in agencyIds().Distinct())
            {
                var resolved = problemNature(name, agencyId);
                if (resolved != null) matches.Add((agencyId, resolved));
            }

            if (matches.Count == 0)
                throw new CstSdkException("not_found",
                    "CAD has no problem nature with that name for any agency.", name);
            if (matches.Count == 1)
                return matches[0];

            // Built before the default check, so the warning and the ambiguity error list the same
            // IDs: matches in agencies 3 and 7 give "3, 7".
            var candidates = string.Join(", ",
                matches.Select(owner => owner.AgencyId.ToString(CultureInfo.InvariantCulture)));
            if (!string.IsNullOrWhiteSpace(command.DefaultAgencyName))
            {
                var defaultId = agencyIdByName(command.DefaultAgencyName);
                var preferred = matches.FindIndex(owner => owner.AgencyId == defaultId);
                // The default counts only if it resolves and is among the matches: a default
                // resolving to agency 5 while the matches are 3 and 7 still ends in
                // agency_ambiguous.
                if (defaultId != 0 && preferred >= 0)
                {
                    log.Write("warn", "agency_from_default", new Dictionary<string, string>
                    {
                        ["problemNature"] = name,
                        ["agencyId"] = defaultId.ToString(CultureInfo.InvariantCulture),
                        ["candidateAgencyIds"] = candidates
                    });
                    return matches[preferred];
                }
            }

            throw new CstSdkException("agency_ambiguous",
                "Several CAD agencies have a problem nature with that name and none is the default"
                + " agency; send the agency name.", name + "; agency IDs " + candidates);
        }
    }
}
