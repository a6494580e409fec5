/*
 * Lists the labels of apps that can open a web link, and the label of the app the system would
 * pick by default. Both methods build the same view intent for a fixed https address and query the
 * application's package manager with MatchDefaultOnly. Nothing is cached between calls.
 */
using System;
using System.Collections.Generic;

using Android.App;
using Android.Content;
using Android.Net;
using Android.Content.PM;

namespace AlviNo.Classes
{
    public class BrowserHelper
    {
        /// <summary>
        /// Returns the user-visible labels, not package names, so these entries cannot be passed to
        /// BrowserLauncher, which compares package names. An empty list means no activity matched.
        /// </summary>
        public static List<string> GetInstalledBrowsers()
        {
            List<string> browserList = new List<string>();

            PackageManager pm = Android.App.Application.Context.PackageManager;
       
            Intent intent = new Intent(Intent.ActionView, Android.Net.Uri.Parse("https://www.google.com"));

            foreach (ResolveInfo info in pm.QueryIntentActivities(intent, PackageInfoFlags.MatchDefaultOnly))
            {
                string name = info.LoadLabel(pm).ToString();

                browserList.Add(name);
            }

            return browserList;
        }
        public static string GetDefaultBrowser()
        {
            PackageManager pm = Android.App.Application.Context.PackageManager;

            Intent intent = new Intent(Intent.ActionView, Android.Net.Uri.Parse("https://www.google.com"));

            ResolveInfo resolveInfo = pm.ResolveActivity(intent, PackageInfoFlags.MatchDefaultOnly);

            if (resolveInfo != null)
            {
                return resolveInfo.LoadLabel(pm).ToString();
            }

            // A null resolution yields this fixed text instead of null, so callers always get a
            // string back.
            return "No default browser set";
        }
    }
}
