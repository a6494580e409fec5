/*
 * iOS application delegate that initialises Xamarin.Forms and loads the shared App before the base
 * class finishes launching.
 */
using Foundation;
using UIKit;

namespace AlviNo.iOS
{
    [Register("AppDelegate")]
    public partial class AppDelegate : global::Xamarin.Forms.Platform.iOS.FormsApplicationDelegate
    {
        public override bool FinishedLaunching(UIApplication app, NSDictionary options)
        {
            global::Xamarin.Forms.Forms.Init();
            LoadApplication(new App());

            return base.FinishedLaunching(app, options);
        }
    }
}
