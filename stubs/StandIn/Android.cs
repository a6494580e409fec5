// Stand-in of Android as Xamarin.Android binds it (Android.*, Java.*, AndroidX FileProvider), with only the
// members that AlviNo calls, answering from the stand-in device (StandIn.Phone).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using StandIn;

namespace Java.Lang
{
    public class Object : IDisposable
    {
        /// <summary>
        /// Does nothing in this stub, unlike Xamarin.Android, where Dispose releases the underlying
        /// Java object reference.
        /// </summary>
        public void Dispose() { }
    }

    public class String : Object
    {
        readonly string value;
        public String(string value) { this.value = value; }
        public override string ToString() => value;
    }
}

namespace Java.Interop
{
    [AttributeUsage(AttributeTargets.Method)]
    public class ExportAttribute : System.Attribute
    {
        public ExportAttribute(string name) { }
    }
}

namespace Java.IO
{
    public class File : Java.Lang.Object
    {
        public File(string path) { AbsolutePath = path; }
        public File(File dir, string name) : this(Path.Combine(dir.AbsolutePath, name)) { }
        public string AbsolutePath { get; }
    }
}

namespace Android.Runtime
{
    public static class ResourceIdManager
    {
        public static void UpdateIdValues() { }
    }
}

namespace Android.Graphics
{
    public struct Color
    {
        public byte A, R, G, B;
        public static Color Argb(int a, int r, int g, int b) => new Color { A = (byte)a, R = (byte)r, G = (byte)g, B = (byte)b };
        /// <summary>
        /// Reads hex colours only in this stub, unlike Android, which also accepts colour names
        /// such as "red".
        /// </summary>
        public static Color ParseColor(string hex)
        {
            uint v = Convert.ToUInt32(hex.TrimStart('#'), 16);
            return Argb(hex.Length > 7 ? (int)(v >> 24) : 255, (int)(v >> 16) & 255, (int)(v >> 8) & 255, (int)v & 255);
        }
        public override string ToString() => A == 255 ? $"#{R:X2}{G:X2}{B:X2}" : $"#{A:X2}{R:X2}{G:X2}{B:X2}";
    }

    public class Bitmap : Java.Lang.Object { }
    public class Paint : Java.Lang.Object { }
}

namespace Android.Net
{
    public class Uri : Java.Lang.Object
    {
        readonly string value;
        Uri(string value) { this.value = value; }
        public static Uri Parse(string value) => new Uri(value);
        public override string ToString() => value;
    }
}

namespace Android.OS
{
    public enum BuildVersionCodes { Kitkat = 19, Lollipop = 21, Tiramisu = 33 }

    public static class Build
    {
        public static class VERSION
        {
            /// <summary>
            /// Fixed at API 33 in this stub, unlike Android, which reports the running device's
            /// level.
            /// </summary>
            public static BuildVersionCodes SdkInt => BuildVersionCodes.Tiramisu;
            public static string Release => "13";
        }
        public static string Manufacturer => "Google";
        public static string Model => "Pixel 7";
    }

    public class Bundle : Java.Lang.Object { }

    public static class Environment
    {
        public const string DirectoryDownloads = "Download";
        public static Java.IO.File GetExternalStoragePublicDirectory(string type) => new Java.IO.File(Phone.Storage(type, "."));
    }
}

namespace Android.Content.PM
{
    [Flags]
    public enum PackageInfoFlags { MatchDefaultOnly = 0x10000 }

    public class ActivityInfo : Java.Lang.Object
    {
        public string PackageName { get; set; }
    }

    public class ResolveInfo : Java.Lang.Object
    {
        public ActivityInfo ActivityInfo { get; set; }
        internal string Label;
        public string LoadLabel(PackageManager pm) => Label;
    }

    public class PackageManager : Java.Lang.Object
    {
        public IList<ResolveInfo> QueryIntentActivities(Android.Content.Intent intent, PackageInfoFlags flags) =>
            Phone.Apps.Where(a => Phone.Resolve(intent.Data.ToString(), a.Package) != null).Select(Info).ToList();

        public ResolveInfo ResolveActivity(Android.Content.Intent intent, PackageInfoFlags flags)
        {
            var app = Phone.Resolve(intent.Data.ToString());
            return app == null ? null : Info(app);
        }

        static ResolveInfo Info(InstalledApp app) => new ResolveInfo { Label = app.Label, ActivityInfo = new ActivityInfo { PackageName = app.Package } };
    }
}

namespace Android.Content
{
    [Flags]
    public enum ActivityFlags { GrantReadUriPermission = 1, NewTask = 0x10000000 }

