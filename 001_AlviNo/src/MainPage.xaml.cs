/*
 * Hosts a web application inside a HybridWebView and connects it to native device features. The
 * constructor builds a launch query from device and app details and registers
 * InvokeMethodFromWebsite as the bridge handler. On its first appearance the page either loads the
 * site or shows a local offline page that polls connectivity every second. Calls from the page
 * arrive as a method name plus a string payload and run on the main thread, driving biometric
 * login, barcode scanning, sharing, launching other apps and APK downloads. Replies go back by
 * calling WebApp functions, through InjectJavascript on iOS and EvaluateJavaScriptAsync elsewhere.
 */
using System;
using System.Linq;
using System.IO;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Input;
using System.Text.Json;

using Xamarin.Forms;
using System.Runtime.CompilerServices;
using Xamarin.Forms.Xaml;
using Xamarin.Essentials;

using ZXing;
using ZXing.Net.Mobile.Forms;
using AlviNo.Controls;
using System.Net;

using Plugin.Media;
using Plugin.Media.Abstractions;
using System.Threading;
using Plugin.Fingerprint;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using AlviNo.Classes;

namespace AlviNo
{
    [DesignTimeVisible(false)]
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MainPage : ContentPage
    {
        /// <summary>
        /// Payload for the sharebet call, filled by System.Text.Json from the page's data string.
        /// Property names are lower case because the default deserializer is case-sensitive, so
        /// they must match the JSON keys exactly.
        /// </summary>
        public class ShareBet
        {
            public string title { get; set; }
            public string text { get; set; }
            /// <summary>
            /// Relative path; the sharebet handler prefixes glbURI to it before sharing.
            /// </summary>
            public string url { get; set; }
        }

        /// <summary>
        /// Payload for downloadnewapp: title and version are joined with .apk to form the saved
        /// file name, and url is the download source.
        /// </summary>
        public class InstalledNewApp
        {
            public string title { get; set; }
            public string version { get; set; }
            public string url { get; set; }
        }

        public class NetworkStatusChangedMessage
        {
            public bool IsConnected { get; set; }
        }

        /// <summary>
        /// View model for a refresh control bound to a HybridWebView. RefreshCommand reloads the
        /// view and then clears IsRefreshing; the setter raises PropertyChanged only on a real
        /// change, which tells a bound control that the refresh has ended.
        /// </summary>
        public class RefreshViewVM : INotifyPropertyChanged
        {
            private bool isRefreshing;
            private HybridWebView _webView;

            public RefreshViewVM(HybridWebView webView)
            {
                _webView = webView;
                RefreshCommand = new Command(RefreshWebView);
            }

            public bool IsRefreshing
            {
                get => isRefreshing;
                set
                {
                    if (isRefreshing != value)
                    {
                        isRefreshing = value;
                        OnPropertyChanged(nameof(IsRefreshing));
                    }
                }
            }

            public ICommand RefreshCommand { get; private set; }

            /// <summary>
            /// The reload is only requested, and IsRefreshing is reset at once, without waiting for
            /// the page to finish loading.
            /// </summary>
            private void RefreshWebView()
            {
                _webView.Reload();
                IsRefreshing = false;
            }

            public event PropertyChangedEventHandler PropertyChanged;

            protected virtual void OnPropertyChanged(string propertyName)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Back-button states. DFN_NULL lets back close the app unless the page answers false;
        /// DFN_STAY makes back navigate the web view instead. Once set to DFN_STAY, nothing in this
        /// class sets it back.
        /// </summary>
        const int DFN_NULL = 0;
        const int DFN_STAY = 1;
        int iCanExit = DFN_NULL;

        /// <summary>
        /// Makes downloadnewapp run at most once per page instance. It is set only after storage
        /// permission is granted, so a refused permission lets the page ask again.
        /// </summary>
        bool bOnlyOneTime = false;

        /// <summary>
        /// Set when an openapp launch succeeds and cleared in webViewElement_LoadingFinished.
        /// </summary>
        bool bIsOpenApp = false;

        /// <summary>
        /// Last scanned barcode text; emptied when a scan starts and overwritten by the scan
        /// result.
        /// </summary>
        string glbBarcode = "";
        /// <summary>
        /// Last setautosleepmode value, lower-cased, kept so that a repeated value skips the
        /// platform call.
        /// </summary>
        string sglbSetAutoSleepMode = "";
        /// <summary>
        /// Site root; the launch query and the relative paths of shared bets are appended to it.
        /// </summary>
        string glbURI = "https://peldato.com.cy";

        /// <summary>
        /// App version with ".0" appended. It is sent to the page on the first bridge call and then
        /// emptied, so it is sent only once.
        /// </summary>
        string currentVersionString= "";
        /// <summary>
        /// Launch path and query string that LoadUrl appends to glbURI.
        /// </summary>
        string sparam = "";

        /// <summary>
        /// Prepares state only. The web view stays hidden behind imgAnim, and nothing is loaded
        /// here; loading starts from OnAppearing through ShowFirstTimeScreen.
        /// </summary>
        public MainPage()
        {
            InitializeComponent();

            // Every later connectivity change reports online or offline to the loaded page through
            // ShowNoInternetScreen.
            Connectivity.ConnectivityChanged += Connectivity_ConnectivityChanged;
            webViewElement.IsVisible = false;
            Title = "Syvanor";
            slBottom.IsVisible = false;
            imgAnim.IsVisible = true;

            var display = DeviceDisplay.MainDisplayInfo;
            var model = DeviceInfo.Model;
            var manufacturer = DeviceInfo.Manufacturer;
            var device_name = DeviceInfo.Name;
            var version = DeviceInfo.VersionString;
            var platform = DeviceInfo.Platform;
            var idiom = DeviceInfo.Idiom;
            var devicetype = DeviceInfo.DeviceType;
            var vt_version = VersionTracking.CurrentVersion;
            // Example: an AppInfo.VersionString of 2.3 becomes 2.3.0.
            currentVersionString = AppInfo.VersionString + ".0";

            var packageName = AppInfo.PackageName;

            // Device values are URL-encoded into the query. Example: platform Android, OS 13 and
            // version 2.3.0 start the query as ?p=Android&o=13&v=2.3.0, followed by manufacturer,
            // model and idiom.
            sparam = "/api/launch/mobileapp?p=" + WebUtility.UrlEncode(platform.ToString()) + "&o=" + WebUtility.UrlEncode(version);
            sparam += "&v=" + currentVersionString + "&m=" + WebUtility.UrlEncode(manufacturer) + "&d=" + WebUtility.UrlEncode(model) + "&i=" + WebUtility.UrlEncode(idiom.ToString());

            // The hybrid view calls InvokeMethodFromWebsite with a method name and a data string
            // for each message from the page.
            webViewElement.RegisterAction(InvokeMethodFromWebsite);
        }
        protected override void OnDisappearing()
        {
            base.OnDisappearing();
        }

        /// <summary>
        /// Points both Source and Uri at the site plus the launch query. On iOS it also attaches
        /// Navigating and Navigated, so the loading image shows during each navigation and hides
        /// afterwards. Platforms other than iOS and Android load nothing.
        /// </summary>
        private void LoadUrl()
        {
            // Code für iOS...
            if (Device.RuntimePlatform == "iOS")
            {
                webViewElement.Source = glbURI + sparam;
                webViewElement.Uri = glbURI + sparam;

                webViewElement.Navigating += webViewElement_Navigating;
                webViewElement.Navigated += webViewElement_Navigated;
            }
            // Code für Android...
            else if (Device.RuntimePlatform == "Android")
            {
                webViewElement.Source = glbURI + sparam;
                webViewElement.Uri = glbURI + sparam;
            }
        }

        /// <summary>
        /// The first-time flag is static in clsFirstTime and is cleared right after use.
        /// Reappearing later, for example when the scanner page pops, therefore does not reload the
        /// site.
        /// </summary>
        protected override async void OnAppearing()
        {
            base.OnAppearing();

            if (Classes.clsFirstTime.isFirstTime)
            {
                ShowFirstTimeScreen();
                Classes.clsFirstTime.isFirstTime = false;
            }

            if (Device.RuntimePlatform == "iOS")
            {
                // On iOS the web view is inset by the safe area so page content is not drawn under
                // system areas. The insets are read again on each appearance.
                webViewElement.Margin=(Thickness)this.On<iOS>().SafeAreaInsets();
            }
        }

        /// <summary>
        /// Without internet, it shows the bundled nointernet.html, binds a MainPageVM so a refresh
        /// can act on the web view, and polls connectivity every second. When internet returns, the
        /// timer loads the site, shows the web view and stops. With internet at the start, it loads
        /// the site at once.
        /// </summary>
        private async void ShowFirstTimeScreen()
        {
            NetworkAccess currentNA = Connectivity.NetworkAccess;
            bool shownointernet = false;
            if (currentNA != NetworkAccess.Internet)
            {
                shownointernet = true;
            }

            if (shownointernet)
            {
                // If no IBaseUrl implementation is registered, the null-conditional yields null
                // and Path.Combine throws ArgumentNullException.
                string filePath = Path.Combine(DependencyService.Get<IBaseUrl>()?.GetBaseUrl(), "nointernet.html");
                webViewElement.Source = filePath;

                this.BindingContext = new MainPageVM(this.webViewElement);
                refreshViewID.IsEnabled = true;

                // Device.StartTimer runs the callback on the main thread, so the UI changes inside
                // it are allowed. Returning true keeps the one-second poll going, and returning
                // false ends it.
                Device.StartTimer(TimeSpan.FromSeconds(1), () =>
                {
                    currentNA = Connectivity.NetworkAccess;
                    shownointernet = false;
                    if (currentNA == NetworkAccess.Internet)
                    {
                        // Internet available with right URL
                        LoadUrl();
                        imgAnim.IsVisible = false;
                        webViewElement.IsVisible = true;
                        // Refresh is turned off again once the real site replaces the offline
                        // page.
                        refreshViewID.IsEnabled = false;
                        return false;
                    }
                    return true;
                });
            }
            else
            {
                LoadUrl();
                imgAnim.IsVisible = false;
                webViewElement.IsVisible = true;
                refreshViewID.IsEnabled = false;
            }
        }

        /// <summary>
        /// Shows no screen despite its name. It tells the loaded page whether the device has
        /// internet by calling WebApp.setConnectionStatus with 'offline' or 'online'. Any exception
        /// is caught and discarded, so a failed call leaves the page unchanged.
        /// </summary>
        private async void ShowNoInternetScreen()
        {
            try
            {
                NetworkAccess currentNA = Connectivity.NetworkAccess;
                bool shownointernet = false;
                if (currentNA != NetworkAccess.Internet)
                {
                    shownointernet = true;
                }
                if (shownointernet){
                    string myValue = "offline";
                    if (Device.RuntimePlatform == "iOS")
                    {
                        webViewElement.InjectJavascript("WebApp.setConnectionStatus('" + myValue + "')");
                    }
                    else
                    {
                        await webViewElement.EvaluateJavaScriptAsync("WebApp.setConnectionStatus('" + myValue + "')");
                    }
                }
                else
                {
                    string myValue = "online";
                    if (Device.RuntimePlatform == "iOS")
                    {
                        webViewElement.InjectJavascript("WebApp.setConnectionStatus('" + myValue + "')");
                    }
                    else
                    {
                        await webViewElement.EvaluateJavaScriptAsync("WebApp.setConnectionStatus('" + myValue + "')");
                    }
                }
            }
            catch (Exception e)
            {
                e.ToString();
            }
        }

        /// <summary>
        /// The status is re-read from Connectivity.NetworkAccess inside ShowNoInternetScreen rather
        /// than taken from the event arguments.
        /// </summary>
        private void Connectivity_ConnectivityChanged(object sender, ConnectivityChangedEventArgs e)
        {
            var access = e.NetworkAccess;
            var profiles = e.ConnectionProfiles;
            ShowNoInternetScreen();
        }

        private void webViewElement_LoadingStart(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Whichever of LoadingFinished or Navigated fires, the web view ends up visible and the
        /// loading image hidden.
        /// </summary>
        private void webViewElement_LoadingFinished(object sender, EventArgs e)
        {
            webViewElement.IsVisible = true;
            imgAnim.IsVisible = false;
            bIsOpenApp = false;
        }

        private void webViewElement_Navigated(object sender, WebNavigatedEventArgs e)
        {
            webViewElement.IsVisible = true;
            imgAnim.IsVisible = false;
        }

        /// <summary>
        /// Paired with Navigated, which hides the image again; LoadUrl attaches both on iOS.
        /// </summary>
        private void webViewElement_Navigating(object sender, WebNavigatingEventArgs e)
        {
            imgAnim.IsVisible = true;
        }

        /// <summary>
        /// Always returns true, so the system never handles back itself; the decision runs
        /// asynchronously on the main thread. The page is asked through WebApp.getExitMobileApp.
        /// 'true' closes the app and 'false' goes back. Any other answer, null included (treated as
        /// empty), closes only while iCanExit is still DFN_NULL. Example: the first back press with
        /// an empty answer closes the app.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                string result = await this.webViewElement.EvaluateJavaScriptAsync("WebApp.getExitMobileApp()");
                result = result == null ? "" : result;
                if (result.ToLower() == "true" || (DFN_NULL == iCanExit && result.ToLower() != "false"))
                {
                    DependencyService.Get<ICloseApplication>()?.closeApplication();
                    return;
                }
                // After any back press that does not close the app, later unclear answers go back
                // instead of closing.
                iCanExit = DFN_STAY;
                this.webViewElement.GoBack();
            });
            return true;
        }

