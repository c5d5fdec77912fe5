namespace SolleVia.DataAgent.Workers.CST.Core.Protocol
{
    /// <summary>The operations the worker takes.</summary>
    public static class WorkerOperations
    {
        public const string Initialize = "initialize";
        public const string CreateIncident = "createIncident";
        public const string UpdateIncident = "updateIncident";
        public const string AddNarrative = "addNarrative";
        public const string AddAttachment = "addAttachment";
        public const string Shutdown = "shutdown";

        public static bool IsKnown(string operation)
        {
            switch (operation)
            {
                case Initialize:
                case CreateIncident:
                case UpdateIncident:
                case AddNarrative:
                case AddAttachment:
                case Shutdown:
                    return true;
                default:
                    return false;
            }
        }
    }
}
