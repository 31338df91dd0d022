/*
 * Binds the job editor dialog to its injected view model and gives the model a way to close the
 * window. Each password box forwards its SecureString to the model on every change, because
 * PasswordBox.Password cannot be data-bound.
 */
using System.Windows;
using System.Windows.Controls;
using MelreNo.UI.ViewModels;

namespace MelreNo.UI.Views;

public partial class JobEditorWindow : Window
{
    public JobEditorWindow(JobEditorViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
        vm.CloseAction = Close;
        // Closing releases the job, so a job that outlives the dialog no longer holds the editor.
        Closed += (_, _) => vm.Job = null!;
    }

    private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        if (DataContext is JobEditorViewModel vm && sender is PasswordBox pb)
            vm.SetSecurePassword(pb.SecurePassword);
    }

    private void EmailPasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        if (DataContext is JobEditorViewModel vm && sender is PasswordBox pb)
            vm.SetSecureEmailPassword(pb.SecurePassword);
    }

    private void EmailGraphSecretBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        if (DataContext is JobEditorViewModel vm && sender is PasswordBox pb)
            vm.SetSecureEmailGraphSecret(pb.SecurePassword);
    }
}
