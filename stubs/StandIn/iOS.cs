// Stand-in of iOS as Xamarin.iOS binds it (Foundation, UIKit, CoreGraphics, WebKit, AppTrackingTransparency),
// with only the members that AlviNo's iOS head calls, answering from the stand-in device (StandIn.Phone).
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using StandIn;

namespace Foundation
{
    [AttributeUsage(AttributeTargets.Class)]
    public class RegisterAttribute : Attribute
    {
        /// <summary>
        /// The name is ignored in this stub, unlike Xamarin.iOS, where it is the name under which
        /// the class is registered with the Objective-C runtime.
        /// </summary>
        public RegisterAttribute(string name) { }
    }

    public class NSObject : IDisposable
    {
        public void Dispose() => Dispose(true);
        /// <summary>
        /// Nothing is released here, unlike Xamarin.iOS, where disposing an NSObject releases the
        /// native object it wraps.
        /// </summary>
        protected virtual void Dispose(bool disposing) { }
    }

    public class NSString : NSObject
    {
        readonly string value;
        public NSString(string value) { this.value = value; }
        public override string ToString() => value;
    }

    public class NSDictionary : NSObject { }

    public class NSError : NSObject
    {
        public NSError(long code) { Code = code; }
        public long Code { get; }
    }

    public class NSUrl : NSObject
    {
        public NSUrl(string urlString) { AbsoluteString = urlString; }
        /// <summary>
        /// isDir is ignored in this stub, while NSUrl's file-URL constructor adds a trailing slash
        /// when it is true.
        /// </summary>
        public NSUrl(string path, bool isDir) { AbsoluteString = new Uri(Path.GetFullPath(path)).AbsoluteUri; }
        public string AbsoluteString { get; }
    }

    public class NSUrlRequest : NSObject
    {
        public NSUrlRequest(NSUrl url) { Url = url; }
        public NSUrl Url { get; }
    }

    public class NSBundle : NSObject
    {
        public static NSBundle MainBundle { get; } = new NSBundle();
        public string BundlePath => Path.Combine(AppContext.BaseDirectory, "Resources");
    }
}

namespace CoreGraphics
{
    public struct CGRect
    {
        public static readonly CGRect Empty = new CGRect();
    }
}

namespace UIKit
{
    public class UIView : Foundation.NSObject { }

    public class UIApplicationDelegate : Foundation.NSObject
    {
        public virtual bool FinishedLaunching(UIApplication application, Foundation.NSDictionary launchOptions) => true;
    }

    public class UIApplication : Foundation.NSObject
    {
        bool idleTimerDisabled;

        public static UIApplication SharedApplication { get; } = new UIApplication();

        public bool IdleTimerDisabled
        {
            get => idleTimerDisabled;
            set
            {
                idleTimerDisabled = value;
                Phone.Out("window IdleTimerDisabled " + (value ? "on" : "off"));
            }
        }

        /// <summary>Starts the app: its delegate finishes launching on the device's main thread.</summary>
        public static void Main(string[] args, Type principalClass, Type delegateClass)
        {
            // principalClass is ignored in this stub, unlike UIKit, which creates the application
            // object from it when it is given.
            Phone.Run("iOS", delegateClass.Assembly, () =>
            {
                var appDelegate = (UIApplicationDelegate)Activator.CreateInstance(delegateClass);
                appDelegate.FinishedLaunching(SharedApplication, new Foundation.NSDictionary());
            });
        }
    }
}

namespace WebKit
{
    using Foundation;

    public enum WKUserScriptInjectionTime { AtDocumentStart, AtDocumentEnd }

    public delegate void WKJavascriptEvaluationResult(NSObject result, NSError error);

    public class WKNavigation : NSObject { }

    public class WKUserScript : NSObject
    {
        /// <summary>
        /// injectionTime and isForMainFrameOnly are ignored in this stub, unlike WebKit, which
        /// honours both when it injects the script.
        /// </summary>
        public WKUserScript(NSString source, WKUserScriptInjectionTime injectionTime, bool isForMainFrameOnly) { Source = source.ToString(); }
        public string Source { get; }
    }

    public class WKScriptMessage : NSObject
    {
        public WKScriptMessage(NSObject body) { Body = body; }
        public NSObject Body { get; }
    }

