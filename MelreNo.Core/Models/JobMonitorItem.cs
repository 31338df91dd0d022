namespace MelreNo.Core.Models;

/// <summary>
/// One row of the job monitor: the job and its newest run. LastRun and NextRun are local times.
/// </summary>
public class JobMonitorItem
{
    public Guid JobId { get; set; }
    public string Name { get; set; } = "";
    public string Type { get; set; } = "";
    public string CronExpression { get; set; } = "";
    public bool IsActive { get; set; }
    public DateTime? LastRun { get; set; }
    public DateTime? NextRun { get; set; }
    public bool LastSuccess { get; set; }
    public long DurationMs { get; set; }
    public string Status { get; set; } = "";
    public string Message { get; set; } = "";
}
