using System.Collections.Concurrent;
using System.IO.Pipes;
using SolleVia.DataAgent.Workers.CST.Core.Protocol;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ObmeNo.Connectors.CAD.CentralSquareEnterprise;

/// <summary>
/// Result and Error default to null, so a reply can carry only a delivery outcome.
/// </summary>
internal readonly record struct CstWorkerReply(
    CstWorkerDelivery Delivery,
    JToken? Result = null,
    WorkerError? Error = null);

internal sealed record CstWorkerTimeouts(TimeSpan Queue, TimeSpan Send, TimeSpan Dispose)
{
    /// <summary>
    /// By default the queue wait is 30 seconds, and send and dispose get 10 seconds each.
    /// </summary>
    public static readonly CstWorkerTimeouts Default = new(TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(10));
}
