/*
 * On startup, reads a "--dev" command-line flag and an optional local JSON setting into static
 * properties, then queues an update check on the dispatcher. The check asks AppUpdateService to
 * compare a remote manifest with the assembly version. When a newer version with a download URL is
 * reported, it shows a Yes/No prompt and opens the download link if the user answers Yes.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using GardeVio.Services;
using Microsoft.Extensions.Configuration;


namespace GardeVio
{
    public partial class App : System.Windows.Application
    {
        private const string UpdateManifestUrl =
            "https://updates.example/update.json";

        public static bool UseDevUrl { get; private set; }

        public static string DevApiBaseUrl { get; private set; }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // The match is case-insensitive and can be at any position, so "--DEV" also turns it
            // on.
            UseDevUrl = e.Args.Any(a =>
                a.Equals("--dev", StringComparison.OrdinalIgnoreCase));

            var config = new ConfigurationBuilder()
                .SetBasePath(AppContext.BaseDirectory)
                .AddJsonFile("appsettings.local.json", optional: true)
                .Build();

            // This stays null when the optional file or the key is missing.
            DevApiBaseUrl = config["DevApiBaseUrl"];

            // Background priority lets work already queued at higher priority, such as loading and
            // rendering, run before the check starts.
            Dispatcher.BeginInvoke(async () =>
            {
                await CheckForUpdatesAsync();
            }, DispatcherPriority.Background);
        }

        private static Version GetCurrentVersion()
        {
            return Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0, 0, 0);
        }

        private async Task CheckForUpdatesAsync()
        {
            try
            {
                // After this pause, a visible window is more likely to exist for the owner lookup
                // below.
                await Task.Delay(1500);

                var updateService = new AppUpdateService();

                var check = await updateService.CheckForUpdateAsync(
                    UpdateManifestUrl,
                    GetCurrentVersion());

                // Both conditions are needed, because without a URL there is nothing to open.
                if (!check.IsUpdateAvailable || string.IsNullOrWhiteSpace(check.DownloadUrl))
                    return;

                var notes = string.IsNullOrWhiteSpace(check.ReleaseNotes)
                    ? "Install the update now?"
                    : "What's new:\n" + check.ReleaseNotes + "\n\nInstall the update now?";

                var message =
                    $"A new version is available.\n\n" +
                    $"Current version: {check.CurrentVersion}\n" +
                    $"Latest version: {check.LatestVersion}\n\n" +
                    notes;

                // When no window is visible, the second branch shows the box without an owner.
                var owner = Application.Current.Windows
                    .OfType<Window>()
                    .FirstOrDefault(w => w.IsVisible);

                var result = owner != null
                    ? MessageBox.Show(
                        owner,
                        message,
                        "Update Available",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Information)
                    : MessageBox.Show(
                        message,
                        "Update Available",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Information);

                if (result == MessageBoxResult.Yes)
                {
                    updateService.OpenDownloadUrl(check.DownloadUrl);
                }
            }
            catch
            {
                // Update check must never break app startup.
            }
        }
    }


}