        /// <summary>
        /// Opens the platform share sheet with plain text and a fixed title.
        /// </summary>
        public async Task ShareText(string text)
        {
            await Share.RequestAsync(new ShareTextRequest
            {
                Text = text,
                Title = "Share Text"
            });
        }

        /// <summary>
        /// Used by sharebet to share a link with a title supplied by the caller.
        /// </summary>
        public async Task ShareUri(string uri, string title)
        {
            await Share.RequestAsync(new ShareTextRequest
            {
                Uri = uri,
                Title = title
            });
        }

        /// <summary>
        /// Checks write-storage permission and requests it only if it is not yet granted. A refusal
        /// shows an explaining alert and returns false. downloadnewapp waits on this result.
        /// </summary>
        private async Task<bool> RequestStoragePermissionAsync()
        {
            var status = await Permissions.CheckStatusAsync<Permissions.StorageWrite>();
            if (status != PermissionStatus.Granted)
            {
                var requestStatus = await Permissions.RequestAsync<Permissions.StorageWrite>();
                if (requestStatus == PermissionStatus.Granted)
                {
                    return true;
                }
                else
                {
                    await DisplayAlert("Permission Required", "To update the application the app needs storage permission.", "OK");
                    return false;
                }
            }
            else
            {
                return true;
            }
        }

