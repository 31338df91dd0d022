/*
 * Shows the main window for the injected view model and keeps the live log list scrolled to its
 * end whenever the model reports a change to FilteredLogs.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MelreNo.UI.ViewModels;

namespace MelreNo.UI.Views;

public partial class MainWindow : Window
{
    private ScrollViewer? _scrollViewer;

    public MainWindow(MainViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
        vm.PropertyChanged += Vm_PropertyChanged;
    }

    private void LiveLogList_Loaded(object sender, RoutedEventArgs e)
    {
        // Looked up on Loaded, when the list's template and its inner ScrollViewer exist. Until
        // then, scroll requests do nothing.
        _scrollViewer = FindScrollViewer(LiveLogList);
    }

    private void Help_Click(object sender, RoutedEventArgs e)
    {
        var about = new AboutWindow { Owner = this };
        about.ShowDialog();
    }

    private void Vm_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(MainViewModel.FilteredLogs))
        {
            // Queued on the dispatcher so scrolling runs after the list has taken in the new
            // items.
            Dispatcher.BeginInvoke(() => _scrollViewer?.ScrollToEnd());
        }
    }

    /// <summary>
    /// Depth-first search of the visual tree that returns the first ScrollViewer, including the
    /// starting element itself, or null if none is found.
    /// </summary>
    private ScrollViewer? FindScrollViewer(DependencyObject d)
    {
        if (d is ScrollViewer sv) return sv;

        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(d); i++)
        {
            var child = VisualTreeHelper.GetChild(d, i);
            var result = FindScrollViewer(child);
            if (result != null) return result;
        }
        return null;
    }
}
