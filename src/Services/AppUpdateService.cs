using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using NLog;

namespace GardeVio.Services;

/// <summary>
/// Checks the update manifest, a JSON file such as
/// {"version": "1.2.0", "downloadUrl": "https://…/GardeVio-1.2.0.zip", "releaseNotes": "…"}.
/// </summary>
public class AppUpdateService
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
    private static readonly HttpClient HttpClient = new() { Timeout = TimeSpan.FromSeconds(15) };

    /// <summary>A manifest that can't be fetched or read gives no update.</summary>
    public async Task<UpdateCheckResult> CheckForUpdateAsync(string manifestUrl, Version currentVersion)
    {
        var check = new UpdateCheckResult { CurrentVersion = currentVersion };
        try
        {
            var manifest = await HttpClient.GetFromJsonAsync<UpdateManifest>(
                manifestUrl, new JsonSerializerOptions(JsonSerializerDefaults.Web));
            if (manifest == null || !Version.TryParse(manifest.Version, out var latest))
                return check;

            check.LatestVersion = latest;
            check.DownloadUrl = manifest.DownloadUrl;
            check.ReleaseNotes = manifest.ReleaseNotes;
            check.IsUpdateAvailable = latest > currentVersion;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or NotSupportedException)
        {
            Logger.Warn(ex, "Update manifest {Url} could not be read", manifestUrl);
        }
        return check;
    }

    /// <summary>Opens the link in the user's browser.</summary>
    public void OpenDownloadUrl(string url)
    {
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
    }

    private sealed record UpdateManifest(string? Version, string? DownloadUrl, string? ReleaseNotes);
}

public class UpdateCheckResult
{
    public bool IsUpdateAvailable { get; set; }
    public Version CurrentVersion { get; set; } = new(0, 0);
    public Version? LatestVersion { get; set; }
    public string? DownloadUrl { get; set; }
    public string? ReleaseNotes { get; set; }
}
