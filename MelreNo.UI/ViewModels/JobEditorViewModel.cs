/*
 * Backs a job editing dialog by wrapping a JobDefinition, exposing its fields as bindable
 * properties, and keeping a separate set of schedule fields from which CronBuilder rebuilds the
 * job's cron expression, with the next five run times listed as a preview. Every edit to the
 * wrapped job comes back through Job_PropertyChanged, which reruns Validate, refreshes the preview
 * and forwards the change to the matching wrapper property. Validate fills an error dictionary
 * served through INotifyDataErrorInfo, and its result gates the Save command. A job must be loaded
 * through SetJob, because it copies the schedule fields while a flag holds back cron rebuilding
 * and default port changes. Passwords are held as SecureString copies until Save or a connection
 * test protects them with CryptoHelper.
 */
using System.Collections;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MelreNo.Core.Enums;
using MelreNo.Core.Models;
using MelreNo.Core.Interfaces;
using MelreNo.Core.Utils;
using MelreNo.Core.Security;
using MelreNo.Core.Configuration;
using MelreNo.Service.Helpers;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using System.Windows;
using Cronos;
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Net.Sockets;
using FluentFTP;
using System.Threading.Tasks;
using System.Threading;
using System.Net.Mail;

namespace MelreNo.UI.ViewModels
{
public partial class JobEditorViewModel : ObservableObject, INotifyDataErrorInfo
{
    // Secure storage for passwords while editing
    private SecureString? _securePassword;
    /// <summary>
    /// Pending new e-mail password; like the FTP password above, a null value means Save and the
    /// e-mail test keep the protected password already stored on the job.
    /// </summary>
    private SecureString? _secureEmailPassword;
    /// <summary>
    /// Pending Graph client secret, handled the same way: it replaces the job's stored secret only
    /// when it is not null.
    /// </summary>
    private SecureString? _secureEmailGraphSecret;

    /// <summary>
    /// Each setter stores a copy, so the caller may dispose its own SecureString afterwards;
    /// passing null clears the pending value, so the stored one is kept on save.
    /// </summary>
    public void SetSecurePassword(SecureString? secure) => _securePassword = secure?.Copy();
    public void SetSecureEmailPassword(SecureString? secure) => _secureEmailPassword = secure?.Copy();
    public void SetSecureEmailGraphSecret(SecureString? secure) => _secureEmailGraphSecret = secure?.Copy();

    /// <summary>
    /// Save uses this to look the job's Id up and then either add or update it.
    /// </summary>
    private readonly ISchedulerRepository _repository;
    /// <summary>
    /// Runs the e-mail connection test on the throwaway job built in TestEmailConnection.
    /// </summary>
    private readonly IJobNotificationService _notificationService;

    // Performance: Flag to prevent Job_PropertyChanged notifications during bulk field initialization in SetJob()
    private bool _isInitializing;

    /// <summary>
    /// Starts with a new job. The choice lists, NextRuns and the time text exist before the job is
    /// set, because setting it runs the preview and validation; SetJob then takes the schedule
    /// fields from the new job without rebuilding its cron expression.
    /// </summary>
    public JobEditorViewModel(ISchedulerRepository repository, IJobNotificationService notificationService)
    {
        _repository = repository;
        _notificationService = notificationService;

        // The choice lists hold every value of each enum in declaration order.
        ScheduleModes = Enum.GetValues<ScheduleMode>().ToList();
        JobTypes = Enum.GetValues<JobType>().ToList();
        TransferDirections = Enum.GetValues<TransferDirection>().ToList();
        // NextRuns and the time text are set on the backing fields directly, so no change handlers
        // run here.
        nextRuns = new ObservableCollection<string>();
        dailyTimeString = string.Empty;

        // A fresh Id lets Save tell this job apart from stored ones; Validate runs again
        // afterwards because the run triggered by assigning the job happened before ScheduleMode
        // and the other schedule fields were copied.
        SetJob(new JobDefinition { Id = Guid.NewGuid() });
        Validate();
    }

    /// <summary>
    /// Generated property; its change hook OnJobChanged moves the PropertyChanged subscription from
    /// the old job to the new one.
    /// </summary>
    [ObservableProperty]
    private JobDefinition job;

