/*
 * Runs a sign-in screen. Field validation starts only after the first press of the login button,
 * and from then on fields are checked as the user types; a form that passes is sent to the users
 * service. On success, the session token is stored encrypted in the shared configuration, the
 * account fields are copied into the shared user data, and the app navigates to the home page.
 * Failures and exceptions show an alert instead. The validation flags are shared by the
 * text-changed handlers and the button handler, and they decide whether sign-in runs; other
 * buttons open external pages or toggle password masking.
 */
using SyvaRo.Models;
using static SyvaRo.Models.Shared;
using Microsoft.Maui.ApplicationModel;
using System.Text.Json;
using Trace = System.Diagnostics.Trace;

namespace SyvaRo;

public partial class LoginPage : ContentPage
{
    /// <summary>
    /// Stays false until the login button is pressed, so typing before that shows no errors;
    /// ClearLoginView sets it back to false on every appearance.
    /// </summary>
    private bool _isValidateEnabled;
    private readonly UsersService _usersService;
    /// <summary>
    /// Holds the last validation results. They change only while validation is enabled, so both
    /// start false and block sign-in until checked.
    /// </summary>
    private bool _isEmailValid;
    private bool _isPasswordValid;
    public LoginPage()
    {
        InitializeComponent();

        Shared.AppLogger.LogInfo("#### Open Login Page");
        _usersService = new UsersService();
    }

    /// <summary>
    /// The form is reset every time the page is shown, so it never keeps earlier input or error
    /// marks.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();

