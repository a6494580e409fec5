/*
 * Downloads an update package to the public Downloads folder and hands it to the system package
 * installer. Each outcome is reported through MessagingCenter under "AppStatus" as a two-item
 * string array of status and detail. DependencyService finds it as the IdownloadFile service.
 */
using System;
using System.IO;
using System.Net.Http;
using Android.Content;
using AndroidX.Core.Content;
using Xamarin.Android.Net;
using Xamarin.Forms;

[assembly: Dependency(typeof(AlviNo.Droid.DownloadFile))]
namespace AlviNo.Droid
{
    public class DownloadFile : IdownloadFile
    {
        /// <summary>
        /// Saves the file into the public Downloads folder, then opens it for install; the outcome is sent
        /// as "AppStatus": Error0 when the download fails, Error1 when the update can't be opened.
        /// </summary>
        public async void StartDownloadFile(string url, string fileName)
        {
            // Declared outside the first try so the install step can use it; that catch returns,
            // so it is always assigned once past the block.
            Java.IO.File file;
            try
            {
                var downloads = Android.OS.Environment.GetExternalStoragePublicDirectory(Android.OS.Environment.DirectoryDownloads);
                file = new Java.IO.File(downloads, fileName);
                using (var client = new HttpClient(new AndroidClientHandler()))
                {
                    // The whole package is held in memory before writing, and a file of the same
                    // name is overwritten.
                    var bytes = await client.GetByteArrayAsync(url);
                    File.WriteAllBytes(file.AbsolutePath, bytes);
                }
            }
            catch (Exception ex)
            {
                MessagingCenter.Send<object, string[]>(this, "AppStatus", new[] { "Error0", ex.Message });
                return;
            }

            try
            {
                var context = Android.App.Application.Context;
                // The authority must match a FileProvider declared as the package name plus
                // ".fileprovider", or this throws and Error1 is sent.
                var uri = FileProvider.GetUriForFile(context, context.PackageName + ".fileprovider", file);
                var intent = new Intent(Intent.ActionView);
                intent.SetDataAndType(uri, "application/vnd.android.package-archive");
                // The installer needs read access to the content URI, and NewTask is needed
                // because the intent starts from the application context, not an activity.
                intent.AddFlags(ActivityFlags.GrantReadUriPermission | ActivityFlags.NewTask);
                context.StartActivity(intent);
            }
            catch (Exception ex)
            {
                MessagingCenter.Send<object, string[]>(this, "AppStatus", new[] { "Error1", ex.Message });
                return;
            }

            MessagingCenter.Send<object, string[]>(this, "AppStatus", new[] { "Finished", file.AbsolutePath });
        }
    }
}
