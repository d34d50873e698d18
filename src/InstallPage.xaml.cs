/*
 * Runs a five-step setup wizard: license agreement, Stream Deck plugin install, Blender link,
 * device profiles and icon packs. Inside the wizard, _currentStep and LoadStep are the only way to
 * move between steps: each Back or Next handler changes the index by one and rebuilds the page,
 * and each step builder fills page_body and both footer slots with new controls. The link, profile
 * and icon steps each run a 4-second poll that re-reads state and redraws. Each poll is chained
 * through an async void restart method and stops when the step's active flag is cleared. Later
 * steps gate Back and Next on the plugin step's Next button, so that step must be built first. The
 * download folder and chosen profile tab are written to Shared.config and saved with Config.Write.
 */
using SyvaRo.Models;
using SyvaRo.Platforms.Windows;
using SyvaRo.Services;
using SyvaRo.Views;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Layouts;
using System.Diagnostics;
using System.IO;
using System.Text.Json.Serialization;
using System.Text.Json;
using Microsoft.Maui.Storage;
using static SyvaRo.Models.Shared;


namespace SyvaRo
{
    public partial class InstallPage : ContentPage
    {
        /// <summary>
        /// Read once when the page is constructed, so if the plugin folder already exists the
        /// plugin step's Next starts enabled. It is also set true when the installer view reports
        /// completion, and nothing here sets it back to false.
        /// </summary>
        private bool isPluginInstalled = Directory.Exists(streamDeckAppDataPath_ralnevikPlugin);
        /// <summary>
        /// Index of the step LoadStep builds, from 0 to TotalSteps-1. LoadStep only guards the
        /// upper end; step 0 has no Back button, so the shown handlers never take the index below
        /// zero.
        /// </summary>
        private int _currentStep = 0;
        /// <summary>
        /// Number of wizard steps, which is also the number of sidebar entries HighlightSidebar
        /// expects to find by name.
        /// </summary>
        private const int TotalSteps = 5;

        /// <summary>
        /// Once true it stays true for the life of the page. MakeEula uses it to show the checkbox
        /// ticked and locked, with Next ready, when the user comes back to step 0.
        /// </summary>
        private bool isAgreedToEula = false;

        /// <summary>
        /// Injected folder picker used by FolderPicker to choose the download folder.
        /// </summary>
        private readonly IFolderPicker _pickFolder;

        /// <summary>
        /// Kept as fields because the installer's completion handler enables them later. The link,
        /// profile and icon steps also read installPlugin_buttonNext.IsEnabled as their navigation
        /// gate.
        /// </summary>
        Button installPlugin_buttonBack;
        Button installPlugin_buttonNext;

        private List<BlenderLink> currentLinks = new List<BlenderLink>();

        /// <summary>
        /// CheckLinksState enables or disables Next on every poll, depending on whether any link is
        /// saved in config.
        /// </summary>
        Button buttonLinksBack;
        Button buttonLinksNext;
        /// <summary>
        /// Given to Links.SetLinkStack so the Links service draws the current links into this
        /// container.
        /// </summary>
        VerticalStackLayout ListLinks;
        HorizontalStackLayout PickButtonStack;
        /// <summary>
        /// Keeps the links poll running. The links step's Back and Next clear it before the step
        /// changes.
        /// </summary>
        bool isMakeLinksPageActive = false;

        /// <summary>
        /// Last snapshot of installed profiles. CheckProfilesState compares each new read against
        /// it to decide whether to rebuild the list.
        /// </summary>
        List<InstalledResource> prevProfiles = new List<InstalledResource>();
        List<InstalledResource> currentProfiles = new List<InstalledResource>();

        /// <summary>
        /// Shared by the profile and icon steps, and each of them creates a new one. FolderPicker
        /// writes the chosen path into its text, so it must be assigned before any picker call can
        /// finish.
        /// </summary>
        Button buttonOpenFolder;
        Button tabMobile;
        Button tabMini;
        Button tabNeo;
        Button tabMK2;
        Button tabPlus;
        Button tabXL;

        /// <summary>
        /// Container that the Profiles service fills with entries for the selected device.
        /// </summary>
        Grid listProfiles;
        /// <summary>
        /// Device key taken from the pressed tab's AutomationId. It is passed to the profile list
        /// builder and saved to config as ProfileTab.
        /// </summary>
        string selectedDevice;
        string backgroundImageSrc;
        /// <summary>
        /// Set by OnDeviceSet so the next profile check rebuilds the list and background even when
        /// the installed set is unchanged. It is cleared after that one rebuild.
        /// </summary>
        bool forceListProfilesUpdate = false;
        /// <summary>
        /// Poll flags: each loop continues only if its flag is still true when the 4-second wait
        /// ends.
        /// </summary>
        bool isProfilePageActive = false;
        bool isIconsPageActive = false;

