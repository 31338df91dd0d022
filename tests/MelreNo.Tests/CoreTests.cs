using Cronos;
using MelreNo.Core.Configuration;
using MelreNo.Core.Enums;
using MelreNo.Core.Models;
using MelreNo.Core.Security;
using MelreNo.Core.Services;
using MelreNo.Core.Utils;
using Microsoft.Extensions.Logging.Abstractions;

namespace MelreNo.Tests;

public class CoreTests
{
    [Theory]
    [InlineData(ScheduleMode.Seconds, "*/15 * * * * ?")]
    [InlineData(ScheduleMode.Minutes, "0 */5 * * * ?")]
    [InlineData(ScheduleMode.Daily, "15 30 7 * * ?")]
    [InlineData(ScheduleMode.Monthly, "15 30 7 3 * ?")]
    [InlineData(ScheduleMode.Yearly, "15 30 7 3 11 ?")]
    [InlineData(ScheduleMode.RunOnce, "5 4 23 24 12 ?")]
    [InlineData(ScheduleMode.Custom, "0 0 1 ? * MON")]
    public void CronBuilder_builds_six_field_expressions_for_each_mode(ScheduleMode mode, string expected)
    {
        // Inputs: 15 seconds, 5 minutes, run-once 23:04:05 on day 24 of month 12, daily 07:30:15,
        // day 3, month 11. Custom returns the given cron unchanged.
        var cron = CronBuilder.Build(mode, 15, 5, new DateTime(2027, 12, 24, 23, 4, 5),
            new TimeSpan(7, 30, 15), 3, 11, "0 0 1 ? * MON");

        Assert.Equal(expected, cron);
        // Every result must also parse with Cronos in its seconds format.
        Assert.NotNull(CronExpression.Parse(cron, CronFormat.IncludeSeconds));
    }

    [Fact]
    public void Schedule_mode_change_resets_the_mode_values_with_change_notification()
    {
        var job = new JobDefinition { ScheduleMode = ScheduleMode.Daily, DailyTime = new TimeSpan(7, 30, 0) };
        var changed = new List<string?>();
        job.PropertyChanged += (_, e) => changed.Add(e.PropertyName);

        // Changing the mode resets DayOfMonth to 1 and DailyTime to 02:00, so the 15 set in
        // between is lost.
        job.ScheduleMode = ScheduleMode.Monthly;
        job.DayOfMonth = 15;
        job.ScheduleMode = ScheduleMode.Daily;
        job.ScheduleMode = ScheduleMode.Monthly;

        Assert.Equal(1, job.DayOfMonth);
        Assert.Equal(new TimeSpan(2, 0, 0), job.DailyTime);
        Assert.Contains(nameof(JobDefinition.DailyTime), changed);
        // Exactly two DayOfMonth notifications are expected across the three mode changes and the
        // one explicit set.
        Assert.Equal(2, changed.Count(name => name == nameof(JobDefinition.DayOfMonth)));
    }

    [Theory]
    [InlineData(null)]
    [InlineData("kein|gültiges")]
    [InlineData("{machine}|2099-12-31|AAAA")]
    public void LicenseManager_refuses_missing_malformed_and_wrongly_signed_licences(string? content)
    {
        var manager = new LicenseManager(NullLogger<LicenseManager>.Instance);
        try
        {
            // Null tests a missing file; {machine} becomes this machine's name, so only the
            // signature is wrong.
            if (content != null)
                File.WriteAllText(manager.LicensePath, content.Replace("{machine}", Environment.MachineName));

            Assert.False(manager.HasValidLicense());
            Assert.Throws<InvalidOperationException>(manager.EnsureValidLicense);
        }
        finally
        {
            // File.Delete does not throw for a missing file, so the null case is covered too.
            File.Delete(manager.LicensePath);
        }
    }

    [Fact]
    public void ExecutablePolicy_allows_only_programs_below_the_programs_folder()
    {
        var paths = new PathConfiguration { BaseDirectory = TestSupport.TempDirectory() };
        var folder = Path.Combine(paths.BaseDirectory, ExecutablePolicy.ProgramsFolderName);

        Assert.True(ExecutablePolicy.IsAllowed(Path.Combine(folder, "sub", "job.sh"), paths, out var reason));
        Assert.Equal("", reason);
        // A relative path is refused.
        Assert.False(ExecutablePolicy.IsAllowed("Programme/job.sh", paths, out _));
        // A path that leaves the folder through ".." is refused.
        Assert.False(ExecutablePolicy.IsAllowed(Path.Combine(folder, "..", "job.sh"), paths, out _));
        // The programs folder itself is not an allowed program.
        Assert.False(ExecutablePolicy.IsAllowed(folder, paths, out _));
        // A sibling folder that shares the name as a prefix is refused, and the reason names the
        // folder.
        Assert.False(ExecutablePolicy.IsAllowed(folder + "2" + Path.DirectorySeparatorChar + "job.sh", paths, out reason));
        Assert.Contains(folder, reason);
    }
}
