/*
 * Shows the installed profiles for one selected device tab and keeps that list current by polling.
 * OnAppearing forces a refresh, marks the page active and calls CheckState. CheckState compares
 * the installed profiles with the previous snapshot. When they differ, or a refresh is forced, it
 * rebuilds ListProfiles and fades in the tab's background image, then schedules itself again after
 * six seconds while the page stays active. Tab buttons route through OnDeviceSet, which sets the
 * device and image, forces a refresh and saves the tab to the config, and the folder picker
 * likewise saves the download path.
 */
using System.Diagnostics;
using SyvaRo.Models;
using SyvaRo.Services;

namespace SyvaRo;

public partial class ProfilesPage : ContentPage
{
    /// <summary>
    /// Snapshot from the previous CheckState pass, compared with currentProfiles by SequenceEqual,
    /// so both the order and the element equality of InstalledResource matter.
    /// </summary>
    private List<InstalledResource> prevProfiles = new List<InstalledResource> { };
    private List<InstalledResource> currentProfiles = new List<InstalledResource> { };
    /// <summary>
    /// The selected tab and its background image; these defaults match the Mobile case, so the pair
    /// is valid before InitDeviceSet runs.
    /// </summary>
    private string SelectedDevice = "Mobile";
    private string background_imageSrc = "devices_mobile.png";
    /// <summary>
    /// isPageActive stops the polling once the page disappears, and forceListProfilesUpdate makes
    /// the next CheckState rebuild the list even when the profiles are unchanged.
    /// </summary>
    private bool isPageActive = false;
    private bool forceListProfilesUpdate = false;

    private readonly IFolderPicker _pickFolder;

    public ProfilesPage(
        IFolderPicker pickFolder
    )
    {
        InitializeComponent();
        LabelAppName.Text = Shared.appName;
        LabelVer.Text = $"Ver: {Shared.appVersion}";
        _pickFolder = pickFolder;
        ButtonOpenFolder.Text = $"{Shared.userDownloadPath}";
    }

    protected async override void OnAppearing()
    {
        base.OnAppearing();
        Shared.AppLogger.LogInfo($"#### Open Profiles Page");
        await Shared.usersService.MakeLogoutLayout(user_account_layout);
        // Forces a rebuild because the list may have gone stale while the page was hidden.
        this.forceListProfilesUpdate = true;
        this.isPageActive = true;
        CheckState();
        // Prompts for a folder when the configured path does not exist; this call is not awaited,
        // so InitDeviceSet runs while the alert is open.
        if (!Directory.Exists(Shared.userDownloadPath)) NoDownloadFolder();
        InitDeviceSet();
    }

    private async void NoDownloadFolder()
    {
        await DisplayAlert(
            "Download Folder Path Missing",
            $"Select a folder where the items will be downloaded.",
            "OK"
        );

       await FolderPicker();
    }

    private async Task FolderPicker()
    {
        var userDownloadPath = await _pickFolder.PickFolderAsync();
        // A null or empty result means the picker was cancelled, which leaves the path, the button
        // and the config as they were.
        if (string.IsNullOrEmpty(userDownloadPath))
            return;

        // The picker returns a URI string, and LocalPath turns it into the plain file-system path
        // that is stored and shown.
        Uri uri = new Uri(userDownloadPath);
        Shared.userDownloadPath = uri.LocalPath;
        ButtonOpenFolder.Text = $"{Shared.userDownloadPath}";
        Shared.config.DownloadFolder = Shared.userDownloadPath;
        await Config.Write();
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        // Ends the polling, because the pending RestartCheckState sees false after its delay and
        // does not call CheckState again.
        this.isPageActive = false;
    }

    private async void RestartCheckState()
    {
        // Polls every six seconds, and a pass that is already waiting checks isPageActive only
        // after the delay.
        await Task.Delay(6000);
        if (this.isPageActive) CheckState();
    }

    private async void ChangeBackgroundImage()
    {
        background_image.Source = background_imageSrc;
        // Resets the opacity so that each change replays the 800 ms fade up to 0.75.
        background_image.Opacity = 0;
        await background_image.FadeTo(0.75, 800);
    }

    private void CheckState()
    {
        if (Shared.isDebug) 
            Trace.WriteLine($"### CheckState ProfilesPage");
        this.currentProfiles = Profiles.GetInstalledProfiles();

        // For example, after a tab switch the forced flag rebuilds the list even with identical
        // profiles, and the flag then clears itself.
        if (!this.prevProfiles.SequenceEqual(this.currentProfiles) || this.forceListProfilesUpdate == true)
        {
            Profiles.MakeListProfilesFromPicked(this.ListProfiles, this.SelectedDevice, this.currentProfiles);
            ChangeBackgroundImage();
            if (this.forceListProfilesUpdate == true)
                this.forceListProfilesUpdate = false;
        }

        // Stores the snapshot before rescheduling, so the next pass compares against this one.
        this.prevProfiles = this.currentProfiles;
        RestartCheckState();
    }