        /// <summary>
        /// Same snapshot-and-compare scheme as the profile fields, used for icon packs drawn into
        /// ListIcons.
        /// </summary>
        List<InstalledResource> prevIcons = new List<InstalledResource>();
        List<InstalledResource> currentIcons = new List<InstalledResource>();
        bool forceListIconsUpdate = false;
        FlexLayout ListIcons;


        /// <summary>
        /// Builds the XAML, stores the picker and renders the license step, since _currentStep
        /// starts at 0.
        /// </summary>
        public InstallPage(IFolderPicker pickFolder)
        {
            InitializeComponent();
            Shared.AppLogger.LogInfo("#### Open Install Page");
            _pickFolder = pickFolder;
            LoadStep();
        }

        private void LoadStep()
        {
            // Past the last step nothing is rebuilt; the icon step leaves the wizard through
            // Finish instead of incrementing.
            if (_currentStep >= TotalSteps)
                return;

            HighlightSidebar(_currentStep);
            // The body is cleared before the builder runs. The footer slots are not cleared here
            // because every builder replaces both of them.
            page_body.Content = null;

            switch (_currentStep)
            {
                case 0:
                    Shared.AppLogger.LogInfo("Install step: Legal");
                    MakeEula();
                    break;
                case 1:
                    Shared.AppLogger.LogInfo("Install step: Install Plugin");
                    MakeInstallPlugin();
                    break;
                case 2:
                    Shared.AppLogger.LogInfo("Install step: Link to Blender");
                    MakeLinks();
                    break;
                case 3:
                    Shared.AppLogger.LogInfo("Install step: Profile");
                    MakeProfiles();
                    break;
                case 4:
                    Shared.AppLogger.LogInfo("Install step: Icons");
                    MakeIcons();
                    break;
            }
        }

        private void HighlightSidebar(int stepIndex)
        {
            for (int i = 0; i < TotalSteps; i++)
            {
                // Looks up sidebar labels by generated name; for example step 2 uses
                // page_sidebar_index_2 and page_sidebar_label_2. The casts assume each name exists
                // in the XAML as a Label.
                var label_num = (Label)this.FindByName($"page_sidebar_index_{i}");
                var label_msg = (Label)this.FindByName($"page_sidebar_label_{i}");

                // Only the current step is drawn orange and bold. Every other entry is reset to
                // white, which also clears the highlight left by the previous step.
                bool active = (i == stepIndex);

                label_num.TextColor = active ? Colors.Orange : Colors.White;
                label_msg.TextColor = active ? Colors.Orange : Colors.White;
                label_msg.FontAttributes = active ? FontAttributes.Bold : FontAttributes.None;
            }
        }

        /// <summary>
        /// Callers do not await this method, so page building carries on while the 300 ms fade-out
        /// and 800 ms fade-in run. It returns at once if the XAML image element is absent.
        /// </summary>
        private async void ChangeBackgroundImage(string src)
        {
            if (background_image == null) return;

            // Fade out the current image (if exists)
            if (background_image.Source != null)
                await background_image.FadeTo(0, 300); // Fade out over 300ms

            // Set the new image source
            background_image.Opacity = 0;
            // Opacity is already 0 at this point, so swapping the source does not flash. The
            // string is turned into an image source by implicit conversion.
            background_image.Source = src;

            // Fade back in to 0.75
            await background_image.FadeTo(0.75, 800); // Fade in to 75% over 800ms
        }

        /// <summary>
        /// Event-handler wrapper that lets the Change buttons reuse the awaitable FolderPicker.
        /// </summary>
        private async void OpenFolderPicker(object sender, EventArgs e)
        {
            await FolderPicker();
        }

        private void OpenFolderInFileBrowser(object sender, EventArgs e)
        {
            // Opens whatever path Shared.userDownloadPath holds at the moment of the click.
            Shared.OpenFolderInFileBrowser(Shared.userDownloadPath);
        }

        /// <summary>
        /// Called when the saved download folder does not exist: it shows the alert and then opens
        /// the picker. Because it is async void, the step builder that calls it finishes before the
        /// user answers.
        /// </summary>
        private async void NoDownloadFolder()
        {
            await DisplayAlert("Download Folder Path Missing", "Select a folder where the items will be downloaded.", "OK");
            await FolderPicker();
        }

