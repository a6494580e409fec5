/*
 * Keeps the iOS screen awake app-wide while the flag is true by disabling the idle timer.
 */
using UIKit;
using Xamarin.Forms;

[assembly: Dependency(typeof(AlviNo.iOS.KeepScreenOn))]
namespace AlviNo.iOS
{
    public class KeepScreenOn : IKeepScreenOn
    {
        public void keepScreenOn(bool bflag)
        {
            UIApplication.SharedApplication.IdleTimerDisabled = bflag;
        }
    }
}