        /// <summary>
        /// Only asks for storage permission; the result is not used.
        /// </summary>
        private async void RequestPermissionButton_Clicked(object sender, EventArgs e)
        {
            await RequestStoragePermissionAsync();
        }

        /// <summary>
        /// Entry point for bridge calls from the page. The work runs on the main thread because it
        /// touches the web view and other UI. Method names are lower-cased before comparing, so
        /// matching ignores case, and unknown names do nothing. Exceptions from the awaited
        /// main-thread work are caught and discarded.
        /// </summary>
        async void InvokeMethodFromWebsite(string method, string data)
        {
            try
            {
                await Device.InvokeOnMainThreadAsync(async () => {

                    // Fetched on every call; the biometric login and verification branches use it.
                    string sguid = await Utils.GetGuid();

                    // Runs once: the field is emptied afterwards, so later calls skip this block.
                    // Platforms other than iOS and Android clear it without sending anything.
                    if (currentVersionString != "")
                    {
                        if (Device.RuntimePlatform == "iOS")
                        {
                            string sCommand = "WebApp.setMobileAppVersion('" + currentVersionString + "');";
                            this.webViewElement.InjectJavascript(sCommand);
                        }
                        else if (Device.RuntimePlatform == "Android")
                        {
                            string sCommand = "WebApp.setMobileAppVersion('" + currentVersionString + "');";
                            // Not awaited; the returned value is discarded.
                            _ = this.webViewElement.EvaluateJavaScriptAsync(sCommand);
                        }
                        currentVersionString = "";
                    }

                    // loginresult stores the data as the login GUID unless it is empty or a status
                    // word, success or error, in any case. Null data throws on ToLower, and the
                    // outer catch ends the call.
                    if (method.ToLower() == "loginresult")
                    {
                        if (data != "" && data.ToLower() != "success" && data.ToLower() != "error")
                        {
                            await Classes.Utils.StoreGuid(data);
                        }
                    }
                    else if (method.ToLower() == "loginstatus")
                    {
                        //Do nothing here
                    }
                    else if (method.ToLower() == "loginwithbiometrics")
                    {
                        // The string it returns is always empty and is ignored here.
                        await this.ShowBiometrics(sguid);
                    }
                    else if (method.ToLower() == "openapp")
                    {
                        // On failure the page gets WebApp.openAppError with the text before the
                        // first colon and 'notFound'. Example: data tel:123 gives
                        // openAppError('tel','notFound').
                        if (!await this.OpenApp(data))
                        {
                            var uriParts = data.Split(':');
                            string snotfound = "notFound";
                            if (Device.RuntimePlatform == "iOS")
                            {
                                string sCommand = "WebApp.openAppError('" + uriParts[0] + "'" + ",'" + snotfound + "')";
                                this.webViewElement.InjectJavascript(sCommand);
                            }
                            else
                            {
                                string sCommand = "WebApp.openAppError('" + uriParts[0] + "'" + ",'" + snotfound + "')";
                                await this.webViewElement.EvaluateJavaScriptAsync(sCommand);
                            }
                        }
                        else
                        {
                            bIsOpenApp = true;
                        }
                    }
                    else if (method.ToLower() == "ismobileappuserverified")
                    {
                        // The page gets enableMobileAppLogin only when a GUID is stored; otherwise
                        // nothing is sent back.
                        if (sguid.Length > 0)
                        {
                            if (Device.RuntimePlatform == "iOS")
                            {
                                string sCommand = "WebApp.enableMobileAppLogin()";
                                this.webViewElement.InjectJavascript(sCommand);
                            }
                            else
                            {
                                string sCommand = "WebApp.enableMobileAppLogin()";
                                await this.webViewElement.EvaluateJavaScriptAsync(sCommand);
                            }
                        }

                    }
                    else if (method.ToLower() == "scanbetslipcode")
                    {
                        // The scan result reaches the page later through OnScanResult, not through
                        // this await.
                        glbBarcode = "";
                        await Scanner();
                    }
                    else if (method.ToLower() == "navigationresult")
                    {
                        // Any answer other than exit, in any case, makes the next back press
                        // navigate instead of closing; see OnBackButtonPressed.
                        if (data.ToLower() != "exit")
                            iCanExit = DFN_STAY;
                    }
                    else if (method.ToLower() == "startkycwizard")
                    {
                        // A successful photo upload, a taken photo or btnCancel hides slBottom
                        // again.
                        slBottom.IsVisible = true;
                    }
                    else if (method.ToLower() == "openurl" || method.ToLower() == "openbrowser")
                    {
                        // openurl and openbrowser behave the same.
                        await OpenURL(data);

                    }
                    else if (method.ToLower() == "downloadapk")
                    {
                        // Only opens the URL in an external browser.
                        await DownloadAPK(data);
                    }
                    else if (method.ToLower() == "setautosleepmode")
                    {
                        // Inverts the page's auto-sleep flag into a keep-screen-on flag: 'true'
                        // allows sleep (keep on is false), and any other value keeps the screen
                        // on.
                        bool bKeepScreenOn = true;
                        if (data.ToLower() == "true")
                            bKeepScreenOn = false;
                        // This return exits only the main-thread lambda. Example: two calls with
                        // "true" in a row skip the platform call the second time.
                        if (sglbSetAutoSleepMode == data.ToLower())
                            return;
                        sglbSetAutoSleepMode = data.ToLower();

                        var keepScreenOn = DependencyService.Get<IKeepScreenOn>();
                        keepScreenOn?.keepScreenOn(bKeepScreenOn);

                    }
                    else if (method.ToLower() == "sharebet")
                    {
                        // Expects a JSON object with title and url keys. Invalid JSON throws
                        // JsonException, which the outer catch handles. The text property is not
                        // shared.
                        var shareBet = System.Text.Json.JsonSerializer.Deserialize<ShareBet>(data);
                        string sUrl = glbURI + shareBet.url;
                        await this.ShareUri(sUrl, shareBet.title);

                    }
                    else if (method.ToLower() == "setsafeareacolor")
                    {
                        // The lower-cased data is passed to Color.FromHex, for example #1a2b3c.
                        this.SetSafeAreaColor(data.ToLower());
                    }
                    else if (method.ToLower() == "downloadnewapp")
                    {
                        // Only Android handles downloadnewapp. After storage permission is
                        // granted, it subscribes to AppStatus, tells the page the download
                        // started, and asks the IdownloadFile service to fetch the file.
                        if (Device.RuntimePlatform == "Android")
                        {
                            if (this.bOnlyOneTime)
                                return;
                            if(await RequestStoragePermissionAsync())
                            {
                                var obj = System.Text.Json.JsonSerializer.Deserialize<InstalledNewApp>(data);

                                this.bOnlyOneTime = true;

                                // The subscription and the download start run on a pool thread, so
                                // each web-view call inside is moved back with
                                // BeginInvokeOnMainThread.
                                _ = Task.Run(async () =>
                                {
                                    // AppStatus messages carry a string array of type and text.
                                    // Error0 and Error1 report failure to the page and show the
                                    // text in a Download App or Update App alert; any other type
                                    // reports finished.
                                    MessagingCenter.Subscribe<object, string[]>(this, "AppStatus", (sender, arg) => Device.BeginInvokeOnMainThread(() =>
                                    {
                                        string sType = arg[0];
                                        if (Device.RuntimePlatform == "Android")
                                        {
                                            if (sType == "Error0")
                                            {
                                                this.webViewElement.EvaluateJavaScriptAsync("WebApp.newAppDownload('failure')");
                                                Device.BeginInvokeOnMainThread(async () => { await DisplayAlert("Download App", arg[1], "OK"); });

                                            }
                                            else if (sType == "Error1")
                                            {
                                                this.webViewElement.EvaluateJavaScriptAsync("WebApp.newAppDownload('failure')");
                                                Device.BeginInvokeOnMainThread(async () => { await DisplayAlert("Update App", arg[1], "OK"); });

                                            }
                                            else
                                            {
                                                this.webViewElement.EvaluateJavaScriptAsync("WebApp.newAppDownload('finished')");
                                            }
                                        }
                                    }));

                                    if (Device.RuntimePlatform == "Android")
                                    {
                                        Device.BeginInvokeOnMainThread(() => this.webViewElement.EvaluateJavaScriptAsync("WebApp.newAppDownload('started')"));
                                    }

                                    string sPath = obj.url;
                                    // Example: title App and version 2.1 give the file name
                                    // App2.1.apk.
                                    string sFilename = obj.title + obj.version + ".apk";

                                    DependencyService.Get<IdownloadFile>()?.StartDownloadFile(sPath, sFilename);

                                });

                            }
                        }
                    }
                });

            }
            catch (Exception ex)
            {
                ex.ToString();
            }
        }

