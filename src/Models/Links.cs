/*
 * Links Blender version folders to the add-on folder shipped inside the plugin folder, and shows
 * each linked version as a removable row. CreateLink adds a link in this order: pick and verify a
 * Blender executable by running it, create the scripts/addons folders for its major version, make
 * a junction (Windows) or symlink (macOS) to the plugin's add-on folder, enable the add-on through
 * Blender, then record the link in Shared.config and write it. Removal starts from a row button
 * built by DisplayLinks, which passes the folder name to RemoveLinksByMajorVersion; that disables
 * the add-on for matching config entries, drops them, writes config, deletes the link and redraws.
 * Rows come from GetLinks, which reads the folders on disk rather than the config. The static
 * layout set by SetLinkStack is the only UI state, so SetLinkStack must run before DisplayLinks
 * for rows to be visible.
 */
using Microsoft.Maui.Devices;
using Microsoft.Maui.Storage;
using System.Diagnostics;

namespace SyvaRo.Models
{
    /// <summary>
    /// Every member is static, so the layout field below is shared by all callers in the app.
    /// </summary>
    public class Links
    {
        // Properties :
        private static VerticalStackLayout LinksStackLayout = new VerticalStackLayout();

        // Methods
        public static List<BlenderLinks> GetLinks()
        {
            // Returns one entry per subfolder of Shared.blenderAppDataPath, or an empty list when
            // that folder is missing; an entry is marked linked only when its name parses as a
            // version at or above Shared.minBlenderVersion and its add-on folder exists.
            List<BlenderLinks> linksResults = new List<BlenderLinks>();

            // global links between plugin and blender installation
            var blenderInstallFoldersPaths = Directory.Exists(Shared.blenderAppDataPath) ? Directory.GetDirectories(Shared.blenderAppDataPath) : null;

            // check if some there are a version high enough
            if (blenderInstallFoldersPaths != null)
            {
                foreach (var blenderInstallFolderPath in blenderInstallFoldersPaths)
                {
                    // The folder name, e.g. "4.2", is both the version tested here and the key
                    // later matched against BlenderLink.MajorVersion when removing.
                    var version = Path.GetFileName(blenderInstallFolderPath);
                    bool isLinked = false;

                    // Version.TryParse needs at least two numeric components, so "4.2" parses
                    // while "config" or "4" does not; such folders are still listed, with IsLinked
                    // false.
                    if (Version.TryParse(version, out var parsedVersion))
                    {
                        var minVersion = new Version(Shared.minBlenderVersion);

                        // Compare versions
                        if (parsedVersion.CompareTo(minVersion) >= 0)
                        {
                            // This path is built the same way as in PrepareScriptAddonPath, so a
                            // link created for MajorVersion "4.2" is found here under folder
                            // "4.2".
                            var binLink = Path.Combine(Shared.blenderAppDataPath, version, "scripts", "addons", "ralnevik_streamdeck_blender");
                            if (Directory.Exists(binLink))
                            {
                                isLinked = true;
                            }
                        }
                    }
                    // Unlinked folders are kept in the result; DisplayLinks filters them out.
                    linksResults.Add(new BlenderLinks { Link = version, IsLinked = isLinked });
                }
            }

            return linksResults;
        }

        // LinkStackLayout Setter ...
        public static void SetLinkStack(VerticalStackLayout layout)
        {
            if (Shared.isDebug)
                Trace.WriteLine($"SetLinkStack({layout})");

            // Replaces the static default layout; until this runs, DisplayLinks fills a layout
            // that is not on screen.
            LinksStackLayout = layout;
        }

