/*
 * Backs the add-in's login dialog and holds session state that other classes read through static
 * fields. ClickOk checks the entered credentials. GetApiStreamToken then calls APIconn for a
 * password-grant token, uses that bearer token to look up, reuse, delete or create a plugin API
 * key, and stores the key in ApiStreamToken. With a key in hand, the login caption, ribbon states,
 * map projection and layers are set up and an ImageStream is started before the dialog closes
 * through CloseAction. Logout reverses this by removing the add-in's layers from the active map,
 * flipping the ribbon states back, clearing credentials and closing related windows. All HTTP
 * calls share one static HttpClient, and BaseURL and JWTAcctURL are filled in only when APIconn
 * runs.
 */
using ArcGIS.Core.CIM;
using ArcGIS.Core.Geometry;
using ArcGIS.Desktop.Core;
using ArcGIS.Desktop.Framework;
using ArcGIS.Desktop.Framework.Contracts;
using ArcGIS.Desktop.Framework.Dialogs;
using ArcGIS.Desktop.Framework.Threading.Tasks;
using ArcGIS.Desktop.Mapping;
using ArcGIS.Desktop.Mapping.Events;
using GeoJSON.Net.Feature;
using MelroNor;
using Newtonsoft.Json.Linq;
using System.Diagnostics;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Text.Json;
using MessageBox = ArcGIS.Desktop.Framework.Dialogs.MessageBox;

namespace MelroNor
{
    /// <summary>
    /// View model for the login window. Its commands always report that they can execute, and its
    /// credential and token members are static, so they outlive the window and are shared with the
    /// rest of the add-in.
    /// </summary>
    public class LogInWindowViewModel : PropertyChangedBase
    {
        #region Private Props
        /// <summary>
        /// Used as the default when the matching environment variable is missing or empty, because
        /// the `is { Length: &gt; 0 }` pattern treats an empty value the same as an unset one.
        /// </summary>
        private const string ProdBaseURL = "https://api.imagery-platform.example";
        private const string ProdJWTAcctURL = "https://account.imagery-platform.example";
        /// <summary>
        /// Unlike the two URLs, the client ID has no environment override, so EnvironmentClientID
        /// always starts from this value.
        /// </summary>
        private const string ProdClientID = "<client-id>";

        /// <summary>
        /// These are the values APIconn copies into BaseURL, JWTAcctURL and ClientID. The setters
        /// are private, so only this class can change them. The two URLs are taken from the
        /// MELRONOR_BASE_URL and MELRONOR_ACCOUNT_URL environment variables when they are set.
        /// </summary>
        public static string EnvironmentBaseURL { get; private set; } = Environment.GetEnvironmentVariable("MELRONOR_BASE_URL") is { Length: > 0 } baseUrl ? baseUrl : ProdBaseURL;
        /// <summary>
        /// These static initializers run once, when the class is first used, so changing the
        /// environment variables afterwards has no effect until the process restarts.
        /// </summary>
        public static string EnvironmentJWTAcctURL { get; private set; } = Environment.GetEnvironmentVariable("MELRONOR_ACCOUNT_URL") is { Length: > 0 } acctUrl ? acctUrl : ProdJWTAcctURL;
        public static string EnvironmentClientID { get; private set; } = ProdClientID;

        /// <summary>
        /// Holds the plugin API key once GetApiStreamToken finds or creates one. ClickOk clears it
        /// before each attempt and treats null afterwards as failure. EnhancedEnabledCheck and
        /// AddBaseIxtalorWmtsLayer send it with their requests.
        /// </summary>
        public static string ApiStreamToken;
        /// <summary>
        /// Empty until APIconn copies the environment values in, so EnhancedEnabledCheck,
        /// AddBaseIxtalorWmtsLayer and the URL prefix tests in Logout rely on APIconn having run
        /// first.
        /// </summary>
        public static string BaseURL;
        public static string JWTAcctURL;
        public static string ClientID;
        /// <summary>
        /// Set by ClickOk from EnhancedEnabledCheck. Logout reads it to know which of the enhanced
        /// or imagery ribbon states login activated and must now flip off.
        /// </summary>
        public static bool Enhanced = false;

        /// <summary>
        /// Backing fields of the static UserName and Password properties. Logout sets both to null.
        /// </summary>
        private static string _userName;
        private static string _password;

        /// <summary>
        /// One client is shared by every request in the class, so connections are reused. No
        /// default headers are set, so each request adds its own Authorization header.
        /// </summary>
        private static readonly HttpClient client = new HttpClient();

        #endregion

        #region View Model Inits
        /// <summary>
        /// Sets the theme-dependent logo. checkformap is async void and not awaited, so the map
        /// pane is created in the background after the constructor returns.
        /// </summary>
        public LogInWindowViewModel()
        {
            // Set logo based on theme
            SetLogoForCurrentTheme();
            checkformap();
        }

