/*
 * Lets callers list Quartz jobs with their triggers and fire a job on demand, both by querying the
 * injected IScheduler directly. Each action logs any exception and returns it as a 500 carrying
 * the exception message.
 */
using Microsoft.AspNetCore.Mvc;
using Quartz;
using Quartz.Impl.Matchers;

namespace ObmeNo.Controllers
{
    [ApiController]
    [Route("jobs")]
    public class JobsController : ControllerBase
    {
        private readonly IScheduler _scheduler;
        private readonly ILogger<JobsController> _logger;

        public JobsController(IScheduler scheduler, ILogger<JobsController> logger)
        {
            _scheduler = scheduler;
            _logger = logger;
        }

        [HttpGet("trigger/{jobKey}")]
        public async Task<IActionResult> TriggerJob(string jobKey)
        {
            try
            {
                _logger.LogInformation("Manual request to trigger job: {JobKey}", jobKey);
                
                // The key must split into exactly two parts on '.': "reports.nightly" gives group
                // "reports" and name "nightly", while "nightly" or "a.b.c" is rejected. So a group
                // or name that contains a dot cannot be triggered through this route.
                string[] parts = jobKey.Split('.');
                if (parts.Length != 2)
                {
                    return BadRequest("Job key should be in format 'group.name'");
                }
                
                var key = new JobKey(parts[1], parts[0]); // Quartz expects name, group
                
                // An existence check is made first so that an unknown key gives a 404 rather than
                // an exception from TriggerJob.
                if (!await _scheduler.CheckExists(key))
                {
                    return NotFound($"Job {jobKey} not found");
                }

                // Get job detail to log information
                var jobDetail = await _scheduler.GetJobDetail(key);
                if (jobDetail is not null)
                {
                    _logger.LogInformation("Found job: {JobKey}, Type: {JobType}", 
                        key, jobDetail.JobType.Name);
                }

                // Trigger the job
                await _scheduler.TriggerJob(key);
                
                // Quartz's TriggerJob fires the job once now, independent of its scheduled
                // triggers; success here means the firing was scheduled, not that the job
                // finished.
                _logger.LogInformation("Job {JobKey} triggered successfully", jobKey);
                return Ok($"Job {jobKey} triggered successfully");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error triggering job {JobKey}", jobKey);
                return StatusCode(500, $"Error: {ex.Message}");
            }
        }
        
        [HttpGet("list")]
        public async Task<IActionResult> ListJobs()
        {
            try
            {
                // Holds anonymous objects, which the framework serializes as JSON.
                var result = new List<object>();
                
                // Get all groups of jobs
                var groups = await _scheduler.GetJobGroupNames();
                // Walks every group and every job in each group, so the response covers all jobs
                // registered with this scheduler.
                foreach (var group in groups)
                {
                    // Get details for all jobs in the group
                    var jobKeys = await _scheduler.GetJobKeys(GroupMatcher<JobKey>.GroupEquals(group));
                    foreach (var jobKey in jobKeys)
                    {
                        var detail = await _scheduler.GetJobDetail(jobKey);
                        // A job can disappear between listing its key and reading its detail; such
                        // jobs are left out.
                        if (detail is not null)
                        {
                            var triggers = await _scheduler.GetTriggersOfJob(jobKey);
                            // NextFire is null when a trigger will not fire again, and otherwise
                            // is converted to the server's local time; trigger state is read
                            // synchronously per trigger inside the projection.
                            var triggerInfo = triggers.Select(t => new 
                            {
                                Key = t.Key.ToString(),
                                NextFire = t.GetNextFireTimeUtc()?.ToLocalTime(),
                                State = _scheduler.GetTriggerState(t.Key).Result.ToString()
                            }).ToList();
                            
                            result.Add(new
                            {
                                Key = jobKey.ToString(),
                                Type = detail.JobType.Name,
                                Description = detail.Description,
                                Triggers = triggerInfo
                            });
                        }
                    }
                }
                
                return Ok(result);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error listing jobs");
                return StatusCode(500, $"Error: {ex.Message}");
            }
        }
    }
} 
