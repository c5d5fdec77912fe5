/*
 * Quartz job that refreshes the agent configuration through the app-connect service and then
 * queues an InfoRequest on a shared channel for another reader to handle.
 */
using System.Threading.Channels;
using ObmeNo.Models.AppConnect;
using ObmeNo.Models.Data;
using Quartz;
using Serilog;


namespace ObmeNo.Core.Jobs
{
    /// <summary>
    /// Quartz runs at most one instance per job key at a time and stores the JobDataMap again after
    /// each run.
    /// </summary>
    [PersistJobDataAfterExecution]
    [DisallowConcurrentExecution]
    public class InfoJob : IJob
    {
        private Channel<InfoRequest> _statusChannel;
        private AppConnectService _appConnectService;
        private ILogger _logger;

        public InfoJob(Channel<InfoRequest> statusChannel, AppConnectService appConnectService, ILogger logger)
        {
            _statusChannel = statusChannel;
            _appConnectService = appConnectService;
            _logger = logger;
        }


        public async Task Execute(IJobExecutionContext context)
        {
            _logger.Verbose("Executing InfoJob");
            // If this fetch throws, the request below is never queued.
            await _appConnectService.GetAgentConfiguration();
            var infoRequest = new InfoRequest();
            // TryWrite returns false when the channel is full or completed, and the result is
            // ignored, so the request is dropped.
            _statusChannel.Writer.TryWrite(infoRequest);
        }
    }
}
