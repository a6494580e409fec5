/*
 * Opens a URL in a named browser package only when that package is the one the system resolves the
 * URL to by default. Otherwise it shows a short toast instead.
 */
using System;

using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Net;
using Android.Widget;

namespace AlviNo.Classes
{
    public class BrowserLauncher
    {
        public static void OpenUrlInSpecificBrowser(string url, string packageName)
        {
            Intent browserIntent = new Intent(Intent.ActionView, Android.Net.Uri.Parse(url));

            ResolveInfo resolveInfo = Android.App.Application.Context.PackageManager.ResolveActivity(browserIntent, PackageInfoFlags.MatchDefaultOnly);

            // Only the default handler is compared, so an installed browser that is not the
            // default also takes the toast branch.
            if (resolveInfo != null && resolveInfo.ActivityInfo.PackageName == packageName)
            {
                browserIntent.SetPackage(packageName);
                // NewTask is required because the activity is started from the application context
                // rather than from an Activity.
                browserIntent.SetFlags(ActivityFlags.NewTask);
                Android.App.Application.Context.StartActivity(browserIntent);
            }
            else
            {
                Toast.MakeText(Android.App.Application.Context, "Browser not installed", ToastLength.Short).Show();
            }
        }
    }
}
