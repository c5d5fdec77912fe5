using System;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace SolleVia.DataAgent.Workers.CST.Core
{
    /// <summary>
    /// The result of attaching a document to an incident: the document's ID in CAD's repository
    /// and the ID of the link between the document and the incident.
    /// </summary>
    public sealed class AttachedDocument
    {
        public AttachedDocument(long documentId, int incidentAttachmentId)
        {
            DocumentId = documentId;
            IncidentAttachmentId = incidentAttachmentId;
        }

        public long DocumentId { get; }
        public int IncidentAttachmentId { get; }
    }

    /// <summary>
    /// The outcome of checking a cadConnector.getSession request against the CAD connection. The
    /// SDK version is reported when there is one, and its absence is reported as null rather
    /// than as a zero.
    /// </summary>
    public sealed class SessionInfo
    {
        public SessionInfo(string sdkVersion)
        {
            SdkVersion = sdkVersion;
        }

        public string SdkVersion { get; }
    }

    /// <summary>
    /// The result of a successful cadConnector.createIncident request: the CAD system's own
    /// number for the incident. The external reference identifies the source record; its value
    /// is never an identifier of the incident.
    /// </summary>
    public sealed class CreatedIncident
    {
        public CreatedIncident(int cadIncidentId, string incidentNumber)
        {
            CadIncidentId = cadIncidentId;
            IncidentNumber = incidentNumber;
        }

        public int CadIncidentId { get; }
        public string IncidentNumber { get; }
    }

    /// <summary>
    /// A cadConnector.updateIncident payload.
    /// </summary>
    public sealed class IncidentUpdate
    {
        /// <summary>The new problem nature, in the agency the problem nature is editable in.</summary>
        public string ProblemNatureName { get; set; }
    }

    /// <summary>
    /// The payload for cadConnector.createIncident. Only ProblemNatureName starts as an empty
    /// string; every other property starts as null.
    /// </summary>
    public sealed class CreateIncidentCommand
    {
        /// <summary>
        /// The problem nature the incident is recorded under.
        /// </summary>
        /// <remarks>
        /// A problem nature only has meaning within an agency, and the same name exists in several
        /// agencies: a name alone does not choose one.
        /// </remarks>
        public string ProblemNatureName { get; set; } = "";

        /// <summary>
        /// The CAD connector's unique identifier for the source record (the connector's PreSendUid).
        /// It is carried in the incident's comments; searching for it is how a repeated request is
        /// recognized as a duplicate.
        /// </summary>
        public string ReferenceId { get; set; }

        /// <summary>
        /// The agency the incident is assigned to, by name.
        /// </summary>
        /// <remarks>
        /// Optional. When absent, the worker chooses: the single problem nature of that name among
        /// the agencies, or, where several agencies have one, the default agency.
        /// </remarks>
        public string AgencyName { get; set; }

        /// <summary>
        /// The agency to use when the problem nature exists in more than one agency, by name.
        /// </summary>
        /// <remarks>
        /// Optional. Only consulted when no agency is named and several agencies have the problem
        /// nature.
        /// </remarks>
        public string DefaultAgencyName { get; set; }

        /// <summary>
        /// The incident location as the caller gave it. The CAD server cannot create an incident
        /// from a free-form location: it must first be validated against the map, so this is the
        /// text the validation is given.
        /// </summary>
        public string Address { get; set; }

        /// <summary>
        /// The incident's coordinates, when the caller gave them rather than an address.
        /// </summary>
        /// <remarks>
        /// When both coordinates and an address are given, the coordinates are tried first and
        /// the address is the fallback when they do not validate. A request whose location
        /// validates neither way is refused.
        /// </remarks>
        public double? Latitude { get; set; }
        public double? Longitude { get; set; }

        /// <summary>
        /// The <c>callerLocation</c> value the request canonicalizes its <see cref="Address"/>
        /// against.
        /// </summary>
        /// <remarks>
        /// This is the location the service prepared for <em>this</em> request. It is carried
        /// through to the incident rather than being discarded once the location has been
        /// validated, because <c>MapServices.ValidateLocation</c> checks an address against the
        /// map at the coordinates it is given: an address prepared for one call is not proof it
        /// resolves anywhere near this one.
        ///
        /// Absent where the caller gave coordinates, or where this worker is driven directly
        /// rather than through the connector that sends it.
        /// </remarks>
        public string CallerLocation { get; set; }

        /// <summary>
        /// The 9-1-1 caller's name, as the connector sent it.
        /// </summary>
        /// <remarks>
        /// Optional.
        /// </remarks>
        public string CallerName { get; set; }

        /// <summary>
        /// A callback telephone number, as the connector sent it.
        /// </summary>
        /// <remarks>
        /// Optional.
        /// </remarks>
        public string CallbackPhone { get; set; }

        /// <summary>
        /// How the incident was reported.
        /// </summary>
        /// <remarks>
        /// Stored as given in <c>MethodOfCallReceived</c>.
        /// </remarks>
        public string MethodOfCallReceived { get; set; }

        /// <summary>
        /// When the incident was reported. Omitted, the call is taken to have been made at the
        /// request, so an incident is never stamped with a time and place before it was taken.
        /// </summary>
        public DateTimeOffset? TimeOccurred { get; set; }

        /// <summary>
        /// Free-form narrative text, optional.
        /// </summary>
        public string Narrative { get; set; }
    }

    /// <summary>
    /// A failure of one SDK operation, carrying a stable code.
    /// </summary>
    /// <remarks>
    /// The codes are the worker's own, and are what the responder reports as a capability error
    /// (its <c>INTEROP_ERROR</c> catalogue). Detail
    /// carries the value that failed to resolve and never a request payload or connection string.
    /// </remarks>
    public sealed class CstSdkException : Exception
    {
        /// <summary>
        /// Value defaults to null, so a failure that has no single offending value carries none.
        /// </summary>
        public CstSdkException(string code, string message, string value = null, Exception innerException = null)
            : base(message, innerException)
        {
            Code = code;
            Value = value;
        }

        /// <summary>One of: invalid_request, source_not_found, not_found, rejected, sdk_failure,
        /// agency_ambiguous, duplicate_request, ambiguous_duplicate, location_not_validated.</summary>
        public string Code { get; }

        /// <summary>The offending value (equipment code, agency name), for diagnostics.</summary>
        public string Value { get; }
    }
}
