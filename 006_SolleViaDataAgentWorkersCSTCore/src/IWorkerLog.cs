using System.Collections.Generic;

namespace SolleVia.DataAgent.Workers.CST.Core
{
    /// <summary>
    /// The worker's diagnostic log: one event with a level and a flat set of string fields.
    /// </summary>
    public interface IWorkerLog
    {
        void Write(string level, string evt, Dictionary<string, string> fields);
    }
}
