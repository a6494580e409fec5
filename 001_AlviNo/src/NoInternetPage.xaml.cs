/*
 * Shows a bundled offline page and waits for connectivity to come back, then moves to IOSMainPage.
 * OnAppearing subscribes to connectivity changes and OnDisappearing unsubscribes, so the handler
 * only runs while the page is visible. On iOS, OnAppearing also checks the app tracking permission
 * through a dependency service. The static clsFirstTime flag makes sure the switch to the main
 * page happens once.
 */
using System;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using AlviNo.Classes;
using AlviNo.Controls;

namespace AlviNo
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class NoInternetPage : ContentPage
    {
        public NoInternetPage()
        {
            InitializeComponent();

            // The page content comes from a local file, so it renders with no network.
            webView.LocalFile = "nointernet.html";
        }

        protected async override void OnAppearing()
        {
            base.OnAppearing();

            Connectivity.ConnectivityChanged += Connectivity_ConnectivityChanged;

            try
            {
                if (Device.RuntimePlatform == Device.iOS)
                {
                    // The service is resolved per platform at runtime. The status reaches
                    // HandleTracking either through the request callback or directly when
                    // permission is already granted. Exceptions from these calls do not leave
                    // OnAppearing.
                    var track = DependencyService.Get<IAppTrackingTransparencyService>();
                    var status = await track.CheckStatusAsync();

                    if (status != PermissionStatus.Granted)
                    {
                        await track.RequestAsync(s => HandleTracking(s));
                    }
                    else
                    {
                        HandleTracking(status);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        private void HandleTracking(Xamarin.Essentials.PermissionStatus status)
        {
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            Connectivity.ConnectivityChanged -= Connectivity_ConnectivityChanged;
        }

        /// <summary>
        /// Only the first change to internet access is acted on: the static flag is cleared then,
        /// so a change without internet leaves it for a later one.
        /// </summary>
        async void Connectivity_ConnectivityChanged(object sender, ConnectivityChangedEventArgs e)
        {
            if (!clsFirstTime.isFirstTime)
                return;

            var access = e.NetworkAccess;
            var profiles = e.ConnectionProfiles;

            if (e.NetworkAccess == NetworkAccess.Internet)
            {
                clsFirstTime.isFirstTime = false;

                // The page pops to the root first and then presents the main page modally. After
                // that the handler unsubscribes itself.
                await Navigation.PopToRootAsync();
                await Navigation.PushModalAsync(new IOSMainPage(), true);
                Connectivity.ConnectivityChanged -= Connectivity_ConnectivityChanged;
            }
        }
    }
}
