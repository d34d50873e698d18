/*
 * Scans a profiles folder for manifest files tagged with one plugin identifier, then draws one
 * card per catalog profile of a chosen device. GetInstalledProfiles produces the list of installed
 * entries that a caller passes to MakeListProfilesFromPicked. There, each catalog profile is
 * matched by name against that list to decide between an "Installed" marker and download controls.
 * The download and open actions are commands that receive tuples holding the file path and the
 * controls they toggle, so each command can change the card's state when it runs. Both methods
 * read paths, the catalog and the debug flag from the static Shared class.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace SyvaRo.Models
{
    public class Profiles
    {
        /// <summary>
        /// Builds the list from disk on every call. A manifest is kept only when its
        /// InstalledByPluginUUID property exists and equals the fixed identifier. Unlike
        /// InstalledResource.GetInstalled, there is no check flag, and the description always comes
        /// from the PreconfiguredName property.
        /// </summary>
        public static List<InstalledResource> GetInstalledProfiles()
        {
            List<InstalledResource> installedItems = new List<InstalledResource>();

            // A null profiles path yields an empty list without touching the file system.
            if (Shared.streamDeckAppDataPath_profiles != null)
            {
                // If listing the folder fails, for example because it is missing or access is
                // denied, control jumps to the outer catch and the result stays empty.
                try
                {
                    // Get the paths of installed items
                    string[] itemDirs = Directory.GetDirectories(Shared.streamDeckAppDataPath_profiles);
                    // Parse the directories of installed items
                    foreach (string dir in itemDirs)
                    {
                        // DirName keeps only the last path segment, so a folder "profiles/abc"
                        // gives "abc", which becomes the resource's DirName.
                        string dirName = Path.GetFileName(dir);
                        // Check if there's a manifest.json file in the directory
                        string manifestFilePath = Path.Combine(dir, "manifest.json");
                        if (File.Exists(manifestFilePath))
                        {
                            // Each directory has its own try, so one unreadable file, invalid JSON
                            // or missing Name, PreconfiguredName or Version property skips only
                            // that folder while the loop continues.
                            try
                            {
                                // Read and parse the manifest.json file
                                string jsonContent = File.ReadAllText(manifestFilePath);
                                using JsonDocument manifestDocument = JsonDocument.Parse(jsonContent);
                                // The JsonDocument is disposed at the end of this block, so the
                                // strings are read out with GetString before the scope ends.
                                JsonElement manifestContent = manifestDocument.RootElement;

                                // Verify if the item was installed by this plugin
                                if (manifestContent.TryGetProperty("InstalledByPluginUUID", out JsonElement prop) && prop.GetString() == "com.ralnevik.blender")
                                {
                                    // Extract necessary information from the manifest
                                    string name = manifestContent.GetProperty("Name").GetString() ?? string.Empty;
                                    // GetProperty throws KeyNotFoundException when a key is
                                    // absent, and GetString throws on a non-string value; both
                                    // land in the inner catch. A JSON null becomes an empty string
                                    // through the ?? fallback.
                                    string description = manifestContent.GetProperty("PreconfiguredName").GetString() ?? string.Empty;
                                    string version = manifestContent.GetProperty("Version").GetString() ?? string.Empty;

                                    // Add the information to the installedItems list
                                    installedItems.Add(new InstalledResource { Name = name, Description = description, Version = version, DirName = dirName });
                                }
                            }
                            catch (Exception ex)
                            {
                                // Failures are written to the trace only when Shared.isDebug is
                                // set; otherwise they pass silently.
                                if (Shared.isDebug) Trace.WriteLine($"Error reading manifest.json in directory {dir}: {ex.Message}");
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // Exceptions that escape the per-directory handling end the whole scan, and
                    // the items gathered so far are returned.
                    if (Shared.isDebug) Trace.WriteLine($"The process failed: {e}");
                }
            }

            return installedItems;
        }

        /// <summary>
        /// Rebuilds the grid's content from scratch. installedProfiles is matched against catalog
        /// entries by Name only, so Version and DirName play no part in the installed state.
        /// </summary>
        public static void MakeListProfilesFromPicked(Grid listProfilesFrame, string selectedDevice, List<InstalledResource> installedProfiles)
        {
            // Clearing first removes the cards of a previous call, so calling again for another
            // device replaces the list instead of appending to it.
            listProfilesFrame.Clear();

            #region List Profiles

            // Wrap lets the fixed-size cards flow into as many rows as the grid's width requires.
            FlexLayout flex = new FlexLayout() { JustifyContent = Microsoft.Maui.Layouts.FlexJustify.Start, Wrap = Microsoft.Maui.Layouts.FlexWrap.Wrap, Padding = new Thickness(10) };
            listProfilesFrame.Children.Add(flex);

            // When the catalog or its Profiles list is null, only the empty FlexLayout is left in
            // the grid.
            if (Shared.BlenderJsonData != null)
            {
                if (Shared.BlenderJsonData?.Profiles != null)
                {
                    // Parse the blocks displayed for download
                    foreach (var profile in Shared.BlenderJsonData.Profiles)
                    {
                        // Only show the profiles of the selected device
                        if (profile.Device != selectedDevice) continue;

                        // Layout
                        Border frame = new Border
                        {
                            WidthRequest = 188,
                            HeightRequest = 320,
                            Padding = 4,
                            Stroke = Colors.Transparent,
                            BackgroundColor = Colors.Black,
                            Opacity = 0.7,
                            StrokeThickness = 4,
                            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle
                            {
                                CornerRadius = new CornerRadius(5, 5, 5, 5)
                            },
                        };

                        // Cards are added to the layout before their content is built, so they
                        // appear in catalog order.
                        flex.Children.Add(frame);

                        // The star row holds the badge, preview, name and status. The fixed
                        // 60-unit row holds the progress and action controls, so the buttons line
                        // up across cards.
                        Grid mainGrid = new Grid
                        {
                            ColumnDefinitions =
                            {
                                new ColumnDefinition { Width = GridLength.Star },
                            },
                            RowDefinitions =
                            {
                                new RowDefinition { Height = GridLength.Star},
                                new RowDefinition { Height = new GridLength(60) },
                            },
                            Padding = new Thickness(4),
                        };

                        frame.Content = mainGrid;

                        // Create a VerticalStackLayout and add it to the Grid
                        VerticalStackLayout vStackTop = new VerticalStackLayout
                        {
                            Spacing = 4,
                        };
                        // Grid.Add takes column then row, so vStackTop goes into row 0.
                        mainGrid.Add(vStackTop, 0, 0);

                        // Create a VerticalStackLayout and add it to the Grid
                        VerticalStackLayout vStackBottom = new VerticalStackLayout
                        {
                            Spacing = 4,
                            VerticalOptions = LayoutOptions.End
                        };
                        // VerticalOptions End pins the download controls to the bottom of the
                        // 60-unit row.
                        mainGrid.Add(vStackBottom, 0, 1);

                        // Create a Border for the type frame
                        Border Btype = new Border
                        {
                            HorizontalOptions = LayoutOptions.Fill,
                            Stroke = profile.Type == "pro" ? Colors.Gold : Colors.Gray,
                            BackgroundColor = profile.Type == "pro" ? Colors.Gold : Colors.Gray,
                            StrokeThickness = 4,
                            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle
                            {
                                CornerRadius = new CornerRadius(3, 3, 3, 3)
                            },
                        };
                        // The badge is gold only when Type equals "pro" exactly, since the
                        // comparison is case-sensitive. Any other value, including "Pro", gives
                        // gray, while the label shows the text upper-cased.
                        vStackTop.Children.Add(Btype);

                        // Create a Label for the type
                        Label typeLabel = new Label
                        {
                            Text = profile.Type,
                            HorizontalOptions = LayoutOptions.Fill,
                            TextTransform = TextTransform.Uppercase,
                            HorizontalTextAlignment = TextAlignment.Center,
                            TextColor = Colors.Black,
                            FontSize = 8,
                            FontAttributes = FontAttributes.Bold
                        };
                        // The label is the badge's content, so the badge color shows only around
                        // the text.
                        Btype.Content = typeLabel;

                        // Create an ImageButton for the preview with padding
                        ImageButton imageButton = new ImageButton
                        {
                            Source = Shared.GetImageSource(profile.Preview),
                            HorizontalOptions = LayoutOptions.Fill,
                            IsEnabled = false,
                            HeightRequest = 150,
                            Aspect = Aspect.AspectFit,
                            Command = new Command<string>(async (page) =>
                            {
                                // The preview command opens Page in the system browser. It
                                // receives CommandParameter, which is set to profile.Page below.
                                if (page != null)
                                {
                                    // The Uri constructor throws on a relative or malformed
                                    // string. The catch hides that and any browser failure,
                                    // logging only in debug mode.
                                    try
                                    {
                                        Uri uri = new Uri(page);
                                        await Browser.Default.OpenAsync(uri, BrowserLaunchMode.SystemPreferred);
                                    }
                                    catch
                                    {
                                        if (Shared.isDebug) Trace.WriteLine($"Cannot open page: {page}");
                                    }
                                }
                            })
                        };
                        // Page may be null or empty here. In that case the button stays disabled,
                        // so the command is not invoked from a tap.
                        imageButton.CommandParameter = profile.Page;
                        vStackTop.Children.Add(imageButton);

                        if (!string.IsNullOrEmpty(profile.Page))
                        {
                            imageButton.IsEnabled = true; // Enable if page URI is set
                        }

                        // Create a Label for the name
                        Label nameLabel = new Label
                        {
                            Text = profile.Name,
                            HorizontalOptions = LayoutOptions.Start,
                        };
                        vStackTop.Children.Add(nameLabel);

                        // Check if a profile has been installed
                        bool installed = false;
                        List<InstalledResource> selectedInstalledProfile = new List<InstalledResource> { };
                        // Every installed entry with the same Name is collected, so duplicates are
                        // all kept, and installed becomes true after the first match.
                        foreach (InstalledResource installedProfile in installedProfiles)
                        {
                            if (profile.Name == installedProfile.Name)
                            {
                                installed = true;
                                selectedInstalledProfile.Add(installedProfile);
                            }
                        }

                        // An installed card gets a green border and a green badge stroke, while
                        // the badge background keeps its type color. No download or open controls
                        // are added to it.
                        if (installed)
                        {
                            frame.Stroke = Colors.Green;
                            // Create a Label for the "Installed" frame
                            Label installedLabel = new Label
                            {
                                Text = "Installed",
                                FontSize = 12,
                                HorizontalOptions = LayoutOptions.Start,
                            };
                            vStackTop.Children.Add(installedLabel);
                            Btype.Stroke = Colors.Green;
                        }
                        else
                        {
                            // Label for the new installation progress
                            Label labelProgress = new Label
                            {
                                HorizontalOptions = LayoutOptions.Start,
                                Text = "Downloading...",
                                IsVisible = false,
                            };
                            // The progress label and progress bar start hidden and are shown only
                            // while the download command runs.
                            vStackBottom.Children.Add(labelProgress);
                            // Progress bar for the new installation progress
                            ProgressBar progressBar = new ProgressBar
                            {
                                ProgressColor = Colors.Orange,
                                IsVisible = false,
                                Progress = 0.0,
                            };
                            vStackBottom.Children.Add(progressBar);
                            // Activity Indicator for the new installation progress
                            ActivityIndicator activityIndicator = new ActivityIndicator
                            {
                                Color = Colors.Orange,
                                IsVisible = false,
                                IsRunning = true
                            };
                            vStackBottom.Children.Add(activityIndicator);

                            // Takes the text after the last '/', so "files/a/b.zip" gives "b.zip".
                            // With no slash, LastIndexOf returns -1, the start becomes 0 and the
                            // whole string is used.
                            string fileName = profile.File.Substring(profile.File.LastIndexOf('/') + 1);
                            // This is the local path where a download of this file lands. The
                            // download command derives the same path from the same profile.File
                            // value, so both existence checks look at one file.
                            string potentialFile = Path.Combine(Shared.userDownloadPath, fileName);

                            // Button to load the new installation
                            Button buttonOpen = new Button
                            {
                                Text = "Open file",
                                Style = (Style)Application.Current.Resources["GreenButton"],
                                Command = new Command(async (object parameter) =>
                                {
                                    // The open command expects the one-item tuple assigned below
                                    // and starts the file only if it still exists when clicked.
                                    var tuple = (Tuple<string>)parameter;
                                    if (tuple != null)
                                    {
                                        string FilePath = tuple.Item1;
                                        try
                                        {
                                            if (File.Exists(FilePath))
                                            {
                                                // Exceptions from ExecuteFile are caught and traced
                                                // in debug mode, and the button stays visible for
                                                // another try.
                                                await Shared.ExecuteFile(FilePath);
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            if (Shared.isDebug) Trace.WriteLine("Error during download or execution: " + ex.Message);
                                        }
                                    }
                                    else
                                    {
                                        if (Shared.isDebug) Trace.WriteLine("Invalid parameter: The parameter");
                                    }
                                })
                            };
                            // The parameter is assigned after construction. Tuple.Create builds a
                            // Tuple<string> matching the cast in the command.
                            buttonOpen.CommandParameter = Tuple.Create(potentialFile);
                            vStackBottom.Children.Add(buttonOpen);
                            buttonOpen.IsVisible = false;

                            // Create a button to download the new file
                            Button buttonDownload = new Button
                            {
                                Text = "Download",
                                Command = new Command(async (object parameter) =>
                                {
                                    // The cast matches the five-item tuple built after the button:
                                    // the catalog file path, this button, the progress bar, the
                                    // progress label and the open button.
                                    var tuple = (Tuple<string, Button, ProgressBar, Label, Button>)parameter;
                                    if (tuple != null)
                                    {
                                        string FilePath = tuple.Item1;
                                        Button buttonDownload = tuple.Item2;
                                        ProgressBar progressBar = tuple.Item3;
                                        Label infoText = tuple.Item4;
                                        Button buttonOpen = tuple.Item5;

                                        // Hiding the download button while the transfer runs
                                        // prevents a second click from starting a parallel
                                        // download of the same file.
                                        buttonDownload.IsVisible = false;
                                        progressBar.IsVisible = true;
                                        infoText.IsVisible = true;

                                        // The URL is joined by plain concatenation, so any
                                        // separator between the base and the file path must come
                                        // from contentUrl or from the File value itself.
                                        string fileUrl = Shared.contentUrl + FilePath;
                                        string fileName = FilePath.Substring(FilePath.LastIndexOf('/') + 1);
                                        string downloadPath = Path.Combine(Shared.userDownloadPath, fileName);

                                        try
                                        {
                                            // DownloadFileProgress is handed the progress bar so
                                            // it can show the transfer's progress. After it
                                            // returns, the open button appears only if the file is
                                            // now on disk.
                                            await Shared.DownloadFileProgress(fileUrl, downloadPath, progressBar);

                                            if (File.Exists(potentialFile))
                                            {
                                                infoText.IsVisible = false;
                                                progressBar.IsVisible = false;
                                                buttonOpen.IsVisible = true;
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            if (Shared.isDebug) Trace.WriteLine("Error during download or execution: " + ex.Message);
                                            // On failure the card returns to its starting state,
                                            // with the download button shown and the progress
                                            // hidden, and an alert shows the exception message.
                                            buttonDownload.IsVisible = true;
                                            progressBar.IsVisible = false;
                                            infoText.IsVisible = false;
                                            await Shell.Current.DisplayAlert("Download Failed", ex.Message, "OK");
                                        }
                                    }
                                    else
                                    {
                                        if (Shared.isDebug) Trace.WriteLine("Invalid parameter: The parameter");
                                    }
                                }),
                            };
                            // The tuple is built after the button exists because the button passes
                            // itself, so the command can hide it without capturing the local
                            // variable.
                            buttonDownload.CommandParameter = Tuple.Create(profile.File, buttonDownload, progressBar, labelProgress, buttonOpen);
                            vStackBottom.Children.Add(buttonDownload);
                            buttonDownload.IsVisible = true;

                            // A file left in the download folder from an earlier session makes the
                            // card offer "Open file" right away instead of "Download".
                            if (File.Exists(potentialFile))
                            {
                                buttonOpen.IsVisible = true;
                                buttonDownload.IsVisible = false;
                            }
                        }
                    }
                }
            }
            #endregion
        }
    }
}
