using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using AlviNo.Classes;
using AlviNo.Controls;
using AlviNo.Droid.Renderers;
using Android.Views;
using Xamarin.Forms;
using Xunit;

namespace AlviNo.Tests
{
    public class AndroidJobsTests
    {
        /// <summary>
        /// Whole line printed when the launch page loads at boot; tests compare it exactly, so any
        /// change in the query the app builds breaks every test that waits for it.
        /// </summary>
        const string Launch = "load https://peldato.com.cy/api/launch/mobileapp?p=Android&o=13&v=1.0.0.0&m=Google&d=Pixel+7&i=Phone";
        /// <summary>
        /// Second page on the same site, reached through a link so that the back-button tests have
        /// a page to go back from.
        /// </summary>
        const string Page2 = "https://peldato.com.cy/api/launch/mobileapp?page=2";

        /// <summary>
        /// Waits for the first load line so that each caller starts once the web view has begun
        /// loading; settings pass through unchanged as name and value pairs, as in Boot("HOME",
        /// home).
        /// </summary>
        static Session Boot(params string[] settings)
        {
            var device = new Session(typeof(AlviNo.Droid.MainActivity).Assembly, settings);
            device.WaitFor("load ");
            return device;
        }

        /// <summary>
        /// Writes the four bytes 1, 2, 3, 4 into a fresh temp folder; in Base64 they read AQIDBA==,
        /// the payload that the KYC upload lines are expected to carry.
        /// </summary>
        static string Picture()
        {
            string path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "pic.jpg");
            File.WriteAllBytes(path, new byte[] { 1, 2, 3, 4 });
            return path;
        }

        [Fact]
        public void A1_StartOnline_LoadsTheLaunchUrlThenShowsTheWebView()
        {
            using var device = new Session(typeof(AlviNo.Droid.MainActivity).Assembly);
            device.WaitFor("activity " + ChangeMe.DFN_TITLE);
            device.WaitFor("statusbar #041383");
            device.WaitFor("navigationbar #000000");
            device.WaitFor(Launch);
            device.Settle();
            // These checks run only after Settle, so the splash image and the web view are read
            // once the launch load has been printed.
            Assert.False(device.Find<Image>("imgAnim").IsVisible);
            Assert.True(device.Find<HybridWebView>("webViewElement").IsVisible);
        }

        [Fact]
        public void A2_StartOffline_ShowsTheOfflinePageUntilTheNetworkComesBack()
        {
            using var device = new Session(typeof(AlviNo.Droid.MainActivity).Assembly, "NETWORK", "off");
            device.WaitFor("load file:///android_asset/nointernet.html");
            // A pull while still offline loads the offline page again rather than the launch URL;
            // only the switch back to a network brings the launch URL.
            device.Send("pull");
            device.WaitFor("load file:///android_asset/nointernet.html");
            device.Send("net on");
            device.WaitFor(Launch, 3);
        }

        [Fact]
        public void A3_ConnectionChanges_AreSentToTheSite()
        {
            using var device = Boot();
            device.Send("net off");
            // The Android head passes the status in double quotes, whereas the iOS tests expect
            // single quotes for the same call.
            device.WaitFor("console WebApp.setConnectionStatus(\"offline\")");
            device.Send("net on");
            device.WaitFor("console WebApp.setConnectionStatus(\"online\")");
        }

        [Fact]
        public void A4_BackButton_GoesBackWhenTheSiteSaysFalseAndClosesWhenTrue()
        {
            using var device = Boot();
            device.Send("link " + Page2);
            device.WaitFor("load " + Page2);
            // The site's answer is set through page script: with 'false', back returns to the
            // launch page, and with 'true', it finishes the activity.
            device.Send("js exitApp = 'false'", "back");
            device.WaitFor(Launch);
            device.Send("js exitApp = 'true'", "back");
            device.WaitFor("finish");
        }

        [Fact]
        public void A4_BackButton_ClosesOnAnyOtherAnswerUnlessTheSiteNavigated()
        {
            using (var device = Boot())
            {
                // With no answer set on the page, back finishes the activity at once.
                device.Send("back");
                device.WaitFor("finish");
            }
            using (var device = Boot())
            {
                // Reporting navigationResult before the link is what makes back return to the
                // launch page here instead of finishing, although exitApp was never set.
                device.Site("navigationResult", "home");
                device.Send("link " + Page2);
                device.WaitFor("load " + Page2);
                device.Send("back");
                device.WaitFor(Launch);
            }
        }

