/*
 * Hosts a web app inside a full-page web view and acts as its native bridge. The constructor
 * builds a launch address carrying platform, OS version, app version, manufacturer, model and
 * idiom. It also registers InvokeMethodFromWebsite, so the page can post method/data string pairs
 * that are routed to native features such as biometric login, barcode scanning, launching other
 * apps, sharing, keep-screen-on and safe-area colour. Results go back the other way by injecting
 * calls on the page's WebApp object. The back button, connectivity changes and the document upload
 * buttons also talk to the page through that object, and a few fields carry state between these
 * calls.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Plugin.Media;
using Plugin.Media.Abstractions;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using AlviNo.Classes;
using AlviNo.Controls;


namespace AlviNo
{
    // Learn more about making custom code visible in the Xamarin.Forms previewer
    // by visiting https://aka.ms/xamarinforms-previewer
    [DesignTimeVisible(false)]
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class IOSMainPage : ContentPage
    {
        #region "Members"

        /// <summary>
        /// Exit state for the back button. DFN_NULL means the page has not yet reported being on a
        /// deeper screen, so a back press may close the app. DFN_STAY means back presses navigate
        /// inside the web view unless the page explicitly answers "true".
        /// </summary>
        private const int DFN_NULL = 0;
        private const int DFN_STAY = 1;

        /// <summary>
        /// Last keep-screen-on value received from the page, lowercased. It starts empty, so the
        /// first non-empty setautosleepmode request is always applied, and repeated identical
        /// requests skip the platform service.
        /// </summary>
        private string sglbSetAutoSleepMode = "";
        /// <summary>
        /// Text of the most recent barcode scan; it is cleared before each scan request and filled
        /// by the scanner's result handler.
        /// </summary>
        private string glbBarcode = "";
        /// <summary>
        /// App version with ".0" appended in the constructor, e.g. "2.3" becomes "2.3.0". It is
        /// sent to the page on the first bridge call and then emptied, so it is reported only once.
        /// </summary>
        private string currentVersionString = "";
        /// <summary>
        /// Path and query string of the launch address, built in the constructor and appended to
        /// glbURI.
        /// </summary>
        private string sparam = "";
        private bool bOnlyOneTime = false;
        private bool bIsOpenApp = false;

        /// <summary>
        /// Starts at DFN_NULL and is only ever set to DFN_STAY in this class. Once the page reports
        /// that it has moved off its start screen, the back button no longer closes the app by
        /// default.
        /// </summary>
        private int iCanExit = DFN_NULL;

        /// <summary>
        /// Base address for both the launch page and shared bet links; a shared link is this value
        /// followed by the relative url sent by the page.
        /// </summary>
        private string glbURI = "https://portal.example/";
        
        #endregion

        /// <summary>
        /// Sets the page up hidden behind a loading state, composes the launch URL from device
        /// data, and wires the web view's navigation events and the JavaScript bridge.
        /// </summary>
        public IOSMainPage()
        {
            InitializeComponent();

            // Every connectivity change re-reports the current network state to the page.
            Connectivity.ConnectivityChanged += Connectivity_ConnectivityChanged;
            // Stays hidden until the first Navigated or LoadingFinished event, so a half-loaded
            // page is never shown.
            webViewElement.IsVisible = false;
            Title = "Syvanor";

            slBottom.IsVisible = false;
            imgAnim.IsVisible = false;

            // Before getting info:
            var displayInfo = DeviceDisplay.MainDisplayInfo;
            var model = DeviceInfo.Model; //"Pixel 3 XL"
            var manufacturer = DeviceInfo.Manufacturer; //"Google"
            var name = DeviceInfo.Name; //"My Android Phone"
            var versionString = DeviceInfo.VersionString; //"9"
            var platform = DeviceInfo.Platform; //Android or iOS
            var idiom = DeviceInfo.Idiom;
            var devicetype = DeviceInfo.DeviceType;
            var appVersion = VersionTracking.CurrentVersion;
            currentVersionString = AppInfo.VersionString + ".0";
            var appbuild = AppInfo.PackageName;


            // Free-text values are URL-encoded so spaces or symbols in device names cannot break
            // the query. The version is appended unencoded because it is built from the app's own
            // version, giving for example "&o=17.2&v=2.3.0".
            sparam = "/api/launch/mobileapp" + "?p=" + System.Net.WebUtility.UrlEncode(platform.ToString()) + "&o=" + System.Net.WebUtility.UrlEncode(versionString);
            sparam += "&v=" + currentVersionString + "&m=" + System.Net.WebUtility.UrlEncode(manufacturer) + "&d=" + System.Net.WebUtility.UrlEncode(model) + "&i=" + System.Net.WebUtility.UrlEncode(idiom.ToString());

            // Source and the custom Uri property both receive the same full address.
            webViewElement.Source = glbURI + sparam;
            webViewElement.Uri = glbURI + sparam;

            webViewElement.Navigating += webViewElement_Navigating;
            webViewElement.Navigated += webViewElement_Navigated;
            // Every message the page posts to native code arrives in InvokeMethodFromWebsite as a
            // method name and a data string.
            webViewElement.RegisterAction(InvokeMethodFromWebsite);
        }

        /// <summary>
        /// Asks the platform tracking-transparency service for the current status and requests it
        /// when it is not granted. Either way, the resulting status ends up in HandleTracking.
        /// Failures show the exception text in an alert.
        /// </summary>
        private async void CheckAndRequestTrackingPermission()
        {
            try
            {
                // Check the current authorization status using the AppTrackingTransparencyService
                var appTrackingTransparencyService = DependencyService.Get<IAppTrackingTransparencyService>();
                var status = await appTrackingTransparencyService.CheckStatusAsync();

                if (status != PermissionStatus.Granted)
                {
                    // Display a custom prompt to the user (if necessary) and request authorization
                    await appTrackingTransparencyService.RequestAsync(async (s) => {
                        // The authorization state could be returned in the callback, so let's handle that
                        HandleTracking(s);

                    });
                }
                else
                {
                    HandleTracking(status);
                }
            }
            catch (Exception ex)
            {
                await DisplayAlert("Error", ex.ToString(), "error");
            }
        }

        private void HandleTracking(PermissionStatus status)
        {
        }

        private void webViewElement_LoadingStart(object sender, EventArgs e)
        {
        }
        
        /// <summary>
        /// Reveals the page once loading ends and paints both the web view and the surrounding grid
        /// black, which remains the colour until the page sends setsafeareacolor.
        /// </summary>
        private void webViewElement_LoadingFinished(object sender, EventArgs e)
        {
            imgAnim.IsVisible = false;
            webViewElement.IsVisible = true;

            webViewElement.BackgroundColor = Color.FromHex("#000");
            gridBack.BackgroundColor = Color.FromHex("#000");
        }

        /// <summary>
        /// Also reveals the web view, so it becomes visible after any completed navigation,
        /// whichever event fires first.
        /// </summary>
        private void webViewElement_Navigated(object sender, WebNavigatedEventArgs e)
        {
            imgAnim.IsVisible = false;
            webViewElement.IsVisible = true;
        }

        private void webViewElement_Navigating(object sender, WebNavigatingEventArgs e)
        {
        }

        /// <summary>
        /// Always returns true, so the system never handles the back press itself; the real
        /// decision is made asynchronously after asking the page.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                

                // The page decides through WebApp.getExitMobileApp(); a null result is treated as
                // an empty string so the comparisons below cannot fail.
                string stmp = await webViewElement.EvaluateJavaScriptAsync("WebApp.getExitMobileApp()");
                stmp = stmp == null ? "" : stmp;
                // Closes the app when the page answers "true" in any case. It also closes when
                // iCanExit is still DFN_NULL and the answer is anything but "false". Example:
                // right after launch, an answer of "" closes the app; after a navigationresult
                // other than "exit", the same "" answer goes back in the web view instead.
                if (stmp.ToLower() == "true" || (iCanExit == DFN_NULL && stmp.ToLower() != "false"))
                {
                    var closeApp = DependencyService.Get<ICloseApplication>();
                    closeApp?.closeApplication();
                }
                else
                {
                    // From here on, only an explicit "true" from the page closes the app.
                    iCanExit = DFN_STAY;
                    webViewElement.GoBack();
                }
            });
            return true;
        }

        /// <summary>
        /// The event arguments are read, but the decision uses the current
        /// Connectivity.NetworkAccess inside ShowNoInternetScreen.
        /// </summary>
        private void Connectivity_ConnectivityChanged(object sender, ConnectivityChangedEventArgs e)
        {
            var access = e.NetworkAccess;
            var profiles = e.ConnectionProfiles;
            ShowNoInternetScreen();
        }

        /// <summary>
        /// Tells the page "online" only when access is full Internet; any other level, such as
        /// local-only or constrained access, is reported as "offline". Errors are swallowed.
        /// </summary>
        private async void ShowNoInternetScreen()
        {
            try
            {
                var status = Connectivity.NetworkAccess;
                if (status != Xamarin.Essentials.NetworkAccess.Internet)
                {
                    string sconnectionStatus = "offline";

                    webViewElement.InjectJavascript("WebApp.setConnectionStatus('" + sconnectionStatus + "')");
                }
                else
                {
                    string sconnectionStatus = "online";
                    webViewElement.InjectJavascript("WebApp.setConnectionStatus('" + sconnectionStatus + "')");
                }
            }
            catch (Exception ex)
            {
                ex.ToString();
            }
        }

        /// <summary>
        /// Dispatcher for every message posted by the page. The whole body runs on the main thread
        /// because it touches views and injects JavaScript. Method names are compared lowercased,
        /// so "OpenApp" and "openapp" match. Unknown methods do nothing, and any exception thrown
        /// inside is caught and dropped.
        /// </summary>
        private async void InvokeMethodFromWebsite(string method,string data)
        {
            try
            {
                await Device.InvokeOnMainThreadAsync(async () =>
                {
                    // The stored login GUID is read on every call, even for methods that do not
                    // use it.
                    string sguid = await Utils.GetGuid();

                    // The one-time app version report rides on the first message the page sends,
                    // after which currentVersionString is emptied.
                    if (currentVersionString != "")
                    {
                        webViewElement.InjectJavascript("WebApp.setMobileAppVersion('" + currentVersionString + "');");
                        
                        currentVersionString = "";
                    }
                    
                    if (method.ToLower() == "loginresult")
                    {

                        // These values are status words, not identifiers. Any other non-empty data
                        // is stored as the GUID later used for biometric login and for
                        // ismobileappuserverified.
                        if (data == "" || data.ToLower() == "success" || data.ToLower() == "error")
                        {
                            return;
                        }
                        await Utils.StoreGuid(data);
                    }
                    else if (method.ToLower() == "loginstatus")
                    {

                    }
                    else if (method.ToLower() == "loginwithbiometrics")
                    {
                        // On successful biometrics, ShowBiometrics logs the page in with the
                        // stored GUID.
                        await ShowBiometrics(sguid);
                    }
                    else if (method.ToLower() == "openapp")
                    {
                        // OpenApp's bool prints as "True" or "False", hence the lowercase
                        // comparison with "false".
                        string ssresult = (await OpenApp(data)).ToString();
                        if (ssresult.ToLower() == "false")
                        {
                            string[] uriParts = data.Split(':');

                            string snotfound = "notFound"; //"Not installed";

                            webViewElement.InjectJavascript("WebApp.openAppError(" + System.Text.Json.JsonSerializer.Serialize(uriParts[0]) + ",'" + snotfound + "')");

                        }
                        else
                        {
                            bIsOpenApp = true;
                        }
                    }
                    else if (method.ToLower() == "ismobileappuserverified")
                    {
                        // Login from the app is only offered once a GUID has been stored by an
                        // earlier loginresult.
                        if (sguid.Length > 0)
                        {
                            webViewElement.InjectJavascript("WebApp.enableMobileAppLogin()");
                        }
                    }
                    else if (method.ToLower() == "scanbetslipcode")
                    {
                        // Cleared first so an aborted scan does not leave the previous code in
                        // place.
                        glbBarcode = "";
                        await Scanner();

                    }
                    else if (method.ToLower() == "navigationresult")
                    {
                        // Any navigation result except "exit" means the page is not at its root,
                        // so back presses should navigate rather than close.
                        if (data.ToLower() != "exit")
                        {
                            iCanExit = DFN_STAY;
                        }
                    }
                    else if (method.ToLower() == "startkycwizard")
                    {
                        // Shows the bottom panel, which the upload, take-picture and cancel
                        // handlers hide again.
                        slBottom.IsVisible = true;
                    }
                    else if (method.ToLower() == "openurl" || method.ToLower() == "openbrowser")
                    {
                        await OpenURL(data);  
                    }
                    else if (method.ToLower() == "setautosleepmode")
                    {
                        // The mapping is inverted. Data "true" means the page allows auto sleep,
                        // so the screen is not kept on; any other value keeps it on.
                        bool bKeepScreenOn = true;
                        if (data.ToLower() == "true")
                        {
                            bKeepScreenOn = false;
                        }
                        // The platform service is called only when the requested mode differs from
                        // the last one applied.
                        if (sglbSetAutoSleepMode != data.ToLower())// Keep Screen On or Off
                        {
                            sglbSetAutoSleepMode = data.ToLower();

                            var keepScreenOn = DependencyService.Get<IKeepScreenOn>();
                            keepScreenOn?.keepScreenOn(bKeepScreenOn);
                        }
                    }
                    else if (method.ToLower() == "sharebet")
                    {
                        // The data is a JSON object deserialized into MainPage.ShareBet. Its url
                        // is relative and is prefixed with glbURI before being shared with its
                        // title. Malformed JSON throws and is swallowed by the outer catch.
                        MainPage.ShareBet oshareBet = System.Text.Json.JsonSerializer.Deserialize<MainPage.ShareBet>(data);
                        string sbetURL = glbURI + oshareBet.url;
                        await ShareUri(sbetURL, oshareBet.title);
                    }
                    else if (method.ToLower() == "setsafeareacolor")
                    {
                        // The lowercased hex string is passed to SetSafeAreaColor.
                        SetSafeAreaColor(data.ToLower());
                    }

                });
            }
            catch (Exception ex)
            {
                ex.ToString();
            }
        }

        public async Task ShareText(string text)
        {
            await Share.RequestAsync(new ShareTextRequest
            {
                Text = text,
                Title = "Share Text"
            });
        }
        /// <summary>
        /// Opens the system share sheet with a link and a title.
        /// </summary>
        public async Task ShareUri(string uri,string title)
        {
            await Share.RequestAsync(new ShareTextRequest
            {
                Uri = uri,
                Title = title
            });
        }

        /// <summary>
        /// Opens the address in the system's preferred browser; launch failures are swallowed.
        /// </summary>
        private async Task OpenURL(string surl)
        {
            try
            {
                await Browser.OpenAsync(surl, BrowserLaunchMode.SystemPreferred);
            }
            catch (Exception ex)
            {
                ex.ToString();
            }
        }

        /// <summary>
        /// Applies the same colour to the grid behind the web view and to the web view itself, so
        /// the area around the page matches it. An exception from an unparseable colour string is
        /// swallowed.
        /// </summary>
        private void SetSafeAreaColor(string color)
        {
            try
            {
                gridBack.BackgroundColor = Color.FromHex(color);
                webViewElement.BackgroundColor = Color.FromHex(color);
            }
            catch(Exception ex)
            {
                ex.ToString();
            }
        }

        /// <summary>
        /// Delegates to the shared helper on MainPage; callers abandon their action when it returns
        /// false.
        /// </summary>
        private Task<bool> RequestCameraAndGalleryPermissions() => MainPage.RequestCameraAndGalleryPermissions();

        /// <summary>
        /// Checks storage-write permission and requests it once if it is not granted. If the
        /// request is also refused, it alerts the user and returns false.
        /// </summary>
        private async Task<bool> RequestStoragePermissionAsync()
        {
            var status = await Permissions.CheckStatusAsync<Permissions.StorageWrite>();
            if (status != PermissionStatus.Granted)
            {
                status = await Permissions.RequestAsync<Permissions.StorageWrite>();
                if (status != PermissionStatus.Granted)
                {
                    await DisplayAlert("Permission Required", "To update the application the app needs storage permission.", "OK");
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Same dispatch as InvokeMethodFromWebsite for a subset of methods, without the version
        /// report, openurl, sleep mode, sharing or safe-area handling.
        /// </summary>
        private void InvokeMethodFromWebsiteold(string method, string data)
        {
            try
            {
                Device.InvokeOnMainThreadAsync(async () =>
                {

                    string sguid = await Utils.GetGuid();
                    if (method.ToLower() == "loginresult")
                    {
                        
                        if (data == "" || data.ToLower() == "success" || data.ToLower() == "error")
                        {
                            return;
                        }
                        await Utils.StoreGuid(data);
                    }
                    else if (method.ToLower() == "loginstatus")
                    {

                    }
                    else if (method.ToLower() == "loginwithbiometrics")
                    {
                        await ShowBiometrics(sguid);
                    }
                    else if (method.ToLower() == "openapp")
                    {
                        string ssresult = (await OpenApp(data)).ToString();
                        if (ssresult.ToLower() == "false")
                        {
                            string[] uriParts = data.Split(':');

                            string snotfound = "notFound"; //"Not installed";

                            webViewElement.InjectJavascript("WebApp.openAppError(" + System.Text.Json.JsonSerializer.Serialize(uriParts[0]) + ",'" + snotfound + "')");

                        }
                    }
                    else if (method.ToLower() == "ismobileappuserverified")
                    {
                        if (sguid.Length > 0)
                        {
                            webViewElement.InjectJavascript("WebApp.enableMobileAppLogin()");
                        }
                    }
                    else if (method.ToLower() == "scanbetslipcode")
                    {
                        glbBarcode = "";
                        await Scanner();

                    }
                    else if (method.ToLower() == "navigationresult")
                    {
                        if (data.ToLower() != "exit")
                        {
                            iCanExit = DFN_STAY;
                        }
                    }
                    else if (method.ToLower() == "startkycwizard")
                    {
                        slBottom.IsVisible = true;
                    }
                });
            }
            catch (Exception ex)
            {
                ex.ToString();
            }
        }

        /// <summary>
        /// Opens a full-screen barcode scanner after camera checks and returns as soon as the
        /// scanner page is pushed. The scanned code reaches the page later, through the
        /// OnScanResult handler.
        /// </summary>
        public async Task Scanner()
        {
            await Permissions.CheckStatusAsync<Permissions.Camera>();
            if (!CrossMedia.Current.IsCameraAvailable || !CrossMedia.Current.IsTakePhotoSupported)
            {
                await DisplayAlert("No Camera", ":( No camera avaialble.", "OK");
                return;
            }
            else
            {
                bool pRet = await RequestCameraAndGalleryPermissions();
                if (!pRet)
                    return;
            }
            var ScannerPage = new ZXing.Net.Mobile.Forms.ZXingScannerPage();
            ScannerPage.OnScanResult += (result) =>
            {

                // Stops scanning so no further results are raised while the scanner page is being
                // closed.
                ScannerPage.IsScanning = false;

                // Navigation, alerts and script injection are marshalled onto the main thread.
                Device.BeginInvokeOnMainThread(() =>
                {
                    Navigation.PopAsync();
                    glbBarcode = result.Text;
                    if (glbBarcode == "")
                    {
                        DisplayAlert("Scanner", "No barcode scanned!", "OK");
                    }
                    else
                    {
                        // The code is JSON-serialized so that quotes or backslashes in it still
                        // form a valid JavaScript string literal.
                        webViewElement.InjectJavascript("WebApp.checkBetslipCode(" + System.Text.Json.JsonSerializer.Serialize(glbBarcode) + ")");
                    }
                });
            };
            await Navigation.PushAsync(ScannerPage);
        }

        /// <summary>
        /// Checks that biometrics are available, prompts the user, and on success logs the page in
        /// with the given GUID. Every path returns an empty string, and failures are reported
        /// through alerts.
        /// </summary>
        public async Task<string> ShowBiometrics(string sguid)
        {
            try
            {
                bool available = await Plugin.Fingerprint.CrossFingerprint.Current.IsAvailableAsync(false);
                if (!available)
                {
                    await DisplayAlert("Error", "Biometric authentication is not available or is not configured.", "OK");
                    return "";
                }
                var dialogConfig = new Plugin.Fingerprint.Abstractions.AuthenticationRequestConfiguration("Authentication", "Authenticate access to your personal data");
                
                // This is where the user's biometric two-factor authentication is requested.
                var authResult = await Plugin.Fingerprint.CrossFingerprint.Current.AuthenticateAsync(dialogConfig);

                if (authResult.Authenticated)
                {
                    // sguid is JSON-serialized to form a JavaScript string argument.
                    webViewElement.InjectJavascript("WebApp.loginFromApp(" + System.Text.Json.JsonSerializer.Serialize(sguid) + ")");
                    return "";
                }
                else
                {
                    await DisplayAlert("Error", "Authentication failed", "OK");
                    return "";
                }
            }
            catch (Exception ex)
            {
                await DisplayAlert("Error", "Authentication failed:" + ex.ToString(), "OK");
                return "";
            }
        }

        /// <summary>
        /// Queries login state through both the AngularApp and WebApp objects, discarding the
        /// answers, and then logs in with the stored GUID.
        /// </summary>
        private async void sendToWebViewButton_Clicked(object sender, EventArgs e)
        {
            string sguid = await Utils.GetGuid();
            await webViewElement.EvaluateJavaScriptAsync("AngularApp.isUserLogged()");
            await webViewElement.EvaluateJavaScriptAsync("WebApp.isUserLogged()");

            await webViewElement.EvaluateJavaScriptAsync("WebApp.loginFromApp(" + System.Text.Json.JsonSerializer.Serialize(sguid) + ")");
        }

        /// <summary>
        /// Opens a chat for the given number with a prefilled message. It returns true even when
        /// the app is not installed (that case is only logged) and false only when an exception is
        /// thrown.
        /// </summary>
        public async Task<bool> OpenWhatsApp(string phoneNumber)
        {
            try
            {
                // Check if the WhatsApp app is supported on the device
                if (await Launcher.CanOpenAsync("whatsapp://"))
                {
                    string messageText = "&text=" + "Hello! I'm calling regarding " + phoneNumber + ".";

                    // Construct the WhatsApp API URL with the phone number and optional message parameters
                    string url = $"whatsapp://send?phone={phoneNumber}" + messageText;

                    // Open the WhatsApp app with the constructed URL
                    await Launcher.OpenAsync(new Uri(url));
                }
                else
                {
                    Console.WriteLine("WhatsApp is not supported on this device.");
                }
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine("An error occurred: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Returns true whether or not the app could be opened; exceptions are not caught here.
        /// </summary>
        public async Task<bool> OpenViber(string stel)
        {
            // Check if the Viber app is supported on the device
            if (await Launcher.CanOpenAsync("viber://"))
            {
                // Construct the Viber API URL with the phone number parameter
                string url = $"viber://add?number={stel}";

                // Open the Viber app with the constructed URL
                await Launcher.OpenAsync(new Uri(url));
            }
            else
            {
                Console.WriteLine("Viber is not supported on this device.");
            }
            return true;
        }

        /// <summary>
        /// Launches the URI sent by the page and returns false when nothing can handle it or the
        /// launch throws. CanOpenAsync tests the URI as received, and only afterwards are
        /// per-scheme adjustments applied.
        /// </summary>
        public async Task<bool> OpenApp(string sapp)
        {
            bool bret = true;
            try
            {
                if (await Launcher.CanOpenAsync(sapp))
                {
                    if (sapp.IndexOf("viber://") >= 0)
                    {
                        sapp = sapp.Replace("+", "%2B");
                    }
                    else if (sapp.IndexOf("skype:") >= 0)
                    {
                        // Spaces are percent-encoded so the string forms a valid URI.
                        sapp = sapp.Replace(" ", "%20");
                    }
                    else if(sapp.IndexOf("skash:") >= 0)
                    {
                        sapp = System.Net.WebUtility.UrlDecode(sapp);
                        sapp = sapp.Replace("skash://", "skashpay://");
                    }
                    await Launcher.OpenAsync(sapp);
                }
                else
                {
                    bret = false;
                }
            }
            catch (Exception)
            {
                bret = false;
            }
             return bret;
        }

        /// <summary>
        /// Launches without any scheme adjustments and returns false on the same failures as
        /// OpenApp.
        /// </summary>
        public async Task<bool> OpenAppOld(string sapp)
        {
            bool bret = true;
            try
            {
                if (await Launcher.CanOpenAsync(sapp))
                {
                    await Launcher.OpenAsync(sapp);
                }
                else
                {
                    bret = false;
                }
            }
            catch (Exception)
            {
                bret = false;
            }
            return bret;
        }

        /// <summary>
        /// Shows the last cached location, or a message when none is known; errors appear in an
        /// alert.
        /// </summary>
        private async void GetLastKnownLocationButtonOnClicked(object sender, EventArgs e)
        {
            try
            {
                var location = await Geolocation.GetLastKnownLocationAsync();

                await DisplayAlert("Geolocation", location != null ?
                    $"Latitude: {location.Latitude} Longitude: {location.Longitude}" :
                    "Your last known location is currently unknown.", "Ok");
            }
            catch (Exception ex)
            {
                await DisplayAlert("Geolocation", $"Something went wrong: {ex}", "Ok");
            }
        }

        /// <summary>
        /// Lets the user pick a photo, previews it in imgID, and sends it to the page as Base64
        /// with document type "other". The outer finally re-enables the button on every path,
        /// including early returns and errors.
        /// </summary>
        private async void btnUpload_Clicked(object sender, EventArgs e)
        {

            (sender as Button).IsEnabled = false;
            try
            {
                try
                {

                    string sfilename = "";
                    if (!CrossMedia.Current.IsPickPhotoSupported)
                    {
                        await DisplayAlert("Photos Not Supported", "Sorry! Permission not granted to photos.", "OK");
                        (sender as Button).IsEnabled = true;
                        return;
                    }
                    bool pRet = await RequestCameraAndGalleryPermissions();
                    if(!pRet)
                        return;

                    var file = await CrossMedia.Current.PickPhotoAsync(new PickMediaOptions
                    {
                        PhotoSize = PhotoSize.Medium,
                    });

                    if (file == null)
                    {
                        (sender as Button).IsEnabled = true;
                        return;
                    }

                    // The file name is the last '/' segment of the picked file's path, e.g.
                    // ".../IMG_0001.jpg" gives "IMG_0001.jpg".
                    string[] spath = file.Path.Split('/');
                    if (spath.Length > 0)
                    {
                        sfilename = spath[spath.Length - 1];
                    }
                    else
                    {
                        sfilename = "photo-" + DateTime.Now.Ticks + ".jpg";
                    }

                    // The stream factory lets the image source reopen the picked file each time it
                    // is read.
                    var imageSource = ImageSource.FromStream(() =>
                    {
                        return file.GetStream();
                    });

                    if (imageSource != null)
                    {
                        imgID.Source = imageSource;
                    }
                    // The bytes are read back from imgID.Source, the stream source just assigned;
                    // if that conversion fails, an empty array results and an empty Base64 string
                    // is sent.
                    byte[] output = ImageSourceToByteArray(imgID.Source);

                    string simgContents = Convert.ToBase64String(output);

                    string stypeofdoc = "other";

                    // The file name is JSON-serialized. Base64 text contains only letters, digits,
                    // '+', '/' and '=', so single quotes around it form a valid literal.
                    webViewElement.InjectJavascript("WebApp.uploadUserDocuments('" + stypeofdoc + "'," + System.Text.Json.JsonSerializer.Serialize(sfilename) + ",'" + simgContents + "')");

                    // Hides the upload panel once the document has been handed to the page.
                    slBottom.IsVisible = false;

                }
                catch (Exception ex)
                {
                    ex.ToString();
                }

            }
            finally
            {
                (sender as Button).IsEnabled = true;
            }

        }

       

        /// <summary>
        /// Reads a StreamImageSource into a byte array synchronously, by blocking on its stream
        /// task. Any other source type, or a read error, yields an empty array.
        /// </summary>
        byte[] ImageSourceToByteArray(ImageSource source)
        {
            
            var imageBytes = new byte[0];

            try
            {
                var streamImageSource = (StreamImageSource)source;
                var cancellationToken = System.Threading.CancellationToken.None;
                using (var imageStream = streamImageSource.Stream(cancellationToken).Result)
                using (var memoryStream = new MemoryStream())
                {
                    imageStream.CopyTo(memoryStream);
                    imageBytes = memoryStream.ToArray();
                }
                
            }
            catch (Exception)
            {
            }

            return imageBytes;
        }
        
        byte[] ConvertToBytes(Stream stream)
        {
            // Copies the stream in 16 KiB chunks until Read returns 0; e.g. a 40,000-byte stream
            // is read as 16,384 + 16,384 + 7,232 bytes.
            byte[] buffer = new byte[16 * 1024];
            using (MemoryStream ms = new MemoryStream())
            {
                int read;
                while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    ms.Write(buffer, 0, read);
                }
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Takes a photo with the front camera, previews it, and uploads it to the page as Base64
        /// named "photo-&lt;ticks&gt;.jpg". The finally block re-enables the button on every path.
        /// </summary>
        private async void btnTakePicture_Clicked(object sender, EventArgs e)
        {
            (sender as Button).IsEnabled = false;
            try
            {
                try
                {
                    await Permissions.CheckStatusAsync<Permissions.Camera>();

                    if (!CrossMedia.Current.IsCameraAvailable || !CrossMedia.Current.IsTakePhotoSupported)
                    {

                        await DisplayAlert("No Camera", ":( No camera avaialble.", "OK");
                        (sender as Button).IsEnabled = true;
                        return;
                    }
                    else
                    {
                        bool pRet = await RequestCameraAndGalleryPermissions();
                        if (!pRet)
                            return;
                    }

                    // Take Photo
                    var file = await CrossMedia.Current.TakePhotoAsync(new StoreCameraMediaOptions
                    {
                        Directory = "Test",
                        SaveToAlbum = true,
                        CompressionQuality = 75,
                        CustomPhotoSize = 50,
                        PhotoSize = PhotoSize.Full,
                        MaxWidthHeight = 2000,
                        DefaultCamera = CameraDevice.Front
                    });
                    if (file == null)
                    {
                        (sender as Button).IsEnabled = true;
                        return;
                    }

                    file.GetStream().Dispose();
                    
                    byte[] photo;
                    string simgContents = "";


                    // Copies the photo into memory and then disposes the media file; the same
                    // bytes feed both the Base64 upload and the preview.
                    using (var memoryStream = new MemoryStream())
                    {
                        using (var stream = file.GetStream())
                            stream.CopyTo(memoryStream);
                        file.Dispose();
                        photo = memoryStream.ToArray();
                        simgContents = Convert.ToBase64String(photo);
                    }

                    // Each read of the image source gets a fresh MemoryStream over the same bytes,
                    // since a stream can be consumed only once.
                    imgID.Source = ImageSource.FromStream(() =>
                    {
                        return new MemoryStream(photo);
                    });

                    string stypeofdoc = "other";
                    // DateTime.Now.Ticks counts 100-nanosecond intervals, so successive shots get
                    // different names.
                    string sfilename = "photo-" + DateTime.Now.Ticks + ".jpg";
                    webViewElement.InjectJavascript("WebApp.uploadUserDocuments('" + stypeofdoc + "','" + sfilename + "','" + simgContents + "')");
                    slBottom.IsVisible = false;
                }
                catch (Exception ex)
                {
                    ex.ToString();
                }

            }
            finally
            {
                (sender as Button).IsEnabled = true;
            }

        }

        /// <summary>
        /// Performs the same chunked copy as ConvertToBytes, exposed as a static helper.
        /// </summary>
        public static byte[] ConvertStreamToBytes(Stream input)
        {
            byte[] buffer = new byte[16 * 1024];
            using (MemoryStream ms = new MemoryStream())
            {
                int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    ms.Write(buffer, 0, read);
                }
                return ms.ToArray();
            }
        }

        /// <summary>
        /// A vertical swipe in either direction reloads the web view; horizontal swipes are
        /// ignored.
        /// </summary>
        void SwipeGestureRecognizer_Swiped(System.Object sender, Xamarin.Forms.SwipedEventArgs e)
        {
            switch (e.Direction)
            {
                case SwipeDirection.Right:
                case SwipeDirection.Left:
                    break;
                case SwipeDirection.Up:
                    webViewElement.Reload();
                    break;
                case SwipeDirection.Down:
                    webViewElement.Reload();
                    break;
            }
        }

        /// <summary>
        /// Hides the upload panel without sending anything to the page.
        /// </summary>
        private void btnCancel_Clicked(object sender, EventArgs e)
        {
            slBottom.IsVisible = false;
        }

        private void webViewElement_OnJavaScriptInvoked(object sender, EventArgs e)
        {

        }
        
    }

}
