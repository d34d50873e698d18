using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.Json;

namespace SyvaRo.Models
{
    /// <summary>
    /// Two instances are equal when all four strings match exactly. List lookups and hashing depend
    /// on this.
    /// </summary>
    public class InstalledResource
    {
        public string Name { get; set; } = string.Empty; // Name of the installed item
        public string Description { get; set; } = string.Empty; // Description of the installed item
        public string Version { get; set; } = string.Empty; // Version of the installed item
        public string DirName { get; set; } = string.Empty; // directory name of the installed item

        // Override Equals method
        public override bool Equals(object? obj)
        {
            // String == is ordinal and case-sensitive, so names differing only in case count as
            // different items.
            if (obj is not InstalledResource other) return false;
            return Name == other.Name &&
                   Description == other.Description &&
                   Version == other.Version &&
                   DirName == other.DirName;
        }

        // Override GetHashCode method
        public override int GetHashCode()
        {
            // This must combine the same fields Equals compares, or equal items would hash
            // differently.
            return HashCode.Combine(Name, Description, Version, DirName);
        }

        // Method to get the installed resources
        public static List<InstalledResource> GetInstalled(string path, bool check, string propertyName)
        {
            List<InstalledResource> installedItems = new List<InstalledResource>();

            // A null path gives an empty list instead of an exception.
            if (path != null)
            {
                // If the directory listing fails, for example because the path is missing, the
                // error is traced and the empty list is returned.
                try
                {
                    // Get the paths of installed items
                    string[] itemDirs = Directory.GetDirectories(path);

                    // Parse the directories of installed items
                    foreach (string dir in itemDirs)
                    {
                        // This is the last path segment only, for example ".../profiles/abc"
                        // becomes "abc".
                        string dirName = Path.GetFileName(dir);

                        // Check if there's a manifest.json file in the directory
                        string manifestFilePath = Path.Combine(dir, "manifest.json");
                        // Subdirectories without a manifest are skipped without any log entry.
                        if (File.Exists(manifestFilePath))
                        {
                            // A bad manifest drops only its own directory, and the loop goes on
                            // with the rest.
                            try
                            {
                                // Read and parse the manifest.json file
                                string jsonContent = File.ReadAllText(manifestFilePath);
                                using JsonDocument manifestDocument = JsonDocument.Parse(jsonContent);
                                // When check is false the manifest is still parsed, so parse
                                // errors are still traced, but nothing is added and the result is
                                // always empty.
                                JsonElement manifestContent = manifestDocument.RootElement;

                                // Only collect the item when requested
                                if (check)
                                {
                                    // Extract necessary information from the manifest
                                    string name = manifestContent.GetProperty("Name").GetString() ?? string.Empty;
                                    // propertyName chooses which manifest field becomes
                                    // Description. A missing field throws and is caught below, so
                                    // the item is left out. A JSON null becomes an empty string.
                                    string description = manifestContent.GetProperty(propertyName).GetString() ?? string.Empty;
                                    string version = manifestContent.GetProperty("Version").GetString() ?? string.Empty;

                                    // Add the information to the installedItems list
                                    installedItems.Add(new InstalledResource { Name = name, Description = description, Version = version, DirName = dirName });
                                }
                            }
                            catch (Exception ex)
                            {
                                // This is traced without a debug check, unlike the Profiles
                                // version.
                                Trace.WriteLine($"Error reading manifest.json in directory {dir}: {ex.Message}");
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    Trace.WriteLine($"The process failed: {e}");
                }
            }

            // The list is empty for a null path, a listing failure, check == false, or no readable
            // manifests.
            return installedItems;
        }
    }
}