        private async Task FolderPicker()
        {
            // If the picker is cancelled the result is null or empty, and the current folder and
            // config stay as they were.
            string path = await _pickFolder.PickFolderAsync();
            if (!string.IsNullOrEmpty(path))
            {
                Uri fileURI = new Uri(path);
                // Updates the in-memory path first, then the visible button, then config, and
                // finally writes config so the folder persists.
                Shared.userDownloadPath = fileURI.LocalPath;
                buttonOpenFolder.Text = Shared.userDownloadPath ?? "";
                Shared.config.DownloadFolder = Shared.userDownloadPath;
                await Config.Write();
            }
        }



        /// <summary>
        /// Builds the license step: a link to the full terms in the body, a checkbox and an Agree
        /// button in the left footer, and a Next button that stays disabled until the box is
        /// ticked.
        /// </summary>
        private void MakeEula()
        {
            string termsOfServiceUrl = "https://licensing.example/terms-of-service/";
            // Steps 0 and 1 clear the background directly, without the fade.
            background_image.Source = null;

            var openButton = new Button
            {
                Text = "Read the full Terms of Service (EULA)",
                HorizontalOptions = LayoutOptions.Start,
                WidthRequest = -1,
                Style = (Style)Application.Current!.Resources["LinkButton"]
            };

            openButton.Clicked += (s, e) =>
            {
                try
                {
                    // Any exception thrown while creating the Uri or starting the browser launch
                    // is ignored, so the step stays usable.
                    Launcher.OpenAsync(new Uri(termsOfServiceUrl));
                }
                catch (Exception)
                {
                }
            };

            page_body.Content = new ScrollView
            {
                Content = new VerticalStackLayout
                {
                    Padding = new Thickness(20),
                    Spacing = 20,
                    Children =
                    {
                        new Label
                        {
                            Text = "END USER LICENSE AGREEMENT (EULA) RalneVik Blender",
                            Style = (Style)Application.Current!.Resources["Headline"],
                            HorizontalOptions = LayoutOptions.Start
                        },
                        new Label
                        {
                            Text = "By using this software, you agree to the license terms.",
                            FontSize = 14,
                            LineBreakMode = LineBreakMode.WordWrap,
                            HorizontalOptions = LayoutOptions.Start
                        }, openButton
                    }
                }
            };

            var checkboxAgree = new CheckBox
            {
                IsChecked = false,
                VerticalOptions = LayoutOptions.Center,
            };

            var agreeButton = new Button
            {
                Text = "Agree",
                VerticalOptions = LayoutOptions.Center,
                Style = (Style)Application.Current!.Resources["LinkButton"]
            };

            Button buttonNext = new Button
            {
                Text = "Next",
                HorizontalOptions = LayoutOptions.End,
                VerticalOptions = LayoutOptions.Center,
                IsEnabled = false
            };

            // Restores state when the user returns: if agreement was already given, the box is
            // ticked and both it and Agree are disabled, so agreement cannot be withdrawn and Next
            // is ready.
            checkboxAgree.IsChecked = isAgreedToEula;
            checkboxAgree.IsEnabled = !isAgreedToEula;
            agreeButton.IsEnabled = !isAgreedToEula;

            buttonNext.IsEnabled = isAgreedToEula;

            checkboxAgree.CheckedChanged += (s, e) =>
            {
                // Ticking records agreement. Unticking only disables Next and leaves
                // isAgreedToEula true, so rebuilding this step shows it as agreed again.
                if (e.Value)
                {
                    buttonNext.IsEnabled = true;
                    isAgreedToEula = true;
                    Shared.AppLogger.LogInfo("User agreed to EULA");
                }
                else
                {
                    buttonNext.IsEnabled = false;
                }
            };


            agreeButton.Clicked += (s, e) =>
            {
                // Agree toggles the checkbox, which raises the CheckedChanged handler above. The
                // Next button's visual state is then set to match the new value.
                checkboxAgree.IsChecked = !checkboxAgree.IsChecked;
                if (checkboxAgree.IsChecked)
                    VisualStateManager.GoToState(buttonNext, "Normal");
                else
                    VisualStateManager.GoToState(buttonNext, "Disabled");
            };


            buttonNext.Clicked += async (s, e) =>
            {
                // Checks the enabled state again before moving to the next step.
                if (buttonNext.IsEnabled == true)
                {
                    _currentStep++;
                    LoadStep();
                }
            };

            // The left footer holds the agreement controls and the right footer holds Next.
            this.page_footer_L.Content = new HorizontalStackLayout
            {
                Padding = 4,
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Center,
                Children = { checkboxAgree, agreeButton }
            };

            this.page_footer_R.Content = buttonNext;
        }


