/*
 * Runs one job; JobRunner records any exception thrown as a failed run.
 */
using MelreNo.Core.Models;

namespace MelreNo.Core.Interfaces;

public interface IJobExecutor
{
    Task ExecuteAsync(JobDefinition job, CancellationToken cancellationToken);
}
