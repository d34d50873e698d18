/*
 * Holds the app's process-wide state as static fields, plus the helpers that use it. SetVars must
 * run first: it fills the per-platform folder paths that MakeDirs, the image helpers and the
 * download helpers all read. PreloadImages gathers preview URLs from BlenderJsonData into
 * imageUrls, deletes local images whose file names are not in that list, then downloads the
 * missing ones, so GetImageSource can prefer a local copy. EncryptString and DecryptString derive
 * the same key and IV, so text round-trips only between the two. Most helpers catch and report
 * their own failures; DownloadFileProgress instead cleans up and rethrows.
 */
using System.Security.Cryptography;
using System.Text;
using System.Diagnostics;

namespace SyvaRo.Models;

/// <summary>
/// Every member is static, so this state is shared by the whole process and outlives any page that
/// reads it.
/// </summary>
internal class Shared
{
    public static bool isFree = true;
    /// <summary>
    /// Controls the optional Trace diagnostics. Error traces, some download traces and the
    /// AppLogger call are written whatever its value.
    /// </summary>
    public static bool isDebug = true;
    public const string pluginName = "com.ralnevik.blender";
    public const string manifestName = "manifest.json";
    /// <summary>
    /// Used as the plugin's folder name under the host app's Plugins folder; pluginBlenderName is
    /// then joined beneath that folder.
    /// </summary>
    public const string pluginUUID = "com.ralnevik.blender.sdPlugin";
    public const string pluginBlenderName = "ralnevik_streamdeck_blender";
    public const string pluginBlenderUUID = "com.ralnevik.blender.sdPlugin.ralnevik_streamdeck_blender";
    public static string appVersion = "1.0.3";
    public static string appName = "For Blender";
    public static AppLogger AppLogger = new();
    public static UserData userData = new();

    public static string version = "0.1";
    public static string minBlenderVersion = "4.2";
    public static string contentUrl = "https://plugin-vendor.example/attachments/";
    public static string blenderJSonUrl = "https://plugin-vendor.example/attachments/blender.json";
    /// <summary>
    /// Starts null, and PreloadImages does nothing while it stays null.
    /// </summary>
    public static BlenderJSON BlenderJsonData;

