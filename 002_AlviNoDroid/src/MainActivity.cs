/*
 * Android launcher activity: it initialises Xamarin.Essentials, the current-activity tracker and
 * Xamarin.Forms with itself, loads the shared App, then lets a registered status-bar service, if
 * any, colour the status bar.
 */
using Android.App;
using Android.OS;
using Plugin.CurrentActivity;
using Xamarin.Forms;
using AlviNo.Classes;

namespace AlviNo.Droid
{
    [Activity(Label = ChangeMe.DFN_TITLE, MainLauncher = true)]
    public class MainActivity : global::Xamarin.Forms.Platform.Android.FormsAppCompatActivity
    {
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            Xamarin.Essentials.Platform.Init(this, savedInstanceState);
            CrossCurrentActivity.Current.Init(this, savedInstanceState);
            global::Xamarin.Forms.Forms.Init(this, savedInstanceState);
            LoadApplication(new App());

            DependencyService.Get<IStatusBarPlatformSpecific>()?.SetStatusBarColor();
        }
    }
}
