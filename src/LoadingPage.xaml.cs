/*
 * Shows a startup screen that runs an ordered list of asynchronous checks, then routes the user to
 * the right page. Each LoadingStep pairs a label with a function returning true or false.
 * OnAppearing awaits the steps in order and retries a failing one every five seconds until it
 * passes, advancing the progress bar after each success. Steps write their results into the static
 * Shared state (paths, config, product data), which later steps and the final routing read. A step
 * reports its first failure through SetErrorMessage; the hasLoggedErrorOnce flag stops repeated
 * logging while it retries.
 */
using SyvaRo.Models;
using System.Diagnostics;
using System.Text.Json;

namespace SyvaRo;

public partial class LoadingPage : ContentPage
{
    /// <summary>
    /// Ordered checks built in the constructor; OnAppearing runs them strictly in this order, so a
    /// step may rely on Shared values set by an earlier one (for example, the configuration step
    /// fills Shared.config, which the routing reads).
    /// </summary>
    private List<LoadingStep> _steps;
    /// <summary>
    /// Reset to false by OnAppearing before each step and set by the step on its first failure. A
    /// step retried several times therefore logs and shows its error only once, and the message
    /// stays on screen across retries.
    /// </summary>
    private bool hasLoggedErrorOnce = false;
    /// <summary>
    /// Set by SetErrorMessage only when a link is supplied and read by OnLoadingErrorLinkClicked;
    /// it keeps its last value after the link is hidden.
    /// </summary>
    private string LoadingErrorLinkUrl = string.Empty;

