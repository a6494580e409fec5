/*
 * Registered as the Xamarin.Forms dependency for IStatusBarPlatformSpecific. On Lollipop and later
 * it sets fixed colors on the current activity's status bar and navigation bar. On older versions
 * it does nothing.
 */
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Java.Lang;
using AlviNo.Droid;

[assembly: Xamarin.Forms.Dependency(typeof(Statusbar))]

namespace AlviNo.Droid
{
    public class Statusbar : IStatusBarPlatformSpecific
    {
        public Statusbar() { }

        public void SetStatusBarColor()
        {

            if (Build.VERSION.SdkInt >= BuildVersionCodes.Lollipop)
            {
                Plugin.CurrentActivity.CrossCurrentActivity.Current.Activity.Window.SetStatusBarColor(Android.Graphics.Color.ParseColor("#041383"));
                Plugin.CurrentActivity.CrossCurrentActivity.Current.Activity.Window.SetNavigationBarColor(Android.Graphics.Color.ParseColor("#000000"));
            }
        }
    }
}