        /// <summary>
        /// Builds the plugin step around PluginInstallerView. Next opens if the plugin folder
        /// existed when the page was created, or once the view raises InstallationCompleted.
        /// </summary>
        private void MakeInstallPlugin()
        {
            background_image.Source = null;

            var titleLabel = new Label
            {
                Text = $"Install the plugin on the Stream Deck",
                Style = (Style)Application.Current!.Resources["Headline"],
                HorizontalOptions = LayoutOptions.Start
            };

            var installerView = new PluginInstallerView();
            // The handler reads the button fields when the event fires; by then they have been
            // assigned further down. It also re-enables Back.
            installerView.InstallationCompleted += (s, e) =>
            {
                installPlugin_buttonBack.IsEnabled = true;
                installPlugin_buttonNext.IsEnabled = true;
                isPluginInstalled = true;
            };

            page_body.Content = new ScrollView
            {
                Content = new VerticalStackLayout
                {
                    Padding = new Thickness(20),
                    Spacing = 20,
                    Children = { titleLabel, installerView }
                }
            };

            installPlugin_buttonBack = new Button
            {
                Text = "Back",
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Center,
                IsEnabled = true
            };
            // Example: if the plugin folder existed when the page was created, Next is enabled
            // straight away; otherwise it waits for the installer.
            installPlugin_buttonNext = new Button
            {
                Text = "Next",
                HorizontalOptions = LayoutOptions.End,
                VerticalOptions = LayoutOptions.Center,
                IsEnabled = isPluginInstalled
            };

            this.page_footer_L.Content = installPlugin_buttonBack;
            this.page_footer_R.Content = installPlugin_buttonNext;

            // Back returns to the license step, which shows the saved agreement state.
            installPlugin_buttonBack.Clicked += (s, e) =>
            {
                _currentStep--;
                LoadStep();
            };

            installPlugin_buttonNext.Clicked += (s, e) =>
            {
                _currentStep++;
                LoadStep();
            };

        }


        /// <summary>
        /// Builds the Blender link step. A button runs Links.CreateLink while showing a spinner,
        /// the Links service draws existing links into ListLinks, and a 4-second poll enables Next
        /// only while config holds at least one link.
        /// </summary>
        private void MakeLinks()
        {
            ChangeBackgroundImage("link_background.png");

            // Labels
            var titleLabel = new Label
            {
                Text = "Link to Blender",
                Style = (Style)Application.Current!.Resources["Headline"],
                HorizontalOptions = LayoutOptions.Start
            };

            var infoLabel = new Label
            {
                Text = "To integrate Blender with the RalneVik Blender plugin, you need to create a symbolic link between Blender and the plugin directory.\n\nBefore linking Blender with Stream Deck, it's a good idea to close Blender if it's currently running. After linking, the add-on should be enabled automatically in Blender, but it doesn't hurt to open Blender Preferences and verify that the RalneVik Stream Deck Blender add-on is enabled.",
                HorizontalOptions = LayoutOptions.Start
            };

            // Link container
            ListLinks = new VerticalStackLayout
            {
                Spacing = 2,
                HorizontalOptions = LayoutOptions.Start
            };

            // Activity Indicator
            var indicator = new ActivityIndicator
            {
                IsRunning = true,
                Color = Colors.Orange,
                IsVisible = false
            };

            // Button for opening file picker
            var buttonPickExe = new Button
            {
                Text = "Link with Blender Executable",
                WidthRequest = -1
            };

            // The command receives its button and spinner through CommandParameter rather than
            // capturing them, so the tuple cast here must match the Tuple.Create call below.
            buttonPickExe.Command = new Command<object>(async (parameter) =>
            {
                var (button, indicator) = (Tuple<Button, ActivityIndicator>)parameter;

                // Disabling the button stops a second link creation from starting while one is
                // running.
                button.IsEnabled = false;
                indicator.IsVisible = true;

                try
                {
                    await Links.CreateLink();
                }
                finally
                {
                    // This runs even if CreateLink throws, so the button is re-enabled and the
                    // spinner hidden after a failure too.
                    button.IsEnabled = true;
                    indicator.IsVisible = false;
                }
            });

            buttonPickExe.CommandParameter = Tuple.Create(buttonPickExe, indicator);

            PickButtonStack = new HorizontalStackLayout
            {
                Spacing = 10,
                HorizontalOptions = LayoutOptions.Start,
                Children = { buttonPickExe, indicator }
            };

            // Final layout assembly
            this.page_body.Content = new ScrollView
            {
                Content = new VerticalStackLayout
                {
                    Padding = new Thickness(20),
                    Spacing = 20,
                    Children = { titleLabel, infoLabel, ListLinks, PickButtonStack }
                }
            };

            // Back and Next buttons
            buttonLinksBack = new Button
            {
                Text = "Back",
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Center,
                IsEnabled = true
            };

            buttonLinksNext = new Button
            {
                Text = "Next",
                HorizontalOptions = LayoutOptions.End,
                VerticalOptions = LayoutOptions.Center,
                IsEnabled = true
            };

            this.page_footer_L.Content = buttonLinksBack;
            this.page_footer_R.Content = buttonLinksNext;

            // Navigation
            buttonLinksBack.Clicked += (s, e) =>
            {
                // Navigation on this step and the two after it checks the plugin step's Next
                // button. That button exists because the user passed through step 1 to get here.
                // When it is enabled, the poll flag is cleared before the step changes.
                if (installPlugin_buttonNext.IsEnabled == true)
                {
                    isMakeLinksPageActive = false;
                    _currentStep--;
                    LoadStep();
                }
            };

            buttonLinksNext.Clicked += (s, e) =>
            {
                if (installPlugin_buttonNext.IsEnabled == true)
                {
                    isMakeLinksPageActive = false;
                    _currentStep++;
                    LoadStep();
                }
            };

            // The flag is set before the first check so the chained restarts keep going.
            // SetLinkStack hands over this build's new container before DisplayLinks draws the
            // links into it.
            isMakeLinksPageActive = true;
            Links.SetLinkStack(ListLinks);
            Links.DisplayLinks();
            // Starts the poll. buttonLinksNext must already exist, because the check writes to it.
            CheckLinksState();
        }

