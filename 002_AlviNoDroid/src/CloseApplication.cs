/*
 * Closes the Android app by finishing the current activity together with the activities below it
 * that share its affinity.
 */
using Plugin.CurrentActivity;
using Xamarin.Forms;

[assembly: Dependency(typeof(AlviNo.Droid.CloseApplication))]
namespace AlviNo.Droid
{
    public class CloseApplication : ICloseApplication
    {
        public void closeApplication()
        {
            CrossCurrentActivity.Current.Activity.FinishAffinity();
        }
    }
}
