/*
 * Tracks two versions of the plugin: Available, the newest entry in Shared.BlenderJsonData.Plugins
 * together with its download address, and Current, read from manifest.json in the installed plugin
 * folder. PopulateData fills both; IsUpToDate refreshes them before comparing, while
 * IsUpdateAvailable and IsInstallationAvailable read whatever was last loaded. The newest entry is
 * chosen with a zero-padded sort key, and versions are compared part by part as integers.
 */
using System.Diagnostics;
using System.Text.Json;

namespace SyvaRo.Models
{
    public class Plugin
    {
        // Properties
        public PluginData Available { get; private set; } = new PluginData();
        public PluginData Current { get; private set; } = new PluginData();

        // Methods :
        // To Version to Sortable version
        private string VersionToSortable(string version)
        {
            // Keeps each dot part's leading digits and pads them to four: "1.2.10" gives
            // "000100020010" and "1.2.3-beta" gives "000100020003"; with different part counts
            // "1.2" sorts below "1.2.0".
            return string.Join("", version.Split('.')
                                                .Select(v => new string(v
                                                                        .TakeWhile(char.IsDigit)
                                                                        .ToArray())
                                                                        .PadLeft(4, '0')));
        }

        // Compare Versions by providing two semver versions string.
        private int CompareVersions(string v1, string v2)
        {
            // Non-numeric parts count as 0 and missing parts are padded with 0, so "1.2" equals
            // "1.2.0", and "1.10" is greater than "1.9" because 10 > 9.
            var lhs = v1.Split('.').Select(p => int.TryParse(p, out var n) ? n : 0).ToArray();
            var rhs = v2.Split('.').Select(p => int.TryParse(p, out var n) ? n : 0).ToArray();
            for (int i = 0; i < Math.Max(lhs.Length, rhs.Length); i++)
            {
                int a = i < lhs.Length ? lhs[i] : 0;
                int b = i < rhs.Length ? rhs[i] : 0;
                int cmp = a.CompareTo(b);
                if (cmp != 0) return cmp;
            }
            return 0;
        }

        // set available Legacy Plugin Data
        public void SetAvailablePluginData()
        {
            // With no plugin entries, Available keeps its earlier value, which is empty at first.
            if (Shared.BlenderJsonData?.Plugins != null &&
                Shared.BlenderJsonData.Plugins.Any())
            {
                var latestPlugin = Shared.BlenderJsonData.Plugins
                    .OrderByDescending(p => VersionToSortable(p.Version))
                    .First();

                // File becomes a full address by putting Shared.contentUrl before the entry's file
                // name.
                Available = new PluginData
                {
                    Name = latestPlugin.Name,
                    Type = latestPlugin.Type,
                    Version = latestPlugin.Version,
                    File = $"{Shared.contentUrl}{latestPlugin.File}",
                    Description = latestPlugin.Description
                };
            }
        }

        // Set current Legacy Plugin Data 
        public void SetCurrentPluginData()
        {
            if (!string.IsNullOrEmpty(Shared.streamDeckAppDataPath_ralnevikPlugin) &&
                Directory.Exists(Shared.streamDeckAppDataPath_ralnevikPlugin))
            {
                // Load the JSON file
                var manifestPath = Path.Combine(Shared.streamDeckAppDataPath_ralnevikPlugin, "manifest.json");

                // A missing Name or Version property makes GetProperty throw; the catch only
                // traces, and Current keeps its earlier value.
                if (File.Exists(manifestPath))
                {
                    try
                    {
                        var jsonString = File.ReadAllText(manifestPath);
                        using var manifestDocument = JsonDocument.Parse(jsonString);
                        var manifestJson = manifestDocument.RootElement;

                        Current = new PluginData
                        {
                            Name = manifestJson.GetProperty("Name").GetString() ?? string.Empty,
                            Version = manifestJson.GetProperty("Version").GetString() ?? string.Empty
                        };

                    }
                    catch (Exception ex)
                    {
                        Trace.WriteLine($"Error reading manifest.json at {manifestPath}: {ex.Message}");
                    }
                }
            }
        }


        /// <summary>
        /// Populate Available and Current Legacy Plugin Data
        /// </summary>
        public void PopulateData()
        {
            // Available
            SetAvailablePluginData();

            // Current
            SetCurrentPluginData();
        }

        // Validations
        public bool IsUpToDate()
        {
            // Both values are refreshed first, so this check uses the latest catalog and manifest.
            this.PopulateData();

            return Directory.Exists(Shared.streamDeckAppDataPath_ralnevikPlugin) && CompareVersions(Current.Version, Available.Version) == 0;
        }

        public bool IsUpdateAvailable()
        {
            // No refresh happens here, so PopulateData or IsUpToDate must have run for current
            // values.
            if (Directory.Exists(Shared.streamDeckAppDataPath_ralnevikPlugin))
            {
                return CompareVersions(Current?.Version, Available?.Version) < 0;
            }
            return false;
        }

        public bool IsInstallationAvailable()
        {
            // Requires the newest entry's name, version and download address, all empty until
            // SetAvailablePluginData finds an entry.
            return !string.IsNullOrWhiteSpace(Available?.Name) &&
                   !string.IsNullOrWhiteSpace(Available?.Version) &&
                   !string.IsNullOrWhiteSpace(Available?.File);
        }
    }
}