        // LinksStackLayout - Display Links
        public static void DisplayLinks()
        {
            // Rebuilds every row from disk on each call; clearing first keeps rows from doubling
            // when this runs again after a create or remove.
            if (Shared.isDebug)
                Trace.WriteLine("DisplayLinks()");

            // Clear Existing links !!!!!!!
            LinksStackLayout.Clear();

            // Loop and add
            var blenderLinks = GetLinks()
                                .Where(link => link.IsLinked)
                                .ToList()
                                ;

            foreach (var blenderLink in blenderLinks)
            {
                // Each linked folder gets one row: a remove button followed by a spinner that
                // stays hidden until removal starts.
                var horizontalStackLayout = new HorizontalStackLayout
                {
                    HorizontalOptions = LayoutOptions.Start,
                    Spacing = 10
                };

                // Create ActivityIndicator
                var busyIndicator = new ActivityIndicator
                {
                    IsRunning = true,
                    IsVisible = false,
                    Color = Colors.Orange
                };

                // Create Button
                var button = new Button
                {
                    Text = "Remove from " + blenderLink.Link,
                    WidthRequest = -1
                };

                // Set Button's Command
                button.Command = new Command(async (parameter) =>
                {
                    // Explicitly cast parameter to a Tuple<string, Button, ActivityIndicator>
                    var passedTuple = (Tuple<string, Button, ActivityIndicator>)parameter;

                    // Deconstruct the tuple
                    var linkName = passedTuple.Item1;
                    // The command reads the folder name, button and spinner from CommandParameter,
                    // which is assigned after the command; the cast needs that value to be exactly
                    // a Tuple<string, Button, ActivityIndicator>.
                    var btn = passedTuple.Item2;
                    var indicator = passedTuple.Item3;

                    // Show indicator and disable button
                    btn.IsEnabled = false;
                    // The button is disabled before the await so repeated taps cannot start a
                    // second removal of the same version while one is running.
                    indicator.IsVisible = true;

                    // The finally restores the button and hides the spinner even if removal
                    // throws; after a successful removal DisplayLinks has already rebuilt the
                    // rows, so these controls are no longer in the layout.
                    try
                    {
                        // The folder name, e.g. "4.2", is passed as the major version to match
                        // config entries.
                        await RemoveLinksByMajorVersion(linkName); // Pass the extracted LinkName
                    }
                    finally
                    {
                        // Re-enable button and hide indicator
                        btn.IsEnabled = true;
                        indicator.IsVisible = false;
                    }
                });

                // Set the CommandParameter as a Tuple
                button.CommandParameter = Tuple.Create(blenderLink.Link, button, busyIndicator);

                // Set Button Style
                button.Style = (Style)Application.Current.Resources["RedButton"];

                // Add Button and ActivityIndicator to HorizontalStackLayout
                horizontalStackLayout.Children.Add(button);
                // The button lookup above requires a "RedButton" style in the application
                // resources.
                horizontalStackLayout.Children.Add(busyIndicator);

                // Add all these to the link
                LinksStackLayout.Children.Add(horizontalStackLayout);
            }
        }

        // Add a new link
        public static async Task CreateLink()
        {
            // Runs even when the user cancels, since DisplayLinks at the end redraws in every
            // case.
            if (Shared.isDebug)
                Trace.WriteLine("Link to Blender");

            Shared.AppLogger.LogInfo("Link to Blender");

            // Null means the pick was cancelled or the file failed verification; an alert has
            // already been shown for failures, and all link steps are skipped.
            BlenderLink new_link = await PickBlenderExe();
            if (new_link != null)
            {
                if (Shared.isDebug)
                    Trace.WriteLine($"New Link:{new_link.Version}, {new_link.MajorVersion}, {new_link.ExePath}");

                // Creates the scripts and addons folders for the major version and returns the
                // path the link will occupy; the link must exist before Blender is asked to enable
                // the add-on, and config is updated last.
                string linkPath = await PrepareScriptAddonPath(new_link.MajorVersion);
                // The link points at the add-on folder inside the plugin folder;
                // CreateSymbolicLink stops with an alert if that folder is missing.
                string targetPath = Path.Combine(Shared.streamDeckAppDataPath_ralnevikPlugin, "ralnevik_streamdeck_blender");

                // Add a symbolic link
                await CreateSymbolicLink(linkPath, targetPath);

                // enable the blender addon.
                await EnableDisableBlenderAddon("enable", new_link);

                // Update Config Links and persist !
                await UpdateConfigLinks("add", new_link);
            }

            // Refresh the linked Blenders
            DisplayLinks();
        }

