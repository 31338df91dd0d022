using MelreNo.Core.Models;

namespace MelreNo.Core.Interfaces;

public interface IJobNotificationService
{
    /// <summary>
    /// Connects and authenticates without sending anything. Failures come back as Success false.
    /// </summary>
    Task<NotificationTestResult> TestConnectionAsync(JobDefinition job, CancellationToken cancellationToken);

    Task NotifyAsync(JobDefinition job, JobExecution execution, CancellationToken cancellationToken);
}