        /// <summary>
        /// The delay half of the links poll: it waits 4000 ms, then calls CheckLinksState again
        /// only if the links step is still active, and that call schedules the next wait.
        /// </summary>
        private async void RestartCheckLinksState()
        {
            // Wait for 4 seconds
            await Task.Delay(4000);

            // If still on links page, run it again
            if (isMakeLinksPageActive)
            {
                CheckLinksState();
            }
        }

        private void CheckLinksState()
        {
            if (Shared.isDebug)
                Trace.WriteLine("Check Links State");

            // Example: with no saved links the count is 0 and Next is disabled. Once config.Links
            // gains an entry, the next poll, within about 4 seconds, enables it.
            if (Shared.config.Links.Count > 0)
            {
                buttonLinksNext.IsEnabled = true;
                VisualStateManager.GoToState(this.buttonLinksNext, "Normal");
            }
            else
            {
                buttonLinksNext.IsEnabled = false;
                VisualStateManager.GoToState(this.buttonLinksNext, "Disabled");
            }

            // Each call schedules one follow-up, so the loop lasts as long as
            // isMakeLinksPageActive stays true when each wait ends.
            RestartCheckLinksState();
        }


        /// <summary>
        /// Builds the optional profile step: a download folder row, six device tabs and a
        /// two-column grid that holds the profile list. Pressing a tab selects a device, saves it
        /// as ProfileTab and forces a rebuild. A 4-second poll rebuilds the list when the installed
        /// profiles change.
        /// </summary>
        private void MakeProfiles()
        {
            // Labels
            var titleLabel = new Label
            {
                Text = "Profiles",
                Style = (Style)Application.Current!.Resources["Headline"],
                HorizontalOptions = LayoutOptions.Start
            };

            var infoLabel = new Label
            {
                Text = "This step is optional, but to enable automatic page switching, you need to download and install the RalneVik Blender profile for your specific device.",
                HorizontalOptions = LayoutOptions.Start
            };

            var folderDescriptionLabel = new Label
            {
                Text = "Download Folder:",
                HorizontalOptions = LayoutOptions.Start,
                FontAttributes = FontAttributes.Bold
            };

            var buttonChangeFolder = new Button
            {
                Text = "Change",
                HorizontalOptions = LayoutOptions.Start,
                WidthRequest = 80
            };

            // Change opens the folder picker. The button next to it shows the current path and
            // opens that folder in the file browser.
            buttonChangeFolder.Clicked += (s, e) => OpenFolderPicker(s, e);

            // Replaces the shared field so FolderPicker updates the button on this step.
            this.buttonOpenFolder = new Button
            {
                Text = Shared.userDownloadPath ?? "",
                HorizontalOptions = LayoutOptions.Start,
                Style = (Style)Application.Current!.Resources["LinkButton"]
            };

            buttonOpenFolder.Clicked += (s, e) => OpenFolderInFileBrowser(s, e);

            // Folder layout
            var changeFolderLayout = new HorizontalStackLayout
            {
                Children =
                {
                    buttonChangeFolder,
                    buttonOpenFolder
                }
            };

            // Tabs
            tabMobile = new Button
            {
                AutomationId = "Mobile",
                Text = "Mobile",
                Style = (Style)Application.Current!.Resources["TabButton"]
            };
            // The AutomationId is the device key read by OnDeviceSet and matched by
            // InitDeviceSet's config mapping. All six tabs share that one handler.
            tabMobile.Clicked += (s, e) => OnDeviceSet(s, e);

            tabMini = new Button
            {
                AutomationId = "Mini",
                Text = "Mini",
                Style = (Style)Application.Current!.Resources["TabButton"]
            };
            tabMini.Clicked += (s, e) => OnDeviceSet(s, e);

            tabNeo = new Button
            {
                AutomationId = "Neo",
                Text = "Neo",
                Style = (Style)Application.Current!.Resources["TabButton"]
            };
            tabNeo.Clicked += (s, e) => OnDeviceSet(s, e);

            tabMK2 = new Button
            {
                AutomationId = "MK2",
                Text = "MK2",
                Style = (Style)Application.Current!.Resources["TabButton"]
            };
            tabMK2.Clicked += (s, e) => OnDeviceSet(s, e);

            tabPlus = new Button
            {
                AutomationId = "Plus",
                Text = "Plus",
                Style = (Style)Application.Current!.Resources["TabButton"]
            };
            tabPlus.Clicked += (s, e) => OnDeviceSet(s, e);

            tabXL = new Button
            {
                AutomationId = "XL",
                Text = "XL",
                Style = (Style)Application.Current!.Resources["TabButton"]
            };
            tabXL.Clicked += (s, e) => OnDeviceSet(s, e);

            var layoutProfileTabs = new HorizontalStackLayout
            {
                Children =
                {
                    tabMobile, tabMini, tabNeo, tabMK2, tabPlus, tabXL
                }
            };

            this.listProfiles = new Grid();
            // The first column stretches and holds listProfiles. The second is a fixed 200-unit
            // column with no child here.
            var profileContainerStackLayout = new Grid
            {
                RowDefinitions = { new RowDefinition() {} },
                ColumnDefinitions = {
                    new ColumnDefinition {  Width = GridLength.Star }, 
                    new ColumnDefinition {  Width = new GridLength(200) },
                },
                Children =
                {
                    listProfiles
                }
            };

            // Stack everything
            var layoutProfileStackLayout = new StackLayout
            {
                Children =
                {
                    layoutProfileTabs,
                    profileContainerStackLayout
                }
            };

            var layoutMainScrollView = new ScrollView
            {
                Content = new VerticalStackLayout
                {
                    Padding = new Thickness(20),
                    Spacing = 20,
                    Children =
                    {
                        titleLabel,
                        infoLabel,
                        folderDescriptionLabel,
                        changeFolderLayout,
                        layoutProfileStackLayout
                    }
                }
            };

            this.page_body.Content = layoutMainScrollView;


            // Bottom buttons
            var layoutBackButton = new Button
            {
                Text = "Back",
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Center,
                IsEnabled = true
            };

            var layoutNextButton = new Button
            {
                Text = "Next",
                HorizontalOptions = LayoutOptions.End,
                VerticalOptions = LayoutOptions.Center,
                IsEnabled = true
            };

            this.page_footer_L.Content = layoutBackButton;
            this.page_footer_R.Content = layoutNextButton;

            layoutBackButton.Clicked += (s, e) =>
            {
                // Same plugin-step gate as the links step. Leaving the step clears the profile
                // poll flag.
                if (installPlugin_buttonNext.IsEnabled == true)
                {
                    isProfilePageActive = false;
                    _currentStep--;
                    LoadStep();
                }
            };


            layoutNextButton.Clicked += (s, e) =>
            {
                if (installPlugin_buttonNext.IsEnabled == true)
                {
                    isProfilePageActive = false;
                    _currentStep++;
                    LoadStep();
                }
            };


            // Directory.Exists returns false for a missing, empty or null path, so any of these
            // prompts for a folder. buttonOpenFolder is already built, so the picker can update
            // it.
            if (!Directory.Exists(Shared.userDownloadPath))
            {
                NoDownloadFolder();
            }

            // The flag is set first. InitDeviceSet then selects the saved tab, which runs the
            // first profile check and starts the poll.
            isProfilePageActive = true;
            InitDeviceSet();

        }

