/*
 * Page that lists action-pack downloads and lets the user choose or open the download folder. Each
 * time it appears it logs the visit, builds the account layout, fills ListDownloads, and prompts
 * for a folder when Shared.userDownloadPath is not an existing directory. A picked folder is
 * converted to a local path, stored in Shared and in the config, shown on ButtonOpenFolder, and
 * saved with Config.Write. The remaining handlers move between pages through Shell routes.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using SyvaRo.Models;
using SyvaRo.Services;
using Microsoft.Maui.Controls;

namespace SyvaRo
{
    public partial class ActionPacksPage : ContentPage
    {
        /// <summary>
        /// Supplied through the constructor and used only by FolderPicker.
        /// </summary>
        private readonly IFolderPicker _pickFolder;

        public ActionPacksPage(IFolderPicker pickFolder)
        {
            InitializeComponent();
            LabelAppName.Text = Shared.appName;
            LabelVer.Text = "Ver: " + Shared.appVersion;
            _pickFolder = pickFolder;
            // Falls back to an empty label while no download path is set.
            ButtonOpenFolder.Text = Shared.userDownloadPath ?? "";
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();
            Shared.AppLogger.LogInfo("#### Open Action Packs Page");
            await Shared.usersService.MakeLogoutLayout(user_account_layout);
            ActionPacks.MakeList(ListDownloads);
            // Directory.Exists also returns false for a null path, so a never-set path triggers
            // the prompt too.
            if (!Directory.Exists(Shared.userDownloadPath))
            {
                NoDownloadFolder();
            }
        }

        /// <summary>
        /// Declared async void, so OnAppearing does not wait for the alert or the picker to finish.
        /// </summary>
        private async void NoDownloadFolder()
        {
            await DisplayAlert("Download Folder Path Missing", "Select a folder where the items will be downloaded.", "OK");
            await FolderPicker();
        }

        private async Task FolderPicker()
        {
            string folder = await _pickFolder.PickFolderAsync();
            // A cancelled pick returns null or empty, which leaves the stored path and config
            // unchanged.
            if (!string.IsNullOrEmpty(folder))
            {
                Uri folderUri = new Uri(folder);
                Shared.userDownloadPath = folderUri.LocalPath;
                ButtonOpenFolder.Text = Shared.userDownloadPath ?? "";
                Shared.config.DownloadFolder = Shared.userDownloadPath;
                await Config.Write();
            }
        }

        private async void OpenHomePage(object sender, EventArgs e)
        {
            // The leading // makes this an absolute Shell route rather than a push onto the
            // current stack.
            await Shell.Current.GoToAsync("//HomePage");
        }

        private async void OpenProfilesPage(object sender, EventArgs e)
        {
            await Shell.Current.GoToAsync("//ProfilesPage");
        }

        private async void OpenIconsPacksPage(object sender, EventArgs e)
        {
            await Shell.Current.GoToAsync("//IconsPacksPage");
        }

        private async void OpenLinksPage(object sender, EventArgs e)
        {
            await Shell.Current.GoToAsync("//LinksPage");
        }

        private async void OpenActionPacksPage(object sender, EventArgs e)
        {
            await Shell.Current.GoToAsync("//ActionPacksPage");
        }

        private async void OpenDownloadsPage(object sender, EventArgs e)
        {
            await Shell.Current.GoToAsync("//DownloadsPage");
        }

        private async void OpenSettingsPage(object sender, EventArgs e)
        {
            await Shell.Current.GoToAsync("//SettingsPage");
        }

        private async void OpenFolderPicker(object sender, EventArgs e)
        {
            await FolderPicker();
        }

        private void OpenFolderInFileBrowser(object sender, EventArgs e)
        {
            Shared.OpenFolderInFileBrowser(Shared.userDownloadPath);
        }
    }
}
