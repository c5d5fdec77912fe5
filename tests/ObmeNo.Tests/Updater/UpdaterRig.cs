extern alias updater;
using System.IO.Compression;
using System.Security.Cryptography;
using Microsoft.Extensions.Logging.Abstractions;
using SolleVia.DataAgent.UpdaterPipe;
using SolleVia.DataAgent.UpdaterPipe.Security;
using SolleVia.DataAgent.UpdaterPipe.Service;
using updater::SolleVia.DataAgent.Updater;
using updater::SolleVia.DataAgent.Updater.Agent;
using updater::SolleVia.DataAgent.Updater.Lab;
using updater::SolleVia.DataAgent.Updater.Staging;
using updater::SolleVia.DataAgent.Updater.Status;
using updater::SolleVia.DataAgent.Updater.Swap;

namespace ObmeNo.Tests.Updater;

/// <summary>The updater's parts joined as Program joins them, over a folder, a clock and a scripted agent service.</summary>
internal sealed class UpdaterRig : IDisposable
{
    public UpdaterRig()
    {
        Root = Directory.CreateTempSubdirectory("updater-").FullName;
        StateFolder = Path.Combine(Root, "data");
        Directory.CreateDirectory(StateFolder);
        File.WriteAllText(Database, "v1");
        Layout = UpdaterLayout.Resolve(Root, AppContext.BaseDirectory);
        Services = new FakeServices($"\"{Executable("1.0.0")}\" --state-dir \"{StateFolder}\"");
        Agent = new FakeAgent(Services, Clock);
        Channel = new AgentChannel(Agent, "1.0.0");
        Pacer = new StepPacer(Clock);
        Statuses = new StatusStore(Layout.StatusFile, Clock, Options.StatusRetention, NullLogger<StatusStore>.Instance);
        LabReports = new LabReports(Layout, Clock, NullLogger<LabReports>.Instance);
        Journals = new SwapJournalStore(Layout);
        States = new UpdaterStateStore(Layout);
        Swap = new SwapEngine(Services, Journals, States,
            new HealthGate(Services, Channel, Options, Clock, Pacer, NullLogger<HealthGate>.Instance),
            Statuses, LabReports, Layout, Options, Clock, Pacer, NullLogger<SwapEngine>.Instance);
        var stager = new PayloadStager(Layout, Options,
            new PayloadDownloader(new HttpClient(), Options, Clock, Pacer, NullLogger<PayloadDownloader>.Instance),
            new TrustingVerifier(), new PlentyOfSpace(), new VersionManifests(Layout, Clock), NullLogger<PayloadStager>.Instance);
        var processor = new CommandProcessor(Channel, Statuses, LabReports, stager,
            new IdleWaiter(Channel, Options, Clock, Pacer, NullLogger<IdleWaiter>.Instance), Swap, States, NullLogger<CommandProcessor>.Instance);
        Service = new UpdaterService(Channel, Statuses, new LabQueue(Layout), processor, Swap, stager, Options, Pacer, NullLogger<UpdaterService>.Instance);
    }

    public string Root { get; }
    public string StateFolder { get; }
    public string Database => Path.Combine(StateFolder, "database.db");
    public UpdaterOptions Options { get; } = new() { HealthGateStablePeriod = TimeSpan.FromMinutes(1) };
    public Clock Clock { get; } = new();
    public UpdaterLayout Layout { get; }
    public FakeServices Services { get; }
    public FakeAgent Agent { get; }
    public AgentChannel Channel { get; }
    public StepPacer Pacer { get; }
    public StatusStore Statuses { get; }
    public LabReports LabReports { get; }
    public SwapJournalStore Journals { get; }
    public UpdaterStateStore States { get; }
    public SwapEngine Swap { get; }
    public UpdaterService Service { get; }

    public string Executable(string version) => Path.Combine(Layout.VersionFolder(version), "ObmeNo.exe");

    public string ImagePath(string version) => $"\"{Executable(version)}\" --state-dir \"{StateFolder}\"";

    public string Reports => File.Exists(LabReports.ReportFile) ? File.ReadAllText(LabReports.ReportFile) : "";

    /// <summary>A payload zip with the files a release must hold, and its SHA-256.</summary>
    public (string Path, string Sha256) Payload()
    {
        var path = Path.Combine(Root, "payload.zip");
        using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
        {
            foreach (var name in new[] { "ObmeNo.exe", "ObmeNo.dll", "ObmeNo.runtimeconfig.json" })
            {
                using var writer = new StreamWriter(zip.CreateEntry(name).Open());
                writer.Write(name);
            }
        }

        return (path, Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(path))));
    }

    public void Dispose() => Directory.Delete(Root, recursive: true);
}