        /// <summary>
        /// Applies the same colour to gridBack and to the web view. Any exception, such as one from
        /// parsing the colour, is caught and discarded, and the colours stay as they were.
        /// </summary>
        private void SetSafeAreaColor(string color)
        {
            try
            {
                gridBack.BackgroundColor = Color.FromHex(color);
                webViewElement.BackgroundColor = Color.FromHex(color);

            }
            catch (Exception e)
            {
                e.ToString();
            }
        }


        /// <summary>
        /// Queues the URL with Android's DownloadManager, to be saved as app.apk in the public
        /// Downloads folder, listed in the downloads UI and announced by a notification when
        /// complete. The call returns once the request is queued, and the system service carries on
        /// the download.
        /// </summary>
        public void DownloadApkWithDownloadManager(string apkUrl)
        {
            var downloadManager = (Android.App.DownloadManager)Android.App.Application.Context.GetSystemService(Android.Content.Context.DownloadService);
            var request = new Android.App.DownloadManager.Request(Android.Net.Uri.Parse(apkUrl));

            request.SetDestinationInExternalPublicDir(Android.OS.Environment.DirectoryDownloads, "app.apk");
            request.AllowScanningByMediaScanner();
            request.SetNotificationVisibility(Android.App.DownloadVisibility.VisibleNotifyCompleted);
            request.SetVisibleInDownloadsUi(true);

            downloadManager.Enqueue(request);
        }