    // Watch for changes on the nested Job instance and re-run validation
    void Job_PropertyChanged(object? sender, PropertyChangedEventArgs? e)
    {
        // Re-run lightweight validation whenever the Job changes
        Validate();

        // A null event argument is treated as a change to anything, so the preview is refreshed as
        // well.
        if (e?.PropertyName == nameof(JobDefinition.CronExpression) || e == null)
        {
            UpdateCronNextRuns();
        }

        if (e?.PropertyName == nameof(JobDefinition.DailyTime))
        {
            // The backing field is written directly so OnDailyTimeStringChanged does not parse the
            // text back; seconds are shown only when non-zero, e.g. 07:30:00 becomes "07:30" while
            // 07:30:15 stays "07:30:15".
            dailyTimeString = Job?.DailyTime.ToString(Job.DailyTime.Seconds == 0 ? "hh\\:mm" : "hh\\:mm\\:ss") ?? string.Empty;
            OnPropertyChanged(nameof(DailyTimeString));
        }

        if (e?.PropertyName == nameof(JobDefinition.Type))
        {
            // A type change coming from the job itself applies the default port, unlike the call
            // at the end of SetJob.
            OnJobTypeChanged();
        }

        // Forwards job changes to the wrapper of the same field, so bindings on the wrapper
        // refresh even when the job was changed directly, for example by the browse commands or by
        // BuildCronPreview writing the cron expression.
        switch (e?.PropertyName)
        {
            case nameof(JobDefinition.Name):
                OnPropertyChanged(nameof(JobName));
                break;
            case nameof(JobDefinition.CronExpression):
                OnPropertyChanged(nameof(JobCronExpression));
                break;
            case nameof(JobDefinition.Server):
                OnPropertyChanged(nameof(JobServer));
                break;
            case nameof(JobDefinition.Port):
                OnPropertyChanged(nameof(JobPort));
                break;
            case nameof(JobDefinition.FileIn):
                OnPropertyChanged(nameof(JobFileIn));
                break;
            case nameof(JobDefinition.DirectoryIn):
                OnPropertyChanged(nameof(JobDirectoryIn));
                break;
            case nameof(JobDefinition.BackupDirectory):
                OnPropertyChanged(nameof(JobBackupDirectory));
                break;
            case nameof(JobDefinition.BackupEnabled):
                OnPropertyChanged(nameof(BackupEnabled));
                break;
            case nameof(JobDefinition.Arguments):
                OnPropertyChanged(nameof(JobArguments));
                break;
            case nameof(JobDefinition.TransferDirection):
                OnPropertyChanged(nameof(JobTransferDirection));
                break;
            case nameof(JobDefinition.EmailEnabled):
                OnPropertyChanged(nameof(EmailEnabled));
                OnPropertyChanged(nameof(IsEmailCertificateOptionAvailable));
                OnPropertyChanged(nameof(IsEmailSmtpOptionAvailable));
                // TestEmailConnection can execute only while EmailEnabled is true, so its enabled
                // state is refreshed here.
                NotifyEmailTestCanExecuteChanged();
                break;
            case nameof(JobDefinition.EmailTransport):
                // All flags derived from the transport are re-announced together.
                NotifyEmailTransportChanged();
                break;
            case nameof(JobDefinition.EmailGraphTenantId):
                OnPropertyChanged(nameof(JobEmailGraphTenantId));
                break;
            case nameof(JobDefinition.EmailGraphClientId):
                OnPropertyChanged(nameof(JobEmailGraphClientId));
                break;
            case nameof(JobDefinition.EmailServer):
                OnPropertyChanged(nameof(JobEmailServer));
                break;
            case nameof(JobDefinition.EmailSender):
                OnPropertyChanged(nameof(JobEmailSender));
                break;
            case nameof(JobDefinition.EmailRecipient):
                OnPropertyChanged(nameof(JobEmailRecipient));
                break;
            case nameof(JobDefinition.EmailOnErrorOnly):
                OnPropertyChanged(nameof(EmailOnErrorOnly));
                break;
            case nameof(JobDefinition.EmailUseTls):
                OnPropertyChanged(nameof(EmailUseTls));
                OnPropertyChanged(nameof(IsEmailCertificateOptionAvailable));
                break;
            case nameof(JobDefinition.EmailAcceptAnyCertificate):
                OnPropertyChanged(nameof(EmailAcceptAnyCertificate));
                break;
            case nameof(JobDefinition.EmailUsername):
                OnPropertyChanged(nameof(JobEmailUsername));
                break;
        }
    }
    /// <summary>
    /// These schedule fields reach the job only in Save; while editing, each change just rebuilds
    /// Job.CronExpression from them.
    /// </summary>
    [ObservableProperty]
    private ScheduleMode scheduleMode;

    [ObservableProperty]
    private int intervalSeconds;

    [ObservableProperty]
    private int intervalMinutes;

    [ObservableProperty]
    private DateTime runOnceAt;

    [ObservableProperty]
    private TimeSpan dailyTime;

    [ObservableProperty]
    private int dayOfMonth;

    [ObservableProperty]
    private int month;

    [ObservableProperty]
    private string dailyTimeString;

    /// <summary>
    /// UpdateCronNextRuns clears and refills this collection in place.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<string> nextRuns;

    /// <summary>
    /// Unsubscribing the old job keeps edits to a replaced job from reaching this view model; the
    /// new job is subscribed before validation runs.
    /// </summary>
    partial void OnJobChanged(JobDefinition? oldValue, JobDefinition newValue)
    {
        if (oldValue != null)
            oldValue.PropertyChanged -= Job_PropertyChanged;
        if (newValue != null)
            newValue.PropertyChanged += Job_PropertyChanged;
        Validate();
    }

    /// <summary>
    /// All visibility flags derive from ScheduleMode, so each is re-announced before the cron
    /// expression is rebuilt for the new mode.
    /// </summary>
    partial void OnScheduleModeChanged(ScheduleMode value)
    {
        OnPropertyChanged(nameof(IsSecondsVisible));
        OnPropertyChanged(nameof(IsMinutesVisible));
        OnPropertyChanged(nameof(IsDailyVisible));
        OnPropertyChanged(nameof(IsMonthlyVisible));
        OnPropertyChanged(nameof(IsYearlyVisible));
        OnPropertyChanged(nameof(IsCustomVisible));
        OnPropertyChanged(nameof(IsExecuteAtEnabled));
        OnPropertyChanged(nameof(IsDayVisible));
        OnPropertyChanged(nameof(IsTimeEnabled));

        BuildCronPreview();
    }

    /// <summary>
    /// Every schedule field change rebuilds the cron expression, except while SetJob is loading
    /// values.
    /// </summary>
    partial void OnIntervalSecondsChanged(int value) => BuildCronPreview();
    partial void OnIntervalMinutesChanged(int value) => BuildCronPreview();
    partial void OnRunOnceAtChanged(DateTime value) => BuildCronPreview();
    /// <summary>
    /// Rebuilds first, then writes the normalized text to the backing field, which avoids
    /// re-entering OnDailyTimeStringChanged.
    /// </summary>
    partial void OnDailyTimeChanged(TimeSpan value)
    {
        BuildCronPreview();
        // keep string representation in sync
        dailyTimeString = value.ToString(value.Seconds == 0 ? "hh\\:mm" : "hh\\:mm\\:ss");
        OnPropertyChanged(nameof(DailyTimeString));
    }
    partial void OnDayOfMonthChanged(int value) => BuildCronPreview();
    partial void OnMonthChanged(int value) => BuildCronPreview();

    /// <summary>
    /// Handles text typed into the time box: blank text is ignored here, a parsable value updates
    /// DailyTime, and an unparsable one leaves DailyTime unchanged and only appears as a validation
    /// error. If the parsed value equals the current DailyTime, the text is not normalized, e.g.
    /// "07:30:00" stays as typed when the time is already 07:30.
    /// </summary>
    partial void OnDailyTimeStringChanged(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return;
        if (TryParseTime(value, out var ts))
        {
            // Assigning DailyTime runs OnDailyTimeChanged, which rebuilds the cron expression and
            // rewrites this text in normalized form.
            DailyTime = ts;
        }
        Validate();
        // Runs even when parsing failed; the cron expression is then rebuilt from the unchanged
        // DailyTime.
        BuildCronPreview();
    }

