using System.Reflection;
using System.Threading.Channels;
using Autofac;
using Autofac.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using ObmeNo.Capture;
using ObmeNo.Configuration;
using ObmeNo.Connectors.CAD.CentralSquareEnterprise;
using ObmeNo.Connectors.Location;
using ObmeNo.Core;
using ObmeNo.Core.AgentUpdater;
using ObmeNo.Core.Connections;
using ObmeNo.Core.ConnectorUpgrades;
using ObmeNo.Core.Jobs;
using ObmeNo.Core.Logging;
using ObmeNo.Core.Monitoring;
using ObmeNo.Core.Utils;
using ObmeNo.Models.AppConnect;
using ObmeNo.Models.Data;
using Quartz;
using Quartz.Impl;
using Serilog.Extensions.Logging;

namespace ObmeNo;

/// <summary>
/// The agent's start: the command line first, then the ASP.NET Core host with Serilog, Autofac,
/// the SQLite state database, the controllers under "api", the log stream hub, the static UI and
/// Quartz with <see cref="FlexibleJobFactory"/>.
/// </summary>
public partial class Program
{
    /// <summary>
    /// Registers the agent's core loop: the cloud service, the connector manager, the task manager,
    /// the info job and the <see cref="Worker"/> that starts them (AgentCoreRegistration.cs).
    /// </summary>
    static partial void RegisterAgentCore(ContainerBuilder container);