        /// <summary>
        /// External launch mode hands the URL to a separate browser app; any failure is discarded.
        /// </summary>
        private async Task DownloadAPK(string surl)
        {
            try
            {
                await Browser.OpenAsync(surl, BrowserLaunchMode.External);
            }
            catch (System.Exception ex)
            {
                ex.ToString();
            }
        }

        /// <summary>
        /// SystemPreferred uses an in-app browser view where the platform offers one; any failure
        /// is discarded.
        /// </summary>
        private async Task OpenURL(string surl)
        {
            try
            {
                await Browser.OpenAsync(surl, BrowserLaunchMode.SystemPreferred);
            }
            catch (System.Exception ex)
            {
                ex.ToString();
            }
        }

        /// <summary>
        /// Checks for a usable camera and for permissions, then pushes a ZXing scanner page. The
        /// first result stops scanning, pops the page and sends the text to WebApp.checkBetslipCode
        /// inside a single-quoted JavaScript string.
        /// </summary>
        public async Task Scanner()
        {
            await Permissions.CheckStatusAsync<Permissions.Camera>();
            if (!CrossMedia.Current.IsCameraAvailable || !CrossMedia.Current.IsTakePhotoSupported)
            {
                await DisplayAlert("No Camera", ":( No camera avaialble.", "OK");
                return;
            }

            if (!await RequestCameraAndGalleryPermissions())
                return;

            var ScannerPage = new ZXingScannerPage();
            ScannerPage.OnScanResult += (result) =>
            {
                // Stop analysis until we navigate away so we don't keep reading barcodes
                ScannerPage.IsScanning = false;

                Device.BeginInvokeOnMainThread(() =>
                {
                    // Pop the page and show the result
                    Navigation.PopAsync();

                    // An empty text shows an alert instead of calling the page.
                    glbBarcode = result.Text;
                    if (glbBarcode == "")
                    {
                        this.DisplayAlert("Scanner", "No barcode scanned!", "OK");
                    }
                    else
                    {
                        // Backslashes are doubled first so that the backslash added before each
                        // quote is not doubled too. Example: input a'b\c becomes a\'b\\c.
                        string sBarcode = glbBarcode.Replace("\\", "\\\\").Replace("'", "\\'");
                        if (Device.RuntimePlatform == "iOS")
                        {
                            string sInject = "WebApp.checkBetslipCode('" + sBarcode + "')";
                            this.webViewElement.InjectJavascript(sInject);
                        }
                        else
                        {
                            string jsText = "WebApp.checkBetslipCode('" + sBarcode + "')";
                            this.webViewElement.EvaluateJavaScriptAsync(jsText);
                        }
                    }
                });
            };

            await Navigation.PushAsync(ScannerPage);
        }

