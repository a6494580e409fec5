/*
 * Sets up the app at launch. The constructor makes the Android window resize for the keyboard,
 * initializes the media plugin, picks the root page by platform and network state, and sets the
 * first-time flag. On start, iOS devices check app tracking permission and ask for it when it is
 * not yet granted, passing the result to HandleTracking. Sleep and resume only call the base
 * class.
 */
using AlviNo.Classes;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration.AndroidSpecific;
using Application = Xamarin.Forms.Application;

namespace AlviNo
{
    public partial class App : Application
    {
        public App()
        {
            InitializeComponent();
            // Resize mode shrinks the window when the soft keyboard opens so focused inputs stay
            // visible; this setting applies only on Android.
            Application.Current.On<Xamarin.Forms.PlatformConfiguration.Android>().UseWindowSoftInputModeAdjust(WindowSoftInputModeAdjust.Resize);

            Plugin.Media.CrossMedia.Current.Initialize();

            // Connectivity is read once here, so an iOS launch without internet keeps the offline
            // page even after the connection returns.
            var current = Connectivity.NetworkAccess;

            if (Device.RuntimePlatform == "iOS")
            {
                if (current == NetworkAccess.Internet)
                {
                    MainPage = new NavigationPage(new IOSMainPage())
                    {
                        BarBackgroundColor = Color.FromHex("#041383"),
                    };
                }
                else
                {
                    MainPage = new NavigationPage(new NoInternetPage());
                }
            }
            else
            {
                // Non-iOS platforms get the main page whatever the network state.
                MainPage = new NavigationPage(new MainPage())
                {
                    BarBackgroundColor = Color.FromHex("#041383"),
                    BarTextColor = Color.FromRgb(180, 187, 195)
                };
            }

            clsFirstTime.isFirstTime = true;
        }
        protected override async void OnStart()
        {
            // iOS 14+ ATT permission
            if (DeviceInfo.Platform == DevicePlatform.iOS)
            {
                var service = DependencyService.Get<IAppTrackingTransparencyService>();

                var status = await service.CheckStatusAsync();

                if (status != PermissionStatus.Granted)
                {
                    // The request callback receives the status the user chose, so both branches
                    // reach HandleTracking.
                    await service.RequestAsync(s => HandleTracking(s));
                }
                else
                {
                    HandleTracking(status);
                }
            }
        }
        void HandleTracking(PermissionStatus status)
        {
        }
        protected override void OnSleep()
        {
            base.OnSleep();
        }

        protected override void OnResume()
        {
            base.OnResume();
        }
    }
}