        [Fact]
        public void A5_TheFirstCallOfARun_SendsTheAppVersionOnce()
        {
            using var device = Boot();
            device.Site("loginStatus", "");
            device.Site("loginStatus", "");
            // There are two loginStatus calls, yet Assert.Single passes only if exactly one
            // settled line carries the version, so the version goes out once per run.
            Assert.Single(device.Settle(), l => l == "console WebApp.setMobileAppVersion(\"1.0.0.0\")");
        }

        [Fact]
        public void A6_LoginToken_IsKeptAcrossRunsAndEnablesAppLogin()
        {
            string home;
            using (var device = Boot())
            {
                home = device.Home;
                device.Site("loginResult", "tok-1");
                device.Settle();
            }
            // Passing HOME reuses the first run's storage, so the token from loginResult is still
            // there when the site asks whether the user is verified.
            using (var device = Boot("HOME", home))
            {
                device.Site("isMobileAppUserVerified", "");
                device.WaitFor("console WebApp.enableMobileAppLogin()");
            }
        }

        [Fact]
        public void A6_LoginResultsThatAreNotTokens_AreNotStored()
        {
            using var device = Boot();
            // The empty result, success and Error are all rejected as tokens; with none stored,
            // the verification call enables no app login.
            foreach (var result in new[] { "", "success", "Error" })
                device.Site("loginResult", result);
            device.Site("isMobileAppUserVerified", "");
            Assert.DoesNotContain("console WebApp.enableMobileAppLogin()", device.Settle());
        }

        [Fact]
        public void A7_BiometricLogin_SendsTheTokenWhenTheFingerprintIsAccepted()
        {
            using var device = Boot();
            device.Site("loginResult", "tok-1");
            device.Settle();
            device.Site("loginWithBiometrics", "");
            // This is the fingerprint prompt: y accepts it and the stored token goes to the site,
            // while n refuses it and only an alert follows.
            device.WaitFor("? Authentication");
            device.Send("y");
            device.WaitFor("console WebApp.loginFromApp(\"tok-1\")");
            device.Site("loginWithBiometrics", "");
            device.WaitFor("? Authentication");
            device.Send("n");
            device.WaitFor("alert Error: Authentication failed");
        }

        [Fact]
        public void A7_NoFingerprint_AlertsThatBiometricsAreNotAvailable()
        {
            using var device = Boot("FINGERPRINT", "none");
            device.Site("loginWithBiometrics", "");
            device.WaitFor("alert Error: Biometric authentication is not available or is not configured.");
        }

        [Fact]
        public void A8_OpenApp_OpensInstalledAppsAndReportsMissingOnes()
        {
            string apps = Path.Combine(Directory.CreateTempSubdirectory().FullName, "apps.txt");
            // Each line pairs a package with a name and its schemes; the last package lists two
            // schemes, and the third openApp call below ends up on the second of them.
            File.WriteAllLines(apps, new[] { "com.viber.voip|Viber|viber", "com.skype.raider|Skype|skype", "com.skash|Skash|skash skashpay" });
            using var device = Boot("APPS", apps);
            device.Site("openApp", "viber://chat?number=+35799");
            // Worked cases: the plus becomes %2B, the space in the second URL becomes %20, and
            // pay%3Fid%3D7 is decoded to pay?id=7 and started under the package's second scheme.
            device.WaitFor("start viber://chat?number=%2B35799 com.viber.voip");
            device.Site("openApp", "skype:live user?chat");
            device.WaitFor("start skype:live%20user?chat com.skype.raider");
            device.Site("openApp", "skash://pay%3Fid%3D7");
            device.WaitFor("start skashpay://pay?id=7 com.skash");
            device.Site("openApp", "whatsapp://send?phone=1");
            // This scheme has no package in the APPS list, so the site gets openAppError with the
            // scheme and notFound instead of a start line.
            device.WaitFor("console WebApp.openAppError(\"whatsapp\",\"notFound\")");
        }

