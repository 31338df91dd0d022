namespace MelreNo.Core.Models;

/// <summary>
/// One run of a job. StartTime is stored in UTC.
/// </summary>
public class JobExecution
{
    public int Id { get; set; }
    public Guid JobId { get; set; }
    public DateTime StartTime { get; set; }
    public long DurationMs { get; set; }
    public bool Success { get; set; }
    public string Message { get; set; } = "";
}
