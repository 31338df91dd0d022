/*
 * Shows a dialog with the version line and two legal texts rendered from Markdown. Each text is
 * read first from the application folder, then from the embedded pack resource, and otherwise
 * replaced by a short Markdown notice, so the dialog always opens. Links and the folder button
 * open through the shell, and their failures are logged rather than thrown.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Navigation;
using MelreNo.UI.Helpers;

namespace MelreNo.UI.Views;

public partial class AboutWindow : Window
{
    private const string LicenseResource = "Docs/LICENSE.md";
    private const string NoticesResource = "Docs/THIRD-PARTY-NOTICES.md";

    public string VersionLine { get; }

    public AboutWindow()
    {
        var version = Assembly.GetExecutingAssembly().GetName().Version;
        VersionLine = "Version " + (version?.ToString(3) ?? "1.0.0") + "  •  Lizenzgeber: Beispiel Software GmbH  •  Österreichisches Recht";

        // VersionLine has no change notification, so it is set before the bindings are created
        // here and DataContext is assigned.
        InitializeComponent();
        DataContext = this;

        // The viewers exist only after InitializeComponent.
        LicenseViewer.Document = MarkdownDocumentBuilder.Build(ReadDocument(LicenseResource, "LICENSE.md"));
        NoticesViewer.Document = MarkdownDocumentBuilder.Build(ReadDocument(NoticesResource, "THIRD-PARTY-NOTICES.md"));
    }

    private static string ReadDocument(string resourcePath, string fileName)
    {
        // Prefer the copy installed next to the application.
        try
        {
            var installed = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, fileName);
            if (File.Exists(installed))
            {
                // An unreadable installed file is logged and falls through to the embedded
                // resource.
                return File.ReadAllText(installed);
            }
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Rechtstext {File} konnte nicht aus dem Anwendungsverzeichnis gelesen werden", fileName);
        }

        // Fallback: embedded application resource.
        try
        {
            var resource = Application.GetResourceStream(new Uri("pack://application:,,,/" + resourcePath, UriKind.Absolute));
            // A null resource or stream also falls through to the generated notice.
            if (resource?.Stream is { } stream)
            {
                using var reader = new StreamReader(stream);
                return reader.ReadToEnd();
            }
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Rechtstext {Resource} konnte nicht geladen werden", resourcePath);
        }

        // The notice is itself Markdown with a heading, so MarkdownDocumentBuilder renders it like
        // a real document.
        return "# " + fileName + "\n\nDer Text konnte nicht geladen werden. Bitte wenden Sie sich an lizenz@beispielsoftware.example.";
    }

    private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
    {
        try
        {
            // UseShellExecute hands the link's URI to its default handler instead of starting it
            // as a program.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "E-Mail-Programm konnte nicht geöffnet werden");
            MessageBox.Show("Es konnte kein E-Mail-Programm geöffnet werden.\n\nBitte schreiben Sie an: lizenz@beispielsoftware.example",
                "Lizenz erwerben", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        // Marked handled even when opening fails, so the link does not navigate inside the window.
        e.Handled = true;
    }

    private void OpenLicenseFolder_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(AppDomain.CurrentDomain.BaseDirectory) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Anwendungsverzeichnis konnte nicht geöffnet werden");
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