        /// <summary>
        /// Static and raises no change notification. APIconn trims the value before sending it, and
        /// Logout sets it to null.
        /// </summary>
        public static string UserName
        {
            get { return _userName; }
            set { _userName = value; }
        }
        public static string Password
        {
            get { return _password; }
            set { _password = value; }
        }

        /// <summary>
        /// Each get builds a new RelayCommand whose can-execute delegate always returns true, so
        /// the button is never disabled and all validation happens inside ClickOk.
        /// </summary>
        public ICommand ClickOkCommand
        {
            get
            {
                return new RelayCommand(ClickOk,
                                        () => { return (true); }, true, true);
            }
        }
        public ICommand ClickForgotPasswordCommand
        {
            get
            {
                return new RelayCommand(ClickForgotPassword,
                                        () => { return (true); }, true, true);
            }
        }
        public ICommand ClickNewUserCommand
        {
            get
            {
                return new RelayCommand(ClickNewUser,
                                        () => { return (true); }, true, true);
            }
        }

        /// <summary>
        /// Fixed to Collapsed, so anything in the view bound to this stays hidden.
        /// </summary>
        public Visibility EnvironmentSelectorVisibility => Visibility.Collapsed;
        public ICommand ClickCancelCommand
        {
            get
            {
                return new RelayCommand(ClickCancel,
                                        () => { return (true); }, true, true);
            }
        }

        private BitmapImage _logo;
        /// <summary>
        /// SetProperty raises change notification, so the view picks up the logo assigned from the
        /// theme.
        /// </summary>
        public BitmapImage Logo
        {
            get { return _logo; }
            set { SetProperty(ref _logo, value, () => Logo); }
        }
        #endregion

        #region Private Methods - Logo

        /// <summary>
        /// Set the Logo according to the current active theme
        /// </summary>
        private void SetLogoForCurrentTheme()
        {
            string imagePath;
            var currentTheme = FrameworkApplication.ApplicationTheme; // Enum of themes in SDK

            // Depending on Theme, set app artwork accordingly
            if (currentTheme == ApplicationTheme.Dark || currentTheme == ApplicationTheme.HighContrast)
            {
                // Dark and high-contrast share the dark artwork. Any other theme value falls
                // through to the light image.
                imagePath = "pack://application:,,,/MelroNor;component/DarkImages/Quanetia_logo_vertical.png"; // Load from local assembly
            }
            else // Light theme
            {
                imagePath = "pack://application:,,,/MelroNor;component/Images/Quanetia_logo_vertical.png"; // load from local assembly
            }

            // Now create the BitmapImage and assign it to the `Logo` Property
            Logo = new BitmapImage(new Uri(imagePath, UriKind.Absolute));
        }
        #endregion

        /// <summary>
        /// Posts a password-grant form to the token endpoint and returns the raw JSON body on
        /// success, or an empty string on a non-success status. It first copies the environment
        /// values into BaseURL, JWTAcctURL and ClientID, so later requests use what was configured
        /// at this call. A non-success status becomes a dialog through BuildLoginErrorMessage. An
        /// exception thrown by SendAsync is not caught here and reaches the catch in ClickOk.
        /// </summary>
        public async Task<string> APIconn()
        {

            BaseURL = EnvironmentBaseURL;
            JWTAcctURL = EnvironmentJWTAcctURL;
            ClientID = EnvironmentClientID;
            // Make a request
            bool validLogin = false;
            var jwt_access_token_request = new HttpRequestMessage(HttpMethod.Post, $"{JWTAcctURL}/auth/realms/mds/protocol/openid-connect/token");
            

            // Both credentials are trimmed, so spaces typed around them are not sent; for example
            // " user " is sent as "user". FormUrlEncodedContent percent-encodes each value.
            var keyValues = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("client_id", ClientID),
                new KeyValuePair<string, string>("username", UserName.Trim()),
                new KeyValuePair<string, string>("password", Password.Trim()),
                new KeyValuePair<string, string>("grant_type", "password")
            };
            var content = new FormUrlEncodedContent(keyValues);
            jwt_access_token_request.Content = content;
            var response = await client.SendAsync(jwt_access_token_request);
            try
            {
                // EnsureSuccessStatusCode throws for any status outside 200-299, which is how the
                // catch below is reached. The login flags are set only when it passes.
                response.EnsureSuccessStatusCode();
                validLogin = true;
                Module1.LoggedIn = true;
            }
            catch (Exception ex)
            {
                // The error body is read before the dialog so that the server's OAuth error fields
                // can be shown in it.
                var errorBody = await response.Content.ReadAsStringAsync();
                MessageBox.Show(BuildLoginErrorMessage(response, errorBody), "Login Failed", MessageBoxButton.OK, MessageBoxImage.Error);
            }