        ClearLoginView();
    }

    protected void ClearLoginView()
    {
        _isValidateEnabled = false;
        _isEmailValid = false;
        EmailEntry.Text = string.Empty;
        EmailEntryError.IsVisible = false;
        EmailEntryBorder.Stroke = Colors.Transparent;

        _isPasswordValid = false;
        PasswordEntry.Text = string.Empty;
        PasswordEntryError.IsVisible = false;
        PasswordEntryBorder.Stroke = Colors.Transparent;

        // Restores the masked state so the show/hide toggles match PasswordEntry.IsPassword.
        PasswordEntryShow.IsVisible = true;
        PasswordEntryShow.IsEnabled = true;
        PasswordEntryHide.IsVisible = false;
        PasswordEntryHide.IsEnabled = false;
        PasswordEntry.IsPassword = true;

        LoginButton.IsEnabled = true;
    }

    /// <summary>
    /// Finds companion controls through a naming convention: an entry whose StyleId is "EmailEntry"
    /// uses the elements named "EmailEntryBorder" and "EmailEntryError". If StyleId is blank,
    /// nothing changes and only a debug trace is written.
    /// </summary>
    private void UpdateInputError(Entry entry, bool isValid, string errorText)
    {
        var entryName = entry.StyleId;

        if (isDebug)
            Trace.WriteLine("Entry Name: " + entryName);

        if (string.IsNullOrWhiteSpace(entryName))
        {
            if (isDebug)
                Trace.WriteLine("Entry.StyleId is null or empty.");

            return;
        }

        var border = this.FindByName<Border>(entryName + "Border");
        var label = this.FindByName<Label>(entryName + "Error");

        if (border == null && isDebug)
            Trace.WriteLine("Border '" + entryName + "Border' not found.");

        if (label == null && isDebug)
            Trace.WriteLine("Label '" + entryName + "Error' not found.");

        // Both controls are required; if either is missing, neither one is touched.
        if (border == null || label == null)
            return;

        if (isValid)
        {
            border.Stroke = Colors.Transparent;
            label.Text = string.Empty;
            label.IsVisible = false;
        }
        else
        {
            border.Stroke = Colors.Red;
            label.Text = errorText;
            label.IsVisible = true;
        }
    }
    /// <summary>
    /// Does nothing until validation is enabled; after that it stores the validator's result and
    /// marks or clears the field.
    /// </summary>
    private void CheckEmailValid()
    {
        if (!_isValidateEnabled)
            return;

        _isEmailValid = FormValidator.ValidateEmail(EmailEntry.Text, out string errorText);
        UpdateInputError(EmailEntry, _isEmailValid, errorText);
    }

    private void OnEmailEntryTextChanged(object sender, TextChangedEventArgs e)
    {
        CheckEmailValid();
    }

    /// <summary>
    /// Same gate and flow as CheckEmailValid, applied to the password field.
    /// </summary>
    private void CheckPasswordValid()
    {
        if (!_isValidateEnabled)
            return;

        _isPasswordValid = FormValidator.ValidatePassword(PasswordEntry.Text, out string errorText);
        UpdateInputError(PasswordEntry, _isPasswordValid, errorText);
    }
    private void OnPasswordEntryTextChanged(object sender, TextChangedEventArgs e)
    {
        CheckPasswordValid();
    }

    /// <summary>
    /// The button stays disabled for the whole request so repeated taps cannot start a second
    /// sign-in; the finally block re-enables it on every path, exceptions included.
    /// </summary>
    async private void Login()
    {
        LoginButton.IsEnabled = false;

        try
        {
            // The email is trimmed of surrounding whitespace, but the password is passed exactly
            // as typed.
            var loginResult = await _usersService.PerformLogin(EmailEntry.Text.Trim(), PasswordEntry.Text);

            if (loginResult.Success)
            {
                Shared.AppLogger.LogInfo("Successful user login with email " + loginResult.UserEmail + ".");

                string memberLevel = loginResult.IsPro ? "PRO" : "LITE";
                Shared.AppLogger.LogInfo("Account Type: " + memberLevel + ".");

                // Save Session Token  
                config.Session = EncryptString(loginResult.SessionToken);
                // The configuration is persisted before userData is filled and before navigation.
                await Config.Write();

                // Copies the full account record from the login result into the shared userData
                // object.
                userData.UserId = loginResult.UserId;
                userData.UserEmail = loginResult.UserEmail;
                userData.DisplayName = loginResult.DisplayName;
                userData.FirstName = loginResult.FirstName;
                userData.LastName = loginResult.LastName;
                userData.SessionToken = loginResult.SessionToken;
                userData.IsPro = loginResult.IsPro;
                userData.MemberLevelAlias = loginResult.MemberLevelAlias;
                userData.Status = loginResult.Status;
                userData.StartDate = loginResult.StartDate;
                userData.EndDate = loginResult.EndDate;
                userData.CanActivateTrial = loginResult.CanActivateTrial;
                userData.DaysUntilNextTrial = loginResult.DaysUntilNextTrial;
                userData.TrialReason = loginResult.TrialReason;

                if (isDebug)
                {
                    var options = new JsonSerializerOptions
                    {
                        WriteIndented = true,
                        PropertyNameCaseInsensitive = true
                    };

                    var json = JsonSerializer.Serialize(userData, options);
                    // Masks the raw token in the debug JSON so it never reaches trace output; the
                    // check is skipped for an empty token because string.Replace throws on an
                    // empty old value.
                    if (!string.IsNullOrEmpty(loginResult.SessionToken))
                        json = json.Replace(loginResult.SessionToken, "***");
                    Trace.WriteLine("Login user data: " + json);
                }


                // The "//" prefix makes this an absolute Shell route, which replaces the
                // navigation stack instead of pushing onto it.
                await Shell.Current.GoToAsync("//HomePage");
            }
            else
            {
                if (isDebug)
                    Trace.WriteLine(loginResult.Message ?? "");

                Shared.AppLogger.LogError("User Logged In Failed: " + (loginResult.Message ?? ""));
                // A null message is shown as empty text.
                await DisplayAlert("User login In", loginResult.Message ?? "", "OK");
            }
        }
        catch (Exception ex)
        {
            if (isDebug)
                Trace.WriteLine($"Login Exception: {ex}");

            Shared.AppLogger.LogError($"User login In Failed: {ex}");
            await DisplayAlert("User Logged In", "Login process error: " + ex.Message, "OK");
        }
        finally
        {
            LoginButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Turns on live validation from now on and checks both fields at once, so errors appear even
    /// if the user never typed; Login runs only when both checks pass.
    /// </summary>
    private void OnLoginButton(object sender, EventArgs e)
    {
        _isValidateEnabled = true;
        CheckEmailValid();
        CheckPasswordValid();

        if (_isEmailValid && _isPasswordValid)
            Login();
    }

    /// <summary>
    /// Opens the password reset page through Launcher; any failure is logged and shown in an alert.
    /// </summary>
    private async void OnResetPasswordButton(object sender, EventArgs e)
    {
        try
        {
            await Launcher.OpenAsync(new Uri("https://ralnevik.example/membership-login/password-reset/"));
            Shared.AppLogger.LogInfo("Open Password Reset Link.");
        }
        catch (Exception ex)
        {
            Shared.AppLogger.LogInfo("Open Password Reset Link Error:" + ex.Message);
            await DisplayAlert("Error", "Could not open the reset link. Please try again later.", "OK");
        }
    }

    /// <summary>
    /// Same pattern as the reset handler, but for the registration page.
    /// </summary>
    private async void OnOpenRegisterViewButton(object sender, EventArgs e)
    {
        try
        {
            await Launcher.OpenAsync(new Uri("https://ralnevik.example/membership-join/membership-registration/"));
            Shared.AppLogger.LogInfo("Open Registration Link.");
        }
        catch (Exception ex)
        {
            Shared.AppLogger.LogInfo("Open Registration Link Error:" + ex.Message);
            await DisplayAlert("Error", "Could not open the registration link. Please try again later.", "OK");
        }
    }

    /// <summary>
    /// Only one of the show and hide toggles is visible and enabled at a time, and
    /// PasswordEntry.IsPassword follows that choice.
    /// </summary>
    private void OnPasswordEntryShow(object sender, EventArgs e)
    {
        PasswordEntryShow.IsVisible = false;
        PasswordEntryShow.IsEnabled = false;
        PasswordEntryHide.IsVisible = true;
        PasswordEntryHide.IsEnabled = true;
        PasswordEntry.IsPassword = false;
    }

    /// <summary>
    /// Returns to the masked state, the same one ClearLoginView sets.
    /// </summary>
    private void OnPasswordEntryHide(object sender, EventArgs e)
    {
        PasswordEntryShow.IsVisible = true;
        PasswordEntryShow.IsEnabled = true;
        PasswordEntryHide.IsVisible = false;
        PasswordEntryHide.IsEnabled = false;
        PasswordEntry.IsPassword = true;
    }

}
