using MelreNo.Core.Interfaces;
using MelreNo.Jobs;
using Quartz;
using Serilog;

namespace MelreNo.Service.Jobs;

/// <summary>
/// The one Quartz job type: loads the MelreNo job named by the JobId in its JobDataMap and runs it
/// through JobRunner. A job deleted in the meantime is skipped.
/// </summary>
public class DynamicJob : IJob
{
    public const string JobIdKey = "JobId";

    private readonly ISchedulerRepository _repository;
    private readonly JobRunner _runner;

    public DynamicJob(ISchedulerRepository repository, JobRunner runner)
    {
        _repository = repository;
        _runner = runner;
    }

    public async Task Execute(IJobExecutionContext context)
    {
        var id = Guid.Parse(context.MergedJobDataMap.GetString(JobIdKey)!);
        var job = await _repository.GetJobAsync(id);
        if (job == null)
        {
            Log.Warning("Job {JobId} nicht mehr vorhanden - übersprungen", id);
            return;
        }

        await _runner.RunAsync(job, context.CancellationToken);
    }
}
