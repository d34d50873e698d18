/*
 * Builds the home screen: the constructor fills the app name and version labels once, and each
 * time the page appears RefreshPage rebuilds the account, list, updates, trial and diagnostics
 * sections from shared state. The click handlers route through Shell to other pages, or to the
 * store listing. MakeTrial reads Shared.userData to pick one of three trial cards or hide the
 * section. Its Start Trial button activates a trial, logs in again with the stored session to copy
 * fresh account fields back into Shared.userData, then refreshes this page so the card shows the
 * new status.
 */
using SyvaRo.Models;

namespace SyvaRo;

public partial class HomePage : ContentPage
{
    public HomePage()
    {
        InitializeComponent();

        LabelAppName.Text = Shared.appName;
        LabelVer.Text = $"Ver: {Shared.appVersion}";

        // Shared.BlenderJsonData can be null here, so the version trace runs only once that data
        // exists and Shared.isDebug is set.
        if (Shared.BlenderJsonData != null)
        {
            if (Shared.isDebug) System.Diagnostics.Trace.WriteLine("Available App Version: " + Shared.BlenderJsonData.AvailableAppVersion);
        }
    }

    /// <summary>
    /// Runs on every appearance, not only the first, so coming back through the navigation handlers
    /// rebuilds all sections with current data.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();

