/*
 * Backs the main window of a job scheduler UI. It shows job monitor rows from the repository, the
 * last lines of today's service log file, and the state of the Windows service named
 * MelreNoService, and it reloads all three every ten seconds and once at construction. Commands
 * start and stop that service, open a JobEditorWindow to create or edit a job, delete a job after
 * confirmation, or run a job directly in this process through JobRunner, and each of them ends
 * with a full refresh. SelectedJob is the state most commands read, and every reload restores it
 * by JobId. Bound collections are only changed through the application's Dispatcher.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MelreNo.Core.Configuration;
using MelreNo.Core.Interfaces;
using MelreNo.Core.Models;
using MelreNo.UI.Views;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using MelreNo.Jobs;

using MelreNo.Service.Configuration;

namespace MelreNo.UI.ViewModels;

public partial class MainViewModel : ObservableObject
{
    private readonly IServiceProvider _serviceProvider;
    private readonly ISchedulerRepository _repository;
    private readonly DispatcherTimer _refreshTimer;

    public MainViewModel(
        IServiceProvider serviceProvider,
        ISchedulerRepository repository)
    {
        // Makes sure the data, log and database folders exist before any refresh tries to read the
        // log file or the repository.
        var paths = PathConfiguration.Create();

        Directory.CreateDirectory(paths.BaseDirectory);
        Directory.CreateDirectory(paths.LogDirectory);
        Directory.CreateDirectory(Path.GetDirectoryName(paths.DatabasePath)!);

        // Assigns the backing field, not the generated property, so OnDebugLoggingChanged does not
        // run here and the loaded setting is not applied or saved again at startup.
        debugLogging = LoggingConfiguration.IsDebugEnabled;

        _serviceProvider =
            serviceProvider;

        _repository =
            repository;

        _refreshTimer =
            new DispatcherTimer();

        _refreshTimer.Interval =
            TimeSpan.FromSeconds(10);

        // A DispatcherTimer raises Tick on the UI thread, so each refresh starts on the thread
        // that owns the bound collections.
        _refreshTimer.Tick +=
            RefreshTimer_Tick;

        _refreshTimer.Start();

        // The constructor does not wait for this first load. RefreshAsync catches and logs its own
        // exceptions, so a failing first load does not stop construction.
        InitializeAsync();
    }

    [ObservableProperty]
    private ObservableCollection<JobMonitorItem>
        monitorItems =
            new();

    [ObservableProperty]
    private JobMonitorItem?
        selectedJob;

    [ObservableProperty]
    private ObservableCollection<string>
        logs = new();

    [ObservableProperty]
    private ObservableCollection<string>
        filteredLogs = new();

    [ObservableProperty]
    private string logFilter = "";

    partial void OnLogFilterChanged(
        string value)
    {
        ApplyLogFilter();
    }

    [ObservableProperty]
    private bool serviceRunning;

    [ObservableProperty]
    private string serviceStatusText =
        "Unbekannt";

    private async void RefreshTimer_Tick(
        object? sender,
        EventArgs e)
    {
        await RefreshAsync();
    }

    private async Task InitializeAsync()
    {
        await RefreshAsync();
    }

    /// <summary>
    /// Runs the three loads in a fixed order. The first exception is logged and skips the remaining
    /// steps for this cycle, and the next timer tick tries all three again.
    /// </summary>
    private async Task RefreshAsync()
    {
        try
        {
            await LoadMonitorAsync();

            LoadLogFile();

            RefreshServiceStatus();
        }
        catch (Exception ex)
        {
            Log.Error(
                ex,
                "RefreshAsync Fehler");
        }
    }

    /// <summary>
    /// Any exception while reading the status falls back to "not running" and "Unbekannt", so the
    /// view never keeps a stale Running state after an error.
    /// </summary>
    private void RefreshServiceStatus()
    {
        try
        {
            using var service =
                new ServiceController(
                    "MelreNoService");

            ServiceRunning =
                service.Status ==
                ServiceControllerStatus.Running;

            ServiceStatusText =
                service.Status.ToString();
        }
        catch
        {
            ServiceRunning = false;
            ServiceStatusText = "Unbekannt";
        }
    }

    [RelayCommand]
    private async Task StartService()
    {
        try
        {
            using var service =
                new ServiceController(
                    "MelreNoService");

            if (service.Status ==
                ServiceControllerStatus.Running)
            {
                return;
            }

            // Start and WaitForStatus block for up to 60 seconds, so they run on a worker thread
            // to keep the window responsive. A timeout throws out of WaitForStatus and reaches the
            // catch below.
            await Task.Run(() =>
            {
                service.Start();

                service.WaitForStatus(
                    ServiceControllerStatus.Running,
                    TimeSpan.FromSeconds(60));
            });

            RefreshServiceStatus();

            await RefreshAsync();
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex.ToString());
            MessageBox.Show(ex.ToString());
        }
    }

    [RelayCommand]
    private async Task StopService()
    {
        try
        {
            using var service =
                new ServiceController(
                    "MelreNoService");

            // Only a service that is currently Running is stopped. Any other state, such as
            // StartPending, returns without doing anything.
            if (service.Status !=
                ServiceControllerStatus.Running)
            {
                return;
            }

            await Task.Run(() =>
            {
                // This inner catch keeps a failed stop inside the worker task, so the status
                // refresh below still runs and shows whatever state the service ended up in.
                try
                {
                    service.Stop();

                    service.WaitForStatus(
                        ServiceControllerStatus.Stopped,
                        TimeSpan.FromSeconds(60));
                }
                catch (Exception ex)
                {
                    Log.Error(
                        ex,
                        "Fehler beim Stoppen des Dienstes");

                    MessageBox.Show(
                        "Fehler beim Stoppen des Dienstes");
                }
            });

            RefreshServiceStatus();

            await RefreshAsync();
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex.ToString());
            MessageBox.Show(ex.ToString());
        }
    }

    [RelayCommand]
    private async Task CreateJob()
    {
        try
        {
            // A new editor view model is resolved from the container each time, and the list is
            // refreshed after the modal dialog closes, whether or not anything was saved.
            var form =
                _serviceProvider
                .GetRequiredService<JobEditorViewModel>();

            var window =
                new JobEditorWindow(form);

            window.ShowDialog();

            await RefreshAsync();
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex.ToString());
            MessageBox.Show(ex.ToString());
        }
    }

    [RelayCommand]
    private async Task EditJob()
    {
        if (SelectedJob is null)
        {
            return;
        }

        try
        {
            // The job is read from the repository again by id, instead of being taken from the
            // monitor row, so the editor gets the stored job.
            var job =
                await _repository
                .GetJobAsync(
                    SelectedJob.JobId);

            if (job is null)
            {
                Log.Error("Job nicht gefunden");

                MessageBox.Show(
                    "Job nicht gefunden");

                return;
            }

            var form =
                _serviceProvider
                .GetRequiredService<JobEditorViewModel>();

            form.SetJob(job);

            var window =
                new JobEditorWindow(form);

            window.ShowDialog();

            await RefreshAsync();
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex.ToString());
            MessageBox.Show(ex.ToString());
        }
    }

    [RelayCommand]
    private async Task DeleteJob()
    {
        if (SelectedJob is null)
        {
            return;
        }

        // The confirmation is shown before the try block. Any answer other than Yes, including
        // closing the box, leaves the job untouched.
        var result =
            MessageBox.Show(
                $"Job '{SelectedJob.Name}' löschen?",
                "MelreNo",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

        if (result != MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            await _repository
                .DeleteJobAsync(
                    SelectedJob.JobId);

            await RefreshAsync();
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex.ToString());
            MessageBox.Show(ex.ToString());
        }
    }

    [RelayCommand]
    private async Task RunNow()
    {
        if (SelectedJob is null)
        {
            return;
        }

        try
        {
            // A job that no longer exists is skipped silently, unlike EditJob, which reports it.
            var job =
                await _repository
                .GetJobAsync(
                    SelectedJob.JobId);

            if (job is null)
            {
                return;
            }

            var runner =
                _serviceProvider
                .GetRequiredService<JobRunner>();

            // The job runs inside the UI process with no cancellation, and the refresh waits until
            // the run finishes.
            await runner.RunAsync(
                job,
                CancellationToken.None);

            await RefreshAsync();
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex.ToString());
            MessageBox.Show(ex.ToString());
        }
    }

    private async Task LoadMonitorAsync()
    {
        var items =
            await _repository
            .GetMonitorItemsAsync();

        // ObservableCollection changes must happen on the UI thread, so the rows are replaced
        // inside a Dispatcher call. The collection is emptied and refilled rather than replaced,
        // so bindings keep the same instance.
        await Application.Current.Dispatcher
            .InvokeAsync(() =>
            {
                // The selected id is captured before Clear, because clearing removes the selected
                // row from the collection.
                var selectedId =
                    SelectedJob?.JobId;

                MonitorItems.Clear();

                foreach (var item in items)
                {
                    MonitorItems.Add(item);
                }

                if (selectedId.HasValue)
                {
                    // The selection is restored to the new row with the same JobId. If that job is
                    // gone, FirstOrDefault returns null and the selection is cleared.
                    SelectedJob =
                        MonitorItems
                        .FirstOrDefault(x =>
                            x.JobId ==
                                selectedId.Value);
                }
            });
    }

    [RelayCommand]
    private void OpenLogFile()
    {
        try
        {
            var file = GetCurrentLogFile();

            if (!File.Exists(file))
            {
                MessageBox.Show(
                    "Keine Logdatei für heute vorhanden.",
                    "MelreNo",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                return;
            }

            Process.Start(
                new ProcessStartInfo(
                    "notepad.exe",
                    $"\"{file}\"")
                {
                    UseShellExecute = true
                });
        }
        catch (Exception ex)
        {
            Log.Error(
                ex,
                "OpenLogFile Fehler");

            MessageBox.Show(
                ex.ToString(),
                "Fehler",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    private void LoadLogFile()
    {
        try
        {
            // If no log file exists yet for today, the previously shown lines stay as they are.
            if (!File.Exists(GetCurrentLogFile()))
            {
                return;
            }

            List<string> lines =
                new();

            // FileShare.ReadWrite lets the file be read while another process still holds it open
            // for writing.
            using var fs =
                new FileStream(
                    GetCurrentLogFile(),
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.ReadWrite);

            using var reader =
                new StreamReader(fs);

            while (!reader.EndOfStream)
            {
                var line = reader.ReadLine();

                if (!string.IsNullOrWhiteSpace(line))
                {
                    lines.Add(line);
                }
            }

            lines =
                lines
                .TakeLast(300)
                .ToList();

            Application.Current.Dispatcher.Invoke(() =>
            {
                Logs.Clear();

                foreach (var line in lines)
                {
                    Logs.Add(line);
                }

                // The filter is applied again after Logs is rebuilt, so FilteredLogs follows the
                // newly loaded lines and the current filter text.
                ApplyLogFilter();
            });
        }
        catch (Exception ex)
        {
            Log.Error(
                ex,
                "LoadLogFile Fehler");
        }
    }

    /// <summary>
    /// A blank or whitespace filter shows every line. Otherwise a line is kept when it contains the
    /// filter text, ignoring case. For example, "error" matches "[ERR] Error".
    /// </summary>
    private void ApplyLogFilter()
    {
        IEnumerable<string> result =
            Logs;

        if (!string.IsNullOrWhiteSpace(LogFilter))
        {
            result = result.Where(line =>
                line.Contains(
                    LogFilter,
                    StringComparison
                        .OrdinalIgnoreCase));
        }

        // A new collection is assigned instead of changing the existing one, so the generated
        // setter raises a property change for the whole list.
        FilteredLogs =
            new ObservableCollection<string>(
                result);
    }

    private string GetCurrentLogFile()
    {
        var paths =
            PathConfiguration.Create();

        // The file name uses the local date as an eight-digit year, month and day stamp. After
        // midnight it points to the new day's file, which may not exist yet.
        var fileDate =
            DateTime.Now
            .ToString("yyyyMMdd");

        return Path.Combine(
            paths.LogDirectory,
            $"service-{fileDate}.log");
    }

    [ObservableProperty]
    private bool debugLogging;

    /// <summary>
    /// Runs only when the property setter changes the value. The new level is applied to the
    /// running logger first and then saved, so it also holds for later sessions.
    /// </summary>
    partial void OnDebugLoggingChanged(bool value)
    {
        LoggingConfiguration.Apply(value);
        LoggingConfiguration.Save(value);

        Serilog.Log.Information(
            "Debug Logging: {Enabled}",
            value);
    }
}
