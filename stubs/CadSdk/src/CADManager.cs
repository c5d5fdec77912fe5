// Stand-in for the CAD system's client SDK assembly, which CstWorker loads from the CAD install
// folder and which is not available here. It is a plain in-memory CAD: a few agencies, problem
// natures and personnel records, a map that accepts any non-blank address, and incidents with
// comments and document attachments that live as long as the process. It holds only the types
// and members VisiCadSession and SdkDocuments call; it is no copy of the real SDK's behaviour.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TriTech.VisiCAD
{
    /// <summary>The connection to the CAD server and the entry point to its services.</summary>
    public sealed class CADManager : IDisposable
    {
        internal static readonly CadStore Store = new CadStore();

        public CADManager()
        {
            PersonQueryEngine = new PersonQueryEngine();
            AgencyQueryEngine = new AgencyQueryEngine();
            ProblemNatureQueryEngine = new ProblemNatureQueryEngine();
            IncidentQueryEngine = new IncidentQueryEngine();
            IncidentActions = new IncidentActions();
            MapServices = new MapServices();
        }

        public string Version { get { return typeof(CADManager).Assembly.GetName().Version.ToString(); } }
        public bool IsLoggedIn { get; private set; }
        public PersonQueryEngine PersonQueryEngine { get; }
        public AgencyQueryEngine AgencyQueryEngine { get; }
        public ProblemNatureQueryEngine ProblemNatureQueryEngine { get; }
        public IncidentQueryEngine IncidentQueryEngine { get; }
        public IncidentActions IncidentActions { get; }
        public MapServices MapServices { get; }

        /// <summary>The CAD server's clock, in its own time zone.</summary>
        public DateTime ServerTime { get { return DateTime.Now; } }

        /// <summary>Logs in as a personnel record; false when there is none of that name.</summary>
        public bool Login(string userName)
        {
            IsLoggedIn = PersonQueryEngine.GetPersonnelByName(userName) != null;
            return IsLoggedIn;
        }

        public void Logout()
        {
            IsLoggedIn = false;
        }

        public void Dispose()
        {
            Logout();
        }
    }

    public sealed class Personnel
    {
        public int ID { get; internal set; }
        public string Name { get; internal set; }
    }

    public sealed class Agency
    {
        public int ID { get; internal set; }
        public string Name { get; internal set; }
    }

    public sealed class ProblemNature
    {
        public int ID { get; internal set; }
        public int AgencyID { get; internal set; }
        public string Name { get; internal set; }
    }

    public sealed class Incident
    {
        public int ID { get; internal set; }
        public string IncidentNumber { get; internal set; }
        public int AgencyID { get; internal set; }
        public int ProblemNatureID { get; internal set; }
        public string Address { get; internal set; }
        public string CallerLocation { get; internal set; }
        public string CallerName { get; internal set; }
        public string CallbackPhone { get; internal set; }
        public string MethodOfCallReceived { get; internal set; }
        public DateTime TimeOccurred { get; internal set; }
        public DateTime CreatedAt { get; internal set; }
        internal List<string> Comments { get; } = new List<string>();
        internal List<long> Documents { get; } = new List<long>();
    }

    /// <summary>What a new incident is created with.</summary>
    public sealed class NewIncident
    {
        public int AgencyID { get; set; }
        public int ProblemNatureID { get; set; }
        public ValidatedLocation Location { get; set; }
        public string CallerName { get; set; }
        public string CallbackPhone { get; set; }
        public string MethodOfCallReceived { get; set; }
        public DateTime TimeOccurred { get; set; }
        public string[] Comments { get; set; }
    }

    /// <summary>A location the map accepted.</summary>
    public sealed class ValidatedLocation
    {
        public string Address { get; internal set; }
        public string CallerLocation { get; internal set; }
        public double? Latitude { get; internal set; }
        public double? Longitude { get; internal set; }
    }

    public sealed class PersonQueryEngine
    {
        /// <summary>Null when CAD has no personnel record of that name.</summary>
        public Personnel GetPersonnelByName(string name)
        {
            lock (CADManager.Store)
                return CADManager.Store.Personnel.FirstOrDefault(person => string.Equals(person.Name, name, StringComparison.OrdinalIgnoreCase));
        }
    }

    public sealed class AgencyQueryEngine
    {
        /// <summary>0 when CAD has no agency of that name.</summary>
        public int GetAgencyIDByName(string name)
        {
            lock (CADManager.Store)
                return CADManager.Store.Agencies.FirstOrDefault(agency => string.Equals(agency.Name, name, StringComparison.OrdinalIgnoreCase))?.ID ?? 0;
        }

        public int[] GetAgencyIDs()
        {
            lock (CADManager.Store)
                return CADManager.Store.Agencies.Select(agency => agency.ID).ToArray();
        }
    }

    public sealed class ProblemNatureQueryEngine
    {
        /// <summary>Null when the agency has no problem nature of that name.</summary>
        public ProblemNature GetProblemNatureByName(string name, int agencyId)
        {
            lock (CADManager.Store)
                return CADManager.Store.ProblemNatures.FirstOrDefault(nature => nature.AgencyID == agencyId
                    && string.Equals(nature.Name, name, StringComparison.OrdinalIgnoreCase));
        }
    }

    public sealed class IncidentQueryEngine
    {
        /// <summary>Null when there is no incident with that ID.</summary>
        public Incident GetIncident(int incidentId)
        {
            lock (CADManager.Store)
                return CADManager.Store.Incidents.FirstOrDefault(incident => incident.ID == incidentId);
        }

        /// <summary>0 when there is no incident with that number.</summary>
        public int GetIncidentIDByNumber(string incidentNumber)
        {
            lock (CADManager.Store)
                return CADManager.Store.Incidents.FirstOrDefault(incident => incident.IncidentNumber == incidentNumber)?.ID ?? 0;
        }

        public Incident[] GetIncidentsCreatedSince(int agencyId, DateTime since)
        {
            lock (CADManager.Store)
                return CADManager.Store.Incidents.Where(incident => incident.AgencyID == agencyId && incident.CreatedAt >= since).ToArray();
        }

        public string[] GetIncidentComments(int incidentId)
        {
            lock (CADManager.Store)
                return GetIncident(incidentId)?.Comments.ToArray() ?? new string[0];
        }
    }

    public sealed class IncidentActions
    {
        /// <summary>Creates the incident and returns its ID.</summary>
        public int CreateIncident(NewIncident values)
        {
            if (values.Location == null) throw new ArgumentException("A validated location is required.");
            var store = CADManager.Store;
            lock (store)
            {
                if (!store.ProblemNatures.Any(nature => nature.ID == values.ProblemNatureID && nature.AgencyID == values.AgencyID))
                    throw new ArgumentException("The problem nature is not the agency's.");
                var now = DateTime.Now;
                var incident = new Incident
                {
                    ID = store.Incidents.Count + 1,
                    IncidentNumber = now.ToString("yyyy", CultureInfo.InvariantCulture) + "-" + (store.Incidents.Count + 1).ToString("D6", CultureInfo.InvariantCulture),
                    AgencyID = values.AgencyID,
                    ProblemNatureID = values.ProblemNatureID,
                    Address = values.Location.Address,
                    CallerLocation = values.Location.CallerLocation,
                    CallerName = values.CallerName,
                    CallbackPhone = values.CallbackPhone,
                    MethodOfCallReceived = values.MethodOfCallReceived,
                    TimeOccurred = values.TimeOccurred,
                    CreatedAt = now
                };
                if (values.Comments != null) incident.Comments.AddRange(values.Comments);
                store.Incidents.Add(incident);
                return incident.ID;
            }
        }

        public void UpdateProblemNature(int incidentId, int problemNatureId)
        {
            lock (CADManager.Store)
            {
                var incident = Existing(incidentId);
                if (!CADManager.Store.ProblemNatures.Any(nature => nature.ID == problemNatureId && nature.AgencyID == incident.AgencyID))
                    throw new ArgumentException("The problem nature is not the incident agency's.");
                incident.ProblemNatureID = problemNatureId;
            }
        }

        public void AddComment(int incidentId, string text)
        {
            lock (CADManager.Store)
                Existing(incidentId).Comments.Add(text);
        }

        /// <summary>Links a stored document to the incident; the link's ID comes back in incidentAttachmentId.</summary>
        public void AddIncidentAttachment(int incidentId, long documentId, ref int incidentAttachmentId)
        {
            var store = CADManager.Store;
            lock (store)
            {
                var incident = Existing(incidentId);
                if (!store.Documents.ContainsKey(documentId)) throw new ArgumentException("No such document.");
                incident.Documents.Add(documentId);
                incidentAttachmentId = ++store.LastAttachmentId;
            }
        }

        private static Incident Existing(int incidentId)
        {
            var incident = CADManager.Store.Incidents.FirstOrDefault(candidate => candidate.ID == incidentId);
            if (incident == null) throw new ArgumentException("No such incident.");
            return incident;
        }
    }

    public sealed class MapServices
    {
        /// <summary>Null when the map cannot place the address; the stand-in places any non-blank one.</summary>
        public ValidatedLocation ValidateLocation(string address, string callerLocation)
        {
            if (string.IsNullOrWhiteSpace(address)) return null;
            return new ValidatedLocation { Address = address.Trim(), CallerLocation = callerLocation };
        }

        /// <summary>The address the map holds at a point; the stand-in names the point itself.</summary>
        public ValidatedLocation GetLocationAtCoordinates(double latitude, double longitude)
        {
            var text = latitude.ToString("F6", CultureInfo.InvariantCulture) + "," + longitude.ToString("F6", CultureInfo.InvariantCulture);
            return new ValidatedLocation { Address = text, CallerLocation = text, Latitude = latitude, Longitude = longitude };
        }
    }

    /// <summary>The stand-in's data: fixed agencies, problem natures and personnel; incidents and documents added at run time.</summary>
    internal sealed class CadStore
    {
        public readonly List<Personnel> Personnel = new List<Personnel>
        {
            new Personnel { ID = 100, Name = "svc_dataagent" }
        };

        public readonly List<Agency> Agencies = new List<Agency>
        {
            new Agency { ID = 1, Name = "Police" },
            new Agency { ID = 2, Name = "Fire" }
        };

        public readonly List<ProblemNature> ProblemNatures = new List<ProblemNature>
        {
            new ProblemNature { ID = 11, AgencyID = 1, Name = "Burglary" },
            new ProblemNature { ID = 12, AgencyID = 1, Name = "Traffic Accident" },
            new ProblemNature { ID = 21, AgencyID = 2, Name = "Structure Fire" },
            new ProblemNature { ID = 22, AgencyID = 2, Name = "Traffic Accident" }
        };

        public readonly List<Incident> Incidents = new List<Incident>();
        public readonly Dictionary<long, byte[]> Documents = new Dictionary<long, byte[]>();
        public int LastAttachmentId;
    }
}
