using System.Net.Http;
using ObmeNo.Configuration;
using ObmeNo.Core.Staging;
using ObmeNo.Core.Utils;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Serilog;

namespace ObmeNo.Core.Connections;

/// <summary>
/// Wires up the downloader that copies a presigned CAD attachment URL to the worker's local
/// staging folder.
/// </summary>
public static class CadAttachmentRegistration
{
    /// <summary>
    /// Folder the worker copies presigned CAD attachment files to before handing them to
    /// the platform.
    /// </summary>
    public const string StagingFolderName = "cad-attachments";

    /// <summary>
    /// Prefix of the temporary copies the worker makes before publishing a
    /// file to the staging folder.
    /// </summary>
    public const string StagingFilePrefix = "gw-attachment-";

    /// <summary>Adds attachment downloads, with settings read from configuration when the hub is enabled.</summary>
    /// <remarks>
    /// When the resulting options are disabled, that decision is logged once here rather than on
    /// every attachment request.
    /// </remarks>
    public static IServiceCollection AddCadAttachments(
        this IServiceCollection services,
        IConfiguration configuration,
        string dataPath,
        TimeSpan localApiTimeout,
        bool hubEnabled,
        ILogger logger,
        string? dataCenter = null)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(configuration);
        ArgumentException.ThrowIfNullOrWhiteSpace(dataPath);
        ArgumentNullException.ThrowIfNull(logger);

        // When the hub is disabled, the section is not read and the defaults are used. The data
        // center host is applied in both cases.
        var options = (hubEnabled ? Read(configuration, localApiTimeout, logger) : new CadAttachmentOptions()).ForDataCenter(dataCenter);
        // This one instance is registered for the container and also given directly to the
        // downloader, so a Disable made in Read is seen by both.
        services.AddSingleton(options);
        services
            .AddHttpClient("CadAttachmentDownload")
            .ConfigurePrimaryHttpMessageHandler(provider => CreateHandler(provider.GetRequiredService<HttpClientConfiguration>(), logger));
        services.AddSingleton(provider => new CadAttachmentDownloader(
            provider.GetRequiredService<IHttpClientFactory>(),
            new AgentStagingFolder(Path.Combine(dataPath, StagingFolderName), StagingFilePrefix, logger),
            options, logger));

        // Prepare the staging folder at start-up, so a permission problem is a logged failure
        // then rather than a CAD attachment that quietly never arrives.
        services.AddHostedService<CadAttachmentStagingPreparation>();

        return services;
    }

    static CadAttachmentOptions Read(IConfiguration configuration, TimeSpan localApiTimeout, ILogger logger)
    {
        var options = new CadAttachmentOptions();
        string? problem;
        try
        {
            // Bind throws InvalidOperationException or FormatException on values it cannot
            // convert, such as a TimeSpan in the wrong format.
            configuration.GetSection(CadAttachmentOptions.SectionName).Bind(options);
            problem = options.Problem(localApiTimeout);
        }
        catch (Exception ex) when (ex is InvalidOperationException or FormatException)
        {
            // One malformed setting should not stop the host from starting — everything that does
            // not download attachments still works. Use the built-in defaults and say so.
            options = new CadAttachmentOptions();
            // The partly bound instance is replaced by a fresh one, so values bound before the
            // failure are not kept.
            problem = $"The {CadAttachmentOptions.SectionName} settings could not be read ({ex.GetType().Name}).";
        }

        if (problem is not null)
        {
            // Disabling here, instead of throwing, lets the host start while Allows refuses every
            // URL.
            options.Disable(problem);
            logger.Error("CAD attachments are disabled: {Reason}", problem);
        }

        return options;
    }

    /// <summary>
    /// Builds the download handler: the platform's shared handler settings, without automatic
    /// redirects, and with connections only to where the host's name really points.
    /// </summary>
    internal static SocketsHttpHandler CreateHandler(HttpClientConfiguration configuration, ILogger logger)
    {
        var handler = HttpClientBuilder.CreateHandler(configuration, logger, false);

        // Redirects are not followed by the handler itself.
        handler.AllowAutoRedirect = false;

        // This callback runs for every new connection the handler opens, including to hosts
        // reached by any redirect the caller follows itself.
        handler.ConnectCallback = CadAttachmentNetwork.ConnectAsync;

        return handler;
    }
}

/// <summary>
/// Hosted service that prepares the CAD attachment staging folder when the worker starts.
/// </summary>
/// <remarks>
/// Preparation failure is logged rather than stopping the service.
/// </remarks>
internal sealed class CadAttachmentStagingPreparation : IHostedService
{
    readonly CadAttachmentDownloader downloader;
    readonly ILogger logger;

    public CadAttachmentStagingPreparation(CadAttachmentDownloader downloader, ILogger logger)
    {
        this.downloader = downloader;
        this.logger = logger;
    }

    /// <inheritdoc />
    public Task StartAsync(CancellationToken cancellationToken)
    {
        // A failure here is logged, not thrown, so the host still starts.
        try
        {
            // Runs once at start-up. The error log records only the exception type, not its
            // message.
            downloader.PrepareStaging();
        }
        catch (Exception ex)
        {
            logger.ForContext<CadAttachmentStagingPreparation>().Error(
                "Attachment staging folder could not be prepared at start ({ErrorType})", ex.GetType().Name);
        }

        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
