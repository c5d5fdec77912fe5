using Newtonsoft.Json;

namespace SolleVia.DataAgent.Workers.CST.Core.Protocol
{
    /// <summary>
    /// One reply frame: the request's id and either a result or an error.
    /// </summary>
    public sealed class WorkerResponse
    {
        /// <summary>Null when the request's id could not be read; still sent, as null.</summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Include)]
        public string Id { get; set; }

        public object Result { get; set; }

        public WorkerError Error { get; set; }

        public static WorkerResponse Success(string id, object result)
        {
            return new WorkerResponse { Id = id, Result = result };
        }

        public static WorkerResponse Failure(string id, string code, string message, string value = null)
        {
            return new WorkerResponse { Id = id, Error = new WorkerError { Code = code, Message = message, Value = value } };
        }
    }

    /// <summary>A refused or failed request: a stable code, a message and the offending value.</summary>
    public sealed class WorkerError
    {
        public string Code { get; set; }
        public string Message { get; set; }
        public string Value { get; set; }
    }
}
