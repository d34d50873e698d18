/*
 * Loads the app settings from the JSON file at Shared.ralnevikAppDataPath_blender_config into
 * Shared.config, fills in defaults, and saves them back. Read always ends by calling Write when it
 * succeeds, so each successful read also stamps LastUpdated and rewrites the file in indented
 * form.
 */
using System.Text.Json;

namespace SyvaRo.Models
{
    internal class Config
    {
        public static async Task Read()
        {
            if (Shared.isDebug) { System.Diagnostics.Trace.WriteLine("Config Read"); }
            // Starts from the current config, or from defaults when there is none, so a missing
            // file keeps the values already in memory.
            AppConfig localConfig = Shared.config ?? new AppConfig();
            try
            {
                if (File.Exists(Shared.ralnevikAppDataPath_blender_config))
                {
                    string json = await File.ReadAllTextAsync(Shared.ralnevikAppDataPath_blender_config);
                    if (Shared.isDebug) { System.Diagnostics.Trace.WriteLine("Config JSON: " + json); }

                    // JSON that deserializes to null ("null") falls back to a default AppConfig.
                    // Malformed JSON throws and goes to the catch.
                    localConfig = JsonSerializer.Deserialize<AppConfig>(json) ?? new AppConfig();
                }
                else
                {
                    if (Shared.isDebug) { System.Diagnostics.Trace.WriteLine("Config file not found. Creating a new one with default values."); }
                }

                // Ensure DownloadFolder is not null or empty
                if (string.IsNullOrEmpty(localConfig.DownloadFolder))
                {
                    localConfig.DownloadFolder = Shared.userDownloadPath; // Default download folder
                    if (Shared.isDebug) System.Diagnostics.Trace.WriteLine("DownloadFolder set to default: " + localConfig.DownloadFolder);
                }
                string login_url = Shared.BackendApiBaseUrl + "session_login";
                // DMSS is worked out again on every read from the backend base URL, so any stored
                // value is replaced.
                localConfig.DMSS = Shared.EncryptString(login_url);
                if (Shared.isDebug) System.Diagnostics.Trace.WriteLine("Generated DMSS: " + localConfig.DMSS); // Debug output
                
                // Update the shared static config instance with the new data
                Shared.config = localConfig;
                // Write reads Shared.config, so the assignment above must come first.
                await Write();

            }
            catch (Exception ex)
            {
                if (Shared.isDebug) { System.Diagnostics.Trace.WriteLine("Config Read Error: " + ex.Message); }
                Shared.AppLogger.LogError("Config Read Error: " + ex.Message);
                // After any failure, the settings are reset to defaults in memory only; nothing is
                // written back.
                Shared.config = new AppConfig();
            }
        }
        public static async Task Write()
        {
            if (Shared.isDebug) { System.Diagnostics.Trace.WriteLine("Config > Write()"); }
            try
            {
                // Guards callers that run Write before Read, so a defaults file is written rather
                // than a null one.
                if (Shared.config == null)
                {
                    Shared.config = new AppConfig(); // Initialize config if it somehow is null
                    if (Shared.isDebug) { System.Diagnostics.Trace.WriteLine("Shared.config was null, initialized a new AppConfig for writing."); }
                }
                Shared.config.LastUpdated = DateTime.Now;

                // Creates the parent folder on first run so WriteAllTextAsync does not fail on a
                // missing directory.
                string? directoryPath = Path.GetDirectoryName(Shared.ralnevikAppDataPath_blender_config);
                if (!string.IsNullOrEmpty(directoryPath) && !Directory.Exists(directoryPath))
                {
                    Directory.CreateDirectory(directoryPath);
                    if (Shared.isDebug) System.Diagnostics.Trace.WriteLine($"Created directory: {directoryPath}");
                }

                var jsonOptions = new JsonSerializerOptions { WriteIndented = true };
                string updatedJson = JsonSerializer.Serialize(Shared.config, jsonOptions);
                if (Shared.isDebug) System.Diagnostics.Trace.WriteLine($"Writing Config JSON: {updatedJson}");

                await File.WriteAllTextAsync(Shared.ralnevikAppDataPath_blender_config, updatedJson);
                if (Shared.isDebug) System.Diagnostics.Trace.WriteLine("Config written successfully.");
            }
            catch (Exception ex)
            {
                // Unlike the other traces, write failures are always traced, not only in debug
                // mode, and are not passed on to the caller.
                System.Diagnostics.Trace.WriteLine("Config > Write Error: " + ex.Message);
            }
        }
    }
}