        // Remove links based on the Blender major version indicated
        // vraiment trés spécifique à l'add-on ralnevik blender
        private static async Task RemoveLinksByMajorVersion(string majorVersion)
        {
            // ToList takes a snapshot because the loop below removes entries from
            // Shared.config.Links, which would break enumerating the live list.
            var links = Shared.config.Links.Where(x => x.MajorVersion == majorVersion).ToList();

            // With no matching entries nothing is disabled, written or redrawn.
            if (links.Count == 0)
            {
                Shared.AppLogger.LogError($"No links found for major version {majorVersion}");
                return;
            }

            // Disable addon for each corresponding link and update configuration
            foreach (var link in links)
            {
                // Each entry has its own try, so a failure leaves that entry in config and the
                // loop moves to the next one.
                try
                {
                    await EnableDisableBlenderAddon("disable", link); // Disable the addon
                    // An entry is removed from config only after its disable call has returned.
                    Shared.config.Links.Remove(link);                 // Remove link from config
                    Shared.AppLogger.LogInfo($"Removed link config for {link.ExePath}");
                }
                catch (Exception ex)
                {
                    Shared.AppLogger.LogError($"Failed to disable addon for {link.ExePath}: {ex.Message}");
                }
            }

            // Save updated configuration
            try
            {
                // Config is written, then the link is deleted, then rows are redrawn; an exception
                // in any step skips the later ones and is only logged.
                await Config.Write(); // Write changes to the file
                // The link is deleted once per major version, since several executables can share
                // the same version folder.
                await RemoveSymbolicLink(majorVersion);
                DisplayLinks(); // Refresh UI
            }
            catch (Exception ex)
            {
                Shared.AppLogger.LogError($"Failed to finalize link removal for {majorVersion}: {ex.Message}");
            }
        }


        private static async Task RemoveSymbolicLink(string majorVersion)
        {
            // Errors are logged, not rethrown, so removal continues to the redraw.
            try
            {
                // Construct the path for the symbolic link
                string linkPath = await PrepareScriptAddonPath(majorVersion, createFolders: false);

                // createFolders false keeps PrepareScriptAddonPath from creating folders while
                // only the path is being built.
                if (Directory.Exists(linkPath))
                {
                    // Deleted recursively; if the path does not exist the call is skipped and an
                    // error is logged.
                    Directory.Delete(linkPath, true);
                    Shared.AppLogger.LogInfo($"Deleted symbolic link at {linkPath}");
                }
                else
                {
                    Shared.AppLogger.LogError($"Link path does not exist: {linkPath}");
                }
            }
            catch (Exception ex)
            {
                Shared.AppLogger.LogError($"Error deleting symbolic link for {majorVersion}: {ex.Message}");
            }
        }

        /// <summary>
        /// Gets the Major Version out of the full version number
        /// </summary>
        /// <param name="fullVersion"></param>
        /// <returns></returns>
        private static async Task<string> GetMajorVersion(string fullVersion)
        {
            if (Shared.isDebug)
                Trace.WriteLine($"GetMajorVersion({fullVersion})");

            string majorVersion = string.Empty;

            // Keeps the first two dot parts: "4.2.1" gives "4.2"; input with no dot, such as
            // "Unknown", gives an empty string.
            var parts = fullVersion.Split('.');
            if (parts.Length >= 2)
            {
                // two digits (e.g. "4.2") for your symlink folder name
                majorVersion = $"{parts[0]}.{parts[1]}";
            }

            return majorVersion;
        }

        /// <summary>
        /// On macOS the FilePicker can return the .app bundle ("com.apple.application-bundle")
        /// instead of the executable itself. Resolve to the actual Blender binary inside it.
        /// </summary>
        private static string ResolveMacBlenderExecutable(string pickedPath)
        {
            // .app bundle picked directly → descend into it
            if (pickedPath.EndsWith(".app", StringComparison.OrdinalIgnoreCase))
            {
                // A picked bundle such as "/Applications/Blender.app" becomes
                // "/Applications/Blender.app/Contents/MacOS/Blender"; null is returned when that
                // file is missing.
                var candidate = Path.Combine(pickedPath, "Contents", "MacOS", "Blender");
                if (!File.Exists(candidate))
                    return null;

                return candidate;
            }

            // Points inside the bundle → use it as is
            if (pickedPath.Contains("/Contents/MacOS/"))
            {
                // A path already inside the bundle is used unchanged when the file exists.
                if (!File.Exists(pickedPath))
                    return null;

                return pickedPath;
            }

            // Any other path is accepted only if it is an existing file.
            return File.Exists(pickedPath) ? pickedPath : null;
        }

