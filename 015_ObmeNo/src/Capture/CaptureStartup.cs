using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using ObmeNo.Configuration;
using SolleVia.Capture.Pairing;
using SolleVia.Capture.Setup;

namespace ObmeNo.Capture;

/// <summary>
/// What the start registers for radio capture: the CaptureIngestion and ManagedCapture settings,
/// setup activation, pairing (certificates in the Windows machine store, state sealed with
/// DPAPI), the managed binding store, the setup guide, the delivery and archive factories, the
/// named transmission client, and the ManagedCaptureService and PairingRenewalService loops. The
/// setup controllers are found by AddControllers; their routes start with ~/api/capture-setup.
/// </summary>
public static class CaptureStartup
{
    public static IServiceCollection AddCapture(this IServiceCollection services, IConfiguration configuration, string stateDirectory)
    {
        var ingestion = configuration.GetSection("CaptureIngestion").Get<CaptureIngestionOptions>() ?? new();
        ingestion.SpoolDirectory = Path.Combine(stateDirectory, ingestion.SpoolDirectory);
        var managed = configuration.GetSection("ManagedCapture").Get<ManagedCaptureOptions>() ?? new();
        var setupDirectory = Path.Combine(stateDirectory, "capture-setup");
        var activation = new CaptureSetupActivation(Path.Combine(setupDirectory, "activation.json"));

        services.TryAddSingleton(TimeProvider.System);
        services.TryAddSingleton<ILogger>(_ => Log.Logger);
        services.AddAntiforgery(options => options.HeaderName = "X-XSRF-TOKEN");
        services.AddHttpClient(RadioTransmissionCloudSink.ClientName);
        services.AddSingleton(ingestion);
        services.AddSingleton(managed);
        services.AddSingleton(activation);
        services.AddSingleton<IPairingCertificates, WindowsPairingCertificates>();
        services.AddSingleton(sp =>
        {
            var file = new ProtectedSetupFile<PairingState>(setupDirectory, "pairing.bin");
            return new PairingManager("dataagent", () => InstallationId(setupDirectory), sp.GetRequiredService<IPairingCertificates>(),
                sp.GetRequiredService<TimeProvider>(), file.Read, file.Write);
        });
        services.AddSingleton(sp => new ManagedCaptureSetupStore(setupDirectory, managed, sp.GetRequiredService<PairingManager>(),
            uiEnabled: () => activation.Enabled, hostDefaults: ingestion));
        services.AddSingleton(sp => new CaptureSetupPolicyClient(sp.GetRequiredService<IHttpClientFactory>(), sp.GetRequiredService<TimeProvider>()));
        services.AddSingleton(sp => new CaptureSetupGuide(sp.GetRequiredService<ManagedCaptureSetupStore>(),
            sp.GetRequiredService<CaptureSetupPolicyClient>(), sp.GetRequiredService<TimeProvider>()));
        services.AddSingleton<CaptureEndpointOwnership>();
        services.AddSingleton<RadioDeliveryActivity>();
        services.AddSingleton<IManagedCaptureConsumerFactory>(sp => new ManagedCaptureConsumerFactory(sp.GetRequiredService<IHttpClientFactory>(),
            sp.GetRequiredService<ILogger>(), sp.GetRequiredService<CaptureSetupGuide>(), sp.GetRequiredService<RadioDeliveryActivity>()));
        services.AddSingleton<IManagedCaptureArchiveFactory>(sp => new ManagedCaptureArchiveFactory(sp.GetRequiredService<IHttpClientFactory>(),
            sp.GetRequiredService<ILogger>(), sp.GetRequiredService<TimeProvider>()));
        services.AddHostedService(sp => new ManagedCaptureService(managed, ingestion, sp.GetRequiredService<CaptureEndpointOwnership>(),
            sp.GetRequiredService<IHttpClientFactory>(), sp.GetRequiredService<ILogger>(), sp.GetRequiredService<TimeProvider>(),
            sp.GetRequiredService<IManagedCaptureConsumerFactory>(), sp.GetRequiredService<ManagedCaptureSetupStore>(),
            sp.GetRequiredService<CaptureSetupGuide>(), sp.GetRequiredService<CaptureSetupPolicyClient>(), sp.GetRequiredService<IManagedCaptureArchiveFactory>()));
        services.AddHostedService(sp => new PairingRenewalService(sp.GetRequiredService<PairingManager>(),
            sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<PairingRenewalService>>(), () => activation.Enabled));
        return services;
    }

    /// <summary>This installation's pairing identity, made once and kept beside the setup state.</summary>
    private static Guid InstallationId(string setupDirectory)
    {
        var path = Path.Combine(setupDirectory, "installation-id");
        if (File.Exists(path) && Guid.TryParse(File.ReadAllText(path).Trim(), out var existing)) return existing;
        Directory.CreateDirectory(setupDirectory);
        var created = Guid.NewGuid();
        File.WriteAllText(path, created.ToString("D"));
        return created;
    }
}