    /// <summary>
    /// Each flag matches one ScheduleMode; OnScheduleModeChanged raises their change notifications.
    /// </summary>
    public bool IsSecondsVisible => ScheduleMode == ScheduleMode.Seconds;
    public bool IsMinutesVisible => ScheduleMode == ScheduleMode.Minutes;
    public bool IsDailyVisible => ScheduleMode == ScheduleMode.Daily;
    public bool IsMonthlyVisible => ScheduleMode == ScheduleMode.Monthly;
    public bool IsYearlyVisible => ScheduleMode == ScheduleMode.Yearly;
    public bool IsCustomVisible => ScheduleMode == ScheduleMode.Custom;

    // Action to close the dialog (set by View)
    public Action? CloseAction { get; set; }

    // Available choices for UI
    public List<ScheduleMode> ScheduleModes { get; private set; }
    public List<JobType> JobTypes { get; private set; }
    public List<TransferDirection> TransferDirections { get; private set; }

    /// <summary>
    /// Reads fall back to FTP when no job is loaded; writes go to the job and come back through
    /// Job_PropertyChanged, which calls OnJobTypeChanged.
    /// </summary>
    public JobType JobTypeValue
    {
        get => Job?.Type ?? JobType.FTP;
        set
        {
            if (Job == null) return;
            if (Job.Type == value) return;
            Job.Type = value;
        }
    }

    /// <summary>
    /// Falls back to Download without a job; the job's change event re-announces this property
    /// after a write.
    /// </summary>
    public TransferDirection JobTransferDirection
    {
        get => Job?.TransferDirection ?? TransferDirection.Download;
        set
        {
            if (Job == null) return;
            if (Job.TransferDirection == value) return;
            Job.TransferDirection = value;
        }
    }

    public string JobArguments
    {
        get => Job?.Arguments ?? string.Empty;
        set
        {
            if (Job == null) return;
            if (Job.Arguments == value) return;
            Job.Arguments = value;
        }
    }

    // Wizard-like visibility helpers
    public bool IsConnectionVisible => JobTypeValue == JobType.FTP || JobTypeValue == JobType.SFTP;
    /// <summary>
    /// The transfer options share the FTP/SFTP condition with the connection section.
    /// </summary>
    public bool IsTransferVisible => IsConnectionVisible;
    public bool IsExecutableVisible => JobTypeValue == JobType.Executable;
    public bool IsFileSectionVisible => IsConnectionVisible || IsExecutableVisible;
    /// <summary>
    /// Backup and Email job types count as unsupported; Validate turns that into an error, which
    /// blocks Save.
    /// </summary>
    public bool IsTypeSupported => JobTypeValue != JobType.Backup && JobTypeValue != JobType.Email;
    public bool IsTypeUnsupported => !IsTypeSupported;

    /// <summary>
    /// Empty for supported types, so the hint text disappears.
    /// </summary>
    public string UnsupportedTypeHint
    {
        get
        {
            if (!IsTypeSupported)
            {
                return $"Für den Job-Typ {JobTypeValue} existiert noch kein Executor. Der Job kann nicht gespeichert werden.";
            }

            return string.Empty;
        }
    }

    /// <summary>
    /// The labels switch to program and working directory wording for Executable jobs, because
    /// FileIn and DirectoryIn are reused there.
    /// </summary>
    public string FileInLabel => IsExecutableVisible ? "Ausführbare Datei" : "Eingangsdatei";
    public string DirectoryInLabel => IsExecutableVisible ? "Arbeitsverzeichnis" : "Eingangsverzeichnis";

    // Bindable simple properties for UI
    public string JobName
    {
        get => Job?.Name ?? string.Empty;
        // Setters of these wrappers skip equal values, write through to the job and validate; the
        // job's own change event then announces the wrapper a second time through
        // Job_PropertyChanged.
        set { if (Job == null) return; if (Job.Name == value) return; Job.Name = value; OnPropertyChanged(nameof(JobName)); Validate(); }
    }

    /// <summary>
    /// Joins NextRuns with line breaks; it has no backing field, so UpdateCronNextRuns raises its
    /// change itself.
    /// </summary>
    public string NextRunsPreview => string.Join("\n", NextRuns);