        /// <summary>
        /// Prompts with the fingerprint plugin. On success it calls WebApp.loginFromApp with the
        /// stored GUID so the page can log in. Failure, missing hardware or setup, or an exception
        /// each show an alert. It always returns an empty string.
        /// </summary>
        public async Task<string> ShowBiometrics(string sguid)
        {
            try
            {
                if (await CrossFingerprint.Current.IsAvailableAsync())
                {
                    var request = new Plugin.Fingerprint.Abstractions.AuthenticationRequestConfiguration(
                        "Authentication",
                        "Authenticate access to your personal data"
                    );
                    var fResult = await CrossFingerprint.Current.AuthenticateAsync(request);
                    if (fResult.Authenticated)
                    {
                        if (Device.RuntimePlatform == "iOS")
                        {
                            string sMethod = "WebApp.loginFromApp('" + sguid + "')";
                            this.webViewElement.InjectJavascript(sMethod);
                        }
                        else
                        {
                            string sMethod = "WebApp.loginFromApp('" + sguid + "')";
                            await this.webViewElement.EvaluateJavaScriptAsync(sMethod);
                        }
                    }
                    else
                    {
                        await DisplayAlert("Error", "Authentication failed", "OK");
                    }
                }
                else
                {
                    await DisplayAlert("Error", "Biometric authentication is not available or is not configured.", "OK");
                }

            }
            catch (Exception ex)
            {
                await DisplayAlert("Error", "Authentication failed:" + ex.ToString(), "OK");
            }
            return "";
        }

