/*
 * A bindable job definition: each [ObservableProperty] field becomes a generated public property
 * that raises change notifications, so a view can edit the job directly. The fields cover the
 * job's identity and cron schedule, the server and file locations, backup, email delivery (with
 * both credential and Graph settings) and the values behind each schedule mode. Changing
 * ScheduleMode runs OnScheduleModeChanged, which puts that mode's values back to their defaults.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using MelreNo.Core.Enums;

namespace MelreNo.Core.Models;

public partial class JobDefinition : ObservableObject
{
    /// <summary>
    /// Id starts as Guid.Empty until a caller assigns one.
    /// </summary>
    [ObservableProperty] private Guid id;
    [ObservableProperty] private string name = "";
    [ObservableProperty] private JobType type;
    [ObservableProperty] private TransferDirection transferDirection = TransferDirection.Download;
    [ObservableProperty] private string cronExpression = "";
    [ObservableProperty] private bool isActive;

    [ObservableProperty] private string server = "";
    [ObservableProperty] private int port;
    [ObservableProperty] private string username = "";
    [ObservableProperty] private string password = "";
    [ObservableProperty] private string fileIn = "";
    [ObservableProperty] private string arguments = "";
    [ObservableProperty] private string fileOut = "";
    [ObservableProperty] private string directoryIn = "";
    [ObservableProperty] private string directoryOut = "";
    [ObservableProperty] private bool deleteAfterTransfer;
    [ObservableProperty] private bool backupEnabled;
    [ObservableProperty] private string backupDirectory = "";
    [ObservableProperty] private bool emailEnabled;
    [ObservableProperty] private string emailServer = "";
    [ObservableProperty] private string emailSender = "";
    [ObservableProperty] private string emailRecipient = "";
    [ObservableProperty] private bool emailOnErrorOnly;
    [ObservableProperty] private bool emailUseTls;
    [ObservableProperty] private bool emailAcceptAnyCertificate;
    [ObservableProperty] private string emailUsername = "";
    [ObservableProperty] private string emailPassword = "";
    /// <summary>
    /// Unlike TransferDirection and ScheduleMode, this gets no explicit default, so it starts at
    /// the enum's zero value.
    /// </summary>
    [ObservableProperty] private EmailTransport emailTransport;
    [ObservableProperty] private string emailGraphTenantId = "";
    [ObservableProperty] private string emailGraphClientId = "";
    [ObservableProperty] private string emailGraphClientSecret = "";

    [ObservableProperty] private ScheduleMode scheduleMode = ScheduleMode.Custom;
    /// <summary>
    /// These defaults, 30 seconds and 5 minutes, match what OnScheduleModeChanged restores for
    /// Custom, so changing one means changing the other too.
    /// </summary>
    [ObservableProperty] private int intervalSeconds = 30;
    [ObservableProperty] private int intervalMinutes = 5;
    /// <summary>
    /// The 02:00 default matches the Daily reset below.
    /// </summary>
    [ObservableProperty] private TimeSpan dailyTime = new(2, 0, 0);
    [ObservableProperty] private int dayOfMonth = 1;
    [ObservableProperty] private int month = 1;
    /// <summary>
    /// Evaluated once per instance as local time, so an instance created at 14:00 starts at 14:05;
    /// no mode change resets it.
    /// </summary>
    [ObservableProperty] private DateTime runOnceAt = DateTime.Now.AddMinutes(5);

    /// <summary>
    /// Runs from the generated ScheduleMode setter only when the mode actually changes, so
    /// reselecting the current mode keeps the entered values. It writes the properties, so a bound
    /// view sees the reset values.
    /// </summary>
    partial void OnScheduleModeChanged(ScheduleMode value)
    {
        switch (value)
        {
            case ScheduleMode.Custom: IntervalSeconds = 30; IntervalMinutes = 5; break;
            case ScheduleMode.Daily: DailyTime = new TimeSpan(2, 0, 0); break;
            case ScheduleMode.Monthly: DayOfMonth = 1; Month = 1; break;
            // Yearly and RunOnce reset nothing, so values entered under another mode stay in
            // place.
            case ScheduleMode.Yearly: break;
            case ScheduleMode.RunOnce: break;
        }
    }
}