        await RefreshPage();
    }

    /// <summary>
    /// Public so the trial handler in MakeTrial can rebuild the page after a fresh login. The
    /// account layout is awaited first, the list, updates and trial sections are then built
    /// synchronously, and diagnostics is awaited last.
    /// </summary>
    public async Task RefreshPage()
    {
        Shared.AppLogger.LogInfo("#### Open Home Page");

        await Shared.usersService.MakeLogoutLayout(user_account_layout);
        Home.MakeList(ListHome);
        Home.MakeUpdates(updates);
        HomePage.MakeTrial(trial_layout);
        await Home.SysDiagnostics(system_diagnostics);
    }

    /// <summary>
    /// Each handler uses an absolute "//" route, which switches Shell to that registered route
    /// rather than pushing a page onto the stack.
    /// </summary>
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

    /// <summary>
    /// Leaves Shell navigation and hands a store URI to the platform launcher, which opens the
    /// product listing outside the app.
    /// </summary>
    private async void OpenProductPage(object sender, EventArgs e)
    {
        string url = "ms-windows-store://pdp/?productid=9MW751WN5DBT";
        await Launcher.Default.OpenAsync(url);
    }

    public static void MakeTrial(ContentView contentView)
    {
        // Comparison is against the upper-cased alias, so "Pro" becomes "PRO" and matches, while
        // an alias such as "PRO TRIAL" does not match and falls through to the trial checks below,
        // as does a null alias.
        var allowedLevels = new List<string> { "PRO", "BADASS RALNEVIKC", "RALNEVIKC THE INVINCIBLE" };
        bool skipFetch = Shared.userData.MemberLevelAlias != null && allowedLevels.Contains(Shared.userData.MemberLevelAlias.ToUpper());
        if (skipFetch)
        {
            // Clearing Content as well as hiding drops any trial card built on an earlier refresh.
            contentView.Content = null;
            contentView.IsVisible = false;
            return;
        }

        bool canShowStartTrial = Shared.userData.CanActivateTrial;
        // The countdown needs both no trial available now and a positive wait; with
        // CanActivateTrial false and DaysUntilNextTrial 0, and no active trial, the section is
        // hidden.
        bool canShowNextTrialCountdown = !Shared.userData.CanActivateTrial && Shared.userData.DaysUntilNextTrial > 0;
        // Status must equal "active" exactly and the alias must contain "TRIAL"; both checks are
        // case-sensitive, unlike the upper-cased check above.
        bool canShowTrialActive = (Shared.userData.Status == "active") && (Shared.userData.MemberLevelAlias != null) && Shared.userData.MemberLevelAlias.Contains("TRIAL");

        // The labels, button and divider are created up front and filled in by whichever branch
        // applies; the divider ends up as the last child of the stack.
        var mainLabel = new Label
        {
            Style = (Style)Application.Current.Resources["SubHeadline"],
            VerticalOptions = LayoutOptions.Center,
            TextColor = Colors.Yellow,
        };

        var detailLabel = new Label
        {
            VerticalOptions = LayoutOptions.Center,
        };

        var actionButton = new Button
        {
            HorizontalOptions = LayoutOptions.Start,
            VerticalOptions = LayoutOptions.Center,
            Margin = new Thickness(0, 10, 0, 0)
        };

        var lineDevide = new BoxView
        {
            HeightRequest = 1,
            HorizontalOptions = LayoutOptions.Fill,
            Color = Colors.Gray,
            Margin = new Thickness(0, 10, 0, 0)
        };

        // Branch order sets priority: an active trial wins over an available one, which wins over
        // the countdown.
        if (canShowTrialActive)
        {
            var remainingDays = 0;
            // A missing or unparsable EndDate leaves zero days. TimeSpan.Days truncates toward
            // zero, so an end 3.6 days away shows 3, and an end in the past gives a negative count
            // that is clamped to 0.
            if (!string.IsNullOrEmpty(Shared.userData.EndDate) && DateTime.TryParse(Shared.userData.EndDate, out DateTime end))
            {
                remainingDays = (end - DateTime.Now).Days;
                if (remainingDays < 0) remainingDays = 0;
            }

            // Singular only for exactly 1, so 0 reads "0 days".
            string remainingText = (remainingDays == 1) ? "day" : "days";
            mainLabel.Text = "Trial Active";
            mainLabel.TextColor = Colors.LimeGreen;
            detailLabel.Text = $"You are currently using your free trial. You have {remainingDays} {remainingText} remaining to explore all PRO features.";
            actionButton.Text = "Upgrade to PRO";
            actionButton.IsEnabled = true;

            // The handler is attached to a button created in this call, so repeated refreshes
            // never stack handlers on one button.
            actionButton.Clicked += async (s, e) =>
                await UsersService.OrderProSubscription();
        }
        else if (canShowStartTrial)
        {
            mainLabel.Text = "Trial Available";
            detailLabel.Text = "Unlock your creativity with the latest RalneVik update. Activate your 14-day free trial to explore all the new features and variations.";
            actionButton.Text = "Start Trial";

            actionButton.Clicked += async (s, e) =>
            {
                // Disabled before the await so a second tap can't send another activation while
                // the first is pending; only the failure path turns it back on.
                actionButton.IsEnabled = false;
                SubscriptionDetails result = await Shared.usersService.PerformActivateTrial();
                if (result.Success == true)
                {
                    await Shell.Current.CurrentPage.DisplayAlert("Success", result.Message, "OK");

                    // Activation changes the account on the server, so with a stored session the
                    // app logs in again to pull the updated membership fields; without a session
                    // the user is sent to the login page.
                    if (!string.IsNullOrWhiteSpace(Shared.config.Session))
                    {
                        LoginResult response = await Shared.usersService.PerformSessionLogin(Shared.config.Session);
                        if (response.Success == true)
                        {
                            Shared.AppLogger.LogInfo($"Successful user login with email {response.UserEmail}.");

                            string accountType = response.IsPro ? "PRO" : "LITE";
                            Shared.AppLogger.LogInfo($"Account Type: {accountType}.");

                            // These copies overwrite what MakeTrial and the other sections read,
                            // so they must be set before RefreshPage runs below.
                            Shared.userData.UserId = response.UserId;
                            Shared.userData.UserEmail = response.UserEmail;
                            Shared.userData.DisplayName = response.DisplayName;
                            Shared.userData.FirstName = response.FirstName;
                            Shared.userData.LastName = response.LastName;
                            Shared.userData.SessionToken = response.SessionToken;
                            Shared.userData.IsPro = response.IsPro;
                            Shared.userData.MemberLevelAlias = response.MemberLevelAlias;
                            Shared.userData.Status = response.Status;
                            Shared.userData.StartDate = response.StartDate;
                            Shared.userData.EndDate = response.EndDate;
                            Shared.userData.CanActivateTrial = response.CanActivateTrial;
                            Shared.userData.DaysUntilNextTrial = response.DaysUntilNextTrial;
                            Shared.userData.TrialReason = response.TrialReason;

                            if (Shared.isDebug == true)
                            {
                                var opts = new System.Text.Json.JsonSerializerOptions
                                {
                                    WriteIndented = true,
                                    PropertyNameCaseInsensitive = true
                                };
                                string jsonUserData = System.Text.Json.JsonSerializer.Serialize(Shared.userData, opts);
                                System.Diagnostics.Trace.WriteLine("Session Login user data: " + jsonUserData);
                            }

                            // Rebuilds in place only if the home page is still current; the
                            // GoToAsync that follows goes to the home route in either case.
                            if (Shell.Current.CurrentPage is HomePage homePage)
                            {
                                await homePage.RefreshPage();
                            }
                            await Shell.Current.GoToAsync("//HomePage");
                        }
                        else
                        {
                            // A failed session login is traced, logged and shown, then the user
                            // goes to the login page to sign in again.
                            if (Shared.isDebug)
                            {
                                System.Diagnostics.Trace.WriteLine($"{response.Message}");
                            }

                            Shared.AppLogger.LogError($"User Logged In Failed: {response.Message}");

                            await Shell.Current.CurrentPage.DisplayAlert("User login In", $"{response.Message}", "OK");

                            await Shell.Current.GoToAsync("//LoginPage");
                        }
                    }
                    else
                    {
                        await Shell.Current.GoToAsync("//LoginPage");
                    }
                } else
                {
                    // When activation fails, the server's message is shown and the button is
                    // re-enabled so the user can try again.
                    string returnMessage = result.Message;
                    if (result.Success)
                    {
                        returnMessage += $"\n\nNote: If Pro features are not immediately available in the Stream Deck app, please restart the Stream Deck application to refresh your status.";
                    }
                    await Shell.Current.CurrentPage.DisplayAlert("Trial Activation", returnMessage, "OK");
                    actionButton.IsEnabled = true;
                }
                
            };
        }
        else if (canShowNextTrialCountdown)
        {
            // Same singular rule as above: a wait of 1 reads "1 day".
            string daysText = (Shared.userData.DaysUntilNextTrial == 1) ? "day" : "days";

            mainLabel.Text = "Next Trial Coming Soon";
            detailLabel.Text = $"You have recently used your trial period. A new free trial will be available for you in {Shared.userData.DaysUntilNextTrial} {daysText}.";
            actionButton.Text = $"Available in {Shared.userData.DaysUntilNextTrial} {daysText}";
            // The button only displays the wait; it stays disabled and gets no click handler.
            actionButton.IsEnabled = false;
        }
        else
        {
            // Reached when there is no active trial, no trial to start and no positive wait.
            contentView.IsVisible = false;
            return;
        }

        // The new stack replaces earlier content, and the view is made visible again in case a
        // previous refresh hid it.
        var vStack = new VerticalStackLayout
        {
            Spacing = 10,
            Padding = new Thickness(0, 10),
            Children = { mainLabel, detailLabel, actionButton, lineDevide }
        };

        contentView.Content = vStack;
        contentView.IsVisible = true;
    }
}
