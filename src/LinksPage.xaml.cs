/*
 * Code-behind for the links page. The constructor fills the name and version labels and builds a
 * link button with a busy indicator. That button's command disables itself and shows the spinner
 * while `Links.CreateLink` runs. Each time the page appears, it builds the logout layout, fades in
 * the background, points `Links` at this page's `ListLinks` stack and lists the links. When the
 * page disappears, those visual changes are reset. The remaining handlers navigate between the
 * app's Shell pages.
 */
using SyvaRo.Models;
using System.Drawing;
using Image = Microsoft.Maui.Controls.Image;

namespace SyvaRo;

public partial class LinksPage : ContentPage
{
    /// <summary>
    /// Only becomes true once the `OnAppearing` setup has reached that point, and is cleared in
    /// `OnDisappearing`.
    /// </summary>
    bool isPageActive = false;

    public LinksPage()
    {
        InitializeComponent();

        LabelAppName.Text = Shared.appName;
        LabelVer.Text = $"Ver: {Shared.appVersion}";

        // Add the Link button (procedurally to keep source neat)
        var indicator = new ActivityIndicator
        {
            IsRunning = true,
            Color = Colors.Orange,
            IsVisible = false
        };

        var linkButton = new Button()
        {
            Text = "Link with Blender Executable",
            WidthRequest = -1,
            Command = new Command(async (parameter) =>
            {
                // The lambda gets its button and indicator from `CommandParameter`, which is set
                // after construction because the initializer cannot refer to `linkButton` itself.
                var (button, indicator) = (Tuple<Button, ActivityIndicator>)parameter;
                button.IsEnabled = false;
                indicator.IsVisible = true;
                // The `finally` block re-enables the button and hides the spinner even if
                // `CreateLink` throws.
                try
                {
                    await Links.CreateLink();
                }
                finally
                {
                    button.IsEnabled = true;
                    indicator.IsVisible = false;
                }
            })
        };
        linkButton.CommandParameter = Tuple.Create(linkButton, indicator);

        PickButtonStack.Children.Add(linkButton);
        PickButtonStack.Children.Add(indicator);
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        Shared.AppLogger.LogInfo("#### Open Links Page");
        // This is awaited first, so `isPageActive` stays false until the logout layout is built.
        await Shared.usersService.MakeLogoutLayout(user_account_layout);
        isPageActive = true;
        BackgroundImage.FadeTo(1, 800);
        // The stack must be set before `DisplayLinks` so the links are rendered into this page's
        // list.
        Links.SetLinkStack(ListLinks);
        Links.DisplayLinks();        
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        isPageActive = false;
        // Resetting opacity to 0 lets the 800 ms fade in `OnAppearing` start from invisible on
        // every visit.
        BackgroundImage.Opacity = 0;
    }

    private async void OpenHomePage(object sender, EventArgs e)
    {
        // The leading `//` makes this an absolute Shell route. The other navigation handlers use
        // the same form.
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
}