    public class Intent : Java.Lang.Object
    {
        public const string ActionView = "android.intent.action.VIEW";
        /// <summary>
        /// Ignores the action in this stub, unlike Android, which keeps it on the intent.
        /// </summary>
        public Intent(string action) { }
        public Intent(string action, Android.Net.Uri uri) { Data = uri; }
        public Android.Net.Uri Data { get; private set; }
        public string Package { get; private set; }
        public Intent SetPackage(string package) { Package = package; return this; }
        /// <summary>
        /// SetFlags and AddFlags ignore their flags in this stub, unlike Android, which records
        /// them on the intent.
        /// </summary>
        public Intent SetFlags(ActivityFlags flags) => this;
        public Intent AddFlags(ActivityFlags flags) => this;
        public Intent SetDataAndType(Android.Net.Uri data, string type) { Data = data; return this; }
    }

    public class Context : Java.Lang.Object
    {
        public const string DownloadService = "download";
        public Android.Content.PM.PackageManager PackageManager { get; } = new Android.Content.PM.PackageManager();
        public string PackageName => Phone.Manifest("package");
        public Java.Lang.Object GetSystemService(string name) => name == DownloadService ? new Android.App.DownloadManager() : null;
        public void StartActivity(Intent intent) => Phone.Open(intent.Data.ToString(), intent.Package);
    }
}

namespace Android.Views
{
    [Flags]
    public enum WindowManagerFlags { KeepScreenOn = 128 }
    public enum LayerType { None, Software, Hardware }
    public enum MotionEventActions { Down = 0, Up = 1, Move = 2 }

    public class MotionEvent : Java.Lang.Object
    {
        float y;
        public MotionEventActions Action { get; private set; }
        /// <summary>
        /// Keeps only the action and y in this stub; Android also records the times, x and meta
        /// state.
        /// </summary>
        public static MotionEvent Obtain(long downTime, long eventTime, MotionEventActions action, float x, float y, int metaState) =>
            new MotionEvent { Action = action, y = y };
        public float GetY() => y;
        /// <summary>
        /// Ignores the pointer index in this stub, unlike Android, which reads that pointer's
        /// coordinate.
        /// </summary>
        public float GetY(int pointerIndex) => y;
    }

    public interface IViewParent
    {
        void RequestDisallowInterceptTouchEvent(bool disallow);
    }

    public class View : Java.Lang.Object
    {
        public interface IOnTouchListener
        {
            bool OnTouch(View v, MotionEvent e);
        }

        IOnTouchListener touch;
        public IViewParent Parent { get; internal set; }
        public void SetOnTouchListener(IOnTouchListener listener) { touch = listener; }
        public virtual bool DispatchTouchEvent(MotionEvent e) => touch?.OnTouch(this, e) ?? false;
        /// <summary>
        /// Does nothing in this stub, unlike Android, which repaints the view's background.
        /// </summary>
        public void SetBackgroundColor(Android.Graphics.Color color) { }
        public void SetLayerType(LayerType type, Android.Graphics.Paint paint) { }
    }

    public class ViewGroup : View, IViewParent
    {
        public void RequestDisallowInterceptTouchEvent(bool disallow) { }
    }

    public class Window : Java.Lang.Object
    {
        public void SetStatusBarColor(Android.Graphics.Color color) => Phone.Out("statusbar " + color);
        public void SetNavigationBarColor(Android.Graphics.Color color) => Phone.Out("navigationbar " + color);
        public void AddFlags(WindowManagerFlags flags) => Phone.Out("window " + flags + " on");
        public void ClearFlags(WindowManagerFlags flags) => Phone.Out("window " + flags + " off");
    }
}

namespace Android.Widget
{
    public enum ToastLength { Short, Long }

    public class Toast : Java.Lang.Object
    {
        string text;
        public static Toast MakeText(Android.Content.Context context, string text, ToastLength duration) => new Toast { text = text };
        public void Show() => Phone.Out("toast " + text);
    }
}

namespace Android.Webkit
{
    [AttributeUsage(AttributeTargets.Method)]
    public class JavascriptInterfaceAttribute : System.Attribute { }

    public interface IValueCallback
    {
        void OnReceiveValue(Java.Lang.Object value);
    }

    public interface IDownloadListener
    {
        void OnDownloadStart(string url, string userAgent, string contentDisposition, string mimetype, long contentLength);
    }

    public class WebViewClient : Java.Lang.Object
    {
        public virtual void OnPageStarted(WebView view, string url, Android.Graphics.Bitmap favicon) { }
        public virtual void OnPageFinished(WebView view, string url) { }
    }

    public class WebView : Android.Views.ViewGroup, IHasEngine
    {
        WebViewClient client;
        IDownloadListener downloads;

        public WebView(Android.Content.Context context)
        {
            Engine.PageStarted = url => client?.OnPageStarted(this, url, null);
            Engine.PageFinished = url => client?.OnPageFinished(this, url);
            Engine.Download = (url, type, length) => downloads?.OnDownloadStart(url, "Mozilla/5.0 (Linux; Android 13)", null, type, length);
        }

