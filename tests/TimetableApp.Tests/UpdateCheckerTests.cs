// The update check against the release feed stand-in from stubs/ReleaseFeed, started on a free loopback port.
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using TimetableApp.Services;

public class UpdateCheckerTests
{
    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// Starts the feed with the given releases, points the program's setting at it and runs the
    /// check as the main window and the About window do; with no releases given, nothing is
    /// started and the setting points at a port where nothing listens.
    /// </summary>
    private static async Task<UpdateInfo> CheckAgainstFeedAsync(bool startFeed, params string[] releases)
    {
        string url = $"http://127.0.0.1:{FreePort()}";
        Process? feed = null;
        if (startFeed)
        {
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, UseShellExecute = false };
            foreach (var arg in new[] { Path.Combine(AppContext.BaseDirectory, "ReleaseFeed.dll"), "--urls", url }.Concat(releases)) start.ArgumentList.Add(arg);
            feed = Process.Start(start)!;
            var ready = feed.StandardOutput.ReadLineAsync();
            Assert.True(await Task.WhenAny(ready, Task.Delay(30000)) == ready, "the release feed did not start");
        }
        Environment.SetEnvironmentVariable("TIMETABLE_UPDATE_URL", url + "/repos/example-owner/class-time-managemet-system/releases/latest");
        try
        {
            return await UpdateCheckerService.CheckForUpdatesAsync("1.0.0");
        }
        finally
        {
            Environment.SetEnvironmentVariable("TIMETABLE_UPDATE_URL", null);
            feed?.Kill();
            feed?.Dispose();
        }
    }

    [Fact]
    public async Task A_newer_release_on_the_feed_is_reported_with_its_notes_and_page()
    {
        var info = await CheckAgainstFeedAsync(true, "v1.1.0", "Bug fixes", "v1.2.0", "Teacher substitution", "https://releases.example/v1.2.0");

        Assert.True(info.IsUpdateAvailable);
        Assert.Equal("1.2.0", info.LatestVersion);
        Assert.Equal("New version v1.2.0 is available! (Current: v1.0.0)", info.Message);
        Assert.Equal("Teacher substitution", info.ReleaseNotes);
        Assert.Equal("https://releases.example/v1.2.0", info.ReleasePageUrl);
    }

    [Fact]
    public async Task The_same_version_no_release_and_no_server_each_report_no_update()
    {
        var latest = await CheckAgainstFeedAsync(true, "v1.0.0", "First release");
        Assert.False(latest.IsUpdateAvailable);
        Assert.Equal("You are using the latest version (v1.0.0).", latest.Message);

        var none = await CheckAgainstFeedAsync(true);
        Assert.False(none.IsUpdateAvailable);
        Assert.Equal("Unable to reach update server. Please check your internet connection.", none.Message);

        var unreachable = await CheckAgainstFeedAsync(false);
        Assert.False(unreachable.IsUpdateAvailable);
        Assert.StartsWith("Check for updates failed:", unreachable.Message);
    }
}