        // Pick a Blender Executable from the Finder/Explorer
        private static async Task<BlenderLink> PickBlenderExe()
        {
            if (Shared.isDebug)
                Trace.WriteLine("PickBlenderExe()");

            try
            {
                // Windows pickers show .exe files; macOS pickers show application bundles, which
                // are then resolved to the binary inside.
                var fileType = new FilePickerFileType(new Dictionary<DevicePlatform, IEnumerable<string>>
                {
                    { DevicePlatform.WinUI, new[] { ".exe" } },

                    // macOS: pick the Blender.app bundle (a folder); we then run the executable inside it.
                    { DevicePlatform.MacCatalyst, new[] { "com.apple.application-bundle" } }
                });

                var result = await FilePicker.PickAsync(new PickOptions
                {
                    PickerTitle = "Select Blender Executable",
                    FileTypes = fileType
                });
                // A null result means the user cancelled the picker.
                if (result == null)
                    return null;

                string blenderPath = result.FullPath;

                if (Shared.platform == "MacCatalyst")
                {
                    // A null from the resolver triggers an alert and ends the pick.
                    blenderPath = ResolveMacBlenderExecutable(blenderPath);
                    if (blenderPath == null)
                    {
                        await Shell.Current.DisplayAlert("Error", "Could not locate the Blender executable inside the selected .app.", "OK");
                        return null;
                    }
                }

                // Checked on every platform, so a Windows path that vanished after picking is also
                // rejected.
                if (!File.Exists(blenderPath))
                {
                    await Shell.Current.DisplayAlert("Error", $"Executable not found:\n{blenderPath}", "OK");
                    return null;
                }

                // Prepare to verify Blender
                var startInfo = new ProcessStartInfo
                {
                    FileName = blenderPath,
                    Arguments = "--background --python-expr \"import bpy; print('@@@' + bpy.app.version_string + '@@@')\"",
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };

                // Blender runs headless and prints its version between @@@ markers, which lets the
                // version line be found among Blender's other output.
                using var process = Process.Start(startInfo);
                if (process == null)
                    return null;

                // Both streams are read to the end before waiting for exit.
                string output = await process.StandardOutput.ReadToEndAsync();
                string errorOutput = await process.StandardError.ReadToEndAsync();

                await process.WaitForExitAsync();

                if (Shared.isDebug)
                {
                    Trace.WriteLine($"STDOUT: {output}");
                    Trace.WriteLine($"STDERR: {errorOutput}");
                }

                // Validate if it's a Blender executable
                if (string.IsNullOrWhiteSpace(output) || !output.ToLower().Contains("blender"))
                {
                    // Output must contain "blender" in any letter case, otherwise the file is
                    // rejected.
                    await Shell.Current.DisplayAlert("Error", "The selected file does not appear to be a valid Blender executable.", "OK");
                    return null;
                }

                // parse out your version string
                const string marker = "@@@";
                // The version comes from the first line holding the marker: "@@@4.2.1@@@\r"
                // becomes "4.2.1" after the markers are removed and Trim drops the carriage
                // return.
                var line = output
                    .Split('\n')
                    .FirstOrDefault(l => l.Contains(marker));

                // Without a marker line the version becomes "Unknown", and GetMajorVersion then
                // returns an empty major version.
                var version = line
                    ?.Replace(marker, "")
                    .Trim() ?? "Unknown";

                // Extract Blender Version and Major version
                var majorVersion = await GetMajorVersion(version);

                // A returned link carries an existing executable path and the version it reported.
                return new BlenderLink
                {
                    Version = version,
                    MajorVersion = majorVersion,
                    ExePath = blenderPath
                };
            }
            catch (Exception ex)
            {
                // Any exception is shown to the user and turned into null, so callers only see
                // null or a verified link.
                await Shell.Current.DisplayAlert("Error", $"Could not verify Blender executable:\n{ex.Message}", "OK");
                return null;
            }
        }


