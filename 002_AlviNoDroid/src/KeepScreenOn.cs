/*
 * Sets the Android keep-screen-on flag on the current activity's window: true adds it and false
 * clears it, so it holds for that window only.
 */
using Android.Views;
using Plugin.CurrentActivity;
using Xamarin.Forms;

[assembly: Dependency(typeof(AlviNo.Droid.KeepScreenOn))]
namespace AlviNo.Droid
{
    public class KeepScreenOn : IKeepScreenOn
    {
        public void keepScreenOn(bool bflag)
        {
            var window = CrossCurrentActivity.Current.Activity.Window;
            if (bflag)
            {
                window.AddFlags(WindowManagerFlags.KeepScreenOn);
            }
            else
            {
                window.ClearFlags(WindowManagerFlags.KeepScreenOn);
            }
        }
    }
}
