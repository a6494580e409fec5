// Stand-in of Xamarin.Forms' Android layer (Forms.Init, FormsAppCompatActivity, WebViewRenderer,
// FormsWebViewClient, ElementChangedEventArgs), its iOS layer (Forms.Init, FormsApplicationDelegate,
// ViewRenderer) and Plugin.CurrentActivity, on the stand-in device.
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using StandIn;
using Xamarin.Forms;

namespace Xamarin.Forms
{
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class ExportRendererAttribute : HandlerAttribute
    {
        public ExportRendererAttribute(Type handler, Type target) : base(handler, target) { }
    }

    public static class Forms
    {
        public static void Init(global::Android.Content.Context activity, global::Android.OS.Bundle bundle)
        {
            Phone.Context = activity;
            Phone.InitForms();
        }

        public static void Init() => Phone.InitForms();
    }
}

namespace Xamarin.Forms.Platform.Android
{
    public class ElementChangedEventArgs<TElement> : EventArgs where TElement : Element
    {
        public ElementChangedEventArgs(TElement oldElement, TElement newElement)
        {
            OldElement = oldElement;
            NewElement = newElement;
        }
        public TElement OldElement { get; }
        public TElement NewElement { get; }
    }

    public class FormsAppCompatActivity : global::Android.App.Activity
    {
        protected void LoadApplication(Xamarin.Forms.Application application)
        {
            Phone.BackPressed = OnBackPressed;
            Phone.Start(application);
        }

        /// <summary>The back button goes to the main page; when it does not handle it, the activity closes.</summary>
        public override void OnBackPressed()
        {
            if (!Xamarin.Forms.Application.Current.MainPage.SendBackButtonPressed())
                base.OnBackPressed();
        }
    }

    public class FormsWebViewClient : global::Android.Webkit.WebViewClient
    {
        readonly WebViewRenderer renderer;

        public FormsWebViewClient(WebViewRenderer renderer) { this.renderer = renderer; }

        public override void OnPageStarted(global::Android.Webkit.WebView view, string url, global::Android.Graphics.Bitmap favicon)
        {
            renderer.Element?.SendNavigating(new WebNavigatingEventArgs(WebNavigationEvent.NewPage, new UrlWebViewSource { Url = url }, url));
        }

        public override void OnPageFinished(global::Android.Webkit.WebView view, string url)
        {
            // Always reports Success in this stub, unlike Xamarin.Forms, which reports Failure
            // after a load error.
            renderer.Element?.SendNavigated(new WebNavigatedEventArgs(WebNavigationEvent.NewPage, new UrlWebViewSource { Url = url }, url, WebNavigationResult.Success));
        }
    }

    public class WebViewRenderer : global::Android.Views.ViewGroup, IRenderer
    {
        readonly global::Android.Content.Context context;

        public WebViewRenderer(global::Android.Content.Context context)
        {
            this.context = context;
            Parent = new global::Android.Views.ViewGroup();
        }

        public Xamarin.Forms.WebView Element { get; private set; }
        public global::Android.Webkit.WebView Control { get; private set; }
        public object NativeView => Control;

        public void SetElement(VisualElement element)
        {
            var old = Element;
            if (old != null)
            {
                old.PropertyChanged -= OnElementPropertyChanged;
                old.EvaluateJavaScriptRequested -= Evaluate;
                old.GoBackRequested -= GoBack;
                old.ReloadRequested -= Reload;
            }
            Element = (Xamarin.Forms.WebView)element;
            if (Element != null)
            {
                Element.PropertyChanged += OnElementPropertyChanged;
                Element.EvaluateJavaScriptRequested += Evaluate;
                Element.GoBackRequested += GoBack;
                Element.ReloadRequested += Reload;
            }
            OnElementChanged(new ElementChangedEventArgs<Xamarin.Forms.WebView>(old, Element));
        }

        protected virtual void OnElementChanged(ElementChangedEventArgs<Xamarin.Forms.WebView> e)
        {
            if (Control == null)
            {
                Control = new global::Android.Webkit.WebView(context) { Parent = this };
                Control.SetWebViewClient(new FormsWebViewClient(this));
            }
            if (e.NewElement != null)
                Load();
        }

        protected virtual void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == Xamarin.Forms.WebView.SourceProperty.PropertyName)
                Load();
        }

        void Load()
        {
            // Loads only URL sources in this stub, unlike Xamarin.Forms, which also renders
            // HtmlWebViewSource content.
            if (Element.Source is UrlWebViewSource source)
                Control.LoadUrl(source.Url);
        }

        Task<string> Evaluate(string script)
        {
            var result = new TaskCompletionSource<string>();
            Control.EvaluateJavascript(script, new Callback(result));
            return result.Task;
        }

        void GoBack(object sender, EventArgs e) => Control.GoBack();

        void Reload(object sender, EventArgs e) => Control.Reload();

        class Callback : Java.Lang.Object, global::Android.Webkit.IValueCallback
        {
            readonly TaskCompletionSource<string> result;
            public Callback(TaskCompletionSource<string> result) { this.result = result; }
            public void OnReceiveValue(Java.Lang.Object value) => result.SetResult(value?.ToString());
        }
    }
}

namespace Xamarin.Forms.Platform.iOS
{
    public class ElementChangedEventArgs<TElement> : Xamarin.Forms.Platform.Android.ElementChangedEventArgs<TElement> where TElement : Element
    {
        public ElementChangedEventArgs(TElement oldElement, TElement newElement) : base(oldElement, newElement) { }
    }

    public class FormsApplicationDelegate : UIKit.UIApplicationDelegate
    {
        protected void LoadApplication(Xamarin.Forms.Application application) => Phone.Start(application);
    }

    public class ViewRenderer<TView, TNativeView> : UIKit.UIView, IRenderer
        where TView : View where TNativeView : UIKit.UIView
    {
        public TView Element { get; private set; }
        public TNativeView Control { get; private set; }
        public object NativeView => Control;

        public void SetElement(VisualElement element)
        {
            var old = Element;
            if (old != null)
                old.PropertyChanged -= OnElementPropertyChanged;
            Element = (TView)element;
            if (Element != null)
                Element.PropertyChanged += OnElementPropertyChanged;
            OnElementChanged(new ElementChangedEventArgs<TView>(old, Element));
        }

        protected void SetNativeControl(TNativeView control) { Control = control; }
        protected virtual void OnElementChanged(ElementChangedEventArgs<TView> e) { }
        protected virtual void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e) { }

        /// <summary>
        /// Leaves the native Control undisposed in this stub, unlike Xamarin.Forms, whose renderer
        /// disposes it.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && Element != null)
                SetElement(null);
        }
    }
}

namespace Plugin.CurrentActivity
{
    public class CrossCurrentActivity
    {
        public static CrossCurrentActivity Current { get; } = new CrossCurrentActivity();
        public global::Android.App.Activity Activity { get; set; }
        /// <summary>
        /// Keeps only the activity passed here in this stub, unlike the plugin, which follows the
        /// foreground activity as it changes.
        /// </summary>
        public void Init(global::Android.App.Activity activity, global::Android.OS.Bundle bundle) { Activity = activity; }
    }
}
