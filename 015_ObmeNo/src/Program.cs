using Autofac;
using Autofac.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using ObmeNo.Core;
using ObmeNo.Core.Utils;
using ObmeNo.Models.AppConnect;
using ObmeNo.Models.Data;
using Quartz;
using Quartz.Impl;
using Serilog.Extensions.Logging;

namespace ObmeNo;

/// <summary>
/// The agent's start: the command line first, then the ASP.NET Core host with Serilog, Autofac,
/// the SQLite state database, the controllers under "api", the static UI and Quartz.
/// </summary>
public class Program
{
    public static int Main(string[] args)
    {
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

        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Is(VerboseUtils.IsVerboseStartup(builder.Configuration)
                ? Serilog.Events.LogEventLevel.Debug
                : Serilog.Events.LogEventLevel.Information)
            .WriteTo.Console()
            .CreateLogger();
        builder.Logging.ClearProviders();
        builder.Logging.AddProvider(new SerilogLoggerProvider(Log.Logger));

        var stateDirectory = string.IsNullOrWhiteSpace(startupArgs.StateDirectory)
            ? AppContext.BaseDirectory
            : startupArgs.StateDirectory;
        var databaseName = string.IsNullOrWhiteSpace(startupArgs.Name) ? "database" : $"database-{startupArgs.Name}";
        var connectionString = $"Data Source={Path.Combine(stateDirectory, databaseName + ".db")}";

        builder.Host.UseServiceProviderFactory(new AutofacServiceProviderFactory());
        builder.Services.AddControllers(options => options.UseCentralRoutePrefix(new RouteAttribute("api")));
        builder.Services.AddHttpClient();
        builder.Services.AddDbContext<AppDBContext>(
            options => options.UseSqlite(connectionString),
            ServiceLifetime.Transient);

        builder.Host.ConfigureContainer<ContainerBuilder>(container =>
        {
            container.RegisterInstance(startupArgs);
            container.RegisterInstance(Log.Logger).As<ILogger>();
            container.RegisterInstance(TimeProvider.System);
            container.RegisterType<ShutdownStateStore>().As<IShutdownStateStore>().SingleInstance();
            container.Register(_ => new StdSchedulerFactory().GetScheduler().GetAwaiter().GetResult())
                .As<IScheduler>().SingleInstance();
        });

        var app = builder.Build();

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
