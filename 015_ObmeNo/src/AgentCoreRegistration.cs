using Autofac;
using ObmeNo.Core;
using ObmeNo.Core.Jobs;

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
        container.RegisterType<ConnectorManager>().SingleInstance();
        container.RegisterType<TaskManager>().SingleInstance();
        container.RegisterType<InfoJob>();
        container.RegisterType<Worker>().As<IHostedService>().SingleInstance();
    }
}
