using Autofac;
using Autofac.Core;
using ObmeNo.Configuration;
using ObmeNo.Core.Logging;
using ObmeNo.Models.AppConnect;
using Quartz;
using Quartz.Spi;
using Serilog;

namespace ObmeNo.Core.Jobs
{
    /// <summary>
    /// Custom job factory that can instantiate jobs with different constructor requirements.
    /// It passes configuration and telemetry only to ConnectorJob instances, while
    /// other IJob handlers are resolved normally from Autofac.
    /// </summary>
    public class FlexibleJobFactory : IJobFactory
    {
        private readonly DataAgentConfiguration _dataAgentConfiguration;
        private readonly MonitoringConfiguration _monitoringConfiguration;

        private readonly ILifetimeScope _lifetimeScope;
        private readonly PacketCounterEnricher _packetCounterEnricher;
        private readonly StartupArgs _startupArgs;
        private readonly AgentNameEnricher _agentNameEnricher;
        private readonly CloudLogLevelRouter _cloudLogLevelRouter;
        private readonly RollingMemorySink? _rollingMemorySink;
        private readonly ILogger _logger;

        /// <summary>
        /// Initializes a new instance of the <see cref="FlexibleJobFactory"/> class
        /// </summary>
        /// <param name="dataAgentConfiguration">The configuration for the application</param>
        /// <param name="monitoringConfiguration">The monitoring configuration for telemetry</param>
        /// <param name="lifetimeScope">The Autofac lifetime scope for resolving dependencies</param>
        /// <param name="packetCounterEnricher">The PacketCounterEnricher singleton instance</param>
        /// <param name="startupArgs">Command-line startup arguments for this agent process</param>
        /// <param name="agentNameEnricher">The AgentNameEnricher singleton instance</param>
        /// <param name="cloudLogLevelRouter">The runtime router for per-connector cloud log levels</param>
        /// <param name="rollingMemorySink">
        /// Optional in-memory log sink used to snapshot recent logs for error-driven uploads.
        /// </param>
        public FlexibleJobFactory(
            DataAgentConfiguration dataAgentConfiguration,
            MonitoringConfiguration monitoringConfiguration,
            ILifetimeScope lifetimeScope,
            PacketCounterEnricher packetCounterEnricher,
            StartupArgs startupArgs,
            AgentNameEnricher agentNameEnricher,
            CloudLogLevelRouter cloudLogLevelRouter,
            RollingMemorySink? rollingMemorySink = null)
        {
            _dataAgentConfiguration = dataAgentConfiguration;
            _monitoringConfiguration = monitoringConfiguration;
            _lifetimeScope = lifetimeScope;
            _packetCounterEnricher = packetCounterEnricher;
            _startupArgs = startupArgs;
            _agentNameEnricher = agentNameEnricher;
            _cloudLogLevelRouter = cloudLogLevelRouter;
            _rollingMemorySink = rollingMemorySink;
            _logger = Log.ForContext<FlexibleJobFactory>();
        }