        /// <summary>
        /// Create Symbolic Link (Symlink)
        /// </summary>
        /// <param name="junctionPoint"></param>
        /// <param name="targetDir"></param>
        /// <returns></returns>
        private static async Task CreateSymbolicLink(string junctionPoint, string targetDir)
        {
            if (Shared.isDebug)
                Trace.WriteLine($"CreateSymbolicLink({junctionPoint}, {targetDir})");

            Shared.AppLogger.LogInfo($"Create symbolic link from: {junctionPoint} to target: {targetDir})");

            // The target must exist, since the link would point at nothing.
            if (!Directory.Exists(targetDir))
            {
                await Shell.Current.DisplayAlert("Error", "Cannot create Symbolic Link, folder with Blender add-on missing. Check if Stream Deck plugin is installed.", "OK");
                Shared.AppLogger.LogError("Create symbolic link failed: Cannot create Symbolic Link, target folder is missing.");
                return;
            }

            try
            {
                // FileName stays empty on platforms other than Windows and macOS, so Process.Start
                // throws and the catch below reports it.
                ProcessStartInfo processInfo = new ProcessStartInfo();
                if (DeviceInfo.Current.Platform == DevicePlatform.WinUI)
                {
                    // mklink /J makes a directory junction through cmd, with both paths quoted so
                    // spaces are kept.
                    processInfo = new ProcessStartInfo("cmd.exe", $"/c mklink /J \"{junctionPoint}\" \"{targetDir}\"")
                    {
                        CreateNoWindow = true,
                        UseShellExecute = false
                    };
                }
                else if (DeviceInfo.Current.Platform == DevicePlatform.MacCatalyst)
                {
                    processInfo = new ProcessStartInfo
                    {
                        FileName = "ln",
                        UseShellExecute = false
                    };
                    // ln -s takes the target first and the new link path second; ArgumentList
                    // passes each path as one argument without manual quoting.
                    processInfo.ArgumentList.Add("-s");
                    processInfo.ArgumentList.Add(targetDir);
                    processInfo.ArgumentList.Add(junctionPoint);
                }

                using var process = Process.Start(processInfo);
                if (process == null)
                {
                    if (Shared.isDebug)
                        Trace.WriteLine("Create Sym Link > Failed to start the process.");

                    Shared.AppLogger.LogError("Create symbolic link failed: Failed to start the process.");
                    return;
                }

                // Waits synchronously for the link command before checking its result.
                process.WaitForExit();

                // A non-zero exit code is logged only; no alert is shown in this case.
                if (process.ExitCode != 0)
                {
                    if (Shared.isDebug)
                        Trace.WriteLine($"Create Sym Link > Failed to execute command.");

                    Shared.AppLogger.LogError("Create symbolic link failed: Failed to execute command.");
                    return;
                }

                Shared.AppLogger.LogInfo("Symbolic link created successfully.");
            }
            catch (Exception ex)
            {
                // Exceptions are both logged and shown as an alert, and never rethrown to
                // CreateLink.
                Shared.AppLogger.LogError($"Create symbolic link failed: Failed to create Symbolic Link with exception: {ex.Message}");
                await Shell.Current.DisplayAlert("Error", $"Failed to create Symbolic Link with exception: {ex.Message}", "OK");
            }
        }

        /// <summary>
        /// Returns
        /// &lt;blenderAppDataPath&gt;/&lt;majorVersion&gt;/scripts/addons/ralnevik_streamdeck_blender.
        /// With createFolders false nothing is created, so the returned path may not exist.
        /// </summary>
        private static async Task<string> PrepareScriptAddonPath(string majorVersion, bool createFolders = true)
        {
            // Returns
            // <blenderAppDataPath>/<majorVersion>/scripts/addons/ralnevik_streamdeck_blender;
            // Directory.CreateDirectory also creates the version folder itself when missing.
            if (Shared.isDebug)
                Trace.WriteLine($"PrepareScriptAddonFolders({majorVersion},{createFolders})");

            // Create Scripts folder for blender version
            string appScripts = Path.Combine(Path.Combine(Shared.blenderAppDataPath, majorVersion), "scripts");
            if (!Directory.Exists(appScripts) & createFolders)
            {
                Directory.CreateDirectory(appScripts);
            }

            // Create Addons folder for blender version
            string appAddons = Path.Combine(appScripts, "addons");
            // The last path segment is never created here, because the link command must create it
            // and fails if it already exists as a folder.
            if (!Directory.Exists(appAddons) & createFolders)
            {
                Directory.CreateDirectory(appAddons);
            }

            // Get app addon data path
            return Path.Combine(appAddons, "ralnevik_streamdeck_blender");
        }