    /// <summary>
    /// This field and the other empty path fields below stay empty until SetVars assigns them.
    /// </summary>
    public static string streamDeckAppDataPath_blenderAddon = "";
    /// <summary>
    /// On MacCatalyst, SetVars replaces this value with "/Applications".
    /// </summary>
    public static string ProgramFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
    public static string StartMenuPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu);
    public static string UserProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
    public static string appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
    public static string streamDeckAppDataPath = "";
    public static string streamDeckAppDataPath_profiles = "";
    public static string streamDeckAppDataPath_icons = "";
    public static string streamDeckAppDataPath_ralnevikPlugin = "";
    public static string blenderAppDataPath = "";

    public static List<InstalledResource> installedProfiles = new();
    public static Plugin Plugin = new();

    public static string streamDeckApp = string.Empty;
    public static string userDownloadPath = "";

    public static string platform = string.Empty;
    public static string ralnevikAppDataPath = string.Empty;
    public static string ralnevikAppDataPath_blender = string.Empty;
    public static string ralnevikAppDataPath_blender_config = string.Empty;
    public static string ralnevikAppDataPath_blender_downloads = string.Empty;
    public static string ralnevikAppDataPath_blender_images = string.Empty;
    public static string ralnevikAppDataPath_blender_log = string.Empty;

    public static AppConfig config = new();
    public static UsersService usersService = new();
    public static string BackendApiBaseUrl = "https://plugin-vendor.example/wp-json/vendor-users/v1/";

    private static string EncryptKey = "<ENCRYPTION_KEY_PLACEHOLDER>";

    /// <summary>
    /// Only the WinUI and MacCatalyst branches set the base folders. On any other platform they
    /// keep their empty defaults, so the paths derived at the end become relative names such as
    /// "Downloads".
    /// </summary>
    public static async Task SetVars()
    {
        if (Microsoft.Maui.Devices.DeviceInfo.Current.Platform == Microsoft.Maui.Devices.DevicePlatform.WinUI)
        {
            platform = "WinUI";
            ralnevikAppDataPath = Path.Combine(Shared.appDataPath, "RalneVik");

            ralnevikAppDataPath_blender = Path.Combine(ralnevikAppDataPath, "Blender");

            streamDeckAppDataPath = Path.Combine(Shared.appDataPath, "Elgato", "StreamDeck");
            streamDeckAppDataPath_profiles = Path.Combine(Shared.streamDeckAppDataPath, "ProfilesV2");
            streamDeckAppDataPath_icons = Path.Combine(Shared.streamDeckAppDataPath, "IconPacks");
            streamDeckAppDataPath_ralnevikPlugin = Path.Combine(Shared.streamDeckAppDataPath, "Plugins", Shared.pluginUUID);
            streamDeckAppDataPath_blenderAddon = Path.Combine(Shared.streamDeckAppDataPath_ralnevikPlugin, Shared.pluginBlenderName);
            blenderAppDataPath = Path.Combine(Shared.appDataPath, "Blender Foundation", "Blender");
            streamDeckApp = Path.Combine(Shared.StartMenuPath, "Programs", "Elgato", "Stream Deck", "Stream Deck.lnk");
        }
        else if (Microsoft.Maui.Devices.DeviceInfo.Current.Platform == Microsoft.Maui.Devices.DevicePlatform.MacCatalyst)
        {
            platform = "MacCatalyst";
            // The special-folder lookup is not used for this value on MacCatalyst; the
            // applications folder is set directly instead.
            ProgramFiles = "/Applications";

            ralnevikAppDataPath = Path.Combine(Shared.appDataPath, Shared.pluginName);
            // On this platform the blender data folder is the base folder itself, so MakeDirs'
            // second creation step finds it already present.
            ralnevikAppDataPath_blender = ralnevikAppDataPath;

            streamDeckAppDataPath = Path.Combine(Shared.appDataPath, "com.elgato.StreamDeck");
            streamDeckAppDataPath_profiles = Path.Combine(Shared.streamDeckAppDataPath, "ProfilesV2");
            streamDeckAppDataPath_icons = Path.Combine(Shared.streamDeckAppDataPath, "IconPacks");
            streamDeckAppDataPath_ralnevikPlugin = Path.Combine(Shared.streamDeckAppDataPath, "Plugins", Shared.pluginUUID);
            streamDeckAppDataPath_blenderAddon = Path.Combine(Shared.streamDeckAppDataPath_ralnevikPlugin, Shared.pluginBlenderName);
            blenderAppDataPath = Path.Combine(Shared.appDataPath, "Blender");
            streamDeckApp = "/Applications/Elgato Stream Deck.app";
        }

        // Computed after both branches, so each platform shares the same layout: Downloads,
        // Images, config.json and log.txt under ralnevikAppDataPath_blender.
        ralnevikAppDataPath_blender_downloads = Path.Combine(ralnevikAppDataPath_blender, "Downloads");
        userDownloadPath = Path.Combine(Shared.UserProfile, "Downloads");

        ralnevikAppDataPath_blender_config = Path.Combine(Shared.ralnevikAppDataPath_blender, "config.json");
        ralnevikAppDataPath_blender_images = Path.Combine(Shared.ralnevikAppDataPath_blender, "Images");
        ralnevikAppDataPath_blender_log = Path.Combine(Shared.ralnevikAppDataPath_blender, "log.txt");
    }

    /// <summary>
    /// Depends on SetVars having run. Parents are checked before children, and an existing folder
    /// is left as it is.
    /// </summary>
    public static async Task MakeDirs()
    {
        if (!Directory.Exists(ralnevikAppDataPath))
        {
            Directory.CreateDirectory(ralnevikAppDataPath);
        }

        if (!Directory.Exists(ralnevikAppDataPath_blender))
        {
            Directory.CreateDirectory(ralnevikAppDataPath_blender);
        }

        if (!Directory.Exists(ralnevikAppDataPath_blender_downloads))
        {
            Directory.CreateDirectory(ralnevikAppDataPath_blender_downloads);
        }

        if (!Directory.Exists(ralnevikAppDataPath_blender_images))
        {
            Directory.CreateDirectory(ralnevikAppDataPath_blender_images);
        }
    }

    /// <summary>
    /// Writes the UTF-8 text through an AES encryptor and returns the ciphertext as Base64.
    /// Aes.Create defaults to CBC mode with PKCS7 padding.
    /// </summary>
    public static string EncryptString(string plainText)
    {
        string EncryptKey = Shared.EncryptKey;
        using (Aes aes = Aes.Create())
        {
            using (SHA256 sha256 = SHA256.Create())
            {
                // Hashing the key text gives exactly 32 bytes for any key length. The first 16
                // bytes become an AES-128 key and the last 16 become the IV.
                byte[] hashBytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(EncryptKey));
                byte[] key = hashBytes[..16];
                byte[] iv = hashBytes[16..32];

                aes.Key = key;
                aes.IV = iv;

                using (ICryptoTransform encryptor = aes.CreateEncryptor(aes.Key, aes.IV))
                {
                    using (MemoryStream memoryStream = new MemoryStream())
                    using (CryptoStream cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write))
                    {
                        // Disposing the writer also closes the CryptoStream, which writes the
                        // final padded block. Reading memoryStream before then would return
                        // truncated output.
                        using (StreamWriter streamWriter = new StreamWriter(cryptoStream))
                        {
                            streamWriter.Write(plainText);
                        }
                        return Convert.ToBase64String(memoryStream.ToArray());
                    }
                }
            }
        }
    }

    /// <summary>
    /// Reverses EncryptString with the same key and IV derivation. Input that is not Base64 throws
    /// FormatException, and ciphertext made with another key usually fails with
    /// CryptographicException on padding.
    /// </summary>
    public static string DecryptString(string encryptedText)
    {
        string EncryptKey = Shared.EncryptKey;
        using (Aes aes = Aes.Create())
        {
            using (SHA256 sha256 = SHA256.Create())
            {
                byte[] hashBytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(EncryptKey));
                byte[] key = hashBytes[..16];
                byte[] iv = hashBytes[16..32];

                aes.Key = key;
                aes.IV = iv;

                using (ICryptoTransform decryptor = aes.CreateDecryptor(aes.Key, aes.IV))
                {
                    // The Base64 text is decoded up front, and the CryptoStream then decrypts it
                    // lazily as ReadToEnd pulls bytes.
                    using (MemoryStream memoryStream = new MemoryStream(Convert.FromBase64String(encryptedText)))
                    using (CryptoStream cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read))
                    {
                        using (StreamReader streamReader = new StreamReader(cryptoStream))
                        {
                            return streamReader.ReadToEnd();
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Returns the full path of the chosen file, or null when the user cancels or the picker
    /// throws.
    /// </summary>
    public static async Task<string> PickFile(string type, string title)
    {
        if (isDebug) Trace.WriteLine("PickFile()");
        try
        {
            // type is given without its dot, so "json" becomes ".json" on both platforms.
            Microsoft.Maui.Storage.FilePickerFileType type_options = new Microsoft.Maui.Storage.FilePickerFileType(new Dictionary<Microsoft.Maui.Devices.DevicePlatform, IEnumerable<string>>
            {
                { Microsoft.Maui.Devices.DevicePlatform.WinUI, new[] { "." + type } },
                { Microsoft.Maui.Devices.DevicePlatform.MacCatalyst, new[] { "." + type } }
            });

            Microsoft.Maui.Storage.FileResult result = await Microsoft.Maui.Storage.FilePicker.PickAsync(new Microsoft.Maui.Storage.PickOptions
            {
                PickerTitle = title ?? "",
                FileTypes = type_options
            });

            if (result == null) return null;

            string filePath = result.FullPath;
            if (isDebug) Trace.WriteLine("filePath: " + filePath);
            return filePath;
        }
        catch (Exception ex)
        {
            // The error is shown to the user rather than rethrown, so callers see only the null
            // result.
            await Microsoft.Maui.Controls.Shell.Current.DisplayAlert("File Picking Error", ex.Message ?? "", "OK");
            return null;
        }
    }

    /// <summary>
    /// Opens the path through the OS shell, so a document opens in its associated application.
    /// Blank input returns without doing anything, and start failures are only traced.
    /// </summary>
    public static void OpenApp(string appPath)
    {
        if (string.IsNullOrWhiteSpace(appPath))
        {
            return;
        }

        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = appPath,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            Trace.WriteLine("Failed to execute file: " + ex.Message);
        }
    }

    /// <summary>
    /// Unlike OpenApp, this does not check for a blank path first; any start failure lands in the
    /// catch and is traced.
    /// </summary>
    public static void OpenFolderInFileBrowser(string folderPath)
    {
        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = folderPath,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            Trace.WriteLine("Error opening folder: " + ex.Message);
        }
    }

    /// <summary>
    /// Looks up only the file name in the local images folder. For example, "profiles/a.png" checks
    /// Images/a.png, and if that file is absent it loads contentUrl + "profiles/a.png" with a
    /// seven-day cache.
    /// </summary>
    public static ImageSource GetImageSource(string previewRelativePath)
    {
        string fileName = Path.GetFileName(previewRelativePath);
        string localPath = Path.Combine(ralnevikAppDataPath_blender_images, fileName);
        if (File.Exists(localPath))
        {
            return ImageSource.FromFile(localPath);
        }
        else
        {
            return new UriImageSource
            {
                Uri = new Uri(contentUrl + previewRelativePath),
                CachingEnabled = true,
                CacheValidity = TimeSpan.FromDays(7)
            };
        }
    }

    /// <summary>
    /// Written by PreloadImages and read by RemoveUnusedImages and DownloadImages, so those two
    /// reflect whichever list was assigned last.
    /// </summary>
    public static List<string> imageUrls = new();
    public static void RemoveUnusedImages()
    {
        // Nothing to clean up without the local images folder.
        if (!Directory.Exists(ralnevikAppDataPath_blender_images))
            return;

        // Build a set of the allowed image file names.
        var allowedFileNames = new HashSet<string>(
            imageUrls.Select(url => System.IO.Path.GetFileName(url)),
            StringComparer.OrdinalIgnoreCase);

        // Get all files in the local folder.
        var localFiles = Directory.GetFiles(ralnevikAppDataPath_blender_images);
        foreach (var filePath in localFiles)
        {
            string localFileName = System.IO.Path.GetFileName(filePath);
            // Matching is by file name alone and ignores case. Two URLs ending in the same name in
            // different folders therefore keep, and download to, a single local file.
            if (!allowedFileNames.Contains(localFileName))
            {
                try
                {
                    File.Delete(filePath);
                    Trace.WriteLine("Deleted unused image: " + localFileName);
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("Error deleting " + localFileName + ": " + ex.Message);
                }
            }
        }
    }

    /// <summary>
    /// Downloads run one after another. A failed download is traced inside DownloadFileAsync and
    /// does not stop the loop.
    /// </summary>
    private static async Task DownloadImages()
    {
        foreach (string url in imageUrls)
        {
            string localFileName = Path.GetFileName(url);
            string localFilePath = Path.Combine(ralnevikAppDataPath_blender_images, localFileName);
            if (isDebug) Trace.WriteLine("- Download image: " + localFileName);
            Trace.WriteLine("  From URL: " + url);
            Trace.WriteLine("  Local Path: " + localFilePath);
            // An existing file with the same name is kept and not fetched again, even if the
            // remote image has changed.
            if (!File.Exists(localFilePath))
            {
                await DownloadFileAsync(url, localFilePath);
            }
            else
            {
                if (isDebug) Trace.WriteLine("  File exists.");
            }
        }
    }

    /// <summary>
    /// Five lists are read from BlenderJsonData: Home, Profiles, Icons, ActionPacks and Downloads.
    /// Each is iterated directly, so a null list would throw here.
    /// </summary>
    public static async Task PreloadImages()
    {
        if (isDebug) Trace.WriteLine("--- PreloadImages ---");

        // Ensure the local images folder exists.
        if (!Directory.Exists(ralnevikAppDataPath_blender_images))
            Directory.CreateDirectory(ralnevikAppDataPath_blender_images);

        if (Shared.BlenderJsonData != null)
        {
            List<string> urls = new List<string>();

            foreach (HomeData data in Shared.BlenderJsonData.Home)
            {
                // Each entry's Preview is joined to contentUrl. GetImageSource later finds the
                // stored copy by that Preview's file name.
                urls.Add(Path.Combine(contentUrl, data.Preview));
            }
            foreach (ProfileData data in Shared.BlenderJsonData.Profiles)
            {
                urls.Add(Path.Combine(contentUrl, data.Preview));
            }
            foreach (IconData data in Shared.BlenderJsonData.Icons)
            {
                urls.Add(Path.Combine(contentUrl, data.Preview));
            }
            foreach (DownloadData data in Shared.BlenderJsonData.ActionPacks)
            {
                urls.Add(Path.Combine(contentUrl, data.Preview));
            }
            foreach (DownloadData data in Shared.BlenderJsonData.Downloads)
            {
                urls.Add(Path.Combine(contentUrl, data.Preview));
            }

            // Must be assigned before RemoveUnusedImages, which reads this list to decide which
            // files to keep.
            Shared.imageUrls = urls;

            // Stale files are deleted first, and only then are the missing files downloaded, so
            // the folder ends up matching the current list.
            Shared.RemoveUnusedImages();
            await Shared.DownloadImages();
        }
    }

    /// <summary>
    /// Runs appPath directly as an executable rather than through the shell. If either argument is
    /// blank, it returns without doing anything.
    /// </summary>
    public static async Task ExecuteFileWithApp(string appPath, string filePath)
    {
        if (string.IsNullOrWhiteSpace(appPath) || string.IsNullOrWhiteSpace(filePath))
        {
            return;
        }

        try
        {
            ProcessStartInfo startInfo = new ProcessStartInfo
            {
                FileName = appPath,
                UseShellExecute = false
            };
            // ArgumentList passes filePath as one argument, so spaces in it do not split it.
            startInfo.ArgumentList.Add(filePath);
            Process.Start(startInfo);
        }
        catch (Exception ex)
        {
            Trace.WriteLine("Failed to execute file: " + ex.Message);
        }
        // The started process is not awaited; the task completes as soon as Process.Start returns
        // or fails.
        await Task.CompletedTask;
    }

    /// <summary>
    /// Only an existing local file is handed to the launcher; otherwise the current page shows a
    /// "File Not Found" alert.
    /// </summary>
    public static async Task ExecuteFile(string path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return;
        }

        bool localFile = System.IO.File.Exists(path);
        var uri = new Uri(path.StartsWith("file://") ? path : "file://" + path);

        if (localFile)
        {
            try
            {
                await Microsoft.Maui.ApplicationModel.Launcher.OpenAsync(uri);
                return;
            }
            catch (Exception ex)
            {
                await Microsoft.Maui.Controls.Shell.Current.CurrentPage.DisplayAlert(
                    "Open Failed", "Launcher error:\n" + ex.Message, "OK");
                return;
            }
        }
        else
        {
            await Microsoft.Maui.Controls.Shell.Current.CurrentPage.DisplayAlert(
            "File Not Found", "Path not found:\n" + path, "OK");
        }
    }

    /// <summary>
    /// Buffers the whole response in memory before writing it. FileMode.Create overwrites any
    /// existing file. Failures are traced and not rethrown, so the task completes normally either
    /// way.
    /// </summary>
    public static async Task DownloadFileAsync(string url, string localFilePath)
    {
        try
        {
            using (HttpClient client = new HttpClient())
            {
                byte[] fileBytes = await client.GetByteArrayAsync(url);
                using (FileStream localFileStream = new FileStream(localFilePath, FileMode.Create, FileAccess.Write))
                {
                    await localFileStream.WriteAsync(fileBytes, 0, fileBytes.Length);
                }
            }
        }
        catch (Exception ex)
        {
            Trace.WriteLine("Failed to download file: " + ex.Message);
        }
    }

    /// <summary>
    /// Streams the body to disk in 8 KB chunks and sets progressBar.Progress to a fraction between
    /// 0 and 1. On failure it logs, deletes any file it created and rethrows.
    /// </summary>
    public static async Task DownloadFileProgress(string url, string localFilePath, ProgressBar progressBar)
    {
        bool fileCreated = false;
        try
        {
            using HttpClient client = new HttpClient();
            using HttpResponseMessage response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
            // A non-success status throws here, before the target file is opened, so a failed
            // request leaves no file behind.
            response.EnsureSuccessStatusCode();

            // -1 marks a missing Content-Length. In that case, as with a zero length, the bar is
            // never updated.
            long totalBytes = response.Content.Headers.ContentLength ?? -1L;
            using FileStream localFileStream = new FileStream(localFilePath, FileMode.Create, FileAccess.Write, FileShare.None);
            // Set only after the FileStream opens, so the catch deletes only a file this call
            // created or truncated.
            fileCreated = true;
            using Stream contentStream = await response.Content.ReadAsStreamAsync();
            byte[] buffer = new byte[8192];
            int bytesRead;
            long totalBytesRead = 0;
            while ((bytesRead = await contentStream.ReadAsync(buffer, 0, buffer.Length)) > 0)
            {
                await localFileStream.WriteAsync(buffer, 0, bytesRead);
                totalBytesRead += bytesRead;
                if (totalBytes > 0)
                {
                    // For example, 4,096 of 16,384 bytes gives 0.25.
                    double progressPercentage = (double)totalBytesRead / totalBytes;
                    progressBar.Progress = progressPercentage;
                }
            }
        }
        catch (Exception ex)
        {
            if (isDebug) Trace.WriteLine("Failed to download file: " + ex.Message);
            AppLogger.LogInfo("Failed to download file: " + ex.Message);
            // A partly written file is removed, and the caller is told that the download failed.
            if (fileCreated) File.Delete(localFilePath);
            // A bare throw preserves the original exception and stack trace for the caller.
            throw;
        }
    }
}