    public static int Main(string[] args)
    {
        if (args.Length == 1 && args[0] == UpdaterLabRollback.Verb)
        {
            return UpdaterLabRollback.Queue(new AgentPaths().InstallRoot, Console.Out);
        }

        // The web host's own options (--urls, and those a test host passes) are not the agent's.
        var (agentArgs, hostArgs) = SplitHostArgs(args);
        var parsed = CommandLineParser.Parse(agentArgs);
        if (parsed.ShouldExit)
        {
            return parsed.ExitCode;
        }

        var startupArgs = parsed.Args;
        StartupArgsFormatter.PrintConfiguration(startupArgs);

        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = hostArgs,
            ApplicationName = typeof(Program).Assembly.GetName().Name,
            ContentRootPath = hostArgs.Any(a => a.StartsWith("--contentRoot", StringComparison.Ordinal)) ? null : AppContext.BaseDirectory
        });

        var stateDirectory = string.IsNullOrWhiteSpace(startupArgs.StateDirectory)
            ? AppContext.BaseDirectory
            : startupArgs.StateDirectory;
        var databaseName = string.IsNullOrWhiteSpace(startupArgs.Name) ? "database" : $"database-{startupArgs.Name}";
        var connectionString = $"Data Source={Path.Combine(stateDirectory, databaseName + ".db")}";

        OtlpExporterRetry.ApplyDefault(builder.Configuration);
        var dataAgentConfiguration = Bind<DataAgentConfiguration>(builder.Configuration, DataAgentConfiguration.SectionName);
        // A relative data folder lies in the state folder, beside the database.
        dataAgentConfiguration.DataPath = Path.GetFullPath(dataAgentConfiguration.DataPath, stateDirectory);
        var monitoringConfiguration = Bind<MonitoringConfiguration>(builder.Configuration, MonitoringConfiguration.SectionName);

        var logLevel = VerboseUtils.IsVerboseStartup(builder.Configuration) || dataAgentConfiguration.VerboseStartup
            ? Serilog.Events.LogEventLevel.Debug
            : Serilog.Events.LogEventLevel.Information;
        Log.Logger = CreateAgentLogger(logLevel, dataAgentConfiguration, null);
        builder.Logging.ClearProviders();
        // Without a logger of its own the provider writes to Log.Logger as it stands at each event.
        builder.Logging.AddProvider(new SerilogLoggerProvider());

        builder.Host.UseServiceProviderFactory(new AutofacServiceProviderFactory());
        builder.Services.AddControllers(options => options.UseCentralRoutePrefix(new RouteAttribute("api")));
        builder.Services.AddHttpClient();
        builder.Services.AddHttpClient("CADUpload");
        builder.Services.AddHttpClient("BypassSSL")
            .ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler
            {
                ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator
            });
        builder.Services.AddSignalR();
        builder.Services.AddDbContext<AppDBContext>(
            options => options.UseSqlite(connectionString),
            ServiceLifetime.Transient);
        builder.Services.AddCapture(builder.Configuration, stateDirectory);
        builder.Services.AddLocationServices();
        builder.Services.AddSingleton<UpdaterRelay>();
        builder.Services.AddUpdaterSelfUpdate(builder.Configuration);
        builder.Services.AddSingleton<AgentRuntimeStatus>();
        builder.Services.AddHostedService(provider => new UpdaterPipeService(provider.GetRequiredService<UpdaterRelay>(),
            provider.GetRequiredService<AgentRuntimeStatus>(), provider.GetRequiredService<ConnectorManager>(),
            provider.GetService<RadioDeliveryActivity>(), provider.GetRequiredService<AgentPaths>(), stateDirectory, "1.1.9",
            provider.GetRequiredService<ILogger>()));
        var hubConfig = Bind<ConnectionsHubConfiguration>(builder.Configuration, ConnectionsHubConfiguration.SectionName);
        builder.Services.AddCadAttachments(builder.Configuration, dataAgentConfiguration.DataPath,
            TimeSpan.FromSeconds(hubConfig.LocalApiTimeoutSeconds), hubEnabled: !string.IsNullOrWhiteSpace(hubConfig.Url),
            Log.Logger, startupArgs.DataCenter);
        // The CAD write connector's worker launcher, with the attachment staging folder as its root, and timings.
        builder.Services.AddSingleton<ICstWorkerLauncher>(provider =>
            new CstWorkerLauncher(provider.GetRequiredService<CadAttachmentDownloader>().StagingDirectory));
        builder.Services.AddSingleton(CstConnectorTimings.Default);
        builder.Services.AddAgentUpgradePoll(builder.Configuration, startupArgs);
        builder.Services.AddConnectorReleaseSetUpgrades(dataAgentConfiguration.DataPath);
        var sipyRuntimeOptions = Bind<SipyPackagedAgentOptions>(builder.Configuration, SipyPackagedAgentOptions.SectionName);
        builder.Services.AddSipyPackagedAgentRuntime(sipyRuntimeOptions, false, startupArgs.RealtimeHost ?? "");
        builder.Services.AddConnectorLab(
            Bind<ConnectorLabOptions>(builder.Configuration, ConnectorLabOptions.SectionName),
            sipyRuntimeOptions.Enabled, false, startupArgs, dataAgentConfiguration.DataPath);

        builder.Host.ConfigureContainer<ContainerBuilder>(container =>
        {
            container.RegisterInstance(startupArgs);
            // The scope's logger: the connector's own in the scope ConnectorManager set it for, else
            // the agent's, which outlives every scope that takes it; no scope disposes either.
            container.Register(c => c.Resolve<CustomLogger>().Logger).As<ILogger>().ExternallyOwned();
            container.RegisterInstance(TimeProvider.System);
            container.RegisterType<ShutdownStateStore>().As<IShutdownStateStore>().SingleInstance();

            container.RegisterInstance(dataAgentConfiguration);
            container.RegisterInstance(monitoringConfiguration);
            container.RegisterInstance(Bind<AppConnectConfiguration>(builder.Configuration, AppConnectConfiguration.SectionName));
            container.RegisterInstance(Bind<HttpClientConfiguration>(builder.Configuration, HttpClientConfiguration.SectionName));
            container.RegisterInstance(hubConfig);
            container.RegisterInstance(Bind<RealtimeAudioConfiguration>(builder.Configuration, "RealtimeAudio"));

            container.RegisterInstance(Channel.CreateUnbounded<AgentDto>());
            container.RegisterInstance(Channel.CreateUnbounded<InfoRequest>());

            container.RegisterType<CloudLogLevelRouter>().SingleInstance();
            container.RegisterType<AgentNameEnricher>().SingleInstance();
            container.RegisterType<PacketCounterEnricher>().SingleInstance();
            container.Register(c => new RollingMemorySink(TimeSpan.FromMinutes(10), c.Resolve<IHubContext<LogHub>>()))
                .SingleInstance();
            container.RegisterType<TelemetryHelper>().SingleInstance();
            container.RegisterType<CustomLogger>().InstancePerLifetimeScope();
            container.RegisterType<ConnectorJobDataFactory>().InstancePerLifetimeScope();

            // Jobs are resolved by FlexibleJobFactory with a "logger" parameter; connectors by
            // their class, from the scope ConnectorManager set up for them.
            container.RegisterType<FlexibleJobFactory>().SingleInstance();
            container.RegisterType<DatabaseCleanupJob>();
            container.RegisterAssemblyTypes(typeof(Program).Assembly)
                .Where(t => t.GetCustomAttribute<ConnectorAttribute>() != null)
                .AsSelf()
                .InstancePerLifetimeScope();
            // A scheduled connector job is a new instance per run, with the logger FlexibleJobFactory
            // passes, so two connectors of one type never share a run's configuration.
            container.RegisterAssemblyTypes(typeof(Program).Assembly)
                .Where(t => t.IsAssignableTo(typeof(ConnectorJob)) && t.GetCustomAttribute<ConnectorAttribute>() != null)
                .AsSelf()
                .InstancePerDependency();
            container.Register(c =>
                {
                    var scheduler = new StdSchedulerFactory().GetScheduler().GetAwaiter().GetResult();
                    scheduler.JobFactory = c.Resolve<FlexibleJobFactory>();
                    return scheduler;
                })
                .As<IScheduler>().SingleInstance();

            RegisterAgentCore(container);
        });

        var app = builder.Build();

        // The in-memory sink needs the hub, which exists only now.
        Log.Logger = CreateAgentLogger(logLevel, dataAgentConfiguration, app.Services.GetRequiredService<RollingMemorySink>());

        using (var db = app.Services.GetRequiredService<AppDBContext>())
        {
            db.Database.EnsureCreated();
        }

        var shutdownState = app.Services.GetRequiredService<IShutdownStateStore>();
        var previous = shutdownState.GetPreviousShutdownState();
        Log.Information("Previous shutdown: {State}", previous.State);
        shutdownState.MarkRunning();

        var scheduler = app.Services.GetRequiredService<IScheduler>();
        app.Lifetime.ApplicationStarted.Register(() => scheduler.Start().GetAwaiter().GetResult());
        app.Lifetime.ApplicationStopping.Register(() =>
        {
            scheduler.Shutdown(true).GetAwaiter().GetResult();
            shutdownState.MarkCleanShutdown();
        });

        app.UseStaticFiles(new StaticFileOptions
        {
            OnPrepareResponse = context =>
                context.Context.Response.Headers.CacheControl = StaticAssetCache.CacheControlFor(context.Context.Request.Path)
        });
        app.MapControllers();
        app.MapHub<LogHub>("/logHub");

        try
        {
            app.Run();
            return 0;
        }
        catch (Exception ex)
        {
            Log.Fatal(ex, "The agent stopped on an unhandled error");
            return 1;
        }
        finally
        {
            Log.CloseAndFlush();
        }
    }

    private static T Bind<T>(IConfiguration configuration, string sectionName) where T : new()
    {
        var settings = new T();
        configuration.GetSection(sectionName).Bind(settings);
        return settings;
    }

    /// <summary>
    /// The agent's log: the console and a daily file under {DataPath}/logs, which the diagnostic
    /// connector reads back, and the in-memory sink of the log stream once it exists.
    /// </summary>
    private static Serilog.Core.Logger CreateAgentLogger(
        Serilog.Events.LogEventLevel level, DataAgentConfiguration dataAgentConfiguration, RollingMemorySink? rollingMemorySink)
    {
        var configuration = new LoggerConfiguration()
            .MinimumLevel.Is(level)
            // The HTTP clients' own lines only at Warning: at Information they would grow a log
            // file while the diagnostic connector uploads it with its length fixed.
            .MinimumLevel.Override("System.Net.Http.HttpClient", Serilog.Events.LogEventLevel.Warning)
            .Enrich.FromLogContext()
            .Enrich.With(new ShortenedSourceContextEnricher())
            .WriteTo.Console()
            .WriteTo.File(
                Path.Combine(dataAgentConfiguration.DataPath, "logs", "agent-.log"),
                rollingInterval: RollingInterval.Day,
                fileSizeLimitBytes: LocalLogRetentionPolicy.FileSizeLimitBytes,
                rollOnFileSizeLimit: true,
                shared: true);
        if (rollingMemorySink != null)
        {
            // A connector's events reach the sink once, through the connector's own logger at its
            // cloud level.
            configuration.WriteTo.Conditional(e => !e.Properties.ContainsKey(LogContextProperties.ConnectorName),
                sink => sink.Sink(rollingMemorySink));
        }

        return configuration.CreateLogger();
    }

    private static readonly string[] HostOptions = ["--urls", "--environment", "--contentRoot"];

    private static (string[] AgentArgs, string[] HostArgs) SplitHostArgs(string[] args)
    {
        var agentArgs = new List<string>();
        var hostArgs = new List<string>();
        for (var i = 0; i < args.Length; i++)
        {
            if (HostOptions.Any(o => args[i].StartsWith(o + "=", StringComparison.Ordinal)))
            {
                hostArgs.Add(args[i]);
            }
            else if (HostOptions.Contains(args[i]) && i + 1 < args.Length)
            {
                hostArgs.Add(args[i]);
                hostArgs.Add(args[++i]);
            }
            else
            {
                agentArgs.Add(args[i]);
            }
        }

        return (agentArgs.ToArray(), hostArgs.ToArray());
    }
}
