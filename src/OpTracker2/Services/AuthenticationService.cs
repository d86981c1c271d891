/*
 * Signs users in to an ArcGIS portal through OAuth and manages the runtime license. The single
 * instance registers the portal with the runtime's AuthenticationManager and installs itself as
 * both the OAuth authorize handler and the challenge handler. A token request flows from
 * GetAuthenticationToken to GetCredentials, then through the AuthenticationManager to
 * CreateCredentialAsync and on to AuthorizeAsync. AuthorizeAsync either trades a stored refresh
 * token for a new access token or shows a WebView login page and trades the returned code. One
 * pending authorization at a time is tracked in a shared task completion source, and Account is
 * the key/value record kept in secure storage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Esri.ArcGISRuntime;
using Esri.ArcGISRuntime.Portal;
using Esri.ArcGISRuntime.Security;
using Beldalor.OAuth;
using Beldalor.Utils;
using Newtonsoft.Json;
using OpTracker2.Controls;
using OpTracker2.Models;
using Xamarin.Forms;
using static Beldalor.Utils.Metrics;

namespace OpTracker2.Services
{
    /// <summary>
    /// Method to authenticate users with ArcGIS Online.
    /// </summary>
    /// <remarks>
    /// More specifically, this class handles authentication challenge requests (for example
    /// when accessing secured resources) and provides OAuth credentials so that the requests
    /// can be successfully completed.
    /// </remarks>
    internal class AuthenticationService : IOAuthAuthorizeHandler
    {
        // Private fields used to implement the singleton pattern.
        
        private static readonly AuthenticationService _instance = new AuthenticationService();
        /// <summary>
        /// Non-null while an authorization is pending. AuthorizeAsync refuses to start another
        /// while it is set, the login and refresh paths complete it, and CreateCredentialAsync sets
        /// it back to null once credential generation ends.
        /// </summary>
        private TaskCompletionSource<IDictionary<string, string>> _taskCompletionSource;

        // Private value used as a state for each authorize request.
        private string _stateCode;
        
        // Gesture recognizer used to close the popup.
        private TapGestureRecognizer _cancelTapGesture;
        
        // WebView with the login page.
        private WebView _authWebView;
    
        /// <summary>
        /// Get an instance of the authentication service.
        /// </summary>
        public static AuthenticationService Instance => _instance;
        
        /// <summary>
        /// Runs once, when the static field is initialized before the first use of Instance. It
        /// reads the portal URL from AppModel settings, so those settings must already be loaded at
        /// that point.
        /// </summary>
        private AuthenticationService()
        {
            // Define the configuration for the application.
            OAuthClientInfo oAuthInfo = new OAuthClientInfo
            {
                ClientId = "YOUR_ARCGIS_CLIENT_ID",
                RedirectUri = new Uri("https://www.mobileapp.example/wp-content/uploads/2019/07/MobileAppLoading.html")
            };

            if (!string.IsNullOrEmpty("") )
            {
                oAuthInfo.ClientSecret = "";
            }

            // The server URI is the portal URL plus "/sharing/rest". GetCredentials,
            // CreateCredentialAsync and UpdateAndSaveLicense build the same string, and
            // FindCredential only finds the stored credential when the URIs match exactly.
            ServerInfo info = new ServerInfo
            {
                ServerUri = new Uri(AppModel.Instance.Settings.ARCGIS_PORTAL_URL + "/sharing/rest"),
                OAuthClientInfo = oAuthInfo
            };
            
            if (!string.IsNullOrEmpty(""))
            {
                info.TokenAuthenticationType = TokenAuthenticationType.ArcGISToken;
            }
            else
            {
                info.TokenAuthenticationType = TokenAuthenticationType.OAuthAuthorizationCode;
            }
            
            // Register the server with AuthenticationManager.
            AuthenticationManager.Current.RegisterServer(info);
        
            // Set the OAuth Authorization Code handler to this class.
            AuthenticationManager.Current.OAuthAuthorizeHandler = this;
        
            // ChallengeHandler created using the CreateCredentialAsync method on this class.
            AuthenticationManager.Current.ChallengeHandler =
                new ChallengeHandler(CreateCredentialAsync);
        }

        /// <summary>
        /// Returns the cached portal token while it is still valid. If no credential exists or the
        /// stored one has expired, it asks the AuthenticationManager for a new one, which can run
        /// the challenge handler and the login flow.
        /// </summary>
        public async Task<TokenCredential> GetCredentials()
        {
            Metrics.LogEvent("GetCredentials Called");

            Uri uri = new Uri(AppModel.Instance.Settings.ARCGIS_PORTAL_URL + "/sharing/rest");
            // The direct cast assumes that any credential stored for this URI is a
            // TokenCredential.
            TokenCredential credential = (TokenCredential)AuthenticationManager.Current.FindCredential(uri);
            
            // Get token credential using from the AuthenticationManager
            if (credential == null || credential?.ExpirationDate < DateTimeOffset.Now)
            {
                // Create a request to generate a token credential.
                CredentialRequestInfo info = new CredentialRequestInfo
                {
                    ServiceUri = uri,
                    GenerateTokenOptions = new GenerateTokenOptions
                    {
                        TokenAuthenticationType = TokenAuthenticationType.OAuthAuthorizationCode
                    }
                };
            
                // Passing true lets the manager generate a credential when none is stored.
                // Generation goes through CreateCredentialAsync and, for the authorization-code
                // type, AuthorizeAsync. The `as` cast yields null for any credential that is not a
                // token credential.
                credential = await AuthenticationManager.Current.GetCredentialAsync(info, true) as TokenCredential;
            }

            Metrics.LogEvent("GetCredentials Returned");

            return credential;
        }
        
        public async Task<string> GetAuthenticationToken()
        {
            Metrics.LogEvent("GetAuthenticationToken Called");
            
            // Awaits the full credential flow, which may include user login, and takes only the
            // token string from the result.
            string result = (await GetCredentials()).Token;
            
            Metrics.LogEvent("GetAuthenticationToken Returned");
            
            return result;
        }

        /// <summary>
        /// Downloads the license info from the portal, applies it to the runtime, stores it as JSON
        /// in settings so LoadLicense can reapply it offline, and returns the license that is now
        /// active.
        /// </summary>
        public async Task<License> UpdateAndSaveLicense()
        {
            Metrics.LogEvent("UpdateAndSaveLicense Called");
            
            // Launch a query on ArcGIS server to retrieve the updated license.
            ArcGISPortal portal = await ArcGISPortal.CreateAsync(new Uri(AppModel.Instance.Settings.ARCGIS_PORTAL_URL + "/sharing/rest"));
            
            // Apply this license to the application at runtime.
            LicenseResult lr = ArcGISRuntimeEnvironment.SetLicense(portal.PortalInfo.LicenseInfo);
            
            // An invalid status is only logged. The license JSON is still saved and applied below.
            if (lr.LicenseStatus != LicenseStatus.Valid)
            {
                Metrics.LogEvent("UpdateAndSaveLicense - Failed to load license", "lr.LicenseStatus", lr.LicenseStatus.ToString());
            }
            else
            {
                Metrics.LogEvent("UpdateAndSaveLicense - SetLicense Called successfully");
            }

            // Save the license information.
            AppModel.Instance.Settings.ARCGISRUNTIME_LICENSE = portal.PortalInfo.LicenseInfo.ToJson();
            // Applies the portal license again, then persists the JSON string written to settings
            // on the line above.
            ArcGISRuntimeEnvironment.SetLicense(portal.PortalInfo.LicenseInfo);
            AppModel.Instance.SaveSettings();

            // Reads back the license the runtime now holds, so the returned expiry reflects what
            // was actually applied.
            License licenseInfo = ArcGISRuntimeEnvironment.GetLicense();
            
            // The expiry is logged with millisecond precision in year/month/day order.
            Metrics.LogEvent("VerifyLicenseExpiry Called", "expiry", licenseInfo.Expiry.ToString("yyyy/MM/dd HH:mm:ss.fff"));

            Metrics.LogEvent("UpdateAndSaveLicense Returned");

            return licenseInfo;
        }
        
        /// <summary>
        /// Reapplies the license JSON cached by UpdateAndSaveLicense. When the setting is empty,
        /// the runtime license is left unchanged.
        /// </summary>
        public void LoadLicense()
        {
            Metrics.LogEvent("LoadLicense Called");
            
            // Load the license information.
            if (!string.IsNullOrEmpty(AppModel.Instance.Settings.ARCGISRUNTIME_LICENSE))
            {
                // Malformed JSON or a failed SetLicense is reported to metrics instead of being
                // thrown, so startup continues with whatever license the runtime already has.
                try
                {
                    LicenseResult lr = ArcGISRuntimeEnvironment.SetLicense(LicenseInfo.FromJson(AppModel.Instance.Settings.ARCGISRUNTIME_LICENSE));
                    if (lr.LicenseStatus != LicenseStatus.Valid)
                    {
                        Metrics.LogEvent("LoadLicense - Failed load license", "lr.LicenseStatus", lr.LicenseStatus.ToString());
                    }
                    else
                    {
                        Metrics.LogEvent("LoadLicense - SetLicense Called successfully");
                    }
                }
                catch (Exception ex)
                {
                    Metrics.TrackError(ex);
                }
            }

            Metrics.LogEvent("LoadLicense Returned");
        }
        
        /// <summary>
        /// Removes any saved credentials.
        /// </summary>
        public void ClearCredentialsAsync()
        {
            // Clearing both the runtime credentials and the stored accounts means the next
            // AuthorizeAsync finds no refresh token and shows the login page.
            Metrics.LogEvent("ClearCredentials Called");
            
            // Get all saved credentials and remove them
            while (AuthenticationManager.Current.Credentials.Count() > 0)
            {
                // Each pass reads the collection again and removes its first entry until it is
                // empty. This avoids changing a sequence while it is still being enumerated.
                AuthenticationManager.Current.RemoveCredential(AuthenticationManager.Current.Credentials.First());
            }
            
            // Deletes every account saved under the app's service key, including any refresh
            // token.
            SecureStorageAccountStore.DeleteAll("OpTracker2");
            
            Metrics.LogEvent("ClearCredentials Returned");
        }
        
        /// <summary>
        /// Create a <see cref="Credential"/> to access the given service.
        /// </summary>
        /// <param name="info">Information about the service that requires authenticating.</param>
        /// <returns>A task that represents the work of creating the credential.
        /// The value of the TResult parameter contains the new credential.</returns>
        private async Task<Credential> CreateCredentialAsync(CredentialRequestInfo info)
        {
            // Runs as the AuthenticationManager challenge handler. It always generates a
            // credential for the portal's REST URI, regardless of which service raised the
            // challenge.
            Credential credential = null;

            try
            {
                // GenerateCredentialAsync is given the request's options, so missing options are
                // replaced with defaults before the call.
                if (info.GenerateTokenOptions == null)
                {
                    info.GenerateTokenOptions = new GenerateTokenOptions();
                }

                credential = await AuthenticationManager.Current.GenerateCredentialAsync(new Uri(AppModel.Instance.Settings.ARCGIS_PORTAL_URL + "/sharing/rest"), info.GenerateTokenOptions);
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                // Runs on success and on failure alike. Clearing the pending source lets a later
                // AuthorizeAsync start a new authorization instead of throwing.
                _taskCompletionSource = null;
            }

            return credential;
        }

        /// <summary>
        /// Attempts an authorization request.
        /// </summary>
        /// <returns>
        /// Task that provides the authorization result.
        /// If the authorization fails, the task throws an exception.
        /// </returns>
        public Task<IDictionary<string, string>> AuthorizeAsync(Uri serviceUri, Uri authorizeUri, Uri callbackUri)
        {
            // Only one authorization may be pending. A second call before CreateCredentialAsync
            // clears the field fails immediately.
            if (_taskCompletionSource != null)
            {
                throw new Exception();
            }

            // Create a task completion source.  This will be used to indicate success or failure when the server redirects to the callback.uri.
            _taskCompletionSource = new TaskCompletionSource<IDictionary<string, string>>();

            // Check if a refresh token for the OAuth2.0 server is saved to the secure settings.
            Account savedAccount = SecureStorageAccountStore.FindAccountsForServiceAsync("OpTracker2").Result.FirstOrDefault();
            // A saved account with a refresh token skips the login page. If the refresh fails,
            // AuthenticateWithRefreshToken falls back to the login page and completes the same
            // task source.
            if (savedAccount != null && savedAccount.Properties.ContainsKey("refresh_token"))
            {
                // Refresh the access token.
                AuthenticateWithRefreshToken(savedAccount);
            }
            else
            {
                // Display the login interface to obtain authorization.
                DisplayLoginInterface();
            }

            // The caller receives the task before it is complete. Either the refresh path, the
            // WebView navigation handler, the cancel icon or a back navigation finishes it.
            return _taskCompletionSource.Task;
        }
        
        /// <summary>
        /// Show the login UI to prompts the user to enter their credentials.
        /// </summary>
        private void DisplayLoginInterface()
        {
            Metrics.TrackEvent("Called");
            
            // Create a unique state ID.
            _stateCode = Guid.NewGuid().ToString("N");

            // The client id and redirect page are escaped for use as query values. They must match
            // the values used later in the code exchange and in the redirect check in
            // AuthWebViewNavigated.
            string clientId = Uri.EscapeDataString("YOUR_ARCGIS_CLIENT_ID");
            string redirectUri = Uri.EscapeDataString("https://www.mobileapp.example/wp-content/uploads/2019/07/MobileAppLoading.html");

            // The state value placed in this URL is compared against the state returned on the
            // redirect, so a redirect from a different request is rejected.
            string authorizeUri =
                $"{AppModel.Instance.Settings.ARCGIS_PORTAL_URL}/sharing/oauth2/authorize?client_id={clientId}&redirect_uri={redirectUri}&response_type=code&state={_stateCode}&expiration=-1";

            IronIcon loginIcon = new IronIcon
            {
                HeightRequest = 50,
                WidthRequest = 50,
                Icon = "account-box",
                IconCollection = "IronIcons",
                VerticalOptions = LayoutOptions.Center
            };
            
            Label header = new Label
            {
                Text = "Login",
                HorizontalOptions = LayoutOptions.StartAndExpand,
                VerticalOptions = LayoutOptions.Center,
                Style = (Style)Application.Current.Resources["pageHeaderLabelStyle"]
            };
            
            IronIcon cancelImg = new IronIcon
            {
                HeightRequest = 50,
                WidthRequest = 50,
                Icon = "exit-to-app",
                IconCollection = "BeldalorIcons",
                VerticalOptions = LayoutOptions.Center
            };
            
            // The recognizer is kept in a field so HideLoginInterface can detach the Tapped
            // handler afterwards.
            _cancelTapGesture = new TapGestureRecognizer();
            _cancelTapGesture.Tapped += CancelTapGestureTapped;

            cancelImg.GestureRecognizers.Add(_cancelTapGesture);
            
            StackLayout headerLayout = new StackLayout
            {
                Margin = 0,
                Spacing = 20,
                Orientation = StackOrientation.Horizontal,
                Padding = new Thickness(20,0,20,0),
                Children = { loginIcon, header, cancelImg }
            };
            
            // Create a WebView to load the login page.
            _authWebView = new WebView
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = Color.Transparent
            };

            // The Navigated handler receives every page load, from the login form to the final
            // redirect, and drives the rest of the flow.
            _authWebView.Source = new Uri(authorizeUri);
            _authWebView.Navigated += AuthWebViewNavigated;
            
            Grid layout = new Grid
            {
                Margin = 0,
                RowSpacing = 0,
                RowDefinitions =
                {
                    new RowDefinition { Height = 70 },
                    new RowDefinition { Height = GridLength.Star }
                },
                Children =
                {
                    { headerLayout, 0, 0 },
                    { _authWebView, 0, 1 }
                }
            };
            
            ContentPage authPage = new ContentPage
            {
                BackgroundColor = Color.Black,
                Content = layout
            };

            // The page supplies its own header with a cancel icon, so the navigation bar is
            // hidden.
            NavigationPage.SetHasNavigationBar(authPage, false);

            // The system back button pops the page without the cancel icon. The request then fails
            // as a cancel does, so it does not stay pending and block every later request.
            TaskCompletionSource<IDictionary<string, string>> taskCompletionSource = _taskCompletionSource;
            // The handler starts as null so the lambda can refer to itself and unsubscribe after
            // it runs once.
            EventHandler<NavigationEventArgs> authPagePopped = null;
            authPagePopped = (sender, e) =>
            {
                // Popped fires for every page removed from the navigation stack, so only the
                // removal of this login page counts.
                if (e.Page == authPage)
                {
                    ((NavigationPage)sender).Popped -= authPagePopped;
                    // TrySetException does nothing if the task is already complete. Pops started
                    // by HideLoginInterface after a success or a cancel therefore leave the
                    // earlier outcome in place.
                    taskCompletionSource.TrySetException(new Exception("The user denied your request."));
                }
            };
            
            // Page navigation and window flags must change on the UI thread. The Android window
            // leaves fullscreen while the login page is shown, and HideLoginInterface restores it.
            Device.BeginInvokeOnMainThread(() =>
            {
                // Make the content page shown to present the login page.
                ((Xamarin.Forms.Forms.Context as Android.App.Activity).Window).ClearFlags(Android.Views.WindowManagerFlags.Fullscreen);
                ((NavigationPage)Application.Current.MainPage).Popped += authPagePopped;
                // The main page is assumed to be a NavigationPage, since both the Popped
                // subscription and the push depend on that.
                Application.Current.MainPage.Navigation.PushAsync(authPage);
            });
        }
        
        /// <summary>
        /// Close the login interface.
        /// </summary>
        private void HideLoginInterface()
        {
            // Pops the top page, which is assumed to be the login page, and detaches the WebView
            // and tap handlers so they no longer act on the pending task.
            Metrics.TrackEvent("Called");
            
            // The pop is queued on the UI thread, while the detaching below runs at once on the
            // current thread.
            Device.BeginInvokeOnMainThread(() =>
            {
                Application.Current.MainPage.Navigation.PopAsync();
                ((Xamarin.Forms.Forms.Context as Android.App.Activity).Window).AddFlags(Android.Views.WindowManagerFlags.Fullscreen);
            });
            
            // The null checks let this method run more than once, for example after a cancel tap
            // followed by a navigation event.
            if(_authWebView != null)
            {
                _authWebView.Navigated -= AuthWebViewNavigated;
                _authWebView = null;
            }
            
            if(_cancelTapGesture != null)
            {
                _cancelTapGesture.Tapped -= CancelTapGestureTapped;
                _cancelTapGesture = null;
            }
        }
        
        /// <summary>
        /// Function handles a tap on the cancel label to close the login interface.
        /// </summary>
        private void CancelTapGestureTapped(object sender, EventArgs e)
        {
            // A tap on the exit icon closes the page and fails the pending authorization, the same
            // way an error redirect does.
            Metrics.TrackEvent("Called");
            
            HideLoginInterface();
            // The pop queued by HideLoginInterface also fires the Popped handler, and whichever of
            // the two calls runs first decides the exception. The Try variant keeps the second
            // call from throwing.
            _taskCompletionSource.TrySetException(new Exception("The user denied your request."));
        }
        
        /// <summary>
        /// Function handles the navigation of the WebView containing the login and authorization pages.
        /// </summary>
        private void AuthWebViewNavigated(object sender, WebNavigatedEventArgs e)
        {
            try
            {
                // Loads of the portal's own authorize page only get logged. Only the redirect page
                // carries a result, and a failed load of any URL ends the attempt.
                if (e.Result == WebNavigationResult.Success && e.Url.Contains(AppModel.Instance.Settings.ARCGIS_PORTAL_URL + "/sharing/oauth2/authorize"))
                {
                    Metrics.TrackEvent("Login page loaded successfully");
                }
                else if (e.Result == WebNavigationResult.Success &&
                         e.Url.StartsWith("https://www.mobileapp.example/wp-content/uploads/2019/07/MobileAppLoading.html"))
                {
                    // Example: a redirect ending in "?code=abc&state=f00" gives { code: "abc",
                    // state: "f00" }.
                    Dictionary<string, string> queryVals = GetParametersFromURL(e.Url);

                    // The portal reports denial or failure through an "error" parameter. It is
                    // checked before "code", so an error wins even when both are present.
                    if (queryVals.ContainsKey("error"))
                    {
                        Metrics.TrackEvent("Login redirect page responce contained error");
                        
                        _taskCompletionSource.TrySetException(new Exception("The user denied your request."));
                        HideLoginInterface();
                    }
                    else if (queryVals.ContainsKey("code") && queryVals.ContainsKey("state"))
                    {
                        // The state must equal the value generated in DisplayLoginInterface for
                        // this request.
                        if (queryVals["state"] != _stateCode)
                        {
                            Metrics.TrackEvent("Login redirect page responce contained invalid state");
                            
                            _taskCompletionSource.TrySetException(new Exception("Invalied state returned."));
                        }
                        else
                        {
                            Metrics.TrackEvent("Login redirect page loaded successfully");
                            
                            // The authorization-code grant has to repeat the same redirect URI and
                            // client id used to build the authorize URL.
                            Dictionary<string, string> parametersDictionary = new Dictionary<string, string>
                            {
                                { "grant_type", "authorization_code" },
                                { "code", queryVals["code"] },
                                { "redirect_uri", "https://www.mobileapp.example/wp-content/uploads/2019/07/MobileAppLoading.html" },
                                { "client_id", "YOUR_ARCGIS_CLIENT_ID" }
                            };

                            // This blocks on the token POST. Any failure, including a response
                            // without the expected fields, is caught below and fails the pending
                            // task.
                            Dictionary<string, string> userDetails = RequestAccessTokenAsync(parametersDictionary).Result;
                            
                            // The saved account is named after the "username" field of the token
                            // response. A response without it throws here and goes to the catch
                            // block. The save is not awaited.
                            SecureStorageAccountStore.SaveAsync(new Account(userDetails["username"], userDetails), "OpTracker2");

                            // The whole token response becomes the authorization result returned
                            // to the runtime.
                            _taskCompletionSource.SetResult(userDetails);
                        }
                        
                        // The page closes once, after both a state mismatch and a successful
                        // exchange.
                        HideLoginInterface();
                    }
                }
                else if (e.Result != WebNavigationResult.Success)
                {
                    // Any failed navigation, including one to an unrelated URL, ends the login
                    // attempt.
                    _taskCompletionSource.TrySetException(new Exception("Failed to load page."));
                    HideLoginInterface();
                }
            }
            catch (Exception ex)
            {
                // Exceptions raised inside the handler complete the task with that exception and
                // close the page, so the caller is never left waiting.
                _taskCompletionSource.TrySetException(ex);
                HideLoginInterface();
            }
        }
        
        /// <summary>
        /// Function uses refresh token to obtain and save a new access token.
        /// </summary>
        private void AuthenticateWithRefreshToken(Account savedAccount)
        {
            Metrics.LogEvent("Called");
            
            try
            {
                // Only the refresh token is read from the stored account. A missing key throws
                // here and leads to the login page.
                string refreshToken = savedAccount.Properties["refresh_token"];

                // Build request
                Dictionary<string, string> parametersDictionary = new Dictionary<string, string>
                {
                    { "refresh_token", refreshToken },
                    { "client_id", "YOUR_ARCGIS_CLIENT_ID" },
                    { "grant_type", "refresh_token" }
                };

                // Blocks on the token POST. The same refresh token is sent back and kept, and only
                // the access token in the saved account is replaced.
                Dictionary<string, string> userDetails = RequestAccessTokenAsync(parametersDictionary).Result;
                
                // A response without "access_token" throws here and falls back to the login page.
                savedAccount.Properties["access_token"] = userDetails["access_token"];
                
                SecureStorageAccountStore.SaveAsync(savedAccount, "OpTracker2");

                Metrics.LogEvent("Success, returning account");
                
                // The result is the saved account's full property set, so stored fields such as
                // the refresh token go back to the runtime along with the new access token.
                _taskCompletionSource.SetResult(savedAccount.Properties);
            }
            catch (Exception)
            {
                Metrics.LogEvent("Failed, displaying login interface");
                // The pending task source stays the same, so a successful or cancelled login
                // completes the original AuthorizeAsync call.
                DisplayLoginInterface();
            }
        }

        /// <summary>
        /// Function requests an access token from the OAuth token endpoint.
        /// </summary>
        /// <returns>The parsed token response.</returns>
        private async Task<Dictionary<string, string>> RequestAccessTokenAsync(IDictionary<string, string> queryValues)
        {
            Metrics.LogEvent("Called");
            
            // The values are sent form-encoded in the POST body, not in the query string.
            FormUrlEncodedContent content = new FormUrlEncodedContent(queryValues);
            
            HttpClient client = new HttpClient();
            // ConfigureAwait(false) keeps the continuations off the captured context. This matters
            // because callers block on .Result.
            HttpResponseMessage response = await client.PostAsync(new Uri($"{AppModel.Instance.Settings.ARCGIS_PORTAL_URL}/sharing/oauth2/token"), content).ConfigureAwait(false);
            String authenticationResponse = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            
            // The response JSON is read as a flat string-to-string map, so nested objects in the
            // response would fail to convert.
            return JsonConvert.DeserializeObject<Dictionary<string, string>>(authenticationResponse);
        }
        
        /// <summary>
        /// Function parses parameters out of URL string.
        /// </summary>
        /// <param name="urlToDecode">The string to parse.</param>
        /// <returns>The dictionary with the parameters enclosed in the URL.</returns>
        private Dictionary<string, string> GetParametersFromURL(string urlToDecode)
        {
            // Returns an empty dictionary for an empty string. Keys and values are unescaped, and
            // a repeated key keeps its last value.
            Dictionary<string, string> parametersDictionary = new Dictionary<string, string>();

            if (urlToDecode.Length > 0)
            {
                string query = urlToDecode.Contains('?') ? urlToDecode.Split('?')[1] : urlToDecode;

                // Remove fragment separator.
                if (query[0] == '?' || query[0] == '#')
                {
                    query = query.Substring(1);
                }

                if (query.Length > 0)
                {
                    // Parse parameters out of the string.
                    foreach (string parameterPair in query.Split('&', StringSplitOptions.RemoveEmptyEntries))
                    {
                        // The split is at the first '=' only, so "k=a=b" gives the key "k" and the
                        // value "a=b". A pair without '=' gives a key with an empty value.
                        int equalsIndex = parameterPair.IndexOf('=');
                        string parameter, value;
                        if (equalsIndex >= 0)
                        {
                            parameter = Uri.UnescapeDataString(parameterPair.Substring(0, equalsIndex));
                            value = Uri.UnescapeDataString(parameterPair.Substring(equalsIndex + 1));
                        }
                        else
                        {
                            parameter = Uri.UnescapeDataString(parameterPair);
                            value = string.Empty;
                        }

                        parametersDictionary[parameter] = value;
                    }
                }
            }

            return parametersDictionary;
        }
    }
    
    
    /// <summary>
    /// Simple class representing a username and properties for that username.
    /// </summary>
    public class Account
    {
        public string Username { get; set; }

        /// <summary>
        /// The constructors store a copy of the given dictionary, so later changes to the caller's
        /// dictionary do not affect the account.
        /// </summary>
        public Dictionary<string, string> Properties { get; private set; }

        public Account()
            : this("", null)
        {
        }

        public Account(string username)
            : this(username, null)
        {
        }

        public Account(string username, IDictionary<string, string> properties)
        {
            Username = username;
            // A null dictionary gives an empty one, so Properties is never null after
            // construction.
            Properties = properties == null ? new Dictionary<string, string>() : new Dictionary<string, string>(properties);
        }

        public string Serialize()
        {
            // Writes a query-string form. Example: username "ann" with { refresh_token: "r1" }
            // gives "__username__=ann&refresh_token=r1". Escaping turns '&' and '=' inside values
            // into %26 and %3D, so Deserialize can split on them.
            StringBuilder s = new StringBuilder();

            s.Append("__username__=");
            s.Append(Uri.EscapeDataString(Username));

            foreach (KeyValuePair<string, string> entry in Properties)
            {
                s.Append("&");

                s.Append(Uri.EscapeDataString(entry.Key));
                s.Append("=");
                s.Append(Uri.EscapeDataString(entry.Value));
            }

            return s.ToString();
        }

        public static Account Deserialize(string serializedString)
        {
            Account account = new Account();

            // Reverses Serialize. Each '&' segment is split on '=' and unescaped, and a segment
            // without '=' gets an empty value.
            foreach (string kvp in serializedString.Split('&'))
            {
                // Only the first two pieces are used. This works for strings from Serialize
                // because their values contain no raw '='.
                string[] keyValue = kvp.Split('=');
                string key = Uri.UnescapeDataString(keyValue[0]);
                string value = keyValue.Length > 1 ? Uri.UnescapeDataString(keyValue[1]) : "";

                // The reserved key sets Username, and every other key becomes a property. A
                // repeated key keeps its last value.
                if (key == "__username__")
                {
                    account.Username = value;
                }
                else
                {
                    account.Properties[key] = value;
                }
            }

            return account;
        }

        public override string ToString()
        {
            // ToString returns the serialized form, including every property value.
            return Serialize();
        }
    }
}
