/*
 * Checks call detail records at call start and end and stamps their timestamps in place. When the
 * record or its CallId is missing, it logs an error and returns a completed task. Both methods
 * finish synchronously and do no I/O.
 */
using Serilog;
using ObmeNo.Models.Realtime;

namespace ObmeNo.Connectors.SIPY.Services
{
    public class CdrCollectionService : ICdrCollectionService
    {
        private readonly ILogger _logger;

        public CdrCollectionService(ILogger logger)
        {
            _logger = logger.ForContext<CdrCollectionService>();
        }

        public Task RecordCallStartAsync(CallDetailRecordDto cdr, CancellationToken ct = default)
        {
            if (cdr == null)
            {
                _logger.Error("[CDR] Cannot record call start - CDR object is null");
                return Task.CompletedTask;
            }

            if (string.IsNullOrWhiteSpace(cdr.CallId))
            {
                _logger.Error("[CDR] Cannot record call start - CallId is required");
                return Task.CompletedTask;
            }

            // Only CreatedAt is set; every other field keeps the value the caller supplied.
            cdr.CreatedAt = DateTime.UtcNow;
            return Task.CompletedTask;
        }

        public Task RecordCallEndAsync(CallDetailRecordDto cdr, CancellationToken ct = default)
        {
            if (cdr == null)
            {
                _logger.Error("[CDR] Cannot record call end - CDR object is null");
                return Task.CompletedTask;
            }

            if (string.IsNullOrWhiteSpace(cdr.CallId))
            {
                _logger.Error("[CDR] Cannot record call end - CallId is required");
                return Task.CompletedTask;
            }

            // UpdatedAt is stamped on every valid end call, even when the duration is already
            // known.
            cdr.UpdatedAt = DateTime.UtcNow;

            // An existing duration is kept. A duration is derived only when an end time exists,
            // using the record's own calculation.
            if (!cdr.CallDurationMs.HasValue && cdr.CallEndedAt.HasValue)
            {
                cdr.CallDurationMs = cdr.GetCalculatedDurationMs();
            }

            return Task.CompletedTask;
        }
    }

}
