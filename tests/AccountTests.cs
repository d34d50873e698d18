/*
 * These tests check login, logout and the trial panel through the headless host, starting from the
 * clean home folder and settings that the base constructor sets up. The constructor installs the
 * plugin and starts the app, so each test begins on the login page. Each test then acts through
 * typed fields, clicks and taps, and checks the described screen, the current route, the recorded
 * alerts and the saved config file.
 */
using System.Text.Json;
using SyvaRo.Models;
using Xunit;

namespace SyvaRo.Tests;

/// <summary>Login, logout and the trial panel, against the stand-in sign-in service.</summary>
public class AccountTests : AppFixture
{
    /// <summary>
    /// InstallPlugin has to come before Start, because without an installed plugin the app goes to
    /// the install wizard instead of the login page.
    /// </summary>
    public AccountTests()
    {
        InstallPlugin();
        Start();
    }

    [Fact]
    public void A_login_keeps_the_session_encrypted_and_shows_home()
    {
        LogIn();

        Assert.True(Shows("Dana Demo (demo@example.com)"));
        string session = Shared.userData.SessionToken;
        // A session token that is neither 32 characters long nor encrypted on disk fails this
        // test.
        Assert.Equal(32, session.Length);
        string saved = File.ReadAllText(ConfigFile);
        // The raw token must not appear in the config file, and its Session field must decrypt
        // back to it, so only the encrypted form is stored.
        Assert.DoesNotContain(session, saved);
        Assert.Equal(session, Shared.DecryptString(JsonSerializer.Deserialize<AppConfig>(saved).Session));
    }

    [Fact]
    public void A_malformed_email_or_a_wrong_password_stays_on_the_login_page()
    {
        // The malformed address is rejected by the form check before any request goes out, which
        // is why no alert is raised.
        Host.Type("EmailEntry", "dana.example.com");
        Host.Click("LoginButton");
        Host.Settle();
        Assert.True(Shows("* Enter a valid email address."));
        Assert.Empty(Host.Services.Alerts);

        Host.Type("EmailEntry", "demo@example.com");
        Host.Type("PasswordEntry", "wrong");
        Host.Click("LoginButton");
        // A well-formed address with a wrong password does reach the server, and the refusal comes
        // back later as an alert, so the test waits for one.
        Assert.True(Host.WaitUntil(() => Host.Services.Alerts.Count > 0));

        Assert.Equal("User login In: Invalid email or password.", Assert.Single(Host.Services.Alerts));
        Assert.Equal("//LoginPage", Host.CurrentRoute);
    }

    [Fact]
    public void Logout_from_the_user_menu_clears_the_session()
    {
        LogIn();
        // The user menu's action sheet reads its choice from the console, so "Logout" is queued
        // before the tap that opens it.
        Answer("Logout");

        Host.Tap("Dana Demo (demo@example.com)");

        Assert.True(Host.WaitUntil(() => Host.CurrentRoute == "//LoginPage"));
        Assert.Contains("Logout: Logout process completed.", Host.Services.Alerts);
        // Logout empties the session both in memory and in the saved file.
        Assert.Equal("", Shared.config.Session);
        Assert.Contains("\"Session\": \"\"", File.ReadAllText(ConfigFile));
    }

    [Fact]
    public void A_refused_trial_shows_the_message()
    {
        LogIn();

        Host.Click("Start Trial");
        Assert.True(Host.WaitUntil(() => Host.Services.Alerts.Count > 0));

        Assert.Equal("Trial Activation: Trials cannot be activated: this sign-in stand-in has no billing.", Assert.Single(Host.Services.Alerts));
        // After the refusal, the Start Trial button stays on screen so the trial can be tried
        // again.
        Assert.True(Shows("[Start Trial]"));
    }
}
