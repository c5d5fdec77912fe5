/*
 * Serves as the updater's entry point. It exits with code 1 off Windows. When the first argument
 * is "lab-upgrade" or "lab-rollback", it reads the "Updater" section of appsettings.json itself
 * and returns LabQueue.Run's exit code without starting a host. Otherwise it builds a generic host
 * registered as the Windows service "GWAgentUpdater", secures the state folder before adding a
 * rolling file log, and registers the updater components as singletons. It then runs the host with
 * UpdaterService as the hosted service and flushes the Serilog logger when the host stops, whether
 * it returns or throws.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using SolleVia.DataAgent.Updater;
using SolleVia.DataAgent.Updater.Agent;
using SolleVia.DataAgent.Updater.Lab;
using SolleVia.DataAgent.Updater.Staging;
using SolleVia.DataAgent.Updater.Status;
using SolleVia.DataAgent.Updater.Swap;
using SolleVia.DataAgent.UpdaterPipe.Security;
using SolleVia.DataAgent.UpdaterPipe.Service;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Serilog;

internal class Program
{
    private static async Task<int> Main(string[] args)
    {
        if (!OperatingSystem.IsWindows())
        {
            Console.Error.WriteLine("GWAgentUpdater runs only on Windows, as the GWAgentUpdater service.");
            return 1;
        }

        // The list pattern matches only when args has at least one element and the first is
        // non-null, and the "or" combines the two string patterns on mode. Any further arguments
        // reach LabQueue.Run unchanged.
        if (args is [{ } mode, ..] && mode is "lab-upgrade" or "lab-rollback")
        {
            // Lab mode builds configuration by hand from the JSON file alone, with no command-line
            // or environment sources, and falls back to default options when the file or section
            // is absent.
            UpdaterOptions labOptions =
                new ConfigurationBuilder()
                    .SetBasePath(AppContext.BaseDirectory)
                    .AddJsonFile("appsettings.json", optional: true)
                    .Build()
                    .GetSection("Updater")
                    .Get<UpdaterOptions>() ?? new UpdaterOptions();

            return LabQueue.Run(args, UpdaterLayout.Resolve(labOptions.InstallRoot, AppContext.BaseDirectory), new WindowsFolderSecurity(), Console.Out);
        }

        HostApplicationBuilder builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings { Args = args, ContentRootPath = AppContext.BaseDirectory });

        builder.Services.AddWindowsService(service => service.ServiceName = "GWAgentUpdater");

        // A missing "Updater" section gives default-constructed options, the same fallback lab
        // mode uses.
        UpdaterOptions options = builder.Configuration.GetSection("Updater").Get<UpdaterOptions>() ?? new UpdaterOptions();
        UpdaterLayout layout = UpdaterLayout.Resolve(options.InstallRoot, AppContext.BaseDirectory);
        WindowsFolderSecurity folderSecurity = new();
        LoggerConfiguration log = new LoggerConfiguration().MinimumLevel.Information();

        // The file sink is added only after EnsureRestricted succeeds on the state root. If it
        // throws InsecureFolderException, the logger is still created, just without a file sink,
        // and any other exception leaves Main.
        try
        {
            folderSecurity.EnsureRestricted(layout.StateRoot);

            // Files roll daily and also at 20 * 1024 * 1024 = 20,971,520 bytes, and at most 30 are
            // kept. Serilog adds the roll period to the "updater-" file name.
            log.WriteTo.File(
                Path.Combine(layout.LogsRoot, "updater-.log"),
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                fileSizeLimitBytes: 20 * 1024 * 1024,
                rollingInterval: RollingInterval.Day,
                rollOnFileSizeLimit: true,
                retainedFileCountLimit: 30);
        }
        catch (InsecureFolderException)
        {
            // Unable to secure the folder; logging to file is skipped.
        }

        // Assigning the static Log.Logger makes CloseAndFlushAsync at shutdown flush the same
        // instance the host logs through.
        Log.Logger = log.CreateLogger();
        builder.Logging.AddSerilog(Log.Logger);

        // The informational version may carry a "+" build-metadata suffix, which is dropped.
        string updaterVersion = typeof(UpdaterService).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion.Split('+')[0] ?? "0.0.0";

        builder.Services.AddSingleton(options);
        builder.Services.AddSingleton(layout);
        builder.Services.AddSingleton(TimeProvider.System);
        builder.Services.AddSingleton<IFolderSecurity>(folderSecurity);
        builder.Services.AddSingleton<IDiskSpace, DriveDiskSpace>();

        builder.Services.AddSingleton<IAgentPipeClient, WindowsAgentPipeClient>();
        // The same version string goes into the User-Agent built by CreateHttpClient.
        builder.Services.AddSingleton(provider => new AgentChannel(provider.GetRequiredService<IAgentPipeClient>(), updaterVersion));
        builder.Services.AddSingleton(provider => new StatusStore(layout.StatusFile, TimeProvider.System, options.StatusRetention, provider.GetRequiredService<ILogger<StatusStore>>()));

        // A resolution problem is logged, not thrown, so the verifier is still built from whatever
        // Publishers the resolution returned.
        builder.Services.AddSingleton<IAuthenticodeVerifier>(provider =>
        {
            if (!OperatingSystem.IsWindows())
            {
                throw new PlatformNotSupportedException();
            }

            TrustedPublisherResolution verifier = WindowsAuthenticodeVerifier.ResolveTrustedPublishers(options.TrustedPublishers, Environment.ProcessPath);

            if (verifier.Problem is not null)
            {
                provider.GetRequiredService<ILogger<WindowsAuthenticodeVerifier>>().LogError(verifier.Exception, "{Problem}", verifier.Problem);
            }

            return new WindowsAuthenticodeVerifier(verifier.Publishers);
        });

        builder.Services.AddSingleton<IServiceManager>(_ =>
        {
            return OperatingSystem.IsWindows() ? new WindowsServiceManager() : throw new PlatformNotSupportedException();
        });

        SwapJournalStore swapJournal = new(layout);
        builder.Services.AddSingleton(swapJournal);
        builder.Services.AddSingleton(new UpdaterStateStore(layout));
        builder.Services.AddSingleton(new LabQueue(layout));
        builder.Services.AddSingleton(new Pacer(TimeProvider.System));
        builder.Services.AddSingleton<LabReports>();
        builder.Services.AddSingleton<IdleWaiter>();
        builder.Services.AddSingleton<HealthGate>();
        builder.Services.AddSingleton<SwapEngine>();
        builder.Services.AddSingleton<VersionManifests>();
        // Since this is a singleton, one HttpClient serves the whole process, and the 5-minute
        // PooledConnectionLifetime lets that long-lived client pick up DNS changes.
        builder.Services.AddSingleton(provider => new PayloadDownloader(CreateHttpClient(updaterVersion), options, TimeProvider.System, provider.GetRequiredService<Pacer>(), provider.GetRequiredService<ILogger<PayloadDownloader>>()));
        builder.Services.AddSingleton<PayloadStager>();
        builder.Services.AddSingleton<CommandProcessor>();
        builder.Services.AddHostedService<UpdaterService>();

        // The finally block flushes the log even when RunAsync throws, after which the exception
        // propagates.
        try
        {
            await builder.Build().RunAsync();
            return 0;
        }
        finally
        {
            await Log.CloseAndFlushAsync();
        }
    }

    /// <summary>
    /// With Timeout set to infinite, the client imposes no overall deadline. ConnectTimeout limits
    /// only connection setup to 30 seconds, so any limit on a whole request must come from a
    /// cancellation token. Redirects are followed up to 5 hops, no cookies or credentials are sent,
    /// and bodies arrive as the server encoded them.
    /// </summary>
    internal static HttpClient CreateHttpClient(string updaterVersion) =>
        new(new SocketsHttpHandler
        {
            AllowAutoRedirect    = true,
            MaxAutomaticRedirections = 5,
            UseCookies           = false,
            Credentials          = null,
            PreAuthenticate      = false,
            UseProxy             = true,
            AutomaticDecompression = DecompressionMethods.None,
            ConnectTimeout       = TimeSpan.FromSeconds(30),
            PooledConnectionLifetime = TimeSpan.FromMinutes(5)
        })
        {
            // Parse needs the version to form a valid product token, such as
            // "GWAgentUpdater/1.4.2", or it throws.
            Timeout = Timeout.InfiniteTimeSpan,
            DefaultRequestHeaders = { UserAgent = { ProductInfoHeaderValue.Parse($"GWAgentUpdater/{updaterVersion}") } }
        };
}
