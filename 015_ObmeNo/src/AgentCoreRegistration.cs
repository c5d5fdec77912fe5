using Autofac;
using ObmeNo.Configuration;
using ObmeNo.Connectors.CAD.CentralSquareEnterprise;
using ObmeNo.Connectors.CAD.FlightVector;
using ObmeNo.Connectors.RealtimeAudio;
using ObmeNo.Connectors.RealtimeAudio.Services;
using ObmeNo.Connectors.SIPY.Services;
using ObmeNo.Core;
using ObmeNo.Core.Capabilities;
using ObmeNo.Core.Connections;
using ObmeNo.Core.IncidentFetch;
using ObmeNo.Core.Jobs;
using ObmeNo.Core.RecordFetcher;
using ObmeNo.Models.Realtime;
using SolleVia.DataAgent.ConnectorContracts.SipRec;

namespace ObmeNo;

public partial class Program
{
    /// <summary>
    /// The cloud service holds the POST/GET fallback and heartbeat state across the info task's
    /// scopes, so it lives as long as the agent, as do the connector manager and the task manager;
    /// the worker starts them with the host.
    /// </summary>
    static partial void RegisterAgentCore(ContainerBuilder container)
    {
        container.RegisterType<AppConnectService>().SingleInstance();
        container.RegisterType<ConnectorManager>()
            .AsSelf()
            .As<ICadWriteConnectorDirectory>()
            .SingleInstance();
        container.RegisterType<TaskManager>().SingleInstance();
        container.RegisterType<InfoJob>();
        container.RegisterType<Worker>().As<IHostedService>().SingleInstance();

        // The CAD local API: the key that marks the hub's own calls, the write dispatcher over the
        // running connectors, and the incident fetches with the loopback RecordFetcher.
        container.RegisterType<LocalApiCallerKey>().SingleInstance();
        container.RegisterType<CadWriteDispatcher>().As<ICadWriteDispatcher>().SingleInstance();
        // The hub's calls: one hub client per active connector, handing InvokeLocalApi to the local
        // API and FetchLocalRecord to the connectors' record sources.
        container.RegisterType<LocalApiInvoker>().SingleInstance();
        container.RegisterType<LocalRecordDispatcher>().SingleInstance();
        container.RegisterType<ConnectionsHubClients>().As<IHostedService>().SingleInstance();
        // The CAD write connector over its worker launcher and timings (registered with AddCadAttachments).
        container.Register(c => new CentralSquareEnterpriseConnector(c.Resolve<ILogger>(), c.Resolve<ICstWorkerLauncher>(),
                c.Resolve<TimeProvider>(), c.Resolve<CstConnectorTimings>(), c.Resolve<CadAttachmentDownloader>()))
            .AsSelf().InstancePerLifetimeScope();
        container.RegisterType<ConnectorManagerFetchDirectory>().As<IFetchConnectorDirectory>().SingleInstance();
        container.RegisterType<CadFetchCloud>().As<ICadFetchCloud>().SingleInstance();
        container.Register(c => new IncidentFetchStaging(
                Path.Combine(c.Resolve<DataAgentConfiguration>().DataPath, "incident-fetch"), c.Resolve<ILogger>()))
            .SingleInstance();
        container.Register(c =>
            {
                var hostKey = new ProtectedRecordFetcherHostKey(
                    Path.Combine(c.Resolve<DataAgentConfiguration>().DataPath, "recordfetcher"), c.Resolve<ILogger>());
                hostKey.Provision(c.Resolve<IConfiguration>()[RecordFetcherIncidentFetchConnector.SectionName + ":HostKey"]!);
                return hostKey;
            })
            .As<IRecordFetcherHostKey>().SingleInstance();
        container.Register(c => new RecordFetcherIncidentFetchConnector(
                c.Resolve<IHttpClientFactory>(),
                c.Resolve<IRecordFetcherHostKey>(),
                c.Resolve<IConfiguration>()[RecordFetcherIncidentFetchConnector.SectionName + ":BaseUrl"],
                c.Resolve<ILogger>()))
            .As<IIncidentFetchConnector>().SingleInstance();
        container.RegisterType<IncidentFetchCoordinator>().AsSelf().As<IHostedService>().SingleInstance();

        // The audio connectors: SIPREC publishes to the one ingress router the SIPY connectors
        // subscribe to; the realtime sniffer's call handling lives in the connector's own scope,
        // with a session, its stream processor, file writer and jitter buffers made per call; the
        // Pelvirel connector takes the SIPY core's capture and buffers from its scope.
        container.RegisterType<SipRecIngressRouter>().As<ISipRecIngressRouter>().SingleInstance();
        // The host-owned i3 endpoints the SIPY connectors and the packaged SIPY runtime share.
        container.RegisterType<I3EndpointRegistry>().AsSelf().SingleInstance();
        container.Register(c => c.Resolve<IServiceScopeFactory>().CreateScope()).As<IServiceScope>().InstancePerLifetimeScope();
        container.RegisterType<CallManager>().InstancePerLifetimeScope();
        container.RegisterType<RealtimeAudioProcessor>().InstancePerLifetimeScope();
        container.RegisterType<SIPHandler>().InstancePerLifetimeScope();
        container.RegisterType<SdpProcessor>().InstancePerLifetimeScope();
        container.RegisterType<RtpSourceManager>().InstancePerLifetimeScope();
        container.RegisterType<B2BUADetector>().InstancePerLifetimeScope();
        container.RegisterType<CallSession>();
        container.RegisterType<CallWebSocketHandler>();
        container.RegisterType<AudioStreamProcessor>();
        container.RegisterType<AudioFileWriter>();
        container.RegisterType<ObmeNo.Connectors.RealtimeAudio.Services.JitterBuffer.JitterBuffer>();
        container.Register(c => c.Resolve<RealtimeAudioConfiguration>().JitterBuffer);
        container.RegisterType<SolleVia.Sipy.Core.Net.FragmentCache>().InstancePerLifetimeScope();
        container.RegisterType<SolleVia.Sipy.Core.Buffers.PacketBuffer>().InstancePerLifetimeScope();
        container.RegisterType<SolleVia.Sipy.Core.Buffers.RTPMediaBuffer>().InstancePerLifetimeScope();
        container.RegisterType<SolleVia.Sipy.Core.Services.PacketCaptureService>().InstancePerLifetimeScope();
        container.RegisterType<NullCaptureService>().As<SolleVia.Sipy.Core.Services.ICaptureService>().InstancePerLifetimeScope();

        // FlightVector's certificate and HTTPS diagnostics, shared by the connector and its controller.
        container.RegisterType<WindowsFlightVectorManagedCertificateRepository>()
            .As<IFlightVectorManagedCertificateRepository>().SingleInstance();
        container.RegisterType<FlightVectorManagedCertificateService>().SingleInstance();
        container.RegisterType<FlightVectorRuntimeRegistry>().SingleInstance();
        container.RegisterType<FlightVectorHttpsDiagnosticService>().SingleInstance();
    }
}