        /// <summary>
        /// Creates a new job instance based on the job type
        /// </summary>
        /// <param name="bundle">The trigger fired bundle containing job details</param>
        /// <param name="scheduler">The scheduler instance</param>
        /// <returns>A new job instance</returns>
        public IJob NewJob(TriggerFiredBundle bundle, IScheduler scheduler)
        {
            var jobType = bundle.JobDetail.JobType;

            var jobKey = bundle.JobDetail.Key.Name;
            _logger.Verbose("Creating job instance for: {JobType} with key {JobKey}", jobType.Name, jobKey);

            // Special case for connector jobs
            if (typeof(ConnectorJob).IsAssignableFrom(jobType))
            {
                // Later PutAll calls overwrite earlier keys, so a trigger value beats a job-detail
                // value, which beats a scheduler-context value. Quartz merges in this same order.
                var data = new JobDataMap();
                data.PutAll(scheduler.Context);
                data.PutAll(bundle.JobDetail.JobDataMap);
                data.PutAll(bundle.Trigger.JobDataMap);

                try
                {
                    // A null connector here means the merged map held no connector configuration.
                    // The job is then never resolved, and the InvalidOperationException reaches
                    // the outer catch.
                    var connector = ConnectorJobDataFactory.GetConnector(data);
                    if (connector == null)
                    {
                        throw new InvalidOperationException("Configuration data not found in job data map for a ConnectorJob");
                    }

                    // Each scheduled connector job gets its own pair of emission and cloud level
                    // switches from the router, so one connector's cloud log level can be changed
                    // at runtime without affecting others.
                    var logRouting = _cloudLogLevelRouter.CreateScheduledRouting(connector);
                    var connectorLogger = jobType.CreateConnectorLogger(
                        _dataAgentConfiguration,
                        _monitoringConfiguration,
                        startupArgs: _startupArgs,
                        agentNameEnricher: _agentNameEnricher,
                        rollingMemorySink: _rollingMemorySink,
                        packetCounterEnricher: _packetCounterEnricher,
                        emissionLevelSwitch: logRouting.EmissionLevelSwitch,
                        cloudLevelSwitch: logRouting.CloudLevelSwitch,
                        tenantName: data.GetString("TenantName"),
                        connectorName: connector.Name,
                        connectorVersion: connector.Version,
                        dataAgentMode: data.TryGetValue("dataagent_mode", out var storedMode)
                            ? storedMode as string ?? "PRODUCTION"
                            : "PRODUCTION");

                    try
                    {
                        // The registration check below only logs. Resolution is attempted either
                        // way, so an unregistered type fails inside Resolve and is handled by the
                        // DependencyResolutionException catch.
                        _logger.Information("Attempting to resolve job type {JobType} with dependencies", jobType.Name);

                        // Check if the type is registered
                        if (!_lifetimeScope.ComponentRegistry.TryGetRegistration(new TypedService(jobType), out var _))
                        {
                            _logger.Error("No registration found for job type {JobType}", jobType.Name);
                        }
                        else
                        {
                            _logger.Information("Registration found, attempting to resolve with logger parameter");
                        }

                        // Resolve the job, passing the connector logger
                        var job = (IJob)_lifetimeScope.Resolve(
                            jobType,
                            new NamedParameter("logger", connectorLogger));


                        // Telemetry is set as a property after construction, so it is not
                        // available inside a ConnectorJob constructor.
                        AttachTelemetry(job, _lifetimeScope);


                        _logger.Information("Successfully created job instance for: {JobType}", jobType.Name);
                        return job;
                    }
                    catch (DependencyResolutionException dreEx)
                    {
                        _logger.Error(dreEx, "Could not resolve dependencies for job type {JobType}. Details: {Message}",
                            jobType.Name, dreEx.Message);

                        // Log inner exception details if available
                        var innerEx = dreEx.InnerException;
                        // Walks the whole inner-exception chain, because the root resolution
                        // failure is usually several levels deep.
                        while (innerEx != null)
                        {
                            _logger.Error("Inner exception: {Type} - {Message}",
                                innerEx.GetType().Name, innerEx.Message);
                            innerEx = innerEx.InnerException;
                        }

                        // Try to analyze the constructor
                        if (dreEx.Message.Contains("None of the constructors"))
                        {
                            _logger.Error("Constructor resolution failed. Here are the constructor parameters:");
                            var constructors = jobType.GetConstructors();
                            foreach (var constructor in constructors)
                            {
                                var parameters = constructor.GetParameters();
                                _logger.Error("Constructor with {ParameterCount} parameters:", parameters.Length);
                                foreach (var parameter in parameters)
                                {
                                    _logger.Error("  - Parameter: {ParameterName} of type {ParameterType}",
                                        parameter.Name, parameter.ParameterType.Name);
                                }
                            }
                        }

                        // The rethrow keeps the original stack trace. The outer filter skips
                        // DependencyResolutionException, so this failure is logged only once.
                        throw;
                    }
                }
                catch (Exception ex) when (ex is not DependencyResolutionException)
                {
                    _logger.Error(ex, "Error in job initialization for {JobType}", jobType.Name);
                    throw;
                }
            }
            else
            {
                // Try standard resolution for non-ConnectorJob types
                return (IJob)_lifetimeScope.Resolve(jobType, new NamedParameter("logger", _logger));
            }
        }

        /// <summary>
        /// Returns the job (required by IJobFactory interface)
        /// </summary>
        public void ReturnJob(IJob job)
        {
            // Dispose the job if it implements IDisposable
            (job as IDisposable)?.Dispose();
        }

        /// <summary>
        /// Attaches telemetry to a job if it's a ConnectorJob
        /// </summary>
        /// <param name="job">The job instance</param>
        /// <param name="scope">The Autofac lifetime scope</param>
        public static void AttachTelemetry(IJob job, ILifetimeScope scope)
        {
            // Attach telemetry if this is a ConnectorJob
            if (job is ConnectorJob connectorJob)
            {
                // Public and static so that code creating ConnectorJob instances outside this
                // factory can attach the same telemetry.
                connectorJob.Telemetry = scope.Resolve<Monitoring.TelemetryHelper>();
            }
        }
    }
}
