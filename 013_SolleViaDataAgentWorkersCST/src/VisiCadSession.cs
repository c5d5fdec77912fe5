using System;
using System.Collections.Generic;
using System.Linq;
using SolleVia.DataAgent.Workers.CST.Core;
using TriTech.VisiCAD;

namespace SolleVia.DataAgent.Workers.CST
{
    /// <summary>
    /// The worker's session with the CAD SDK: one logged-in CADManager, used only on the SDK
    /// thread that created it.
    /// </summary>
    internal sealed class VisiCadSession : ICstSdkSession
    {
        private readonly IWorkerLog _log;
        private CADManager _cad;
        private string _serviceAccountName;
        private int? _submitterId;
        private object _documentClient;

        public VisiCadSession(IWorkerLog log)
        {
            _log = log;
        }

        public SessionInfo Initialize(string serviceAccountName)
        {
            _cad = new CADManager();
            if (!_cad.Login(serviceAccountName))
                throw new CstSdkException("rejected", "CAD rejected the service account login.", serviceAccountName);
            _serviceAccountName = serviceAccountName;
            return new SessionInfo(_cad.Version);
        }

        public CreatedIncident CreateIncident(CreateIncidentCommand command)
        {
            var (agencyId, problemNature) = IncidentAgency.Resolve(command, AgencyIdByName, AgencyIds, ProblemNature, _log);

            // A repeated delivery of the same source record finds the incident it created before,
            // and is answered with that incident instead of a second one.
            var now = _cad.ServerTime;
            var earlier = IncidentReference.FindInAgencies(command.ReferenceId, agencyId, command.ProblemNatureName, AgencyIds, ProblemNature,
                agency => IncidentReference.Find(command.ReferenceId,
                    _cad.IncidentQueryEngine.GetIncidentsCreatedSince(agency, now - IncidentReference.Window).Select(incident => (incident.ID, incident.CreatedAt)),
                    incidentId => _cad.IncidentQueryEngine.GetIncidentComments(incidentId), now));
            if (earlier.HasValue)
            {
                _log.Write("warn", "duplicate_request_found", new Dictionary<string, string> { ["cadIncidentId"] = earlier.Value.ToString() });
                return new CreatedIncident(earlier.Value, _cad.IncidentQueryEngine.GetIncident(earlier.Value).IncidentNumber);
            }

            var comments = new List<string>();
            if (!string.IsNullOrWhiteSpace(command.ReferenceId)) comments.Add(IncidentReference.Comment(command.ReferenceId));
            if (!string.IsNullOrWhiteSpace(command.Narrative)) comments.Add(command.Narrative);
            var timeOccurred = command.TimeOccurred.HasValue ? command.TimeOccurred.Value.ToLocalTime().DateTime : now;

            var (cadIncidentId, source) = IncidentLocation.Create(command,
                (latitude, longitude) =>
                {
                    var located = _cad.MapServices.GetLocationAtCoordinates(latitude, longitude);
                    return (located?.Address, located?.CallerLocation);
                },
                (address, callerLocation) =>
                {
                    var location = _cad.MapServices.ValidateLocation(address, callerLocation ?? command.CallerLocation);
                    if (location == null) return 0;
                    return _cad.IncidentActions.CreateIncident(new NewIncident
                    {
                        AgencyID = agencyId,
                        ProblemNatureID = problemNature.ID,
                        Location = location,
                        CallerName = command.CallerName,
                        CallbackPhone = PhoneFormat.TryFormatUsE164(command.CallbackPhone) ?? command.CallbackPhone,
                        MethodOfCallReceived = command.MethodOfCallReceived,
                        TimeOccurred = timeOccurred,
                        Comments = comments.ToArray()
                    });
                },
                evt => _log.Write("warn", evt, null));

            _log.Write("info", "incident_created", new Dictionary<string, string>
            {
                ["cadIncidentId"] = cadIncidentId.ToString(),
                ["agencyId"] = agencyId.ToString(),
                ["locationSource"] = source.ToString()
            });
            return new CreatedIncident(cadIncidentId, _cad.IncidentQueryEngine.GetIncident(cadIncidentId).IncidentNumber);
        }

        public void UpdateIncident(int cadIncidentId, IncidentUpdate update)
        {
            var incident = Incident(cadIncidentId);
            var problemNature = ProblemNature(update.ProblemNatureName, incident.AgencyID)
                ?? throw new CstSdkException("not_found", "CAD has no problem nature with that name for the incident's agency.", update.ProblemNatureName);
            _cad.IncidentActions.UpdateProblemNature(cadIncidentId, problemNature.ID);
        }

        public int AddNarrative(int? cadIncidentId, string incidentNumber, string text)
        {
            int id;
            if (cadIncidentId.HasValue)
            {
                id = Incident(cadIncidentId.Value).ID;
            }
            else
            {
                id = _cad.IncidentQueryEngine.GetIncidentIDByNumber(incidentNumber);
                if (id == 0) throw new CstSdkException("not_found", "CAD has no incident with that number.", incidentNumber);
            }

            _cad.IncidentActions.AddComment(id, text);
            return id;
        }

        public AttachedDocument AddAttachment(int cadIncidentId, byte[] content, AttachmentType type)
        {
            Incident(cadIncidentId);
            // The submitter and the document client are looked up once, at the first attachment.
            if (!_submitterId.HasValue) _submitterId = SdkDocuments.SubmitterId(_cad, _serviceAccountName);
            if (_documentClient == null) _documentClient = SdkDocuments.CreateClient(typeof(CADManager).Assembly, _cad);
            var documentId = SdkDocuments.AddDocument(_documentClient, content, _submitterId.Value, type.DocumentType);
            var incidentAttachmentId = SdkDocuments.LinkToIncident(_cad.IncidentActions, cadIncidentId, documentId);
            return new AttachedDocument(documentId, incidentAttachmentId);
        }

        public void Dispose()
        {
            if (_cad == null) return;
            _cad.Logout();
            _cad.Dispose();
            _cad = null;
        }

        private Incident Incident(int cadIncidentId)
        {
            return _cad.IncidentQueryEngine.GetIncident(cadIncidentId)
                ?? throw new CstSdkException("not_found", "CAD has no incident with that ID.", cadIncidentId.ToString());
        }

        private int AgencyIdByName(string name)
        {
            return _cad.AgencyQueryEngine.GetAgencyIDByName(name);
        }

        private IEnumerable<int> AgencyIds()
        {
            return _cad.AgencyQueryEngine.GetAgencyIDs();
        }

        private ProblemNature ProblemNature(string name, int agencyId)
        {
            return _cad.ProblemNatureQueryEngine.GetProblemNatureByName(name, agencyId);
        }
    }
}