        [Fact]
        public void A9_BetslipScanner_SendsTheEscapedCodeAndClosesThePage()
        {
            using var device = Boot();
            device.Site("scanBetslipCode", "");
            // The first scan asks for the camera permission and then the storage permission; the
            // second scan below goes straight to the camera, so permissions already granted are
            // not asked again.
            device.WaitFor("? Allow the app the Camera permission");
            device.Send("y");
            device.WaitFor("? Allow the app the StorageWrite permission");
            device.Send("y");
            device.WaitFor("? What does the camera see");
            device.Send(@"a'b\c");
            // Worked case: a'b\c reaches the page as 'a\'b\\c', with the quote escaped and the
            // backslash doubled inside a single-quoted argument.
            device.WaitFor(@"js> WebApp.checkBetslipCode('a\'b\\c')");
            device.Settle();
            Assert.IsType<MainPage>(device.OnMain(StandIn.Phone.Screen));
            device.Site("scanBetslipCode", "");
            device.WaitFor("? What does the camera see");
            // An empty answer counts as no barcode, so an alert appears instead of a
            // checkBetslipCode call.
            device.Send("");
            device.WaitFor("alert Scanner: No barcode scanned!");
        }

        [Fact]
        public void A9_NoCamera_AlertsInsteadOfScanning()
        {
            using var device = Boot("CAMERA", "none");
            device.Site("scanBetslipCode", "");
            device.WaitFor("alert No Camera");
        }

        [Fact]
        public void A10_KycPictures_FromTheCameraAndTheGalleryAreUploaded()
        {
            using var device = Boot();
            string picture = Picture();
            device.Site("startKycWizard", "");
            device.Settle();
            device.Send("tap btnTakePicture");
            device.WaitFor("? Allow the app the Camera permission");
            device.Send("y");
            device.WaitFor("? Allow the app the StorageWrite permission");
            device.Send("y");
            device.WaitFor("? Take a picture");
            device.Send(picture);
            // A camera picture is named photo- plus digits and .jpg, while a picked one keeps its
            // file name, pic.jpg; both carry the bytes as AQIDBA== under the type other.
            Assert.Matches(@"^js> WebApp.uploadUserDocuments\('other','photo-\d+\.jpg','AQIDBA=='\)$", device.WaitFor("js> WebApp.uploadUserDocuments"));
            Assert.False(device.Find<Grid>("slBottom").IsVisible);
            device.Site("startKycWizard", "");
            device.Settle();
            device.Send("tap btnUpload");
            device.WaitFor("? Pick a picture");
            device.Send(picture);
            device.WaitFor("js> WebApp.uploadUserDocuments('other','pic.jpg','AQIDBA==')");
            device.Site("startKycWizard", "");
            device.Settle();
            device.Send("tap btnCancel");
            device.Settle();
            Assert.False(device.Find<Grid>("slBottom").IsVisible);
        }

        [Fact]
        public void A10_RefusedCameraPermission_SendsNothing()
        {
            using var device = Boot();
            device.Site("startKycWizard", "");
            device.Settle();
            device.Send("tap btnTakePicture");
            device.WaitFor("? Allow the app the Camera permission");
            device.Send("n");
            // A refusal stops the flow: no storage prompt or any other question follows, and
            // nothing is uploaded.
            Assert.DoesNotContain(device.Settle(), l => l.Contains("uploadUserDocuments") || l.StartsWith("?"));
        }

        [Fact]
        public void A11_Links_OpenInTheBrowser()
        {
            using var device = Boot();
            // openUrl, openBrowser and downloadApk each hand their URL to the browser unchanged.
            device.Site("openUrl", "https://example.org/a");
            device.WaitFor("browser https://example.org/a");
            device.Site("openBrowser", "https://example.org/b");
            device.WaitFor("browser https://example.org/b");
            device.Site("downloadApk", "https://example.org/app.apk");
            device.WaitFor("browser https://example.org/app.apk");
        }

        [Fact]
        public void A12_AutoSleepMode_KeepsTheScreenOnOnlyWhenItChanges()
        {
            using var device = Boot();
            device.Site("setAutoSleepMode", "false");
            // setAutoSleepMode false keeps the screen on; the repeated false below prints no
            // window line, because only a change of mode reaches the window.
            device.WaitFor("window KeepScreenOn on");
            device.Site("setAutoSleepMode", "false");
            Assert.DoesNotContain(device.Settle(), l => l.StartsWith("window"));
            device.Site("setAutoSleepMode", "true");
            device.WaitFor("window KeepScreenOn off");
        }

