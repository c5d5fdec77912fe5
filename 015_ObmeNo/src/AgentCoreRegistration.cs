using Autofac;
using ObmeNo.Configuration;
using ObmeNo.Connectors.CAD.CentralSquareEnterprise;
using ObmeNo.Connectors.CAD.FlightVector;
using ObmeNo.Core;
using ObmeNo.Core.Connections;
using ObmeNo.Core.IncidentFetch;
using ObmeNo.Core.Jobs;
using ObmeNo.Core.RecordFetcher;

namespace ObmeNo;

public partial class Program
{
    /// <summary>
    /// The cloud service holds the POST/GET fallback state of one scope; the connector manager and
    /// the task manager live as long as the agent; the worker starts them with the host.
    /// </summary>
    static partial void RegisterAgentCore(ContainerBuilder container)
    {
        container.RegisterType<AppConnectService>().InstancePerLifetimeScope();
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

        // FlightVector's certificate and HTTPS diagnostics, shared by the connector and its controller.
        container.RegisterType<WindowsFlightVectorManagedCertificateRepository>()
            .As<IFlightVectorManagedCertificateRepository>().SingleInstance();
        container.RegisterType<FlightVectorManagedCertificateService>().SingleInstance();
        container.RegisterType<FlightVectorRuntimeRegistry>().SingleInstance();
        container.RegisterType<FlightVectorHttpsDiagnosticService>().SingleInstance();
    }
}