    public LoadingPage()
    {
        InitializeComponent();

        // Each lambda catches its own exceptions and returns false rather than throwing, so the
        // retry loop in OnAppearing only ever sees a boolean.
        _steps = new List<LoadingStep>
        {
            new LoadingStep("Setting up environment...", async () => 
            {
                try
                {
                    await Shared.SetVars();
                    await Shared.MakeDirs();

                    // Initialize app logger
                    await Shared.AppLogger.Initialize(Shared.ralnevikAppDataPath_blender_log, 5120);

                    string logPreamble = $@"
#### RALNEVIK BLENDER ####
App Version: {Shared.appVersion}
OS: {Shared.platform}
###########################
";
                    Shared.AppLogger.LogInfo(logPreamble);
                    Shared.AppLogger.LogInfo("#### Open Loading Page");

                    // The step's outcome is decided only by whether this folder exists after
                    // SetVars and MakeDirs have run; the log lines before it do not affect the
                    // result.
                    bool pass = System.IO.Directory.Exists(Shared.ralnevikAppDataPath_blender);
                    if (pass) { Shared.AppLogger.LogInfo("Setting up environment: OK"); }

                    return pass;

                }
                catch (Exception e)
                {
                    if (!hasLoggedErrorOnce)
                    {
                        Shared.AppLogger.LogError("Setting up environment: FAILED", e);
                        SetErrorMessage("Setting up environment: FAILED" + "\n" +
                            "Unexpected error while setting environment.");
                        hasLoggedErrorOnce = true;
                    }
                    return false;
                }

            }),

            new LoadingStep("Defining configuration data...", async () => 
            {
                try
                {
                    // Values read here override the defaults only when non-empty. An empty or
                    // missing DownloadFolder leaves Shared.userDownloadPath as it was.
                    await Config.Read();

                    if (!string.IsNullOrEmpty(Shared.config.DownloadFolder))
                    {
                        Shared.userDownloadPath = Shared.config.DownloadFolder;
                    }

                    if (!string.IsNullOrEmpty(Shared.config.StreamDeckApp))
                    {
                        Shared.streamDeckApp = Shared.config.StreamDeckApp;
                    }

                    // The configuration is written back straight after reading, so a write failure
                    // (such as a permission problem) fails this step and it is retried.
                    await Config.Write();
                    Shared.AppLogger.LogInfo("Defining configuration data: OK");
                                            
                    return true;
                }
                catch (Exception e)
                {
                    if (!hasLoggedErrorOnce)
                    {
                        Shared.AppLogger.LogError("Defining configuration data: FAILED", e);
                        SetErrorMessage("Defining configuration data: FAILED" + "\n" +
                            "Unable to define or write configuration data. Please check file permissions or app folder access.");
                        hasLoggedErrorOnce = true;
                    }
                    return false;
                }

            }),

            new LoadingStep("Checking Stream Deck installation...", async () => 
            {
                try
                {
                    // Only the folder's existence is checked; nothing inside it is inspected, and
                    // no version is read here.
                    if (!System.IO.Directory.Exists(Shared.streamDeckAppDataPath))
                    {
                        if (!hasLoggedErrorOnce)
                        {
                            Shared.AppLogger.LogError("Checking Stream Deck installation: FAILED");
                            SetErrorMessage("Checking Stream Deck installation: FAILED" + "\n" +
                                "Stream Deck is not installed. The software is designed to connect the Stream Deck application with the Blender 3D program. It requires Elgato Stream Deck app version 6.5 or higher to be installed.",
                                "Open Stream Deck Download Webpage",
                                "https://www.elgato.com/ww/en/s/downloads");
                            hasLoggedErrorOnce = true;
                        }
                        return false;
                    }

                    Shared.AppLogger.LogInfo("Checking Stream Deck installation: OK");                    
                    return true;
                }
                catch (Exception e)
                {
                    if (!hasLoggedErrorOnce)
                    {
                        Shared.AppLogger.LogError("Checking Stream Deck installation: FAILED", e);
                        SetErrorMessage("Checking Stream Deck installation: FAILED" + "\n" +
                            "Unexpected error while checking Stream Deck.");
                        hasLoggedErrorOnce = true;
                    }
                    return false;
                }
            }),

            new LoadingStep("Checking Blender installation...", async () =>
            {
                try
                {
                    bool pass = false;
                    // Passes when any subfolder name parses as a Version at or above
                    // Shared.minBlenderVersion. If the minimum were "4.3", folders named "4.2" and
                    // "config" are skipped and "4.4" passes. A single number such as "4" fails
                    // Version.TryParse, which needs at least major and minor. An invalid
                    // minVersion string throws and ends in the catch below.
                    if (System.IO.Directory.Exists(Shared.blenderAppDataPath))
                    {
                        // Find all subdirectories in the Blender app data path
                        var subDirs = System.IO.Directory.GetDirectories(Shared.blenderAppDataPath);

                        // Minimum required version (from Shared.cs)
                        var minVersion = new Version(Shared.minBlenderVersion);

                        // Loop through each subdirectory and check if its version is >= minimum version
                        foreach (var dir in subDirs)
                        {
                            var versionStr = System.IO.Path.GetFileName(dir);
                            if (Version.TryParse(versionStr, out var version))
                            {
                                if (version.CompareTo(minVersion) >= 0)
                                {
                                    pass = true;
                                    break;
                                }
                            }
                        }
                    }
                       
                    if (pass) { 
                        Shared.AppLogger.LogInfo("Checking Blender installation: OK"); 
                        return true; 
                    }
                    
                    // Reached when the folder is missing or no subfolder qualifies; both cases
                    // show the same message and download link.
                    if (!hasLoggedErrorOnce)
                    {
                        Shared.AppLogger.LogError("Checking Blender installation: FAILED");
                        SetErrorMessage("Checking Blender installation: FAILED" + "\n" +
                            "Blender is not found. The software is designed to connect the Stream Deck application with the Blender 3D program. The plugin requires Blender version 4.3 or higher to be installed.",
                            "Open Blender Download Webpage",
                            "https://www.blender.org/download/");
                        hasLoggedErrorOnce = true;
                    }
                    return false;

                }
                catch (Exception e)
                {
                    // Unlike the other steps, this message has no step prefix and no link.
                    if (!hasLoggedErrorOnce)
                    {
                        Shared.AppLogger.LogError("Blender installation check failed.", e);
                        SetErrorMessage("Unexpected error while checking Blender installation.");
                        hasLoggedErrorOnce = true;
                    }

                    return false;
                }
            }),
            
            new LoadingStep("Downloading product data...", async () =>
            {
                try
                {
                    // Check if BlenderJsonData is already populated
                    if (IsBlenderJSONPopulated(Shared.BlenderJsonData))
                    {
                        // Returning early lets a second pass through OnAppearing skip the network
                        // fetch. It also skips SetPluginData and image preloading, which ran when
                        // the data was first stored.
                        Shared.AppLogger.LogInfo("Product data already present.");
                       
                        return true;
                    }

                    // Fetch JSON content from URL
                    string jsonContent = await _httpClient.GetStringAsync(Shared.blenderJSonUrl);

                    // Case-insensitive matching lets JSON property names differ in case from the
                    // BlenderJSON properties.
                    var options = new JsonSerializerOptions
                    {
                        PropertyNameCaseInsensitive = true
                    };

                    // Deserialize and assign to BlenderJSON
                    var result = JsonSerializer.Deserialize<BlenderJSON>(jsonContent, options);

                    // A response that deserializes but has empty Profiles or Icons is treated like
                    // a failed download and retried, and the previous Shared.BlenderJsonData is
                    // left untouched.
                    if (result is not null && IsBlenderJSONPopulated(result))
                    {
                        Shared.BlenderJsonData = result;

                        Shared.AppLogger.LogInfo("Downloading product data: OK");

                        if (Shared.isDebug)
                        {
                            var serializeOptions = new JsonSerializerOptions 
                            { 
                                WriteIndented = true, 
                                PropertyNameCaseInsensitive = true
                            };
                            Trace.WriteLine(JsonSerializer.Serialize(Shared.BlenderJsonData, serializeOptions));
                        }

                        // Runs only after the data has been stored in Shared, so the plugin data
                        // and image preloading read the new content.
                        SetPluginData();
                        await Shared.PreloadImages();

                        return true;
                    }

                    if (!hasLoggedErrorOnce)
                    {
                        Shared.AppLogger.LogError("Downloading product data: FAILED");
                        SetErrorMessage("Downloading product data: FAILED" + "\n" +
                            "Downloading data from the components.example website. If this screen remains open for an extended period, please check your internet connection.");
                        hasLoggedErrorOnce = true;
                    }

                    return false;
                }
                catch (Exception e)
                {
                    // Covers network errors from GetStringAsync and malformed JSON from
                    // Deserialize alike. Data stored before a later failure is dropped, so that
                    // the retry fills the plugin data and images again.
                    Shared.BlenderJsonData = null;
                    if (!hasLoggedErrorOnce)
                    {
                        Shared.AppLogger.LogError("Downloading product data: FAILED", e);
                        SetErrorMessage("Downloading product data: FAILED" + "\n" +
                            "Unexpected error while downloading product data.");
                        hasLoggedErrorOnce = true;
                    }

                    return false;
                }
            }),
            
      
        };
    }