        /// <summary>
        /// Maps the saved ProfileTab value to its tab button; any other value, including null,
        /// falls back to Mobile. For example, a saved "Plus" presses tabPlus.
        /// </summary>
        private void InitDeviceSet()
        {
            Button defaultTab;
            switch (Shared.config.ProfileTab)
            {
                case "Mini":
                    defaultTab = tabMini;
                    break;
                case "Neo":
                    defaultTab = tabNeo;
                    break;
                case "MK2":
                    defaultTab = tabMK2;
                    break;
                case "Plus":
                    defaultTab = tabPlus;
                    break;
                case "XL":
                    defaultTab = tabXL;
                    break;
                default:
                    defaultTab = tabMobile;
                    break;
            }
            // Calls the click handler directly with the button as sender, so it follows the same
            // path as a real tab press.
            OnDeviceSet(defaultTab, EventArgs.Empty);
        }

        /// <summary>
        /// Tab handler. The disabled tab marks the selection: all tabs are re-enabled, then only
        /// the pressed one is disabled. The AutomationId picks the device key and background image;
        /// an unknown id keeps the previous values.
        /// </summary>
        private async void OnDeviceSet(object sender, EventArgs e)
        {
            // This will be called when any tab is clicked
            if (sender is Button button)
            {
                // Reset all buttons
                foreach (var tab in new[] { tabMobile, tabMini, tabNeo, tabMK2, tabPlus, tabXL })
                {
                    tab.IsEnabled = true;
                }

                // Disable the clicked button
                button.IsEnabled = false;

                // Handle the AutomationId
                string automationId = button.AutomationId;
                switch (automationId)
                {
                    case "Mobile":
                        this.selectedDevice = "Mobile";
                        backgroundImageSrc = "devices_mobile.png";
                        break;
                    case "Mini":
                        this.selectedDevice = "Mini";
                        backgroundImageSrc = "devices_mini.png";
                        break;
                    case "Neo":
                        this.selectedDevice = "Neo";
                        backgroundImageSrc = "devices_neo.png";
                        break;
                    case "MK2":
                        this.selectedDevice = "MK2";
                        backgroundImageSrc = "devices_mk2.png";
                        break;
                    case "Plus":
                        this.selectedDevice = "Plus";
                        backgroundImageSrc = "devices_plus.png";
                        break;
                    case "XL":
                        this.selectedDevice = "XL";
                        backgroundImageSrc = "devices_xl.png";
                        break;
                }

                // Forces a rebuild for the new device even if the installed profiles are
                // unchanged. CheckProfilesState runs now instead of waiting for the next poll, and
                // it schedules its own 4-second follow-up.
                forceListProfilesUpdate = true;
                CheckProfilesState();

                // Saved after the list is rebuilt, so the next visit's InitDeviceSet opens this
                // tab.
                await UpdateConfigProfileTab(this.selectedDevice);
            }
        }

