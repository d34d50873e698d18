/*
 * These tests check the content tabs as a logged-in member uses them, with the plugin installed
 * and the home page open before each test begins. Each test switches tabs with Host.Tap, presses
 * the buttons on the item cards and waits for a card's text to change. It then checks the files
 * that land in the fixture's Downloads folder and the saved config. Some steps change Shared
 * values, such as the content URL or an entry in the product data, to reach failure and edge
 * cases.
 */
using System.Text.Json;
using SyvaRo.Models;
using Xunit;

namespace SyvaRo.Tests;

/// <summary>The lists to download from, the Blender links and the download folder, as a logged-in
/// member uses them.</summary>
public class ContentTests : AppFixture
{
    public ContentTests()
    {
        InstallPlugin();
        Start();
        LogIn();
    }

    [Fact]
    public void Home_lists_the_news()
    {
        // MakeList fills a new FlexLayout with one child per news entry, which is two here. No
        // update card appears, because the served plugin was just installed.
        var flex = new FlexLayout();
        Home.MakeList(flex);

        Assert.Equal(2, flex.Children.Count);
        Assert.True(Shows("Welcome to RalneVik Blender"));
        Assert.False(Shows("Plugin Update Available"));
    }

    [Fact]
    public void A_profile_is_downloaded_opened_in_Stream_Deck_and_shown_installed()
    {
        Host.Tap("Profiles");
        Host.Settle();
        Assert.True(Shows("Blender Mobile"));
        Assert.False(Shows("Blender MK2"));

        // A profile only counts as Installed after it has been downloaded and then opened.
        Host.Click("Download");
        Assert.True(Host.WaitUntil(() => Shows("[Open file]")));
        Host.Click("Open file");

        Assert.True(Host.WaitUntil(() => Shows("Installed")));
        // The saved file name replaces the spaces in the item name with underscores, so "Blender
        // Mobile" becomes Blender_Mobile.streamDeckProfile.
        Assert.True(File.Exists(Path.Combine(Downloads, "Blender_Mobile.streamDeckProfile")));
    }

    [Fact]
    public void An_icon_pack_is_downloaded_opened_in_Stream_Deck_and_shown_installed()
    {
        Host.Tap("Icon Packs");
        Host.Settle();

        Host.Click("Download");
        // The icon pack card spells its button "Open File", while the profile card uses "Open
        // file".
        Assert.True(Host.WaitUntil(() => Shows("[Open File]")));
        Host.Click("Open File");

        Assert.True(Host.WaitUntil(() => Shows("Installed: 1.0")));
    }

    [Fact]
    public void Action_packs_and_extras_are_downloaded_and_shown_downloaded()
    {
        // The page is set to a relative path rather than a web address, to check that the preview
        // copes with it.
        Shared.BlenderJsonData.ActionPacks[0].Page = "actions/modeling";
        Host.Tap("Action Packs");
        Host.Settle();
        Assert.True(Shows("Modeling Actions"));

        // A page that is no web address opens nothing, and breaks nothing.
        var preview = Host.CurrentPage.GetVisualTreeDescendants().OfType<ImageButton>().Single(b => b.IsEnabled);
        preview.Command.Execute(preview.CommandParameter);
        Host.Settle();
        // An empty error list on the host loop shows that the command did not throw.
        Assert.Empty(Host.Loop.Errors);

        // A download that fails is reported, and the card offers it again.
        string contentUrl = Shared.contentUrl;
        // Adding "missing/" to the content URL sends the download to a path the server lacks, so
        // it fails.
        Shared.contentUrl += "missing/";
        Host.Click("Download");
        Assert.True(Host.WaitUntil(() => Host.Services.Alerts.Count > 0));
        Assert.StartsWith("Download Failed: ", Assert.Single(Host.Services.Alerts));
        Assert.True(Shows("[Download]"));
        Assert.False(Shows("Item Downloaded"));

        // Once the content URL is restored, the same card downloads its item without any reset.
        Shared.contentUrl = contentUrl;
        Host.Click("Download");
        Assert.True(Host.WaitUntil(() => Shows("Item Downloaded")));
        Assert.True(File.Exists(Path.Combine(Downloads, "Modeling_Actions.zip")));

        // An empty file with the item's name is enough to mark the Extras card as downloaded, so
        // only Key Stickers still offers a Download button.
        File.WriteAllText(Path.Combine(Downloads, "Blender_Wallpapers.zip"), "");
        Host.Tap("Extras");
        Host.Settle();
        Assert.True(Shows("Blender Wallpapers"));
        Assert.True(Shows("Key Stickers"));
        // Exactly one card, Blender Wallpapers, shows as downloaded before the click.
        Assert.Single(Host.Describe(), "Item Downloaded");

        Host.Click("Download");

        // The count reaches two once Key Stickers has finished downloading.
        Assert.True(Host.WaitUntil(() => Host.Describe().Count(line => line == "Item Downloaded") == 2));
        Assert.True(File.Exists(Path.Combine(Downloads, "Key_Stickers.zip")));
    }

