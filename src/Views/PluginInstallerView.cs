/*
 * A panel that compares the installed plugin with the one offered and installs the offered one.
 * The constructor builds the layout and calls Refresh, which fills the labels and decides whether
 * the button shows. A click runs Install, which downloads with progress, hands the file to the
 * system to open, and polls Shared.Plugin every three seconds. When the plugin is up to date,
 * Install refreshes the panel and raises the event.
 */
using SyvaRo.Models;

namespace SyvaRo.Views
{
    /// <summary>
    /// Shows the installed and the available Stream Deck plugin, and installs the available one:
    /// it downloads the .streamDeckPlugin file and hands it to Stream Deck, which installs it into
    /// its Plugins folder. InstallationCompleted is raised once the installed version matches.
    /// </summary>
    public class PluginInstallerView : ContentView
    {
        public event EventHandler InstallationCompleted;

        private readonly Label currentLabel = new Label();
        private readonly Label availableLabel = new Label();
        private readonly Label infoLabel = new Label { IsVisible = false };
        private readonly ProgressBar progressBar = new ProgressBar { ProgressColor = Colors.Orange, IsVisible = false };
        private readonly Button installButton = new Button { HorizontalOptions = LayoutOptions.Start };

        public PluginInstallerView()
        {
            // The button is hidden as soon as Install starts, so a second click cannot begin
            // another install while one is running.
            installButton.Clicked += async (s, e) => await Install();

            Content = new VerticalStackLayout
            {
                Spacing = 10,
                Children = { currentLabel, availableLabel, progressBar, infoLabel, installButton }
            };

            Refresh();
        }

        private void Refresh()
        {
            bool upToDate = Shared.Plugin.IsUpToDate();
            PluginData current = Shared.Plugin.Current;
            PluginData available = Shared.Plugin.Available;

            currentLabel.Text = "Installed: " + (string.IsNullOrEmpty(current.Version) ? "not installed" : $"{current.Name} {current.Version}");
            availableLabel.Text = "Available: " + (string.IsNullOrEmpty(available.Version) ? "none" : $"{available.Name} {available.Version}");

            installButton.Text = string.IsNullOrEmpty(current.Version) ? "Install" : "Update";
            // Install also hides the button, and only a failed download shows it again.
            installButton.IsVisible = !upToDate && Shared.Plugin.IsInstallationAvailable();

            // There is no else branch: when the plugin is out of date, the info label keeps
            // whatever text and visibility it already had.
            if (upToDate)
            {
                infoLabel.Text = "The plugin is up to date.";
                infoLabel.IsVisible = true;
            }
        }

        private async Task Install()
        {
            string url = Shared.Plugin.Available.File;
            // LastIndexOf returns -1 when there is no '/', so the whole address then becomes the
            // file name.
            string filePath = Path.Combine(Shared.ralnevikAppDataPath_blender_downloads, url.Substring(url.LastIndexOf('/') + 1));
            Shared.AppLogger.LogInfo($"Install plugin {Shared.Plugin.Available.Version} from {url}");

            installButton.IsVisible = false;
            progressBar.Progress = 0;
            progressBar.IsVisible = true;
            infoLabel.Text = "Downloading...";
            infoLabel.IsVisible = true;

            try
            {
                await Shared.DownloadFileProgress(url, filePath, progressBar);
            }
            catch
            {
                // Any download error ends up here. The button returns so the user can retry, and
                // the finally block still hides the progress bar.
                infoLabel.Text = "The download failed. Please check your internet connection and try again.";
                installButton.IsVisible = true;
                return;
            }
            finally
            {
                progressBar.IsVisible = false;
            }

            // Stream Deck opens .streamDeckPlugin files and installs them; the view waits for it.
            infoLabel.Text = "Installing in Stream Deck...";
            await Shared.ExecuteFile(filePath);

            // Waits for Stream Deck to finish installing, so the loop has no time limit of its
            // own.
            while (!Shared.Plugin.IsUpToDate())
            {
                await Task.Delay(3000);
            }

            Shared.AppLogger.LogInfo("Plugin installed: " + Shared.Plugin.Current.Version);
            Refresh();
            // Home.MakeUpdates subscribes here and rebuilds its panel, which hides it.
            InstallationCompleted?.Invoke(this, EventArgs.Empty);
        }
    }
}
