/*
 * Shows the signed-in user's downloads list and makes sure a download folder is chosen, prompting
 * for one whenever the stored path no longer exists. Picking a folder goes through the injected
 * folder-picker service, then updates the shared path, the folder button's label and the config,
 * and saves it. The remaining handlers switch to other Shell pages or open the chosen folder.
 */
using SyvaRo.Models;
using SyvaRo.Services;

namespace SyvaRo
{
    public partial class DownloadsPage : ContentPage
    {

        // Folder Picker Services -------------
        private readonly IFolderPicker _pickFolder;


        // On First Appear ---------------------
        public DownloadsPage(IFolderPicker pickFolder)
        {
            InitializeComponent();
            LabelAppName.Text = Shared.appName;
            LabelVer.Text = "Ver: " + Shared.appVersion;
            _pickFolder = pickFolder;
            // The button's label shows the current download path, or stays blank while none is
            // set.
            ButtonOpenFolder.Text = Shared.userDownloadPath ?? "";
        }

        // On Page Load ------------------------
        protected override async void OnAppearing()
        {
            base.OnAppearing();
            Shared.AppLogger.LogInfo("#### Open Extras Page");

            // Show Logout Option if Logged In
            await Shared.usersService.MakeLogoutLayout(user_account_layout);

            // Show User Downloads List
            Downloads.MakeList(ListDownloads);

            // Check Path
            if (!Directory.Exists(Shared.userDownloadPath)) { NoDownloadFolder(); }

        }

        // Pick Folder if none -----------------
        private async void NoDownloadFolder() {
            // Awaiting the alert keeps the picker from opening until the user has dismissed the
            // message.
            await DisplayAlert("Download Folder Path Missing", "Select a folder where the items will be downloaded.", "OK");
            await FolderPicker();
        }

        // Folder Picker Method ----------------
        private async Task FolderPicker()
        {
            var folder_result = await _pickFolder.PickFolderAsync();
            // A null or empty result, as from a cancelled picker, leaves the path, label and saved
            // config untouched.
            if (!string.IsNullOrEmpty(folder_result))
            {
                // The picker result is parsed as a URI, and LocalPath gives its plain file-system
                // path for storage.
                var folderUri = new Uri(folder_result);
                Shared.userDownloadPath = folderUri.LocalPath;
                ButtonOpenFolder.Text = Shared.userDownloadPath ?? "";
                // The path is copied into the config so that Config.Write below saves it for later
                // sessions.
                Shared.config.DownloadFolder = Shared.userDownloadPath;

                // Save Changes
                await Config.Write();
            }
        }


        // Navigate Pages =================================================
        private async void OpenHomePage(object sender, EventArgs e) { await Shell.Current.GoToAsync("//HomePage"); }
        /// <summary>
        /// The leading "//" makes each route absolute, so Shell switches to that page rather than
        /// pushing onto the stack.
        /// </summary>
        private async void OpenProfilesPage(object sender, EventArgs e) { await Shell.Current.GoToAsync("//ProfilesPage"); }
        private async void OpenIconsPacksPage(object sender, EventArgs e) { await Shell.Current.GoToAsync("//IconsPacksPage"); }
        private async void OpenLinksPage(object sender, EventArgs e) { await Shell.Current.GoToAsync("//LinksPage"); }
        private async void OpenActionPacksPage(object sender, EventArgs e) { await Shell.Current.GoToAsync("//ActionPacksPage"); }
        private async void OpenDownloadsPage(object sender, EventArgs e) { await Shell.Current.GoToAsync("//DownloadsPage"); }
        private async void OpenSettingsPage(object sender, EventArgs e) { await Shell.Current.GoToAsync("//SettingsPage"); }


        // Folder Picker -----------------------
        private async void OpenFolderPicker(object sender, EventArgs e) { await FolderPicker(); }



        // Folder Open -------------------------
        private void OpenFolderInFileBrowser(object sender, EventArgs e) {
            // This passes the shared path as it stands, which can still be null if no folder was
            // ever picked.
            Shared.OpenFolderInFileBrowser(Shared.userDownloadPath);
        }




    }
}
