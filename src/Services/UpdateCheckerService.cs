/*
 * Asks the release feed for the latest published release and turns the reply into an UpdateInfo
 * that says whether a newer version exists. CheckForUpdatesAsync starts from an UpdateInfo that
 * already describes the no-update case and overwrites it only after a successful reply is parsed.
 * Every failure path therefore still returns a usable object with a message. Along the way it
 * passes the reply's Date header to ClockGuard, and when an update exists it adds a notice if the
 * licence's maintenance date has passed. IsNewerVersion makes the version comparison.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using TimetableApp.Services.Licensing;

namespace TimetableApp.Services
{
    /// <summary>
    /// Data containing information about available application updates.
    /// </summary>
    public class UpdateInfo
    {
        /// <summary>
        /// This stays false unless the remote version compares strictly newer than the current one.
        /// </summary>
        public bool IsUpdateAvailable { get; set; }
        public string CurrentVersion { get; set; } = "1.0.0";
        public string LatestVersion { get; set; } = "1.0.0";
        public string DownloadUrl { get; set; } = "";
        public string ReleaseNotes { get; set; } = "";
        public string ReleasePageUrl { get; set; } = "";
        public string Message { get; set; } = "";
    }

    /// <summary>
    /// Checks GitHub Releases for the latest application version using the GitHub API.
    /// </summary>
    public static class UpdateCheckerService
    {
        private static string GitHubApiLatestRelease => Environment.GetEnvironmentVariable("TIMETABLE_UPDATE_URL") ?? "https://api.github.com/repos/example-owner/class-time-managemet-system/releases/latest";
        private const string FallbackReleasePage = "https://github.com/example-owner/class-time-managemet-system/releases";

        /// <summary>
        /// One client is shared by all checks. When the 10-second timeout is hit, the exception is
        /// caught in CheckForUpdatesAsync and becomes a failure message.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

        public static async Task<UpdateInfo> CheckForUpdatesAsync(string currentVersion = "1.0.0")
        {
            // The defaults describe the no-update case, so the early return on a bad status still
            // reports the current version and the fallback release page.
            var info = new UpdateInfo
            {
                CurrentVersion = currentVersion,
                LatestVersion = currentVersion,
                ReleasePageUrl = FallbackReleasePage
            };

            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, GitHubApiLatestRelease);
                // The User-Agent is set on each request rather than in the shared client's default
                // headers.
                request.Headers.Add("User-Agent", "TimetableApp-UpdateChecker/1.0");

                var response = await _httpClient.SendAsync(request);
                // Any non-success status ends the check here, with IsUpdateAvailable still false
                // and no release data read.
                if (!response.IsSuccessStatusCode)
                {
                    info.Message = "Unable to reach update server. Please check your internet connection.";
                    return info;
                }

                // Check the local clock against the server time
                if (response.Headers.Date.HasValue)
                {
                    // Errors from the clock check are swallowed, so they never stop the version
                    // check that follows.
                    try
                    {
                        var clockGuard = new ClockGuard(null);
                        // The Date header is converted to UTC before it is handed to ClockGuard.
                        var serverTime = response.Headers.Date.Value.UtcDateTime;
                        await clockGuard.CheckAndUpdateClockAsync(serverTime);
                    }
                    catch { }
                }

                string json = await response.Content.ReadAsStringAsync();
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;

                // A missing tag_name, body or html_url, or a null value, falls back to an empty
                // string or the fallback page instead of throwing.
                string latestTag = root.TryGetProperty("tag_name", out var tagProp) ? tagProp.GetString() ?? "" : "";
                string releaseNotes = root.TryGetProperty("body", out var bodyProp) ? bodyProp.GetString() ?? "" : "";
                string htmlUrl = root.TryGetProperty("html_url", out var htmlProp) ? htmlProp.GetString() ?? FallbackReleasePage : FallbackReleasePage;

                // Strip 'v' prefix (e.g., "v1.3.0" -> "1.3.0")
                string remoteVersion = latestTag.TrimStart('v', 'V').Trim();

                // An empty tag keeps LatestVersion equal to the current version, and
                // IsNewerVersion also returns false for it.
                info.LatestVersion = string.IsNullOrEmpty(remoteVersion) ? currentVersion : remoteVersion;
                info.ReleaseNotes = releaseNotes;
                info.ReleasePageUrl = htmlUrl;

                if (IsNewerVersion(currentVersion, remoteVersion))
                {
                    info.IsUpdateAvailable = true;
                    string msg = $"New version v{remoteVersion} is available! (Current: v{currentVersion})";

                    // Include maintenance expiry warning if applicable
                    var doc2 = EntitlementService.Instance.CurrentLicense;
                    // The notice is added only when the current licence has a MaintenanceUntil
                    // date and the current UTC time is past it; otherwise the plain update text
                    // stays as is.
                    if (doc2?.Payload?.Validity?.MaintenanceUntil != null)
                    {
                        var maintenanceEnd = doc2.Payload.Validity.MaintenanceUntil.Value;
                        if (DateTime.UtcNow > maintenanceEnd)
                        {
                            msg += $"\n\nNotice: Your Pro maintenance expired on {maintenanceEnd:yyyy-MM-dd}. Upgrading to v{remoteVersion} may require license renewal.";
                        }
                    }

                    info.Message = msg;
                }
                else
                {
                    info.IsUpdateAvailable = false;
                    info.Message = $"You are using the latest version (v{currentVersion}).";
                }
            }
            catch (Exception ex)
            {
                // Parse errors, network failures and timeouts all end here, with the exception
                // text placed in Message.
                info.IsUpdateAvailable = false;
                info.Message = $"Check for updates failed: {ex.Message}";
            }

            return info;
        }

        /// <summary>
        /// Returns true only when remote is strictly newer, so equal versions give false.
        /// </summary>
        private static bool IsNewerVersion(string current, string remote)
        {
            // A suffix after '-' or '+' on the remote tag is set aside, so "2.0-rc1" compares as
            // 2.0 and a prerelease of the current version is not newer. If both strings then parse
            // as System.Version, they compare part by part as numbers; if either fails, an ordinal
            // case-insensitive string compare decides.
            if (string.IsNullOrWhiteSpace(remote)) return false;

            // Try parsing as standard semantic versions/decimal versions
            if (Version.TryParse(current, out var curVer) && Version.TryParse(remote.Split('-', '+')[0], out var remVer))
            {
                // Numeric comparison makes "1.10.0" newer than "1.9.0", which a plain string
                // compare would rank the other way.
                return remVer > curVer;
            }

            // Fallback string comparison
            return string.Compare(remote, current, StringComparison.OrdinalIgnoreCase) > 0;
        }
    }
}