            if (validLogin)
            {
                // On success the body is the token JSON, from which GetApiStreamToken parses
                // access_token. The caption switches to Logout here even though the API key step
                // has not run yet.
                string jwt = await response.Content.ReadAsStringAsync();
                ToggleLoginState(true);
                return jwt;
            }
            else
            {
                return "";
            }
            
        }

        /// <summary>
        /// Translate an IdP token response (HTTP error plus optional OAuth JSON body) into a readable
        /// message. The body carries error codes like "invalid_grant" or "Account disabled",
        /// which are far more actionable for the user than the bare status line.
        /// </summary>
        private static string BuildLoginErrorMessage(HttpResponseMessage response, string body)
        {
            // Both fields start empty, so a body that fails to parse or lacks a field leaves them
            // empty and the checks below fall back to status-based messages.
            string errorCode = string.Empty;
            string errorDescription = string.Empty;

            try
            {
                var json = JObject.Parse(body);
                // Casting a missing property gives null, which the ?? turns into an empty string.
                errorCode = (string)json["error"] ?? string.Empty;
                errorDescription = (string)json["error_description"] ?? string.Empty;
            }
            catch (Newtonsoft.Json.JsonException)
            {
                // body is empty or not JSON (e.g. an HTML gateway page) - fall back to the status code
            }

            int statusCode = (int)response.StatusCode;
            string friendlyMessage;

            // Checks run in order and the first match wins, so description text beats the error
            // code. For example, invalid_grant with the description "Account disabled" gives the
            // disabled message, not the wrong-password one. Matching ignores case.
            if (errorDescription.IndexOf("not fully set up", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                friendlyMessage = "Your account setup is not complete (for example, a password reset or verification is pending). Finish setting up your account in your web browser, then try again.";
            }
            else if (errorDescription.IndexOf("disabled", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                friendlyMessage = "Your account is disabled or temporarily locked after too many attempts. Wait a few minutes and try again, or contact your Quanetia administrator.";
            }
            else if (errorCode == "invalid_grant" || statusCode == (int)System.Net.HttpStatusCode.Unauthorized)
            {
                // A 401 selects this message even when the body held no JSON at all.
                friendlyMessage = "The username or password is incorrect. Please check them and try again.";
            }
            else if (errorCode == "invalid_client" || errorCode == "unauthorized_client")
            {
                friendlyMessage = "The add-in could not be authorized for this environment. Please contact Quanetia support.";
            }
            else if (statusCode >= 500)
            {
                // Reached for 5xx statuses only when no earlier rule matched. A 400 with an
                // unrecognised code falls through to the generic message below.
                friendlyMessage = "The Quanetia login service is unavailable right now. Please try again later.";
            }
            else
            {
                friendlyMessage = "Login failed. Please check your username and password and try again.";
            }

            // The details line shows the server's description followed by the status, or the
            // numeric status and reason phrase when there is no description, such as "503 (Service
            // Unavailable)" when the server sends that phrase.
            return friendlyMessage + "\n\nDetails: " + (string.IsNullOrEmpty(errorDescription)
                ? $"{statusCode} ({response.ReasonPhrase})"
                : $"{errorDescription} ({statusCode})");
        }

        /// <summary>
        /// Returns the streaming key and also stores it in ApiStreamToken, which is what ClickOk
        /// checks. Returns null when APIconn gave back an empty string or a key lookup or create
        /// failed; a failed delete shows a message but does not stop the flow.
        /// </summary>
        public async Task<string> GetApiStreamToken()
        {
            // APIconn returns an empty string on failure, so this comparison is the only check
            // made before the token JSON is parsed.
            string jwt = await APIconn();
            if (jwt != "")
            {
                var resp_json_conv = JsonNode.Parse(jwt).AsObject();
                // The bearer value built from this token authorizes every later request in this
                // method: the lookup, any delete and any create.
                var access_token = resp_json_conv["access_token"].ToString();
                string jwt_access_token = "Bearer " + access_token;

                //Add JWT to the request
                var api_key_lookup_request = new HttpRequestMessage(HttpMethod.Get, $"{JWTAcctURL}/api-key/api/v2/api-key");
                api_key_lookup_request.Headers.Add("Authorization", jwt_access_token);
                //Check keycloak for string token
                var apikey_response = await client.SendAsync(api_key_lookup_request);
                try
                {
                    // A failed lookup is reported as an expired token whatever its status code,
                    // and ends the method with null.
                    apikey_response.EnsureSuccessStatusCode();
                }
                catch (Exception ex)
                {
                    MessageBox.Show("API Login Failed: JWT expired. Error: \n" + ex.Message, "JWT expired", MessageBoxButton.OK, MessageBoxImage.Error);
                    return null;
                }
                // Get the content of the response
                var api_key_lookup_string = await apikey_response.Content.ReadAsStringAsync();
                // A body shorter than three characters is taken to mean there are no keys. An
                // empty JSON array "[]" has length 2, while any array holding an object is longer.
                if (api_key_lookup_string.Length < 3)
                {
                    //If not in keycloak, generate one and add to keycloak
                    var api_key_gen_request = new HttpRequestMessage(HttpMethod.Post, $"{JWTAcctURL}/api-key/api/v2/api-key");
                    api_key_gen_request.Headers.Add("Authorization", jwt_access_token);
                    // Requests a new key of type plugin. The response JSON is read for the key in
                    // its api_key field.
                    var api_key_gen_data = new StringContent("{\r\n    \"type\":\"plugin\"\r\n}", null, "application/json");
                    api_key_gen_request.Content = api_key_gen_data;
                    var api_key_gen_response = await client.SendAsync(api_key_gen_request);

                    try
                    {
                        api_key_gen_response.EnsureSuccessStatusCode();
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("API Login Failed: Could not create API Token. Error: \n" + ex.Message, "API Token failure", MessageBoxButton.OK, MessageBoxImage.Error);
                        return null;
                    }

                    var apiKeyGenDeserial = Newtonsoft.Json.JsonConvert.DeserializeObject<dynamic>(await api_key_gen_response.Content.ReadAsStringAsync());
                    // The key is stored in the shared field before it is returned, which matters
                    // because ClickOk checks ApiStreamToken rather than the return value.
                    ApiStreamToken = (string)apiKeyGenDeserial["api_key"];
                    return ApiStreamToken;
                }
                else if (api_key_lookup_string.Length >= 3)
                {

                    // The lookup body is iterated as a list of key objects, each read for
                    // expiration_date, type, id and api_key.
                    var apiKeyLookupDeserial = Newtonsoft.Json.JsonConvert.DeserializeObject<dynamic>(api_key_lookup_string);


                    bool found_valid_token = false;
                    //Find existing non expired plugin api keys
                    DateTime dateTodayUTC = DateTime.Now.ToUniversalTime();
                    foreach (var api_key in apiKeyLookupDeserial)
                    {
                        // Expiry is parsed with the invariant culture so the result does not
                        // depend on the machine's regional settings. It is then compared with the
                        // current UTC time.
                        DateTime expirationDate = DateTime.Parse((string)api_key["expiration_date"], System.Globalization.CultureInfo.InvariantCulture);


                        // Only plugin keys are considered. Keys of any other type are skipped and
                        // left untouched.
                        if ((string)api_key["type"] == "plugin")
                        {

                            //If api key is valid, set token
                            if (dateTodayUTC < expirationDate)
                            {
                                TimeSpan duration = expirationDate - dateTodayUTC;
                                // A plugin key with less than 168 hours (seven days) left is
                                // deleted and the loop moves on. For example, a key expiring in
                                // 100 hours is removed, while one with 200 hours left is returned
                                // at once.
                                if (duration.TotalHours < 168)
                                {
                                    var api_key_del_request = new HttpRequestMessage(HttpMethod.Delete, $"{JWTAcctURL}/api-key/api/v2/api-key");
                                    api_key_del_request.Headers.Add("Authorization", jwt_access_token);
                                    string api_key_id = (string)api_key["id"];
                                    // The delete body names this one key by id inside an ids
                                    // array, built by string concatenation.
                                    string jsonValue = "{ \"ids\": [\"" + api_key_id + "\"] }";
                                    api_key_del_request.Content = new StringContent(jsonValue, System.Text.Encoding.UTF8, "application/json");


                                    var api_key_del_response = await client.SendAsync(api_key_del_request);
                                    try
                                    {
                                        api_key_del_response.EnsureSuccessStatusCode();
                                    }
                                    catch (Exception ex)
                                    {
                                        // A failed delete only shows a message. The continue below
                                        // still runs and the next key is checked.
                                        MessageBox.Show("API delete Failed: Could not delete API Token. Error: \n" + ex.Message, "API Token delete failure", MessageBoxButton.OK, MessageBoxImage.Error);
                                    }

                                    found_valid_token = false;
                                    continue;
                                }

                                // The first plugin key with at least seven days left ends the
                                // search, so later keys in the list are neither examined nor
                                // deleted.
                                ApiStreamToken = (string)api_key["api_key"];
                                found_valid_token = true;

                                return ApiStreamToken;
                            }
                            else
                            {
                                found_valid_token = false;
                            }
                        }
                        else
                        {
                            found_valid_token = false;
                        }
                    }
                    //if no api keys found, get one and store it
                    if (found_valid_token == false)
                    {
                        // Reached when the loop ends without returning, which covers a list with
                        // no plugin keys, only expired ones, or only ones just deleted. A fresh
                        // plugin key is then created the same way as for an empty list.
                        var api_key_gen_request = new HttpRequestMessage(HttpMethod.Post, $"{JWTAcctURL}/api-key/api/v2/api-key");
                        api_key_gen_request.Headers.Add("Authorization", jwt_access_token);
                        var api_key_gen_data = new StringContent("{\r\n    \"type\":\"plugin\"\r\n}", null, "application/json");
                        api_key_gen_request.Content = api_key_gen_data;
                        var api_key_gen_response = await client.SendAsync(api_key_gen_request);

                        try
                        {
                            api_key_gen_response.EnsureSuccessStatusCode();
                        }
                        catch (Exception ex)
                        {
                            MessageBox.Show("API Login Failed: Could not create API Token. Error: \n" + ex.Message, "API Token failure", MessageBoxButton.OK, MessageBoxImage.Error);
                            return null;
                        }

                        var apiKeyGenDeserial = Newtonsoft.Json.JsonConvert.DeserializeObject<dynamic>(await api_key_gen_response.Content.ReadAsStringAsync());
                        ApiStreamToken = (string)apiKeyGenDeserial["api_key"];
                        return ApiStreamToken;
                    }
                }

            }
            // Reached only when APIconn failed. ApiStreamToken is left as it was, which ClickOk
            // set to null beforehand.
            return null;
        }
        /// <summary>
        /// Declared async void, so callers cannot wait for the cleanup to finish. Nothing is
        /// cleared unless the user answers Yes.
        /// </summary>
        public static async void Logout()
        {
            string message = "Are you sure you want to log out?";
            string title = "Logout";
            MessageBoxButton buttons = MessageBoxButton.YesNo;
            // Show the confirmation dialog
            var result = MessageBox.Show(message, title, buttons);

            // Check user's choice
            if (result == MessageBoxResult.No)
            {         
                return;
            }

            //clear API key
            ImageStream.apiToken = null;
            
            // The null-conditional calls here and below skip view models that were never created.
            Module1.Current.Footprints_cc_vm?.OnLoggedOut();
            
            // The active map is captured before the background task, so layers are removed from
            // the map that was active when logout began.
            var activeMap = MapView.Active?.Map;

            // Only group layers whose names appear in this list are removed whole.
            var ixtalorGrpLryNames = new List<string> {
                "Online Imagery",
                "Vivid Standard",
                "Vivid Advanced (15 cm HD)",
                "FirstLook Events",
                "FirstLook AOIs",
                "Archive Imagery",
                "Imagery Search Results",
                "Enhanced HD",
                "Enhanced Accuracy",
                "Change Polygons",
                "Buildings and Roads",
                "Archive Footprints",
                "Online Footprints",
                "Private Imagery"};

            // Adds one CM name for each year from 2014 through the current UTC year, so the range
            // grows each year without changing the code.
            for (int year = 2014; year <= DateTime.UtcNow.Year; year++)
                ixtalorGrpLryNames.Add($"CM {year}");

            // Adds the project group names recorded by ProjectsViewModel, with duplicates dropped.
            ixtalorGrpLryNames.AddRange(ProjectsViewModel.projectsGroupNamesAdded.Distinct());

            // Gather all layers to remove
            await QueuedTask.Run(() =>
            {
                // With no active map there are no layers to remove; the rest of the logout still
                // runs.
                if (activeMap == null)
                    return;

                // Remove only IXTALOR-specific group layers
                var groupLayers = activeMap.Layers.OfType<GroupLayer>()
                    .Where(grpLyr => ixtalorGrpLryNames.Contains(grpLyr.Name))
                    .ToList();

                // Group layers are removed first, so the flattened walk below no longer sees their
                // child layers.
                if (groupLayers.Count > 0)
                    activeMap.RemoveLayers(groupLayers);

                // Build a list of layers to remove from standalone or group layers
                var layersToRemove = new List<Layer>();

                // The remaining layers are tested by kind. Tiled and WMS layers are matched by a
                // BaseURL prefix, feature layers by their data connection text, and raster layers
                // by a dataset or workspace read through reflection, because the connection's
                // concrete type is not known here.
                foreach (var layer in activeMap.GetLayersAsFlattenedList())
                {
                    if (layer is TiledServiceLayer tiled && tiled.URL.StartsWith(BaseURL))
                        layersToRemove.Add(layer);
                    else if (layer is WMSLayer wms && wms.URL.StartsWith(BaseURL))
                        layersToRemove.Add(layer);
                    else if (layer is FeatureLayer feature && feature.GetDataConnection().ToString().StartsWith("https://partner.gis-portal.example"))
                        layersToRemove.Add(layer);
                    else if (layer is RasterLayer raster && raster.GetDataConnection() is var dataConn)
                    {
                        // GetProperty returns null when the connection type has no such property.
                        // The ?. and as string then leave the value null, so rasters with other
                        // connection kinds are skipped.
                        string dataset = dataConn.GetType().GetProperty("Dataset")?.GetValue(dataConn) as string;
                        string workspace = dataConn.GetType().GetProperty("WorkspaceConnectionString")?.GetValue(dataConn) as string;

                        // A raster is removed when it streams from the analytics raster path on
                        // BaseURL, or when its workspace names the Archive_PNG_DIR folder.
                        if ((dataset != null && dataset.StartsWith($"/vsicurl/{BaseURL}/analytics/v1/raster/")) || (workspace != null && workspace.Contains("Archive_PNG_DIR")))
                            layersToRemove.Add(layer);
                    }
                }

                if (layersToRemove.Count > 0)
                    activeMap.RemoveLayers(layersToRemove);

            }, System.Threading.Tasks.TaskCreationOptions.None);

            //clean up archive raster temp dir
            await ExploitImage.CleanupRasterAnalytics();


            //Change the State of the Plugin
            ToggleLoginState(false);


            // ToggleRibbonState flips each state, turning off the ones ClickOk activated while
            // they are still active. Enhanced picks the same group state that login chose.
            ToggleRibbonState("group_state");
            if (Enhanced)
            {
                ToggleRibbonState("enhanced_group_state");
            }
            else
            {
                ToggleRibbonState("imagery_group_state");
            }            

            //Clear variables and close image properties dock pane
            UserName = null;
            // With both values cleared, the blank-value check in ClickOk stops any login until new
            // credentials are entered.
            Password = null;

            ImagePropertiesDockpaneViewModel.Hide();

            // For each open image loader window, the filter flags are reset and LoggingOut is set
            // before the window is closed. With no such window open, none of the flags change.
            foreach (ImageLoader imageLoaderWindow in System.Windows.Application.Current.Windows.OfType<ImageLoader>())
            {
                ImageLoaderViewModel.dateSelected = false;
                ImageLoaderViewModel.cloudSelected = false;
                ImageLoaderViewModel.sensorsSelected = false;
                ImageLoaderViewModel.onaSelected = false;
                ImageLoaderViewModel.sunElSelected = false;
                ImageLoaderViewModel.timeOfDaySelected = false;
                ImageLoader.LoggingOut = true;
                imageLoaderWindow.Close();
            }

            RasterAnalyticsViewModel.CloseExploitForm();

            // Unsubscribes the map events using the tokens stored in Module1, so their handlers no
            // longer run while logged out.
            MapViewCameraChangedEvent.Unsubscribe(Module1.mapViewCameraChangedToken);
            DrawCompleteEvent.Unsubscribe(Module1.mapDrawCompleteToken);
            TOCSelectionChangedEvent.Unsubscribe(Module1.TOCSelectionChangedToken);
           
            // Resets the combo boxes to their defaults and refreshes those view models that exist.
            Module1.Current.Image_ComboBox?.SetDefaultValue();
            Module1.Current.Image_Type_ComboBox?.SetDefaultValue();
            Module1.Current.Vivid_cc_vm?.Refresh();
            Module1.Current.PCM_cc_vm?.Refresh();
            Module1.Current.BRC_cc_vm?.Refresh();

            // Any open projects windows are closed last.
            foreach (ProjectsWindow projectsWindow in System.Windows.Application.Current.Windows.OfType<ProjectsWindow>()) { projectsWindow.Close(); };
        }

        /// <summary>
        /// Shows the wait cursor for the whole flow. Each return in this method clears
        /// Mouse.OverrideCursor before leaving.
        /// </summary>
        private async void ClickOk()
        {
            Mouse.OverrideCursor = Cursors.Wait;

            //Read entered user name and password
            if (string.IsNullOrWhiteSpace(Password) || string.IsNullOrWhiteSpace(UserName))
            {
                // Blank or whitespace-only values stop here, before any request is sent.
                ArcGIS.Desktop.Framework.Dialogs.MessageBox.Show("Please enter a Username and Password.", "Enter IXTALOR Creds",
                                                                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);

                Mouse.OverrideCursor = null;
                return;
            }
            // Cleared so that a key from an earlier attempt cannot make this attempt look
            // successful.
            ApiStreamToken = null;
            try
            {
                // Exceptions from the HTTP calls or JSON parsing land in the catch. Failures that
                // GetApiStreamToken reports itself show their own dialog and leave the key null
                // instead.
                await GetApiStreamToken();
            }
            catch (Exception ex)
            {
                ArcGIS.Desktop.Framework.Dialogs.MessageBox.Show("Login failed. Error: \n" + ex.Message, "Login Failed",
                                                                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }

            if (ApiStreamToken == null)
            {
                // APIconn may have switched the login state on before the key failed.
                ToggleLoginState(false);
                Mouse.OverrideCursor = null;
                return;
            }

            // Set again in case APIconn did not set it. This also marks Module1 as logged in.
            ToggleLoginState(true);

            // EnhancedEnabledCheck needs BaseURL and ApiStreamToken, and both are set by this
            // point.
            Enhanced = await EnhancedEnabledCheck();
            if (Enhanced)
            {
                FrameworkApplication.State.Activate("enhanced_group_state");
            }
            else
            {
                FrameworkApplication.State.Activate("imagery_group_state");
            }
            // The ribbon states are set, not toggled, so pressing OK again after a failed stream
            // start leaves them on. Logout flips the same group_state and the same enhanced or
            // imagery state off.
            FrameworkApplication.State.Activate("group_state");

            // These steps run on the map thread one after another. First the old stream, Vivid and
            // CM layers are removed, then the map's spatial reference is changed, then ImageStream
            // updates its layers.
            await QueuedTask.Run(CheckForOldLayers, TaskCreationOptions.None);
            await QueuedTask.Run(CheckForMapProjection, TaskCreationOptions.None);

            await QueuedTask.Run(ImageStream.InvokeUpdateLayers, TaskCreationOptions.None);

            // ToggleLoginState above set Module1.LoggedIn, so the dock pane is shown here unless
            // something else cleared the flag in between.
            if (Module1.LoggedIn == true)
            {
                ImagePropertiesDockpaneViewModel.Show();
            }

            ImageStream imageStream = new ImageStream();
            // If the stream fails to start, the dialog stays open so the user can press OK and
            // repeat the whole login.
            if (!await imageStream.Init(ApiStreamToken))
            {
                Mouse.OverrideCursor = null;
                return;
            }

            Mouse.OverrideCursor = null;
            CloseAction.Invoke();


        }

        /// <summary>
        /// Set by the owning window so this view model can close it. ClickOk on success and
        /// ClickCancel both invoke it without a null check, so it must be assigned before either
        /// runs.
        /// </summary>
        public System.Action CloseAction
        {
            get;
            set;
        }

        private void ClickCancel()
        {
            CloseAction.Invoke();
        }
        private void ClickForgotPassword()
        {
            // Opens the reset page in the default browser. UseShellExecute is what lets a URL be
            // handed to the shell instead of being run as a program.
            Process.Start(new ProcessStartInfo($"{EnvironmentJWTAcctURL}/auth/realms/mds/login-actions/reset-credentials")
            { UseShellExecute = true });
        }
        private void ClickNewUser()
        {
            Process.Start(new ProcessStartInfo(@"https://explore.imagery-platform.example/pro-demo.html")
            { UseShellExecute = true });
        }

        /// <summary>
        /// Declared async void and started from the constructor. On the map thread it creates an
        /// empty map with no basemap and opens a pane for it, but only when no map view is active.
        /// </summary>
        public async void checkformap()

        {
            await QueuedTask.Run(() =>
            {

                if (MapView.Active == null)
                {
                    Map newMap = MapFactory.Instance.CreateMap("Map", MapType.Map, MapViewingMode.Map, Basemap.None);

                    FrameworkExtender.CreateMapPaneAsync(FrameworkApplication.Panes, newMap);
                }

            }, System.Threading.Tasks.TaskCreationOptions.None);
        }

        /// <summary>
        /// Builds a WMTS tiled layer from the capabilities URL on BaseURL and passes ApiStreamToken
        /// as a custom service parameter, so it must run after login. Any exception is shown in a
        /// dialog rather than thrown to the caller.
        /// </summary>
        public void AddBaseIxtalorWmtsLayer()
        {
            try
            {
                CIMInternetServerConnection ixtalorWmtsConn = Module1.CreateIXTALORServerConnection(BaseURL + "/streaming/v1/ogc/gwc/service/wmts?request=getcapabilities");

                var dimensions = new Dictionary<string, object>();
                // The featureProfile dimension is part of the WMTS connection, so it applies to
                // every tile request for this layer.
                dimensions["featureProfile"] = "Global_Currency_Profile";

                // Create the layer creation params from the WMTS data connection and give the layer a name.
                var baseIXTALOR_SS_Params = new LayerCreationParams(
                    new CIMWMTSServiceConnection()
                    {
                        Dimensions = dimensions,
                        ImageFormat = "image/png",
                        LayerName = "Dorlavan:Imagery",
                        ServerConnection = ixtalorWmtsConn,
                        Style = "_null",
                        TileMatrixSet = null,
                        Version = "1.0.0"
                    }
                )
                {
                    // The name contains "Dorlavan IXTALOR", the text CheckForOldLayers searches
                    // for, so the next login removes this layer before streaming starts again.
                    Name = "Dorlavan IXTALOR DailyTake",
                    ServiceCustomParameters =
                       new Dictionary<string, string> { { "dorlavan_api_key", ApiStreamToken } },
                    IsVisible = true
                };

                // Get the map - assuming here that there is an active mapView
                MapView mapView = MapView.Active;

                // This runs on the MCT
                LayerFactory.Instance.CreateLayer<TiledServiceLayer>(baseIXTALOR_SS_Params, mapView.Map);
            }
            catch (Exception ex) 
            {
                ArcGIS.Desktop.Framework.Dialogs.MessageBox.Show("Could not load Daily Take imagery. Error: \n" + ex.Message, "Daily take imagery failed", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }
        /// <summary>
        /// Must run on the map thread with an active map view. Three passes remove layers whose
        /// names contain the stream layer text, contain Vivid, or start with "CM ". Each pass
        /// rebuilds the flattened list, so layers removed by an earlier pass are not visited again.
        /// Contains is case-sensitive, so a layer named "vivid" is kept.
        /// </summary>
        public void CheckForOldLayers()
        {
            // Find layers to remove
            var layersToRemove = MapView.Active.Map.GetLayersAsFlattenedList().Where(l => l.Name.Contains("Dorlavan IXTALOR")).ToList();

            // Remove all seen in list
            foreach (Layer layer in layersToRemove)
            {
                MapView.Active.Map.RemoveLayer(layer);
            }
            // Find layers to remove
            layersToRemove = MapView.Active.Map.GetLayersAsFlattenedList().Where(l => l.Name.Contains("Vivid")).ToList();

            // Remove all Vivid layers
            foreach (Layer layer in layersToRemove)
            {
                MapView.Active.Map.RemoveLayer(layer);
            }

            //Remove all PCM layers

            layersToRemove = MapView.Active.Map.GetLayersAsFlattenedList().Where(l => l.Name.StartsWith("CM ")).ToList();
            foreach (Layer layer in layersToRemove)
            {
                MapView.Active.Map.RemoveLayer(layer);
            }
        }
        /// <summary>
        /// Replaces the active map's spatial reference with WKID 3395 on every login, whatever it
        /// was before.
        /// </summary>
        public void CheckForMapProjection()
        {
            var newSpatialRef = SpatialReferenceBuilder.CreateSpatialReference(3395);
            MapView.Active.Map.SetSpatialReference(newSpatialRef);
        }
        /// <summary>
        /// Flips a state: it is deactivated when active and activated otherwise, so the result
        /// depends on the current state and not only on the argument.
        /// </summary>
        public static void ToggleRibbonState(string stateID)
        {
            if (FrameworkApplication.State.Contains(stateID))
            {
                FrameworkApplication.State.Deactivate(stateID);
            }
            else
            {
                FrameworkApplication.State.Activate(stateID);
            }
        }
        /// <summary>
        /// Activates the given state and blanks the login button's caption with a single space.
        /// </summary>
        public static void DisableLoginButton(string stateName)
        {
            FrameworkApplication.State.Activate(stateName);
            FrameworkApplication.GetPlugInWrapper("MelroNor_LogInWindow", true).Caption = " ";
        }
        /// <summary>
        /// The caption and Module1.LoggedIn are set together, so the caption reads Logout whenever
        /// this call set LoggedIn to true.
        /// </summary>
        public static void ToggleLoginState(bool isLoggingIn)
        {
            FrameworkApplication.GetPlugInWrapper("MelroNor_LogInWindow", true).Caption = isLoggingIn ? "Logout" : "Login";
            Module1.LoggedIn = isLoggingIn;
        }
        /// <summary>
        /// Returns true when a WFS query for enhanced imagery features with ground sample distance
        /// under 0.4, inside a fixed bounding box, returns at least one feature. A non-success
        /// status, a parse error or a network failure gives false, so the imagery state is used
        /// instead.
        /// </summary>
        public static async Task<bool> EnhancedEnabledCheck()
        {
            var bbox = "BBOX(featureGeometry, 39.929306730540944, -105.13389892447859, 39.99680274316504, -104.99950072128118)";

            // The API key travels in the query string, the same way the stream layers pass
            // dorlavan_api_key.
            string apiUrl = $"{BaseURL}/streaming/v1/ogc/wfs?service=WFS&request=getfeature&typenames=Dorlavan:EnhancedImageryFeature&outputformat=json&cql_filter=groundSampleDistance<0.4 and {bbox}&dorlavan_api_key={ApiStreamToken}";


            try
            {
                HttpResponseMessage response = await client.GetAsync(apiUrl);

                if (!response.IsSuccessStatusCode)
                    return false;

                var data = JObject.Parse(await response.Content.ReadAsStringAsync());
                // The count is read from numberReturned in the response JSON, and a count of zero
                // gives false.
                int featuresCount = data.Value<int>("numberReturned");
                if (featuresCount > 0)
                {
                    return true;
                }
                else
                {
                    return false;
                }

            }
            catch (Exception ex)
            {
                // Errors are only written to the console, so the user sees no message and login
                // continues with Enhanced false.
                Console.WriteLine("Error calling API: " + ex.Message);

                return false;
            }
        }

    }
}
