/*
 * Shows the about dialog: three buttons open fixed web pages in the default browser, and a fourth
 * runs an update check and reports the result in message boxes.
 */
using System;
using System.Diagnostics;
using System.Windows;
using TimetableApp.Services;

namespace TimetableApp.Views;

public partial class AboutDeveloperWindow : Window
{
    public AboutDeveloperWindow()
    {
        InitializeComponent();
    }

    private void LinkedIn_Click(object sender, RoutedEventArgs e)
    {
        OpenUrl("https://www.linkedin.com/in/timetable-developer");
    }

    private void GitHub_Click(object sender, RoutedEventArgs e)
    {
        OpenUrl("https://github.com/timetable-developer");
    }

    private void Website_Click(object sender, RoutedEventArgs e)
    {
        OpenUrl("https://github.com/timetable-developer/timetable-project");
    }

    private async void CheckUpdates_Click(object sender, RoutedEventArgs e)
    {
        // A fixed version string is passed in, and the returned info alone decides which message
        // box is shown.
        var info = await UpdateCheckerService.CheckForUpdatesAsync("1.0.0");
        
        if (info.IsUpdateAvailable)
        {
            var result = MessageBox.Show($"{info.Message}\n\nRelease Notes:\n{info.ReleaseNotes}\n\nWould you like to visit the download page?",
                "Software Update Available",
                MessageBoxButton.YesNo,
                MessageBoxImage.Information);

            // Only a Yes answer opens the release page taken from the update info.
            if (result == MessageBoxResult.Yes)
            {
                OpenUrl(info.ReleasePageUrl);
            }
        }
        else
        {
            MessageBox.Show(info.Message, "Software Updates", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        this.Close();
    }

    /// <summary>
    /// Shell execution hands the address to the system's default handler. Any failure to start it
    /// is shown to the user rather than escaping the click handler.
    /// </summary>
    private void OpenUrl(string url)
    {
        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Unable to open link: {ex.Message}", "Browser Error");
        }
    }
}
