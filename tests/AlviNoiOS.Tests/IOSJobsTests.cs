using System.IO;
using System.Linq;
using System.Threading.Tasks;
using AlviNo.Controls;
using Xamarin.Forms;
using Xunit;

namespace AlviNo.Tests
{
    public class IOSJobsTests
    {
        const string Launch = "load https://portal.example//api/launch/mobileapp?p=iOS&o=17.0&v=1.0.0.0&m=Apple&d=iPhone15%2C2&i=Phone";
        const string Tracking = "? Allow this app to track";

        static Session Start(params string[] settings) => new Session(typeof(AlviNo.iOS.AppDelegate).Assembly, settings);

        /// <summary>Boots online with tracking allowed.</summary>
        static Session Boot(params string[] settings)
        {
            var device = Start(settings);
            // The tracking prompt comes before the launch load; answering y stores the answer in
            // the device's storage through ATTrackingManager.
            device.WaitFor(Tracking);
            device.Send("y");
            device.WaitFor(Launch);
            return device;
        }

        [Fact]
        public void I1_StartOnline_LoadsTheLaunchUrlAndAsksForTrackingUntilGranted()
        {
            string home;
            using (var device = Boot())
            {
                home = device.Home;
                Assert.IsType<IOSMainPage>(device.OnMain(StandIn.Phone.Screen));
            }
            // Reusing HOME keeps the stored tracking answer, so the second run loads the launch
            // URL without any prompt.
            using (var device = Start("HOME", home))
            {
                device.WaitFor(Launch);
                Assert.DoesNotContain(device.Settle(), l => l.StartsWith("?"));
            }
        }

        [Fact]
        public void I2_StartOffline_ShowsTheBundledPageThenTheMainPageModally()
        {
            using var device = Start("NETWORK", "off");
            device.WaitFor(Tracking);
            device.Send("n");
            Assert.EndsWith("/Resources/nointernet.html", device.WaitFor("load file://"));
            Assert.IsType<NoInternetPage>(device.OnMain(StandIn.Phone.Screen));
            device.Send("net local", "net on");
            device.WaitFor(Launch);
            // Once online, the main page is the single page on the modal stack.
            Assert.IsType<IOSMainPage>(device.OnMain(() => Xamarin.Forms.Application.Current.MainPage.Navigation.ModalStack.Single()));
        }

        [Fact]
        public void I3_Bridge_AnswersTheSiteThroughInjectedScripts()
        {
            using var device = Boot();
            device.Site("loginResult", "tok-1");
            // The first bridge call of the run sends the app version; the last assert below shows
            // it is not sent again.
            device.WaitFor("js> WebApp.setMobileAppVersion('1.0.0.0');");
            device.Site("openApp", "whats'app://x");
            device.WaitFor("js> WebApp.openAppError(\"whats\\u0027app\",'notFound')");
            device.Site("loginWithBiometrics", "");
            device.WaitFor("? Authentication");
            device.Send("y");
            device.WaitFor("js> WebApp.loginFromApp(\"tok-1\")");
            device.Site("scanBetslipCode", "");
            device.WaitFor("? Allow the app the Camera permission");
            device.Send("y");
            device.WaitFor("? Allow the app the StorageWrite permission");
            device.Send("y");
            device.WaitFor("? What does the camera see");
            device.Send("a\"b");
            device.WaitFor("js> WebApp.checkBetslipCode(\"a\\u0022b\")");
            device.Settle();
            device.Site("setAutoSleepMode", "false");
            device.WaitFor("window IdleTimerDisabled on");
            device.Site("shareBet", "{\"title\":\"T\",\"text\":\"x\",\"url\":\"/b/1\"}");
            device.WaitFor("share T https://portal.example//b/1");
            device.Site("setSafeAreaColor", "#223344");
            device.Site("startKycWizard", "");
            device.Settle();
            Assert.Equal(Color.FromHex("#223344"), device.Find<Grid>("gridBack").BackgroundColor);
            Assert.True(device.Find<Grid>("slBottom").IsVisible);
            Assert.DoesNotContain(device.Settle(), l => l.Contains("setMobileAppVersion"));
        }

        [Fact]
        public void I4_LoadEvents_AreRaisedAndAFinishedPageTurnsBlack()
        {
            using var device = Boot();
            var webView = device.Find<HybridWebView>("webViewElement");
            // After boot, the finished launch page leaves both the grid and the web view black.
            Assert.Equal(Color.FromHex("#000"), device.Find<Grid>("gridBack").BackgroundColor);
            Assert.Equal(Color.FromHex("#000"), webView.BackgroundColor);
            int started = 0, failed = 0;
            device.OnMain(() => { webView.LoadingStart += (s, e) => started++; webView.LoadingFailed += (s, e) => failed++; return 0; });
            device.Send("net off", "link https://portal.example/other");
            device.WaitFor("error https://portal.example/other");
            device.Settle();
            // The failed link gives one start and one failure; -1009 is the code that the stub's
            // PageFailed passes while the device is offline.
            Assert.Equal((1, 1, -1009), (started, failed, webView.ErrorKind));
        }

        [Fact]
        public void I5_ConnectionChanges_AreSentToTheSite()
        {
            using var device = Boot();
            device.Send("net off");
            // Single quotes are used here, where the Android head sends double quotes.
            device.WaitFor("js> WebApp.setConnectionStatus('offline')");
            device.Send("net on");
            device.WaitFor("js> WebApp.setConnectionStatus('online')");
        }

        [Fact]
        public async Task H3_IOSMainPage_OpensWhatsAppViberAndOtherApps()
        {
            string apps = Path.Combine(Directory.CreateTempSubdirectory().FullName, "apps.txt");
            File.WriteAllLines(apps, new[] { "com.viber.voip|Viber|viber", "net.whatsapp|WhatsApp|whatsapp" });
            using var device = Boot("APPS", apps);
            var page = (IOSMainPage)device.OnMain(StandIn.Phone.Screen);
            // This app is in the APPS list, so OpenWhatsApp reports true and starts a send URL
            // whose prefilled text names the number.
            Assert.True(await device.OnMain(() => page.OpenWhatsApp("357")));
            device.WaitFor("start whatsapp://send?phone=357&text=Hello! I'm calling regarding 357. net.whatsapp");
            await device.OnMain(() => page.OpenViber("123"));
            device.WaitFor("start viber://add?number=123 com.viber.voip");
            // No package for this scheme is in the list, so OpenAppOld reports false.
            Assert.False(await device.OnMain(() => page.OpenAppOld("skype:x")));
        }

        [Fact]
        public void H4_IOSTestPage_Opens()
        {
            using var device = Boot();
            Assert.IsType<StackLayout>(device.OnMain(() => new IOSTest()).Content);
        }
    }
}
