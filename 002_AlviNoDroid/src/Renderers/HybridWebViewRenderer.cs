/*
 * Hosts the HybridWebView control inside an Android WebView and bridges page script to the shared
 * element. When an element is attached, the renderer installs a client that injects script after
 * every page load, exposes a JsBridge object as "jsBridge", and loads the element's Uri. It can
 * also add a swipe-down reload listener and sends page downloads to DownloadManager. A call from
 * the page goes from window.MobileApp.invokeMethodFromJavascript to the global
 * InvokeMethodFromJavascript function, then to jsBridge, and finally to the element's
 * InvokeAction.
 */
using System;

using Android.App;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Views;
using Android.Webkit;
using Android.Widget;
using Android.Runtime;

using Java.Interop;

using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

using Uri = System.Uri;
using AlviNo.Controls;
using Application = Android.App.Application;
using AlviNo.Classes;

[assembly: ExportRenderer(typeof(HybridWebView), typeof(AlviNo.Droid.Renderers.HybridWebViewRenderer))]

namespace AlviNo.Droid.Renderers
{
    public class HybridWebViewRenderer : WebViewRenderer
    {
        /// <summary>
        /// Defines the page-side global that forwards to the "jsBridge" interface, so the name used
        /// here must match the one passed to AddJavascriptInterface.
        /// </summary>
        const string jsMethod = "function InvokeMethodFromJavascript(method, data){jsBridge.InvokeMethodFromJavascript(method, data);}";
        Context _context;
        public HybridWebViewRenderer(Context context) : base(context)
        {
            _context = context;
        }

        /// <summary>
        /// Each touch asks the parent not to intercept the gesture, so an enclosing scroll
        /// container does not take scrolls away from the web view.
        /// </summary>
        public override bool DispatchTouchEvent(MotionEvent e)
        {
            this.Parent.RequestDisallowInterceptTouchEvent(true);
            return base.DispatchTouchEvent(e);
        }

        protected override void OnElementChanged(ElementChangedEventArgs<Xamarin.Forms.WebView> e)
        {
            base.OnElementChanged(e);
            this.Control.SetBackgroundColor(Android.Graphics.Color.Argb(0, 0, 0, 0));
            Control.SetBackgroundColor(Android.Graphics.Color.Argb(0, 11, 97, 1));

            // Detaching removes the bridge before cleanup, so the page can no longer reach an
            // element that is being disposed.
            if (e.OldElement != null)
            {
                Control.RemoveJavascriptInterface("jsBridge");
                var hybridWebView = (HybridWebView)e.OldElement;
                hybridWebView.Cleanup();
            }
            if (e.NewElement != null)
            {
                Control.SetWebViewClient(new JavascriptWebViewClient(this, $"javascript: {jsMethod}"));
                Control.AddJavascriptInterface(new JsBridge(this), "jsBridge");
                Control.LoadUrl($"{((HybridWebView)Element).Uri}");
                // The swipe-down reload listener is attached only when ChangeMe.HasRefresh is
                // true.
                if (ChangeMe.HasRefresh)
                {
                    Control.SetOnTouchListener(new MyOnTouchListener((HybridWebView)Element));
                }
            }
            if (Control != null)
            {
                // Hardware layers are used from KitKat on; older versions fall back to software
                // rendering.
                if (Android.OS.Build.VERSION.SdkInt >= Android.OS.BuildVersionCodes.Kitkat)
                {
                    this.Control.SetLayerType(Android.Views.LayerType.Hardware, null);
                }
                else
                {
                    this.Control.SetLayerType(Android.Views.LayerType.Software, null);
                }
                Control.SetDownloadListener(new CustomDownloadListener());
            }
        }
    }