        public WebEngine Engine { get; } = new WebEngine();
        public void SetWebViewClient(WebViewClient client) { this.client = client; }
        public void SetDownloadListener(IDownloadListener listener) { downloads = listener; }
        public void AddJavascriptInterface(Java.Lang.Object obj, string name) { Engine.Interfaces[name] = obj; }
        public void RemoveJavascriptInterface(string name) { Engine.Interfaces.Remove(name); }
        public void GoBack() => Engine.GoBack();
        public void Reload() => Engine.Reload();

        public void LoadUrl(string url)
        {
            if (!string.IsNullOrEmpty(url))
                Engine.Load(url);
        }

        /// <summary>Runs later on the main thread and hands the result, as JSON, to the callback.</summary>
        public void EvaluateJavascript(string script, IValueCallback resultCallback)
        {
            Engine.EvaluateLater(script, result => resultCallback?.OnReceiveValue(new Java.Lang.String(result)));
        }
    }
}

namespace Android.App
{
    [AttributeUsage(AttributeTargets.Class)]
    public class ActivityAttribute : System.Attribute
    {
        public string Label { get; set; }
        public bool MainLauncher { get; set; }
    }

    public static class Application
    {
        public static Android.Content.Context Context { get; internal set; } = new Android.Content.Context();
    }

    public class Activity : Android.Content.Context
    {
        public Android.Views.Window Window { get; } = new Android.Views.Window();
        protected internal virtual void OnCreate(Android.OS.Bundle savedInstanceState) { }
        public virtual void OnBackPressed() => Finish();
        /// <summary>
        /// Closes the whole app in this stub, unlike Android, where Finish closes only this
        /// activity.
        /// </summary>
        public void Finish() => FinishAffinity();

        public void FinishAffinity()
        {
            Phone.Out("finish");
            Phone.Quit();
        }

        /// <summary>Runs the head's MainLauncher activity on the device until the app closes.</summary>
        public static void Launch(System.Reflection.Assembly head)
        {
            var type = head.GetTypes().First(t => t.GetCustomAttributes(typeof(ActivityAttribute), false).Cast<ActivityAttribute>().Any(a => a.MainLauncher));
            Phone.Run("Android", head, () =>
            {
                var activity = (Activity)Activator.CreateInstance(type);
                Phone.Out("activity " + type.GetCustomAttributes(typeof(ActivityAttribute), false).Cast<ActivityAttribute>().First().Label);
                activity.OnCreate(null);
            });
        }
    }

    public enum DownloadVisibility { Visible = 0, VisibleNotifyCompleted = 1 }

    public class DownloadManager : Java.Lang.Object
    {
        static long next;

        public class Request : Java.Lang.Object
        {
            internal readonly string Url;
            internal string Path;
            public Request(Android.Net.Uri uri) { Url = uri.ToString(); }
            /// <summary>
            /// Ignored in this stub, unlike Android, which uses it to show or hide the download
            /// notification.
            /// </summary>
            public Request SetNotificationVisibility(DownloadVisibility visibility) => this;
            public Request SetDestinationInExternalPublicDir(string dirType, string subPath) { Path = Phone.Storage(dirType, subPath); return this; }
            public void AllowScanningByMediaScanner() { }
            public Request SetVisibleInDownloadsUi(bool visible) => this;
        }

        /// <summary>Downloads in the background through the device's network.</summary>
        public long Enqueue(Request request)
        {
            Task.Run(async () =>
            {
                try
                {
                    var bytes = await Phone.Http.GetByteArrayAsync(request.Url);
                    await File.WriteAllBytesAsync(request.Path, bytes);
                    Phone.Out("download " + request.Url + " -> " + Path.GetRelativePath(Phone.Home, request.Path));
                }
                catch (Exception e)
                {
                    Phone.Out("error download " + request.Url + " " + e.GetBaseException().Message);
                }
            });
            return ++next;
        }
    }
}

namespace AndroidX.Core.Content
{
    public static class FileProvider
    {
        /// <summary>
        /// Builds the URI from the path under the device home without checking it, unlike AndroidX,
        /// which throws when no configured root holds the file.
        /// </summary>
        public static Android.Net.Uri GetUriForFile(Android.Content.Context context, string authority, Java.IO.File file) =>
            Android.Net.Uri.Parse("content://" + authority + "/" + Path.GetRelativePath(Phone.Home, file.AbsolutePath).Replace('\\', '/'));
    }
}

namespace Xamarin.Android.Net
{
    /// <summary>Xamarin.Android's HttpClient handler: the device's network.</summary>
    public class AndroidClientHandler : NetworkHandler { }
}
