namespace MelreNo.Core.Enums;

/// <summary>
/// No member has the value 0: it was the old 'Once' mode, which DatabaseSchemaUpdater rewrites to
/// Custom (5).
/// </summary>
public enum ScheduleMode
{
    Seconds = 1,
    Minutes = 2,
    Daily = 3,
    Monthly = 4,
    Custom = 5,
    Yearly = 6,
    RunOnce = 7
}
