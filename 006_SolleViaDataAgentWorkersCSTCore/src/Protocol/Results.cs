namespace SolleVia.DataAgent.Workers.CST.Core.Protocol
{
    /// <summary>The result of shutdown: an empty object.</summary>
    public sealed class EmptyResult
    {
    }

    public sealed class InitializeResult
    {
        public int ProcessBitness { get; set; }
        public string SdkVersion { get; set; }
    }

    public sealed class CreateIncidentResult
    {
        public int CadIncidentId { get; set; }
        public string IncidentNumber { get; set; }
    }

    public sealed class UpdateIncidentResult
    {
        public int CadIncidentId { get; set; }
        public string[] UpdatedFields { get; set; }
    }

    /// <summary>The result of addNarrative: the incident the text was added to.</summary>
    public sealed class IncidentResult
    {
        public int CadIncidentId { get; set; }
    }

    public sealed class AttachmentResult
    {
        public int CadIncidentId { get; set; }
        public long DocumentId { get; set; }
        public int IncidentAttachmentId { get; set; }
    }
}
