/*
 * Turns a schedule mode and its fields into a cron string whose first three fields are seconds,
 * minutes and hours. For example, Daily mode with a DailyTime of 08:30:15 gives "15 30 8 * * ?",
 * and Monthly with dayOfMonth 5 gives "15 30 8 5 * ?". Custom mode, like any other unlisted value,
 * returns currentCron unchanged, so a hand-written expression is kept.
 */
using MelreNo.Core.Enums;

namespace MelreNo.Core.Utils;

/// <summary>
/// Builds six-field cron expressions (seconds first, '?' for day of week) that both Quartz and
/// Cronos with CronFormat.IncludeSeconds read.
/// </summary>
public static class CronBuilder
{
    public static string Build(
        ScheduleMode mode,
        int intervalSeconds,
        int intervalMinutes,
        DateTime runOnceAt,
        TimeSpan dailyTime,
        int dayOfMonth,
        int month,
        string currentCron)
    {
        var time = $"{dailyTime.Seconds} {dailyTime.Minutes} {dailyTime.Hours}";
        return mode switch
        {
            ScheduleMode.Seconds => $"*/{intervalSeconds} * * * * ?",
            ScheduleMode.Minutes => $"0 */{intervalMinutes} * * * ?",
            ScheduleMode.Daily => $"{time} * * ?",
            ScheduleMode.Monthly => $"{time} {dayOfMonth} * ?",
            ScheduleMode.Yearly => $"{time} {dayOfMonth} {month} ?",
            ScheduleMode.RunOnce =>
                $"{runOnceAt.Second} {runOnceAt.Minute} {runOnceAt.Hour} {runOnceAt.Day} {runOnceAt.Month} ?",
            _ => currentCron
        };
    }
}