    /// <summary>
    /// Recomputes up to five upcoming runs of Job.CronExpression, and a blank expression leaves the
    /// list empty. The six-field format with seconds is tried first and the five-field standard
    /// format second. If both fail, the outer catch leaves the list empty, so an invalid expression
    /// shows no preview rather than an error.
    /// </summary>
    private void UpdateCronNextRuns()
    {
        NextRuns.Clear();
        var cron = Job?.CronExpression;
        if (string.IsNullOrWhiteSpace(cron))
        {
            OnPropertyChanged(nameof(NextRunsPreview));
            return;
        }

        try
        {
            CronExpression crontab;
            try
            {
                crontab = CronExpression.Parse(cron, CronFormat.IncludeSeconds);
            }
            catch (Exception)
            {
                crontab = CronExpression.Parse(cron, CronFormat.Standard);
            }

            // Occurrences are computed in the local time zone, starting from now, and come back in
            // UTC.
            DateTime fromUtc = DateTime.UtcNow;
            for (int i = 0; i < 5; i++)
            {
                var nextUtc = crontab.GetNextOccurrence(fromUtc, TimeZoneInfo.Local, inclusive: false);
                // Stops early when the expression has no further occurrence.
                if (!nextUtc.HasValue) break;
                // Shown in local time as day.month.year with seconds.
                NextRuns.Add(nextUtc.Value.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss"));
                // The next search starts at this hit and excludes it, so the same occurrence is
                // never listed twice and the one a second later is not skipped.
                fromUtc = nextUtc.Value;
            }
        }
        catch (Exception)
        {
        }

        OnPropertyChanged(nameof(NextRunsPreview));
    }

    public string JobCronExpression
    {
        get => Job?.CronExpression ?? string.Empty;
        set { if (Job == null) return; if (Job.CronExpression == value) return; Job.CronExpression = value; OnPropertyChanged(nameof(JobCronExpression)); Validate(); }
    }

    public string JobServer
    {
        get => Job?.Server ?? string.Empty;
        set { if (Job == null) return; if (Job.Server == value) return; Job.Server = value; OnPropertyChanged(nameof(JobServer)); Validate(); }
    }

    /// <summary>
    /// Reads 0 without a job; Validate rejects values of 0 or less for FTP and SFTP.
    /// </summary>
    public int JobPort
    {
        get => Job?.Port ?? 0;
        set { if (Job == null) return; if (Job.Port == value) return; Job.Port = value; OnPropertyChanged(nameof(JobPort)); Validate(); }
    }

    public string JobFileIn
    {
        get => Job?.FileIn ?? string.Empty;
        set { if (Job == null) return; if (Job.FileIn == value) return; Job.FileIn = value; OnPropertyChanged(nameof(JobFileIn)); Validate(); }
    }

    public string JobDirectoryIn
    {
        get => Job?.DirectoryIn ?? string.Empty;
        set { if (Job == null) return; if (Job.DirectoryIn == value) return; Job.DirectoryIn = value; OnPropertyChanged(nameof(JobDirectoryIn)); Validate(); }
    }

    public string JobBackupDirectory
    {
        get => Job?.BackupDirectory ?? string.Empty;
        set { if (Job == null) return; if (Job.BackupDirectory == value) return; Job.BackupDirectory = value; OnPropertyChanged(nameof(JobBackupDirectory)); Validate(); }
    }

    /// <summary>
    /// The backup directory is required only when this is set and the job is FTP or SFTP.
    /// </summary>
    public bool BackupEnabled
    {
        get => Job?.BackupEnabled ?? false;
        set { if (Job == null) return; if (Job.BackupEnabled == value) return; Job.BackupEnabled = value; OnPropertyChanged(nameof(BackupEnabled)); Validate(); }
    }

    /// <summary>
    /// Changing this affects both derived e-mail flags and the e-mail test command.
    /// </summary>
    public bool EmailEnabled
    {
        get => Job?.EmailEnabled ?? false;
        set { if (Job == null) return; if (Job.EmailEnabled == value) return; Job.EmailEnabled = value; OnPropertyChanged(nameof(EmailEnabled)); OnPropertyChanged(nameof(IsEmailCertificateOptionAvailable)); OnPropertyChanged(nameof(IsEmailSmtpOptionAvailable)); NotifyEmailTestCanExecuteChanged(); Validate(); }
    }

    public string JobEmailServer
    {
        get => Job?.EmailServer ?? string.Empty;
        set { if (Job == null) return; if (Job.EmailServer == value) return; Job.EmailServer = value; OnPropertyChanged(nameof(JobEmailServer)); Validate(); }
    }

    public string JobEmailSender
    {
        get => Job?.EmailSender ?? string.Empty;
        set { if (Job == null) return; if (Job.EmailSender == value) return; Job.EmailSender = value; OnPropertyChanged(nameof(JobEmailSender)); Validate(); }
    }

    public string JobEmailRecipient
    {
        get => Job?.EmailRecipient ?? string.Empty;
        set { if (Job == null) return; if (Job.EmailRecipient == value) return; Job.EmailRecipient = value; OnPropertyChanged(nameof(JobEmailRecipient)); Validate(); }
    }

    /// <summary>
    /// Not validated, because no rule reads this flag.
    /// </summary>
    public bool EmailOnErrorOnly
    {
        get => Job?.EmailOnErrorOnly ?? false;
        set { if (Job == null) return; if (Job.EmailOnErrorOnly == value) return; Job.EmailOnErrorOnly = value; OnPropertyChanged(nameof(EmailOnErrorOnly)); }
    }

    /// <summary>
    /// TLS only changes which options are shown; it is not validated.
    /// </summary>
    public bool EmailUseTls
    {
        get => Job?.EmailUseTls ?? false;
        set { if (Job == null) return; if (Job.EmailUseTls == value) return; Job.EmailUseTls = value; OnPropertyChanged(nameof(EmailUseTls)); OnPropertyChanged(nameof(IsEmailCertificateOptionAvailable)); }
    }

    /// <summary>
    /// The certificate option shows only for enabled SMTP e-mail with TLS.
    /// </summary>
    public bool IsEmailCertificateOptionAvailable => EmailEnabled && EmailUseTls && IsEmailSmtp;

    /// <summary>
    /// True for every transport other than Graph, and also when no job is loaded. The setter
    /// ignores false, so unchecking one radio button does nothing and only the checked one switches
    /// the transport.
    /// </summary>
    public bool IsEmailSmtp
    {
        get => Job?.EmailTransport != EmailTransport.Graph;
        set
        {
            if (!value)
                return;

            SetEmailTransport(EmailTransport.Smtp);
        }
    }

    public bool IsEmailGraph
    {
        get => Job?.EmailTransport == EmailTransport.Graph;
        set
        {
            if (!value)
                return;

            SetEmailTransport(EmailTransport.Graph);
        }
    }

    public bool IsEmailSmtpOptionAvailable => EmailEnabled && IsEmailSmtp;

    /// <summary>
    /// Writes the transport to the job; the job's change event then calls
    /// NotifyEmailTransportChanged, so this method does not announce the flags itself.
    /// </summary>
    private void SetEmailTransport(EmailTransport transport)
    {
        if (Job == null)
            return;

        if (Job.EmailTransport == transport)
            return;

        Job.EmailTransport = transport;
        Validate();
    }

    private void NotifyEmailTransportChanged()
    {
        OnPropertyChanged(nameof(IsEmailSmtp));
        OnPropertyChanged(nameof(IsEmailGraph));
        OnPropertyChanged(nameof(IsEmailSmtpOptionAvailable));
        OnPropertyChanged(nameof(IsEmailCertificateOptionAvailable));
    }

    public string JobEmailGraphTenantId
    {
        get => Job?.EmailGraphTenantId ?? string.Empty;
        set { if (Job == null) return; if (Job.EmailGraphTenantId == value) return; Job.EmailGraphTenantId = value; OnPropertyChanged(nameof(JobEmailGraphTenantId)); Validate(); }
    }

    public string JobEmailGraphClientId
    {
        get => Job?.EmailGraphClientId ?? string.Empty;
        set { if (Job == null) return; if (Job.EmailGraphClientId == value) return; Job.EmailGraphClientId = value; OnPropertyChanged(nameof(JobEmailGraphClientId)); Validate(); }
    }

    /// <summary>
    /// Any exception from refreshing the command state is swallowed, so the property change still
    /// completes.
    /// </summary>
    private void NotifyEmailTestCanExecuteChanged()
    {
        try { TestEmailConnectionCommand.NotifyCanExecuteChanged(); } catch { }
    }

    public bool EmailAcceptAnyCertificate
    {
        get => Job?.EmailAcceptAnyCertificate ?? false;
        set { if (Job == null) return; if (Job.EmailAcceptAnyCertificate == value) return; Job.EmailAcceptAnyCertificate = value; OnPropertyChanged(nameof(EmailAcceptAnyCertificate)); }
    }

    public string JobEmailUsername
    {
        get => Job?.EmailUsername ?? string.Empty;
        set { if (Job == null) return; if (Job.EmailUsername == value) return; Job.EmailUsername = value; OnPropertyChanged(nameof(JobEmailUsername)); Validate(); }
    }

    /// <summary>
    /// Refreshes everything that depends on the job type. SetJob passes false, so loading a job
    /// never rewrites its stored port.
    /// </summary>
    private void OnJobTypeChanged(bool applyDefaultPort = true)
    {
        if (applyDefaultPort)
        {
            ApplyDefaultPortForType();
        }

        OnPropertyChanged(nameof(JobTypeValue));
        OnPropertyChanged(nameof(IsConnectionVisible));
        OnPropertyChanged(nameof(IsTransferVisible));
        OnPropertyChanged(nameof(IsExecutableVisible));
        OnPropertyChanged(nameof(IsFileSectionVisible));
        OnPropertyChanged(nameof(IsTypeSupported));
        OnPropertyChanged(nameof(IsTypeUnsupported));
        OnPropertyChanged(nameof(UnsupportedTypeHint));
        OnPropertyChanged(nameof(FileInLabel));
        OnPropertyChanged(nameof(DirectoryInLabel));

        // Notify UI command canexecute changes when type changes
        try { TestConnectionCommand.NotifyCanExecuteChanged(); } catch { }
    }

    /// <summary>
    /// Applies the protocol default port only when the port is unset or still sits on the other
    /// protocol's default, so a custom port survives a type change. For example, an FTP job on 21
    /// switched to SFTP gets 22, one on 2121 keeps 2121, and a switch to Executable keeps whatever
    /// port there was. Returns while SetJob is loading.
    /// </summary>
    private void ApplyDefaultPortForType()
    {
        if (Job == null || _isInitializing)
        {
            return;
        }

        if (Job.Port > 0 && Job.Port != 21 && Job.Port != 22)
        {
            return;
        }

        // Writing Job.Port raises the job's change event, which announces JobPort and revalidates.
        Job.Port = JobTypeValue switch
        {
            JobType.FTP => 21,
            JobType.SFTP => 22,
            _ => Job.Port
        };
    }

    /// <summary>
    /// Only Daily mode enables the execute-at field, while the time field is enabled for Daily,
    /// Monthly and Yearly; Validate checks the time text only in those three modes.
    /// </summary>
    public bool IsExecuteAtEnabled => IsDailyVisible;

    public bool IsDayVisible => IsMonthlyVisible || IsYearlyVisible;

    public bool IsTimeEnabled => IsDailyVisible || IsMonthlyVisible || IsYearlyVisible;

    /// <summary>
    /// Accepts only a bare address. MailAddress also parses forms with a display name, but then
    /// Address differs from the input and the check fails. The comparison ignores case and
    /// surrounding spaces. Callers reject blank values before calling, since only FormatException
    /// is caught.
    /// </summary>
    private static bool IsValidEmailAddress(string value)
    {
        try
        {
            var parsed = new MailAddress(value.Trim());
            return string.Equals(parsed.Address, value.Trim(), StringComparison.OrdinalIgnoreCase);
        }
        catch (FormatException)
        {
            return false;
        }
    }

    /// <summary>
    /// Tries hours:minutes:seconds first, then hours:minutes, with literal colons and invariant
    /// culture, so "07:30" and "07:30:15" parse while "07.30" does not.
    /// </summary>
    private bool TryParseTime(string? s, out TimeSpan result)
    {
        result = TimeSpan.Zero;
        if (string.IsNullOrWhiteSpace(s)) return false;
        var formats = new[] { "hh\\:mm\\:ss", "hh\\:mm" };
        return TimeSpan.TryParseExact(s, formats, CultureInfo.InvariantCulture, out result);
    }

    /// <summary>
    /// Loads a job into the editor. The flag set first stops each schedule assignment below from
    /// rebuilding the cron expression from half-copied values, and it blocks default-port changes.
    /// Once all seven fields are copied, one rebuild runs and every wrapper property is announced,
    /// so the form shows the new job.
    /// </summary>
    public void SetJob(JobDefinition existingJob)
    {
        _isInitializing = true;
        // Assigning Job moves the event subscription and validates, before the schedule fields are
        // copied.
        Job = existingJob;

        ScheduleMode = Job.ScheduleMode;
        IntervalSeconds = Job.IntervalSeconds;
        IntervalMinutes = Job.IntervalMinutes;
        RunOnceAt = Job.RunOnceAt;
        // DailyTime updates the time text through OnDailyTimeChanged only when the value differs
        // from the current one.
        DailyTime = Job.DailyTime;
        DayOfMonth = Job.DayOfMonth;
        Month = Job.Month;
        _isInitializing = false;

        // The single rebuild after loading; it rewrites Job.CronExpression whenever CronBuilder
        // yields a different string for the loaded fields.
        BuildCronPreview();

        OnPropertyChanged(nameof(Job));
        OnPropertyChanged(nameof(JobName));
        OnPropertyChanged(nameof(JobCronExpression));
        OnPropertyChanged(nameof(JobServer));
        OnPropertyChanged(nameof(JobPort));
        OnPropertyChanged(nameof(JobFileIn));
        OnPropertyChanged(nameof(JobDirectoryIn));
        OnPropertyChanged(nameof(JobBackupDirectory));
        OnPropertyChanged(nameof(BackupEnabled));
        OnPropertyChanged(nameof(JobArguments));
        OnPropertyChanged(nameof(JobTransferDirection));
        OnPropertyChanged(nameof(EmailEnabled));
        OnPropertyChanged(nameof(JobEmailServer));
        OnPropertyChanged(nameof(JobEmailSender));
        OnPropertyChanged(nameof(JobEmailRecipient));
        OnPropertyChanged(nameof(EmailOnErrorOnly));
        OnPropertyChanged(nameof(EmailUseTls));
        OnPropertyChanged(nameof(EmailAcceptAnyCertificate));
        OnPropertyChanged(nameof(IsEmailCertificateOptionAvailable));
        OnPropertyChanged(nameof(JobEmailUsername));
        OnPropertyChanged(nameof(JobEmailGraphTenantId));
        OnPropertyChanged(nameof(JobEmailGraphClientId));
        NotifyEmailTransportChanged();
        NotifyEmailTestCanExecuteChanged();

        // Passing false keeps the loaded port unchanged while the type-dependent flags and the
        // test command refresh.
        OnJobTypeChanged(applyDefaultPort: false);
    }

    /// <summary>
    /// Rebuilds Job.CronExpression from the schedule fields, passing the current expression as the
    /// last argument, then refreshes the run preview. Does nothing while SetJob is loading or when
    /// no job is set. If the expression changes, the job's event also validates and refreshes the
    /// preview, so the preview may be computed twice.
    /// </summary>
    private void BuildCronPreview()
    {
        if (_isInitializing)
            return;

        if (Job == null) return;

        Job.CronExpression = CronBuilder.Build(
            ScheduleMode,
            IntervalSeconds,
            IntervalMinutes,
            RunOnceAt,
            DailyTime,
            DayOfMonth,
            Month,
            Job.CronExpression);

        // Re-announces Job so that bindings going through Job paths refresh.
        OnPropertyChanged(nameof(Job));
        try { UpdateCronNextRuns(); } catch { }
    }

    /// <summary>
    /// Enabled while CanSave holds; Validate refreshes that state after each run.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanSave))]
    private async Task Save()
    {
        try
        {
            // The schedule fields are copied to the job only here, and the cron expression is
            // built once more from them, so the saved expression matches the saved fields.
            Job.ScheduleMode = ScheduleMode;
            Job.IntervalSeconds = IntervalSeconds;
            Job.IntervalMinutes = IntervalMinutes;
            Job.RunOnceAt = RunOnceAt;
            Job.DailyTime = DailyTime;
            Job.DayOfMonth = DayOfMonth;
            Job.Month = Month;

            Job.CronExpression = CronBuilder.Build(
                ScheduleMode,
                IntervalSeconds,
                IntervalMinutes,
                RunOnceAt,
                DailyTime,
                DayOfMonth,
                Month,
                Job.CronExpression);

            // Each secret is replaced only when a new value was entered; otherwise the protected
            // value already on the job is saved unchanged.
            if (_securePassword != null)
            {
                var plain = SecureStringToString(_securePassword);
                Job.Password = CryptoHelper.ProtectString(plain);
            }

            if (_secureEmailPassword != null)
            {
                var plain = SecureStringToString(_secureEmailPassword);
                Job.EmailPassword = CryptoHelper.ProtectString(plain);
            }

            if (_secureEmailGraphSecret != null)
            {
                var plain = SecureStringToString(_secureEmailGraphSecret);
                Job.EmailGraphClientSecret = CryptoHelper.ProtectString(plain);
            }

            // Entscheide, ob update oder add
            var existing = await _repository.GetJobAsync(Job.Id);
            // A job whose Id is not found is added; any other job is updated.
            if (existing == null)
            {
                await _repository.AddJobAsync(Job);
            }
            else
            {
                await _repository.UpdateJobAsync(Job);
            }

            // The dialog closes only after a successful save; on any exception the full exception
            // text is shown and the dialog stays open.
            MessageBox.Show("Job gespeichert", "MelreNo", MessageBoxButton.OK, MessageBoxImage.Information);
            CloseAction?.Invoke();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.ToString(), "Fehler", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// True when the last Validate run found no errors.
    /// </summary>
    public bool CanSave() => !HasErrors;

    /// <summary>
    /// Returns the newly entered FTP password if there is one, otherwise the decrypted stored
    /// password; only the FTP connection test uses it.
    /// </summary>
    private string? ResolvePlainPassword()
    {
        if (_securePassword != null)
        {
            return SecureStringToString(_securePassword);
        }
        // Fallback: try decrypt existing stored password
        return CryptoHelper.UnprotectString(Job.Password);
    }

    // Convert SecureString to plain string safely
    private string SecureStringToString(SecureString? s)
    {
        // The secure text is copied into an unmanaged BSTR to build the result, and the finally
        // block zeroes and frees that copy even when the conversion throws.
        if (s == null) return string.Empty;
        IntPtr ptr = IntPtr.Zero;
        try
        {
            ptr = Marshal.SecureStringToBSTR(s);
            return Marshal.PtrToStringBSTR(ptr) ?? string.Empty;
        }
        finally
        {
            if (ptr != IntPtr.Zero) Marshal.ZeroFreeBSTR(ptr);
        }
    }

    [RelayCommand]
    private void Cancel() => CloseAction?.Invoke();

    /// <summary>
    /// The command is enabled only for FTP and SFTP jobs; the checks below repeat that condition
    /// and also stop on a missing job or server.
    /// </summary>
    [RelayCommand(CanExecute = nameof(IsConnectionVisible))]
    private async Task TestConnection()
    {
        if (Job == null)
        {
            MessageBox.Show("Kein Job geladen", "Test Verbindung", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (!IsConnectionVisible)
        {
            MessageBox.Show($"Ein Verbindungstest ist für den Job-Typ {Job.Type} nicht verfügbar.", "Test Verbindung", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (string.IsNullOrWhiteSpace(Job.Server))
        {
            MessageBox.Show("Server ist leer", "Test Verbindung", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The 8-second limit applies to the FTP connect; the SFTP branch uses its own 5-second
        // wait.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(8));

        try
        {
            if (Job.Type == JobType.FTP)
            {
                // A port of 0 or less falls back to 21; the test connects with the job's user and
                // password, then disconnects.
                var port = Job.Port <= 0 ? 21 : Job.Port;
                using var client = new AsyncFtpClient(Job.Server, Job.Username, ResolvePlainPassword(), port);

                await client.Connect(cts.Token);
                await client.Disconnect();

                MessageBox.Show($"FTP-Verbindung erfolgreich zu {Job.Server}:{port}", "Test Verbindung", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // SFTP: use a raw TCP port check (no auth attempt)
            var sftpPort = Job.Port <= 0 ? 22 : Job.Port;
            // Given the check above, any non-FTP job that reaches this point is SFTP, and only the
            // TCP port is tested.
            using (var tcpSftp = new TcpClient())
            {
                var connectTaskSftp = tcpSftp.ConnectAsync(Job.Server, sftpPort);
                // Races the connect against a 5-second delay; if the delay finishes first, a
                // timeout message is shown and the method returns.
                var completedSftp = await Task.WhenAny(connectTaskSftp, Task.Delay(TimeSpan.FromSeconds(5), cts.Token));
                if (completedSftp != connectTaskSftp)
                {
                    MessageBox.Show($"Verbindung zu {Job.Server}:{sftpPort} timed out", "Test Verbindung", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Ensure any exception from the connect task is propagated
                await connectTaskSftp;

                MessageBox.Show($"SFTP-Port erreichbar: {Job.Server}:{sftpPort} (ohne Anmeldung geprüft)", "Test Verbindung", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
        catch (OperationCanceledException)
        {
            // Handles cancellation by the 8-second token during the FTP connect.
            MessageBox.Show("Verbindung abgebrochen (Timeout)", "Test Verbindung", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Verbindung fehlgeschlagen: " + ex.Message, "Test Verbindung", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Tests the e-mail settings currently in the editor, saved or not, without changing the stored
    /// job.
    /// </summary>
    [RelayCommand(CanExecute = nameof(EmailEnabled))]
    private async Task TestEmailConnection()
    {
        if (Job == null)
        {
            MessageBox.Show("Kein Job geladen", "Test Email-Verbindung", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Only identity and e-mail connection fields are copied, with EmailEnabled forced on. New
        // secrets are protected the same way Save does it, so the service reads them like stored
        // ones. Sender and recipient are not copied.
        var testJob = new JobDefinition
        {
            Id = Job.Id,
            Name = Job.Name,
            EmailEnabled = true,
            EmailTransport = Job.EmailTransport,
            EmailGraphTenantId = Job.EmailGraphTenantId,
            EmailGraphClientId = Job.EmailGraphClientId,
            EmailGraphClientSecret = _secureEmailGraphSecret != null
                ? CryptoHelper.ProtectString(SecureStringToString(_secureEmailGraphSecret))
                : Job.EmailGraphClientSecret,
            EmailServer = Job.EmailServer,
            EmailUseTls = Job.EmailUseTls,
            EmailAcceptAnyCertificate = Job.EmailAcceptAnyCertificate,
            EmailUsername = Job.EmailUsername,
            EmailPassword = _secureEmailPassword != null
                ? CryptoHelper.ProtectString(SecureStringToString(_secureEmailPassword))
                : Job.EmailPassword
        };

        // No cancellation token is passed, so the wait ends only when the service returns.
        var result = await _notificationService.TestConnectionAsync(testJob, CancellationToken.None);
        MessageBox.Show(
            result.Success ? result.Message : "Verbindung fehlgeschlagen: " + result.Message,
            "Test Email-Verbindung",
            MessageBoxButton.OK,
            result.Success ? MessageBoxImage.Information : MessageBoxImage.Error);
    }

    /// <summary>
    /// Browse results go straight to the job; its change event announces the wrapper and
    /// revalidates.
    /// </summary>
    [RelayCommand]
    private void BrowseFileIn()
    {
        var dlg = new Microsoft.Win32.OpenFileDialog();
        // Only Executable jobs get a program filter; other types use the dialog's default filter.
        if (IsExecutableVisible)
        {
            dlg.Filter = "Programme und Skripte|*.exe;*.bat;*.cmd;*.ps1|Alle Dateien|*.*";
        }

        if (dlg.ShowDialog() == true)
        {
            Job.FileIn = dlg.FileName;
        }
    }

    [RelayCommand]
    private void BrowseDirectoryIn()
    {
        // Uses the Windows Forms folder dialog; cancelling leaves DirectoryIn unchanged.
        using var dialog = new System.Windows.Forms.FolderBrowserDialog();
        if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
        {
            Job.DirectoryIn = dialog.SelectedPath;
        }
    }

    /// <summary>
    /// Same pattern as BrowseDirectoryIn, for the backup folder.
    /// </summary>
    [RelayCommand]
    private void BrowseBackupDirectory()
    {
        using var dialog = new System.Windows.Forms.FolderBrowserDialog();
        if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
        {
            Job.BackupDirectory = dialog.SelectedPath;
        }
    }

    #region INotifyDataErrorInfo
    /// <summary>
    /// Any key left in the dictionary counts as an error, because Validate stores only keys with at
    /// least one message.
    /// </summary>
    public bool HasErrors => _errors.Any();

    public event EventHandler<DataErrorsChangedEventArgs>? ErrorsChanged;

    /// <summary>
    /// A null or empty name returns all messages in one flat list; an unknown name returns an empty
    /// array.
    /// </summary>
    public IEnumerable GetErrors(string? propertyName)
    {
        if (string.IsNullOrEmpty(propertyName))
            return _errors.Values.SelectMany(x => x).ToList();

        return _errors.TryGetValue(propertyName, out var list) ? list : Array.Empty<string>();
    }

    /// <summary>
    /// Keyed by view model property names such as JobServer, so bindings to those properties show
    /// the messages.
    /// </summary>
    private readonly Dictionary<string, List<string>> _errors = new();

    /// <summary>
    /// Rebuilds all errors from scratch on each call. It first raises ErrorsChanged for every key
    /// that had errors before, so cleared fields drop their messages, then for every key that has
    /// errors now; a key in both sets is announced twice. Finally it refreshes the Save command's
    /// enabled state.
    /// </summary>
    private void Validate()
    {
        // Sammle die bisherigen Fehlerschlüssel, damit wir für entfernte Properties Notifications feuern können
        var previousProperties = _errors.Keys.ToList();

        var newErrors = new Dictionary<string, List<string>>();

        // Creates the list on the first use of a key, so later messages for that key append to it.
        void AddError(string prop, string msg)
        {
            if (!newErrors.ContainsKey(prop)) newErrors[prop] = new List<string>();
            newErrors[prop].Add(msg);
        }

        if (Job == null)
        {
            // With no job loaded, the error goes under JobName so the form still shows it.
            AddError("JobName", "Job ist null");
        }
        else
        {
            if (string.IsNullOrWhiteSpace(Job.Name)) AddError("JobName", "Name ist erforderlich");

            if (string.IsNullOrWhiteSpace(Job.CronExpression))
                AddError("JobCronExpression", "Cron-Ausdruck ist erforderlich");

            // This error keeps Backup and Email jobs from being saved.
            if (!IsTypeSupported)
                AddError("JobTypeValue", $"Job-Typ {Job.Type} wird derzeit nicht unterstützt");

            if (Job.Type == JobType.FTP || Job.Type == JobType.SFTP)
            {
                if (string.IsNullOrWhiteSpace(Job.Server)) AddError("JobServer", "Server ist erforderlich für FTP/SFTP");
                if (Job.Port <= 0) AddError("JobPort", "Port muss größer 0 sein");
                // Either a file or a directory satisfies the transfer rule; when both are blank,
                // both fields are marked.
                if (string.IsNullOrWhiteSpace(Job.FileIn) && string.IsNullOrWhiteSpace(Job.DirectoryIn))
                {
                    AddError("JobFileIn", "FileIn oder DirectoryIn erforderlich für Transfer");
                    AddError("JobDirectoryIn", "FileIn oder DirectoryIn erforderlich für Transfer");
                }
            }

            // Executable type should have a file path
            if (Job.Type == JobType.Executable)
            {
                if (string.IsNullOrWhiteSpace(Job.FileIn))
                {
                    AddError("JobFileIn", "Pfad zur ausführbaren Datei ist erforderlich");
                }
                else
                {
                    // Executable paths must also pass ExecutablePolicy against a path
                    // configuration that is created anew on every validation, and its message is
                    // shown as it comes back.
                    if (!ExecutablePolicy.IsAllowed(Job.FileIn, PathConfiguration.Create(), out var policyError))
                    {
                        AddError("JobFileIn", policyError);
                    }
                }
            }

            // Checked only for FTP and SFTP, since the backup fields belong to the transfer
            // section.
            if (IsTransferVisible && Job.BackupEnabled && string.IsNullOrWhiteSpace(Job.BackupDirectory))
                AddError("JobBackupDirectory", "Backup-Verzeichnis ist erforderlich wenn Backup aktiviert");

            if (Job.EmailEnabled)
            {
                // Graph needs a tenant ID and a client ID that parses as a GUID after trimming;
                // any other transport needs a server. Sender and recipient are checked for both
                // transports.
                if (Job.EmailTransport == EmailTransport.Graph)
                {
                    if (string.IsNullOrWhiteSpace(Job.EmailGraphTenantId))
                        AddError("JobEmailGraphTenantId", "Tenant-ID ist erforderlich");

                    if (string.IsNullOrWhiteSpace(Job.EmailGraphClientId))
                        AddError("JobEmailGraphClientId", "Client-ID ist erforderlich");
                    else if (!Guid.TryParse(Job.EmailGraphClientId.Trim(), out _))
                        AddError("JobEmailGraphClientId", "Client-ID ist keine GUID");
                }
                else if (string.IsNullOrWhiteSpace(Job.EmailServer))
                {
                    AddError("JobEmailServer", "Server ist erforderlich");
                }
                if (string.IsNullOrWhiteSpace(Job.EmailSender))
                    AddError("JobEmailSender", "Absender ist erforderlich");
                else if (!IsValidEmailAddress(Job.EmailSender))
                    AddError("JobEmailSender", "Absender ist ungültig");

                if (string.IsNullOrWhiteSpace(Job.EmailRecipient))
                    AddError("JobEmailRecipient", "Empfänger ist erforderlich");
                else if (!IsValidEmailAddress(Job.EmailRecipient))
                    AddError("JobEmailRecipient", "Empfänger ist ungültig");
            }

            // Validate daily time only for modes that use it
            if (IsTimeEnabled)
            {
                // The time text is checked rather than DailyTime, so an unparsable entry shows an
                // error even though DailyTime kept its last valid value.
                if (string.IsNullOrWhiteSpace(DailyTimeString) || !TryParseTime(DailyTimeString, out _))
                {
                    AddError("DailyTimeString", "Ungültiges Zeitformat. Erwartet HH:mm oder HH:mm:ss");
                }
            }
        }

        // Ersetze die Fehlermenge und benachrichtige Änderungen
        _errors.Clear();

        // Notify previously existing error keys that may no longer have errors
        foreach (var prop in previousProperties)
        {
            ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(prop));
        }

        // The first round of handlers sees an empty dictionary, so those bindings clear; the
        // second round runs after the new errors are stored.
        foreach (var kv in newErrors)
        {
            _errors[kv.Key] = kv.Value;
        }

        // Notify for new/changed keys
        foreach (var key in _errors.Keys.ToList())
        {
            ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(key));
        }

        // Any exception from refreshing the Save command state is swallowed.
        try
        {
            SaveCommand.NotifyCanExecuteChanged();
        }
        catch { }
    }
    #endregion
}
}
