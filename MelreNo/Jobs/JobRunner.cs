/*
 * Runs a single job from start to finish: it picks the executor for the job's type, times the run,
 * stores a JobExecution and, when configured, sends an e-mail. An executor exception becomes a
 * failed execution carrying the exception message, while a notification exception is only logged.
 * The whole run sits inside a JobRunLog run, so its log lines are written together when the handle
 * is disposed.
 */
using MelreNo.Core.Interfaces;
using MelreNo.Core.Models;
using MelreNo.Service.Helpers;
using Serilog;
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace MelreNo.Jobs
{
    /// <summary>
    /// Runs one job, records the run as a JobExecution and sends the notification. A failing job is
    /// logged and recorded, not rethrown.
    /// </summary>
    public class JobRunner
    {
        private readonly JobExecutorFactory _factory;
        private readonly ISchedulerRepository _repository;
        private readonly IJobNotificationService _notificationService;

        public JobRunner(
            JobExecutorFactory factory,
            ISchedulerRepository repository,
            IJobNotificationService notificationService)
        {
            _factory = factory;
            _repository = repository;
            _notificationService = notificationService;
        }

        public async Task RunAsync(JobDefinition job, CancellationToken cancellationToken)
        {
            // Disposed when RunAsync ends, which writes the run's held-back log events as one
            // block.
            using var run = JobRunLog.BeginRun();

            var execution = new JobExecution { JobId = job.Id, StartTime = DateTime.UtcNow };
            var stopwatch = Stopwatch.StartNew();
            Log.Information("Job {JobName} ({JobType}) gestartet", job.Name, job.Type);

            try
            {
                // A cancelled run also throws here and is recorded as a failure.
                await _factory.GetExecutor(job.Type).ExecuteAsync(job, cancellationToken);
                execution.Success = true;
                execution.Message = "OK";
                Log.Information("Job {JobName} erfolgreich beendet", job.Name);
            }
            catch (Exception ex)
            {
                execution.Success = false;
                execution.Message = ex.Message;
                Log.Error(ex, "Job {JobName} fehlgeschlagen", job.Name);
            }

            // The duration covers only the executor, not the database write or the e-mail.
            execution.DurationMs = stopwatch.ElapsedMilliseconds;
            // This call is not inside a try: if storing fails, the exception leaves RunAsync and
            // no notification is sent.
            await _repository.AddExecutionAsync(execution);

            // Mail goes out after every run when EmailOnErrorOnly is false, otherwise only after a
            // failure; with EmailOnErrorOnly true, a successful run sends nothing.
            if (job.EmailEnabled && (!job.EmailOnErrorOnly || !execution.Success))
            {
                try
                {
                    await _notificationService.NotifyAsync(job, execution, cancellationToken);
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "E-Mail-Benachrichtigung für Job {JobName} fehlgeschlagen", job.Name);
                }
            }
        }
    }
}
