using System.Collections.Concurrent;
using System.IO.Pipelines;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ObmeNo.Connectors.CAD.CentralSquareEnterprise;
using SolleVia.DataAgent.Workers.CST.Core;
using SolleVia.DataAgent.Workers.CST.Core.Protocol;
using Xunit;

namespace ObmeNo.Tests.CstWorker;

public sealed class WorkerHostTests : IDisposable
{
    private const string Init = """{"id":"1","operation":"initialize","payload":{"serviceAccountName":"svc"}}""";
    private static readonly byte[] Png = [137, 80, 78, 71, 13, 10, 26, 10, 0];
    internal static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);
    private readonly string _dir = Directory.CreateTempSubdirectory("cst-").FullName;
    private string Root => Path.Combine(_dir, "root");

    public WorkerHostTests()
    {
        Directory.CreateDirectory(Root);
        File.WriteAllBytes(Path.Combine(Root, "a.png"), Png);
        File.WriteAllBytes(Path.Combine(Root, "a.jpg"), [255, 216, 255, 0]);
        File.WriteAllBytes(Path.Combine(_dir, "outside.png"), Png);
    }

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public async Task EachOperationIsAnsweredUnderItsIdAndShutdownEndsTheRun()
    {
        await using var worker = new Worker(Root);
        var png = JsonConvert.ToString(Path.Combine(Root, "a.png"));
        (string Request, string Reply)[] exchanges =
        [
            (Init, """{"id":"1","result":{"processBitness":64,"sdkVersion":"9.9"}}"""),
            ("""{"id":"2","operation":"createIncident","payload":{"referenceId":"r1","problemNatureName":"Fire","address":"1 Main St"}}""",
             """{"id":"2","result":{"cadIncidentId":42,"incidentNumber":"N42"}}"""),
            ("""{"id":"3","operation":"updateIncident","payload":{"cadIncidentId":42,"fields":{"problemNatureName":"Medical"}}}""",
             """{"id":"3","result":{"cadIncidentId":42,"updatedFields":["problemNatureName"]}}"""),
            ("""{"id":"4","operation":"addNarrative","payload":{"incidentNumber":"N42","text":"hi"}}""",
             """{"id":"4","result":{"cadIncidentId":42}}"""),
            ($$$"""{"id":"5","operation":"addAttachment","payload":{"cadIncidentId":42,"filePath":{{{png}}},"contentType":"image/png"}}""",
             """{"id":"5","result":{"cadIncidentId":42,"documentId":900,"incidentAttachmentId":5}}"""),
            ("""{"id":"6","operation":"shutdown"}""", """{"id":"6","result":{}}"""),
        ];

        foreach (var (request, reply) in exchanges)
        {
            await worker.SendAsync(request);
            Assert.Equal(reply, (await worker.ReadAsync()).ToString(Formatting.None));
        }

        Assert.Equal(WorkerStopReason.Shutdown, await worker.Run.WaitAsync(Wait));
        Assert.Equal(["init svc", "create 1 Main St r1", "update 42 Medical", "narrative N42 hi", "attach 42 image/png 9", "dispose"], worker.Session.Calls);
    }

    [Theory]
    // The allow-lists: an unknown payload field (the connector's old "location") and envelope field.
    [InlineData("""{"id":"r","operation":"createIncident","payload":{"problemNatureName":"Fire","location":"1 Main St"}}""", "location")]
    [InlineData("""{"id":"r","operation":"addNarrative","payload":{"cadIncidentId":1,"text":"t"},"extra":1}""", "extra")]
    [InlineData("""{"id":"r","operation":"addAttachment","payload":{"cadIncidentId":1,"filePath":"{root}/../outside.png","contentType":"image/png"}}""", "must name a file in the attachment folder")]
    [InlineData("""{"id":"r","operation":"addAttachment","payload":{"cadIncidentId":1,"filePath":"{root}/a.jpg","contentType":"image/png"}}""", "not the declared image type")]
    public async Task RequestsOutsideTheAllowListsAreRefusedWithoutReachingTheSdk(string request, string refusal)
    {
        await using var worker = new Worker(Root);
        await worker.SendAsync(Init);
        await worker.ReadAsync();

        await worker.SendAsync(request.Replace("{root}", Root));
        var error = (await worker.ReadAsync())["error"]!;

        Assert.Equal("invalid_request", (string?)error["code"]);
        Assert.Contains(refusal, error.ToString());
        Assert.Equal(["init svc"], worker.Session.Calls);
    }

    [Fact]
    public async Task AnOversizeFrameIsAnsweredAndEndsTheRunAndIsNeverWritten()
    {
        await using var worker = new Worker(Root);
        var length = FrameCodec.MaxFrameLength + 1;
        await worker.Input.WriteAsync(new byte[] { (byte)(length >> 24), (byte)(length >> 16), (byte)(length >> 8), (byte)length });

        Assert.Equal("frame_too_large", (string?)(await worker.ReadAsync())["error"]!["code"]);
        Assert.Equal(WorkerStopReason.FrameTooLarge, await worker.Run.WaitAsync(Wait));
        await Assert.ThrowsAsync<FrameTooLargeException>(() => FrameCodec.WriteFrameAsync(Stream.Null, new byte[length], default));
    }

    [Fact]
    public async Task AFullInboxAnswersBusyAndAFullBusyQueueEndsTheRunOverloaded()
    {
        // With the output held, the initialize reply stalls the SDK loop: 8 requests fill the
        // inbox, the next 64 are answered busy, and one more overloads the worker.
        await using var worker = new Worker(Root, holdOutput: true);
        var closed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        worker.Host.InputClosed += () => closed.TrySetResult();
        await worker.SendAsync(Init);
        await worker.Log.WaitForAsync("initialized");
        for (var index = 0; index < 8 + 64 + 1; index++)
            await worker.SendAsync($$$"""{"id":"q{{{index}}}","operation":"addNarrative","payload":{"cadIncidentId":1,"text":"t"}}""");
        await closed.Task.WaitAsync(Wait);

        Assert.NotNull((await worker.ReadAsync())["result"]);
        for (var index = 8; index < 8 + 64; index++)
            Assert.Equal($$$"""{"id":"q{{{index}}}","error":{"code":"busy","message":"The worker already holds 8 queued requests."}}""", (await worker.ReadAsync()).ToString(Formatting.None));
        // The 8 queued requests are still served before the worker stops.
        for (var index = 0; index < 8; index++)
            Assert.Equal($$$"""{"id":"q{{{index}}}","result":{"cadIncidentId":1}}""", (await worker.ReadAsync()).ToString(Formatting.None));
        Assert.Equal(WorkerStopReason.Overloaded, await worker.Run.WaitAsync(Wait));
    }

    [Fact]
    public async Task TheConnectorsFramesAreReadByTheWorkerAndItsRepliesMatchedById()
    {
        await using var worker = new Worker(Root);
        var process = new PipeProcess(worker);
        await using var connection = new CstWorkerConnection(process, Serilog.Core.Logger.None, CstWorkerTimeouts.Default, TimeProvider.System);
        Task<CstWorkerReply> Send(string operation, object payload, double seconds = 10) =>
            connection.SendAsync(operation, payload, TimeSpan.FromSeconds(seconds), default, default);

        Assert.Equal(64, (int)(await Send("initialize", new { ServiceAccountName = "svc" })).Result!["processBitness"]!);
        // The connector's payloads, nulls and all, pass the worker's allow-lists.
        var created = await Send("createIncident", new { ReferenceId = "r1", AgencyName = (string?)null, ProblemNatureName = "Fire", Address = "1 Main St", Latitude = (double?)null, TimeOccurred = "2026-01-02T03:04:05Z" });
        Assert.Equal(42, (int)created.Result!["cadIncidentId"]!);
        Assert.Equal(CstWorkerDelivery.Succeeded, (await Send("addNarrative", new { CadIncidentId = (int?)null, IncidentNumber = "N42", Text = "t" })).Delivery);
        Assert.Equal(CstWorkerDelivery.Succeeded, (await Send("addAttachment", new { CadIncidentId = 42, FilePath = Path.Combine(Root, "a.png"), ContentType = "image/png" })).Delivery);
        Assert.Equal(CstWorkerDelivery.TooLarge, (await Send("addNarrative", new { CadIncidentId = 42, Text = new string('x', FrameCodec.MaxFrameLength) })).Delivery);
        var refused = await Send("addNarrative", new { IncidentId = 42, Text = "t" });
        Assert.Equal((CstWorkerDelivery.Failed, "invalid_request", "incidentId"), (refused.Delivery, refused.Error!.Code, refused.Error.Value));

        worker.Session.Hold.Reset();
        Assert.Equal(CstWorkerDelivery.Lost, (await Send("updateIncident", new { CadIncidentId = 42, Fields = new { ProblemNatureName = "Medical" } }, 0.2)).Delivery);
        worker.Session.Hold.Set();
        // The late update reply answers nobody; the next reply still finds its request.
        Assert.Equal(CstWorkerDelivery.Succeeded, (await Send("shutdown", new { })).Delivery);
        await worker.Run.WaitAsync(Wait);
        Assert.Equal(["init svc", "create 1 Main St r1", "narrative N42 t", "attach 42 image/png 9", "update 42 Medical", "dispose"], worker.Session.Calls);
    }

    internal sealed class PipeProcess(Worker worker) : ICstWorkerProcess
    {
        public Stream Input => worker.Input;
        public Stream Output => worker.Output;
        public TextReader Log { get; } = new StringReader("");
        public Task<int> Exited => worker.Run.ContinueWith(_ => 0);
        public int Id => Environment.ProcessId;
        public void Kill() => worker.Input.Dispose();
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }

    internal sealed class Worker : IAsyncDisposable
    {
        private readonly Pipe _input = new();
        private readonly Pipe _output;

        public Worker(string root, bool holdOutput = false)
        {
            // A held output takes a frame and then waits until the test reads it.
            _output = new Pipe(holdOutput ? new PipeOptions(pauseWriterThreshold: 1, resumeWriterThreshold: 1) : PipeOptions.Default);
            Input = _input.Writer.AsStream();
            Output = _output.Reader.AsStream();
            Host = new WorkerHost(() => Session, Log, null, root);
            Run = Host.RunAsync(_input.Reader.AsStream(), _output.Writer.AsStream(), CancellationToken.None);
        }

        public TestSession Session { get; } = new();
        public TestLog Log { get; } = new();
        public WorkerHost Host { get; }
        public Task<WorkerStopReason> Run { get; }
        public Stream Input { get; }
        public Stream Output { get; }

        public Task SendAsync(string json) => FrameCodec.WriteFrameAsync(Input, Encoding.UTF8.GetBytes(json), default);

        public async Task<JObject> ReadAsync() =>
            JObject.Parse(Encoding.UTF8.GetString((await FrameCodec.ReadFrameAsync(Output, default).WaitAsync(Wait))!));

        public async ValueTask DisposeAsync()
        {
            Input.Dispose();
            await Task.WhenAny(Run, Task.Delay(Wait));
            Output.Dispose();
        }
    }

    internal sealed class TestSession : ICstSdkSession
    {
        public ConcurrentQueue<string> Calls { get; } = new();
        public ManualResetEventSlim Hold { get; } = new(true);

        public SessionInfo Initialize(string serviceAccountName)
        {
            Calls.Enqueue("init " + serviceAccountName);
            return serviceAccountName == "bad" ? throw new CstSdkException("rejected", "CAD refused the login.") : new SessionInfo("9.9");
        }

        public CreatedIncident CreateIncident(CreateIncidentCommand command)
        {
            Calls.Enqueue($"create {command.Address} {command.ReferenceId}");
            return new CreatedIncident(42, "N42");
        }

        public void UpdateIncident(int cadIncidentId, IncidentUpdate update)
        {
            Hold.Wait();
            Calls.Enqueue($"update {cadIncidentId} {update.ProblemNatureName}");
        }

        public int AddNarrative(int? cadIncidentId, string incidentNumber, string text)
        {
            Calls.Enqueue($"narrative {cadIncidentId?.ToString() ?? incidentNumber} {text}");
            return cadIncidentId ?? 42;
        }

        public AttachedDocument AddAttachment(int cadIncidentId, byte[] content, AttachmentType type)
        {
            Calls.Enqueue($"attach {cadIncidentId} {type.ContentType} {content.Length}");
            return new AttachedDocument(900, 5);
        }

        public void Dispose() => Calls.Enqueue("dispose");
    }

    internal sealed class TestLog : IWorkerLog
    {
        private readonly ConcurrentQueue<string> _events = new();

        public void Write(string level, string evt, Dictionary<string, string>? fields) => _events.Enqueue(evt);

        public async Task WaitForAsync(string evt)
        {
            for (var waited = 0; !_events.Contains(evt); waited += 20)
            {
                Assert.True(waited < Wait.TotalMilliseconds, "no " + evt + " event");
                await Task.Delay(20);
            }
        }
    }
}