        private async Task UpdateConfigProfileTab(string tab_name)
        {
            // Stores the tab key in config and writes it out; InitDeviceSet reads it back on the
            // next visit.
            Shared.config.ProfileTab = tab_name;
            await Config.Write();
        }

        /// <summary>
        /// One profile poll tick: it reads the installed profiles and rebuilds the list and
        /// background only when this read differs from the last snapshot or a rebuild is forced. It
        /// then stores the snapshot and schedules the next tick.
        /// </summary>
        private void CheckProfilesState()
        {
            if (Shared.isDebug)
                Trace.WriteLine("Check Profiles State");


            //if prevList != currentLlist then mutating

            currentProfiles = Profiles.GetInstalledProfiles();

            // SequenceEqual compares in order using InstalledResource's equality, so a change in
            // order also counts as a change. Example: on the first tick, prevProfiles is empty and
            // if no profiles are installed the lists are equal, so the list is built only because
            // OnDeviceSet set the force flag.
            if (!prevProfiles.SequenceEqual(currentProfiles) || forceListProfilesUpdate)
            {
                Profiles.MakeListProfilesFromPicked(listProfiles, this.selectedDevice, currentProfiles);
                ChangeBackgroundImage(this.backgroundImageSrc);

                if (forceListProfilesUpdate)
                {
                    forceListProfilesUpdate = false;
                }
            }

            // Keeps this list instance as the snapshot for the next comparison.
            prevProfiles = currentProfiles;

            RestartCheckProfilesState();
        }

        /// <summary>
        /// Same 4000 ms wait-and-recheck as the links poll, stopped by clearing
        /// isProfilePageActive.
        /// </summary>
        private async void RestartCheckProfilesState()
        {
            // Wait for 4 seconds
            await Task.Delay(4000);

            // If still on profiles page, run it again
            if (isProfilePageActive)
            {
                CheckProfilesState();
            }
        }


