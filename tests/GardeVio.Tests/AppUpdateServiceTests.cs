/*
 * Runs AppUpdateService.CheckForUpdateAsync against an in-process web server that serves three
 * manifests: one with a newer version, one with the same version, and one whose body is not JSON.
 * A fourth path is not mapped, so the server answers it with 404. Only the newer manifest may
 * report an update, and its version, download link and release notes must be passed through
 * unchanged.
 */
using GardeVio.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace GardeVio.Tests;

public class AppUpdateServiceTests
{
    [Fact]
    public async Task CheckForUpdate_OffersOnlyANewerVersionFromAReadableManifest()
    {
        await using var server = await StandIns.StartAsync(args =>
        {
            var manifests = WebApplication.Create(args);
            manifests.MapGet("/newer.json", () => Results.Text("""{"version": "1.4.0", "downloadUrl": "http://127.0.0.1/GardeVio-1.4.0.zip", "releaseNotes": "Faster polling"}""", "application/json"));
            manifests.MapGet("/same.json", () => Results.Text("""{"version": "1.3", "downloadUrl": "http://127.0.0.1/GardeVio-1.3.zip"}""", "application/json"));
            manifests.MapGet("/broken.json", () => Results.Text("version 1.9", "application/json"));
            return manifests;
        });
        var service = new AppUpdateService();
        var current = new Version(1, 3, 0, 0);

        var newer = await service.CheckForUpdateAsync(server.Address() + "newer.json", current);
        Assert.True(newer.IsUpdateAvailable);
        Assert.Equal((current, new Version(1, 4, 0), "http://127.0.0.1/GardeVio-1.4.0.zip", "Faster polling"),
            (newer.CurrentVersion, newer.LatestVersion, newer.DownloadUrl, newer.ReleaseNotes));

        Assert.False((await service.CheckForUpdateAsync(server.Address() + "same.json", current)).IsUpdateAvailable);
        Assert.False((await service.CheckForUpdateAsync(server.Address() + "broken.json", current)).IsUpdateAvailable);
        Assert.False((await service.CheckForUpdateAsync(server.Address() + "missing.json", current)).IsUpdateAvailable);
    }
}
