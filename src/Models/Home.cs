using Microsoft.Maui.Controls.Shapes;
using SyvaRo.Views;

namespace SyvaRo.Models
{
    /// <summary>
    /// Builds the Home page parts: the news cards, the plugin update panel and the system
    /// diagnostics.
    /// </summary>
    public class Home
    {
        /// <summary>
        /// One card per Shared.BlenderJsonData.Home item. The layout is cleared first and left
        /// empty when the data is missing.
        /// </summary>
        public static void MakeList(FlexLayout flex)
        {
            flex.Clear();
            if (Shared.BlenderJsonData?.Home == null)
                return;

            foreach (HomeData item in Shared.BlenderJsonData.Home)
            {
                var card = new VerticalStackLayout { Spacing = 4 };
                flex.Children.Add(new Border
                {
                    WidthRequest = 188,
                    Padding = 8,
                    Stroke = Colors.Transparent,
                    BackgroundColor = Colors.Black,
                    Opacity = 0.7,
                    StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(5) },
                    Content = card
                });

                // As on the other cards, the preview opens the item's page and is disabled without one.
                var preview = new ImageButton
                {
                    Source = Shared.GetImageSource(item.Preview),
                    HeightRequest = 150,
                    Aspect = Aspect.AspectFit,
                    IsEnabled = !string.IsNullOrEmpty(item.Page),
                    CommandParameter = item.Page,
                    Command = new Command<string>(async (page) =>
                    {
                        try
                        {
                            await Browser.Default.OpenAsync(new Uri(page), BrowserLaunchMode.SystemPreferred);
                        }
                        catch (Exception ex)
                        {
                            Shared.AppLogger.LogInfo($"Cannot open page: {page} ({ex.Message})");
                        }
                    })
                };
                card.Children.Add(preview);
                card.Children.Add(new Label { Text = item.Name, HorizontalOptions = LayoutOptions.Start });
            }
        }

        /// <summary>
        /// Shows the plugin update panel when a newer plugin is available, and hides it otherwise.
        /// </summary>
        public static void MakeUpdates(ContentView contentView)
        {
            if (!Shared.Plugin.IsUpdateAvailable())
            {
                contentView.Content = null;
                contentView.IsVisible = false;
                return;
            }

            var installerView = new PluginInstallerView();
            // Once the new version is in place the panel is rebuilt, which hides it.
            installerView.InstallationCompleted += (s, e) => MakeUpdates(contentView);

            contentView.Content = new VerticalStackLayout
            {
                Spacing = 10,
                Children =
                {
                    new Label { Text = "Plugin Update Available", Style = (Style)Application.Current.Resources["SubHeadline"] },
                    new Label { Text = $"Installed version: {Shared.Plugin.Current.Version}. Available version: {Shared.Plugin.Available.Version}." },
                    installerView
                }
            };
            contentView.IsVisible = true;
        }

        /// <summary>
        /// Lists what the app knows of this machine, for support requests.
        /// </summary>
        public static Task SysDiagnostics(ContentView contentView)
        {
            string blenders = string.Join(", ", Links.GetLinks().Select(l => l.IsLinked ? $"{l.Link} (linked)" : l.Link));

            var lines = new[]
            {
                $"App version: {Shared.appVersion}",
                $"Platform: {Shared.platform}",
                $"Stream Deck data folder: {(Directory.Exists(Shared.streamDeckAppDataPath) ? "found" : "missing")} ({Shared.streamDeckAppDataPath})",
                $"Plugin installed: {(string.IsNullOrEmpty(Shared.Plugin.Current.Version) ? "none" : Shared.Plugin.Current.Version)}",
                $"Plugin available: {Shared.Plugin.Available.Version}",
                $"Blender versions: {(blenders.Length == 0 ? "none" : blenders)}",
                $"Download folder: {Shared.userDownloadPath}",
                $"Log file: {Shared.AppLogger.GetLogFilePath()}"
            };

            var stack = new VerticalStackLayout { Spacing = 4 };
            stack.Children.Add(new Label { Text = "System Diagnostics", Style = (Style)Application.Current.Resources["SubHeadline"] });
            foreach (string line in lines)
                stack.Children.Add(new Label { Text = line, FontSize = 12 });

            contentView.Content = stack;
            return Task.CompletedTask;
        }
    }
}
