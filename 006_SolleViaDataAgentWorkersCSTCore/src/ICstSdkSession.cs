using System;

namespace SolleVia.DataAgent.Workers.CST.Core
{
    /// <summary>
    /// One logged-in session with the CAD SDK. WorkerHost creates, uses and disposes it on the
    /// SDK thread only.
    /// </summary>
    public interface ICstSdkSession : IDisposable
    {
        /// <summary>Logs in as the service account.</summary>
        SessionInfo Initialize(string serviceAccountName);

        CreatedIncident CreateIncident(CreateIncidentCommand command);

        void UpdateIncident(int cadIncidentId, IncidentUpdate update);

        /// <summary>
        /// Adds narrative text to the incident named by its id or, when the id is null, by its
        /// number; returns the incident's id.
        /// </summary>
        int AddNarrative(int? cadIncidentId, string incidentNumber, string text);

        AttachedDocument AddAttachment(int cadIncidentId, byte[] content, AttachmentType type);
    }
}
