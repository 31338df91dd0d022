/*
 * Storage for job definitions and their run history; JobRunner records each run through
 * AddExecutionAsync, and DynamicJob loads jobs by Id.
 */
using MelreNo.Core.Models;

namespace MelreNo.Core.Interfaces;

public interface ISchedulerRepository
{
    Task<List<JobDefinition>> GetJobsAsync();
    Task<JobDefinition> GetJobAsync(Guid id);
    Task AddJobAsync(JobDefinition job);
    Task UpdateJobAsync(JobDefinition job);
    Task DeleteJobAsync(Guid id);
    Task AddExecutionAsync(JobExecution execution);
    Task<List<JobMonitorItem>> GetMonitorItemsAsync();
}