        [Fact]
        public void A13_ShareBet_SharesTheSiteLinkWithItsTitle()
        {
            using var device = Boot();
            device.Site("shareBet", "{\"title\":\"My bet\",\"text\":\"t\",\"url\":\"/b/1\"}");
            // The relative /b/1 is joined to the site's origin and the title leads the share line;
            // the text field t does not appear in it.
            device.WaitFor("share My bet https://peldato.com.cy/b/1");
        }

        [Fact]
        public void A14_SafeAreaColor_ColoursTheGridAndTheWebView()
        {
            using var device = Boot();
            device.Site("setSafeAreaColor", "#11AA33");
            device.Settle();
            // #11AA33 and #11aa33 give equal colours, so the hex case the site sends does not
            // matter.
            Assert.Equal(Color.FromHex("#11aa33"), device.Find<Grid>("gridBack").BackgroundColor);
            Assert.Equal(Color.FromHex("#11aa33"), device.Find<HybridWebView>("webViewElement").BackgroundColor);
        }

        [Fact]
        public void A15_AppUpdate_IsDownloadedOpenedForInstallAndReportedOnce()
        {
            using var device = Boot();
            string update = "{\"title\":\"app\",\"version\":\"2\",\"url\":\"https://peldato.com.cy/files/sample.apk\"}";
            device.Site("downloadNewApp", update);
            device.WaitFor("? Allow the app the StorageWrite permission");
            device.Send("y");
            device.WaitFor("console WebApp.newAppDownload(\"started\")");
            // The file is saved as Download/app2.apk rather than under the URL's name sample.apk,
            // and it is opened through a content URI of the app's file provider with the package
            // installer.
            device.WaitFor("start content://com.northwind.alvino.fileprovider/Download/app2.apk com.android.packageinstaller");
            device.WaitFor("console WebApp.newAppDownload(\"finished\")");
            // The saved file is byte-for-byte the same as the site's file, so the download arrives
            // unaltered.
            Assert.Equal(File.ReadAllBytes(Path.Combine(Session.Root, "stubs", "site", "files", "sample.apk")), File.ReadAllBytes(Path.Combine(device.Home, "Download", "app2.apk")));
            device.Site("downloadNewApp", update);
            // A second request for the same update reports nothing, because the update is reported
            // only once.
            Assert.DoesNotContain(device.Settle(), l => l.Contains("newAppDownload"));
        }

        [Fact]
        public void A15_AppUpdate_ReportsAFailedDownloadOrARefusedPermission()
        {
            using (var device = Boot())
            {
                device.Site("downloadNewApp", "{\"title\":\"app\",\"version\":\"2\",\"url\":\"https://peldato.com.cy/files/missing.apk\"}");
                // WaitFor("?") waits for the storage permission prompt; after it is granted,
                // missing.apk fails, which the site hears as failure and the user sees as an
                // alert.
                device.WaitFor("?");
                device.Send("y");
                device.WaitFor("console WebApp.newAppDownload(\"failure\")");
                device.WaitFor("alert Download App: ");
            }
            using (var device = Boot())
            {
                // Even {} reaches the permission prompt, and refusing it ends in the Permission
                // Required alert.
                device.Site("downloadNewApp", "{}");
                device.WaitFor("?");
                device.Send("n");
                device.WaitFor("alert Permission Required");
            }
        }

        [Fact]
        public void A16_PageDownloads_AreSavedByTheDownloadManager()
        {
            using var device = Boot();
            device.Send("link https://peldato.com.cy/files/sample.apk");
            // An .apk link followed inside the page gives a toast and a download-manager save
            // under a name different from the URL's.
            device.WaitFor("toast Downloading APK...");
            device.WaitFor("download https://peldato.com.cy/files/sample.apk -> Download/sampleapp.example.5.1.0.apk");
        }