        /// <summary>
        /// Asks both AngularApp and WebApp whether the user is logged in, ignoring the answers,
        /// then sends loginFromApp with the stored GUID.
        /// </summary>
        private async void sendToWebViewButton_Clicked(object sender, EventArgs e)
        {
            string sguid = await Utils.GetGuid();

            await webViewElement.EvaluateJavaScriptAsync(@"AngularApp.isUserLogged()");
            await webViewElement.EvaluateJavaScriptAsync(@"WebApp.isUserLogged()");

            await webViewElement.EvaluateJavaScriptAsync(@"WebApp.loginFromApp('" + sguid + "')");
        }

        public async Task<bool> OpenApp(string sapp)
        {
            bool bret = true;
            try
            {
                // The check uses the original string, before the rewrites below.
                if (await Launcher.CanOpenAsync(sapp))
                {
                    if (sapp.IndexOf("viber://") >= 0)
                    {
                        // In URL decoding '+' stands for a space, so it is percent-encoded to
                        // survive as a plus.
                        sapp = sapp.Replace("+", "%2B");
                    }
                    else if (sapp.IndexOf("skype:") >= 0)
                    {
                        sapp = sapp.Replace(" ", "%20");
                    }
                    else if (sapp.IndexOf("skash:") >= 0)
                    {
                        sapp = WebUtility.UrlDecode(sapp);
                        sapp = sapp.Replace("skash://", "skashpay://");
                    }
                    await Launcher.OpenAsync(sapp);
                }
                else
                {
                    bret = false;
                }
            }
            catch (Exception e)
            {

                bret = false;
            }
            return bret;
        }

        /// <summary>
        /// Shows the last cached location, or a message when none is known; no fresh location is
        /// requested.
        /// </summary>
        async void GetLastKnownLocationButtonOnClicked(object sender, EventArgs e)
        {
            try
            {
                var location = await Geolocation.GetLastKnownLocationAsync();

                await DisplayAlert("Geolocation", location != null ? $"Latitude: {location.Latitude} Longitude: {location.Longitude}" : "Your last known location is currently unknown.", "Ok");
            }
            catch (Exception ex)
            {
                await DisplayAlert("Geolocation", $"Something went wrong: {ex}", "Ok");
            }
        }