    [Fact]
    public void A_Blender_version_is_linked_and_removed()
    {
        // The add-on and userpref paths lie inside the 4.2 settings folder that the fixture
        // created.
        string addon = Path.Combine(AppData, "Blender Foundation", "Blender", "4.2", "scripts", "addons", Shared.pluginBlenderName);
        string userpref = Path.Combine(AppData, "Blender Foundation", "Blender", "4.2", "config", "userpref.json");
        Host.Tap("Link to Blender");
        Host.Settle();
        // The file picker reads its answer from the console, so the executable's path is queued
        // before the click that opens it.
        Answer(BlenderExe);

        Host.Click("Link with Blender Executable");

        Assert.True(Host.WaitUntil(() => Shows("[Remove from 4.2]")));
        Assert.True(File.Exists(Path.Combine(addon, "__init__.py")));
        Assert.Contains(Shared.pluginBlenderName, File.ReadAllText(userpref));
        var link = Assert.Single(Shared.config.Links);
        // The link records the full version, the name of the major version folder and the
        // executable's path.
        Assert.Equal(("4.2.0", "4.2", BlenderExe), (link.Version, link.MajorVersion, link.ExePath));

        Host.Click("Remove from 4.2");

        Assert.True(Host.WaitUntil(() => !Host.Describe().Any(line => line.StartsWith("[Remove from 4.2]"))));
        // Removing the link deletes the add-on copy in the version folder but keeps the plugin's
        // own copy.
        Assert.False(Directory.Exists(addon));
        Assert.True(File.Exists(Path.Combine(PluginDir, Shared.pluginBlenderName, "__init__.py")));
        Assert.DoesNotContain(Shared.pluginBlenderName, File.ReadAllText(userpref));
        Assert.Empty(JsonSerializer.Deserialize<AppConfig>(File.ReadAllText(ConfigFile)).Links);

        // Without Blender's settings folder there is no version to list.
        Directory.Delete(Path.Combine(AppData, "Blender Foundation"), true);
        Assert.Empty(Links.GetLinks());
    }

    [Fact]
    public void The_download_folder_is_changed_in_the_settings()
    {
        // The folder has to exist before the picker returns it.
        string folder = Directory.CreateDirectory(Path.Combine(HomeDir, "Stream Deck Files")).FullName;
        Host.Tap("Settings");
        Host.Settle();
        Answer(folder);

        Host.Click("ButtonFolderPicker");
        Host.Settle();

        // The open-folder button now shows the chosen path, and the same path is saved to the
        // config file.
        Assert.True(Shows($"[ButtonOpenFolder: {folder}]"));
        Assert.Equal(folder, JsonSerializer.Deserialize<AppConfig>(File.ReadAllText(ConfigFile)).DownloadFolder);
    }
}
