/*
 * Wraps the account part of the backend API and builds the signed-in header for a .NET MAUI app.
 * The request methods post or get JSON through one shared HttpClient. They read the reply into a
 * result type, and most of them turn error status codes and caught exceptions into a result with
 * Success false and a message rather than throwing. They rely on static state in Shared: the base
 * URL, the debug flag, the encrypted stored session in config.Session, and the signed-in user in
 * userData. MakeLogoutLayout fills a header from userData, and tapping it opens UserMenu.
 * UserMenu's Logout choice calls PerformLogout, which resets userData and the stored session, and
 * then rebuilds the header, which sends the user to the login page once no email is left.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace SyvaRo.Models
{
    /// <summary>
    /// One instance owns one HttpClient that every request method reuses, so requests made through
    /// the same service share its timeout and connection pool.
    /// </summary>
    public class UsersService
    {
        /// <summary>
        /// Created once in the constructor and never replaced; each method posts a fresh
        /// StringContent through it rather than building a client per call.
        /// </summary>
        private readonly HttpClient _httpClient;

        public UsersService()
        {
            _httpClient = new HttpClient();
            // A request running past 30 seconds is cancelled with a TaskCanceledException, not an
            // HttpRequestException, so in the methods below a timeout lands in the general catch
            // and gets its "unexpected error" message.
            _httpClient.Timeout = TimeSpan.FromSeconds(30);
        }

        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens or braces, and each call yields a new
        /// value.
        /// </summary>
        private string GenerateNewSessionToken()
        {
            return Guid.NewGuid().ToString("N");
        }

        /// <summary>
        /// Marked async but awaits nothing, so it runs synchronously and returns a completed task.
        /// The code comes from the device's regional settings, not its location, for example "US".
        /// Any exception is logged to the console and turned into the literal "Unknown", which
        /// callers then send to the server as user_country.
        /// </summary>
        public async Task<string> GetUserCountryFromLocale()
        {
            try
            {
                return System.Globalization.RegionInfo.CurrentRegion.TwoLetterISORegionName;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error getting region info: " + ex.Message);
                return "Unknown";
            }
        }

        /// <summary>
        /// Expects session_id in its encrypted stored form and decrypts it before sending. Unlike
        /// PerformLogin it sends no password and no new token, only the stored session with the
        /// device ID and country. Failures come back as a LoginResult with Success false instead of
        /// an exception.
        /// </summary>
        public async Task<LoginResult> PerformSessionLogin(string session_id)
        {
            if (Shared.isDebug)
                System.Diagnostics.Trace.WriteLine("Perform Session Login with session_id: " + session_id);
            Shared.AppLogger.LogInfo("Perform Session Login...");

            // The server receives the decrypted value, so callers must pass the encrypted string
            // as stored in config, not a plain token.
            string _session_id = Shared.DecryptString(session_id);
            string _device_id = await DeviceID.GetMachineId();
            string _user_country =  await GetUserCountryFromLocale();

            // Plain concatenation, so BackendApiBaseUrl must end with a slash for the path to come
            // out as base/session_login.
            string apiUrl = Shared.BackendApiBaseUrl + "session_login";

            // System.Text.Json uses the anonymous member names as written here, so these
            // snake_case names are the exact JSON keys the server sees.
            var sessionloginData = new
            {
                session_id = _session_id,
                device_id = _device_id,
                user_country = _user_country
            };

            string jsonRequest = JsonSerializer.Serialize(sessionloginData);
            // Unlike the debug traces around it, this line is written whether or not debug mode is
            // on, and it includes the device ID.
            System.Diagnostics.Trace.WriteLine("##### Session login request for device: " + _device_id);
            var content = new StringContent(jsonRequest, Encoding.UTF8, "application/json");

            try
            {
                if (Shared.isDebug)
                    System.Diagnostics.Trace.WriteLine("Perform Session Login Request JSON: " + jsonRequest);
                HttpResponseMessage response = await _httpClient.PostAsync(apiUrl, content);
                string jsonResponse = await response.Content.ReadAsStringAsync();
                // The body is parsed before the status check so that a server message on an error
                // status can still be passed on. A body that is not JSON, or is empty, throws
                // JsonException even on an error status and is reported through the JSON catch
                // instead of by status code.
                var loginResult = JsonSerializer.Deserialize<LoginResult>(jsonResponse);

                if (response.IsSuccessStatusCode)
                {
                    // On a 2xx reply whose body says Success false, a new LoginResult is built
                    // carrying only Success and Message, so any other fields in the reply are
                    // dropped.
                    if (loginResult != null && !loginResult.Success)
                    {
                        return new LoginResult { Success = false, Message = loginResult?.Message ?? "Login failed after successful response code." };
                    }
                    // If the body is the JSON literal null, loginResult is null and is returned as
                    // is, so callers must check for null as well as Success.
                    return loginResult;
                }
                else
                {
                    // Prefers the server's message. Otherwise the status name is used: a 401 with
                    // no parsable message gives "Login failed with status: Unauthorized".
                    return new LoginResult { Success = false, Message = loginResult?.Message ?? $"Login failed with status: {response.StatusCode}" };
                }
            }
            catch (HttpRequestException httpEx)
            {
                // Reached for failures such as DNS or connection errors; the message is passed to
                // the caller for display.
                if (Shared.isDebug)
                    System.Diagnostics.Trace.WriteLine("Network error during login: " + httpEx.Message);
                return new LoginResult { Success = false, Message = "Network error during login: " + httpEx.Message };
            }
            catch (JsonException jsonEx)
            {
                if (Shared.isDebug)
                    System.Diagnostics.Trace.WriteLine("JSON Deserialization Error in PerformLogin: " + jsonEx.Message);
                return new LoginResult { Success = false, Message = "Failed to process server response for login: " + jsonEx.Message };
            }
            catch (Exception ex)
            {
                // Catches the remaining failures, including the 30-second timeout cancellation.
                if (Shared.isDebug)
                    System.Diagnostics.Trace.WriteLine("An unexpected error occurred during login: " + ex.Message);
                return new LoginResult { Success = false, Message = "An unexpected error occurred: " + ex.Message };
            }
        }

        /// <summary>
        /// Posts {"email": ...} and returns whatever the server body parses to. Both status
        /// branches parse the same way, so the status code does not change the result. A literal
        /// null body returns null. Any exception, including a parse failure, gives a generic
        /// failure with the detail only in the log.
        /// </summary>
        public async Task<NewletterCheck> NewsletterCheck(string email)
        {
            string checknewsletterUrl = Shared.BackendApiBaseUrl + "newsletter/check";

            try
            {
                var content = new StringContent(
                    JsonSerializer.Serialize(new { email }),
                    Encoding.UTF8,
                    "application/json"
                );

                // The using declaration disposes the response when the method leaves this scope,
                // after the body has been read.
                using var response = await _httpClient.PostAsync(checknewsletterUrl, content);
                var json = await response.Content.ReadAsStringAsync();

                if (response.IsSuccessStatusCode)
                {
                    return JsonSerializer.Deserialize<NewletterCheck>(json);
                }
                else
                {
                    return JsonSerializer.Deserialize<NewletterCheck>(json);
                }
            }
            catch (Exception ex)
            {
                // The exception text goes to the app log only; the returned message stays generic.
                Shared.AppLogger.LogError("NewsletterCheck failed with exception: " + ex.Message);
                return new NewletterCheck { Success = false, Message = "An unexpected error occurred." };
            }
        }
        /// <summary>
        /// Sends the email and password along with a freshly generated session token, the device ID
        /// and the country. The method does not store that token itself, so whatever keeps the
        /// session has to come from the returned LoginResult. Status and error handling match
        /// PerformSessionLogin.
        /// </summary>
        public async Task<LoginResult> PerformLogin(string email, string password)
        {
            string loginUrl = Shared.BackendApiBaseUrl + "login";
            // A new token is made on every call, so two logins from the same device send two
            // different session values.
            string newSessionToken = GenerateNewSessionToken();
            string deviceId = await DeviceID.GetMachineId(); // Await this
            string user_country = await GetUserCountryFromLocale();

            var loginData = new
            {
                username = email,
                password = password,
                session = newSessionToken,
                device_id = deviceId,
                user_country = user_country
            };

            string jsonRequest = JsonSerializer.Serialize(loginData);
            var content = new StringContent(jsonRequest, Encoding.UTF8, "application/json");

            try
            {
                // Only the email is traced, not the request JSON, so the password does not reach
                // the debug trace here.
                if (Shared.isDebug)
                    System.Diagnostics.Trace.WriteLine("Perform Login Request for: " + email);
                HttpResponseMessage response = await _httpClient.PostAsync(loginUrl, content);
                string jsonResponse = await response.Content.ReadAsStringAsync();
                // Parsed before the status check for the same reason as in PerformSessionLogin:
                // error replies can carry the server's message.
                var loginResult = JsonSerializer.Deserialize<LoginResult>(jsonResponse);

                if (response.IsSuccessStatusCode)
                {
                    if (loginResult != null && !loginResult.Success)
                    {
                        return new LoginResult { Success = false, Message = loginResult?.Message ?? "Login failed after successful response code." };
                    }
                    return loginResult;
                }
                else
                {
                    // For example, a 500 reply without a parsable message gives "Login failed with
                    // status: InternalServerError".
                    return new LoginResult { Success = false, Message = loginResult?.Message ?? $"Login failed with status: {response.StatusCode}" };
                }
            }
            catch (HttpRequestException httpEx)
            {
                if (Shared.isDebug)
                    System.Diagnostics.Trace.WriteLine("Network error during login: " + httpEx.Message);
                return new LoginResult { Success = false, Message = "Network error during login: " + httpEx.Message };
            }
            catch (JsonException jsonEx)
            {
                // A JSON parse failure can occur on any status code, since the body is parsed
                // before the status is checked.
                if (Shared.isDebug)
                    System.Diagnostics.Trace.WriteLine("JSON Deserialization Error in Perform Login: " + jsonEx.Message);
                return new LoginResult { Success = false, Message = "Failed to process server response for login: " + jsonEx.Message };
            }
            catch (Exception ex)
            {
                if (Shared.isDebug)
                    System.Diagnostics.Trace.WriteLine("An unexpected error occurred during login: " + ex.Message);
                return new LoginResult { Success = false, Message = "An unexpected error occurred during login: " + ex.Message };
            }
        }

        /// <summary>
        /// Sends the decrypted stored session and the device ID so the server can identify the
        /// user, together with the new names and the newsletter flag. The flag is serialized as
        /// JSON true or false. The result follows the same success and failure pattern as the login
        /// methods, using the base response type.
        /// </summary>
        public async Task<BaseApiResponse> EditProfile(string session_id, string first_name, string last_name, bool newsletter)
        {
            string editProfileUrl = Shared.BackendApiBaseUrl + "edit_profile";

            // As in PerformSessionLogin, session_id must be the encrypted stored value.
            string _session_id = Shared.DecryptString(session_id);
            string _device_id = await DeviceID.GetMachineId();

            var editprofileData = new
            {
                session_id = _session_id,
                device_id = _device_id,
                first_name = first_name,
                last_name = last_name,
                newsletter = newsletter
            };

            string jsonRequest = JsonSerializer.Serialize(editprofileData);
            var content = new StringContent(jsonRequest, Encoding.UTF8, "application/json");

            try
            {
                if (Shared.isDebug)
                    System.Diagnostics.Trace.WriteLine("Edit Profile JSON: " + jsonRequest);
                HttpResponseMessage response = await _httpClient.PostAsync(editProfileUrl, content);
                string jsonResponse = await response.Content.ReadAsStringAsync();
                // Parsed before the status check, so error replies can supply their own message.
                var editprofileResult = JsonSerializer.Deserialize<BaseApiResponse>(jsonResponse);

                if (response.IsSuccessStatusCode)
                {
                    // A 2xx reply that reports failure is rebuilt into a fresh response with only
                    // Success and Message.
                    if (editprofileResult != null && !editprofileResult.Success)
                    {
                        return new BaseApiResponse { Success = false, Message = editprofileResult?.Message ?? "Edit Profile failed after successful response code." };
                    }
                    return editprofileResult;
                }
                else
                {
                    // Falls back to the status name when the server gave no message, for example
                    // "Edit Profile failed with status: BadRequest".
                    return new BaseApiResponse { Success = false, Message = editprofileResult?.Message ?? $"Edit Profile failed with status: {response.StatusCode}" };
                }
            }
            catch (HttpRequestException httpEx)
            {
                if (Shared.isDebug)
                    System.Diagnostics.Trace.WriteLine("Network error during Edit Profile: " + httpEx.Message);
                return new BaseApiResponse { Success = false, Message = "Network error during Edit Profile: " + httpEx.Message };
            }
            catch (JsonException jsonEx)
            {
                if (Shared.isDebug)
                    System.Diagnostics.Trace.WriteLine("JSON Deserialization Error in Edit Profile: " + jsonEx.Message);
                return new BaseApiResponse { Success = false, Message = "Failed to process server response for Edit Profile: " + jsonEx.Message };
            }
            catch (Exception ex)
            {
                if (Shared.isDebug)
                    System.Diagnostics.Trace.WriteLine("An unexpected error occurred during Edit Profile: " + ex.Message);
                return new BaseApiResponse { Success = false, Message = "An unexpected error occurred during Edit Profile: " + ex.Message };
            }
        }
        /// <summary>
        /// A GET with the user ID in the path: userId 42 gives base + "subscription-status/42".
        /// Every failure result sets IsPro false, so callers that only read IsPro treat errors as
        /// not subscribed.
        /// </summary>
        public async Task<SubscriptionStatusResponse> CheckSubscriptionStatus(int userId)
        {
            try
            {
                string apiUrl = $"{Shared.BackendApiBaseUrl}subscription-status/{userId}";
                if (Shared.isDebug)
                    System.Diagnostics.Trace.WriteLine("[MAUI Debug] Sending subscription status request to: " + apiUrl);

                HttpResponseMessage response = await _httpClient.GetAsync(apiUrl);
                // Unlike the other methods, this throws HttpRequestException on any non-2xx status
                // before the body is read. An HTTP error such as 404 is therefore reported as
                // "Network error: ..." and the server's own message is never seen.
                response.EnsureSuccessStatusCode();
                string jsonResponse = await response.Content.ReadAsStringAsync();
                if (Shared.isDebug)
                    System.Diagnostics.Trace.WriteLine("[MAUI Debug] Received subscription status JSON: " + jsonResponse);
                // A body of the JSON literal null returns null rather than a failure object.
                return JsonSerializer.Deserialize<SubscriptionStatusResponse>(jsonResponse);
            }
            catch (HttpRequestException httpEx)
            {
                if (Shared.isDebug)
                    System.Diagnostics.Trace.WriteLine("[MAUI Debug] HTTP Request Error in CheckSubscriptionStatus: " + httpEx.Message);
                return new SubscriptionStatusResponse { Success = false, IsPro = false, Message = "Network error: " + httpEx.Message };
            }
            catch (JsonException jsonEx)
            {
                if (Shared.isDebug)
                    System.Diagnostics.Trace.WriteLine("[MAUI Debug] JSON Deserialization Error in CheckSubscriptionStatus: " + jsonEx.Message);
                return new SubscriptionStatusResponse { Success = false, IsPro = false, Message = "Data format error: " + jsonEx.Message };
            }
            catch (Exception ex)
            {
                if (Shared.isDebug)
                    System.Diagnostics.Trace.WriteLine("[MAUI Debug] An unexpected error occurred in CheckSubscriptionStatus: " + ex.Message);
                return new SubscriptionStatusResponse { Success = false, IsPro = false, Message = "An unexpected error occurred: " + ex.Message };
            }
        }

        /// <summary>
        /// Despite its name, builds the signed-in header: name and email on top, either an expiry
        /// line or an upgrade button below, and a level badge on the right. The container is
        /// cleared first, so repeated calls replace the header instead of stacking copies. When
        /// userData has no email, the container is left empty and the app navigates to the login
        /// page.
        /// </summary>
        public async Task MakeLogoutLayout(HorizontalStackLayout user_account_layout)
        {
            user_account_layout.Children.Clear();

            if (Shared.userData.UserEmail != null)
            {
                // First name, last name and then the email in parentheses. A null name renders as
                // empty text, leaving extra spaces.
                var ulabel = $"{Shared.userData.FirstName} {Shared.userData.LastName} ({Shared.userData.UserEmail})";

                // The cast of the "Primary" resource throws if that key is missing from the
                // application resources; the same key is read again on pointer exit.
                var userNameLabel = new Label
                {
                    Text = ulabel,
                    FontAttributes = FontAttributes.Bold,
                    HorizontalOptions = LayoutOptions.End,
                    VerticalOptions = LayoutOptions.End,
                    TextColor = (Color)Application.Current.Resources["Primary"]
                };
                // Pointer events fire for mouse or trackpad hover. The sender is the label the
                // recognizer is attached to, so the pattern check always matches here, and exit
                // restores the Primary color.
                var userNamehoverGestureRecognizer = new PointerGestureRecognizer();
                userNamehoverGestureRecognizer.PointerEntered += (s, e) =>
                {
                    if (s is Label label)
                        label.TextColor = Colors.Green;
                };
                userNamehoverGestureRecognizer.PointerExited += (s, e) =>
                {
                    if (s is Label label)
                        label.TextColor = (Color)Application.Current.Resources["Primary"];
                };
                userNameLabel.GestureRecognizers.Add(userNamehoverGestureRecognizer);

                var usernameclickGestureRecognizer = new TapGestureRecognizer();
                // Tapping the name opens the account menu and passes this same container, so
                // Logout can rebuild it. The outer stack below gets the same handler.
                usernameclickGestureRecognizer.Tapped += async (s, e) => { await UserMenu(user_account_layout); };
                userNameLabel.GestureRecognizers.Add(usernameclickGestureRecognizer);
                View bottomView;

                // Pro users see when their subscription ends; everyone else gets an upgrade button
                // in the same slot.
                if (Shared.userData.IsPro)
                {
                    // EndDate is appended as its string form, with no date formatting applied
                    // here.
                    var expiryLabel = new Label
                    {
                        Text = "Valid until: " + Shared.userData.EndDate,
                        FontSize = 12,
                        TextColor = Colors.Gray,
                        HorizontalTextAlignment = TextAlignment.End
                    };

                    var stack = new VerticalStackLayout
                    {
                        HorizontalOptions = LayoutOptions.End,
                        VerticalOptions = LayoutOptions.Start,
                        Spacing = 4
                    };
                    stack.Children.Add(expiryLabel);

                    bottomView = stack;
                }
                else
                {
                    var upgradeButton = new Button
                    {
                        Text = "Upgrade\u00A0to\u00A0PRO",
                        HorizontalOptions = LayoutOptions.Start,
                        Padding = new Thickness(10, 2),
                        HeightRequest = -1,
                        MinimumHeightRequest = -1,
                        WidthRequest = -1
                    };

                    // Calls the static method, so the order page opens for whoever is in
                    // Shared.userData at click time.
                    upgradeButton.Clicked += async (s, e) => { await OrderProSubscription(); };

                    bottomView = upgradeButton;

                    var hoverGestureRecognizer = new PointerGestureRecognizer();

                    hoverGestureRecognizer.PointerEntered += (s, e) =>
                    {
                        if (s is Button btn)
                            btn.BackgroundColor = (Color)Application.Current.Resources["Gold"];
                    };

                    // Exit always sets the Primary color, not whatever background the button had
                    // before the first hover.
                    hoverGestureRecognizer.PointerExited += (s, e) =>
                    {
                        if (s is Button btn)
                            btn.BackgroundColor = (Color)Application.Current.Resources["Primary"];
                    };
                    upgradeButton.GestureRecognizers.Add(hoverGestureRecognizer);
                }

                var leftStack = new VerticalStackLayout
                {
                    Spacing = 2,
                    HorizontalOptions = LayoutOptions.End,
                    VerticalOptions = LayoutOptions.Center
                };

                leftStack.Children.Add(userNameLabel);
                leftStack.Children.Add(bottomView);

                // White text on a black badge for non-Pro users, black text on a gold badge for
                // Pro users, matching the border colors below.
                var currentLevelLabel = new Label
                {
                    Text = Shared.userData.MemberLevelAlias,
                    TextColor = (Shared.userData.IsPro == false) ? Colors.White : Colors.Black,
                    FontAttributes = FontAttributes.Bold,
                    HorizontalOptions = LayoutOptions.Center,
                    VerticalOptions = LayoutOptions.Center,
                    LineBreakMode = LineBreakMode.WordWrap,
                    MaxLines = 0
                };

                var levelBorder = new Border
                {
                    Padding = new Thickness(10),
                    StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 10 },
                    BackgroundColor = (Shared.userData.IsPro) ? (Color)Application.Current.Resources["Gold"] : Colors.Black,
                    Content = currentLevelLabel,
                    VerticalOptions = LayoutOptions.Center,
                    HorizontalOptions = LayoutOptions.End
                };

                var outerStack = new HorizontalStackLayout
                {
                    Spacing = 10,
                    Children = { leftStack, levelBorder },
                    Padding = new Thickness(10),
                    HorizontalOptions = LayoutOptions.End
                };

                // Tapping anywhere in the header opens the same menu as tapping the name.
                var clickGestureRecognizer = new TapGestureRecognizer();
                clickGestureRecognizer.Tapped += async (s, e) => { await UserMenu(user_account_layout); };
                outerStack.GestureRecognizers.Add(clickGestureRecognizer);

                user_account_layout.Children.Add(outerStack);
            }
            else
            {
                // The "//" prefix makes this an absolute Shell route, which replaces the
                // navigation stack with the login page.
                await Shell.Current.GoToAsync("//LoginPage");
            }
        }

        /// <summary>
        /// Static, so it needs no service instance; it reads the current user from Shared.userData.
        /// The email and both names must be non-null, because Uri.EscapeDataString throws on null
        /// and this happens before the try, so such an error reaches the caller instead of showing
        /// the alert.
        /// </summary>
        public static async Task OrderProSubscription()
        {
            string email = Shared.userData.UserEmail;
            string firstName = Shared.userData.FirstName;
            string lastName = Shared.userData.LastName;

            string baseUrl = "https://members.example/order-pro-subscription/";

            // Each value is percent-encoded, so "a b&c" becomes "a%20b%26c" and cannot break the
            // query string.
            string query = $"email={Uri.EscapeDataString(email)}&first_name={Uri.EscapeDataString(firstName)}&last_name={Uri.EscapeDataString(lastName)}";

            // The base URL already ends with "/", so the result has the form
            // ".../order-pro-subscription/?email=...".
            string fullUrl = baseUrl + "?" + query;

            try
            {
                // Hands the URL to the platform's default handler, normally the browser; failure
                // to launch shows an alert on the current page.
                await Launcher.OpenAsync(new Uri(fullUrl));
            }
            catch (Exception ex)
            {
                await Shell.Current.CurrentPage.DisplayAlert("Error", "Could not open webpage: " + ex.Message, "OK");
            }
        }

        /// <summary>
        /// Shows an action sheet titled with the user's full name, with Cancel and no destructive
        /// button. The chosen button text is compared literally, so Cancel or dismissing the sheet
        /// does nothing. Edit opens the external profile web page rather than calling EditProfile.
        /// </summary>
        public async Task UserMenu(HorizontalStackLayout login_stack_layout)
        {
            string result = await Shell.Current.DisplayActionSheet(Shared.userData.FirstName + " " + Shared.userData.LastName, "Cancel", null, "Edit", "Logout");

            if (result == "Edit")
            {
                try
                {
                    await Launcher.OpenAsync(new Uri("https://members.example/membership-login/membership-profile/"));
                    Shared.AppLogger.LogInfo("Open Edit Profile Link.");
                }
                catch (Exception ex)
                {
                    Shared.AppLogger.LogInfo("Open Edit Profile Link Error:" + ex.Message);
                    await Shell.Current.CurrentPage.DisplayAlert(
                        "Error",
                        "Could not open the Edit Profile link. Please try again later.",
                        "OK"
                    );
                }
            }
            else if (result == "Logout")
            {
                // Goes through the shared service instance in Shared, not necessarily this one,
                // then rebuilds the header passed in by the caller.
                await Shared.usersService.PerformLogout();

                // Called after the reset, so the header is rebuilt from the cleared userData; if
                // that leaves no email, MakeLogoutLayout navigates to the login page.
                await MakeLogoutLayout(login_stack_layout);
            }
        }

        /// <summary>
        /// Runs in two phases. First it tells the server to end the session, which is best effort:
        /// skipped without a local token or device ID, and any failure is only logged. Then it
        /// clears local state whatever the server did. The closing alert is shown in every case.
        /// </summary>
        public async Task PerformLogout()
        {
            Shared.AppLogger.LogInfo("Performing logout...");
            if (Shared.isDebug)
                System.Diagnostics.Trace.WriteLine("Starting logout process.");

            string currentSessionToken = Shared.DecryptString(Shared.config.Session);
            // Written even outside debug mode, but logs only whether a token exists, not its
            // value.
            System.Diagnostics.Trace.WriteLine("currentSessionToken present: " + !string.IsNullOrEmpty(currentSessionToken));
            string deviceId = await DeviceID.GetMachineId();
            var serverLogoutUrl = Shared.BackendApiBaseUrl + "logout";

            // Both values are required by the logout request; if either is missing, the server
            // session is left untouched and only the local data is cleared.
            if (!string.IsNullOrEmpty(currentSessionToken) && !string.IsNullOrEmpty(deviceId))
            {
                var logoutRequestData = new
                {
                    session = currentSessionToken,
                    device_id = deviceId
                };
                var content = new StringContent(JsonSerializer.Serialize(logoutRequestData), Encoding.UTF8, "application/json");
                try
                {
                    HttpResponseMessage response = await _httpClient.PostAsync(serverLogoutUrl, content);
                    if (response.IsSuccessStatusCode)
                    {
                        Shared.AppLogger.LogInfo("Server session invalidated successfully.");
                        if (Shared.isDebug)
                            System.Diagnostics.Trace.WriteLine("Server session invalidated successfully.");
                    }
                    else
                    {
                        // The body is read only on failure, so it can be logged along with the
                        // status.
                        string errorContent = await response.Content.ReadAsStringAsync();
                        Shared.AppLogger.LogWarning($"Server logout failed with status {response.StatusCode}: {errorContent}");
                        if (Shared.isDebug)
                            System.Diagnostics.Trace.WriteLine($"Server logout failed with status {response.StatusCode}: {errorContent}");
                    }
                }
                catch (HttpRequestException httpEx)
                {
                    Shared.AppLogger.LogError("Network error during server logout: " + httpEx.Message);
                    if (Shared.isDebug)
                        System.Diagnostics.Trace.WriteLine("Network error during server logout: " + httpEx.Message);
                }
                catch (Exception ex)
                {
                    Shared.AppLogger.LogError("Unexpected error during server logout: " + ex.Message);
                    if (Shared.isDebug)
                        System.Diagnostics.Trace.WriteLine("Unexpected error during server logout: " + ex.Message);
                }
            }
            else
            {
                Shared.AppLogger.LogInfo("No session token or device ID found locally for server logout.");
                if (Shared.isDebug)
                    System.Diagnostics.Trace.WriteLine("No session token or device ID found locally for server logout.");
            }

            try
            {
                // Replaces the shared object instead of clearing its fields; anything still
                // holding the old UserData instance keeps the old values.
                Shared.userData = new UserData();
                if (Shared.isDebug)
                {
                    var options = new JsonSerializerOptions
                    {
                        WriteIndented = true,
                        PropertyNameCaseInsensitive = true
                    };
                    var json = JsonSerializer.Serialize(Shared.userData, options);
                    System.Diagnostics.Trace.WriteLine("Cleared user data: " + json);
                }
                // The in-memory session is emptied before Config.Write persists it. If the write
                // throws, the in-memory reset stays and the failure is only logged.
                Shared.config.Session = "";
                await Config.Write();

                Shared.AppLogger.LogInfo("Local user data cleared.");
                if (Shared.isDebug)
                    System.Diagnostics.Trace.WriteLine("Local user data cleared.");
            }
            catch (Exception ex)
            {
                Shared.AppLogger.LogError("Error clearing local data during logout: " + ex.Message);
                if (Shared.isDebug)
                    System.Diagnostics.Trace.WriteLine("Error clearing local data during logout: " + ex.Message);
            }

            // Awaited, so the method finishes only after the user dismisses the alert; it needs a
            // current Shell page to exist.
            await Shell.Current.CurrentPage.DisplayAlert("Logout", "Logout process completed.", "OK");
            Shared.AppLogger.LogInfo("Logout process completed.");
            if (Shared.isDebug)
                System.Diagnostics.Trace.WriteLine("Logout process completed.");
        }

        /// <summary>
        /// Uses the user ID and the session token held in Shared.userData, taken as is without
        /// DecryptString, unlike the methods that read config.Session. The device ID is awaited
        /// while the request object is built, before the try, so a failure there reaches the
        /// caller. Inside the try, every exception, including a JSON parse error, is reported as
        /// "Network error: ...".
        /// </summary>
        public async Task<SubscriptionDetails> PerformActivateTrial()
        {
            string activateTrialUrl = Shared.BackendApiBaseUrl + "activate_trial";

            var requestData = new
            {
                user_id = Shared.userData.UserId,
                session = Shared.userData.SessionToken,
                device_id = await DeviceID.GetMachineId()
            };

            string jsonRequest = JsonSerializer.Serialize(requestData);
            var content = new StringContent(jsonRequest, Encoding.UTF8, "application/json");

            try
            {
                if (Shared.isDebug)
                    System.Diagnostics.Trace.WriteLine("Activate Trial Request JSON: " + jsonRequest);
                HttpResponseMessage response = await _httpClient.PostAsync(activateTrialUrl, content);
                string jsonResponse = await response.Content.ReadAsStringAsync();
                // Parsed before the status check so a server message on an error status can be
                // passed on.
                var subscriptionDetails = JsonSerializer.Deserialize<SubscriptionDetails>(jsonResponse);

                if (response.IsSuccessStatusCode)
                {
                    // A 2xx reply with Success false is rebuilt with only Success and Message,
                    // dropping any other subscription fields.
                    if (subscriptionDetails != null && !subscriptionDetails.Success)
                    {
                        return new SubscriptionDetails { Success = false, Message = subscriptionDetails?.Message ?? "Trial activation failed unexpectedly." };
                    }
                    return subscriptionDetails;
                }
                else
                {
                    // Falls back to the status name, for example "Server error: Forbidden" for a
                    // 403 with no message.
                    return new SubscriptionDetails { Success = false, Message = subscriptionDetails?.Message ?? $"Server error: {response.StatusCode}" };
                }
            }
            catch (Exception ex)
            {
                if (Shared.isDebug)
                    System.Diagnostics.Trace.WriteLine("Exception during trial activation: " + ex.Message);
                return new SubscriptionDetails { Success = false, Message = "Network error: " + ex.Message };
            }
        }
    }
}
