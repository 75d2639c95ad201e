/*
 * Opens the dialog's hyperlinks in the default browser and shows the bundled license file, falling
 * back to the Tools folder. Both handlers launch through the shell and catch any exception, so a
 * failed launch ends in a warning box instead of escaping the dialog.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Navigation;
using MiKara.Services.Localization;

namespace MiKara;

/// <summary>
/// About dialog with links and license information.
/// </summary>
public partial class AboutWindow : Window
{
    public AboutWindow()
    {
        InitializeComponent();
    }

    private void Link_RequestNavigate(object sender, RequestNavigateEventArgs e)
    {
        try
        {
            // UseShellExecute lets the shell choose the registered handler for the URL; without it
            // the URI would be started as if it were an executable.
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                this,
                ex.Message,
                LocalizationService.Get("About.LinkErrorTitle"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }

        // Set even after a failure, so the event counts as handled whether or not the launch
        // worked.
        e.Handled = true;
    }

    private void LicensesButton_Click(object sender, RoutedEventArgs e)
    {
        var toolsDir = Path.Combine(AppContext.BaseDirectory, "Tools");
        var licenseFile = Path.Combine(toolsDir, "LICENSE.txt");

        try
        {
            // Order matters: license file first, then the folder, then the information message at
            // the end, which each successful launch skips by returning.
            if (File.Exists(licenseFile))
            {
                Process.Start(new ProcessStartInfo(licenseFile) { UseShellExecute = true });
                return;
            }

            if (Directory.Exists(toolsDir))
            {
                Process.Start(new ProcessStartInfo(toolsDir) { UseShellExecute = true });
                return;
            }
        }
        catch (Exception ex)
        {
            // A launch error shows its own message under the license title, and the return keeps
            // the second message from also appearing.
            MessageBox.Show(
                this,
                ex.Message,
                LocalizationService.Get("About.LicenseMissingTitle"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        MessageBox.Show(
            this,
            LocalizationService.Get("About.LicenseMissing"),
            LocalizationService.Get("About.LicenseMissingTitle"),
            MessageBoxButton.OK,
            MessageBoxImage.Information);
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