        /// <summary>
        /// Builds the optional icon step: a folder row and a wrapping list of icon packs that the
        /// Icons service fills and a 4-second poll refreshes. Finish ends the poll and leaves the
        /// wizard.
        /// </summary>
        private void MakeIcons()
        {
            ChangeBackgroundImage("icons_background.png");

            // Labels
            var titleLabel = new Label
            {
                Text = "Icon Packs",
                Style = (Style)Application.Current!.Resources["Headline"],
                HorizontalOptions = LayoutOptions.Start
            };

            var infoLabel = new Label
            {
                Text = "Installing icons is optional. The installation of icons on Stream Deck can sometimes move slower than a snail on a Sunday afternoon — but it usually gets there eventually.",
                HorizontalOptions = LayoutOptions.Start
            };

            var folderDescriptionLabel = new Label
            {
                Text = "Download Folder:",
                HorizontalOptions = LayoutOptions.Start,
                FontAttributes = FontAttributes.Bold
            };

            var buttonChangeFolder = new Button
            {
                Text = "Change",
                HorizontalOptions = LayoutOptions.Start,
                WidthRequest = 80
            };

            buttonChangeFolder.Clicked += (s, e) => OpenFolderPicker(s, e);

            this.buttonOpenFolder = new Button
            {
                Text = Shared.userDownloadPath ?? "",
                HorizontalOptions = LayoutOptions.Start,
                Style = (Style)Application.Current!.Resources["LinkButton"]
            };

            buttonOpenFolder.Clicked += (s, e) => OpenFolderInFileBrowser(s, e);

            // Folder layout
            var changeFolderLayout = new HorizontalStackLayout
            {
                Children =
                {
                    buttonChangeFolder,
                    buttonOpenFolder
                }
            };

            // A wrapping flex layout, so icon pack entries flow into rows across the page width.
            ListIcons = new FlexLayout
            {
                Wrap = FlexWrap.Wrap,
                JustifyContent = FlexJustify.Start,
            };

            // Stack everything
            var layoutMainScrollView = new ScrollView
            {
                Content = new VerticalStackLayout
                {
                    Padding = new Thickness(20),
                    Spacing = 20,
                    Children =
                    {
                        titleLabel,
                        infoLabel,
                        changeFolderLayout,
                        ListIcons
                    }
                }
            };

            this.page_body.Content = layoutMainScrollView;

            // Bottom buttons
            var layoutBackButton = new Button
            {
                Text = "Back",
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Center,
                IsEnabled = true
            };

            var layoutFinishButton = new Button
            {
                Text = "Finish",
                HorizontalOptions = LayoutOptions.End,
                VerticalOptions = LayoutOptions.Center,
                IsEnabled = true
            };

            this.page_footer_L.Content = layoutBackButton;
            this.page_footer_R.Content = layoutFinishButton;

            layoutBackButton.Clicked += (s, e) =>
            {
                // Clearing isIconsPageActive ends the icon poll. Back here is not gated on the
                // plugin step.
                this.isIconsPageActive = false;
                _currentStep--;
                LoadStep();
            };


            layoutFinishButton.Clicked += async (s, e) =>
            {
                // The poll flag is cleared before navigating, so the pending wait ends without
                // another check. "//LoginPage" is an absolute Shell route.
                this.isIconsPageActive = false;

                // Navigate to login page
                await Shell.Current.GoToAsync("//LoginPage");
            };


            // Same missing-folder prompt as the profile step, shown after buttonOpenFolder is
            // built.
            if (!Directory.Exists(Shared.userDownloadPath))
            {
                NoDownloadFolder();
            }

            isIconsPageActive = true;

            // Forces the first tick to build the list even when the installed set matches the last
            // snapshot, for example when both are empty on a first visit.
            forceListIconsUpdate = true;
            CheckIconsState();
        }

        /// <summary>
        /// Repeats the icon check every 4000 ms while isIconsPageActive is true.
        /// </summary>
        private async void RestartCheckIconsState()
        {
            // Wait for 4 seconds
            await Task.Delay(4000);

            // If still on icons page, run it again
            if (isIconsPageActive)
            {
                // Calls back into CheckIconsState, which schedules the next wait and keeps the
                // chain going.
                CheckIconsState();
            }
        }

        /// <summary>
        /// One icon poll tick. It follows the same snapshot, compare and rebuild pattern as
        /// CheckProfilesState, but with no device filter and no background change.
        /// </summary>
        private void CheckIconsState()
        {
            if (Shared.isDebug)
                Trace.WriteLine("Check Icon Packs State");


            //if prevList != currentLlist then mutating

            currentIcons = Icons.GetInstalledIcons();

            // Rebuilds when the installed icon list differs in content or order from the last
            // tick, or when MakeIcons forces it.
            if (!prevIcons.SequenceEqual(currentIcons) || forceListIconsUpdate)
            {
                Icons.MakeListIcons(ListIcons, currentIcons);

                if (forceListIconsUpdate)
                {
                    forceListIconsUpdate = false;
                }
            }

            // Kept as the snapshot for the next tick before the next wait is scheduled.
            prevIcons = currentIcons;

            RestartCheckIconsState();
        }

    }
}
