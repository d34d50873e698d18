/*
 * These tests call the model code directly, without starting the host. The constructor points
 * Shared at the fixture's config file and Downloads folder, and each test writes the files it
 * needs there, such as a config, a plugin manifest or profile and icon pack folders. The tests
 * then check what Config, Plugin, Profiles, Icons and AppLogger read, compute or write back,
 * including how they handle missing or malformed files.
 */
using System.Text.Json;
using SyvaRo.Models;
using Xunit;

namespace SyvaRo.Tests;

/// <summary>The rules the jobs rest on: the config file, the session encryption, the plugin
/// versions and what Stream Deck has installed.</summary>
public class ModelTests : AppFixture
{
    /// <summary>
    /// The host never runs here, so the paths that the model code reads are set directly.
    /// </summary>
    public ModelTests()
    {
        Shared.ralnevikAppDataPath_blender_config = ConfigFile;
        Shared.userDownloadPath = Downloads;
    }

    [Fact]
    public async Task Config_read_without_a_file_writes_the_defaults()
    {
        // With no config file present, Read builds the defaults and writes them to disk.
        await Config.Read();

        var saved = JsonSerializer.Deserialize<AppConfig>(File.ReadAllText(ConfigFile));
        Assert.Equal(Downloads, saved.DownloadFolder);
        // DMSS holds the encrypted login address, which is the API base followed by
        // "session_login".
        Assert.Equal(Shared.BackendApiBaseUrl + "session_login", Shared.DecryptString(saved.DMSS));
        Assert.Empty(saved.Links);
    }