        [Fact]
        public void A17_SwipeRefresh_ReloadsOnlyOnALongDownwardSwipe()
        {
            using var device = Boot();
            var listener = new MyOnTouchListener(device.Find<HybridWebView>("webViewElement"));
            // Sends a down event at y 100, then an up event at the target y; using | rather than
            // || makes sure the up event is sent even when the down event returns true, and gives
            // OnMain a value to return.
            void Swipe(float to) => device.OnMain(() =>
                listener.OnTouch(null, MotionEvent.Obtain(0, 0, MotionEventActions.Down, 0, 100, 0)) | listener.OnTouch(null, MotionEvent.Obtain(0, 0, MotionEventActions.Up, 0, to, 0)));
            // A swipe of 400, from 100 to 500, does not reload; one of 600, from 100 to 700,
            // reloads the launch URL.
            Swipe(500);
            Assert.DoesNotContain(device.Settle(), l => l.StartsWith("load"));
            Swipe(700);
            device.WaitFor(Launch);
        }

        [Fact]
        public void H1_BrowserHelpers_ListTheBrowsersAndOpenOnlyTheDefaultOne()
        {
            using (var device = Boot())
            {
                // The default device lists two browsers and takes the first as default; opening
                // the URL in the default's package starts it, while the other package only gives a
                // toast.
                Assert.Equal(new[] { "Chrome", "Firefox" }, BrowserHelper.GetInstalledBrowsers());
                Assert.Equal("Chrome", BrowserHelper.GetDefaultBrowser());
                device.OnMain(() => { BrowserLauncher.OpenUrlInSpecificBrowser("https://example.org/", "com.android.chrome"); return 0; });
                device.WaitFor("start https://example.org/ com.android.chrome");
                device.OnMain(() => { BrowserLauncher.OpenUrlInSpecificBrowser("https://example.org/", "org.mozilla.firefox"); return 0; });
                device.WaitFor("toast Browser not installed");
            }
            string apps = Path.Combine(Directory.CreateTempSubdirectory().FullName, "apps.txt");
            File.WriteAllLines(apps, new[] { "com.viber.voip|Viber|viber" });
            using (var device = Boot("APPS", apps))
            {
                // An APPS list with no browser replaces the default apps, so no browser is listed
                // and the default falls back to a fixed text.
                Assert.Empty(BrowserHelper.GetInstalledBrowsers());
                Assert.Equal("No default browser set", BrowserHelper.GetDefaultBrowser());
            }
        }

        [Fact]
        public void H2_DownloadsFilesAndNetworkState()
        {
            using var device = Boot();
            var page = (MainPage)device.OnMain(StandIn.Phone.Screen);
            page.DownloadApkWithDownloadManager("https://peldato.com.cy/files/sample.apk");
            string saved = device.WaitFor("download https://peldato.com.cy/files/sample.apk -> ").Split(" -> ")[1];
            // Called directly with only a URL, the method saves the file as Download/app.apk.
            Assert.Equal("Download/app.apk", saved);
            Assert.Equal(File.ReadAllBytes(Path.Combine(device.Home, saved)), Utils.GetBitmapFromCache(Path.Combine(device.Home, saved)));
            Assert.True(Utils.CheckInternetConnection());
            device.Send("net off");
            device.Settle();
            // Read after Settle, the connection check follows the device's network switch.
            Assert.False(Utils.CheckInternetConnection());
        }

        [Fact]
        public void H3_ShareTextStreamsAndRefreshCommandsReload()
        {
            using var device = Boot();
            var page = (MainPage)device.OnMain(StandIn.Phone.Screen);
            var webView = device.Find<HybridWebView>("webViewElement");
            device.OnMain(() => page.ShareText("hello"));
            device.WaitFor("share Share Text hello");
            // A 40000-byte stream of zeros comes back as the same 40000 zero bytes.
            Assert.Equal(new byte[40000], MainPage.ConvertStreamToBytes(new MemoryStream(new byte[40000])));
            // Both refresh commands, the page's RefreshViewVM and WebViewVM, reload the launch URL
            // in the given web view.
            device.OnMain(() => { new MainPage.RefreshViewVM(webView).RefreshCommand.Execute(null); return 0; });
            device.WaitFor(Launch);
            device.OnMain(() => { new WebViewVM(webView).RefreshCommand.Execute(null); return 0; });
            device.WaitFor(Launch);
        }

        [Fact]
        public void H4_TestPage_TakesItsColourFromTheAppResources()
        {
            using var device = Boot();
            var page = device.OnMain(() => new Test());
            // The button takes #041383, the same colour the status bar gets at start.
            Assert.Equal(Color.FromHex("#041383"), page.FindByName<Button>("btnTakePicture").BackgroundColor);
        }
    }
}