    public interface IWKScriptMessageHandler
    {
        void DidReceiveScriptMessage(WKUserContentController userContentController, WKScriptMessage message);
    }

    public class WKUserContentController : NSObject
    {
        internal readonly WebEngine Engine = new WebEngine();

        public void AddUserScript(WKUserScript userScript) => Engine.EndScripts.Add(userScript.Source);
        public void RemoveAllUserScripts() => Engine.EndScripts.Clear();
        public void RemoveScriptMessageHandler(string name) => Engine.Handlers.Remove(name);

        public void AddScriptMessageHandler(IWKScriptMessageHandler scriptMessageHandler, string name)
        {
            Engine.Handlers[name] = body => scriptMessageHandler.DidReceiveScriptMessage(this, new WKScriptMessage(new NSString(body)));
        }
    }

    public class WKWebViewConfiguration : NSObject
    {
        public WKUserContentController UserContentController { get; set; } = new WKUserContentController();
    }

    public class WKNavigationDelegate : NSObject
    {
        public virtual void DidStartProvisionalNavigation(WKWebView webView, WKNavigation navigation) { }
        public virtual void DidFinishNavigation(WKWebView webView, WKNavigation navigation) { }
        public virtual void DidFailProvisionalNavigation(WKWebView webView, WKNavigation navigation, NSError error) { }
    }

    public class WKWebView : UIKit.UIView, IHasEngine
    {
        public WKWebView(CoreGraphics.CGRect frame, WKWebViewConfiguration configuration)
        {
            Configuration = configuration;
            Engine.PageStarted = url => NavigationDelegate?.DidStartProvisionalNavigation(this, new WKNavigation());
            Engine.PageFinished = url => NavigationDelegate?.DidFinishNavigation(this, new WKNavigation());
            Engine.PageFailed = url =>
                NavigationDelegate?.DidFailProvisionalNavigation(this, new WKNavigation(), new NSError(Phone.Online ? -1004 : -1009));
        }

        public WKWebViewConfiguration Configuration { get; }
        public WebEngine Engine => Configuration.UserContentController.Engine;
        public WKNavigationDelegate NavigationDelegate { get; set; }

        public WKNavigation LoadRequest(NSUrlRequest request)
        {
            Engine.Load(request.Url.AbsoluteString);
            return new WKNavigation();
        }

        /// <summary>Runs later on the main thread and hands the result to the handler.</summary>
        public void EvaluateJavaScript(string javascript, WKJavascriptEvaluationResult completionHandler)
        {
            // The error passed is always null and the result is always an NSString in this stub,
            // whereas WebKit can report a script error and pass numbers or other objects.
            Engine.EvaluateLater(javascript, result => completionHandler?.Invoke(new NSString(result), null));
        }
    }
}

namespace AppTrackingTransparency
{
    public enum ATTrackingManagerAuthorizationStatus { NotDetermined, Restricted, Denied, Authorized }

    /// <summary>The tracking prompt: shown once, answering every request made while it shows; the answer is kept in the device's storage.</summary>
    public static class ATTrackingManager
    {
        static Task<ATTrackingManagerAuthorizationStatus> prompt;

        static ATTrackingManager()
        {
            Phone.Booting += () => prompt = null;
        }

        static string File => Phone.Storage("tracking");

        public static ATTrackingManagerAuthorizationStatus TrackingAuthorizationStatus =>
            System.IO.File.Exists(File) ? Enum.Parse<ATTrackingManagerAuthorizationStatus>(System.IO.File.ReadAllText(File)) : ATTrackingManagerAuthorizationStatus.NotDetermined;

        public static void RequestTrackingAuthorization(Action<ATTrackingManagerAuthorizationStatus> completion)
        {
            if (prompt == null && TrackingAuthorizationStatus == ATTrackingManagerAuthorizationStatus.NotDetermined)
            {
                prompt = Phone.AskYes("Allow this app to track your activity across other companies' apps and websites?").ContinueWith(answer =>
                {
                    var status = answer.Result ? ATTrackingManagerAuthorizationStatus.Authorized : ATTrackingManagerAuthorizationStatus.Denied;
                    System.IO.File.WriteAllText(File, status.ToString());
                    return status;
                }, TaskScheduler.Default);
            }
            (prompt ?? Task.FromResult(TrackingAuthorizationStatus)).ContinueWith(status => completion(status.Result), TaskScheduler.Default);
        }
    }
}