    [Fact]
    public async Task Config_read_keeps_the_stored_values_and_recomputes_DMSS()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigFile));
        // The stored DMSS is "stale" so the test can show that Read replaces it while keeping
        // ProfileTab and DownloadFolder.
        File.WriteAllText(ConfigFile, """{ "DMSS": "stale", "ProfileTab": "XL", "DownloadFolder": "/data/dl" }""");

        await Config.Read();

        Assert.Equal("XL", Shared.config.ProfileTab);
        Assert.Equal("/data/dl", Shared.config.DownloadFolder);
        Assert.Equal(Shared.BackendApiBaseUrl + "session_login", Shared.DecryptString(Shared.config.DMSS));
        // The file is rewritten with the kept values.
        Assert.Contains("\"ProfileTab\": \"XL\"", File.ReadAllText(ConfigFile));
    }

    [Fact]
    public async Task Config_read_of_bad_JSON_falls_back_to_a_fresh_config_and_writes_nothing()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigFile));
        File.WriteAllText(ConfigFile, "{ not json");
        // ProfileTab is set beforehand so the test can show that the in-memory config is replaced
        // rather than kept.
        Shared.config.ProfileTab = "XL";

        await Config.Read();

        Assert.Null(Shared.config.ProfileTab);
        Assert.Equal("", Shared.config.Session);
        // After bad JSON, the file keeps its broken text, so nothing was written.
        Assert.Equal("{ not json", File.ReadAllText(ConfigFile));
    }

    [Fact]
    public void Encrypted_session_decrypts_to_the_same_text()
    {
        // The round trip must return the same text, and the encrypted form must differ from it.
        string encrypted = Shared.EncryptString("c7ac7f5f61b12a4f");

        Assert.NotEqual("c7ac7f5f61b12a4f", encrypted);
        Assert.Equal("c7ac7f5f61b12a4f", Shared.DecryptString(encrypted));
    }

    [Fact]
    public void Plugin_compares_the_installed_manifest_with_the_newest_product_data()
    {
        Shared.streamDeckAppDataPath_ralnevikPlugin = PluginDir;
        // There are two entries for the same plugin. If versions were compared as strings, "1.2.0"
        // would win, but a numeric comparison makes 1.10.0 the newest.
        Shared.BlenderJsonData = new BlenderJSON
        {
            Plugins =
            {
                new PluginData { Name = "RalneVik Blender", Version = "1.2.0", File = "plugins/a.streamDeckPlugin" },
                new PluginData { Name = "RalneVik Blender", Version = "1.10.0", File = "plugins/b.streamDeckPlugin" },
            }
        };
        var plugin = new Plugin();

        // With no manifest installed, the plugin is neither up to date nor offered an update.
        Assert.False(plugin.IsUpToDate());
        Assert.False(plugin.IsUpdateAvailable());

        Directory.CreateDirectory(PluginDir);
        File.WriteAllText(Path.Combine(PluginDir, "manifest.json"), """{ "Name": "RalneVik Blender", "Version": "1.2.0" }""");
        Assert.False(plugin.IsUpToDate());
        // An installed 1.2.0 against the newest 1.10.0 means an update is available, and its file
        // URL is prefixed with the content URL.
        Assert.True(plugin.IsUpdateAvailable());
        Assert.Equal(Shared.contentUrl + "plugins/b.streamDeckPlugin", plugin.Available.File);

        File.WriteAllText(Path.Combine(PluginDir, "manifest.json"), """{ "Name": "RalneVik Blender", "Version": "1.10.0" }""");
        // Once 1.10.0 is installed, nothing newer is left.
        Assert.True(plugin.IsUpToDate());
        Assert.False(plugin.IsUpdateAvailable());
    }

    [Fact]
    public void Installed_profiles_are_those_the_plugin_installed()
    {
        Shared.streamDeckAppDataPath_profiles = Path.Combine(StreamDeckDir, "ProfilesV2");
        // Only A counts as installed. B has no matching InstalledByPluginUUID, and C has no
        // manifest.
        WriteManifest("ProfilesV2", "A.sdProfile", """{ "Name": "Blender Mobile", "PreconfiguredName": "Blender (Mobile)", "Version": "1.0", "InstalledByPluginUUID": "com.ralnevik.blender" }""");
        WriteManifest("ProfilesV2", "B.sdProfile", """{ "Name": "Photoshop", "PreconfiguredName": "Photoshop", "Version": "2.0" }""");
        Directory.CreateDirectory(Path.Combine(StreamDeckDir, "ProfilesV2", "C.sdProfile"));

        var profile = Assert.Single(Profiles.GetInstalledProfiles());
        // Description is taken from PreconfiguredName, and DirName is the profile's folder name.
        Assert.Equal(new InstalledResource { Name = "Blender Mobile", Description = "Blender (Mobile)", Version = "1.0", DirName = "A.sdProfile" }, profile);
    }

    [Fact]
    public void Installed_icon_packs_are_read_from_their_manifests()
    {
        Shared.streamDeckAppDataPath_icons = Path.Combine(StreamDeckDir, "IconPacks");
        WriteManifest("IconPacks", "blender.sdIconPack", """{ "Name": "Blender Icons", "Author": "RalneVik", "Version": "1.0" }""");
        // The pack with an unreadable manifest is skipped rather than failing the whole list.
        WriteManifest("IconPacks", "broken.sdIconPack", "{ broken");

        var icons = Assert.Single(Icons.GetInstalledIcons());
        // For icon packs, Description is taken from Author.
        Assert.Equal(new InstalledResource { Name = "Blender Icons", Description = "RalneVik", Version = "1.0", DirName = "blender.sdIconPack" }, icons);
    }

    [Fact]
    public async Task The_log_is_written_and_the_logger_shuts_down()
    {
        string log = Path.Combine(HomeDir, "log.txt");
        // Text from an earlier run is written first, to show that Initialize starts the log
        // afresh.
        File.WriteAllText(log, "earlier run");
        var logger = new AppLogger();
        await logger.Initialize(log);
        logger.LogInfo("#### Open Loading Page");
        // The test waits up to 100 times 50 ms, about 5 seconds, for the log file to appear.
        for (int i = 0; i < 100 && !File.Exists(log); i++) await Task.Delay(50);

        // Shutting down writes out the pending entry before the file is read.
        await logger.ShutdownAsync();

        // Each entry ends as "[INFO] " plus the message and a newline.
        Assert.EndsWith("[INFO] #### Open Loading Page" + Environment.NewLine, File.ReadAllText(log));
        Assert.DoesNotContain("earlier run", File.ReadAllText(log));
    }

    /// <summary>
    /// Creates the item's folder under the given Stream Deck folder and writes its manifest.json.
    /// </summary>
    private void WriteManifest(string folder, string item, string json)
    {
        string dir = Path.Combine(StreamDeckDir, folder, item);
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "manifest.json"), json);
    }
}
