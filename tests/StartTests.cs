/*
 * These tests start the app through the host and check where its loading steps lead. Each test
 * sets up the home folder beforehand, with or without the plugin, with or without the Stream Deck
 * folder, or with an older manifest. The base constructor does not install the plugin, so a plain
 * Start lands on the install wizard.
 */
using SyvaRo.Models;
using Xunit;

namespace SyvaRo.Tests;

/// <summary>The app as the host starts it: the loading steps and where they lead, and the install
/// wizard.</summary>
public class StartTests : AppFixture
{
    [Fact]
    public void Without_the_plugin_the_app_goes_to_the_install_wizard()
    {
        Start();

        Assert.Equal("//InstallPage", Host.CurrentRoute);
        // Loading writes the config file even though it then goes to the install wizard.
        Assert.True(File.Exists(ConfigFile));
        // The product previews were fetched into the app's image folder.
        Assert.True(File.Exists(Path.Combine(AppData, "RalneVik", "Blender", "Images", "profile_mobile.png")));
        Assert.Empty(Host.Loop.Errors);
    }

    [Fact]
    public void With_the_plugin_the_app_asks_for_a_login_and_a_saved_session_opens_home()
    {
        InstallPlugin();
        Start();
        Assert.Equal("//LoginPage", Host.CurrentRoute);
        LogIn();

        // The second Start finds the session saved by the login and goes straight to the home
        // page.
        Start();

        Assert.Equal("//HomePage", Host.CurrentRoute);
        Assert.True(Shows("Dana Demo (demo@example.com)"));
    }

    [Fact]
    public void A_missing_Stream_Deck_shows_its_error_and_link_and_is_retried()
    {
        // Without the Stream Deck folder, loading stops on its error.
        Directory.Delete(StreamDeckDir, true);
        // Host.Start is called directly because the fixture's Start would fail while the app is
        // still on the loading page.
        Host = HeadlessHost.Host.Start();
        Assert.True(Host.WaitUntil(() => Shows("[LoadingErrorLink: Open Stream Deck Download Webpage]")));
        Assert.Contains(Host.Describe(), line => line.Contains("Stream Deck is not installed."));

        Host.Click("LoadingErrorLink");
        Host.Settle();
        // The opened link is recorded by the host's launcher instead of opening a browser.
        Assert.Contains("https://www.elgato.com/ww/en/s/downloads", Host.Launcher.Opened);

        // Once the folder exists again, loading retries and moves on to the wizard.
        Directory.CreateDirectory(StreamDeckDir);
        Assert.True(Host.WaitUntil(() => Host.CurrentRoute == "//InstallPage", 15));
    }

    [Fact]
    public void The_install_wizard_installs_the_plugin_after_the_EULA()
    {
        Start();
        // Next stays disabled until the EULA is agreed to, and the plugin page's Next stays
        // disabled until the install is done.
        Assert.True(Shows("[Next] (disabled)"));
        Host.Click("Agree");
        Host.Settle();
        Host.Click("Next");
        Host.Settle();
        Assert.True(Shows("[installPlugin_buttonNext: Next] (disabled)"));

        Host.Click("Install");

        Assert.True(Host.WaitUntil(() => Shows("[installPlugin_buttonNext: Next]")));
        Assert.True(Shows("The plugin is up to date."));
        Assert.Contains("\"Version\": \"1.2.0\"", File.ReadAllText(Path.Combine(PluginDir, "manifest.json")));
    }

    [Fact]
    public void Home_offers_a_newer_plugin_and_installs_it()
    {
        InstallPlugin();
        string manifest = Path.Combine(PluginDir, "manifest.json");
        // Lowering the installed manifest to 1.1.0 makes the served 1.2.0 newer, so the home page
        // offers the update.
        File.WriteAllText(manifest, File.ReadAllText(manifest).Replace("1.2.0", "1.1.0"));
        Start();
        LogIn();
        Assert.True(Shows("Installed version: 1.1.0. Available version: 1.2.0."));

        Host.Click("Update");

        // The update card disappears once the manifest reads 1.2.0.
        Assert.True(Host.WaitUntil(() => !Shows("Plugin Update Available")));
        Assert.Contains("1.2.0", File.ReadAllText(manifest));
    }
}
