using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace SolleVia.DataAgent.Workers.CST.Core.Protocol
{
    /// <summary>The JSON rules of the worker pipes, shared by the worker and its host.</summary>
    public static class WorkerJson
    {
        /// <summary>camelCase names, nulls left out, dates kept as text.</summary>
        public static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            ContractResolver = new CamelCasePropertyNamesContractResolver(),
            NullValueHandling = NullValueHandling.Ignore,
            DateParseHandling = DateParseHandling.None,
            Formatting = Formatting.None
        };

        /// <summary>A frame naming one property twice is refused rather than read either way.</summary>
        public static readonly JsonLoadSettings LoadSettings = new JsonLoadSettings
        {
            DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error,
            CommentHandling = CommentHandling.Ignore,
            LineInfoHandling = LineInfoHandling.Ignore
        };
    }
}
