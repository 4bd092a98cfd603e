/*
 * Local stand-in for the public releases API that UpdateCheckerService asks, because no machine
 * here reaches it. It serves the releases given on its command line and answers GET on any path
 * ending in /releases/latest with the newest of them by version, as JSON with tag_name, body and
 * html_url and a Date header; with no release it answers 404, as the real API does.
 *
 * Usage: ReleaseFeed --urls http://127.0.0.1:5080 [TAG NOTES [PAGE_URL]]...
 * A release's page address defaults to {urls}/releases/tag/{TAG}.
 */
using System.Net;
using System.Text;
using System.Text.Json;

string url = "http://127.0.0.1:5080";
var releases = new List<(string Tag, string Notes, string Page)>();
for (int i = 0; i < args.Length; i++)
{
    if (args[i] == "--urls" && i + 1 < args.Length) { url = args[++i].TrimEnd('/'); continue; }
    string tag = args[i];
    string notes = i + 1 < args.Length ? args[++i] : "";
    string? page = i + 1 < args.Length && args[i + 1].StartsWith("http", StringComparison.OrdinalIgnoreCase) ? args[++i] : null;
    releases.Add((tag, notes, page ?? ""));
}
releases = releases.Select(r => r with { Page = r.Page.Length > 0 ? r.Page : $"{url}/releases/tag/{r.Tag}" }).ToList();

// Tags compare as versions once a leading 'v' is dropped; a tag that is no version sorts lowest.
var latest = releases
    .OrderByDescending(r => Version.TryParse(r.Tag.TrimStart('v', 'V'), out var v) ? v : new Version(0, 0))
    .Select(r => (object)new { tag_name = r.Tag, body = r.Notes, html_url = r.Page })
    .FirstOrDefault();

using var listener = new HttpListener();
listener.Prefixes.Add(url + "/");
listener.Start();
Console.WriteLine($"Release feed listening on {url} with {releases.Count} release(s).");

while (true)
{
    var context = await listener.GetContextAsync();
    var response = context.Response;
    response.Headers["Date"] = DateTime.UtcNow.ToString("r");
    bool isLatest = context.Request.HttpMethod == "GET" && context.Request.Url!.AbsolutePath.TrimEnd('/').EndsWith("/releases/latest");
    response.StatusCode = isLatest && latest != null ? 200 : 404;
    var body = Encoding.UTF8.GetBytes(response.StatusCode == 200 ? JsonSerializer.Serialize(latest) : "{\"message\":\"Not Found\"}");
    response.ContentType = "application/json; charset=utf-8";
    response.ContentLength64 = body.Length;
    await response.OutputStream.WriteAsync(body);
    response.Close();
}
