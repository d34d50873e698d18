/*
 * Settings screen that shows the app name and version, lets the user choose the download folder,
 * and offers navigation to the other pages. On each appearance it builds the logout layout and, if
 * the stored download path is not an existing directory, alerts and opens the folder picker. A
 * picked folder URI is turned into a local path, stored in shared state and config, and the config
 * is written.
 */
using SyvaRo.Models;
using SyvaRo.Services;


namespace SyvaRo;
public partial class SettingsPage : ContentPage
{
    private readonly IFolderPicker _pickFolder;

    public SettingsPage(IFolderPicker pickFolder)
    {
        InitializeComponent();

        LabelAppName.Text = Shared.appName;
        LabelVer.Text = "Ver: " + Shared.appVersion;

        _pickFolder = pickFolder;
        ButtonOpenFolder.Text = Shared.userDownloadPath ?? "";
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();

        Shared.AppLogger.LogInfo("#### Open Settings Page");

        await Shared.usersService.MakeLogoutLayout(user_account_layout);

        // Directory.Exists returns false for a null path, so an unset download path also triggers
        // the prompt.
        if (!Directory.Exists(Shared.userDownloadPath))
        {
            NoDownloadFolder();
        }
    }

    async void NoDownloadFolder()
    {
        await DisplayAlert("Download Folder Path Missing", "Select a folder where the items will be downloaded.", "OK");
        await FolderPicker();
    }

    async Task FolderPicker()
    {
        string? newUri = await _pickFolder.PickFolderAsync();
        // A cancelled pick gives null or empty, which leaves the path, button text and config
        // unchanged.
        if (!string.IsNullOrEmpty(newUri))
        {
            Uri uri = new(newUri);
            Shared.userDownloadPath = uri.LocalPath;
            ButtonOpenFolder.Text = Shared.userDownloadPath ?? "";

            Shared.config.DownloadFolder = Shared.userDownloadPath;
            await Config.Write();
        };
    }

    // ### BUTTONS ###
    async void OpenHomePage(object sender, EventArgs e) => await Shell.Current.GoToAsync("//HomePage");
    async void OpenProfilesPage(object sender, EventArgs e) => await Shell.Current.GoToAsync("//ProfilesPage");
    async void OpenIconsPacksPage(object sender, EventArgs e) => await Shell.Current.GoToAsync("//IconsPacksPage");
    async void OpenLinksPage(object sender, EventArgs e) => await Shell.Current.GoToAsync("//LinksPage");
    async void OpenActionPacksPage(object sender, EventArgs e) => await Shell.Current.GoToAsync("//ActionPacksPage");
    async void OpenDownloadsPage(object sender, EventArgs e) => await Shell.Current.GoToAsync("//DownloadsPage");
    async void OpenSettingsPage(object sender, EventArgs e) => await Shell.Current.GoToAsync("//SettingsPage");

    async void OpenFolderPicker(object sender, EventArgs e)
    {
        await FolderPicker();
    }
        
    void OpenFolderInFileBrowser(object sender, EventArgs e)
    {
        Shared.OpenFolderInFileBrowser(Shared.userDownloadPath);
    }
}
