/*
 * Shows the installed icon packs and the user's download folder, and keeps the icon list current
 * by polling. Each time the page appears, it marks itself active, fades in the background and
 * calls CheckState. CheckState reads the installed icons and rebuilds ListIcons when they changed
 * or a rebuild is forced. RestartCheckState then runs CheckState again every six seconds until the
 * page disappears. If the download folder does not exist, the user is asked to pick one through
 * the injected IFolderPicker, and the choice is saved to shared state and the config file.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Linq;

using SyvaRo.Models;
using SyvaRo.Services;

namespace SyvaRo
{
    public partial class IconsPacksPage : ContentPage
    {
        /// <summary>
        /// Gates the polling loop: OnDisappearing clears it, so a pending RestartCheckState wakes
        /// up without calling CheckState again.
        /// </summary>
        bool isPageActive = false;
        /// <summary>
        /// Starts true so the first CheckState builds the list even when no icons are installed,
        /// since two empty lists compare equal and would skip the rebuild.
        /// </summary>
        private bool forceListIconsUpdate;
        /// <summary>
        /// Snapshot from the previous poll; CheckState compares the fresh list against it to decide
        /// whether to rebuild.
        /// </summary>
        private List<InstalledResource> prevIcons = [];
        private List<InstalledResource> currentIcons = [];
        private readonly IFolderPicker _pickFolder;

        public IconsPacksPage(IFolderPicker pickFolder)
        {
            InitializeComponent();

            LabelAppName.Text = Shared.appName;
            LabelVer.Text = "Ver: "+Shared.appVersion;

            forceListIconsUpdate = true;
            _pickFolder = pickFolder;

            ButtonOpenFolder.Text = Shared.userDownloadPath ?? "";
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();

            Shared.AppLogger.LogInfo("#### Open Icons Packs Page");

            await Shared.usersService.MakeLogoutLayout(user_account_layout);

            this.isPageActive = true;

            if(this.BackgroundImage != null) {
                await this.BackgroundImage.FadeTo(1, 800);
            }

            this.CheckState();

            if(!Directory.Exists(Shared.userDownloadPath))
            {
                this.NoDownloadFolder();
            }
        }

        protected override void OnDisappearing() {
            base.OnDisappearing();
            BackgroundImage.Opacity = 0;
            this.isPageActive = false;
        }

        private async void NoDownloadFolder()
        {
            await DisplayAlert("Download Folder Path Missing", "Select a folder where the items will be downloaded.", "OK");
            await this.FolderPicker();
        }

        private async Task FolderPicker()
        {
            // Callers treat a null or empty result as a cancelled pick and leave the stored path
            // unchanged.
            string result = await _pickFolder.PickFolderAsync();
            if (!string.IsNullOrEmpty(result))
            {
                // Goes through Uri so that LocalPath turns the picker's result into a local
                // filesystem path before it is stored.
                Uri folder = new Uri(result);
                Shared.userDownloadPath = folder.LocalPath;

                this.ButtonOpenFolder.Text = Shared.userDownloadPath ?? "";

                // The path is copied into the config before Config.Write, so the choice is written
                // out.
                Shared.config.DownloadFolder = Shared.userDownloadPath;
                await Config.Write();
            }
        }

        private async void RestartCheckState()
        {
            // The six-second wait sets the polling interval, and the active check after it ends
            // the loop once the page is hidden.
            await System.Threading.Tasks.Task.Delay(6000);
            if(this.isPageActive)
            {
                this.CheckState();
            }
        }

        private void CheckState()
        {

            if(Shared.isDebug)
                Trace.WriteLine("### CheckState IconsPacksPage");

            this.currentIcons = Icons.GetInstalledIcons();

            // SequenceEqual compares the lists item by item in order using each item's Equals, so
            // a reordering also triggers a rebuild.
            if (!Enumerable.SequenceEqual(prevIcons, currentIcons) || forceListIconsUpdate) {
                Icons.MakeListIcons(this.ListIcons, currentIcons);
                if (forceListIconsUpdate) {
                    forceListIconsUpdate = false;
                }
            }
            // The snapshot is replaced even when nothing changed, so the next poll compares
            // against the latest read.
            prevIcons = currentIcons;

            this.RestartCheckState();       
        }

        private async void OpenHomePage(object sender, EventArgs e)
        {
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
            await this.FolderPicker();
        }

        private void OpenFolderInFileBrowser(object sender, EventArgs e)
        {
            Shared.OpenFolderInFileBrowser(Shared.userDownloadPath);
        }

    }
}

// Service Interface
namespace SyvaRo.Services
{
    /// <summary>
    /// Abstracts the platform folder dialog; the page receives an implementation through its
    /// constructor.
    /// </summary>
    public interface IFolderPicker
    {
        Task<string> PickFolderAsync();
    }
}