    private void InitDeviceSet()
    {
        Button buttonToCLick;
        // Restores the last saved tab; any other value, including a missing one, falls back to
        // Mobile.
        switch (Shared.config.ProfileTab)
        {
            case "Mini":
                buttonToCLick = tabMini;
                break;
            case "Neo":
                buttonToCLick = tabNeo;
                break;
            case "MK2":
                buttonToCLick = tabMK2;
                break;
            case "Plus":
                buttonToCLick = tabPlus;
                break;
            case "XL":
                buttonToCLick = tabXL;
                break;
            default:
                buttonToCLick = tabMobile;
                break;
        }
        // Reuses the click handler so that startup and clicks change state in the same way.
        OnDeviceSet(buttonToCLick, EventArgs.Empty);
    }

    private async void OnDeviceSet(object sender, EventArgs e)
    {
        if (sender is Button clickedButton)
        {
            // Re-enables every tab, then disables the clicked one so that it marks the current
            // selection.
            var buttons = new[] { tabMobile, tabMini, tabNeo, tabMK2, tabPlus, tabXL };
            foreach (var button in buttons)
            {
                button.IsEnabled = true;
            }
            clickedButton.IsEnabled = false;

            // The button's AutomationId picks the device; an id outside these cases keeps the
            // previous device and image.
            var deviceId = clickedButton.AutomationId;
            switch (deviceId)
            {
                case "Mobile":
                    SelectedDevice = "Mobile";
                    background_imageSrc = "devices_mobile.png";
                    break;
                case "Mini":
                    SelectedDevice = "Mini";
                    background_imageSrc = "devices_mini.png";
                    break;
                case "Neo":
                    SelectedDevice = "Neo";
                    background_imageSrc = "devices_neo.png";
                    break;
                case "MK2":
                    SelectedDevice = "MK2";
                    background_imageSrc = "devices_mk2.png";
                    break;
                case "Plus":
                    SelectedDevice = "Plus";
                    background_imageSrc = "devices_plus.png";
                    break;
                case "XL":
                    SelectedDevice = "XL";
                    background_imageSrc = "devices_xl.png";
                    break;
            }
            // Forces a rebuild, since switching devices does not change the installed profiles
            // that CheckState compares.
            this.forceListProfilesUpdate = true;
            CheckState();
            // Persists the choice so that InitDeviceSet restores it on the next appearance.
            await UpdateConfigProfileTab(SelectedDevice);
        }
    }

    private async Task UpdateConfigProfileTab(string tab_name)
    {
        Shared.config.ProfileTab = tab_name;
        await Config.Write();
    }

    private async void OpenFolderPicker(object sender, EventArgs e)
    {
        await FolderPicker();
    }

    void OpenFolderInFileBrowser(object sender, EventArgs e)
    {
        Shared.OpenFolderInFileBrowser(Shared.userDownloadPath);
    }

    async void OpenHomePage(object sender, EventArgs e)
    {
        // Absolute Shell routes with the // prefix switch to the target page as a root instead of
        // pushing it onto the stack.
        await Shell.Current.GoToAsync("//HomePage");
    }

    async void OpenProfilesPage(object sender, EventArgs e)
    {
        await Shell.Current.GoToAsync("//ProfilesPage");
    }

    async void OpenIconsPacksPage(object sender, EventArgs e)
    {
        await Shell.Current.GoToAsync("//IconsPacksPage");
    }

    async void OpenLinksPage(object sender, EventArgs e)
    {
        await Shell.Current.GoToAsync("//LinksPage");
    }

    async void OpenActionPacksPage(object sender, EventArgs e)
    {
       await Shell.Current.GoToAsync("//ActionPacksPage");
    }

    async void OpenDownloadsPage(object sender, EventArgs e)
    {
        await Shell.Current.GoToAsync("//DownloadsPage");
    }

    async void OpenSettingsPage(object sender, EventArgs e)
    {
        await Shell.Current.GoToAsync("//SettingsPage");
    }
    async void OpenAboutStreamDeckProfilesPage(object sender, EventArgs e)
    {
        // Shows any launch failure in an alert instead of letting it escape the async void
        // handler.
        try
        {
            await Launcher.OpenAsync("https://vendor.example/stream-deck-profiles/");
        }
        catch (Exception ex)
        {
            await DisplayAlert("Error", "Could not open browser: " + ex.Message, "OK");
        }
    }
}