internal sealed class Clock : TimeProvider
{
    public DateTimeOffset Now { get; set; } = new(2026, 1, 5, 12, 0, 0, TimeSpan.Zero);

    public override DateTimeOffset GetUtcNow() => Now;

    public override TimeZoneInfo LocalTimeZone => TimeZoneInfo.Utc;
}

/// <summary>Every wait passes at once, moving the clock on by its length.</summary>
internal sealed class StepPacer(Clock clock) : Pacer(clock)
{
    public override Task DelayAsync(TimeSpan delay, CancellationToken cancellationToken)
    {
        clock.Now += delay;
        return Task.CompletedTask;
    }
}

/// <summary>
/// The agent service as the service control manager shows it. A version listed in
/// <see cref="Crashing"/> stops as soon as it is looked at; a started version other than
/// 1.0.0 rewrites the database, as a migration would.
/// </summary>
internal sealed class FakeServices(string imagePath) : IServiceManager
{
    private int _lastProcessId = 100;

    public string ImagePath { get; set; } = imagePath;
    public ServiceStartType StartType { get; set; } = ServiceStartType.Automatic;
    public ServiceFailureActions FailureActions { get; set; } = new(86400, [new FailureAction(FailureAction.Restart, 60000)]);
    public ServiceState State { get; set; } = ServiceState.Running;
    public int ProcessId { get; set; } = 100;
    public HashSet<string> Crashing { get; } = [];
    public List<string> Calls { get; } = [];

    public string Version => Path.GetFileName(WindowsPaths.FolderOf(ServiceImagePath.Parse(ImagePath).Executable));

    public ServiceConfiguration GetConfiguration(string service) => new(ImagePath, StartType);

    public ServiceStatus GetStatus(string service)
    {
        if (State == ServiceState.Running && Crashing.Contains(Version))
        {
            (State, ProcessId) = (ServiceState.Stopped, 0);
        }

        return new ServiceStatus(State, ProcessId);
    }

    public void SetImagePath(string service, string imagePath) => Calls.Add("image " + (ImagePath = imagePath));

    public void SetStartType(string service, ServiceStartType startType) => Calls.Add("start type " + (StartType = startType));

    public ServiceFailureActions GetFailureActions(string service) => FailureActions;

    public void SetFailureActions(string service, ServiceFailureActions actions) => Calls.Add("failure actions " + (FailureActions = actions).Actions[0].Type);

    public void Start(string service)
    {
        Calls.Add("start");
        if (State != ServiceState.Running)
        {
            (State, ProcessId) = (ServiceState.Running, ++_lastProcessId);
            if (Version != "1.0.0")
            {
                File.WriteAllText(Path.Combine(ServiceImagePath.Parse(ImagePath).StateFolder, "database.db"), "migrated by " + Version);
            }
        }
    }

    public void RequestStop(string service)
    {
        Calls.Add("stop");
        (State, ProcessId) = (ServiceState.Stopped, 0);
    }

    public IProcessHandle? OpenProcess(int processId) => null;
}

/// <summary>The agent's end of the pipe: answers for whatever version the service runs, and keeps the reports it is handed.</summary>
internal sealed class FakeAgent(FakeServices services, Clock clock) : IAgentPipeClient
{
    public UpgradeCommand? Command { get; set; }
    public UpgradeStatusAcknowledgement? Acknowledgement { get; set; }
    public List<UpgradeStatusReport> Reports { get; } = [];

    public Task<UpdaterResponse> SendAsync(UpdaterRequest request, CancellationToken cancellationToken)
    {
        if (services.State != ServiceState.Running)
        {
            throw new IOException("The agent is not running.");
        }

        if (request.Operation == "status")
        {
            Reports.Add(request.Report!);
            return Task.FromResult(new UpdaterResponse(Acknowledgement: Acknowledgement, Outcome: "accepted"));
        }

        var image = ServiceImagePath.Parse(services.ImagePath);
        var state = new AgentState(
            new AgentIdentity(services.Version, services.ProcessId, image.ExecutableFolder, image.StateFolder),
            new AgentHealth(true, clock.Now, clock.Now, clock.Now, [new ConnectorHealth(1, "sipy", true, "started")]),
            new AgentActivity(true, []));
        return Task.FromResult(new UpdaterResponse(state, Command, Acknowledgement));
    }
}

internal sealed class TrustingVerifier : IAuthenticodeVerifier
{
    public AuthenticodeResult Verify(string path) => AuthenticodeResult.Valid;
}

internal sealed class PlentyOfSpace : IDiskSpace
{
    public long AvailableBytes(string path) => long.MaxValue / 4;
}

internal sealed class Folders(Exception? failure = null) : IFolderSecurity
{
    public void EnsureRestricted(string path)
    {
        if (failure is not null)
        {
            throw failure;
        }

        Directory.CreateDirectory(path);
    }
}