    /// <summary>
    /// Any download the page starts is handed to the system DownloadManager instead of being
    /// fetched by the WebView.
    /// </summary>
    public class CustomDownloadListener : Java.Lang.Object, IDownloadListener
    {
        public void OnDownloadStart(string url, string userAgent, string contentDisposition, string mimetype, long contentLength)
        {
            // Create a DownloadManager instance for downloading the file
            DownloadManager downloadManager = (DownloadManager)Application.Context.GetSystemService(Context.DownloadService);

            // Create a DownloadManager.Request with the file URL
            DownloadManager.Request request = new DownloadManager.Request(Android.Net.Uri.Parse(url));

            // Show the download notification and save the file into the public Downloads folder
            request.SetNotificationVisibility(DownloadVisibility.VisibleNotifyCompleted);
            // The saved file name is fixed, so the url and contentDisposition never affect it.
            request.SetDestinationInExternalPublicDir(Android.OS.Environment.DirectoryDownloads, "sampleapp.example.5.1.0.apk");

            // Enqueue the download request and start the download
            downloadManager.Enqueue(request);

            Toast.MakeText(Application.Context, "Downloading APK...", ToastLength.Short).Show();
        }
    }

    /// <summary>
    /// Reloads the page after a long downward swipe. The Y position is kept between the Down and Up
    /// events.
    /// </summary>
    public class MyOnTouchListener : Java.Lang.Object, Android.Views.View.IOnTouchListener
    {
        float oldY;
        float newY;
        HybridWebView myWebView;

        public MyOnTouchListener(HybridWebView webView)
        {
            this.myWebView = webView;
        }

        public bool OnTouch(Android.Views.View v, MotionEvent e)
        {
            if (e.Action == MotionEventActions.Down)
            {
                oldY = e.GetY(0);
            }
            if (e.Action == MotionEventActions.Up)
            {
                newY = e.GetY();
                // For example, Down at y=100 and Up at y=700 give diff 600, which is over 500, so
                // the page reloads. An upward swipe gives a negative diff and does nothing.
                float diff = newY - oldY;
                if (diff > 500)
                {
                    //If new Y coordinate greater than oldY then Refresh page.
                    myWebView.Reload();
                }
                //if we return true then event is not passed to web view.
                return false;
            }
            // Returning false on every event lets the WebView still get the touch for scrolling
            // and clicks.
            return false;

        }
    }

    public class JavascriptWebViewClient : FormsWebViewClient
    {
        string _javascript;

        public JavascriptWebViewClient(HybridWebViewRenderer renderer, string javascript) : base(renderer)
        {
            _javascript = javascript;
        }

        /// <summary>
        /// Injection runs on each finished load, because a new page starts without the earlier
        /// globals.
        /// </summary>
        public override void OnPageFinished(Android.Webkit.WebView view, string url)
        {
            base.OnPageFinished(view, url);
            AddJavaScript(view);
        }
        private void AddJavaScript(Android.Webkit.WebView view)
        {
            String js = "window.MobileApp = ";
            // The wrapper looks up InvokeMethodFromJavascript only when it is called, so it still
            // works even though that function is defined afterwards.
            js += " {invokeMethodFromJavascript: function (methodName, methodData) {InvokeMethodFromJavascript(methodName, methodData);}  ";
            js += " };";
            view.EvaluateJavascript(js, null);
            view.EvaluateJavascript(_javascript, null);
        }
    }

    public class JsBridge : Java.Lang.Object
    {
        /// <summary>
        /// The reference is weak so the bridge, which the WebView holds, does not keep the renderer
        /// alive. Calls that arrive after the renderer is collected are dropped.
        /// </summary>
        readonly WeakReference<HybridWebViewRenderer> HybridWebViewMainRenderer;

        public JsBridge(HybridWebViewRenderer hybridRenderer)
        {
            HybridWebViewMainRenderer = new WeakReference<HybridWebViewRenderer>(hybridRenderer);

        }
        /// <summary>
        /// Both attributes are needed for page script to see this method under the exported name.
        /// </summary>
        [Android.Webkit.JavascriptInterface]
        [Export("InvokeMethodFromJavascript")]
        public void InvokeMethodFromJavascript(string method, string data)
        {
            if (HybridWebViewMainRenderer != null && HybridWebViewMainRenderer.TryGetTarget(out HybridWebViewRenderer hybridRenderer))
            {
                ((HybridWebView)hybridRenderer.Element).InvokeAction(method, data);
            }
        }
    }
}