        // Enabled Disable Addon (all in one to simplify things)
        private static async Task EnableDisableBlenderAddon(string task, BlenderLink link)
        {
            if (Shared.isDebug)
                Trace.WriteLine($"Enable Blender Addon with task: {task}, for exe path: {link.ExePath}");

            Shared.AppLogger.LogInfo($"Enable Blender Addon with task: {task}, for exe path: {link.ExePath}");

            try
            {
                // The expression is placed inside double quotes in the Arguments string below, so
                // it must use only single quotes.
                const string RALNEVIK_ADDON_NAME = "ralnevik_streamdeck_blender";
                string pythonExpr = string.Empty;

                // Any task other than "enable" or "disable" leaves the expression empty.
                switch (task)
                {
                    // Enables the add-on only if it is not already listed in the preferences, then
                    // saves user preferences so the change lasts beyond this background run.
                    case "enable":
                        // Command to enable the add-on and save preferences
                        pythonExpr =
                            $"import bpy; a='{RALNEVIK_ADDON_NAME}'; " +
                            "bpy.ops.preferences.addon_enable(module=a) if a not in bpy.context.preferences.addons else None; " +
                            "bpy.ops.wm.save_userpref(); " +
                            "print('@@@Addon enabled@@@')";
                        break;

                    // Disables only if the add-on is currently enabled, then saves preferences.
                    case "disable":
                        // Command to disable the add-on and save preferences
                        pythonExpr =
                            $"import bpy; a='{RALNEVIK_ADDON_NAME}'; " +
                            "bpy.ops.preferences.addon_disable(module=a) if a in bpy.context.preferences.addons else None; " +
                            "bpy.ops.wm.save_userpref();";
                        break;
                }

                var startInfo = new ProcessStartInfo
                {
                    FileName = link.ExePath,
                    Arguments = $"--background --python-expr \"{pythonExpr}\"",
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };

                using (var process = Process.Start(startInfo))
                {
                    // If no process starts, this returns without logging or an alert.
                    if (process == null)
                    {
                        return;
                    }

                    // Both streams are drained before waiting for exit; stdout is logged and
                    // stderr is discarded.
                    string output = await process.StandardOutput.ReadToEndAsync();
                    await process.StandardError.ReadToEndAsync();

                    await process.WaitForExitAsync();

                    Shared.AppLogger.LogInfo($"\nSuccessfully executed '{task}' for Blender add-on. Output: {output.Trim()}");
                }
            }
            catch (Exception ex)
            {
                // Failures are logged and shown but not rethrown, so callers go on to their next
                // step.
                Shared.AppLogger.LogInfo($"Enable Blender Addon Error: Could not {task} Blender add-on:\n{ex.Message}");
                await Shell.Current.DisplayAlert("Error", $"Could not {task} Blender add-on:\n{ex.Message}", "OK");
            }
        }

        /// <summary>
        /// Update Legacy Config file for the plugin to work.
        /// </summary>
        /// <param name="task"></param>
        /// <param name="blenderLink"></param>
        /// <returns></returns>
        private static async Task UpdateConfigLinks(string task, BlenderLink blenderLink)
        {
            if (Shared.isDebug)
                Trace.WriteLine($"UpdateConfigLinks({task},{blenderLink.ExePath})");

            // Entries are matched by executable path, ignoring letter case.
            var existingLink = Shared.config.Links.FirstOrDefault(x => x.ExePath.Equals(blenderLink.ExePath, StringComparison.OrdinalIgnoreCase));

            switch (task)
            {
                case "add":
                    // A duplicate add returns before writing, so config on disk is left unchanged.
                    if (existingLink != null)
                        return;

                    Shared.config.Links.Add(blenderLink);

                    // The list is kept in ordinal text order of Version, e.g. "3.6.5" before
                    // "4.2.1".
                    Shared.config.Links = Shared.config.Links.OrderBy(x => x.Version, StringComparer.OrdinalIgnoreCase).ToList();
                    break;

                case "remove":
                    if (existingLink == null)
                        return;

                    Shared.config.Links.Remove(existingLink);
                    break;
            }

            // Written after every add or remove; a task other than "add" or "remove" writes the
            // list unchanged.
            await Config.Write();
        }
    }
}
