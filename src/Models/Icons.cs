/*
 * Reads installed icon packs from disk and builds the Icons tab's cards from the downloaded
 * catalog in Shared.BlenderJsonData. GetInstalledIcons scans each subfolder of
 * Shared.streamDeckAppDataPath_icons and turns each readable manifest.json into an
 * InstalledResource. MakeListIcons takes that list and compares it by Name and Version with each
 * catalog entry to pick one of three states: notInstalled, installed or canUpdate. Each card has a
 * preview that opens the icon's web page, a Download button that saves the catalog file into
 * Shared.userDownloadPath with a progress bar, and an Open button that runs the saved file. Paths,
 * logging, the debug flag and file helpers all come from Shared.
 */
using System.IO;
using System.Text.Json;

namespace SyvaRo.Models;

/// <summary>
/// Class for managing Icons
/// </summary>
public class Icons
{
    ///<summary>
    ///Detect installed Icons
    ///</summary>
    public static List<InstalledResource> GetInstalledIcons()
    {
        // The list is returned in every case, so callers get an empty list rather than null when
        // the path is unset, the scan fails or no manifest can be read.
        List<InstalledResource> icons = new List<InstalledResource>();

        if (Shared.streamDeckAppDataPath_icons is not null)
        {
            try
            {
                // If listing the folder throws (for example, it is missing or access is denied),
                // the outer catch logs the error and the method returns the icons gathered so far.
                foreach (var directory in Directory.GetDirectories(Shared.streamDeckAppDataPath_icons))
                {
                    // Path.GetFileName on a directory path gives the folder's own name, which is
                    // kept so the entry can be traced back to its folder.
                    string dirName = Path.GetFileName(directory);
                    // Subfolders without a manifest.json are skipped without any log entry.
                    string manifestPath = Path.Combine(directory, "manifest.json");
                    if (File.Exists(manifestPath))
                    {
                        // Because this try is inside the loop, one bad manifest is logged and
                        // skipped while the other folders are still read.
                        try
                        {
                            using JsonDocument? jsonDocument = JsonDocument.Parse(File.ReadAllText(manifestPath));
                            // GetProperty throws KeyNotFoundException when a key is absent, and
                            // the lookup is case-sensitive, so a manifest lacking "Name", "Author"
                            // or "Version" lands in the catch below.
                            JsonElement root = jsonDocument.RootElement;

                            // Extract values
                            string name = root.GetProperty("Name").GetString() ?? string.Empty;
                            // GetString returns null for a JSON null, which is turned into an
                            // empty string, and it throws for a non-string value, which is caught
                            // below.
                            string author = root.GetProperty("Author").GetString() ?? string.Empty;
                            string version = root.GetProperty("Version").GetString() ?? string.Empty;

                            // The manifest's Author is stored in the Description field.
                            icons.Add(new InstalledResource
                            {
                                Name = name,
                                Description = author,
                                Version = version,
                                DirName = dirName,
                            });
                        }
                        catch (Exception ex)
                        {
                            // Trace output appears only in debug builds, but the logger records
                            // the error in every case.
                            if (Shared.isDebug)
                                System.Diagnostics.Trace.WriteLine($"Get Installed Icons failed: Error reading manifest.json in directory {directory}: {ex.Message}");
                            Shared.AppLogger.LogError($"Get Installed Icons failed:Error reading manifest.json in directory {directory}: {ex.Message}");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (Shared.isDebug)
                    System.Diagnostics.Trace.WriteLine($"Get Installed Icons failed: {ex.ToString()}");
                Shared.AppLogger.LogError($"Get Installed Icons failed: {ex.ToString()}");
            }
        }
        // Entries come in the order Directory.GetDirectories returns them, which is not guaranteed
        // to be sorted.
        return icons;
    }

    ///<summary>
    ///Creating the list of Icons for Icons tab
    ///</summary>
    public static void MakeListIcons(FlexLayout flex, List<InstalledResource> installedIcons)
    {
        // Clearing first lets the tab be rebuilt by calling this again without adding duplicate
        // cards.
        flex.Clear();

        // Without catalog data, or with a null Icons list, the layout stays empty after the Clear
        // above.
        if (Shared.BlenderJsonData is not null)
        {
            if (Shared.BlenderJsonData?.Icons is not null)
            {
                foreach (var icon in Shared.BlenderJsonData.Icons)
                {
                    // One fixed-size 188×320 card is built for each catalog entry. It is attached
                    // to the layout first and filled in afterwards.
                    Border border = new Border
                    {
                        WidthRequest = 188,
                        HeightRequest = 320,
                        Padding = 4,
                        Stroke = new SolidColorBrush(Colors.Transparent),
                        BackgroundColor = Colors.Black,
                        Opacity = 0.7,
                        StrokeThickness = 4,
                        StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle
                        {
                            CornerRadius = new CornerRadius(5, 5, 5, 5)
                        }
                    };
                    flex.Children.Add(border);

                    // The star row holds the preview, name and installed version, and the fixed
                    // 60-unit row holds the download and open controls.
                    var grid = new Grid
                    {
                        ColumnDefinitions =
                            {
                                new ColumnDefinition { Width = GridLength.Star }
                            },
                        RowDefinitions =
                            {
                                new RowDefinition { Height = GridLength.Star },
                                new RowDefinition
                                {Height = 60}
                            },
                        Padding = 4
                    };
                    border.Content = grid;

                    var topStackLayout = new VerticalStackLayout
                    {
                        Spacing = 4
                    };
                    grid.Add(topStackLayout, 0, 0);

                    var bottomStackLayout = new VerticalStackLayout
                    {
                        Spacing = 4,
                        VerticalOptions = LayoutOptions.End
                    };
                    // VerticalOptions End on the bottom stack keeps the buttons at the bottom of
                    // their 60-unit row.
                    grid.Add(bottomStackLayout, 0, 1);

                    // Image and name
                    ImageButton imageButton = new ImageButton
                    {
                        Source = Shared.GetImageSource(icon.Preview),
                        HorizontalOptions = LayoutOptions.Fill,
                        IsEnabled = false,
                        HeightRequest = 150,
                        Aspect = Aspect.AspectFit,
                        Command = new Command<string>(async (page) =>
                        {
                            // The command receives icon.Page through CommandParameter. A page
                            // string that is not a valid absolute URI, or a browser launch that
                            // fails, is logged as info and goes no further.
                            if (page != null)
                            {
                                try
                                {
                                    var uri = new Uri(page);
                                    await Browser.Default.OpenAsync(uri, BrowserLaunchMode.SystemPreferred);
                                }
                                catch
                                {
                                    if (Shared.isDebug)
                                        System.Diagnostics.Trace.WriteLine($"Cannot open page: {page}");
                                    Shared.AppLogger.LogInfo($"Cannot open page: {page}");
                                }
                            }
                        })
                    };
                    // The button is created disabled and is enabled only when Page is non-empty,
                    // so a card with no page never runs the command.
                    imageButton.CommandParameter = icon.Page;
                    topStackLayout.Children.Add(imageButton);
                    if (!string.IsNullOrEmpty(icon.Page))
                        imageButton.IsEnabled = true;

                    Label label = new Label
                    {
                        Text = icon.Name,
                        HorizontalOptions = LayoutOptions.Start
                    };
                    topStackLayout.Children.Add(label);

                    // Version labels, buttons and progress bar
                    string itemState = "notInstalled";
                    // This empty default is only read in the installed and canUpdate branches,
                    // where a match has replaced it.
                    InstalledResource installedVer = new InstalledResource();
                    // Names must match exactly, with case counted. If several installed entries
                    // share a name, the last one wins. Versions are compared as plain strings, so
                    // catalog "1.0" against installed "1.0.0" gives canUpdate.
                    foreach (var installedIcon in installedIcons)
                    {
                        if (icon.Name == installedIcon.Name)
                        {
                            installedVer = installedIcon;
                            itemState = "installed";
                            if (icon.Version != installedIcon.Version)
                                itemState = "canUpdate";
                        }
                    }

                    if (Shared.isDebug)
                        System.Diagnostics.Trace.WriteLine($"Icons > Item State for {icon.Name}: {itemState}");

                    // Hidden unless the switch below finds the icon installed.
                    Label labelInstalledVersion = new Label
                    {
                        Text = "",
                        IsVisible = false,
                        FontSize = 12,
                        HorizontalOptions = LayoutOptions.Start
                    };
                    topStackLayout.Children.Add(labelInstalledVersion);

                    // Download area
                    Label labelInfoDownload = new Label
                    {
                        Text = "Downloading...",
                        HorizontalOptions = LayoutOptions.Start,
                        IsVisible = false
                    };
                    bottomStackLayout.Children.Add(labelInfoDownload);

                    ProgressBar progressBar = new ProgressBar
                    {
                        ProgressColor = Colors.Orange,
                        IsVisible = false,
                        Progress = 0
                    };
                    bottomStackLayout.Children.Add(progressBar);

                    ActivityIndicator activityIndicator = new ActivityIndicator
                    {
                        IsRunning = true,
                        Color = Colors.Orange,
                        IsVisible = false
                    };
                    bottomStackLayout.Children.Add(activityIndicator);

                    // Takes the text after the last '/': "packs/Foo.zip" gives "Foo.zip". With no
                    // '/', LastIndexOf returns -1 and the whole string is kept. The download
                    // command derives its save path the same way, so this path tells whether the
                    // file was already downloaded.
                    string fileName = icon.File.Substring(icon.File.LastIndexOf('/') + 1);
                    string potentialFile = Path.Combine(Shared.userDownloadPath, fileName);
                    var buttonOpen = new Button
                    {
                        Text = "Open",
                        Style = (Style)Application.Current.Resources["GreenButton"],
                        Command = new Command(async (parameter) =>
                        {
                            // The path arrives wrapped in a one-item tuple. Any other parameter is
                            // only logged.
                            if (parameter is Tuple<string> tuple)
                            {
                                string zipPath = tuple.Item1;

                                try
                                {
                                    // If the file is no longer there, nothing happens and nothing
                                    // is logged.
                                    if (File.Exists(zipPath))
                                    {
                                        await Shared.ExecuteFile(zipPath);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    if (Shared.isDebug)
                                        System.Diagnostics.Trace.WriteLine($"Open file error: {ex.Message}");
                                    Shared.AppLogger.LogInfo($"Open file error: {ex.Message}");
                                }
                            }
                            else
                            {
                                if (Shared.isDebug)
                                    System.Diagnostics.Trace.WriteLine($"Open file error: Invalid parameter");
                                Shared.AppLogger.LogInfo($"Open file error: Invalid parameter");
                            }
                        })
                    };
                    buttonOpen.CommandParameter = Tuple.Create<string>(potentialFile);
                    bottomStackLayout.Children.Add(buttonOpen);
                    buttonOpen.IsVisible = false;

                    // Download takes this card's controls from its tuple parameter, so it updates
                    // only its own card.
                    var buttonDownload = new Button
                    {
                        Text = "Download",
                        Command = new Command(async (parameter) =>
                        {
                            // Check that the parameter is of the expected type
                            if (parameter is Tuple<string, Button, ProgressBar, Label, Button> tuple)
                            {
                                string file = tuple.Item1;
                                Button button = tuple.Item2;
                                ProgressBar progressBar = tuple.Item3;
                                Label infoText = tuple.Item4;
                                Button buttonOpen = tuple.Item5;

                                // Hiding the button while the download runs stops a second click
                                // from starting another download.
                                button.IsVisible = false;
                                progressBar.IsVisible = true;
                                infoText.IsVisible = true;
                                // The catalog's File value is appended to Shared.contentUrl, so it
                                // is treated as a path relative to that base URL.
                                string contentUrl = Shared.contentUrl + file;
                                string fileName = file.Substring(file.LastIndexOf('/') + 1);
                                string pathSave = Path.Combine(Shared.userDownloadPath, fileName);

                                try
                                {
                                    // DownloadFileProgress receives the progress bar to update.
                                    // Open is revealed afterwards only if the file now exists at
                                    // potentialFile, which comes from the same icon.File as
                                    // pathSave and so names the same file.
                                    await Shared.DownloadFileProgress(contentUrl, pathSave, progressBar);
                                    if (File.Exists(potentialFile))
                                    {
                                        infoText.IsVisible = false;
                                        progressBar.IsVisible = false;
                                        buttonOpen.IsVisible = true;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // On failure the card returns to its pre-download look, with
                                    // Download visible again, and an alert shows the exception
                                    // message.
                                    if (Shared.isDebug)
                                        System.Diagnostics.Trace.WriteLine($"Download error: {ex.Message}");
                                    Shared.AppLogger.LogInfo($"Download error: {ex.Message}");
                                    button.IsVisible = true;
                                    progressBar.IsVisible = false;
                                    infoText.IsVisible = false;
                                    await Shell.Current.DisplayAlert("Download Failed", ex.Message, "OK");
                                }
                            }
                            else
                            {
                                if (Shared.isDebug)
                                    System.Diagnostics.Trace.WriteLine($"Download error: Invalid parameter");
                                Shared.AppLogger.LogInfo($"Download error: Invalid parameter");
                            }
                        })
                    };
                    // Items 1–5 map to the file path, this button, the progress bar, the
                    // "Downloading..." label and the Open button, in that order.
                    buttonDownload.CommandParameter = Tuple.Create<string, Button, ProgressBar, Label, Button>(icon.File, buttonDownload, progressBar, labelInfoDownload, buttonOpen);
                    bottomStackLayout.Children.Add(buttonDownload);
                    // Hidden by default. The existing-file check and the switch below decide
                    // whether it shows.
                    buttonDownload.IsVisible = false;

                    // Check if updated filed was added and show buttons
                    if (File.Exists(potentialFile))
                    {
                        buttonOpen.IsVisible = true;
                        buttonDownload.IsVisible = false;
                    }

                    // Set components as necessary
                    switch (itemState)
                    {
                        // Only Download is forced visible here. Open stays visible only if the
                        // file was found above.
                        case "notInstalled":
                            // Update the text and command of the button
                            buttonDownload.Text = "Download";
                            buttonOpen.Text = "Open File";
                            buttonDownload.IsVisible = true;
                            break;
                        // An up-to-date install hides both buttons, even if the file is in the
                        // download folder, and marks the card with a green border.
                        case "installed":
                            // Previous version installed
                            border.Stroke = new SolidColorBrush(Colors.Green);
                            // Update the text and command of the button
                            labelInstalledVersion.Text = "Installed: " + installedVer.Version;
                            labelInstalledVersion.IsVisible = true;
                            buttonDownload.IsVisible = false;
                            buttonOpen.IsVisible = false;
                            break;
                        // For catalog version "2.1" against installed "2.0", the card shows
                        // "Installed: 2.0" and "Download 2.1". Open, labelled "Open file (2.1)",
                        // stays visible only if a download already exists.
                        case "canUpdate":
                            // Previous version installed
                            border.Stroke = new SolidColorBrush(Colors.Green);
                            // Update the text and command of the button
                            labelInstalledVersion.Text = "Installed: " + installedVer.Version;
                            labelInstalledVersion.IsVisible = true;
                            buttonDownload.Text = "Download " + icon.Version;
                            buttonOpen.Text = "Open file (" + icon.Version + ")";
                            buttonDownload.IsVisible = true;
                            break;
                    }
                }
            }
        }
    }
}