    /// <summary>
    /// Runs the whole sequence on every appearance of the page. A step that never passes keeps the
    /// page on that step indefinitely, because the retry loop has no limit.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();

        // Progress is the share of completed steps. With five steps, finishing the third moves the
        // bar to 3 / 5 = 0.6 over 250 ms.
        int total = _steps.Count;
        int passed = 0;

        foreach (var step in _steps)
        {
            // These are reset per step, not per retry, so a shown error remains visible while its
            // step is retried.
            hasLoggedErrorOnce = false;
            LoadingError.IsVisible = false;
            LoadingErrorLink.IsVisible = false;
            LoadingLabel.Text = step.Label;

            
            bool result = await step.CheckFunc.Invoke();
            while (!result)
            {
                LoadingLabel.Text = step.Label + " (retrying)";
                await Task.Delay(5000);
                result = await step.CheckFunc.Invoke();
            }
            

            passed++;
            double progressValue = (double)passed / total;
            await LoadingProgressBar.ProgressTo(progressValue, 250, Easing.CubicInOut);
        }

        // The plugin folder check comes before any session handling: without it the user goes to
        // InstallPage even if a saved session exists.
        if (!IsPluginInstalled())
        {
            await Shell.Current.GoToAsync("//InstallPage");
        }
        else
        {
            // Only a non-blank saved session triggers a login attempt; otherwise the user goes
            // straight to LoginPage.
            if (!string.IsNullOrWhiteSpace(Shared.config.Session))
            {
                var result =  await Shared.usersService.PerformSessionLogin(Shared.config.Session);

                // On success, every field of the result is copied into Shared.userData before
                // navigating, so HomePage reads a filled user record.
                if (result.Success)
                {
                    Shared.AppLogger.LogInfo("Successful user login with email " + result.UserEmail + ".");
                    string typeUser = result.IsPro ? "PRO" : "LITE";
                    Shared.AppLogger.LogInfo("Account Type: " + typeUser + ".");
                    Shared.userData.UserId = result.UserId;
                    Shared.userData.UserEmail = result.UserEmail;
                    Shared.userData.DisplayName = result.DisplayName;
                    Shared.userData.FirstName = result.FirstName;
                    Shared.userData.LastName = result.LastName;
                    Shared.userData.SessionToken = result.SessionToken;
                    Shared.userData.IsPro = result.IsPro;
                    Shared.userData.MemberLevelAlias = result.MemberLevelAlias;
                    Shared.userData.Status = result.Status;
                    Shared.userData.StartDate = result.StartDate;
                    Shared.userData.EndDate = result.EndDate;
                    Shared.userData.CanActivateTrial = result.CanActivateTrial;
                    Shared.userData.DaysUntilNextTrial = result.DaysUntilNextTrial;
                    Shared.userData.TrialReason = result.TrialReason;

                    if (Shared.isDebug)
                    {
                        var options = new JsonSerializerOptions
                        {
                            WriteIndented = true,
                            PropertyNameCaseInsensitive = true
                        };
                        string serializedUserData = JsonSerializer.Serialize(Shared.userData, options);
                        Trace.WriteLine("Session Login user data: " + serializedUserData);
                    }

                    await Shell.Current.GoToAsync("//HomePage");
                }
                else
                {
                    if (Shared.isDebug)
                    {
                        Trace.WriteLine(result.Message ?? "");
                    }
                    Shared.AppLogger.LogError("User Logged In Failed: " + result.Message);
                    // The alert is awaited, so navigation to LoginPage happens only after the user
                    // dismisses it.
                    await this.DisplayAlert("User login In", result.Message ?? "", "OK");
                    await Shell.Current.GoToAsync("//LoginPage");
                }
            }
            else
            {
                await Shell.Current.GoToAsync("//LoginPage");
            }
        }


    }


    /// <summary>
    /// Always shows the message. The link is updated and shown only when both link_text and
    /// link_url are non-empty; otherwise the link keeps whatever state it had.
    /// </summary>
    private void SetErrorMessage(string message, string? link_text = null, string? link_url = null)
    {
        LoadingError.Text = message;
        LoadingError.IsVisible = true;

        if (!string.IsNullOrEmpty(link_text) && !string.IsNullOrEmpty(link_url))
        {
            LoadingErrorLink.Text = link_text;
            LoadingErrorLinkUrl = link_url;
            LoadingErrorLink.IsVisible = true;
        }
    }
    /// <summary>
    /// Opens the URL stored by the last SetErrorMessage call that supplied a link; does nothing
    /// while none has been set.
    /// </summary>
    private async void OnLoadingErrorLinkClicked(object sender, EventArgs e)
    {
        if (!string.IsNullOrEmpty(LoadingErrorLinkUrl))
        {
            await Microsoft.Maui.ApplicationModel.Launcher.OpenAsync(LoadingErrorLinkUrl);
        }
    }


    /// <summary>
    /// Both Profiles and Icons must be non-null and hold at least one entry; a null argument also
    /// returns false.
    /// </summary>
    private bool IsBlenderJSONPopulated(BlenderJSON data)
    {
        return data != null &&
               data.Profiles != null && data.Profiles.Count > 0 &&
               data.Icons != null && data.Icons.Count > 0;
    }

    /// <summary>
    /// Installation is judged only by whether the plugin folder exists under the app data path.
    /// </summary>
    private bool IsPluginInstalled()
    {
        return System.IO.Directory.Exists(Shared.streamDeckAppDataPath_ralnevikPlugin);
    }

    protected void SetPluginData()
    {
        Shared.Plugin.PopulateData();
    }

    /// <summary>
    /// One static client is shared by all LoadingPage instances and every retry of the download
    /// step.
    /// </summary>
    private static readonly HttpClient _httpClient = new HttpClient();
}