        /// <summary>
        /// Lets the user pick a photo, shows it in imgID and sends it to the page as base64 through
        /// WebApp.uploadUserDocuments, with type other and the picked file's name. The button stays
        /// disabled meanwhile; finally enables it again on every exit, early returns included.
        /// </summary>
        private async void btnUpload_Clicked(object sender, EventArgs e)
        {
            (sender as Button).IsEnabled = false;
            try
            {
                string filename = "";
                try
                {
                    if (!CrossMedia.Current.IsPickPhotoSupported)
                    {
                        await DisplayAlert("Photos Not Supported", "Sorry! Permission not granted to photos.", "OK");
                        (sender as Button).IsEnabled = true;
                        return;
                    }

                    if (!await RequestCameraAndGalleryPermissions())
                        return;

                    var mediaOptions = new PickMediaOptions()
                    {
                        PhotoSize = Plugin.Media.Abstractions.PhotoSize.Medium
                    };

                    var file = await CrossMedia.Current.PickPhotoAsync(mediaOptions);

                    if (file == null)
                    {
                        (sender as Button).IsEnabled = true;
                        return;
                    }
                    // The file name is the last '/'-separated part of the picked path. Example:
                    // /a/b/img.jpg gives img.jpg.
                    string[] pathParts = file.Path.Split('/');
                    if (pathParts.Length > 0)
                        filename = pathParts[pathParts.Length - 1];
                    else
                        filename = "photo-" + DateTime.Now.Ticks.ToString() + ".jpg";
                    // Escaped the same way as barcodes because it goes inside a single-quoted
                    // JavaScript string.
                    filename = filename.Replace("\\", "\\\\").Replace("'", "\\'");

                    // A stream image source is built so ImageSourceToByteArray can read the bytes
                    // back from imgID.Source.
                    ImageSource im = ImageSource.FromStream(() => file.GetStream());

                    if (im != null)
                        imgID.Source = im;

                    //Convert image to base64 string
                    byte[] imageAsBytes = ImageSourceToByteArray(imgID.Source);

                    // If reading failed, the byte array is empty and the base64 string is empty
                    // too.
                    string sBase64 = System.Convert.ToBase64String(imageAsBytes);

                    string docType = "other";


                    if (Device.RuntimePlatform == "iOS")
                    {
                        string scmd = "WebApp.uploadUserDocuments('" + docType + "'" + ",'" + filename + "'" + ",'" + sBase64 + "')";
                        this.webViewElement.InjectJavascript(scmd);
                    }
                    else
                    {
                        string scmd = "WebApp.uploadUserDocuments('" + docType + "'" + ",'" + filename + "'" + ",'" + sBase64 + "')";
                        await this.webViewElement.EvaluateJavaScriptAsync(scmd);
                    }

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
        /// Works only for a StreamImageSource; for any other source the cast throws and an empty
        /// array is returned. It blocks on the stream task with .Result and copies the whole stream
        /// into memory.
        /// </summary>
        private byte[] ImageSourceToByteArray(ImageSource source)
        {
            byte[] readBytes = new byte[0];
            try
            {
                var streamImageSource = (StreamImageSource)source;
                using (var imageStream = streamImageSource.Stream(CancellationToken.None).Result)
                using (MemoryStream ms = new MemoryStream())
                {
                    imageStream.CopyTo(ms);
                    readBytes = ms.ToArray();
                }
            }catch (Exception ex)
            {

            }
            return readBytes;
        }

        /// <summary>
        /// Copies a stream into a byte array in 16 KB chunks until Read returns 0. The caller's
        /// stream is left open.
        /// </summary>
        private byte[] ConvertToBytes(Stream stream)
        {
            const int bufferSize = 16384;
            var buffer = new byte[bufferSize];
            using (var ms = new MemoryStream())
            {
                int read;
                while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                    ms.Write(buffer, 0, read);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Takes a photo with the front camera (full size, quality 75, at most 2000 px, saved to
        /// the album), reads it into memory, shows a preview and uploads it like btnUpload, but
        /// with a name built from a timestamp.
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
                    if (!await RequestCameraAndGalleryPermissions())
                        return;

                    var file = await CrossMedia.Current.TakePhotoAsync(new Plugin.Media.Abstractions.StoreCameraMediaOptions
                    {
                        Directory = "Test",
                        SaveToAlbum = true,
                        CompressionQuality = 75,
                        CustomPhotoSize = 50,
                        PhotoSize = Plugin.Media.Abstractions.PhotoSize.Full,
                        MaxWidthHeight = 2000,
                        DefaultCamera = Plugin.Media.Abstractions.CameraDevice.Front,
                    });


                    if (file == null)
                    {
                        (sender as Button).IsEnabled = true;
                        return;
                    }

                    file.GetStream().Dispose();

                    byte[] photo;
                    string sBase64 = "";
                    using (var memoryStream = new MemoryStream())
                    {
                        using (var stream = file.GetStream())
                            stream.CopyTo(memoryStream);
                        // The media file is disposed once its bytes are copied. The preview builds
                        // a new MemoryStream over the array, so it does not depend on the file.
                        file.Dispose();
                        photo = memoryStream.ToArray();
                        sBase64 = System.Convert.ToBase64String(photo);
                    }

                    imgID.Source = ImageSource.FromStream(() => new MemoryStream(photo));

                    string docType = "other";
                    // The name comes from DateTime.Now.Ticks.
                    string filename = "photo-" + DateTime.Now.Ticks.ToString() + ".jpg";

                    if (Device.RuntimePlatform == "iOS")
                    {
                        string scmd = "WebApp.uploadUserDocuments('" + docType + "'" + ",'" + filename + "'" + ",'"+ sBase64 + "')";
                        this.webViewElement.InjectJavascript(scmd);
                    }
                    else
                    {
                        string scmd = "WebApp.uploadUserDocuments('" + docType + "'" + ",'" + filename + "'" + ",'" + sBase64 + "')";
                        await this.webViewElement.EvaluateJavaScriptAsync(scmd);
                    }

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
        /// Same chunked copy as ConvertToBytes, but static, so it needs no page instance.
        /// </summary>
        public static byte[] ConvertStreamToBytes(Stream input)
        {
            const int bufferSize = 16384;
            var buffer = new byte[bufferSize];
            using (var ms = new MemoryStream())
            {
                int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                    ms.Write(buffer, 0, read);
                return ms.ToArray();
            }
        }
        /// <summary>
        /// Asks for camera permission and then write-storage permission, each only if it is not yet
        /// granted. It stops at the first refusal and returns true only when both end up granted.
        /// </summary>
        internal static async Task<bool> RequestCameraAndGalleryPermissions()
        {
            var status = await Permissions.CheckStatusAsync<Permissions.Camera>();
            if (status != PermissionStatus.Granted)
            {
                var requestStatus = await Permissions.RequestAsync<Permissions.Camera>();
                if(requestStatus != PermissionStatus.Granted)
                {
                    return false;
                }
            }

            var storageStatus = await Permissions.CheckStatusAsync<Permissions.StorageWrite>();
            if (storageStatus != PermissionStatus.Granted)
            {
                var requestStatus = await Permissions.RequestAsync<Permissions.StorageWrite>();
                if (requestStatus == PermissionStatus.Granted)
                    return true;
                return false;
            }
            return true;
        }

        /// <summary>
        /// A vertical swipe in either direction reloads the web view; horizontal swipes do nothing.
        /// </summary>
        private void SwipeGestureRecognizer_Swiped(object sender, SwipedEventArgs e)
        {
            switch (e.Direction)
            {
                case SwipeDirection.Up:
                    webViewElement.Reload();
                    break;
                case SwipeDirection.Down:
                    webViewElement.Reload();
                    break;
                case SwipeDirection.Left:
                    break;
                case SwipeDirection.Right:
                    break;
            }
        }

        /// <summary>
        /// Hides slBottom without uploading anything.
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
